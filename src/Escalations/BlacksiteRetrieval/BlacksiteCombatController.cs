/*
 * Runs one soldier's server-side combat with a rifle or a baton. It picks targets by priority,
 * waits out an acquisition ramp and an aim settle, fires single rounds or three-round bursts
 * resolved by raycast, and times recovery and reloads. It also moves the soldier on the navmesh
 * for cover, flanks and approaches. The soldier calls TickServer every update and the
 * Engage/Notify methods when contacts appear; animation-event handlers can advance the same weapon
 * state machine earlier than the timers do. Weapon state and magazine live in the soldier's
 * networked weapon snapshot, and after setup every change goes through SetState/SetMagazine, which
 * bump its sequence. A selection fills one of _playerTarget, _enemyTarget or _droneTarget together
 * with _acquisition.Target and _targetKey, and the key finds the remembered world row that is used
 * once live contact is lost.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteCombatController
{
	/// <summary>
	/// Result of one authoritative round: where it stopped and what kind of thing stopped it, with
	/// the player or enemy filled in only for those two kinds and null otherwise.
	/// </summary>
	private readonly struct ShotResolution
	{
		internal Vector3 EndPoint { get; }
		internal BlacksiteShotImpactKind ImpactKind { get; }
		internal PlayerControllerB Player { get; }
		internal EnemyAI Enemy { get; }

		internal ShotResolution(Vector3 endPoint, BlacksiteShotImpactKind impactKind, PlayerControllerB player, EnemyAI enemy)
		{
			EndPoint = endPoint;
			ImpactKind = impactKind;
			Player = player;
			Enemy = enemy;
		}
	}

	/// <summary>
	/// Sorts raycast hits nearest-first. NonAlloc casts return hits in no set order, so both hit
	/// walks sort before taking the first blocker.
	/// </summary>
	private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
	{
		public int Compare(RaycastHit x, RaycastHit y)
		{
			return x.distance.CompareTo(y.distance);
		}
	}

	/// <summary>
	/// Rounds per magazine. SetMagazine clamps to it, and every completed reload refills to exactly
	/// this count.
	/// </summary>
	private const int MagazineCapacity = 18;

	/// <summary>
	/// Shared range limit: it is the length of the shot raycast, the range gate in
	/// EngageSelectedTarget, the bound on captor-shot samples and the span SegmentGap measures
	/// along.
	/// </summary>
	internal const float MaximumShotRange = 16f;

	/// <summary>
	/// Pause between a completed acquisition and the first shot; an immediate-attacker contact
	/// settles in 0.25 s instead.
	/// </summary>
	private const float AimSettleSeconds = 0.3f;

	private const float BurstCadenceSeconds = 0.12f;

	/// <summary>
	/// Recovery after a single round; a burst uses BurstRecoverySeconds. FinishFiring chooses
	/// between them by _burstSize.
	/// </summary>
	private const float SingleRecoverySeconds = 0.55f;

	private const float BurstRecoverySeconds = 0.8f;

	/// <summary>
	/// Fallback reload length passed to GetActionMarkerDelay when the insert marker can't be read.
	/// BeginReloadReposition also uses it as one side of a Min with RepositionCommitSeconds.
	/// </summary>
	private const float ReloadSeconds = 1.78f;

	/// <summary>
	/// A magazine-release animation event that arrives earlier than this after the reload starts is
	/// ignored.
	/// </summary>
	private const float MagazineReleaseMinimumSeconds = 0.12f;

	/// <summary>
	/// Length of the window in which a newly selected target resists being swapped out, as computed
	/// by NextTargetStickyDeadline.
	/// </summary>
	private const float TargetStickSeconds = 3f;

	/// <summary>
	/// Wait after a reposition commitment ends, or after a failed search, before the next cover
	/// search.
	/// </summary>
	private const float CoverSearchInterval = 1.45f;

	private const float RepositionCommitSeconds = 1.1f;

	private const float MinimumEngagementDistance = 4.5f;

	private const float MaximumEngagementDistance = 11f;

	private const float MinimumRepositionDistance = 1.5f;

	/// <summary>
	/// Target priorities: higher wins in GetTargetPriority comparisons. Rescue 520 and drive
	/// carrier 500 beat an attacker within its 3 s window at 420, which beats a monster within 6 m
	/// at 340, an ordinary player at 220 and a farther monster at 190.
	/// </summary>
	private const int ImmediateAttackerPriority = 420;

	private const int RescuePriority = 520;

	/// <summary>
	/// Priority a baton soldier gives a captor that another soldier is already rescuing, so it
	/// ranks with refused targets.
	/// </summary>
	private const int OtherRescuersCaptorPriority = 0;

	private const int WarningFirePriority = 0;

	/// <summary>
	/// SetFormationSlot must be called again within this many seconds, or TryFindCombatPosition
	/// ignores the slot and searches around the target instead.
	/// </summary>
	private const float FormationSlotLifetimeSeconds = 1.2f;

	/// <summary>
	/// Largest walked path length accepted for a spot near the formation slot;
	/// TacticalSearchMaximumPathLength is the bound for spots near the target-relative centre.
	/// </summary>
	private const float SlotSearchMaximumPathLength = 12f;

	private const float TacticalSearchMaximumPathLength = 8f;

	/// <summary>
	/// How long after a hit a player's death still counts as this soldier's kill for the squad
	/// report.
	/// </summary>
	private const float PlayerKillConfirmSeconds = 2.5f;

	/// <summary>
	/// Radius of the muzzle-lane sphere cast. CaptorSampleClears also adds it to the victim's body
	/// radius.
	/// </summary>
	private const float FriendlyLaneRadius = 0.14f;

	/// <summary>
	/// Spread multiplier reached when the target moves at 7 m/s or faster on the horizontal plane;
	/// at 1.5 m/s or below the multiplier is 1.
	/// </summary>
	private const float SprintSpreadMultiplier = 2.5f;

	/// <summary>
	/// Cap on the aim height above an enemy's feet when its eye is too far from the standard 1.1 m
	/// chest point.
	/// </summary>
	private const float EnemyAimCeiling = 2f;

	/// <summary>
	/// Suppression fire tries again no sooner than this. SuppressionStaleSeconds is how old the row
	/// sighting may be, and a shot cancelled for lost line defers suppression by
	/// SuppressionCancelDeferSeconds.
	/// </summary>
	private const float SuppressionRetrySeconds = 0.25f;

	private const float SuppressionStaleSeconds = 1f;

	private const float SuppressionCancelDeferSeconds = 1.5f;

	private static readonly RaycastHitDistanceComparer HitComparer = new RaycastHitDistanceComparer();

	/// <summary>
	/// Sentinel stored in _acquisition.Target while the drone is targeted, since there is no player
	/// or enemy object for it; it is compared by reference.
	/// </summary>
	private static readonly object DroneTargetIdentity = new object();

	/// <summary>
	/// Flank angles in degrees from the target-to-soldier bearing; TryFindFlankPosition tries each
	/// on both sides, six candidates in all.
	/// </summary>
	private static readonly float[] FlankBearings = new float[3] { 45f, 70f, 95f };

	private readonly BlacksiteSoldierAI _soldier;

	/// <summary>
	/// Reused hit buffers for the shot ray and the lane sphere cast. A NonAlloc cast keeps at most
	/// the buffer's length of hits, so only 32 and 24 hits are considered.
	/// </summary>
	private readonly RaycastHit[] _rayHits = new RaycastHit[32];

	private readonly RaycastHit[] _laneHits = new RaycastHit[24];

	private PlayerControllerB _playerTarget;

	private EnemyAI _enemyTarget;

	private PlayerControllerB _immediatePlayerAttacker;

	private EnemyAI _immediateAttacker;

	/// <summary>
	/// NetworkObjectId of the selected player or enemy, or ulong.MaxValue - 1 for the drone; this
	/// is the key used to find the remembered world row.
	/// </summary>
	private ulong _targetKey;

	private float _targetStickyUntil;

	private float _aimSettleUntil;

	/// <summary>
	/// Time the current acquisition ramp ends; it is read only by NextDeadline, while the ramp's
	/// real completion comes from _acquisition.
	/// </summary>
	private float _acquisitionCompletesAt;

	private float _nextShotAt;

	private float _stateEndsAt;

	private float _nextCoverSearchAt;

	private float _repositionCommittedUntil;

	private float _immediateAttackerUntil;

	private bool _droneTarget;

	private float _immediateDroneAttackerUntil;

	private float _reloadStartedAt;

	private float _reloadInsertAt;

	private BlacksiteFireReadiness _lastFireReadiness;

	private float _nextDecisionTraceAt;

	private float _decisionSince;

	private bool _hasDecisionTrace;

	private object _lastTraceContact;

	/// <summary>
	/// Negative infinity keeps HasLiveFormationSlot false until SetFormationSlot runs and again
	/// after ClearFormationSlot.
	/// </summary>
	private float _formationSlotSetAt = float.NegativeInfinity;

	private Vector3 _formationSlot;

	/// <summary>
	/// Pending kill check: the player watched, that player's health before the hit, and when the
	/// watch expires.
	/// </summary>
	private PlayerControllerB _pendingKillCheckPlayer;

	private float _pendingKillCheckUntil;

	private int _pendingKillCheckHealth;

	private float _nextSuppressionAttemptAt;

	private Vector3 _repositionDestination;

	/// <summary>
	/// Time the muzzle lane was first seen blocked by a squadmate, or negative infinity while it is
	/// clear; RepositionReason gets the elapsed seconds.
	/// </summary>
	private float _laneBlockedSince = float.NegativeInfinity;

	private BlacksiteRepositionReason _repositionReason;

	/// <summary>
	/// Latched once a TooClose reposition is under way with the contact in sight and the aim pose
	/// ready; while the move lasts it makes SlowsForFiring true.
	/// </summary>
	private bool _tooCloseFiringWalk;

	/// <summary>
	/// Baton swing sequence whose target lock was last logged, so the lock is logged once per
	/// swing; uint.MaxValue means none.
	/// </summary>
	private uint _swingLockReportedFor = uint.MaxValue;

	/// <summary>
	/// Cached SlowsForFiring value, so RefreshAgentMoveSpeed runs only when the value flips.
	/// </summary>
	private bool _lastSlowsForFiring;

	/// <summary>
	/// Spare magazines; each completed reload uses one. ConfigureServerLoadout restores it to 4,
	/// and Reset leaves it as it is.
	/// </summary>
	private int _reserveMagazines = 4;

	/// <summary>
	/// Player most recently selected. ContinueWithoutContact clears _playerTarget but keeps this,
	/// so TickWeaponServer can still abort a burst once that player stops being eligible.
	/// </summary>
	private PlayerControllerB _lastPlayerContact;

	private BlacksiteRepositionReason _lastMovementReason;

	private float _nextStrafeAt;

	private float _nextMovementTraceAt;

	private const float MovementTraceSeconds = 1f;

	private bool _lastMovementMoving;

	/// <summary>
	/// Corner buffer for _coverPath; ReadCoverCorners doubles it when a path has more corners than
	/// it holds.
	/// </summary>
	private Vector3[] _coverCorners = new Vector3[16];

	/// <summary>
	/// Single path object shared by every reachability query here; each Walk overwrites it, so the
	/// corners must be read right after the query that made them.
	/// </summary>
	private readonly NavMeshPath _coverPath = new NavMeshPath();

	private readonly BlacksiteCombatAcquisition _acquisition = new BlacksiteCombatAcquisition();

	private int _shotsRemaining;

	private int _burstSize;

	private bool _magazineReleased;

	private bool _initialized;

	private bool _deathDisabled;

	/// <summary>
	/// Consecutive rounds that hit no enemy, player or drone, counting withheld captor rounds too.
	/// It feeds the NoEffect reposition reason, stops growing at int.MaxValue and resets on a new
	/// target or a found move.
	/// </summary>
	private int _roundsWithoutEffect;

	private BlacksiteShotImpactKind _lastImpactKind;

	/// <summary>
	/// Withdrawal flag set by other code. DefensiveOnly is true while it is set and
	/// CombatSuspendedForThreat is not, and that stops all tactical movement.
	/// </summary>
	internal bool DefendingDuringWithdrawal;

	internal bool CombatSuspendedForThreat;

	/// <summary>
	/// Clear shot point on an ally-carrying captor, stored relative to the captor's transform so
	/// the aim follows the captor as it moves.
	/// </summary>
	private Vector3 _captorShotOffset;

	private bool _hasCaptorShot;

	/// <summary>
	/// Last captor reported to the squad, so each captor is reported once rather than on every
	/// engage.
	/// </summary>
	private EnemyAI _rescueVoiceCaptor;

	/// <summary>
	/// Target parked while a baton swing is in flight; SelectTarget may adopt it on the first
	/// selection after the swing.
	/// </summary>
	private PlayerControllerB _swingDeferredPlayer;

	private EnemyAI _swingDeferredEnemy;

	/// <summary>
	/// The controller belongs to one soldier for its lifetime; a null soldier throws at once rather
	/// than failing later in a tick.
	/// </summary>
	internal BlacksiteCombatController(BlacksiteSoldierAI soldier)
	{
		_soldier = soldier ?? throw new ArgumentNullException("soldier");
	}

	internal BlacksiteFireReadiness LastFireReadiness => _lastFireReadiness;

	/// <summary>
	/// True when combat is allowed and there is a committed baton, a live or remembered target, or
	/// the rifle is mid-cycle. Ready and Disabled alone are not intent, so an idle soldier with no
	/// contact has none.
	/// </summary>
	internal bool HasCombatIntent
	{
		get
		{
			if (_soldier.AllowsCombatLifecycle && (_soldier.BatonCommitted || HasValidTarget() || TryGetTargetRow(out var _) || CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted || CurrentState == BlacksiteWeaponState.Reloading || CurrentState == BlacksiteWeaponState.Recovering))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// The remembered row needs four things: an acquisition target, an available world, a row at
	/// _targetKey, and a row class of player, monster or drone. Any other class counts as no
	/// target.
	/// </summary>
	private bool TryGetTargetRow(out BlacksiteWorldRow row)
	{
		row = null;
		if (_acquisition.Target == null || !_soldier.TryGetWorld(out var world) || !world.TryGet(_targetKey, out row))
		{
			return false;
		}
		if (row.Class != BlacksiteWorldClass.Player && row.Class != BlacksiteWorldClass.Monster && row.Class != BlacksiteWorldClass.Drone)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Whether this soldier's perception slot currently sees the remembered row; this reads
	/// perception memory, not a fresh line-of-sight test.
	/// </summary>
	private bool InOwnSight
	{
		get
		{
			if (TryGetTargetRow(out var row))
			{
				return row.SeenByMember(_soldier.PerceptionSlot);
			}
			return false;
		}
	}

	/// <summary>
	/// Also true during an immediate-attacker window that has no row, so a fresh attacker is held
	/// even before perception records it.
	/// </summary>
	internal bool HoldsTargetRow
	{
		get
		{
			if (!TryGetTargetRow(out var _))
			{
				return IsImmediateAttackerContact();
			}
			return true;
		}
	}

	internal bool IsEngagedRow(ulong key)
	{
		if (_acquisition.Target != null)
		{
			return _targetKey == key;
		}
		return false;
	}

	internal EnemyAI CurrentEnemyTarget => _enemyTarget;

	/// <summary>
	/// Reports the contact in the same order GetCurrentAimPoint uses: player, then enemy, then the
	/// drone hitbox; null when none is valid.
	/// </summary>
	internal Component CurrentContact
	{
		get
		{
			if (IsValidPlayer(_playerTarget))
			{
				return _playerTarget;
			}
			if (IsValidEnemy(_enemyTarget))
			{
				return _enemyTarget;
			}
			if (HasLiveDroneTarget)
			{
				return BlacksiteCourierDroneBridge.HitboxOrNull();
			}
			return null;
		}
	}

	internal void ContinueBatonEngagement()
	{
		if (_soldier.UsesBaton && HasValidTarget())
		{
			EngageSelectedTarget();
		}
	}

	/// <summary>
	/// Returns the earliest of five timers that is still in the future, or 0 when none is. With now
	/// 10, reposition 12, strafe 9, cover 11 and the others 0, the result is 11.
	/// </summary>
	internal float NextDeadline(float now)
	{
		return EarliestAfter(EarliestAfter(EarliestAfter(EarliestAfter(EarliestAfter(0f, _repositionCommittedUntil, now), _nextStrafeAt, now), _nextCoverSearchAt, now), _aimSettleUntil, now), _acquisitionCompletesAt, now);
	}

	/// <summary>
	/// A next of 0 means nothing has been found yet. A deadline at or before now is skipped;
	/// otherwise the smaller value wins.
	/// </summary>
	private static float EarliestAfter(float next, float deadline, float now)
	{
		if (deadline <= now)
		{
			return next;
		}
		if (next > 0f && deadline >= next)
		{
			return next;
		}
		return deadline;
	}

	internal bool DefensiveOnly => DefendingDuringWithdrawal && !CombatSuspendedForThreat;

	/// <summary>
	/// Drops the target, movement and withdrawal defence for travel and aborts a burst or grenade.
	/// A reload or recovery in progress keeps running.
	/// </summary>
	internal void HoldFireForTravel()
	{
		DefendingDuringWithdrawal = false;
		ClearTarget();
		EndReposition();
		if (_soldier.UsesBaton)
		{
			_soldier.ReleaseBatonApproach();
		}
		if (CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted)
		{
			CancelCommittedAction();
			SetState(BlacksiteWeaponState.Ready);
		}
	}

	/// <summary>
	/// Unlike HoldFireForTravel, this keeps _lastPlayerContact, the acquisition ramp and the
	/// withdrawal flag. The final tick advances reload and recovery without turning the soldier or
	/// starting suppression fire.
	/// </summary>
	internal void HoldFireWithFreeHands()
	{
		ReleaseEngagement();
		EndReposition();
		if (CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted)
		{
			CancelCommittedAction();
			SetState(BlacksiteWeaponState.Ready);
		}
		TickWeaponServer(disabled: false, mayAttack: false);
	}

	/// <summary>
	/// With combat intent the controller steers facing once any reposition commitment has expired;
	/// during one it does so only if the contact is seen and no reload is running.
	/// </summary>
	internal bool OwnsFacing
	{
		get
		{
			if (HasCombatIntent)
			{
				if (!(Time.time >= _repositionCommittedUntil))
				{
					return MoveFacesContact;
				}
				return true;
			}
			return false;
		}
	}

	private bool MoveFacesContact
	{
		get
		{
			if (CurrentState != BlacksiteWeaponState.Reloading)
			{
				return InOwnSight;
			}
			return false;
		}
	}

	internal bool FacesAimPoint => FacesAimPointAt(GetCurrentAimPoint());

	/// <summary>
	/// A zero aim point means nothing to aim at. Otherwise facing is owned while firing or
	/// grenading, when no reposition is committed, or while moving toward a seen contact.
	/// </summary>
	private bool FacesAimPointAt(Vector3 aimPoint)
	{
		if (!(aimPoint == Vector3.zero) && (CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted || Time.time >= _repositionCommittedUntil || MoveFacesContact))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only rifle soldiers slow down, during a burst or a TooClose firing walk.
	/// </summary>
	internal bool SlowsForFiring
	{
		get
		{
			if (!_soldier.UsesBaton && (CurrentState == BlacksiteWeaponState.FiringBurst || (_tooCloseFiringWalk && IsRepositionActive)))
			{
				return true;
			}
			return false;
		}
	}

	private void RefreshFiringWalkSpeed()
	{
		bool slowsForFiring = SlowsForFiring;
		if (_lastSlowsForFiring != slowsForFiring)
		{
			_lastSlowsForFiring = slowsForFiring;
			_soldier.RefreshAgentMoveSpeed();
		}
	}

	/// <summary>
	/// Runs once per _initialized cycle and writes a fresh full snapshot only when the sequence is
	/// still 0, so a snapshot that has already advanced survives re-initialisation after Reset.
	/// </summary>
	internal void InitializeServer()
	{
		if (!_initialized)
		{
			_initialized = true;
			if (_soldier.WeaponSnapshot.Sequence == 0)
			{
				_soldier.SetWeaponSnapshotServer(BlacksiteWeaponSnapshot.CreateReady(MagazineCapacity, 0));
			}
		}
	}

	/// <summary>
	/// Unconditionally restores a full magazine, four spares and a Ready snapshot, and clears the
	/// death latch and the firing walk.
	/// </summary>
	internal void ConfigureServerLoadout()
	{
		_initialized = true;
		_reserveMagazines = 4;
		_deathDisabled = false;
		_soldier.SetWeaponSnapshotServer(BlacksiteWeaponSnapshot.CreateReady(MagazineCapacity, 0));
		_repositionReason = BlacksiteRepositionReason.None;
		_tooCloseFiringWalk = false;
		RefreshFiringWalkSpeed();
	}

	internal void SetFormationSlot(Vector3 destination)
	{
		_formationSlot = destination;
		_formationSlotSetAt = Time.time;
	}

	internal void ClearFormationSlot()
	{
		_formationSlotSetAt = float.NegativeInfinity;
	}

	private bool HasLiveFormationSlot => Time.time - _formationSlotSetAt <= FormationSlotLifetimeSeconds;

	private Vector3 CombatShotOrigin => _soldier.CombatBoreOrigin;

	internal void TickServer(bool disabled)
	{
		TickWeaponServer(disabled, mayAttack: true);
	}

	/// <summary>
	/// The weapon is ticked once as disabled before _deathDisabled is latched, because
	/// TickWeaponServer returns at once after the latch. That final tick ends movement and sets
	/// Disabled, and every later tick or engage call is ignored until Reset.
	/// </summary>
	internal void DisableForDeath()
	{
		if (!_deathDisabled)
		{
			ClearTarget();
			_immediateAttacker = null;
			_immediatePlayerAttacker = null;
			_immediateAttackerUntil = 0f;
			_immediateDroneAttackerUntil = 0f;
			_pendingKillCheckPlayer = null;
			TickWeaponServer(disabled: true, mayAttack: true);
			_deathDisabled = true;
		}
	}

	/// <summary>
	/// One server step: kill-report bookkeeping, the baton path, drop of an ineligible player,
	/// disable handling, firing-walk latch, facing, timer completion for firing, recovery and
	/// reload, and finally suppression fire.
	/// </summary>
	private void TickWeaponServer(bool disabled, bool mayAttack)
	{
		if (_deathDisabled)
		{
			return;
		}
		InitializeServer();
		TickPendingKillReport();
		// A baton soldier has no rifle cycle: it only turns toward its aim point and ticks the
		// baton, and its weapon state just mirrors Disabled or Ready.
		if (_soldier.UsesBaton)
		{
			if (disabled || !mayAttack || !HasCombatIntent)
			{
				_soldier.ReleaseBatonApproach();
			}
			else
			{
				Vector3 currentAimPoint = GetCurrentAimPoint();
				if (currentAimPoint != Vector3.zero)
				{
					_soldier.FaceCombatPoint(currentAimPoint, 300f);
				}
			}
			_soldier.TickBatonServer(disabled);
			SetState(disabled ? BlacksiteWeaponState.Disabled : BlacksiteWeaponState.Ready);
			return;
		}
		// The last selected player stopped being eligible, for example by dying, so the target is
		// dropped and a burst in flight is cancelled before another round is released.
		if (_lastPlayerContact != null && !IsValidPlayer(_lastPlayerContact))
		{
			ClearTarget();
			_immediatePlayerAttacker = null;
			if (CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted)
			{
				CancelCommittedAction();
				SetState(BlacksiteWeaponState.Ready);
			}
		}
		if (disabled)
		{
			EndReposition();
			CancelCommittedAction();
			SetState(BlacksiteWeaponState.Disabled);
			TraceDecision(BlacksiteFireReadiness.Disabled);
			return;
		}
		// Coming back from Disabled goes to Ready and starts a reload at once if the magazine was
		// left empty; SetState skips the decision request for this transition.
		if (CurrentState == BlacksiteWeaponState.Disabled)
		{
			SetState(BlacksiteWeaponState.Ready);
			if (Magazine <= 0)
			{
				BeginReload();
			}
		}
		// The selection is kept while either a live target or a remembered row exists; only when
		// both are gone are the ramp and contact cleared.
		if (!HasValidTarget() && !TryGetTargetRow(out var _))
		{
			ClearTarget();
		}
		if (!_tooCloseFiringWalk && _repositionReason == BlacksiteRepositionReason.TooClose && IsRepositionActive && MoveFacesContact && _soldier.IsAimPoseReady)
		{
			_tooCloseFiringWalk = true;
		}
		RefreshFiringWalkSpeed();
		if (mayAttack)
		{
			Vector3 aimPoint = GetCurrentAimPoint();
			if (FacesAimPointAt(aimPoint))
			{
				_soldier.FaceCombatPoint(aimPoint, 240f);
			}
		}
		// Timer-driven path for each state. A burst round is released when the policy allows it
		// without an animation event, and recovery and reload complete at their deadlines even if
		// their animation events never come.
		switch (CurrentState)
		{
		case BlacksiteWeaponState.FiringBurst:
			if (BlacksiteCombatPolicy.CanReleaseScheduledShot(Time.time, _nextShotAt, _shotsRemaining == _burstSize, animationEvent: false))
			{
				FireShotEvent();
			}
			break;
		case BlacksiteWeaponState.Recovering:
			if (Time.time >= _stateEndsAt)
			{
				CompleteRecovery();
			}
			break;
		case BlacksiteWeaponState.Reloading:
			if (Time.time >= _stateEndsAt)
			{
				CompleteReload();
			}
			break;
		}
		// Suppression needs the weapon Ready, no live target, no active move and a remembered row;
		// BeginSuppressionFire applies the role and timing rules.
		if (mayAttack && CurrentState == BlacksiteWeaponState.Ready && !HasValidTarget() && !IsRepositionActive && TryGetTargetRow(out var _))
		{
			BeginSuppressionFire();
		}
	}

	/// <summary>
	/// SelectTarget can refuse the swap, and the engagement pipeline then runs on the target
	/// already held.
	/// </summary>
	internal void EngagePlayer(PlayerControllerB target)
	{
		if (!_deathDisabled && IsValidPlayer(target))
		{
			SelectTarget(target, null);
			EngageSelectedTarget();
		}
	}

	internal void EngageEnemy(EnemyAI target)
	{
		if (!_deathDisabled && IsValidEnemy(target))
		{
			SelectTarget(null, target);
			EngageSelectedTarget();
		}
	}

	/// <summary>
	/// Marks the attacker for 3 s, which raises it to 420 and forces the swap past stickiness. Only
	/// one immediate attacker is tracked, so the player slot is cleared, and firing waits for the
	/// next engage call.
	/// </summary>
	internal void NotifyImmediateAttacker(EnemyAI attacker)
	{
		if (!_deathDisabled && IsValidEnemy(attacker))
		{
			_immediatePlayerAttacker = null;
			_immediateAttacker = attacker;
			_immediateAttackerUntil = Time.time + 3f;
			SelectTarget(null, attacker, forcePriority: true);
		}
	}

	internal void NotifyImmediateAttacker(PlayerControllerB attacker)
	{
		if (!_deathDisabled && IsValidPlayer(attacker))
		{
			_immediateAttacker = null;
			_immediatePlayerAttacker = attacker;
			_immediateAttackerUntil = Time.time + 3f;
			SelectTarget(attacker, null, forcePriority: true);
		}
	}

	internal void EngageDrone()
	{
		if (!_deathDisabled && IsValidDrone())
		{
			SelectDroneTarget(forcePriority: false);
			EngageSelectedTarget();
		}
	}

	/// <summary>
	/// The drone has its own 3 s attacker window, so a drone attack doesn't replace a tracked
	/// player or enemy attacker.
	/// </summary>
	internal void NotifyImmediateDroneAttacker()
	{
		if (!_deathDisabled && IsValidDrone())
		{
			_immediateDroneAttackerUntil = Time.time + 3f;
			SelectDroneTarget(forcePriority: true);
		}
	}

	internal bool DroneOutranks(PlayerControllerB player, EnemyAI enemy)
	{
		return GetTargetPriority(null, null, drone: true) > GetTargetPriority(player, enemy, drone: false);
	}

	internal bool HasLiveDroneTarget
	{
		get
		{
			if (_droneTarget)
			{
				return IsValidDrone();
			}
			return false;
		}
	}

	/// <summary>
	/// Called when no live contact is visible; true means the soldier stays busy with combat. Live
	/// target fields are cleared, but _acquisition.Target and _targetKey stay, so the remembered
	/// row drives the policy's choice of resume, search, keep moving or hold.
	/// </summary>
	internal bool ContinueWithoutContact()
	{
		if (_soldier.UsesBaton)
		{
			ClearTarget();
			return _soldier.BatonCommitted;
		}
		_playerTarget = null;
		_enemyTarget = null;
		_droneTarget = false;
		UpdateAcquisitionRamp(visible: false);
		bool rememberedContact = TryGetTargetRow(out var row);
		if (rememberedContact && BlacksiteDiagnostics.Enabled)
		{
			PlayerControllerB contactPlayer = _acquisition.Target as PlayerControllerB;
			BlacksitePerceptionDiagnostics.NoteContact(_soldier.MemberIndex, _soldier.NetworkObjectId, ((object)contactPlayer != null) ? BlacksiteDiagnosticFormat.Target(contactPlayer) : ((_acquisition.Target == DroneTargetIdentity) ? "drone" : BlacksiteDiagnosticFormat.Target(_acquisition.Target as EnemyAI)), "memory", Vector3.Distance(_soldier.transform.position, row.Position), false);
		}
		bool explicitHold = CurrentState == BlacksiteWeaponState.FiringBurst || CurrentState == BlacksiteWeaponState.GrenadeCommitted;
		bool movementActive = IsRepositionActive;
		bool weaponCycling = CurrentState == BlacksiteWeaponState.Reloading;
		bool actionCycling = CurrentState == BlacksiteWeaponState.Recovering;
		BlacksiteNoContactAction action = BlacksiteCombatPolicy.NoContactAction(rememberedContact, explicitHold, movementActive, weaponCycling, actionCycling, DefensiveOnly, rememberedContact && row.SeenByMember(_soldier.PerceptionSlot));
		// With no remembered row the whole selection is dropped before acting on the policy.
		if (!rememberedContact)
		{
			ClearTarget();
		}
		switch (action)
		{
		case BlacksiteNoContactAction.ResumeDuty:
			EndReposition();
			TraceDecision(BlacksiteFireReadiness.NoTarget);
			return false;
		case BlacksiteNoContactAction.Search:
		{
			// Search heads for the row's predicted position. A ship guard whose point lies off
			// post skips the move, and a search that neither moves nor is blocked falls through to
			// the hold below.
			Vector3 searchPoint = SearchPoint(row);
			if (!OffGuardPost(searchPoint, row.Outside))
			{
				if (UpdateTacticalMovement(searchPoint, Vector3.Distance(_soldier.transform.position, searchPoint), visible: false, out var searchBlocked))
				{
					TraceDecision(BlacksiteFireReadiness.Repositioning);
					return true;
				}
				if (searchBlocked)
				{
					TraceDecision(BlacksiteFireReadiness.ApproachBlocked);
					return false;
				}
			}
			break;
		}
		case BlacksiteNoContactAction.ContinueReposition:
			TraceDecision(BlacksiteFireReadiness.Repositioning);
			return true;
		}
		// Default outcome: stand briefly and report what the weapon is doing, or LostSight when it
		// is idle.
		_soldier.HoldForCombatAction(0.2f);
		TraceDecision((CurrentState == BlacksiteWeaponState.Reloading) ? BlacksiteFireReadiness.Reloading : ((CurrentState == BlacksiteWeaponState.Recovering) ? BlacksiteFireReadiness.Recovering : ((CurrentState != BlacksiteWeaponState.FiringBurst) ? ((CurrentState != BlacksiteWeaponState.GrenadeCommitted) ? BlacksiteFireReadiness.LostSight : BlacksiteFireReadiness.GrenadeCommitted) : BlacksiteFireReadiness.Firing)));
		return true;
	}

	/// <summary>
	/// A reposition counts as active only before its commitment expires and while the soldier is
	/// more than 0.8 m from the destination horizontally, so arriving ends it early.
	/// </summary>
	private bool IsRepositionActive
	{
		get
		{
			if (Time.time < _repositionCommittedUntil)
			{
				return HorizontalDistance(_soldier.transform.position, _repositionDestination) > BurstRecoverySeconds;
			}
			return false;
		}
	}

	/// <summary>
	/// Always records the readiness for LastFireReadiness and restarts the held-for clock whenever
	/// the reason or the target changes. Log lines are written only with diagnostics on, on a
	/// change or every 2 s.
	/// </summary>
	private void TraceDecision(BlacksiteFireReadiness reason)
	{
		object currentTarget = _acquisition.Target;
		bool changed = !_hasDecisionTrace || reason != _lastFireReadiness || currentTarget != _lastTraceContact;
		_lastTraceContact = currentTarget;
		if (changed)
		{
			_decisionSince = Time.time;
		}
		_hasDecisionTrace = true;
		_lastFireReadiness = reason;
		if (!BlacksiteDiagnostics.Enabled || (!changed && !(Time.time >= _nextDecisionTraceAt)))
		{
			return;
		}
		_nextDecisionTraceAt = Time.time + 2f;
		PlayerControllerB player = currentTarget as PlayerControllerB;
		EnemyAI enemy = currentTarget as EnemyAI;
		string target = ((player != null) ? $"player:{player.actualClientId}" : ((enemy != null) ? $"enemy:{enemy.NetworkObjectId}" : ((currentTarget == DroneTargetIdentity) ? "drone" : "none")));
		string details = "aimPoint=" + BlacksiteDiagnosticFormat.V(GetCurrentAimPoint()) + ", sightPoint=" + BlacksiteDiagnosticFormat.V(_soldier.LastCombatSightPoint) + $", impact={_lastImpactKind}";
		if (IsAllyAttachedTarget() && !_hasCaptorShot)
		{
			details += ", holdFire=ally-attached";
		}
		string threatProfile = _soldier.LastThreatProfile;
		BlacksiteThreatIntent threatIntent = _soldier.LastThreatIntent;
		string threatDetails = $"outcome={BlacksiteCombatPolicy.Outcome(reason)}, profile={threatProfile}, intent={threatIntent}";
		details = details + ", " + threatDetails;
		float unseenAge = (TryGetTargetRow(out var row) ? (Time.time - row.MemberSawAt(_soldier.PerceptionSlot)) : float.PositiveInfinity);
		if (_soldier.UsesBaton)
		{
			BlacksiteDiagnostics.Log("Melee", $"member={_soldier.MemberIndex}, reason={reason}, heldFor={Time.time - _decisionSince:0.00}s, target={target}, liveContact={_playerTarget != null || _enemyTarget != null}, {_soldier.MeleeDecisionDetails}, {threatDetails}");
			BlacksiteDiagnostics.Log("CombatDecision", $"member={_soldier.MemberIndex}, weapon=Baton, reason={reason}, heldFor={Time.time - _decisionSince:0.00}s, target={target}, unseen={unseenAge:0.00}s, weaponState=none, magazine=none, liveContact={_playerTarget != null || _enemyTarget != null}, reposition={IsRepositionActive}, moveGoal={_repositionDestination}, {_soldier.MeleeDecisionDetails}, {details}");
		}
		else
		{
			BlacksiteDiagnostics.Log("CombatDecision", $"member={_soldier.MemberIndex}, weapon=Rifle, reason={reason}, heldFor={Time.time - _decisionSince:0.00}s, target={target}, unseen={unseenAge:0.00}s, weaponState={CurrentState}, magazine={Magazine}, liveContact={_playerTarget != null || _enemyTarget != null || _droneTarget}, reposition={IsRepositionActive}, moveGoal={_repositionDestination}, {_soldier.CombatDecisionDetails}, {details}");
		}
	}

	/// <summary>
	/// Animation-driven release path; it uses the same policy as the timer path but flags the call
	/// as an animation event.
	/// </summary>
	internal void NotifyShotAnimationEvent()
	{
		if (CurrentState == BlacksiteWeaponState.FiringBurst && BlacksiteCombatPolicy.CanReleaseScheduledShot(Time.time, _nextShotAt, _shotsRemaining == _burstSize, animationEvent: true))
		{
			FireShotEvent();
		}
	}

	/// <summary>
	/// A release event in the first 0.12 s of a reload is treated as stale and ignored.
	/// </summary>
	internal void NotifyMagazineReleaseAnimationEvent()
	{
		if (CurrentState == BlacksiteWeaponState.Reloading && !(Time.time < _reloadStartedAt + MagazineReleaseMinimumSeconds))
		{
			_magazineReleased = true;
		}
	}

	/// <summary>
	/// An insert event more than 25 ms before the scheduled insert is ignored. If no release event
	/// has been seen, the insert is also ignored until 1.2459999 s into the reload.
	/// </summary>
	internal void NotifyMagazineInsertAnimationEvent()
	{
		if (CurrentState != BlacksiteWeaponState.Reloading || Time.time < _reloadInsertAt - 0.025f)
		{
			return;
		}
		if (!_magazineReleased && Time.time < _reloadStartedAt + 1.2459999f)
		{
			return;
		}
		CompleteReload();
	}

	/// <summary>
	/// A generic completion event finishes a reload once its insert time has passed, or a recovery
	/// in its last 0.25 s.
	/// </summary>
	internal void NotifyActionCompleteAnimationEvent()
	{
		if (CurrentState == BlacksiteWeaponState.Reloading && Time.time >= _reloadInsertAt)
		{
			CompleteReload();
		}
		else if (CurrentState == BlacksiteWeaponState.Recovering && Time.time >= _stateEndsAt - 0.25f)
		{
			CompleteRecovery();
		}
	}

	/// <summary>
	/// Returns the controller to a fresh state, but spare magazines, the weapon snapshot and the
	/// immediate-attacker windows are left untouched. ConfigureServerLoadout is what restores
	/// ammunition.
	/// </summary>
	internal void Reset()
	{
		ClearTarget();
		EndReposition();
		ClearFormationSlot();
		DefendingDuringWithdrawal = false;
		CombatSuspendedForThreat = false;
		_shotsRemaining = 0;
		_burstSize = 0;
		_nextStrafeAt = 0f;
		_pendingKillCheckPlayer = null;
		_pendingKillCheckUntil = 0f;
		_reloadStartedAt = 0f;
		_magazineReleased = false;
		_initialized = false;
		_deathDisabled = false;
	}

	/// <summary>
	/// A watched player who dies within the window is reported to the squad. Health rising above
	/// the pre-hit value, or the window expiring, drops the watch without a report. For example, 20
	/// health before a 6-damage hit, then death within 2.5 s, gives one report.
	/// </summary>
	private void TickPendingKillReport()
	{
		if (_pendingKillCheckPlayer == null)
		{
			return;
		}
		if (_pendingKillCheckPlayer.isPlayerDead)
		{
			_pendingKillCheckPlayer = null;
			_soldier.ReportKillClearToSquad();
		}
		else if (_pendingKillCheckPlayer.health > _pendingKillCheckHealth || Time.time > _pendingKillCheckUntil)
		{
			_pendingKillCheckPlayer = null;
		}
	}

	/// <summary>
	/// Lets another hit source start the same kill watch; a later call or rifle hit replaces the
	/// earlier watch.
	/// </summary>
	internal void WatchPlayerKill(PlayerControllerB player, int healthBefore)
	{
		if (!(player == null))
		{
			_pendingKillCheckPlayer = player;
			_pendingKillCheckHealth = healthBefore;
			_pendingKillCheckUntil = Time.time + PlayerKillConfirmSeconds;
		}
	}

	/// <summary>
	/// Rifle gating, in order: busy state, aim point, movement update, range, sight and line,
	/// acquisition, aim settle, aim readiness, captor hold, friendly lane, fire. Movement is
	/// updated before the range gate, so the soldier can reposition while any later gate holds
	/// fire.
	/// </summary>
	private void EngageSelectedTarget()
	{
		if (_soldier.UsesBaton)
		{
			_soldier.LastBatonReadiness = _soldier.EngageBaton(_playerTarget, _enemyTarget);
			TraceDecision(_soldier.LastBatonReadiness);
			return;
		}
		// Disabled, reloading or grenade-committed soldiers only report; no captor check, no ramp
		// update and no movement happen here.
		if (CurrentState == BlacksiteWeaponState.Disabled || CurrentState == BlacksiteWeaponState.Reloading || CurrentState == BlacksiteWeaponState.GrenadeCommitted)
		{
			TraceDecision((CurrentState == BlacksiteWeaponState.Disabled) ? BlacksiteFireReadiness.Disabled : ((CurrentState == BlacksiteWeaponState.Reloading) ? BlacksiteFireReadiness.Reloading : BlacksiteFireReadiness.GrenadeCommitted));
			return;
		}
		// The captor shot is re-solved on every engage so the aim point follows the captor's
		// current pose.
		ResolveCaptorShot();
		Vector3 aimPoint = GetCurrentAimPoint();
		if (aimPoint == Vector3.zero)
		{
			TraceDecision(BlacksiteFireReadiness.NoTarget);
			return;
		}
		float rawDistance = Vector3.Distance(_soldier.transform.position, EngagementPoint(aimPoint));
		bool visible = InOwnSight;
		// Line of sight is tested only within 22 m; beyond that the target counts as having no
		// line.
		bool hasLineOfSight = rawDistance <= 22f && _soldier.HasCombatLineOfSight(aimPoint, _playerTarget, _enemyTarget);
		UpdateAcquisitionRamp(visible);
		bool repositionActive = UpdateTacticalMovement(aimPoint, rawDistance, visible, out var approachBlocked);
		if (CurrentState != BlacksiteWeaponState.Ready)
		{
			TraceDecision((CurrentState == BlacksiteWeaponState.FiringBurst) ? BlacksiteFireReadiness.Firing : (repositionActive ? BlacksiteFireReadiness.Repositioning : BlacksiteFireReadiness.Recovering));
		}
		else if (Magazine <= 0)
		{
			BeginReload();
			TraceDecision(BlacksiteFireReadiness.Reloading);
		}
		else if (rawDistance > MaximumShotRange)
		{
			TraceDecision(repositionActive ? BlacksiteFireReadiness.Repositioning : (approachBlocked ? BlacksiteFireReadiness.ApproachBlocked : BlacksiteFireReadiness.OutOfRange));
		}
		else if (!visible || !hasLineOfSight)
		{
			TraceDecision(repositionActive ? BlacksiteFireReadiness.Repositioning : (approachBlocked ? BlacksiteFireReadiness.ApproachBlocked : BlacksiteFireReadiness.LostSight));
		}
		else if (!IsAcquisitionRampComplete())
		{
			TraceDecision(BlacksiteFireReadiness.Acquiring);
		}
		else if (_aimSettleUntil <= 0f)
		{
			_aimSettleUntil = Time.time + (IsImmediateAttackerContact() ? 0.25f : AimSettleSeconds);
			TraceDecision(BlacksiteFireReadiness.Settling);
		}
		else if (Time.time < _aimSettleUntil)
		{
			TraceDecision(BlacksiteFireReadiness.Settling);
		}
		else
		{
			BlacksiteFireReadiness aimReadiness = _soldier.GetCombatAimReadiness(aimPoint, out var _, out var _);
			if (BlacksiteCombatPolicy.Outcome(aimReadiness) != BlacksiteEngagementOutcome.Firing)
			{
				TraceDecision(aimReadiness);
			}
			else if (IsAllyAttachedTarget() && !_hasCaptorShot)
			{
				RequestRescueVoice();
				TraceDecision(BlacksiteFireReadiness.FriendlyLane);
			}
			else
			{
				Vector3 origin = CombatShotOrigin;
				Vector3 shotDirection = aimPoint - origin;
				// A squared length above 0.04 means the aim point is more than 0.2 m from the
				// muzzle; nearer points skip the lane test.
				if (shotDirection.sqrMagnitude > 0.04f && IsFriendlyLaneBlocked(origin, shotDirection.normalized, Mathf.Min(MaximumShotRange, shotDirection.magnitude)))
				{
					TraceDecision(BlacksiteFireReadiness.FriendlyLane);
				}
				else
				{
					TraceDecision(BlacksiteFireReadiness.Ready);
					BeginFiring(rawDistance);
				}
			}
		}
	}

	private bool IsAllyAttachedTarget()
	{
		if (!_soldier.UsesBaton && _enemyTarget != null)
		{
			return _soldier.IsAllyAttachedContact(_enemyTarget);
		}
		return false;
	}

	/// <summary>
	/// Clears the captor shot first, so a failed search leaves GetCurrentAimPoint aiming at the
	/// capture anchor or the enemy aim point.
	/// </summary>
	private void ResolveCaptorShot()
	{
		_hasCaptorShot = false;
		if (IsAllyAttachedTarget() && TryFindCaptorShot(CombatShotOrigin, out var shotPoint))
		{
			_captorShotOffset = shotPoint - _enemyTarget.transform.position;
			_hasCaptorShot = true;
		}
	}

	/// <summary>
	/// When the captor exposes a capture anchor, only that point is tried. Otherwise three samples
	/// are tried in order, the enemy aim point and then 1.1 m and 0.35 m above its feet, and the
	/// first that clears wins.
	/// </summary>
	private bool TryFindCaptorShot(Vector3 origin, out Vector3 point)
	{
		point = Vector3.zero;
		EnemyAI captor = _enemyTarget;
		BlacksiteSoldierAI victimSoldier = BlacksiteVanillaMonsters.CaptureVictim(captor);
		if (victimSoldier == null)
		{
			return false;
		}
		VictimBody(victimSoldier, out var bodyBottom, out var bodyTop, out var bodyRadius);
		if (BlacksiteVanillaMonsters.TryGetCaptureAnchor(captor, out var socket))
		{
			return CaptorSampleClears(origin, socket, bodyBottom, bodyTop, bodyRadius, ref point);
		}
		Vector3 feet = captor.transform.position;
		if (!CaptorSampleClears(origin, ResolveEnemyAimPoint(captor), bodyBottom, bodyTop, bodyRadius, ref point) && !CaptorSampleClears(origin, feet + Vector3.up * 1.1f, bodyBottom, bodyTop, bodyRadius, ref point))
		{
			return CaptorSampleClears(origin, feet + Vector3.up * 0.35f, bodyBottom, bodyTop, bodyRadius, ref point);
		}
		return true;
	}

	/// <summary>
	/// The shot line must stay clear of the victim's capsule by body radius plus lane radius plus
	/// the expected spread at that point. For a stationary target at 8 m, spread is 0.012; with the
	/// closest point at along 0.5, the margin is 0.38 + 0.14 + 0.5 × 16 × 0.012 = 0.616 m.
	/// </summary>
	private bool CaptorSampleClears(Vector3 origin, Vector3 sample, Vector3 bottom, Vector3 top, float radius, ref Vector3 point)
	{
		Vector3 delta = sample - origin;
		float distance = delta.magnitude;
		if (distance < 0.2f || distance > MaximumShotRange)
		{
			return false;
		}
		// The end of a 16 m segment along the sample line. SegmentGap therefore returns "along" as
		// a fraction of 16 m, which is why the spread term multiplies along by 16.
		Vector3 segmentEnd = origin + delta * (MaximumShotRange / distance);
		float gap = SegmentGap(origin, segmentEnd, bottom, top, out var along);
		if (gap < radius + FriendlyLaneRadius + along * MaximumShotRange * RoundSpread(0, distance) || IsWorldOccluded(origin, sample))
		{
			return false;
		}
		point = sample;
		return true;
	}

	/// <summary>
	/// Gives the victim's capsule as the segment between its end-sphere centres plus a radius.
	/// Without a collider it assumes a 1.8 m body centred 1 m up with radius 0.38, so the segment
	/// runs from 0.48 m to 1.52 m above the feet.
	/// </summary>
	private static void VictimBody(BlacksiteSoldierAI victim, out Vector3 bottom, out Vector3 top, out float radius)
	{
		CapsuleCollider body = BlacksiteBodyCollision.Find(victim.gameObject);
		if (body == null)
		{
			radius = 0.38f;
			float half = 0.9f - radius;
			Vector3 center = victim.transform.position + Vector3.up * 1f;
			bottom = center - Vector3.up * half;
			top = center + Vector3.up * half;
			return;
		}
		Transform bodyTransform = body.transform;
		Vector3 scale = bodyTransform.lossyScale;
		// Radius scales by the larger horizontal scale, while the half-segment uses the vertical
		// scale minus the radius and is clamped at zero so a squat capsule becomes a sphere.
		radius = body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
		Vector3 extent = bodyTransform.up * Mathf.Max(0f, body.height * 0.5f * Mathf.Abs(scale.y) - radius);
		Vector3 bodyCenter = bodyTransform.TransformPoint(body.center);
		bottom = bodyCenter - extent;
		top = bodyCenter + extent;
	}

	/// <summary>
	/// Closest distance between segment p1-q1 and segment p2-q2, with along and remote as the
	/// clamped parameters on each. A second segment of near-zero length is treated as a point, and
	/// near-parallel segments start from along 0 before clamping.
	/// </summary>
	private static float SegmentGap(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float along)
	{
		Vector3 u = q1 - p1;
		Vector3 v = q2 - p2;
		Vector3 w = p1 - p2;
		float a = Vector3.Dot(u, u);
		float e = Vector3.Dot(v, v);
		float c = Vector3.Dot(u, w);
		float remote;
		if (e <= 1E-06f)
		{
			along = Mathf.Clamp01((0f - c) / a);
			remote = 0f;
		}
		else
		{
			float b = Vector3.Dot(u, v);
			float f = Vector3.Dot(v, w);
			float denominator = a * e - b * b;
			along = ((denominator > 1E-06f) ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f);
			remote = (b * along + f) / e;
			if (remote < 0f)
			{
				remote = 0f;
				along = Mathf.Clamp01((0f - c) / a);
			}
			else if (remote > 1f)
			{
				remote = 1f;
				along = Mathf.Clamp01((b - c) / a);
			}
		}
		Vector3 closestOwn = p1 + u * along;
		Vector3 closestRemote = p2 + v * remote;
		return Vector3.Distance(closestOwn, closestRemote);
	}

	private void RequestRescueVoice()
	{
		if (!(_enemyTarget == null) && _enemyTarget != _rescueVoiceCaptor)
		{
			_rescueVoiceCaptor = _enemyTarget;
			_soldier.ReportAllyAttachedToSquad(_enemyTarget);
		}
	}

	/// <summary>
	/// The ramp length comes from the soldier's seed and is cut to 70 % when the soldier is aware.
	/// When Observe reports true, the end time is stored for NextDeadline and the acquisition voice
	/// is requested: always for non-players or when no row exists, and for players only when the
	/// row's Announce returns true for this slot.
	/// </summary>
	private void UpdateAcquisitionRamp(bool visible)
	{
		float awarenessModifier = (_soldier.IsAware ? 0.7f : 1f);
		float duration = BlacksiteRetrievalTuning.GetAcquisitionRampSeconds(_soldier.AnimationSeed) * awarenessModifier;
		if (!_acquisition.Observe(Time.time, visible, duration, 0.5f))
		{
			return;
		}
		_acquisitionCompletesAt = Time.time + duration;
		if (_playerTarget == null || !TryGetTargetRow(out var row) || row.Announce(_soldier.PerceptionSlot))
		{
			_soldier.RequestAcquisitionVoice();
		}
	}

	private bool IsAcquisitionRampComplete()
	{
		return _acquisition.IsComplete(Time.time);
	}

	private void ResetAcquisitionRamp()
	{
		_acquisition.Clear();
		_acquisitionCompletesAt = 0f;
	}

	private void SelectTarget(PlayerControllerB player, EnemyAI enemy, bool forcePriority = false)
	{
		int priority = GetTargetPriority(player, enemy, false);
		int currentPriority = CurrentTargetPriority();
		// During a baton swing, a new target below 420 that isn't forced is parked instead of
		// swapped, so the swing stays on its target; the lock is logged once per swing sequence.
		if (_soldier.UsesBaton && _soldier.BatonSwingInFlight)
		{
			if (!forcePriority && priority < ImmediateAttackerPriority && ((player ?? ((object)enemy)) != _acquisition.Target) && HasValidTarget())
			{
				_swingDeferredPlayer = player;
				_swingDeferredEnemy = enemy;
				uint sequence = _soldier.BatonSwingSequence;
				if (BlacksiteDiagnostics.Enabled && _swingLockReportedFor != sequence)
				{
					_swingLockReportedFor = sequence;
					BlacksiteDiagnostics.Log("Baton", $"member={_soldier.MemberIndex}, target locked through swing, incoming=" + ((player != null) ? BlacksiteDiagnosticFormat.Target(player) : ((enemy != null) ? BlacksiteDiagnosticFormat.Target(enemy) : "none")) + $", incomingPriority={priority}");
				}
				return;
			}
		}
		else if (_swingDeferredPlayer != null || _swingDeferredEnemy != null)
		{
			int deferredPriority = GetTargetPriority(_swingDeferredPlayer, _swingDeferredEnemy, false);
			if (deferredPriority > priority && (IsValidPlayer(_swingDeferredPlayer) || IsValidEnemy(_swingDeferredEnemy)))
			{
				player = _swingDeferredPlayer;
				enemy = _swingDeferredEnemy;
				priority = deferredPriority;
			}
			_swingDeferredPlayer = null;
			_swingDeferredEnemy = null;
		}
		object target = player ?? ((object)enemy);
		bool sameTarget = target == _acquisition.Target;
		// The policy weighs the same-target flag, stickiness, forcing and both priorities. A
		// refusal leaves every target field and timer as it was.
		if (BlacksiteCombatPolicy.RefusesTargetSwap(sameTarget, HasValidTarget(), forcePriority, Time.time, _targetStickyUntil, priority, currentPriority))
		{
			return;
		}
		_playerTarget = player;
		_lastPlayerContact = player;
		_enemyTarget = enemy;
		_droneTarget = false;
		_targetStickyUntil = BlacksiteCombatPolicy.NextTargetStickyDeadline(sameTarget, Time.time, _targetStickyUntil, TargetStickSeconds);
		_acquisition.Select(target);
		// A genuinely new target restarts aim settling, holds off strafing for 1.2 s and forgets
		// the captor shot and the no-effect count. Re-selecting the same target keeps all of them.
		if (!sameTarget)
		{
			_targetKey = ((player != null) ? player.NetworkObjectId : enemy.NetworkObjectId);
			_aimSettleUntil = 0f;
			_nextStrafeAt = Time.time + 1.2f;
			_hasCaptorShot = false;
			_roundsWithoutEffect = 0;
		}
	}

	/// <summary>
	/// Same flow as SelectTarget without the baton swing handling; the drone's key is the
	/// ulong.MaxValue - 1 sentinel, and its distance is logged when it is first selected.
	/// </summary>
	private void SelectDroneTarget(bool forcePriority)
	{
		int priority = GetTargetPriority(null, null, drone: true);
		int currentPriority = CurrentTargetPriority();
		bool sameTarget = DroneTargetIdentity == _acquisition.Target;
		if (BlacksiteCombatPolicy.RefusesTargetSwap(sameTarget, HasValidTarget(), forcePriority, Time.time, _targetStickyUntil, priority, currentPriority))
		{
			return;
		}
		_playerTarget = null;
		_lastPlayerContact = null;
		_enemyTarget = null;
		_droneTarget = true;
		_targetStickyUntil = BlacksiteCombatPolicy.NextTargetStickyDeadline(sameTarget, Time.time, _targetStickyUntil, TargetStickSeconds);
		_acquisition.Select(DroneTargetIdentity);
		if (!sameTarget)
		{
			_targetKey = ulong.MaxValue - 1;
			_aimSettleUntil = 0f;
			_nextStrafeAt = Time.time + 1.2f;
			_hasCaptorShot = false;
			_roundsWithoutEffect = 0;
			float distance = (BlacksiteCourierDroneBridge.TryGetDrone(out var worldPoint, out var _, out var _, out var _) ? Vector3.Distance(_soldier.transform.position, worldPoint) : float.PositiveInfinity);
			ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Soldier {_soldier.MemberIndex} targets the courier drone at {distance:0.0} m (priority {priority}).");
		}
	}

	private int CurrentTargetPriority()
	{
		return GetTargetPriority(_playerTarget, _enemyTarget, _droneTarget);
	}

	/// <summary>
	/// Checks run in order, so an earlier rule wins. A rescue target ranks 520 even when engagement
	/// with it is refused, and a refused enemy is 0. For a non-attacking monster, 5 m away gives
	/// 340 and 9 m gives 190; a player is 500 as a drive carrier, 420 during the attacker window,
	/// otherwise 220.
	/// </summary>
	private int GetTargetPriority(PlayerControllerB player, EnemyAI enemy, bool drone)
	{
		if (drone)
		{
			return BlacksiteCombatPolicy.DroneTargetPriority(BlacksiteCourierDroneBridge.TryGetDrone(out var point, out var _, out var _, out var _) ? Vector3.Distance(_soldier.transform.position, point) : float.PositiveInfinity, Time.time <= _immediateDroneAttackerUntil || _soldier.DroneAttackedSquad);
		}
		if (enemy != null && _soldier.IsRescueTarget(enemy))
		{
			return RescuePriority;
		}
		if (enemy != null && _soldier.UsesBaton && BlacksiteVanillaMonsters.RescuedByAnother(enemy, _soldier))
		{
			return OtherRescuersCaptorPriority;
		}
		if (enemy != null && BlacksiteThreatAdapterRegistry.EngagementRefusedFor(enemy))
		{
			return 0;
		}
		if (player != null)
		{
			if (_soldier.IsConfirmedDriveCarrier(player))
			{
				return 500;
			}
			if (!(player == _immediatePlayerAttacker && Time.time <= _immediateAttackerUntil))
			{
				return 220;
			}
			return ImmediateAttackerPriority;
		}
		if (enemy == null)
		{
			return 0;
		}
		if (enemy == _immediateAttacker && Time.time <= _immediateAttackerUntil)
		{
			return ImmediateAttackerPriority;
		}
		if (Vector3.Distance(_soldier.transform.position, enemy.transform.position) <= 6f)
		{
			return 340;
		}
		return 190;
	}

	/// <summary>
	/// A burst of 3 needs at least 3 rounds plus the soldier's distance rule; otherwise a single
	/// round. The first round waits the fire-event delay, and the fire animation is skipped while a
	/// reposition is active.
	/// </summary>
	private void BeginFiring(float distance)
	{
		BlacksiteThreatAdapterRegistry.NoteWarningBurst(_enemyTarget, _soldier);
		bool burst = Magazine >= 3 && _soldier.ShouldFireBurst(distance);
		_burstSize = (burst ? 3 : 1);
		_shotsRemaining = _burstSize;
		_nextShotAt = Time.time + _soldier.GetFireEventDelay();
		SetState(BlacksiteWeaponState.FiringBurst);
		if (!IsRepositionActive)
		{
			_soldier.TriggerCombatFireAnimation();
		}
	}

	/// <summary>
	/// Fires a single round at the remembered position, and only for the suppression role with a
	/// sighting under 1 s old. Attempts are throttled to every 0.25 s and need aim alignment, line
	/// of sight, at least 0.2 m of range and a clear lane; the soldier is held 0.75 s for the shot.
	/// </summary>
	private void BeginSuppressionFire()
	{
		if (Magazine <= 0)
		{
			BeginReload();
			return;
		}
		if (!_soldier.IsSuppressionFireRole || !TryGetTargetRow(out var row))
		{
			return;
		}
		if (Time.time - row.MemberSawAt(_soldier.PerceptionSlot) > SuppressionStaleSeconds)
		{
			TraceDecision(BlacksiteFireReadiness.SuppressionStale);
			return;
		}
		if (Time.time < _nextSuppressionAttemptAt)
		{
			return;
		}
		_nextSuppressionAttemptAt = Time.time + SuppressionRetrySeconds;
		Vector3 point = RememberedAimPoint(row);
		if (_soldier.HasCombatAimAlignment(point) && _soldier.HasCombatLineOfSight(point, null, null))
		{
			Vector3 origin = CombatShotOrigin;
			Vector3 delta = point - origin;
			float distance = Mathf.Min(MaximumShotRange, delta.magnitude);
			if (!(distance < 0.2f) && !IsFriendlyLaneBlocked(origin, delta.normalized, distance))
			{
				_burstSize = 1;
				_shotsRemaining = 1;
				_nextShotAt = Time.time + _soldier.GetFireEventDelay();
				SetState(BlacksiteWeaponState.FiringBurst);
				_soldier.HoldForCombatAction(0.75f);
				_soldier.TriggerCombatFireAnimation();
			}
		}
	}

	/// <summary>
	/// Each round rechecks at release: a missing aim, lost line or ineligible player ends the burst
	/// with nothing fired, and a blocked lane ends it too. Otherwise the round is spread, resolved,
	/// charged against the magazine and applied.
	/// </summary>
	private void FireShotEvent()
	{
		if (_soldier.UsesBaton || _soldier.HasOccupiedCargoHands || CurrentState != BlacksiteWeaponState.FiringBurst || _shotsRemaining <= 0)
		{
			return;
		}
		Vector3 origin = CombatShotOrigin;
		Vector3 aimPoint = GetCurrentAimPoint();
		Vector3 rawDirection = aimPoint - origin;
		float maxDistance = Mathf.Min(MaximumShotRange, rawDirection.magnitude);
		if (maxDistance < 0.2f)
		{
			FinishFiring();
			return;
		}
		Vector3 intendedDirection = rawDirection.normalized;
		bool alignedAtRelease = _soldier.HasCombatAimAlignment(aimPoint);
		bool lineAtRelease = _soldier.HasCombatLineOfSight(aimPoint, _playerTarget, _enemyTarget);
		if (!alignedAtRelease || !lineAtRelease || (_lastPlayerContact != null && !IsValidPlayer(_lastPlayerContact)))
		{
			TraceDecision(((_lastPlayerContact != null) && !IsValidPlayer(_lastPlayerContact)) ? BlacksiteFireReadiness.NoTarget : (lineAtRelease ? _soldier.GetCombatAimReadiness(aimPoint, out var _, out var _) : BlacksiteFireReadiness.LostSight));
			float deferred = 0f;
			// Losing line at release also pushes suppression fire back 1.5 s, so the soldier
			// doesn't fire straight back into the gap.
			if (!lineAtRelease)
			{
				deferred = SuppressionCancelDeferSeconds;
				_nextSuppressionAttemptAt = Time.time + SuppressionCancelDeferSeconds;
			}
			if (BlacksiteDiagnostics.AllowLine())
			{
				BlacksiteDiagnostics.Log("Shot", $"cancelled member={_soldier.MemberIndex}, aligned={alignedAtRelease}, visible={lineAtRelease}, target={aimPoint}, deferred={deferred:0.0}");
			}
			FinishFiring();
		}
		else if (IsFriendlyLaneBlocked(origin, intendedDirection, maxDistance))
		{
			TraceDecision(BlacksiteFireReadiness.FriendlyLane);
			ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Blacksite] Soldier {_soldier.MemberIndex} suppressed a shot because a squadmate occupied the muzzle lane.");
			_shotsRemaining = 0;
			FinishFiring();
		}
		else
		{
			// Zero-based index of the round within the burst, so spread widens by 0.006 per later
			// round. The third round at 16 m on a still target gets 0.008 + 0.012 + 0.012 = 0.032.
			int shotNumber = Mathf.Max(0, _burstSize - _shotsRemaining);
			float spreadMagnitude = RoundSpread(shotNumber, maxDistance);
			// Random offset inside a circle of that radius, applied in the plane across the shot
			// direction through the side and upward axes, then renormalised.
			Vector2 spread = UnityEngine.Random.insideUnitCircle * spreadMagnitude;
			Vector3 side = Vector3.Cross(Vector3.up, intendedDirection).normalized;
			Vector3 upward = Vector3.Cross(intendedDirection, side).normalized;
			Vector3 direction = (intendedDirection + side * spread.x + upward * spread.y).normalized;
			ShotResolution resolution = ResolveAuthoritativeShot(origin, direction);
			// A round at a captor that would stop on a squadmate is withheld: no ammunition is
			// spent, the burst ends and the round counts as having no effect.
			if (resolution.ImpactKind == BlacksiteShotImpactKind.FriendlySuppressed && IsAllyAttachedTarget())
			{
				_lastImpactKind = BlacksiteShotImpactKind.FriendlySuppressed;
				if (_roundsWithoutEffect < int.MaxValue)
				{
					_roundsWithoutEffect++;
				}
				TraceDecision(BlacksiteFireReadiness.FriendlyLane);
				ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Blacksite] Soldier {_soldier.MemberIndex} withheld a round at a captor because it would have stopped on a squadmate.");
				_shotsRemaining = 0;
				FinishFiring();
			}
			else
			{
				SetMagazine(Magazine - 1);
				_lastImpactKind = resolution.ImpactKind;
				if (resolution.ImpactKind == BlacksiteShotImpactKind.Enemy || resolution.ImpactKind == BlacksiteShotImpactKind.Player || resolution.ImpactKind == BlacksiteShotImpactKind.Drone)
				{
					_roundsWithoutEffect = 0;
				}
				else if (_roundsWithoutEffect < int.MaxValue)
				{
					_roundsWithoutEffect++;
				}
				if (BlacksiteDiagnostics.AllowLine())
				{
					float planarSpeed = _soldier.CombatPlanarSpeed;
					BlacksiteDiagnostics.Log("Shot", $"fired member={_soldier.MemberIndex}, speed={planarSpeed:0.00}, moving={BlacksiteCombatPolicy.IsMovingShot(planarSpeed)}" + $", round={shotNumber + 1}/{_burstSize}, distance={maxDistance:0.0}, impact={resolution.ImpactKind}" + $", reposition={IsRepositionActive}, moveReason={_lastMovementReason}");
				}
				bool burstShot = _burstSize > 1;
				ApplyShotDamage(resolution, burstShot);
				_soldier.PresentAuthoritativeShot(_soldier.CombatMuzzlePosition, resolution.EndPoint, burstShot, shotNumber == 0, resolution.ImpactKind);
				// Squad noise and monster threat are raised once per burst, on its first round, or
				// once per single shot, with a wider radius for bursts.
				if (!burstShot || shotNumber == 0)
				{
					using (BlacksiteSoldierAI.AnnounceSquadNoise(_soldier))
					{
						BlacksiteMonsterTargeting.SignalSoldierThreat(_soldier, burstShot ? 32f : 24f, burstShot ? 8f : 5.5f);
					}
				}
				// The next burst round comes 0.12 s later if rounds remain in both the burst and
				// the magazine; otherwise the soldier moves to recovery.
				_shotsRemaining--;
				if (_shotsRemaining > 0 && Magazine > 0)
				{
					_nextShotAt = Time.time + BurstCadenceSeconds;
				}
				else
				{
					FinishFiring();
				}
			}
		}
	}

	/// <summary>
	/// Spread grows with round index and with distance between 4 m and 16 m, then scales with
	/// target speed. The first round at 10 m against a target at 4.25 m/s: 0.008 + 0.5 × 0.012 =
	/// 0.014, times Lerp(1, 2.5, 0.5) = 1.75, gives 0.0245.
	/// </summary>
	private float RoundSpread(int shotIndex, float targetDistance)
	{
		return (0.008f + shotIndex * 0.006f + Mathf.InverseLerp(4f, 16f, targetDistance) * 0.012f) * GetTargetMotionSpreadMultiplier();
	}

	private float GetTargetMotionSpreadMultiplier()
	{
		return Mathf.Lerp(1f, SprintSpreadMultiplier, Mathf.InverseLerp(1.5f, 7f, GetTargetPlanarSpeed()));
	}

	/// <summary>
	/// Horizontal speed comes from the player helper or an active on-mesh enemy agent; the drone
	/// and remembered contacts count as still.
	/// </summary>
	private float GetTargetPlanarSpeed()
	{
		if (IsValidPlayer(_playerTarget))
		{
			return BlacksiteSoldierAI.GetPlanarSpeed(_playerTarget);
		}
		if (IsValidEnemy(_enemyTarget) && _enemyTarget.agent != null && _enemyTarget.agent.enabled && _enemyTarget.agent.isOnNavMesh)
		{
			Vector3 velocity = _enemyTarget.agent.velocity;
			velocity.y = 0f;
			return velocity.magnitude;
		}
		return 0f;
	}

	/// <summary>
	/// Casts on all layers including triggers, nearest hit first, and skips the shooter's own
	/// colliders. The policy decides whether a hit is the drone or passes through; otherwise the
	/// first soldier, player, enemy or solid collider stops the round. Non-solid triggers are
	/// skipped, and a miss ends at full range with kind None.
	/// </summary>
	private ShotResolution ResolveAuthoritativeShot(Vector3 origin, Vector3 direction)
	{
		BlacksiteHitchTracer.CountPhysicsQuery();
		int hitCount = Physics.RaycastNonAlloc(origin, direction, _rayHits, MaximumShotRange, -1, QueryTriggerInteraction.Collide);
		Array.Sort(_rayHits, 0, hitCount, HitComparer);
		Transform proxyHitbox = BlacksiteCourierDroneBridge.HitboxOrNull();
		bool hasProxy = proxyHitbox != null;
		bool targetingDrone = BlacksiteCombatPolicy.IsDroneRound(_acquisition.Target != null, _targetKey, ulong.MaxValue - 1);
		for (int i = 0; i < hitCount; i++)
		{
			RaycastHit hit = _rayHits[i];
			Collider collider = hit.collider;
			if (collider == null || collider.transform.IsChildOf(_soldier.transform))
			{
				continue;
			}
			// The collider's layer is passed only while targeting the drone; otherwise 0 is sent.
			switch (BlacksiteCombatPolicy.RoundHitStep(targetingDrone, hasProxy && collider.transform == proxyHitbox, targetingDrone ? collider.gameObject.layer : 0))
			{
			case BlacksiteRoundHitStep.Drone:
				return new ShotResolution(hit.point, BlacksiteShotImpactKind.Drone, null, null);
			case BlacksiteRoundHitStep.PassThrough:
				continue;
			default:
				// Any squadmate collider stops the round as FriendlySuppressed, and
				// ApplyShotDamage does nothing for that kind.
				if (collider.GetComponentInParent<BlacksiteSoldierAI>() != null)
				{
					return new ShotResolution(hit.point, BlacksiteShotImpactKind.FriendlySuppressed, null, null);
				}
				{
					PlayerControllerB player = collider.GetComponentInParent<PlayerControllerB>();
					if (player != null)
					{
						return new ShotResolution(hit.point, BlacksiteShotImpactKind.Player, player, null);
					}
					EnemyAI enemy = ResolveEnemy(collider);
					if (enemy != null)
					{
						return new ShotResolution(hit.point, BlacksiteShotImpactKind.Enemy, null, enemy);
					}
					if (!collider.isTrigger)
					{
						return new ShotResolution(hit.point, BlacksiteShotImpactKind.World, null, null);
					}
					continue;
				}
			}
		}
		return new ShotResolution(origin + direction * MaximumShotRange, BlacksiteShotImpactKind.None, null, null);
	}

	/// <summary>
	/// Players take 6 per burst round or 4 per single round and start a kill watch; the drone takes
	/// 2; enemies take 2. An exception from an enemy's hit handling is logged at debug level and
	/// swallowed, so the shot still completes.
	/// </summary>
	private void ApplyShotDamage(ShotResolution resolution, bool burst)
	{
		if (resolution.ImpactKind == BlacksiteShotImpactKind.Player && IsValidPlayer(resolution.Player))
		{
			int healthBefore = resolution.Player.health;
			_soldier.ApplyAuthoritativePlayerDamage(resolution.Player, burst ? 6 : 4, CauseOfDeath.Gunshots);
			_pendingKillCheckPlayer = resolution.Player;
			_pendingKillCheckHealth = healthBefore;
			_pendingKillCheckUntil = Time.time + PlayerKillConfirmSeconds;
			return;
		}
		if (resolution.ImpactKind == BlacksiteShotImpactKind.Drone)
		{
			bool applied = BlacksiteCourierDroneBridge.TryDamage(2, _soldier);
			if (BlacksiteDiagnostics.AllowLine())
			{
				BlacksiteCourierDroneBridge.TryGetDrone(out var _, out var _, out var droneHp, out var _);
				BlacksiteDiagnostics.Log("Shot", $"member={_soldier.MemberIndex}, kind=drone, applied={applied}, droneHp={droneHp}, damage={2}, impact={resolution.EndPoint}.");
			}
		}
		else
		{
			if (resolution.ImpactKind != BlacksiteShotImpactKind.Enemy || !IsValidEnemy(resolution.Enemy))
			{
				return;
			}
			try
			{
				int hpBefore = resolution.Enemy.enemyHP;
				resolution.Enemy.HitEnemyOnLocalClient(2, Vector3.zero, null, playHitSFX: true, -1);
				BlacksiteMonsterSupportLevel blacksiteMonsterSupportLevel = BlacksiteMonsterCapabilities.GetSupportLevel(resolution.Enemy);
				string supportLabel = ((!BlacksiteMonsterCapabilities.IsSupported(resolution.Enemy)) ? "unsupported" : blacksiteMonsterSupportLevel.ToString());
				if (BlacksiteDiagnostics.AllowLine())
				{
					BlacksiteDiagnostics.Log("Shot", $"member={_soldier.MemberIndex}, enemy={resolution.Enemy.enemyType?.enemyName}, hp={hpBefore}->{resolution.Enemy.enemyHP}, damage={2}, adapter={supportLabel}, state={resolution.Enemy.currentBehaviourStateIndex}, impact={resolution.EndPoint}.");
				}
				// The hit-point change is recorded with the adapter registry before aggro is
				// forced and any death is reported.
				BlacksiteThreatAdapterRegistry.ObserveDamageAttempt(resolution.Enemy, hpBefore, resolution.Enemy.enemyHP, "rifle");
				if (resolution.ImpactKind == BlacksiteShotImpactKind.Enemy)
				{
					BlacksiteMonsterTargeting.ForceAggro(resolution.Enemy, _soldier, 7.5f);
				}
				if (resolution.Enemy.isEnemyDead)
				{
					_soldier.ReportKillClearToSquad();
				}
			}
			catch (Exception ex)
			{
				ContractsBootstrap.Log?.LogDebug("[MoonContracts.Blacksite] Authoritative enemy shot skipped: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// The physical sphere cast runs first. When a squad director is available, its occupied-disc
	/// test can also block the lane.
	/// </summary>
	private bool IsFriendlyLaneBlocked(Vector3 origin, Vector3 direction, float distance)
	{
		if (SquadmateInLane(origin, direction, distance) != null)
		{
			return true;
		}
		return _soldier.TryGetSquadDirector(out var director) && BlacksiteHazardAwareness.LaneCrossesOccupiedDisc(director.World, director.LivingMembers, _soldier, origin, origin + direction * distance);
	}

	/// <summary>
	/// Walks lane hits nearest-first and returns the first squadmate. A player, enemy or solid
	/// collider earlier in the lane ends the search with null, since it stands between the muzzle
	/// and anyone behind it; triggers are passed over.
	/// </summary>
	private BlacksiteSoldierAI SquadmateInLane(Vector3 origin, Vector3 direction, float distance)
	{
		BlacksiteHitchTracer.CountPhysicsQuery();
		int laneHitCount = Physics.SphereCastNonAlloc(origin, FriendlyLaneRadius, direction, _laneHits, Mathf.Max(0.1f, distance), -1, QueryTriggerInteraction.Collide);
		Array.Sort(_laneHits, 0, laneHitCount, HitComparer);
		for (int i = 0; i < laneHitCount; i++)
		{
			Collider collider = _laneHits[i].collider;
			if (collider != null && !collider.transform.IsChildOf(_soldier.transform))
			{
				BlacksiteSoldierAI squadmate = collider.GetComponentInParent<BlacksiteSoldierAI>();
				if (squadmate != null)
				{
					return squadmate;
				}
				if (collider.GetComponentInParent<PlayerControllerB>() != null || ResolveEnemy(collider) != null)
				{
					break;
				}
				if (!collider.isTrigger)
				{
					break;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// A burst recovers for 0.8 s and a single round for 0.55 s. After CancelCommittedAction
	/// _burstSize is 0, so the single-round recovery applies.
	/// </summary>
	private void FinishFiring()
	{
		_shotsRemaining = 0;
		_stateEndsAt = Time.time + ((_burstSize > 1) ? BurstRecoverySeconds : SingleRecoverySeconds);
		SetState(BlacksiteWeaponState.Recovering);
	}

	/// <summary>
	/// Guarded by state because both the timer and the animation event can call it; an empty
	/// magazine goes straight to a reload instead of Ready.
	/// </summary>
	private void CompleteRecovery()
	{
		if (CurrentState == BlacksiteWeaponState.Recovering)
		{
			if (Magazine <= 0)
			{
				BeginReload();
			}
			else
			{
				SetState(BlacksiteWeaponState.Ready);
			}
		}
	}

	internal bool AmmunitionExhausted
	{
		get
		{
			if (Magazine == 0)
			{
				return _reserveMagazines == 0;
			}
			return false;
		}
	}

	/// <summary>
	/// Does nothing without spare magazines or while Disabled or grenade-committed, so the soldier
	/// can stay empty in its current state. The insert time comes from the animation marker or 1.78
	/// s, and the reload ends 0.15 s later if no event finishes it sooner.
	/// </summary>
	private void BeginReload()
	{
		if (_reserveMagazines > 0 && CurrentState != BlacksiteWeaponState.Disabled && CurrentState != BlacksiteWeaponState.GrenadeCommitted)
		{
			_shotsRemaining = 0;
			_reloadStartedAt = Time.time;
			_magazineReleased = false;
			_reloadInsertAt = Time.time + _soldier.GetActionMarkerDelay("WalkingReload", "CrouchReload", "OnBlacksiteMagazineInsert", ReloadSeconds);
			_stateEndsAt = _reloadInsertAt + 0.15f;
			SetState(BlacksiteWeaponState.Reloading);
			BeginReloadReposition();
			_soldier.TriggerCombatReloadAnimation();
		}
	}

	/// <summary>
	/// Moves during the reload, without needing line of sight, using a base commitment of Min(1.78,
	/// 1.1) = 1.1 s. If no spot is found the soldier holds in place until the reload deadline, for
	/// at least 0.2 s.
	/// </summary>
	private void BeginReloadReposition()
	{
		Vector3 point = GetCurrentAimPoint();
		if (point != Vector3.zero && TryFindCombatPosition(point, Vector3.Distance(_soldier.transform.position, point), requireLine: false, out var destination, useFormationSlot: true))
		{
			CommitReposition(destination, Mathf.Min(ReloadSeconds, RepositionCommitSeconds));
		}
		else
		{
			_soldier.HoldForCombatAction(Mathf.Max(0.2f, _stateEndsAt - Time.time));
		}
	}

	/// <summary>
	/// Commitment is half the distance in seconds plus commitSeconds, clamped to 1.1-5 s; a 6 m
	/// move with 1.1 gives 4.1 s. The reason is reset here, so callers set _repositionReason only
	/// after this call.
	/// </summary>
	private void CommitReposition(Vector3 destination, float commitSeconds)
	{
		_repositionReason = BlacksiteRepositionReason.None;
		_tooCloseFiringWalk = false;
		_repositionDestination = destination;
		_repositionCommittedUntil = Time.time + Mathf.Clamp(Vector3.Distance(_soldier.transform.position, destination) / 2f + commitSeconds, 1.1f, 5f);
		_nextCoverSearchAt = _repositionCommittedUntil + CoverSearchInterval;
		_soldier.Navigator.ApplyCombatApproachProfile(new BlacksiteApproachProfile(0.2f, 0.8f, Vector3.zero, requiresFacing: false, operatorLane: false));
		_soldier.SetCombatDestination(destination);
		RefreshFiringWalkSpeed();
	}

	/// <summary>
	/// Re-sends the committed destination while a move is active; false tells the caller there is
	/// nothing to reissue.
	/// </summary>
	internal bool ReissueCommittedMove()
	{
		if (!IsRepositionActive)
		{
			return false;
		}
		_soldier.SetCombatDestination(_repositionDestination);
		return true;
	}

	private void EndReposition()
	{
		_soldier.ReleaseCombatApproach();
		_repositionCommittedUntil = 0f;
		_repositionReason = BlacksiteRepositionReason.None;
		_tooCloseFiringWalk = false;
		RefreshFiringWalkSpeed();
	}

	/// <summary>
	/// Guarded by state because the timer and two animation events can all finish a reload. A
	/// refill uses one spare, tops up to 18 and clears the settle so aiming starts over.
	/// </summary>
	private void CompleteReload()
	{
		if (CurrentState == BlacksiteWeaponState.Reloading)
		{
			// No spare was left when the reload ends: back to Ready with the magazine unchanged.
			if (_reserveMagazines <= 0)
			{
				SetState(BlacksiteWeaponState.Ready);
				return;
			}
			_reserveMagazines--;
			SetMagazine(MagazineCapacity);
			SetState(BlacksiteWeaponState.Ready);
			_aimSettleUntil = 0f;
			_reloadStartedAt = 0f;
			_magazineReleased = false;
			_soldier.PresentMagazineStateNetworked(true);
		}
	}

	/// <summary>
	/// Snaps the row's predicted position to the navmesh within 3 m; if there is no mesh nearby the
	/// raw prediction is used.
	/// </summary>
	private static Vector3 SearchPoint(BlacksiteWorldRow row)
	{
		Vector3 predicted = row.PredictedPosition(Time.time);
		if (!NavMesh.SamplePosition(predicted, out var hit, 3f, -1))
		{
			return predicted;
		}
		return hit.position;
	}

	/// <summary>
	/// A seen target anchors on its feet, or on the aim point for the drone; an unseen one uses the
	/// search point. Zero means there is no anchor.
	/// </summary>
	private Vector3 ApproachAnchor(Vector3 targetPoint, bool visible)
	{
		if (visible)
		{
			return EngagementPoint(targetPoint);
		}
		if (!TryGetTargetRow(out var row))
		{
			return Vector3.zero;
		}
		return SearchPoint(row);
	}

	/// <summary>
	/// Applies only to outside ship guards on a mission with a ship; the deployment policy decides
	/// from whether the point is outside and its distance to the rendezvous.
	/// </summary>
	private bool OffGuardPost(Vector3 point, bool pointOutside)
	{
		if (!_soldier.isOutside || !_soldier.IsShipGuard || !_soldier.TryGetMission(out var mission) || mission.Objectives.Ship == null)
		{
			return false;
		}
		return !BlacksiteDeploymentPolicy.CanGuardPursue(pointOutside, Vector3.Distance(point, mission.Objectives.Ship.RendezvousPosition));
	}

	/// <summary>
	/// Returns true while the soldier is moving. approachBlocked is set only when no spot was found
	/// and the target is unseen or out of range.
	/// </summary>
	private bool UpdateTacticalMovement(Vector3 targetPoint, float distance, bool visible, out bool approachBlocked)
	{
		approachBlocked = false;
		if (CurrentState == BlacksiteWeaponState.GrenadeCommitted)
		{
			_soldier.HoldForCombatAction(0.2f);
			TraceMovement(_lastMovementReason, visible, distance, moving: false);
			return false;
		}
		// A withdrawal defence, or an attacker visible within 6 m, makes the soldier hold ground
		// and stop any move.
		if (DefensiveOnly || (visible && distance <= 6f && IsImmediateAttackerContact()))
		{
			EndReposition();
			_soldier.HoldForCombatAction(0.18f);
			TraceMovement(_lastMovementReason, visible, distance, moving: false);
			return false;
		}
		if (IsRepositionActive)
		{
			TraceMovement(_lastMovementReason, visible, distance, moving: true);
			return true;
		}
		// A commitment has just ended. If it ended by arrival before expiry, the cover search runs
		// at once; in either case strafing is delayed 1.2 s.
		if (_repositionCommittedUntil > 0f)
		{
			if (_repositionCommittedUntil > Time.time)
			{
				_nextCoverSearchAt = Time.time;
			}
			_nextStrafeAt = Time.time + 1.2f;
		}
		EndReposition();
		// The squadmate lane check runs only for a visible target more than 0.2 m away.
		Vector3 shotDirection = targetPoint - CombatShotOrigin;
		BlacksiteSoldierAI squadmate = ((visible && shotDirection.sqrMagnitude > 0.04f) ? SquadmateInLane(CombatShotOrigin, shotDirection.normalized, Mathf.Min(MaximumShotRange, shotDirection.magnitude)) : null);
		bool blocked = squadmate != null;
		bool peeking = visible && IsAllyAttachedTarget() && !_hasCaptorShot;
		if (!blocked)
		{
			_laneBlockedSince = float.NegativeInfinity;
		}
		else if (float.IsNegativeInfinity(_laneBlockedSince))
		{
			_laneBlockedSince = Time.time;
		}
		bool strafeDue = Time.time >= _nextStrafeAt;
		// The policy also gets the seconds the lane has been blocked, a fixed 0.7 while peeking at
		// a captor, the no-effect count and whether a strafe is due.
		BlacksiteRepositionReason reason = BlacksiteCombatPolicy.RepositionReason(distance, visible, peeking ? 0.7f : ((!blocked) ? 0f : (Time.time - _laneBlockedSince)), _roundsWithoutEffect, strafeDue);
		// A visible, clear, in-range target is never approached just for OutOfRange; the soldier
		// shoots instead.
		if (reason == BlacksiteRepositionReason.OutOfRange && visible && !blocked && !peeking && distance <= MaximumShotRange)
		{
			reason = BlacksiteRepositionReason.None;
		}
		if (reason == BlacksiteRepositionReason.None)
		{
			_soldier.HoldForCombatAction(0.18f);
			TraceMovement(reason, visible, distance, moving: false);
			return false;
		}
		// A strafe ignores the formation slot and the cover timer but needs a line of fire from
		// its destination.
		if (reason == BlacksiteRepositionReason.Strafe)
		{
			_nextStrafeAt = Time.time + 1.2f;
			if (TryFindCombatPosition(targetPoint, distance, requireLine: true, out var destination, useFormationSlot: false))
			{
				CommitReposition(destination, RepositionCommitSeconds);
				_repositionReason = reason;
				TraceMovement(reason, visible, distance, moving: true);
				return true;
			}
			_soldier.HoldForCombatAction(0.18f);
			TraceMovement(reason, visible, distance, moving: false);
			return false;
		}
		// All other reasons are throttled by the cover-search timer.
		if (Time.time < _nextCoverSearchAt)
		{
			_soldier.HoldForCombatAction(0.18f);
			TraceMovement(reason, visible, distance, moving: false);
			return false;
		}
		bool closeDistance = reason == BlacksiteRepositionReason.OutOfRange || reason == BlacksiteRepositionReason.LostSight || reason == BlacksiteRepositionReason.NoEffect || peeking;
		Vector3 searchAnchor = ApproachAnchor(targetPoint, visible);
		bool requireLineForApproach = reason == BlacksiteRepositionReason.LostSight || reason == BlacksiteRepositionReason.BlockedLane;
		bool coverFound = TryFindCombatPosition(targetPoint, distance, requireLineForApproach, out var coverDestination, useFormationSlot: true);
		// A flank is tried only if no cover spot was found and a settled squadmate blocks the
		// lane, and not while an ally is attached to the target.
		bool blockedByAlly = reason == BlacksiteRepositionReason.BlockedLane && squadmate != null && squadmate.IsSettledForInteraction && !IsAllyAttachedTarget();
		bool flankFound = !coverFound && blockedByAlly && TryFindFlankPosition(targetPoint, distance, out coverDestination);
		// The approach-point fallback is for closing reasons or peeking; when peeking, the
		// approach spot must also give a clear captor shot.
		if (coverFound || flankFound || (closeDistance && TryFindApproachPoint(searchAnchor, out coverDestination) && (!peeking || TryFindCaptorShot(coverDestination + (CombatShotOrigin - _soldier.transform.position), out var _))))
		{
			if (reason == BlacksiteRepositionReason.NoEffect)
			{
				_roundsWithoutEffect = 0;
			}
			if (!coverFound && BlacksiteDiagnostics.Enabled)
			{
				BlacksiteDiagnostics.Log("CombatMovement", $"member={_soldier.MemberIndex}, event={(flankFound ? "flank" : "approach")}, reason={reason}, visible={visible}, distance={distance:0.0}" + ", anchor=" + BlacksiteDiagnosticFormat.V(flankFound ? targetPoint : searchAnchor) + ", destination=" + BlacksiteDiagnosticFormat.V(coverDestination) + ".");
			}
			CommitReposition(coverDestination, RepositionCommitSeconds);
			_repositionReason = reason;
			TraceMovement(reason, visible, distance, moving: true);
			return true;
		}
		// Nowhere to go with an ally in the lane: the soldier tries switching to another visible
		// enemy it can shoot.
		if (blockedByAlly)
		{
			TrySwitchToClearLane();
		}
		// Visible and in range means wait a full cover interval before searching again; otherwise
		// the approach is reported blocked.
		if (visible && distance <= MaximumShotRange)
		{
			_nextCoverSearchAt = Time.time + CoverSearchInterval;
			_soldier.HoldForCombatAction(0.18f);
		}
		else
		{
			approachBlocked = true;
		}
		TraceMovement(reason, visible, distance, moving: false);
		return false;
	}

	/// <summary>
	/// Records the reason and whether the soldier is moving on every call; logs only with
	/// diagnostics on, on a change or at most once per second.
	/// </summary>
	private void TraceMovement(BlacksiteRepositionReason reason, bool visible, float distance, bool moving)
	{
		bool movementChanged = reason != _lastMovementReason || moving != _lastMovementMoving;
		_lastMovementReason = reason;
		_lastMovementMoving = moving;
		if (!BlacksiteDiagnostics.Enabled || (!movementChanged && !(Time.time >= _nextMovementTraceAt)))
		{
			return;
		}
		_nextMovementTraceAt = Time.time + MovementTraceSeconds;
		BlacksiteDiagnostics.Log("CombatMovement", $"member={_soldier.MemberIndex}, reason={reason}, visible={visible}, distance={distance:0.0}, state={CurrentState}" + $", moving={moving}, speed={_soldier.CombatPlanarSpeed:0.00}, moveGoal={(moving ? BlacksiteDiagnosticFormat.V(_repositionDestination) : "none")}.");
	}

	/// <summary>
	/// Spots near a live formation slot are preferred; if none qualifies, the search falls back to
	/// a centre placed relative to the target.
	/// </summary>
	private bool TryFindCombatPosition(Vector3 targetPoint, float distance, bool requireLine, out Vector3 best, bool useFormationSlot = true)
	{
		if (useFormationSlot && HasLiveFormationSlot && TryFindBoundedCombatPosition(targetPoint, _formationSlot, SlotSearchMaximumPathLength, requireLine, out best))
		{
			return true;
		}
		return TryFindBoundedCombatPosition(targetPoint, ResolveTargetRelativeCenter(targetPoint, distance), TacticalSearchMaximumPathLength, requireLine, out best);
	}

	/// <summary>
	/// Walks up to 4 m along a planned path toward the observed point. A partial path must end at
	/// least 1.5 m closer than the soldier is now. With corners 3 m then 5 m apart, the destination
	/// is 1 m past the second corner; a path shorter than 4 m ends at its last corner.
	/// </summary>
	private bool TryFindApproachPoint(Vector3 observed, out Vector3 destination)
	{
		destination = default(Vector3);
		Vector3 start = _soldier.transform.position;
		if (observed == Vector3.zero || !NavMesh.SamplePosition(observed, out var observedOnMesh, 3f, -1))
		{
			return false;
		}
		BlacksiteTraveller traveller = BlacksiteTraveller.Soldier(_soldier);
		BlacksiteRouteVerdict verdict = BlacksiteReachability.Walk(in traveller, start, observedOnMesh.position, _coverPath);
		if (!verdict.Planned)
		{
			return false;
		}
		int corners = ReadCoverCorners();
		if (corners < 2)
		{
			return false;
		}
		if (!verdict.Reachable && Vector3.Distance(_coverCorners[corners - 1], observedOnMesh.position) > Vector3.Distance(start, observedOnMesh.position) - 1.5f)
		{
			return false;
		}
		float travel = 4f;
		for (int i = 1; i < corners; i++)
		{
			float segment = Vector3.Distance(_coverCorners[i - 1], _coverCorners[i]);
			destination = Vector3.MoveTowards(_coverCorners[i - 1], _coverCorners[i], travel);
			if (segment >= travel)
			{
				break;
			}
			travel -= segment;
		}
		// The spot must be a real move, stay on post and pass the landing-geometry walk test.
		if (HorizontalDistance(start, destination) < MinimumRepositionDistance)
		{
			return false;
		}
		if (OffGuardPost(destination, _soldier.isOutside))
		{
			return false;
		}
		int collidersAndRooms = ((StartOfRound.Instance != null) ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : (-1));
		Vector3[] routePoints;
		string reason;
		return BlacksiteLandingGeometry.WalkRoute(_soldier.transform, start, destination, collidersAndRooms, out routePoints, out reason);
	}

	/// <summary>
	/// Shifts the search centre along the target-to-soldier line: 4.5 m further away when nearer
	/// than 4.5 m, 3.5 m closer when beyond 11 m, otherwise 0.8 m away. At 3 m, the centre lands
	/// about 7.5 m from the target.
	/// </summary>
	private Vector3 ResolveTargetRelativeCenter(Vector3 targetPoint, float distance)
	{
		Vector3 position = _soldier.transform.position;
		Vector3 outward = position - targetPoint;
		outward.y = 0f;
		if (outward.sqrMagnitude < 0.01f)
		{
			outward = -_soldier.transform.forward;
		}
		outward.Normalize();
		float desiredDistance = ((distance < MinimumEngagementDistance) ? 4.5f : ((distance > MaximumEngagementDistance) ? (-3.5f) : 0.8f));
		return position + outward * desiredDistance;
	}

	/// <summary>
	/// Tries seven candidates: the centre, then 2.4, 3.3 and 4.2 m to alternating sides. Each peeks
	/// 0.72 m to its own side, and the centre peeks right. Only a best score above -1 counts as
	/// found.
	/// </summary>
	private bool TryFindBoundedCombatPosition(Vector3 targetPoint, Vector3 center, float maximumPathLength, bool requireLine, out Vector3 best)
	{
		best = Vector3.zero;
		Vector3 position = _soldier.transform.position;
		Vector3 outward = center - targetPoint;
		outward.y = 0f;
		if (outward.sqrMagnitude < 0.01f)
		{
			outward = position - targetPoint;
			outward.y = 0f;
		}
		if (outward.sqrMagnitude < 0.01f)
		{
			outward = -_soldier.transform.forward;
		}
		outward.Normalize();
		Vector3 right = Vector3.Cross(Vector3.up, outward).normalized;
		float bestScore = float.NegativeInfinity;
		for (int i = 0; i < 7; i++)
		{
			Vector3 raw;
			if (i == 0)
			{
				raw = center;
			}
			else
			{
				float sign = ((i - 1) % 2 == 0) ? 1f : (-1f);
				float lateral = 2.4f + ((i - 1) / 2) * 0.9f;
				raw = center + right * sign * lateral;
			}
			ConsiderCombatPosition(raw, targetPoint, right * ((i == 0 || (i - 1) % 2 == 0) ? 0.72f : (-0.72f)), maximumPathLength, requireLine, ref best, ref bestScore);
		}
		return bestScore > -1f;
	}

	/// <summary>
	/// Tries six points around the target at the current distance clamped to 4.5-11 m, at ±45°,
	/// ±70° and ±95°. A point is skipped when another contact lies nearer to it than that radius;
	/// paths may be up to 12 m, and a line of fire is required.
	/// </summary>
	private bool TryFindFlankPosition(Vector3 targetPoint, float distance, out Vector3 best)
	{
		best = Vector3.zero;
		Vector3 toSoldier = _soldier.transform.position - targetPoint;
		toSoldier.y = 0f;
		if (toSoldier.sqrMagnitude < 0.01f)
		{
			toSoldier = -_soldier.transform.forward;
		}
		toSoldier.Normalize();
		float radius = Mathf.Clamp(distance, MinimumEngagementDistance, MaximumEngagementDistance);
		float bestScore = float.NegativeInfinity;
		for (int i = 0; i < FlankBearings.Length * 2; i++)
		{
			float side = ((i % 2 == 0) ? 1f : (-1f));
			Vector3 bearing = Quaternion.AngleAxis(side * FlankBearings[i / 2], Vector3.up) * toSoldier;
			Vector3 candidate = targetPoint + bearing * radius;
			if (!NearerOtherContact(candidate, radius))
			{
				ConsiderCombatPosition(candidate, targetPoint, Vector3.Cross(Vector3.up, bearing) * (side * 0.72f), 12f, requireLine: true, ref best, ref bestScore);
			}
		}
		return bestScore > -1f;
	}

	/// <summary>
	/// A candidate needs navmesh within 2.2 m, a move of at least 1.5 m, a guard-post fit, a
	/// reachable path within the length limit, a clear friendly lane and, if required, a line or a
	/// captor shot. Ties keep the earlier candidate.
	/// </summary>
	private void ConsiderCombatPosition(Vector3 raw, Vector3 targetPoint, Vector3 peekOffset, float maximumPathLength, bool requireLine, ref Vector3 best, ref float bestScore)
	{
		Vector3 position = _soldier.transform.position;
		if (!NavMesh.SamplePosition(raw, out var hit, 2.2f, -1))
		{
			return;
		}
		if (HorizontalDistance(hit.position, position) < MinimumRepositionDistance)
		{
			return;
		}
		if (OffGuardPost(hit.position, _soldier.isOutside))
		{
			return;
		}
		BlacksiteTraveller traveller = BlacksiteTraveller.Soldier(_soldier);
		if (!BlacksiteReachability.Walk(in traveller, position, hit.position, _coverPath).Reachable)
		{
			return;
		}
		float pathLength = CoverPathLength();
		if (!(pathLength > maximumPathLength))
		{
			float peekExposureScore = PeekCoverScore(hit.position + Vector3.up * 1.25f, targetPoint, peekOffset);
			float currentDistance = Vector3.Distance(hit.position, targetPoint);
			float desiredBandPenalty = ((currentDistance < MinimumEngagementDistance) ? ((MinimumEngagementDistance - currentDistance) * 3.5f) : ((currentDistance > MaximumEngagementDistance) ? ((currentDistance - MaximumEngagementDistance) * 3.5f) : 0f));
			// The shot origin at the candidate is the soldier's current bore offset carried over
			// to the new position.
			Vector3 candidateShotOrigin = hit.position + (CombatShotOrigin - position);
			Vector3 candidateShotDirection = targetPoint - candidateShotOrigin;
			if (candidateShotDirection.sqrMagnitude > 0.04f && IsFriendlyLaneBlocked(candidateShotOrigin, candidateShotDirection.normalized, Mathf.Min(MaximumShotRange, candidateShotDirection.magnitude)))
			{
				return;
			}
			if (requireLine && (IsAllyAttachedTarget() ? (!TryFindCaptorShot(candidateShotOrigin, out var _)) : IsWorldOccluded(candidateShotOrigin, targetPoint)))
			{
				return;
			}
			// The score is the peek cover score minus 0.22 per metre from an 8 m ideal, minus 3.5
			// per metre outside 4.5-11 m, minus 0.08 per metre of path. At 12 m with a 5 m path:
			// 0.88 + 3.5 + 0.4 = 4.78 below the peek score.
			float score = peekExposureScore - Mathf.Abs(currentDistance - 8f) * 0.22f - desiredBandPenalty - pathLength * 0.08f;
			if (!(score <= bestScore))
			{
				bestScore = score;
				best = hit.position;
			}
		}
	}

	/// <summary>
	/// Picks the nearest enemy within 16 m that this soldier sees, that isn't ally-carrying and
	/// that has a clear lane and no world cover. SelectTarget can still refuse the swap, so the log
	/// checks the result.
	/// </summary>
	private void TrySwitchToClearLane()
	{
		if (!_soldier.TryGetWorld(out var world))
		{
			return;
		}
		Vector3 shotOrigin = CombatShotOrigin;
		int slot = _soldier.PerceptionSlot;
		EnemyAI replacement = null;
		float replacementDistance = MaximumShotRange;
		IReadOnlyList<BlacksiteWorldRow> rows = world.Rows;
		for (int i = 0; i < rows.Count; i++)
		{
			BlacksiteWorldRow row = rows[i];
			if (!IsOtherCombatContact(row, out EnemyAI enemy) || !row.SeenByMember(slot) || _soldier.IsAllyAttachedContact(enemy))
			{
				continue;
			}
			Vector3 aimPoint = ResolveEnemyAimPoint(enemy);
			Vector3 delta = aimPoint - shotOrigin;
			float distance = delta.magnitude;
			if (!(distance >= replacementDistance) && !(distance < 0.2f) && !IsFriendlyLaneBlocked(shotOrigin, delta / distance, distance) && !IsWorldOccluded(shotOrigin, aimPoint))
			{
				replacement = enemy;
				replacementDistance = distance;
			}
		}
		if (!(replacement == null))
		{
			SelectTarget(null, replacement);
			if (BlacksiteDiagnostics.Enabled && _enemyTarget == replacement)
			{
				BlacksiteDiagnostics.Log("CombatMovement", $"member={_soldier.MemberIndex}, event=switch, reason=BlockedLane, target={BlacksiteDiagnosticFormat.Target(replacement)}, distance={replacementDistance:0.0}.");
			}
		}
	}

	private bool NearerOtherContact(Vector3 at, float range)
	{
		if (!_soldier.TryGetWorld(out var world))
		{
			return false;
		}
		IReadOnlyList<BlacksiteWorldRow> rows = world.Rows;
		for (int i = 0; i < rows.Count; i++)
		{
			if (IsOtherCombatContact(rows[i], out var _) && HorizontalDistance(rows[i].Position, at) < range)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The row must be a seen monster other than the current target that is valid, engageable and
	/// not refused by the adapter registry.
	/// </summary>
	private bool IsOtherCombatContact(BlacksiteWorldRow row, out EnemyAI enemy)
	{
		enemy = row.Subject as EnemyAI;
		if (row.Source == BlacksiteWorldSource.Saw && row.Class == BlacksiteWorldClass.Monster && enemy != null && enemy != _enemyTarget && IsValidEnemy(enemy) && _soldier.ContactEngageable(enemy))
		{
			return !BlacksiteThreatAdapterRegistry.EngagementRefusedFor(enemy);
		}
		return false;
	}

	private static float HorizontalDistance(Vector3 a, Vector3 b)
	{
		a.y = 0f;
		b.y = 0f;
		return Vector3.Distance(a, b);
	}

	/// <summary>
	/// A full buffer may mean corners were cut off, so the buffer doubles and the corners are
	/// re-read until the count is below its length.
	/// </summary>
	private int ReadCoverCorners()
	{
		int count = _coverPath.GetCornersNonAlloc(_coverCorners);
		while (count >= _coverCorners.Length)
		{
			_coverCorners = new Vector3[_coverCorners.Length * 2];
			count = _coverPath.GetCornersNonAlloc(_coverCorners);
		}
		return count;
	}

	private float CoverPathLength()
	{
		int count = ReadCoverCorners();
		float length = 0f;
		for (int i = 1; i < count; i++)
		{
			length += Vector3.Distance(_coverCorners[i - 1], _coverCorners[i]);
		}
		return length;
	}

	/// <summary>
	/// Scores a spot from two tests: whether world geometry covers the body point from the target,
	/// and whether the peek point has a clear line to it.
	/// </summary>
	internal static float PeekCoverScore(Vector3 bodyPoint, Vector3 targetPoint, Vector3 peekOffset)
	{
		return BlacksiteCombatPolicy.PeekCoverScore(IsWorldOccluded(bodyPoint, targetPoint), !IsWorldOccluded(bodyPoint + peekOffset, targetPoint));
	}

	/// <summary>
	/// Only solid layers count and triggers are ignored; points under 0.1 m apart count as
	/// unoccluded, and all layers are used when StartOfRound is absent.
	/// </summary>
	private static bool IsWorldOccluded(Vector3 origin, Vector3 target)
	{
		Vector3 delta = target - origin;
		if (delta.sqrMagnitude < 0.01f)
		{
			return false;
		}
		StartOfRound instance = StartOfRound.Instance;
		int solidMask = ((instance != null) ? instance.collidersAndRoomMaskAndDefault : (-1));
		BlacksiteHitchTracer.CountPhysicsQuery();
		return Physics.Raycast(origin, delta.normalized, delta.magnitude, solidMask, QueryTriggerInteraction.Ignore);
	}

	/// <summary>
	/// Clears burst, settle and reload progress but leaves the state alone; every caller sets the
	/// next state itself.
	/// </summary>
	private void CancelCommittedAction()
	{
		_shotsRemaining = 0;
		_burstSize = 0;
		_aimSettleUntil = 0f;
		_reloadStartedAt = 0f;
		_magazineReleased = false;
		_soldier.PresentMagazineStateNetworked(true);
	}

	internal bool HasValidTarget()
	{
		if (!IsValidPlayer(_playerTarget) && !IsValidEnemy(_enemyTarget))
		{
			return HasLiveDroneTarget;
		}
		return true;
	}

	internal bool RevalidateDefensiveWindow(Vector3 soldierPosition, float maxRange)
	{
		if (!HasValidTarget())
		{
			return false;
		}
		Vector3 aimPoint = GetCurrentAimPoint();
		if (aimPoint == Vector3.zero)
		{
			return false;
		}
		if (Vector3.Distance(soldierPosition, aimPoint) > maxRange)
		{
			return false;
		}
		return _soldier.HasCombatLineOfSight(aimPoint, _playerTarget, _enemyTarget);
	}

	/// <summary>
	/// Tries the live player, then the enemy (captor shot, capture anchor, aim point), then the
	/// drone, then the remembered row; Vector3.zero means nothing to aim at.
	/// </summary>
	internal Vector3 GetCurrentAimPoint()
	{
		if (IsValidPlayer(_playerTarget))
		{
			return _soldier.GetCombatAimPoint(_playerTarget);
		}
		if (IsValidEnemy(_enemyTarget))
		{
			if (_hasCaptorShot && IsAllyAttachedTarget())
			{
				return _enemyTarget.transform.position + _captorShotOffset;
			}
			if (BlacksiteVanillaMonsters.TryGetCaptureAnchor(_enemyTarget, out var socket))
			{
				return socket;
			}
			return ResolveEnemyAimPoint(_enemyTarget);
		}
		if (HasLiveDroneTarget && BlacksiteCourierDroneBridge.TryGetAimPoint(out var point))
		{
			return point;
		}
		if (!TryGetTargetRow(out var row))
		{
			return Vector3.zero;
		}
		return RememberedAimPoint(row);
	}

	/// <summary>
	/// Non-drone rows aim 1.2 m above the recorded position; drone rows use the position itself.
	/// </summary>
	private static Vector3 RememberedAimPoint(BlacksiteWorldRow row)
	{
		if (row.Class != BlacksiteWorldClass.Drone)
		{
			return row.Position + Vector3.up * 1.2f;
		}
		return row.Position;
	}

	/// <summary>
	/// Uses the eye when it is within 1.8 m of the 1.1 m chest point; otherwise half the eye
	/// height, capped at 2 m. A 5 m eye height gives 2.5, capped to 2.
	/// </summary>
	private static Vector3 ResolveEnemyAimPoint(EnemyAI enemy)
	{
		Vector3 feet = enemy.transform.position;
		Vector3 lowAim = feet + Vector3.up * 1.1f;
		if (enemy.eye == null)
		{
			return lowAim;
		}
		Vector3 eye = enemy.eye.position;
		if (Vector3.Distance(eye, lowAim) <= 1.8f)
		{
			return eye;
		}
		float eyeHeight = Mathf.Max(0f, eye.y - feet.y);
		return feet + Vector3.up * Mathf.Min(eyeHeight * 0.5f, EnemyAimCeiling);
	}

	/// <summary>
	/// Range is measured to the target's feet; the drone or a remembered row uses the aim point
	/// itself.
	/// </summary>
	private Vector3 EngagementPoint(Vector3 aimPoint)
	{
		if (IsValidPlayer(_playerTarget))
		{
			return _playerTarget.transform.position;
		}
		if (IsValidEnemy(_enemyTarget))
		{
			return _enemyTarget.transform.position;
		}
		return aimPoint;
	}

	internal bool TryGetAimPoint(out Vector3 point)
	{
		point = Vector3.zero;
		if (!HasCombatIntent)
		{
			return false;
		}
		point = GetCurrentAimPoint();
		return point != Vector3.zero;
	}

	/// <summary>
	/// ReleaseEngagement drops the live target and stickiness. ClearTarget also forgets the last
	/// player, the no-effect count and the acquisition, which removes the remembered row.
	/// </summary>
	private void ReleaseEngagement()
	{
		if (_soldier.UsesBaton)
		{
			_soldier.ReleaseBatonApproach();
		}
		_swingDeferredPlayer = null;
		_swingDeferredEnemy = null;
		_playerTarget = null;
		_enemyTarget = null;
		_droneTarget = false;
		_targetStickyUntil = 0f;
		_aimSettleUntil = 0f;
		_hasCaptorShot = false;
	}

	private void ClearTarget()
	{
		ReleaseEngagement();
		_lastPlayerContact = null;
		_roundsWithoutEffect = 0;
		ResetAcquisitionRamp();
	}

	/// <summary>
	/// Prefers the collision detector's main script and otherwise searches parents for an EnemyAI.
	/// </summary>
	private static EnemyAI ResolveEnemy(Collider collider)
	{
		if (collider == null)
		{
			return null;
		}
		EnemyAICollisionDetect detector = collider.GetComponent<EnemyAICollisionDetect>();
		if (detector != null && detector.mainScript != null)
		{
			return detector.mainScript;
		}
		return collider.GetComponentInParent<EnemyAI>();
	}

	private bool IsValidPlayer(PlayerControllerB player)
	{
		return _soldier.IsPlayerCombatEligible(player);
	}

	/// <summary>
	/// True during the 3 s window for a tracked player or enemy attacker, or during the drone
	/// window while the drone is targeted.
	/// </summary>
	private bool IsImmediateAttackerContact()
	{
		if (!(Time.time <= _immediateAttackerUntil) || !(_immediateAttacker != null || _immediatePlayerAttacker != null))
		{
			if (_droneTarget)
			{
				return Time.time <= _immediateDroneAttackerUntil;
			}
			return false;
		}
		return true;
	}

	internal bool IsImmediateAttacker(EnemyAI enemy)
	{
		if (enemy != null && enemy == _immediateAttacker)
		{
			return Time.time <= _immediateAttackerUntil;
		}
		return false;
	}

	/// <summary>
	/// Within 2.04 m is melee reach and within 12 m is threat radius; an expired window or an
	/// ineligible attacker gives None.
	/// </summary>
	internal BlacksiteThreatProximity ImmediatePlayerAttackerProximity
	{
		get
		{
			if (Time.time > _immediateAttackerUntil || !IsValidPlayer(_immediatePlayerAttacker))
			{
				return BlacksiteThreatProximity.None;
			}
			float distance = Vector3.Distance(_soldier.transform.position, _immediatePlayerAttacker.transform.position);
			if (!(distance <= 2.04f))
			{
				if (!(distance <= 12f))
				{
					return BlacksiteThreatProximity.None;
				}
				return BlacksiteThreatProximity.ThreatRadius;
			}
			return BlacksiteThreatProximity.MeleeReach;
		}
	}

	/// <summary>
	/// Other soldiers and this soldier are never valid enemies, and an inactive game object isn't
	/// either.
	/// </summary>
	private bool IsValidEnemy(EnemyAI enemy)
	{
		if (BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, _soldier) && !(enemy == _soldier) && !(enemy is BlacksiteSoldierAI) && enemy.gameObject != null)
		{
			return enemy.gameObject.activeInHierarchy;
		}
		return false;
	}

	private bool IsValidDrone()
	{
		if (!_soldier.UsesBaton)
		{
			return BlacksiteCourierDroneBridge.IsTargetable();
		}
		return false;
	}

	private BlacksiteWeaponState CurrentState => _soldier.WeaponSnapshot.State;

	private int Magazine => _soldier.WeaponSnapshot.Magazine;

	/// <summary>
	/// Unchanged state is a no-op, so the sequence rises only on real transitions. Entering Ready
	/// from anything but Disabled asks the soldier for a new decision.
	/// </summary>
	private void SetState(BlacksiteWeaponState state)
	{
		BlacksiteWeaponSnapshot snapshot = _soldier.WeaponSnapshot;
		if (snapshot.State == state)
		{
			return;
		}
		Vector3 aimPoint = GetCurrentAimPoint();
		if (BlacksiteDiagnostics.AllowLine())
		{
			string target = ((object)_playerTarget != null) ? _playerTarget.actualClientId.ToString() : ((_enemyTarget != null) ? _enemyTarget.NetworkObjectId.ToString() : (_droneTarget ? "drone" : "memory"));
			BlacksiteDiagnostics.Log("WeaponState", $"member={_soldier.MemberIndex}, from={snapshot.State}, to={state}, magazine={snapshot.Magazine}, target={target}, point={aimPoint}.");
		}
		BlacksiteWeaponState previousState = snapshot.State;
		snapshot.State = state;
		snapshot.Sequence++;
		_soldier.SetWeaponSnapshotServer(snapshot);
		RefreshFiringWalkSpeed();
		if (state == BlacksiteWeaponState.Ready && previousState != BlacksiteWeaponState.Disabled)
		{
			_soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
		}
	}

	/// <summary>
	/// The value is clamped to 0-18 before the byte cast, so it can't wrap.
	/// </summary>
	private void SetMagazine(int magazine)
	{
		BlacksiteWeaponSnapshot snapshot = _soldier.WeaponSnapshot;
		snapshot.Magazine = (byte)Mathf.Clamp(magazine, 0, MagazineCapacity);
		snapshot.Sequence++;
		_soldier.SetWeaponSnapshotServer(snapshot);
	}
}
