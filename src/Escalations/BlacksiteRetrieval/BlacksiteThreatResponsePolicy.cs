namespace TelviVia.Escalations.BlacksiteRetrieval;

internal readonly struct BlacksiteSquadContext
{
    // The squad's own scoping for blind stun reactions:
    // an evidenced-asleep target stops every body EXCEPT the rifle carrier
    // answering an active capture somewhere else, and sound evidence stops
    // exactly one observer — never a whole squad from a single report.
    internal readonly bool AllyCaptured;
    internal readonly bool ContactIsCaptor;
    internal readonly bool IsObserverOfContact;
    internal readonly bool ContactInReactionRange;
    internal readonly bool Withdrawing;
    // Squad-scoped: some member of this squad has announced warning fire at
    // this refused contact and its measured window is open at the squad
    // clock. It re-shapes the refused-body directive to the rifle (every
    // member's reflex stops a full burst away) without touching a single
    // other class's rule, and the next non-response spends it to fall back
    // to the blind avoid.
    internal readonly bool WarningFireOpen;

    internal BlacksiteSquadContext(
        bool allyCaptured,
        bool contactIsCaptor,
        bool isObserverOfContact,
        bool contactInReactionRange,
        bool withdrawing,
        bool warningFireOpen = false)
    {
        AllyCaptured = allyCaptured;
        ContactIsCaptor = contactIsCaptor;
        IsObserverOfContact = isObserverOfContact;
        ContactInReactionRange = contactInReactionRange;
        Withdrawing = withdrawing;
        WarningFireOpen = warningFireOpen;
    }
}

internal readonly struct BlacksiteApproachRing
{
    internal readonly float Radius;
    internal readonly BlacksiteRingPlane Plane;
    internal readonly float Stop;

    internal BlacksiteApproachRing(float radius, BlacksiteRingPlane plane, float stop)
    {
        Radius = radius;
        Plane = plane;
        Stop = stop;
    }

    /// <summary>
    /// A ring needs both a plane and a positive radius; either one missing means no approach.
    /// </summary>
    internal bool HasRing => Plane != BlacksiteRingPlane.None && Radius > 0f;

    internal static BlacksiteApproachRing NoRing
        => new(0f, BlacksiteRingPlane.None, 0f);
}

// Participation gate for a squad member closing on a non-ground body: the
// engage envelope holds (min, max) above the body's grounded floor, the
// vertical tolerance is the single pinned height beyond which no firing
// chain still connects, and the cone is the member's on-axis forgiveness.
internal readonly struct BlacksiteReachGate
{
    internal readonly float Min;
    internal readonly float Max;
    internal readonly float VerticalTolerance;
    internal readonly float ConeDegrees;

    internal BlacksiteReachGate(float min, float max, float verticalTolerance, float coneDegrees)
    {
        Min = min;
        Max = max;
        VerticalTolerance = verticalTolerance;
        ConeDegrees = coneDegrees;
    }

    /// <summary>
    /// Only Max marks a gate as present, so the all-zero NoGate reads as absent.
    /// </summary>
    internal bool HasGate => Max > 0f;

    internal static BlacksiteReachGate NoGate
        => new(0f, 0f, 0f, 0f);
}

internal readonly struct BlacksiteThreatResponse
{
    internal readonly BlacksiteThreatIntent Intent;
    internal readonly BlacksiteAimAnchor AimAnchor;
    internal readonly BlacksiteApproachRing ApproachRing;
    internal readonly BlacksiteReachGate ReachGate;

    internal BlacksiteThreatResponse(
        BlacksiteThreatIntent intent,
        BlacksiteAimAnchor aimAnchor,
        BlacksiteApproachRing approachRing,
        BlacksiteReachGate reachGate)
    {
        Intent = intent;
        AimAnchor = aimAnchor;
        ApproachRing = approachRing;
        ReachGate = reachGate;
    }

    /// <summary>
    /// Rescue counts as engaging, so callers treat a captor like any engaged target.
    /// </summary>
    internal bool Engages => Intent is BlacksiteThreatIntent.Engage or BlacksiteThreatIntent.Rescue;
}

internal static class BlacksiteThreatResponsePolicy
{
    // Whether a squad member can attack this body with the weapon the choice
    // issues it. Excluded on every role: the rifle has no valid hit on a
    // hazard, an escort objective or a fully drained body. The exception is
    // a body whose engine gate refuses stun after a bind: the rifle is that
    // body's only answer — the squad structurally observed a baton on it
    // rejected back-to-back — so the one weapon the squad has runs it to
    // retirement or flight.
    internal static bool WeaponStops(in BlacksiteThreatClass threatClass, BlacksiteEngagementRole role)
        => threatClass.Attackable
           && (role != BlacksiteEngagementRole.Melee || threatClass.Stunnable);

    // The squad-scoped directive (fake kiwi, program block 3.8 wards; fake
    // jester about-face; fake baboon repulsion): stops only the member that
    // evidenced the body, impossible while a rescue is active — whether this
    // member is the observer or not — and subsumed by Withdraw in the band
    // sweep.
    internal static BlacksiteThreatResponse Decide(
        in BlacksiteThreatClass threatClass,
        BlacksiteThreatState threatState,
        BlacksiteEngagementRole role,
        BlacksiteThreatProximity proximityBand,
        in BlacksiteSquadContext squadContext)
    {
        // The order sets precedence: dead, then withdraw in the engage band, then a baton rescue
        // of a captor, before any avoid or engage rule.
        if (threatState == BlacksiteThreatState.Dead)
            return Ignored();

        // Withdrawal overrides only in the Engage band; farther bands still go through the normal
        // rules.
        if (squadContext.Withdrawing && proximityBand == BlacksiteThreatProximity.MeleeReach)
            return Withdrawing();

        if (role == BlacksiteEngagementRole.Melee
            && squadContext.AllyCaptured
            && squadContext.ContactIsCaptor)
        {
            return Rescuing(threatClass);
        }

        // The two squad facts that re-shape the answer: a refused body the
        // squad has a measured warning-fire window on is the rifle's refusal
        // override (squad-scoped, so the next member learns it from the
        // squad words before its own burst); every other class keeps the
        // blind avoid — including their refusals, which stay evading so the
        // squad never walks up to where it just issued that directive.
        var warningFire = role == BlacksiteEngagementRole.Rifle
                          && squadContext.WarningFireOpen
                          && threatClass.EngagementRefused
                          && !threatClass.WeaponsExcluded;
        var weaponStops = WeaponStops(threatClass, role);
        // Unknown classes skip the evade here and fall through to Ignore. DecideAcquired evades
        // them itself.
        if (threatClass.IsKnown
            && !weaponStops
            && squadContext.ContactInReactionRange
            && !threatClass.ReactionIsWatch
            && !warningFire)
        {
            return Evading();
        }

        // A watch-class body stops only its own observer, and no one while an ally is captured;
        // other members fall through to Ignore or Engage.
        if (squadContext.ContactInReactionRange
            && threatClass.ReactionIsWatch
            && squadContext.IsObserverOfContact
            && !squadContext.AllyCaptured)
        {
            return Watching();
        }

        if (!weaponStops && !warningFire)
            return Ignored();

        return Engaging(threatClass);
    }

    // Acquired-target priority pools reason about any contact they hold, so
    // a held contact always answers as within reaction range.
    // The reasons stay distinct: gone contacts must close as "dead" or "weapons-excluded",
    // and an unclassified class must close as "unclassified", never inert.
    internal static BlacksiteThreatResponse DecideAcquired(
        in BlacksiteThreatClass threatClass,
        BlacksiteThreatState threatState,
        BlacksiteEngagementRole role,
        BlacksiteThreatProximity proximityBand,
        in BlacksiteSquadContext squadContext,
        out string reason)
    {
        // Unknown living contacts evade before Decide runs, so they never resolve as Ignore.
        if (threatState != BlacksiteThreatState.Dead && !threatClass.IsKnown)
        {
            reason = "unclassified";
            return Evading();
        }
        // Context is rebuilt with in-range forced true, because a held contact always counts as
        // within range.
        var acquired = new BlacksiteSquadContext(
            squadContext.AllyCaptured,
            squadContext.ContactIsCaptor,
            squadContext.IsObserverOfContact,
            true,
            squadContext.Withdrawing,
            squadContext.WarningFireOpen);
        var answered = Decide(threatClass, threatState, role, proximityBand, in acquired);
        reason = AcquisitionReason(answered.Intent, threatClass, threatState);
        return answered;
    }

    private static string AcquisitionReason(
        BlacksiteThreatIntent intent,
        in BlacksiteThreatClass threatClass,
        BlacksiteThreatState threatState)
    {
        switch (intent)
        {
            case BlacksiteThreatIntent.Engage:
                return threatState == BlacksiteThreatState.Stunned ? "stunned" : "attackable";
            case BlacksiteThreatIntent.Rescue:
                return "captor";
            case BlacksiteThreatIntent.Evade:
            {
                // Evade with neither exclusion nor refusal can only come from the baton rule on an
                // unstunnable body.
                if (!threatClass.WeaponsExcluded && !threatClass.EngagementRefused)
                    return "unstunnable";
                return threatClass.WeaponsExcluded ? "weapons-excluded" : "engagement-refused";
            }
            case BlacksiteThreatIntent.Withdraw:
                return "withdrawing";
            case BlacksiteThreatIntent.Watch:
                return "observer";
            default:
                // Any Ignore on a live body is reported as either weapons-excluded or
                // engagement-refused.
                return threatState == BlacksiteThreatState.Dead
                    ? "dead"
                    : (threatClass.WeaponsExcluded ? "weapons-excluded" : "engagement-refused");
        }
    }

    private static BlacksiteThreatResponse Engaging(in BlacksiteThreatClass threatClass)
    {
        var plane = BlacksiteEngagementGeometry.PlaneFor(threatClass.Profile);
        return new BlacksiteThreatResponse(
            BlacksiteThreatIntent.Engage,
            BlacksiteAimAnchor.ContactBody,
            RingFor(threatClass.Profile, plane),
            GateFor(threatClass.Profile));
    }

    private static BlacksiteThreatResponse Rescuing(in BlacksiteThreatClass threatClass)
        => new(
            BlacksiteThreatIntent.Rescue,
            BlacksiteAimAnchor.CaptureAnchor,
            RingFor(threatClass.Profile, BlacksiteRingPlane.CarrierFeet),
            GateFor(threatClass.Profile));

    private static BlacksiteThreatResponse Watching()
        => new(BlacksiteThreatIntent.Watch, BlacksiteAimAnchor.ContactBody, BlacksiteApproachRing.NoRing, BlacksiteReachGate.NoGate);

    private static BlacksiteThreatResponse Evading()
        => new(BlacksiteThreatIntent.Evade, BlacksiteAimAnchor.None, BlacksiteApproachRing.NoRing, BlacksiteReachGate.NoGate);

    private static BlacksiteThreatResponse Withdrawing()
        => new(BlacksiteThreatIntent.Withdraw, BlacksiteAimAnchor.None, BlacksiteApproachRing.NoRing, BlacksiteReachGate.NoGate);

    private static BlacksiteThreatResponse Ignored()
        => new(BlacksiteThreatIntent.Ignore, BlacksiteAimAnchor.None, BlacksiteApproachRing.NoRing, BlacksiteReachGate.NoGate);

    private static BlacksiteApproachRing RingFor(
        BlacksiteBodyProfile profile,
        BlacksiteRingPlane plane)
    {
        if (plane == BlacksiteRingPlane.None)
            return BlacksiteApproachRing.NoRing;
        // Every ring stops 0.15 short, whatever the profile.
        return new BlacksiteApproachRing(
            BlacksiteEngagementGeometry.StandOff(profile),
            plane,
            0.15f);
    }

    // A hazard carries no reach at all; every other body is gated.
    private static BlacksiteReachGate GateFor(BlacksiteBodyProfile profile)
        => profile is BlacksiteBodyProfile.Hazard
            ? BlacksiteReachGate.NoGate
            : new BlacksiteReachGate(
                BlacksiteEngagementGeometry.MinReach(profile),
                BlacksiteEngagementGeometry.MaxReach(profile),
                1.7f,
                35f);
}
