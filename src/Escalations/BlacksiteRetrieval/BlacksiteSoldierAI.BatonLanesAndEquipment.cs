/*
 * Chooses where a baton soldier stands to strike a target and presents either the baton or the
 * rifle on the soldier's rig. The approach code walks candidate points on a circle around the
 * target, testing each for ground, bodies, squadmate claims and a complete path. It then records a
 * claim in the shared claim table and hands the point to the navigator. The equipment code
 * attaches the baton once, then swaps animator controllers and avatars as ladders, ropes and jumps
 * require. Each frame the presentation code picks a socket, effects and clip from the replicated
 * baton phase and its server start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    // One of the contact tangents around the target. A stable formation angle spreads
    // the squad around it. Each lane must have supporting navigation, be free of bodies,
    // not be claimed by a squadmate and be reachable by a complete path.
    private BlacksiteFireReadiness CloseOnBatonTarget(Vector3 target, Vector3 flat, string cause = null)
    {
        // A flat offset of 0.05 or less (squared 0.0025) gives no usable direction, so the
        // soldier's forward is used. The lanes fan out on the opposite side of flat.
        var away = flat.sqrMagnitude > 0.0025f ? -flat.normalized : transform.forward;
        // The circle is centred on the target's x and z but sits at the stored lane floor height,
        // so samples are taken at a consistent level.
        var ring = new Vector3(target.x, _batonLaneFloor, target.z);
        var radius = BlacksiteEngagementGeometry.LaneRadius(
            _batonContactProfile,
            Vector3.ProjectOnPlane(target - transform.position, Vector3.up).magnitude);
        // Member indexes 0, 1 and 2 start at -60, 0 and +60 degrees plus the current rotation
        // times 60. Soldiers with neighbouring indexes therefore try different lanes first.
        var start = (MemberIndex % 3 - 1 + _batonLaneRotation) * 60f;
        var mask = PhysicalOccupancyMask;
        var missingNavigation = 0;
        var occupied = 0;
        var firstOccupiedBearing = float.NaN;
        for (var i = 0; i < BatonLaneSteps.Length; i++)
        {
            // BatonLaneSteps holds offsets in 60-degree units added to the member's base angle.
            // With start 60 and a step of -1, the bearing is 0.
            var bearing = start + BatonLaneSteps[i] * 60f;
            // The away direction is turned by the bearing about the vertical axis and pushed out
            // to the lane radius from the circle's centre.
            var rayEnd = ring + Quaternion.Euler(0f, bearing, 0f) * away * radius;
            // The 1-unit search finds the nearest navmesh point. Its position becomes the goal if
            // the later checks pass.
            if (!NavMesh.SamplePosition(rayEnd, out var navigationHit, 1f, NavMesh.AllAreas))
            {
                _batonBlocked = $"no navigation under lane {bearing:0}";
                missingNavigation++;
                continue;
            }
            // The second, tighter 0.45 search rejects lane points that only snapped onto the
            // navmesh from some distance away.
            if (!NavMesh.SamplePosition(rayEnd, out _, 0.45f, NavMesh.AllAreas))
            {
                _batonBlocked = $"lane {bearing:0} is off supporting ground";
                missingNavigation++;
                continue;
            }
            if (!BlacksitePhysicalStep.CanOccupy(transform, navigationHit.position, mask, out var collider))
            {
                _batonBlocked = $"lane {bearing:0} blocked by {(collider != null ? collider.name : "unnamed collider")}";
                occupied++;
                // Only the first blocked bearing is kept. It is the one walked inward later if no
                // lane succeeds.
                if (float.IsNaN(firstOccupiedBearing))
                {
                    firstOccupiedBearing = bearing;
                }
                continue;
            }
            if (IsBatonLaneTaken(navigationHit.position))
            {
                _batonBlocked = $"lane {bearing:0} held by a squadmate";
                occupied++;
                if (float.IsNaN(firstOccupiedBearing))
                {
                    firstOccupiedBearing = bearing;
                }
                continue;
            }
            // Navigation correctly refuses a compatible-looking terrace separated by a
            // drop or a wall. Try another real contact tangent instead of publishing it.
            var path = BlacksiteTraveller.Soldier(this);
            // Each candidate's path is written into _batonPath. A partial path counts as blocked,
            // like a body or a claim.
            if (!BlacksiteReachability.Walk(in path, transform.position, navigationHit.position, _batonPath).Reachable)
            {
                _batonBlocked = $"no complete path to lane {bearing:0}";
                occupied++;
                if (float.IsNaN(firstOccupiedBearing))
                {
                    firstOccupiedBearing = bearing;
                }
                continue;
            }
            _batonBlocked = cause ?? "none";
            // Success resets the rotation, so the next search starts again from this member's base
            // angle.
            _batonLaneRotation = 0;
            _batonApproachGoal = navigationHit.position;
            _hasBatonApproachGoal = true;
            // Claiming the point lets squadmates' IsBatonLaneTaken checks treat it as occupied.
            BatonLaneClaims[this] = navigationHit.position;
            Navigator.ApplyCombatApproachProfile(new BlacksiteApproachProfile(
                0.15f,
                BlacksiteEngagementGeometry.MaxReach(_batonContactProfile),
                target,
                requiresFacing: true,
                operatorLane: false));
            Navigator.SetMeleeApproachDestination(navigationHit.position);
            return BlacksiteFireReadiness.Repositioning;
        }
        // Only missing ground was found, with no bodies, claims or unreachable lanes. The circle
        // itself is unusable, so the last lane reason is kept inside the message.
        if (missingNavigation > 0 && occupied == 0)
        {
            _batonBlocked = $"no supporting ground on the contact's circle: {_batonBlocked}";
            return BlacksiteFireReadiness.ApproachBlocked;
        }
        // The circle centre must also be on the navmesh and reachable before any fallback is
        // tried. Otherwise the approach is reported blocked.
        var centerOk = NavMesh.SamplePosition(ring, out var center, VanillaDoorOpenSpeedMultiplier, NavMesh.AllAreas);
        if (centerOk)
        {
            var online = BlacksiteTraveller.Soldier(this);
            centerOk = BlacksiteReachability.Walk(in online, transform.position, center.position, _batonPath).Reachable;
        }
        if (!centerOk)
        {
            return BlacksiteFireReadiness.ApproachBlocked;
        }
        // Occupied tangents: walk the same contact bearing inward first.
        if (!float.IsNaN(firstOccupiedBearing)
            && Vector3.ProjectOnPlane(target - transform.position, Vector3.up).magnitude > MeleeLaneHoldRange
            && TryApproachOnLaneBearing(ring, target, away, firstOccupiedBearing, mask))
        {
            return BlacksiteFireReadiness.Repositioning;
        }

        // Advancing the rotation shifts the next call's starting bearings by 60 degrees. It wraps
        // at the number of lane steps.
        _batonLaneRotation = (_batonLaneRotation + 1) % BatonLaneSteps.Length;
        _hasBatonApproachGoal = false;
        // Dropping the claim and goal while holding frees the spot for squadmates.
        BatonLaneClaims.Remove(this);
        HoldForCombatAction(0.15f);
        return BlacksiteFireReadiness.HoldingLane;
    }


    /// <summary>
    /// Walks one occupied bearing inward to a point MeleeLaneHoldRange from the circle's centre. It
    /// applies the same ground, body, claim and path checks as the lane search. On success it
    /// claims that point and starts the navigator toward it with a fixed reach of 2.04.
    /// </summary>
    private bool TryApproachOnLaneBearing(Vector3 ring, Vector3 contact, Vector3 away, float bearing, int mask)
    {
        var rayEnd = ring + Quaternion.Euler(0f, bearing, 0f) * away * MeleeLaneHoldRange;
        if (!NavMesh.SamplePosition(rayEnd, out var navigationHit, 1f, NavMesh.AllAreas)
            || !NavMesh.SamplePosition(rayEnd, out _, 0.45f, NavMesh.AllAreas))
        {
            _batonBlocked = $"no supporting ground on the approach to lane {bearing:0}";
            return false;
        }
        if (!BlacksitePhysicalStep.CanOccupy(transform, navigationHit.position, mask, null) || IsBatonLaneTaken(navigationHit.position))
        {
            _batonBlocked = $"no approach to lane {bearing:0}";
            return false;
        }
        var inward = BlacksiteTraveller.Soldier(this);
        if (!BlacksiteReachability.Walk(in inward, transform.position, navigationHit.position, _batonPath).Reachable)
        {
            _batonBlocked = $"no approach to lane {bearing:0}";
            return false;
        }
        // The inward point must be strictly closer to the circle's centre than the soldier already
        // is. Moving there must shorten the distance, or it is refused.
        if (Vector3.Distance(navigationHit.position, ring) >= Vector3.Distance(transform.position, ring))
        {
            // Not progress toward the lane.
            _batonBlocked = $"approach to lane {bearing:0} is no closer";
            return false;
        }

        _batonBlocked = $"closing on lane {bearing:0} at {MeleeLaneHoldRange:0.00}";
        _batonApproachGoal = navigationHit.position;
        _hasBatonApproachGoal = true;
        BatonLaneClaims[this] = navigationHit.position;
        Navigator.ApplyCombatApproachProfile(new BlacksiteApproachProfile(
            0.15f,
            2.04f,
            contact,
            requiresFacing: true,
            operatorLane: false));
        Navigator.SetMeleeApproachDestination(navigationHit.position);
        return true;
    }


    /// <summary>
    /// A point counts as taken when any other living soldier's claim, or that soldier's body, lies
    /// within 0.95 of it. Squad members found through the director are also checked by position,
    /// including those that never claimed.
    /// </summary>
    private bool IsBatonLaneTaken(Vector3 point)
    {
        const float occupiedPersonalSpace = 0.95f;
        var taken = false;
        BatonClaimScratch.Clear();
        foreach (var claim in BatonLaneClaims)
        {
            var soldier = claim.Key;
            // Claims by destroyed or dead soldiers are gathered here and removed after the loop.
            // Changing the table during the foreach would break its enumeration.
            if (soldier == null || soldier.isEnemyDead)
            {
                BatonClaimScratch.Add(soldier);
                continue;
            }
            if (soldier == this)
            {
                continue;
            }
            if (Vector3.Distance(claim.Value, point) < occupiedPersonalSpace
                || Vector3.Distance(soldier.transform.position, point) < occupiedPersonalSpace)
            {
                taken = true;
            }
        }
        for (var i = 0; i < BatonClaimScratch.Count; i++)
        {
            BatonLaneClaims.Remove(BatonClaimScratch[i]);
        }
        // Without a squad director only the claim table is consulted. A point already found taken
        // skips the extra scan.
        if (taken || !TryGetSquadDirector(out var director))
        {
            return taken;
        }
        director.CollectLivingMembers(BatonPeerScratch);
        for (var i = 0; i < BatonPeerScratch.Count; i++)
        {
            var soldier = BatonPeerScratch[i];
            if (soldier != null && soldier != this && Vector3.Distance(soldier.transform.position, point) < occupiedPersonalSpace)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A baton soldier gets the baton rig. Other soldiers try to attach their hosted weapon.
    /// </summary>
    private void BindEquipment()
    {
        using var _ = new MoonContractTimingScope("Soldier.Equipment.Bind");
        if (UsesBaton)
        {
            EnsureBatonEquipment();
            return;
        }
        TryAttachHostedWeapon();
    }

    /// <summary>
    /// True while a baton soldier is in a ladder climb that is neither rope nor jump. The ladder
    /// clips live on the rifle controller, so the controller is swapped back for it.
    /// </summary>
    private bool BatonOnRifleLadder =>
        !isEnemyDead
        && !ReplicatedDead
        && _climbingPose
        && !BlacksiteTraversalPresentation.IsRope(TraversalKind)
        && !BlacksiteTraversalPresentation.IsJump(TraversalKind)
        && BlacksiteTraversalPresentation.OnLadder(LadderPhase);

    /// <summary>
    /// Returns false until the rig and animator exist, and whenever baton assets or bones are
    /// missing. Leaving _batonAnimator null lets a later call retry the attachment.
    /// </summary>
    private bool EnsureBatonEquipment()
    {
        if (!_initialized || _rigBinding == null || _animator == null)
        {
            return false;
        }
        if (_batonAnimator == null)
        {
            using var __ = new MoonContractTimingScope("Soldier.Equipment.BatonAttach");
            _batonAnimator = BlacksiteEquipmentAssets.Load<RuntimeAnimatorController>("BlacksiteBatonRuntime", true);
            _equipmentAvatar = BlacksiteEquipmentAssets.Load<Avatar>("BlacksiteBatonAvatar", true);
            var visual = BlacksiteEquipmentAssets.Load<GameObject>("BlacksiteBaton_Visual", true);
            var holster = BlacksiteEquipmentAssets.Load<GameObject>("BlacksiteBaton_Holster", true);
            if (_batonAnimator == null || _equipmentAvatar == null || visual == null || holster == null)
            {
                // The missing-asset report is logged once per soldier, although every call retries
                // the load.
                if (!_batonMissingReported)
                {
                    _batonMissingReported = true;
                    BlacksiteDiagnostics.Log("Equipment", $"Required baton assets missing; member={MemberIndex}");
                }
                _batonAnimator = null;
                return false;
            }
            // The rifle controller and avatar are saved before any swap, so the ladder branch
            // below can switch back to them.
            _rifleAnimator = _animator.runtimeAnimatorController;
            _rifleAvatar = _animator.avatar;
            var bodies = _animator.GetComponentsInChildren<Transform>(true);
            var hand = bodies.FirstOrDefault(t => t.name == "hand_R");
            var hipBone = bodies.FirstOrDefault(t => t.name == "spine_001");
            if (hand == null || hipBone == null)
            {
                _batonAnimator = null;
                return false;
            }

            // The hand and hip sockets are child objects at fixed local poses on the named bones.
            // The model moves between them later by reparenting.
            _batonHand = Socket(hand, "BatonHandSocket", new Vector3(0f, 0.08800016f, -0.02899902f), new Quaternion(0f, 0f, -0.7071068f, 0.7071068f));
            _batonHip = Socket(hipBone, "BatonHipSocket", new Vector3(0.1810019f, -0.0622911f, -0.2323463f), new Quaternion(-0.1511807f, -0.11140054f, 0.23799461f, 0.9529391f));
            using (new MoonContractTimingScope("Soldier.Equipment.BatonInstantiate"))
            {
                // The baton starts on the hip socket, holstered, with its local transform reset so
                // it sits exactly on the socket.
                _batonModel = UnityEngine.Object.Instantiate(visual, _batonHip, false);
            }
            _batonModel.transform.localPosition = Vector3.zero;
            _batonModel.transform.localRotation = Quaternion.identity;
            _batonModel.transform.localScale = Vector3.one;
            _batonEffects = _batonModel.AddComponent<BlacksiteBatonEffects>();
            using (new MoonContractTimingScope("Soldier.Equipment.HolsterInstantiate"))
            {
                _batonHolster = UnityEngine.Object.Instantiate(holster, _batonHip, false);
            }
            _batonHolster.transform.localPosition = Vector3.zero;
            _batonHolster.transform.localRotation = Quaternion.identity;
            _batonHolster.transform.localScale = Vector3.one;

            // The baton and holster are visual only; disable their colliders.
            foreach (var collider in _batonModel.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            foreach (var collider in _batonHolster.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            // Once the baton is attached, the rifle visual is destroyed and every renderer under
            // the weapon root is hidden.
            _weaponVisual?.Destroy();
            if (_rigBinding.WeaponRoot != null)
            {
                foreach (var renderer in _rigBinding.WeaponRoot.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = false;
                }
            }
        }
        var onLadder = BatonOnRifleLadder;
        // The controller is chosen again on every call. Climbing a ladder selects the rifle
        // controller, and anything else selects the baton controller.
        var controller = onLadder ? _rifleAnimator : _batonAnimator;
        if (_animator.runtimeAnimatorController != controller)
        {
            SwitchEquipmentController(onLadder ? _rifleAvatar : _equipmentAvatar, controller);
            // Clearing the cached clip name makes the next presentation pass replay its clip on
            // the new controller.
            _batonAnimation = null;
            if (onLadder)
            {
                _aimPose?.ReleaseLayers();
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the per-frame visuals. Rifle soldiers get rifle renderer visibility and borrowed
    /// traversal clips. Baton soldiers get socket placement, effects, sound cues and clip selection
    /// driven by the replicated baton state.
    /// </summary>
    private void UpdateEquipmentPresentation()
    {
        if (IsConverted || !_initialized || _rigBinding == null || _animator == null)
        {
            return;
        }
        if (!UsesBaton)
        {
            if (!HeldStill)
            {
                ApplyGuardTraversalAnimation();
                UpdateCarryAnimation();
            }
            var carry = CarryLayerHoldsHands;
            // The raised-carry flag is only set here. Once carry has happened, the rifle stays
            // hidden until the aim pose's carry layer weight has faded to 0.001 or below.
            _carryLayerRaised |= carry;
            var holdsRifle = GuardTraversalActiveUnswapped && !ReplicatedStunned
                && BlacksiteLifecycle.HoldsWeapon(EffectiveLifecycle) && !HasOccupiedCargoHands;
            // The rifle shows when the soldier owns the hands with no borrowed traversal, or holds
            // the weapon during an unswapped traversal, and nothing is being carried.
            var rifleVisible = (CurrentHandOwner == 0 && !_guardTraversalActive || holdsRifle)
                && !carry
                && (!_carryLayerRaised || _aimPose == null || _aimPose.CarryLayerWeight <= 0.001f);
            var weaponRoot = _rigBinding.WeaponRoot;
            if (weaponRoot != null)
            {
                CollectRifleRenderers(weaponRoot);
                foreach (var entry in _rifleRenderers)
                {
                    if (entry.Key != null)
                    {
                        // Each renderer returns to the enabled state recorded when it was first
                        // seen, so renderers that start disabled stay hidden.
                        entry.Key.enabled = rifleVisible && entry.Value;
                    }
                }
            }
            if (_weaponVisual?.Model != null)
            {
                _weaponVisual.Model.SetActive(rifleVisible);
            }
            return;
        }
        if (!EnsureBatonEquipment())
        {
            return;
        }
        if (!HeldStill)
        {
            UpdateCarryAnimation();
        }
        if (_animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
        {
            // Always animating keeps the animator updating when the soldier is off-screen, so
            // socket and clip timing stay current.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        if (IsServerAuthority() && HandsUnavailable)
        {
            // Only the server changes the replicated phase. Clients follow it through _baton.
            SetBatonPhase(BlacksiteBatonPhase.Stowed);
        }
        var state = _baton.Value;
        // Elapsed time is measured from the phase's start on the server clock, so every peer
        // places the baton and clip at the same point.
        var elapsed = (float)(GetServerTime() - state.Started);
        var socket = !HandsUnavailable && BlacksiteBatonPolicy.InHand(state.Phase, elapsed) ? _batonHand : _batonHip;
        if (_batonModel.transform.parent != socket)
        {
            _batonModel.transform.SetParent(socket, false);
            _batonModel.transform.localPosition = Vector3.zero;
            _batonModel.transform.localRotation = Quaternion.identity;
        }
        _batonModel.SetActive(!isEnemyDead && !ReplicatedDead && !BlacksiteLifecycle.Hides(EffectiveLifecycle));
        // The second argument is true only during the first 1.8 seconds of the current phase.
        _batonEffects.Power(!HandsUnavailable && BlacksiteBatonPolicy.Powered(state.Phase, elapsed), elapsed < 1.8f);
        // A changed sequence number marks a new phase entry. Cues fire only on that edge and
        // within 0.3 seconds of the phase start.
        var edge = state.Sequence != _presentedBatonSequence;
        if (edge && state.Phase == BlacksiteBatonPhase.Swing && elapsed < 0.3f)
        {
            _batonEffects.Cue("Swing");
        }
        // Draw and stow run on the server's clock; a client that observes them late
        // cues once rather than firing a fresh burst each frame of the clip.
        if (edge && state.Phase == BlacksiteBatonPhase.Drawing && elapsed < 0.3f)
        {
            _batonEffects.Cue(ContractAssetLoader.BlacksiteBatonEquipClip);
        }
        if (edge && state.Phase == BlacksiteBatonPhase.Stowing && elapsed < 0.3f)
        {
            _batonEffects.Cue(ContractAssetLoader.BlacksiteBatonStowClip);
        }
        _presentedBatonSequence = state.Sequence;
        // On the rifle ladder controller, the ladder state and climb rate drive the animator, and
        // baton clip selection is skipped.
        if (_animator.runtimeAnimatorController == _rifleAnimator && !HeldStill)
        {
            WriteLadderClimbRate();
            DriveRifleLadderState();
            _animator.speed = 1f;
            return;
        }
        var traversal = !isEnemyDead && !ReplicatedDead && (_climbingPose || _jumpingPose)
            ? ResolveBatonTraversalState()
            : null;
        // Priority order: death, then held still, then a non-idle traversal clip, then hit
        // reaction, then idle traversal, then hands unavailable, then the baton phase.
        string animation;
        if (isEnemyDead || ReplicatedDead)
        {
            animation = "BatonDead";
        }
        else if (HeldStill)
        {
            animation = "StandingPatrol";
        }
        else if (traversal != null && traversal != "StandingPatrol")
        {
            animation = traversal;
        }
        else if (_monsterCaptured || _spawnState.Value.IsStunned || Time.time < _batonHitUntil && !BatonCommitted)
        {
            animation = "BatonHit";
        }
        else if (traversal != null)
        {
            animation = traversal;
        }
        else if (HandsUnavailable)
        {
            animation = "StandingPatrol";
        }
        else
        {
            animation = state.Phase switch
            {
                BlacksiteBatonPhase.Swing => "BatonAttack" + state.Swing.ToString(),
                BlacksiteBatonPhase.Drawing => "BatonDraw",
                BlacksiteBatonPhase.Stowing => "BatonStow",
                BlacksiteBatonPhase.Ready => "BatonReady",
                _ => "StandingPatrol"
            };
        }
        _animator.speed = ResolveBatonAnimatorSpeed(animation);
        // A clip is replayed when the chosen name changes, when a new swing sequence arrives, or
        // when a new hit is recorded during the hit clip.
        if (_batonAnimation != animation
            || (edge && state.Phase == BlacksiteBatonPhase.Swing)
            || (animation == "BatonHit" && _batonHitSequence != _presentedBatonHitSequence))
        {
            _batonAnimation = animation;
            _presentedBatonHitSequence = _batonHitSequence;
            var swinging = state.Phase == BlacksiteBatonPhase.Swing;
            var cycle = swinging
                ? BlacksiteBatonPolicy.ClipSeconds(state.Swing)
                : state.Phase == BlacksiteBatonPhase.Drawing ? 1.233333f : 1.7f;
            // Swing clips run at 1.25 speed, so elapsed seconds are scaled to clip time. A 1.0 s
            // swing clip 0.4 s into the phase enters at 0.5 normalized, 0.5 s in.
            var entered = swinging ? elapsed * 1.25f : elapsed;
            // Only draw, stow and attack clips resume partway through. Every other clip starts
            // from its beginning.
            var normalized = animation == "BatonDraw" || animation == "BatonStow"
                || animation.StartsWith("BatonAttack", System.StringComparison.Ordinal)
                    ? Mathf.Clamp01(entered / cycle)
                    : 0f;
            if (animation == "BatonJump" || animation == "BatonJumpRunning")
            {
                // Jump clips are played directly at normalized time 0.343 with no crossfade.
                _animator.Play(animation, 0, 0.343f);
            }
            else
            {
                // The crossfade offset is in seconds, so the normalized point is multiplied back
                // by the cycle length.
                _animator.CrossFadeInFixedTime(animation, AimPointSyncInterval, 0, normalized * cycle);
            }
        }
    }

    /// <summary>
    /// Rescans the weapon root only when its child count or the weapon model reference changes. The
    /// (object) cast compares references directly instead of through Unity's overloaded equality.
    /// </summary>
    private void CollectRifleRenderers(Transform weaponRoot)
    {
        var model = _weaponVisual?.Model;
        if (weaponRoot.childCount == _rifleRendererChildCount
            && (object)model == _rifleRendererModel)
        {
            return;
        }
        _rifleRendererChildCount = weaponRoot.childCount;
        _rifleRendererModel = model;
        weaponRoot.GetComponentsInChildren(true, _rifleRendererScratch);
        for (var i = 0; i < _rifleRendererScratch.Count; i++)
        {
            var renderer = _rifleRendererScratch[i];
            // Renderers already in the table keep their first recorded state, so a rescan after
            // hiding never records the hidden state as original.
            if (!_rifleRenderers.ContainsKey(renderer))
            {
                _rifleRenderers.Add(renderer, renderer.enabled);
            }
        }
        _rifleRendererScratch.Clear();
    }

    /// <summary>
    /// Rope kinds map to the rope clip. Jumps get a jump clip only when the replicated crossing
    /// speed allows showing one. Every other kind returns the idle name, which the caller ranks
    /// below hit reaction.
    /// </summary>
    private string ResolveBatonTraversalState()
    {
        var state = TraversalKind;
        if (state is BlacksiteTraversalKind.RopeDescend or BlacksiteTraversalKind.RopeAscend)
        {
            return "BatonRope";
        }
        if (state is BlacksiteTraversalKind.Jump or BlacksiteTraversalKind.JumpRunning)
        {
            return BlacksiteTraversalPresentation.ShowsJumpClip(_crossingPlaybackSpeed.Value)
                ? ResolveJumpState("BatonJump", "BatonJumpRunning")
                : "StandingPatrol";
        }
        return "StandingPatrol";
    }

    private float ResolveBatonAnimatorSpeed(string animation)
    {
        // Attack clips play 25% faster than authored.
        if (animation == "BatonJump" || animation == "BatonJumpRunning" || animation == "BatonRope")
        {
            // Traversal clips follow the replicated crossing speed, so their timing matches the
            // crossing itself.
            return _crossingPlaybackSpeed.Value;
        }
        if (animation.StartsWith("BatonAttack", StringComparison.Ordinal))
        {
            return 1.25f;
        }
        if (animation == "StandingPatrol" || animation == "BatonReady")
        {
            // Idle and ready clips scale with the role's movement speed through the locomotion
            // table.
            return BlacksiteLocomotionSpeedTable.BatonAnimatorSpeed(AnimationRoleMoveSpeed);
        }
        return 1f;
    }

    private void SwitchEquipmentController(Avatar avatar, RuntimeAnimatorController controller)
    {
        // Returns early only when both avatar and controller already match. Changing either one
        // alone still rebinds.
        if (_animator == null || controller == null || _animator.avatar == avatar
            && _animator.runtimeAnimatorController == controller)
        {
            return;
        }
        _aimPose?.ResetController();
        using (new MoonContractTimingScope("Soldier.Animator.SwitchController"))
        {
            _animator.avatar = avatar;
            _animator.runtimeAnimatorController = controller;
            using (new MoonContractTimingScope("Soldier.Animator.Rebind"))
            {
                // Rebind resets the animator to the new avatar and controller. Cached parameters
                // and helpers from the old controller are rebuilt right after.
                _animator.Rebind();
            }
        }
        InvalidateAnimatorParameterCache();
        EnsureAimPoseHelper();
        EnsureAnimationEventFootsteps();
    }

    /// <summary>
    /// Rifle soldiers borrow the baton controller for rope clips. For jumps they keep their own
    /// controller and play its jump state. Any other case restores the original controller.
    /// </summary>
    private void ApplyGuardTraversalAnimation()
    {
        var climbing = !isEnemyDead && !ReplicatedDead && _ropeDirection.Value != (sbyte)BlacksiteRopeDirection.Holstered;
        var jumping = !isEnemyDead && !ReplicatedDead
            && _jumpingPose
            && BlacksiteTraversalPresentation.IsJump(TraversalKind)
            && BlacksiteTraversalPresentation.ShowsJumpClip(_crossingPlaybackSpeed.Value);
        if (!climbing && !jumping)
        {
            RestoreGuardTraversalController();
            return;
        }
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }
        // An active borrow of the wrong kind is undone first. That covers climbing while still
        // unswapped, and jumping while swapped.
        if (_guardTraversalActive && climbing == GuardTraversalActiveUnswapped)
        {
            RestoreGuardTraversalController();
        }
        // One bit per traversal kind, with both rope kinds sharing a pair. A kind whose state was
        // found missing is skipped for good, since these bits are only ever set.
        var bit = climbing
            ? (1 << (byte)BlacksiteTraversalKind.RopeDescend) | (1 << (byte)BlacksiteTraversalKind.RopeAscend)
            : 1 << (byte)TraversalKind;
        if ((_guardTraversalMissingKinds & bit) != 0)
        {
            return;
        }
        var idle = climbing ? "BatonRope" : RifleJumpState;
        const int snapshotLayer = 0;
        if (!_guardTraversalActive)
        {
            // The controller and avatar in use before the borrow are stored, so
            // RestoreGuardTraversalController can return to them.
            _guardOriginalController = _animator.runtimeAnimatorController;
            _originalAvatar = _animator.avatar;
            if (climbing)
            {
                var batonController = BlacksiteEquipmentAssets.Load<RuntimeAnimatorController>("BlacksiteBatonRuntime", true);
                var batonAvatar = BlacksiteEquipmentAssets.Load<Avatar>("BlacksiteBatonAvatar", true);
                if (batonController == null || batonAvatar == null)
                {
                    return;
                }
                SwitchEquipmentController(batonAvatar, batonController);
            }
            else
            {
                // A pending hit trigger is cleared so it cannot pull the animator out of the jump
                // state.
                TryResetTrigger(HitHash);
            }
            _guardTraversalActive = true;
        }
        if (!_animator.isInitialized)
        {
            return;
        }
        var hash = Animator.StringToHash(idle);
        if (_guardTraversalStateHash != hash)
        {
            bool found;
            try
            {
                // If HasState throws, the call just returns without marking the kind missing, so
                // it is tried again later.
                found = _animator.HasState(snapshotLayer, hash);
            }
            catch
            {
                return;
            }
            if (!found)
            {
                _guardTraversalMissingKinds |= bit;
                ReportGuardTraversalUnavailable(idle);
                RestoreGuardTraversalController();
                return;
            }
            _guardTraversalStateHash = hash;
            // The state is played only when it changes. Rope starts at 0 and jump at normalized
            // 0.343.
            _animator.Play(hash, snapshotLayer, climbing ? 0f : 0.343f);
        }
        _animator.speed = _crossingPlaybackSpeed.Value;
    }

    private bool RopeStateMissing =>
        (_guardTraversalMissingKinds
            & ((1 << (byte)BlacksiteTraversalKind.RopeDescend) | (1 << (byte)BlacksiteTraversalKind.RopeAscend))) != 0;

    private bool GuardTraversalActiveUnswapped =>
        _guardTraversalActive && _animator != null && _animator.runtimeAnimatorController == _guardOriginalController;

    internal void RestoreGuardTraversalController()
    {
        if (IsConverted || !_guardTraversalActive)
        {
            return;
        }
        // The swap flag is read before the active flag is cleared, because
        // GuardTraversalActiveUnswapped depends on that flag.
        var wasSwapped = !GuardTraversalActiveUnswapped;
        _guardTraversalActive = false;
        _guardTraversalStateHash = 0;
        SwitchEquipmentController(_originalAvatar, _guardOriginalController);
        if (_animator != null)
        {
            _animator.Play("StandingPatrol", 0, 0f);
        }
        if (wasSwapped)
        {
            // The traversal handback begins only when a controller was actually swapped. Restoring
            // after an unswapped jump skips it.
            BeginTraversalHandback();
        }
    }

    private void ReportGuardTraversalUnavailable(string state)
    {
        // Called once per traversal kind, because the missing bit is set before this runs.
        var controller = _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "none";
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Soldier controller '{controller}' has no '{state}' state (member {MemberIndex});"
            + " the rifle controller stays bound for this traversal kind. The maintained traversal clips"
            + " are the equipment sidecar's BatonRope and the contracts bundle's rifle Jump (#1283 S3a).");
    }

    /// <summary>
    /// Shifts the animator's local position so the hands' midpoint lines up horizontally under the
    /// hovering ship's cable top. The previous frame's shift is removed first, so offsets never
    /// build up.
    /// </summary>
    private void AlignRopeHands()
    {
        if (IsConverted || _animator == null)
        {
            return;
        }
        _animator.transform.localPosition -= _ropeVisualOffset;
        _ropeVisualOffset = Vector3.zero;
        if (_ropeDirection.Value == (sbyte)BlacksiteRopeDirection.Holstered || isEnemyDead
            || !TryGetMission(out var mission))
        {
            return;
        }
        var ship = mission.Objectives.Ship;
        if (ship == null || !ship.IsHovering)
        {
            return;
        }
        var cableTop = ship.transform.TransformPoint(BlacksiteRappelGeometry.CableTopLocal);
        if (_ropeLeftHand == null || _ropeRightHand == null)
        {
            var bones = _animator.GetComponentsInChildren<Transform>(true);
            _ropeLeftHand = bones.FirstOrDefault(t => t.name == "hand_L");
            _ropeRightHand = bones.FirstOrDefault(t => t.name == "hand_R");
        }
        if (_ropeLeftHand == null || _ropeRightHand == null)
        {
            return;
        }
        var grip = (_ropeLeftHand.position + _ropeRightHand.position) * 0.5f;
        // The shift is horizontal only. With the cable top at (1, 5, 0) and the grip at (0.8, 1,
        // 0.1), the shift is (0.2, 0, -0.1) before clamping to CrouchEnterSpeedThreshold.
        var shift = Vector3.ProjectOnPlane(cableTop - grip, Vector3.up);
        shift = Vector3.ClampMagnitude(shift, CrouchEnterSpeedThreshold);
        // The world-space shift is converted into the parent's space, because localPosition is
        // expressed there.
        _ropeVisualOffset = _animator.transform.parent != null
            ? _animator.transform.parent.InverseTransformVector(shift)
            : shift;
        _animator.transform.localPosition += _ropeVisualOffset;
    }

    /// <summary>
    /// Creates an empty child object with the given local pose and unit scale. Passing false keeps
    /// the parent from adjusting that pose.
    /// </summary>
    private static Transform Socket(Transform parent, string name, Vector3 position, Quaternion rotation)
    {
        var socket = new GameObject(name);
        socket.transform.SetParent(parent, false);
        socket.transform.localPosition = position;
        socket.transform.localRotation = rotation;
        socket.transform.localScale = Vector3.one;
        return socket.transform;
    }
}
