/*
 * Places chop-mark decals on static surfaces and fades them out. Each placement anchors the mark
 * with a short raycast back along the hit normal. It writes into one of 24 reusable slots and
 * reuses the slot's instance when the prefab matches. A lazily created Ticker component updates
 * every live mark's alpha through a shared MaterialPropertyBlock. The Ticker turns itself off once
 * no mark is live. Harmony postfixes on landing, ship leave, end of game and disconnect destroy
 * all marks and restart the placement count.
 */
using System;
using UnityEngine;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundySawChopMarks
    {
        const float AnchorRayStartMetres = 0.05F;
        const float AnchorRayLengthMetres = 0.15F;
        const float SurfaceOffsetMetres = 0.004F;

        static readonly Mark[] Marks = new Mark[BundySawChopMarkRules.Cap];
        static readonly int AlphaIntensityId = Shader.PropertyToID("_AlphaIntensity");
        /// <summary>
        /// One block is shared by all marks. It is rewritten with a single float just before each
        /// SetPropertyBlock, so no mark keeps a reference to it.
        /// </summary>
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        /// <summary>
        /// Drives both the prefab variant (its low bit) and the ring slot. It grows only past the
        /// anchor checks below.
        /// </summary>
        static int _placedCount;
        static Ticker _ticker;

        internal static bool TryPlace(BundySawContactMaterial material, Vector3 point, Vector3 normal, Vector3 strike)
        {
            GameObject prefab = BundySawFxAssets.ChopMark(material, _placedCount);
            // A near-zero normal cannot be normalised or used to aim the ray, so the mark is
            // refused.
            if (prefab == null || StartOfRound.Instance == null || normal.sqrMagnitude < 1.0e-4F)
                return false;
            normal.Normalize();
            // The ray starts 5 cm out along the normal and travels 15 cm back. It finds a surface
            // lying from 5 cm in front of the point to 10 cm behind it.
            if (!Physics.Raycast(point + (normal * AnchorRayStartMetres), -normal,
                    out RaycastHit hit, AnchorRayLengthMetres,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)
                || !IsStaticSurface(hit.collider))
                return false;
            // The count advances even if Instantiate then fails, so that slot and variant are
            // skipped.
            int slot = BundySawChopMarkRules.Slot(_placedCount++);
            Mark mark = Marks[slot] ?? (Marks[slot] = new Mark());
            // A slot holding a different variant, or a destroyed instance, is rebuilt. A slot
            // holding the same prefab only moves.
            if (mark.Prefab != prefab || mark.Root == null)
            {
                if (mark.Root != null)
                    UnityEngine.Object.Destroy(mark.Root);
                if (!Instantiate(mark, prefab, slot))
                    return false;
            }
            // The mark sits 4 mm off the surface and faces along the hit normal. The strike
            // direction serves as its up axis, with world up as the fallback when the strike is
            // near zero.
            mark.Root.transform.SetPositionAndRotation(
                hit.point + (hit.normal * SurfaceOffsetMetres),
                Quaternion.LookRotation(hit.normal,
                    strike.sqrMagnitude > 1.0e-4F ? strike : Vector3.up));
            mark.PlacedAt = Time.time;
            mark.Live = true;
            // NaN never equals any value, so the ApplyAlpha call below always writes the block for
            // a reused slot.
            mark.AppliedAlpha = float.NaN;
            mark.Root.SetActive(true);
            ApplyAlpha(mark, 1F);
            // The ticker is created once and re-enabled on each placement, because it turns itself
            // off when idle.
            if (_ticker == null)
                _ticker = new GameObject("StrangerSawChopMarkTicker").AddComponent<Ticker>();
            _ticker.enabled = true;
            return true;
        }

        /// <summary>
        /// Returns whether any mark is still fading. A false result makes the Ticker disable
        /// itself.
        /// </summary>
        static bool Tick(float now)
        {
            bool anyLive = false;
            for (int index = 0; index < Marks.Length; index++)
            {
                Mark mark = Marks[index];
                if (mark?.Live != true)
                    continue;
                // The instance was destroyed elsewhere, for example by a scene change, so the slot
                // is only marked idle.
                if (mark.Root == null)
                {
                    mark.Live = false;
                    continue;
                }
                float age = now - mark.PlacedAt;
                if (age >= BundySawChopMarkRules.LifetimeSeconds)
                {
                    // Expired marks are hidden, not destroyed, so the slot's instance can be
                    // reused.
                    mark.Live = false;
                    mark.Root.SetActive(false);
                    continue;
                }
                anyLive = true;
                ApplyAlpha(mark, BundySawChopMarkRules.Alpha(age));
            }
            return anyLive;
        }

        internal static void ClearAll()
        {
            for (int index = 0; index < Marks.Length; index++)
            {
                Mark mark = Marks[index];
                // Each slot is set to null, so the next TryPlace builds a fresh Mark. The ticker
                // stays alive and turns itself off on its next Update.
                Marks[index] = null;
                if (mark?.Root != null)
                    UnityEngine.Object.Destroy(mark.Root);
            }
            _placedCount = 0;
        }

        static bool Instantiate(Mark mark, GameObject prefab, int slot)
        {
            GameObject root = UnityEngine.Object.Instantiate(prefab);
            root.name = $"StrangerSawChopMark_{slot}";
            // The search includes inactive children, because prefab parts may be inactive. A
            // prefab with no renderer cannot be faded and is rejected.
            Renderer renderer = root.GetComponentInChildren<Renderer>(true);
            if (renderer == null)
            {
                UnityEngine.Object.Destroy(root);
                mark.Prefab = null;
                mark.Root = null;
                return false;
            }
            root.SetActive(false);
            mark.Prefab = prefab;
            mark.Root = root;
            mark.Renderer = renderer;
            Material material = renderer.sharedMaterial;
            // The fade multiplies the material's own _AlphaIntensity value, or 1 when the material
            // lacks that property.
            mark.AuthoredAlpha = material != null && material.HasProperty(AlphaIntensityId)
                ? material.GetFloat(AlphaIntensityId) : 1F;
            mark.Live = false;
            return true;
        }

        static void ApplyAlpha(Mark mark, float alpha)
        {
            // Skips the renderer update when the alpha is unchanged, which is the case for every
            // tick before the fade starts.
            if (alpha == mark.AppliedAlpha)
                return;
            mark.AppliedAlpha = alpha;
            Block.SetFloat(AlphaIntensityId, mark.AuthoredAlpha * alpha);
            mark.Renderer.SetPropertyBlock(Block);
        }

        /// <summary>
        /// Refuses anything with a rigidbody, and anything that belongs to an item, enemy, player,
        /// turret, mine, spike trap, door lock or animated trigger. Marks should only sit on
        /// scenery that does not move.
        /// </summary>
        static bool IsStaticSurface(Collider collider)
        {
            return collider.attachedRigidbody == null
                && collider.GetComponentInParent<GrabbableObject>() == null
                && collider.GetComponentInParent<EnemyAI>() == null
                && collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null
                && collider.GetComponentInParent<Turret>() == null
                && collider.GetComponentInParent<Landmine>() == null
                && collider.GetComponentInParent<SpikeRoofTrap>() == null
                && collider.GetComponentInParent<DoorLock>() == null
                && collider.GetComponentInParent<AnimatedObjectTrigger>() == null;
        }

        sealed class Mark
        {
            public GameObject Prefab;
            public GameObject Root;
            public Renderer Renderer;
            public float AuthoredAlpha;
            public float AppliedAlpha;
            public float PlacedAt;
            public bool Live;
        }

        sealed class Ticker : MonoBehaviour
        {
            void Update()
            {
                if (!Tick(Time.time))
                    enabled = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class BundySawChopMarkRoundPatches
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        static void OnSetShipReadyToLand() => BundySawChopMarks.ClearAll();

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        static void OnShipLeave() => BundySawChopMarks.ClearAll();

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPostfix]
        static void OnEndOfGame() => BundySawChopMarks.ClearAll();

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        static void OnDisconnect() => BundySawChopMarks.ClearAll();
    }
}
