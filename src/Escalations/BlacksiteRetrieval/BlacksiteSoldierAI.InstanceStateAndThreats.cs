/*
 * Holds one squad member's server-written replicated state and its local caches, plus the server
 * logic for surviving a lost transport and for judging threats. When the transport is lost,
 * TickStrandedServer first tries a short defensive stand. Failing that, it walks an indoor member
 * to the main entrance to exit, or an outdoor member to a rally slot, until
 * TryReattachTransportServer re-registers it with a live mission's squad director.
 * ResolveThreatIntent ranks rescue, then ignoring a monster another member is already rescuing,
 * then a policy decision for an engageable contact, and falls back to Engage. Monster alert orders
 * last six seconds, may be refreshed or replaced by distance policy, and once yielded that monster
 * is refused. The IVisibleThreat members report this soldier's threat level, velocity and carried
 * drive to other code.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>One network-synchronized squad member. The host writes its replicated state.</summary>
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        private readonly BlacksiteBehaviourSelector _behaviourSelector =
            new BlacksiteBehaviourSelector();
        /// <summary>
        /// Only the server may write these NetworkVariables, and every client reads them, so the
        /// host's values drive spawn, weapon, pose, ladder, aim and animation state on all peers.
        /// </summary>
        private readonly NetworkVariable<BlacksiteSoldierSpawnState> _spawnState =
            new NetworkVariable<BlacksiteSoldierSpawnState>(
                default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<BlacksiteWeaponSnapshot> _weaponState =
            new NetworkVariable<BlacksiteWeaponSnapshot>(
                default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _poseFlags =
            new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _ladderPhase =
            new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        /// <summary>
        /// Starts at 3.6 so clients have a nonzero animation role speed before the server first
        /// writes it.
        /// </summary>
        private readonly NetworkVariable<float> _animationRoleSpeed =
            new NetworkVariable<float>(3.6f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _turnAngle =
            new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private int _acquiredChangeCount = int.MinValue;
        /// <summary>
        /// int.MinValue is below any frame count, so the first frame comparison cannot match a
        /// stale value.
        /// </summary>
        private int _facingYawFrame = int.MinValue;
        private float _idleVariantStillSince = -1f;
        private BlacksiteStrollCapability _strollCapability = BlacksiteStrollCapability.None;
        private readonly NetworkVariable<Vector3> _aimPoint =
            new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private BlacksiteSoldierTacticalRole _tacticalRole = BlacksiteSoldierTacticalRole.Rifleman;
        private float _lastFootstepCycle = -1f;
        private int _lastFootstepClipIndex = -1;
        private int _lastGearClipIndex = -1;
        private bool _nextLegacyStepIsLeft = true;
        private float _corpseDeadSince = -1f;
        private BlacksiteSoldierLodFrame _lodFrame = BlacksiteSoldierLodPolicy.Full;
        private readonly Dictionary<int, AnimatorControllerParameterType> _animatorParameters =
            new Dictionary<int, AnimatorControllerParameterType>();
        private readonly Dictionary<int, bool> _animatorStates = new Dictionary<int, bool>();
        private float _crouchFastMoveStartedAt = float.NegativeInfinity;
        private float _movementAcceleration = 18f;
        private float _lastStimulusTime = float.NegativeInfinity;
        private float _burstCadenceCommittedUntil = float.NegativeInfinity;
        private readonly NavMeshPath _navPath = new NavMeshPath();
        private int _approachOrderFrame = -1;
        /// <summary>
        /// Start empty and are presumably resized together, so index i of targets, kinds and clear
        /// distances describe the same sweep entry.
        /// </summary>
        private Vector3[] _facingSweepTargets = Array.Empty<Vector3>();
        private byte[] _facingSweepKinds = Array.Empty<byte>();
        private float[] _facingSweepClear = Array.Empty<float>();
        /// <summary>
        /// Fixed three entries, one per room side sampled.
        /// </summary>
        private readonly float[] _roomSideClear = new float[3];
        private float _lastDamageTakenAt = float.NegativeInfinity;
        /// <summary>
        /// Time-stamped movement samples kept in queues so old entries can be dropped from the
        /// front as they age out.
        /// </summary>
        private readonly Queue<(float Time, float Metres)> _movementSamples =
            new Queue<(float, float)>();
        private readonly Queue<(float time, float distance)> _motionSamples1s =
            new Queue<(float, float)>();
        private readonly NetworkVariable<byte> _ropeDirection =
            new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _traversalKind =
            new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _crossingPlaybackSpeed =
            new NetworkVariable<float>(1f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<BlacksiteBatonSnapshot> _baton =
            new NetworkVariable<BlacksiteBatonSnapshot>(
                default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly Dictionary<Renderer, bool> _rifleRenderers =
            new Dictionary<Renderer, bool>();
        private readonly List<Renderer> _rifleRendererScratch = new List<Renderer>();
        private int _rifleRendererChildCount = -1;
        private readonly HashSet<int> _batonHitTargets = new HashSet<int>();
        /// <summary>
        /// Fixed-capacity buffers: a query writing into them captures at most 48 contacts and 32
        /// blocking hits.
        /// </summary>
        private readonly Collider[] _batonContacts = new Collider[48];
        private readonly RaycastHit[] _batonBlocks = new RaycastHit[32];
        private readonly NavMeshPath _batonPath = new NavMeshPath();
        private int _carryLayer = -1;
        private float _batonRange = -1f;
        private float _batonAngle = -1f;
        /// <summary>
        /// NaN marks that no vertical baton measure has been taken yet, distinct from any real
        /// angle or height.
        /// </summary>
        private float _batonVertical = float.NaN;
        private string _batonBlocked = "none";
        private readonly HashSet<int> _batonSweepColliders = new HashSet<int>();
        private float _batonPredictedRange = -1f;
        private float _batonContactTrackedAt = float.NegativeInfinity;
        private readonly BatonCandidate[] _batonCandidates = new BatonCandidate[48];
        private float _idleSince = -1f;
        private int _lifecycleHierarchy = -1;
        private readonly Dictionary<Renderer, bool> _lifecycleRenderers =
            new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider, bool> _lifecycleColliders =
            new Dictionary<Collider, bool>();
        private int _escortedWitnessFrame = -1;
        private readonly NetworkVariable<BlacksitePredatorHold> _predatorHold =
            new NetworkVariable<BlacksitePredatorHold>(
                default, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private Quaternion _predatorPoseRotation = Quaternion.identity;
        /// <summary>
        /// positiveInfinity serves as the "no look target" marker, since no real position has
        /// infinite coordinates.
        /// </summary>
        private Vector3 _holdLookFor = Vector3.positiveInfinity;
        internal int PerceptionSlot { get; set; } = -1;
        private float _lastCombatHitPoseAt = float.NegativeInfinity;
        private readonly BlacksiteEventCooldown _contactCooldown =
            new BlacksiteEventCooldown();
        private readonly BlacksiteEventCooldown _reactionCooldown =
            new BlacksiteEventCooldown();

        /// <summary>
        /// These diagnostic properties start as "none" or Engage until the first traversal or
        /// threat evaluation overwrites them.
        /// </summary>
        internal string LastTraversalMilestone { get; private set; } = "none";

        internal BlacksiteThreatIntent LastThreatIntent { get; private set; } =
            BlacksiteThreatIntent.Engage;
        internal string LastThreatProfile { get; private set; } = "none";

        /// <summary>
        /// Re-attaches a stranded member once the mission is still live, its ship is grounded and a
        /// squad director exists. It waits at least ReattachDelaySeconds after stranding, then
        /// clears the stranded flags, re-registers the member and asks for a fresh decision.
        /// </summary>
        private void TryReattachTransportServer()
        {
            if (Time.time - _strandedSince < ReattachDelaySeconds)
            {
                return;
            }
            // ignoreTransportLoss lets the mission be read while _transportLost is still set; a
            // terminal mission or an airborne ship keeps the member stranded and retries on a
            // later call.
            if (!TryGetMission(out var mission, ignoreTransportLoss: true) || mission.IsTerminal
                || mission.Objectives.Ship == null || !mission.Objectives.Ship.IsGrounded
                || mission.SquadDirector == null)
            {
                return;
            }
            var ship = mission.Objectives.Ship;
            // Flags are cleared before RegisterMember so the director sees a member that is no
            // longer stranded, and the destination is invalidated so the old stranded goal is not
            // kept.
            _transportLost = false;
            _squadDirector = mission.SquadDirector;
            _squadDirector.RegisterMember(this);
            Navigator.InvalidateDestination(false);
            _hasStrandedGoal = false;
            _strandedHoldLogged = false;
            // A defensive stand opened while withdrawing must not survive re-attachment.
            if (_combatController != null)
            {
                _combatController.DefendingDuringWithdrawal = false;
            }
            BlacksiteDiagnostics.Log("Survivor", $"member={MemberIndex}, "
                + "transport re-attached: mission live, ship grounded, "
                + $"accessGeneration={ship.AccessGeneration}.");
            RequestDecision(BlacksiteDecisionCause.Outcome);
            // A member that drifted off the NavMesh while stranded is rebound in place so its
            // agent can take new destinations.
            if (_agent != null && _agent.enabled && !_agent.isOnNavMesh)
            {
                BindNavigationInPlace("transport re-attached off navmesh");
            }
        }

        /// <summary>
        /// Returns true while the member holds a short defensive stand during withdrawal, which
        /// lets the stranded tick skip movement. Members carrying cargo, out of ammunition, without
        /// a combat controller or inside a committed traversal never stand.
        /// </summary>
        private bool TryDefendDuringWithdrawal()
        {
            if (HasOccupiedCargoHands || _combatController == null ||
                _combatController.AmmunitionExhausted || HasCommittedJobTraversal)
            {
                return false;
            }
            // Expiry check: a window opened at t=10 closes here at t=13. The code then falls
            // through to the target search below, so a fresh 3-second window can open on the same
            // tick if a target is still within 16m and visible.
            if (_defensiveWindow && Time.time >= _defendUntil)
            {
                _defensiveWindow = false;
                _combatController.DefendingDuringWithdrawal = false;
            }
            if (_defensiveWindow)
            {
                // An open defensive stand ends as soon as the current position
                // can no longer observe a target within 16m; it is never extended.
                if (!_combatController.RevalidateDefensiveWindow(transform.position, 16f))
                {
                    _defensiveWindow = false;
                    _combatController.DefendingDuringWithdrawal = false;
                    return false;
                }
                _combatController.DefendingDuringWithdrawal = true;
                _combatController.CombatSuspendedForThreat = false;
                return true;
            }
            // Opening a stand needs a combat target, a player or an enemy, whose aim point is
            // within 16m and in line of sight.
            if (!TryFindCombatTarget(out var player, out var enemy))
            {
                return false;
            }
            // Players are aimed at through GetPlayerAimPoint; enemies are sampled at their root
            // raised by EnemyTorsoSampleHeight.
            Vector3 point = player != null
                ? GetPlayerAimPoint(player)
                : enemy.transform.position + Vector3.up * EnemyTorsoSampleHeight;
            if (Vector3.Distance(transform.position, point) > 16f
                || !HasCombatLineOfSight(point, player, enemy))
            {
                return false;
            }
            if (!_defensiveWindow)
            {
                _defensiveWindow = true;
                _defendUntil = Time.time + 3f;
            }
            // Suspension for threat is cleared so the controller actually fires during the stand.
            _combatController.DefendingDuringWithdrawal = true;
            _combatController.CombatSuspendedForThreat = false;
            if (player != null)
            {
                _combatController.EngagePlayer(player);
            }
            else
            {
                _combatController.EngageEnemy(enemy);
            }
            return true;
        }

        /// <summary>
        /// Picks an outdoor rally goal for a stranded member and caches it in _strandedGoal. Each
        /// member gets a slot 4m from _groundRally at MemberIndex times 60 degrees: index 0 points
        /// along world forward, index 2 at 120 degrees, and index 6 wraps back onto index 0's slot.
        /// </summary>
        private Vector3 ResolveStrandedGoal()
        {
            Vector3 slot = Quaternion.Euler(0f, MemberIndex * 60f, 0f)
                           * Vector3.forward * 4f;
            // Fallback chain: the NavMesh point near the slot, then a NavMesh point within 4m of
            // the rally itself, then the last known good NavMesh position, and finally the raw
            // rally point.
            Vector3 goal = NavMesh.SamplePosition(
                _groundRally + slot, out NavMeshHit hit,
                VanillaDoorOpenSpeedMultiplier, NavMesh.AllAreas)
                    ? hit.position
                    : NavMesh.SamplePosition(
                        _groundRally, out hit, 4f, NavMesh.AllAreas)
                        ? hit.position : _hasLastGoodNavPosition
                            ? _lastGoodNavPosition : _groundRally;
            _strandedGoal = goal;
            _hasStrandedGoal = true;
            return goal;
        }

        /// <summary>
        /// Tries to move an indoor stranded member outside through an entrance. It is server-only
        /// and is skipped for dead, boarded or already outdoor members, during committed
        /// traversals, and before _nextStrandedExitAt.
        /// </summary>
        private bool TryStrandedExitServer()
        {
            if (!IsServerAuthority() || !_transportLost || isOutside
                || isEnemyDead || _boardedShip || HasCommittedJobTraversal
                || Time.time < _nextStrandedExitAt)
            {
                return false;
            }
            // The member must first be close enough to the inside main entrance, judged by
            // horizontal distance and height difference, before an entrance is even chosen.
            if (!BlacksiteCombatPolicy.CanBeginEntrance(
                    HorizontalDistance(transform.position, _insideMainEntrance),
                    transform.position.y - _insideMainEntrance.y))
            {
                return false;
            }
            var best = BlacksiteEntranceInteraction.FindBestEntrance(
                _insideMainEntrance, false, _chosenEntranceId, true, int.MinValue);
            // The chosen entrance may differ from the main one, so reach is checked again against
            // that entrance's own point.
            if (best != null && !BlacksiteCombatPolicy.CanBeginEntrance(
                    HorizontalDistance(transform.position, GetEntrancePoint(best)),
                    transform.position.y - GetEntrancePoint(best).y))
            {
                return false;
            }
            // Being outdoors after the call counts as success even if the transfer reported a
            // refusal; the next attempt is then delayed and any running interaction is
            // interrupted.
            if (TransferThroughEntranceServer(best, "stranded survivor exit",
                    out string refusal) || isOutside)
            {
                _nextStrandedExitAt = Time.time + VanillaDoorOpenSpeedMultiplier;
                _interactionCoordinator?.Interrupt("stranded survivor exited");
                BlacksiteDiagnostics.Log("Survivor",
                    $"member={MemberIndex}, stranded survivor exit: "
                    + $"entrance={best.entranceId}, "
                    + $"strandedFor={Time.time - _strandedSince:0.0}s");
                return true;
            }
            // Refusals are logged at most once every 5 seconds per member.
            if (Time.time >= _nextStrandedExitLog)
            {
                _nextStrandedExitLog = Time.time + 5f;
                BlacksiteDiagnostics.Log("Survivor",
                    $"member={MemberIndex}, stranded survivor exit refused: "
                    + refusal);
            }
            return false;
        }

        /// <summary>
        /// Drives a stranded member for one server tick and returns true when it handled the tick.
        /// It returns false only when no defensive stand is held and a committed traversal owns the
        /// body.
        /// </summary>
        private bool TickStrandedServer()
        {
            if (TryDefendDuringWithdrawal())
            {
                return true;
            }
            if (HasCommittedJobTraversal)
            {
                return false;
            }
            // During the first 120 seconds stranded, the outdoor goal is recomputed every tick so
            // it follows NavMesh changes. After that it is resolved once, kept, and logged a
            // single time.
            bool publicHold = Time.time - _strandedSince < 120f;
            if (!isOutside)
            {
                // Indoor members walk to the main entrance and attempt the exit on every tick; the
                // throttled setter limits how often the path is actually reissued.
                SetDestinationThrottled(_insideMainEntrance, true, "order:Survivor");
                TryStrandedExitServer();
            }
            else
            {
                Vector3 goal = publicHold || !_hasStrandedGoal
                    ? ResolveStrandedGoal() : _strandedGoal;
                if (!publicHold && !_strandedHoldLogged)
                {
                    _strandedHoldLogged = true;
                    BlacksiteDiagnostics.Log("Survivor", $"member={MemberIndex}, "
                        + $"stranded rally held: goal={goal}.");
                }
                // Within 1m of the goal horizontally, no new destination is set, so the member
                // stops at its slot.
                if (HorizontalDistance(transform.position, goal) >= 1f)
                {
                    SetDestinationThrottled(goal, true, "order:Survivor");
                }
            }
            if (_agent != null && _agent.enabled && !_agent.isOnNavMesh)
            {
                BindNavigationInPlace("stranded member off navmesh");
            }
            return true;
        }

        /// <summary>Server-side slime contact: 35 damage and a turn toward the hazard.</summary>
        internal void ApplySlimeContactServer(BlobAI hazard)
        {
            if (!IsServerAuthority())
            {
                return;
            }
            ApplyVanillaMonsterDamage(hazard, 35);
            // The member turns toward the slime after damage is applied, whatever its current
            // facing.
            FacePoint(hazard.transform.position);
            // Log key combines hazard and member ids, so each pair is logged at most once per
            // second.
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.LogRateLimited(
                    $"slime.hit.{hazard.GetInstanceID()}.{NetworkObjectId}", 1f, "Slime",
                    $"member={MemberIndex}, slime contact, hp={ReplicatedHealth}.");
            }
        }

        /// <summary>Hands the world model's hazard discs to the navigator, only
        /// while the member is on an enabled NavMesh agent, no traversal forbids
        /// stopping, and no other body writer is active.</summary>
        internal void ObserveHazardRowsServer(
            BlacksiteWorldModel world, float now)
        {
            if (world == null
                || _interactionCoordinator?.TraversalForbidsStop == true
                || _agent == null || !_agent.enabled || !_agent.isOnNavMesh
                || Navigator.BodyWriter != BlacksiteBodyWriter.Agent)
            {
                return;
            }
            // Only the agent body writer receives hazard discs, so other movement modes are not
            // steered around them.
            Navigator.Motion.ObserveHazardDiscs(world);
        }

        /// <summary>
        /// Decides whether a live, active enemy with a contact collider is worth engaging.
        /// Immediate attackers and monsters that hunt, by vanilla rules or a registered adapter,
        /// qualify outright. Any other monster qualifies only if its native attack can reach this
        /// member.
        /// </summary>
        internal bool ContactEngageable(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead || !enemy.isActiveAndEnabled)
            {
                return false;
            }
            if (ThreatContactCollider(enemy) == null)
            {
                return false;
            }
            if ((_combatController == null || !_combatController.IsImmediateAttacker(enemy))
                && !BlacksiteVanillaMonsters.Hunts(enemy)
                && !BlacksiteMonsterCombatAdapterRegistry.Hunts(enemy))
            {
                return BlacksiteVanillaMonsters.NativeAttackReaches(enemy, this);
            }
            return true;
        }

        /// <summary>
        /// Ranks intents in a fixed order and stores the result through Record. An assigned rescue
        /// wins first. Next, a baton member ignores a monster another member is already rescuing.
        /// Then an engageable contact that the threat adapter can describe gets a policy decision,
        /// and anything else falls back to Engage.
        /// </summary>
        internal BlacksiteThreatIntent ResolveThreatIntent()
        {
            LastThreatProfile = "none";
            if (TryGetRescueContact(out _, out _))
            {
                return Record(BlacksiteThreatIntent.Rescue);
            }
            var contact = _combatController?.CurrentEnemyTarget;
            if (UsesBaton)
            {
                // Without a current contact, a baton member still considers the alert-order or
                // fallback target, but only while an alert order is live or it took damage within
                // 3 seconds.
                var monster = contact != null
                    ? contact
                    : HasMonsterAlertOrder || HasRecentDamage
                        ? CombatEnemyTarget : null;
                if (monster != null
                    && BlacksiteVanillaMonsters.RescuedByAnother(monster, this))
                {
                    return Record(BlacksiteThreatIntent.Ignore);
                }
            }
            if (contact != null && ContactEngageable(contact)
                && BlacksiteThreatAdapterRegistry.Cached(
                    ref _threatDescriptionCache, contact, this,
                    ThreatContactCollider(contact), transform.position.y,
                    out BlacksiteThreatClass description,
                    out BlacksiteThreatState state))
            {
                // Only the fifth flag is set from state here: it is true while the transport is
                // lost, the raid is withdrawing, or a regroup window is still open. The last flag
                // reports whether warning fire is open against this contact.
                var context = new BlacksiteSquadContext(
                    false, false, false, false,
                    _transportLost || IsRaidWithdrawing
                        || Time.time < _raidRegroupUntil,
                    BlacksiteThreatAdapterRegistry.WarningFireOpen(contact, this));
                LastThreatProfile = description.Profile.ToString();
                // Baton members are judged with the Melee role and all others with Rifle;
                // proximity comes from ThreatProximity.
                return Record(BlacksiteThreatResponsePolicy.Decide(
                    description, state,
                    UsesBaton
                        ? BlacksiteEngagementRole.Melee
                        : BlacksiteEngagementRole.Rifle,
                    ThreatProximity(), context).Intent);
            }
            LastThreatProfile = "none";
            return Record(BlacksiteThreatIntent.Engage);
        }

        /// <summary>
        /// Single write point for LastThreatIntent, so the diagnostic value always matches what
        /// ResolveThreatIntent last returned.
        /// </summary>
        private BlacksiteThreatIntent Record(BlacksiteThreatIntent intent)
        {
            LastThreatIntent = intent;
            return intent;
        }

        /// <summary>Server-only: records a direct attack by a monster on this
        /// member and marks it as an immediate attacker.</summary>
        internal void NotifyAttackedByEnemy(EnemyAI enemy)
        {
            if (!IsServerAuthority() || enemy == null
                || enemy == this
                || enemy is BlacksiteSoldierAI || enemy.isEnemyDead || isEnemyDead)
            {
                return;
            }
            // The attack is recorded and heard at the monster's current position before the
            // refusal check, so even refused monsters still register as stimuli.
            BlacksiteKiwiThreatState.NotifyAttacked(enemy);
            NoteHeardServer(enemy.NetworkObjectId, enemy, BlacksiteWorldClass.Monster,
                enemy.transform.position, enemy.isOutside);
            // Refused monsters trigger a reaction and a decision request but never reach
            // NotifyImmediateAttacker.
            if (BlacksiteThreatAdapterRegistry.EngagementRefusedFor(enemy))
            {
                // A monster whose engagement is refused must not acquire a
                // stable soldier target.
                BlacksiteThreatAdapterRegistry.NoteRefusedContactAttack(enemy, this);
                ObserveMonsterReactionServer();
                RequestDecision(BlacksiteDecisionCause.Stimulus);
                return;
            }
            RequestDecision(BlacksiteDecisionCause.Stimulus);
            // The controller is created on demand so an immediate attacker can be recorded even
            // for a member that had not fought yet.
            EnsureCombatController();
            _combatController.NotifyImmediateAttacker(enemy);
        }

        /// <summary>
        /// Measures the nearest visible threat from the world model: in-sight players, the in-sight
        /// and engageable combat target, and, for rifle members only, a targetable drone row stored
        /// under a fixed id. Without a world, or with nothing in sight, nearest stays at
        /// float.MaxValue and the result is None.
        /// </summary>
        internal BlacksiteThreatProximity ThreatProximity()
        {
            if (!TryGetWorld(out var world))
            {
                return BlacksiteThreatProximity.None;
            }
            Vector3 position = transform.position;
            float nearest = float.MaxValue;
            foreach (var row in world.Rows)
            {
                if (row.Class == BlacksiteWorldClass.Player && row.InSight)
                {
                    nearest = Mathf.Min(nearest,
                        Vector3.Distance(position, row.Position));
                }
            }
            var saw = CombatEnemyTarget;
            if (saw != null && world.TryGet(saw.NetworkObjectId, out var enemyRow)
                && enemyRow.InSight
                && ContactEngageable(saw))
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(position, enemyRow.Position));
            }
            if (!UsesBaton && world.TryGet(
                    ulong.MaxValue - 1UL, out var droneRow)
                && droneRow.Class == BlacksiteWorldClass.Drone && droneRow.InSight
                && BlacksiteCourierDroneBridge.IsTargetable())
            {
                nearest = Mathf.Min(nearest,
                    Vector3.Distance(position, droneRow.Position));
            }
            // Thresholds: up to 2.04m is MeleeReach. An objective carrier in Combat behaviour also
            // gets MeleeReach up to 2.39m, so at 2.2m a carrier in combat reads MeleeReach while a
            // non-carrier reads ThreatRadius. Anything beyond that up to 12m is ThreatRadius.
            if (nearest <= 2.04f || (nearest <= 2.39f
                && _behaviourSelector.Current == BlacksiteBehaviour.Combat
                && IsObjectiveCarrier))
            {
                return BlacksiteThreatProximity.MeleeReach;
            }
            return nearest <= 12f
                ? BlacksiteThreatProximity.ThreatRadius
                : BlacksiteThreatProximity.None;
        }

        internal bool YieldedMonsterOrder(EnemyAI enemy)
        {
            return ReferenceEquals(enemy, _yieldedMonsterOrder);
        }

        /// <summary>
        /// _lastDamageTakenAt starts at negative infinity, so this is false until the first damage
        /// is recorded.
        /// </summary>
        internal bool HasRecentDamage => Time.time - _lastDamageTakenAt < 3f;

        internal bool HasMonsterAlertOrderFor(EnemyAI enemy)
        {
            return enemy != null && HasMonsterAlertOrder && enemy == _monsterOrderEnemy;
        }

        /// <summary>
        /// An order lapses on its own once the monster dies, is disabled, or Time.time passes
        /// _monsterOrderUntil; nothing has to clear it.
        /// </summary>
        internal bool HasMonsterAlertOrder =>
            _monsterOrderEnemy != null && !_monsterOrderEnemy.isEnemyDead
            && _monsterOrderEnemy.isActiveAndEnabled
            && Time.time <= _monsterOrderUntil;

        /// <summary>
        /// Prefers the combat controller's living target and falls back to the monster named by a
        /// live alert order, or null.
        /// </summary>
        private EnemyAI CombatEnemyTarget
        {
            get
            {
                var current = _combatController?.CurrentEnemyTarget;
                if (current != null && !current.isEnemyDead)
                {
                    return current;
                }
                return HasMonsterAlertOrder ? _monsterOrderEnemy : null;
            }
        }

        /// <summary>
        /// Accepts a squad alert about a monster on the server. Soldiers are rejected, as are
        /// monsters that cannot attack this member, the monster last yielded, and all orders when
        /// the combat lifecycle is not allowed.
        /// </summary>
        internal void ReceiveMonsterAlertOrder(EnemyAI enemy)
        {
            if (!IsServerAuthority() || isEnemyDead || enemy == null || enemy.isEnemyDead)
            {
                return;
            }
            if (enemy is BlacksiteSoldierAI || !AllowsCombatLifecycle)
            {
                return;
            }
            // Only monsters that can attack this member are admitted as orders.
            if (!BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
            {
                return;
            }
            if (ReferenceEquals(enemy, _yieldedMonsterOrder))
            {
                return;
            }
            // A different monster replaces a live order only if the policy prefers it by distance;
            // with no live order, the current distance is infinite and the check is skipped.
            bool replacingDifferent = !ReferenceEquals(enemy, _monsterOrderEnemy);
            float currentDistance = HasMonsterAlertOrder
                ? Vector3.Distance(transform.position, _monsterOrderEnemy.transform.position)
                : float.PositiveInfinity;
            float incomingDistance = Vector3.Distance(transform.position, enemy.transform.position);
            if (replacingDifferent && HasMonsterAlertOrder
                && !BlacksiteCombatPolicy.MonsterAlertOrderReplaces(
                    currentDistance, incomingDistance))
            {
                return;
            }
            // Re-receiving the same monster only pushes the expiry out: an order held until t=26
            // and refreshed at t=22 now runs to t=28.
            bool acquired = !HasMonsterAlertOrder;
            _monsterOrderEnemy = enemy;
            _monsterOrderUntil = Time.time + 6f;
            EnsureCombatController();
            // Refreshing an order already held does not request a new decision.
            if (acquired)
            {
                RequestDecision(BlacksiteDecisionCause.Stimulus);
            }
        }

        /// <summary>
        /// Drops the current alert order and remembers its monster, so ReceiveMonsterAlertOrder
        /// refuses that same monster afterwards. readiness and arrived only feed the log line.
        /// </summary>
        private void YieldMonsterAlertOrder(
            BlacksiteFireReadiness readiness, bool arrived)
        {
            // Captured before clearing, so the log below can name the yielded target.
            _yieldedMonsterOrder = _monsterOrderEnemy;
            _monsterOrderEnemy = null;
            // Zero puts the expiry in the past, so HasMonsterAlertOrder reads false at once.
            _monsterOrderUntil = 0f;
            ReleaseBatonApproach();
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Alert",
                    $"monster order yielded member={MemberIndex}, "
                    + $"target={BlacksiteDiagnosticFormat.Target(_yieldedMonsterOrder)}, "
                    + $"readiness={readiness}, arrived={arrived}.");
            }
        }

        /// <summary>
        /// On failure, enemy is null and distance is positive infinity, so callers comparing
        /// distances treat a missing contact as farthest.
        /// </summary>
        internal bool TryGetLiveMonsterContact(out EnemyAI enemy, out float distance)
        {
            enemy = CombatEnemyTarget;
            if (enemy == null || enemy.isEnemyDead || !enemy.isActiveAndEnabled)
            {
                enemy = null;
                distance = float.PositiveInfinity;
                return false;
            }
            distance = Vector3.Distance(transform.position, enemy.transform.position);
            return true;
        }

        /// <summary>Baton members only: looks up another member held by a monster
        /// that this member is assigned to rescue.</summary>
        internal bool TryGetRescueContact(
            out BlacksiteSoldierAI victim, out EnemyAI captor)
        {
            victim = null;
            captor = null;
            // Non-baton members always get false with both outputs null; baton members query
            // assignments within 12m.
            return UsesBaton
                && BlacksiteVanillaMonsters.TryGetRescueAssignment(
                    this, 12f, out victim, out captor);
        }

        internal bool CanConsiderRescueCaptor(EnemyAI captor)
        {
            return CanConsiderEnemy(captor) && ContactEngageable(captor);
        }

        /// <summary>
        /// True when the monster holds a captured victim other than this member.
        /// </summary>
        internal bool IsAllyAttachedContact(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return false;
            }
            var victim = BlacksiteVanillaMonsters.CaptureVictim(enemy);
            return victim != null && !ReferenceEquals(victim, this);
        }

        internal bool IsRescueTarget(EnemyAI enemy)
        {
            return enemy != null
                   && TryGetRescueContact(out _, out var captor)
                   && ReferenceEquals(captor, enemy);
        }

        public ThreatType type => ThreatType.Enemy;

        /// <summary>
        /// Scores 2, plus 1 while firing a burst, plus 1 when the viewer is nearer than 6m; for
        /// example, bursting at 5m gives 4 and idle at 10m gives 2. Dead members score 0.
        /// </summary>
        public int GetThreatLevel(Vector3 seenByPosition)
        {
            if (isEnemyDead || ReplicatedDead)
            {
                return 0;
            }
            float distance = Vector3.Distance(seenByPosition, transform.position);
            int firing = _weaponState.Value.State == BlacksiteWeaponState.FiringBurst ? 1 : 0;
            int near = distance < 6f ? 1 : 0;
            return Mathf.Clamp(2 + firing + near, 1, 4);
        }

        public int GetInterestLevel() => !isEnemyDead && !ReplicatedDead ? 2 : 0;
        public Transform GetThreatLookTransform()
        {
            // Anchors are resolved first; without a head anchor the root transform is returned.
            ResolveAttachmentAnchors();
            return _headAnchor != null ? _headAnchor : transform;
        }
        public Transform GetThreatTransform() => transform;

        /// <summary>
        /// Outside an enabled, on-mesh agent the member reports zero velocity.
        /// </summary>
        public Vector3 GetThreatVelocity() => _agent != null && _agent.enabled && _agent.isOnNavMesh
            ? _agent.velocity : Vector3.zero;

        public float GetVisibility() => !isEnemyDead && !ReplicatedDead && gameObject.activeInHierarchy ? 1f : 0f;
        /// <summary>
        /// Any positive id makes the server react as if a loud noise came from 2m behind the
        /// member; the return value is 0 whether or not a reaction was triggered.
        /// </summary>
        public int SendSpecialBehaviour(int id)
        {
            if (IsServerAuthority() && id > 0)
            {
                ReactToStimulusServer(BlacksiteSoldierReactionKind.LoudNoise,
                    transform.position - transform.forward * 2f, ulong.MaxValue, false);
            }
            return 0;
        }

        /// <summary>
        /// Returns the physics prop of the hard drive this member carries, or null when it carries
        /// none.
        /// </summary>
        public GrabbableObject GetHeldObject()
        {
            return BlacksiteHardDriveObjectiveService.TryGetDriveForCarrier(this, out BreachHardDriveItem drive)
                ? drive.PhysicsProp
                : null;
        }

        public bool IsThreatDead() => isEnemyDead || ReplicatedDead;
    }
}
