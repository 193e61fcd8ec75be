/*
 * Objective kinds and phases, numbered to match the Kind and Phase constants of
 * BlacksitePossessionWire value for value.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal enum BlacksiteObjectiveKind : byte
{
    ShadowDrive,
    Survey,
    Apparatus,
    Payload,
    Loot,
    Salvage,
    Witness
}

internal enum BlacksiteObjectivePhase : byte
{
    Available,
    Reserved,
    Carried,
    Loaded,
    Extracted,
    Unavailable,
    Staged
}
