/*
 * Adds contract labels to Company rows in optional moon-catalogue terminal types by placing a
 * postfix on each type's GetNodeText. Initialize stores the Harmony instance and makes a first
 * pass. A Terminal.Start postfix calls EnsurePatched again, so a catalogue type that can only be
 * found by then is patched too. The PatchedMethods set keeps any method from receiving the postfix
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Interop;
using ZENRIRIXCore.Moons;

namespace TelviVia.Contracts._Shared
{
    internal static class MoonContractOptionalTerminalCompatibility
    {
        private static Harmony _harmony;

        internal static void Initialize(Harmony harmony) { _harmony = harmony; EnsurePatched(); }

        internal static void EnsurePatched()
        {
            // Nothing happens before Initialize has stored a Harmony instance.
            if (_harmony == null) return;
            foreach (string typeName in MoonRowText.CatalogueTypeNames)
                try
                {
                    Type type = TypeLookup.Find(typeName);
                    // Looks for an instance GetNodeText(TerminalNode) of any visibility; a type
                    // that cannot be found is skipped silently, while a wrong signature is warned
                    // about.
                    MethodInfo method = type?.GetMethod("GetNodeText", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] { typeof(TerminalNode) }, null);
                    if (type == null) continue;
                    if (method == null || method.ReturnType != typeof(string))
                    {
                        ContractsBootstrap.Log?.LogWarning("[TerminalCompat] Unsupported catalogue signature: " + typeName + ".GetNodeText(TerminalNode). Detail rows unavailable.");
                        continue;
                    }
                    if (PatchedMethods.Contains(method)) continue;
                    // Priority.Last orders this postfix after other postfixes on the same method,
                    // so labels are added to the text they have already produced.
                    HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(MoonContractOptionalTerminalCompatibility), nameof(CataloguePostfix))) { priority = Priority.Last };
                    _harmony.Patch(method, postfix: postfix);
                    PatchedMethods.Add(method);
                    ContractsBootstrap.Log?.LogInfo("[MoonContracts.TerminalCompat] Added contract detail-row adapter for " + typeName + ".GetNodeText.");
                }
                catch (System.Exception exception)
                {
                    // A failure on one type is logged, and the loop moves on to the next type.
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.TerminalCompat] Could not patch " + typeName + ": " + exception.Message);
                }
        }

        // Terminal.GetNodeText is virtual and shared by terminal application
        // overrides; this late postfix only adds tokens to an ordinary Company row.
        // It does not overwrite ownership names or contract-selection text.
        private static void CataloguePostfix(ref string __result)
        {
            // Looks the terminal up with a scene search on every call and edits the returned text
            // in place.
            MoonContractTerminalTextPatch.AddCatalogueLabels(UnityEngine.Object.FindObjectOfType<Terminal>(), ref __result, true);
        }

        private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
    }

    // Runs after Terminal.Start so load order cannot remove the independent terminal path.
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class MoonContractOptionalTerminalCompatibilityStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance)
        {
            // EnsurePatched skips methods it has already patched, so calling it on every terminal
            // start adds no duplicate postfixes.
            MoonContractOptionalTerminalCompatibility.EnsurePatched();
            MoonsPlusContractLabelPatch.EnsurePatched(__instance);
        }
    }
}
