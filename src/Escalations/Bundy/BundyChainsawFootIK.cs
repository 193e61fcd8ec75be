using UnityEngine;
using BundyPlugin = TelviVia.Bootstrap.BundyPlugin;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy;

/// <summary>
/// LateUpdate two-bone foot IK for the Chainsaw Bundy.
///
/// Runs after the Animator has finalized its pose. Each foot is solved with a thigh/calf/ankle IK:
/// the ankle lifts to the ground surface under it, and the thigh+calf bend so the legs
/// follow stairs and slopes instead of the toes digging in.
/// </summary>
[DefaultExecutionOrder(120)]
public sealed class BundyChainsawFootIK : MonoBehaviour
{
    public Animator animator;
    public BundyAIBase ai;

    /// <summary>Hierarchy-relative paths to the foot bones.</summary>
    public string leftFootPath = "Armature/root/pelvis/thigh_l/calf_l/foot_l";
    public string rightFootPath = "Armature/root/pelvis/thigh_r/calf_r/foot_r";

    /// <summary>
    /// Distance from the foot bone origin to the rendered sole.
    /// </summary>
    public float footBoneGroundHeight = 0.236f;
    public float visualGroundBias = -0.055f;

    public float probeHeight = 0.8f;
    public float probeDistance = 1.7f;
    public float footRadius = 0.1f;

    /// <summary>Deadzone before any IK lift is applied (kills micro-jitter on flat ground).</summary>
    public float liftDeadzone = 0.015f;
    /// <summary>Exponential response speed for the per-foot lift (higher = snappier).</summary>
    public float smoothSpeed = 10f;
    /// <summary>Global fade-in/out weight so IK never pops when toggling states.</summary>
    public float weightRampSpeed = 6f;
    /// <summary>Surfaces steeper than this are not treated as ground.</summary>
    public float maxSlopeAngle = 58f;
    /// <summary>
    /// Maximum ankle tilt driven by the surface normal.
    /// </summary>
    public float slopePitchMaxDegrees = 25f;

    private readonly RaycastHit[] _groundHits = new RaycastHit[8];
    private const float MinCastHitDistance = 0.001f;
    private const float MinGroundNormalSqrMagnitude = 0.5f;
    private Foot _left;
    private Foot _right;
    private float _weight;
    private float _nextLogAt;

    /// <summary>
    /// Per-leg state: the chain is the ankle, its parent and its grandparent, and the lift values
    /// persist across frames for smoothing.
    /// </summary>
    private sealed class Foot
    {
        public Transform thigh;
        public Transform calf;
        public Transform ankle;
        public float smoothedLift;
        public float appliedLift;
        public float groundSlope;
        public Vector3 groundNormal = Vector3.up;
    }

    private void Awake()
    {
        if (animator == null) animator = GetComponent<Animator>();
        if (ai == null) ai = GetComponentInParent<BundyAIBase>();

        _left = ResolveFoot(leftFootPath);
        _right = ResolveFoot(rightFootPath);
    }

    private void LateUpdate()
    {
        // If either leg chain could not be resolved, IK stays off for both legs.
        if (animator == null || _left == null || _right == null) return;

        // maxLift is the cap on how far up a foot is allowed to rise to meet a step.
        float maxLift = BundyPlugin.ModConfig?.ChainsawFootIKMaxLift?.Value ?? 0.45f;
        bool slopeAlign = BundyPlugin.ModConfig?.ChainsawFootIKSlopeAlign?.Value ?? true;

        bool wantsIk = ShouldSolve();
        float targetWeight = wantsIk ? 1f : 0f;
        // Example: with weightRampSpeed 6, going from 0 to full weight takes about 1/6 s.
        _weight = Mathf.MoveTowards(_weight, targetWeight, weightRampSpeed * Time.deltaTime);
        if (_weight <= 0.0001f)
        {
            // When the weight reaches zero the lift history is reset, so re-enabling starts from
            // rest instead of an old lift.
            _left.smoothedLift = 0f; _left.appliedLift = 0f;
            _right.smoothedLift = 0f; _right.appliedLift = 0f;
            return;
        }

        SolveFoot(_left, maxLift, slopeAlign);
        SolveFoot(_right, maxLift, slopeAlign);

        if (BundyPlugin.DebugLogsEnabled && Time.time >= _nextLogAt)
        {
            // Logs only while a foot is actually lifted, at most once every 0.5 s.
            if (_left.appliedLift > MinCastHitDistance || _right.appliedLift > MinCastHitDistance)
            {
                _nextLogAt = Time.time + 0.5f;
                BundyPlugin.Log?.LogInfo(
                    $"[BundyFootIK] weight={_weight:F2}, " +
                    $"liftL={_left.appliedLift:F3} (slope {_left.groundSlope:F1}), " +
                    $"liftR={_right.appliedLift:F3} (slope {_right.groundSlope:F1})");
            }
        }
    }

    private bool ShouldSolve()
    {
        // Honor the top-level config toggle before anything else.
        if (BundyPlugin.ModConfig?.ChainsawFootIKEnabled?.Value != true) return false;
        if (ai != null && !ai.AllowsChainsawFootGrounding) return false;

        try
        {
            if (ai != null && BundyAttackerPlayableController.IsActive(ai)) return false;

            // Must keep the same MotionState set as the grounding component so the two switch on
            // and off together.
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

    private void SolveFoot(Foot foot, float maxLift, bool slopeAlign)
    {
        float targetLift = 0f;

        if (TrySampleGround(foot, maxLift, out float surfaceDelta, out Vector3 normal, out float slope))
        {
            foot.groundNormal = normal;
            foot.groundSlope = slope;
            // Only lifts, never lowers; a foot sitting above the ground is left alone here.
            if (surfaceDelta > liftDeadzone)
            {
                targetLift = Mathf.Min(surfaceDelta, maxLift);
            }
        }

        float t = 1f - Mathf.Exp(-smoothSpeed * Time.deltaTime);
        foot.smoothedLift = Mathf.Lerp(foot.smoothedLift, targetLift, t);
        // The smoothed lift keeps tracking while the weight ramps, and the weight only scales what
        // is applied.
        float lift = foot.smoothedLift * _weight;
        foot.appliedLift = lift;

        // Very small lifts leave the animated pose untouched, including the ankle rotation.
        if (lift < 0.0005f) return;

        Vector3 targetAnkle = foot.ankle.position + Vector3.up * lift;
        // The ankle rotation is saved before the solve because rotating thigh and calf turns the
        // ankle with them; restoring it keeps the foot's animated orientation.
        Quaternion preAnkleRotation = foot.ankle.rotation;
        SolveTwoBone(foot, targetAnkle);

        // Tilt the ankle toward the surface normal, clamped to slopePitchMaxDegrees
        // and blended in with the lift.
        Quaternion ankleRotation = preAnkleRotation;
        if (slopeAlign && foot.groundSlope > 0.5f && foot.groundSlope <= maxSlopeAngle)
        {
            // The tilt reaches full strength at 0.10 m of lift; example: 0.05 m of lift gives half
            // the tilt.
            float blend = Mathf.Clamp01(lift / 0.10f);
            Quaternion rawTilt = Quaternion.FromToRotation(Vector3.up, foot.groundNormal);
            Quaternion clampedTilt = ClampRotation(rawTilt, slopePitchMaxDegrees);
            // The tilt is applied before the saved rotation, so it works in world space on top of
            // the animated orientation.
            ankleRotation = Quaternion.Slerp(Quaternion.identity, clampedTilt, blend) * ankleRotation;
        }
        foot.ankle.rotation = ankleRotation;
    }

    /// <summary>
    /// Standard two-bone IK. Rotates the thigh and calf bones (world-space, chain order
    /// thigh -> calf -> ankle) so the ankle bone moves toward <paramref name="targetAnkle"/>,
    /// clamped to the reach of the leg. The knee keeps its current bend direction.
    /// </summary>
    private void SolveTwoBone(Foot foot, Vector3 targetAnkle)
    {
        float upperLen = Vector3.Distance(foot.thigh.position, foot.calf.position);
        float lowerLen = Vector3.Distance(foot.calf.position, foot.ankle.position);

        Vector3 thighPos = foot.thigh.position;
        Vector3 toTarget = targetAnkle - thighPos;
        float targetDist = toTarget.magnitude;
        // A target at the hip has no usable direction.
        if (targetDist < 1e-4f) return;

        // Keep the leg at a slight bend, 0.5mm.
        const float epsilon = 0.0005f;
        // Limits the distance to the leg's reach so the triangle can exist; example: bones 0.45
        // and 0.42 give a range of 0.0305 to 0.8695.
        float minReach = Mathf.Abs(upperLen - lowerLen) + epsilon;
        float maxReach = upperLen + lowerLen - epsilon;

        float clampedDist = Mathf.Clamp(targetDist, minReach, maxReach);

        Vector3 dirToTarget = toTarget / targetDist;
        // This is where the ankle lands, placed on the hip-to-target line at the limited distance.
        Vector3 newCalfPos = thighPos + dirToTarget * clampedDist;

        // Pole direction: project the current calf offset onto the plane
        // perpendicular to the thigh->target axis.
        Vector3 currentCalfOffset = foot.calf.position - thighPos;
        Vector3 pole = currentCalfOffset - Vector3.Project(currentCalfOffset, dirToTarget);
        // With a straight leg the knee offset has no sideways part, so a fixed axis crossed with
        // the target direction picks the bend plane.
        if (pole.sqrMagnitude < 1e-7f)
        {
            pole = Vector3.Cross(dirToTarget, Vector3.up);
            if (pole.sqrMagnitude < 1e-7f)
            {
                pole = Vector3.Cross(dirToTarget, Vector3.forward);
            }
        }
        pole.Normalize();

        // Law of cosines around the thigh: position of the knee joint.
        float cosTheta = (upperLen * upperLen + clampedDist * clampedDist - lowerLen * lowerLen) / (2f * upperLen * clampedDist);
        cosTheta = Mathf.Clamp(cosTheta, -1f, 1f);
        float sinTheta = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTheta * cosTheta));
        // The new knee position: upperLen along the target direction by cos, plus the pole by sin.
        Vector3 newCalfNewPos = thighPos + dirToTarget * (upperLen * cosTheta) + pole * (upperLen * sinTheta);

        foot.thigh.rotation = Quaternion.FromToRotation(foot.calf.position - thighPos, newCalfNewPos - thighPos) * foot.thigh.rotation;
        // The calf rotation is measured after the thigh rotation, which has already moved
        // calf.position and ankle.position.
        foot.calf.rotation = Quaternion.FromToRotation(foot.ankle.position - foot.calf.position, newCalfPos - foot.calf.position) * foot.calf.rotation;
    }

    private bool TrySampleGround(Foot foot, float maxLift, out float surfaceDelta, out Vector3 normal, out float slope)
    {
        surfaceDelta = 0f;
        normal = Vector3.up;
        slope = 0f;

        int hitCount = Physics.SphereCastNonAlloc(
            foot.ankle.position + Vector3.up * probeHeight,
            footRadius,
            Vector3.down,
            _groundHits,
            probeDistance,
            ResolveGroundMask(),
            QueryTriggerInteraction.Ignore);

        Transform enemyRoot = ai != null ? ai.transform : transform.root;

        bool hasHit = false;
        float bestDistance = float.PositiveInfinity;
        RaycastHit bestHit = default;

        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit candidate = _groundHits[i];
            if (candidate.collider == null) continue;
            if (candidate.distance <= MinCastHitDistance) continue;
            if (candidate.normal.sqrMagnitude < MinGroundNormalSqrMagnitude) continue;

            // Skip colliders that are part of this enemy's own hierarchy.
            Transform hitTransform = candidate.collider.transform;
            if (enemyRoot != null && (hitTransform == enemyRoot || hitTransform.IsChildOf(enemyRoot))) continue;

            float thisSlope = Vector3.Angle(candidate.normal, Vector3.up);
            if (thisSlope > maxSlopeAngle) continue;

            // Reject surfaces beyond what the IK is allowed to lift for; the foot then
            // keeps its original height instead of being pulled up to an unreachable surface.
            float thisDelta = candidate.point.y + footBoneGroundHeight + visualGroundBias - foot.ankle.position.y;
            // Example: maxLift 0.45 and deadzone 0.015 reject any surface more than 0.465 m above
            // the sole.
            if (thisDelta > Mathf.Max(0f, maxLift) + liftDeadzone) continue;

            // The height filter comes before choosing the nearest hit, so a lower ground under an
            // unreachable ledge can still be picked.
            if (candidate.distance >= bestDistance) continue;

            hasHit = true;
            bestDistance = candidate.distance;
            bestHit = candidate;
        }

        if (!hasHit) return false;

        normal = bestHit.normal;
        slope = Vector3.Angle(bestHit.normal, Vector3.up);

        // Unlike the grounding component, no groundClearance is added here.
        float groundedFootY = bestHit.point.y + footBoneGroundHeight + visualGroundBias;
        surfaceDelta = groundedFootY - foot.ankle.position.y;
        return true;
    }

    private static int ResolveGroundMask()
    {
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~LayerMask.GetMask("Ignore Raycast");
        return mask == 0 ? ~LayerMask.GetMask("Ignore Raycast") : mask;
    }

    /// <summary>
    /// Clamps the rotation to a maximum total angle from identity while preserving the rotation axis.
    /// If the computed normal tilt is larger than maxDegrees, it falls back to exactly maxDegrees along the same axis.
    /// </summary>
    private static Quaternion ClampRotation(Quaternion rotation, float maxDegrees)
    {
        rotation.ToAngleAxis(out float angle, out Vector3 axis);

        // ToAngleAxis returns 0 to 360 degrees; mapping above 180 to negative gives the shorter
        // direction for the limit check.
        if (angle > 180f)
            angle -= 360f;

        // A degenerate axis from ToAngleAxis comes back unclamped.
        if (Mathf.Abs(angle) <= maxDegrees || float.IsInfinity(axis.sqrMagnitude))
            return rotation;

        return Quaternion.AngleAxis(Mathf.Sign(angle) * maxDegrees, axis);
    }

    private Foot ResolveFoot(string path)
    {
        Transform ankle = FindByPath(path);
        // The foot needs a parent and a grandparent to act as calf and thigh.
        if (ankle == null || ankle.parent == null || ankle.parent.parent == null)
        {
            BundyPlugin.Log?.LogWarning($"[BundyFootIK] Could not resolve foot chain at '{path}'.");
            return null;
        }

        return new Foot
        {
            ankle = ankle,
            calf = ankle.parent,
            thigh = ankle.parent.parent
        };
    }

    private Transform FindByPath(string path)
    {
        if (animator == null || string.IsNullOrWhiteSpace(path)) return null;

        Transform root = animator.transform;
        Transform direct = root.Find(path);
        if (direct != null) return direct;

        string leafName = path;
        int slash = leafName.LastIndexOf('/');
        if (slash >= 0 && slash < leafName.Length - 1)
        {
            leafName = leafName.Substring(slash + 1);
        }

        // Falls back to the first depth-first match of the last path segment.
        return FindChildRecursive(root, leafName);
    }

    private static Transform FindChildRecursive(Transform parent, string childName)
    {
        if (parent == null) return null;

        foreach (Transform child in parent)
        {
            if (child.name == childName) return child;
            Transform grandChild = FindChildRecursive(child, childName);
            if (grandChild != null) return grandChild;
        }

        return null;
    }
}
