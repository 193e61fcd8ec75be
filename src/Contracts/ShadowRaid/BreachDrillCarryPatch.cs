using HarmonyLib;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid;

/// <summary>
/// Re-applies the breach drill's held pose after vanilla <c>GrabbableObject.LateUpdate</c> has
/// positioned a held item.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
internal static class BreachDrillCarryPatch
{
    /// <summary>
    /// Runs last among postfixes, so the drill's pose overrides any other patch that positions held
    /// items in LateUpdate.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(GrabbableObject __instance)
    {
        // Items on the ground and held items without a drill component are left exactly as vanilla
        // placed them.
        if (!__instance.isHeld || !__instance.TryGetComponent<BreachDrillItem>(out BreachDrillItem tool))
        {
            return;
        }

        tool.ApplyHeldPoseAfterVanilla();
    }
}
