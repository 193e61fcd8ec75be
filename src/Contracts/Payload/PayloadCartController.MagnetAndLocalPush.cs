/*
 * Pulls the payload cart toward powered magnets on the server, docks it, and then either seats it
 * on the blacksite hull or starts delivery and spawns a scrap reward. Network-variable callbacks
 * on each client turn changes of the attached pusher, failure and delivery into the local
 * first-person push (movement speed, grab distance, animator and arm pose) or into remote push
 * presentation. DockOntoMagnetServer relies on the host that BeginMagnetAttachServer stores in
 * _magnetAttachHost. A stalled dock sets _magnetDockRetryIn, which holds TickShipMagnetServer back
 * until it runs out. BeginLocalPush saves player and animator values behind "saved" flags, and
 * EndLocalPush puts them back and clears those flags so the next push saves fresh values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;
using TelviVia.Escalations.BlacksiteRetrieval;
using UnityEngine;
using ZENRIRIXCore.Bindings;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace TelviVia.Contracts.Payload
{
    public partial class PayloadCartController : NetworkBehaviour
    {
        /// <summary>
        /// Runs on every client, so each one plays the runaway sound at the world position the
        /// server sent.
        /// </summary>
        [ClientRpc]
        private void PlayPayloadRunawayClientRpc(Vector3 position)
        {
            PayloadCartAudio.PlayRunawayAt(position, 0.95f, 1f);
        }

        /// <summary>
        /// Server only: a client call returns without touching anything. It clears the pusher,
        /// zeroes drive input and moves the cart back under the props container.
        /// </summary>
        private void DetachServer(string reason)
        {
            if (!IsServer)
            {
                return;
            }

            // IsAttached is read before the pusher id is cleared below, so the log can still name
            // the client being released.
            if (IsAttached && BlacksiteDiagnostics.Enabled)
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] Release: {reason} (client={_attachedClientId.Value}).");
            }

            // Changing this network variable raises OnAttachedClientChanged on clients, which ends
            // the local push or the remote presentation there.
            _attachedClientId.Value = NoPlayer;
            ResetDriveInput();
            NetworkObject networkObject = NetworkObject;
            Transform propsContainer = StartOfRound.Instance != null
                ? StartOfRound.Instance.propsContainer
                : null;
            if (networkObject != null && propsContainer != null)
            {
                // worldPositionStays is true, so the cart keeps its world pose when it moves out
                // of whatever it was parented under.
                networkObject.TrySetParent(propsContainer, true);
            }
        }

        /// <summary>
        /// Returns true only on the tick that starts a dock. Otherwise it may set a pull direction
        /// and distance toward the nearest powered magnet and returns false.
        /// </summary>
        private bool TickShipMagnetServer()
        {
            // A stalled dock sets this to 2 seconds, and each fixed tick subtracts one fixed step.
            // With a 0.02 s step that is about 100 ticks before the magnet is tried again.
            if (_magnetDockRetryIn > 0f)
            {
                _magnetDockRetryIn -= Time.fixedDeltaTime;
                return false;
            }
            // There is no magnet pull inside the facility, or while a blacksite hull already owns
            // the cart through its magnet.
            if (!IsOutside || _blacksiteMagnetOwner.Value != NoPlayer)
            {
                return false;
            }

            Vector3 plate = MagnetPoint.position;
            // The player ship magnet is checked first, then the active mission's hull is compared
            // against that result, so the nearer powered magnet in range wins.
            IMagnetHost host = NearerPoweredMagnet(PlayerShipMagnetHost.Instance, plate, null);
            BlacksiteRetrievalMissionController mission =
                BlacksiteHardDriveObjectiveService.ActiveMission;
            BlacksiteShipController hull = mission != null
                ? mission.GetComponent<BlacksiteShipController>()
                : null;
            if (hull != null)
            {
                host = NearerPoweredMagnet(hull, plate, host);
            }

            if (host == null)
            {
                return false;
            }

            Pose dock = host.DockPose;
            // Only the horizontal offset counts. A dock 3 m ahead and 2 m higher gives a distance
            // of 3.
            Vector3 toDock = Vector3.ProjectOnPlane(dock.position - plate, Vector3.up);
            float distance = toDock.magnitude;
            // Inside the 1 m capture radius the cart docks at once, even while someone is pushing
            // it; BeginMagnetAttachServer detaches them.
            if (distance <= 1f)
            {
                BeginMagnetAttachServer(host, dock);
                return true;
            }

            // Outside the capture radius the magnet only pulls a cart that no player or NPC is
            // holding.
            if (IsAttached || IsNpcAttached)
            {
                return false;
            }

            // Stores a unit direction and the distance left to the capture radius. A distance of 3
            // gives a pull of length 1 and 2 m remaining.
            _magnetPull = toDock / distance;
            _magnetPullRemaining = distance - 1f;
            return false;
        }

        /// <summary>
        /// Returns candidate only if its lever is on, the plate is inside its field, and it is
        /// strictly closer than best. On a tie, or when it fails these checks, best is returned
        /// unchanged, and that may be null.
        /// </summary>
        private static IMagnetHost NearerPoweredMagnet(IMagnetHost candidate, Vector3 plate, IMagnetHost best)
        {
            if (!candidate.LeverOn || !MagnetRule.InField(candidate, plate))
            {
                return best;
            }

            if (best != null && (candidate.MagnetPoint.position - plate).sqrMagnitude
                >= (best.MagnetPoint.position - plate).sqrMagnitude)
            {
                return best;
            }

            return candidate;
        }

        /// <summary>
        /// Drops any player pusher and NPC pusher first so the dock controls the cart alone. Then
        /// it resets motion, starts the dock toward the pose and remembers the host for
        /// DockOntoMagnetServer.
        /// </summary>
        private void BeginMagnetAttachServer(IMagnetHost host, Pose dock)
        {
            if (IsAttached)
            {
                DetachServer("magnet dock");
            }

            if (IsNpcAttached)
            {
                ReleaseNpcPusherServer(
                    BlacksiteReleaseCause.IncapacitatedAwayFromThrust,
                    default(PayloadCartBlocker));
            }

            ResetCartMotion();
            BeginMagnetDock(dock);
            _magnetAttachHost = host;

            // Setting the blacksite owner makes TickShipMagnetServer stop looking for magnets.
            // Seated stays false until the dock finishes.
            if (host is BlacksiteShipController blacksiteHost)
            {
                _blacksiteMagnetOwner.Value = blacksiteHost.NetworkObjectId;
                _blacksiteMagnetSeated = false;
                BlacksiteDiagnostics.Log(
                    "Cargo",
                    $"magnet attaching payload cart object={NetworkObjectId} at {transform.position}.");
            }
            else
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Magnet] Cart attaching to the ship magnet at {transform.position}.");
            }

            PlayPayloadMagnetEngageClientRpc(transform.position);
        }

        /// <summary>
        /// Steps one fixed tick of an ongoing dock. It needs _magnetAttachHost to have been set by
        /// BeginMagnetAttachServer. Turning the host's lever off mid-dock releases the cart.
        /// </summary>
        private void DockOntoMagnetServer()
        {
            IMagnetHost host = _magnetAttachHost;
            if (!host.LeverOn)
            {
                ReleaseMagnetDockServer();
                return;
            }

            MagnetDockStep step = StepMagnetDock(Time.fixedDeltaTime);
            // The log text describes a stalled step as no progress for 1.5 s. The cart is released
            // and the magnet waits 2 s before it pulls again.
            if (step == MagnetDockStep.Stalled)
            {
                if (BlacksiteDiagnostics.Enabled)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        "[MoonContracts.Payload.Magnet] Dock aborted: no progress for 1.5s against " +
                        $"'{(_motionBlocker != null ? _motionBlocker.name : "unknown")}', the plate {Vector3.Distance(MagnetPoint.position, _magnetDockPlate):0.00}m and " +
                        $"{Quaternion.Angle(transform.rotation, _magnetDockRotation):0.0}deg short; the magnet retries in 2s.");
                }

                ReleaseMagnetDockServer();
                _magnetDockRetryIn = 2f;
                return;
            }

            // While still moving, nothing else happens this tick; the next fixed tick steps the
            // dock again.
            if (step == MagnetDockStep.Moving)
            {
                return;
            }

            // The host is cleared before seating or delivery, so a later ReleaseMagnetDockServer
            // does not treat the finished dock as still running.
            _magnetAttachHost = null;
            PlayPayloadMagnetConnectClientRpc(transform.position);

            if (host is BlacksiteShipController blacksiteHost)
            {
                SeatOnBlacksiteShipServer(blacksiteHost);
                BlacksiteDiagnostics.Log(
                    "Cargo",
                    $"magnet docked payload cart object={NetworkObjectId} at {transform.position}.");
                return;
            }

            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Magnet] Cart docked on the ship magnet at {transform.position}.");
            // A failed cart or contract docks on the ship but gets no delivery and no reward.
            if (IsFailed || PayloadContract.IsFailed)
            {
                return;
            }

            _deliveryStarted = true;
            BeginDeliveryServer();
            // The reward appears one pusher-capsule radius above the cart's position.
            SpawnCargoRewardServer(transform.position + Vector3.up * PusherCapsuleRadius);
        }

        /// <summary>
        /// A blacksite dock is undone through the blacksite release path, which deals with that
        /// hull's owner state. A ship dock only forgets the host and stops the cart's motion.
        /// </summary>
        private void ReleaseMagnetDockServer()
        {
            if (_magnetAttachHost is BlacksiteShipController)
            {
                ReleaseBlacksiteMagnetServer();
                return;
            }

            _magnetAttachHost = null;
            ResetCartMotion();
        }

        /// <summary>
        /// Instantiates the chosen scrap prefab under the props container and network-spawns it.
        /// Its sale value is published only once it is spawned. If no scrap item is found it logs a
        /// warning and spawns nothing.
        /// </summary>
        private void SpawnCargoRewardServer(Vector3 position)
        {
            Item item = ResolveRewardItem();
            if (item == null || item.spawnPrefab == null)
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Payload] No vanilla scrap item available for the cargo reward.");
                return;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(
                item.spawnPrefab,
                position,
                Quaternion.identity,
                StartOfRound.Instance?.propsContainer);
            if (spawned == null)
            {
                return;
            }

            // The prefab may be stored inactive; the instance has to be active before it is
            // spawned.
            if (!spawned.activeSelf)
            {
                spawned.SetActive(true);
            }

            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                grabbable.itemProperties = item;
                grabbable.isInFactory = false;
                // These fields mark the item as already landed and outside the facility, so it
                // does not run a fall when it appears.
                grabbable.fallTime = 0f;
                grabbable.hasHitGround = true;
                grabbable.reachedFloorTarget = true;
                grabbable.isHeld = false;
            }

            NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
            // Parenting is done after Spawn, because a network reparent needs a spawned object. An
            // object that is already spawned keeps its parent.
            if (networkObject != null && !networkObject.IsSpawned)
            {
                networkObject.Spawn(false);
                Transform parent = StartOfRound.Instance?.propsContainer;
                if (parent != null)
                {
                    networkObject.TrySetParent(parent, true);
                }
            }

            // The value is published at least 1, so a cargo value of 0 gives the scrap a value of
            // 1.
            if (grabbable != null && networkObject != null && networkObject.IsSpawned)
            {
                ContractScrapValueSync.PublishServer(
                    grabbable,
                    Mathf.Max(1, _cargoValue.Value),
                    true);
            }

            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] Cargo delivered; spawned reward value={_cargoValue.Value}.");
        }

        /// <summary>
        /// Searches the game's item list in order. It returns the first scrap item with a prefab
        /// whose name contains "Gold" (ignoring case). Failing that, it returns the first scrap
        /// item with a prefab, or null if there is none or the list is missing.
        /// </summary>
        private static Item ResolveRewardItem()
        {
            List<Item> items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null)
            {
                return null;
            }

            Item fallback = null;
            for (int index = 0; index < items.Count; index++)
            {
                Item candidate = items[index];
                if (candidate == null || !candidate.isScrap || candidate.spawnPrefab == null)
                {
                    continue;
                }

                if (candidate.itemName != null &&
                    candidate.itemName.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return candidate;
                }

                // Keeps only the first usable scrap item as the fallback.
                fallback = fallback ?? candidate;
            }

            return fallback;
        }

        /// <summary>
        /// Runs on each client when the pusher id changes. The cart's collider is on only while
        /// nobody pushes. The local push starts or ends when the local player gains or loses the
        /// slot.
        /// </summary>
        private void OnAttachedClientChanged(ulong previous, ulong current)
        {
            SetCartColliderEnabled(current == NoPlayer);

            PlayerControllerB localPlayer = LocalPlayer();
            // Without a local player, localId is ulong.MaxValue. The NoPlayer checks below keep an
            // empty slot from matching the local id.
            ulong localId = localPlayer != null ? localPlayer.actualClientId : ulong.MaxValue;
            if (current == localId && current != NoPlayer)
            {
                BeginLocalPush(localPlayer);
            }
            else if (previous == localId && previous != NoPlayer)
            {
                EndLocalPush();
            }

            UpdateRemotePushPresentation(current, localId);
            _handleInteractable?.RefreshState();
        }

        /// <summary>
        /// Shows push presentation only for a pusher other than the local player. With no local
        /// player, any pusher counts as remote.
        /// </summary>
        private void UpdateRemotePushPresentation(ulong current, ulong localId)
        {
            bool remotelyAttached = current != NoPlayer
                && (current != localId || localId == NoPlayer);

            if (!remotelyAttached)
            {
                _remotePush.Stop(
                    current == NoPlayer ? "cart released" : "local player is the pusher");
                return;
            }

            // Begin is skipped when the same client is already shown, so repeated callbacks do not
            // restart the presentation.
            if (_remotePush.ClientId == current)
            {
                return;
            }

            _remotePush.Begin(current);
        }

        /// <summary>
        /// Acts only when the flag turns true. It ends any local or remote push, tells the contract
        /// the payload was lost and refreshes the handle prompt.
        /// </summary>
        private void OnFailedChanged(bool previous, bool current)
        {
            if (!current)
            {
                return;
            }

            if (_localPushActive)
            {
                EndLocalPush();
            }
            _remotePush.Stop("payload failed");
            PayloadContract.NotifyFailed(this, "payload lost");
            _handleInteractable?.RefreshState();
        }

        /// <summary>
        /// The handle prompt refreshes on both transitions. The delivery side effects run only when
        /// the flag turns true.
        /// </summary>
        private void OnDeliveredChanged(bool previous, bool current)
        {
            if (current)
            {
                if (_localPushActive)
                {
                    EndLocalPush();
                }
                _remotePush.Stop("cart delivered");
                PayloadContract.NotifyDelivered(this);
                LightDeliveredStatus();
            }
            _handleInteractable?.RefreshState();
        }

        /// <summary>
        /// One-shot per cart. It tints, per material slot, every material whose name contains
        /// "Cart_StatusLight", using property blocks so the shared materials are not edited. The
        /// glow uses a green channel of 4, above the normal 0 to 1 range.
        /// </summary>
        private void LightDeliveredStatus()
        {
            if (_deliveredStatusLit)
            {
                return;
            }

            _deliveredStatusLit = true;
            Color glow = new Color(0.05f, 4f, 0.1f);
            Color blue = new Color(0.1f, 0.7f, DriveCarrySpeed);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Material[] shared = renderer.sharedMaterials;
                for (int slot = 0; slot < shared.Length; slot++)
                {
                    Material material = shared[slot];
                    if (material == null ||
                        material.name.IndexOf("Cart_StatusLight", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // The slot's existing block is read first so other overrides already on that
                    // slot are kept. Both property-name pairs are set so either shader naming
                    // convention picks up the colors.
                    renderer.GetPropertyBlock(block, slot);
                    block.SetColor("_EmissiveColor", glow);
                    block.SetColor("_EmissionColor", glow);
                    block.SetColor("_BaseColor", blue);
                    block.SetColor("_Color", blue);
                    renderer.SetPropertyBlock(block, slot);
                }
            }
        }

        /// <summary>
        /// Runs on the local client only. A repeat call while active, or a null player, does
        /// nothing. It claims the body, pockets the held item, saves and zeroes movement speed, and
        /// applies the procedural push animator.
        /// </summary>
        private void BeginLocalPush(PlayerControllerB player)
        {
            if (_localPushActive || player == null)
            {
                return;
            }

            _localPushActive = true;
            _localPushPlayer = player;
            _localBodyClaimed = PayloadArmoryBodyClaim.TryClaim(player);
            PocketHeldItem(player);
            _localHeldItem.Refresh(player);
            _pushSettleLateUpdates = 3;
            _attachTime = Time.time;
            _localPusherWasJumping = player.isJumping;
            ClearOwnerHopPrediction();
            if (_visualJuice != null)
            {
                _visualJuice.ResetOwnerLift();
            }
            LocalAttachedCart = this;
            PayloadPushPatches.EnsureApplied();
            PayloadPushPatches.ResetRuntimeState();
            // Saved only once. EndLocalPush clears the flag, so a second begin cannot overwrite
            // the real speed with the 0 set below.
            if (!_movementSpeedSaved)
            {
                _savedMovementSpeed = player.movementSpeed;
                _movementSpeedSaved = true;
            }
            player.movementSpeed = 0f;
            TryApplyPushAnimator(player);
            LogSlopeAttachDiagnostics(player);
            RefreshViewControlTip();
            ShowPayloadControlsTipOnce();
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload] Local push started (first-person).");
        }

        /// <summary>
        /// Logs the cart's ground pitch, roll and wheel hits at attach time, and whether the handle
        /// and grip anchors sit under the PayloadCart_Visual child.
        /// </summary>
        private void LogSlopeAttachDiagnostics(PlayerControllerB player)
        {
            Transform visual = transform.Find("PayloadCart_Visual");
            bool handleUnderVisual = visual != null && _handleGrab != null
                && (_handleGrab == visual || _handleGrab.IsChildOf(visual));
            bool leftUnderVisual = visual != null && _leftGripAnchor != null
                && _leftGripAnchor.IsChildOf(visual);
            bool rightUnderVisual = visual != null && _rightGripAnchor != null
                && _rightGripAnchor.IsChildOf(visual);

            if (PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState, out PayloadCartGroundSampler.GroundSample ground))
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Slope] Attach ground diagnostics: player={player?.actualClientId}, " +
                    $"cartPitch={ground.SignedPitchDegrees:0.#}deg, cartRoll={ground.SignedRollDegrees:0.#}deg, " +
                    $"avgHeightOffset={ground.AverageHeightOffset:0.###}m, wheelbase={ground.WheelBase:0.###}m, " +
                    $"track={ground.TrackWidth:0.###}m, freshHits={ground.FreshHitCount}, " +
                    $"handleUnderVisual={handleUnderVisual}, leftGripUnderVisual={leftUnderVisual}, rightGripUnderVisual={rightUnderVisual}.");
            }
            else
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Slope] Attach ground diagnostics: player={player?.actualClientId}, no initial ground sample, " +
                    $"handleUnderVisual={handleUnderVisual}, leftGripUnderVisual={leftUnderVisual}, rightGripUnderVisual={rightUnderVisual}.");
            }
        }

        /// <summary>
        /// May be called when no push is active; the "ended" log is written only if one was.
        /// Cleanup undoes BeginLocalPush: movement speed, grab distance, animator, held item,
        /// pocket and body claim.
        /// </summary>
        private void EndLocalPush()
        {
            bool hadPush = _localPushActive;
            _localPushActive = false;
            ClearOwnerHopPrediction();
            if (LocalAttachedCart == this)
            {
                LocalAttachedCart = null;
            }
            PayloadPushPatches.ResetRuntimeState();
            _thirdPersonView.Disable();
            _pushViewArms.Release();
            RestoreViewControlTips();
            RestorePushAnimator();
            // The player is captured before _localPushPlayer is cleared, because the body-claim
            // release at the end still needs it.
            PlayerControllerB player = _localPushPlayer;
            if (player != null && _movementSpeedSaved)
            {
                player.movementSpeed = _savedMovementSpeed;
            }
            RestoreGrabDistance(player);
            _localHeldItem.Release();
            ResolvePocket();
            _movementSpeedSaved = false;
            _localPushPlayer = null;
            _releaseKeyDecisionLogged = false;
            if (hadPush)
            {
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload] Local push ended.");
            }
            if (_localBodyClaimed)
            {
                _localBodyClaimed = false;
                PayloadArmoryBodyClaim.Release(player);
            }
        }

        /// <summary>
        /// Saves the current reach once and extends it by 2.5 m. A grab distance of 3 becomes
        /// max(3, 5.5) = 5.5.
        /// </summary>
        private void SaveAndExtendGrabDistance(PlayerControllerB player)
        {
            if (player == null || _grabDistanceSaved)
            {
                return;
            }

            _savedGrabDistance = player.grabDistance;
            _grabDistanceSaved = true;
            player.grabDistance = Mathf.Max(player.grabDistance, _savedGrabDistance + 2.5f);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Controls] Extended interact range while attached: savedGrabDistance={_savedGrabDistance:0.##}, " +
                $"activeGrabDistance={player.grabDistance:0.##}, cameraOffset=2.5.");
        }

        /// <summary>
        /// Does nothing unless a reach was saved. Afterward it clears the flag so the next
        /// extension saves again.
        /// </summary>
        private void RestoreGrabDistance(PlayerControllerB player)
        {
            if (player == null || !_grabDistanceSaved)
            {
                return;
            }

            player.grabDistance = _savedGrabDistance;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Controls] Restored interact range after release: grabDistance={player.grabDistance:0.##}.");
            _savedGrabDistance = 0f;
            _grabDistanceSaved = false;
        }

        /// <summary>
        /// Returns false when no Interact action is bound.
        /// </summary>
        private static bool WasInteractPressedThisFrame()
        {
            InputAction action = InteractPrompt.Action;
            return action != null && action.WasPressedThisFrame();
        }

        /// <summary>
        /// Interact releases the cart only when PayloadPushPocketRule says so, given whether a
        /// hovered trigger is usable and whether it is refused for the two-handed pocket. Otherwise
        /// vanilla handles the interaction.
        /// </summary>
        private bool ShouldDetachFromReleaseKey(PlayerControllerB local)
        {
            InteractTrigger hover = local != null ? local.hoveringOverTrigger : null;
            bool hoverUsable = hover != null && hover.gameObject != null && hover.gameObject.activeInHierarchy && hover.interactable;
            bool hoverRefused = hoverUsable && RefusesTrigger(hover, local.thisPlayerBody);
            bool release = PayloadPushPocketRule.ReleasesOnInteract(hoverUsable, hoverRefused);

            string hoverName = hover != null ? hover.name : "none";
            string hoverTip = hover != null ? hover.hoverTip : string.Empty;
            string action = release ? "release payload" : "let vanilla interact";
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Payload.Controls] Interact release poll: hover={hoverName}, interactable={hoverUsable}, " +
                $"refusedForTwoHandedPocket={hoverRefused}, tip='{hoverTip}', action={action}.");

            if (!release)
            {
                return false;
            }

            // The info log is written once per push; EndLocalPush clears the flag.
            if (!_releaseKeyDecisionLogged)
            {
                _releaseKeyDecisionLogged = true;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Payload.Controls] No usable hovered interactable; treating Interact as payload release.");
            }

            return true;
        }

        /// <summary>
        /// Leaves the vanilla controller in place. It saves the animator speed once, resets the
        /// speed smoothing and the last position, and resolves the body rig with an 8 value and the
        /// diagnostics flag.
        /// </summary>
        private void TryApplyPushAnimator(PlayerControllerB player)
        {
            if (player == null || player.playerBodyAnimator == null)
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Payload] Procedural push skipped: local player has no playerBodyAnimator.");
                return;
            }

            EnsureGripAnchors();
            _pushBodyAnimator = player.playerBodyAnimator;
            _pushBodyAnimatorHasLocomotion = PayloadPushLocomotion.HasLocomotionParameters(_pushBodyAnimator);
            if (!_bodyAnimatorSpeedSaved)
            {
                _savedBodyAnimatorSpeed = _pushBodyAnimator.speed;
                _bodyAnimatorSpeedSaved = true;
            }
            _lastPushPosition = player.transform.position;
            _lastPushPositionValid = true;
            _smoothedHorizontalSpeed = 0f;
            _smoothedForwardSpeed = 0f;
            _pushPelvisFitWalking = false;
            _pushBodyRig = PayloadPushBodyRig.Resolve(player, 8f, BlacksiteDiagnostics.Enabled);
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Payload] Procedural push active: vanilla playerBodyAnimator controller left untouched; " +
                $"baked push clip/controller ignored, savedAnimatorSpeed={_savedBodyAnimatorSpeed:0.###}, " +
                $"locomotionParams={_pushBodyAnimatorHasLocomotion}, " +
                $"grips=({_leftGripAnchor?.name},{_rightGripAnchor?.name}).");
            if (!_pushBodyAnimatorHasLocomotion)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Payload] Push body animator declares no Walking/Sprinting bools; the pusher's legs stay in whatever pose vanilla left (#1071).");
            }
        }

        /// <summary>
        /// Clears the walking and sprinting bools and puts back the saved animator speed. It then
        /// drops the rig's reach shift and the saved flag, so the next push saves the speed again.
        /// </summary>
        private void RestorePushAnimator()
        {
            if (_pushBodyAnimator != null)
            {
                float restoredSpeed = _pushBodyAnimator.speed;
                PayloadPushLocomotion.Clear(_pushBodyAnimator, _pushBodyAnimatorHasLocomotion, _pushBodySecondary);
                _pushBodyAnimator.speed = _savedBodyAnimatorSpeed;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Payload] Procedural push animator restored: " +
                    $"speed set to {_savedBodyAnimatorSpeed:0.###} " +
                    $"(was saved as {_savedBodyAnimatorSpeed:0.###}, pushing at {restoredSpeed:0.###}), " +
                    "walking=false, sprinting=false.");
            }

            _pushBodyRig?.ReleaseReachShift();
            _pushBodyAnimator = null;
            _bodyAnimatorSpeedSaved = false;
        }

        /// <summary>
        /// Late-frame pose pass. It needs the animator set by TryApplyPushAnimator, and it rebuilds
        /// the rig when the rig belongs to a different player.
        /// </summary>
        private void ApplyPushPoseLate(PlayerControllerB player)
        {
            if (player == null || _pushBodyAnimator == null)
            {
                return;
            }

            EnsureGripAnchors();
            bool pusherHasHorizontalDisplacement = UpdatePushAnimatorSpeed(player);

            if (_pushBodyRig == null || !_pushBodyRig.IsFor(player))
            {
                _pushBodyRig = PayloadPushBodyRig.Resolve(
                    player,
                    8f,
                    BlacksiteDiagnostics.Enabled);
                _pushPelvisFitWalking = false;
            }
            _pushBodyRig?.ApplyLate(
                player,
                _leftGripAnchor,
                _rightGripAnchor,
                pusherHasHorizontalDisplacement);
        }

        /// <summary>
        /// Measures the player's horizontal speed and its component along the body's forward
        /// direction, then smooths both. It drives the locomotion bools and animator speed from
        /// them. Returns the pelvis-fit walking state that ApplyPushPoseLate passes to the rig.
        /// </summary>
        private bool UpdatePushAnimatorSpeed(PlayerControllerB player)
        {
            if (_pushBodyAnimator == null || player == null)
            {
                return false;
            }

            // Flooring dt avoids dividing by zero on a frame with no elapsed time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 position = player.transform.position;
            float instantaneousSpeed = 0f;
            float instantaneousForwardSpeed = 0f;
            if (_lastPushPositionValid)
            {
                Vector3 delta = position - _lastPushPosition;
                delta.y = 0f;
                instantaneousSpeed = delta.magnitude / dt;
                instantaneousForwardSpeed = Vector3.Dot(delta / dt, PushBodyForward(player));
            }
            _lastPushPosition = position;
            _lastPushPositionValid = true;

            // Frame-rate independent smoothing: at dt = 1/60 the blend is about 0.18 of the new
            // sample per frame.
            float blend = 1f - Mathf.Exp(-12f * dt);
            _smoothedHorizontalSpeed = Mathf.Lerp(_smoothedHorizontalSpeed, instantaneousSpeed, blend);
            _smoothedForwardSpeed = Mathf.Lerp(_smoothedForwardSpeed, instantaneousForwardSpeed, blend);
            // The reference walk speed is the movement speed saved before it was zeroed, times the
            // configured push speed multiplier.
            float walkReference = _savedMovementSpeed * RiskSettings.PushSpeedMultiplier.Value;
            bool movedThisFrame = ResolvePushWalkRate(
                _smoothedHorizontalSpeed,
                _smoothedForwardSpeed,
                walkReference,
                out float walkRate,
                out float animationDirection);
            PayloadPushLocomotion.Apply(
                _pushBodyAnimator,
                _pushBodyAnimatorHasLocomotion,
                movedThisFrame,
                animationDirection,
                _pushBodySecondary);

            _pushBodyAnimator.speed = walkRate;

            _pushPelvisFitWalking = ResolvePushPelvisFitWalking(
                _smoothedHorizontalSpeed,
                _pushBodyAnimatorHasLocomotion,
                _pushPelvisFitWalking);

            return _pushPelvisFitWalking;
        }

        /// Pelvis-fit spine yaw is only valid while the pusher's legs are on the walking
        /// cycle.
        private static bool ResolvePushPelvisFitWalking(float smoothedHorizontalSpeed, bool hasLocomotion, bool wasWalking)
        {
            if (!hasLocomotion)
            {
                return false;
            }

            // Hysteresis: walking starts above 0.12 and stops below 0.05. At 0.08 the previous
            // state is kept, which stops flicker near a single threshold.
            return wasWalking
                ? smoothedHorizontalSpeed >= 0.05f
                : smoothedHorizontalSpeed > 0.12f;
        }

        /// <summary>
        /// Uses the player body transform, then the player transform, then world forward. The
        /// result is flattened and normalized, and falls back to world forward if it is nearly
        /// vertical.
        /// </summary>
        private static Vector3 PushBodyForward(PlayerControllerB player)
        {
            Transform body = player != null && player.thisPlayerBody != null
                ? player.thisPlayerBody
                : player?.transform;
            Vector3 forward = body != null ? body.forward : Vector3.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Below 0.05 the legs idle at animator speed 1 and forward direction. Otherwise the speed
        /// is the ratio to the reference, clamped to 0 to 1, with the reference floored at 0.1. For
        /// example, 2.5 against 5 gives 0.5.
        /// </summary>
        private static bool ResolvePushWalkRate(
            float smoothedHorizontalSpeed,
            float smoothedForwardSpeed,
            float walkReference,
            out float animatorSpeed,
            out float animationDirection)
        {
            animationDirection = PayloadCartMotionMath.PushWalkDirectionSign(
                smoothedForwardSpeed,
                smoothedHorizontalSpeed);
            if (smoothedHorizontalSpeed < 0.05f)
            {
                animatorSpeed = 1f;
                animationDirection = 1f;
                return false;
            }

            animatorSpeed = Mathf.Clamp01(smoothedHorizontalSpeed / Mathf.Max(0.1f, walkReference));
            return true;
        }

        /// <summary>
        /// The static flag keeps the tip to one showing per run, until ResetControlsTipForNewRound
        /// clears it.
        /// </summary>
        private static void ShowPayloadControlsTipOnce()
        {
            if (s_payloadControlsTipShown)
            {
                return;
            }

            s_payloadControlsTipShown = true;
            HUDManager.Instance?.DisplayTip(
                "Payload controls",
                $"{BindingLabel.Token(MoveAction)} push, pull and steer the cart, the mouse looks around. {ViewToggleToken} switches first/third person.",
                false,
                false,
                "LC_Tip1");
        }

        /// Re-arms the one-shot controls tip so a new run shows it again
        /// instead of staying silent after the first.
        internal static void ResetControlsTipForNewRound()
        {
            s_payloadControlsTipShown = false;
            // Besides re-arming the tip, a new round ends any local push still active and forgets
            // a waiting pocketed item.
            LocalAttachedCart?.EndLocalPush();
            ForgetWaitingPocket();
        }
    }
}
