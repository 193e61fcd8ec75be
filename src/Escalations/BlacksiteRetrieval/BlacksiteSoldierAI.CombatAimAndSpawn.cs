/*
 * Handles a squad soldier's combat sight and aim checks, reads fire and action timings from
 * animation events, passes animation-event callbacks to the combat controller on the server, and
 * runs the soldier's network lifecycle. InitializeServer is the server entry point. It validates
 * the mission, resets per-life state, builds and applies the replicated spawn state, configures
 * the loadout, snaps the soldier to the NavMesh, registers it with the squad director and requests
 * a first decision. OnNetworkSpawn subscribes to the replicated variables and applies their
 * current values. OnNetworkDespawn removes those subscriptions and releases the navigator, brain
 * and combat controller. Most identity properties read `_spawnState.Value`, so they give the same
 * answer on every peer once it is configured.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat,
        TelviVia.Escalations._Shared.ISwitchOperator
    {
        /// <summary>
        /// Checks targets in a fixed order: player first, then enemy, then a live drone, then the
        /// bare point. The first non-null kind decides, and the player branch ignores `point`.
        /// Every branch writes LastCombatSightPoint, storing the sampled point on success and
        /// Vector3.zero on failure, so callers must read it after this call.
        /// </summary>
        internal bool HasCombatLineOfSight(Vector3 point, PlayerControllerB playerTarget, EnemyAI enemyTarget)
        {
            if (playerTarget != null)
            {
                bool visible = HasLineOfSight(playerTarget, out string rays);
                LastCombatSightPoint = visible ? PlayerSamplePoint(playerTarget, rays) : Vector3.zero;
                return visible;
            }
            if (enemyTarget != null)
            {
                bool visible = HasEnemyLineOfSight(point, enemyTarget, out Vector3 sample);
                LastCombatSightPoint = visible ? sample : Vector3.zero;
                return visible;
            }
            if (_combatController != null && _combatController.HasLiveDroneTarget)
            {
                bool visible = HasDroneLineOfSight(point);
                LastCombatSightPoint = visible ? point : Vector3.zero;
                return visible;
            }

            // With no target, a single physics ray is cast from the muzzle to the point.
            Vector3 origin = CombatMuzzlePosition;
            Vector3 delta = point - origin;
            // A squared length of 0.01 means the point is within 0.1 units of the muzzle. That
            // counts as visible without a query, and it also keeps the later division by
            // `distance` away from zero.
            if (delta.sqrMagnitude <= 0.01f)
            {
                LastCombatSightPoint = point;
                return true;
            }
            float distance = delta.magnitude;
            // When StartOfRound is missing, the mask becomes ~0 so the ray tests every layer.
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;
            BlacksiteHitchTracer.CountPhysicsQuery();
            // Trigger colliders are ignored, and any solid hit shorter than the full distance
            // blocks the shot.
            bool clear = !Physics.Raycast(
                origin, delta / distance, distance, mask, QueryTriggerInteraction.Ignore);
            LastCombatSightPoint = clear ? point : Vector3.zero;
            return clear;
        }

        /// <summary>
        /// Turns the ray label reported by HasLineOfSight into a world point. "chest" raises the
        /// player's feet position by CrouchEnterSpeedThreshold, and "shins" raises it by about
        /// 0.35. For example, feet at y=2 with "shins" give y≈2.35. Any other label uses
        /// GetPlayerAimPoint. Labels are compared exactly.
        /// </summary>
        private static Vector3 PlayerSamplePoint(PlayerControllerB player, string rays)
        {
            if (player == null)
            {
                return Vector3.zero;
            }
            Vector3 origin = player.transform.position;
            if (rays == "chest")
            {
                return origin + Vector3.up * CrouchEnterSpeedThreshold;
            }
            if (rays == "shins")
            {
                return origin + Vector3.up * 0.35000002f;
            }
            return GetPlayerAimPoint(player);
        }

        /// <summary>
        /// Succeeds only if every step holds: a mission exists, the drive state is PlayerHeld, the
        /// drive item resolves, and its prop is held by this exact player. Any failed step returns
        /// false at once.
        /// </summary>
        internal bool IsConfirmedDriveCarrier(PlayerControllerB player)
        {
            if (player == null
                || !TryGetMission(out BlacksiteRetrievalMissionController mission)
                || mission.DriveState != BlacksiteHardDriveState.PlayerHeld
                || !BlacksiteHardDriveObjectiveService.TryGetDrive(mission, out BreachHardDriveItem drive))
            {
                return false;
            }
            PhysicsProp prop = drive.PhysicsProp;
            return prop != null && prop.playerHeldBy == player;
        }

        /// <summary>
        /// Uses the crouch clip name when the crouched pose flag is set and the standing clip
        /// otherwise. It scans the controller's clips for that name and returns the time of the
        /// first event whose function matches, raised to at least AimPointSyncDistance. A matching
        /// clip without the event does not end the search. If no animator is available or nothing
        /// matches, `fallback` is returned.
        /// </summary>
        internal float GetActionMarkerDelay(string standingClip, string crouchClip, string eventName, float fallback)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return fallback;
            }
            string clipName = (_poseFlags.Value & CrouchedPoseFlag) != 0 ? crouchClip : standingClip;
            foreach (AnimationClip clip in _animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null || clip.name != clipName)
                {
                    continue;
                }
                foreach (AnimationEvent animationEvent in clip.events)
                {
                    if (animationEvent.functionName == eventName)
                    {
                        return Mathf.Max(AimPointSyncDistance, animationEvent.time);
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Follows the same clip selection with fixed clip names, and clamps the "OnBlacksiteFire"
        /// event time to [0.09, VanillaDoorOpenSpeedMultiplier]. Unlike GetActionMarkerDelay, the
        /// first clip with the right name ends the search. If that clip has no fire event, 32% of
        /// its length is used, so a 0.5 s clip gives 0.16 before clamping. A missing animator or
        /// clip gives 0.20.
        /// </summary>
        internal float GetFireEventDelay()
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return 0.20f;
            }
            string clipName = (_poseFlags.Value & CrouchedPoseFlag) != 0
                ? "CrouchRapidFire"
                : "StandingFire";
            foreach (AnimationClip clip in _animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null || clip.name != clipName)
                {
                    continue;
                }
                foreach (AnimationEvent animationEvent in clip.events)
                {
                    if (animationEvent.functionName == "OnBlacksiteFire")
                    {
                        return Mathf.Clamp(animationEvent.time, 0.09f, VanillaDoorOpenSpeedMultiplier);
                    }
                }
                return Mathf.Clamp(clip.length * 0.32f, 0.09f, VanillaDoorOpenSpeedMultiplier);
            }
            return 0.20f;
        }

        /// <summary>
        /// Body facing and rifle sightline are separate physical requirements.
        /// A guard can face enemies organically without its rifle touching them.
        /// </summary>
        internal bool HasCombatAimAlignment(Vector3 point)
        {
            // Any readiness other than Ready, including a missing pose, returns false. The call
            // still records the latest body and rifle angles as a side effect.
            float ignoredBody;
            float ignoredRifle;
            return GetCombatAimReadiness(point, out ignoredBody, out ignoredRifle)
                == BlacksiteFireReadiness.Ready;
        }

        /// <summary>
        /// Reports false when no aim pose component has been created yet.
        /// </summary>
        internal bool IsAimPoseReady => _aimPose != null && _aimPose.IsReadyToFire;

        /// <summary>
        /// Returns the first failing check in this order: pose missing, pose readiness, body angle,
        /// rifle angle. Both out angles are measured in degrees, 0 to 180.
        /// </summary>
        internal BlacksiteFireReadiness GetCombatAimReadiness(
            Vector3 point, out float bodyAngle, out float rifleAngle)
        {
            ResolveAttachmentAnchors();
            // The body angle ignores height, so a target on a ladder above still reads as faced.
            // If the point is almost straight above or below (flat length² ≤ 0.001), the angle is
            // set to 180 and the body counts as misaligned.
            Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            bodyAngle = flat.sqrMagnitude > 0.001f
                ? Vector3.Angle(transform.forward, flat)
                : 180f;
            bool weaponMounted = _weaponVisual != null && _weaponVisual.HasModel;
            if (weaponMounted)
            {
                // The rifle angle is measured from the bore origin along the muzzle's forward
                // axis. A point behind the muzzle (dot ≤ 0) or a missing muzzle anchor gives 180.
                Vector3 boreDirection = point - CombatBoreOrigin;
                rifleAngle = _muzzleAnchor != null && Vector3.Dot(_muzzleAnchor.forward, boreDirection) > 0f
                    ? Vector3.Angle(_muzzleAnchor.forward, boreDirection)
                    : 180f;
            }
            else
            {
                // Without a weapon model there is no separate rifle, so the body angle serves both
                // checks.
                rifleAngle = bodyAngle;
            }
            // The angles are stored before any early return, so the latest values are available
            // even when the pose is missing.
            _lastBodyAimAngle = bodyAngle;
            _lastRifleAimAngle = rifleAngle;
            if (_aimPose == null)
            {
                return BlacksiteFireReadiness.PoseMissing;
            }
            BlacksiteFireReadiness poseReadiness = _aimPose.FireReadiness;
            if (poseReadiness != BlacksiteFireReadiness.Ready)
            {
                return poseReadiness;
            }
            // The policy is called twice with the other angle set to zero, so each failure can be
            // reported as either body or rifle. Both calls use the same moving flag, taken from
            // the server planar speed.
            bool moving = BlacksiteCombatPolicy.IsMovingShot(GetServerPlanarSpeed());
            if (!BlacksiteCombatPolicy.CanReleaseShot(
                    true, true, false, bodyAngle, 0f, moving))
            {
                return BlacksiteFireReadiness.BodyMisaligned;
            }
            if (!BlacksiteCombatPolicy.CanReleaseShot(
                    true, true, false, 0f, rifleAngle, moving))
            {
                return BlacksiteFireReadiness.RifleMisaligned;
            }
            return BlacksiteFireReadiness.Ready;
        }

        internal void TriggerCombatFireAnimation()
        {
            TriggerAnimationNetworked(FireParameter);
        }

        internal void TriggerCombatReloadAnimation()
        {
            TriggerAnimationNetworked(ReloadParameter);
        }

        /// <summary>
        /// Called by the animation event. Only the server counts the shot. Fire events that occur
        /// while the soldier holds a baton, carries cargo or is climbing are dropped.
        /// EnsureCombatController runs first because despawn sets the controller to null.
        /// </summary>
        internal void OnBlacksiteFireEvent()
        {
            if (!IsServerAuthority() || UsesBaton || HasOccupiedCargoHands || _climbingPose)
            {
                return;
            }
            EnsureCombatController();
            _combatController.NotifyShotAnimationEvent();
        }

        internal void OnBlacksiteMagazineRelease()
        {
            // The magazine visual changes on every peer before the authority check, so clients see
            // the swap. Only the server advances the reload logic.
            SetMagazinePresentation(false);
            if (!IsServerAuthority())
            {
                return;
            }
            EnsureCombatController();
            _combatController.NotifyMagazineReleaseAnimationEvent();
        }

        internal void OnBlacksiteMagazineInsert()
        {
            // This mirrors the release handler: the presentation is applied everywhere and the
            // notification is sent on the server only.
            SetMagazinePresentation(true);
            if (!IsServerAuthority())
            {
                return;
            }
            EnsureCombatController();
            _combatController.NotifyMagazineInsertAnimationEvent();
        }

        internal void OnBlacksiteActionComplete()
        {
            // Like the other event handlers, this returns early on clients so the combat state
            // changes only on the server.
            if (!IsServerAuthority())
            {
                return;
            }
            EnsureCombatController();
            _combatController.NotifyActionCompleteAnimationEvent();
        }

        /// <summary>
        /// A Support member always lays suppression fire. A Rifleman takes over only when a squad
        /// director is found and it reports no living Support member. A Rifleman with no director
        /// does not.
        /// </summary>
        internal bool IsSuppressionFireRole =>
            _tacticalRole == BlacksiteSoldierTacticalRole.Support
            || (_tacticalRole == BlacksiteSoldierTacticalRole.Rifleman
                && TryGetSquadDirector(out BlacksiteSquadDirector director)
                && !director.HasLivingMemberWithRole(
                    BlacksiteSoldierTacticalRole.Support));

        internal BlacksiteLadderPhase LadderPhase
            => (BlacksiteLadderPhase)_ladderPhase.Value;

        private float AnimationRoleMoveSpeed => _animationRoleSpeed.Value;

        /// <summary>
        /// These forwarders use Navigator, which creates the navigator on first access. `_agent`
        /// and `_interactionCoordinator` read `_navigator` directly instead, so they return null
        /// before it exists or after despawn.
        /// </summary>
        private bool _hasLastGoodNavPosition => Navigator.HasLastGoodPosition;
        private Vector3 _lastGoodNavPosition => Navigator.LastGoodPosition;
        internal BlacksiteNavigator Navigator => _navigator ??= new BlacksiteNavigator(this);
        /// <summary>
        /// The brain is also created lazily, but Reset calls elsewhere use `_brain?.` and so never
        /// force it into existence.
        /// </summary>
        internal BlacksiteSoldierBrain Brain => _brain ??= new BlacksiteSoldierBrain(this);

        private NavMeshAgent _agent => _navigator?.Agent;
        private BlacksiteInteractionCoordinator _interactionCoordinator => _navigator?.Interactions;

        /// <summary>
        /// A refusal is reported only while extracting and not yet boarded, and only for at most
        /// one brain decision after the one recorded in `_boardingRefusalDecision`. With a refusal
        /// recorded at decision 7, it is visible at decisions 7 and 8 and null from 9.
        /// </summary>
        internal string BoardingRefusal
        {
            get
            {
                return _extractingToShip
                       && !_boardedShip
                       && _brain != null
                       && _brain.Decisions - _boardingRefusalDecision <= 1
                    ? _boardingRefusal
                    : null;
            }
        }

        private bool _motionHeld => Navigator.MotionHeld;

        internal static SquadNoiseScope AnnounceSquadNoise(BlacksiteSoldierAI source)
            => new SquadNoiseScope(source);

        /// <summary>
        /// Returns false after logging a warning, and writes no state, unless this is the server,
        /// both network objects are spawned, and the mission is initialized, not terminal and
        /// eligible for its contract. Each later phase is timed separately under its own label.
        /// </summary>
        internal bool InitializeServer(BlacksiteRetrievalMissionController mission, Vector3 shipPosition,
            Vector3 outsideMainEntrance, Vector3 insideMainEntrance, Vector3 outsideFireExit,
            int index, int formationSlot, Vector3 formationOffset,
            Vector3[] interiorClearRoute = null)
        {
            if (!IsServerAuthority()
                || NetworkObject == null
                || !NetworkObject.IsSpawned
                || mission == null
                || mission.NetworkObject == null
                || !mission.NetworkObject.IsSpawned
                || !mission.IsInitialized
                || mission.IsTerminal
                || !BlacksiteRetrievalRules.IsContractEligible(mission.Contract))
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Blacksite] Soldier initialization rejected without an eligible active mission and native network spawn.");
                return false;
            }

            // This timestamp is paired with the Record call below, which times the whole reset
            // block.
            long phase = _Shared.MoonContractTimingScope.Timestamp();
            _shipPosition = shipPosition;
            _outsideMainEntrance = outsideMainEntrance;
            _insideMainEntrance = insideMainEntrance;
            _outsideFireExit = outsideFireExit;
            _index = index;
            _squadDirector = mission.SquadDirector;
            // The role comes from the director by member index. The animation seed is derived from
            // the mission id and index, and then drives acceleration and phase offset.
            _tacticalRole = _squadDirector.GetRoleForMember(index);
            _animationSeed = BlacksiteRetrievalTuning.CreateAnimationSeed(mission.MissionNetworkId, index);
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.DeathSfx"))
            {
                RefreshDeathSfx();
            }
            _movementAcceleration = BlacksiteRetrievalTuning.GetMovementAcceleration(_animationSeed);
            _animationPhaseOffset = BlacksiteRetrievalTuning.GetAnimationPhase(_animationSeed);
            _deadHandled = false;
            _deadStateApplied = false;
            _deadServerReleased = false;
            _corpseSettled = false;
            _corpseDeadSince = -1f;
            _serverCrouched = false;
            _crouchEnteredAt = 0f;
            // Negative infinity means no fast crouched movement is in progress.
            _crouchFastMoveStartedAt = float.NegativeInfinity;
            _crouchReentryAllowedAt = 0f;
            // Replicated values are written only when they are not already at their defaults.
            if (_poseFlags.Value != 0) _poseFlags.Value = 0;
            if (_turnAngle.Value != 0f) _turnAngle.Value = 0f;
            // int.MinValue cannot equal a real frame count, so the first facing update is never
            // treated as already done this frame.
            _facingYawFrame = int.MinValue;
            _hasStance = false;
            _hasPatrolLook = false;
            if (_ladderPhase.Value != 0) _ladderPhase.Value = 0;
            if (_traversalKind.Value != 0) _traversalKind.Value = 0;
            if (_ropeDirection.Value != 0) _ropeDirection.Value = 0;
            _ladderPresentationReported = false;
            _jumpPresentationReported = false;
            RestoreGuardTraversalController();
            _guardTraversalMissingKinds = 0;
            if (_crossingPlaybackSpeed.Value != 1f)
                _crossingPlaybackSpeed.Value = 1f;
            isEnemyDead = false;
            isOutside = true;
            // Any seat is released at the current position. The soldier then holds still for a
            // stagger delay labeled "deploy".
            Navigator.EndSeat(transform.position);
            Navigator.Dwell(GetDeploymentStaggerSeconds(), "deploy");
            // The first role cue is set 1 to 3 seconds from now.
            _nextRoleCueTime = Time.time + UnityEngine.Random.Range(1f, 3f);
            _Shared.MoonContractTimingScope.Record("Soldier.Initialize.ResetState", phase);

            long targetBuild = _Shared.MoonContractTimingScope.Timestamp();
            byte equipment;
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.SpawnState.Equipment"))
            {
                // Equipment is chosen from the member's duty, which depends on index and squad
                // size, and from whether the upgrades weapon bridge is available.
                equipment = BlacksiteDeploymentPolicy.Equipment(
                    BlacksiteDeploymentPolicy.Duty(index, mission.MemberCount),
                    BlacksiteUpgradesWeaponBridge.IsAvailable());
            }
            // All identity fields are packed into one replicated value and applied locally at
            // once. This way the server sees the new state without relying on the value-changed
            // callback.
            _spawnState.Value = BlacksiteSoldierSpawnState.Create(
                mission.MissionNetworkId, index, _tacticalRole, formationSlot, formationOffset,
                _animationSeed, new NetworkObjectReference(mission.NetworkObject), SoldierHealth,
                equipment);
            ApplySpawnState(_spawnState.Value, false);
            _Shared.MoonContractTimingScope.Record(
                "Soldier.Initialize.SpawnState", targetBuild);
            // Runtime components are ensured before the combat controller builds the server
            // loadout.
            EnsureRuntimeComponents();
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.CombatLoadout"))
            {
                EnsureCombatController();
                _combatController.ConfigureServerLoadout();
            }
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.SnapToNavMesh"))
            {
                // The soldier is placed on the NavMesh, searching within 5 units of its current
                // position.
                SnapToNavMesh(transform.position, 5f);
            }
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.RegisterMember"))
            {
                mission.SquadDirector.RegisterMember(this);
            }
            using (new _Shared.MoonContractTimingScope("Soldier.Initialize.Activate"))
            {
                using (new _Shared.MoonContractTimingScope("Soldier.Initialize.Activate.Brain"))
                {
                    // Brain memory and intent are cleared so the Spawned decision starts from an
                    // empty state.
                    _brain?.Reset();
                    _intent = default(BlacksiteMemberIntent);
                    _passCombatTarget = false;
                    _droneAttackMarked = false;
                }
                using (new _Shared.MoonContractTimingScope("Soldier.Initialize.Activate.Decision"))
                {
                    RequestDecision(BlacksiteDecisionCause.Spawned);
                }
                using (new _Shared.MoonContractTimingScope("Soldier.Initialize.Activate.DeployCue"))
                {
                    PlayDeployCue();
                }
                using (new _Shared.MoonContractTimingScope("Soldier.Initialize.Activate.Log"))
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Blacksite] Soldier {_index} initialized squad={mission.MissionNetworkId}, role={_tacticalRole}, formation={formationSlot}, seed={_animationSeed}, health={enemyHP}, start={transform.position}, ship={_shipPosition}, outsideMain={_outsideMainEntrance}, insideMain={_insideMainEntrance}.");
                }
                // Returning inside the nested using blocks still disposes each timing scope and
                // records its timing.
                return true;
            }
        }

        /// <summary>
        /// These read replicated spawn state, so clients get the values once the server has written
        /// them.
        /// </summary>
        internal ulong SquadId => _spawnState.Value.SquadId;
        internal int MemberIndex => _spawnState.Value.MemberIndex;
        internal int FormationSlot => _spawnState.Value.FormationSlot;
        internal Vector3 FormationOffset => _spawnState.Value.FormationOffset;
        internal int AnimationSeed => _spawnState.Value.AnimationSeed;
        internal int ReplicatedHealth => _spawnState.Value.Health;
        internal bool ReplicatedDead => _spawnState.Value.IsDead;
        internal bool ReplicatedStunned => _spawnState.Value.IsStunned;
        /// <summary>
        /// This is true as soon as either the local converted flag or the replicated flag is set.
        /// </summary>
        internal bool IsConverted => _convertedApplied || _spawnState.Value.IsConverted;
        internal ulong ConvertedIntoId => _spawnState.Value.ConvertedIntoId;
        internal BlacksiteSoldierRigBinding RigBinding => _rigBinding;
        internal BlacksiteWeaponSnapshot WeaponSnapshot => _weaponState.Value;
        internal BlacksiteSoldierTacticalRole TacticalRole => _tacticalRole;
        internal ulong MissionNetworkId
            => _spawnState.Value.IsConfigured ? _spawnState.Value.MissionReference.NetworkObjectId : 0UL;
        internal bool HasReplicatedIdentity => _spawnState.Value.IsConfigured;
        /// <summary>
        /// A dead soldier counts as boarded.
        /// </summary>
        internal bool HasBoardedShip => isEnemyDead || _boardedShip;

        internal bool ReplicatedBoarded
        {
            // The replicated pose flag and the locally applied boarded visuals each count on their
            // own.
            get { return (_poseFlags.Value & BoardedPoseFlag) != 0 || _boardedVisualsApplied; }
        }

        internal BlacksiteLifecycleState EffectiveLifecycle
        {
            get
            {
                // Death from either the local flag or the replicated state counts. Conversion is
                // passed on only for a destroyed soldier.
                bool destroyed = isEnemyDead || ReplicatedDead;
                return BlacksiteLifecycle.Resolve(
                    _monsterConsumed,
                    destroyed && IsConverted,
                    destroyed,
                    _monsterCaptured,
                    ReplicatedBoarded,
                    (_poseFlags.Value & ClimbingPoseFlag) != 0);
            }
        }

        internal bool AllowsCombatLifecycle
        {
            get { return BlacksiteLifecycle.AllowsCombat(EffectiveLifecycle); }
        }

        internal bool IsWorldInteractionInterrupted
        {
            // Always true on clients, so only the server can drive world interactions.
            get { return !IsServerAuthority() || isEnemyDead || ReplicatedDead || ReplicatedStunned || stunNormalizedTimer > 0f; }
        }

        internal bool InCombat
        {
            get { return _combatController != null && _combatController.HasCombatIntent; }
        }

        internal bool IsSeated => Navigator.BodyWriter == BlacksiteBodyWriter.Seated;

        internal bool IsCombatEngaged
        {
            get
            {
                return _combatController != null && _combatController.HoldsTargetRow;
            }
        }

        internal Component CombatContact
        {
            get
            {
                return _combatController == null ? null : _combatController.CurrentContact;
            }
        }

        internal bool IsRifleGuard
        {
            get
            {
                // With equipment 0, the choice falls back to the duty computed from member index
                // and squad size. Otherwise only equipment value 2 counts.
                if (_spawnState.Value.Equipment == 0)
                {
                    return TryGetMission(out BlacksiteRetrievalMissionController gm)
                           && BlacksiteDeploymentPolicy.Duty(MemberIndex, gm.MemberCount)
                              == BlacksiteDeploymentDuty.ShipGuard;
                }
                return _spawnState.Value.Equipment == 2;
            }
        }

        /// <summary>
        /// A rifle guard stops counting as a ship guard once the objectives report it as called in.
        /// </summary>
        internal bool IsShipGuard
            => IsRifleGuard
               && TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && !missionController.Objectives.GuardCalledIn(NetworkObjectId);

        internal bool IsAboardShip
            => TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && missionController.Objectives.Ship != null
               && missionController.Objectives.Ship.Aboard(transform.position);

        internal bool HasEnteredFacility { get; private set; }

        internal bool IsObjectiveCombatActive
            => _combatController != null && _combatController.HasCombatIntent;

        internal bool IsObjectiveCarrier
            => TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && missionController.Objectives.IsCarrier(NetworkObjectId);

        internal bool HasOccupiedCargoHands
            => TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && missionController.Objectives.OccupiesHands(NetworkObjectId);

        internal bool IsPushingPayload
            => TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && missionController.Objectives.IsPushing(NetworkObjectId);

        internal bool IsEscortingWitness
            => TryGetEscortedWitness(out WhistleblowerEnemyAI _);

        internal bool IsPursuingWitnessInSight
            => TryGetMission(out BlacksiteRetrievalMissionController missionController)
               && missionController.Objectives != null
               && missionController.Objectives.IsPursuingWitnessInSight(NetworkObjectId);

        internal bool HasActiveWorldInteraction
            => _interactionCoordinator != null && _interactionCoordinator.HasActiveTask;

        internal bool IsVoiceCapable
            => _spawnState.Value.IsConfigured
               && !isEnemyDead
               && !ReplicatedDead
               && !ReplicatedStunned
               && !HasActiveWorldInteraction
               && WeaponSnapshot.State != BlacksiteWeaponState.FiringBurst
               && WeaponSnapshot.State != BlacksiteWeaponState.GrenadeCommitted;

        internal bool IsEligibleForSquadVoice => IsVoiceCapable && !_boardedShip;
        internal bool IsServerAuthorityForSquad => IsServerAuthority();
        internal Vector3 CombatMuzzlePosition
        {
            get
            {
                ResolveAttachmentAnchors();
                // Without a muzzle anchor, a point 0.45 units ahead of the eye stands in.
                return _muzzleAnchor != null ? _muzzleAnchor.position : GetEyePosition() + transform.forward * 0.45f;
            }
        }

        internal Vector3 CombatBoreOrigin
        {
            get
            {
                // The weapon-local palm offset is converted to world space. Without a model, the
                // muzzle position is used, which also resolves the anchors.
                GameObject weapon = _weaponVisual != null ? _weaponVisual.Model : null;
                return weapon != null
                    ? weapon.transform.TransformPoint(BlacksiteRiflePose.DominantPalm)
                    : CombatMuzzlePosition;
            }
        }

        internal Transform DriveCarryAnchor
        {
            get
            {
                ResolveAttachmentAnchors();
                // Falls back to the soldier's root transform when no carry anchor resolves.
                return _driveCarryAnchor != null ? _driveCarryAnchor : transform;
            }
        }

        public override void OnNetworkSpawn()
        {
            using (new _Shared.MoonContractTimingScope("Soldier.OnNetworkSpawn"))
            {
                base.OnNetworkSpawn();
                BlacksiteVanillaMonsters.Register(this);
                // The subscription flags stop handlers being added twice if spawn runs again
                // before despawn.
                if (!_networkStateSubscribed)
                {
                    _spawnState.OnValueChanged += OnSpawnStateChanged;
                    _networkStateSubscribed = true;
                }
                if (!_weaponStateSubscribed)
                {
                    _weaponState.OnValueChanged += OnWeaponStateChanged;
                    _weaponStateSubscribed = true;
                }
                if (!_poseFlagsSubscribed)
                {
                    _poseFlags.OnValueChanged += OnPoseFlagsChanged;
                    _poseFlagsSubscribed = true;
                }
                if (!_predatorHoldSubscribed)
                {
                    _predatorHold.OnValueChanged += OnPredatorHoldChanged;
                    _predatorHoldSubscribed = true;
                }
                // After subscribing, the values already present at spawn are applied directly, so
                // they take effect without waiting for a change.
                EnsureBehaviourStates();
                EnsureRuntimeComponents();
                EnsureCombatController();
                // The current reaction sequence is recorded before ApplySpawnState runs.
                _lastAppliedReactionSequence = _spawnState.Value.ReactionSequence;
                ApplySpawnState(_spawnState.Value, false);
                ApplyPredatorHold(_predatorHold.Value);
                ApplyWeaponStateVisual(_weaponState.Value);
                ApplyLifecyclePresentation("network spawn");
            }
        }

        public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
        {
            // Null or destroyed renderers are removed before the base method walks these arrays. A
            // lifecycle that hides the body forces `enable` to false, but a disable request always
            // passes through.
            skinnedMeshRenderers = CompactRenderers(skinnedMeshRenderers);
            meshRenderers = CompactRenderers(meshRenderers);
            if (enable && BlacksiteLifecycle.Hides(EffectiveLifecycle))
                enable = false;
            base.EnableEnemyMesh(enable, overrideDoNotSet, tamperWithMeshes);
        }

        static T[] CompactRenderers<T>(T[] renderers) where T : UnityEngine.Object
        {
            // A null input becomes an empty array, and an array with no nulls is returned as is.
            // Otherwise a new array keeps the live entries in order, so [a, null, b] becomes [a,
            // b]. Unity's overloaded != also treats destroyed objects as null.
            if (renderers == null) return Array.Empty<T>();
            int valid = 0;
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) valid++;
            if (valid == renderers.Length) return renderers;
            var compact = new T[valid];
            int cursor = 0;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) compact[cursor++] = renderers[i];
            return compact;
        }

        public override void OnNetworkDespawn()
        {
            BlacksiteVanillaMonsters.Unregister(this);
            MaskedSoldierLook.Forget(this);
            // The server first drops any carried drive and removes the soldier from its decision
            // queue and squad. Clients skip these steps.
            if (IsServerAuthority())
            {
                DropCarriedDriveServer(BlacksiteReleaseCause.HolderLost, "carrier network despawn");
                if (TryGetMission(out BlacksiteRetrievalMissionController mission))
                    mission.DecisionQueue?.Remove(NetworkObjectId);
                if (TryGetSquadDirector(out BlacksiteSquadDirector director))
                    director.UnregisterMember(this);
            }
            // Each handler is removed only if its flag shows it was added, and the flag is then
            // cleared so a later spawn subscribes again.
            if (_networkStateSubscribed)
            {
                _spawnState.OnValueChanged -= OnSpawnStateChanged;
                _networkStateSubscribed = false;
            }
            if (_weaponStateSubscribed)
            {
                _weaponState.OnValueChanged -= OnWeaponStateChanged;
                _weaponStateSubscribed = false;
            }
            if (_poseFlagsSubscribed)
            {
                _poseFlags.OnValueChanged -= OnPoseFlagsChanged;
                _poseFlagsSubscribed = false;
            }
            if (_predatorHoldSubscribed)
            {
                _predatorHold.OnValueChanged -= OnPredatorHoldChanged;
                _predatorHoldSubscribed = false;
            }
            // The navigator and combat controller are set to null, so the next access or
            // EnsureCombatController call builds fresh ones.
            _navigator?.Dispose();
            _navigator = null;
            _behaviourSelector.Reset();
            _brain?.Reset();
            _combatController?.Reset();
            _strollRawMoveX = _strollRawMoveZ = 0f;
            _restStanceController = null;
            _strollCapability = BlacksiteStrollCapability.None;
            _combatController = null;
            base.OnNetworkDespawn();
        }

        public override void Start()
        {
            // Behaviour states are ensured before base.Start runs.
            EnsureBehaviourStates();
            base.Start();
            EnsureRuntimeComponents();
            EnsureCombatController();
            ApplySpawnState(_spawnState.Value, false);
            ventAnimationFinished = true;
            _lastPosition = transform.position;
            _lastAnimationSampleTime = Time.time;
            _lastAnimationYaw = transform.eulerAngles.y;
            // If server initialization has not run, the ship position defaults to the soldier's
            // own position.
            if (!_initialized) _shipPosition = transform.position;
        }

        public override void Update()
        {
            // Nothing runs until the network object has spawned.
            if (NetworkObject == null || !NetworkObject.IsSpawned)
            {
                return;
            }
            // Converted soldiers expire pending masked looks against real time, not scaled game
            // time.
            if (_convertedApplied)
                MaskedSoldierLook.ExpirePending(Time.realtimeSinceStartup);
            UpdateSpawned();
        }
    }
}
