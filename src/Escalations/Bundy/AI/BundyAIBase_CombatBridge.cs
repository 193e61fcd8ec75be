/*
 * Ties Bundy's combat state to contact tests against players, to where finisher blood appears, and
 * to networked animator playback. A lunge attack latches a player found touching it during the
 * attack's active window, and the latch stays readable for a short grace period. The chainsaw prop
 * and its renderers are cached per instance, while player colliders and blood renderers are cached
 * statically; the Invalidate methods drop those caches. Finisher blood points start from the saw's
 * bounds and are clamped into a height band of the victim's visual bounds. Server-side siege and
 * chained swing entry points send ClientRpcs so that each peer drives its own animator, and the
 * server also writes into NetworkAnimator's transition latch for spins.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using ZENRIRIXCore;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase
{
    /// <summary>
    /// Returns true when a contact latch exists or was just made. Only non-grab attacks that need
    /// physical contact, have no confirmed hit yet, have an active lunge and are inside [window
    /// start, window end] can latch. The source argument only feeds the debug log.
    /// </summary>
    private bool TryLatchPhysicalBasicAttackContact(string source)
    {
        if (_actionKind != ActionKind.Attack ||
            _attackHitConfirmed ||
            _activeAttackCountsAsGrab ||
            !RequiresPhysicalBasicAttackContact ||
            !_lungeActive ||
            Time.time < _attackActiveWindowStartAt)
            return false;

        // Once the window has closed this returns false before the existing latch is read, so the
        // latch grace period only helps callers that read the latch directly.
        if (Time.time > _attackActiveWindowEndAt)
            return false;

        // A latch that is still valid is kept and the victim is not resolved again, so the first
        // contact in a lunge wins.
        if (TryGetLatchedBasicAttackContactTarget(out _))
            return true;

        PlayerControllerB? victim = ResolvePhysicalBasicAttackContactTarget();
        if (victim == null)
            return false;

        _latchedBasicAttackContactTarget = victim;
        _latchedBasicAttackContactAt = Time.time;
        // Root-to-root distance at the moment of contact. It is stored for later use and shown in
        // the debug line, for example rootDistance=1.62m.
        _latchedBasicAttackRootDistance = Vector3.Distance(transform.position, victim.transform.position);
        if (DebugLogs)
        {
            LogAnimEvent(
                "OnAttackImpact",
                "latched physical lunge contact; source=" + source + ", victim=" + PlayerLabel(victim) + ", " +
                $"rootDistance={_latchedBasicAttackRootDistance:F2}m, runtime-saw-contact=true");
        }

        return true;
    }

    /// <summary>
    /// The latch expires when the player is no longer living, when BasicAttackContactLatchSeconds
    /// have passed since it was made, or when that many seconds have passed since the active window
    /// closed. Expiry clears all three latch fields. Example: a latch made at t=2.0 with a 0.25 s
    /// latch and a window end of 2.1 is valid through 2.25 and is cleared at 2.26.
    /// </summary>
    private bool TryGetLatchedBasicAttackContactTarget(out PlayerControllerB? target)
    {
        target = null;
        if (_latchedBasicAttackContactTarget == null)
            return false;

        if (!IsLivingPlayer(_latchedBasicAttackContactTarget) ||
            Time.time > _latchedBasicAttackContactAt + BasicAttackContactLatchSeconds ||
            Time.time > _attackActiveWindowEndAt + BasicAttackContactLatchSeconds)
        {
            ClearBasicAttackContactLatch();
            return false;
        }

        target = _latchedBasicAttackContactTarget;
        return true;
    }

    /// <summary>
    /// True only for a non-null target equal to the currently valid latch. Calling it can clear an
    /// expired latch as a side effect.
    /// </summary>
    private bool IsLatchedBasicAttackContactTarget(PlayerControllerB? target)
    {
        return target != null &&
               TryGetLatchedBasicAttackContactTarget(out PlayerControllerB? latched) &&
               latched == target;
    }

    private void ClearBasicAttackContactLatch()
    {
        _latchedBasicAttackContactTarget = null;
        // Negative infinity makes any later age check on a cleared stamp read as long expired.
        _latchedBasicAttackContactAt = float.NegativeInfinity;
        _latchedBasicAttackRootDistance = 0f;
    }

    private void InvalidateRuntimeChainsawPropCache()
    {
        // Both caches go together because the renderer array belongs to the prop it was gathered
        // from.
        _runtimeChainsawPropCache = null;
        _runtimeChainsawRendererCache = null;
    }

    private Transform? GetRuntimeChainsawProp()
    {
        // Unity's overloaded null check also treats a destroyed prop as null, so the child search
        // runs again and the stale renderer array is dropped with it.
        if (_runtimeChainsawPropCache == null)
        {
            _runtimeChainsawPropCache = FindChildRecursive(transform, RuntimeChainsawPropName);
            _runtimeChainsawRendererCache = null;
        }

        return _runtimeChainsawPropCache;
    }

    private Renderer[]? GetRuntimeChainsawRenderers(Transform? prop)
    {
        if (prop == null)
            return null;

        // An empty array also triggers a rescan, so a prop that had no renderers is searched again
        // on each call. Inactive children are included, and particle renderers are left out.
        if (_runtimeChainsawRendererCache == null || _runtimeChainsawRendererCache.Length == 0)
        {
            _runtimeChainsawRendererCache = Array.FindAll(
                prop.GetComponentsInChildren<Renderer>(true),
                renderer => renderer is not ParticleSystemRenderer);
        }

        return _runtimeChainsawRendererCache;
    }

    /// <summary>
    /// Samples five evenly spaced points from start to end (t = 0, 0.25, 0.5, 0.75, 1) and tests
    /// every living, active player at each point. The threshold starts at radius and uses &lt;=, so
    /// a player exactly at radius counts and later ties replace earlier ones. With no hit the
    /// result is null and closestContactDistance stays equal to radius.
    /// </summary>
    private static PlayerControllerB? FindClosestPlayerAlongAttackSweep(
        PlayerControllerB[] players,
        Vector3 start,
        Vector3 end,
        float radius,
        out float closestContactDistance)
    {
        PlayerControllerB? closest = null;
        closestContactDistance = radius;
        for (int sample = 0; sample < 5; sample++)
        {
            float t = sample / 4f;
            Vector3 point = Vector3.Lerp(start, end, t);
            foreach (PlayerControllerB player in players)
            {
                if (player == null || player.isPlayerDead || !player.gameObject.activeInHierarchy)
                    continue;

                float distance = DistanceToPlayerCollision(player, point);
                if (distance <= closestContactDistance)
                {
                    closest = player;
                    closestContactDistance = distance;
                }
            }
        }

        return closest;
    }

    /// <summary>
    /// Returns true when at least one enabled contact renderer of the saw is within reach of
    /// Bundy's root. closest is set only when a player's collision lies within contactPadding. With
    /// no contact, the outputs still carry the nearest miss distance and saw point, or the bounds
    /// center when no player was tested. aggregateBounds only covers renderers that passed the
    /// reach check.
    /// </summary>
    private bool TryFindClosestPlayerTouchingRuntimeChainsaw(
        PlayerControllerB[]? players,
        float contactPadding,
        out PlayerControllerB? closest,
        out float closestContactDistance,
        out Vector3 closestSawPoint,
        out Bounds aggregateBounds)
    {
        closest = null;
        closestContactDistance = float.PositiveInfinity;
        closestSawPoint = Vector3.zero;
        aggregateBounds = default;
        if (players == null)
            return false;

        Transform? prop = GetRuntimeChainsawProp();
        if (prop == null)
            return false;

        Renderer[]? renderers = GetRuntimeChainsawRenderers(prop);
        if (renderers == null)
            return false;

        bool hasBounds = false;
        bool hasNearest = false;
        Vector3 nearestPoint = Vector3.zero;
        float nearestDistance = float.PositiveInfinity;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null ||
                !renderer.enabled ||
                !renderer.gameObject.activeInHierarchy ||
                !IsRuntimeChainsawContactRenderer(renderer))
                continue;

            Bounds rendererBounds = renderer.bounds;
            // A renderer whose bounds lie farther than MaxPhysicalBasicAttackRootReach from this
            // raised root point is ignored for both the aggregate bounds and contact.
            Vector3 rootPoint = transform.position + Vector3.up * BasicAttackContactVerticalOffset;
            if (Vector3.Distance(rootPoint, rendererBounds.ClosestPoint(rootPoint)) > MaxPhysicalBasicAttackRootReach)
                continue;

            if (!hasBounds)
            {
                aggregateBounds = rendererBounds;
                hasBounds = true;
            }
            else
            {
                aggregateBounds.Encapsulate(rendererBounds);
            }

            foreach (PlayerControllerB player in players)
            {
                if (player == null || player.isPlayerDead || !player.gameObject.activeInHierarchy)
                    continue;

                // A chest-height point 0.9 units above the player's feet picks the nearest point
                // on the saw box. That saw point is then measured against the player's actual
                // colliders.
                Vector3 playerCenter = player.transform.position + Vector3.up * 0.9f;
                Vector3 sawPoint = rendererBounds.ClosestPoint(playerCenter);
                float distance = DistanceToPlayerCollision(player, sawPoint);
                // The nearest miss is tracked regardless of padding so that it can be reported
                // when nobody is in contact.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestPoint = sawPoint;
                    hasNearest = true;
                }

                // Both tests use <=, so on equal distances the later player or renderer replaces
                // the earlier one.
                if (distance <= contactPadding && distance <= closestContactDistance)
                {
                    closest = player;
                    closestContactDistance = distance;
                    closestSawPoint = sawPoint;
                }
            }
        }

        if (!hasBounds)
            return false;

        if (closest == null)
        {
            closestContactDistance = hasNearest ? nearestDistance : float.PositiveInfinity;
            closestSawPoint = hasNearest ? nearestPoint : aggregateBounds.center;
        }

        return true;
    }

    /// <summary>
    /// Trail, line and other renderer types on the prop never count for contact, but they do count
    /// in TryGetRuntimeChainsawBounds.
    /// </summary>
    private static bool IsRuntimeChainsawContactRenderer(Renderer renderer)
    {
        return renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
    }

    /// <summary>
    /// Unlike the contact search, this unions every enabled, active renderer on the prop, with no
    /// type or reach filter.
    /// </summary>
    private bool TryGetRuntimeChainsawBounds(out Bounds bounds)
    {
        bounds = default;
        Transform? prop = GetRuntimeChainsawProp();
        if (prop == null)
            return false;

        Renderer[]? renderers = GetRuntimeChainsawRenderers(prop);
        if (renderers == null)
            return false;

        bool hasBounds = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                continue;

            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return hasBounds;
    }

    internal Vector3 ResolveFinisherBloodContactPoint(PlayerControllerB? victim)
    {
        // Uses the body index of the finisher that is currently running.
        return ResolveFinisherBloodContactPoint(victim, _activeFinisherBodyIndex);
    }

    /// <summary>
    /// Tries three points in order: the nearest point on the saw bounds to the victim's blood
    /// center, then a point 0.45 units ahead of the prop along its forward axis, then the blood
    /// center itself. The first two are clamped into the body band for bodyIndex. A null victim
    /// yields Vector3.zero, because GetPlayerBloodCenter returns zero for null.
    /// </summary>
    internal Vector3 ResolveFinisherBloodContactPoint(PlayerControllerB? victim, int bodyIndex)
    {
        Vector3 fallback = GetPlayerBloodCenter(victim);
        if (victim == null)
            return fallback;

        Bounds playerBounds = GetPlayerBloodBounds(victim);
        Vector3 center = GetPlayerBloodCenter(victim);
        GetFinisherBloodBodyBand(bodyIndex, out float minFraction, out float maxFraction);
        if (TryGetRuntimeChainsawBounds(out Bounds sawBounds))
            return ClampFinisherBloodPointToBodyBand(sawBounds.ClosestPoint(center), playerBounds, center, minFraction, maxFraction);

        Transform? prop = GetRuntimeChainsawProp();
        if (prop != null)
        {
            // Falls back to Bundy's forward axis when the prop's forward axis has near-zero
            // length.
            Vector3 sawForward = prop.forward.sqrMagnitude > 0.001f ? prop.forward.normalized : transform.forward;
            return ClampFinisherBloodPointToBodyBand(prop.position + sawForward * 0.45f, playerBounds, center, minFraction, maxFraction);
        }

        return fallback;
    }

    /// <summary>
    /// Takes the horizontal direction from 1.05 units above Bundy's root to the contact point, then
    /// tips it upward. If that direction has a squared length under 0.001, it falls back to the
    /// direction toward the victim, then Bundy's forward, then world forward. Example: a horizontal
    /// direction of (1,0,0) becomes (1,0.35,0) normalized, about (0.944, 0.330, 0).
    /// </summary>
    internal Vector3 ResolveFinisherBloodDirection(Vector3 contactPoint, PlayerControllerB? victim)
    {
        Vector3 origin = transform.position + Vector3.up * 1.05f;
        Vector3 direction = contactPoint - origin;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f && victim != null)
        {
            direction = victim.transform.position - transform.position;
            direction.y = 0f;
        }

        if (direction.sqrMagnitude < 0.001f)
        {
            direction = transform.forward;
            direction.y = 0f;
        }

        if (direction.sqrMagnitude < 0.001f)
            direction = Vector3.forward;

        direction.Normalize();
        return (direction + Vector3.up * 0.35f).normalized;
    }

    internal Quaternion ResolveFinisherBloodRotation(Vector3 contactPoint, PlayerControllerB? victim)
    {
        // The direction always keeps a unit horizontal part, so it is never parallel to world up
        // and LookRotation stays well defined.
        return Quaternion.LookRotation(ResolveFinisherBloodDirection(contactPoint, victim), Vector3.up);
    }

    /// <summary>
    /// Clamps the body index to 0..2 and maps it to a pair of height fractions of the victim's
    /// bounds. Index 0 gets 0.74–0.94, index 2 and the default case (only index 1 after clamping)
    /// take their limits from class constants. Example: -3 maps to case 0 and 7 maps to case 2.
    /// </summary>
    private static void GetFinisherBloodBodyBand(int bodyIndex, out float minFraction, out float maxFraction)
    {
        switch (Mathf.Clamp(bodyIndex, 0, 2))
        {
            case 0:
                minFraction = 0.74f;
                maxFraction = 0.94f;
                return;
            case 2:
                minFraction = ChainsawWallImpactProbeRadius;
                maxFraction = 0.68f;
                return;
            default:
                minFraction = 0.45f;
                maxFraction = SawStallDwellSeconds;
                return;
        }
    }

    internal static void InvalidateAttackContactColliderCache()
    {
        // This cache is static and keyed by player, so clearing it makes every Bundy gather each
        // player's colliders again.
        s_attackContactColliderCache.Clear();
    }

    /// <summary>
    /// Gathers all child colliders once per player, including inactive ones; disabled ones are
    /// filtered out at use time. A stored null entry is treated as missing.
    /// </summary>
    private static Collider[] GetAttackContactColliders(PlayerControllerB player)
    {
        if (!s_attackContactColliderCache.TryGetValue(player, out Collider[]? colliders) || colliders == null)
        {
            colliders = player.GetComponentsInChildren<Collider>(true);
            s_attackContactColliderCache[player] = colliders;
        }

        return colliders;
    }

    /// <summary>
    /// Starts from the distance to a point 0.9 units above the player's root, then keeps the
    /// minimum over each enabled, active collider's closest point. Collider.ClosestPoint returns
    /// the point itself when it is inside, so 0 means overlap. Example: a point 2 m from that chest
    /// point but 0.3 m from a collider returns 0.3.
    /// </summary>
    internal static float DistanceToPlayerCollision(PlayerControllerB? player, Vector3 point)
    {
        if (player == null)
            return float.PositiveInfinity;

        float closest = Vector3.Distance(point, player.transform.position + Vector3.up * 0.9f);
        foreach (Collider collider in GetAttackContactColliders(player))
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                continue;

            Vector3 contact = collider.ClosestPoint(point);
            float distance = Vector3.Distance(point, contact);
            if (distance < closest)
                closest = distance;
        }

        return closest;
    }

    /// <summary>
    /// Uses the horizontal center of the visual bounds at a height fraction of their size. Without
    /// visual renderers it falls back to 1.18 units above the body animator, or above the root when
    /// there is no animator.
    /// </summary>
    private static Vector3 GetPlayerBloodCenter(PlayerControllerB? player)
    {
        if (player == null)
            return Vector3.zero;

        if (TryGetPlayerVisualBloodBounds(player, out Bounds bounds))
        {
            return new Vector3(
                bounds.center.x,
                bounds.min.y + bounds.size.y * ChainsawWallImpactMaxVerticalNormal,
                bounds.center.z);
        }

        Transform anchor = player.playerBodyAnimator != null ? player.playerBodyAnimator.transform : player.transform;
        return anchor.position + Vector3.up * 1.18f;
    }

    private static Bounds GetPlayerBloodBounds(PlayerControllerB? player)
    {
        if (TryGetPlayerVisualBloodBounds(player, out Bounds bounds))
            return bounds;

        // Without visual bounds, builds a box around the fallback center that is 0.9 units wide
        // and deep.
        return new Bounds(GetPlayerBloodCenter(player), new Vector3(0.9f, LoopModulationAbsoluteMaxPitch, 0.9f));
    }

    /// <summary>
    /// Points rejected by IsFinite are replaced by fallbackCenter, and near-zero-size bounds return
    /// the point unclamped. Otherwise the height is clamped into the band, a point more than 0.35
    /// units off the body box is pulled 65% of the way toward it, and the height is clamped again
    /// because the pull can move it. Example: a box starting at y 0 with height 2 and band
    /// 0.74–0.94 allows y 1.48–1.88, so a point at y 2.5 ends at 1.88.
    /// </summary>
    private static Vector3 ClampFinisherBloodPointToBodyBand(
        Vector3 point,
        Bounds playerBounds,
        Vector3 fallbackCenter,
        float minFraction,
        float maxFraction)
    {
        if (!IsFinite(point))
            point = fallbackCenter;

        if (playerBounds.size.sqrMagnitude < 0.001f)
            return point;

        float minY = playerBounds.min.y + playerBounds.size.y * minFraction;
        float maxY = playerBounds.min.y + playerBounds.size.y * maxFraction;
        Vector3 clamped = point;
        clamped.y = Mathf.Clamp(clamped.y, minY, maxY);
        Vector3 onBody = playerBounds.ClosestPoint(clamped);
        if (Vector3.Distance(clamped, onBody) > 0.35f)
            clamped = Vector3.Lerp(clamped, onBody, 0.65f);

        clamped.y = Mathf.Clamp(clamped.y, minY, maxY);
        return clamped;
    }

    internal static void InvalidatePlayerBloodRendererCache()
    {
        // The blood renderer cache holds a single player at a time.
        s_bloodRendererCachePlayer = null;
        s_bloodRendererCache = null;
    }

    /// <summary>
    /// Requesting a different player rebuilds the array and replaces the cached one, so alternating
    /// between two players rebuilds on every switch. The HashSet drops renderers reached through
    /// more than one root.
    /// </summary>
    private static Renderer[] GetPlayerBloodRenderers(PlayerControllerB player)
    {
        if (s_bloodRendererCache == null || !ReferenceEquals(s_bloodRendererCachePlayer, player))
        {
            HashSet<Renderer> renderers = new HashSet<Renderer>();
            AddBloodRenderer(renderers, player.thisPlayerModel);
            AddBloodRenderer(renderers, player.thisPlayerModelLOD1);
            AddBloodRenderer(renderers, player.thisPlayerModelLOD2);
            AddBloodRenderers(renderers, player.thisPlayerBody != null ? player.thisPlayerBody.gameObject : null);
            AddBloodRenderers(renderers, player.playerBodyAnimator != null ? player.playerBodyAnimator.gameObject : null);
            AddBloodRenderers(renderers, player.meshContainer != null ? player.meshContainer.gameObject : null);
            Renderer[] cache = new Renderer[renderers.Count];
            renderers.CopyTo(cache);
            s_bloodRendererCache = cache;
            s_bloodRendererCachePlayer = player;
        }

        return s_bloodRendererCache;
    }

    /// <summary>
    /// Unions the bounds of each enabled, active renderer from the cached set. It returns false
    /// when none qualify.
    /// </summary>
    private static bool TryGetPlayerVisualBloodBounds(PlayerControllerB? player, out Bounds bounds)
    {
        bounds = default;
        if (player == null)
            return false;

        Renderer[] renderers = GetPlayerBloodRenderers(player);
        bool hasBounds = false;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                continue;

            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return hasBounds;
    }

    private static void AddBloodRenderers(HashSet<Renderer>? renderers, GameObject? root)
    {
        if (renderers == null || root == null)
            return;

        // Inactive children are included here; whether they are enabled and active is checked when
        // bounds are built.
        Renderer[] children = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < children.Length; i++)
        {
            AddBloodRenderer(renderers, children[i]);
        }
    }

    private static void AddBloodRenderer(HashSet<Renderer>? renderers, Renderer? renderer)
    {
        if (renderers == null || renderer == null)
            return;

        if (!IsUsablePlayerBloodRenderer(renderer))
            return;

        renderers.Add(renderer);
    }

    /// <summary>
    /// Rejects a renderer whose lowercased renderer name plus object name contains "arm", "hand",
    /// "item" or "map". These are substring tests, so a name such as "Armature" is rejected too.
    /// </summary>
    private static bool IsUsablePlayerBloodRenderer(Renderer? renderer)
    {
        if (renderer == null)
            return false;

        string rendererName = renderer.name ?? string.Empty;
        string objectName = renderer.gameObject != null
            ? renderer.gameObject.name ?? string.Empty
            : string.Empty;
        string combined = (rendererName + " " + objectName).ToLowerInvariant();
        if (combined.Contains("arm") || combined.Contains("hand") || combined.Contains("item") || combined.Contains("map"))
            return false;

        return true;
    }

    /// <summary>
    /// Prefers the grabbed target, then the action target, then ResolveActionTarget with
    /// fallbackRange; a dead or missing target is passed over.
    /// </summary>
    private PlayerControllerB? ResolveLockedActionTarget(float fallbackRange)
    {
        if (IsLivingPlayer(_grabbedTarget))
            return _grabbedTarget;

        if (IsLivingPlayer(_actionTarget))
            return _actionTarget;

        return ResolveActionTarget(fallbackRange);
    }

    protected void SetMotionIdle()
    {
        SetMotionState(BundyAnimatorParams.MotionIdle);
    }

    protected void SetMotionWalk()
    {
        SetMotionState(BundyAnimatorParams.MotionWalk);
    }

    protected void SetMotionRun()
    {
        SetMotionState(BundyAnimatorParams.MotionRun);
    }

    /// <summary>
    /// The motion wrappers above all route through the "MotionState" integer parameter.
    /// </summary>
    protected void SetMotionState(int motionState)
    {
        SetAnimatorInteger("MotionState", motionState);
    }

    /// <summary>
    /// AttackIndex is set before DoAttack so that it is already in place when the trigger is set.
    /// </summary>
    protected void PlayAttack(int attackIndex)
    {
        SetAnimatorInteger("AttackIndex", attackIndex);
        SetAnimatorTrigger("DoAttack");
    }

    /// <summary>
    /// Runs on the server only, and is ignored when Bundy is dead, the socket position is not
    /// finite, or an action, turn clip or paired root lock is active. The server faces the socket,
    /// picks an index that accounts for the previous swing, and broadcasts it so clients face the
    /// socket and play the same attack. The saw swell pulse lasts the impact delay plus 0.3 s.
    /// </summary>
    public void OnBatterySiegeSwingPulse(Vector3 socketWorldPosition)
    {
        if (!IsServer ||
            isEnemyDead ||
            !IsFiniteVector(socketWorldPosition) ||
            IsActionLocked() ||
            IsTurnClipRootLockActive() ||
            _pairedActionRootLockActive)
            return;

        FaceActionPoint(socketWorldPosition);
        int attackIndex = SelectBasicAttackIndex(1, _lastBatterySiegeSwingAttackIndex);
        _lastBatterySiegeSwingAttackIndex = attackIndex;
        _batterySiegeSwingPoseActive = true;
        PlayBatterySiegeSwingClientRpc(attackIndex, socketWorldPosition);
        PlayRandomVocal(BundyAudioCue.AttackVocal);
        PlayRandomBundyAudio(BundyAudioCue.ChainsawWallImpact, 1f, 0.92f, 1.06f);
        if (UsesMovementLoopSwingModulation && !_sawStalled)
            PulseChainsawSwellClientRpc(GetBasicAttackImpactDelay(attackIndex) + 0.3f);

        if (DebugLogs)
        {
            LogInfo(
                "[BundySiege] swing pulse socket=" + FormatVector(socketWorldPosition) + ", " +
                $"attackIndex={attackIndex}");
        }
    }

    public void OnBatterySiegeAnimationStopped()
    {
        // Acts only when a siege swing pose was started.
        if (!IsServer || !_batterySiegeSwingPoseActive)
            return;

        // An animator reset is requested only when no lock owns the pose, so a running action or
        // turn is not cross-faded into idle.
        bool resetAnimator = !IsActionLocked() && !IsTurnClipRootLockActive() && !_pairedActionRootLockActive;
        StopBatterySiegeAnimationClientRpc(resetAnimator);
        _batterySiegeSwingPoseActive = false;
    }

    /// <summary>
    /// Checks again locally for death and a non-finite position before facing the socket and
    /// playing.
    /// </summary>
    [ClientRpc]
    private void PlayBatterySiegeSwingClientRpc(int attackIndex, Vector3 socketWorldPosition)
    {
        if (isEnemyDead || !IsFiniteVector(socketWorldPosition))
            return;

        FaceActionPoint(socketWorldPosition);
        _batterySiegeSwingPoseActive = true;
        PlayAttack(attackIndex);
    }

    [ClientRpc]
    private void StopBatterySiegeAnimationClientRpc(bool resetAnimator)
    {
        // The pose flag is cleared even when no reset follows. The reset clears a pending DoAttack
        // and cross-fades layer 0 to idle, with the duration floored at 0.01.
        _batterySiegeSwingPoseActive = false;
        if (!resetAnimator || creatureAnimator == null)
            return;

        creatureAnimator.ResetTrigger("DoAttack");
        creatureAnimator.CrossFade(
            BaseLayerIdleStateHash,
            Mathf.Max(0.01f, BasicAttackVisualExitBlendSeconds),
            0,
            0f);
    }

    [ClientRpc]
    private void PlayChainAttackSwingCrossFadeClientRpc(
        int attackIndex,
        float blendSeconds,
        float entryOffsetSeconds)
    {
        ApplyChainAttackSwingCrossFade(attackIndex, blendSeconds, entryOffsetSeconds);
    }

    /// <summary>
    /// SpinLoopAttackIndex selects the full spin and is guarded by the blocker check; index 1
    /// selects the right swing, and any other index selects the left swing. Clearing DoAttack first
    /// stops a pending trigger from firing a second transition over this cross-fade. The blend is
    /// floored at 0.01 s and the entry offset at 0.
    /// </summary>
    protected void ApplyChainAttackSwingCrossFade(
        int attackIndex,
        float blendSeconds,
        float entryOffsetSeconds)
    {
        if (creatureAnimator == null)
            return;

        bool full360Spin = attackIndex == SpinLoopAttackIndex;
        if (full360Spin)
        {
            string? blocker = GetSpinRevolutionBlendBlocker();
            if (blocker != null)
            {
                if (ShouldLog(BundyLogCategory.Combat, 1))
                    LogDiagnostic(
                        BundyLogCategory.Combat,
                        1,
                        "BundySpinLoop blend skipped: " + blocker + ", state=" + GetCurrentAnimatorStateName() + ".");
                return;
            }
        }

        creatureAnimator.ResetTrigger("DoAttack");
        int stateHash = full360Spin
            ? ChainAttackFullSpinStateHash
            : attackIndex == 1
                ? ChainAttackRightSwingStateHash
                : ChainAttackLeftSwingStateHash;
        creatureAnimator.CrossFadeInFixedTime(
            stateHash,
            Mathf.Max(0.01f, blendSeconds),
            0,
            Mathf.Max(0f, entryOffsetSeconds));

        // Only the server writes the spin into NetworkAnimator's latch.
        if (full360Spin && IsServer)
            MarkSpinCrossFadeReported();
    }

    /// <summary>
    /// Writes the full spin path hash into the NetworkAnimator's transition-hash latch, found
    /// by reflection, after a spin revolution's cross-fade. Warns once when the latch cannot be reached.
    /// </summary>
    private void MarkSpinCrossFadeReported()
    {
        // The resolved flags make each reflection or component lookup run once, even when it finds
        // nothing.
        if (!_networkAnimatorTransitionHashResolved)
        {
            _networkAnimatorTransitionHashResolved = true;
            _networkAnimatorTransitionHashField = typeof(NetworkAnimator).GetField(
                "m_TransitionHash",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        if (!_rootNetworkAnimatorResolved)
        {
            _rootNetworkAnimatorResolved = true;
            _rootNetworkAnimator = GetComponent<NetworkAnimator>();
        }

        // The latch is written only when this object's NetworkAnimator drives the same Animator as
        // creatureAnimator.
        int[]? latch = _networkAnimatorTransitionHashField != null &&
                       _rootNetworkAnimator != null &&
                       _rootNetworkAnimator.Animator == creatureAnimator
            ? _networkAnimatorTransitionHashField.GetValue(_rootNetworkAnimator) as int[]
            : null;
        if (latch != null && latch.Length > 0)
        {
            latch[0] = ChainAttackFullSpinFullPathHash;
            return;
        }

        // The outer check skips building the diagnostic string once the warning has been issued.
        if (!_spinCrossFadeMarkWarned)
        {
            WarnOnce(
                ref _spinCrossFadeMarkWarned,
                "Spin revolutions are not marked as reported to NetworkAnimator " +
                $"(component={_rootNetworkAnimator != null}, " +
                $"m_TransitionHash={_networkAnimatorTransitionHashField != null}, " +
                $"drivesBody={_rootNetworkAnimator != null && _rootNetworkAnimator.Animator == creatureAnimator}, " +
                $"latchLength={latch?.Length ?? -1}); clients also get its own cross-fade.");
        }
    }

    /// <summary>
    /// Returns why a spin cross-fade cannot safely be applied right now, or null when it can.
    /// </summary>
    private string? GetSpinRevolutionBlendBlocker()
    {
        // Checks run in order and the first failing one is reported.
        if (creatureAnimator == null)
            return "no animator";

        if (isEnemyDead)
            return "dead";

        if (_staggerKnockdownActive)
            return "knockdown running";

        if (creatureAnimator.GetBool("DoStagger"))
            return "stagger pending";

        // A spin may only blend from the spin itself or from idle, walk or run, and only when any
        // running transition also ends in one of those states.
        if (!IsSpinRejoinState(creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash))
            return "current state is neither the spin nor idle/locomotion";

        if (creatureAnimator.IsInTransition(0) &&
            !IsSpinRejoinState(creatureAnimator.GetNextAnimatorStateInfo(0).shortNameHash))
            return "transition leads to neither the spin nor idle/locomotion";

        return null;
    }

    private static bool IsSpinRejoinState(int shortNameHash)
    {
        return shortNameHash == ChainAttackFullSpinStateHash ||
               shortNameHash == IdleStateHash ||
               shortNameHash == WalkForwardStateHash ||
               shortNameHash == RunForwardStateHash;
    }

    /// <summary>
    /// Rejects NaN or infinity on any axis before a position is used for facing or sent through an
    /// RPC.
    /// </summary>
    private static bool IsFiniteVector(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    protected void PlayEmote(int emoteIndex)
    {
        // The Emote action is begun before the animator is driven, and EmoteIndex is set before
        // DoEmote, in the same order as PlayAttack.
        BeginTimedAction(ActionKind.Emote, targetPlayer, 0f, 0f, 2f, double.PositiveInfinity);
        SetAnimatorInteger("EmoteIndex", emoteIndex);
        SetAnimatorTrigger("DoEmote");
    }
}
