/*
 * Mutable per-type settings for a monster kind: how it is supported and driven, which weapons
 * reach it, how it senses and attacks, and the hazard area it covers.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteMonsterCapability
{
    internal Type Type;
    internal string DisplayName;
    internal BlacksiteMonsterSupportLevel Support;
    internal bool MotorExactType;
    /// <summary>
    /// Reads Type, so it throws until Type is assigned.
    /// </summary>
    internal string RuntimeTypeName => Type.Name;
    internal BlacksiteBodyProfile Profile;
    internal BlacksiteWeaponReach HittableBy = BlacksiteWeaponReach.Any;
    internal BlacksiteAttackWindow AttackWindow;
    internal float ReactionRange = 30f;
    internal float ReactionConeDegrees = 100f;
    internal bool Gaze;
    internal bool EngagementRefused;
    internal bool EscortObjective;
    internal bool LeasedMotor;
    internal bool SquadHunter;
    internal bool Attaches;
    internal bool LethalOnContactWhenMoving;
    internal BlacksiteHazardFootprintKind Footprint;
    internal float FootprintRadius;
}
