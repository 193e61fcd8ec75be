using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Pure decisions for MaskedVsSoldiers, kept apart from the Unity classes that apply them.
    /// </summary>
    internal static class MaskedVsSoldiersPolicy
    {
        /// <summary>
        /// The line-of-sight test's width, range and proximity, aimed at the soldier's
        /// body.
        /// </summary>
        internal const float SightWidth = 45f;
        internal const int SightRange = 60;
        internal const float SightProximity = -1f;

        /// <summary>
        /// When the mask glows, when the head floods, and when the held soldier turns.
        /// </summary>
        internal const float GlowDelaySeconds = 0.3f;
        internal const float FloodDelaySeconds = 1.5f;
        internal const float KillDelaySeconds = 3f;

        /// <summary>How close the held soldier is carried to the Masked's front.</summary>
        internal const float HoldDistance = 0.7f;

        /// <summary>
        /// No grab within this long after the Masked last used an entrance.
        /// </summary>
        internal const float EntranceGraceSeconds = 1.75f;

        /// <summary>
        /// How long a suppressed interval keeps the hunt target masked.
        /// </summary>
        internal const float RouteSuppressionHoldSeconds = 1f;

        /// <summary>Behaviour state 1 with a target player means the Masked is
        /// chasing a player.</summary>
        internal static bool ChasingPlayer(int behaviourState, bool hasTargetPlayer)
        {
            // Behaviour state 1 is taken to be the chase state; any other state counts as not
            // chasing even when a target is set.
            return behaviourState == 1 && hasTargetPlayer;
        }

        /// <summary>True within the hold time after a suppressed interval.</summary>
        internal static bool RouteSuppressed(float sinceSuppressed)
        {
            // A negative gap (clock running backward) is not treated as suppression; with a hold
            // of 1 s, a mark at 10.0 s blocks hunting until 11.0 s.
            return sinceSuppressed >= 0f && sinceSuppressed <= RouteSuppressionHoldSeconds;
        }

        /// <summary>A Masked hunts the squad only while it is not chasing a player,
        /// not killing, not holding, and its route is not suppressed.</summary>
        internal static bool MayHunt(bool chasingPlayer, bool inKillAnimation, bool holding,
                                     bool routeSuppressed)
        {
            return !chasingPlayer && !inKillAnimation && !holding && !routeSuppressed;
        }

        /// <summary>
        /// Every reason a Masked refrains from a grab.
        /// </summary>
        internal static bool MayGrab(bool holding, bool inKillAnimation, bool inSpecialAnimation,
                                     bool enemyEnabled, float sinceEntrance)
        {
            // sinceEntrance below the grace, including a negative value, blocks the grab.
            return !holding && !inKillAnimation && !inSpecialAnimation
                   && enemyEnabled && sinceEntrance >= EntranceGraceSeconds;
        }

        /// <summary>
        /// The presentation goes on only while held by a captor that is alive, not
        /// stunned, and not in a native player kill.
        /// </summary>
        internal static bool Presents(bool heldByIt, bool captorDead, bool captorStunned,
                                      bool nativePlayerKill)
        {
            return heldByIt && !captorDead && !captorStunned && !nativePlayerKill;
        }

        /// <summary>Stage 1 lights the mask; stage 2 floods the head and plays the
        /// kill clip.</summary>
        internal static int PresentationStage(float sincePresented)
        {
            // Stages follow the time since presenting, not since the grab, so a re-presented
            // soldier shows its cues again from zero.
            if (sincePresented >= FloodDelaySeconds)
            {
                return 2;
            }
            return sincePresented >= GlowDelaySeconds ? 1 : 0;
        }

        /// <summary>
        /// The held soldier converts once the kill delay has passed.
        /// </summary>
        internal static bool KillDue(float sinceGrab)
        {
            // Timed from the grab, not the presentation: with a 3 s delay, a grab at 20.0 s
            // converts on the first step at or after 23.0 s.
            return sinceGrab >= KillDelaySeconds;
        }

        /// <summary>One conversion per soldier per round, and only below the creature
        /// type's MaxCount.</summary>
        internal static bool SpawnAllowed(bool alreadySpawnedForSoldier, int liveMaskedOfType,
                                          int maxCount)
        {
            // The cap is strict: the count of live Maskeds must be under MaxCount, so MaxCount 0
            // never converts.
            return !alreadySpawnedForSoldier && liveMaskedOfType < maxCount;
        }

        /// <summary>What the frame step does with one unfinished grab.</summary>
        internal static MaskedGrabStep NextStep(bool soldierGone, bool holdStands, bool captorAlive,
                                                bool captorStunned, bool soldierDead,
                                                float sinceGrab)
        {
            // Order matters: a lost hold is forgotten before Release is considered, and Release
            // wins over Convert, so a dead or stunned captor never converts.
            if (soldierGone || !holdStands)
            {
                return MaskedGrabStep.Forget;
            }
            if (!captorAlive || captorStunned || soldierDead)
            {
                return MaskedGrabStep.Release;
            }
            return KillDue(sinceGrab) ? MaskedGrabStep.Convert : MaskedGrabStep.Hold;
        }
    }
}
