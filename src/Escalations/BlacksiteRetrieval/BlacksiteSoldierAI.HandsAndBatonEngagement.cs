/*
 * Decides who currently owns the soldier's hands (stun or lifecycle, traversal, carried cargo, a
 * post-carry release window, or the weapon) and feeds that into carry animator parameters. It also
 * runs a server-side baton melee state machine (Stowed, Drawing, Ready, Swing, Stowing) held in
 * the networked `_baton` value, where each phase change restamps the start time and bumps a
 * sequence number. ResolveBatonEngagement measures a contact point on the target's body and takes
 * range, height and bearing from it. It predicts the range at impact from radial speed and the
 * remaining lead time, then turns, commits a swing, holds, or closes distance. Many `_baton*`
 * fields are per-call scratch that ResolveBatonEngagement resets first and TickCommittedSwing and
 * the diagnostics read afterwards, so that order must hold.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>
        /// Priority is fixed: stun or a non-weapon lifecycle wins over traversal, traversal over
        /// cargo, cargo over the timed release window, and only then does the weapon own the hands.
        /// </summary>
        internal BlacksiteHandOwner CurrentHandOwner
        {
            get
            {
                if (ReplicatedStunned || !BlacksiteLifecycle.HoldsWeapon(EffectiveLifecycle))
                    return BlacksiteHandOwner.Incapacitated;
                // Because && binds tighter than ||, this reads as: climbing, or jumping while the
                // jump clip is shown, or a navigator step that needs both hands.
                if (_climbingPose || _jumpingPose
                    && BlacksiteTraversalPresentation.ShowsJumpClip(_crossingPlaybackSpeed.Value)
                    || Navigator.RequiresBothHands)
                    return BlacksiteHandOwner.Traversal;
                if (HasOccupiedCargoHands)
                    return BlacksiteHandOwner.Cargo;
                if (Time.time < _carryReleaseUntil)
                    return BlacksiteHandOwner.Releasing;
                return BlacksiteHandOwner.Weapon;
            }
        }

        /// <summary>
        /// Reports the parents of the hand bones, not the hand bones themselves. On false, both
        /// outputs stay at Vector3.zero.
        /// </summary>
        internal bool TryCarryWrists(out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            if (_rigBinding?.LeftHand == null || _rigBinding.RightHand == null)
                return false;
            left = _rigBinding.LeftHand.parent.position;
            right = _rigBinding.RightHand.parent.position;
            return true;
        }

        /// <summary>
        /// Both deadlines only ever move later. With seconds 0 at time 10, hold ends at max(old,
        /// 10), and release ends at max(old, hold end + CarryHandbackSeconds).
        /// </summary>
        internal void BeginCarryRelease(float seconds)
        {
            _carryHoldUntil = Mathf.Max(_carryHoldUntil, Time.time + seconds);
            _carryReleaseUntil = Mathf.Max(_carryReleaseUntil, _carryHoldUntil + CarryHandbackSeconds);
        }

        /// <summary>
        /// Extends only the release window and leaves the hold deadline alone, so CarryClipHeld
        /// stays false unless an earlier carry hold is still running.
        /// </summary>
        void BeginTraversalHandback()
        {
            _carryReleaseUntil = Mathf.Max(_carryReleaseUntil, Time.time + TraversalHandbackSeconds);
        }

        /// <summary>
        /// Matches on the short name hash, so a carry state counts whatever its layer path is.
        /// </summary>
        static bool IsCarryState(AnimatorStateInfo info)
        {
            for (var i = 0; i < CarryStateHashes.Length; i++)
            {
                if (info.shortNameHash == CarryStateHashes[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Precedence gives Cargo, or Releasing while the hold deadline has not passed. Once the
        /// hold ends, the clip drops even though the hands stay in Releasing until the release
        /// deadline.
        /// </summary>
        internal bool CarryClipHeld
        {
            get
            {
                var owner = CurrentHandOwner;
                return owner == BlacksiteHandOwner.Cargo
                    || owner == BlacksiteHandOwner.Releasing
                       && Time.time < _carryHoldUntil;
            }
        }

        internal bool CarryLayerHoldsHands
        {
            get
            {
                // The layer index is cached against the controller reference and looked up again
                // whenever a different controller is assigned. GetLayerIndex yields -1 for a
                // missing layer, which the range check below rejects.
                if (_animator == null || _animator.runtimeAnimatorController == null)
                    return false;
                if (!ReferenceEquals(_carryLayerController, _animator.runtimeAnimatorController))
                {
                    _carryLayerController = _animator.runtimeAnimatorController;
                    _carryLayer = _animator.GetLayerIndex("Carry");
                }

                if (_carryLayer < 0 || _carryLayer >= _animator.layerCount)
                    return false;
                // A transition into a carry state counts too, so the hands stay held during the
                // blend into the carry pose.
                return IsCarryState(_animator.GetCurrentAnimatorStateInfo(_carryLayer))
                    || (_animator.IsInTransition(_carryLayer)
                        && IsCarryState(_animator.GetNextAnimatorStateInfo(_carryLayer)));
            }
        }

        void UpdateCarryAnimation()
        {
            var owner = CurrentHandOwner;
            // Catches the frame where cargo is dropped and the weapon would take over at once. It
            // opens a zero-second hold plus the handback window, and treats this frame as
            // Releasing.
            if (owner == BlacksiteHandOwner.Weapon && _lastHandOwner == BlacksiteHandOwner.Cargo)
            {
                BeginCarryRelease(0f);
                owner = BlacksiteHandOwner.Releasing;
            }
            _lastHandOwner = owner;
            bool carrying = CarryClipHeld;
            // The two-handed flag is refreshed only while cargo is held, so the release animation
            // keeps the last carried item's pose. A missing item or missing properties counts as
            // two-handed.
            if (owner == BlacksiteHandOwner.Cargo
                && TryGetMission(out BlacksiteRetrievalMissionController mission))
            {
                _lastCarryTwoHanded = mission.Objectives
                    .CarriedItem(NetworkObjectId)?.itemProperties?.twoHandedAnimation ?? true;
            }
            TrySetBool(Animator.StringToHash("Carrying"), carrying);
            TrySetBool(Animator.StringToHash("CarryTwoHanded"), _lastCarryTwoHanded);
            // Clears queued signal and radio gestures whenever the weapon does not own the hands,
            // so they cannot fire once it does.
            if (owner != BlacksiteHandOwner.Weapon)
            {
                TryResetTrigger(SignalHash);
                TryResetTrigger(RadioHash);
            }
        }

        /// <summary>
        /// True during a jump even when CurrentHandOwner is Weapon, for example a jumping pose
        /// whose jump clip is not shown.
        /// </summary>
        bool HandsUnavailable => CurrentHandOwner != BlacksiteHandOwner.Weapon ||
                                 _jumpingPose || Navigator.IsJumping;

        void SetBatonPhase(BlacksiteBatonPhase phase)
        {
            SetBatonPhase(phase, 0f);
        }

        /// <summary>
        /// Runs on the server only, and does nothing when the phase is unchanged, so repeated calls
        /// never reset Started or Sequence. alreadyElapsed backdates Started so a phase can resume
        /// partway through. Entering Swing picks the next of three variants and clears per-swing
        /// hit state, while every other phase clears the close-quarters flag.
        /// </summary>
        void SetBatonPhase(BlacksiteBatonPhase phase, float alreadyElapsed)
        {
            if (!IsServerAuthority() || _baton.Value.Phase == phase) return;
            var next = _baton.Value;
            next.Phase = phase;
            next.Started = GetServerTime() - alreadyElapsed;
            next.Sequence++;
            if (phase == BlacksiteBatonPhase.Swing)
            {
                // Variants cycle 0, 1, 2: with _nextSwing at 4 this swing is variant 1, and
                // _nextSwing becomes 5.
                next.Swing = (byte)(_nextSwing++ % 3);
                _batonHitTargets.Clear();
                _hasBatonHead = false;
                _batonLastElapsed = 0f;
            }
            else
            {
                _batonCloseQuarters = false;
            }
            _baton.Value = next;
        }

        /// <summary>
        /// A busy-hands flag from either the caller or this instance jumps straight to Stowed with
        /// no stow animation, and clears the cargo handover deadline.
        /// </summary>
        internal void TickBatonServer(bool handsUnavailable)
        {
            if (!UsesBaton)
                return;
            if (handsUnavailable || HandsUnavailable)
            {
                _cargoHandoverUntil = 0f;
                SetBatonPhase(BlacksiteBatonPhase.Stowed);
                return;
            }

            var snapshot = _baton.Value;
            var elapsed = (float)(GetServerTime() - snapshot.Started);
            // Only one transition happens per tick because of the else-if chain. Swing goes to
            // Ready after its variant's ReadyAt time, Drawing to Ready after 1.233333 s, and
            // Stowing to Stowed after 1.7 s. Ready goes to Stowing once there is no live alert and
            // more than 4 s have passed since the last contact.
            if (snapshot.Phase == BlacksiteBatonPhase.Swing
                && elapsed >= BlacksiteBatonPolicy.ReadyAt(snapshot.Swing))
            {
                SetBatonPhase(BlacksiteBatonPhase.Ready);
            }
            else if (snapshot.Phase == BlacksiteBatonPhase.Drawing
                     && elapsed >= 1.233333f)
            {
                SetBatonPhase(BlacksiteBatonPhase.Ready);
            }
            else if (snapshot.Phase == BlacksiteBatonPhase.Stowing
                     && elapsed >= 1.7f)
            {
                SetBatonPhase(BlacksiteBatonPhase.Stowed);
            }
            else if (snapshot.Phase == BlacksiteBatonPhase.Ready && !BatonAlertIsLive
                     && Time.time - _batonLastContactAt > 4f)
            {
                SetBatonPhase(BlacksiteBatonPhase.Stowing);
            }

            // Runs after the transitions, so a baton that just reached Stowed this tick starts
            // drawing again at once while an alert is live.
            if (BatonAlertIsLive)
            {
                ReadyBaton();
            }
        }

        /// <summary>
        /// False off the server, when dead, or while a cargo handover is pending. Otherwise it is
        /// true for an attackable ordered monster, an attackable combat target within 12 m, or an
        /// attackable monster the world model records as seen within 12 m.
        /// </summary>
        bool BatonAlertIsLive
        {
            get
            {
                if (!UsesBaton || !IsServerAuthority() || isEnemyDead)
                    return false;
                if (IsCargoHandoverPending)
                    return false;
                if (HasMonsterAlertOrder
                    && BlacksiteThreatAdapterRegistry.IsAttackableBy(_monsterOrderEnemy, this))
                    return true;
                var enemyTarget = CombatEnemyTarget;
                if (BlacksiteThreatAdapterRegistry.IsAttackableBy(enemyTarget, this)
                    && Vector3.Distance(transform.position, enemyTarget.transform.position) <= 12f)
                    return true;
                if (!TryGetWorld(out BlacksiteWorldModel world))
                    return false;
                var rows = world.Rows;
                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // Both the recorded row position and the enemy's live position must be within
                    // 12 m, so neither a stale row nor a monster that has since moved away raises
                    // the alert.
                    if (row.Class == BlacksiteWorldClass.Monster
                        && row.Source == BlacksiteWorldSource.Saw
                        && row.Subject is EnemyAI enemy && enemy != null
                        && Vector3.Distance(transform.position, row.Position) <= 12f
                        && Vector3.Distance(transform.position, enemy.transform.position) <= 12f
                        && BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Every call refreshes the last-contact time, which holds off the 4 s idle stow. Stowed
        /// draws from the start; Stowing reverses so the draw mirrors the stow progress. For
        /// example, 0.85 s into the 1.7 s stow gives progress 0.5, so the draw is backdated 0.617 s
        /// and ends about 0.617 s later.
        /// </summary>
        void ReadyBaton()
        {
            _batonLastContactAt = Time.time;
            var snapshot = _baton.Value;
            if (snapshot.Phase == BlacksiteBatonPhase.Stowed)
            {
                SetBatonPhase(BlacksiteBatonPhase.Drawing);
            }
            else if (snapshot.Phase == BlacksiteBatonPhase.Stowing)
            {
                var progress = Mathf.Clamp01((float)(GetServerTime() - snapshot.Started)
                                             / 1.7f);
                SetBatonPhase(BlacksiteBatonPhase.Drawing,
                    1.233333f * (1f - progress));
            }
        }

        internal BlacksiteFireReadiness LastBatonReadiness { get; set; }
        internal bool HasBatonApproachGoal => _hasBatonApproachGoal;
        internal Vector3 BatonApproachGoal => _batonApproachGoal;
        internal string BatonBlockedReason => _batonBlocked;
        internal bool BatonSwingInFlight =>
            UsesBaton && _baton.Value.Phase == BlacksiteBatonPhase.Swing;
        internal uint BatonSwingSequence => _baton.Value.Sequence;

        internal bool IsMeleeLaneTaken(Vector3 point)
        {
            return IsBatonLaneTaken(point);
        }

        /// <summary>
        /// Falls back to every layer (~0) when StartOfRound is not available.
        /// </summary>
        int PhysicalOccupancyMask =>
            StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;

        /// <summary>
        /// Drops the baton approach goal and this soldier's lane claim, then releases the general
        /// combat approach as well.
        /// </summary>
        internal void ReleaseBatonApproach()
        {
            _hasBatonApproachGoal = false;
            BatonLaneClaims.Remove(this);
            ReleaseCombatApproach();
        }

        /// <summary>
        /// Gives up the approach when sight is lost, or when the outcome falls in the enum range
        /// OutOfBand through NoContact. That test depends on the enum's declared order. The
        /// readiness is stored so RescueApproachBlocked can read it later.
        /// </summary>
        internal BlacksiteFireReadiness EngageBaton(PlayerControllerB player, EnemyAI enemy)
        {
            var readiness = ResolveBatonEngagement(player, enemy);
            BlacksiteEngagementOutcome outcome = BlacksiteCombatPolicy.Outcome(readiness);
            if ((outcome == BlacksiteEngagementOutcome.NoLine
                 && readiness == BlacksiteFireReadiness.LostSight)
                || (outcome >= BlacksiteEngagementOutcome.OutOfBand
                    && outcome <= BlacksiteEngagementOutcome.NoContact))
                ReleaseBatonApproach();
            LastBatonReadiness = readiness;
            return readiness;
        }
        /// <summary>
        /// Resets every scratch value first, so an early return never leaves numbers from an
        /// earlier target. The engaged offset and sequence recorded here are what
        /// ContinueBatonCombat compares against.
        /// </summary>
        BlacksiteFireReadiness ResolveBatonEngagement(PlayerControllerB player, EnemyAI enemy)
        {
            _batonBlocked = "none";
            _batonRange = _batonAngle = -1f;
            _batonVertical = float.NaN;
            _batonPredictedRange = -1f;
            _batonRadialSpeed = 0f;
            _batonLead = 0f;
            _batonContactBody = null;
            _batonContactProfile = BlacksiteBodyProfile.Humanoid;
            // With no player and no enemy, the previous engaged offset is kept.
            if (player != null)
                _batonEngagedOffset = player.transform.position - transform.position;
            else if (enemy != null)
                _batonEngagedOffset = enemy.transform.position - transform.position;
            _batonEngagedSequence = _baton.Value.Sequence;
            if (HandsUnavailable)
            {
                _batonBlocked = $"hands owned by {CurrentHandOwner}";
                return BlacksiteFireReadiness.HandsBusy;
            }
            if (player == null && !BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
            {
                TrackBatonContact(null, 0UL);
                return BlacksiteFireReadiness.NoTarget;
            }

            // An enemy with no resolvable body collider is reported as unhittable, and velocity
            // tracking is cleared.
            if (player == null && BatonContactBody(enemy) == null)
            {
                BlacksiteHitResolver.ReportNotHittable(enemy, MemberIndex);
                _batonBlocked = "not hittable";
                TrackBatonContact(null, 0UL);
                return BlacksiteFireReadiness.NoTarget;
            }

            if (_batonModel == null)
            {
                _batonBlocked = "baton visual missing";
                return BlacksiteFireReadiness.PoseMissing;
            }

            // Aims at the player's combat aim point, then at the enemy's eye, and falls back to a
            // fixed torso height above the enemy root.
            var aim = player != null ? GetCombatAimPoint(player)
                : enemy.eye != null ? enemy.eye.position
                : enemy.transform.position + Vector3.up * EnemyTorsoSampleHeight;
            if (!HasCombatLineOfSight(aim, player, enemy))
            {
                _batonBlocked = "no line of sight to the contact";
                return BlacksiteFireReadiness.LostSight;
            }

            // Drawing begins once sight is confirmed, before the range is even known, so the draw
            // overlaps the approach.
            ReadyBaton();
            var root = player != null ? player.transform.position : enemy.transform.position;
            var contact = MeasureBatonContact(player != null ? (Component)player : enemy, root);
            _batonLaneFloor = ResolveBatonLaneFloor(player, enemy, contact);
            _batonContactProfile = ResolveBatonContactProfile(player, enemy);
            // Range and bearing are horizontal and height is kept apart. The bearing is forced to
            // 0 when the two positions nearly coincide, since the angle would be meaningless.
            var delta = Vector3.ProjectOnPlane(contact - transform.position, Vector3.up);
            _batonRange = delta.magnitude;
            _batonVertical = contact.y - transform.position.y;
            _batonAngle = delta.sqrMagnitude > 0.0001f ? Vector3.Angle(transform.forward, delta) : 0f;
            // An enemy attached to an ally with a capture anchor is tracked as riding, so its
            // world-model velocity is not used for prediction.
            var allyCaptured = player == null
                && IsAllyAttachedContact(enemy)
                && BlacksiteVanillaMonsters.TryGetCaptureAnchor(enemy, out _);
            TrackBatonContact(player != null ? (object)player : enemy,
                player != null ? player.NetworkObjectId : enemy.NetworkObjectId,
                allyCaptured);

            var snapshot = _baton.Value;
            bool swinging = snapshot.Phase == BlacksiteBatonPhase.Swing;
            if (!swinging)
                _batonCloseQuarters = false;
            // Outside a swing, the lead is computed for the variant the next commit would use.
            var batonSwing = swinging ? snapshot.Swing
                : (byte)(_nextSwing % 3);
            var elapsed = swinging ? (float)(GetServerTime() - snapshot.Started) : 0f;
            // The lead is the time left until impact: an impact lead of 0.4 s with 0.1 s elapsed
            // leaves 0.3 s, and it floors at 0 once impact has passed.
            _batonLead = Mathf.Max(0f, BlacksiteCombatPolicy.ImpactLeadSeconds(batonSwing) - elapsed);
            var toBody = contact - transform.position;
            Vector3 navVelocity = _agent != null && _agent.enabled
                ? _agent.velocity
                : Vector3.zero;
            // Combines the contact's velocity with this agent's own nav velocity along the line to
            // the body, then extrapolates the range over the lead time.
            _batonRadialSpeed = BlacksiteContactVelocity.RadialSpeed(
                _batonContactVelocity.x, _batonContactVelocity.y, _batonContactVelocity.z,
                navVelocity.x, navVelocity.y, navVelocity.z,
                toBody.x, toBody.y, toBody.z);
            _batonPredictedRange = BlacksiteContactVelocity.PredictRange(
                _batonRange, _batonRadialSpeed, _batonLead);
            // A committed swing keeps running unless the policy aborts it. On abort, the phase is
            // back at Ready and the normal decisions below run again this call.
            if (swinging)
            {
                var readiness = TickCommittedSwing(contact, batonSwing, elapsed, out bool aborted);
                if (!aborted)
                    return readiness;
            }

            // The close-quarters shortcut applies only to enemies with the baton at Ready, and the
            // policy picks which variant to force.
            if (enemy != null && player == null
                && _baton.Value.Phase == BlacksiteBatonPhase.Ready
                && BlacksiteCombatPolicy.BatonCloseQuartersSwingFor(
                    _batonContactProfile, _nextSwing, _batonRange, _batonVertical,
                    _batonAngle, out int immediateSwing))
            {
                CommitCloseQuartersSwing(immediateSwing);
                return TickCommittedSwing(
                    contact, _baton.Value.Swing, 0f, out _);
            }

            // A target inside the minimum reach gets a reposition rather than a swing.
            if (BlacksiteEngagementGeometry.InsideMinimumReach(
                    _batonContactProfile, _batonRange, _batonVertical))
            {
                return CloseOnBatonTarget(contact, delta,
                    $"inside minimum reach: range={_batonRange:0.00}");
            }

            bool predictedReach = BlacksiteEngagementGeometry.InReach(
                _batonContactProfile, _batonPredictedRange, _batonVertical);
            bool currentReach = BlacksiteEngagementGeometry.InReach(
                _batonContactProfile, _batonRange, _batonVertical);
            if (predictedReach || currentReach)
            {
                // A target 35 degrees or more off the facing is turned onto first, since swings
                // are never committed at a wider angle.
                if (_batonAngle >= 35f)
                {
                    HoldForCombatAction(0.15f);
                    _batonBlocked = "turning onto the contact";
                    return BlacksiteFireReadiness.Turning;
                }

                // A commit needs predicted reach, a Ready baton, the attack check on the predicted
                // range, and the current range inside the variant's connect band.
                if (predictedReach
                    && _baton.Value.Phase == BlacksiteBatonPhase.Ready
                    && BlacksiteEngagementGeometry.CanAttack(
                        _batonContactProfile,
                        _batonPredictedRange, _batonVertical, _batonAngle)
                    && BatonCommitInsideTheBand(batonSwing))
                {
                    SetBatonPhase(BlacksiteBatonPhase.Swing);
                    return TickCommittedSwing(
                        contact, _baton.Value.Swing, 0f, out _);
                }

                // In reach but not committing, the soldier holds position. During a swing this
                // reports Firing, otherwise Acquiring.
                if (currentReach)
                {
                    HoldForCombatAction(0.15f);
                    if (!predictedReach)
                        _batonBlocked = "holding the gate: predicted=" +
                                        _batonPredictedRange.ToString("0.00");
                    return _baton.Value.Phase == BlacksiteBatonPhase.Swing
                        ? BlacksiteFireReadiness.Firing
                        : BlacksiteFireReadiness.Acquiring;
                }
            }

            return CloseOnBatonTarget(contact, delta, null);
        }

        /// <summary>
        /// The band gets 0.1 m of slack on each side: for a band of [1.0, 1.6], a range of 0.95
        /// passes and 1.75 fails.
        /// </summary>
        bool BatonCommitInsideTheBand(int swing)
        {
            const float commitTolerance = 0.1f;
            return _batonRange >=
                       BlacksiteEngagementGeometry.ConnectInner(
                           _batonContactProfile, swing) - commitTolerance
                   && _batonRange <=
                       BlacksiteEngagementGeometry.ConnectOuter(
                           _batonContactProfile, swing) + commitTolerance;
        }

        /// <summary>
        /// Advances the variant counter by at most three steps until it matches, so SetBatonPhase
        /// picks the requested variant. For example, with _nextSwing 7 and swing 0 it steps 7, 8,
        /// 9, commits variant 0, and leaves 10.
        /// </summary>
        void CommitCloseQuartersSwing(int swing)
        {
            for (var rotation = 0;
                 rotation < 3
                 && _nextSwing % 3 != swing;
                 rotation++)
            {
                _nextSwing++;
            }

            SetBatonPhase(BlacksiteBatonPhase.Swing);
            _batonCloseQuarters = true;
            _batonBlocked = "close-quarters swing " + swing +
                            ": range=" + _batonRange.ToString("0.00") +
                            ", predicted=" + _batonPredictedRange.ToString("0.00");
        }

        /// <summary>
        /// A simplified approach toward a squad-ordered monster. It uses the enemy root as the
        /// contact and this soldier's own height as the lane floor, with no prediction or velocity
        /// tracking, and it always closes distance and never swings.
        /// </summary>
        internal BlacksiteFireReadiness ConvergeOnOrderedContact(
            EnemyAI enemy)
        {
            if (!UsesBaton
                || !BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
                return BlacksiteFireReadiness.NoTarget;
            if (HandsUnavailable)
            {
                _batonBlocked = $"hands owned by {CurrentHandOwner}";
                return BlacksiteFireReadiness.HandsBusy;
            }
            if (_batonModel == null)
            {
                _batonBlocked = "baton visual missing";
                return BlacksiteFireReadiness.PoseMissing;
            }
            ReadyBaton();
            var contact = enemy.transform.position;
            var delta = Vector3.ProjectOnPlane(
                contact - transform.position, Vector3.up);
            _batonLaneFloor = transform.position.y;
            _batonRange = delta.magnitude;
            _batonVertical = contact.y - transform.position.y;
            _batonAngle = delta.sqrMagnitude > 0.0001f
                ? Vector3.Angle(transform.forward, delta) : 0f;
            _batonPredictedRange = -1f;
            _batonRadialSpeed = 0f;
            _batonLead = 0f;
            _batonContactBody = null;
            _batonContactProfile = BlacksiteBodyProfile.Humanoid;
            TrackBatonContact(null, 0UL);
            return CloseOnBatonTarget(
                contact, delta,
                "converging on the squad's monster alert");
        }

        /// <summary>
        /// The stored profile comes from _batonContactProfile, so that value must already be
        /// resolved. Velocity stays zero for riding contacts and for row velocities that do not
        /// count as locomotion.
        /// </summary>
        void TrackBatonContact(object contact, ulong key = 0UL, bool riding = false)
        {
            _batonVelocityContact = contact;
            _batonTrackedProfile = contact == null
                ? BlacksiteBodyProfile.Humanoid : _batonContactProfile;
            _batonContactVelocity = Vector3.zero;
            if (contact == null)
                return;
            _batonContactTrackedAt = Time.time;
            if (riding)
                return;
            var v = ContactRowVelocity(key);
            if (BlacksiteContactVelocity.IsLocomotion(v.x, v.y, v.z))
                _batonContactVelocity = v;
        }

        Vector3 ContactRowVelocity(ulong key)
        {
            if (!TryGetWorld(out BlacksiteWorldModel world)
                || !world.TryGet(key, out BlacksiteWorldRow row))
                return Vector3.zero;
            return row.Velocity;
        }

        /// <summary>
        /// Skips re-issuing while not swinging, with no phase change since the last engagement, and
        /// with the target's offset moved no more than BatonReissueMetres. The distance test
        /// compares squared values.
        /// </summary>
        internal void ContinueBatonCombat()
        {
            if (_combatController == null)
                return;
            var contact = _combatController.CurrentContact;
            if (contact == null)
                return;
            var currentOffset = contact.transform.position - transform.position;
            if (_baton.Value.Phase != BlacksiteBatonPhase.Swing
                && _baton.Value.Sequence == _batonEngagedSequence
                && (currentOffset - _batonEngagedOffset).sqrMagnitude <= BatonReissueMetres * BatonReissueMetres)
                return;
            _combatController.ContinueBatonEngagement();
        }

        /// <summary>
        /// True only when the last result was ApproachBlocked against this exact captor and that
        /// contact was tracked within MeleeContactFreshSeconds.
        /// </summary>
        internal bool RescueApproachBlocked(EnemyAI captor)
        {
            return LastBatonReadiness
                   == BlacksiteFireReadiness.ApproachBlocked
                   && ReferenceEquals(_batonVelocityContact, captor)
                   && Time.time - _batonContactTrackedAt <= MeleeContactFreshSeconds;
        }

        /// <summary>
        /// Uses the collider's horizontal centre and clamps this soldier's height into the body's
        /// vertical span, with the span stretched down to the root. For bounds 0.5 to 2 with the
        /// root at 0: a soldier at 1.2 gives 1.2, and a soldier at 3 gives 2. With no body or
        /// degenerate bounds, the root itself is used.
        /// </summary>
        Vector3 MeasureBatonContact(Component owner, Vector3 root)
        {
            _batonContactBody = null;
            var body = BatonContactBody(owner);
            if (body == null)
                return root;

            var bounds = body.bounds;
            if (bounds.size.sqrMagnitude <= 0.000001f)
                return root;

            _batonContactBody = body;
            var lower = Mathf.Min(bounds.min.y, root.y);
            // Keeps upper at or above lower so the clamp range is never inverted.
            var upper = Mathf.Max(bounds.max.y, lower);
            return new Vector3(
                bounds.center.x,
                Mathf.Clamp(transform.position.y, lower, upper),
                bounds.center.z);
        }

        /// <summary>
        /// Caches the collider per owner and resolves it again when the owner changes or the cached
        /// collider is destroyed, disabled or inactive. A null owner clears the cache.
        /// </summary>
        Collider BatonContactBody(Component owner)
        {
            if (owner == null)
            {
                _batonBoundsContact = null;
                _batonBoundsCollider = null;
                return null;
            }
            if (!ReferenceEquals(owner, _batonBoundsContact)
                || _batonBoundsCollider == null
                || !_batonBoundsCollider.enabled
                || !_batonBoundsCollider.gameObject.activeInHierarchy)
            {
                _batonBoundsContact = owner;
                _batonBoundsCollider = BlacksiteHitResolver.ResolveBody(owner);
            }
            return _batonBoundsCollider;
        }

        Collider ThreatContactCollider(EnemyAI enemy)
        {
            return enemy == null ? null : BatonContactBody(enemy);
        }

        /// <summary>
        /// Returns Humanoid for players, a null enemy, a failed lookup, or a Hazard profile.
        /// </summary>
        BlacksiteBodyProfile ResolveBatonContactProfile(
            PlayerControllerB player, EnemyAI enemy)
        {
            if (player != null || enemy == null)
                return BlacksiteBodyProfile.Humanoid;
            if (!BlacksiteThreatAdapterRegistry.Cached(
                    ref _threatDescriptionCache,
                    enemy,
                    this,
                    ThreatContactCollider(enemy),
                    transform.position.y,
                    out var description,
                    out _))
                return BlacksiteBodyProfile.Humanoid;

            return description.Profile != BlacksiteBodyProfile.Hazard
                ? description.Profile
                : BlacksiteBodyProfile.Humanoid;
        }

        /// <summary>
        /// If the contact is carried by another soldier, the lane floor is that soldier's height.
        /// Otherwise it raycasts down from the contact up to max(4, rise + 4) metres and accepts
        /// the hit only if it differs from this soldier's height by more than 0.45 m. A contact at
        /// 5 above an agent at 0 casts 9 m.
        /// </summary>
        float ResolveBatonLaneFloor(
            PlayerControllerB player, EnemyAI enemy, Vector3 contact)
        {
            var agentY = transform.position.y;
            var body = player != null ? player.transform
                : enemy != null ? enemy.transform : null;
            var carrier = BlacksiteVanillaMonsters.CaptureVictim(enemy);
            // The result is ignored when it is this soldier, so it never becomes its own lane
            // reference.
            if (ReferenceEquals(carrier, this))
                carrier = null;
            if (carrier == null)
                carrier = FindBatonContactCarrier(body, contact);
            if (carrier != null)
                return carrier.transform.position.y;
            if (Mathf.Approximately(contact.y, agentY))
                return agentY;

            var mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;
            BlacksiteHitchTracer.CountPhysicsQuery();
            if (Physics.Raycast(
                    contact + Vector3.up * 0.1f, Vector3.down, out var floor,
                    Mathf.Max(4f, contact.y - agentY + 4f), mask,
                    QueryTriggerInteraction.Ignore)
                && Mathf.Abs(floor.point.y - agentY) > 0.45f)
                return floor.point.y;
            return agentY;
        }

        /// <summary>
        /// First walks up the body's transform parents looking for another soldier. Failing that,
        /// it takes a living squadmate whose threat look point lies within 0.38 m of the contact.
        /// BatonCarrierScratch is reused on every call.
        /// </summary>
        BlacksiteSoldierAI FindBatonContactCarrier(Transform body, Vector3 contact)
        {
            for (var current = body; current != null; current = current.parent)
            {
                var soldier = current.GetComponent<BlacksiteSoldierAI>();
                if (soldier != null && !ReferenceEquals(soldier, this))
                    return soldier;
            }
            if (!TryGetSquadDirector(out BlacksiteSquadDirector director))
                return null;
            director.CollectLivingMembers(BatonCarrierScratch);
            for (var i = 0; i < BatonCarrierScratch.Count; i++)
            {
                var soldier = BatonCarrierScratch[i];
                if (soldier == null || ReferenceEquals(soldier, this))
                    continue;
                var alpha = soldier.GetThreatLookTransform();
                if (alpha != null && Vector3.Distance(alpha.position, contact) <= 0.38f)
                    return soldier;
            }
            return null;
        }

        BlacksiteFireReadiness TickCommittedSwing(
            Vector3 target, int swing, float elapsed, out bool aborted)
        {
            // On abort, the swing falls back to Ready with a diagnostic line and still reports
            // Firing; the caller sees aborted and evaluates again.
            aborted = BlacksiteCombatPolicy.ShouldAbortSwingFor(
                _batonContactProfile, swing, elapsed, _batonPredictedRange);
            if (aborted)
            {
                _batonBlocked = "swing aborted: prediction miss at " +
                                _batonPredictedRange.ToString("0.00");
                BlacksiteDiagnostics.Log(
                    "Baton",
                    "member=" + MemberIndex +
                    ", swing aborted, swing=" + swing +
                    ", reason=prediction miss, range=" + _batonRange.ToString("0.00") +
                    ", profile=" + _batonContactProfile +
                    ", band=[" +
                    BlacksiteEngagementGeometry
                        .ConnectInner(_batonContactProfile, swing)
                        .ToString("0.00") + ", " +
                    BlacksiteEngagementGeometry
                        .ConnectOuter(_batonContactProfile, swing)
                        .ToString("0.00") +
                    "], predictedRange=" +
                    _batonPredictedRange.ToString("0.00") +
                    ", radialSpeed=" + _batonRadialSpeed.ToString("0.00") +
                    ", lead=" + _batonLead.ToString("0.00"));
                SetBatonPhase(BlacksiteBatonPhase.Ready);
                return BlacksiteFireReadiness.Firing;
            }

            // Aims at where the contact will be at impact: a velocity of (2, 0, 0) with a 0.25 s
            // lead shifts the target 0.5 m along x.
            var predictedTarget = _batonLead > 0f
                ? target + _batonContactVelocity * _batonLead
                : target;
            var delta = Vector3.ProjectOnPlane(
                predictedTarget - transform.position, Vector3.up);
            // A close-quarters swing is taken standing: the approach goal and lane claim are
            // dropped and the soldier holds in place.
            if (_batonCloseQuarters)
            {
                _hasBatonApproachGoal = false;
                BatonLaneClaims.Remove(this);
                HoldForCombatAction(0.15f);
                return BlacksiteFireReadiness.Firing;
            }

            // Otherwise the soldier keeps closing on the predicted point while the swing plays
            // out.
            CloseOnBatonTarget(
                predictedTarget,
                delta,
                "committed swing " + swing);
            return BlacksiteFireReadiness.Firing;
        }
    }
}
