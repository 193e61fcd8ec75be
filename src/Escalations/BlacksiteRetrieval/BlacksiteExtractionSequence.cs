/*
 * Pure decision helpers for the blacksite extraction. A facts snapshot drives the step machine in
 * Next. Departure turns per-member boarding facts into a verdict. The Label and Token methods
 * format flag sets and enum values as text. BlacksiteFlightCorridor works out the carrier's
 * descent path and picks its lowest clear altitude with box casts. Apart from a reused hit buffer,
 * none of these methods keeps state between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal readonly struct BlacksiteExtractionFacts
{
    internal readonly bool PickupRequested, Hovering, OnStation, CableDown, CargoPending, Departed, ReadyExpired;

    internal BlacksiteExtractionFacts(bool pickupRequested, bool hovering, bool onStation, bool cableDown, bool cargoPending, bool departed, bool readyExpired)
    {
        PickupRequested = pickupRequested;
        Hovering = hovering;
        OnStation = onStation;
        CableDown = cableDown;
        CargoPending = cargoPending;
        Departed = departed;
        ReadyExpired = readyExpired;
    }
}

internal static class BlacksiteLiftOffHolds
{
    internal static string Label(BlacksiteLiftOffHold hold)
    {
        if (hold == BlacksiteLiftOffHold.None)
            return "none";
        // Named flags are joined with "|" in a fixed order, e.g. Player together with Cart gives
        // "player|cart".
        List<string> labels = new(4);
        if ((hold & BlacksiteLiftOffHold.Occupant) != 0)
            labels.Add("occupant");
        if ((hold & BlacksiteLiftOffHold.Player) != 0)
            labels.Add("player");
        if ((hold & BlacksiteLiftOffHold.CargoOnCable) != 0)
            labels.Add("cargoOnCable");
        if ((hold & BlacksiteLiftOffHold.Cart) != 0)
            labels.Add("cart");
        return String.Join("|", labels);
    }

    /// <summary>
    /// Gives None when the body is inactive, and maps only the Player and Cart bodies; every other
    /// body also gives None.
    /// </summary>
    internal static BlacksiteLiftOffHold Of(BlacksiteLiftOffBody body, bool active) =>
        !active ? BlacksiteLiftOffHold.None : body switch
        {
            BlacksiteLiftOffBody.Player => BlacksiteLiftOffHold.Player,
            BlacksiteLiftOffBody.Cart => BlacksiteLiftOffHold.Cart,
            _ => BlacksiteLiftOffHold.None,
        };

    /// <summary>
    /// fifoHeld adds raw bit 1 and playerOnRope adds raw bit 2; cargoOnCable adds the CargoOnCable
    /// flag.
    /// </summary>
    internal static BlacksiteLiftOffHold Rope(bool fifoHeld, bool playerOnRope, bool cargoOnCable) =>
        (BlacksiteLiftOffHold)((fifoHeld ? 1 : 0) | (playerOnRope ? 2 : 0) | (cargoOnCable ? (int)BlacksiteLiftOffHold.CargoOnCable : 0));
}

// "Going up" escalates per stage. Pure policy.
internal static class BlacksiteExtractionSequence
{
    internal const float ShipLandingTimeoutSeconds = 90f;

    // Held after the squad loses the cable: covers a member still in the
    // decompress → ShipIntoOrbit flight, and lets the ship land under the
    // rescued occupants if nobody was ever lifted off.
    internal const float StationLeaveGraceSeconds = 5f;

    internal const int MaxSquadMembers = 10;

    /// <summary>
    /// Both conditions must hold: e.g. 4.9 s since the squad left is still false even with no
    /// vetoes.
    /// </summary>
    internal static bool StationLeave(float secondsSinceSquadOff, BlacksiteStationVeto vetoes) =>
        secondsSinceSquadOff >= StationLeaveGraceSeconds && vetoes == BlacksiteStationVeto.None;

    internal static string Label(BlacksiteStationVeto vetoes)
    {
        if (vetoes == BlacksiteStationVeto.None)
            return "none";
        List<string> labels = new(4);
        if ((vetoes & BlacksiteStationVeto.MemberOnRope) != 0)
            labels.Add("memberOnRope");
        if ((vetoes & BlacksiteStationVeto.PlayerOnRope) != 0)
            labels.Add("playerOnRope");
        if ((vetoes & BlacksiteStationVeto.CargoOnCable) != 0)
            labels.Add("cargoOnCable");
        if ((vetoes & BlacksiteStationVeto.PlayerAboard) != 0)
            labels.Add("playerAboard");
        return String.Join("|", labels);
    }

    /// <summary>
    /// Hold is returned at once for any step other than PersonnelClimb, and for the first member
    /// who is neither Boarded nor Stranded. Otherwise the verdict is Stranded if anyone is stranded
    /// and AllBoarded if not. An empty span therefore gives AllBoarded.
    /// </summary>
    internal static BlacksiteDepartureVerdict Departure(BlacksiteExtractionStep step, ReadOnlySpan<BlacksiteBoardingFact> living)
    {
        if (step != BlacksiteExtractionStep.PersonnelClimb)
            return BlacksiteDepartureVerdict.Hold;
        BlacksiteDepartureVerdict verdict = BlacksiteDepartureVerdict.AllBoarded;
        for (int i = 0; i < living.Length; i++)
        {
            if (living[i] == BlacksiteBoardingFact.Boarded)
                continue;
            if (living[i] != BlacksiteBoardingFact.Stranded)
                return BlacksiteDepartureVerdict.Hold;
            verdict = BlacksiteDepartureVerdict.Stranded;
        }
        return verdict;
    }

    internal static string Token(BlacksiteDepartureVerdict verdict) => verdict switch
    {
        BlacksiteDepartureVerdict.Stranded => "stranded",
        BlacksiteDepartureVerdict.AllBoarded => "allBoarded",
        _ => "hold",
    };

    /// <summary>
    /// Indexed by the enum's integer value, so this order must follow the declaration order of
    /// BlacksiteBoardingFact.
    /// </summary>
    private static readonly string[] BoardingFactTokens = { "boarded", "crossing", "queued", "elevator", "entrance", "route", "stranded" };

    internal static string Token(BlacksiteBoardingFact fact) => BoardingFactTokens[(int)fact];

    /// <summary>
    /// Departed is terminal, and facts.Departed jumps there from any step. Otherwise a call moves
    /// at most one step: ShipReady always moves to CargoLift, and PersonnelClimb stays put until
    /// departure. Example: in PickupRequested with Hovering true and OnStation false, the result is
    /// ShipReturning. With OnStation true, Hovering true and CableDown false, Ready is false and
    /// the step stays PickupRequested.
    /// </summary>
    internal static BlacksiteExtractionStep Next(BlacksiteExtractionStep step, in BlacksiteExtractionFacts facts)
    {
        if (step == BlacksiteExtractionStep.Departed)
            return step;
        if (facts.Departed)
            return BlacksiteExtractionStep.Departed;
        switch (step)
        {
            case BlacksiteExtractionStep.Raid:
                return facts.PickupRequested ? BlacksiteExtractionStep.PickupRequested : step;
            case BlacksiteExtractionStep.PickupRequested:
                if (Ready(facts) || facts.ReadyExpired)
                    return BlacksiteExtractionStep.ShipReady;
                return facts.Hovering && !facts.OnStation ? BlacksiteExtractionStep.ShipReturning : step;
            case BlacksiteExtractionStep.ShipReturning:
                return Ready(facts) || facts.ReadyExpired ? BlacksiteExtractionStep.ShipReady : step;
            case BlacksiteExtractionStep.ShipReady:
                return BlacksiteExtractionStep.CargoLift;
            case BlacksiteExtractionStep.CargoLift:
                return facts.CargoPending ? step : BlacksiteExtractionStep.PersonnelClimb;
            default:
                return step;
        }
    }

    // Over the station is never enough on its own: a rope still coming down is
    // the boarding instruction, so the cue waits for it to settle.
    internal static bool Ready(in BlacksiteExtractionFacts facts) => facts.OnStation && (!facts.Hovering || facts.CableDown);

    /// <summary>
    /// Relies on the enum order, so PersonnelClimb and every step declared after it, such as
    /// Departed, count as open.
    /// </summary>
    internal static bool BoardingOpen(BlacksiteExtractionStep step) => step >= BlacksiteExtractionStep.PersonnelClimb;

    /// <summary>
    /// The default arm maps both Raid and any unnamed value to "Raid".
    /// </summary>
    internal static string Token(BlacksiteExtractionStep step) => step switch
    {
        BlacksiteExtractionStep.PickupRequested => "PickupRequested",
        BlacksiteExtractionStep.ShipReturning => "ShipReturning",
        BlacksiteExtractionStep.ShipReady => "ShipReady",
        BlacksiteExtractionStep.CargoLift => "CargoLift",
        BlacksiteExtractionStep.PersonnelClimb => "PersonnelClimb",
        BlacksiteExtractionStep.Departed => "Departed",
        _ => "Raid",
    };
}

// Altitude clearance for the carrier's terminal descent. Every candidate is
// the same oriented-box sweep; only the start point and sweep direction move.
internal static class BlacksiteFlightCorridor
{
    internal const float MinAltitude = 35f;
    internal const float MaxAltitude = 75f;
    internal const float AltitudeStep = 10f;    // 35, 45, 55, 65, 75
    /// <summary>
    /// Horizontal length of the approach leg, and also the length of the corridor sweep.
    /// </summary>
    internal const float Metres = 185f;
    internal const float LegShare = 0.65f;      // the entry→top leg

    internal const float DepartureSpool = 0.2f;
    internal const float HideShare = 0.65f;
    internal const float DepartureHideFraction = 0.48000002f;

    // Horizontal forward.
    internal static Vector3 Heading(Quaternion rotation) => Vector3.ProjectOnPlane(rotation * Vector3.back, Vector3.up).normalized;

    internal static Vector3 Top(Vector3 landing, float altitude) => landing + Vector3.up * altitude;

    // Approach at the top altitude, far end.
    internal static Vector3 Entry(Vector3 landing, Quaternion rotation, float altitude) => Top(landing, altitude) + Heading(rotation) * Metres;

    // t < 0.65 runs from the entry to the top; t >= 0.65 descends to the landing.
    internal static Vector3 Point(Vector3 landing, Quaternion rotation, float altitude, float t)
    {
        Vector3 top = Top(landing, altitude);
        return t < LegShare
            ? Vector3.Lerp(Entry(landing, rotation, altitude), top, Mathf.SmoothStep(0f, 1f, t / LegShare))
            : Vector3.Lerp(top, landing, Mathf.SmoothStep(0f, 1f, (t - LegShare) / (1f - LegShare)));
    }

    /// <summary>
    /// The share is 1 up to fraction 0.2 and falls linearly to 0 at fraction 1. It reaches 0.65 at
    /// fraction 0.2 + 0.35 × 0.8 = 0.48, which is DepartureHideFraction.
    /// </summary>
    internal static float DepartureShare(float fraction) => 1f - Mathf.Clamp01((fraction - DepartureSpool) / (1f - DepartureSpool));
    internal static bool DepartureDone(float fraction) => DepartureShare(fraction) <= HideShare;

    internal static readonly Vector3 EnvelopeHalf = new(6.6f, 4.9177427f, 12.6f);
    /// <summary>
    /// Both boxes have their top face at local height 5.96, because each center sits one
    /// half-height below it; the column has the same footprint but is 6.19 tall.
    /// </summary>
    internal static readonly Vector3 EnvelopeCenter = new(0f, 5.96f - EnvelopeHalf.y, 0f);
    internal static readonly Vector3 ColumnHalf = new(EnvelopeHalf.x, 3.095f, EnvelopeHalf.z);
    internal static readonly Vector3 ColumnCenter = new(0f, 5.96f - ColumnHalf.y, 0f);

    /// <summary>
    /// Shared by every sweep; each BoxCastNonAlloc call overwrites it.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];

    // False when the descent column is too short or no candidate altitude has a
    // clear corridor. The first clear candidate is the lowest clear altitude.
    internal static bool Clear(Vector3 origin, Quaternion rotation, int mask, Transform ignoreRoot, out float altitude, out string reason)
    {
        altitude = 0f;
        // The column is swept straight up for up to MaxAltitude, and fall is the distance to its
        // nearest hit, or infinity when nothing is hit.
        float fall = Sweep(origin + rotation * ColumnCenter, ColumnHalf, rotation, Vector3.up, MaxAltitude, mask, ignoreRoot, out reason);
        if (fall < MinAltitude + 0.5f)
        {
            reason = "descent column " + reason;
            return false;
        }
        // Candidates 35, 45, 55, 65 and 75 are tried, each needing 0.5 m of headroom under the
        // column hit. E.g. with the column blocked at 52, only 35 and 45 are tried. The reason
        // from the last failed sweep is kept for the message.
        for (float candidate = MinAltitude; candidate + 0.5f <= fall && candidate <= MaxAltitude + 0.01f; candidate += AltitudeStep)
        {
            if (float.IsPositiveInfinity(Sweep(Top(origin, candidate) + rotation * EnvelopeCenter, EnvelopeHalf, rotation, Heading(rotation), Metres, mask, ignoreRoot, out reason)))
            {
                altitude = candidate;
                reason = null;
                return true;
            }
        }
        reason = "flight corridor " + reason;
        return false;
    }

    /// <summary>
    /// Returns the distance to the nearest hit that is not under ignoreRoot, or positive infinity
    /// when there is none. Callers treat any finite value as blocked.
    /// </summary>
    private static float Sweep(Vector3 center, Vector3 half, Quaternion rotation, Vector3 direction, float distance, int mask, Transform ignoreRoot, out string reason)
    {
        reason = null;
        float blocked = float.PositiveInfinity;
        int count = Physics.BoxCastNonAlloc(center, half, direction, Hits, rotation, distance, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped closer hits, so the sweep reports 0, which fails both the
        // column check and the corridor check.
        if (count == Hits.Length)
        {
            reason = "sweep saturated";
            return 0f;
        }
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.collider == null || (ignoreRoot != null && hit.transform.IsChildOf(ignoreRoot)))
                continue;
            if (hit.distance < blocked)
            {
                blocked = hit.distance;
                reason = "blocked by " + hit.collider.name + " at " + hit.distance.ToString("0.0") + "m";
            }
        }
        return blocked;
    }
}
