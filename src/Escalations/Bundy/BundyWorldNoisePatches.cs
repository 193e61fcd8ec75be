/*
 * Forwards in-game events into the active Bundy brain as world noise: postfix patches cover a
 * breaker switch, a big door opening, the alarm cord, a turret going berserk, terminal audio, a
 * scan ping and a walkie transmission. Each patch supplies a position, a noise kind and, where the
 * game method exposes one, the player responsible. It then calls Report, which looks up the active
 * Bundy and hands the event over. When no Bundy is active the event is dropped. Exceptions from
 * the brain are caught and logged, so they do not escape into the patched game method.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.Bundy.AI;
using UnityEngine;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Harmony patches that route ambient gameplay events into Bundy's shared suspicion brain.
    /// Each patch is a tiny adapter: resolve Bundy, translate the event into world noise semantics,
    /// and let the brain decide how (or whether) to react in the current state.
    /// </summary>
    internal static class BundyWorldNoisePatchSupport
    {
        /// <summary>
        /// Reaction logic lives entirely in the brain; this method only finds it and forwards the
        /// event, with causedBy left null when the caller has no player.
        /// </summary>
        internal static void Report(Vector3 position, BundyWorldNoise meaning, PlayerControllerB? causedBy = null)
        {
            try
            {
                // Both the try-get result and the null check must pass; otherwise the event is
                // silently discarded.
                if (!MoonEscalationState.TryGetActiveStrangerBundy(out BundyAIBase? brain) || brain == null)
                {
                    return;
                }

                brain.OnWorldNoiseEvent(position, meaning, causedBy, -1f);
            }
            catch (System.Exception exception)
            {
                // The log names the noise kind through the catalog label, so a failure shows which
                // event broke.
                BundyPlugin.Log?.LogWarning($"[Bundy] world noise '{BundyWorldNoiseCatalog.GetLabel(meaning)}' failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Maps a player index received by an RPC to its player script. It returns null for a
        /// negative or out-of-range index or when StartOfRound has no instance; for example, index
        /// 4 with four players yields null, and the noise is then reported without a cause.
        /// </summary>
        internal static PlayerControllerB? ResolvePlayer(int playerIndex)
        {
            PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerIndex < 0 || playerIndex >= players.Length)
            {
                return null;
            }

            return players[playerIndex];
        }
    }

    [HarmonyPatch]
    internal static class BundyBreakerNoisePatch
    {
        /// <summary>
        /// This runs after every breaker switch in either direction, since there is no on/off
        /// filter here, unlike the door patch.
        /// </summary>
        [HarmonyPatch(typeof(BreakerBox), nameof(BreakerBox.SwitchBreaker))]
        [HarmonyPostfix]
        private static void PostSwitchBreaker(BreakerBox __instance)
        {
            if (__instance == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(__instance.transform.position, BundyWorldNoise.BreakerFlip);
        }
    }

    [HarmonyPatch]
    internal static class BundyBigDoorNoisePatch
    {
        [HarmonyPatch(typeof(TerminalAccessibleObject), nameof(TerminalAccessibleObject.SetDoorOpen))]
        [HarmonyPostfix]
        private static void PostSetDoorOpen(TerminalAccessibleObject __instance, bool open)
        {
            if (__instance == null || !open)
            {
                return;
            }

            // Closing a door should not look like an entrance, so only report the moment it opens.
            BundyWorldNoisePatchSupport.Report(__instance.transform.position, BundyWorldNoise.BigDoorOpen);
        }
    }

    [HarmonyPatch]
    internal static class BundyShipHornNoisePatch
    {
        /// <summary>
        /// Harmony binds the playerPullingCord argument by name, so it must match the patched
        /// method's parameter name; the position is the cord, and the cause is the pulling player.
        /// </summary>
        [HarmonyPatch(typeof(ShipAlarmCord), nameof(ShipAlarmCord.PullCordClientRpc))]
        [HarmonyPostfix]
        private static void PostPullCord(ShipAlarmCord __instance, int playerPullingCord)
        {
            if (__instance == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(
                __instance.transform.position,
                BundyWorldNoise.ShipHorn,
                BundyWorldNoisePatchSupport.ResolvePlayer(playerPullingCord));
        }
    }

    [HarmonyPatch]
    internal static class BundyTurretNoisePatch
    {
        /// <summary>
        /// The noise is placed at the turret rather than at the player who triggered it; that
        /// player is passed only as the cause.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.EnterBerserkModeClientRpc))]
        [HarmonyPostfix]
        private static void PostEnterBerserkMode(Turret __instance, int playerWhoTriggered)
        {
            if (__instance == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(
                __instance.transform.position,
                BundyWorldNoise.TurretFire,
                BundyWorldNoisePatchSupport.ResolvePlayer(playerWhoTriggered));
        }
    }

    [HarmonyPatch]
    internal static class BundyTerminalNoisePatch
    {
        /// <summary>
        /// No player is passed, so the brain receives this noise with a null cause.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.PlayTerminalAudioClientRpc))]
        [HarmonyPostfix]
        private static void PostPlayTerminalAudio(Terminal __instance)
        {
            if (__instance == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(__instance.transform.position, BundyWorldNoise.TerminalUse);
        }
    }

    [HarmonyPatch]
    internal static class BundyScanPingNoisePatch
    {
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingScan_performed))]
        [HarmonyPostfix]
        private static void PostPingScan()
        {
            // The ping is taken from the local player, so each client reports only its own scans,
            // positioned where that player stands.
            PlayerControllerB? localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(localPlayer.transform.position, BundyWorldNoise.ScanPing, localPlayer);
        }
    }

    [HarmonyPatch]
    internal static class BundyWalkieNoisePatch
    {
        [HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.SetLocalClientSpeaking))]
        [HarmonyPostfix]
        private static void PostSetLocalClientSpeaking(bool speaking)
        {
            // Only the moment a transmission is actually held open should alert Bundy.
            if (!speaking)
            {
                return;
            }

            // The position is the local player's body rather than the walkie item itself.
            PlayerControllerB? localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
            {
                return;
            }

            BundyWorldNoisePatchSupport.Report(localPlayer.transform.position, BundyWorldNoise.WalkieTransmit, localPlayer);
        }
    }
}
