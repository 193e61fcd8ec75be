/*
 * Drives the side objective every frame. When neither compatible source is usable, pending work is
 * dropped and a host clears any published objective. When the round is not live, pending work is
 * dropped and nothing else runs. A host starts a poll at most every HostPollIntervalSeconds and
 * finishes it across frames under the shared frame budget: it reads the interior source, then the
 * trial source, then merges the two and publishes. A client ticks its replay instead, and
 * afterwards every peer looks for a still-unrevealed objective itself.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The side-objective row's runtime: one host poll, one line-of-sight pass, and the
    /// local observers. Every poll gates on the round actually being live so a menu/lobby
    /// stand-in station can never credit.
    /// </summary>
    internal static class SideObjectiveRuntime
    {
        /// <summary>
        /// There are separate deferrals for the interior poll, the trial poll and the sight pass.
        /// AbandonDeferredWork resets all three.
        /// </summary>
        private static readonly ContractFrameDeferral _interiorPollDeferral = new();
        private static readonly ContractFrameDeferral _trialPollDeferral = new();
        private static readonly ContractFrameDeferral _sightDeferral = new();

        /// <summary>
        /// Thresholds in Time.time. Zero makes the first update after ResetRunState poll and check
        /// at once.
        /// </summary>
        private static float _nextHostPollAt;
        private static float _nextSightCheckAt;
        /// <summary>
        /// Static and not cleared by ResetRunState, so a failing trial poll is logged once for the
        /// life of the process.
        /// </summary>
        private static bool _trialPollFailureLogged;

        /// <summary>
        /// The host budgets each Wesley source independently and keeps unfinished source state
        /// across frames. Interior and Trial readings merge only after all deferred work ends,
        /// preserving the one-objective row contract without slipping a frame at every poll.
        /// </summary>
        private static bool _hostPollPending;
        /// <summary>
        /// Set once the pending poll's interior stage has run, so a poll resumed on a later frame
        /// skips straight to the trial stage.
        /// </summary>
        private static bool _interiorPollDone;
        /// <summary>
        /// Interior result held across frames until the trial stage finishes and the poll
        /// publishes.
        /// </summary>
        private static SideObjectiveSnapshot _interiorReading;

        internal static void ResetRunState()
        {
            _nextHostPollAt = 0f;
            _nextSightCheckAt = 0f;
            // Drops any half-finished poll, so a new run never publishes a reading gathered before
            // the reset.
            AbandonDeferredWork();
            SideObjectiveWesleyInteriorSource.ResetRunState();
            SideObjectiveWesleyTrialSource.ResetRunState();
            WesleyPropReservations.ResetRunState();
            SideObjectiveSight.Reset();
        }

        internal static void UpdateRuntime()
        {
            using (new MoonContractTimingScope("SideObjective.NetworkHandlers")) SideObjectiveNetwork.EnsureNetworkHandlers();

            bool interior;
            bool trials;
            using (new MoonContractTimingScope("SideObjective.Compatibility"))
            {
                interior = WesleysInteriorToolsCompat.IsUsable;
                trials = WesleysTrialsCompat.IsUsable;
            }
            if (!interior && !trials)
            {
                using (new MoonContractTimingScope("SideObjective.UnavailableSources"))
                {
                    AbandonDeferredWork();
                    // Only a host publishes, and only while something is shown, so the row is
                    // cleared once rather than republished every frame.
                    if (SideObjectiveNetwork.Current.HasObjective && SideObjectiveNetwork.IsServer)
                    {
                        SideObjectiveNetwork.PublishHost(SideObjectiveSnapshot.None);
                    }
                }

                return;
            }

            if (!IsRoundLive())
            {
                // Unlike the unavailable branch above, this leaves the published objective as it
                // is and only discards pending work.
                AbandonDeferredWork();
                return;
            }

            float now = Time.time;

            if (SideObjectiveNetwork.IsServer)
            {
                // A new poll starts only when none is pending, so a poll that the budget stretches
                // over several frames is never restarted midway.
                if (!_hostPollPending && now >= _nextHostPollAt)
                {
                    _nextHostPollAt = now + SideObjectivePolicy.HostPollIntervalSeconds;
                    _hostPollPending = true;
                    // Pending prop reservations are retried once per poll, not once per frame.
                    WesleyPropReservations.RetryPending();
                }

                if (_hostPollPending)
                {
                    ContinueHostPoll(now, interior, trials);
                }
            }
            else
            {
                using (new MoonContractTimingScope("SideObjective.ClientReplay"))
                {
                    SideObjectiveNetwork.TickClientReplay(now);
                }
            }

            // Everything below is this client's own observation.
            SideObjectiveSnapshot published = SideObjectiveNetwork.Current;
            // Runs on host and client alike, but only while the published objective exists and is
            // still unrevealed.
            if (!SideObjectivePolicy.NeedsLocalSighting(published) || now < _nextSightCheckAt)
            {
                return;
            }

            int frame = Time.frameCount;
            if (!_sightDeferral.TryRun(ContractRuntimeFrameBudget.Shared, frame))
            {
                return;
            }

            // The next check is scheduled only after the budget admits this one, so a refused
            // check retries on the next frame instead of a full interval later.
            _nextSightCheckAt = now + SideObjectivePolicy.SightCheckIntervalSeconds;
            long sightStartedAt = Stopwatch.GetTimestamp();

            using (new MoonContractTimingScope("SideObjective.Interior.RefreshTargets"))
            {
                SideObjectiveWesleyInteriorSource.RefreshSightTargets(published, now);
            }

            using (new MoonContractTimingScope("SideObjective.Trial.RefreshTargets"))
            {
                SideObjectiveWesleyTrialSource.RefreshSightTargets(published, now);
            }

            using (new MoonContractTimingScope("SideObjective.Sight"))
            {
                if (SideObjectiveSight.Check(now))
                {
                    SideObjectiveNetwork.ReportLocalSighting(now);
                }
            }

            // The whole sight pass is charged as a single cost against this frame's shared budget.
            ContractRuntimeFrameBudget.Shared.Charge(
                frame,
                ContractRuntimeFrameBudget.ElapsedMilliseconds(sightStartedAt));
        }

        private static void ContinueHostPoll(float now, bool interior, bool trials)
        {
            var budget = ContractRuntimeFrameBudget.Shared;
            int frame = Time.frameCount;

            if (!_interiorPollDone)
            {
                if (interior)
                {
                    // When the budget refuses, the poll stays pending with its interior stage not
                    // done, and the next update tries again.
                    if (!_interiorPollDeferral.TryRun(budget, frame))
                    {
                        return;
                    }

                    // The flag is cleared around the call: if PollHost throws, it stays false, the
                    // poll is not resumed, and a fresh poll starts at the next interval.
                    _hostPollPending = false;
                    long interiorPollStartedAt = Stopwatch.GetTimestamp();
                    using (new MoonContractTimingScope("SideObjective.Interior.PollHost"))
                    {
                        _interiorReading = SideObjectiveWesleyInteriorSource.PollHost(now);
                    }

                    budget.Charge(
                        frame,
                        ContractRuntimeFrameBudget.ElapsedMilliseconds(interiorPollStartedAt));
                    _hostPollPending = true;
                }
                else
                {
                    // With no interior source, this stage completes at once with no reading and no
                    // budget spent.
                    _interiorReading = SideObjectiveSnapshot.None;
                }

                _interiorPollDone = true;
            }

            SideObjectiveSnapshot trialReading = SideObjectiveSnapshot.None;
            if (trials)
            {
                // A refused trial stage returns with the interior reading still cached, and the
                // next update resumes here.
                if (!_trialPollDeferral.TryRun(budget, frame))
                {
                    return;
                }

                long trialPollStartedAt = Stopwatch.GetTimestamp();
                using (new MoonContractTimingScope("SideObjective.Trial.PollHost"))
                {
                    trialReading = PollTrialHost(now);
                }

                budget.Charge(
                    frame,
                    ContractRuntimeFrameBudget.ElapsedMilliseconds(trialPollStartedAt));
            }

            // The cached interior reading is dropped if the interior source stopped being usable
            // while the poll was pending.
            SideObjectiveSnapshot interiorReading = interior
                ? _interiorReading : SideObjectiveSnapshot.None;

            // Poll state is cleared before publishing, so the next interval starts again from the
            // interior stage.
            ClearHostPoll();
            using (new MoonContractTimingScope("SideObjective.PublishHost"))
            {
                // Merges the two readings into the single objective the row can show.
                SideObjectiveSnapshot reading = SideObjectiveTrialRules.SelectReading(
                    interiorReading, trialReading);
                SideObjectiveNetwork.PublishHost(reading);
            }
        }

        private static void ClearHostPoll()
        {
            _hostPollPending = false;
            _interiorPollDone = false;
            _interiorReading = SideObjectiveSnapshot.None;
        }

        private static void AbandonDeferredWork()
        {
            ClearHostPoll();
            _interiorPollDeferral.Reset();
            _trialPollDeferral.Reset();
            _sightDeferral.Reset();
        }

        /// <summary>
        /// Whether the round is live. A stand-in station on the menu or ship carries state 0
        /// and must read as undiscovered, uncharged, and unscored.
        /// </summary>
        internal static bool AcceptsState()
        {
            var instance = StartOfRound.Instance;
            return instance != null && !instance.inShipPhase && !instance.shipIsLeaving;
        }

        /// <summary>
        /// A failing trial poll is logged once and contributes no objective for that tick.
        /// </summary>
        private static SideObjectiveSnapshot PollTrialHost(float now)
        {
            try
            {
                return SideObjectiveWesleyTrialSource.PollHost(now);
            }
            catch (Exception ex)
            {
                if (!_trialPollFailureLogged)
                {
                    _trialPollFailureLogged = true;
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.Trials] Trial poll failed; the trial is skipped for this tick: "
                        + ex.GetType().Name + ": " + ex.Message);
                }

                // A failed trial poll contributes no objective this tick, so SelectReading sees
                // only the interior reading.
                return SideObjectiveSnapshot.None;
            }
        }

        private static bool IsRoundLive()
        {
            var instance = StartOfRound.Instance;
            // Stricter than AcceptsState: travelling to a new level also counts as not live.
            return instance != null && !instance.inShipPhase && !instance.shipIsLeaving
                && !instance.travellingToNewLevel;
        }
    }
}
