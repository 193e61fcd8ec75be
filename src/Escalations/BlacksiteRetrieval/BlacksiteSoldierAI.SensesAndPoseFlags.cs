/*
 * Handles the soldier's senses and the pose state it replicates. Sightings and hearings go into a
 * shared BlacksiteWorldModel: new or reacquired threats can be announced to the squad director,
 * and refreshed engaged rows can prompt a new decision. Sight uses linecasts from eye height to up
 * to three sample points per target. Hearing compares distance with a noise range built from
 * horizontal speed, crouch and sprint state, and a reflected voice flag. On the server,
 * UpdatePoseFlagsServer turns crouch hysteresis, stance and traversal state into network variables
 * that clients decode. Presentation LOD, muzzle and helmet lights and the scan node are kept up
 * per instance, with static caches shared across all soldiers.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using BepInEx.Configuration;
using TelviVia.Escalations._Shared;
using TelviVia.Experience;
using TelviVia.Experience.Scan;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>
        /// Drops this member's stale sightings. Every row this slot has seen, with a sighting time
        /// older than now, is marked unseen at now. A row whose sighting was stamped with this same
        /// now value is kept, so sightings already recorded under the current timestamp are not
        /// cleared.
        /// </summary>
        private void ReleaseUnseen(BlacksiteWorldModel world, int slot, float now)
        {
            // Reads world.Rows through an index, so world.Unseen must not reshape this list while
            // the loop runs.
            IReadOnlyList<BlacksiteWorldRow> rows = world.Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                BlacksiteWorldRow row = rows[i];
                if (row.SeenByMember(slot) && row.MemberSawAt(slot) < now)
                {
                    world.Unseen(row.Key, slot, now);
                }
            }
        }

        /// <summary>
        /// Records a hearing with this soldier's NetworkObjectId as reporter and the current
        /// Time.time. The returned change goes through NoteWorldChange, so a first-time hearing can
        /// be logged. It is not announced, because announcements need a Saw source. Does nothing
        /// when no world model is available.
        /// </summary>
        private void NoteHeardServer(ulong key, object subject, BlacksiteWorldClass cls, Vector3 position, bool outside)
        {
            if (TryGetWorld(out BlacksiteWorldModel world))
            {
                NoteWorldChange(world, key,
                    world.Heard(key, subject, cls, position, outside, NetworkObjectId, Time.time));
            }
        }

        private void NoteWorldChange(
            BlacksiteWorldModel world, ulong key, BlacksiteWorldChange change)
        {
            // Only first contact and reacquisition continue; refreshes and any other change kind
            // return here.
            if (change != BlacksiteWorldChange.New && change != BlacksiteWorldChange.Reacquired)
            {
                return;
            }
            // The row can be absent for the key that produced the change, so its absence is
            // tolerated silently.
            if (!world.TryGet(key, out BlacksiteWorldRow row))
            {
                return;
            }
            // Only players and monsters count as threats; witnesses and drones are logged but
            // never announced.
            bool threat = row.Class == BlacksiteWorldClass.Player
                || row.Class == BlacksiteWorldClass.Monster;
            if (BlacksiteDiagnostics.Enabled &&
                (threat
                    || row.Class == BlacksiteWorldClass.Witness
                    || row.Class == BlacksiteWorldClass.Drone))
            {
                BlacksiteDiagnostics.Log("World",
                    $"{(change == BlacksiteWorldChange.New ? "new" : "reacquired")} " +
                    $"entity={key} class={row.Class} source={row.Source} by={MemberIndex}");
            }
            // Only sight-sourced threat rows reach the squad director. A heard player or monster
            // is recorded but not broadcast.
            if (threat && row.Source == BlacksiteWorldSource.Saw &&
                TryGetSquadDirector(out BlacksiteSquadDirector director))
            {
                director.AnnounceContactServer(this, row);
            }
        }

        /// <summary>
        /// Covers the one case the world-change path skips. The entity was already known
        /// (Refreshed), this soldier had no sight of it before, and it is the combat controller's
        /// engaged row. Regaining sight of the current target then asks for a re-decision with
        /// cause World.
        /// </summary>
        private void NoteOwnSight(ulong key, bool hadSight, BlacksiteWorldChange change)
        {
            if (!hadSight && change == BlacksiteWorldChange.Refreshed
                && _combatController != null && _combatController.IsEngagedRow(key))
            {
                RequestDecision(BlacksiteDecisionCause.World);
            }
        }

        /// <summary>
        /// A player is considered only when combat-eligible and either in the same world as this
        /// soldier per BlacksiteWorld.Same or within 6 units horizontally. For example, a player 5
        /// units away on the other side of the same entrance still passes.
        /// </summary>
        private bool CanConsiderPlayer(PlayerControllerB player)
        {
            if (!IsPlayerCombatEligible(player))
            {
                return false;
            }

            return BlacksiteWorld.Same(player, this)
                || HorizontalDistance(player.transform.position, transform.position) <= 6f;
        }

        /// <summary>
        /// Checks run in cost order: the range policy, then up to three linecasts, then the view
        /// cone. Any target within ProximitySenseRange that has line of sight is seen regardless of
        /// facing, and dot stays NaN to show the cone was never checked. rays names the first
        /// sample that passed, or stays "none".
        /// </summary>
        private bool EvaluatePlayerSight(
            PlayerControllerB player, float distance, bool tracked, float threshold,
            out float dot, out string rays)
        {
            dot = float.NaN;
            rays = "none";
            if (!BlacksiteSightPolicy.InRange(distance, tracked))
            {
                return false;
            }
            if (!HasLineOfSight(player, out rays))
            {
                return false;
            }
            if (distance <= ProximitySenseRange)
            {
                return true;
            }

            // The cone is measured to the player's camera position, not the root, and uses the
            // full 3D forward vector. Pitch therefore counts: a player far above the soldier gives
            // a lower dot than one at the same bearing on level ground.
            Vector3 toPlayer = GetPlayerAimPoint(player) - GetEyePosition();
            dot = Vector3.Dot(transform.forward, toPlayer.normalized);
            // With threshold 0.5, a player about 60 degrees off the forward axis (cos 60° = 0.5)
            // is right at the edge of the cone.
            return dot >= threshold;
        }

        /// <summary>
        /// Returns the cosine between the soldier's forward vector and the direction to point,
        /// measured from the eye.
        /// </summary>
        private float MeasureViewDot(Vector3 point)
        {
            Vector3 toPoint = point - GetEyePosition();
            // Points within 0.01 units of the eye (squared 0.0001) would normalize badly, so they
            // count as dead ahead with a value of 1.
            return toPoint.sqrMagnitude > 0.0001f
                ? Vector3.Dot(transform.forward, toPoint.normalized)
                : 1f;
        }

        private bool CanHearPlayer(PlayerControllerB player, float distance)
        {
            // A range of zero means the player is making no sound at all; that player is never
            // heard, even at distance zero.
            float noiseRange = EstimatePlayerNoiseRange(player, distance);
            if (noiseRange <= 0f || distance > noiseRange)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// distance only gates the voice term. A speaking player adds VoiceNoiseRange only when
        /// already inside it. Movement then picks one range, and the larger of the two wins. For
        /// example, a speaking player standing still within voice range yields VoiceNoiseRange. The
        /// same player walking yields max(VoiceNoiseRange, WalkNoiseRange).
        /// </summary>
        private float EstimatePlayerNoiseRange(PlayerControllerB player, float distance)
        {
            float horizontalSpeed = GetPlayerHorizontalSpeed(player);
            float noiseRange = 0f;
            if (distance <= VoiceNoiseRange && PlayerIsSpeaking(player))
            {
                noiseRange = Mathf.Max(noiseRange, VoiceNoiseRange);
            }

            // Below this speed the player's movement makes no noise, so only the voice term is
            // returned; crouch state is not looked at.
            if (horizontalSpeed < CrouchedMoveSpeedMultiplier)
            {
                return noiseRange;
            }
            // Crouching takes priority over sprinting: a crouched player is never given
            // SprintNoiseRange, whatever the speed.
            if (player.isCrouching)
            {
                return Mathf.Max(noiseRange, CrouchNoiseRange);
            }
            // Speed above 4.8 counts as sprinting even when isSprinting is false.
            if (player.isSprinting || horizontalSpeed > 4.8f)
            {
                return Mathf.Max(noiseRange, SprintNoiseRange);
            }
            return Mathf.Max(noiseRange, WalkNoiseRange);
        }

        /// <summary>
        /// Prefers the CharacterController velocity with its vertical part zeroed. Without a
        /// controller, it falls back to a finite difference over cached positions.
        /// </summary>
        private static float GetPlayerHorizontalSpeed(PlayerControllerB player)
        {
            if (player == null)
            {
                return 0f;
            }

            if (player.thisController != null)
            {
                Vector3 controllerVelocity = player.thisController.velocity;
                controllerVelocity.y = 0f;
                return controllerVelocity.magnitude;
            }

            // The position cache is static and keyed by actualClientId, so all soldiers and
            // GetPlanarSpeed read and overwrite the same entries. A client's first sample only
            // seeds the cache and reports 0.
            ulong clientId = player.actualClientId;
            Vector3 currentPosition = player.transform.position;
            if (!LastPlayerPositions.TryGetValue(clientId, out Vector3 lastPosition))
            {
                LastPlayerPositions[clientId] = currentPosition;
                return 0f;
            }

            LastPlayerPositions[clientId] = currentPosition;
            Vector3 displacement = currentPosition - lastPosition;
            displacement.y = 0f;
            // deltaTime is clamped to at least 0.001 so a zero-length frame cannot divide by zero.
            // For example, 0.05 units moved in a 0.02 s frame gives 2.5 units per second.
            return displacement.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
        }

        /// <summary>
        /// Reads a speaking flag from the player's voicePlayerState through reflection. Any
        /// exception along the way, or a missing field or state, yields false.
        /// </summary>
        private static bool PlayerIsSpeaking(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                // The field lookup is cached with a separate resolved flag, so a missing field is
                // looked up only once per process rather than on every call.
                if (!_voicePlayerStateFieldResolved)
                {
                    _voicePlayerStateField = typeof(PlayerControllerB).GetField(
                        "voicePlayerState",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                    _voicePlayerStateFieldResolved = true;
                }
                object state = _voicePlayerStateField?.GetValue(player);
                if (state == null)
                {
                    return false;
                }

                Type stateType = state.GetType();
                // Accessors are cached per runtime type of the state object; a different type
                // triggers a fresh resolution.
                if (_voiceSpeakingStateType != stateType)
                {
                    ResolveVoiceSpeakingAccessor(stateType);
                }
                // The compiled delegate is the fast path. The property and field fallbacks are
                // reached only when compilation failed after a member had already been found.
                if (_voiceSpeakingAccessor != null)
                {
                    return _voiceSpeakingAccessor(state);
                }
                if (_voiceSpeakingProperty != null)
                {
                    return (bool)_voiceSpeakingProperty.GetValue(state);
                }
                if (_voiceSpeakingField != null)
                {
                    return (bool)_voiceSpeakingField.GetValue(state);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attackability comes from the threat adapter registry before the distance and world
        /// gates. Unlike CanSightEnemy, an enemy that cannot be attacked is never considered.
        /// </summary>
        private bool CanConsiderEnemy(EnemyAI enemy)
        {
            if (!BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
            {
                return false;
            }
            return EnemyPassesReachGates(enemy);
        }

        /// <summary>
        /// Decides whether an enemy can be perceived at all, separately from whether it can be
        /// attacked. Dead enemies fail first. The sight policy then gets the rifle-exclusion and
        /// escort-objective flags and may blind the soldier to the enemy. Otherwise the shared
        /// reach gates decide.
        /// </summary>
        private bool CanSightEnemy(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                return false;
            }

            bool excludedFromRifleSight = BlacksiteHazardAwareness.ExcludeFromRifleTargets(enemy);
            bool escortObjective = BlacksiteThreatAdapterRegistry.IsEscortObjective(enemy);
            if (BlacksiteSightPolicy.BlindedByWeaponExclusion(
                excludedFromRifleSight, escortObjective))
            {
                return false;
            }
            return EnemyPassesReachGates(enemy);
        }

        private bool EnemyPassesReachGates(EnemyAI enemy)
        {
            // Self and every other Blacksite soldier are rejected, so squad members never sense
            // each other as enemies.
            if (enemy == this || enemy is BlacksiteSoldierAI)
            {
                return false;
            }

            // Same rule as for players: either in the same world or within 6 horizontal units.
            return BlacksiteWorld.Same(enemy, this)
                || HorizontalDistance(enemy.transform.position, transform.position) <= 6f;
        }

        /// <summary>
        /// droneInside != Outside(this) holds when both are on the same side. For example, with the
        /// soldier outside (Outside true) and the drone outside (droneInside false), false != true
        /// passes. Otherwise the drone must be within 6 horizontal units.
        /// </summary>
        private bool DronePassesReachGates(Vector3 dronePosition, bool droneInside)
        {
            return droneInside != BlacksiteWorld.Outside(this)
                || HorizontalDistance(dronePosition, transform.position) <= 6f;
        }

        /// <summary>
        /// Tries three samples in order: the camera or aim point, the chest (root raised by
        /// CrouchEnterSpeedThreshold), then the shins (root raised 0.35). The first clear ray wins
        /// and its label is reported. Without a StartOfRound instance, the default raycast layers
        /// are used instead of the game's collider mask.
        /// </summary>
        private bool HasLineOfSight(PlayerControllerB player, out string rays)
        {
            rays = "none";
            if (player == null)
            {
                return false;
            }

            Vector3 origin = GetEyePosition();
            Vector3 playerRoot = player.transform.position;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            if (PlayerSampleClear(origin, GetPlayerAimPoint(player), player, mask))
            {
                rays = "camera";
                return true;
            }
            if (PlayerSampleClear(origin, playerRoot + Vector3.up * CrouchEnterSpeedThreshold, player, mask))
            {
                rays = "chest";
                return true;
            }
            if (PlayerSampleClear(origin, playerRoot + Vector3.up * 0.35000002f, player, mask))
            {
                rays = "shins";
                return true;
            }
            return false;
        }

        // Clear when the ray escapes to open space or stops on the target;
        // anything else (body, furniture, corner) is a wall between us.
        private static bool PlayerSampleClear(
            Vector3 origin, Vector3 target, PlayerControllerB player, int mask)
        {
            // Each linecast is counted by the hitch tracer before it runs, so every sample taken
            // adds to the physics query tally.
            BlacksiteHitchTracer.CountPhysicsQuery();
            if (!Physics.Linecast(origin, target, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // Resolving through GetComponentInParent lets a hit on any child collider of the same
            // player count as reaching the target.
            PlayerControllerB hitPlayer = hit.collider != null
                ? hit.collider.GetComponentInParent<PlayerControllerB>()
                : null;
            return hitPlayer == player;
        }

        // Clear when the sample hits the target itself, its nested collider, or
        // nothing. A victim the target is holding does not block the sample.
        private bool HasEnemyLineOfSight(Vector3 aimPoint, EnemyAI enemy,
            out Vector3 sightPoint)
        {
            // sightPoint stays at zero when no sample is clear; otherwise it holds the exact point
            // that passed.
            sightPoint = Vector3.zero;
            if (enemy == null)
            {
                return false;
            }

            Vector3 origin = GetEyePosition();
            Vector3 enemyRoot = enemy.transform.position;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            // An exemption exists only while TryGetCaptureAnchor reports a capture; the anchor
            // position itself is not used here.
            EnemyAI captureVictim = BlacksiteVanillaMonsters.TryGetCaptureAnchor(
                enemy, out Vector3 captureAnchor)
                ? BlacksiteVanillaMonsters.CaptureVictim(enemy)
                : null;
            // When this soldier is the captured victim, no exemption applies, so its own colliders
            // do not count as the target.
            if (ReferenceEquals(captureVictim, this))
            {
                captureVictim = null;
            }

            // A zero aimPoint means no aim point was supplied, so that sample is skipped and
            // checks fall through to torso and legs.
            if (aimPoint != Vector3.zero
                && EnemySampleClear(origin, aimPoint, enemy, mask, captureVictim))
            {
                sightPoint = aimPoint;
                return true;
            }
            Vector3 torso = enemyRoot + Vector3.up * EnemyTorsoSampleHeight;
            if (EnemySampleClear(origin, torso, enemy, mask, captureVictim))
            {
                sightPoint = torso;
                return true;
            }
            Vector3 legs = enemyRoot + Vector3.up * 0.35000002f;
            if (EnemySampleClear(origin, legs, enemy, mask, captureVictim))
            {
                sightPoint = legs;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A hit counts as clear only when it lands on the target enemy or on the exempt enemy. A
        /// hit with no collider counts as blocked.
        /// </summary>
        private static bool EnemySampleClear(Vector3 origin, Vector3 target,
            EnemyAI enemy, int mask, EnemyAI exempt = null)
        {
            BlacksiteHitchTracer.CountPhysicsQuery();
            if (!Physics.Linecast(origin, target, out RaycastHit hit, mask,
                    QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            if (hit.collider == null)
            {
                return false;
            }
            // The EnemyAICollisionDetect script on the struck collider is checked first. Its
            // mainScript names the owning enemy even when the collider is not under that enemy's
            // transform. Otherwise the nearest parent EnemyAI is used.
            EnemyAICollisionDetect detector = hit.collider.GetComponent<EnemyAICollisionDetect>();
            EnemyAI struck = detector != null && detector.mainScript != null
                ? detector.mainScript
                : hit.collider.GetComponentInParent<EnemyAI>();
            return struck == enemy || (exempt != null && struck == exempt);
        }

        /// <summary>
        /// A single torso-height sample, resolved only through the parent EnemyAI, with no capture
        /// exemption.
        /// </summary>
        private bool HasLineOfSight(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return false;
            }
            Vector3 origin = GetEyePosition();
            Vector3 target = enemy.transform.position + Vector3.up * EnemyTorsoSampleHeight;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            BlacksiteHitchTracer.CountPhysicsQuery();
            if (Physics.Linecast(origin, target, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
            {
                EnemyAI struck = hit.collider != null ? hit.collider.GetComponentInParent<EnemyAI>() : null;
                return struck == enemy;
            }
            return true;
        }

        /// <summary>
        /// Has no target exemption, unlike the player and enemy checks. It is clear only when the
        /// linecast hits nothing at all between the eye and aimPoint.
        /// </summary>
        private bool HasDroneLineOfSight(Vector3 aimPoint)
        {
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            BlacksiteHitchTracer.CountPhysicsQuery();
            return !Physics.Linecast(GetEyePosition(), aimPoint, mask, QueryTriggerInteraction.Ignore);
        }

        private Vector3 GetEyePosition()
        {
            return transform.position + Vector3.up * EyeHeight;
        }

        private static Vector3 GetPlayerAimPoint(PlayerControllerB player)
        {
            // The camera position is the preferred aim point; without a camera, the root is raised
            // by VanillaDoorOpenSpeedMultiplier.
            if (player?.gameplayCamera != null)
            {
                return player.gameplayCamera.transform.position;
            }

            return player != null
                ? player.transform.position + Vector3.up * VanillaDoorOpenSpeedMultiplier
                : Vector3.zero;
        }

        /// <summary>
        /// Exposes the same horizontal speed to other code, including its updates to the shared
        /// position cache on the fallback path.
        /// </summary>
        internal static float GetPlanarSpeed(PlayerControllerB player)
        {
            return GetPlayerHorizontalSpeed(player);
        }

        /// <summary>
        /// The type and all cached accessors are recorded and reset before the search. A type whose
        /// search fails, or throws, is therefore not searched again until a different state type
        /// appears.
        /// </summary>
        private static void ResolveVoiceSpeakingAccessor(Type stateType)
        {
            _voiceSpeakingStateType = stateType;
            _voiceSpeakingAccessor = null;
            _voiceSpeakingProperty = null;
            _voiceSpeakingField = null;
            if (stateType == null)
            {
                return;
            }

            try
            {
                System.Linq.Expressions.ParameterExpression state =
                    System.Linq.Expressions.Expression.Parameter(typeof(object), "state");
                System.Linq.Expressions.UnaryExpression typedState =
                    System.Linq.Expressions.Expression.Convert(state, stateType);

                // Names are tried in array order. For each name, a non-indexed bool property is
                // preferred over a bool field of the same name, and the first match ends the
                // search.
                for (int i = 0; i < VoiceSpeakingMemberNames.Length; i++)
                {
                    string name = VoiceSpeakingMemberNames[i];
                    System.Reflection.PropertyInfo property = stateType.GetProperty(
                        name,
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                    if (property != null
                        && property.PropertyType == typeof(bool)
                        && property.GetIndexParameters().Length == 0)
                    {
                        _voiceSpeakingProperty = property;
                        // Compiles state => ((stateType)state).property into a Func<object, bool>.
                        // The Convert node performs the cast from object to the concrete type.
                        _voiceSpeakingAccessor =
                            System.Linq.Expressions.Expression.Lambda<Func<object, bool>>(
                                System.Linq.Expressions.Expression.Property(typedState, property),
                                state).Compile();
                        return;
                    }

                    System.Reflection.FieldInfo field = stateType.GetField(
                        name,
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(bool))
                    {
                        _voiceSpeakingField = field;
                        _voiceSpeakingAccessor =
                            System.Linq.Expressions.Expression.Lambda<Func<object, bool>>(
                                System.Linq.Expressions.Expression.Field(typedState, field),
                                state).Compile();
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                // Only a debug message is logged. Any member found before the exception stays
                // cached for the reflection fallback.
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts.Blacksite] Voice speaking accessor unavailable for "
                    + stateType.FullName + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Server-only: computes the replicated pose byte, rope direction, traversal kind, ladder
        /// phase and crossing playback speed. Clients decode these values rather than deriving
        /// them. Each network variable is written only when its value differs from the stored one.
        /// </summary>
        private void UpdatePoseFlagsServer(bool forceInactive)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            // Boarding the ship or being captured by a monster counts as not alive for traversal
            // and rope state. Neither condition forces the standard stance.
            bool alive = !isEnemyDead && !_spawnState.Value.IsDead
                && !_boardedShip && !_monsterCaptured;
            bool roping = alive && Navigator.IsRappelling;
            // Stores 0 when not rappelling (or not alive), 2 while ascending, and 1 for any other
            // rappel.
            _ropeDirection.Value = (byte)(roping
                ? (Navigator.IsAscendingRope ? 2 : 1) : 0);
            // standard means forced inactive or dead, and suppresses aiming and crouching.
            bool standard = forceInactive || isEnemyDead || _spawnState.Value.IsDead;
            bool stunned = _spawnState.Value.IsStunned || stunNormalizedTimer > 0f;
            // The sidearm is ready only with free hands, no climbing pose and a combat controller.
            // There must also be either a monster being watched with a reaction, or a weapon that
            // is not Disabled together with combat intent.
            bool sidearmReady = !standard && !stunned
                && !HasOccupiedCargoHands
                && !_climbingPose
                && _combatController != null
                && ((_watchingMonster && _monsterReaction != null)
                    || (WeaponSnapshot.State != BlacksiteWeaponState.Disabled
                        && _combatController.HasCombatIntent));
            // Only Support and RearGuard roles may crouch; every other role is held standing.
            bool posture = _tacticalRole == BlacksiteSoldierTacticalRole.Support
                || _tacticalRole == BlacksiteSoldierTacticalRole.RearGuard;
            float speed = GetServerPlanarSpeed();
            bool crouched = _serverCrouched;
            if (standard || stunned || !posture)
            {
                crouched = false;
            }
            else if (crouched)
            {
                // Crouch exit uses hysteresis. The fast-move timer starts on the first tick with
                // speed above CrouchExitSpeedThreshold and resets whenever speed drops back.
                if (speed > CrouchExitSpeedThreshold)
                {
                    if (float.IsNegativeInfinity(_crouchFastMoveStartedAt))
                    {
                        _crouchFastMoveStartedAt = Time.time;
                    }
                }
                else
                {
                    _crouchFastMoveStartedAt = float.NegativeInfinity;
                }

                bool minimumHold = Time.time - _crouchEnteredAt
                    >= CrouchMinimumHoldSeconds;
                bool fastMoveLatched =
                    !float.IsNegativeInfinity(_crouchFastMoveStartedAt)
                    && Time.time - _crouchFastMoveStartedAt
                    >= CrouchFastMoveExitDelaySeconds;
                // Leaving a crouch requires the minimum hold to have elapsed, and either loss of
                // sidearm readiness or sustained fast movement. For example, a soldier crouched at
                // t=0 and moving fast from t=1 stands at max(CrouchMinimumHoldSeconds, 1 +
                // CrouchFastMoveExitDelaySeconds).
                if (minimumHold && (!sidearmReady || fastMoveLatched))
                {
                    crouched = false;
                }
            }
            else
            {
                // Standing clears any pending fast-move timer. Re-entering a crouch needs
                // readiness, an expired re-entry cooldown, and speed below
                // CrouchEnterSpeedThreshold.
                _crouchFastMoveStartedAt = float.NegativeInfinity;
                if (sidearmReady && Time.time >= _crouchReentryAllowedAt
                    && speed < CrouchEnterSpeedThreshold)
                {
                    crouched = true;
                }
            }
            // On a transition, either the entry time is recorded or the re-entry cooldown starts.
            // The fast-move timer is cleared either way. Agent move speed is then reapplied so
            // navigation matches the new posture.
            if (crouched != _serverCrouched)
            {
                _serverCrouched = crouched;
                if (crouched)
                {
                    _crouchEnteredAt = Time.time;
                    _crouchFastMoveStartedAt = float.NegativeInfinity;
                }
                else
                {
                    _crouchReentryAllowedAt = Time.time + CrouchReentryCooldownSeconds;
                    _crouchFastMoveStartedAt = float.NegativeInfinity;
                }
                ApplyAgentMoveSpeed();
            }

            byte flags = 0;
            if (sidearmReady)
            {
                flags |= AimingPoseFlag;
            }
            if (_serverCrouched)
            {
                flags |= CrouchedPoseFlag;
            }
            // The stance code is shifted into its bit field and masked, so it cannot spill into
            // the other flag bits.
            flags |= (byte)((ResolveServerAnimationStance(standard, stunned) << StancePoseShift)
                & StancePoseMask);
            if (_boardedShip)
            {
                flags |= BoardedPoseFlag;
            }

            // shipCrossing is null when the soldier is not alive or has no navigator.
            BlacksiteShipCrossingKind? shipCrossing = alive
                ? _navigator?.ShipCrossingKind : null;
            bool climbing = alive && _navigator?.IsWorldClimbing == true;
            // The climbing pose is set when the ship crossing needs both hands for the current
            // ladder phase, or during any world climb.
            if ((shipCrossing.HasValue
                    && BlacksiteLinkCrossing.ShipCrossingTakesHands(
                        shipCrossing.Value, _navigator.LadderPhase))
                || climbing)
            {
                flags |= ClimbingPoseFlag;
            }

            // A jump is reported only when no ship crossing is active.
            bool jumping = alive && !shipCrossing.HasValue
                && _navigator?.IsJumping == true;
            if (jumping)
            {
                flags |= JumpingPoseFlag;
            }

            byte traversalKind = alive
                ? (byte)ResolveServerTraversalKind(shipCrossing, jumping)
                : (byte)BlacksiteTraversalKind.None;
            if (_traversalKind.Value != traversalKind)
            {
                _traversalKind.Value = traversalKind;
            }
            byte ladderPhase = alive && _navigator != null
                ? (byte)_navigator.LadderPhase
                : (byte)BlacksiteLadderPhase.None;
            if (_ladderPhase.Value != ladderPhase)
            {
                _ladderPhase.Value = ladderPhase;
            }

            bool roped = shipCrossing == BlacksiteShipCrossingKind.RopeDescend
                || shipCrossing == BlacksiteShipCrossingKind.RopeAscend;
            // Jumps get a speed from the jump presentation. Rope crossings scale the rope clip
            // length to the crossing duration. All other states play at normal speed, 1.
            float crossingPlaybackSpeed = jumping
                ? BlacksiteTraversalPresentation.JumpAnimatorSpeed(
                    _navigator.CrossingSeconds)
                : roped
                    ? BlacksiteTraversalPresentation.CrossingAnimatorSpeed(
                        BlacksiteEquipmentAssets.RopeClipSeconds,
                        _navigator.CrossingSeconds)
                    : 1f;
            if (_crossingPlaybackSpeed.Value != crossingPlaybackSpeed)
            {
                _crossingPlaybackSpeed.Value = crossingPlaybackSpeed;
            }
            if (_poseFlags.Value != flags)
            {
                _poseFlags.Value = flags;
            }
            // Aim publishing is given the same readiness value that set AimingPoseFlag.
            PublishAimPointServer(sidearmReady);
        }

        /// <summary>
        /// Jumping takes priority. Ship crossings map to their traversal kinds only for rope
        /// ascent, rope descent and ladder up. Any other crossing kind falls through to the
        /// world-climb check, which reports LadderUp or LadderDown, or None.
        /// </summary>
        private BlacksiteTraversalKind ResolveServerTraversalKind(
            BlacksiteShipCrossingKind? shipCrossing, bool jumping)
        {
            if (jumping)
            {
                return _navigator.IsRunningJump
                    ? BlacksiteTraversalKind.JumpRunning
                    : BlacksiteTraversalKind.Jump;
            }
            if (shipCrossing.HasValue)
            {
                switch (shipCrossing.Value)
                {
                    case BlacksiteShipCrossingKind.RopeAscend:
                        return BlacksiteTraversalKind.RopeAscend;
                    case BlacksiteShipCrossingKind.RopeDescend:
                        return BlacksiteTraversalKind.RopeDescend;
                    case BlacksiteShipCrossingKind.LadderUp:
                        return BlacksiteTraversalKind.LadderUp;
                }
            }
            return _navigator?.IsWorldClimbing == true
                ? _navigator.IsWorldClimbingUp
                    ? BlacksiteTraversalKind.LadderUp
                    : BlacksiteTraversalKind.LadderDown
                : BlacksiteTraversalKind.None;
        }

        /// <summary>
        /// The server computes the stance directly. Clients decode it from the replicated pose byte
        /// with the same mask and shift used when the byte was built.
        /// </summary>
        private int ResolveAnimationStance()
        {
            return IsServerAuthority()
                ? ResolveServerAnimationStance(isEnemyDead || _spawnState.Value.IsDead,
                    _spawnState.Value.IsStunned || stunNormalizedTimer > 0f)
                : (_poseFlags.Value & StancePoseMask) >> StancePoseShift;
        }

        /// <summary>
        /// Stance codes are 3 for dead, 2 for stunned, 1 for combat-engaged or aware, and 0
        /// otherwise, checked in that order.
        /// </summary>
        private int ResolveServerAnimationStance(bool dead, bool stunned)
        {
            return dead ? 3 : stunned ? 2
                : (IsCombatEngaged || IsAware) ? 1 : 0;
        }

        /// <summary>
        /// When the presentation LOD config is on, the observer is the active camera, falling back
        /// to the local player's gameplay camera. Otherwise distance stays 0 and rendered stays
        /// true. The policy then steps the stored LOD state and budgets this frame's work per
        /// member. Server authority adjusts the budget before it is cached.
        /// </summary>
        private BlacksiteSoldierLodFrame TickPresentationLod()
        {
            int frameCount = Time.frameCount;
            float observerDistance = 0f;
            bool rendered = true;
            bool observed = Bootstrap.ContractsBootstrap.BlacksiteSoldierPresentationLod is
                ConfigEntry<bool> presentationLod && presentationLod.Value;
            if (observed)
            {
                Camera observer = StartOfRound.Instance != null
                    ? StartOfRound.Instance.activeCamera : null;
                if (observer == null)
                {
                    PlayerControllerB local = GameNetworkManager.Instance != null
                        ? GameNetworkManager.Instance.localPlayerController : null;
                    observer = local != null ? local.gameplayCamera : null;
                }
                if (observer != null)
                {
                    observerDistance = Vector3.Distance(
                        observer.transform.position, transform.position);
                    rendered = AnyLodRendererVisible();
                }
            }
            BlacksiteSoldierLodTier previous = _lod.Tier;
            bool hadPresentation = _lod.Initialised;
            BlacksiteSoldierLodTier current = BlacksiteSoldierLodPolicy.Step(
                ref _lod, observerDistance, rendered, Time.time, frameCount);
            // The first step only initialises the LOD state; tier changes are logged only
            // afterwards.
            if (hadPresentation && current != previous && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Lod",
                    $"member={MemberIndex}, from={previous}, to={current}, d={observerDistance:0.0}, visible={rendered}, frame={frameCount}");
            }
            BlacksiteSoldierLodFrame frame = BlacksiteSoldierLodPolicy.Budget(
                in _lod, frameCount, MemberIndex);
            if (IsServerAuthority())
            {
                frame = BlacksiteSoldierLodPolicy.ForServerAuthority(in frame);
            }
            _lodFrame = frame;
            return frame;
        }

        /// <summary>
        /// Without a renderer list, the soldier counts as visible. Destroyed entries are skipped,
        /// and any visible renderer returns true at once. Live renderers that are all invisible
        /// give false; for example, two live hidden renderers give false.
        /// </summary>
        private bool AnyLodRendererVisible()
        {
            if (_lodRenderers == null)
            {
                return true;
            }
            bool anyLive = false;
            for (int i = 0; i < _lodRenderers.Length; i++)
            {
                Renderer candidate = _lodRenderers[i];
                if (candidate == null)
                {
                    continue;
                }
                if (candidate.isVisible)
                {
                    return true;
                }
                anyLive = true;
            }
            // With no live renderer left, fail visible.
            return !anyLive;
        }

        /// <summary>
        /// Each effect is turned off once its off time has passed. The intensity and enabled checks
        /// make this write only on the tick the effect ends.
        /// </summary>
        private void UpdateMuzzleLight()
        {
            if (_muzzleLight != null
                && _muzzleLight.intensity > 0f
                && Time.time >= _muzzleLightOffTime)
            {
                _muzzleLight.intensity = 0f;
            }

            if (_muzzleFlashRenderer != null
                && _muzzleFlashRenderer.enabled
                && Time.time >= _muzzleVisualOffTime)
            {
                _muzzleFlashRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Runs once: it retries each call until the rig binding is valid, and sets the flag only
        /// after all four anchors are copied.
        /// </summary>
        private void ResolveAttachmentAnchors()
        {
            if (_attachmentsResolved)
            {
                return;
            }
            if (_rigBinding == null || !_rigBinding.IsValid)
            {
                return;
            }

            _headAnchor = _rigBinding.Head;
            _muzzleAnchor = _rigBinding.Muzzle;
            _driveCarryAnchor = _rigBinding.CarryAnchor;
            _magazineVisual = _rigBinding.Magazine;

            _attachmentsResolved = true;
        }

        /// <summary>
        /// Needs the muzzle anchor from ResolveAttachmentAnchors. Before that, nothing is moved.
        /// Effects are reparented without keeping world position and zeroed in local space, so they
        /// sit exactly on the anchor.
        /// </summary>
        private void AttachMuzzleEffects()
        {
            if (_muzzleAnchor == null)
            {
                return;
            }

            Vector3 originAnchor = Vector3.zero;
            if (_muzzleLight != null)
            {
                _muzzleLight.transform.SetParent(_muzzleAnchor, false);
                _muzzleLight.transform.localPosition = originAnchor;
                _muzzleLight.transform.localRotation = Quaternion.identity;
            }
            if (_muzzleFlashRenderer != null)
            {
                _muzzleFlashRenderer.transform.SetParent(_muzzleAnchor, false);
                _muzzleFlashRenderer.transform.localPosition = originAnchor;
                _muzzleFlashRenderer.transform.localRotation = Quaternion.identity;
            }
        }

        private void UpdateHelmetLightPose()
        {
            if (_helmetLight == null)
            {
                return;
            }

            // Shadows are forced off only when the config entry exists and is false. The base
            // shadow mode is restored once the entry is true or missing again, but only if this
            // code turned shadows off.
            ConfigEntry<bool> shadowsEntry = ContractsBootstrap.BlacksiteHelmetLightShadows;
            if (shadowsEntry != null && !shadowsEntry.Value)
            {
                if (_helmetLight.shadows != LightShadows.None)
                {
                    _helmetLight.shadows = LightShadows.None;
                    _helmetLightShadowsForcedOff = true;
                }
            }
            else if (_helmetLightShadowsForcedOff)
            {
                _helmetLight.shadows = _helmetLightBaseShadows;
                _helmetLightShadowsForcedOff = false;
            }

            TimeOfDay timeOfDay = TimeOfDay.Instance;
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            // Day progress is currentDayTime / totalTime, giving 0.5 at midday, and is 0 when
            // there is no time data.
            float dayProgress = timeOfDay != null && timeOfDay.totalTime > 0f
                ? timeOfDay.currentDayTime / timeOfDay.totalTime
                : 0f;
            // The policy is given the light's current enabled state, so its decision can depend on
            // what it decided before.
            _helmetLight.enabled = BlacksiteHelmetLightPolicy.Enabled(
                !isEnemyDead,
                isOutside,
                level != null && level.planetHasTime,
                dayProgress,
                _helmetLight.enabled);

            // Intensity scaling is skipped for dead soldiers and lights whose base intensity is
            // zero or negative.
            if (isEnemyDead || _helmetLightBaseIntensity <= 0f)
            {
                return;
            }

            float powerFactor = BlacksiteHelmetLightPolicy.GetPowerFactor(
                _tacticalRole, isOutside);
            // For example, a base intensity of 2 with a power factor of 0.5 sets the light to 1.
            // The write happens only when the value differs beyond Mathf.Approximately.
            float intensity = _helmetLightBaseIntensity * powerFactor;
            if (!Mathf.Approximately(_helmetLight.intensity, intensity))
            {
                _helmetLight.intensity = intensity;
            }
        }

        /// <summary>
        /// Reuses a child with this name or creates one, so repeated calls do not add duplicate
        /// scan nodes. The node is placed 1.45 units up and given a trigger sphere of radius 0.95.
        /// It then gets ScanNodeProperties set up by the scan policy as a hazard, with scrap value
        /// 0.
        /// </summary>
        private void EnsureScanNode()
        {
            Transform existing = transform.Find("BlacksiteSoldierScanNode");
            GameObject scanNode = existing != null
                ? existing.gameObject
                : new GameObject("BlacksiteSoldierScanNode");
            scanNode.transform.SetParent(transform, false);
            scanNode.transform.localPosition = new Vector3(0f, 1.45f, 0f);
            SphereCollider collider = scanNode.GetComponent<SphereCollider>();
            if (collider == null)
            {
                collider = scanNode.AddComponent<SphereCollider>();
            }

            collider.radius = 0.95f;
            collider.isTrigger = true;
            _scanNode = scanNode.GetComponent<ScanNodeProperties>();
            if (_scanNode == null)
            {
                _scanNode = scanNode.AddComponent<ScanNodeProperties>();
            }

            // scrapValue is set after the policy is applied, so it is zero whatever the policy
            // set.
            ScanNodePolicy.Apply(_scanNode, ScanNodeRole.Hazard, 1,
                "BLACKSITE SOLDIER", GetScanSubText(), -1);
            _scanNode.scrapValue = 0;
        }

        private string GetScanSubText()
        {
            return string.Empty;
        }

        /// <summary>
        /// The combat controller is created lazily, and only once for each soldier.
        /// </summary>
        private void EnsureCombatController()
        {
            if (_combatController == null)
            {
                _combatController = new BlacksiteCombatController(this);
            }
        }
    }
}
