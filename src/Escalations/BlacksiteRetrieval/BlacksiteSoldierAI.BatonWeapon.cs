/*
 * Server-side baton melee hit detection and idle facing for the soldier. On each tick of a Swing
 * phase, TickBatonSweep samples the baton's grip and head. When the swing's active window falls
 * between two samples, it sweeps only that slice of motion with overlap capsules: head, shaft and
 * floor-level low strikes. SweepBatonSegment gathers candidates, hits the preferred combat target
 * first, refuses hits that fail reach or line checks, and applies damage, stun and impact RPCs.
 * The facing half lets FacePoint set a timed look target, UpdateFacing turn toward it, and facing
 * sweeps step through corner, entrance and doorway targets ranked by clearance raycasts.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, TelviVia.Escalations._Shared.ISwitchOperator
{
    private void TickBatonSweep()
    {
        // Any failed gate clears _hasBatonHead, so the next swing does not interpolate from a
        // stale sample, and closes the window so a pending whiff is still reported.
        if (!IsServerAuthority() || !UsesBaton || _batonModel == null || HandsUnavailable ||
            _baton.Value.Phase != BlacksiteBatonPhase.Swing)
        {
            _hasBatonHead = false;
            CloseBatonSweepWindow();
            return;
        }
        BlacksiteBatonSnapshot baton = _baton.Value;
        // Elapsed time is measured from the swing's start on the server clock, matching the units
        // BlacksiteBatonPolicy uses for the active window.
        float elapsed = (float)(GetServerTime() - baton.Started);
        Vector3 grip = _batonModel.transform.position;
        // The head is a fixed point 0.57 units along the baton model's local Y axis; the grip is
        // the model origin.
        Vector3 head = _batonModel.transform.TransformPoint(new Vector3(0f, 0.57f, 0f));
        // A crossing check needs a previous sample, so the first tick of a swing only records
        // positions; CrossesHitWindow compares the interval from _batonLastElapsed to elapsed with
        // the swing's active window.
        if (_hasBatonHead && BlacksiteBatonPolicy.CrossesHitWindow(baton.Swing, _batonLastElapsed, elapsed))
        {
            // The floor on span avoids dividing by zero when two ticks share a server time.
            float span = Mathf.Max(0.0001f, elapsed - _batonLastElapsed);
            // The window bounds become fractions of this tick's motion; e.g. last=0.10,
            // elapsed=0.20, ActiveFrom=0.12, ActiveUntil=0.30 gives from=0.2 and to=clamp(1.8)=1,
            // so only the last 80% of the motion is swept.
            float fromFraction = Mathf.Clamp01((BlacksiteBatonPolicy.ActiveFrom(baton.Swing) - _batonLastElapsed) / span);
            float toFraction = Mathf.Clamp01((BlacksiteBatonPolicy.ActiveUntil(baton.Swing) - _batonLastElapsed) / span);
            Vector3 fromHead = Vector3.Lerp(_previousBatonHead, head, fromFraction);
            Vector3 toHead = Vector3.Lerp(_previousBatonHead, head, toFraction);
            Vector3 fromGrip = Vector3.Lerp(_previousBatonGrip, grip, fromFraction);
            Vector3 toGrip = Vector3.Lerp(_previousBatonGrip, grip, toFraction);
            // The grip segment, floor height and reach are stored before any sweep call because
            // SweepBatonSegment reads them for its grip-reach checks.
            _sweepGripFrom = fromGrip;
            _sweepGripTo = toGrip;
            _sweepFloorPlane = transform.position.y;
            // Reach is the longer head-to-grip distance at the two ends of the slice, plus
            // FootstepCyclePointA and AimPointSyncDistance as allowances.
            _sweepGripReach = Mathf.Sqrt(Mathf.Max(
                (fromHead - fromGrip).sqrMagnitude,
                (toHead - toGrip).sqrMagnitude)) + FootstepCyclePointA + AimPointSyncDistance;
            Vector3 travel = toHead - fromHead;
            // The window opens on the first crossing of a swing; resetting the counters here lets
            // CloseBatonSweepWindow judge the whole window as a hit or a whiff.
            if (!_batonSweepWindowOpen)
            {
                _batonSweepWindowOpen = true;
                _batonSweepWindowSwing = baton.Swing;
                _batonSweepCandidates = 0;
                _batonSweepColliders.Clear();
            }
            SweepBatonSegment(baton.Swing, fromHead, toHead, FootstepCyclePointA, travel);
            // The shaft is covered by thin grip-to-head capsules at interpolated positions; the
            // inclusive loop sweeps both ends, so shaftSteps+1 capsules are cast.
            int shaftSteps = BlacksiteBatonPolicy.ShaftSweepSteps(Vector3.Distance(fromHead, toHead));
            for (int shaftStep = 0; shaftStep <= shaftSteps; shaftStep++)
            {
                float along = (float)shaftStep / shaftSteps;
                SweepBatonSegment(baton.Swing, Vector3.Lerp(fromGrip, toGrip, along), Vector3.Lerp(fromHead, toHead, along), 0.03f, travel);
            }

            float floorY = transform.position.y;
            // Low strikes sample every 0.36 units of head travel, clamped to 1..16 steps; e.g. 1.0
            // of travel gives ceil(2.78)=3 steps, which is 4 sample points.
            int lowSteps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(fromHead, toHead) / 0.36f), 1, 16);
            for (int lowStep = 0; lowStep <= lowSteps; lowStep++)
            {
                float along = (float)lowStep / lowSteps;
                Vector3 headPoint = Vector3.Lerp(fromHead, toHead, along);
                Vector3 floorHead = new(headPoint.x, floorY, headPoint.z);
                // The vertical drop from head to floor is cast only when the head is higher than
                // the capsule radius above the floor; otherwise the capsule would be degenerate.
                if (headPoint.y - floorY > FootstepCyclePointA)
                    SweepBatonSegment(baton.Swing, headPoint, floorHead, FootstepCyclePointA, travel, lowStrike: true);
                Vector3 gripPoint = Vector3.Lerp(fromGrip, toGrip, along);
                // A floor-level line from below the grip to below the head catches bodies lying
                // under the swing arc.
                SweepBatonSegment(baton.Swing, new Vector3(gripPoint.x, floorY, gripPoint.z), floorHead,
                    FootstepCyclePointA, travel, lowStrike: true);
            }
        }
        else
        {
            // Outside the active window the sweep window closes, which logs a whiff if nothing was
            // found.
            CloseBatonSweepWindow();
        }
        // Positions are recorded on every gated tick, hit or not, so the next tick can interpolate
        // across the window boundary.
        _previousBatonHead = head;
        _previousBatonGrip = grip;
        _batonLastElapsed = elapsed;
        _hasBatonHead = true;
    }

    /// <summary>
    /// Safe to call repeatedly; only the first call after a window opens does anything. A window
    /// with zero candidates across all its sweeps is logged as a whiff, along with its raw contact
    /// count.
    /// </summary>
    private void CloseBatonSweepWindow()
    {
        if (!_batonSweepWindowOpen)
        {
            return;
        }
        _batonSweepWindowOpen = false;
        if (_batonSweepCandidates == 0 && BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.LogRateLimited("baton.whiff." + MemberIndex, 1f, "Baton",
                "member=" + MemberIndex + ", swing=" + _batonSweepWindowSwing +
                ", verdict=whiff, contacts=" + _batonSweepColliders.Count);
        }
    }

    /// <summary>
    /// Casts one capsule, collects eligible candidates, then resolves hits. It relies on
    /// _sweepGripFrom, _sweepGripTo, _sweepGripReach and _sweepFloorPlane, which TickBatonSweep
    /// sets just before calling it.
    /// </summary>
    private void SweepBatonSegment(byte swing, Vector3 from, Vector3 to, float radius, Vector3 travel,
        bool lowStrike = false)
    {
        BlacksiteHitchTracer.CountPhysicsQuery();
        // Overlaps fill the fixed _batonContacts buffer and include trigger colliders.
        int hits = Physics.OverlapCapsuleNonAlloc(
            from, to, radius, _batonContacts, 1084754248, QueryTriggerInteraction.Collide);
        // A full buffer means further overlaps may have been dropped; this is only logged, and the
        // sweep goes on with what was returned.
        bool saturated = hits >= _batonContacts.Length;
        EnemyAI preferred = CombatEnemyTarget;
        int candidates = 0;
        int farthest = -1;
        for (int i = 0; i < hits; i++)
        {
            Collider collider = _batonContacts[i];
            // The soldier's own colliders are skipped.
            if (collider == null || collider.transform.IsChildOf(transform)) continue;
            // Every non-self collider is recorded before filtering, so the whiff log counts raw
            // contacts, not valid targets.
            _batonSweepColliders.Add(collider.GetInstanceID());
            // Colliders that resolve to nothing, or to another soldier, are never candidates.
            if (!BlacksiteHitResolver.TryResolve(collider, out EnemyAI resolved, out PlayerControllerB resolvedPlayer) || resolved is BlacksiteSoldierAI) continue;
            if (resolved != null && !BlacksiteThreatAdapterRegistry.IsAttackableBy(resolved, this)) continue;
            if (lowStrike)
            {
                Bounds bounds = collider.bounds;
                // A low strike only accepts colliders whose top is no more than
                // SupportBurstFireChance above the floor end of the segment, so standing bodies
                // are left to the other sweeps.
                if (bounds.max.y > to.y + SupportBurstFireChance) continue;
            }
            // Preferred is true only when the resolved enemy is the current CombatEnemyTarget;
            // players are never preferred.
            BatonCandidate candidate = new()
            {
                Collider = collider,
                Victim = resolved,
                Player = resolvedPlayer,
                Preferred = resolved != null && preferred != null && ReferenceEquals(resolved, preferred),
                Distance = Vector3.Distance(transform.position, collider.bounds.center)
            };
            // While the buffer has room, candidates are appended and the cached farthest index is
            // dropped because the set changed.
            if (candidates < _batonCandidates.Length)
            {
                _batonCandidates[candidates++] = candidate;
                farthest = -1;
                continue;
            }
            // Once the buffer is full, a new candidate replaces the farthest one only if it is
            // nearer; e.g. stored distances 2, 5, 3 and a new 4 replace the 5.
            if (farthest < 0) farthest = FarthestBatonCandidate(candidates);
            if (candidate.Distance < _batonCandidates[farthest].Distance)
            {
                _batonCandidates[farthest] = candidate;
                farthest = -1;
            }
        }
        _batonSweepCandidates += candidates;
        if (saturated && BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.LogRateLimited("baton.saturated." + MemberIndex, 1f, "Baton",
                "member=" + MemberIndex + ", swing=" + swing + ", contacts=" + hits +
                ", saturated=True");
        }
        // Pass 0 handles preferred candidates and pass 1 the rest, so the combat target is struck
        // before incidental victims.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < candidates; i++)
            {
                BatonCandidate candidate = _batonCandidates[i];
                if (candidate.Preferred != (pass == 0)) continue;
                Collider collider = candidate.Collider;
                EnemyAI victim = candidate.Victim;
                PlayerControllerB player = candidate.Player;
                // A null victim means the candidate is a player. Ineligible players are skipped
                // without being added to _batonHitTargets, so they can still be hit later in the
                // swing.
                if (victim == null && !IsPlayerCombatEligible(player))
                {
                    if (BlacksiteDiagnostics.Enabled)
                    {
                        BlacksiteDiagnostics.LogRateLimited(
                            "baton.ineligible." + MemberIndex, 1f, "Baton",
                            "member=" + MemberIndex + ", swing=" + swing +
                            ", passed over victim=player:" + player.GetInstanceID() +
                            ", " + BatonEligibilityVerdict(null, player) +
                            ", slotConsumed=False");
                    }
                    continue;
                }
                int victimId = victim != null ? victim.GetInstanceID() : player.GetInstanceID();
                // The hit set is keyed by body, not collider, so several colliders of one enemy or
                // player give one hit while the id stays in _batonHitTargets.
                if (_batonHitTargets.Contains(victimId)) continue;
                Bounds bounds = collider.bounds;
                if (!HasCombatLineOfSight(bounds.center, player, victim)) continue;
                Transform victimTransform = victim != null ? victim.transform : player.transform;
                Vector3 point = BatonContactPoint(collider, from, to, out Vector3 normal);
                // A degenerate contact normal falls back to the reverse of the slice's travel
                // direction.
                if (normal.sqrMagnitude < 0.000001f) normal = -travel;
                Vector3 gripContact = ClosestOnSegment(_sweepGripFrom, _sweepGripTo, point);
                // For low strikes the casts lie at floor level, well below the grip, so the grip's
                // height above the floor is added to the allowed reach.
                float gripReach = _sweepGripReach + (lowStrike
                    ? Mathf.Max(0f, gripContact.y - _sweepFloorPlane) : 0f);
                // mapDistance keeps the full 3D distance for logging; the root-reach test then
                // uses only the horizontal offset.
                Vector3 mapOffset = victimTransform.position - transform.position;
                float mapDistance = mapOffset.magnitude;
                mapOffset.y = 0f;
                // Root reach is the victim profile's maximum engagement reach plus
                // FootstepCyclePointA.
                float rootReach = BlacksiteEngagementGeometry.MaxReach(
                    BatonVictimProfile(victim, player)) + FootstepCyclePointA;
                string refusal;
                // Checks run in order and the first failure names the refusal, so a refused hit
                // reports a single reason.
                if ((point - gripContact).sqrMagnitude > gripReach * gripReach)
                    refusal = "grip-reach";
                else if (mapOffset.sqrMagnitude > rootReach * rootReach)
                    refusal = "root-reach";
                else if (!BatonContactClear(gripContact, from, point, victimTransform,
                    lowStrike ? bounds.center.y : float.NegativeInfinity))
                    refusal = "grip-line";
                else
                    refusal = null;
                if (refusal != null)
                {
                    if (BlacksiteDiagnostics.Enabled)
                    {
                        BlacksiteDiagnostics.LogRateLimited("baton.refused." + MemberIndex, 1f, "Baton",
                            "member=" + MemberIndex + ", swing=" + swing +
                            ", refused victim=" + (victim != null ? "enemy:" : "player:") + victimId +
                            ", invariant=" + refusal +
                            ", dist=" + mapDistance.ToString("0.00") +
                            ", grip=" + Vector3.Distance(point, gripContact).ToString("0.00") + "/" + gripReach.ToString("0.00") +
                            ", rootReach=" + rootReach.ToString("0.00") +
                            ", collider=" + collider.name + ", slotConsumed=False");
                    }
                    continue;
                }
                // The victim is marked as hit before damage is applied, so later sweeps this
                // window skip it even if the damage call fails.
                _batonHitTargets.Add(victimId);
                SendBatonImpact(victim != null ? victim : player, point, normal);
                string impactCollider = BlacksiteDiagnostics.Enabled ? collider.name : null;

                if (victim != null)
                {
                    // HP is read before the hit so ObserveDamageAttempt can compare before and
                    // after values.
                    int enemyHealth = victim.enemyHP;
                    victim.HitEnemyOnLocalClient(2, travel.normalized, null, true, -1);
                    BlacksiteThreatAdapterRegistry.ObserveDamageAttempt(victim, enemyHealth, victim.enemyHP, "baton");
                    if (victim.isEnemyDead) ReportKillClearToSquad();
                    // The stun is applied on the server first and replicated by RPC only when it
                    // took effect.
                    if (BlacksiteBatonStun.TryApply(victim, null))
                        BatonStunClientRpc(victim.NetworkObjectId);
                    BlacksiteMonsterTargeting.ForceAggro(victim, this, 7.5f);
                }
                else
                {
                    // Health before damage is handed to WatchPlayerKill so the controller can tell
                    // whether this hit was the kill.
                    int playerHealth = player.health;
                    ApplyAuthoritativePlayerDamage(
                        player, SoldierHealth, CauseOfDeath.Bludgeoning);
                    _combatController?.WatchPlayerKill(player, playerHealth);
                }
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log("Baton", "member=" + MemberIndex +
                        ", swing=" + swing + ", victim=" + (victim != null ? "enemy:" : "player:") +
                        victimId + ", " + BatonEligibilityVerdict(victim, player) + ", target=" + (candidate.Preferred ? "combat" : "incidental") + ", dist=" +
                        mapDistance.ToString("0.00") +
                        ", collider=" + impactCollider);
                }
            }
        }
    }

    /// <summary>
    /// Builds the eligibility text for diagnostics; enemies are always eligible, and a null reason
    /// from PlayerKnowledgeIneligibility falls back to the fixed engagement-rules text.
    /// </summary>
    private string BatonEligibilityVerdict(EnemyAI victim, PlayerControllerB player)
    {
        if (victim != null) return "eligible=True, verdict=enemy-combatant";
        return IsPlayerCombatEligible(player)
            ? "eligible=True, verdict=player-combatant"
            : $"eligible=False, verdict=player-{PlayerKnowledgeIneligibility(player) ?? "outside this mission's engagement rules"}";
    }

    /// <summary>
    /// Linear scan over the first candidates entries; ties keep the lower index, and the result is
    /// 0 for a single entry.
    /// </summary>
    private int FarthestBatonCandidate(int candidates)
    {
        int index = 0;
        for (int i = 1; i < candidates; i++)
            if (_batonCandidates[i].Distance > _batonCandidates[index].Distance) index = i;
        return index;
    }

    /// <summary>
    /// The contact must be clear along three lines: grip to contact, grip to the segment start, and
    /// segment start to contact. The checks short-circuit on the first blocked line.
    /// </summary>
    private bool BatonContactClear(
        Vector3 grip, Vector3 from, Vector3 contact, Transform victim,
        float ignoreLevelBelowY = float.NegativeInfinity)
    {
        return BatonSegmentClear(grip, contact, victim, ignoreLevelBelowY)
            && BatonSegmentClear(grip, from, victim, ignoreLevelBelowY)
            && BatonSegmentClear(from, contact, victim, ignoreLevelBelowY);
    }

    /// <summary>
    /// Players use the Humanoid profile. Enemies use Giant, the widest reach, unless they are the
    /// tracked _batonVelocityContact, which uses its recorded profile.
    /// </summary>
    private BlacksiteBodyProfile BatonVictimProfile(
        EnemyAI victim, PlayerControllerB player)
    {
        if (victim == null) return BlacksiteBodyProfile.Humanoid;
        if (!ReferenceEquals(victim, _batonVelocityContact))
            return BlacksiteBodyProfile.Giant;
        return _batonTrackedProfile;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps it to the ends; e.g. a=(0,0,0), b=(2,0,0),
    /// point=(3,1,0) gives t=clamp(6/4)=1, so the result is (2,0,0). Near-zero-length segments
    /// return a.
    /// </summary>
    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
    {
        Vector3 ab = b - a;
        float lengthSquared = ab.sqrMagnitude;
        return lengthSquared < 0.00000001f ? a
            : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
    }

    /// <summary>
    /// Two rounds of alternating segment-closest and collider-closest points move both points
    /// toward the nearest pair, starting from the bounds centre.
    /// </summary>
    private static Vector3 BatonContactPoint(Collider collider, Vector3 from, Vector3 to, out Vector3 normal)
    {
        Vector3 segmentPoint = ClosestOnSegment(from, to, collider.bounds.center);
        Vector3 contact = ColliderClosestPoint(collider, segmentPoint);
        segmentPoint = ClosestOnSegment(from, to, contact);
        contact = ColliderClosestPoint(collider, segmentPoint);
        // Normal runs from the contact toward the segment; when that points into
        // the body, fall back to the direction from the body centre.
        normal = segmentPoint - contact;
        if (Vector3.Dot(normal, contact - collider.bounds.center) <= 0f)
            normal = contact - collider.bounds.center;
        // When both candidate normals are near zero, the normal returned is zero and the caller
        // substitutes the reverse travel direction.
        normal = normal.sqrMagnitude < 0.000001f ? Vector3.zero : normal.normalized;
        return contact;
    }

    /// <summary>
    /// Collider.ClosestPoint is only used for primitive and convex mesh colliders. Other colliders
    /// try BlacksiteBatonVictimFlash.Surface and then fall back to the bounds.
    /// </summary>
    private static Vector3 ColliderClosestPoint(Collider collider, Vector3 point)
    {
        if (collider is BoxCollider or SphereCollider or CapsuleCollider
            || collider is MeshCollider { convex: true })
            return collider.ClosestPoint(point);
        return BlacksiteBatonVictimFlash.Surface(collider, point, out Vector3 surface, out _)
            ? surface : collider.bounds.ClosestPoint(point);
    }

    /// <summary>
    /// The point and normal are also sent in the local frame of the victim's spawned NetworkObject
    /// so clients can place the effect on a body that has moved. Id 0 marks an unspawned victim.
    /// </summary>
    private void SendBatonImpact(Component victim, Vector3 point, Vector3 normal)
    {
        NetworkObject network = victim.GetComponentInParent<NetworkObject>();
        bool spawned = network != null && network.IsSpawned;
        Transform frame = spawned ? network.transform : victim.transform;
        BatonImpactClientRpc(
            spawned ? network.NetworkObjectId : 0UL,
            point,
            frame.InverseTransformPoint(point),
            Quaternion.Inverse(frame.rotation) * normal);
    }

    private bool BatonSegmentClear(Vector3 from, Vector3 to, Transform victim,
        float ignoreLevelBelowY = float.NegativeInfinity)
    {
        Vector3 segment = to - from;
        float distance = segment.magnitude;
        if (distance < 0.001f) return true;
        BlacksiteHitchTracer.CountPhysicsQuery();
        // A 0.07-radius sphere cast against every layer, triggers included.
        int hits = Physics.SphereCastNonAlloc(
            from, 0.07f, segment / distance, _batonBlocks, distance,
            -1, QueryTriggerInteraction.Collide);
        // A full hit buffer counts as blocked, because unseen hits could include a blocker.
        if (hits == _batonBlocks.Length) return false;
        for (int i = 0; i < hits; i++)
        {
            Collider blocker = _batonBlocks[i].collider;
            // Blockers belonging to the soldier itself or to the victim's hierarchy are ignored.
            if (blocker == null || blocker.transform.IsChildOf(transform) || blocker.transform.IsChildOf(victim))
                continue;
            EnemyAI enemyBlocker = blocker.GetComponentInParent<EnemyAI>();
            // Other soldiers, players and non-enemy triggers never block; enemies other than the
            // victim do, trigger or not.
            if (enemyBlocker is BlacksiteSoldierAI) continue;
            if (enemyBlocker == null
                && blocker.GetComponentInParent<PlayerControllerB>() != null) continue;
            if (blocker.isTrigger && enemyBlocker == null) continue;
            // When a level is given, non-enemy geometry whose block point is below it is ignored.
            if (enemyBlocker == null && !float.IsNegativeInfinity(ignoreLevelBelowY)
                && BatonBlockPoint(_batonBlocks[i], blocker, to).y < ignoreLevelBelowY) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A hit distance of 0 means the cast started inside the collider and hit.point is not usable,
    /// so the closest point to the target is used; non-convex meshes fall back to their bounds.
    /// </summary>
    private static Vector3 BatonBlockPoint(RaycastHit hit, Collider blocker, Vector3 to)
    {
        return hit.distance > 0f ? hit.point
            : blocker is MeshCollider { convex: false } ? blocker.bounds.ClosestPoint(to)
            : blocker.ClosestPoint(to);
    }

    [ClientRpc]
    private void BatonStunClientRpc(ulong enemyId)
    {
        if (NetworkManager == null
            || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject enemyObject))
            return;
        BlacksiteBatonStun.TryApply(enemyObject.GetComponent<EnemyAI>(), null);
    }

    [ClientRpc]
    private void BatonImpactClientRpc(ulong victimId, Vector3 worldPoint, Vector3 localPoint, Vector3 localNormal)
    {
        _batonEffects?.Impact();
        Transform frame = null;
        if (victimId != 0UL && NetworkManager != null && NetworkManager.SpawnManager != null
            && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(victimId, out NetworkObject victimObject)
            && victimObject != null)
        {
            frame = victimObject.transform;
        }
        if (frame != null)
        {
            BlacksiteBatonVictimFlash.Play(frame, frame.TransformPoint(localPoint), frame.rotation * localNormal, victimId);
            return;
        }
        BlacksiteBatonVictimFlash.Play(null, worldPoint, Vector3.up, victimId);
    }

    // ---------------------------------------------------------------------------
    // Idle facing

    private void FacePoint(Vector3 point) => FacePoint(point, FacingRequestHoldSeconds);

    /// <summary>
    /// Targets within 0.01 horizontally of the soldier are ignored. The hold is at least
    /// AimPointSyncInterval, and resetting _facingHoldExtended allows one extension in
    /// UpdateFacing.
    /// </summary>
    private void FacePoint(Vector3 point, float holdSeconds)
    {
        Vector3 bearing = point - transform.position;
        bearing.y = 0f;
        if (bearing.sqrMagnitude <= 0.0001f) return;
        _facingTarget = point;
        _hasFacingTarget = true;
        _facingTargetExpiry = Time.time + Mathf.Max(AimPointSyncInterval, holdSeconds);
        _facingHoldExtended = false;
    }

    /// <summary>
    /// Turns toward the current facing target each tick unless combat or watch facing owns the
    /// rotation; it also advances an active facing sweep.
    /// </summary>
    private void UpdateFacing()
    {
        if (_combatController != null && _combatController.HasCombatIntent || WatchFaces)
        {
            _hasFacingTarget         = false;
            EndFacingSweep();
            return;
        }
        if (_facingSweeping)
        {
            if (FacingSweepInterrupted()) EndFacingSweep();
            else if (!_hasFacingTarget || Time.time >= _facingTargetExpiry)
                RequestFacingSweepTarget(_facingSweepIndex + _facingSweepStride);
        }
        if (!_hasFacingTarget) return;
        // An expired target or active movement drops the target until FacePoint is called again.
        if (Time.time >= _facingTargetExpiry || IsActivelyMoving(_currentMoveSpeed))
        {
            _hasFacingTarget = false;
            return;
        }

        // A negative _stationarySince means the soldier is not stationary, so heldFor is 0.
        bool notStationary = _stationarySince < 0f;
        float heldFor = notStationary ? 0f : Time.time - _stationarySince;
        // The rest stance applies only to non-baton soldiers with an authored Rest stance who are
        // not crouched.
        bool restStance = !UsesBaton && _restStanceAuthored
            && _hasStance && _stance.Reason == BlacksiteStanceReason.Rest
            && (_poseFlags.Value & CrouchedPoseFlag) == 0;
        BlacksiteIdleFacingMode mode = BlacksiteStancePolicy.IdleFacingMode(
            notStationary, heldFor, restStance, out float rate);
        // Only once per target, when settling or turning slower than the normal rate, the expiry
        // is pushed out so a slow turn has time to finish; it only moves later, never earlier.
        if (!_facingHoldExtended
            && (mode == BlacksiteIdleFacingMode.Settle || rate < FacingTurnDegreesPerSecond))
        {
            _facingHoldExtended = true;
            Vector3 bearing = _facingTarget - transform.position;
            bearing.y = 0f;
            float angle = bearing.sqrMagnitude > 0.01f
                ? Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), bearing, Vector3.up)
                : 0f;
            _facingTargetExpiry = Mathf.Max(
                _facingTargetExpiry,
                Time.time + BlacksiteStancePolicy.FacingHoldFor(0.24f - heldFor, angle, rate));
        }
        // Settle mode keeps the target alive without turning toward it.
        if (mode == BlacksiteIdleFacingMode.Settle) return;
        FaceCombatPoint(_facingTarget, rate);
    }

    /// <summary>
    /// Returns the cached look point while both the waypoint and the soldier's position are within
    /// 1.45 horizontally of where it was computed, so the look does not jitter between calls.
    /// </summary>
    internal Vector3 PatrolLookPoint(Vector3 waypoint, Vector3 outwardPoint)
    {
        if (_hasPatrolLook
            && HorizontalDistance(_patrolLookFor, waypoint) <= 1.45f
            && HorizontalDistance(_patrolLookFrom, transform.position) <= 1.45f)
            return _patrolLookPoint;
        Vector3 outward = outwardPoint - waypoint;
        outward.y = 0f;
        Vector3 travel = transform.forward;
        travel.y = 0f;
        if (outward.sqrMagnitude < 0.0001f || travel.sqrMagnitude < 0.0001f)
            return outwardPoint;
        // The policy yaw rotates the current travel direction, and the result is placed at the
        // outward distance from the soldier.
        float yaw = BlacksiteStancePolicy.PatrolLookYaw(
            Vector3.SignedAngle(travel, outward, Vector3.up));
        _patrolLookPoint = transform.position + Quaternion.Euler(0f, yaw, 0f)
            * travel.normalized * outward.magnitude;
        _patrolLookFor = waypoint;
        _patrolLookFrom = transform.position;
        _hasPatrolLook = true;
        return _patrolLookPoint;
    }

    internal bool IsFacingSweeping => _facingSweeping;

    internal int FacingSweepIndex => _facingSweeping ? _facingSweepIndex : -1;

    internal int FacingSweepCount => _facingSweeping ? _facingSweepCount : 0;

    internal string FacingSweepTargetToken
    {
        get
        {
            if (!_facingSweeping || _facingSweepCount <= 0) return "none";
            // Kinds other than corner or entrance are reported as doorway.
            return _facingSweepKinds[_facingSweepIndex] switch
            {
                FacingSweepCornerKind => "corner",
                FacingSweepEntranceKind => "entrance",
                _ => "doorway"
            };
        }
    }

    /// <summary>
    /// Starts or keeps a sweep. Invalid or mismatched input ends any sweep, and an unchanged target
    /// list leaves the current sweep running. Buffers only ever grow.
    /// </summary>
    internal void BeginFacingSweep(IReadOnlyList<Vector3> targets, IReadOnlyList<byte> kinds)
    {
        int count = targets != null ? targets.Count : 0;
        if (count <= 0 || kinds == null || kinds.Count != count)
        {
            EndFacingSweep();
            return;
        }
        if (_facingSweeping && SameFacingSweepTargets(targets)) return;
        if (_facingSweepTargets.Length < count)
        {
            _facingSweepTargets = new Vector3[count];
            _facingSweepKinds = new byte[count];
            _facingSweepClear = new float[count];
        }
        for (int i = 0; i < count; i++)
        {
            _facingSweepTargets[i] = targets[i];
            _facingSweepKinds[i] = kinds[i];
            // Clearance is measured once at the start, from the soldier's position at that moment.
            _facingSweepClear[i] = LookClearance(targets[i] - transform.position);
        }
        _facingSweepCount = count;
        // The start index is a non-negative modulo, so squad members start on different targets;
        // e.g. MemberIndex 5 with 3 targets gives 2, and -1 also gives 2.
        _facingSweepIndex = (MemberIndex % count + count) % count;
        _facingSweepStride = BlacksiteRetrievalTuning.GetFacingSweepStride(AnimationSeed, count);
        _facingSweeping = true;
        // The navigator's current destination is recorded so a later new destination interrupts
        // the sweep.
        _facingSweepHadIssue = Navigator.HasIssuedDestination;
        _facingSweepIssue = Navigator.IssuedDestination;
        RequestFacingSweepTarget(_facingSweepIndex);
    }

    internal void EndFacingSweep()
    {
        if (!_facingSweeping) return;
        _facingSweeping = false;
        _facingSweepCount = 0;
        _hasFacingTarget = false;
    }

    /// <summary>
    /// Targets count as the same when each lies within 0.05 (squared 0.0025) of the stored one, in
    /// the same order.
    /// </summary>
    private bool SameFacingSweepTargets(IReadOnlyList<Vector3> targets)
    {
        if (targets.Count != _facingSweepCount) return false;
        for (int i = 0; i < _facingSweepCount; i++)
            if (Vector3.SqrMagnitude(targets[i] - _facingSweepTargets[i]) > 0.0025f) return false;
        return true;
    }

    /// <summary>
    /// Movement interrupts a sweep. So does a destination issued after a sweep that started without
    /// one, or a destination more than 1.45 from the one recorded at the start.
    /// </summary>
    private bool FacingSweepInterrupted()
    {
        if (IsActivelyMoving(_currentMoveSpeed)) return true;
        if (!Navigator.HasIssuedDestination) return false;
        if (!_facingSweepHadIssue) return true;
        return Vector3.Distance(Navigator.IssuedDestination, _facingSweepIssue) > 1.45f;
    }

    private void RequestFacingSweepTarget(int index)
    {
        // FirstClearLook picks a target by stride from index using the clearance values; a
        // negative result means none qualified, so the wrapped index is tried as a room-side look,
        // and the sweep ends if that also fails.
        int look = BlacksiteIdlePolicy.FirstClearLook(_facingSweepClear, _facingSweepCount, index, _facingSweepStride);
        Vector3 target;
        if (look >= 0)
        {
            target = _facingSweepTargets[look];
        }
        else
        {
            look = (index % _facingSweepCount + _facingSweepCount) % _facingSweepCount;
            if (!TryRoomSideLook(_facingSweepTargets[look], out target))
            {
                EndFacingSweep();
                return;
            }
        }
        _facingSweepIndex = look;
        FacePoint(target, BlacksiteRetrievalTuning.GetFacingSweepHoldSeconds(AnimationSeed, look));
    }

    /// <summary>
    /// Returns the free distance along the horizontal bearing from 1.6 above the soldier, capped at
    /// 2 when nothing is hit; a degenerate bearing scores 0.
    /// </summary>
    private float LookClearance(Vector3 bearing)
    {
        bearing.y = 0f;
        if (bearing.sqrMagnitude <= 0.0001f) return 0f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        BlacksiteHitchTracer.CountPhysicsQuery();
        if (!Physics.Raycast(transform.position + Vector3.up * 1.6f, bearing.normalized, out RaycastHit hit,
            2f, mask, QueryTriggerInteraction.Ignore))
            return 2f;
        return hit.distance;
    }
}
