/*
 * Gives the payload cart a solid, hittable child box collider and turns hits on it into cart
 * clangs. Ensure finds or creates a named child under the cart, puts it on the Props layer,
 * attaches this component, links the cart and sizes the box from the cart's own BoxCollider. Hit
 * then picks a point on that box, logs it, and passes the clang to the cart. If no cart is linked
 * or found in the parents, Hit plays the clang sound directly instead.
 */
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// Solid child collider that lets hits on the cart arrive through the normal hittable path.
/// </summary>
internal sealed class PayloadCartHitbox : MonoBehaviour, IHittable
{
    private const string HitboxChildName = "PayloadCart_Hitbox";

    internal PayloadCartController Cart;
    private BoxCollider _collider;

    /// <summary>
    /// Can be called repeatedly. It reuses an existing child and component, and reapplies the
    /// layer, tag, cart link and collider size each time. A null cart returns null.
    /// </summary>
    internal static PayloadCartHitbox Ensure(PayloadCartController cart)
    {
        if (cart == null)
        {
            return null;
        }

        Transform child = cart.transform.Find(HitboxChildName);
        if (child == null)
        {
            var go = new GameObject(HitboxChildName);
            child = go.transform;
            child.SetParent(cart.transform, false);
        }

        child.gameObject.layer = ResolvePropsLayer();
        child.gameObject.tag = "Untagged";
        PayloadCartHitbox hitbox = child.GetComponent<PayloadCartHitbox>();
        if (hitbox == null)
        {
            hitbox = child.gameObject.AddComponent<PayloadCartHitbox>();
        }

        hitbox.Cart = cart;
        hitbox.ConfigureCollider();
        return hitbox;
    }

    /// <summary>
    /// Always returns true. Force is raised to at least 1 before reaching the cart, so a zero-force
    /// hit still clangs.
    /// </summary>
    public bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        PayloadCartController cart = Cart != null ? Cart : GetComponentInParent<PayloadCartController>();
        // The hit point is the box's nearest point to a spot 0.25 units from the child's origin
        // along the hit direction. A zero direction normalizes to zero, so the origin itself is
        // used. If Ensure never ran, the point is the origin.
        Vector3 hitPoint = _collider != null
            ? _collider.bounds.ClosestPoint(transform.position + hitDirection.normalized * 0.25f)
            : transform.position;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.Hit] Payload cart hit: force={force}, hitID={hitID}, playHitSFX={playHitSFX}, " +
            $"player={(playerWhoHit != null ? playerWhoHit.playerUsername : "unknown")}, pos={hitPoint}.");

        if (cart != null)
        {
            cart.RequestPayloadClang(hitPoint, Mathf.Max(1, force));
        }
        else
        {
            PayloadCartAudio.PlayShovelClangAt(hitPoint, 0.85f, 1f);
        }

        return true;
    }

    private void ConfigureCollider()
    {
        _collider = GetComponent<BoxCollider>();
        if (_collider == null)
        {
            _collider = gameObject.AddComponent<BoxCollider>();
        }

        _collider.isTrigger = false;
        _collider.enabled = true;

        // The child sits at the body collider's center with identity rotation and scale, so the
        // box lines up with the body. Each axis is shrunk by a factor with a 0.35 floor: a body of
        // 2 × 0.3 × 1 gives 1.8 × 0.35 × 0.9.
        BoxCollider bodyCollider = Cart != null ? Cart.GetComponent<BoxCollider>() : null;
        if (bodyCollider != null)
        {
            transform.localPosition = bodyCollider.center;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            _collider.center = Vector3.zero;
            _collider.size = new Vector3(
                Mathf.Max(0.35f, bodyCollider.size.x * 0.9f),
                Mathf.Max(0.35f, bodyCollider.size.y * 0.85f),
                Mathf.Max(0.35f, bodyCollider.size.z * 0.9f));
        }
        else
        {
            // Without a body collider, a fixed default box is centred 0.55 above the cart's
            // origin.
            transform.localPosition = new Vector3(0f, 0.55f, 0f);
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            _collider.center = Vector3.zero;
            _collider.size = new Vector3(1f, 0.9f, 1.25f);
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.Hit] Hittable child collider ready: layer={gameObject.layer}, " +
            $"center={_collider.center}, size={_collider.size}, rootCollider={(bodyCollider != null ? "yes" : "no")}.");
    }

    private static int ResolvePropsLayer()
    {
        int propsLayer = LayerMask.NameToLayer("Props");
        if (propsLayer >= 0)
        {
            return propsLayer;
        }

        // NameToLayer returns -1 when no layer is named Props, and layer index 6 is then used.
        return 6;
    }
}
