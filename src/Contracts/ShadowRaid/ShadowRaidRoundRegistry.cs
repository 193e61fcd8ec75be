/*
 * Stamps object ids with the round in which they were registered and with their kind, in static
 * state shared by every caller. Register writes a stamp for the current round, and IsLive,
 * GetLiveIds and RewardCandidates use it to filter to that round. BeginNewRound advances the round
 * counter and removes the earlier stamps from the registry. It returns the removed ids grouped by
 * kind so the caller can deal with leftovers. Id 0 is ignored throughout.
 */
using System.Collections.Generic;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// Holds the ids removed by BeginNewRound, one list per kind. A kind with no ids is stored as
    /// null.
    /// </summary>
    internal readonly struct ShadowRaidStaleRoundObjects
    {
        /// <summary>
        /// Shared empty fallback, so each property returns an empty list rather than null for a
        /// kind with no stale ids.
        /// </summary>
        private static readonly List<ulong> None = new List<ulong>();

        private readonly List<ulong> _containers;
        private readonly List<ulong> _crates;
        private readonly List<ulong> _drives;
        private readonly List<ulong> _drills;
        private readonly List<ulong> _hoardingBugs;

        internal ShadowRaidStaleRoundObjects(
            List<ulong> containers,
            List<ulong> crates,
            List<ulong> drives,
            List<ulong> drills,
            List<ulong> hoardingBugs)
        {
            _containers = containers;
            _crates = crates;
            _drives = drives;
            _drills = drills;
            _hoardingBugs = hoardingBugs;
        }

        internal IReadOnlyList<ulong> Containers => _containers ?? None;
        internal IReadOnlyList<ulong> Crates => _crates ?? None;
        internal IReadOnlyList<ulong> Drives => _drives ?? None;
        internal IReadOnlyList<ulong> Drills => _drills ?? None;
        internal IReadOnlyList<ulong> HoardingBugs => _hoardingBugs ?? None;
        /// <summary>
        /// Zero means the round that was closed left nothing behind.
        /// </summary>
        internal int Count =>
            Containers.Count + Crates.Count + Drives.Count + Drills.Count + HoardingBugs.Count;
    }

    internal static class ShadowRaidRoundRegistry
    {
        private readonly struct RoundStamp
        {
            internal RoundStamp(int round, ShadowRaidObjectKind kind)
            {
                Round = round;
                Kind = kind;
            }

            internal int Round { get; }
            internal ShadowRaidObjectKind Kind { get; }
        }

        /// <summary>
        /// Keyed by id, so registering an id again replaces its round and kind.
        /// </summary>
        private static readonly Dictionary<ulong, RoundStamp> Stamps =
            new Dictionary<ulong, RoundStamp>();

        /// <summary>
        /// Rounds start at 1, and only BeginNewRound increments the counter.
        /// </summary>
        private static int _currentRound = 1;

        internal static int CurrentRound => _currentRound;

        internal static void Register(ulong id, ShadowRaidObjectKind kind)
        {
            // Id 0 is never stored, so IsLive and TryGetKind also report it as absent.
            if (id == 0ul)
            {
                return;
            }

            Stamps[id] = new RoundStamp(_currentRound, kind);
        }

        internal static bool IsLive(ulong id)
        {
            return id != 0ul
                && Stamps.TryGetValue(id, out RoundStamp stamp)
                && stamp.Round == _currentRound;
        }

        internal static bool TryGetKind(ulong id, out ShadowRaidObjectKind kind)
        {
            if (id != 0ul
                && Stamps.TryGetValue(id, out RoundStamp stamp))
            {
                kind = stamp.Kind;
                return true;
            }
            // On a miss, kind falls back to Container, the same bucket that BeginNewRound's
            // default branch uses.
            kind = ShadowRaidObjectKind.Container;
            return false;
        }

        internal static List<ulong> GetLiveIds()
        {
            List<ulong> result = new List<ulong>();
            foreach (KeyValuePair<ulong, RoundStamp> entry in Stamps)
            {
                if (entry.Value.Round == _currentRound)
                {
                    result.Add(entry.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the current round. For example, in round 3 every entry stamped in rounds 1 to 3
        /// is returned and removed, and CurrentRound becomes 4.
        /// </summary>
        internal static ShadowRaidStaleRoundObjects BeginNewRound()
        {
            int staleThroughRound = _currentRound;
            _currentRound++;

            List<ulong> containerIds = null;
            List<ulong> crateIds = null;
            List<ulong> driveIds = null;
            List<ulong> drillIds = null;
            List<ulong> hoardingBugIds = null;
            List<ulong> forgottenIds = null;
            // Ids are gathered first and removed after the loop, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (KeyValuePair<ulong, RoundStamp> entry in Stamps)
            {
                if (entry.Value.Round > staleThroughRound)
                {
                    continue;
                }

                switch (entry.Value.Kind)
                {
                    case ShadowRaidObjectKind.Crate: (crateIds ?? (crateIds = new List<ulong>())).Add(entry.Key); break;
                    case ShadowRaidObjectKind.Drive: (driveIds ?? (driveIds = new List<ulong>())).Add(entry.Key); break;
                    case ShadowRaidObjectKind.Drill: (drillIds ?? (drillIds = new List<ulong>())).Add(entry.Key); break;
                    case ShadowRaidObjectKind.HoardingBug: (hoardingBugIds ?? (hoardingBugIds = new List<ulong>())).Add(entry.Key); break;
                    // Container and any kind not listed above land in the containers list.
                    default: (containerIds ?? (containerIds = new List<ulong>())).Add(entry.Key); break;
                }
                (forgottenIds ?? (forgottenIds = new List<ulong>())).Add(entry.Key);
            }
            if (forgottenIds != null)
            {
                for (int i = 0; i < forgottenIds.Count; i++)
                {
                    Stamps.Remove(forgottenIds[i]);
                }
            }
            return new ShadowRaidStaleRoundObjects(
                containerIds,
                crateIds,
                driveIds,
                drillIds,
                hoardingBugIds);
        }

        /// <summary>
        /// Keeps, in their original order, the nonzero ids from placementThisRound that appear in
        /// liveIds and are still stamped with the current round, dropping duplicates. For example,
        /// placement [5, 0, 7, 5] with live [5, 7], where 7 was stamped in an earlier round, gives
        /// [5].
        /// </summary>
        internal static List<ulong> RewardCandidates(
            IReadOnlyList<ulong> placementThisRound,
            IReadOnlyList<ulong> liveIds)
        {
            List<ulong> result = new List<ulong>();
            if (placementThisRound == null || placementThisRound.Count == 0 || liveIds == null || liveIds.Count == 0)
            {
                return result;
            }

            // A set makes each membership check constant time. The duplicate check on result stays
            // linear.
            HashSet<ulong> liveSet = new HashSet<ulong>();
            for (int i = 0; i < liveIds.Count; i++)
            {
                liveSet.Add(liveIds[i]);
            }
            for (int i = 0; i < placementThisRound.Count; i++)
            {
                ulong id = placementThisRound[i];
                if (id != 0ul && liveSet.Contains(id) && IsLive(id) && !result.Contains(id))
                {
                    result.Add(id);
                }
            }
            return result;
        }
    }
}
