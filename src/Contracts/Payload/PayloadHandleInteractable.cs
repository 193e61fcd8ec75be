using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// Drives one cart's push handle; Build must run before RefreshState does anything, since a null
/// trigger makes it return early.
/// </summary>
internal sealed class PayloadHandleInteractable : MonoBehaviour
{
    internal PayloadCartController Cart;
    private InteractTrigger _trigger;
    private bool _stateApplied;
    private bool _lastInteractable;
    private bool _lastAttachedByLocal;
    private bool _lastAttachedByOther;
    private bool _lastFailed;
    private BoxCollider _collider;
    private const int InteractLayer = 9; // Vanilla "InteractableObject" layer the player ray filters on.

    internal void Build(PayloadCartController cart)
    {
        Cart = cart;

        // Trigger collider on the interact layer, tagged so the interact ray picks it up.
        _collider = GetComponent<BoxCollider>();
        // Reuses an existing collider, so calling Build again reconfigures rather than stacking
        // components.
        if (_collider == null) _collider = gameObject.AddComponent<BoxCollider>();
        _collider.isTrigger = true;
        _collider.center = Vector3.zero;
        _collider.size = new Vector3(0.8f, 0.8f, 0.8f);
        gameObject.layer = InteractLayer;
        // Assigning a tag that the project does not define throws, so the fallback keeps Build
        // from aborting halfway.
        try { gameObject.tag = "InteractTrigger"; } catch { gameObject.tag = "Untagged"; }

        _trigger = GetComponent<InteractTrigger>();
        if (_trigger == null) _trigger = gameObject.AddComponent<InteractTrigger>();
        InteractTriggerSetup.ConfigureCommonTrigger(_trigger, false, 0.1f, true);

        // Removing before adding keeps a repeated Build from registering OnInteract twice.
        _trigger.onInteract.RemoveListener(OnInteract);
        _trigger.onInteract.AddListener(OnInteract);
        // Clearing the cache flag forces the next refresh to write every trigger field, even if
        // the cached values happen to match.
        _stateApplied = false;
        RefreshState();
    }

    internal void RefreshState()
    {
        if (_trigger == null) return;
        // A missing cart counts as not failed, not delivered and not attached, so the handle is
        // simply disabled.
        bool failed = Cart != null && Cart.IsFailed;
        bool enabled = Cart != null && !Cart.IsDelivered && !failed;
        // A player who grabbed this cart is "attached" too, so a single IsAttached check can't tell
        // who grabbed it. Split the two: carted by ANOTHER player -> "[ In use ]" (taken);
        // carted by this player -> "Release cart"; free -> "Push cart".
        bool attachedLocal = Cart != null && Cart.IsAttachedToLocalPlayer;
        bool attachedOther = Cart != null && Cart.IsAttached && !attachedLocal;
        bool targetInteractable = enabled && !attachedOther;
        // Cache key covers everything the trigger writes below, so the per-frame refresh is a
        // handful of comparisons while the cart state hasn't changed.
        if (_stateApplied && _lastInteractable == targetInteractable && _lastAttachedByLocal == attachedLocal &&
            _lastAttachedByOther == attachedOther && _lastFailed == failed)
            return;
        _stateApplied = true;
        _lastInteractable = targetInteractable;
        _lastAttachedByLocal = attachedLocal;
        _lastAttachedByOther = attachedOther;
        _lastFailed = failed;
        _trigger.interactable = targetInteractable;
        InteractPrompt.Set(_trigger, attachedLocal ? "Release cart" : "Push cart", false);
        // The hover tip shows only while the trigger is disabled; "In use" wins over failed, which
        // wins over delivered.
        _trigger.disabledHoverTip = attachedOther ? "[ In use ]" : (failed ? "[ Payload lost ]" : "[ Delivered ]");
        InteractTriggerSetup.ApplyInteractionIcons(_trigger);
        // Don't leave an enabled isTrigger probing the interact ray while its trigger is locked.
        if (_collider != null) _collider.enabled = _trigger.interactable;
    }

    public void OnInteract(PlayerControllerB player)
    {
        Cart?.OnHandleInteract(player);
        // Refreshes right away so the prompt flips between push and release without waiting for
        // the next periodic refresh.
        RefreshState();
    }
}
