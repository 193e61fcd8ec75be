/*
 * Holds the pure decision rules for using host dummy players as Bundy victims; callers pass flags
 * and numbers, and nothing here touches game state. IsHostDummy does the classification.
 * KeepOnlyDummiesWhenAny narrows a candidate list, and the Should* rules decide target
 * reselection, finisher windows and forced critical hits.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundyDummyVictimPolicy
    {
        internal static bool IsHostDummy(
            bool isServer,
            bool isOwner,
            bool isPlayerControlled,
            bool isPlayerDead,
            bool isLocalPlayer,
            bool clientListMapsActualIdToThisSlot)
        {
            return isServer && isOwner && isPlayerControlled && !isPlayerDead && !isLocalPlayer &&
                   !clientListMapsActualIdToThisSlot;
        }

        /// <summary>
        /// Compacts the list in place and keeps the dummies in their original order. For example,
        /// [a, D1, b, D2] becomes [D1, D2]. When no candidate is a dummy, the list is left
        /// unchanged.
        /// </summary>
        internal static void KeepOnlyDummiesWhenAny<T>(
            List<T> candidates,
            Predicate<T> isDummy)
        {
            int dummyCount = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                T candidate = candidates[i];
                if (isDummy(candidate))
                {
                    candidates[dummyCount++] = candidate;
                }
            }

            if (dummyCount == 0)
            {
                return;
            }

            candidates.RemoveRange(dummyCount, candidates.Count - dummyCount);
        }

        internal static bool ShouldReselectStrangerTarget(
            bool currentTargetLiving,
            bool currentTargetIsDummy,
            bool anyLivingDummy)
        {
            // Reselects when the current target is dead, or when it is a non-dummy while some
            // living dummy exists.
            return !currentTargetLiving || (!currentTargetIsDummy && anyLivingDummy);
        }

        internal static bool ShouldStartDummyFinisher(
            bool usesForcedCriticalGate,
            bool finishersReady,
            bool victimIsHostDummy,
            bool previousDummyWindowUnused)
        {
            return usesForcedCriticalGate && finishersReady && victimIsHostDummy &&
                   !previousDummyWindowUnused;
        }

        internal static bool ShouldKeepDummyFinisherWindow(
            bool windowOpenedForDummy,
            bool slotIsLivingHostDummy)
        {
            // A window not opened for a dummy is always kept.
            return !windowOpenedForDummy || slotIsLivingHostDummy;
        }

        internal static bool ShouldForceCritical(
            bool usesForcedCriticalGate,
            bool finishersReady,
            int preHitHealth,
            int damage,
            bool criticallyInjured)
        {
            // Two examples: health 20 with damage 30 on a target not critically injured is
            // eligible (30 < 50), while health 40 with damage 60 is not eligible.
            bool killEligible = preHitHealth > damage ||
                                (damage < 50 && !criticallyInjured);
            return usesForcedCriticalGate && finishersReady &&
                   preHitHealth < 100 && killEligible;
        }
    }
}
