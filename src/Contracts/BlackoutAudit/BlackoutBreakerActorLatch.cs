/*
 * Remembers which player most recently acted on a breaker so a follow-up event within a short
 * window can be credited to them. State is static and shared: Latch records a client id with the
 * current real time, and ResolveActorClientId hands that id back only while it is still creditable
 * and no more than three seconds old. Otherwise it returns ulong.MaxValue. Clear resets both
 * fields to the empty state.
 */
using UnityEngine;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.BlackoutAudit
{
    internal static class BlackoutBreakerActorLatch
    {
        /// <summary>
        /// Example: latched at 100.0 s, resolved at 103.5 s gives 3.5 &gt; 3, so the sentinel is
        /// returned.
        /// </summary>
        private const float ActorValiditySeconds = 3f;

        /// <summary>
        /// ulong.MaxValue means no actor, the same value ResolveActorClientId returns on failure.
        /// </summary>
        private static ulong _actorClientId = ulong.MaxValue;
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, so an unset latch always counts as
        /// expired.
        /// </summary>
        private static float _latchedAt = float.NegativeInfinity;

        internal static void Clear()
        {
            _actorClientId = ulong.MaxValue;
            _latchedAt = float.NegativeInfinity;
        }

        internal static void Latch(GameNetcodeStuff.PlayerControllerB player)
        {
            Latch(ContractProgressionEvents.ResolveClientId(player));
        }

        internal static void Latch(ulong actorClientId)
        {
            // Non-attributable ids are ignored, which leaves any earlier latch and its timestamp
            // in place.
            if (!ContractProgressionEventIds.IsAttributable(actorClientId))
            {
                return;
            }

            _actorClientId = actorClientId;
            _latchedAt = Time.realtimeSinceStartup;
        }

        internal static void LatchByPlayerIndex(int playerIndex)
        {
            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            // A missing round or an out-of-range index is ignored silently.
            if (players == null || playerIndex < 0 || playerIndex >= players.Length)
            {
                return;
            }

            Latch(players[playerIndex]);
        }

        internal static ulong ResolveActorClientId()
        {
            if (!ContractProgressionEvents.IsCreditableActor(_actorClientId))
            {
                return ulong.MaxValue;
            }

            if (Time.realtimeSinceStartup - _latchedAt > ActorValiditySeconds)
            {
                return ulong.MaxValue;
            }

            return _actorClientId;
        }
    }
}
