/*
 * Enums for the Bundy escalation's log categories, audio cues, decal reception, and its finisher,
 * kill and blocked-target steps. Only BundyLogCategory and BundyAudioCue are public; the rest are
 * internal.
 */
namespace TelviVia.Escalations.Bundy;

public enum BundyLogCategory
{
    Core, Perception, Movement, Combat, Anim, Audio, Siege
}

/// <summary>
/// Explicit values leave 3, 9 and 22–24 unnamed, with Throw at 2 and DoorLand at 33, so casting a
/// stored number back gives a named cue only for the listed values.
/// </summary>
public enum BundyAudioCue
{
    Punch,
    Grunt,
    Throw,
    Dialogue = 4,
    ChainsawBasicAttack = 5,
    ChainsawFinisherDamage = 6,
    ChainsawIdle = 7,
    ChainsawRev = 8,
    ChainsawWallImpact = 10,
    Hurt = 11,
    Reaction = 12,
    Search = 13,
    Spot = 14,
    FinisherVocal = 15,
    AttackVocal = 16,
    ChainsawRunningLoop = 17,
    PlayerHit = 18,
    Rant = 19,
    KnockdownScream = 20,
    KnockdownRecover = 21,
    Blood = 25,
    ChainsawPullStart = 26,
    SawWhoosh = 27,
    FinisherGoreImpact = 28,
    FinisherGoreDuration = 29,
    FinisherGoreRemove = 30,
    DoorKick = 31,
    DoorBreakaway = 32,
    DoorLand = 33,
}

internal enum BlockedLiveTargetStep
{
    Search,
    Roam,
    Hold,
    Warp
}

internal enum BundyDecalReception
{
    Blocked,
    OpaqueDecalBand,
    Transparent
}

internal enum BundyFinisherBloodOnset : byte
{
    NotYet,
    Full,
    SustainedOnly,
    Skip
}

internal enum BundyFinisherCue : byte
{
    NotYet,
    Play,
    Skip
}

/// <summary>
/// Apply is 0, so an unset result reads as Apply.
/// </summary>
internal enum BundyFinisherDeathPoseResult : byte
{
    Apply,
    NoStash,
    OtherPlayer,
    Stale,
    TooFar,
    Consumed
}

/// <summary>
/// Reject is 0, so an unset verdict reads as Reject.
/// </summary>
internal enum BundyFinisherKillVerdict : byte
{
    Reject,
    First,
    Repeat
}

internal enum BundyFinisherMilestone : byte
{
    Grab,
    Blood,
    Kill,
    Recover,
    CutEnd
}

internal enum BundyFinisherOneShotStart : byte
{
    Skip,
    Head,
    Seek
}

internal enum BundyFinisherPhase : byte
{
    Pending,
    Entry,
    Cutting,
    Killed,
    Recover,
    Ended
}

internal enum BundyKillOutcome
{
    Die,
    KnockDown,
    Ignore
}
