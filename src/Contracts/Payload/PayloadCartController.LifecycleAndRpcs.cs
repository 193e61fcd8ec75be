/*
 * Runs the network lifecycle, server rules and client requests for a pushable payload cart. On
 * spawn it sizes the box collider to the motion bounds, adds audio and interaction pieces,
 * subscribes to four replicated values, registers with PayloadContract and replays the current
 * state. Despawn and disable undo that work. On the server, Update polls a kill-zone watchdog that
 * fails the contract after three bad polls in a row. LateUpdate applies NPC, local and remote
 * pushing in a fixed order. ConfigureServer resets a cart for a new round, and grab, release and
 * sound requests go through server RPCs that check them before acting.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore.Players;

namespace TelviVia.Contracts.Payload;

public partial class PayloadCartController : NetworkBehaviour
{
    public override void OnNetworkSpawn()
    {
        // The base call comes first so the Netcode state that IsServer and the replicated values
        // depend on is in place before any setup below.
        base.OnNetworkSpawn();
        PayloadPushPatches.EnsureApplied();
        ApplyVisualScale();

        // The collider is resized to the same centre and half extents the motion code uses; a size
        // of half extents times two gives full widths, so half extents of (0.5, 0.4, 1) become a 1
        // x 0.8 x 2 box.
        var hitbox = GetComponent<BoxCollider>();
        if (hitbox != null)
        {
            hitbox.center = MotionCenter;
            hitbox.size = MotionHalfExtents * 2f;
        }

        if (GetComponent<PayloadCartAudio>() == null) gameObject.AddComponent<PayloadCartAudio>();
        PayloadCartAudio.EnsureAudioLoads(this);
        _visualJuice = GetComponent<PayloadCartVisualJuice>();
        if (_visualJuice != null) _visualJuice.RefreshVisualRoot();
        ResolveMarkers();
        BuildHandleInteractable();
        PayloadCartHitbox.Ensure(this);

        // Handlers are added before the contract registration and the replay below; _subscribed
        // records this so despawn removes them only once.
        _attachedClientId.OnValueChanged += OnAttachedClientChanged;
        _delivered.OnValueChanged += OnDeliveredChanged;
        _failed.OnValueChanged += OnFailedChanged;
        _stowedOnBlacksiteDeck.OnValueChanged += OnStowedOnBlacksiteDeckChanged;
        _subscribed = true;

        PayloadContract.RegisterCart(this);
        ApplyInitialReplicatedState();
    }

    /// <summary>
    /// OnValueChanged fires only on later changes, so a client that spawns the cart mid-round would
    /// miss the current state. Each set flag is replayed through its handler as a change from the
    /// default, in the order failed, delivered, attached, stowed.
    /// </summary>
    private void ApplyInitialReplicatedState()
    {
        if (_failed.Value)
        {
            OnFailedChanged(false, true);
        }

        if (_delivered.Value)
        {
            OnDeliveredChanged(false, true);
        }

        if (_attachedClientId.Value != NoPlayer)
        {
            OnAttachedClientChanged(NoPlayer, _attachedClientId.Value);
        }

        if (_stowedOnBlacksiteDeck.Value)
        {
            OnStowedOnBlacksiteDeckChanged(false, true);
        }
    }

    public override void OnNetworkDespawn()
    {
        // Unsubscribes only when spawn subscribed, so a second despawn does not remove handlers
        // twice.
        if (_subscribed)
        {
            _attachedClientId.OnValueChanged -= OnAttachedClientChanged;
            _delivered.OnValueChanged -= OnDeliveredChanged;
            _failed.OnValueChanged -= OnFailedChanged;
            _stowedOnBlacksiteDeck.OnValueChanged -= OnStowedOnBlacksiteDeckChanged;
            _subscribed = false;
        }

        // A server-side NPC pusher is released first so it is not left holding a cart that no
        // longer exists.
        if (IsServer && IsNpcAttached)
        {
            ReleaseNpcPusherServer(BlacksiteReleaseCause.Cleanup);
        }

        if (_localPushActive) EndLocalPush();
        if (_visualJuice != null) _visualJuice.ResetOwnerLift();
        _remotePush.Stop("cart despawned");
        ForgetPocket("dropped: cart despawned");
        _rejectedKillZoneColliders.Clear();
        PayloadContract.UnregisterCart(this);
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Disabling the object stops local and remote pushing and drops the pocket but keeps the
    /// network subscriptions, which only despawn removes.
    /// </summary>
    private void OnDisable()
    {
        if (_localPushActive) EndLocalPush();
        _remotePush.Stop("cart disabled");
        ForgetPocket("dropped: cart disabled");
    }

    private void Update()
    {
        // Only the server runs the fail watchdog; every peer refreshes the handle interactable.
        if (IsServer)
        {
            CheckKillZoneFailServer();
        }

        _handleInteractable?.RefreshState();
    }

    /// <summary>
    /// Server-side haul step for a player pusher. It detaches when the payload or contract has
    /// failed, or when the pusher is missing, dead, not controlled or the ship is leaving; the
    /// reason string names the first of these checks that holds.
    /// </summary>
    private void UpdateServerHaul()
    {
        if (!IsAttached) return;
        if (_failed.Value || PayloadContract.IsFailed)
        {
            DetachServer("payload failed");
            return;
        }

        var player = PlayerLookup.ByActualClientId(_attachedClientId.Value);
        var sor = StartOfRound.Instance;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled ||
            (sor != null && sor.shipIsLeaving))
        {
            DetachServer(player == null ? "pusher gone" : player.isPlayerDead ? "pusher dead"
                : !player.isPlayerControlled ? "pusher not controlled" : "ship leaving");
            return;
        }

        // Adds one fixed timestep per call to the pusher's running total, keyed by client id; a
        // pusher seen for the first time starts at one step. These totals are what
        // PublishSuccessfulPilotTimesServer reports on delivery.
        float dt = Time.fixedDeltaTime;
        if (_serverPilotSeconds.TryGetValue(_attachedClientId.Value, out float seconds))
        {
            _serverPilotSeconds[_attachedClientId.Value] = seconds + dt;
        }
        else
        {
            _serverPilotSeconds[_attachedClientId.Value] = dt;
        }
        UpdatePlayerDriveServer(player);
    }

    // FAIL WATCHDOG. The contract fails when the cart centre sits in (or recently left) an
    // out-of-bounds trigger, or falls below a resolved fallback Y, with no reachable floor,
    // for three consecutive server polls; a ledge with reachable floor only resets the counter.
    private static bool RoundIsOver()
    {
        // A missing StartOfRound counts as round over, which keeps the watchdog and
        // FailPayloadServer idle.
        var sor = StartOfRound.Instance;
        return sor == null || sor.inShipPhase || sor.shipIsLeaving;
    }

    // Forget a grace window the round has already left, so the arming and suspicion never
    // carry into the next day.
    private void NoteKillZoneRoundBoundaryServer()
    {
        // Logs only when _killZone reports that this call changed its state.
        if (!_killZone.NoteRoundOver(RoundIsOver())) return;
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.Payload.Fail] Write-off watchdog stood down for the round; strikes, arm " +
            "window and fall threshold dropped.");
    }

    private void CheckKillZoneFailServer()
    {
        if (!IsServer) return;
        NoteKillZoneRoundBoundaryServer();
        // Nothing to watch once the cart is delivered or failed, once the round is over, or when
        // this cart is not the active contract cart.
        if (_delivered.Value || _failed.Value || _killZoneFailed ||
            PayloadContract.IsFailed || RoundIsOver() || !PayloadContract.IsActiveContractCart(this)) return;
        if (Time.time < _nextKillZoneCheckAt) return;
        // Checks run at most every 0.25 s, so three strikes span at least 0.5 s from the first bad
        // poll to failure.
        _nextKillZoneCheckAt = Time.time + 0.25f;

        string suspect = null;
        var checkCentre = transform.TransformPoint(MotionCenter);

        bool inTrigger = TryFindContainingOutOfBoundsTrigger(checkCentre, out var triggerName);
        // Each poll inside a trigger pushes the arm window to 2 s ahead; the cart stays under
        // suspicion for up to 2 s after leaving the trigger, which catches a cart that falls
        // through a trigger.
        if (inTrigger) _killZone.ArmedUntil = Time.time + 2f;
        if (inTrigger || Time.time < _killZone.ArmedUntil)
        {
            if (HasReachableFloor(checkCentre))
            {
                // The ledge message is logged once per trigger name, so a cart resting on one
                // ledge does not repeat the log every poll.
                if (inTrigger && _killZoneLedgeLoggedId != triggerName)
                {
                    _killZoneLedgeLoggedId = triggerName;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload.Fail] Cart centre is inside kill-zone trigger '{triggerName}' at {checkCentre} " +
                        $"but walkable floor is within 1.5m; treating it as a ledge, not a loss.");
                }
            }
            else
            {
                suspect = inTrigger
                    ? $"cart centre inside kill-zone trigger '{triggerName}' with no reachable floor"
                    : "cart left a kill-zone trigger with no reachable floor";
            }
        }

        if (suspect == null)
        {
            // The fall check only runs when no trigger reason was found, so one poll adds at most
            // one strike.
            var fallY = ResolveKillFallY();
            if (transform.position.y < fallY && !HasReachableFloor(checkCentre))
            {
                suspect = $"cart fell below kill fallback Y {fallY:0.##} (cartY={transform.position.y:0.##}) with no reachable floor";
            }
        }

        if (suspect == null)
        {
            if (_killZone.Strikes > 0)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Fail] Write-off cleared after {_killZone.Strikes} poll(s); the cart is back on reachable floor at {transform.position}.");
            }
            // Any clean poll resets the count to zero, so the strikes must be consecutive.
            _killZone.Strikes = 0;
            return;
        }

        _killZone.Strikes++;
        if (_killZone.Strikes == 1)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Payload.Fail] Write-off pending: {suspect} at {transform.position}; confirming over 3 polls.");
        }

        if (_killZone.Strikes < 3) return;
        // The third consecutive strike fails the contract, and the reason carries the strike
        // count.
        FailPayloadServer($"{suspect} for {_killZone.Strikes} consecutive polls");
    }

    private static bool HasReachableFloor(Vector3 centre)
    {
        // Floor is reachable when any NavMesh point lies within 1.5 m of the cart centre, in any
        // area.
        return NavMesh.SamplePosition(centre, out _, 1.5f, NavMesh.AllAreas);
    }

    private bool TryFindContainingOutOfBoundsTrigger(Vector3 centre, out string triggerName)
    {
        triggerName = null;
        // The rejected-collider cache is cleared when it grows past MaxRejectedKillZoneColliders,
        // so it cannot grow without limit.
        if (_rejectedKillZoneColliders.Count > MaxRejectedKillZoneColliders) _rejectedKillZoneColliders.Clear();
        // A 0.1 m sphere that also reports triggers finds what the centre point is inside; hits
        // beyond the length of the shared s_killZoneHits buffer are dropped.
        int count = Physics.OverlapSphereNonAlloc(centre, 0.1f, s_killZoneHits, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var collider = s_killZoneHits[i];
            // The cart's own colliders and those of its children are skipped.
            if (collider == null || collider.transform == transform || collider.transform.IsChildOf(transform)) continue;
            int id = collider.GetInstanceID();
            if (_rejectedKillZoneColliders.Contains(id)) continue;
            var trigger = collider.GetComponent<OutOfBoundsTrigger>() ?? collider.GetComponentInParent<OutOfBoundsTrigger>();
            // A collider counts when it or a parent has OutOfBoundsTrigger, or when its name
            // contains OutOfBounds in any case. Others are cached by instance id so later polls
            // skip the component lookups.
            if (trigger == null &&
                collider.name.IndexOf("OutOfBounds", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                collider.gameObject.name.IndexOf("OutOfBounds", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                _rejectedKillZoneColliders.Add(id);
                continue;
            }
            triggerName = trigger != null ? trigger.name : collider.name;
            return true;
        }
        return false;
    }

    private float ResolveKillFallY()
    {
        // After _killZone reports the threshold resolved, the stored value is returned without
        // recomputing.
        if (_killZone.FallThresholdResolved) return _killZone.FallThresholdY;
        // Starts from the cart's Y and lowers it to the lowest of the ship spawn, player spawns,
        // entrance points and nearest NavMesh point within 6 m. With the cart at 10, a spawn at 2
        // and an entrance at -5, the lowest known Y is -5.
        float lowestKnownY = transform.position.y;
        var sor = StartOfRound.Instance;
        if (sor != null)
        {
            if (sor.outsideShipSpawnPosition != null) lowestKnownY = Mathf.Min(lowestKnownY, sor.outsideShipSpawnPosition.position.y);
            if (sor.playerSpawnPositions != null)
            {
                for (int i = 0; i < sor.playerSpawnPositions.Length; i++)
                {
                    var spawn = sor.playerSpawnPositions[i];
                    if (spawn != null) lowestKnownY = Mathf.Min(lowestKnownY, spawn.position.y);
                }
            }
        }

        foreach (var target in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (target == null) continue;
            var point = target.entrancePoint != null ? target.entrancePoint : target.transform;
            if (point != null) lowestKnownY = Mathf.Min(lowestKnownY, point.position.y);
        }

        if (NavMesh.SamplePosition(transform.position, out var navHit, 6f, NavMesh.AllAreas))
            lowestKnownY = Mathf.Min(lowestKnownY, navHit.position.y);
        float lowestOfRound = lowestKnownY;
        // _killZone turns the lowest known Y and the KillFallBelowLowestKnownY margin into the
        // threshold that is stored and returned.
        float threshold = _killZone.ResolveFallThreshold(lowestKnownY, KillFallBelowLowestKnownY);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.Fail] Kill fall fallback resolved: lowestKnownY={lowestOfRound:0.##}, " +
            $"thresholdY={threshold:0.##}, margin={KillFallBelowLowestKnownY:0.#}m.");
        return threshold;
    }

    private void FailPayloadServer(string reason)
    {
        // Setting _killZoneFailed first makes this run once even if called again in the same
        // frame.
        if (!IsServer || _killZoneFailed || _delivered.Value || _failed.Value || RoundIsOver() || !PayloadContract.IsActiveContractCart(this)) return;
        _killZoneFailed = true;
        // Marking delivery as started also makes RequestAttachServerRpc refuse new grabs.
        _deliveryStarted = true;
        ReleaseNpcPusherServer(BlacksiteReleaseCause.Cleanup);
        if (IsAttached) DetachServer("payload failed");
        PayloadContract.NotifyFailed(this, reason);
        // The replicated flag is set after the contract is told, and its change drives
        // OnFailedChanged on every peer.
        _failed.Value = true;
        ShowPayloadTipClientRpc("Payload lost", "Contract failed: the cart fell out of bounds.", true);
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload.Fail] Payload contract failed: {reason}.");
    }

    /// <summary>
    /// NPC, local and remote pushes run in this order; the pocket is resolved only when this client
    /// is not pushing.
    /// </summary>
    private void LateUpdate()
    {
        ApplyNpcPushLate();
        ApplyLocalPushLate();
        _remotePush.LateApply(this);
        if (!_localPushActive) ResolvePocket();
    }

    private void ApplyLocalPushLate()
    {
        if (!_localPushActive) return;
        var player = LocalPlayer();
        if (!CanContinueLocalPush(player))
        {
            EndLocalPush();
            return;
        }

        // The release key is honoured only after more than UnstickProbeMetres has passed on
        // Time.time since _attachTime, and only when ShouldDetachFromReleaseKey agrees; detach
        // goes through the server.
        if (Time.time - _attachTime > UnstickProbeMetres && WasInteractPressedThisFrame() && ShouldDetachFromReleaseKey(player))
        {
            RequestDetachServerRpc();
            return;
        }

        UpdateLocalCartInput(player);
        UpdateLocalCartHop(player);
        _localHeldItem.Refresh(player);

        var visor = player.localVisor;
        var target = player.localVisorTargetPoint;
        // The visor counts as settled within 1 cm of its target (squared distance under 0.0001).
        // Its rotation relative to the target is captured before steering moves the player.
        bool visorSettled = visor != null && target != null
            && (visor.position - target.position).sqrMagnitude < 0.0001f;
        Quaternion visorRelativeRotation = visorSettled
            ? Quaternion.Inverse(target.rotation) * visor.rotation
            : default;

        FollowCartHandleLocal(player);
        PayloadPushPatches.ApplyPayloadSteering(player);

        // Re-seat a settled visor after steering so it keeps its relative rotation.
        if (visorSettled)
        {
            visor.SetPositionAndRotation(target.position, target.rotation * visorRelativeRotation);
        }

        // Once the push has settled for the counted late updates, the push view arms take over.
        if (_pushSettleLateUpdates > 0 && --_pushSettleLateUpdates == 0)
        {
            _pushViewArms.Take(player);
        }
        _thirdPersonView.LateApply(player);
        RefreshViewControlTip();
        ApplyPushPoseLate(player);
        // Two-anchor grip solve against the cart's left and right grip anchors, after the pose.
        _pushViewArms.LateApply(
            player, _thirdPersonView.IsApplied,
            _leftGripAnchor, _rightGripAnchor);
        // Walking speed is zeroed each late update while pushing, so the player's own movement
        // input does not move them away from the cart.
        player.movementSpeed = 0f;
    }

    // ------------------------------------------------------------------
    // Server configuration.
    // ------------------------------------------------------------------

    internal void ConfigureServer(int cargoValue)
    {
        // Server only; the replicated values set here reach the clients.
        if (!IsServer) return;
        _attachedClientId.Value = NoPlayer;
        _outside.Value = false;
        // A fresh day resolves a fresh NPC leg; publish it as unknown so a client never prices
        // yesterday's pusher state against today's cart.
        _npcLeg = default;
        _npcLegPublished = false;
        _delivered.Value = false;
        _failed.Value = false;
        _located.Value = false;
        // Cargo value is never negative: -50 becomes 0.
        _cargoValue.Value = Mathf.Max(0, cargoValue);
        _killZoneFailed = false;
        // Fresh round: a grace window carried from the last day is gone, so the watchdog
        // starts dormant again.
        _killZone.ResetForNewRound();
        _killZoneLedgeLoggedId = null;
        _rejectedKillZoneColliders.Clear();
        // Motion is reset before _deliveryStarted is cleared, so a grab can only happen on a cart
        // at rest.
        ResetCartMotion();
        _deliveryStarted = false;
        _magnetAttachHost = null;
        _magnetDockRetryIn = 0f;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] Cart configured (cargoValue={_cargoValue.Value}).");
    }

    internal void BeginDeliveryServer()
    {
        // A second call after delivery does nothing, so pilot times are published and the contract
        // told only once.
        if (!IsServer || _delivered.Value || PayloadContract.IsFailed) return;
        _delivered.Value = true;
        PublishSuccessfulPilotTimesServer();
        PayloadContract.NotifyDelivered(this);
    }

    private void PublishSuccessfulPilotTimesServer()
    {
        // Each client with a positive accumulated time is recorded in round stats on the server
        // and broadcast with this cart's network id; zero or negative totals are skipped.
        foreach (var kv in _serverPilotSeconds)
        {
            float seconds = Mathf.Max(0f, kv.Value);
            if (seconds <= 0f) continue;
            MoonContractRoundStats.RecordPayloadPilotSeconds(PlayerLookup.ByActualClientId(kv.Key), seconds);
            PublishPayloadPilotTimeClientRpc(kv.Key, NetworkObjectId, seconds);
        }
    }

    [ClientRpc]
    private void PublishPayloadPilotTimeClientRpc(ulong playerClientId, ulong cartNetworkId, float seconds)
    {
        // Skipped when the local NetworkManager is missing or no longer listening, as in every
        // client RPC here.
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        ContractProgressionEvents.PublishPayloadPilotSeconds(playerClientId, cartNetworkId, seconds);
    }

    // ------------------------------------------------------------------
    // Client grab / release. The server validates and publishes who currently owns the cart.
    // ------------------------------------------------------------------

    internal void OnHandleInteract(PlayerControllerB player)
    {
        // Only the local player's own interaction counts. A free cart is grabbed, the current
        // pusher releases, and anyone else gets nothing.
        var local = LocalPlayer();
        if (player == null || local == null || player != local || IsDelivered || IsFailed) return;
        if (!IsAttached)
        {
            RequestAttachServerRpc();
            return;
        }

        if (_attachedClientId.Value == local.actualClientId)
        {
            RequestDetachServerRpc();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestAttachServerRpc(ServerRpcParams rpcParams = default)
    {
        if (!IsServer || IsAttached || IsNpcAttached || _delivered.Value || _failed.Value || PayloadContract.IsFailed) return;
        // The pusher's id comes from the RPC sender, not from a parameter, so a client can only
        // grab for itself.
        ulong clientId = rpcParams.Receive.SenderClientId;
        var player = PlayerLookup.ByActualClientId(clientId);
        if (player == null) return;

        // The pusher must be within grab range of the handle (or the cart when it has none).
        var pickPoint = _handleGrab != null ? _handleGrab.position : transform.position;
        // For example, a player 3.2 m from the handle is refused.
        if (Vector3.Distance(player.transform.position, pickPoint) > 3f) return;

        // The ordinary grab is refused while the cart is on the Blacksite cable or held by a
        // magnet attach host.
        if (IsOnBlacksiteCable || _magnetAttachHost != null) return;
        // A Blacksite magnet hold by a player is released before the later checks, so it ends even
        // if the grab is then refused.
        if (_blacksiteMagnetOwner.Value != NoPlayer) ReleaseBlacksiteMagnetServer();
        if (_deliveryStarted || !CanGrabMotionServer()) return;

        // Drive input is cleared before the new pusher is published, so the old pusher's input
        // never steers for the new one.
        ResetDriveInput();
        _attachedClientId.Value = clientId;
        // The first successful grab marks the cart as located.
        if (!_located.Value)
        {
            _located.Value = true;
        }
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] Cart grabbed by client {clientId}.");
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestDetachServerRpc(ServerRpcParams rpcParams = default)
    {
        if (!IsServer) return;
        // Only the current pusher may detach; requests from anyone else are ignored.
        if (_attachedClientId.Value != rpcParams.Receive.SenderClientId) return;
        DetachServer("pusher let go");
    }

    internal void RequestDetach() => RequestDetachServerRpc();

    internal void RequestPayloadClang(Vector3 position, int force)
    {
        // Louder hits clang louder: force below 1 counts as 1, and each unit adds 0.08 to
        // NpcUphillMinimumSpeedMultiplier, clamped to 0 to 1. Force 5 adds 0.4 to the base.
        float volume = Mathf.Clamp01(NpcUphillMinimumSpeedMultiplier + Mathf.Max(1, force) * 0.08f);
        // Pitch is chosen once by the requester and sent along, so every peer hears the same
        // pitch.
        float pitch = Random.Range(0.86f, 1.08f);
        // The server broadcasts directly; a client asks the server, which broadcasts to all peers
        // including the requester.
        if (IsServer)
        {
            PlayPayloadClangClientRpc(position, volume, pitch);
            return;
        }

        RequestPayloadClangServerRpc(position, volume, pitch);
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestPayloadClangServerRpc(Vector3 position, float volume, float pitch, ServerRpcParams rpcParams = default)
    {
        if (!IsServer) return;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.Hit] Server broadcasting payload clang from client={rpcParams.Receive.SenderClientId}, " +
            $"position={position}, volume={volume:0.##}, pitch={pitch:0.##}.");
        PlayPayloadClangClientRpc(position, volume, pitch);
    }

    [ClientRpc]
    private void PlayPayloadClangClientRpc(Vector3 position, float volume, float pitch)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        PayloadCartAudio.PlayShovelClangAt(position, volume, pitch);
    }

    [ClientRpc]
    private void PlayPayloadMagnetEngageClientRpc(Vector3 position)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        PayloadCartAudio.PlayMagnetEngageAt(position);
    }

    [ClientRpc]
    private void PlayPayloadMagnetClangClientRpc(Vector3 position, float volume, float pitch)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        PayloadCartAudio.PlayMagnetClangAt(position, volume, pitch);
    }

    [ClientRpc]
    private void PlayPayloadMagnetConnectClientRpc(Vector3 position)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        PayloadCartAudio.PlayMagnetConnectAt(position);
    }
}
