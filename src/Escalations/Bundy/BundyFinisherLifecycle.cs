/*
 * Clears finisher state at round boundaries and moves a victim's corpse to the pose the finisher
 * body held. Harmony postfixes on ship leave, automatic ship leave, revive and disconnect call
 * BundyFinisherCollisionSuppressor.StopAll, and the last two also drop the pose stash. Capture
 * snapshots the world positions of victim.bodyParts into static arrays. The SpawnDeadBody postfix
 * then calls TryApply, which asks BundyFinisherDeathPosePolicy.Decide whether the stash matches
 * the player, is unconsumed, no older than 1.25 s and within 4 m, before writing the positions
 * into the corpse rigidbodies. Capture must therefore run before the game spawns the body for the
 * stash to be used.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Round-boundary cleanup for Bundy victim collision overrides and the captured-pose corpse fix.
/// </summary>
[HarmonyPatch]
internal static class BundyFinisherRoundLifecyclePatches
{
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    [HarmonyPostfix]
    private static void OnShipLeave()
    {
        BundyFinisherCollisionSuppressor.StopAll("round boundary: ship leave");
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipLeaveAutomatically")]
    [HarmonyPostfix]
    private static void OnShipLeaveAutomatically()
    {
        BundyFinisherCollisionSuppressor.StopAll("round boundary: automatic ship leave");
    }

    /// <summary>
    /// The corpse pose stash must not survive past the previous round.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    [HarmonyPostfix]
    private static void OnReviveDeadPlayers()
    {
        BundyFinisherCollisionSuppressor.StopAll("round boundary: revive dead players");
        // The two ship-leave hooks do not clear the stash; only revive and disconnect do.
        BundyFinisherDeathPose.ClearAll();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPostfix]
    private static void OnDisconnect()
    {
        BundyFinisherCollisionSuppressor.StopAll("round boundary: disconnect");
        BundyFinisherDeathPose.ClearAll();
    }

    /// <summary>
    /// The victim's captured body pose fix: the captured-body corpse overrides the normal lethal
    /// death spawn position.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
    [HarmonyPostfix]
    private static void OnSpawnDeadBody(PlayerControllerB __instance, int playerId)
    {
        // A failure while writing the pose is logged here instead of propagating out of the
        // postfix into SpawnDeadBody's caller.
        try
        {
            // Ignores calls whose playerId does not match this controller's client id.
            if (__instance == null || (int) __instance.playerClientId != playerId)
            {
                return;
            }

            BundyFinisherDeathPose.TryApply(__instance, playerId);
        }
        catch (System.Exception e)
        {
            BundyPlugin.Log?.LogWarning(
                "[Bundy] Finisher corpse pose failed for playerId=" + playerId + ": " + e);
        }
    }
}

/// <summary>
/// Stashes the captured finisher-body world pose and writes it into the victim's death body when
/// they die from a finisher, overriding the normal lethal-kill spawn position.
///
/// The stash is a plain world-position snapshot laid out like victim.bodyParts. Consumers
/// copy the stashed values and never mutate the stash.
/// </summary>
internal static class BundyFinisherDeathPose
{
    /// <summary>
    /// Logical stash length; the arrays may be longer than this from an earlier, larger capture.
    /// </summary>
    private static int _count;
    private static Vector3[] _positions = System.Array.Empty<Vector3>();
    private static bool[] _captured = System.Array.Empty<bool>();
    private static bool _hasStash;
    private static int _player = -1;
    /// <summary>
    /// Time.timeAsDouble at capture, which Decide uses for the age check.
    /// </summary>
    private static double _time;
    private static bool _consumed;

    /// <summary>
    /// Stash the captured victim-body pose for the finisher that just landed on
    /// <paramref name="victim"/>.
    /// </summary>
    internal static void Capture(PlayerControllerB victim, int playerIndex)
    {
        Transform[] parts = victim != null ? victim.bodyParts : null;
        if (parts == null || !HasAnyPart(parts))
        {
            return;
        }

        // The arrays only grow, so a smaller later capture reuses them and _count limits what is
        // read.
        if (_positions.Length < parts.Length)
        {
            _positions = new Vector3[parts.Length];
            _captured = new bool[parts.Length];
        }

        for (int i = 0; i < parts.Length; i++)
        {
            _captured[i] = parts[i] != null;
            _positions[i] = parts[i] != null ? parts[i].position : Vector3.zero;
        }

        _count = parts.Length;
        _hasStash = true;
        _player = playerIndex;
        _time = Time.timeAsDouble;
        _consumed = false;
    }

    /// <summary>
    /// Apply the stashed pose to the victim's death body so the corpse lands where the finisher body
    /// visually held.
    /// </summary>
    internal static void TryApply(PlayerControllerB player, int playerId)
    {
        DeadBodyInfo body = player != null ? player.deadBody : null;
        // The corpse must belong to playerId, or nothing is written.
        if (body == null || body.playerObjectId != playerId)
        {
            return;
        }

        if (!_hasStash)
        {
            return;
        }

        Rigidbody[] rigs = body.bodyParts;
        // Only indices present in both the stash and the corpse rigidbodies are eligible.
        int eligibleParts = rigs != null ? System.Math.Min(_count, rigs.Length) : 0;
        Transform live = player.thisPlayerBody;
        // Without a live body root the distance is infinite, which Decide reports as TooFar.
        float maxPartDistance = live != null ? MaxCapturedDistance(live.position, eligibleParts) : float.PositiveInfinity;
        double now = Time.timeAsDouble;
        // For example, a capture at 10.0 s read at 10.9 s gives an age of 0.9 ≤ 1.25, and a
        // farthest part at 3.2 m ≤ 4 also passes, so the result is Apply.
        BundyFinisherDeathPoseResult result = BundyFinisherDeathPosePolicy.Decide(
            _hasStash,
            _player,
            _time,
            _consumed,
            playerId,
            now,
            maxPartDistance);
        int writtenParts = 0;
        float maxOffset = 0f;
        if (result == BundyFinisherDeathPoseResult.Apply)
        {
            Transform[] liveParts = player.bodyParts;
            for (int i = 0; i < eligibleParts; i++)
            {
                Rigidbody rig = rigs[i];
                // Skips parts missing on the corpse or null at capture time.
                if (rig == null || !_captured[i])
                {
                    continue;
                }

                rig.position = _positions[i];
                writtenParts++;
                if (liveParts != null && i < liveParts.Length && liveParts[i] != null)
                {
                    // maxOffset only feeds the log line below.
                    maxOffset = Mathf.Max(maxOffset, Vector3.Distance(_positions[i], liveParts[i].position));
                }
            }

            if (writtenParts > 0)
            {
                // Set only when at least one part was written.
                body.overrideSpawnPosition = true;
            }

            // The stash is marked used even when zero parts were written, so a later spawn for
            // this player gets Consumed.
            _consumed = true;
        }

        if (BundyPlugin.Log != null)
        {
            BundyPlugin.Log.LogInfo(
                "[Bundy] Finisher corpse pose for " + PlayerLabel(player) +
                ": playerId=" + playerId + ", result=" + result + ", " +
                string.Format(
                    "age={0:F3}s, stashPlayer={1}, partsWritten={2}/{3}, ",
                    now - _time,
                    _player,
                    writtenParts,
                    eligibleParts) +
                string.Format("maxOffset={0:F2}m, maxPartDistance={1:F2}m.", maxOffset, maxPartDistance));
        }
    }

    /// <summary>Drop any stale stash (round boundary).</summary>
    internal static void ClearAll()
    {
        // The arrays stay allocated; _hasStash false is what blocks later reads.
        _hasStash = false;
        _player = -1;
        _time = 0;
        _consumed = false;
        _count = 0;
    }

    private static bool HasAnyPart(Transform[] parts)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != null)
            {
                return true;
            }
        }

        return false;
    }

    private static float MaxCapturedDistance(Vector3 root, int count)
    {
        float maxDistance = 0f;
        for (int i = 0; i < count; i++)
        {
            if (_captured[i])
            {
                maxDistance = Mathf.Max(maxDistance, Vector3.Distance(_positions[i], root));
            }
        }

        return maxDistance;
    }

    private static string PlayerLabel(PlayerControllerB player)
    {
        // Reached only with a non-null player, because TryApply returns earlier when player is
        // null.
        return player.playerUsername + " (clientId=" + player.actualClientId + ")";
    }
}

/// <summary>Decides whether a stashed finisher pose may be written into a fresh corpse.</summary>
internal static class BundyFinisherDeathPosePolicy
{
    internal const double MaxAgeSeconds = 1.25;
    internal const float MaxPartDistance = 4f;

    /// <summary>
    /// Checks run in a fixed order and the first failure names the result; for example, another
    /// player's stale stash reports OtherPlayer, not Stale.
    /// </summary>
    internal static BundyFinisherDeathPoseResult Decide(
        bool hasStash,
        int stashPlayer,
        double stashTime,
        bool consumed,
        int corpsePlayer,
        double now,
        float maxPartDistance)
    {
        if (!hasStash)
        {
            return BundyFinisherDeathPoseResult.NoStash;
        }

        if (stashPlayer != corpsePlayer)
        {
            return BundyFinisherDeathPoseResult.OtherPlayer;
        }

        if (consumed)
        {
            return BundyFinisherDeathPoseResult.Consumed;
        }

        double age = now - stashTime;
        // The negated comparisons make a NaN age or a negative age (clock earlier than the stash)
        // count as Stale.
        if (!(age >= 0d) || !(age <= MaxAgeSeconds))
        {
            return BundyFinisherDeathPoseResult.Stale;
        }

        // NaN or infinite distances also fail this test and report TooFar.
        if (!(maxPartDistance <= MaxPartDistance))
        {
            return BundyFinisherDeathPoseResult.TooFar;
        }

        return BundyFinisherDeathPoseResult.Apply;
    }
}
