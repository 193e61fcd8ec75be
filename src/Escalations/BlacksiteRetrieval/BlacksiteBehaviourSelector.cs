/*
 * Picks one behaviour for a unit from a bit mask of available behaviours, following a fixed
 * priority. The static helpers InBand, Fighting and Attacker turn threat intent and proximity into
 * the flags that Decide reads. Decide is pure; the instance only remembers the chosen behaviour
 * through Commit and Reset.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore;
using Object = UnityEngine.Object;
namespace TelviVia.Escalations.BlacksiteRetrieval;
/// <summary>
/// Priority arbitration between a unit's candidate behaviours.
/// </summary>
internal sealed class BlacksiteBehaviourSelector
{
    internal const int CandidateCount = 9;
    internal BlacksiteBehaviour Current { get; private set; }
    /// <summary>
    /// A behaviour's enum value is its bit index in the available mask. C# masks the shift count to
    /// five bits, so values must stay below 32 to keep distinct bits.
    /// </summary>
    internal static uint Bit(BlacksiteBehaviour behavior) => 1u << (int)behavior;
    // Rescue always closes; Engage closes at melee reach, or within the
    // threat radius unless carrying protected cargo.
    internal static bool InBand(BlacksiteThreatIntent intent,
        BlacksiteThreatProximity threat, bool protectedCarrier) =>
        intent == BlacksiteThreatIntent.Rescue ||
        (intent == BlacksiteThreatIntent.Engage && (
            threat == BlacksiteThreatProximity.MeleeReach ||
            (threat == BlacksiteThreatProximity.ThreatRadius && !protectedCarrier)));
    internal static bool Fighting(BlacksiteThreatIntent intent) =>
        intent == BlacksiteThreatIntent.Engage ||
        intent == BlacksiteThreatIntent.Rescue;
    /// <summary>
    /// A unit counts as facing an attacker when it is rescuing and in band, or when the player
    /// attacker's proximity alone would put an Engage in band.
    /// </summary>
    internal static bool Attacker(bool inBand, BlacksiteThreatIntent intent,
        BlacksiteThreatProximity playerAttacker, bool protectedCarrier) =>
        (inBand && intent == BlacksiteThreatIntent.Rescue) ||
        InBand(BlacksiteThreatIntent.Engage, playerAttacker, protectedCarrier);
    /// <summary>
    /// Example: with Combat and Withdrawal available, not in band, no attacker and fighting true,
    /// Withdrawal is checked first, so the unit withdraws. With an attacker present, Combat wins
    /// even over committed traversal. An empty mask falls through to IdleWithGoal.
    /// </summary>
    internal static BlacksiteBehaviour Decide(
        uint available, bool inBand, bool attacker, bool protectedCarrier, bool fighting)
    {
        bool combat = Has(available, BlacksiteBehaviour.Combat);
        if (attacker && combat)
        {
            return BlacksiteBehaviour.Combat;
        }
        // Traversal outranks everything but a fight against an attacker.
        if (Has(available, BlacksiteBehaviour.CommittedTraversal))
        {
            return BlacksiteBehaviour.CommittedTraversal;
        }
        if (Has(available, BlacksiteBehaviour.EntranceTraversal))
        {
            return BlacksiteBehaviour.EntranceTraversal;
        }
        if (inBand && combat)
        {
            return BlacksiteBehaviour.Combat;
        }
        if (Has(available, BlacksiteBehaviour.Withdrawal))
        {
            return BlacksiteBehaviour.Withdrawal;
        }
        if (protectedCarrier && Has(available, BlacksiteBehaviour.ObjectiveJob))
        {
            return BlacksiteBehaviour.ObjectiveJob;
        }
        if (combat && fighting)
        {
            return BlacksiteBehaviour.Combat;
        }
        if (Has(available, BlacksiteBehaviour.ObjectiveJob))
        {
            return BlacksiteBehaviour.ObjectiveJob;
        }
        if (Has(available, BlacksiteBehaviour.SquadOrder))
        {
            return BlacksiteBehaviour.SquadOrder;
        }
        return BlacksiteBehaviour.IdleWithGoal;
    }
    private static bool Has(uint available, BlacksiteBehaviour behaviour) =>
        (available & Bit(behaviour)) != 0;
    /// <summary>
    /// Commit only records the choice; it does not check it against any mask.
    /// </summary>
    internal void Commit(BlacksiteBehaviour behavior) => Current = behavior;
    internal void Reset() => Current = BlacksiteBehaviour.None;
}
