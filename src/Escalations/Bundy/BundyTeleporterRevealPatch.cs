/*
 * Harmony postfix that passes a normal ship teleporter press to the active stranger Bundy, with
 * the player targeted on the ship's map screen and the teleporter's position.
 */
using HarmonyLib;
using UnityEngine;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.Bundy
{
    // Postfix on the client teleporter RPC that relays the map's targeted
    // player to the active stranger Bundy as a teleporter reveal.
    [HarmonyPatch]
    internal static class BundyTeleporterRevealPatch
    {
        /// <summary>
        /// Returning true makes Harmony apply the patch; the log confirms it at load.
        /// </summary>
        private static bool Prepare()
        {
            TelviVia.Bootstrap.BundyPlugin.Log?.LogInfo("[Bundy] BundyTeleporterRevealPatch applied: ShipTeleporter.PressTeleportButtonClientRpc postfix is live (D4 teleporter reveal).");
            return true;
        }

        [HarmonyPatch(typeof(ShipTeleporter), "PressTeleportButtonClientRpc")]
        [HarmonyPostfix]
        private static void PostPressTeleportButton(ShipTeleporter __instance)
        {
            // Presses of the inverse teleporter are ignored, and nothing happens without an active
            // stranger Bundy or a map target.
            if (__instance == null || __instance.isInverseTeleporter) return;
            if (!MoonEscalationState.TryGetActiveStrangerBundy(out var bundy) || bundy == null) return;
            var target = StartOfRound.Instance?.mapScreen?.targetedPlayer;
            if (target == null) return;
            // Falls back to the teleporter's own transform when no teleporterPosition is set.
            var source = __instance.teleporterPosition != null
                ? __instance.teleporterPosition.position
                : __instance.transform.position;
            bundy.OnShipTeleporterActivated(target, source);
        }
    }
}
