/*
 * Coordinates a squad of soldier agents on the mission server. Registering a member hands it a
 * perception slot bit and keeps the roster sorted by member index. A perception pass runs at most
 * every 0.1 s and follows a fixed order: it publishes objective, cargo and hazard rows into one
 * shared world model, lets members perceive and elect monster watchers, forgets subjects that are
 * gone, and then wakes every living member if the model changed. Members call back in for
 * destination claims, which are spread by bearing and pushed out of peers' exact keep-out zones,
 * and for interaction reservations, which combine per-doorway columns with broker lanes. Casualty,
 * contact and stimulus reports fan out to the other members through voice requests, role
 * reassignment and shared search points.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// The six-member team brain.
    ///
    /// Perception, world memory, and monster watcher promotion run through one authority on
    /// a fixed 10 Hz monotonic pass, not per-agent staggered ticks: the shared blackboard
    /// must never depend on which member happened to tick first this frame. Members read the completed
    /// pass; a world change wakes every living member.
    /// </summary>
    internal sealed class BlacksiteSquadDirector
    {
        internal const float InteractionReservationSeconds = 2f;
        /// <summary>
        /// Horizontal metres within which another member's requested point counts as competing for
        /// the same destination in TryClaimDestination.
        /// </summary>
        private const float SharedDestinationThreshold = 1.1f;
        /// <summary>
        /// Extra side offset added per additional competitor. The offset is 0.9 + (n - 1) * 0.45,
        /// capped at 1.35: one competitor gives 0.9 m, and two or more reach the 1.35 m cap.
        /// </summary>
        private const float ClaimantRadius = 0.45f;
        /// <summary>
        /// Below this horizontal distance from the destination, the soldier's away-vector is too
        /// short to give a bearing, so SeparationBearing falls back to an angle derived from the
        /// member index.
        /// </summary>
        private const float ClaimBearingMinimum = 0.45f;
        /// <summary>
        /// Six fallback bearings spaced 360 / 6 = 60 degrees apart, chosen by member index.
        /// </summary>
        private const int ClaimBearingSlots = 6;
        /// <summary>
        /// A new request within 1.9 m horizontally of the member's previous requested point is
        /// treated as the same request, so the old basis and approach corner are kept.
        /// </summary>
        private const float ClaimReanchorDistance = 1.9f;
        /// <summary>
        /// Measured from each listener to the member that reported the stimulus, not to the
        /// stimulus point itself.
        /// </summary>
        private const float StimulusShareRadius = 20f;
        /// <summary>
        /// Contact barks are throttled squad-wide, once per class: at most one player bark and one
        /// monster bark every 10 s, whoever sees them.
        /// </summary>
        private const float ContactBarkCooldownSeconds = 10f;
        /// <summary>
        /// Exact claims whose height differs from the tested point by this much or more are treated
        /// as another storey and ignored by the keep-out test.
        /// </summary>
        private const float PeerStoreyMetres = 1.8f;
        /// <summary>
        /// Search order FindPreferredOperator uses for non-objective interactions. The first
        /// living, unstunned, non-stranded member holding the earliest listed role is picked.
        /// </summary>
        private static readonly BlacksiteSoldierTacticalRole[] InteractionRolePreference =
        {
            BlacksiteSoldierTacticalRole.Pointman,
            BlacksiteSoldierTacticalRole.Support,
            BlacksiteSoldierTacticalRole.Leader,
            BlacksiteSoldierTacticalRole.Rifleman,
            BlacksiteSoldierTacticalRole.RearGuard
        };

        private readonly BlacksiteRetrievalMissionController _mission;
        /// <summary>
        /// Kept sorted by MemberIndex after each registration. Loops that take the "first"
        /// qualifying member (current order, preferred operator, role reassignment) therefore
        /// follow member order.
        /// </summary>
        private readonly List<MemberRecord> _members = new List<MemberRecord>();
        /// <summary>
        /// One claim per owner token (network object id, or instance id when unspawned). A repeated
        /// claim overwrites the existing entry in place.
        /// </summary>
        private readonly Dictionary<ulong, DestinationClaim> _destinationClaims = new Dictionary<ulong, DestinationClaim>();
        /// <summary>
        /// Reused by ReassignRolesOverSurvivors so a casualty reaction does not allocate a new
        /// list.
        /// </summary>
        private readonly List<MemberRecord> _survivorScratch = new List<MemberRecord>();
        /// <summary>
        /// Refilled by CollectLivingMembers in both UpdateServer and UpdatePerceptionServer.
        /// LivingMembers exposes whatever the most recent refill produced.
        /// </summary>
        private readonly List<BlacksiteSoldierAI> _monitorMembers = new List<BlacksiteSoldierAI>();
        /// <summary>
        /// Entrance columns keyed by GetInteractionKey. ColumnFor creates them on demand, and
        /// CleanupClaims unbinds and removes them once idle.
        /// </summary>
        private readonly Dictionary<int, BlacksiteEntranceColumn> _interactionColumns =
            new Dictionary<int, BlacksiteEntranceColumn>();
        /// <summary>
        /// Holds idle column keys while _interactionColumns is being enumerated, because the
        /// dictionary cannot be modified during the foreach.
        /// </summary>
        private readonly List<int> _interactionColumnScratch = new List<int>();
        internal BlacksiteWorldModel World { get; } = new BlacksiteWorldModel();
        /// <summary>
        /// Negative infinity lets the first perception call run at once instead of waiting a tick.
        /// </summary>
        private float _nextPerceptionAt = float.NegativeInfinity;
        /// <summary>
        /// Bitmask of 32 perception slots. Bit n set means slot n is held by a registered member.
        /// </summary>
        private uint _perceptionSlots;
        /// <summary>
        /// Set by ReleaseMission while a living, unboarded member remains. It lets the perception
        /// pass keep running after the mission stops being server-initialized.
        /// </summary>
        private bool _missionReleased;
        /// <summary>
        /// Filled by World.Expire during a pass; used only for diagnostics and cleared before and
        /// after.
        /// </summary>
        private readonly List<BlacksiteWorldRow> _expiredRows = new List<BlacksiteWorldRow>();
        /// <summary>
        /// World.ChangeCount as of the last wake-up. A different value after a pass means members
        /// must re-decide.
        /// </summary>
        private int _perceivedChangeCount;
        private readonly BlacksiteMotionMonitor _monitor;

        internal BlacksiteMotionMonitor Ledger
        {
            get { return _monitor; }
        }

        internal IReadOnlyList<BlacksiteSoldierAI> LivingMembers
        {
            get { return _monitorMembers; }
        }

        /// <summary>
        /// True when any living member was recently attacked by the Courier flier.
        /// Evasion is a group obligation, so the primary and every shadow defers to this.
        /// </summary>
        internal bool DroneAttackedSquad { get; private set; }
        /// <summary>
        /// Monotonic counter bumped by NoteSquadProgress and zeroed by Reset. Callers compare two
        /// readings to tell whether any progress was noted in between.
        /// </summary>
        internal int ProgressToken { get; private set; }
        internal void NoteSquadProgress()
        {
            ProgressToken++;
        }
        /// <summary>
        /// Used by role resolution until ConfigureRouteServer supplies the real count.
        /// </summary>
        private int _expectedMemberCount = 6;
        private BlacksiteSquadOrder _currentOrder;
        /// <summary>
        /// Becomes true on the first registration. Only after that can an all-dead squad with a
        /// decided outcome halt the update and perception passes; before deployment, an empty
        /// roster keeps ticking.
        /// </summary>
        private bool _deploymentObserved;
        private float _nextPlayerContactBarkAt = float.NegativeInfinity;
        private float _nextMonsterContactBarkAt = float.NegativeInfinity;
        /// <summary>
        /// Per-recipient time before which a member may not receive an order for a monster it is
        /// not already ordered against, giving a one-second cooldown.
        /// </summary>
        private readonly Dictionary<ulong, float> _nextMonsterOrderRecipientAt = new Dictionary<ulong, float>();
        private readonly BlacksiteSquadVoiceDirector _voiceDirector;
        /// <summary>
        /// False until the first UpdateVoiceDriveState call records a baseline, so the initial
        /// drive state never triggers a voice line.
        /// </summary>
        private bool _voiceDriveStateInitialized;
        private BlacksiteHardDriveState _lastVoiceDriveState;
        /// <summary>
        /// Source of voice transition tokens. NextVoiceTransitionToken skips zero, because
        /// RequestVoice treats zero as "assign one".
        /// </summary>
        private int _voiceTransitionSequence;
        /// <summary>
        /// Configured ship point, used by ShipPosition only when the objectives have no ship
        /// object.
        /// </summary>
        private Vector3 _shipPosition;
        private Vector3 _outsideMainEntrance;
        private Vector3 _insideMainEntrance;
        private Vector3 _insideFireExit;
        private Vector3 _outsideFireExit;

        internal BlacksiteSquadDirector(BlacksiteRetrievalMissionController mission)
        {
            _mission = mission;
            _voiceDirector = new BlacksiteSquadVoiceDirector(this);
            _monitor = new BlacksiteMotionMonitor(mission);
            // The starting order has sequence 0 and faces forward, so CurrentOrder is defined
            // before the first UpdateServer replaces it.
            _currentOrder = new BlacksiteSquadOrder(
                0,
                default(BlacksiteSquadOrderKind),
                default(BlacksiteFormationKind),
                Vector3.zero,
                Vector3.forward,
                0f,
                0f,
                false,
                false,
                default(Vector3));
        }

        internal bool CarrierAboard
        {
            // True as soon as the objectives report at least one loaded item.
            get { return _mission.Objectives.LoadedCount > 0; }
        }

        internal BlacksiteSquadOrderKind CurrentOrderKind
        {
            get { return _currentOrder.Kind; }
        }

        internal BlacksiteSquadOrder CurrentOrder
        {
            get { return _currentOrder; }
        }

        internal Vector3 ShipPosition
        {
            get
            {
                // A re-docked ship is the same destination wearing a new address.
                return _mission.Objectives.Ship != null ? _mission.Objectives.Ship.MissionRallyPosition : _shipPosition;
            }
        }

        internal Vector3 OutsideMainEntrance
        {
            get { return _outsideMainEntrance; }
        }

        internal Vector3 InsideMainEntrance
        {
            get { return _insideMainEntrance; }
        }

        internal Vector3 InsideFireExit
        {
            get { return _insideFireExit; }
        }

        internal Vector3 OutsideFireExit
        {
            get { return _outsideFireExit; }
        }

        internal bool IsServerVoiceAuthority
        {
            // Voice requests are meaningful only on an initialized server mission; a missing
            // mission answers false.
            get { return _mission != null && _mission.IsServer && _mission.IsInitialized; }
        }

        internal void ConfigureRouteServer(
            Vector3 shipPosition,
            Vector3 outsideMainEntrance,
            Vector3 insideMainEntrance,
            Vector3 insideFireExit,
            Vector3 outsideFireExit,
            int expectedMemberCount)
        {
            // Stores route anchors read through the properties above. RetargetEntranceServer later
            // overwrites the main entrance pair.
            _shipPosition = shipPosition;
            _outsideMainEntrance = outsideMainEntrance;
            _insideMainEntrance = insideMainEntrance;
            _insideFireExit = insideFireExit;
            _outsideFireExit = outsideFireExit;
            // Clamped to at least 1, so role resolution never receives a zero squad size. For
            // example, 0 becomes 1.
            _expectedMemberCount = Mathf.Max(1, expectedMemberCount);
        }

        /// <summary>
        /// Only one ingress may grade future motion as a counted shortcut, and every owned
        /// member learns the same coordinates through the routine mission RPC.
        /// </summary>
        internal int EntranceGeneration { get; private set; }
        internal int ChosenEntranceId { get; private set; }

        internal void RetargetEntranceServer(int entranceId, Vector3 outsideEntrance, Vector3 insideEntrance)
        {
            // A republish is skipped when the id matches and the outside point moved less than 1
            // cm (squared threshold 0.0001). Only the id and the outside point are compared.
            if (entranceId == ChosenEntranceId && (outsideEntrance - _outsideMainEntrance).sqrMagnitude < 0.0001f)
            {
                return;
            }

            _outsideMainEntrance = outsideEntrance;
            _insideMainEntrance = insideEntrance;
            ChosenEntranceId = entranceId;
            // Each accepted republish bumps the generation, so readers can detect a new door by
            // comparing generations rather than coordinates.
            EntranceGeneration++;
            BlacksiteDiagnostics.Log(
                "Entrance",
                "squad door republished; id=" + entranceId + ", outside=" + outsideEntrance +
                ", inside=" + insideEntrance + ", generation=" + EntranceGeneration + ".");
        }

        internal BlacksiteSoldierTacticalRole GetRoleForMember(int memberIndex)
        {
            // Uses the configured expected size, not the current living count. Survivor-based
            // roles come from ReassignRolesOverSurvivors.
            return BlacksiteFormationPlanner.ResolveRole(memberIndex, _expectedMemberCount);
        }

        internal void RegisterMember(BlacksiteSoldierAI soldier)
        {
            if (soldier == null)
            {
                return;
            }

            // Duplicates are recognized by reference, so registering the same soldier twice is a
            // no-op that keeps the original slot.
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i].Soldier == soldier)
                {
                    return;
                }
            }

            // The lowest free bit of the 32-bit mask. It is -1 when all 32 are taken, and that
            // value is passed on and stored.
            int slot = TakePerceptionSlot();
            soldier.JoinPerception(this, slot);
            _members.Add(new MemberRecord
            {
                Soldier = soldier,
                Role = soldier.TacticalRole,
                Slot = slot
            });
            _deploymentObserved = true;
            // Re-sorted after each addition, so join order does not matter: a member with index 3
            // registering before index 1 still ends up after it.
            _members.Sort((left, right) => left.Soldier.MemberIndex.CompareTo(right.Soldier.MemberIndex));
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Squad",
                    "member registered id=" + GetToken(soldier) +
                    ", index=" + soldier.MemberIndex +
                    ", role=" + soldier.TacticalRole +
                    ", slot=" + soldier.FormationSlot +
                    ", count=" + _members.Count + "/" + _expectedMemberCount + ".");
            }
        }

        internal void UnregisterMember(BlacksiteSoldierAI soldier)
        {
            if (soldier == null)
            {
                return;
            }

            // The token is computed up front because every per-token table below (claims,
            // cooldowns, leases, planner) is keyed by it.
            ulong token = GetToken(soldier);
            for (int i = _members.Count - 1; i >= 0; i--)
            {
                MemberRecord member = _members[i];
                // Records belonging to other live soldiers are kept. A record whose soldier has
                // been destroyed also falls through and is removed here, along with the target's
                // own record.
                if (member.Soldier != null && member.Soldier != soldier)
                {
                    continue;
                }

                // Only the soldier being unregistered is detached from perception; a destroyed
                // record has no object to call into.
                if (member.Soldier == soldier)
                {
                    soldier.JoinPerception(null, -1);
                }

                // Freeing the slot clears its bit and its world-model rows, so a later
                // registration can reuse the slot number cleanly.
                ReleasePerceptionSlot(member.Slot);
                _members.RemoveAt(i);
            }

            _destinationClaims.Remove(token);
            _nextMonsterOrderRecipientAt.Remove(token);
            ReleaseInteractionsOwnedBy(token);
            _monitor.Forget(soldier);
            BlacksiteRetrievalMissionController ownerMission;
            // The planner release goes through the soldier's own mission, which may differ from
            // this director's mission.
            if (soldier.TryGetMission(out ownerMission) && ownerMission.Objectives != null)
            {
                ownerMission.Objectives.Planner.Release(token, "unregister");
            }
        }

        internal void Reset()
        {
            // Members are detached before the roster is cleared, so no soldier keeps a reference
            // to this director's slots.
            foreach (MemberRecord member in _members)
            {
                if (member.Soldier != null)
                {
                    member.Soldier.JoinPerception(null, -1);
                }
            }

            _members.Clear();
            // Zeroing the mask frees all slots at once; World.Reset below drops the rows those
            // slots owned.
            _perceptionSlots = 0;
            _destinationClaims.Clear();
            World.Reset();
            // Syncs the change counter to the freshly reset model, so the reset itself does not
            // wake anyone on the next pass.
            _perceivedChangeCount = World.ChangeCount;
            DroneAttackedSquad = false;
            _nextPerceptionAt = float.NegativeInfinity;
            _missionReleased = false;
            _expiredRows.Clear();
            _deploymentObserved = false;
            _voiceDriveStateInitialized = false;
            _lastVoiceDriveState = BlacksiteHardDriveState.AtExpectedTarget;
            _nextPlayerContactBarkAt = float.NegativeInfinity;
            _nextMonsterContactBarkAt = float.NegativeInfinity;
            _nextMonsterOrderRecipientAt.Clear();
            _voiceTransitionSequence = 0;
            ProgressToken = 0;
            _voiceDirector.Reset();
            _survivorScratch.Clear();
            _monitor.Reset();
        }

        /// <summary>
        /// End of distributed mission work without losing casualty continuity. A living loaded
        /// member remains available for the next entered ship; a dead/escaped member must not
        /// become a phantom leader of that next hardware session.
        /// </summary>
        internal void ReleaseMission()
        {
            // With six members, five dead and one alive outside the ship, the flag is set and the
            // roster and world model survive. If all are dead or boarded, Reset wipes everything.
            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI soldier = _members[i].Soldier;
                if (soldier != null && !soldier.isEnemyDead && !soldier.HasBoardedShip)
                {
                    _missionReleased = true;
                    return;
                }
            }

            Reset();
        }

        internal void UpdateServer()
        {
            // Squad coordination runs only on an initialized server instance.
            if (_mission == null || !_mission.IsServer || !_mission.IsInitialized)
            {
                return;
            }

            // Only destroyed soldiers are pruned here; dead-but-present members stay on the roster
            // for casualty bookkeeping.
            PruneMembers();
            // Once a deployed squad has no living members and the mission outcome is decided,
            // claims, voice and orders stop updating.
            if (_deploymentObserved && LivingMemberCount() == 0 && _mission.Outcome != BlacksiteRetrievalOutcome.Pending)
            {
                return;
            }

            // Idle entrance columns are dropped before voice and monitor work, so
            // TryAcquireInteraction later this frame creates them afresh if needed.
            CleanupClaims();
            UpdateVoiceDriveState();
            _voiceDirector.UpdateServer();

            // The motion monitor ticks once at squad scope; the squad's current order is read
            // from the first living member that is not the ship guard.
            CollectLivingMembers(_monitorMembers);
            _monitor.Tick(Time.time, _monitorMembers);
            // Takes the first living non-guard member in member order. If objectives have no order
            // for it, a Recover order in a staggered column is used. If no member qualifies,
            // _currentOrder keeps its previous value.
            foreach (MemberRecord member in _members)
            {
                if (member.Soldier != null && !member.Soldier.isEnemyDead && !member.Soldier.IsShipGuard)
                {
                    BlacksiteMemberOrder memberOrder;
                    _currentOrder = _mission.Objectives.TryGetOrder(member.Soldier, out memberOrder)
                        ? memberOrder.SquadOrder
                        : new BlacksiteSquadOrder(
                            0,
                            BlacksiteSquadOrderKind.Recover,
                            BlacksiteFormationKind.StaggeredColumn,
                            Vector3.zero,
                            Vector3.forward,
                            0f,
                            0f,
                            false,
                            false,
                            default(Vector3));
                    break;
                }
            }
        }

        internal void UpdatePerceptionServer()
        {
            float now = Time.time;
            // When the mission has been released, the server and initialization checks are
            // bypassed, so a surviving member keeps perceiving between ships.
            if (now < _nextPerceptionAt ||
                (!_missionReleased && (_mission == null || !_mission.IsServer || !_mission.IsInitialized)))
            {
                return;
            }

            // The next slot is set before any early return below, so even an idle squad is polled
            // at most every 0.1 s.
            _nextPerceptionAt = now + 0.1f;
            CollectLivingMembers(_monitorMembers);
            // Stops the pass when a deployed squad has nobody alive and there is no more mission
            // to serve, either because the mission was released or because an outcome was reached.
            if (_deploymentObserved && _monitorMembers.Count == 0 &&
                (_missionReleased || _mission.Outcome != BlacksiteRetrievalOutcome.Pending))
            {
                return;
            }

            // After release there are no objectives to publish for, so only hazards and member
            // perception continue.
            if (!_missionReleased)
            {
                // Facts the squad will need later are written before the members read their rows.
                _mission.Objectives.PublishWitnessRowsServer(World, now);
                _mission.Objectives.PublishCargoRowsServer(World, now);
            }

            // Hazards are readable without a silhouette (corpses, carcasses, noise). Published
            // before member perception so the same tick's Alert call can name one.
            BlacksiteHazardAwareness.PublishRows(World, _monitorMembers, now);

            // Dead or destroyed members lose their world-model rows each pass. Their slot bit
            // stays reserved until pruning or unregistration frees it.
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i].Soldier == null || _members[i].Soldier.isEnemyDead)
                {
                    World.ReleaseSlot(_members[i].Slot);
                }
            }

            // The evasion group obligation reads the Courier flier's own recent-attack
            // truth. Folding it into perception makes it one value for the pass: members
            // read `DroneAttackedSquad` and can never disagree about it inside a tick.
            bool squadWasAttacked = false;
            // Stops at the first member the drone bridge reports, so one hit is enough to set the
            // squad-wide flag.
            for (int i = 0; i < _monitorMembers.Count && !squadWasAttacked; i++)
            {
                squadWasAttacked = BlacksiteCourierDroneBridge.HasRecentlyAttacked(_monitorMembers[i]);
            }

            DroneAttackedSquad = squadWasAttacked;

            // Every member perceives into the same model in member order, after all published rows
            // are in place.
            for (int i = 0; i < _monitorMembers.Count; i++)
            {
                _monitorMembers[i].PerceiveServer(World, now);
            }

            // Watcher election needs every member's perception from this pass, so it runs after
            // the loop. Members then observe their reactions.
            BlacksiteVanillaMonsters.ElectWatchers(World, _monitorMembers);
            for (int i = 0; i < _monitorMembers.Count; i++)
            {
                _monitorMembers[i].ObserveMonsterReactionServer();
            }

            // Order matters. Dead or invalid subjects are forgotten before monster orders are
            // issued, so no order targets a forgotten row. Expiry runs last so this pass's rows
            // are still readable.
            ForgetLostSubjects();
            OrderMonsterResponses();
            BlacksiteMonsterCombatAdapterRegistry.OnPerceptionPass(now);
            _expiredRows.Clear();
            World.Expire(now, _expiredRows);
            if (BlacksiteDiagnostics.Enabled)
            {
                for (int i = 0; i < _expiredRows.Count; i++)
                {
                    BlacksiteWorldRow row = _expiredRows[i];
                    BlacksiteSoldierAI seenBy = FindMemberByNetworkId(row.SeenBy);
                    BlacksiteDiagnostics.Log(
                        "World",
                        "expired entity=" + row.Key +
                        " class=" + row.Class +
                        " source=" + row.Source +
                        " age=" + row.Age(now).ToString("0.00") +
                        " seenBy=" + (seenBy != null ? seenBy.MemberIndex.ToString() : "none"));
                }
            }
            _expiredRows.Clear();

            // Any change during the pass, from publishing, perception, forgetting or expiry, wakes
            // every living member once with a World cause.
            if (World.ChangeCount != _perceivedChangeCount)
            {
                _perceivedChangeCount = World.ChangeCount;
                for (int i = 0; i < _monitorMembers.Count; i++)
                {
                    _monitorMembers[i].RequestDecision(BlacksiteDecisionCause.World);
                }
            }
        }

        private void OrderMonsterResponses()
        {
            // Shared truth must be one answer, not one script per affected member. The reporter
            // remains the one most directly aware; everyone else receives the same order while
            // the monster is still within the squad's bounded local-alert radius.
            for (int i = 0; i < _monitorMembers.Count; i++)
            {
                // Each living member acts as a reporter in turn. Two reporters seeing the same
                // monster propagate it twice; the per-recipient cooldown and existing-order check
                // keep that from repeating orders.
                BlacksiteSoldierAI reporter = _monitorMembers[i];
                EnemyAI alert = ReportedMonster(reporter);
                if (alert != null)
                {
                    PropagateMonsterAlertOrder(reporter, alert);
                }
            }
        }

        private EnemyAI ReportedMonster(BlacksiteSoldierAI reporter)
        {
            // Precedence: nearest engageable monster, then nearest attackable monster whose
            // engagement is refused, then nearest monster that is only a cue.
            int observerSlot = reporter.PerceptionSlot;
            Vector3 contactPoint = reporter.transform.position;
            EnemyAI nearestCombat = null;
            EnemyAI nearestRefused = null;
            EnemyAI nearestHumanCue = null;
            float nearestDistance = float.PositiveInfinity;
            float nearestRefusedDistance = float.PositiveInfinity;
            float nearestHumanCueDistance = float.PositiveInfinity;
            IReadOnlyList<BlacksiteWorldRow> rows = World.Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                BlacksiteWorldRow row = rows[i];
                if (row.Class != BlacksiteWorldClass.Monster || !row.SeenByMember(observerSlot))
                {
                    continue;
                }

                EnemyAI monster = row.Subject as EnemyAI;
                // The first test rejects subjects that are not EnemyAI. The second uses Unity's
                // overloaded equality to reject destroyed objects.
                if ((object)monster == null || monster == null)
                {
                    continue;
                }

                bool threats = BlacksiteThreatAdapterRegistry.IsAttackableBy(monster, reporter);
                bool lifecycleAnswer = BlacksiteThreatAdapterRegistry.EngagementRefusedFor(monster);
                // A monster that is neither attackable by this reporter nor refused for engagement
                // is not reportable at all.
                if (!threats && !lifecycleAnswer)
                {
                    continue;
                }

                float distance = Vector3.Distance(contactPoint, monster.transform.position);
                // A pursuit the reporter cannot act on (enforcer past a pitch it will not
                // traverse) must not consume the squad's visual callout: the next reachable
                // monster would otherwise lose its contact bark to the closer one.
                bool contactActionable = reporter.ContactEngageable(monster);
                // A refused or unreachable monster becomes a cue candidate. If it is also
                // attackable and refused, it also competes as the refused candidate. For example,
                // a combat monster at 8 m beats a refused one at 3 m, because combat wins first in
                // the fallback chain.
                if (lifecycleAnswer || !contactActionable)
                {
                    if (distance < nearestHumanCueDistance)
                    {
                        nearestHumanCue = monster;
                        nearestHumanCueDistance = distance;
                    }

                    if (lifecycleAnswer && threats && distance < nearestRefusedDistance)
                    {
                        nearestRefused = monster;
                        nearestRefusedDistance = distance;
                    }
                }
                else if (distance < nearestDistance)
                {
                    nearestCombat = monster;
                    nearestDistance = distance;
                }
            }

            return nearestCombat ?? nearestRefused ?? nearestHumanCue;
        }

        private void ForgetLostSubjects()
        {
            IReadOnlyList<BlacksiteWorldRow> rows = World.Rows;
            // Walked from the end, so if Forget shrinks Rows no unvisited row shifts past the
            // index.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                BlacksiteWorldRow row = rows[i];
                string refusal = null;
                if (row.Class == BlacksiteWorldClass.Player)
                {
                    // With no living observer, every player row is forgotten; otherwise the
                    // soldier class decides each player's eligibility.
                    refusal = _monitorMembers.Count == 0
                        ? "no living observer"
                        : BlacksiteSoldierAI.PlayerKnowledgeIneligibility(row.Subject as GameNetcodeStuff.PlayerControllerB);
                }
                else if (row.Class == BlacksiteWorldClass.Monster || row.Class == default(BlacksiteWorldClass))
                {
                    EnemyAI enemy = row.Subject as EnemyAI;
                    if ((object)enemy != null)
                    {
                        // A reference that is non-null as an object but equal to null under
                        // Unity's operator means the monster object was destroyed.
                        refusal = enemy == null ? "destroyed" : enemy.isEnemyDead ? "dead" : null;
                    }
                }
                else if (row.Class == BlacksiteWorldClass.Drone)
                {
                    refusal = BlacksiteCourierDroneBridge.IsTargetable() ? null : "not targetable";
                }

                if (refusal != null)
                {
                    ulong key = row.Key;
                    World.Forget(key);
                    BlacksiteDiagnostics.Log("World", "forgot entity=" + key + " cause=" + refusal);
                }
            }
        }

        internal void CollectLivingMembers(List<BlacksiteSoldierAI> destination)
        {
            // Clears the destination first. Boarded members and ship guards are included; only
            // destroyed or dead ones are left out.
            destination.Clear();
            foreach (MemberRecord member in _members)
            {
                if (member.Soldier != null && !member.Soldier.isEnemyDead)
                {
                    destination.Add(member.Soldier);
                }
            }
        }

        internal bool TryGetMemberOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder memberOrder)
        {
            memberOrder = default(BlacksiteMemberOrder);
            // Returns false with a default order when the soldier or mission is missing.
            return soldier != null && _mission != null && _mission.Objectives.TryGetOrder(soldier, out memberOrder);
        }

        internal bool CanMemberBoard(BlacksiteSoldierAI soldier)
        {
            // Boarding needs the squad returning or this member withdrawing, and also cargo ready
            // for departure.
            return soldier != null && (_mission.Objectives.Returning || soldier.IsRaidWithdrawing) &&
                   _mission.Objectives.Ship.CargoReadyForDeparture;
        }

        /// <summary>True when departure must still move this member into the ship. A member
        /// already inside does not pull the reservation to whatever interior spot it happens
        /// to hold, and does not repeat the short in-place close for every mate.</summary>
        internal bool MemberRequiresInteriorTraversal(BlacksiteSoldierAI soldier)
        {
            // Only a member still outside that objectives say needs the interior is asked to
            // traverse.
            return soldier != null && soldier.isOutside && _mission.Objectives.RequiresInterior(soldier);
        }

        internal bool NotifyMemberBoarded(BlacksiteSoldierAI soldier, out string refusal)
        {
            // Checks run in order and the first failure names the refusal. For example, a
            // returning member with cargo not ready gets "boardingClosed", and a null soldier gets
            // "notExtracting".
            refusal =
                soldier == null ? "notExtracting" :
                !_mission.Objectives.Returning && !soldier.IsRaidWithdrawing ? "notExtracting" :
                !_mission.Objectives.Ship.CargoReadyForDeparture ? "boardingClosed" :
                soldier.Navigator.HasCommittedMotion ? "committedMotion" : null;
            return refusal == null;
        }

        internal void AnnounceContactServer(BlacksiteSoldierAI observer, BlacksiteWorldRow row)
        {
            // Dead members and members belonging to another mission's squad cannot bark contact.
            if (!CanReport(observer) || row == null)
            {
                return;
            }

            float now = Time.time;
            if (row.Class == BlacksiteWorldClass.Player)
            {
                GameNetcodeStuff.PlayerControllerB player = row.Subject as GameNetcodeStuff.PlayerControllerB;
                if ((object)player == null)
                {
                    return;
                }

                // The cooldown is squad-wide: a second member seeing a different player within 10
                // s stays silent.
                if (now < _nextPlayerContactBarkAt)
                {
                    return;
                }

                // The cooldown is armed before the voice request, so a rejected request still
                // consumes the window.
                _nextPlayerContactBarkAt = now + ContactBarkCooldownSeconds;
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        "Contact",
                        "exact player visual from member=" + observer.MemberIndex +
                        ", targetClient=" + player.actualClientId +
                        ", point=" + row.Position +
                        ", confidence=" + row.Confidence(now).ToString("0.00") + ".");
                }
                RequestVoice(BlacksiteVoiceEvent.PlayerContact, observer, true, true, NextVoiceTransitionToken(), 0.82f);
            }
            else if (row.Class == BlacksiteWorldClass.Monster)
            {
                EnemyAI enemy = row.Subject as EnemyAI;
                if ((object)enemy == null)
                {
                    return;
                }

                // The monster cooldown is separate from the player one, so a player bark does not
                // suppress a monster bark.
                if (now < _nextMonsterContactBarkAt)
                {
                    return;
                }

                _nextMonsterContactBarkAt = now + ContactBarkCooldownSeconds;
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        "Contact",
                        "exact monster visual from member=" + observer.MemberIndex +
                        ", target=" + enemy.GetType().Name + "/" +
                        enemy.GetInstanceID() +
                        ", point=" + row.Position +
                        ", confidence=" + row.Confidence(now).ToString("0.00") + ".");
                }
                RequestVoice(BlacksiteVoiceEvent.MonsterContact, observer, true, true, NextVoiceTransitionToken(), 0.82f);
            }
        }

        /// <summary>
        /// The first monster-relevant report wakes only nearby members. Every receiver adopts
        /// the same enemy instance, just like player contact, instead of independently scanning
        /// and selecting a different threat one frame later. Static problems deliberately stay
        /// outside this call: an obstacle or deduced blockade is not a monster order.
        /// </summary>
        private void PropagateMonsterAlertOrder(BlacksiteSoldierAI reporter, EnemyAI enemy)
        {
            if (reporter == null || enemy == null || enemy.isEnemyDead)
            {
                return;
            }

            // Only attackable monsters produce squad orders. Refused or cue-only monsters from
            // ReportedMonster stop here.
            if (!BlacksiteThreatAdapterRegistry.IsAttackable(enemy))
            {
                // Hostile/scavenger-hostile commitment propagates as an evidence-backed
                // promotion. A neutral bystander may not commit the whole squad to shooting
                // just because its name is bracken, jester, or another unknown mod enemy.
                return;
            }

            Vector3 targetPosition = enemy.transform.position;
            float reporterDistance = Vector3.Distance(reporter.transform.position, targetPosition);
            // A reporter further than 12 m from the monster issues no order to anyone, itself
            // included.
            if (reporterDistance > 12f)
            {
                return;
            }

            int ordered = 0;
            int outOfRange = 0;
            int alreadyCooling = 0;
            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI soldier = _members[i].Soldier;
                if (soldier == null || soldier.isEnemyDead)
                {
                    continue;
                }

                float soldierDistance = Vector3.Distance(soldier.transform.position, targetPosition);
                // Range policy takes both the reporter's and the recipient's distances; members it
                // rejects are only counted for diagnostics.
                if (!BlacksiteCombatPolicy.MonsterAlertOrders(reporterDistance, soldierDistance))
                {
                    outOfRange++;
                    continue;
                }

                // The detail guard is not a combatant: it names and watches but never pursues.
                if (soldier != reporter && soldier.IsShipGuard)
                {
                    outOfRange++;
                    continue;
                }

                // A baton user whose target is already being handled by another member does
                // not contest it and receives no order.
                if (soldier.UsesBaton && BlacksiteVanillaMonsters.RescuedByAnother(enemy, soldier))
                {
                    continue;
                }

                if (soldier.YieldedMonsterOrder(enemy))
                {
                    // The tie-break loser's hold allows nothing but decisions.
                    continue;
                }

                // The cooldown applies only to members not already ordered against this enemy. For
                // example, an order for monster A at t=10.0 cools a new monster B until t=11.0,
                // while repeats for A pass straight through.
                ulong recipient = GetToken(soldier);
                if (!soldier.HasMonsterAlertOrderFor(enemy))
                {
                    float nextResponseAt;
                    if (_nextMonsterOrderRecipientAt.TryGetValue(recipient, out nextResponseAt) && Time.time < nextResponseAt)
                    {
                        alreadyCooling++;
                        continue;
                    }

                    _nextMonsterOrderRecipientAt[recipient] = Time.time + 1f;
                }

                soldier.ReceiveMonsterAlertOrder(enemy);
                ordered++;
            }

            if (ordered > 0 && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.LogRateLimited(
                    "alert.order." + reporter.MemberIndex,
                    1f,
                    "Alert",
                    "monster order reporter=" + reporter.MemberIndex +
                    ", target=" + BlacksiteDiagnosticFormat.Target(enemy) +
                    ", contactRange=" + reporterDistance.ToString("0.00") +
                    ", ordered=" + ordered +
                    ", outOfRange=" + outOfRange +
                    ", cooled=" + alreadyCooling +
                    ", radius=" + 18f.ToString("0.0") +
                    "m, holds=" + 6f.ToString("0.0") + "s.");
            }
        }

        internal void RequestVoice(BlacksiteVoiceEvent voiceEvent, BlacksiteSoldierAI preferredSpeaker = null,
            bool critical = false, bool transition = false, int transitionToken = 0,
            float volume = 0.76f, bool ambient = false, bool immediate = false)
        {
            // A transition with token 0 gets a fresh sequence token. A non-zero token is passed
            // through, letting callers reuse a stable one.
            if (transition && transitionToken == 0)
            {
                transitionToken = NextVoiceTransitionToken();
            }

            _voiceDirector.Request(voiceEvent, preferredSpeaker, critical, transition, transitionToken, volume, ambient, immediate);
        }

        internal void ReportInitialEntry(BlacksiteSoldierAI reporter)
        {
            // A fixed token of 1 is used, so repeated initial-entry reports share one transition
            // identity.
            RequestVoice(
                BlacksiteVoiceEvent.InitialEntry,
                reporter,
                false,
                true,
                1,
                volume: 0.78f);
        }

        internal void ReportDeparture()
        {
            // Passing token 0 with transition set makes RequestVoice allocate a fresh token.
            RequestVoice(BlacksiteVoiceEvent.ShipDeparting, null, false, true, 0, 0.78f);
        }

        internal void ReportCasualty(BlacksiteSoldierAI casualty)
        {
            // The token is member index + 1, so index 0 gives 1 and repeated reports of the same
            // casualty share a token. A null casualty draws from the sequence.
            int escalationToken = casualty != null ? casualty.MemberIndex + 1 : NextVoiceTransitionToken();
            RequestVoice(BlacksiteVoiceEvent.CasualtyEscalation, null, true, true, escalationToken, 0.84f);
            // The order-of-succession promise: roles follow who is
            // alive in member order, so the casualty's place passes rather than staying vacant.
            ReassignRolesOverSurvivors();
            // The casualty's claim is dropped so survivors no longer spread around or keep out of
            // its point.
            ReleaseDestinationClaim(casualty);
            // Every living member is woken with a Casualty cause after roles move, so decisions
            // see the new roles.
            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI soldier = _members[i].Soldier;
                if (soldier != null && !soldier.isEnemyDead)
                {
                    soldier.RequestDecision(BlacksiteDecisionCause.Casualty);
                }
            }
        }

        internal void ReportKillClear(BlacksiteSoldierAI reporter)
        {
            RequestVoice(BlacksiteVoiceEvent.KillClear, reporter, false, true, NextVoiceTransitionToken(), 0.72f);
        }

        /// <summary>True once any living member holds the role.</summary>
        internal bool HasLivingMemberWithRole(BlacksiteSoldierTacticalRole role)
        {
            // Reads the director's recorded role, which ReassignRolesOverSurvivors updates only
            // when the soldier accepts the change.
            for (int i = 0; i < _members.Count; i++)
            {
                MemberRecord record = _members[i];
                if (record.Role == role && record.Soldier != null && !record.Soldier.isEnemyDead)
                {
                    return true;
                }
            }

            return false;
        }

        private void ReassignRolesOverSurvivors()
        {
            // The survivor list is the director's scratch arena: casualty reaction must not
            // heap-allocate once per member per kill.
            _survivorScratch.Clear();
            for (int i = 0; i < _members.Count; i++)
            {
                MemberRecord record = _members[i];
                // Replicated death is excluded too, so a member whose death has replicated but
                // whose local flag lags does not take a role.
                if (record.Soldier != null && !record.Soldier.isEnemyDead && !record.Soldier.ReplicatedDead)
                {
                    _survivorScratch.Add(record);
                }
            }

            if (_survivorScratch.Count == 0)
            {
                return;
            }

            // Survivors are ranked by position in the survivor list, which is member order. For
            // example, if index 1 of six dies, indices 0, 2, 3, 4 and 5 resolve roles 0 to 4 of a
            // five-member squad.
            for (int i = 0; i < _survivorScratch.Count; i++)
            {
                MemberRecord record = _survivorScratch[i];
                BlacksiteSoldierTacticalRole wanted =
                    BlacksiteFormationPlanner.ResolveRole(i, _survivorScratch.Count);
                // ApplyReassignedTacticalRoleServer pushes the weapon replacement over the network,
                // which re-enters this same iteration synchronously: _survivorScratch must stay the
                // dedicated, never-cleared-mid-drive scratch arena.
                if (record.Role != wanted && record.Soldier.ApplyReassignedTacticalRoleServer(wanted))
                {
                    // MemberRecord is a class, so this assignment updates the entry stored in
                    // _members.
                    record.Role = wanted;
                }
            }
        }

        internal void CollectEligibleVoiceSpeakers(List<BlacksiteSoldierAI> destination, bool includeBoarded = false)
        {
            if (destination == null)
            {
                return;
            }
            // Appends without clearing, so the caller owns the list's prior contents.
            // includeBoarded swaps the eligibility test for plain voice capability.
            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI soldier = _members[i].Soldier;
                if (soldier != null && (includeBoarded ? soldier.IsVoiceCapable : soldier.IsEligibleForSquadVoice))
                {
                    destination.Add(soldier);
                }
            }
        }

        internal void ReportStimulus(
            BlacksiteSoldierAI source,
            BlacksiteSoldierReactionKind reaction,
            Vector3 position)
        {
            if (!CanReport(source))
            {
                return;
            }

            string kind;
            float uncertainty;
            bool sound = false;
            // Explosions carry 2.5 m uncertainty and damage cues 3.5 m. Loud noise is 4 m and any
            // other reaction is treated as sound at 7 m.
            switch (reaction)
            {
                case BlacksiteSoldierReactionKind.Explosion:
                    kind = "Explosion";
                    uncertainty = 2.5f;
                    break;
                case BlacksiteSoldierReactionKind.DirectDamage:
                case BlacksiteSoldierReactionKind.ShoutWhileInjured:
                case BlacksiteSoldierReactionKind.CarcassDisturbed:
                    kind = "DamageDirection";
                    uncertainty = 3.5f;
                    break;
                default:
                    kind = "Sound";
                    sound = true;
                    uncertainty = reaction == BlacksiteSoldierReactionKind.LoudNoise
                        ? 4f
                        : 7f;
                    break;
            }

            // Every stimulus is written under one fixed key, ulong.MaxValue, with no subject and
            // Unknown class, as heard by the source member.
            World.Heard(
                ulong.MaxValue,
                null,
                BlacksiteWorldClass.Unknown,
                position,
                source.isOutside,
                source.NetworkObjectId,
                Time.time);

            if (BlacksiteDiagnostics.Enabled &&
                BlacksiteDiagnostics.AllowRateLimited(
                    "contact.stimulus." + kind + "." + source.MemberIndex,
                    1.5f) &&
                BlacksiteDiagnostics.AllowLine())
            {
                BlacksiteDiagnostics.Log(
                    "Contact",
                    "stimulus sourceMember=" + source.MemberIndex +
                    ", reaction=" + reaction +
                    ", kind=" + kind +
                    ", point=" + position +
                    ", uncertainty=" + uncertainty.ToString("0.0") + "m.");
            }

            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI listener = _members[i].Soldier;
                // The source already knows its own stimulus. Listeners that disallow the combat
                // lifecycle are skipped.
                if (listener == null || listener == source || !listener.AllowsCombatLifecycle)
                {
                    continue;
                }

                float squadDistance = Vector3.Distance(listener.transform.position, source.transform.position);
                if (squadDistance > StimulusShareRadius)
                {
                    continue;
                }

                // Same deterministic impossible-direction offset for the same source grid;
                // the ±2 m radial jitter remains independent per listener.
                Vector3 perceived = BlacksiteFormationPlanner.BuildUncertainSearchPoint(
                    position,
                    uncertainty,
                    listener.MemberIndex,
                    listener.AnimationSeed);
                listener.ReceiveSquadStimulusFromDirector(reaction, perceived);
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksitePerceptionDiagnostics.NoteContact(
                        listener.MemberIndex,
                        listener.NetworkObjectId,
                        "stimulus:" + kind,
                        sound ? "audio" : "damage",
                        Vector3.Distance(listener.transform.position, perceived),
                        false);
                }
            }

            // The source's own entry measures distance to the true position, unlike listeners who
            // measure to their perceived point.
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksitePerceptionDiagnostics.NoteContact(
                    source.MemberIndex,
                    source.NetworkObjectId,
                    "stimulus:" + kind,
                    sound ? "audio" : "damage",
                    Vector3.Distance(source.transform.position, position),
                    false);
            }
        }

        internal bool TryAcquireInteraction(
            BlacksiteSoldierAI soldier,
            BlacksiteInteractionTask task,
            ulong ownerToken,
            out Vector3 queuePosition)
        {
            // The queue position is set before any check, so every false return leaves the caller
            // a point to wait at.
            queuePosition = task != null ? task.ApproachPosition : soldier.transform.position;
            if (soldier == null || task == null || task.Target == null)
            {
                return false;
            }

            // Idle columns are dropped first, so the column fetched below is either live or
            // freshly created.
            CleanupClaims();
            // Container and cache overrides count as objectives: their preferred operator comes
            // from objectives and need not be requesting the task.
            bool objective = task.Kind == BlacksiteInteractionKind.ContainerOverride ||
                             task.Kind == BlacksiteInteractionKind.CacheOverride;
            int interactionKey = GetInteractionKey(task.Kind, task.Target);
            BlacksiteEntranceColumn column = ColumnFor(interactionKey, task.Kind);
            // The member takes its place in the column whether or not the door serves anyone
            // this tick, so the column always knows who is waiting.
            int columnPlace = column != null ? column.Place(ownerToken, Time.time) : -1;
            BlacksiteResourceLane lane = LaneFor(interactionKey, task.Kind);

            // A lease this member still holds must not be outranked by the preferred
            // operator or another holder.
            bool ownHistoricalLease = lane != null &&
                lane.TryGetHolder(ownerToken, out BlacksiteResourceLease ownedLease) &&
                ownedLease.ExpiresIn(Time.time) > 0f;

            BlacksiteSoldierAI preferred = FindPreferredOperator(objective);
            if (!ownHistoricalLease && preferred != null && preferred != soldier)
            {
                // For non-objective tasks, the preferred operator only outranks the requester if
                // it is on the same side of the facility and is itself requesting this task.
                bool preferredIsRunningThisMission = objective ||
                    (preferred.isOutside == soldier.isOutside && preferred.IsRequestingWorldInteraction(task));
                // Deferral applies only when the preferred operator is free of combat and within
                // 15 m of the approach point; otherwise the requester competes normally.
                if (preferredIsRunningThisMission && !preferred.IsCombatEngaged &&
                    Vector3.Distance(preferred.transform.position, task.ApproachPosition) <= 15f)
                {
                    queuePosition = BuildInteractionQueuePosition(soldier, task, 1, columnPlace);
                    if (BlacksiteDiagnostics.Enabled &&
                        BlacksiteDiagnostics.AllowRateLimited(
                            "interaction.preferred." + task.Kind + "." + soldier.MemberIndex,
                            2f) &&
                        BlacksiteDiagnostics.AllowLine())
                    {
                        BlacksiteDiagnostics.Log(
                            "Interaction",
                            "reservation deferred kind=" + task.Kind +
                            ", requester=" + soldier.MemberIndex +
                            ", preferred=" + preferred.MemberIndex +
                            ", target=" + task.Label + ", " + DescribeColumn(column, columnPlace) +
                            ", waitFor=" + DescribeWaitFor(lane, ownerToken) + ".");
                    }

                    return false;
                }
            }

            // Another member's unexpired lease blocks this request even before the lane is asked.
            // The requester queues one rank further back, at index 2.
            if (!ownHistoricalLease && lane != null && lane.TryGetHolder(out BlacksiteResourceLease lease) &&
                lease.Holder != ownerToken && lease.ExpiresIn(Time.time) > 0f)
            {
                queuePosition = BuildInteractionQueuePosition(soldier, task, 2, columnPlace);
                if (BlacksiteDiagnostics.Enabled &&
                    BlacksiteDiagnostics.AllowRateLimited(
                        "interaction.occupied." + task.Kind + "." + soldier.MemberIndex,
                        2f) &&
                    BlacksiteDiagnostics.AllowLine())
                {
                    BlacksiteDiagnostics.Log(
                        "Interaction",
                        "reservation occupied kind=" + task.Kind +
                        ", requester=" + soldier.MemberIndex +
                        ", owner=" + lease.Holder +
                        ", target=" + task.Label + ", " + DescribeColumn(column, columnPlace) +
                        ", waitFor=" + DescribeWaitFor(lane, ownerToken) +
                        ", expiresIn=" + lease.ExpiresIn(Time.time).ToString("0.00") + ".");
                }

                return false;
            }

            // Arrival is the forgetting moment: the lease stops at the door, but
            // the serving refresh below is what would have blocked the room beyond it.
            column?.Serve(ownerToken, Time.time);

            // With no broker (not server) or a kind with no resource, passing the checks above is
            // enough to proceed.
            if (lane == null)
            {
                return true;
            }

            // Renewal is captured BEFORE Request rewrites Granted: a Queued->Granted edge
            // inside this tick is already an acquire, never a phantom renewal.
            bool wasHolder = lane.Holds(ownerToken);
            BlacksiteBrokerVerdict verdict = lane.Request(
                ownerToken, Time.time, "reservation:" + task.Kind);
            if (!verdict.Admitted)
            {
                // A full lane is waiting, not the end of the ownership contract.
                // Keep choosing/keeping this task and keep its lease alive; acquiring
                // independent cover here would either let that task expire or create the
                // second container projection that the shared mission now prevents.
                queuePosition = BuildInteractionQueuePosition(soldier, task, 2, columnPlace);
                if (BlacksiteDiagnostics.Enabled &&
                    BlacksiteDiagnostics.AllowRateLimited(
                        "interaction.occupied." + task.Kind + "." + soldier.MemberIndex,
                        2f) &&
                    BlacksiteDiagnostics.AllowLine())
                {
                    BlacksiteDiagnostics.Log(
                        "Interaction",
                        "reservation occupied kind=" + task.Kind +
                        ", requester=" + soldier.MemberIndex +
                        ", owner=" + (lane.TryGetHolder(out BlacksiteResourceLease occupant) ? occupant.Holder : 0UL) +
                        ", target=" + task.Label + ", " + DescribeColumn(column, columnPlace) +
                        ", waitFor=" + verdict.WaitedFor.ToString("0.00") +
                        ", expiresIn=" + occupant.ExpiresIn(Time.time).ToString("0.00") + ".");
                }

                return false;
            }

            // The acquisition is logged only on a new acquire; a holder re-requesting each tick
            // stays silent.
            if (!wasHolder && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Interaction",
                    "reservation acquired kind=" + task.Kind +
                    ", owner=" + ownerToken +
                    ", member=" + soldier.MemberIndex +
                    ", target=" + task.Label +
                    ", expiresIn=" + verdict.Lease.ExpiresIn(Time.time).ToString("0.0") + "s.");
            }

            return true;
        }

        internal void RenewInteraction(BlacksiteInteractionTask task, ulong ownerToken)
        {
            if (task == null || task.Target == null)
            {
                return;
            }

            int interactionKey = GetInteractionKey(task.Kind, task.Target);
            BlacksiteResourceLane lane = LaneFor(interactionKey, task.Kind);
            // Only an existing holder is renewed. A non-holder is not enqueued by this call.
            if (lane == null || !lane.TryGetHolder(ownerToken, out _))
            {
                return;
            }

            lane.Request(ownerToken, Time.time, "reservation:" + task.Kind);
        }

        internal void ReleaseInteraction(BlacksiteInteractionTask task, ulong ownerToken)
        {
            if (task == null || task.Target == null)
            {
                return;
            }

            int interactionKey = GetInteractionKey(task.Kind, task.Target);
            // Leaving the column needs no broker, so it works even when no lane exists.
            if (_interactionColumns.TryGetValue(interactionKey, out BlacksiteEntranceColumn column))
            {
                column.Leave(ownerToken);
            }

            BlacksiteResourceLane lane = LaneFor(interactionKey, task.Kind);
            // Whether the lease was held is read before Release, so the log fires only when
            // something was actually released.
            bool held = lane != null && lane.Holds(ownerToken);
            lane?.Release(ownerToken);
            if (held && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Interaction",
                    "reservation released kind=" + task.Kind +
                    ", owner=" + ownerToken + ", target=" + task.Label + ".");
            }
        }

        /// <summary>
        /// The single writer for the member's active destination. Regular moves use it to get
        /// roughly one-and-a-half-metre occupancy; container/cache work uses an exact claim.
        /// Shared targets below one metre publish an approved side slot rather than stacking.
        /// </summary>
        internal bool TryClaimDestination(
            BlacksiteSoldierAI soldier,
            ulong ownerToken,
            Vector3 destination,
            bool exact,
            float acceptanceRadius,
            out Vector3 claimed)
        {
            claimed = destination;
            int competingCount = 0;
            // Claimants and overlap count are part of the signature so a genuine change
            // in the competing members still replans.
            ulong claimSignature = 0;
            // Competitors are other owners whose requested point, not their adjusted destination,
            // lies within 1.1 m horizontally. Their signatures are XORed, so iteration order does
            // not change the result.
            foreach (KeyValuePair<ulong, DestinationClaim> pair in _destinationClaims)
            {
                if (pair.Key == ownerToken)
                {
                    continue;
                }

                DestinationClaim competitor = pair.Value;
                if (HorizontalDistance(competitor.Requested, destination) > SharedDestinationThreshold)
                {
                    continue;
                }

                competingCount++;
                claimSignature ^= ClaimantSignature(pair.Key);
            }

            DestinationClaim ownClaim;
            _destinationClaims.TryGetValue(ownerToken, out ownClaim);
            // The same request means within 1.9 m of this owner's previous requested point.
            // Exactness only carries over if the stored claim was exact as well.
            bool sameRequest = ownClaim != null && HorizontalDistance(ownClaim.Requested, destination) < ClaimReanchorDistance;
            bool claimMatchesExactness = exact && sameRequest && ownClaim.Exact;
            // A previous offset claim is reused only when the request, competitor count and
            // competitor set all match, the point is within acceptance, and it is not now inside a
            // peer's keep-out.
            if (ownClaim != null && ownClaim.HasOffset && sameRequest &&
                ownClaim.Overlaps == competingCount && ownClaim.Claimants == claimSignature &&
                HorizontalDistance(ownClaim.Destination, destination) <= acceptanceRadius + 0.01f &&
                !TryKeepOutPush(ownerToken, ownClaim.Destination, out _))
            {
                claimed = ownClaim.Destination;
                return true;
            }

            Vector3 desired = destination;
            Vector3 basis = Vector3.zero;
            bool alreadyShared = false;
            // Only non-exact moves with at least one competitor are spread. Exact requests keep
            // their point for doorway or container work.
            if (competingCount > 0 && soldier != null && !exact)
            {
                // For the same request, the earlier bearing is kept so repeated claims do not
                // swing to a different side.
                basis = ownClaim != null && ownClaim.HasOffset && sameRequest
                    ? ownClaim.Basis
                    : SeparationBearing(soldier, destination);
                float offset = Mathf.Min(
                    1.3499999f,
                    0.9f + (competingCount - 1) * ClaimantRadius);
                // The offset point is snapped to the navmesh within 2.5 m, then rejected if it
                // lands outside the acceptance radius from the requested point.
                if (NavMesh.SamplePosition(
                        destination + basis * offset,
                        out NavMeshHit overlapped,
                        2.5f,
                        NavMesh.AllAreas) &&
                    AcceptsClaim(soldier, destination, overlapped.position, acceptanceRadius))
                {
                    desired = overlapped.position;
                    alreadyShared = true;
                }
            }

            // Keep out of the ground an exact peer claim holds on this storey, so two members
            // converging on a shared corner rarely overlap.
            if (!exact && soldier != null)
            {
                // The keep-out push is tested against the spread point. The pushed point must snap
                // within 0.45 m, stay within acceptance, and not land in another peer's keep-out.
                bool keepOutContext = TryKeepOutPush(ownerToken, desired, out Vector3 keepOutPushed);
                bool keepOutReachValid = false;
                bool keepOutDepthValid = false;
                bool keepOutSiblingBlocked = false;
                NavMeshHit keepOutSample = default(NavMeshHit);
                if (keepOutContext)
                {
                    keepOutReachValid = NavMesh.SamplePosition(
                        keepOutPushed, out keepOutSample, 0.45f, NavMesh.AllAreas);
                    keepOutDepthValid = keepOutReachValid &&
                        AcceptsClaim(soldier, destination, keepOutSample.position, acceptanceRadius);
                    keepOutSiblingBlocked = keepOutReachValid &&
                        TryKeepOutPush(ownerToken, keepOutSample.position, out _);
                }

                // The motion policy combines the four checks into a verdict. Pushed adopts the
                // snapped point, Refused drops the claim, and any other verdict keeps the current
                // desired point.
                switch (BlacksiteMotionPolicy.KeepOutClaim(
                    keepOutContext, keepOutReachValid, keepOutDepthValid, keepOutSiblingBlocked))
                {
                    case BlacksiteKeepOutClaim.Pushed:
                        desired = keepOutSample.position;
                        alreadyShared = true;
                        break;
                    case BlacksiteKeepOutClaim.Refused:
                        // Never once-and-never-again: the caller turns this exact verdict into
                        // its next-alternative retry behind the shared navigation budget.
                        _destinationClaims.Remove(ownerToken);
                        return false;
                }
            }

            if (ownClaim == null)
            {
                ownClaim = new DestinationClaim();
                _destinationClaims[ownerToken] = ownClaim;
            }

            ownClaim.Destination = desired;
            ownClaim.Requested = destination;
            ownClaim.Basis = basis;
            ownClaim.Claimants = claimSignature;
            ownClaim.Overlaps = competingCount;
            ownClaim.HasOffset = alreadyShared;
            // Exact ownership retains the requested doorway/container rather than widening acceptance
            // by `competingCount`.
            ownClaim.Exact = exact && soldier != null && soldier.Navigator != null && soldier.Navigator.Motion != null &&
                             soldier.Navigator.Motion.HoldsObjectiveReach;
            if (ownClaim.Exact)
            {
                BlacksiteSoldierAI.BlacksiteNavigator navigator = soldier.Navigator;
                Vector3 soldierPosition = soldier.transform.position;
                ownClaim.ReachRadius = navigator != null ? navigator.ArrivalContract.ReachRadius : 0f;
                // The approach corner is refreshed only for a new or newly exact request, so later
                // claims for the same goal keep the inbound side.
                if (!claimMatchesExactness)
                {
                    // A new accepted goal must bring a fresh route-provided last corner. Once that
                    // authority validates it for the same request, preserve its inbound approach so
                    // content-change republication or tactical-offset changes cannot erase doorway
                    // pressure or alternate between side approaches minute to minute.
                    ownClaim.ApproachCorner = navigator != null && navigator.Motion != null
                        ? navigator.Motion.LastRouteCorner()
                        : soldierPosition;
                }

                // Whichever of the soldier's position and the approach corner is horizontally
                // nearer the destination defines the keep-out direction.
                ownClaim.ApproachFrom = HorizontalDistance(soldierPosition, destination) < HorizontalDistance(ownClaim.ApproachCorner, destination)
                    ? soldierPosition
                    : ownClaim.ApproachCorner;
            }

            claimed = desired;
            return true;
        }

        internal Vector3 ClaimDestination(BlacksiteSoldierAI soldier, ulong ownerToken, Vector3 destination)
        {
            // Ordinary moves accept a substitute up to 1.35 m from the requested point, matching
            // the spreading offset cap.
            const float acceptanceRadius = 1.3499999f;
            Vector3 ignored;
            if (!TryClaimDestination(soldier, ownerToken, destination, false, acceptanceRadius, out ignored))
            {
                // A refused claim returns the raw destination; the owner's claim has already been
                // removed by then.
                return destination;
            }

            return ignored;
        }

        internal void ReleaseDestinationClaim(BlacksiteSoldierAI member)
        {
            if (member != null)
            {
                _destinationClaims.Remove(GetToken(member));
            }
        }

        /// <summary>
        /// Pushes a point out of the keep-out zone of any other member's exact claim on the
        /// same storey. Returns true when a push was needed.
        /// </summary>
        private bool TryKeepOutPush(ulong ownerToken, Vector3 point, out Vector3 pushed)
        {
            pushed = point;
            // Only the first other exact claim on the same storey whose keep-out contains the
            // point is used, so a single push is computed.
            foreach (KeyValuePair<ulong, DestinationClaim> pair in _destinationClaims)
            {
                DestinationClaim claim = pair.Value;
                if (pair.Key == ownerToken || !claim.Exact || Mathf.Abs(claim.Destination.y - point.y) >= PeerStoreyMetres)
                {
                    continue;
                }

                if (BlacksiteMotionPolicy.InHolderKeepOut(
                    point.x, point.z,
                    claim.Destination.x, claim.Destination.z,
                    claim.ApproachFrom.x, claim.ApproachFrom.z, claim.ReachRadius))
                {
                    BlacksiteMotionPolicy.KeepOutPush(
                        point.x, point.z,
                        claim.Destination.x, claim.Destination.z,
                        claim.ApproachFrom.x, claim.ApproachFrom.z, claim.ReachRadius,
                        out float outX, out float outZ);
                    pushed = new Vector3(outX, point.y, outZ);
                    return true;
                }
            }

            return false;
        }

        private static bool AcceptsClaim(
            BlacksiteSoldierAI soldier,
            Vector3 requested,
            Vector3 substitute,
            float acceptanceRadius)
        {
            // A 1 cm tolerance keeps floating-point snapping from rejecting a point exactly on the
            // radius.
            if (HorizontalDistance(substitute, requested) <= acceptanceRadius + 0.01f)
            {
                return true;
            }

            // A substitute outside the acceptance radius is refused and reported,
            // so the requested place is not silently moved.
            BlacksiteSoldierAI.BlacksiteNavigator navigator = soldier != null ? soldier.Navigator : null;
            // The refusal is reported only when the soldier has a navigator.
            navigator?.ReportSubstitutionRefused(
                "claim", requested, substitute, acceptanceRadius);
            return false;
        }

        private static Vector3 SeparationBearing(BlacksiteSoldierAI soldier, Vector3 destination)
        {
            // Normally the member spreads on the side it approaches from: the horizontal direction
            // from the destination to the soldier.
            Vector3 away = soldier.transform.position - destination;
            away.y = 0f;
            if (away.sqrMagnitude > ClaimBearingMinimum * ClaimBearingMinimum)
            {
                return away.normalized;
            }

            // A mass order can begin from one combat line. Its first directions must already
            // separate the artificial pile rather than relying solely on soldier-created side
            // offsets after this shared point has happened to accumulate.
            float angle = soldier.MemberIndex * (360f / ClaimBearingSlots);
            return Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        }

        /// <summary>Order-independent identity of the OTHER members currently competing inside
        /// one claim box. It lets the box derive keep-out deterministically from the frame's
        /// contender snapshot instead of mutating a shared offset when an older squad mate
        /// happens to be iterated first.</summary>
        private static ulong ClaimantSignature(ulong token)
        {
            // SplitMix-style finalization: adjacent decimal tokens must not cancel when XORed.
            unchecked
            {
                // Three xor-shift-multiply rounds mix all bits of the token. The final | 1 makes
                // each signature odd, so the parity of the XORed set equals the parity of the
                // competitor count.
                ulong z = (token ^ (token >> 33)) * 0xff51afd7ed558ccdUL;
                z = (z ^ (z >> 33)) * 0xc4ceb9fe1a85ec53UL;
                return (z ^ (z >> 33)) | 1UL;
            }
        }

        private void UpdateVoiceDriveState()
        {
            if (_mission == null)
            {
                return;
            }

            BlacksiteHardDriveState driveState = _mission.DriveState;
            // The first call records the baseline silently, so a squad joining mid-mission does
            // not announce the current drive state.
            if (!_voiceDriveStateInitialized)
            {
                _voiceDriveStateInitialized = true;
                _lastVoiceDriveState = driveState;
                return;
            }

            if (driveState == _lastVoiceDriveState)
            {
                return;
            }

            _lastVoiceDriveState = driveState;
            // A token is drawn for every change, even for states that produce no voice line below.
            int transitionToken = NextVoiceTransitionToken();
            if (driveState == BlacksiteHardDriveState.SoldierHeld)
            {
                // The carrier is looked up by network id as the preferred speaker. An unknown or
                // zero id gives a null speaker.
                RequestVoice(
                    BlacksiteVoiceEvent.DriveAcquired,
                    FindMemberByNetworkId(_mission.CarrierNetworkId),
                    true,
                    true,
                    transitionToken,
                    0.84f);
            }
            else if (driveState == BlacksiteHardDriveState.Loose ||
                     driveState == BlacksiteHardDriveState.PlayerHeld ||
                     driveState == BlacksiteHardDriveState.InShip ||
                     driveState == BlacksiteHardDriveState.Missing)
            {
                RequestVoice(BlacksiteVoiceEvent.DriveMissing, null, true, true, transitionToken, 0.84f);
            }
        }

        private int NextVoiceTransitionToken()
        {
            _voiceTransitionSequence++;
            // The increment wraps past int.MaxValue into negatives. Zero is skipped because
            // RequestVoice treats zero as "allocate a token".
            if (_voiceTransitionSequence == 0)
            {
                _voiceTransitionSequence = 1;
            }

            return _voiceTransitionSequence;
        }

        private static string DescribeColumn(BlacksiteEntranceColumn column, int place)
        {
            return column != null
                ? "column=" + place + ", headway=" + 0.6f.ToString("0.00")
                : "column=none, headway=none";
        }

        private static bool IsColumnKind(BlacksiteInteractionKind kind)
        {
            // Only entrances use a waiting column; other kinds rely on their lane alone.
            return kind == BlacksiteInteractionKind.Entrance;
        }

        private BlacksiteEntranceColumn ColumnFor(int key, BlacksiteInteractionKind kind)
        {
            if (!IsColumnKind(kind))
            {
                return null;
            }

            if (!_interactionColumns.TryGetValue(key, out BlacksiteEntranceColumn column))
            {
                column = new BlacksiteEntranceColumn();
                _interactionColumns[key] = column;
            }

            // The column is rebound on every lookup, so it tracks the current broker. Off-server
            // that broker is null.
            column.Bind(Broker, BlacksiteResourceKey.Doorway(key));
            return column;
        }

        private BlacksiteResourceBroker Broker
        {
            get
            {
                // Leases exist only on the server. Clients get no broker and therefore no lanes.
                return _mission != null && _mission.IsServer ? _mission.Blackboard.Broker : null;
            }
        }

        private static BlacksiteResourceKind ResourceKindFor(BlacksiteInteractionKind kind)
        {
            // Entrances map to doorway lanes and both override kinds to the objective lock.
            // Anything else has no lane.
            switch (kind)
            {
                case BlacksiteInteractionKind.Entrance:
                    return BlacksiteResourceKind.Doorway;
                case BlacksiteInteractionKind.ContainerOverride:
                case BlacksiteInteractionKind.CacheOverride:
                    return BlacksiteResourceKind.ObjectiveLock;
                default:
                    return BlacksiteResourceKind.None;
            }
        }

        private BlacksiteResourceLane LaneFor(int key, BlacksiteInteractionKind kind)
        {
            BlacksiteResourceBroker broker = Broker;
            BlacksiteResourceKind resource = ResourceKindFor(kind);
            if (broker == null || resource == BlacksiteResourceKind.None)
            {
                return null;
            }

            // Lane capacity and headway come from the lease policy for the resource kind, keyed
            // per interaction target.
            return broker.Lane(
                new BlacksiteResourceKey(resource, key),
                BlacksiteResourceLeasePolicy.Capacity(resource),
                BlacksiteResourceLeasePolicy.HeadwaySeconds(resource));
        }

        private string DescribeWaitFor(BlacksiteResourceLane lane, ulong token)
        {
            if (lane == null || !lane.IsWaiting(token))
            {
                return "none";
            }

            float waited = Time.time - lane.WaitStartedAt(token);
            // Negative waits, which occur if the start time is ahead of Time.time, are reported as
            // zero.
            return (waited > 0f ? waited : 0f).ToString("0.00");
        }

        internal void NoteEntranceCleared(
            BlacksiteSoldierAI soldier,
            BlacksiteInteractionTask task,
            ulong ownerToken)
        {
            if (soldier == null || task == null || task.Target == null)
            {
                return;
            }

            BlacksiteEntranceColumn column = ColumnFor(
                GetInteractionKey(task.Kind, task.Target),
                task.Kind);
            if (column == null)
            {
                return;
            }

            bool outside = BlacksiteWorld.Outside(soldier);
            // The clear is recorded with the member's side, and leaving frees the column place for
            // the next waiting member.
            column.NoteCleared(Time.time, soldier.NetworkObjectId, outside, out float spread, out int columnSize);
            // The cleared member has already chosen the next destination; it leaves the
            // column so the next member can be served.
            column.Leave(ownerToken);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Entrance",
                    "event=cleared, member=" + soldier.MemberIndex +
                    ", spread=" + spread.ToString("0.00") +
                    ", columnSize=" + columnSize +
                    ", direction=" + (outside ? "out" : "in") + ".");
            }
        }

        private BlacksiteSoldierAI FindPreferredOperator(bool objective)
        {
            if (objective)
            {
                // For objective work, the operator reserved by objectives is preferred. It may be
                // null, which disables the deferral.
                return _mission.Objectives.ReservedOperator;
            }

            // Roles are outer and members inner, so role rank beats member order. For example,
            // with no usable Pointman the first eligible Support is chosen.
            for (int i = 0; i < InteractionRolePreference.Length; i++)
            {
                for (int m = 0; m < _members.Count; m++)
                {
                    MemberRecord member = _members[m];
                    if (member.Role == InteractionRolePreference[i] && member.Soldier != null &&
                        !member.Soldier.isEnemyDead && !member.Soldier.ReplicatedStunned &&
                        !member.Soldier.Navigator.IsStranded)
                    {
                        return member.Soldier;
                    }
                }
            }

            return null;
        }

        private Vector3 BuildInteractionQueuePosition(
            BlacksiteSoldierAI soldier,
            BlacksiteInteractionTask task,
            int queueIndex,
            int columnPlace = -1)
        {
            // The line runs from the approach point toward the align point. Queues form behind the
            // approach, on the side away from the doorway.
            Vector3 beyondDoorway = task.AlignPosition - task.ApproachPosition;
            beyondDoorway.y = 0f;
            // Under 0.1 m of separation the direction is too unstable, so the soldier's facing is
            // used instead.
            if (beyondDoorway.sqrMagnitude < 0.01f)
            {
                beyondDoorway = soldier.transform.forward;
            }

            beyondDoorway.Normalize();

            if (columnPlace >= 0)
            {
                // A column member waits in line behind the approach point, further back the
                // later its place.
                Vector3 dutyPlace =
                    task.ApproachPosition - beyondDoorway * BlacksiteEntranceColumn.BackMetres(Mathf.Max(1, columnPlace));
                return NavMesh.SamplePosition(dutyPlace, out NavMeshHit columnHit, 3f, NavMesh.AllAreas)
                    ? columnHit.position
                    : dutyPlace;
            }

            // Queued members stand clear behind the approach point. Alternate sides so a pair
            // has two distinct duty spots.
            Vector3 side = Vector3.Cross(Vector3.up, beyondDoorway).normalized;
            // The side alternates on the sum of member index and queue index, so two members at
            // the same rank take opposite sides.
            float sideSign = ((soldier.MemberIndex + queueIndex) % 2 == 0) ? 1f : -1f;
            // For example, queue index 2 stands 1.5 + 1.7 = 3.2 m back and 1.15 + 0.7 = 1.85 m to
            // one side. The point is snapped within 3 m, else returned raw.
            Vector3 approach = task.ApproachPosition - beyondDoorway * (1.5f + queueIndex * 0.85f) +
                               side * sideSign * (1.15f + queueIndex * 0.35f);
            return NavMesh.SamplePosition(approach, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                ? hit.position
                : approach;
        }

        internal Vector3 InteractionQueuePosition(
            BlacksiteSoldierAI soldier,
            BlacksiteInteractionTask task,
            ulong ownerToken)
        {
            // Calling Place also enters the member into the column, so asking for a wait point
            // registers the member in the queue.
            BlacksiteEntranceColumn column = ColumnFor(
                GetInteractionKey(task.Kind, task.Target), task.Kind);
            return BuildInteractionQueuePosition(
                soldier,
                task,
                2,
                column?.Place(ownerToken, Time.time) ?? -1);
        }

        private bool CanReport(BlacksiteSoldierAI soldier)
        {
            // Membership is by squad id matching this mission's network id, not by presence on the
            // roster.
            return soldier != null && !soldier.isEnemyDead && soldier.SquadId == _mission.MissionNetworkId;
        }

        private int LivingMemberCount()
        {
            int count = 0;
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i].Soldier != null && !_members[i].Soldier.isEnemyDead)
                {
                    count++;
                }
            }

            return count;
        }

        private BlacksiteSoldierAI FindMemberByNetworkId(ulong networkId)
        {
            // Zero is treated as "no member", so an unset carrier id resolves to null.
            if (networkId == 0)
            {
                return null;
            }

            for (int i = 0; i < _members.Count; i++)
            {
                BlacksiteSoldierAI soldier = _members[i].Soldier;
                // Compared against the token, so an unspawned member matches by instance id
                // instead.
                if (soldier != null && GetToken(soldier) == networkId)
                {
                    return soldier;
                }
            }

            return null;
        }

        private void PruneMembers()
        {
            // Only destroyed soldiers are removed; dead ones remain on the roster until
            // unregistered or reset.
            for (int i = _members.Count - 1; i >= 0; i--)
            {
                if (_members[i].Soldier == null)
                {
                    ReleasePerceptionSlot(_members[i].Slot);
                    _members.RemoveAt(i);
                }
            }
        }

        private int TakePerceptionSlot()
        {
            // Finds the lowest clear bit. With slots 0 and 2 taken, slot 1 is returned.
            for (int slot = 0; slot < 32; slot++)
            {
                uint bit = 1u << slot;
                if ((_perceptionSlots & bit) != 0)
                {
                    continue;
                }

                _perceptionSlots |= bit;
                return slot;
            }

            return -1;
        }

        private void ReleasePerceptionSlot(int slot)
        {
            // -1, the value returned when all slots were full, is ignored here.
            if (slot < 0 || slot >= 32)
            {
                return;
            }

            _perceptionSlots &= ~(1u << slot);
            World.ReleaseSlot(slot);
        }

        private void CleanupClaims()
        {
            _interactionColumnScratch.Clear();
            // Idle columns are collected first because the dictionary cannot be modified while it
            // is being enumerated.
            foreach (KeyValuePair<int, BlacksiteEntranceColumn> pair in _interactionColumns)
            {
                if (pair.Value.IsIdle(Time.time))
                {
                    _interactionColumnScratch.Add(pair.Key);
                }
            }

            for (int i = 0; i < _interactionColumnScratch.Count; i++)
            {
                // Dispose only an idle column; an active object's ROW is removed by the
                // boundary witness, because a lease can be abandoned while the wall remains
                // there waiting for its next member.
                if (_interactionColumns.TryGetValue(
                        _interactionColumnScratch[i], out BlacksiteEntranceColumn idle))
                {
                    idle.Unbind();
                }

                _interactionColumns.Remove(_interactionColumnScratch[i]);
            }

            _interactionColumnScratch.Clear();
        }

        private void ReleaseInteractionsOwnedBy(ulong token)
        {
            // With no broker (off-server) only column places are cleared.
            Broker?.ReleaseAllHeldBy(token);

            foreach (KeyValuePair<int, BlacksiteEntranceColumn> pair in _interactionColumns)
            {
                pair.Value.Leave(token);
            }
        }

        private static int GetInteractionKey(BlacksiteInteractionKind kind, object target)
        {
            // Keys use reference identity rather than overridden hashing, so the same object
            // always gives the same key. The kind is multiplied by 397 and XORed in to separate
            // kinds on one target; distinct targets can still collide.
            return ((int)kind * 397) ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(target);
        }

        private static ulong GetToken(BlacksiteSoldierAI soldier)
        {
            NetworkObject networkObject = soldier != null ? soldier.NetworkObject : null;
            // A spawned soldier's token is its network object id. Otherwise its instance id is
            // cast to uint, and a null soldier gives 0.
            return networkObject != null && networkObject.IsSpawned
                ? networkObject.NetworkObjectId
                : (uint)(soldier != null ? soldier.GetInstanceID() : 0);
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            // Height is ignored, so points on different floors directly above each other measure
            // as close.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// A reference type, so role updates through a local variable change the entry stored in
        /// _members.
        /// </summary>
        private sealed class MemberRecord
        {
            internal BlacksiteSoldierAI Soldier;
            internal BlacksiteSoldierTacticalRole Role;
            /// <summary>
            /// -1 means no slot, matching the value TakePerceptionSlot returns when all 32 are
            /// taken.
            /// </summary>
            internal int Slot = -1;
        }

        private sealed class DestinationClaim
        {
            /// <summary>
            /// The adjusted point handed back to the member, after spreading or keep-out pushing.
            /// </summary>
            internal Vector3 Destination;
            /// <summary>
            /// The caller's original target, used for competitor matching and same-request tests.
            /// </summary>
            internal Vector3 Requested;
            /// <summary>
            /// The spreading direction kept across repeated claims for the same request.
            /// </summary>
            internal Vector3 Basis;
            /// <summary>
            /// XOR of ClaimantSignature over the competitors at claim time, compared on reuse.
            /// </summary>
            internal ulong Claimants;
            internal int Overlaps;
            internal bool HasOffset;
            internal bool Exact;
            /// <summary>
            /// The navigator's arrival reach for exact claims; it sizes the keep-out that peers are
            /// pushed out of.
            /// </summary>
            internal float ReachRadius;
            internal Vector3 ApproachCorner;
            /// <summary>
            /// The point the keep-out is oriented from: the soldier's position or the approach
            /// corner, whichever is nearer the destination.
            /// </summary>
            internal Vector3 ApproachFrom;
        }
    }
}
