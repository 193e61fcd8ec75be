/*
 * Drives a networked payload cart from its pusher's input and docks it onto magnet plates. The
 * local pusher samples move input at most every 0.05 s and sends it to the server, which keeps the
 * clamped values with a timestamp. Each server physics step clears the drive command, lets the
 * haul updates refill it, and then runs the cart motor. A hop begins when the pusher starts
 * jumping. The server moves it from Armed to Following to Falling to Idle inside 1.5 s windows,
 * while a remote pusher predicts the same lift locally. Magnet docking first turns the cart into
 * line and then moves it to a standoff point and onto the plate.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload;

public partial class PayloadCartController : NetworkBehaviour
{
    /// <summary>
    /// Runs on every client; the null-conditional skips the tip when no HUD instance exists yet.
    /// </summary>
    [ClientRpc]
    private void ShowPayloadTipClientRpc(string title, string body, bool warning)
    {
        HUDManager.Instance?.DisplayTip(title, body, warning);
    }

    private void EnsureGripAnchors()
    {
        // Grip anchors hang under the handle marker when it was found, else under the cart root.
        // They sit 0.25 m either side on local X.
        var parent = _handleGrab != null ? _handleGrab : transform;
        _leftGripAnchor = EnsureGripAnchor(_leftGripAnchor, parent, "PayloadPush_LeftGripAnchor", -0.25f);
        _rightGripAnchor = EnsureGripAnchor(_rightGripAnchor, parent, "PayloadPush_RightGripAnchor", 0.25f);
    }

    /// <summary>
    /// Keeps an anchor that is already parented correctly. Otherwise it reuses a child with the
    /// same name before creating one, so repeated calls never stack duplicates. The local pose is
    /// rewritten on every call. With no parent the current anchor is returned untouched.
    /// </summary>
    private static Transform EnsureGripAnchor(Transform current, Transform parent, string name, float localX)
    {
        if (parent == null) return current;
        if (current == null || current.parent != parent)
        {
            var existing = parent.Find(name);
            current = existing != null ? existing : new GameObject(name).transform;
            current.SetParent(parent, false);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] Created/resolved grip anchor '{name}' under '{parent.name}'.");
        }
        current.localPosition = new Vector3(localX, 0f, 0f);
        current.localRotation = Quaternion.identity;
        current.localScale = Vector3.one;
        return current;
    }

    internal static bool IsLocalPlayerPushingPayload(PlayerControllerB player)
    {
        var cart = LocalAttachedCart;
        // Only the local player counts, and only while the locally attached cart has an active
        // push that CanContinueLocalPush still allows.
        if (cart == null || !cart._localPushActive || player == null) return false;
        var local = LocalPlayer();
        return player == local && cart.CanContinueLocalPush(local);
    }

    internal static bool TryGetLocalPushView(PlayerControllerB player, out bool firstPerson)
    {
        var cart = LocalAttachedCart;
        // Matches by reference against the player recorded for the local push, not merely any
        // local player.
        var pushing = cart is not null && cart._localPushActive && player is not null && ReferenceEquals(player, cart._localPushPlayer);
        // First person means pushing while the third-person view is not applied.
        firstPerson = pushing && !cart._thirdPersonView.IsApplied;
        return pushing;
    }

    private void BuildHandleInteractable()
    {
        var target = _handleGrab != null ? _handleGrab : transform;

        // Reuses an interactable already on the handle target and adds one only if absent. Build
        // runs either way, so it is rebound to this cart.
        _handleInteractable = target.GetComponent<PayloadHandleInteractable>();
        if (_handleInteractable == null)
        {
            _handleInteractable = target.gameObject.AddComponent<PayloadHandleInteractable>();
        }

        _handleInteractable.Build(this);
    }

    // ---------------------------------------------------------

    private void ApplyVisualScale()
    {
        var visual = transform.Find("PayloadCart_Visual");
        // Falls back to the first child when no child has the visual's name.
        if (visual == null && transform.childCount > 0) visual = transform.GetChild(0);
        if (visual != null) visual.localScale = Vector3.one * VisualScale;
    }

    private void SetCartColliderEnabled(bool enabled)
    {
        var box = GetComponent<BoxCollider>();
        if (box != null) box.enabled = enabled;
    }

    /// <summary>
    /// Prefers the network manager's local controller and falls back to the round's, else returns
    /// null.
    /// </summary>
    private static PlayerControllerB LocalPlayer()
        => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
            ? GameNetworkManager.Instance.localPlayerController
            : StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

    // ---------------------------------------------------------
    // Marker discovery (Unity hierarchy lookup only - no custom math)
    // ---------------------------------------------------------

    private void ResolveMarkers()
    {
        // A missing marker only logs a warning, so later code falls back to the cart root wherever
        // these are null.
        _handleGrab = PayloadThirdPersonView.FindChildDeep(transform, HandleGrabChildName);
        _magnetPoint = PayloadThirdPersonView.FindChildDeep(transform, MagnetPointChildName);

        if (_handleGrab == null)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload] Cart '{name}' is missing a '{HandleGrabChildName}' child transform.");
        }
        if (_magnetPoint == null)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload] Cart '{name}' is missing a '{MagnetPointChildName}' child transform.");
        }
    }

    private void BeginMagnetDock(Pose dock)
    {
        // Root offset from the magnet point in cart-local space, so root = magnetPoint + rotation
        // * arm for any rotation.
        _magnetDockArm = Quaternion.Inverse(transform.rotation) * (transform.position - MagnetPoint.position);
        // Picks the root rotation that makes the magnet point's own rotation equal the dock's,
        // given its fixed local rotation on the cart.
        _magnetDockRotation = dock.rotation * Quaternion.Inverse(Quaternion.Inverse(transform.rotation) * MagnetPoint.rotation);
        _magnetDockPlate = dock.position;
        // The standoff lies 0.6 m back from the plate along the dock's forward axis.
        _magnetDockStandoffPoint = dock.position - (dock.rotation * Vector3.forward) * 0.6f;
        _magnetDockSpeed = 0f;
        _magnetDockStalledFor = 0f;
        // Infinite bests make the first step always count as progress.
        _magnetDockBestRemaining = _magnetDockBestAngle = float.PositiveInfinity;
    }

    private MagnetDockStep StepMagnetDock(float dt)
    {
        var start = transform.position;
        // Turns first, at up to 240°/s (4.8° at dt = 0.02), and may stop short when the turn is
        // blocked.
        var current = ResolveDockTurn(ref start, transform.rotation, Quaternion.RotateTowards(transform.rotation, _magnetDockRotation, 240f * dt));
        var angle = Quaternion.Angle(current, _magnetDockRotation);
        // Translation aims at the plate only once the turn is within 0.5°; until then it heads for
        // the standoff.
        var docked = angle <= 0.5f;
        var target = docked ? _magnetDockPlate : _magnetDockStandoffPoint;
        // Before docking, the 0.6 m standoff-to-plate leg is added to the distance used for easing
        // and stall checks.
        var overshoot = docked ? 0f : 0.6f;
        // Back-computes the magnet point from the turned pose, since ResolveDockTurn may have
        // moved the root.
        var origin = start - current * _magnetDockArm;
        var remaining = Vector3.Distance(origin, target);
        var next = start;
        if (remaining > 0f)
        {
            _magnetDockSpeed = PayloadCartMotionMath.EasedSpeed(_magnetDockSpeed, remaining + overshoot, 6f, 16f, 0.5f, dt);
            // Scales the step so it never passes the target. At 2 m remaining and speed*dt = 0.1,
            // it moves 0.1 m; at 0.05 m remaining, it moves 0.05 m.
            var translation = (target - origin) * (Mathf.Min(_magnetDockSpeed * dt, remaining) / remaining);
            next = SweepMotion(start, translation, current);
            // When the sweep clipped the move, speed is reset from the distance actually
            // travelled, so easing resumes from real motion.
            if ((next - (start + translation)).sqrMagnitude > 1e-08f)
                _magnetDockSpeed = Vector3.Distance(next, start) / Mathf.Max(SweepMinimumMetres, dt);
        }
        else _magnetDockSpeed = 0f;
        transform.SetPositionAndRotation(next, current);
        origin = next - current * _magnetDockArm;
        // Within 1 cm of the plate, the cart snaps exactly onto the dock pose.
        if (docked && Vector3.Distance(origin, _magnetDockPlate) <= 0.01f)
        {
            transform.SetPositionAndRotation(_magnetDockPlate + _magnetDockRotation * _magnetDockArm, _magnetDockRotation);
            return MagnetDockStep.Docked;
        }
        var blockedRemaining = Vector3.Distance(origin, target) + overshoot;
        // Progress means 1 cm less distance or 0.5° less angle than the best so far. Without it
        // the stall timer runs, and 1.5 s without progress reports Stalled.
        if (blockedRemaining < _magnetDockBestRemaining - 0.01f || angle < _magnetDockBestAngle - 0.5f)
        { _magnetDockBestRemaining = Mathf.Min(_magnetDockBestRemaining, blockedRemaining); _magnetDockBestAngle = Mathf.Min(_magnetDockBestAngle, angle); _magnetDockStalledFor = 0f; }
        else _magnetDockStalledFor += dt;
        return _magnetDockStalledFor >= 1.5f ? MagnetDockStep.Stalled : MagnetDockStep.Moving;
    }

    private Quaternion ResolveDockTurn(ref Vector3 position, Quaternion from, Quaternion to)
    {
        // The magnet point is held fixed, so the cart swings about it.
        var origin = position - from * _magnetDockArm;
        // Splits the turn into slices of at most 2°: a 4.8° turn becomes ceil(2.4) = 3 slices of
        // 1.6°. A zero turn still makes one slice.
        var steps = Mathf.Max(1, Mathf.CeilToInt(Quaternion.Angle(from, to) / 2f));
        var accepted = from;
        for (var step = 1; step <= steps; step++)
        {
            var candidate = Quaternion.Slerp(from, to, (float)step / steps);
            var candidateOrigin = origin + candidate * _magnetDockArm;
            // Stops at the first blocked slice, keeping the last clear pose and its root position.
            if (!MotionPoseClear(candidateOrigin, candidate))
                break;
            accepted = candidate;
            position = candidateOrigin;
        }
        return accepted;
    }

    // ---------------------------------------------------------
    // Server pusher grip and server-authoritative car driving
    // ---------------------------------------------------------

    internal Vector3 DriverHandlePosition
        => transform.position + Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Vector3.forward * FollowDistance - Vector3.up * 0.1f;


    private void ResetDriveInput()
    {
        _driveForward = _driveSteer = 0f;
        // A receive time of -10 makes held input stale for the 0.35 s freshness check, and a
        // lost-handle time of -1 means the handle is held.
        _driveReceivedAt = -10f;
        _nextDriveSendAt = 0f;
        _driverLostHandleAt = -1f;
        if (_hopPhase != CartHopPhase.Idle)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: ended by a drive reset in phase {_hopPhase} after {_hopSeconds:0.##}s.");
            // Ending a Following hop drops any upward velocity, so the cart does not keep rising.
            if (_hopPhase == CartHopPhase.Following)
                _motionVelocity.y = Mathf.Min(_motionVelocity.y, 0f);
        }
        _hopPhase = CartHopPhase.Idle;
        _hopTakeoffCaptured = _hopPusherSampled = false;
        _unstickStalledFor = 0f;
        _unstickRefusalLogged = false;
    }

    private void ResetCartMotion()
    {
        // Clears every motion state before the input and hop state via ResetDriveInput.
        _motionVelocity = Vector3.zero;
        _magnetPullSpeed = 0f;
        _driveCarrySpeed = 0f;
        _motionGrounded = false;
        _motionInitialized = false;
        ResetDriveInput();
    }

    private bool CanGrabMotionServer()
    {
        // A grab is allowed only below 2.5 m/s and when sampled ground passes CanGround with the
        // support raised by 0.1 m.
        if (_motionVelocity.magnitude >= 2.5f) return false;
        return PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState, out var ground)
               && PayloadCartMotionMath.CanGround(ground.FreshMask, transform.position.y, ground.SupportY + 0.1f, true);
    }

    // ---------------------------------------------------------
    // Cart-owned input: the wheel steers whoever pushes it (server-validated), and the hop button
    // briefly lifts the cart while its pusher hops, and drags it along while they fly.
    // ---------------------------------------------------------

    private void UpdateLocalCartInput(PlayerControllerB player)
    {
        // Unscaled time throttles sends to at most one every 0.05 s, about 20 per second.
        if (Time.unscaledTime < _nextDriveSendAt) return;
        _nextDriveSendAt = Time.unscaledTime + 0.05f;
        bool inputLocked = player.isPlayerDead || player.inSpecialMenu || player.disableMoveInput
                           || player.inSpecialInteractAnimation || player.isClimbingLadder
                           || player.quickMenuManager != null && player.quickMenuManager.isMenuOpen;
        // Locked states send zero rather than skipping, so the server's held input is overwritten
        // with no movement.
        var move = inputLocked || MoveAction == null ? Vector2.zero : MoveAction.ReadValue<Vector2>();
        // Stick Y is forward and X is steer.
        SubmitCartDriveServerRpc(move.y, move.x);
    }
    /// <summary>
    /// Resolved once and cached in the static field.
    /// </summary>
    private static UnityEngine.InputSystem.InputAction MoveAction
        => s_moveAction ?? (s_moveAction = ZENRIRIXCore.Bindings.BindingLabel.Vanilla("Move"));

    [ServerRpc(RequireOwnership = false)]
    private void SubmitCartDriveServerRpc(float forward, float steer, ServerRpcParams rpcParams = default)
    {
        // Input is dropped unless the network is listening, this is the server, a pusher is
        // attached and is the sender, and both values are finite.
        if (base.NetworkManager is not { IsListening: true } || (!base.IsServer
            || !IsAttached || rpcParams.Receive.SenderClientId != AttachedClientId
            || !PayloadCartMotionMath.IsFinite(forward)
            || !PayloadCartMotionMath.IsFinite(steer))) return;
        _driveForward = Mathf.Clamp(forward, -1f, 1f);
        _driveSteer = Mathf.Clamp(steer, -1f, 1f);
        // Timestamp read by the 0.35 s staleness check in UpdatePlayerDriveServer.
        _driveReceivedAt = Time.unscaledTime;
    }

    private void UpdateLocalCartHop(PlayerControllerB player)
    {
        var jumping = player.isJumping;
        // Reacts only on the rising edge of the jump flag.
        if (jumping && !_localPusherWasJumping)
        {
            // The host runs the server hop itself, so only a remote client records takeoff heights
            // for local prediction.
            var prediction = !base.IsServer;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: requesting a hop (client={AttachedClientId}, predict={prediction}).");
            RequestCartHopServerRpc();
            if (prediction)
            {
                _ownerHopPlayer = player;
                _ownerHopRootTakeoffY = transform.position.y;
                _ownerHopPusherTakeoffY = player.transform.position.y;
                _ownerHopStartedAt = Time.unscaledTime;
                _ownerHopRose = false;
            }
        }
        _localPusherWasJumping = jumping;
        TickOwnerHopPrediction(player);
    }

    // Bounded two ways: a set that outlived its pusher's detach, or their flight, must not drag the cart
    // indefinitely. The server holds the same envelope, so neither can stretch the other's window.
    private void TickOwnerHopPrediction(PlayerControllerB player)
    {
        if (_ownerHopPlayer == null) return;
        // The prediction ends for another player, a dead player, or after 1.5 s, the same window
        // the server uses.
        if (_ownerHopPlayer != player || player.isPlayerDead || Time.unscaledTime - _ownerHopStartedAt > 1.5f)
        {
            ClearOwnerHopPrediction();
            return;
        }
        // The pusher counts as risen 0.1 m above takeoff. Falling back within that margin, or
        // landing after rising, ends the prediction.
        if (player.transform.position.y - _ownerHopPusherTakeoffY > 0.1f) _ownerHopRose = true;
        else if (_ownerHopRose)
        {
            ClearOwnerHopPrediction();
            return;
        }
        if (_ownerHopRose && player.thisController != null && player.thisController.enabled && player.thisController.isGrounded)
            ClearOwnerHopPrediction();
    }

    /// <summary>Owner-side hop drag, read by the sticky weld; zero when this client predicted nothing.</summary>
    internal bool TryGetOwnerHopLift(out float lift)
    {
        // Returns true whenever a prediction exists, even when the lift comes out zero.
        lift = 0f;
        if (_ownerHopPlayer == null) return false;
        var root = transform.position;
        // Lift is the follow height minus the current root height, capped at 3 m.
        lift = Mathf.Min(PayloadCartMotionMath.HopFollowRootY(_ownerHopRootTakeoffY, _ownerHopPusherTakeoffY, _ownerHopPlayer.transform.position.y, root.y) - root.y, 3f);
        // Sweeps the lift upward so it stops at geometry, and never goes negative.
        if (lift > 0f) lift = Mathf.Max(0f, SweepMotion(root, Vector3.up * lift, transform.rotation).y - root.y);
        return true;
    }

    internal void ClearOwnerHopPrediction()
    {
        _ownerHopPlayer = null;
        _ownerHopRose = false;
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestCartHopServerRpc(ServerRpcParams rpcParams = default)
    {
        if (base.NetworkManager is not { IsListening: true }
            || (!base.IsServer)) return;
        var sender = rpcParams.Receive.SenderClientId;
        // Checks run in order and only the first failing reason is logged.
        var refused = !IsAttached ? "no pusher is attached"
            : sender != AttachedClientId ? $"the sender is not the attached pusher (attached={AttachedClientId})"
            : !_motionGrounded ? "the cart is not on its wheels"
            : _hopPhase != CartHopPhase.Idle ? $"a hop is already in progress (phase={_hopPhase})"
            : null;
        if (refused != null)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: refused for client={sender}: {refused}.");
            return;
        }
        // Accepting only arms the hop; nothing lifts until StepCartHopPhase sees the pusher rise.
        _hopPhase = CartHopPhase.Armed;
        _hopSeconds = 0f;
        _hopTakeoffCaptured = false;
        _hopPeakRise = 0f;
        _hopOverheadLogged = false;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: accepted for client={sender}; armed until the pusher lifts off (window={1.5f}s).");
    }

    private bool StepCartHopPhase(float dt, float rootY, bool sampled, float seatY, out float followY, out bool graceExpired)
    {
        // followY stays negative infinity unless a follow height is computed. The return is true
        // while the hop controls this step.
        followY = float.NegativeInfinity;
        graceExpired = false;
        switch (_hopPhase)
        {
            case CartHopPhase.Armed:
                if (!_hopTakeoffCaptured)
                {
                    // No pusher sample means no takeoff reference: waiting for one would keep the window open forever.
                    if (!_hopPusherSampled)
                    {
                        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: ended before takeoff; the pusher was not sampled (client={AttachedClientId}).");
                        _hopPhase = CartHopPhase.Idle;
                        return false;
                    }
                    // Takeoff heights are captured once, on the first armed step that has a pusher
                    // sample.
                    _hopRootTakeoffY = rootY;
                    _hopPusherTakeoffY = _hopPusherY;
                    _hopTakeoffCaptured = true;
                }
                // Both readings must be current: following off a missed sample would chase a stale pusher height.
                if (_hopPusherSampled && sampled)
                {
                    followY = PayloadCartMotionMath.HopFollowRootY(_hopRootTakeoffY, _hopPusherTakeoffY, _hopPusherY, float.NegativeInfinity);
                    // Following starts only when the follow height clears the seat by more than
                    // 0.1 m.
                    if (followY > seatY + 0.1f)
                    {
                        _hopPhase = CartHopPhase.Following;
                        _hopSeconds = 0f;
                        return true;
                    }
                }
                _hopSeconds += dt;
                // Arming lapses after 1.5 s without liftoff.
                if (_hopSeconds >= 1.5f)
                {
                    ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: armed for {1.5f}s without the pusher lifting off; the hop ends (client={AttachedClientId}).");
                    _hopPhase = CartHopPhase.Idle;
                }
                return false;
            case CartHopPhase.Following:
                // Following ends when the sample is missing or the pusher is back within 0.1 m of
                // takeoff height.
                if (!_hopPusherSampled || _hopPusherY - _hopPusherTakeoffY <= 0.1f)
                {
                    _hopPhase = CartHopPhase.Falling;
                    _motionVelocity.y = Mathf.Min(_motionVelocity.y, 0f);
                    goto case CartHopPhase.Falling;
                }
                followY = PayloadCartMotionMath.HopFollowRootY(_hopRootTakeoffY, _hopPusherTakeoffY, _hopPusherY, float.NegativeInfinity);
                // Following falls through into Falling's timer, which restarted on entering
                // Following. Following and Falling therefore share one 1.5 s budget.
                goto case CartHopPhase.Falling;
            case CartHopPhase.Falling:
                _hopSeconds += dt;
                if (_hopSeconds < 1.5f) return true;
                _hopPhase = CartHopPhase.Idle;
                _motionVelocity.y = Mathf.Min(_motionVelocity.y, 0f);
                // Only this branch reports graceExpired, when the Falling window runs out.
                graceExpired = true;
                return false;
            default:
                return false;
        }
    }

    /// <summary>Whether support may be credited this step, hop- and own-rise-aware. Shared by both gates.</summary>
    private bool HopAllowsSupport(float followY, float seatY)
    {
        // While following, support counts only if the follow height is not above the seat by more
        // than 0.1 m. While falling, it counts only once the cart is not moving upward.
        if (_hopPhase == CartHopPhase.Following) return followY <= seatY + 0.1f;
        return _hopPhase != CartHopPhase.Falling || _motionVelocity.y <= 0f;
    }

    internal bool TryGetDriverHandleOffset(PlayerControllerB player, out Vector3 offset)
    {
        offset = DriverHandlePosition - player.transform.position;
        // Only horizontal distance counts, and the handle must be within 3 m.
        offset.y = 0f;
        return offset.sqrMagnitude <= 3f * 3f;
    }


    private void FollowCartHandleLocal(PlayerControllerB player)
    {
        if (player.thisController == null || !player.thisController.enabled || player.isPlayerDead || !TryGetDriverHandleOffset(player, out var offset)) return;
        // Closes in at up to 6 m/s and presses down by SweepMinimumMetres each call.
        player.thisController.Move(Vector3.ClampMagnitude(offset, 6f * Time.deltaTime) + Vector3.down * SweepMinimumMetres);
    }


    private void UpdatePlayerDriveServer(PlayerControllerB pusher)
    {
        var playerOffset = pusher.transform.position - DriverHandlePosition;
        var horizontal = Vector3.ProjectOnPlane(playerOffset, Vector3.up).magnitude;
        // Detaches the pusher beyond 2.5 m across, 3 m vertically, or on a ladder.
        if (horizontal > 2.5f || Mathf.Abs(playerOffset.y) > 3f || pusher.isClimbingLadder) { DetachServer(pusher.isClimbingLadder ? "pusher on a ladder" : $"pusher {horizontal:0.00}m across and {playerOffset.y:0.00}m up from the handle"); return; }

        // Marks a fresh pusher sample for the hop step; ResetMotorStepCommand clears it every
        // physics step.
        _hopPusherY = pusher.transform.position.y;
        _hopPusherSampled = true;
        // Beyond 0.65 m the handle counts as lost. No drive command is issued, and detach follows
        // once LostHandleGraceSeconds passes.
        if (horizontal > 0.65f)
        {
            if (_driverLostHandleAt < 0f) _driverLostHandleAt = Time.unscaledTime;
            if (Time.unscaledTime - _driverLostHandleAt > LostHandleGraceSeconds)
                DetachServer($"lost handle {horizontal:0.00}m for {Time.unscaledTime - _driverLostHandleAt:0.00}s");
            return;
        }

        _driverLostHandleAt = -1f;
        // Input older than 0.35 s leaves this step without a drive request.
        if (Time.unscaledTime - _driveReceivedAt > 0.35f) return;
        _driveRequested = true;
        _driveTargetSpeed = PayloadCartMotionMath.PlayerTargetSpeed(_driveForward, RiskSettings.PushSpeedMultiplier.Value, RiskSettings.ReverseInputMultiplier.Value);
        var planarResolved = new Vector2(_motionVelocity.x, _motionVelocity.z).magnitude;
        // Turn rate rises from 30°/s at rest to the full rate at 1.5 m/s planar speed. At 0.75 m/s
        // it is halfway between them.
        _driveTurnRate = Mathf.Lerp(30f, CartTurnRateDegreesPerSecond, Mathf.Clamp01(planarResolved / 1.5f));
        // The target yaw advances by one fixed step of steering: steer * rate * fixedDeltaTime.
        _driveTargetYaw = transform.eulerAngles.y + _driveSteer * _driveTurnRate * Time.fixedDeltaTime;
    }

    private void ResetMotorStepCommand()
    {
        // The drive and hop sample start each step empty, so only this step's haul updates can set
        // them.
        _driveRequested = false;
        _driveTargetSpeed = 0f;
        _driveTargetYaw = transform.eulerAngles.y;
        _driveTurnRate = CartTurnRateDegreesPerSecond;
        _hopPusherSampled = false;
    }

    private void FixedUpdate()
    {
        // Motion is simulated on the server only, and only after spawn.
        if (!base.IsServer || !base.IsSpawned) return;
        // Each step re-declares the intake; nothing carries over from the step before.
        _magnetPull = Vector3.zero;
        StepServerMotion();
    }

    private void StepServerMotion()
    {
        // The blacksite magnet and magnet docking take over the step ahead of any other motion.
        if (TickBlacksiteMagnet()) return;
        if (_magnetAttachHost != null) { DockOntoMagnetServer(); return; }
        // After delivery or failure, the NPC pusher is released and motion stops.
        if (_deliveryStarted || IsDelivered || IsFailed || PayloadContract.IsFailed)
        {
            if (IsNpcAttached) ReleaseNpcPusherServer(IsDelivered ? BlacksiteReleaseCause.Delivered : BlacksiteReleaseCause.HolderLost);
            _motionVelocity = Vector3.zero;
            return;
        }

        // Skips the step while an attached NPC's elevator frame is the current frame or the one
        // before.
        if (IsNpcAttached && Time.frameCount - _npcElevatorFrame <= 1) return;
        // Pushes moved transforms into physics so this step's queries see them.
        Physics.SyncTransforms();
        // The command is cleared before the haul updates, which may refill it.
        ResetMotorStepCommand();
        UpdateServerHaul();
        UpdateNpcHaul();

        // The track magnet runs before the cart motor so the cart body is already pulled
        // toward the lift this same physics step - no visible lag between attach and motion.
        if (TickShipMagnetServer()) return;

        // The motor runs last and uses the command the haul updates built.
        StepCartMotion(Time.fixedDeltaTime);
        StepNpcOperatorServer();
    }
}
