using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Experience.Scan;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations.Congregation
{
    // Hydrates the long knife off the stock knife on StartOfRound.Awake. No-op once resolved.
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class CongregationLootPatches
    {
        /// <summary>
        /// This runs on every StartOfRound.Awake, with warnIfMissing set, so a missing stock knife
        /// is reported once the game has loaded its assets.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            CongregationLoot.HydrateVanillaKnife(true);
        }
    }
}
