using System;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Static entry point; all state lives on the marker component, so repeated calls for one
    /// instance do no extra work.
    /// </summary>
    internal static class BundyStrangerEmployee
    {
        // Grafts the 68-bone employee body over the original one. Idempotent per
        // instance; returns false when the strip is off or the graft fails.
        internal static bool TryApplyToInstance(BundyAIBase instance)
        {
            // The employee body shares the sack's config switch, so turning the vanilla-friendly
            // stranger off disables both.
            if (instance == null || !BundyStrangerSack.Enabled) return false;
            var marker = instance.GetComponent<BundyStrangerEmployeeMarker>();
            // A marker with a live Root means the graft already ran; a marker whose Root was
            // destroyed is retried.
            if (marker != null && marker.Root != null) return true;
            if (
                !BundyStrangerEmployeeRig.TryAttach(
                    instance.gameObject,
                    instance.creatureAnimator,
                    BundyAssetSet.EmployeePrefab,
                    out marker,
                    out string failure))
            {
                // If the body cannot be grafted over the original, the caller
                // falls back to the sack over the original body.
                BundyPlugin.Log?.LogWarning(
                    $"[Bundy] Employee body skipped; the sack goes over the original body: {failure}");
                return false;
            }
            // Run only after a successful attach, because the refresh needs the marker's Root and
            // renderer lists.
            RefreshVisibilityCaches(instance);
            BundyPlugin.Log?.LogInfo(
                $"[Bundy] Employee body attached: renderers={marker.Renderers.Length}, " +
                $"originalRenderersHidden={marker.ReplacedRenderers.Length}, canonicalBones=68, controller unchanged.");
            return true;
        }

        // Re-filters the cached renderer arrays so the replaced body renderers
        // are dropped and the new ones are listed, then keeps the replaced ones hidden.
        internal static void RefreshVisibilityCaches(BundyAIBase instance)
        {
            // Does nothing unless a graft has succeeded on this instance.
            var marker = instance != null ? instance.GetComponent<BundyStrangerEmployeeMarker>() : null;
            if (marker == null || marker.Root == null) return;
            // A null cache is seeded from every child renderer, inactive ones included, so the
            // replaced body can still be filtered out.
            instance.skinnedMeshRenderers = BundyStrangerEmployeeRig.FilterVisibilityCache(
                instance.skinnedMeshRenderers ?? instance.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true),
                marker.Renderers,
                marker.ReplacedRenderers);
            // Plain mesh renderers gain nothing new; they only lose any that were replaced.
            instance.meshRenderers = BundyStrangerEmployeeRig.FilterVisibilityCache(
                instance.meshRenderers ?? instance.GetComponentsInChildren<UnityEngine.MeshRenderer>(true),
                Array.Empty<UnityEngine.MeshRenderer>(),
                marker.ReplacedRenderers);
            // Disabling again here keeps the old body hidden even if something re-enabled it after
            // the graft.
            foreach (var renderer in marker.ReplacedRenderers)
            {
                if (renderer != null) renderer.enabled = false;
            }
        }
    }
}
