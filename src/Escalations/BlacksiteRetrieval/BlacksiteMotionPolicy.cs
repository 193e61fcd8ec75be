/*
 * Pure movement judgements for a follower or escort body, as functions that read values and return
 * values; the only static data is constants and two precedence arrays. Classify names why a body
 * is not moving, using GoalWithinContract and PathStopsShort, and Describe turns that verdict into
 * a token. CommandedSpeed lowers a role speed through approach, web and crouch suppressions, and
 * ClassifySpeedOwner later works out from a sample what is holding the achieved speed down. The
 * follow helpers give an anchor's lead, trail slot and pace, KeepOutNearest feeds both keep-out
 * checks, and the seeded helpers give repeatable per-body values from an integer seed.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>The Blacksite Extraction officer's movement judgement, as a pure function that
    /// changes nothing and reaches nothing. The state is observed from the samples it is given;
    /// it is never written.</summary>
    internal static class BlacksiteMotionPolicy
    {
        /// <summary>
        /// Shared threshold: Classify and AnchorMoving both treat 0.2 and above as moving.
        /// </summary>
        internal const float MovingSpeed = 0.2f;
        /// <summary>
        /// Added to the stopping distance in every arrival test here, so stopping 0.5 gives an
        /// arrival band of 0.8.
        /// </summary>
        internal const float ArrivalMargin = 0.3f;
        internal const string FollowLeg = "follow";
        internal const float FollowBandMetres = 2.9f;
        internal const float FollowReissueMetres = 0.45f;
        internal const float FollowLookAheadSeconds = 1f;
        internal const float FollowCatchUpSeconds = 1f;
        internal const float AnchorSpeedSmoothingSeconds = 0.5f;
        internal const float FollowSampleSeconds = 0.1f;
        internal const float FollowPathClearMetres = 3f;
        /// <summary>
        /// One slot per rank: rank 0 trails about 1.35 m back along the anchor's route and rank 2
        /// about 4.05 m.
        /// </summary>
        internal const float FollowSlotSpacingMetres = 1.3499999f;
        internal const float EscortApproachClearMetres = 2f;
        internal const float ApproachSlowdownDistance = 1.4f;
        internal const float ApproachWalkDistance = 0.45f;
        internal const float WalkApproachSpeed = 2.2f;
        internal const float WitnessEscapeSpeed = 6.6f;
        internal const float WitnessPursuitSpeed = 7.1f;
        /// <summary>
        /// A body counts as reaching its commanded speed at 70%, so 3.5 of a commanded 5 already
        /// passes.
        /// </summary>
        internal const float AchievedSpeedRatio = 0.7f;
        internal const float CrouchedMoveSpeedMultiplier = 0.55f;
        /// <summary>
        /// FacingSweepHold spreads its hold evenly between this value and SweepHoldMaxSeconds.
        /// </summary>
        internal const float SweepHoldMinSeconds = 3f;
        internal const float SweepHoldMaxSeconds = 6f;

        /// <summary>
        /// Checks owners in the order of Precedence, and the first match wins, so a body at or
        /// above MovingSpeed is Moving even while seated or in combat. detail is set only for
        /// Dwell: with DwellUntil 2.34 s after Now it is "2.3", formatted with the invariant
        /// culture so the decimal mark never changes with locale.
        /// </summary>
        internal static BlacksiteStallOwner Classify(BlacksiteMotionSample sample, out string detail)
        {
            detail = null;
            if (sample.Speed >= MovingSpeed)
            {
                return BlacksiteStallOwner.Moving;
            }

            if (sample.BodyWriter == BlacksiteBodyWriter.Seated)
            {
                return BlacksiteStallOwner.Seated;
            }

            if (sample.BodyWriter == BlacksiteBodyWriter.Crossing)
            {
                return BlacksiteStallOwner.Crossing;
            }

            if (sample.InCombat)
            {
                return BlacksiteStallOwner.Combat;
            }

            if (sample.DwellUntil > sample.Now)
            {
                detail = (sample.DwellUntil - sample.Now).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                return BlacksiteStallOwner.Dwell;
            }

            // Arrived needs a goal, a distance inside the contract and a route that does not stop
            // short. Example: stopping 0.5 and tolerance 0.6 allow up to max(0.8, 0.6) = 0.8. A
            // negative GoalRemaining always fails, so the body reports Stalled.
            bool atGoal = sample.HasGoal
                && GoalWithinContract(sample.GoalRemaining, sample.StoppingDistance, sample.ArrivalTolerance)
                && !PathStopsShort(sample.Path, sample.PathEndGap, sample.ArrivalTolerance);
            return atGoal ? BlacksiteStallOwner.Arrived : BlacksiteStallOwner.Stalled;
        }

        /// <summary>A leg is in force while a caller issued one and it has not ended this step.</summary>
        internal static bool LegInForce(string leg) => !string.IsNullOrEmpty(leg);

        /// <summary>The follow leg survives only while it was issued and its destination has not
        /// moved past the reissue distance.</summary>
        internal static bool FollowLegInHand(bool hasIssuedLeg, float legMovedMetres) =>
            hasIssuedLeg && legMovedMetres < FollowReissueMetres;

        /// <summary>
        /// Uses the same 0.2 threshold as Classify, so an anchor below it gets no lead and no paced
        /// follow.
        /// </summary>
        internal static bool AnchorMoving(float anchorSpeed) => anchorSpeed >= MovingSpeed;

        /// <summary>How far ahead of the anchor a follower aims. At a dead stop there is no lead.</summary>
        internal static float FollowLead(bool anchorMoving, float anchorSpeed, float stoppingDistance, float trailMetres)
        {
            if (!anchorMoving)
            {
                return 0f;
            }
            // The lead is the look-ahead or a floor, whichever is larger, then capped by the trail
            // slot; the cap applies last and can go below the floor. Example: anchor speed 3,
            // stopping 0.5, rank 0 trail 1.35 gives max(3, 1.25) = 3, the cap is max(0, 0.95) =
            // 0.95, and the lead is 0.95.
            return Math.Min(
                Math.Max(anchorSpeed * FollowLookAheadSeconds, stoppingDistance + ArrivalMargin + FollowReissueMetres),
                Math.Max(0f, stoppingDistance - 0.9f + trailMetres));
        }

        /// <summary>How far back along the anchor's own route this member holds: a fixed slot each.</summary>
        internal static float FollowTrailMetres(int rank) => (Math.Max(rank, 0) + 1) * FollowSlotSpacingMetres;

        /// <summary>A point <paramref name="metres"/> of arc length along the path, from its
        /// first corner. A path that ends sooner is walked once and the point is its end. Returns
        /// how much arc length the walk covered, or -1 for an empty path.</summary>
        internal static float TrailPoint(ReadOnlySpan<float> corners, float metres, out float x, out float y, out float z)
        {
            // Outputs are zeroed first, so an empty path leaves the point at the origin along with
            // the -1 result.
            x = y = z = 0f;
            // Corners are packed x,y,z; one or two trailing floats beyond a whole triple are
            // ignored.
            int count = corners.Length / 3;
            if (count == 0)
            {
                return -1f;
            }
            x = corners[0];
            y = corners[1];
            z = corners[2];
            // A negative distance clamps to 0, which returns the first corner with 0 walked. A
            // single-corner path also returns that corner with 0.
            float wanted = Math.Max(metres, 0f);
            float left = wanted;
            for (int i = 1; i < count; i++)
            {
                float dx = corners[3 * i] - x;
                float dy = corners[3 * i + 1] - y;
                float dz = corners[3 * i + 2] - z;
                float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // The wanted point lies on this segment. A zero-length segment is reached only
                // when nothing is left to walk, so t falls back to 0 and avoids dividing by zero.
                if (length >= left)
                {
                    float t = length > 0f ? left / length : 0f;
                    x += dx * t;
                    y += dy * t;
                    z += dz * t;
                    return wanted;
                }
                left -= length;
                x = corners[3 * i];
                y = corners[3 * i + 1];
                z = corners[3 * i + 2];
            }
            // The path ended before the distance ran out, so the result is the path's full length.
            // Example: corners (0,0,0), (3,0,0), (3,0,4) asked for 10 give the end point and 7;
            // asked for 5 they give (3,0,2) and 5.
            return wanted - left;
        }

        /// <summary>Horizontal distance from a point to the segment a–b.</summary>
        internal static float SegmentDistance(float ax, float az, float bx, float bz, float px, float pz)
        {
            // Uses x and z only, so height differences never add distance.
            float sx = bx - ax, sz = bz - az;
            float len2 = sx * sx + sz * sz;
            // A segment shorter than about 1 mm (squared length under 1e-6) is treated as the
            // point a.
            float t = len2 < 1e-6f ? 0f : ((px - ax) * sx + (pz - az) * sz) / len2;
            // Clamping the projection keeps the nearest point on the segment. Example: a (0,0), b
            // (4,0), p (6,3): t = 1.5 clamps to 1, the nearest point is (4,0), and the distance is
            // sqrt(13) ≈ 3.6.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            float dx = px - (ax + sx * t);
            float dz = pz - (az + sz * t);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        internal static bool OffAnchorPath(float clearance)
        {
            // Clearance of 0.9 m or more counts as off the path; a smaller value counts as on it.
            return clearance >= 0.9f;
        }

        /// <summary>Whether <paramref name="point"/> sits inside the holder/chute work area: within
        /// the keep-out radius of the segment joining the two set points.</summary>
        internal static bool InHolderKeepOut(float px, float pz,
            float reachX, float reachZ, float fromX, float fromZ, float reachRadius)
        {
            // Measures from the nearest point of the from–reach segment, so the area is a capsule
            // around it.
            KeepOutNearest(px, pz, reachX, reachZ, fromX, fromZ, out float cx, out float cz);
            float dx = px - cx, dz = pz - cz;
            // The radius never drops below EscortApproachClearMetres. The strict less-than puts a
            // point exactly on the limit outside.
            float limit = Math.Max(EscortApproachClearMetres, reachRadius);
            return dx * dx + dz * dz < limit * limit;
        }

        /// <summary>Where the recovery pushes a body out of the keep-out: straight off the
        /// point nearest to it, just past the limit. A body exactly on the segment has no
        /// "nearest" direction, so it moves off perpendicular to the segment.</summary>
        internal static void KeepOutPush(float px, float pz,
            float reachX, float reachZ, float fromX, float fromZ, float reachRadius,
            out float x, out float z)
        {
            KeepOutNearest(px, pz, reachX, reachZ, fromX, fromZ, out float cx, out float cz);
            float dx = px - cx, dz = pz - cz;
            // Unit fails when the body lies within 1e-4 of the nearest point, leaving no direction
            // to push along.
            if (!Unit(ref dx, ref dz))
            {
                // Rotates the segment 90 degrees in the x–z plane to get the perpendicular.
                dx = reachZ - fromZ;
                dz = fromX - reachX;
                // When the segment is also degenerate, the push falls back to the +x axis.
                if (!Unit(ref dx, ref dz))
                {
                    dx = 1f;
                    dz = 0f;
                }
            }
            // The push lands 0.01 past the limit. Measured from that same nearest point,
            // InHolderKeepOut's strict test then finds it outside. Example: reach radius 1.5 gives
            // limit 2 and a push 2.01 m out.
            float clear = Math.Max(EscortApproachClearMetres, reachRadius) + 0.01f;
            x = cx + dx * clear;
            z = cz + dz * clear;
        }

        /// <summary>What the off-path brake may claim for the push it asked for, given where the
        /// push planted.</summary>
        internal static BlacksiteKeepOutClaim KeepOutClaim(bool inKeepOut,
            bool pushStands, bool pushWithinGoalTest, bool pushInKeepOut)
        {
            // Outside the keep-out the push flags are ignored. Inside, any failed push condition
            // refuses the claim, and only a push that stands, passes the goal test and leaves the
            // area counts as Pushed.
            if (!inKeepOut)
            {
                return BlacksiteKeepOutClaim.Clear;
            }
            if (!pushStands || !pushWithinGoalTest || pushInKeepOut)
            {
                return BlacksiteKeepOutClaim.Refused;
            }
            return BlacksiteKeepOutClaim.Pushed;
        }

        /// <summary>
        /// Projects onto the segment from the from end. t at or below 0, which includes a
        /// degenerate segment, snaps to the from point; t above 1 clamps to the reach point.
        /// </summary>
        private static void KeepOutNearest(float px, float pz, float reachX, float reachZ, float fromX, float fromZ,
            out float cx, out float cz)
        {
            float sx = reachX - fromX, sz = reachZ - fromZ;
            float len2 = sx * sx + sz * sz;
            float t = len2 < 1e-6f ? 0f : ((px - fromX) * sx + (pz - fromZ) * sz) / len2;
            if (t <= 0f)
            {
                cx = fromX;
                cz = fromZ;
            }
            else
            {
                if (t > 1f)
                {
                    t = 1f;
                }
                cx = fromX + sx * t;
                cz = fromZ + sz * t;
            }
        }

        /// <summary>
        /// Returns the first ending reason in a fixed order, or null while the follow may continue.
        /// Seated is checked before boarding, so an anchor flagged as both reports "seated".
        /// "dropped" applies only when the follower carries and the anchor does not.
        /// </summary>
        internal static string FollowEndReason(
            bool anchorExists, bool anchorDead, bool anchorInMemberWorld,
            bool anchorBoarding, bool anchorSeated,
            bool followCarries, bool anchorCarries)
        {
            if (!anchorExists)
            {
                return "gone";
            }
            if (anchorDead)
            {
                return "dead";
            }
            if (anchorSeated)
            {
                return "seated";
            }
            if (anchorBoarding)
            {
                return "boarding";
            }
            if (!anchorInMemberWorld)
            {
                return "world";
            }
            if (followCarries && !anchorCarries)
            {
                return "dropped";
            }
            return null;
        }

        /// <summary>Whether the body still holds an issued route.</summary>
        internal static bool RouteInForce(bool committedMotion, bool hasIssue, bool routeEnded) =>
            committedMotion || (hasIssue && !routeEnded);

        /// <summary>
        /// Normalizes in place. Below 1e-4 the inputs are left untouched and false tells the caller
        /// to choose another direction.
        /// </summary>
        private static bool Unit(ref float x, ref float z)
        {
            float len = (float)Math.Sqrt(x * x + z * z);
            if (len < 1e-4f)
            {
                return false;
            }
            x /= len;
            z /= len;
            return true;
        }

        /// <summary>Pace a body inside the band behind a moving anchor: the anchor's speed plus
        /// the gap closed over the catch-up time. Never faster than commanded.</summary>
        internal static float FollowSpeed(float commanded, bool anchorMoving, float anchorSpeed, float gap, float band)
        {
            // Pacing applies only behind a moving anchor and within the band. A NaN gap fails
            // every test here, but its NaN pace never compares below commanded, so commanded is
            // returned.
            if (!anchorMoving || gap < 0f || float.IsInfinity(gap) || gap > band)
            {
                return commanded;
            }
            // Example: anchor 3, gap 1.2, commanded 5 gives 3 + 1.2 = 4.2. A gap of 3 against a
            // 2.9 band returns the full 5.
            float pace = anchorSpeed + gap / FollowCatchUpSeconds;
            return pace < commanded ? pace : commanded;
        }

        /// <summary>Eases the anchor's published speed against frame time so pacing does not
        /// swing on each raw sample.</summary>
        internal static float SmoothAnchorSpeed(float previous, float measured, float dt)
        {
            // With no time elapsed, or time running backwards, the estimate stays where it was.
            if (dt <= 0f)
            {
                return previous;
            }
            // Example: dt 0.1 gives k = 0.1 / 0.6 ≈ 0.167, so previous 2 and measured 5 move to
            // 2.5. k stays below 1, so one frame never adopts the raw value outright.
            float k = dt / (dt + AnchorSpeedSmoothingSeconds);
            return previous + (measured - previous) * k;
        }

        /// <summary>Reachable only while the goal stands at most this far from the carrier. The
        /// route-state half lives in <see cref="PathStopsShort"/>.</summary>
        internal static bool GoalWithinContract(float goalRemaining, float stoppingDistance, float arrivalTolerance)
        {
            // A negative remaining distance is treated as unknown and fails.
            return goalRemaining >= 0f
                && goalRemaining <= Math.Max(stoppingDistance + ArrivalMargin, arrivalTolerance);
        }

        /// <summary>A route nav admits it stops short of: partial, unset or invalid, with its end
        /// farther from the goal than the tolerance.</summary>
        internal static bool PathStopsShort(BlacksitePathState path, float pathEndGap, float arrivalTolerance)
        {
            // Complete and Pending routes never count as stopping short. Partial with an end gap
            // of 0.8 against a tolerance of 0.5 does.
            return (path == BlacksitePathState.Partial || path == BlacksitePathState.None || path == BlacksitePathState.Invalid)
                && pathEndGap > arrivalTolerance;
        }

        /// <summary>The request dead-ended, and the body stands about where it must stand.</summary>
        internal static bool StandsAtRouteEnd(BlacksitePathState path, float pathEndGap,
            float remaining, float stoppingDistance, float arrivalTolerance)
        {
            // Uses the same arrival band as GoalWithinContract but tests the body's remaining
            // distance instead of the goal's.
            return PathStopsShort(path, pathEndGap, arrivalTolerance)
                && remaining <= Math.Max(stoppingDistance + ArrivalMargin, arrivalTolerance);
        }

        /// <summary>Whether this check's firing is the same issue as the last one.</summary>
        internal static bool IsIdenticalIssue(float goalMove, float legMove,
            bool legInForce, bool legReached, bool goalReached, bool routeEnded)
        {
            // A goal or leg shift above 1.45 makes the firing a new issue, whatever the route
            // state.
            if (goalMove > 1.45f)
            {
                return false;
            }
            if (legMove > 1.45f)
            {
                return false;
            }
            // Reaching the leg while the goal is still open also counts as a new issue.
            if (legInForce && legReached && !goalReached)
            {
                return false;
            }
            return !routeEnded;
        }

        /// <summary>The highest-precedence owner the current fields witness.</summary>
        internal static string Describe(BlacksiteMotionSample sample)
        {
            // Calls Classify again so that the Dwell countdown reaches the text.
            var owner = Classify(sample, out string detail);
            return Describe(owner, detail);
        }

        /// <summary>
        /// A Dwell without detail renders "dwell:0.0". Stalled and any unlisted value render
        /// "stalled".
        /// </summary>
        internal static string Describe(BlacksiteStallOwner owner, string detail)
        {
            return owner switch
            {
                BlacksiteStallOwner.Moving => "moving",
                BlacksiteStallOwner.Seated => "seated",
                BlacksiteStallOwner.Crossing => "crossing",
                BlacksiteStallOwner.Combat => "combat",
                BlacksiteStallOwner.Dwell => "dwell:" + (detail ?? "0.0"),
                BlacksiteStallOwner.Arrived => "arrived",
                _ => "stalled",
            };
        }

        /// <summary>The commanded speed with every suppression in front of the motor, in
        /// apply order, naming the last one that applied.</summary>
        internal static float CommandedSpeed(float roleSpeed, float remaining,
            bool approachEligible, bool crouched, bool webbed, bool pushing, out BlacksiteSpeedOwner owner,
            bool pursuing = false)
        {
            // Pushing outranks pursuing in the starting owner. Neither changes the speed here, and
            // any later suppression overwrites the owner, so the last one applied is reported.
            owner = pushing ? BlacksiteSpeedOwner.Payload : pursuing ? BlacksiteSpeedOwner.Pursuit : BlacksiteSpeedOwner.None;
            float speed = roleSpeed;
            // Slowdown covers only remaining distances from 0 up to, but not including, 1.4.
            if (approachEligible && remaining >= 0f && remaining < ApproachSlowdownDistance)
            {
                // Lowering only.
                float p = InverseLerp(ApproachWalkDistance, ApproachSlowdownDistance, remaining);
                // Example: role speed 5 and remaining 0.925 give p = 0.5 and slow = 3.6. At 0.45
                // or less it is 2.2. A role speed under 2.2 gives slow ≥ speed, so no slowdown is
                // recorded.
                float slow = WalkApproachSpeed + (roleSpeed - WalkApproachSpeed) * p;
                if (slow < speed)
                {
                    speed = slow;
                    owner = BlacksiteSpeedOwner.ApproachSlowdown;
                }
            }
            if (webbed)
            {
                // Web and crouch stack. 3.6 × 0.4 × 0.55 = 0.792, reported as Crouch.
                speed *= 0.4f;
                owner = BlacksiteSpeedOwner.Web;
            }
            if (crouched)
            {
                speed *= CrouchedMoveSpeedMultiplier;
                owner = BlacksiteSpeedOwner.Crouch;
            }
            return speed;
        }

        /// <summary>Derives the speed verdict from the facts a sample carries. A verdict already
        /// recorded wins once the hold, mesh, path and arrival checks have passed.</summary>
        internal static BlacksiteSpeedOwner ClassifySpeedOwner(BlacksiteMotionSample sample)
        {
            float commanded = sample.CommandedSpeed;
            bool placed = sample.SpeedOwner != BlacksiteSpeedOwner.None;
            // With no recorded owner, nothing commanded or 70% reached means nothing is limiting
            // speed. Example: commanded 5 and speed 3.6 ≥ 3.5 give None.
            if (!placed && (commanded <= 0f || sample.Speed >= AchievedSpeedRatio * commanded))
            {
                return BlacksiteSpeedOwner.None;
            }
            // Any body writer other than Agent, or a live dwell, is reported as Hold.
            if (sample.BodyWriter != BlacksiteBodyWriter.Agent || sample.DwellUntil > sample.Now)
            {
                return BlacksiteSpeedOwner.Hold;
            }
            if (!sample.AgentBound || sample.OffMeshLink)
            {
                return BlacksiteSpeedOwner.OffMesh;
            }
            if (sample.AgentStopped)
            {
                return BlacksiteSpeedOwner.AgentStopped;
            }
            // Only Partial and Complete routes get past this check.
            if (sample.PathPending || sample.Path == BlacksitePathState.Pending || sample.Path == BlacksitePathState.None
                || sample.Path == BlacksitePathState.Invalid)
            {
                return BlacksiteSpeedOwner.PathPending;
            }
            // Unlike Classify, this band uses stopping + 0.3 only, with no arrival tolerance.
            if (sample.Remaining >= 0f && !float.IsInfinity(sample.Remaining)
                && sample.Remaining <= sample.StoppingDistance + ArrivalMargin)
            {
                return BlacksiteSpeedOwner.ArrivalBand;
            }
            // A recorded owner wins only after all the physical checks above have passed.
            if (placed)
            {
                return sample.SpeedOwner;
            }
            // Stopping distance plus v²/(2a). Example: commanded 4, acceleration 8 and stopping
            // 0.5 put the braking zone within 1.5 m.
            if (sample.AutoBraking && sample.Acceleration > 0f && sample.Remaining >= 0f
                && !float.IsInfinity(sample.Remaining)
                && sample.Remaining <= sample.StoppingDistance + (commanded * commanded) / (2f * sample.Acceleration))
            {
                return BlacksiteSpeedOwner.AutoBraking;
            }
            // Still under 70% of commanded with no other cause found, so the agent is treated as
            // still speeding up; otherwise the cause is Unknown.
            if (sample.AgentVelocity < AchievedSpeedRatio * commanded)
            {
                return BlacksiteSpeedOwner.Acceleration;
            }
            return BlacksiteSpeedOwner.Unknown;
        }

        /// <summary>
        /// Follow shares its token with FollowLeg. None and any unlisted value give "none".
        /// </summary>
        internal static string SpeedOwnerToken(BlacksiteSpeedOwner owner)
        {
            switch (owner)
            {
                case BlacksiteSpeedOwner.ApproachSlowdown:
                    return "approachSlowdown";
                case BlacksiteSpeedOwner.Crouch:
                    return "crouch";
                case BlacksiteSpeedOwner.Web:
                    return "web";
                case BlacksiteSpeedOwner.Payload:
                    return "payload";
                case BlacksiteSpeedOwner.Pursuit:
                    return "pursuit";
                case BlacksiteSpeedOwner.Follow:
                    return FollowLeg;
                case BlacksiteSpeedOwner.CombatFire:
                    return "combatFire";
                case BlacksiteSpeedOwner.Hold:
                    return "hold";
                case BlacksiteSpeedOwner.ArrivalBand:
                    return "arrivalBand";
                case BlacksiteSpeedOwner.AgentStopped:
                    return "agentStopped";
                case BlacksiteSpeedOwner.Acceleration:
                    return "acceleration";
                case BlacksiteSpeedOwner.AutoBraking:
                    return "autoBraking";
                case BlacksiteSpeedOwner.PathPending:
                    return "pathPending";
                case BlacksiteSpeedOwner.OffMesh:
                    return "offMesh";
                case BlacksiteSpeedOwner.Unknown:
                    return "unknown";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// The result spans 3 to 6 s. Example: a seeded value of 0.5 gives 4.5 s. A negative index
        /// shares salt 151 with index 0.
        /// </summary>
        internal static float FacingSweepHold(int animationSeed, int targetIndex)
        {
            return SweepHoldMinSeconds + (SweepHoldMaxSeconds - SweepHoldMinSeconds)
                * SeededUnit(animationSeed, 151 + (targetIndex < 0 ? 0 : targetIndex));
        }

        /// <summary>
        /// Picks a stride coprime with the target count, so stepping by it visits every target
        /// before repeating. Counts up to 2 always use stride 1.
        /// </summary>
        internal static int FacingSweepStride(int animationSeed, int targetCount)
        {
            if (targetCount <= 2)
            {
                return 1;
            }
            // SeededUnit can return exactly 1, which would put start at targetCount, so it is
            // clamped.
            int start = 1 + (int)(SeededUnit(animationSeed, 163) * (targetCount - 1));
            if (start >= targetCount)
            {
                start = targetCount - 1;
            }
            for (int i = 0; i < targetCount; i++)
            {
                // Cycles through strides 1 to count−1 from start. Example: count 6 and start 4 try
                // 4 (gcd 2) and then 5 (gcd 1), and 5 is returned.
                int stride = 1 + (start - 1 + i) % (targetCount - 1);
                if (GreatestCommonDivisor(stride, targetCount) == 1)
                {
                    return stride;
                }
            }
            return 1;
        }

        /// <summary>
        /// Euclid's algorithm, with the result made non-negative.
        /// </summary>
        private static int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0)
            {
                int next = a % b;
                a = b;
                b = next;
            }
            return a >= 0 ? a : -a;
        }

        /// <summary>
        /// The multiplication binds before the xor, so the salt is scaled and then xored with the
        /// seed. The mixed value keeps its low 24 bits and divides by 2^24−1, which gives [0, 1]
        /// inclusive.
        /// </summary>
        internal static float SeededUnit(int seed, int salt)
        {
            return (Mix((uint)(seed ^ salt * -2048144789)) & 16777215u) / 16777215f;
        }

        /// <summary>
        /// Alternates xor-shifts and multiplications, so nearby inputs give unrelated outputs, and
        /// the same input always gives the same output.
        /// </summary>
        internal static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 2146121005u;
            value ^= value >> 15;
            value *= 2221713035u;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// Clamped to [0, 1]. An empty or reversed range returns 0.
        /// </summary>
        private static float InverseLerp(float from, float to, float value)
        {
            if (to - from <= 0f)
            {
                return 0f;
            }
            float t = (value - from) / (to - from);
            if (t < 0f)
            {
                return 0f;
            }
            return t > 1f ? 1f : t;
        }

        /// <summary>
        /// None and any unlisted state give lowercase "none", unlike the named states.
        /// </summary>
        internal static string PathToken(BlacksitePathState path)
        {
            switch (path)
            {
                case BlacksitePathState.Pending: return "Pending";
                case BlacksitePathState.Complete: return "Complete";
                case BlacksitePathState.Partial: return "Partial";
                case BlacksitePathState.Invalid: return "Invalid";
                default: return "none";
            }
        }

        /// <summary>The precedence order of the stall owners, as <see cref="Classify"/> checks them.</summary>
        internal static readonly BlacksiteStallOwner[] Precedence =
        {
            BlacksiteStallOwner.Moving,
            BlacksiteStallOwner.Seated,
            BlacksiteStallOwner.Crossing,
            BlacksiteStallOwner.Combat,
            BlacksiteStallOwner.Dwell,
            BlacksiteStallOwner.Arrived,
            BlacksiteStallOwner.Stalled,
        };

        /// <summary>
        /// The first six entries follow ClassifySpeedOwner's early checks, and the last three its
        /// fallback order.
        /// </summary>
        internal static readonly BlacksiteSpeedOwner[] SpeedPrecedence =
        {
            BlacksiteSpeedOwner.None,
            BlacksiteSpeedOwner.Hold,
            BlacksiteSpeedOwner.OffMesh,
            BlacksiteSpeedOwner.AgentStopped,
            BlacksiteSpeedOwner.PathPending,
            BlacksiteSpeedOwner.ArrivalBand,
            BlacksiteSpeedOwner.ApproachSlowdown,
            BlacksiteSpeedOwner.Crouch,
            BlacksiteSpeedOwner.Web,
            BlacksiteSpeedOwner.Payload,
            BlacksiteSpeedOwner.Pursuit,
            BlacksiteSpeedOwner.Follow,
            BlacksiteSpeedOwner.CombatFire,
            BlacksiteSpeedOwner.AutoBraking,
            BlacksiteSpeedOwner.Acceleration,
            BlacksiteSpeedOwner.Unknown,
        };

    }
}
