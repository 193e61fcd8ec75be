using System;
using System.Linq;
using UnityEngine;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Completion and claim rules for the interior pickup objective.
    /// </summary>
    internal static class SideObjectiveWesleyInteriorRules
    {
        internal static bool Completed(
            bool objectiveCompleted,
            int count,
            int required,
            bool rewardSpawned)
        {
            // Any one signal completes: the source flag, reaching a positive requirement, or the
            // reward having spawned. Required 0 alone never completes.
            return objectiveCompleted || (required > 0 && count >= required) || rewardSpawned;
        }

        /// <summary>
        /// A reward counts as claimed once a trigger seen enabled has its collider disabled,
        /// or when the reward was taken.
        /// </summary>
        internal static bool RewardClaimed(
            bool triggerSeenEnabled,
            int triggerColliderEnabled,
            bool rewardTaken)
        {
            // A disabled collider counts only after the trigger has been seen enabled, so a
            // trigger that starts disabled is not a claim.
            return (triggerSeenEnabled && triggerColliderEnabled == 0) || rewardTaken;
        }
    }

    /// <summary>
    /// Per-card de-duplication for interior and trial credit, so one station or phase
    /// contributes once.
    /// </summary>
    internal sealed class SideObjectiveCreditLedger
    {
        private SideObjectiveSource _source;
        private string _scope = string.Empty;
        private string _entry = string.Empty;
        private int _stepsCredited;

        internal bool CompletionCredited { get; private set; }
        internal bool ClaimCredited { get; private set; }

        /// <summary>
        /// Calling Begin again with the same identity keeps credit already taken; only a change
        /// resets it.
        /// </summary>
        internal void Begin(SideObjectiveSource source, string scope, string entry)
        {
            scope = scope ?? string.Empty;
            entry = entry ?? string.Empty;
            if (source == _source
                && string.Equals(scope, _scope, StringComparison.Ordinal)
                && string.Equals(entry, _entry, StringComparison.Ordinal))
            {
                return;
            }

            // A new card (new source, scope, or station) is not the same credit.
            Reset();
            _source = source;
            _scope = scope;
            _entry = entry;
        }

        internal void Reset()
        {
            _source = SideObjectiveSource.None;
            _scope = string.Empty;
            _entry = string.Empty;
            _stepsCredited = 0;
            CompletionCredited = false;
            ClaimCredited = false;
        }

        /// <summary>
        /// Consume the next step toward the configured requirement at most once, so a repeated
        /// reading cannot count for the same station again.
        /// </summary>
        internal bool TryTakeStep(int count, int required, out int step)
        {
            // Steps are capped by both count and required, so a count above the requirement
            // credits no extra steps. For example count 5, required 3 credits steps 1 to 3, one
            // per call.
            int ceiling = System.Math.Min(count, required);
            if (_stepsCredited >= ceiling)
            {
                step = 0;
                return false;
            }

            // Only one step is taken per call, even when count jumped by several.
            step = ++_stepsCredited;
            return true;
        }

        internal bool TryTakeCompletion()
        {
            if (CompletionCredited)
            {
                return false;
            }

            CompletionCredited = true;
            return true;
        }

        internal bool TryTakeClaim()
        {
            // A claim is credited only after completion was credited, and only once.
            if (!CompletionCredited || ClaimCredited)
            {
                return false;
            }

            ClaimCredited = true;
            return true;
        }
    }
}
