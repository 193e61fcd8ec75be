/*
 * Declares only enums and two query interfaces, with no implementations. One interface tests line
 * of sight between two PerceptionVector points and tests hearing from a distance. The other
 * answers per-index questions about candidates: distance, client id, whether an entry is current,
 * and line of sight. Count says how many entries there are.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations._Shared;
namespace TelviVia.Escalations.Congregation;
/// <summary>
/// The zero value, and so the default, is Traveling.
/// </summary>
internal enum CultistRitualPhase
{
    Traveling,
    Phase1Idle,
    Phase2RedPray,
    Phase3AllPray,
    Stare,
    Aggro,
    Phase4Demon,
    Ruined,
    Fleeing
}
internal interface ICongregantPerceptionProbe
{
    bool IsLineClear(PerceptionVector from, PerceptionVector to);

    bool Hears(float rootDistance);
}
internal interface ICongregantGlanceProbe
{
    int Count { get; }

    bool IsCandidate(int index);

    float Distance(int index);

    ulong ClientId(int index);

    bool IsCurrent(int index);

    bool IsLineClear(int index);
}
internal enum CongregationKillOutcome
{
    RuinWhiteLeader,
    RuinAllDead,
    Continue
}
internal enum CongregationPropKind
{
    None,
    Knife,
    Drumstick
}
internal enum CongregationAlarmCause
{
    None,
    Sight,
    Sound,
    Light,
    Damage,
    NeighbourDeath
}
internal enum SeraphimPrewarmStage
{
    None,
    Instantiate,
    Build,
    Effects,
    Ready
}
internal enum SeraphimRiseEffectStage
{
    None,
    HolyEffect,
    RiseDust,
    BurstLight
}
internal enum SeraphimEyeAimMode
{
    Idle,
    Travel,
    Target
}
internal enum CultistRole
{
    Red,
    Black,
    White
}
/// <summary>
/// Accepted is zero, so a default verdict reads as accepted.
/// </summary>
internal enum RitualSpotVerdict
{
    Accepted,
    TooFarFromIdeal,
    TooFarFromSiteHeight
}
