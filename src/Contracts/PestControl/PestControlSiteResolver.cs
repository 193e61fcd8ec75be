/*
 * Picks a trap site for a pest-control round. It tries authored sites in order, then runs a ranked
 * scan and tries up to a capped number of ranked sites, yielding between attempts so the search
 * spreads over coroutine steps. Each candidate goes through a fixed chain of checks on the source.
 * The first candidate that passes them all is handed to the callback, and each rejected one is
 * reported back to the source with the stage it failed at. The round then spawns the trap on the
 * resolved site or falls back to salvage with a reason.
 */
using System;
using System.Collections;

namespace TelviVia.Contracts.PestControl
{
    internal static class PestControlSiteResolver
    {
        internal const string NoSiteReason = "no fully valid authored or procedural trap site was available";
        internal const string SpawnFailedReason = "the network trap prefab could not be spawned";

        /// <summary>
        /// done receives the site, whether it was authored, and its index, or null, false and -1
        /// when nothing passed.
        /// </summary>
        internal static IEnumerator Resolve<TSite>(IPestControlSiteSource<TSite> source, int maxRanked, bool reserve,
            Action<TSite, bool, int> done) where TSite : class
        {
            int authoredCount = source.AuthoredCount;
            for (int i = 0; i < authoredCount; i++)
            {
                TSite accepted = TryAccept(source, true, i, authoredCount, reserve);
                if (accepted != null)
                {
                    done?.Invoke(accepted, true, i);
                    yield break;
                }

                yield return null;
            }

            // The scan runs to completion, forwarding its yields, before RankedCount is read, so
            // the count reflects the scan.
            IEnumerator scan = source.ScanRanked();
            while (scan.MoveNext())
                yield return scan.Current;

            int rankedCount = source.RankedCount;
            // With 10 ranked sites and maxRanked 4, only indices 0 to 3 are tried; zero or
            // negative tries none.
            int limit = Math.Min(rankedCount, maxRanked);
            for (int i = 0; i < limit; i++)
            {
                TSite accepted = TryAccept(source, false, i, rankedCount, reserve);
                if (accepted != null)
                {
                    done?.Invoke(accepted, false, i);
                    yield break;
                }

                if (i + 1 < limit)
                    yield return null;
            }

            done?.Invoke(null, false, -1);
        }

        /// <summary>
        /// A null trySpawn counts as a spawn failure.
        /// </summary>
        internal static bool CompleteRound<TSite>(TSite resolved, Func<TSite, bool> trySpawn, Action<string> fallbackToSalvage)
            where TSite : class
        {
            if (resolved == null)
            {
                fallbackToSalvage?.Invoke(NoSiteReason);
                return false;
            }

            if (trySpawn != null && trySpawn(resolved))
                return true;

            fallbackToSalvage?.Invoke(SpawnFailedReason);
            return false;
        }

        private static TSite TryAccept<TSite>(IPestControlSiteSource<TSite> source, bool authored, int index, int count, bool reserve)
            where TSite : class
        {
            TSite site; string reason; PestControlSiteStage stage;
            // Checks short-circuit, so stage names the first failure. Reservation runs last, so it
            // happens only after every other check passes. On a Pose failure, site may be null
            // when passed to Rejected.
            if (!source.TryLoad(authored, index, out site, out reason) || site == null) stage = PestControlSiteStage.Pose;
            else if (!source.CheckVolume(site, out reason)) stage = PestControlSiteStage.Volume;
            else if (!source.CheckLever(site, out reason)) stage = PestControlSiteStage.Lever;
            else if (!source.FinalizeAccessories(site, out reason)) stage = PestControlSiteStage.Accessories;
            else if (reserve && !source.Reserve(site, out reason)) stage = PestControlSiteStage.Reservation;
            else return site;
            source.Rejected(site, authored, index, count, stage, reason);
            return null;
        }
    }
}
