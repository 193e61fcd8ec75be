/*
 * Plans and runs guard patrols. SelectLoop picks a loop of waypoint indices from candidate points
 * and orders it by bearing. Step then moves a caller-held BlacksiteGuardDuty through its phases on
 * each tick, using int bitmasks with one bit per waypoint for dead (failed) and held (occupied)
 * waypoints. TryExchange and ObserveDeparture let two blocked, dwelling guards swap targets and
 * later end the swap. The same file also logs sighting, contact and reaction-latency diagnostics
 * in static dictionaries, and describes a failed step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksitePatrolPolicy
    {
        internal const float LeashMetres = 12f;

        internal const int MinWaypoints = 2;

        internal const int MaxWaypoints = 8;

        internal const float MinLegMetres = 8f;

        internal static readonly float[] CandidateRadii = new float[3] { 11f, 8f, 5f };

        internal const float WaypointSpacingMetres = 9.3f;

        internal const float OuterRadiusMetres = 11f;

        internal const int CandidateBearings = 12;

        internal const float ArrivalRadius = 1.3000001f;

        internal const float TransientDeathSeconds = 20f;

        internal const float MinDwellSeconds = 10f;

        internal const float MaxDwellSeconds = 15f;

        internal const float AlertScanSeconds = 6f;

        internal const float PlannerTickSeconds = 0.25f;

        /// <summary>
        /// The range is inclusive at both ends, so 0 and 12 pass and any negative route length
        /// fails.
        /// </summary>
        internal static bool InsideLeash(float routeMetres)
        {
            return 0f <= routeMetres && routeMetres <= LeashMetres;
        }

        /// <summary>
        /// A body within ArrivalRadius only counts as arrived while the caller reports the position
        /// as latched.
        /// </summary>
        internal static bool ArrivedForDwell(bool latched, float bodyRange)
        {
            if (latched)
            {
                return bodyRange <= ArrivalRadius;
            }
            return false;
        }

        internal static float RoleSpeed(BlacksiteOrderPace pace)
        {
            return BlacksiteLocomotionSpeedTable.RoleSpeed(pace == BlacksiteOrderPace.Urgent);
        }

        /// <summary>
        /// Stroll gets a fixed 1.98; every other pace is looked up through RoleSpeed, where only
        /// Urgent asks the table for its fast value.
        /// </summary>
        internal static float AgentSpeed(BlacksiteOrderPace pace)
        {
            if (pace != BlacksiteOrderPace.Stroll)
            {
                return RoleSpeed(pace);
            }
            return 1.98f;
        }

        /// <summary>
        /// Fills loop with indices into candidates and returns how many there are. Pass 0 takes
        /// candidates with a sightline and pass 1 takes those without, so sightline points win the
        /// eight slots. Each accepted point must be inside the leash and at least 9.3 m from every
        /// point already taken.
        /// </summary>
        internal static int SelectLoop(IReadOnlyList<BlacksitePatrolCandidate> candidates, List<int> loop)
        {
            loop.Clear();
            for (int r = 0; r < 2; r++)
            {
                bool sightline = r == 0;
                for (int i = 0; i < candidates.Count; i++)
                {
                    // This break leaves only the inner loop, but the second pass then breaks at
                    // once because the list is still full.
                    if (loop.Count >= MaxWaypoints)
                    {
                        break;
                    }

                    BlacksitePatrolCandidate c = candidates[i];
                    if (c.Sightline != sightline || !InsideLeash(c.RouteMetres) || !Spaced(candidates, loop, c))
                    {
                        continue;
                    }

                    loop.Add(i);
                }
            }

            // A loop of fewer than two points is dropped entirely, so callers see 0 and an empty
            // list.
            if (loop.Count < MinWaypoints)
            {
                loop.Clear();
                return 0;
            }

            // Insertion sort by bearing so the guard walks around the centre instead of
            // zigzagging. Points at (-10,0), (0,10) and (10,0) have bearings -π/2, 0 and π/2 and
            // come out in that order.
            for (int p = 1; p < loop.Count; p++)
            {
                int idx = loop[p];
                float ang = Bearing(candidates[idx]);
                int j = p - 1;
                while (j >= 0 && Bearing(candidates[loop[j]]) > ang)
                {
                    loop[j + 1] = loop[j];
                    j--;
                }

                loop[j + 1] = idx;
            }

            return loop.Count;
        }

        /// <summary>
        /// Compares squared distances so no square root is taken. The test is strict, so a point
        /// exactly 9.3 m away is still accepted.
        /// </summary>
        private static bool Spaced(IReadOnlyList<BlacksitePatrolCandidate> candidates, List<int> taken, in BlacksitePatrolCandidate c)
        {
            float min = WaypointSpacingMetres * WaypointSpacingMetres;
            for (int i = 0; i < taken.Count; i++)
            {
                BlacksitePatrolCandidate o = candidates[taken[i]];
                float dx = c.X - o.X;
                float dz = c.Z - o.Z;
                if (dx * dx + dz * dz < min)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Atan2(X, Z) measures the angle from the +Z axis about the coordinate origin and falls in
        /// -π..π.
        /// </summary>
        private static float Bearing(in BlacksitePatrolCandidate c)
        {
            return (float)Math.Atan2(c.X, c.Z);
        }

        internal static bool NeedsReprove(int count, int deadMask)
        {
            return LiveCount(count, deadMask) < MinWaypoints;
        }

        /// <summary>
        /// Sets the failed waypoint's bit, cancels any dwell and moves index to the next live,
        /// unheld waypoint. If none exists, NextLive hands back the same index, whose bit is now
        /// set, so the method returns false and index stays on the dead point.
        /// </summary>
        internal static bool MarkDead(ref int index, ref float dwellLeft, int count, ref int deadMask, int heldMask = 0)
        {
            if (count <= 0 || index < 0 || index >= count)
            {
                return false;
            }

            deadMask |= 1 << index;
            dwellLeft = -1f;
            int next = NextLive(index, count, deadMask, heldMask);
            if (!IsLive(next, deadMask))
            {
                return false;
            }

            index = next;
            return true;
        }

        /// <summary>
        /// A transient failure blocks the waypoint for 20 s. An unreachable one never expires, and
        /// IsDurable tests for exactly that case.
        /// </summary>
        internal static float DeathExpiry(float now, bool unreachable)
        {
            if (!unreachable)
            {
                return now + TransientDeathSeconds;
            }

            return float.PositiveInfinity;
        }

        internal static bool IsDurable(float deadUntil)
        {
            return float.IsPositiveInfinity(deadUntil);
        }

        /// <summary>
        /// A waypoint is dead while its expiry is later than now. With an expiry of 20 and now
        /// equal to 20, the bit is clear again. Only the first 31 entries fit in the mask.
        /// </summary>
        internal static int DeadMask(IReadOnlyList<float> deadUntil, float now)
        {
            int mask = 0;
            for (int i = 0; i < deadUntil.Count && i < 31; i++)
            {
                if (deadUntil[i] > now)
                {
                    mask |= 1 << i;
                }
            }

            return mask;
        }

        /// <summary>
        /// Transient failures are ignored on a single-waypoint loop, while unreachable ones always
        /// apply.
        /// </summary>
        internal static bool AppliesDeath(int count, bool unreachable)
        {
            if (!unreachable)
            {
                return count >= 2;
            }

            return true;
        }

        /// <summary>
        /// Mixes seed and waypoint with multiply and xor-shift steps into a unit value between 0
        /// and 1 in steps of 0.001 (remainder mod 1001, divided by 1000). That value maps onto
        /// 10..15 s, since 5 is MaxDwellSeconds minus MinDwellSeconds. The same seed and waypoint
        /// always give the same dwell.
        /// </summary>
        internal static float DwellSeconds(int seed, int waypoint)
        {
            int step = seed * -1640531535 ^ (waypoint + 1) * -2048144777;
            step = (step ^ (int)((uint)step >> 15)) * -1640531535;
            float unit = ((uint)(step ^ (int)((uint)step >> 13)) % 1001u) / 1000f;
            return MinDwellSeconds + unit * 5f;
        }

        /// <summary>
        /// Indices outside 0..30 have no bit and count as not live.
        /// </summary>
        internal static bool IsLive(int index, int deadMask)
        {
            if (0 <= index && index < 31)
            {
                return (deadMask & (1 << index)) == 0;
            }

            return false;
        }

        /// <summary>
        /// Indices outside 0..30 count as not held.
        /// </summary>
        internal static bool IsHeld(int index, int heldMask)
        {
            if (0 <= index && index < 31)
            {
                return (heldMask & (1 << index)) != 0;
            }

            return false;
        }

        internal static int LiveCount(int count, int deadMask)
        {
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                if (IsLive(i, deadMask))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Probes forward cyclically from index+1 and never tests index itself. With count 4, index
        /// 3 and bit 0 dead, it probes 0, which is dead, then 1, and returns 1. If no probe
        /// qualifies it returns index.
        /// </summary>
        internal static int NextLive(int index, int count, int deadMask, int heldMask = 0)
        {
            for (int i = 1; i < count; i++)
            {
                int probe = (index + i) % count;
                if (IsLive(probe, deadMask) && !IsHeld(probe, heldMask))
                {
                    return probe;
                }
            }

            return index;
        }

        /// <summary>
        /// Returns the first waypoint for a guard, or -1 if none fits. When another guard holds a
        /// waypoint, only the lowest held index matters, and the search starts half a loop away
        /// from it. With count 6 and 1 held, it checks 4, 5, 0 and so on.
        /// </summary>
        internal static int ChooseStart(IReadOnlyList<float> ranges, int heldMask, int deadMask)
        {
            int count = ranges.Count;
            int occupied = -1;
            for (int i = 0; i < count && i < 31; i++)
            {
                if (IsHeld(i, heldMask))
                {
                    occupied = i;
                    break;
                }
            }

            if (occupied >= 0)
            {
                int antipode = (occupied + count / 2) % count;
                for (int j = 0; j < count; j++)
                {
                    int cand = (antipode + j) % count;
                    if (IsLive(cand, deadMask) && !IsHeld(cand, heldMask))
                    {
                        return cand;
                    }
                }

                return -1;
            }

            // With nothing held, the nearest live waypoint by ranges wins. The comparison is
            // strict, so on a tie the lower index is kept. An empty or all-dead list gives -1.
            int start = -1;
            float best = float.PositiveInfinity;
            for (int k = 0; k < count; k++)
            {
                if (IsLive(k, deadMask) && ranges[k] < best)
                {
                    best = ranges[k];
                    start = k;
                }
            }

            return start;
        }

        /// <summary>
        /// The leg's own pace applies only in the enum's zero phase, in Look and in Dwell; every
        /// other phase orders Normal.
        /// </summary>
        internal static BlacksiteOrderPace OrderPace(in BlacksiteGuardDuty duty)
        {
            if (duty.Phase != 0 && duty.Phase != BlacksiteGuardPhase.Look && duty.Phase != BlacksiteGuardPhase.Dwell)
            {
                return BlacksiteOrderPace.Normal;
            }

            return duty.LegPace;
        }

        /// <summary>
        /// Escalation always forces Urgent. Otherwise the order's pace applies only when the order
        /// owns the body.
        /// </summary>
        internal static BlacksiteOrderPace ResolvePace(BlacksiteOrderPace orderPace, bool orderOwnsBody, bool escalation)
        {
            if (!escalation)
            {
                if (!orderOwnsBody)
                {
                    return BlacksiteOrderPace.Normal;
                }

                return orderPace;
            }

            return BlacksiteOrderPace.Urgent;
        }

        /// <summary>
        /// Advances one guard by one tick. The checks run in priority order: contact, yield, the
        /// alert scan, walking, starting or counting a dwell, then choosing the next leg. The
        /// return value is the phase the guard ends in.
        /// </summary>
        internal static BlacksiteGuardPhase Step(ref BlacksiteGuardDuty duty, int count, float now, int seed, bool arrived, bool alerted, bool contact, bool yielded, int deadMask, int heldMask)
        {
            // Clamped at zero so a clock that goes backwards never adds dwell time.
            float dt = Math.Max(0f, now - duty.LastTick);
            duty.LastTick = now;
            if (count <= 0)
            {
                // An empty loop resets the duty to a fresh walk at index 0.
                duty = BlacksiteGuardDuty.Begin(0, now);
                return duty.Phase;
            }

            if (duty.Index < 0 || duty.Index >= count)
            {
                // Wraps an out-of-range index back into the loop. For example, -1 with count 5
                // becomes (-1 % 5 + 5) % 5 = 4. The old dwell is cancelled because it belonged to
                // another point.
                duty.Index = (duty.Index % count + count) % count;
                duty.DwellLeft = -1f;
            }

            // Once the guard reaches its target outside an exchange, the leg no longer has a
            // source it is leaving.
            if (arrived && !duty.Exchanging)
            {
                duty.SourceIndex = -1;
            }

            // The dwell timer runs only during the Dwell phase, so it pauses while an alert scan
            // is running.
            if (duty.Phase == BlacksiteGuardPhase.Dwell && duty.Dwelling)
            {
                duty.DwellLeft = Math.Max(0f, duty.DwellLeft - dt);
            }

            // Contact overrides everything. Setting Alerted makes the next leg BeginLeg creates
            // walk at Normal pace.
            if (contact)
            {
                duty.Phase = BlacksiteGuardPhase.Respond;
                duty.Alerted = true;
                duty.LegPace = BlacksiteOrderPace.Normal;
                return duty.Phase;
            }

            if (yielded)
            {
                duty.Phase = BlacksiteGuardPhase.Yield;
                return duty.Phase;
            }

            if (duty.Phase == BlacksiteGuardPhase.Alert)
            {
                if (now < duty.AlertUntil)
                {
                    return duty.Phase;
                }

                // Makes up for time between AlertUntil and this tick. If the scan ends at 106 and
                // the tick lands at 106.25, the dwell loses 0.25 s. The phase becomes Walk and
                // evaluation continues in the same tick.
                if (duty.Dwelling && arrived && now > duty.AlertUntil)
                {
                    duty.DwellLeft = Math.Max(0f, duty.DwellLeft - (now - duty.AlertUntil));
                }

                duty.Phase = BlacksiteGuardPhase.Walk;
            }
            else if (alerted && !duty.AlertSpent && duty.SourceIndex < 0 && !duty.Exchanging)
            {
                duty.AlertSpent = true;
                duty.Alerted = true;
                duty.AlertUntil = now + AlertScanSeconds;
                if (!duty.Dwelling)
                {
                    duty.LegPace = BlacksiteOrderPace.Normal;
                }

                duty.Phase = BlacksiteGuardPhase.Alert;
                return duty.Phase;
            }

            if (!arrived || duty.Exchanging)
            {
                duty.Phase = BlacksiteGuardPhase.Walk;
                return duty.Phase;
            }

            // Arrival starts a dwell whose length comes from the seed and the waypoint, so the
            // same guard pauses the same time at the same point.
            if (!duty.Dwelling)
            {
                duty.DwellLeft = DwellSeconds(seed, duty.Index);
                duty.DwellStartedAt = now;
            }

            if (duty.DwellLeft > 0f)
            {
                duty.Phase = BlacksiteGuardPhase.Dwell;
                return duty.Phase;
            }

            return Look(ref duty, count, deadMask, heldMask);
        }

        /// <summary>
        /// If no other waypoint is live and free, the guard stays in Dwell with HeldOut set.
        /// DwellLeft stays at 0, so every later tick retries Look, and TryExchange may pair it with
        /// another guard.
        /// </summary>
        private static BlacksiteGuardPhase Look(ref BlacksiteGuardDuty duty, int count, int deadMask, int heldMask)
        {
            int next = NextLive(duty.Index, count, deadMask, heldMask);
            if (next == duty.Index)
            {
                duty.HeldOut = true;
                duty.Phase = BlacksiteGuardPhase.Dwell;
                return duty.Phase;
            }

            BeginLeg(ref duty, next);
            return duty.Phase;
        }

        /// <summary>
        /// Starts a leg from the current waypoint to next. The guard strolls unless something
        /// alerted it during the stay, in which case it walks at Normal pace. DwellLeft of -1 marks
        /// the guard as not dwelling.
        /// </summary>
        private static void BeginLeg(ref BlacksiteGuardDuty duty, int next)
        {
            duty.SourceIndex = duty.Index;
            duty.HeldOut = false;
            duty.Index = next;
            duty.DwellLeft = -1f;
            duty.AlertSpent = false;
            duty.LegPace = (duty.Alerted ? BlacksiteOrderPace.Normal : BlacksiteOrderPace.Stroll);
            duty.Alerted = false;
            duty.Phase = BlacksiteGuardPhase.Look;
            duty.DwellStartedAt = -1f;
        }

        /// <summary>
        /// Swaps the targets of two guards when both are dwelling on different live waypoints,
        /// neither is already exchanging, and at least one is held out. Each guard's source becomes
        /// its old waypoint, and Exchanging keeps Step reporting Walk and blocks alerts until
        /// ObserveDeparture clears it.
        /// </summary>
        internal static bool TryExchange(ref BlacksiteGuardDuty first, ref BlacksiteGuardDuty second, int deadMask)
        {
            if ((!first.HeldOut && !second.HeldOut) || first.Phase != BlacksiteGuardPhase.Dwell || second.Phase != BlacksiteGuardPhase.Dwell || first.Exchanging || second.Exchanging || first.Index == second.Index || !IsLive(first.Index, deadMask) || !IsLive(second.Index, deadMask))
            {
                return false;
            }

            int from = first.Index;
            BeginLeg(ref first, second.Index);
            BeginLeg(ref second, from);
            first.Exchanging = (second.Exchanging = true);
            return true;
        }

        /// <summary>
        /// The exchange ends only after the source is known to be vacated and no one occupies the
        /// destination. Until then, arrival does not let the guard dwell.
        /// </summary>
        internal static void ObserveDeparture(ref BlacksiteGuardDuty duty, bool sourceVacated, int occupiedMask)
        {
            if (sourceVacated)
            {
                duty.SourceIndex = -1;
            }

            if (duty.SourceIndex < 0 && !IsHeld(duty.Index, occupiedMask))
            {
                duty.Exchanging = false;
            }
        }
    }
    /// <summary>
    /// Patrol state for one guard, held by the caller and changed only through the policy's ref
    /// methods. A value of -1 in DwellLeft, SourceIndex or DwellStartedAt means there is none.
    /// </summary>
    internal struct BlacksiteGuardDuty
    {
        internal int Index;

        internal BlacksiteGuardPhase Phase;

        internal float DwellLeft;

        internal float AlertUntil;

        internal bool AlertSpent;

        internal bool Alerted;

        internal BlacksiteOrderPace LegPace;

        internal int SourceIndex;

        internal bool Exchanging;

        internal float DwellStartedAt;

        internal float LastTick;

        internal bool HeldOut;

        /// <summary>
        /// A dwell counts as started at 0 as well, which is how a finished dwell reaches Look.
        /// </summary>
        internal bool Dwelling => DwellLeft >= 0f;

        internal static BlacksiteGuardDuty Begin(int index, float now)
        {
            return new BlacksiteGuardDuty
            {
                Index = index,
                Phase = BlacksiteGuardPhase.Walk,
                DwellLeft = -1f,
                LegPace = BlacksiteOrderPace.Stroll,
                SourceIndex = -1,
                DwellStartedAt = -1f,
                LastTick = now
            };
        }
    }
    /// <summary>
    /// Diagnostic logging for perception. Every entry point does nothing unless
    /// BlacksiteDiagnostics.Enabled is set. State is keyed by member token and target and stays
    /// until Reset.
    /// </summary>
    internal static class BlacksitePerceptionDiagnostics
    {
        internal const string SourceVisual = "visual";

        internal const string SourceAdapter = "adapter";

        internal const string SourceDamage = "damage";

        internal const string SourceAudio = "audio";

        internal const string SourceMemory = "memory";

        private static readonly Dictionary<Key, bool> Visibility = new Dictionary<Key, bool>();

        private static readonly Dictionary<Key, Contact> Contacts = new Dictionary<Key, Contact>();

        private static readonly List<Key> Scratch = new List<Key>();

        private static int _lastTickFrame = -1;

        private const float ResponseWindowSeconds = 5f;

        private const float ContactIdleSeconds = 5f;

        /// <summary>
        /// Also resets the soldier brain's gates, so one call clears all perception diagnostic
        /// state.
        /// </summary>
        internal static void Reset()
        {
            Visibility.Clear();
            Contacts.Clear();
            Scratch.Clear();
            BlacksiteSoldierAI.BlacksiteSoldierBrain.ResetGates();
            _lastTickFrame = -1;
        }

        /// <summary>
        /// Logs only when visibility for a member and target pair changes, so a steady sighting is
        /// reported once.
        /// </summary>
        internal static void NoteSighting(int memberIndex, ulong memberToken, string target, bool visible, float distance, float dot, string sourceKind, string rays = null, bool? grace = null)
        {
            if (BlacksiteDiagnostics.Enabled)
            {
                Key key = new Key(memberToken, target);
                if (!Visibility.TryGetValue(key, out var was) || was != visible)
                {
                    Visibility[key] = visible;
                    string tail = ((rays != null) ? $", rays={rays}, grace={grace == true}" : string.Empty);
                    BlacksiteDiagnostics.Log("Sighting", $"member={memberIndex}, target={target}, visible={visible}, distance={distance:0.00}, dot={dot:0.00}, sourceKind={sourceKind}" + tail);
                }
            }
        }

        internal static void NoteContact(int memberIndex, ulong memberToken, string target, string sourceKind, float distance, bool exact)
        {
            if (!BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            float now = Time.time;
            Key key = new Key(memberToken, target);
            // A report within 5 s of the previous one only refreshes the contact. A longer gap
            // starts a new contact with a new log line and a new latency wait. Reports at 0, 4 and
            // 8 form one contact, and a report at 14 starts another.
            if (Contacts.TryGetValue(key, out var existing) && now - existing.LastReportedAt <= ContactIdleSeconds)
            {
                existing.LastReportedAt = now;
                Contacts[key] = existing;
            }
            else
            {
                Contacts[key] = new Contact
                {
                    ContactAt = now,
                    LastReportedAt = now,
                    AwaitingResponse = true,
                    SourceKind = sourceKind,
                    MemberIndex = memberIndex
                };
                BlacksiteDiagnostics.Log("Contact", $"member={memberIndex}, target={target}, sourceKind={sourceKind}, distance={distance:0.00}, exact={exact}");
            }
        }

        /// <summary>
        /// Only Combat, Evade and Withdrawal count as a response. Each contact of that member that
        /// is still waiting gets one latency line and is then closed.
        /// </summary>
        internal static void NoteResponse(int memberIndex, ulong memberToken, BlacksiteBehaviour response)
        {
            if (BlacksiteDiagnostics.Enabled && IsResponseBehaviour(response))
            {
                float now = Time.time;
                // Keys are gathered first because writing to the dictionary during its foreach
                // would invalidate the enumerator.
                Scratch.Clear();
                foreach (KeyValuePair<Key, Contact> item in Contacts)
                {
                    if (item.Key.Member == memberToken && item.Value.AwaitingResponse)
                    {
                        Scratch.Add(item.Key);
                    }
                }

                for (int i = 0; i < Scratch.Count; i++)
                {
                    Key key = Scratch[i];
                    Contact contact = Contacts[key];
                    contact.AwaitingResponse = false;
                    // Contact is a struct, so the changed copy must be stored back into the
                    // dictionary.
                    Contacts[key] = contact;
                    BlacksiteDiagnostics.Log("ReactionLatency", $"member={memberIndex}, target={key.Target}, contactAt={contact.ContactAt:0.00}, respondedAt={now:0.00}, latency={now - contact.ContactAt:0.00}, response={response}");
                }

                Scratch.Clear();
            }
        }

        private static bool IsResponseBehaviour(BlacksiteBehaviour behaviour)
        {
            if (behaviour == BlacksiteBehaviour.Combat || behaviour == BlacksiteBehaviour.Evade)
            {
                return true;
            }

            return behaviour == BlacksiteBehaviour.Withdrawal;
        }

        /// <summary>
        /// Runs at most once per frame however many callers tick it. Contacts left without a
        /// response for 5 s are closed with a line that says none.
        /// </summary>
        internal static void Tick()
        {
            if (BlacksiteDiagnostics.Enabled && _lastTickFrame != Time.frameCount)
            {
                _lastTickFrame = Time.frameCount;
                float now = Time.time;
                Scratch.Clear();
                foreach (KeyValuePair<Key, Contact> item in Contacts)
                {
                    if (item.Value.AwaitingResponse && now - item.Value.ContactAt >= ResponseWindowSeconds)
                    {
                        Scratch.Add(item.Key);
                    }
                }

                for (int i = 0; i < Scratch.Count; i++)
                {
                    Key key = Scratch[i];
                    Contact contact = Contacts[key];
                    contact.AwaitingResponse = false;
                    Contacts[key] = contact;
                    BlacksiteDiagnostics.Log("ReactionLatency", $"member={contact.MemberIndex}, target={key.Target}, contactAt={contact.ContactAt:0.00}, respondedAt=none, latency=none, response=none");
                }

                Scratch.Clear();
            }
        }

        private readonly struct Key : IEquatable<Key>
        {
            internal readonly ulong Member;

            internal readonly string Target;

            /// <summary>
            /// A null target becomes "none", so the key's hash and ordinal equality never see null.
            /// </summary>
            internal Key(ulong member, string target)
            {
                Member = member;
                Target = target ?? "none";
            }

            public bool Equals(Key other)
            {
                return Member == other.Member && string.Equals(Target, other.Target, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                if (obj is Key other)
                {
                    return Equals(other);
                }

                return false;
            }

            public override int GetHashCode()
            {
                // Combines the two hashes with multiply-by-397 and xor.
                return (Member.GetHashCode() * 397) ^ Target.GetHashCode();
            }
        }

        private struct Contact
        {
            internal float ContactAt;

            internal float LastReportedAt;

            internal bool AwaitingResponse;

            internal string SourceKind;

            internal int MemberIndex;
        }
    }
    internal struct BlacksiteStepFailure
    {
        internal string Reason;

        internal Collider Blocker;

        internal string Describe()
        {
            // Reads "no step attempted" when no reason was set. The Collider test uses Unity's
            // overloaded equality, so a destroyed collider also prints "no collider".
            return ((Reason == null) ? "no step attempted" : Reason) + " (" + ((Blocker != null) ? Blocker.name : "no collider") + ")";
        }
    }
}
