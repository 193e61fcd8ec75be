using TelviVia.Escalations._Shared;
using System;

namespace TelviVia.Escalations.Congregation
{
    // Eye and chest each test the beam.
    internal readonly struct CongregantPerceptionPair
    {
        internal readonly PerceptionVector Eye;
        internal readonly PerceptionVector Chest;
        internal readonly PerceptionVector RootForward;
        internal readonly PerceptionVector Camera;
        internal readonly float RootDistance;
        internal readonly float CloseRadius;
        internal readonly float SoundRadius;
        internal readonly bool HasBeam;
        internal readonly PerceptionVector BeamOrigin;
        internal readonly PerceptionVector BeamDirection;
        internal readonly float BeamRange;
        internal readonly float BeamHalfAngleDegrees;

        internal CongregantPerceptionPair(
            PerceptionVector eye, PerceptionVector chest, PerceptionVector rootForward, PerceptionVector camera,
            float rootDistance, float closeRadius, float soundRadius,
            bool hasBeam, PerceptionVector beamOrigin, PerceptionVector beamDirection, float beamRange, float beamHalfAngleDegrees)
        {
            Eye = eye;
            Chest = chest;
            RootForward = rootForward;
            Camera = camera;
            RootDistance = rootDistance;
            CloseRadius = closeRadius;
            SoundRadius = soundRadius;
            HasBeam = hasBeam;
            BeamOrigin = beamOrigin;
            BeamDirection = beamDirection;
            BeamRange = beamRange;
            BeamHalfAngleDegrees = beamHalfAngleDegrees;
        }
    }

    internal static class CongregantPerception
    {
        // The half angle of the sight cone around the horizontal forward.
        internal const float SightHalfAngleDegrees = 60f;

        // The glance radius, its yaw limit, the yaw of the outermost step,
        // the step count per side, and the damping.
        internal const float GlanceRadius = 10f;
        internal const float GlanceMaxYawDegrees = 100f;
        internal const float GlanceAuthoredYawDegrees = 66f;
        internal const int GlanceSteps = 3;
        internal const float GlanceMinResendSeconds = 0.6f;
        internal const float GlanceHysteresisSteps = 0.75f;
        internal const float GlanceEasePerSecond = 2f;

        private const double RadiansToDegrees = 180.0 / System.Math.PI;

        /// <summary>
        /// A target beyond the range, or outside 60 degrees of the horizontal forward, is not seen.
        /// </summary>
        internal static bool IsInSightCone(PerceptionVector eye, PerceptionVector rootForward, PerceptionVector target, float range)
        {
            return FlashlightBeamAwareness.IsPointInCone(eye, rootForward.Horizontal, target, SightHalfAngleDegrees, range);
        }

        // With two senses in play a sight alarm wins over a lit one and a lit
        // alarm wins over a heard one; the label names the discovery.
        internal static CongregationAlarmCause ClassifyPair(bool sees, bool lit, bool hears)
        {
            if (sees)
            {
                return CongregationAlarmCause.Sight;
            }

            if (lit)
            {
                return CongregationAlarmCause.Light;
            }

            return hears ? CongregationAlarmCause.Sound : CongregationAlarmCause.None;
        }

        internal static CongregationAlarmCause EvaluatePair<TProbe>(in CongregantPerceptionPair pair, ref TProbe probe)
            where TProbe : struct, ICongregantPerceptionProbe
        {
            // Sight uses the eye only. Light may reach the eye or the chest, and the sight range
            // is the close radius.
            bool sees = CongregantPerception.IsInSightCone(pair.Eye, pair.RootForward, pair.Camera, pair.CloseRadius) && probe.IsLineClear(pair.Eye, pair.Camera);
            bool lit = pair.HasBeam && (BeamLights(pair, pair.Eye, ref probe) || BeamLights(pair, pair.Chest, ref probe));
            // The probe is asked about hearing only inside the sound radius.
            bool hears = pair.RootDistance <= pair.SoundRadius && probe.Hears(pair.RootDistance);
            return ClassifyPair(sees, lit, hears);
        }

        private static bool BeamLights<TProbe>(in CongregantPerceptionPair pair, PerceptionVector point, ref TProbe probe)
            where TProbe : struct, ICongregantPerceptionProbe
        {
            return FlashlightBeamAwareness.IsPointInCone(pair.BeamOrigin, pair.BeamDirection, point, pair.BeamHalfAngleDegrees, pair.BeamRange)
                && probe.IsLineClear(pair.BeamOrigin, point);
        }

        // Pure server-policy predicate for the caller's alarm setter. This
        // only refuses non-server, inactive, pre-ritual, and already-alarmed
        // starts.
        internal static bool CanRaiseAlarm(bool isServer, bool active, bool ritualPhase, bool alreadyTriggered)
        {
            return isServer && active && ritualPhase && !alreadyTriggered;
        }

        // Non-lethal damage raises the alarm at once.
        internal static bool DamageRaisesAlarmImmediately(bool lethal)
        {
            return !lethal;
        }

        /// <summary>
        /// Once the ceremony is complete, no kill ruins it. Before that, killing the white one
        /// ruins it at once, and otherwise it is ruined only when no one is alive and no spawn is
        /// pending.
        /// </summary>
        internal static CongregationKillOutcome ResolveKill(bool ceremonyComplete, bool killedWhite, bool anyLiving, bool pendingSpawns)
        {
            if (ceremonyComplete)
            {
                return CongregationKillOutcome.Continue;
            }

            if (killedWhite)
            {
                return CongregationKillOutcome.RuinWhiteLeader;
            }

            return (!anyLiving && !pendingSpawns) ? CongregationKillOutcome.RuinAllDead : CongregationKillOutcome.Continue;
        }

        // Distance first, client ID second: the numeric ID keeps the choice
        // stable tick to tick so two equidistant players cannot swap it.
        internal static bool IsNearerCandidate(float distance, ulong clientId, bool hasBest, float bestDistance, ulong bestClientId)
        {
            // A NaN distance is never nearer. Since NaN also fails the later comparison, it can
            // never become the best candidate.
            if (float.IsNaN(distance))
            {
                return false;
            }

            if (!hasBest || distance < bestDistance)
            {
                return true;
            }

            return distance == bestDistance && clientId < bestClientId;
        }

        // Horizontal yaw from the cultist's forward to the vector toward a
        // target, positive toward the cultist's right in Unity's conventions.
        internal static float SignedYawDegrees(PerceptionVector forward, PerceptionVector toTarget)
        {
            double cross = ((double)forward.Z * toTarget.X) - ((double)forward.X * toTarget.Z);
            double dot = ((double)forward.X * toTarget.X) + ((double)forward.Z * toTarget.Z);
            // When either vector has no horizontal part, the yaw is zero, not whatever Atan2
            // returns for (0, 0).
            return cross == 0d && dot == 0d ? 0f : (float)(Math.Atan2(cross, dot) * RadiansToDegrees);
        }

        internal static bool IsGlanceCandidate(float horizontalDistance, float signedYawDegrees)
        {
            return horizontalDistance <= GlanceRadius && Math.Abs(signedYawDegrees) <= GlanceMaxYawDegrees;
        }

        // Nearest-first across the candidates, sight-tested as it goes: a
        // wanderer behind cover must not hide a visible one farther out.
        // Nothing qualifying means no target.
        internal static int SelectGlanceTarget<TProbe>(ref TProbe probe)
            where TProbe : struct, ICongregantGlanceProbe
        {
            // Returns a probe index, or -1.
            int count = probe.Count;

            // The cultist's previous pick outranks anyone nearer while it
            // still qualifies and stays visible, so the gaze does not bounce
            // between two close wanderers.
            int held = -1;
            for (int i = 0; i < count; i++)
            {
                if (probe.IsCurrent(i) && probe.IsCandidate(i))
                {
                    held = i;
                    break;
                }
            }

            // A held pick that is out of sight is replaced by the next one in
            // nearest order.
            bool hasTested = false;
            float testedDistance = 0f;
            ulong testedClientId = 0;
            // Without a held pick, the walk starts at the nearest candidate.
            int next = held >= 0 ? held : NextNearestGlanceCandidate(ref probe, held, hasTested, testedDistance, testedClientId);
            while (next >= 0)
            {
                if (probe.IsLineClear(next))
                {
                    return next;
                }

                // A held pick that fails the sight test does not move the cursor. The walk then
                // goes on from the nearest candidate other than the held one.
                if (next != held)
                {
                    hasTested = true;
                    testedDistance = probe.Distance(next);
                    testedClientId = probe.ClientId(next);
                }

                next = NextNearestGlanceCandidate(ref probe, held, hasTested, testedDistance, testedClientId);
            }

            return -1;
        }

        // The nearest candidate strictly later than the one just tested in the
        // same (distance, clientId) order, so the walk never revisits one.
        private static int NextNearestGlanceCandidate<TProbe>(ref TProbe probe, int skip, bool hasTested, float testedDistance, ulong testedClientId)
            where TProbe : struct, ICongregantGlanceProbe
        {
            int best = -1;
            float bestDistance = 0f;
            ulong bestClientId = 0;
            int count = probe.Count;

            for (int i = 0; i < count; i++)
            {
                if (i == skip || !probe.IsCandidate(i))
                {
                    continue;
                }

                float distance = probe.Distance(i);
                ulong clientId = probe.ClientId(i);
                // Candidates that come before, or equal, the last one tested in the (distance,
                // clientId) order are skipped, which keeps the loop finite.
                if (hasTested && !IsNearerCandidate(testedDistance, testedClientId, true, distance, clientId))
                {
                    continue;
                }

                if (IsNearerCandidate(distance, clientId, best >= 0, bestDistance, bestClientId))
                {
                    best = i;
                    bestDistance = distance;
                    bestClientId = clientId;
                }
            }

            return best;
        }

        // The authored steps as signed thirds: negative is the cultist's
        // left, positive its right.
        internal static int QuantizeGlance(float signedYawDegrees, int currentStep)
        {
            if (float.IsNaN(signedYawDegrees))
            {
                return 0;
            }

            int current = ClampGlanceStep(currentStep);
            // The yaw is scaled so that ±66 degrees maps to ±3 steps, and anything past that is
            // clamped. A yaw of 33 degrees gives 1.5 exactly.
            double exact = Math.Max(-1d, Math.Min(1d, signedYawDegrees / (double)GlanceAuthoredYawDegrees)) * GlanceSteps;
            // The current step is kept while the exact value stays within 0.75 of it. For example,
            // from step 1, an exact value of 1.6 keeps 1 and 1.8 moves to 2. Halves round away
            // from zero.
            return Math.Abs(exact - current) < GlanceHysteresisSteps ? current : (int)Math.Round(exact, MidpointRounding.AwayFromZero);
        }

        internal static int ClampGlanceStep(int step)
        {
            return Math.Max(-GlanceSteps, Math.Min(GlanceSteps, step));
        }

        // Return-to-center is immediate; any lateral change waits out the
        // damping so a wanderer drifting across a boundary cannot resend every
        // tick.
        internal static bool ShouldSendGlance(int newStep, int sentStep, float now, float lastSendTime)
        {
            if (newStep == sentStep)
            {
                return false;
            }

            // A sideways change must wait at least 0.6 s after the last send. A return to 0 goes
            // out at once.
            return newStep == 0 || (now - lastSendTime) >= GlanceMinResendSeconds;
        }

        // The eased yaw fraction stepped toward the sent step and never past
        // it. A NaN or infinite current value restarts from zero.
        internal static float StepGlanceYaw(float current, int step, float deltaSeconds)
        {
            // The target is the step as a fraction of the full sweep, in [-1, 1]. Step 2 gives
            // 0.667.
            float target = ClampGlanceStep(step) / (float)GlanceSteps;
            if (float.IsNaN(current) || float.IsInfinity(current))
            {
                current = 0f;
            }

            // The yaw moves at most 2 units per second, so a full sweep from -1 to 1 takes one
            // second. A zero or negative delta does not move it.
            float maxStep = deltaSeconds > 0f ? deltaSeconds * GlanceEasePerSecond : 0f;
            return current < target ? Math.Min(target, current + maxStep) : Math.Max(target, current - maxStep);
        }
    }
}
