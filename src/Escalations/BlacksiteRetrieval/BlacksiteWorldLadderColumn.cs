using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// The occupancy model for a world ladder's metal column.
    ///
    /// <para>
    /// Two bodies cannot share a stretch of column smaller than the head-height distance they have to
    /// keep between them, so the number of bodies a ladder may hold at once is a property of how far
    /// it climbs rather than of the column itself: a three-metre climb is one body, a five-metre
    /// climb is two. The rules:
    /// </para>
    ///
    /// <para>
    /// * A body already admitted is never refused again.
    /// * A new body may enter only while nobody is climbing the column in the opposite direction.
    /// * A new body may enter only while fewer than <see cref="MaxOccupants"/> bodies stand between the
    ///   two ends of the column.
    /// * A new body may enter only with at least <see cref="HeadwayMetres"/> between its foot and the
    ///   nearest body already climbing.
    ///
    /// Only bodies reported within the last two seconds are tracked.
    /// </para>
    /// </summary>
    internal sealed class BlacksiteWorldLadderColumn
    {
        /// <summary>
        /// Head-height distance a body entering a column needs between itself and the nearest body
        /// already in it.
        /// </summary>
        internal const float HeadwayMetres = 2.4f;

        /// <summary>
        /// No climb holds more than this many bodies, however far it rises: a column is something a
        /// small group climbs one after another, not something anyone occupies.
        /// </summary>
        internal const int OccupantCeiling = 4;

        /// <summary>
        /// Vertical distance within which two bodies on the column would share a rung.
        /// </summary>
        internal const float BodyColumnMetres = 1.96f;

        // How long a body that has not been reported may keep holding the column before it stops
        // counting.
        private const float StaleSeconds = 2f;
        // How close to the last rung a body has to be before the column has been left behind it.
        private const float EndMetres = .05f;
        // Float tolerance on the headway measurement, so a body seen at exactly the limit is not
        // refused for it.
        private const float HeadwaySlack = .001f;

        private struct Occupant
        {
            internal ulong Member;
            internal bool Up;
            internal float Y;
            internal float SeenAt;
        }

        /// <summary>
        /// Lookups are linear scans, which suits the small occupancy cap of at most 4 bodies per
        /// span.
        /// </summary>
        private readonly List<Occupant> _occupants = new List<Occupant>();
        private bool _hasSpan;
        private float _bottomY, _topY;

        /// <summary>
        /// The clear height one body needs between itself and the next on the column.
        /// </summary>
        internal float RequiredHeadway => HeadwayMetres;

        /// <summary>
        /// The vertical distance the column's two ends are apart, or zero while the column has no
        /// measured span.
        /// </summary>
        internal float Rise => _hasSpan ? Math.Abs(_topY - _bottomY) : 0f;

        /// <summary>
        /// How many bodies this column may hold at once: one per <see cref="HeadwayMetres"/> of its
        /// rise, never more than <see cref="OccupantCeiling"/> and never fewer than one. A column
        /// whose span has not been measured still answers one, so the bound is never below the minimum
        /// occupancy the climb itself is written against.
        /// </summary>
        internal int MaxOccupants
        {
            get
            {
                // One body per 2.4 m of rise, floored and clamped to the range 1..4. For example,
                // a 5 m rise gives 2 bodies, a 3 m rise gives 1, and a 12 m rise gives 4 rather
                // than 5.
                int span = (int)Math.Floor(Rise / HeadwayMetres);
                return span < 1 ? 1 : span > OccupantCeiling ? OccupantCeiling : span;
            }
        }

        /// <summary>
        /// Every admitted body still tracked, counted at any vertical position along the column. The
        /// bodies still between the column's two ends are counted by <see cref="SpanOccupants"/>.
        /// </summary>
        internal int Occupants => _occupants.Count;

        /// <summary>
        /// The admitted bodies that have not yet reached the end of the column they are climbing
        /// toward. A body that has reached that end occupies nothing the admission rule counts.
        /// </summary>
        internal int SpanOccupants
        {
            get
            {
                int span = 0;
                for (int i = 0; i < _occupants.Count; i++)
                    if (!LeftTheSpans(_occupants[i])) span++;
                return span;
            }
        }

        /// <summary>
        /// Records where the column's two ends lie, from the ladder's own positions. Until this is
        /// called the column has no rise and no body is ever counted as having left it.
        /// </summary>
        internal void SetSpan(float bottomY, float topY)
        {
            _hasSpan = true;
            // Ends are stored ordered, so swapped arguments give the same span.
            _bottomY = Math.Min(bottomY, topY);
            _topY = Math.Max(bottomY, topY);
        }

        /// <summary>
        /// Admits a body to the column, or says why it may not enter yet.
        ///
        /// <para>
        /// A body already admitted is already on the stair and is never refused again, whatever is in
        /// its way: its own earlier admission is what a second look at the same body finds, and
        /// refusing it then lets the body simply never go up while still believing it holds its place.
        /// A body new to the column is admitted only when nothing is climbing the column in the
        /// opposite direction, fewer than <see cref="MaxOccupants"/> bodies (those between the two
        /// ends) are already in it, and the body's foot is far enough from the nearest climber.
        /// </para>
        /// </summary>
        internal bool TryAdmit(ulong member, bool up, float footY, float now, out string refusal)
        {
            // Pruning comes first, so a body unreported for more than 2 s is forgotten and, on its
            // next attempt, is re-admitted under the rules for a new body.
            Prune(now);
            refusal = null;

            int index = IndexOf(member);
            if (index >= 0)
            {
                Occupant held = _occupants[index];
                // A re-admitted body may flip direction, and this is not checked against the
                // others on the column.
                held.Up = up; held.SeenAt = now; _occupants[index] = held;
                return true;
            }

            for (int i = 0; i < _occupants.Count; i++)
            {
                // Any tracked body going the other way blocks entry, even one that has already
                // reached its far end but has not been released.
                if (_occupants[i].Up != up)
                { refusal = "column held by " + _occupants.Count + " climber(s) travelling " + (_occupants[i].Up ? "up" : "down"); return false; }
            }
            // Only the bodies between the two ends count here; a body that has reached the far end is
            // no longer on the column.
            int onTheSpans = SpanOccupants;
            if (onTheSpans >= MaxOccupants)
            { refusal = "column full at " + onTheSpans + " of " + MaxOccupants + " spans over " + Rise.ToString("0.00") + "m of rise"; return false; }

            // A new body may only follow the nearest climber with the head-height headway clear between
            // them, measured in the direction of travel.
            if (TryLead(up, out _, out float leadY))
            {
                float distanceFromLead = up ? leadY - footY : footY - leadY;
                if (distanceFromLead < HeadwayMetres - HeadwaySlack)
                {
                    refusal = "lead climber is " + distanceFromLead.ToString("0.00") + "m from the mount and " +
                              HeadwayMetres.ToString("0.00") + "m is required";
                    return false;
                }
            }

            _occupants.Add(new Occupant { Member = member, Up = up, Y = footY, SeenAt = now });
            return true;
        }

        /// <summary>Records that a body is part way along the column, so that it is seen where it is and marks it current.</summary>
        internal void Report(ulong member, float y, float now)
        {
            int index = IndexOf(member);
            if (index < 0) return;
            Occupant held = _occupants[index];
            held.Y = y; held.SeenAt = now;
            _occupants[index] = held;
        }

        /// <summary>
        /// Records that a body is no longer on the column at all, whether because it has stepped off
        /// every rung or because it gave the whole way up, so it is no longer counted by the admission
        /// rule after it has gone.
        /// </summary>
        internal void Release(ulong member)
        {
            int index = IndexOf(member);
            if (index >= 0) _occupants.RemoveAt(index);
        }

        /// <summary>
        /// The climber nearest the end a new body enters from: the lowest of those going up, the
        /// highest of those coming down. Returns false when nobody is climbing either way.
        /// </summary>
        internal bool TryLead(bool up, out ulong member, out float y)
        {
            member = 0; y = 0f;
            bool any = false;
            for (int i = 0; i < _occupants.Count; i++)
            {
                Occupant occupant = _occupants[i];
                // When going up, keeps the lowest occupant, and when going down, the highest. Ties
                // keep the first one found. All occupants are considered whatever their direction.
                if (any && (up ? occupant.Y >= y : occupant.Y <= y)) continue;
                member = occupant.Member; y = occupant.Y; any = true;
            }
            return any;
        }

        /// <summary>
        /// The holder nearest in front of the body in its direction of travel and the metres between
        /// its foot and that holder's, or false when nobody in the column is in front of it.
        /// </summary>
        internal bool TryLeadAhead(ulong member, bool up, float footY, out ulong lead, out float headway)
        {
            lead = 0; headway = 0f;
            bool any = false;
            for (int i = 0; i < _occupants.Count; i++)
            {
                Occupant occupant = _occupants[i];
                if (occupant.Member == member) continue;
                // Only bodies strictly ahead in the direction of travel count, so a body level
                // with the foot is ignored.
                float ahead = up ? occupant.Y - footY : footY - occupant.Y;
                if (ahead <= 0f) continue;
                if (!any || ahead < headway) { lead = occupant.Member; headway = ahead; any = true; }
            }
            return any;
        }

        /// <summary>
        /// True when the member is the climber nearest the end it entered from, so stepping back to
        /// the rung it came off moves nobody else: it is the way down on a climb up, and the way up on
        /// a climb down.
        /// </summary>
        internal bool CanRetreat(ulong member)
        {
            int index = IndexOf(member);
            // An unknown member is free to retreat, since it holds no place that could block
            // anyone.
            if (index < 0) return true;
            return TryLead(_occupants[index].Up, out ulong leader, out _) && leader == member;
        }

        /// <summary>Whether a body is among those admitted to the column, however far along it they are.</summary>
        internal bool IsOccupant(ulong member) => IndexOf(member) >= 0;

        /// <summary>
        /// Whether a body has room at the given height, measured from every other body already in the
        /// column: no other body may stand within <see cref="BodyColumnMetres"/> of it.
        /// </summary>
        internal bool SpaceFree(ulong member, float y)
        {
            for (int i = 0; i < _occupants.Count; i++)
            {
                // The check is symmetric and ignores direction: any other body within 1.96 m,
                // above or below, blocks the height.
                if (_occupants[i].Member != member && Math.Abs(_occupants[i].Y - y) < BodyColumnMetres) return false;
            }
            return true;
        }

        /// <summary>A body that has reached the end of the column it is climbing toward.</summary>
        private bool LeftTheSpans(Occupant occupant)
        {
            if (!_hasSpan) return false;
            // The 5 cm tolerance counts a body at the far end as having left. Without a span
            // nobody ever leaves, so every occupant counts toward the cap.
            return occupant.Up ? occupant.Y >= _topY - EndMetres : occupant.Y <= _bottomY + EndMetres;
        }

        private int IndexOf(ulong member)
        {
            for (int i = 0; i < _occupants.Count; i++) if (_occupants[i].Member == member) return i;
            return -1;
        }

        private void Prune(float now)
        {
            // Iterates backwards so that RemoveAt does not skip entries.
            for (int i = _occupants.Count - 1; i >= 0; i--) if (now - _occupants[i].SeenAt > StaleSeconds) _occupants.RemoveAt(i);
        }
    }
}
