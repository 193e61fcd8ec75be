/*
 * Derives a single visible activity tier for a blacksite retrieval squad and then smooths it over
 * time. BlacksiteActivityPolicy.Resolve takes raw mission, drive, outcome and ship codes plus
 * snapshot flags and walks a fixed priority ladder to pick one BlacksiteActivityStatus.
 * BlacksiteActivityDebounce.Tick is then fed that status once per update with a caller-supplied
 * clock, and reports whether the shown tier changed. Terminal outcomes and Withdrawing skip the
 * smoothing; every other change must pass carrier, flip-back, dwell and confirmation checks first.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Pure visible-tier mapping. It depends on no Unity/runtime types.
    /// </summary>
    internal readonly struct BlacksiteActivitySnapshotFlags
    {
        /// <summary>
        /// Resolve checks these flags in the order Loaded, CarriedOutside, CarriedInside, Reserved,
        /// with objectiveSlipped slotted between the last two, so when several are set the earliest
        /// one wins.
        /// </summary>
        internal BlacksiteActivitySnapshotFlags(
            bool loaded,
            bool carriedOutside,
            bool carriedInside,
            bool reserved)
        {
            Loaded = loaded;
            CarriedOutside = carriedOutside;
            CarriedInside = carriedInside;
            Reserved = reserved;
        }

        internal bool Loaded { get; }

        internal bool CarriedOutside { get; }

        internal bool CarriedInside { get; }

        internal bool Reserved { get; }
    }

    internal readonly struct BlacksiteActivityLine
    {
        /// <summary>
        /// Stores a display text with one flag; the active argument becomes Lethal and defaults to
        /// false.
        /// </summary>
        internal BlacksiteActivityLine(string text, bool active = false)
        {
            Text = text;
            Lethal = active;
        }

        internal string Text { get; }

        internal bool Lethal { get; }
    }

    internal static class BlacksiteActivityPolicy
    {
        /// <summary>
        /// Checks run from strongest to weakest evidence and the first match returns: terminal
        /// outcome, withdrawal signals, snapshot flags, drive state, and finally mission state
        /// compared with the squad order.
        /// </summary>
        internal static BlacksiteActivityStatus Resolve(
            int missionState,
            int driveState,
            int outcome,
            int shipPhase,
            BlacksiteActivitySnapshotFlags snapshots,
            bool returning,
            int squadOrderKind,
            bool objectiveSlipped = false)
        {
            // A terminal outcome overrides every other input, including a ship that is still
            // departing.
            switch (outcome)
            {
                case BlacksiteActivityWire.OutcomeRecovered: return BlacksiteActivityStatus.Extracted;
                case BlacksiteActivityWire.OutcomeDenied: return BlacksiteActivityStatus.Denied;
                case BlacksiteActivityWire.OutcomeAborted: return BlacksiteActivityStatus.Aborted;
            }

            // Any one of these signals is enough to show Withdrawing, even if a snapshot still
            // reports the drive as loaded or carried.
            if (returning || missionState == BlacksiteActivityWire.MissionExtracting || shipPhase == BlacksiteActivityWire.ShipBoarding || shipPhase == BlacksiteActivityWire.ShipDeparting || shipPhase == BlacksiteActivityWire.ShipDeparted)
                return BlacksiteActivityStatus.Withdrawing;

            // A carried-outside drive shows Hauling but a carried-inside one shows Taken; slipped
            // comes before Reserved, so a reserved but slipped objective reads Slipped.
            if (snapshots.Loaded) return BlacksiteActivityStatus.Loaded;
            if (snapshots.CarriedOutside) return BlacksiteActivityStatus.Hauling;
            if (snapshots.CarriedInside) return BlacksiteActivityStatus.Taken;
            if (objectiveSlipped) return BlacksiteActivityStatus.Slipped;
            if (snapshots.Reserved) return BlacksiteActivityStatus.Closing;

            // Drive state is consulted only when no snapshot flag or slip was set.
            if (driveState == BlacksiteActivityWire.DriveSoldierHeld) return BlacksiteActivityStatus.Taken;
            if (driveState == BlacksiteActivityWire.DrivePlayerHeld || driveState == BlacksiteActivityWire.DriveInShip) return BlacksiteActivityStatus.Contested;

            // The Extract check follows this call, so an Extract order shows Withdrawing whatever
            // the mission state maps to.
            BlacksiteActivityStatus execution = FromMissionState(missionState);
            if (squadOrderKind == (int)BlacksiteSquadOrderKind.Extract) return BlacksiteActivityStatus.Withdrawing;
            BlacksiteActivityStatus order = FromOrderKind(squadOrderKind);
            // The order wins only on a strictly higher rank, so ties keep the mission tier.
            // Example: mission Inbound (rank 1) with an Infiltrate order gives Breaching (3);
            // mission Overriding ranks int.MaxValue, so a TrackDrive order (Searching, 4) cannot
            // replace it.
            return CoarseRank(order) > CoarseRank(execution) ? order : execution;
        }

        /// <summary>
        /// Exactly the three terminal outcomes and Withdrawing skip debouncing and are shown on the
        /// first tick they are computed.
        /// </summary>
        internal static bool BypassesDebounce(BlacksiteActivityStatus status)
            => status == BlacksiteActivityStatus.Extracted
               || status == BlacksiteActivityStatus.Denied
               || status == BlacksiteActivityStatus.Aborted
               || status == BlacksiteActivityStatus.Withdrawing;

        /// <summary>
        /// Unknown mission codes map to None, which CoarseRank ranks lowest, so any order tier
        /// replaces them.
        /// </summary>
        private static BlacksiteActivityStatus FromMissionState(int missionState)
        {
            switch (missionState)
            {
                case BlacksiteActivityWire.MissionOverriding: return BlacksiteActivityStatus.Overriding;
                case BlacksiteActivityWire.MissionInspecting: return BlacksiteActivityStatus.AtObjective;
                case BlacksiteActivityWire.MissionApproachingExpectedDrive: return BlacksiteActivityStatus.Closing;
                case BlacksiteActivityWire.MissionTrackingMissingDrive:
                case BlacksiteActivityWire.MissionRecoveringDrive: return BlacksiteActivityStatus.Searching;
                case BlacksiteActivityWire.MissionEscortingCarrier: return BlacksiteActivityStatus.Taken;
                case BlacksiteActivityWire.MissionInfiltrating: return BlacksiteActivityStatus.Breaching;
                case BlacksiteActivityWire.MissionDeploying: return BlacksiteActivityStatus.Deploying;
                case BlacksiteActivityWire.MissionScheduled:
                case BlacksiteActivityWire.MissionInbound: return BlacksiteActivityStatus.Inbound;
                default: return BlacksiteActivityStatus.None;
            }
        }

        /// <summary>
        /// Only None, Breaching or Searching come out of here, so an order never ranks above 4 and
        /// never outranks a position-tier mission status.
        /// </summary>
        private static BlacksiteActivityStatus FromOrderKind(int squadOrderKind)
        {
            if (squadOrderKind == (int)BlacksiteSquadOrderKind.Infiltrate)
                return BlacksiteActivityStatus.Breaching;
            if (squadOrderKind == (int)BlacksiteSquadOrderKind.SearchLastKnown
                || squadOrderKind == (int)BlacksiteSquadOrderKind.TrackDrive)
                return BlacksiteActivityStatus.Searching;
            return BlacksiteActivityStatus.None;
        }

        /// <summary>
        /// Only the approach tiers are ordered; every other status ranks highest so it cannot be
        /// replaced by an order tier.
        /// </summary>
        private static int CoarseRank(BlacksiteActivityStatus status)
        {
            switch (status)
            {
                case BlacksiteActivityStatus.None: return 0;
                case BlacksiteActivityStatus.Inbound: return 1;
                case BlacksiteActivityStatus.Deploying: return 2;
                case BlacksiteActivityStatus.Breaching: return 3;
                case BlacksiteActivityStatus.Searching: return 4;
                default: return int.MaxValue; // position tier: never a coarse order end-state.
            }
        }
    }

    /// <summary>
    /// Hold/flip-back/sticky/two-tick debounce: terminal outcomes and Withdrawing show immediately, other changes
    /// wait out the dwell time and two confirming ticks, and a flip back to the previous tier is held for a while.
    /// </summary>
    internal struct BlacksiteActivityDebounce
    {
        /// <summary>
        /// Times are in the same units as the now argument passed to Tick; the two ticks are
        /// counted only on calls that get past the time checks.
        /// </summary>
        internal const float MinimumDwellSeconds = 2f;
        internal const float FlipBackHoldSeconds = 3f;
        internal const float CarrierStickySeconds = 2f;
        internal const int ConfirmationTicks = 2;

        /// <summary>
        /// The default struct starts with every status at None and _enteredAt at zero, so the first
        /// non-None status is accepted at once.
        /// </summary>
        private BlacksiteActivityStatus _current;
        private BlacksiteActivityStatus _previous;
        private BlacksiteActivityStatus _pending;
        private int _pendingTicks;
        private float _enteredAt;
        private bool _carrierMissing;
        private float _carrierMissingSince;

        internal BlacksiteActivityStatus Current => _current;

        /// <summary>
        /// Returns true and the new status in accepted only when the shown tier changes; otherwise
        /// accepted repeats Current.
        /// </summary>
        internal bool Tick(
            BlacksiteActivityStatus computed,
            bool carrierPresent,
            float now,
            out BlacksiteActivityStatus accepted)
        {
            accepted = _current;

            // Absence is tracked before any early return, so _carrierMissingSince holds the first
            // tick of an unbroken absence and is cleared by any tick with the carrier present.
            if (carrierPresent)
            {
                _carrierMissing = false;
            }
            else if (!_carrierMissing)
            {
                _carrierMissing = true;
                _carrierMissingSince = now;
            }

            // Seeing the current tier again discards a half-confirmed candidate, so confirmation
            // needs consecutive agreeing ticks.
            if (computed == _current)
            {
                _pending = BlacksiteActivityStatus.None;
                _pendingTicks = 0;
                return false;
            }

            // While nothing is shown yet, any computed status is taken without waiting.
            if (_current == BlacksiteActivityStatus.None || BlacksiteActivityPolicy.BypassesDebounce(computed))
                return Accept(computed, now, out accepted);

            // A carried tier is kept for up to 2 seconds after the carrier disappears. Example:
            // carrier lost at t=5; candidates are held until t=7.
            if (_current == BlacksiteActivityStatus.Taken || _current == BlacksiteActivityStatus.Hauling)
            {
                if (_carrierMissing && now - _carrierMissingSince < CarrierStickySeconds)
                    return false;
            }

            // Returning to the tier that was just replaced is blocked for 3 seconds after the
            // current tier was entered, which is longer than the ordinary 2-second dwell.
            if (computed == _previous && now - _enteredAt < FlipBackHoldSeconds)
                return false;
            if (now - _enteredAt < MinimumDwellSeconds)
                return false;

            // A new candidate, or a change of candidate, restarts the count at 1. Example: entered
            // at t=0; Searching computed at t=2.1 sets pending, and a second Searching at t=2.2
            // brings the count to 2 and is accepted.
            if (computed != _pending)
            {
                _pending = computed;
                _pendingTicks = 1;
                return false;
            }

            _pendingTicks++;
            if (_pendingTicks < ConfirmationTicks)
                return false;

            return Accept(computed, now, out accepted);
        }

        /// <summary>
        /// Records the replaced tier for the flip-back check, restarts the dwell clock and clears
        /// any pending candidate.
        /// </summary>
        private bool Accept(BlacksiteActivityStatus status, float now, out BlacksiteActivityStatus accepted)
        {
            _previous = _current;
            _current = status;
            _enteredAt = now;
            _pending = BlacksiteActivityStatus.None;
            _pendingTicks = 0;
            accepted = status;
            return true;
        }
    }
}
