/*
 * Pure geometry tables and checks that decide where an attacker of a given body profile stands and
 * whether it can strike. Each profile maps to a body radius, a horizontal reach window and a
 * stand-off distance. The connect bands are humanoid-measured values shifted by Translation, the
 * radius difference from the humanoid body. Callers use the radius, reach, stand-off and
 * lane-radius queries to place bodies on a ring, then gate strikes with InReach or CanAttack using
 * horizontal range, vertical gap and facing angle. Hazard returns zero for every distance and is
 * never in reach, and no state is held anywhere.
 */
using System;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteEngagementGeometry
    {
        internal const float MeasuredConnectInner = 0.99f;
        internal const float MeasuredConnectOuter = 2.14f;
        internal const float MeasuredBodyRadius = 0.4f;
        internal const float ReachMargin = 0.1f;
        internal const float ApproachStop = 0.15f;
        internal const float SettleSlack = 0.2f;
        /// <summary>
        /// ArrivalTolerance is 0.15 + 0.2 = 0.35 m, the same sum that SettledRange and
        /// MinimumLaneRadius add.
        /// </summary>
        internal const float ArrivalTolerance = ApproachStop + SettleSlack;
        /// <summary>
        /// VerticalTolerance caps a positive vertical gap and VerticalDepthTolerance a negative
        /// one; WithinVerticalReach treats both as strict limits.
        /// </summary>
        internal const float VerticalTolerance = 1.7f;
        internal const float StrikeFloorDepth = 0.18f;
        internal const float VerticalDepthTolerance = 0.28f;
        internal const float FacingDegrees = 35f;
        internal const float LaneRadiusStep = 0.05f;

        /// <summary>
        /// Ground crawler reach is the humanoid window shifted by its radius difference of 0.3 −
        /// 0.4 = −0.1, giving 1.04–1.94 against 1.14–2.04.
        /// </summary>
        private const float GroundCrawlerRadius = 0.3f;
        private const float GroundCrawlerMinReach = 1.04f;
        private const float GroundCrawlerMaxReach = 1.94f;
        private const float GroundCrawlerStandOff = 1.49f;
        internal const float HumanoidRadius = MeasuredBodyRadius;
        internal const float HumanoidMinReach = 1.14f;
        internal const float HumanoidMaxReach = 2.04f;
        /// <summary>
        /// Each stand-off sits at the middle of its reach window, e.g. (1.14 + 2.04) / 2 = 1.59 for
        /// the humanoid and (1.04 + 1.94) / 2 = 1.49 for the crawler.
        /// </summary>
        internal const float HumanoidStandOff = 1.59f;
        internal const float BodySeparation = 0.95f;
        private const float FlyerRadius = MeasuredBodyRadius;
        private const float FlyerMinReach = 1.14f;
        private const float FlyerMaxReach = 2.04f;
        private const float FlyerStandOff = 1.59f;
        private const float CeilingRadius = GroundCrawlerRadius;
        private const float CeilingMinReach = GroundCrawlerMinReach;
        private const float CeilingMaxReach = GroundCrawlerMaxReach;
        private const float CeilingStandOff = GroundCrawlerStandOff;
        /// <summary>
        /// Giant radius 1.2 gives a shift of +0.8 over the humanoid, so its window is 1.94–2.84
        /// with stand-off 2.39.
        /// </summary>
        private const float GiantRadius = 1.2f;
        private const float GiantMinReach = 1.94f;
        private const float GiantMaxReach = 2.84f;
        private const float GiantStandOff = 2.39f;
        private const float HazardRadius = 0f;
        private const float HazardMinReach = 0f;
        private const float HazardMaxReach = 0f;
        private const float HazardStandOff = 0f;
        /// <summary>
        /// Per-swing connect bands chosen by ConnectInner and ConnectOuter; swing 0 inner equals
        /// MeasuredConnectInner and swing 2 outer equals MeasuredConnectOuter.
        /// </summary>
        private const float ConnectInnerSwingZero = 0.99f;
        private const float ConnectInnerSwingOne = 0.74f;
        private const float ConnectInnerSwingTwo = 0.73f;
        private const float ConnectOuterSwingZero = 2.22f;
        private const float ConnectOuterSwingOne = 2.22f;
        private const float ConnectOuterSwingTwo = 2.14f;
        private const int HumanoidFits = 1;
        private const int GroundCrawlerFits = 1;
        private const int FlyerFits = 1;
        private const int CeilingFits = 1;
        private const int GiantFits = 1;
        private const int HazardHasNoGate = 1;
        internal const int ArrivalToleranceFitsEveryProfile = 6;

        /// <summary>
        /// Any profile not named here, Humanoid included, falls to the humanoid value; MinReach,
        /// MaxReach and StandOff share the same default.
        /// </summary>
        internal static float RadiusOf(BlacksiteBodyProfile profile)
        {
            switch (profile)
            {
                case BlacksiteBodyProfile.GroundCrawler: return GroundCrawlerRadius;
                case BlacksiteBodyProfile.Flyer: return FlyerRadius;
                case BlacksiteBodyProfile.Ceiling: return CeilingRadius;
                case BlacksiteBodyProfile.Giant: return GiantRadius;
                case BlacksiteBodyProfile.Hazard: return HazardRadius;
                default: return HumanoidRadius;
            }
        }

        /// <summary>
        /// Offset added to humanoid-measured distances: Giant gets 1.2 − 0.4 = 0.8, GroundCrawler
        /// and Ceiling −0.1, Humanoid and Flyer 0.
        /// </summary>
        internal static float Translation(BlacksiteBodyProfile profile)
        {
            return profile == BlacksiteBodyProfile.Hazard ? 0f : RadiusOf(profile) - HumanoidRadius;
        }

        internal static float MinReach(BlacksiteBodyProfile profile)
        {
            switch (profile)
            {
                case BlacksiteBodyProfile.GroundCrawler: return GroundCrawlerMinReach;
                case BlacksiteBodyProfile.Flyer: return FlyerMinReach;
                case BlacksiteBodyProfile.Ceiling: return CeilingMinReach;
                case BlacksiteBodyProfile.Giant: return GiantMinReach;
                case BlacksiteBodyProfile.Hazard: return HazardMinReach;
                default: return HumanoidMinReach;
            }
        }

        internal static float MaxReach(BlacksiteBodyProfile profile)
        {
            switch (profile)
            {
                case BlacksiteBodyProfile.GroundCrawler: return GroundCrawlerMaxReach;
                case BlacksiteBodyProfile.Flyer: return FlyerMaxReach;
                case BlacksiteBodyProfile.Ceiling: return CeilingMaxReach;
                case BlacksiteBodyProfile.Giant: return GiantMaxReach;
                case BlacksiteBodyProfile.Hazard: return HazardMaxReach;
                default: return HumanoidMaxReach;
            }
        }

        internal static float StandOff(BlacksiteBodyProfile profile)
        {
            switch (profile)
            {
                case BlacksiteBodyProfile.GroundCrawler: return GroundCrawlerStandOff;
                case BlacksiteBodyProfile.Flyer: return FlyerStandOff;
                case BlacksiteBodyProfile.Ceiling: return CeilingStandOff;
                case BlacksiteBodyProfile.Giant: return GiantStandOff;
                case BlacksiteBodyProfile.Hazard: return HazardStandOff;
                default: return HumanoidStandOff;
            }
        }

        /// <summary>
        /// Stand-off plus the 0.35 arrival tolerance: 1.59 + 0.35 = 1.94 for a humanoid, which
        /// equals its MaxReach.
        /// </summary>
        internal static float SettledRange(BlacksiteBodyProfile profile)
        {
            return profile == BlacksiteBodyProfile.Hazard
                ? 0f
                : StandOff(profile) + ApproachStop + SettleSlack;
        }

        /// <summary>
        /// At or beyond MinReach the ring radius is the stand-off; closer in it is the stand-off
        /// raised toward range + 0.4 and capped at SettledRange; either way it is never below
        /// MinimumLaneRadius. Humanoid at range 0.5: max(1.59, 0.9) = 1.59, min(1.94, 1.59) = 1.59,
        /// max(1.59, 1.49) = 1.59.
        /// </summary>
        internal static float LaneRadius(BlacksiteBodyProfile profile, float range)
        {
            if (profile == BlacksiteBodyProfile.Hazard)
            {
                return 0f;
            }

            float standOff = StandOff(profile);
            float fromRange = range >= MinReach(profile)
                ? standOff
                : Math.Min(SettledRange(profile), Math.Max(standOff, range + ApproachStop + SettleSlack + LaneRadiusStep));
            return Math.Max(fromRange, MinimumLaneRadius(profile));
        }

        /// <summary>
        /// MinReach plus 0.35, e.g. 1.14 + 0.35 = 1.49 for a humanoid and 1.94 + 0.35 = 2.29 for a
        /// giant.
        /// </summary>
        internal static float MinimumLaneRadius(BlacksiteBodyProfile profile)
        {
            return profile == BlacksiteBodyProfile.Hazard
                ? 0f
                : MinReach(profile) + ApproachStop + SettleSlack;
        }

        /// <summary>
        /// Both bounds are strict, so a gap of exactly 1.7 or −0.28 fails.
        /// </summary>
        internal static bool WithinVerticalReach(float verticalGap)
        {
            return verticalGap < VerticalTolerance && verticalGap > -VerticalDepthTolerance;
        }

        /// <summary>
        /// Horizontal bounds are inclusive, so a humanoid at exactly 1.14 or 2.04 is in reach.
        /// </summary>
        internal static bool InReach(BlacksiteBodyProfile profile, float horizontalRange, float verticalGap)
        {
            return profile != BlacksiteBodyProfile.Hazard
                && horizontalRange >= MinReach(profile)
                && horizontalRange <= MaxReach(profile)
                && WithinVerticalReach(verticalGap);
        }

        /// <summary>
        /// True for a non-hazard body that is vertically within reach but closer than MinReach,
        /// e.g. a humanoid at 1.0 with gap 0.
        /// </summary>
        internal static bool InsideMinimumReach(BlacksiteBodyProfile profile, float range, float verticalGap)
        {
            return profile != BlacksiteBodyProfile.Hazard && range < MinReach(profile) && WithinVerticalReach(verticalGap);
        }

        /// <summary>
        /// Facing must be strictly under 35 degrees on top of InReach.
        /// </summary>
        internal static bool CanAttack(BlacksiteBodyProfile profile, float range, float verticalGap, float facingAngle)
        {
            return InReach(profile, range, verticalGap) && facingAngle < FacingDegrees;
        }

        /// <summary>
        /// Swings 1 and 0 pick their own band; any other value, negative or above 2 included, uses
        /// the swing-two band. Giant swing 1: 0.74 + 0.8 = 1.54.
        /// </summary>
        internal static float ConnectInner(BlacksiteBodyProfile profile, int swing)
        {
            return profile == BlacksiteBodyProfile.Hazard
                ? 0f
                : (swing == 1 ? ConnectInnerSwingOne : swing == 0 ? ConnectInnerSwingZero : ConnectInnerSwingTwo) + Translation(profile);
        }

        /// <summary>
        /// Same swing selection as ConnectInner; GroundCrawler swing 0 gives 2.22 − 0.1 = 2.12.
        /// </summary>
        internal static float ConnectOuter(BlacksiteBodyProfile profile, int swing)
        {
            return profile == BlacksiteBodyProfile.Hazard
                ? 0f
                : (swing == 1 ? ConnectOuterSwingOne : swing == 0 ? ConnectOuterSwingZero : ConnectOuterSwingTwo) + Translation(profile);
        }

        /// <summary>
        /// Swing-independent band from the measured constants, e.g. Giant inner 0.99 + 0.8 = 1.79
        /// and outer 2.14 + 0.8 = 2.94.
        /// </summary>
        internal static float SharedConnectInner(BlacksiteBodyProfile profile)
        {
            return profile == BlacksiteBodyProfile.Hazard ? 0f : MeasuredConnectInner + Translation(profile);
        }

        internal static float SharedConnectOuter(BlacksiteBodyProfile profile)
        {
            return profile == BlacksiteBodyProfile.Hazard ? 0f : MeasuredConnectOuter + Translation(profile);
        }

        /// <summary>
        /// Ceiling bodies use the CarrierFeet plane, Hazard none, and every other profile the
        /// contact ground.
        /// </summary>
        internal static BlacksiteRingPlane PlaneFor(BlacksiteBodyProfile profile)
        {
            switch (profile)
            {
                case BlacksiteBodyProfile.Ceiling: return BlacksiteRingPlane.CarrierFeet;
                case BlacksiteBodyProfile.Hazard: return BlacksiteRingPlane.None;
                default: return BlacksiteRingPlane.ContactGround;
            }
        }
    }
}
