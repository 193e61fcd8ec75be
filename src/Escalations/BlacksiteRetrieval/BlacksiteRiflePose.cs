/*
 * Poses a humanoid's arms on a held rifle by writing bone, socket and model transforms directly,
 * starting from whatever pose they hold when called. The constructor caches bones, the socket and
 * model rest pose, and the left hand's palm geometry. If that geometry is degenerate, it turns off
 * the grip frame and wrist anatomy, and Apply then uses simpler rotations. Each Apply call turns
 * the weapon with the right hand, seats the weapon's dominant grip point on the right palm, and
 * ramps the left hand onto the support grip with two-bone IK. If that grip is out of reach, it
 * first pulls the right arm in. It then picks an elbow swivel and finger wrap that ease wrist
 * strain, moves excess twist into the forearm, and records distance errors and wrist angles.
 * RestoreSocket returns the socket and model to their cached local pose.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteRiflePose
{
    /// <summary>
    /// Grip points and hand axes are in the weapon model's local space; Seat and the support-target
    /// math turn them to world space through _model.
    /// </summary>
    internal static readonly Vector3 DominantPalm = new(0f, -0.095f, -0.125f);
    internal static readonly Vector3 SupportPalm = new(-0.032779f, -0.042416f, 0.202373f);
    internal static readonly Vector3 GripPalmNormal = new(0.76919f, 0.63902f, 0f);
    internal static readonly Vector3 GripThumbAxis = new(0f, 0f, 1f);
    internal static readonly Vector3 GripFingerAxis = new(0.63902f, -0.76919f, 0f);
    private readonly Transform _root;
    private readonly Transform _socket;
    private readonly Transform _model;
    private readonly Transform _right, _rightFinger, _left, _leftFinger, _upper, _forearm;
    private readonly Vector3 _socketPosition, _modelPosition;
    private readonly Quaternion _socketRotation, _modelRotation;
    private readonly Transform _rightUpper, _rightForearm;
    private readonly Quaternion _bindRelative, _handFrame;
    private readonly Vector3 _palmOffset, _palmLocal, _fingerLocal, _twistAxis, _deviationAxis, _flexionAxis;
    private readonly bool _grip, _anatomy;
    private float _supportWeight;
    internal float SupportError { get; private set; }
    internal float DominantError { get; private set; }
    internal float SupportFlexDegrees { get; private set; }
    internal float SupportDeviationDegrees { get; private set; }
    internal float SupportTwistDegrees { get; private set; }
    internal float SupportWrapDegrees { get; private set; }
    internal float SupportSwivelDegrees { get; private set; }
    internal float SupportAbsorbedDegrees { get; private set; }

    internal BlacksiteRiflePose(Animator animator, Transform root, Transform socket, Transform model)
    {
        _root = root;
        _socket = socket;
        _model = model;
        // The rest local transforms are captured once here so RestoreSocket can undo what Seat
        // does.
        _socketPosition = socket.localPosition;
        _socketRotation = socket.localRotation;
        _modelPosition = model.localPosition;
        _modelRotation = model.localRotation;
        _rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
        _rightForearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
        _right = animator.GetBoneTransform(HumanBodyBones.RightHand);
        _rightFinger = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
        _left = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        _leftFinger = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
        _upper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        _forearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        _handFrame = Quaternion.identity;
        _bindRelative = Quaternion.identity;
        // Without these three bones, _grip and _anatomy stay false and both frames stay identity.
        if (_left == null || _forearm == null || _leftFinger == null) return;
        _palmLocal = _left.InverseTransformDirection(SupportPalmNormal(animator)).normalized;
        _fingerLocal = _left.InverseTransformDirection(_leftFinger.position - _left.position).normalized;
        // Palm point relative to the hand bone, in the hand's rotation frame; Apply subtracts it,
        // rotated by the grip, from the support grip point to place the wrist so the palm lands on
        // the grip.
        _palmOffset = Quaternion.Inverse(_left.rotation) * (Palm(_left, _leftFinger) - _left.position);
        var angle = Vector3.Angle(_palmLocal, _fingerLocal);
        // Near-parallel palm and finger directions would give an unstable LookRotation, so the
        // grip frame is kept only when they are 20 to 160 degrees apart.
        if (_palmLocal.sqrMagnitude < 0.5f || _fingerLocal.sqrMagnitude < 0.5f || angle < 20f || angle > 160f)
            return;
        // Inverse of the finger/palm frame in hand space; GripRotation multiplies a desired world
        // finger/palm frame by this to get the hand bone rotation.
        _handFrame = Quaternion.Inverse(Quaternion.LookRotation(_fingerLocal, _palmLocal));
        _grip = true;
        var twist = _left.position - _forearm.position;
        if (twist.sqrMagnitude < 1e-8f) return;
        // Forearm-to-hand direction in forearm space is the axis Measure splits wrist twist
        // around.
        _twistAxis = _forearm.InverseTransformDirection(twist.normalized);
        // The forearm-to-hand rest rotation comes from mesh bind poses when available, otherwise
        // from the pose at construction.
        _bindRelative = TryBindRelative(animator, out var relative) ? relative
            : Quaternion.Inverse(_forearm.rotation) * _left.rotation;
        // Deviation and flexion axes are built perpendicular to the twist axis; if either
        // collapses, _anatomy stays false and wrist measuring and twist absorbing are skipped.
        _deviationAxis = Vector3.ProjectOnPlane(_bindRelative * _palmLocal, _twistAxis).normalized;
        if (_deviationAxis.sqrMagnitude < 0.25f) return;
        _flexionAxis = Vector3.Cross(_twistAxis, _deviationAxis).normalized;
        _anatomy = _flexionAxis.sqrMagnitude > 0.25f;
    }

    private Vector3 SupportPalmNormal(Animator animator)
    {
        // Palm normal is the cross of the index and little knuckle directions, using the middle
        // and thumb knuckles as fallbacks; it falls back to the hand's up vector when bones are
        // missing or the cross is near zero.
        var index = animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal) ?? animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
        var little = animator.GetBoneTransform(HumanBodyBones.LeftLittleProximal) ?? animator.GetBoneTransform(HumanBodyBones.LeftThumbProximal);
        if (index == null || little == null) return _left.up;
        var normal = Vector3.Cross((index.position - _left.position).normalized, (little.position - _left.position).normalized);
        return normal.sqrMagnitude < 1e-6f ? _left.up : normal.normalized;
    }

    private bool TryBindRelative(Animator animator, out Quaternion relative)
    {
        relative = Quaternion.identity;
        if (animator == null) return false;
        // Uses the first skinned mesh whose bone list holds both the forearm and the left hand and
        // has bind poses for both indices.
        foreach (var renderer in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer == null || renderer.sharedMesh == null || renderer.bones == null) continue;
            var bones = renderer.bones;
            var upper = System.Array.IndexOf(bones, _forearm);
            var hand = System.Array.IndexOf(bones, _left);
            if (upper < 0 || hand < 0) continue;
            Matrix4x4[] bind;
            try { bind = renderer.sharedMesh.bindposes; } catch { continue; }
            if (bind == null || upper >= bind.Length || hand >= bind.Length) continue;
            // Inverting a bind pose gives that bone's rest transform in mesh space, so this is the
            // hand's rest rotation seen from the forearm.
            relative = Quaternion.Inverse(bind[upper].inverse.rotation) * bind[hand].inverse.rotation;
            return true;
        }
        return false;
    }

    internal void RestoreSocket()
    {
        if (_socket == null) return;
        _socket.localPosition = _socketPosition;
        _socket.localRotation = _socketRotation;
        if (_model != null)
        {
            _model.localPosition = _modelPosition;
            _model.localRotation = _modelRotation;
        }
    }

    internal void Apply(bool aim, Vector3 point, bool handsOnWeapon, bool releaseSupport,
        float delta, float recoil)
    {
        if (_right == null || _left == null || _upper == null || _forearm == null || _model == null) return;
        // Support weight moves toward 1 while both hands hold the weapon and support is not
        // released, and toward 0 otherwise, over 0.16 s. With delta 0.04 it changes by 0.25 per
        // call.
        _supportWeight = Mathf.MoveTowards(_supportWeight,
            handsOnWeapon && !releaseSupport ? 1f : 0f, delta / 0.16f);
        // Elbow hints come from the elbow's current offset from the shoulder-to-hand line; the
        // left fallback blends a root-based down-and-out direction with the current upper arm.
        var hint = ClipHint(_upper, _forearm, _left,
            Vector3.Lerp(_root.right * -0.3f - _root.up,
                _forearm.position - _upper.position, 0.35f));
        var rightHint = _rightUpper == null || _rightForearm == null ? Vector3.zero
            : ClipHint(_rightUpper, _rightForearm, _right,
                _root.right * 0.3f - _root.up);
        var modelRotation = _model.rotation;
        var rotation = modelRotation;
        var support = Quaternion.identity;
        if (handsOnWeapon)
        {
            if (!releaseSupport)
            {
                var direction = (aim ? point : Palm(_left, _leftFinger)) - Palm(_right, _rightFinger);
                // While aiming, the barrel may turn at most 1.134464 radians (about 65 degrees)
                // away from the root's forward.
                if (aim) direction = Vector3.RotateTowards(_root.forward, direction.normalized, 1.134464f, 0f);
                // Aiming points the model's forward at the target. Otherwise the model's
                // dominant-to-support palm axis is lined up with the line between the two palms.
                // Recoil pitches it about the local right axis.
                rotation = Quaternion.LookRotation(direction, aim ? _root.up : modelRotation * Vector3.up)
                    * Quaternion.AngleAxis(-recoil, Vector3.right)
                    * Quaternion.Inverse(Quaternion.LookRotation(aim ? Vector3.forward : SupportPalm - DominantPalm));
            }
            // The change in model rotation is applied to the right hand too, so the dominant hand
            // turns with the weapon before Seat moves the weapon onto it.
            support = rotation * Quaternion.Inverse(modelRotation);
            _right.rotation = support * _right.rotation;
            Seat(rotation);
            DominantError = Vector3.Distance(Palm(_right, _rightFinger), _model.TransformPoint(DominantPalm));
        }
        // At zero support weight the left arm is left as posed.
        if (_supportWeight <= 0f) return;
        // The left hand's start position; Lerp pulls the target from here toward the grip as
        // weight rises.
        var handStart = _left.position;
        var gripRotation = _grip ? GripRotation(0f) : support * _left.rotation;
        var supportTarget = _model.TransformPoint(SupportPalm) - gripRotation * _palmOffset;
        if (handsOnWeapon && _rightUpper != null && _rightForearm != null)
        {
            // Left arm length minus a 0.015 margin, so the support target is kept just short of
            // full extension.
            var armReach = Vector3.Distance(_upper.position, _forearm.position)
                + Vector3.Distance(_forearm.position, _left.position)
                - 0.015f;
            var savedRight = _right.rotation;
            // When the support grip lies beyond the left arm's reach, the right hand is pulled
            // back along that line by the shortfall times the weight. Example: reach 0.5, target
            // 0.6 away, weight 1 moves the right hand 0.1 toward the left shoulder. The weapon is
            // then reseated and the target rechecked, up to three times.
            for (var solve = 0; solve < 3; solve++)
            {
                var toTarget = supportTarget - _upper.position;
                if (toTarget.magnitude <= armReach) break;
                var excess = toTarget.normalized * (armReach - toTarget.magnitude) * _supportWeight;
                SolveArm(_rightUpper, _rightForearm, _right, _right.position + excess, rightHint);
                // The right arm solve changes the hand's world rotation, so it is restored before
                // reseating keeps the weapon angle set above.
                _right.rotation = savedRight;
                Seat(rotation);
                if (_grip) gripRotation = GripRotation(0f);
                supportTarget = _model.TransformPoint(SupportPalm) - gripRotation * _palmOffset;
            }
            DominantError = Vector3.Distance(Palm(_right, _rightFinger), _model.TransformPoint(DominantPalm));
        }
        var target = Vector3.Lerp(handStart, supportTarget, _supportWeight);
        SolveArm(_upper, _forearm, _left, target, hint);
        var wrapDegrees = 0f;
        var swivelDegrees = 0f;
        if (_anatomy && _grip)
        {
            // The swivel is chosen from the first left-arm solve, then applied by solving again
            // with a rotated hint.
            swivelDegrees = ChooseSwivel(hint, target, gripRotation);
            if (Mathf.Abs(swivelDegrees) > 0.01f)
                SolveArm(_upper, _forearm, _left, target, Swivelled(hint, target, swivelDegrees));
            wrapDegrees = ChooseWrap();
            if (Mathf.Abs(wrapDegrees) > 0.01f)
            {
                // A non-zero wrap changes the grip frame and so the palm offset, so the support
                // target is rebuilt and the arm solved again.
                gripRotation = GripRotation(wrapDegrees);
                supportTarget = _model.TransformPoint(SupportPalm) - gripRotation * _palmOffset;
                target = Vector3.Lerp(handStart, supportTarget, _supportWeight);
                SolveArm(_upper, _forearm, _left, target, Swivelled(hint, target, swivelDegrees));
            }
        }
        // Rotation is blended by the same weight as position, so a partial grip ends between the
        // animated hand and the grip frame.
        _left.rotation = Quaternion.Slerp(_left.rotation, gripRotation, _supportWeight);
        SupportWrapDegrees = wrapDegrees;
        SupportSwivelDegrees = swivelDegrees;
        if (_anatomy)
        {
            SupportAbsorbedDegrees = 0f;
            AbsorbTwist(_supportWeight);
            Wrist(out var flex, out var deviation, out var twist);
            SupportFlexDegrees = flex;
            SupportDeviationDegrees = deviation;
            SupportTwistDegrees = twist;
        }
        // SupportError and DominantError are world distances between each palm and its grip point.
        SupportError = Vector3.Distance(Palm(_left, _leftFinger), _model.TransformPoint(SupportPalm));
    }

    private void Seat(Quaternion rotation)
    {
        // Sets the socket so the model's world rotation becomes the given rotation, then shifts
        // the socket by the gap between the right palm and the model's dominant grip point.
        _socket.rotation = rotation * Quaternion.Inverse(_model.localRotation);
        _socket.position += Palm(_right, _rightFinger) - _model.TransformPoint(DominantPalm);
    }

    private Quaternion GripRotation(float wrapDegrees)
    {
        var rotation = _model.rotation;
        var palmNormal = rotation * GripPalmNormal;
        var fingerAxis = rotation * GripFingerAxis;
        if (Mathf.Abs(wrapDegrees) > 0.01f)
            fingerAxis = Quaternion.AngleAxis(wrapDegrees, palmNormal) * fingerAxis;
        return Quaternion.LookRotation(fingerAxis, palmNormal) * _handFrame;
    }

    private static Vector3 ClipHint(Transform upper, Transform forearm, Transform hand, Vector3 fallback)
    {
        var axis = hand.position - upper.position;
        if (axis.sqrMagnitude < 1e-8f) return fallback;
        var hint = Vector3.ProjectOnPlane(forearm.position - upper.position, axis.normalized);
        // Returns the elbow's offset from the shoulder-to-hand line as a unit vector, or the
        // fallback when the arm is collapsed or nearly straight.
        return hint.magnitude < 0.01f ? fallback : hint.normalized;
    }

    private Vector3 Swivelled(Vector3 hint, Vector3 target, float degrees)
    {
        var axis = target - _upper.position;
        return axis.sqrMagnitude < 1e-8f ? hint
            : Quaternion.AngleAxis(degrees, axis.normalized) * hint;
    }

    private float ChooseSwivel(Vector3 hint, Vector3 target, Quaternion grip)
    {
        const float limit = 35f;
        var savedUpper = _upper.rotation;
        var savedLower = _forearm.rotation;
        var best = 0f;
        var bestStrain = float.MaxValue;
        var steps = 3;
        // Tries seven swivels from -35 to 35 degrees, 11.67 apart. Each solves the arm, measures
        // the wrist against the grip and adds a small penalty for swivel size, then restores both
        // bones. On a tie the earlier, more negative swivel is kept.
        for (var i = -steps; i <= steps; i++)
        {
            var swivel = i * (limit / steps);
            SolveArm(_upper, _forearm, _left, target, Swivelled(hint, target, swivel));
            Measure(Quaternion.Inverse(_forearm.rotation) * grip, out var flex, out var deviation, out _);
            var strain = Strain(flex, deviation) + 0.1f * Mathf.Abs(swivel) / limit;
            _upper.rotation = savedUpper;
            _forearm.rotation = savedLower;
            if (strain < bestStrain) { bestStrain = strain; best = swivel; }
        }
        return best;
    }

    private static float Strain(float flex, float deviation)
    {
        const float flexLimit = 70f;      // flexion/extension
        const float deviationLimit = 30f;  // ulnar/radial
        const float boundary = 4f;
        // Each angle counts in proportion to its limit, and anything past the limit counts four
        // times more. Flex 80 with deviation 10 scores 80/70 + 10/30 + 4 × (10/70) ≈ 2.05.
        return Mathf.Abs(flex) / flexLimit + Mathf.Abs(deviation) / deviationLimit
            + boundary * (Excess(flex, flexLimit) / flexLimit + Excess(deviation, deviationLimit) / deviationLimit);
    }

    private float ChooseWrap()
    {
        const float limit = 45f;
        var best = 0f;
        var bestStrain = float.MaxValue;
        var parent = Quaternion.Inverse(_forearm.rotation);
        var steps = 6;
        // Tries thirteen wraps from -45 to 45 degrees in 7.5 degree steps against the forearm as
        // it now stands; nothing is posed here.
        for (var i = -steps; i <= steps; i++)
        {
            var wrap = i * (limit / steps);
            Measure(parent * GripRotation(wrap), out var flex, out var deviation, out _);
            var strain = Strain(flex, deviation) + 0.1f * Mathf.Abs(wrap) / limit;
            if (strain < bestStrain) { bestStrain = strain; best = wrap; }
        }
        return best;
    }

    private static float Excess(float value, float limit)
    {
        return Mathf.Max(0f, Mathf.Abs(value) - limit);
    }

    private void AbsorbTwist(float weight)
    {
        // Wrist twist beyond ±24.5 degrees is turned into the forearm about the forearm-to-hand
        // line, scaled by weight, while the hand keeps its world rotation. Twist 40 at weight 1
        // turns the forearm 15.5 degrees. A second pass catches what the first leaves.
        for (var step = 0; step < 2; step++)
        {
            Wrist(out _, out _, out var twist);
            const float limit = 24.5f;
            var remaining = twist - Mathf.Clamp(twist, -limit, limit);
            if (Mathf.Abs(remaining) < 0.05f)
                break;
            var axis = _left.position - _forearm.position;
            if (axis.sqrMagnitude < 1e-8f) break;
            var hand = _left.rotation;
            _forearm.rotation = Quaternion.AngleAxis(remaining * weight, axis.normalized) * _forearm.rotation;
            _left.rotation = hand;
            SupportAbsorbedDegrees += remaining * weight;
        }
    }

    private void Wrist(out float flex, out float deviation, out float twist)
    {
        Measure(Quaternion.Inverse(_forearm.rotation) * _left.rotation, out flex, out deviation, out twist);
    }

    private void Measure(Quaternion relative, out float flex, out float deviation, out float twist)
    {
        // Only the hand's turn relative to its parent lower arm counts, so arm motion
        // never leaks into the wrist measurement.
        var wrist = relative * Quaternion.Inverse(_bindRelative);
        // The twist is the part of the wrist rotation about the forearm bone; the
        // remaining swing gives flexion and deviation.
        var twistQ = Vector3.Project(new Vector3(wrist.x, wrist.y, wrist.z), _twistAxis);
        // Twist vector part and the wrist's w form the twist quaternion, normalised here; a
        // near-zero result becomes identity.
        var isolated = new Quaternion(twistQ.x, twistQ.y, twistQ.z, wrist.w);
        var magnitude = Mathf.Sqrt(isolated.x * isolated.x + isolated.y * isolated.y
            + isolated.z * isolated.z + isolated.w * isolated.w);
        isolated = magnitude < 1e-6f
            ? Quaternion.identity
            : new Quaternion(isolated.x / magnitude, isolated.y / magnitude, isolated.z / magnitude,
                isolated.w / magnitude);
        twist = Signed(isolated, _twistAxis);
        (wrist * Quaternion.Inverse(isolated)).ToAngleAxis(out var angle, out var axis);
        if (angle > 180f) angle -= 360f;
        var swing = axis.normalized * angle;
        // Projecting the swing onto the anatomy axes gives signed flexion and deviation in
        // degrees.
        flex = Vector3.Dot(swing, _flexionAxis);
        deviation = Vector3.Dot(swing, _deviationAxis);
    }

    private static float Signed(Quaternion rotation, Vector3 axis)
    {
        rotation.ToAngleAxis(out var angle, out var rotationAxis);
        if (angle > 180f) angle -= 360f;
        // ToAngleAxis gives a positive angle about some axis, so the sign is taken from whether
        // that axis agrees with the reference axis.
        return Vector3.Dot(rotationAxis.normalized, axis) < 0 ? -angle : angle;
    }

    private static Vector3 Palm(Transform hand, Transform finger)
    {
        // Palm point is halfway between the hand and its middle knuckle, or the hand itself when
        // the knuckle is missing.
        return finger == null ? hand.position : Vector3.Lerp(hand.position, finger.position, 0.5f);
    }

    internal static void SolveArm(Transform upper, Transform forearm, Transform hand,
        Vector3 target, Vector3 hint)
    {
        var shoulder = upper.position;
        var upperLength = Vector3.Distance(shoulder, forearm.position);
        var lowerLength = Vector3.Distance(forearm.position, hand.position);
        var axis = target - shoulder;
        // Distance is clamped to what two bones can form, so an out-of-reach target leaves the arm
        // nearly straight toward it.
        var distance = Mathf.Clamp(axis.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f,
            upperLength + lowerLength - 0.001f);
        if (upperLength < 0.001f || lowerLength < 0.001f || axis.sqrMagnitude < 1e-6f) return;
        var direction = axis.normalized;
        var pole = Vector3.ProjectOnPlane(hint, direction).normalized;
        if (pole.sqrMagnitude < 0.01f) pole = Vector3.Cross(direction, Vector3.forward).normalized;
        // Law of cosines puts the elbow along the shoulder-target line and out toward the pole.
        // With upper 0.3, lower 0.25 and distance 0.4, it sits 0.234 along the line and 0.187
        // toward the pole.
        var projection = (upperLength * upperLength + distance * distance - lowerLength * lowerLength)
            / (2f * distance);
        var elbow = shoulder + direction * projection + pole * Mathf.Sqrt(
            Mathf.Max(0f, upperLength * upperLength - projection * projection));
        // The upper arm turns until the elbow reaches its solved spot, then the forearm turns
        // until the hand points at the target.
        upper.rotation = Quaternion.FromToRotation(forearm.position - shoulder, elbow - shoulder) * upper.rotation;
        forearm.rotation = Quaternion.FromToRotation(hand.position - forearm.position,
            target - forearm.position) * forearm.rotation;
    }
}
