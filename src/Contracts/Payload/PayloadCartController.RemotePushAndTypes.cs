/*
 * Drives how a remote player pushing the payload cart looks on this observer's machine. Begin arms
 * a client id, and LateApply runs every frame after that. It resolves that player, hides their
 * held item, fits a body rig to the cart's grip anchors, and drives the body animator from speed
 * measured from the player's position changes. Stop and Reset undo everything that was applied:
 * the reach shift, the hidden item meshes, the locomotion parameters, the animator speed and the
 * body claim. The file also declares the small enums and the search-node struct the controller
 * uses.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using ZENRIRIXCore;
using ZENRIRIXCore.Players;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace TelviVia.Contracts.Payload
{
    public partial class PayloadCartController : NetworkBehaviour
    {
        private sealed class RemotePushPresentation
        {
            /// <summary>
            /// Seconds after Begin before a single warning is logged that the armed player still
            /// cannot be resolved.
            /// </summary>
            private const float PendingResolveWarnSeconds = 3f;

            /// <summary>
            /// Compared against NoPlayer throughout to decide whether any pusher is armed.
            /// </summary>
            private ulong _clientId = ulong.MaxValue;

            private PlayerControllerB _player;

            /// <summary>
            /// True only when TryClaim succeeded, so Reset releases a claim only if this instance
            /// actually holds one.
            /// </summary>
            private bool _bodyClaimed;

            /// <summary>
            /// Set the first time the resolved player passes every validity check. It gates the
            /// one-time body claim, and it decides whether a target that later becomes invalid
            /// triggers Stop.
            /// </summary>
            private bool _presentationStarted;

            private PayloadPushBodyRig _rig;

            private Animator _bodyAnimator;

            private bool _bodyAnimatorHasLocomotion;

            /// <summary>
            /// Animator speed captured when the animator is resolved, because
            /// ApplyObservedLocomotion overwrites it every frame and Reset must put it back.
            /// </summary>
            private float _savedBodyAnimatorSpeed = 1f;

            /// <summary>
            /// Exponentially smoothed horizontal speed in units per second; the forward field below
            /// is the same speed projected onto the push direction.
            /// </summary>
            private float _smoothedSpeed;

            private float _smoothedForwardSpeed;

            /// <summary>
            /// Previous pelvis-fit result, fed back into ResolvePushPelvisFitWalking on the next
            /// frame.
            /// </summary>
            private bool _pelvisFitWalking;

            private Vector3 _lastPosition;

            /// <summary>
            /// Cleared when the rig is rebuilt, so the first measured frame reports zero speed
            /// instead of a jump from a stale position.
            /// </summary>
            private bool _lastPositionValid;

            private float _beginTime;

            private bool _resolveWarned;

            private bool _poseStartLogged;

            private readonly HeldItemHider _heldItem = new HeldItemHider();

            private readonly PayloadPushLocomotion.SecondaryFlags _bodySecondary = new PayloadPushLocomotion.SecondaryFlags();

            internal ulong ClientId => _clientId;

            /// <summary>
            /// Switching to a different player stops the old one first, which releases its claim
            /// and visuals. Re-arming the same id keeps the rig and claim and only restarts the
            /// warning clock and the one-shot log flags.
            /// </summary>
            internal void Begin(ulong clientId)
            {
                if (_clientId != NoPlayer && _clientId != clientId)
                {
                    Stop("pusher handed the cart to another player");
                }
                _clientId = clientId;
                _beginTime = Time.time;
                _resolveWarned = false;
                _poseStartLogged = false;
                ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts.Payload] Remote push presentation armed for playerClientId={0}.", clientId));
            }

            /// <summary>
            /// Logs only when a player was armed, but Reset runs either way so leftover state is
            /// always cleared.
            /// </summary>
            internal void Stop(string reason)
            {
                if (_clientId == NoPlayer)
                {
                    Reset();
                    return;
                }
                ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts.Payload] Remote push presentation stopped for playerClientId={0} ({1}).", _clientId, reason));
                Reset();
            }

            /// <summary>
            /// Visuals are restored before the references are dropped. The player is captured first
            /// because the claim release needs it after _player is nulled.
            /// </summary>
            private void Reset()
            {
                _rig?.ReleaseReachShift();
                _heldItem.Release();
                if (_bodyAnimator != null)
                {
                    PayloadPushLocomotion.Clear(_bodyAnimator, _bodyAnimatorHasLocomotion, _bodySecondary);
                    _bodyAnimator.speed = _savedBodyAnimatorSpeed;
                }
                PlayerControllerB releasedPlayer = _player;
                _clientId = NoPlayer;
                _player = null;
                _rig = null;
                _bodyAnimator = null;
                _presentationStarted = false;
                if (_bodyClaimed)
                {
                    _bodyClaimed = false;
                    PayloadArmoryBodyClaim.Release(releasedPlayer);
                }
            }

            /// <summary>
            /// Per-frame entry point. It returns early while nothing is armed or the player cannot
            /// be resolved or validated. Grip anchors are ensured before ApplyLate because that
            /// call reads them.
            /// </summary>
            internal void LateApply(PayloadCartController cart)
            {
                if (_clientId == NoPlayer || cart == null)
                {
                    return;
                }
                if (!TryResolvePlayer())
                {
                    return;
                }
                _heldItem.Refresh(_player);
                cart.EnsureGripAnchors();
                // A new or changed player gets a fresh rig. Speed tracking and the pelvis state
                // are reset so motion from the previous body does not leak in, and the animator is
                // re-resolved.
                if (_rig == null || !_rig.IsFor(_player))
                {
                    _rig = PayloadPushBodyRig.Resolve(_player, 8f, false);
                    _lastPositionValid = false;
                    _smoothedSpeed = 0f;
                    _smoothedForwardSpeed = 0f;
                    _pelvisFitWalking = false;
                    ResolveBodyAnimator();
                }
                // Speed must be measured before locomotion is applied, since
                // ApplyObservedLocomotion reads the smoothed values.
                UpdateObservedSpeed();
                bool pelvisFitWalking = ApplyObservedLocomotion();
                _rig.ApplyLate(_player, cart._leftGripAnchor, cart._rightGripAnchor, pelvisFitWalking);
                if (!_poseStartLogged)
                {
                    _poseStartLogged = true;
                    ContractsBootstrap.Log?.LogInfo(
                        string.Format("[MoonContracts.Payload] Remote push presentation started for playerClientId={0}: ", _clientId) +
                        string.Format("usableArms={0}, cart={1}, ", _rig.HasUsableArms, cart.NetworkObjectId) +
                        string.Format("locomotionParams={0}, ", _bodyAnimatorHasLocomotion) +
                        "grips=(" + cart._leftGripAnchor?.name + "," + cart._rightGripAnchor?.name + ").");
                }
            }

            /// <summary>
            /// When the cached player is missing or its id no longer matches, Reset wipes all
            /// state, including the id. The id is restored and looked up again, and this repeats
            /// each frame until the lookup succeeds.
            /// </summary>
            private bool TryResolvePlayer()
            {
                if (_player == null || _player.actualClientId != _clientId)
                {
                    ulong clientId = _clientId;
                    Reset();
                    _clientId = clientId;
                    _player = PlayerLookup.ByActualClientId(_clientId);
                    if (_player == null)
                    {
                        if (!_resolveWarned && Time.time - _beginTime > PendingResolveWarnSeconds)
                        {
                            _resolveWarned = true;
                            ContractsBootstrap.Log?.LogWarning(
                                string.Format("[MoonContracts.Payload] Remote push presentation still cannot resolve playerClientId={0} ", _clientId) +
                                string.Format("after {0:0.#}s; body pose stays vanilla for this observer.", PendingResolveWarnSeconds));
                        }
                        return false;
                    }
                }
                // The presentation only applies to other players; if the id turns out to be this
                // machine's own player or an owned one, it is stopped for good.
                PlayerControllerB localPlayer = LocalPlayer();
                if ((localPlayer != null && _player == localPlayer) || _player.IsOwner)
                {
                    Stop("target resolved to the local player");
                    return false;
                }
                // A player who is not valid yet is retried silently. Only a presentation that has
                // already started is stopped.
                if (_player.isPlayerDead || !_player.isPlayerControlled || _player.disconnectedMidGame)
                {
                    if (_presentationStarted)
                    {
                        Stop(string.Format("target invalid (dead={0}, controlled={1}, ", _player.isPlayerDead, _player.isPlayerControlled) +
                             string.Format("disconnected={0})", _player.disconnectedMidGame));
                    }
                    return false;
                }
                if (!_presentationStarted)
                {
                    _presentationStarted = true;
                    _bodyClaimed = PayloadArmoryBodyClaim.TryClaim(_player);
                }
                return true;
            }

            /// <summary>
            /// Deltas are horizontal only. The time step is clamped to 0.0001 to avoid dividing by
            /// zero. The blend is frame-rate independent: at 60 fps, 1 - exp(-12 × 0.0167) ≈ 0.18,
            /// so each frame moves about 18% toward the new reading. For example, 0.05 units moved
            /// in 1/60 s gives a raw speed of 3.
            /// </summary>
            private void UpdateObservedSpeed()
            {
                float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
                Vector3 position = _player.transform.position;
                float speed = 0f;
                float forwardSpeed = 0f;
                if (_lastPositionValid)
                {
                    Vector3 delta = position - _lastPosition;
                    delta.y = 0f;
                    speed = delta.magnitude / deltaTime;
                    forwardSpeed = Vector3.Dot(delta / deltaTime, PushBodyForward(_player));
                }
                _lastPosition = position;
                _lastPositionValid = true;
                float blend = 1f - Mathf.Exp(-12f * deltaTime);
                _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, speed, blend);
                _smoothedForwardSpeed = Mathf.Lerp(_smoothedForwardSpeed, forwardSpeed, blend);
            }

            /// <summary>
            /// The previous animator is cleared and its speed restored before switching, so it is
            /// not left with push parameters applied.
            /// </summary>
            private void ResolveBodyAnimator()
            {
                if (_bodyAnimator != null)
                {
                    PayloadPushLocomotion.Clear(_bodyAnimator, _bodyAnimatorHasLocomotion, _bodySecondary);
                    _bodyAnimator.speed = _savedBodyAnimatorSpeed;
                }
                _bodyAnimator = _player != null ? _player.playerBodyAnimator : null;
                _bodyAnimatorHasLocomotion = PayloadPushLocomotion.HasLocomotionParameters(_bodyAnimator);
                _savedBodyAnimatorSpeed = _bodyAnimator != null ? _bodyAnimator.speed : 1f;
            }

            /// <summary>
            /// The reference push speed is the player's movementSpeed times the configured
            /// multiplier. ResolvePushWalkRate turns the smoothed speeds into a walking flag, an
            /// animator speed and a locomotion value.
            /// </summary>
            private bool ApplyObservedLocomotion()
            {
                if (_bodyAnimator == null)
                {
                    return false;
                }
                float pushSpeed = _player != null ? _player.movementSpeed * RiskSettings.PushSpeedMultiplier.Value : 0f;
                bool walking = ResolvePushWalkRate(_smoothedSpeed, _smoothedForwardSpeed, pushSpeed, out float animatorSpeed, out float locomotionValue);
                PayloadPushLocomotion.Apply(_bodyAnimator, _bodyAnimatorHasLocomotion, walking, locomotionValue, _bodySecondary);
                _bodyAnimator.speed = animatorSpeed;
                _pelvisFitWalking = ResolvePushPelvisFitWalking(_smoothedSpeed, _bodyAnimatorHasLocomotion, _pelvisFitWalking);
                return _pelvisFitWalking;
            }
        }

        /// <summary>
        /// Hides the meshes of whatever the pusher holds. When the held object changes, the
        /// previous item is restored before the new one is hidden.
        /// </summary>
        private sealed class HeldItemHider
        {
            private GrabbableObject _item;

            private bool _active;

            internal void Refresh(PlayerControllerB player)
            {
                GrabbableObject heldItem = player.currentlyHeldObjectServer;
                // Casting to object compares references, bypassing UnityEngine.Object's overloaded
                // equality. An empty hand also counts as active, so it is not reprocessed every
                // frame.
                if (_active && (object)heldItem == (object)_item)
                {
                    return;
                }
                Release();
                _active = true;
                _item = heldItem;
                if (heldItem != null)
                {
                    heldItem.EnableItemMeshes(false);
                }
            }

            internal void Release()
            {
                // A pocketed item is left hidden instead of being re-shown.
                if (_item != null && !_item.isPocketed)
                {
                    _item.EnableItemMeshes(true);
                }
                _item = null;
                _active = false;
            }
        }

        private enum CartHopPhase
        {
            Idle,
            Armed,
            Following,
            Falling
        }

        private enum MagnetDockStep
        {
            Moving,
            Docked,
            Stalled
        }

        private enum NpcHaulState : byte
        {
            Idle,
            Searching,
            Following,
            Blocked
        }

        private enum NpcOperatorRefusal : byte
        {
            None,
            P1,
            P2,
            P3,
            P4
        }

        /// <summary>
        /// A pose for a search: position, yaw and a run value, plus Cost, Estimate, Parent and Open
        /// fields shaped like a best-first search node.
        /// </summary>
        private struct NpcPoseNode
        {
            internal Vector3 Position;

            internal float Yaw;

            internal float Run;

            internal float Cost;

            internal float Estimate;

            internal short Parent;

            internal bool Open;
        }
    }
}
