/*
 * Runs one landing placement search in time slices and connects it to the placement cache. The
 * constructor looks the key up. A stored entry starts a search seeded with it; otherwise a full
 * search over the nodes starts at once. A probe that ends without a placement and without hitting
 * its bound is kept as _refused and replaced by a full search, and the totals add both. A
 * non-probe search that finds a placement without hitting its bound is stored, unless the job was
 * labelled disabled at construction.
 */
using System;
using System.Security.Cryptography;
using BepInEx;
using DunGen;
using Unity.Netcode;
using TelviVia.Core;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteLandingPlacementJob
    {
        private const string LinePrefix = "[MoonContracts.Blacksite] Landing placement cache: ";

        private readonly BlacksiteEntranceApproach _entrance;
        private readonly Vector3 _ship;
        private readonly Vector3[] _nodes;
        private readonly int _mask;
        private readonly int _members;
        private readonly float _footToDeck;
        private readonly BlacksiteLandingCacheKey? _key;
        private readonly BlacksiteLandingPlacementCache _cache;
        private readonly bool _enabled;
        private readonly Action<string> _log;
        /// <summary>
        /// A finished probe that found nothing, kept so its slices and work still count in the
        /// totals.
        /// </summary>
        private BlacksiteLandingSearch _refused;

        internal BlacksiteLandingPlacementJob(
            BlacksiteEntranceApproach entrance,
            Vector3 ship,
            Vector3[] nodes,
            int mask,
            float footToDeck,
            int members,
            BlacksiteLandingCacheKey? key,
            BlacksiteLandingPlacementCache cache,
            bool enabled,
            Action<string> log)
        {
            _entrance = entrance;
            _ship = ship;
            _nodes = nodes;
            _mask = mask;
            _footToDeck = footToDeck;
            _members = members;
            _key = key;
            _cache = cache;
            _enabled = enabled;
            _log = log;
            BlacksiteLandingCacheEntry hint = null;
            // With no key or no cache there is no lookup, and both take the disabled path. Settle
            // then skips storing, so it never reads _key.Value without a value.
            string reason = !key.HasValue ? "no-level"
                : cache == null ? "no-store" : null;
            var lookup = reason == null
                ? cache.Lookup(enabled, key.Value, out hint, out reason)
                : BlacksiteLandingCacheLookup.Disabled;
            if (lookup == BlacksiteLandingCacheLookup.Candidate)
            {
                CacheOutcome = "probe";
                Current = new BlacksiteLandingSearch(entrance, ship, mask, footToDeck, members, hint);
                // The seeded search can be complete on construction. Advance returns early for
                // complete searches, so it is settled here.
                if (Current.Complete)
                {
                    Settle();
                }
            }
            else
            {
                // Only a Miss is labelled "miss". A Disabled result, a missing key or a missing
                // cache all become "disabled", which Settle reads later to skip storing.
                CacheOutcome = lookup == BlacksiteLandingCacheLookup.Miss ? "miss" : "disabled";
                Log(CacheOutcome, reason);
                Current = new BlacksiteLandingSearch(entrance, ship, nodes, mask, footToDeck, members, true);
            }
        }

        internal BlacksiteLandingSearch Current { get; private set; }
        internal bool Complete => Current.Complete;
        internal bool Found => Current.Found;
        internal BlacksiteLandingPlan Plan => Current.Plan;
        internal string CacheOutcome { get; private set; }
        internal int TotalSlices => (_refused?.Slices ?? 0) + Current.Slices;
        internal float TotalWorkSeconds => (_refused?.WorkSeconds ?? 0f) + Current.WorkSeconds;

        /// <summary>
        /// The budgets are passed to the current search on each call. Settle runs on the call that
        /// completes it; a replacement full search is then advanced by later calls.
        /// </summary>
        internal void Advance(double milliseconds = 4.0, double outsideShipMilliseconds = 2.0)
        {
            if (Current.Complete)
            {
                return;
            }
            Current.Advance(milliseconds, outsideShipMilliseconds);
            if (Current.Complete)
            {
                Settle();
            }
        }

        /// <summary>
        /// Returns 0 when already complete; otherwise forces the current search to end, settles it
        /// and returns the count it reports.
        /// </summary>
        internal int ConcludeAtBound()
        {
            if (Current.Complete)
            {
                return 0;
            }
            int groups = Current.ConcludeAtBound();
            Settle();
            return groups;
        }

        private void Settle()
        {
            var search = Current;
            if (search.IsProbe)
            {
                string cost = "slices=" + search.Slices + " work=" + search.WorkSeconds.ToString("0.000") + "s";
                if (search.Found)
                {
                    CacheOutcome = "hit";
                    Log("hit", "reproved mode=" + BlacksiteLandingSearch.SealModeName(search.SealedCandidate.Mode) + " " + cost);
                    return;
                }
                CacheOutcome = "stale";
                // Falls back to "bound" and the failure reason when the probe gave no stale check
                // or detail.
                Log("stale", (search.StaleCheck ?? "bound") + ": "
                    + (search.StaleDetail ?? search.FailureReason) + "; probe " + cost);
                // A probe stopped by its bound is not replaced, so the job ends complete without a
                // placement.
                if (!search.BoundHit)
                {
                    _refused = search;
                    Current = new BlacksiteLandingSearch(_entrance, _ship, _nodes, _mask, _footToDeck, _members, true);
                    // Same early settle as in the constructor: a full search that is complete on
                    // construction would otherwise never be settled.
                    if (Current.Complete)
                    {
                        Settle();
                    }
                }
                return;
            }

            // Disabled jobs, failed searches and searches stopped by their bound are not stored.
            // TryStore checks found and bound again, along with its own config and hash.
            if (CacheOutcome == "disabled" || !search.Found || search.BoundHit)
            {
                return;
            }
            var entry = new BlacksiteLandingCacheEntry
            {
                Key = _key.Value,
                Candidate = search.SealedCandidate,
                Plan = search.Plan,
                RouteMetres = search.RouteMetres,
                LipNavGap = search.LipNavGap,
                SearchSlices = search.Slices,
                SearchWorkSeconds = search.WorkSeconds,
            };
            // Only a successful write is logged here; a write failure is warned about by the cache
            // itself.
            if (_cache.TryStore(_enabled, entry, search.Found, search.BoundHit, out string reason))
            {
                Log("written", "mode=" + BlacksiteLandingSearch.SealModeName(search.SealedCandidate.Mode)
                    + " slices=" + search.Slices + " work=" + search.WorkSeconds.ToString("0.000") + "s");
            }
        }

        /// <summary>
        /// Each line carries the shared prefix, the outcome and the key text, or "none" when there
        /// is no key.
        /// </summary>
        private void Log(string outcome, string reason)
        {
            _log?.Invoke(LinePrefix + outcome + " key=" + (_key?.Text ?? "none")
                + " reason=" + reason);
        }
    }
}
