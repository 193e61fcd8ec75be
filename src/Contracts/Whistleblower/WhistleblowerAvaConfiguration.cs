/*
 * Enums for the whistleblower's animation: the twelve clip slots, the one-shot actions that can be
 * requested, and the behaviour modes from hiding to custody.
 */
using UnityEngine;
using TelviVia.Core;

namespace TelviVia.Contracts.Whistleblower
{
    internal enum WhistleblowerClip
    {
        Idle,
        CombatIdle,
        Walk,
        Sprint,
        PunchLeft,
        PunchRight,
        Evade,
        Hurt,
        Stumble,
        CrawlBackward,
        GetUp,
        Die
    }

    /// <summary>
    /// Actions such as HeadHit or WindUp share no name with any clip slot, so actions and clips do
    /// not map one to one.
    /// </summary>
    internal enum WhistleblowerAnimationAction
    {
        PunchLeft,
        PunchRight,
        Evade,
        HeadHit,
        BodyHit,
        RibHit,
        KnockdownFront,
        KnockdownBack,
        StepBack,
        Stumble,
        Death,
        WindUp
    }

    internal enum WhistleblowerAnimationMode
    {
        Hiding,
        Cornered,
        Escape,
        LastStand,
        Custody
    }
}
