/*
 * Animator parameter names and integer codes shared by the Bundy AI when driving its animator.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    internal static class BundyAnimatorParams
    {
        internal const string MotionState = "MotionState";
        internal const string DoAttack = "DoAttack";
        internal const string AttackIndex = "AttackIndex";
        internal const string DoFinisher = "DoFinisher";
        internal const string FinisherBody = "FinisherBody";
        internal const string DoEmote = "DoEmote";
        internal const string EmoteIndex = "EmoteIndex";
        internal const string PullStart = "PullStart";
        internal const string DoStagger = "DoStagger";
        internal const string StaggerType = "StaggerType";
        internal const string DoTurn = "DoTurn";
        internal const string TurnIndex = "TurnIndex";
        internal const string Speed = "Speed";
        internal const string MoveX = "MoveX";
        internal const string MoveY = "MoveY";
        internal const string Falling = "Falling";
        internal const string Sprinting = "Sprinting";

        /// <summary>
        /// Integer values for MotionState: idle, walk, run.
        /// </summary>
        internal const int MotionIdle = 0;
        internal const int MotionWalk = 1;
        internal const int MotionRun = 2;

        /// <summary>
        /// Integer values for TurnIndex: left 90, right 90 and a 180-degree turn.
        /// </summary>
        internal const int TurnLeft90 = 0;
        internal const int TurnRight90 = 1;
        internal const int Turn180 = 2;

        /// <summary>
        /// Only Speed, MoveX and MoveY have hashes computed once here; other parameters are
        /// referenced by their string names.
        /// </summary>
        internal static readonly int SpeedHash = Animator.StringToHash(Speed);
        internal static readonly int MoveXHash = Animator.StringToHash(MoveX);
        internal static readonly int MoveYHash = Animator.StringToHash(MoveY);
    }
}
