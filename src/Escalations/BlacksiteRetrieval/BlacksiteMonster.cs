/*
 * Enums that grade how far a monster is supported and that name hazard footprint kinds, with None
 * at 0.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal enum BlacksiteMonsterSupportLevel : byte
{
    NativeVisibleThreat,
    NativeEnemyCollision,
    ExplicitStateAdapter,
    Unsupported,
    ContactHazard,
    AvoidUnlessHostile
}

internal enum BlacksiteHazardFootprintKind : byte
{
    None,
    Slime,
    Egg,
    Nest,
    Water,
    Hive,
    Coil
}
