/*
 * Shifts this object's local height each frame so the character's feet meet the ground beneath
 * them, but only in idle, walk and run motion states. LateUpdate asks ShouldGround whether
 * grounding applies. TryComputeOffset then finds the feet (humanoid avatar bones, or named
 * transforms when the avatar is not humanoid), and TrySampleFoot sphere-casts down under each foot
 * to measure its distance from the ground. The most negative reading, never positive and clamped,
 * is eased toward with exponential smoothing and written through ApplyOffset. _appliedOffset holds
 * the shift currently in localPosition.y, so ApplyOffset and ClearAppliedOffset can replace or
 * remove it without stacking shifts across frames.
 */
using System;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy;

public sealed class BundyChainsawFootGrounding : MonoBehaviour
{
    /// <summary>
    /// Taken from this object in Awake if left unset; while it is null, LateUpdate only removes any
    /// existing shift.
    /// </summary>
    public Animator animator;
    public BundyAIBase ai;

    /// <summary>
    /// When true and the avatar is not humanoid, the feet are located through the two path strings
    /// below; when false, such rigs get no grounding at all.
    /// </summary>
    public bool useGenericFootFallback = true;
    public string genericLeftFootPath = "Armature/root/pelvis/thigh_l/calf_l/foot_l";
    public string genericRightFootPath = "Armature/root/pelvis/thigh_r/calf_r/foot_r";
    /// <summary>
    /// Added to visualGroundBias to give the height from the generic foot bone down to the sole:
    /// 0.236 + (-0.055) = 0.181. Humanoid bones use 0 instead.
    /// </summary>
    public float genericFootBoneGroundHeight = 0.236f;
    public float visualGroundBias = -0.055f;

    /// <summary>
    /// Each cast starts probeHeight above the foot and sweeps probeDistance down, so with 0.8 and
    /// 1.7 the sphere's centre reaches 0.9 below the foot.
    /// </summary>
    public float probeHeight = 0.8f;
    public float probeDistance = 1.7f;
    public float footRadius = 0.12f;
    public float groundClearance = 0.035f;
    public float maxDownOffset = 0.28f;
    public float maxUpOffset = 0.24f;
    public float smoothSpeed = 8f;
    public float maxSlopeAngle = 58f;

    /// <summary>
    /// Hit buffer shared by both foot casts; hits beyond eight are not reported.
    /// </summary>
    private readonly RaycastHit[] _groundHits = new RaycastHit[8];
    private const float MinCastHitDistance = 0.001f;
    private const float MinGroundNormalSqrMagnitude = 0.5f;
    private Transform _genericLeftFoot;
    private Transform _genericRightFoot;
    private float _currentOffset;
    /// <summary>
    /// Shift currently added to localPosition.y, kept apart from _currentOffset so it can be
    /// subtracted exactly before a new value is written.
    /// </summary>
    private float _appliedOffset;
    /// <summary>
    /// Earliest time of the next debug log line, which limits logging to once every half second.
    /// </summary>
    private float _nextLogAt;

    private void Awake()
    {
        if (animator == null) animator = GetComponent<Animator>();
        if (ai == null) ai = GetComponentInParent<BundyAIBase>();
        ResolveGenericFeet();
    }

    private void LateUpdate()
    {
        if (animator == null)
        {
            ClearAppliedOffset();
            return;
        }

        if (!ShouldGround())
        {
            ClearAppliedOffset();
            return;
        }

        // A failed sample eases back toward zero rather than holding the last offset.
        float target = TryComputeOffset(out float sampledOffset) ? sampledOffset : 0f;

        // smoothSpeed is interpreted as an exponential response speed,
        // not as Mathf.Lerp's t parameter directly.
        // t is normalized so the response is correct across different frame rates.
        float t = 1f - Mathf.Exp(-smoothSpeed * Time.deltaTime);

        // With smoothSpeed 8 at 60 fps, t = 1 - e^(-0.133) ≈ 0.125, so each frame closes about an
        // eighth of the gap to the target.
        _currentOffset = Mathf.Lerp(_currentOffset, target, t);
        ApplyOffset(_currentOffset);
    }

    private void ApplyOffset(float offset)
    {
        Vector3 position = transform.localPosition;
        // Removing the previous shift before adding the new one makes each write a replacement, so
        // repeated calls do not accumulate.
        position.y = position.y - _appliedOffset + offset;
        transform.localPosition = position;
        _appliedOffset = offset;
    }

    private void ClearAppliedOffset()
    {
        // Skips the write when the shift is negligible, but both offsets are still zeroed so
        // smoothing restarts from zero.
        if (Mathf.Abs(_appliedOffset) > 0.0001f)
        {
            Vector3 position = transform.localPosition;
            position.y -= _appliedOffset;
            transform.localPosition = position;
        }

        _currentOffset = 0f;
        _appliedOffset = 0f;
    }

    private bool ShouldGround()
    {
        if (animator == null) return false;
        if (BundyPlugin.ModConfig?.ChainsawFootGroundingEnabled?.Value != true) return false;
        if (ai != null && !ai.AllowsChainsawFootGrounding) return false;

        // Any exception from these checks disables grounding for the frame instead of escaping
        // LateUpdate.
        try
        {
            if (ai != null && BundyAttackerPlayableController.IsActive(ai)) return false;

            int motionState = animator.GetInteger("MotionState");
            return motionState == BundyAnimatorParams.MotionIdle
                || motionState == BundyAnimatorParams.MotionWalk
                || motionState == BundyAnimatorParams.MotionRun;
        }
        catch
        {
            return false;
        }
    }

    private bool TryComputeOffset(out float offset)
    {
        offset = 0f;

        // A humanoid avatar supplies foot bones directly, with a sole height of zero; otherwise
        // the generic paths and the configured sole height are used.
        bool hasConfiguredAvatar = animator.avatar != null && animator.avatar.isHuman;
        bool usingGenericFeet = false;
        Transform leftFoot;
        Transform rightFoot;
        float footGroundHeight = 0f;

        if (hasConfiguredAvatar)
        {
            leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
        }
        else
        {
            if (!useGenericFootFallback)
            {
                return false;
            }

            // Searches again only for feet not yet found, so feet that appear later are still
            // picked up.
            ResolveGenericFeet();
            leftFoot = _genericLeftFoot;
            rightFoot = _genericRightFoot;
            footGroundHeight = genericFootBoneGroundHeight + visualGroundBias;
            usingGenericFeet = true;
        }

        bool hasLeft = TrySampleFoot(leftFoot, footGroundHeight, out float leftDelta, out float leftSlope);
        bool hasRight = TrySampleFoot(rightFoot, footGroundHeight, out float rightDelta, out float rightSlope);
        // One foot is enough; the offset then follows that foot alone.
        if (!hasLeft && !hasRight) return false;

        // Takes the more negative delta. Example: leftDelta -0.1 and rightDelta -0.4 give -0.4,
        // which the clamp below limits to -maxDownOffset, -0.28.
        float offsetNeeded = hasLeft && hasRight ? Mathf.Min(leftDelta, rightDelta) : hasLeft ? leftDelta : rightDelta;
        // Positive needs, where a foot sits below its ground height, are dropped, so the result
        // only ever lowers the object.
        if (offsetNeeded > 0f) offsetNeeded = 0f;

        offset = Mathf.Clamp(offsetNeeded, -maxDownOffset, maxUpOffset);

        if (BundyPlugin.DebugLogsEnabled && Time.time >= _nextLogAt)
        {
            _nextLogAt = Time.time + 0.5f;
            BundyPlugin.Log?.LogInfo(
                $"[BundyGrounding] offset={offset:F3}, " +
                $"leftDelta={(hasLeft ? leftDelta.ToString("F3") : "<miss>")}, " +
                $"rightDelta={(hasRight ? rightDelta.ToString("F3") : "<miss>")}, " +
                $"leftSlope={leftSlope:F1}, rightSlope={rightSlope:F1}, " +
                $"generic={usingGenericFeet}");
        }

        return true;
    }

    private bool TrySampleFoot(Transform foot, float footGroundHeight, out float delta, out float slope)
    {
        delta = 0f;
        slope = 0f;
        // A foot that was not found counts as a miss, not an error.
        if (foot == null) return false;

        int hitCount = Physics.SphereCastNonAlloc(
            foot.position + Vector3.up * probeHeight,
            footRadius,
            Vector3.down,
            _groundHits,
            probeDistance,
            ResolveGroundMask(),
            QueryTriggerInteraction.Ignore);

        // Colliders in this enemy's own hierarchy are skipped below; otherwise the cast could land
        // on its own body.
        Transform enemyRoot = ai != null ? ai.transform : transform.root;

        bool hasHit = false;
        float bestDistance = float.PositiveInfinity;
        RaycastHit bestHit = default;

        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit candidate = _groundHits[i];
            if (candidate.collider == null) continue;
            // Drops hits at or near zero distance, which a sweep reports for colliders it starts
            // inside.
            if (candidate.distance <= MinCastHitDistance) continue;
            if (candidate.normal.sqrMagnitude < MinGroundNormalSqrMagnitude) continue;

            Transform hitTransform = candidate.collider.transform;
            if (enemyRoot != null && (hitTransform == enemyRoot || hitTransform.IsChildOf(enemyRoot)))
            {
                continue;
            }

            float thisSlope = Vector3.Angle(candidate.normal, Vector3.up);
            if (thisSlope > maxSlopeAngle) continue;
            // Keeps the nearest remaining hit, the highest acceptable surface under the probe.
            if (candidate.distance >= bestDistance) continue;

            hasHit = true;
            bestDistance = candidate.distance;
            bestHit = candidate;
        }

        if (!hasHit) return false;

        slope = Vector3.Angle(bestHit.normal, Vector3.up);

        // footGroundHeight is the expected height from the animated foot transform
        // down to the rendered sole/bottom of the foot model.
        float groundedFootY = bestHit.point.y + groundClearance + footGroundHeight;

        // Subtracting _appliedOffset takes the foot height without the shift this component added.
        // Example: ground at 0, clearance 0.035 and generic sole height 0.181 give groundedFootY
        // 0.216; a foot at 0.5 before the shift yields delta -0.284.
        delta = groundedFootY - (foot.position.y - _appliedOffset);
        return true;
    }

    private static int ResolveGroundMask()
    {
        // Uses the game's ground mask when a round is loaded; otherwise, or if that mask is zero,
        // it uses every layer except Ignore Raycast.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~LayerMask.GetMask("Ignore Raycast");
        return mask == 0 ? ~LayerMask.GetMask("Ignore Raycast") : mask;
    }

    private void ResolveGenericFeet()
    {
        // Found transforms are cached, and only null slots are searched again.
        if (!useGenericFootFallback || animator == null) return;

        if (_genericLeftFoot == null)
        {
            _genericLeftFoot = FindGenericFoot(genericLeftFootPath);
        }

        if (_genericRightFoot == null)
        {
            _genericRightFoot = FindGenericFoot(genericRightFootPath);
        }
    }

    private Transform FindGenericFoot(string path)
    {
        if (animator == null || string.IsNullOrWhiteSpace(path)) return null;

        Transform root = animator.transform;
        // Tries, in order: the path as given from the animator's transform, then the path with a
        // leading animator-name segment removed, then a depth-first search for the last segment's
        // name.
        Transform foot = root.Find(path);
        if (foot != null) return foot;

        string rootPrefix = root.name + "/";
        if (path.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            foot = root.Find(path.Substring(rootPrefix.Length));
            if (foot != null) return foot;
        }

        string leafName = path;
        int slash = leafName.LastIndexOf('/');
        // A trailing slash leaves leafName as the whole path.
        if (slash >= 0 && slash < leafName.Length - 1)
        {
            leafName = leafName.Substring(slash + 1);
        }

        return FindChildRecursive(root, leafName);
    }

    private static Transform FindChildRecursive(Transform parent, string childName)
    {
        if (parent == null) return null;

        // Depth-first in child order, and the first match wins, so a duplicate bone name found
        // later is never returned.
        foreach (Transform child in parent)
        {
            if (child.name == childName) return child;
            Transform grandChild = FindChildRecursive(child, childName);
            if (grandChild != null) return grandChild;
        }

        return null;
    }
}
