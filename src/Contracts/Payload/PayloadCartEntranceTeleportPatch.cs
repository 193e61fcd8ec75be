/*
 * Harmony postfixes on EntranceTeleport hand the active payload cart to
 * CrossPortalWithPlayerServer after a player passes through an entrance. TeleportPlayer covers
 * this machine's local player, and TeleportPlayerClientRpc covers the player named by its index.
 * Both do nothing when no cart is active.
 */
using System.Collections.Concurrent;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore;
using ZENRIRIXCore.Players;

namespace TelviVia.Contracts.Payload
{
    [HarmonyPatch(typeof(EntranceTeleport))]
    internal static class PayloadCartEntranceTeleportPatch
    {
        [HarmonyPatch("TeleportPlayer")]
        [HarmonyPostfix]
        private static void TeleportPlayerPostfix(EntranceTeleport __instance)
        {
            PayloadCartController payloadCartController = PayloadContract.ActiveCart;
            if (payloadCartController != null && GameNetworkManager.Instance != null)
            {
                // The local player is passed because TeleportPlayer runs for the player on this
                // machine.
                payloadCartController.CrossPortalWithPlayerServer(GameNetworkManager.Instance.localPlayerController, __instance);
            }
        }

        [HarmonyPatch("TeleportPlayerClientRpc")]
        [HarmonyPostfix]
        private static void TeleportPlayerClientRpcPostfix(EntranceTeleport __instance, int playerObj)
        {
            PayloadCartController payloadCartController = PayloadContract.ActiveCart;
            PlayerControllerB[] array = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // playerObj is an index into allPlayerScripts, so it is bounds-checked before use.
            if (payloadCartController != null && array != null && playerObj >= 0 && playerObj < array.Length)
            {
                payloadCartController.CrossPortalWithPlayerServer(array[playerObj], __instance);
            }
        }
    }
}
