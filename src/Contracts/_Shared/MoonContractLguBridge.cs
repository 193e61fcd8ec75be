/*
 * Keeps Lategame Upgrades' active contract in step with the contract chosen for the current level,
 * on the host only, and keeps breach hard drives out of grabs. ApplyCurrentContractToLGU maps the
 * level's contract to an LGU type string. It then records an assignment that already matches,
 * applies a new one, or, when LGU refuses, queues a retry that TickPendingApply drives on later
 * calls. The owned planet/type pair is the shared state that lets a later call clear only an
 * assignment this bridge made. Two Harmony patches refuse grabs of soldier-carried or extracted
 * drives: one on GrabItem and one on the grab server RPC.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared
{
    // Mirrors the current level's contract into Lategame Upgrades' own contract
    // manager whenever LGU has an equivalent, so both mods agree on the current
    // contract. Only an assignment this bridge made is ever cleared again.
    internal static class MoonContractLguBridge
    {
        // How long a refused assignment is retried.
        private const float PendingApplyTimeoutSeconds = 30f;

        /// <summary>
        /// Retry state set by BeginPending and wiped by ClearPending; a null _pendingType means no
        /// retry is queued, which is TickPendingApply's first check.
        /// </summary>
        private static string _pendingPlanet;
        private static string _pendingType;
        private static string _pendingReason;
        /// <summary>
        /// Absolute Time.realtimeSinceStartup value after which the retry gives up.
        /// </summary>
        private static float _pendingDeadline;
        /// <summary>
        /// Set once a tick sees the dungeon not generated, so a floor that was already finished
        /// when the retry began does not end it; only a finish after a reset counts.
        /// </summary>
        private static bool _pendingSawGenerationReset;
        /// <summary>
        /// Planet/type pair this bridge applied or found already matching; only a matching pair
        /// allows the bridge to clear LGU's contract.
        /// </summary>
        private static string _ownedPlanet;
        private static string _ownedType;

        /// <summary>
        /// Null for every contract without an LGU counterpart; that null is what IsLguBacked and
        /// the other callers test.
        /// </summary>
        internal static string LguTypeStringFor(MoonContractType contract)
        {
            switch (contract)
            {
                case MoonContractType.LguDataRetrieval: return "Data";
                case MoonContractType.LguExtermination: return "Exterminator";
                case MoonContractType.LguExtraction: return "Extraction";
                case MoonContractType.LguExorcism: return "Exorcism";
                case MoonContractType.LguDefusal: return "Defusal";
                default: return null;
            }
        }

        internal static bool IsLguBacked(MoonContractType contract)
        {
            return LguTypeStringFor(contract) != null;
        }

        /// <summary>
        /// A contract with no LGU type is always available; an LGU-backed one needs LGU loaded, its
        /// members resolved and the type offered.
        /// </summary>
        internal static bool IsContractCapabilityAvailable(MoonContractType contract)
        {
            string lguType = LguTypeStringFor(contract);
            if (lguType == null) return true;
            return LategameUpgradesCompat.IsLoaded && LategameUpgradesCompat.IsUsable &&
                LategameUpgradesCompat.IsContractTypeAvailable(lguType);
        }

        /// <summary>
        /// The reason only feeds log text and the apply or clear calls. Any queued retry is dropped
        /// first, so each call starts fresh, and a refused apply queues a new retry only when
        /// allowRetry is true.
        /// </summary>
        internal static void ApplyCurrentContractToLGU(string reason, bool allowRetry = true)
        {
            ClearPending();
            if (!LategameUpgradesCompat.IsLoaded) return;
            if (!LategameUpgradesCompat.IsUsable)
            {
                ContractsBootstrap.Log?.LogDebug("[MoonContracts.LGU] Bridge skipped; LGU members did not resolve (" + reason + ").");
                return;
            }
            // Only the host or server writes LGU's contract; clients return without touching it.
            if (!NetRole.IsServerOrHost()) return;

            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null) return;

            string planet = level.PlanetName;
            string lguType = LguTypeStringFor(MoonContractState.GetContractForLevel(level));
            // Read before branching because both the match check and the clearing path need the
            // active pair.
            bool hasActive = LategameUpgradesCompat.TryGetActiveContract(out string activePlanet, out string activeType);

            if (!string.IsNullOrEmpty(lguType) && LategameUpgradesCompat.IsContractTypeAvailable(lguType))
            {
                // LGU already holds this planet and type (compared case-insensitively): nothing is
                // applied, but ownership is still recorded so a later non-LGU contract can clear
                // it.
                if (hasActive &&
                    string.Equals(activePlanet, planet, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(activeType, lguType, StringComparison.OrdinalIgnoreCase))
                {
                    RecordOwnership(planet, lguType);
                    return;
                }
                if (LategameUpgradesCompat.TryApplyContract(planet, lguType, reason))
                {
                    RecordOwnership(planet, lguType);
                    return;
                }
                // A refused apply is handed to TickPendingApply, which keeps retrying until the
                // floor finishes generating or 30 seconds pass.
                if (allowRetry) BeginPending(planet, lguType, reason);
                return;
            }

            // Not LGU-backed: clear LGU's contract only when this bridge assigned it on this moon.
            if (!hasActive || !OwnsCurrentAssignment(activePlanet, activeType)) return;
            // An owned assignment on another planet is left alone; only the current moon's is
            // cleared.
            if (!string.Equals(activePlanet, planet, StringComparison.OrdinalIgnoreCase)) return;

            ContractsBootstrap.Log?.LogInfo("[MoonContracts.LGU] Clearing the '" + activeType + "' contract this bridge assigned on " +
                planet + "; Contracted's assignment is not LGU-backed (" + reason + ").");
            // Ownership is dropped only when the clear succeeds, so a failed clear is tried again
            // on the next call.
            if (LategameUpgradesCompat.TryClearContract(reason)) ForgetOwnership();
        }

        private static void RecordOwnership(string planet, string lguType)
        {
            _ownedPlanet = planet;
            _ownedType = lguType;
        }

        private static void ForgetOwnership()
        {
            _ownedPlanet = null;
            _ownedType = null;
        }

        /// <summary>
        /// False while nothing is owned; otherwise both planet and type must match, ignoring case.
        /// </summary>
        private static bool OwnsCurrentAssignment(string activePlanet, string activeType)
        {
            return _ownedType != null &&
                string.Equals(_ownedPlanet, activePlanet, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_ownedType, activeType, StringComparison.OrdinalIgnoreCase);
        }

        private static void BeginPending(string planet, string lguType, string reason)
        {
            _pendingPlanet = planet;
            _pendingType = lguType;
            _pendingReason = reason;
            // Example: a retry begun at realtime 100 s gives up at 130 s unless the floor finishes
            // first.
            _pendingDeadline = Time.realtimeSinceStartup + PendingApplyTimeoutSeconds;
            _pendingSawGenerationReset = false;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.LGU] LGU's contract manager was not ready; retrying '" + lguType + "' on " +
                planet + " until the floor finishes generating (" + reason + ").");
        }

        private static void ClearPending()
        {
            _pendingPlanet = null;
            _pendingType = null;
            _pendingReason = null;
            _pendingDeadline = 0f;
            _pendingSawGenerationReset = false;
        }

        // Retries a refused assignment until it lands, the floor finishes a fresh
        // generation, or the retry window runs out.
        internal static void TickPendingApply()
        {
            if (_pendingType == null) return;
            // Losing the host role drops the retry, since only the host may apply.
            if (!NetRole.IsServerOrHost())
            {
                ClearPending();
                return;
            }
            // Each tick makes one apply attempt, with " (retry)" added to the reason.
            if (LategameUpgradesCompat.TryApplyContract(_pendingPlanet, _pendingType, _pendingReason + " (retry)"))
            {
                RecordOwnership(_pendingPlanet, _pendingType);
                ClearPending();
                return;
            }

            RoundManager roundManager = RoundManager.Instance;
            bool generated = roundManager != null && roundManager.dungeonFinishedGeneratingForAllPlayers;
            if (!generated) _pendingSawGenerationReset = true;
            // Example: a tick sees generated true with no reset, a later tick sees false and sets
            // the reset flag, and the next true then counts as a finished floor.
            bool floorFinished = generated && _pendingSawGenerationReset;
            // The retry stops only on a fresh finished floor or a passed deadline; otherwise it
            // waits for the next tick.
            if (!floorFinished && Time.realtimeSinceStartup < _pendingDeadline) return;

            ContractsBootstrap.Log?.LogWarning("[MoonContracts.LGU] Gave up assigning '" + _pendingType + "' on " + _pendingPlanet +
                ": LGU's contract manager never became ready " +
                (floorFinished ? "before the floor finished generating" : "within the retry window") +
                " (" + _pendingReason + ").");
            ClearPending();
        }
    }

    // Counts ordinary scrap grabs for the round stats. A breach drive a soldier
    // carries, or one already extracted, is neither grabbed nor counted.
    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    internal static class MoonContractScrapGrabStatsPatch
    {
        /// <summary>
        /// Returning false skips GrabItem. &amp;&amp; binds tighter than ||, so the grab proceeds
        /// for a non-drive, or for a drive with a carrier id of 0 that is not extracted.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(GrabbableObject __instance)
        {
            BreachHardDriveItem drive = __instance != null ? __instance.GetComponent<BreachHardDriveItem>() : null;
            return drive == null || drive.SoldierCarrierNetworkId == 0UL && !drive.Extracted;
        }

        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance)
        {
            var drive = __instance != null ? __instance.GetComponent<BreachHardDriveItem>() : null;
            // Harmony still runs postfixes when a prefix skips the original, so the drive test is
            // repeated here to keep refused drive grabs out of the stats.
            if (drive != null && (drive.SoldierCarrierNetworkId != 0UL || drive.Extracted)) return;
            MoonContractRoundStats.RecordScrapGrabbed(__instance);
        }
    }

    // The server refuses a grab request for a breach drive a soldier carries or
    // that was already extracted.
    [HarmonyPatch]
    internal static class BlacksiteSoldierHeldDriveGrabGuardPatch
    {
        /// <summary>
        /// Picks the overload taking a single NetworkObjectReference; the prefix's parameter
        /// matches it by name.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerControllerB), "GrabObjectServerRpc", new[] { typeof(NetworkObjectReference) });
        }

        private static bool Prefix(NetworkObjectReference grabbedObject)
        {
            // A reference that does not resolve to a NetworkObject lets the RPC run unchanged.
            if (!grabbedObject.TryGet(out NetworkObject networkObject) || networkObject == null) return true;
            BreachHardDriveItem drive = networkObject.GetComponent<BreachHardDriveItem>();
            return drive == null || drive.SoldierCarrierNetworkId == 0UL && !drive.Extracted;
        }
    }
}
