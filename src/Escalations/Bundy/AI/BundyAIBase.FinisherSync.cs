/*
 * Picks the Bundy's combat movement (backstep target, run or walk, far sprint while unseen, a
 * forced walk after a basic attack) and syncs the chainsaw finisher across peers. The server
 * stamps a BundyFinisherSnapshot with a rising generation and publishes it two ways: through the
 * replicated _finisherSnapshot and through begin/release ClientRpcs. Every peer passes both routes
 * into ApplyFinisherSnapshot or ReceiveFinisherRelease, where _finisherGate lets each generation
 * begin and release once. BeginFinisherPresentationLocal tears down any running presentation,
 * locks the attacker root, starts attacker playback and pairs the victim.
 * ReleaseFinisherPresentationLocal undoes that work, and body indices are clamped to 0..2
 * throughout.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Core;
using GameNetcodeStuff;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Retreat length is engageRange * CombatManeuverBackstepLeashScale minus the current distance.
    /// For example, a scaled leash of 6 m with the player 2 m away gives 4 m along dirFromPlayer.
    /// Retreats shorter than the larger of CombatManeuverMinBackstepMeters and StopDistance + 0.4
    /// are refused. On every false return, destination stays at the current position.
    /// </summary>
    private bool TryBuildBackstepDestination(float distance,
        float engageRange, Vector3 dirFromPlayer, out Vector3 destination)
    {
        destination = transform.position;
        float retreatDistance = engageRange * CombatManeuverBackstepLeashScale - distance;
        if (retreatDistance <
            Mathf.Max(CombatManeuverMinBackstepMeters, StopDistance + 0.4f))
            return false;

        // The world-line test runs at about chest height (0.9 m up) and reaches past the
        // destination by CombatManeuverBackstepClearanceMargin, so a wall just behind the stop
        // point still blocks the backstep. NavMesh.Raycast returns true when it hits a navmesh
        // edge, and that also rejects the move.
        Vector3 retreatDestination =
            transform.position + dirFromPlayer * retreatDistance;
        Vector3 origin =
            transform.position + Vector3.up * 0.9f;
        Vector3 end = retreatDestination +
            dirFromPlayer * CombatManeuverBackstepClearanceMargin +
            Vector3.up * 0.9f;
        if (!HasClearWorldLine(origin, end, null) ||
            NavMesh.Raycast(transform.position, retreatDestination, out _,
                NavMesh.AllAreas))
            return false;

        destination = retreatDestination;
        return true;
    }
    /// <summary>
    /// Returns true only for the two circle directions, Backstep and Reorient. Every other
    /// behaviour returns false.
    /// </summary>
    private static bool CombatManeuverHoldsMotionOnArrival(CombatBehavior behavior)
    {
        return behavior == CombatBehavior.CircleLeft ||
            behavior == CombatBehavior.CircleRight ||
            behavior == CombatBehavior.Backstep ||
            behavior == CombatBehavior.Reorient;
    }
    /// <summary>
    /// Keeps the previous behaviour in _lastCombatBehavior and sets the earliest next switch to now
    /// + duration. It returns the committed behaviour so a caller can assign and commit in one
    /// expression.
    /// </summary>
    private CombatBehavior CommitCombatBehavior(
        CombatBehavior behavior,
        float duration)
    {
        _lastCombatBehavior = _currentCombatBehavior;
        _currentCombatBehavior = behavior;
        _nextCombatBehaviorChangeAt = Time.time + duration;
        return behavior;
    }
    /// <summary>
    /// The order of checks sets priority. Stranger pursuit with an active perception state hands
    /// the whole decision to the far-sprint test, even inside the post-attack calm window. Next,
    /// the calm window forces a walk. Last comes a distance test.
    /// </summary>
    private bool ShouldRun(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
            return false;
        if (_strangerTargetingActive &&
            _pursuitMode != PursuitMode.None &&
            _strangerPerceptionState != StrangerPerceptionState.None)
            return CanFarSprintUnobserved();
        if (ShouldForcePostBasicAttackWalk(target))
            return false;

        // When a remembered snapshot point is in use, the straight-line distance to that point is
        // compared with RunThreshold and the live player position is ignored.
        if (ShouldUseStrangerSnapshotDestination(target))
        {
            Vector3 snapshotDestination = GetStrangerSnapshotDestination();
            return Vector3.Distance(transform.position, snapshotDestination) > RunThreshold;
        }

        // Path distance is preferred. Straight-line distance is used when no path length is
        // available. The result goes to ShouldRunAtDistance, which returns false in this base
        // class.
        float distance = TryGetPursuitPathDistance(target, target.transform.position, out float pathDistance)
            ? pathDistance
            : Vector3.Distance(transform.position, target.transform.position);
        return ShouldRunAtDistance(target, distance);
    }

    /// <summary>
    /// Throttled to one full scan per FarSprintEvaluationIntervalSeconds. Between scans the cached
    /// _farSprintActive is returned. It is also cleared whenever the feature is off or the player
    /// list is missing.
    /// </summary>
    private bool CanFarSprintUnobserved()
    {
        if (!FarSprintEnabled)
        {
            _farSprintActive = false;
            return false;
        }

        if (Time.time < _nextFarSprintEvaluationAt)
            return _farSprintActive;
        _nextFarSprintEvaluationAt = Time.time + FarSprintEvaluationIntervalSeconds;

        var allPlayers = StartOfRound.Instance?.allPlayerScripts;
        if (allPlayers == null)
        {
            _farSprintActive = false;
            return false;
        }

        // Hysteresis: an active far-sprint releases 12 m closer than it engages.
        float threshold = Mathf.Max(1f, FarSprintMinDistanceMeters) - (_farSprintActive ? FarSprintDistanceHysteresisMeters : 0f);
        // Example: with a minimum of 40 m and a hysteresis of 12 m, a sprint starts only when
        // every living player is at least 40 m away. Once running, it holds until someone comes
        // within 28 m. The Max keeps the engage distance at 1 m or more.
        var origin = transform.position;
        // anyLiving stops an empty or all-dead lobby from counting as unobserved. The loop stops
        // at the first player who is too close or can see the Bundy.
        bool anyLiving = false;
        bool allUnobserved = true;
        foreach (PlayerControllerB player in allPlayers)
        {
            if (!IsLivingPlayer(player)) continue;
            anyLiving = true;
            float distance = Vector3.Distance(origin, player.transform.position);
            if (distance < threshold)
            {
                allUnobserved = false;
                break;
            }

            // A player who can see us, with a reach just past the actual distance,
            // counts as an observer and cancels the sprint.
            if (player.HasLineOfSightToPosition(
                    origin, FarSprintObserverConeDegrees,
                    Mathf.CeilToInt(distance + 5f)))
            {
                allUnobserved = false;
                break;
            }
        }

        // Both conditions are needed: at least one living player was checked, and none was near or
        // watching.
        _farSprintActive = allUnobserved && anyLiving;
        // Logs only when the engaged state differs from the last logged one, so repeated scans
        // with the same result stay quiet.
        if (DebugLogs && _farSprintActive != _loggedFarSprintActive)
        {
            _loggedFarSprintActive = _farSprintActive;
            LogInfo(
                BundyLogCategory.Perception,
                0,
                "[BundyPerception] farSprint=" +
                (_farSprintActive ? "ENGAGED" : "released") +
                " " + string.Format(
                    "state={0} threshold={1:F0}m",
                    _strangerPerceptionState.ToString().ToUpperInvariant(),
                    threshold));
        }

        return _farSprintActive;
    }
    /// <summary>
    /// Uses the same distance rules as ShouldRun: the snapshot point first, then path distance,
    /// then straight-line distance. It returns 0 for a dead or missing target.
    /// </summary>
    private float GetCurrentHuntDistance(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
            return 0f;

        if (ShouldUseStrangerSnapshotDestination(target))
        {
            Vector3 snapshotDestination = GetStrangerSnapshotDestination();
            return Vector3.Distance(transform.position, snapshotDestination);
        }

        return TryGetPursuitPathDistance(target, target.transform.position, out float pathDistance)
            ? pathDistance
            : Vector3.Distance(transform.position, target.transform.position);
    }

    /// <summary>Keeps the Stranger walking during the calm window after a basic attack.</summary>
    protected bool ShouldForcePostBasicAttackWalk(
        PlayerControllerB target)
    {
        // True only while the calm window is open and the target is alive, so a dead target never
        // forces a walk.
        return IsPostBasicAttackCalmWindowActive() &&
            IsLivingPlayer(target);
    }
    /// <summary>
    /// A PostBasicAttackWalkSeconds of 0 or less turns the window off, even if
    /// _postBasicAttackWalkUntil still lies in the future.
    /// </summary>
    private bool IsPostBasicAttackCalmWindowActive()
    {
        return PostBasicAttackWalkSeconds > 0f &&
            Time.time < _postBasicAttackWalkUntil;
    }
    /// <summary>
    /// Forces DirectChase and records the interrupted manoeuvre as the last behaviour, so the
    /// bookkeeping matches a normal CommitCombatBehavior.
    /// </summary>
    private void EnforcePostBasicAttackCalmWindow()
    {
        if (_currentCombatBehavior != CombatBehavior.DirectChase)
        {
            var released = _currentCombatBehavior;
            _lastCombatBehavior = released;
            _currentCombatBehavior = CombatBehavior.DirectChase;
            if (DebugLogs)
            {
                LogDiagnostic(
                    $"BundyPostAttackCalm maneuver={released}->DirectChase, remaining={Mathf.Max(0f, _postBasicAttackWalkUntil - Time.time):F2}s");
            }
        }

        // Hold the behavior-change gate shut for the whole calm window.
        _nextCombatBehaviorChangeAt = Mathf.Max(_nextCombatBehaviorChangeAt, _postBasicAttackWalkUntil);
    }

    /// <summary>
    /// Subclasses override this to choose running by distance. The base never runs on the distance
    /// path.
    /// </summary>
    protected virtual bool ShouldRunAtDistance(PlayerControllerB target, float distance)
    {
        return false;
    }
    /// <summary>
    /// The sender passes the victim lock rotation in pairedRotation and the attacker facing in
    /// attackerRootRotation, the same argument order as BundyFinisherSnapshot.Active. This call and
    /// the replicated variable change can both arrive for one generation. ApplyFinisherSnapshot's
    /// generation check presents it only once.
    /// </summary>
    [ClientRpc]
    public void BeginChainsawVictimInteractionsClientRpc(
        int playerIndex,
        int bodyIndex,
        double networkStartTime,
        Vector3 pairedOrigin,
        Quaternion pairedRotation,
        Vector3 attackerRootPosition,
        Quaternion attackerRootRotation,
        uint generation)
    {
        ApplyFinisherSnapshot(
            BundyFinisherSnapshot.Active(
                generation, playerIndex, bodyIndex, networkStartTime,
                pairedOrigin, pairedRotation, attackerRootPosition, attackerRootRotation),
            "begin rpc");
    }
    /// <summary>
    /// Goes through ReceiveFinisherRelease, which ignores a release for a generation the gate does
    /// not accept.
    /// </summary>
    [ClientRpc]
    public void ReleaseChainsawVictimInteractionsClientRpc(uint generation, string reason, bool interrupted)
    {
        ReceiveFinisherRelease(generation, reason, interrupted);
    }
    /// <summary>
    /// Tries the paired Interactions path only when the bridge is available. Any failure warns once
    /// per instance, clears the Interactions flag and returns false, and the hit then lands as a
    /// plain attack.
    /// </summary>
    protected bool BeginChainsawFinisherVictim(
        PlayerControllerB victim,
        int bodyIndex)
    {
        if (BundyVictimInteractionsBridge.IsAvailable &&
            BeginChainsawFinisherVictimInteractions(victim, bodyIndex))
            return true;

        WarnOnce(
            ref _warnedChainsawInteractionsUnavailable,
            $"Chainsaw victim Interactions path unavailable for {PlayerLabel(victim)}; " +
            $"bodyIndex={bodyIndex}. No paired finisher; the Stranger's hit lands as a plain attack. " +
            "Logged once per Bundy.");
        _activeChainsawFinisherUsesInteractions = false;
        return false;
    }
    protected bool IsChainsawFinisherVictimReady(int bodyIndex)
    {
        return BundyVictimInteractionsBridge.IsAvailable &&
               BundyVictimInteractionsBridge.IsVariantAvailable(bodyIndex);
    }
    protected bool IsChainsawFinisherVictimPoolReady()
    {
        return BundyVictimInteractionsBridge.IsAvailable &&
               BundyVictimInteractionsBridge.IsAnyVariantAvailable();
    }
    /// <summary>
    /// Selectable means the same as ready: the bridge is available and this variant is available.
    /// </summary>
    protected bool IsChainsawFinisherBodyIndexSelectable(int bodyIndex)
    {
        return IsChainsawFinisherVictimReady(bodyIndex);
    }
    /// <summary>
    /// Tries the requested index first, then walks forward with wraparound. Example: with
    /// FinisherBodyCount 3 and index 1 unavailable, it tries 2, then 0. Math.Max(1, …) avoids a
    /// modulo by zero, and with a count of 1 the loop never runs. If nothing is available, the
    /// requested index is returned unchanged.
    /// </summary>
    protected int SelectAvailableChainsawFinisherBodyIndex(int bodyIndex)
    {
        if (IsChainsawFinisherBodyIndexSelectable(bodyIndex))
            return bodyIndex;

        int variantCount = Math.Max(1, FinisherBodyCount);
        for (int offset = 1; offset < variantCount; offset++)
        {
            int candidate = (bodyIndex + offset) % variantCount;
            if (IsChainsawFinisherBodyIndexSelectable(candidate) == false)
                continue;

            WarnOnce(
                ref _warnedChainsawVariantSubstituted,
                $"Chainsaw finisher variant bodyIndex={bodyIndex} is unavailable " +
                $"(interaction='{BundyVictimInteractionsBridge.DescribeInteractionId(bodyIndex)}'); " +
                $"substituting bodyIndex={candidate}. Logged once per Bundy.");
            return candidate;
        }

        LogWarning(
            $"No chainsaw finisher variant is available; keeping bodyIndex={bodyIndex} " +
            $"(interaction='{BundyVictimInteractionsBridge.DescribeInteractionId(bodyIndex)}'). " +
            "The victim will not animate.");
        return bodyIndex;
    }
    /// <summary>
    /// A dead or null victim is never active. On the Interactions path the bridge is asked whether
    /// it tracks the finisher. Otherwise it is asked whether the finisher is active.
    /// </summary>
    protected bool IsChainsawFinisherVictimActive(
        PlayerControllerB victim,
        int bodyIndex)
    {
        if (victim == null || victim.isPlayerDead)
            return false;

        if (_activeChainsawFinisherUsesInteractions)
            return BundyVictimInteractionsBridge.IsVictimFinisherTracked(victim, bodyIndex);

        return BundyVictimInteractionsBridge.IsVictimFinisherActive(victim, bodyIndex);
    }
    protected void ReleaseChainsawFinisherVictim(
        PlayerControllerB victim,
        int bodyIndex,
        string reason)
    {
        // Victims with no player index are ignored, so nothing is sent or torn down for them.
        if (GetPlayerIndex(victim) < 0)
            return;

        string releaseReason = string.IsNullOrEmpty(reason)
            ? "Bundy chainsaw finisher release"
            : reason;
        bool interrupted = IsInterruptedReleaseReason(releaseReason);
        // The server sends the release RPC with the generation it reads before marking the
        // snapshot Released. Released keeps that same generation, so clients that receive both the
        // RPC and the variable change release only once. A non-server peer tears down only its own
        // presentation.
        if (base.IsServer)
        {
            uint releaseGeneration = _finisherSnapshot.Value.Generation; 
            ReleaseChainsawVictimInteractionsClientRpc(releaseGeneration, releaseReason, interrupted);
            ReleaseFinisherSnapshotServer(releaseReason);
        }
        else
        {
            ReleaseFinisherPresentationLocal(releaseReason, interrupted);
        }

        _activeChainsawFinisherUsesInteractions = false;
        // Special-animation state is cleared only if it belongs to this victim, which leaves a
        // pairing with another player in place.
        if (inSpecialAnimationWithPlayer == victim)
        {
            inSpecialAnimationWithPlayer = null;
            inSpecialAnimation = false;
        }
    }
    /// <summary>
    /// Turns the attacker to face the victim, places the victim origin from the attacker-local
    /// offset and records the paired action. The server then stamps and broadcasts the snapshot. A
    /// non-server caller presents locally, and if that presentation does not pair the victim, it
    /// tears down and returns false. On the server the return is true once the broadcast is sent.
    /// </summary>
    private bool BeginChainsawFinisherVictimInteractions(
        PlayerControllerB victim,
        int bodyIndex)
    {
        int playerIndex = GetPlayerIndex(victim);
        if (playerIndex < 0 || victim == null || victim.isPlayerDead)
            return false;

        double networkStartTime = _finisherTimeline.Start;
        Quaternion pairedRotation = GetPairedVictimRotation(victim);
        Vector3 pairedOrigin = GetPairedVictimOrigin(victim, pairedRotation);
        string pairedActionId = ChainsawFinisherActionId(bodyIndex);
        // With no config the victim lock is yawed 180 degrees from the attacker's facing.
        float victimYawOffset = BundyPlugin.ModConfig?.ChainsawFinisherVictimYawOffset?.Value ?? 180f;
        Quaternion victimLockRotation = pairedRotation *
            Quaternion.Euler(0f, victimYawOffset, 0f);

        transform.rotation = pairedRotation;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = victim;
        _activePairedActionId = pairedActionId;
        _activeChainsawFinisherUsesInteractions = true;
        LogInfo(
            "BundyFinisherFlow BeginChainsawFinisherVictimInteractions: " +
            $"player={PlayerLabel(victim)}, " +
            $"bodyIndex={Mathf.Clamp(bodyIndex, 0, 2)}, action='{pairedActionId}', " +
            $"origin={FormatVector(pairedOrigin)}, yaw={pairedRotation.eulerAngles.y:F1}, " +
            $"networkStart={networkStartTime:F3}.");
        WriteFinisherPlaytestLine(
            $"BundyFinisherPair resolved: player={PlayerLabel(victim)}, " +
            $"bodyIndex={Mathf.Clamp(bodyIndex, 0, 2)}, " +
            $"pairScale={GetChainsawFinisherRigScale():F2}, " +
            $"pairDistance={GetChainsawFinisherVictimLocalOffset().z:F2}m.");

        // Built with generation 0. WriteFinisherSnapshotActiveServer then writes the real
        // generation and the Active phase over it.
        var pairedSnapshot = BundyFinisherSnapshot.Active(
            0, playerIndex, bodyIndex, networkStartTime,
            pairedOrigin, victimLockRotation, transform.position, pairedRotation);
        if (base.IsServer)
        {
            uint generation = WriteFinisherSnapshotActiveServer(pairedSnapshot);
            BeginChainsawVictimInteractionsClientRpc(
                playerIndex,
                Mathf.Clamp(bodyIndex, 0, 2),
                networkStartTime,
                pairedOrigin,
                victimLockRotation,
                transform.position,
                pairedRotation,
                generation);
        }
        else if (!BeginFinisherPresentationLocal(pairedSnapshot, "local owner begin"))
        {
            RunFinisherLocalTeardown("chainsaw finisher local start failed", false);
            _activeChainsawFinisherUsesInteractions = false;
            return false;
        }

        return true;
    }
    /// <summary>
    /// Example: bodyIndex 5 gives "chainsaw.finisher.body2" because of the clamp.
    /// </summary>
    private static string ChainsawFinisherActionId(int bodyIndex)
    {
        return $"chainsaw.finisher.body{Mathf.Clamp(bodyIndex, 0, 2)}";
    }
    /// <summary>
    /// Ordinal prefix check, so culture settings cannot change the match. Null or empty ids are
    /// false.
    /// </summary>
    private static bool IsChainsawFinisherActionId(string actionId)
    {
        return !string.IsNullOrEmpty(actionId) && actionId.StartsWith("chainsaw.finisher.", StringComparison.Ordinal);
    }
    /// <summary>
    /// A stored _activeFinisherBodyIndex of 0 or more wins. Otherwise the index is parsed from the
    /// current action id. An id that is not a chainsaw finisher id gives 0.
    /// </summary>
    private int ResolveLocalFinisherBodyIndex()
    {
        if (_activeFinisherBodyIndex >= 0)
            return Mathf.Clamp(_activeFinisherBodyIndex, 0, 2);

        if (!IsChainsawFinisherActionId(_activePairedActionId))
            return 0;

        return GetChainsawFinisherBodyIndexFromActionId(_activePairedActionId);
    }
    /// <summary>
    /// Example: "chainsaw.finisher.body1" gives the suffix "1", which returns 1. A trailing "body"
    /// with nothing after it, or a non-numeric suffix, returns 0. "body7" is clamped to 2.
    /// </summary>
    private static int GetChainsawFinisherBodyIndexFromActionId(string actionId)
    {
        if (string.IsNullOrEmpty(actionId))
            return 0;

        const string marker = "body";
        int index = actionId.LastIndexOf(marker, StringComparison.Ordinal);
        if (index < 0 || index + marker.Length >= actionId.Length)
            return 0;

        string suffix = actionId.Substring(index + marker.Length);
        if (!int.TryParse(suffix, out int bodyIndex))
            return 0;

        return Mathf.Clamp(bodyIndex, 0, 2);
    }
    private Vector3 GetPairedVictimOrigin(PlayerControllerB victim, Quaternion pairedRotation)
    {
        return GetPairedVictimOrigin(victim, pairedRotation, transform.position);
    }
    private Vector3 GetPairedVictimOrigin(
        PlayerControllerB victim,
        Quaternion pairedRotation,
        Vector3 attackerRoot)
    {
        // The offset is attacker-local: rotate it into world space, then ground
        // the result for the victim.
        Vector3 pairedOrigin = attackerRoot +
            pairedRotation * GetChainsawFinisherVictimLocalOffset();
        // Grounding is done for the specific victim, so the stored origin may differ in height
        // from the raw offset point.
        return ResolveGroundedPairedRoot(pairedOrigin, victim);
    }
    /// <summary>
    /// Only the x component of the animator's lossy scale is read. With no animator, 1 is used.
    /// BundyFinisherPairFrame turns that value into the pairing scale.
    /// </summary>
    private float GetChainsawFinisherRigScale()
    {
        // Resolve the pairing scale from the animator rig's world scale.
        float rigLossyScale = creatureAnimator != null
            ? creatureAnimator.transform.lossyScale.x
            : 1f;
        return BundyFinisherPairFrame.ResolveRigScale(rigLossyScale);
    }
    /// <summary>
    /// Configured X/Y/Z offsets default to 0, 0 and ActionApproachStopDistance, and are scaled by
    /// the rig scale. Z is the forward distance, which is why the pair log reports .z as
    /// pairDistance.
    /// </summary>
    private Vector3 GetChainsawFinisherVictimLocalOffset()
    {
        BundyConfig config = BundyPlugin.ModConfig;
        var measuredOffset = BundyFinisherPairFrame.ScalePlanar(
            config?.ChainsawFinisherVictimOffsetX.Value ?? 0f,
            config?.ChainsawFinisherVictimOffsetY.Value ?? 0f,
            config?.ChainsawFinisherVictimOffsetZ.Value ?? ActionApproachStopDistance,
            GetChainsawFinisherRigScale());
        return new Vector3(measuredOffset.Item1, measuredOffset.Item2, measuredOffset.Item3);
    }
    private Quaternion GetPairedVictimRotation(PlayerControllerB victim)
    {
        return GetPairedVictimRotation(victim, transform.position, transform.forward);
    }
    /// <summary>
    /// The direction is flattened to the horizontal plane so the pair never tilts. It falls back to
    /// the attacker's forward when the victim is not alive, or is within about 3 cm horizontally
    /// (squared length under 0.001), because LookRotation needs a usable direction.
    /// </summary>
    private Quaternion GetPairedVictimRotation(
        PlayerControllerB victim,
        Vector3 attackerRoot,
        Vector3 attackerForward)
    {
        Vector3 toVictim;
        if (IsLivingPlayer(victim))
            toVictim = victim.transform.position - attackerRoot;
        else
            toVictim = attackerForward;

        toVictim.y = 0f;
        if (toVictim.sqrMagnitude < 0.001f)
            toVictim = attackerForward;

        return Quaternion.LookRotation(toVictim.normalized, Vector3.up);
    }
    /// <summary>
    /// Server side of a finisher: stamp a fresh generation and publish the snapshot through the
    /// replicated variable.
    /// </summary>
    private uint WriteFinisherSnapshotActiveServer(BundyFinisherSnapshot snapshot)
    {
        // Takes the larger of the local counter and the replicated generation, then adds 1.
        // Example: counter 4 and replicated 6 give 7. New generations therefore always exceed the
        // last published one.
        uint generation = Math.Max(_finisherGenerationCounter, _finisherSnapshot.Value.Generation) + 1u;
        _finisherGenerationCounter = generation;
        snapshot.Generation = generation;
        snapshot.Phase = BundyFinisherSnapshot.PhaseActive;
        _finisherSnapshot.Value = snapshot;
        LogInfo(
            $"BundyFinisherFlow snapshot active: generation={generation}, victimIndex={snapshot.VictimIndex}, " +
            $"bodyIndex={snapshot.BodyIndex}, start={snapshot.Start:F3}.");
        return generation;
    }
    /// <summary>Server: the kill landed — downgrade to Killed (same generation).</summary>
    private uint MarkFinisherSnapshotKilledServer()
    {
        BundyFinisherSnapshot snapshot = _finisherSnapshot.Value;
        uint generation = LiveFinisherGenerationServer;
        // Does nothing unless this is the server and the snapshot is Active. Killed keeps the
        // generation, so peers see the same finisher moving on, not a new one.
        if (generation == 0 || snapshot.Phase != BundyFinisherSnapshot.PhaseActive)
            return generation;
        snapshot.Phase = BundyFinisherSnapshot.PhaseKilled;
        _finisherSnapshot.Value = snapshot;
        LogInfo($"BundyFinisherFlow snapshot killed: generation={generation}.");
        return generation;
    }
    /// <summary>
    /// Returns 0 on clients and whenever the phase is neither Active nor Killed, so callers can
    /// treat 0 as "no live finisher".
    /// </summary>
    private uint LiveFinisherGenerationServer
    {
        get
        {
            BundyFinisherSnapshot snapshot = _finisherSnapshot.Value;
            if (!base.IsServer || (snapshot.Phase != BundyFinisherSnapshot.PhaseActive &&
                snapshot.Phase != BundyFinisherSnapshot.PhaseKilled))
                return 0;
            return snapshot.Generation;
        }
    }
    private void ReleaseFinisherSnapshotServer(string reason)
    {
        if (!base.IsServer || !base.IsSpawned)
            return;
        BundyFinisherSnapshot snapshot = _finisherSnapshot.Value;
        // Does nothing when no finisher has been published or it is already Released, so repeated
        // releases do not write again.
        if (snapshot.Generation == 0 || snapshot.Phase == BundyFinisherSnapshot.PhaseReleased)
            return;
        snapshot.Phase = BundyFinisherSnapshot.PhaseReleased;
        // If the replicated write throws, the failure is logged with its reason and the method
        // returns without logging a release.
        try
        {
            _finisherSnapshot.Value = snapshot;
        }
        catch (Exception exception)
        {
            LogWarning($"BundyFinisherFlow snapshot release skipped ({reason}): " +
                $"{exception.GetType().Name}: {exception.Message}");
            return;
        }
        LogInfo(
            $"BundyFinisherFlow snapshot released: generation={snapshot.Generation}, reason={reason}.");
    }
    /// <summary>
    /// Generation 0 matches any snapshot. Otherwise the value must equal the replicated generation.
    /// </summary>
    private bool IsFinisherGenerationCurrentServer(uint generation)
    {
        return generation == 0 || _finisherSnapshot.Value.Generation == generation;
    }
    /// <summary>
    /// Only the new value matters, because ApplyFinisherSnapshot reconciles from current state
    /// alone.
    /// </summary>
    private void OnFinisherSnapshotChanged(BundyFinisherSnapshot previous, BundyFinisherSnapshot current)
    {
        ApplyFinisherSnapshot(current, "snapshot change");
    }
    /// <summary>
    /// Idempotent reconcile: apply the snapshot's finisher state exactly when it is newer than
    /// what this peer has presented. A joiner landing mid-window therefore presents the same
    /// timeline (derived from Start); a peer that already applied it no-ops.
    /// </summary>
    private void ApplyFinisherSnapshot(BundyFinisherSnapshot snapshot, string source)
    {
        // Generation 0 means nothing has been published, so there is nothing to apply.
        if (snapshot.Generation == 0)
            return;

        if (snapshot.Phase == BundyFinisherSnapshot.PhaseActive ||
            snapshot.Phase == BundyFinisherSnapshot.PhaseKilled)
        {
            // A generation this peer has already begun, or one older than it, clears the pending
            // flag and is ignored.
            if (snapshot.Generation <= _finisherGate.Newest)
            {
                _finisherReconcilePending = false;
                return;
            }
            if (ResolveFinisherTimeline(snapshot.BodyIndex, snapshot.Start)
                    .IsPresentationOver(FinisherClockNow()))
            {
                // A presentation whose time is already over is skipped, not replayed.
                _finisherReconcilePending = false;
                // TryBegin plus an immediate EndPresentation uses up the generation without
                // playing it. A later duplicate is then rejected, and any older presentation still
                // running is cut.
                if (_finisherGate.TryBegin(snapshot.Generation))
                {
                    _finisherGate.EndPresentation(snapshot.Generation);
                    ReleaseFinisherPresentationLocal("superseded by a newer finisher", interrupted: true);
                    LogInfo(
                        $"BundyFinisherFlow apply past recover: generation={snapshot.Generation}, source={source}, " +
                        $"elapsed={FinisherClockNow() - snapshot.Start:F2}s; nothing left to present.");
                }
                return;
            }

            // If the local player or the victim slot is not ready yet, the snapshot is marked
            // pending. The defer log is written only on the first deferral.
            GameNetcodeStuff.PlayerControllerB[] allPlayers = StartOfRound.Instance?.allPlayerScripts;
            if (allPlayers == null || StartOfRound.Instance.localPlayerController == null ||
                snapshot.VictimIndex < 0 || snapshot.VictimIndex >= allPlayers.Length ||
                allPlayers[snapshot.VictimIndex] == null)
            {
                // Victim not resolvable yet: presentation waits.
                if (!_finisherReconcilePending)
                    LogInfo(
                        $"BundyFinisherFlow apply deferred: generation={snapshot.Generation}, source={source}; " +
                        "victim not resolvable yet.");
                _finisherReconcilePending = true;
                return;
            }
            _finisherReconcilePending = false;
            if (_finisherGate.TryBegin(snapshot.Generation))
                BeginFinisherPresentationLocal(snapshot, source);
            return;
        }

        // Released.
        _finisherReconcilePending = false;
        // The Released phase goes through the gate too. The release counts as interrupted when the
        // local timeline had not yet reached the Kill milestone.
        if (_finisherGate.TryRelease(snapshot.Generation))
        {
            bool interruptingKill = !_finisherLocalTimeline.IsDue(
                FinisherClockNow(),
                BundyFinisherMilestone.Kill);
            ReleaseFinisherPresentationLocal(
                $"finisher snapshot released ({source})",
                interrupted: interruptingKill);
        }
    }
    /// <summary>
    /// The RPC release route. A generation the gate refuses is logged at diagnostic level and
    /// changes nothing.
    /// </summary>
    private void ReceiveFinisherRelease(uint generation, string reason, bool interrupted)
    {
        if (!_finisherGate.TryRelease(generation))
        {
            LogDiagnostic(
                $"BundyFinisherFlow release ignored: generation={generation}, newest={_finisherGate.Newest}, reason={reason}.");
            return;
        }
        _finisherReconcilePending = false;
        ReleaseFinisherPresentationLocal(reason, interrupted);
    }
    private bool BeginFinisherPresentationLocal(BundyFinisherSnapshot snapshot, string source)
    {
        GameNetcodeStuff.PlayerControllerB[] allPlayers = StartOfRound.Instance?.allPlayerScripts;
        GameNetcodeStuff.PlayerControllerB victim = allPlayers != null &&
            snapshot.VictimIndex >= 0 && snapshot.VictimIndex < allPlayers.Length
            ? allPlayers[snapshot.VictimIndex]
            : null;
        int bodyIndex = Mathf.Clamp(snapshot.BodyIndex, 0, 2);
        string pairedActionId = ChainsawFinisherActionId(bodyIndex);
        BundyFinisherTimeline timeline = ResolveFinisherTimeline(bodyIndex, snapshot.Start);
        double presentationNow = FinisherClockNow();

        // A new generation supersedes any presentation in flight (its tail is cut).
        ReleaseFinisherPresentationLocal(
            "superseded by a newer finisher",
            interrupted: true);

        _finisherLocalPresentationActive = true;
        _finisherLocalSnapshot = snapshot;
        _finisherLocalTimeline = timeline;
        _finisherBloodVisualPlayedLocal = false;
        _activePairedActionId = pairedActionId;
        _activeChainsawFinisherUsesInteractions = true;

        // The root lock and attacker playback always start, even for attacker-only presentations,
        // so the attacker's pose follows the shared timeline on every peer.
        BeginPairedActionRootLock(snapshot.AttackerRootPosition, snapshot.PairedRotation);
        StartFinisherAttackerPlayback(bodyIndex, timeline, presentationNow);

        // A missing or dead victim, a snapshot that is no longer active, or a presentation
        // already past the kill gets an attacker-only presentation; the victim is not paired.
        if (victim == null || victim.isPlayerDead ||
            snapshot.Phase != BundyFinisherSnapshot.PhaseActive ||
            timeline.IsDue(presentationNow, BundyFinisherMilestone.Kill))
        {
            LogInfo(
                $"BundyFinisherFlow attacker-only presentation: generation={snapshot.Generation}, source={source}, " +
                $"victim={PlayerLabel(victim)}, phase={timeline.PhaseAt(presentationNow)}, " +
                $"elapsed={presentationNow - snapshot.Start:F2}s.");
            return false;
        }

        // Collisions are suppressed only on the paired path. ReleaseFinisherPresentationLocal
        // restores them through RestoreAllForBundy.
        BundyFinisherCollisionSuppressor.Suppress(
            this,
            victim,
            $"chainsaw finisher begin ({pairedActionId})");
        BeginSawCuttingLocal(timeline, bodyIndex, pairedActionId, victim);
        bool victimStarted = TryStartChainsawVictimInteractionsLocal(
            victim,
            bodyIndex,
            snapshot.Start,
            snapshot.PairedOrigin,
            snapshot.VictimLockRotation,
            pairedActionId);
        if (!victimStarted)
        {
            // Failed victim start: no pairing this generation; release the alignment and
            // any stale victim lock.
            EndPairedFinisherAlignment("victim start failed");
            LogWarning(
                $"Chainsaw victim Interactions client start failed for {PlayerLabel(victim)}; " +
                $"bodyIndex={bodyIndex}, action='{pairedActionId}', " +
                $"interaction='{BundyVictimInteractionsBridge.DescribeInteractionId(bodyIndex)}'. " +
                "No victim animation on this client; the victim is released at the finisher's end " +
                "and dies from the server's kill.");
            BundyVictimInteractionsBridge.ReleaseStaleVictimLock(victim, "victim start failed");
        }

        if (victimStarted)
        {
            // Alignment starts only after the victim start succeeded. The failure branch above has
            // already ended any alignment.
            BeginPairedFinisherAlignment(victim, snapshot.PairedOrigin, pairedActionId, bodyIndex);
        }

        LogInfo(
            $"BundyFinisherVariant: bodyIndex={bodyIndex}, " +
            $"interaction='{BundyVictimInteractionsBridge.DescribeInteractionId(bodyIndex)}', " +
            $"action='{pairedActionId}', apiStarted={victimStarted}, " +
            $"victim={PlayerLabel(victim)}, isServer={base.IsServer}, generation={snapshot.Generation}, source={source}.");
        // True only when the victim was paired, which is what
        // BeginChainsawFinisherVictimInteractions uses to decide whether a non-server peer keeps
        // its finisher.
        return victimStarted;
    }
    /// <summary>
    /// _finisherLocalPresentationActive makes repeated calls do nothing. The flag is cleared first,
    /// then the victim is found again from the stored snapshot so its Interactions can be stopped
    /// before collisions, gore, attacker playback, root lock and saw cutting are ended.
    /// </summary>
    private void ReleaseFinisherPresentationLocal(string reason, bool interrupted)
    {
        if (!_finisherLocalPresentationActive)
            return;

        _finisherLocalPresentationActive = false;
        int bodyIndex = Mathf.Clamp(_finisherLocalSnapshot.BodyIndex, 0, 2);
        GameNetcodeStuff.PlayerControllerB[] allPlayers = StartOfRound.Instance?.allPlayerScripts;
        int victimIndex = _finisherLocalSnapshot.VictimIndex;
        GameNetcodeStuff.PlayerControllerB victim = allPlayers != null &&
            victimIndex >= 0 && victimIndex < allPlayers.Length
            ? allPlayers[victimIndex]
            : null;
        if (victim != null)
            StopChainsawVictimInteractionsLocal(victim, bodyIndex, reason, interrupted);

        BundyFinisherCollisionSuppressor.RestoreAllForBundy(this, $"chainsaw finisher release: {reason}");
        EndFinisherGoreBloodFX($"chainsaw finisher release: {reason}");
        StopFinisherAttackerPlayback(reason);
        ClearPairedActionRootLock();
        _activeChainsawFinisherUsesInteractions = false;
        EndSawCuttingLocal($"chainsaw finisher release: {reason}", interrupted);
        LogInfo(
            $"BundyFinisherFlow presentation released: generation={_finisherLocalSnapshot.Generation}, " +
            $"reason={reason}, interrupted={interrupted}.");
    }
    /// <summary>
    /// Any earlier sampler is dropped first. A bound sampler runs until timeline.Start + Duration
    /// and is ticked at once, so a late joiner jumps straight to the elapsed pose.
    /// </summary>
    private void StartFinisherAttackerPlayback(
        int bodyIndex,
        BundyFinisherTimeline timeline,
        double now)
    {
        StopFinisherAttackerPlayback("re-entry");
        if (BundyFinisherPlaybackSync.TryCreateAttacker(
                creatureAnimator, bodyIndex, timeline.Start, out _finisherAttackerSampler, out string description))
        {
            _finisherAttackerSampleUntil = timeline.Start + timeline.Duration;
            LogInfo(
                $"BundyFinisherClock attacker bound: {description}, start={timeline.Start:F3}, " +
                $"elapsed={now - timeline.Start:F2}s.");
            TickFinisherAttackerPlayback(now);
            return;
        }

        // With no sampler, a single animation trigger is used as a fallback, but only before the
        // Kill milestone. Once the kill is due, no trigger is replayed. A negative entry index
        // becomes 0.
        if (timeline.IsDue(now, BundyFinisherMilestone.Kill))
        {
            LogWarning(
                $"BundyFinisherClock attacker unavailable past the kill; no trigger replay: {description}");
            return;
        }

        LogWarning($"BundyFinisherClock attacker unavailable; one trigger fallback: {description}");
        PlayFinisherAnimation(Mathf.Max(0, _activeFinisherEntryIndex), bodyIndex);
    }
    /// <summary>
    /// Stops sampling when the sampler reports the animator is no longer under its control, or once
    /// the clip's end time is reached.
    /// </summary>
    private void TickFinisherAttackerPlayback(double now)
    {
        if (_finisherAttackerSampler == null)
            return;
        if (!_finisherAttackerSampler.Tick(now))
        {
            StopFinisherAttackerPlayback("attacker animator no longer ours");
            return;
        }
        if (now >= _finisherAttackerSampleUntil)
            StopFinisherAttackerPlayback("clip end");
    }
    /// <summary>
    /// A null sampler means nothing is bound, so the call does nothing and logs nothing.
    /// </summary>
    private void StopFinisherAttackerPlayback(string reason)
    {
        if (_finisherAttackerSampler == null)
            return;
        _finisherAttackerSampler = null;
        LogDiagnostic($"BundyFinisherClock attacker released: {reason}.");
    }
}
