/*
 * Harmony postfixes on four player methods report to SurveyDroneItem once the stock method has
 * finished. The three release paths (no longer held, placed, dropped) each pass the released
 * object to NoteLetGo, and the grab RPC passes the receiving player to NoteGrabbedBy.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.Survey
{
    /// <summary>
    /// Release bookkeeping by way of the stock release paths. Each path is a place where the
    /// holding of a beacon ends.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetObjectAsNoLongerHeld),
        new System.Type[] { typeof(bool), typeof(bool), typeof(Vector3), typeof(GrabbableObject), typeof(int) })]
    internal static class SurveyBeaconSetObjectAsNoLongerHeldPatch
    {
        // Harmony fills dropObject by matching the patched method's parameter name, so renaming it
        // breaks the injection.
        [HarmonyPostfix]
        private static void Postfix(GrabbableObject dropObject) => SurveyDroneItem.NoteLetGo(dropObject);
    }

    /// <summary>
    /// Placing an object on a surface ends the holding just as dropping does.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlaceGrabbableObject),
        new System.Type[] { typeof(Transform), typeof(Vector3), typeof(bool), typeof(GrabbableObject) })]
    internal static class SurveyBeaconPlaceGrabbableObjectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GrabbableObject placeObject) => SurveyDroneItem.NoteLetGo(placeObject);
    }

    /// <summary>
    /// The method is found by its string name plus this exact type list, so a changed signature
    /// makes the patch miss.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "DropHeldItem",
        new System.Type[] { typeof(GrabbableObject), typeof(bool), typeof(bool), typeof(Vector3), typeof(Vector3),
            typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(bool), typeof(bool) })]
    internal static class SurveyBeaconDropHeldItemPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GrabbableObject dropItem) => SurveyDroneItem.NoteLetGo(dropItem);
    }

    /// <summary>
    /// Resolves a pickup RPC to the player who received it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc",
        new System.Type[] { typeof(bool), typeof(Unity.Netcode.NetworkObjectReference) })]
    internal static class SurveyBeaconGrabObjectClientRpcPatch
    {
        // __instance is the player on which the RPC ran.
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, bool grabValidated)
        {
            // Rejected grabs are skipped, so only accepted pickups are recorded.
            if (grabValidated)
                SurveyDroneItem.NoteGrabbedBy(__instance);
        }
    }
}
