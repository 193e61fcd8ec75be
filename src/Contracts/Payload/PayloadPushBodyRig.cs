/*
 * Finds a character's arm, spine and leg bones by matching bone names, then poses them each frame
 * so the hands reach two grip transforms. Three factories build a rig: one from a whole actor
 * hierarchy with a fixed lean, one from a player's first-person arm bones, and one from the
 * player's third-person body with diagnostic logging. Each pose runs in order: swap the grips to
 * match body sides, lean the spine, shift a reach root toward out-of-reach handles, solve each
 * two-bone arm, then record the grip error. A reach shift stays applied after the frame and is
 * undone at the start of the next pose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// Holds the bones found for one rig plus per-frame reach-shift state. Instances come only from
/// ResolveActor, ResolveViewArms or Resolve.
/// </summary>
internal sealed class PayloadPushBodyRig
{
    /// <summary>
    /// Searches every descendant, inactive ones included. No player is stored, so IsFor and
    /// ApplyLate never match; this rig is driven through ApplyActor. The reach root becomes the
    /// pelvis when legs resolve, and otherwise stays null, which disables the body shift.
    /// </summary>
    internal static PayloadPushBodyRig ResolveActor(Transform actor)
    {
        var bones = actor.GetComponentsInChildren<Transform>(true);
        return new PayloadPushBodyRig(
            null,
            ArmRig.Resolve(bones, ArmSide.Left),
            ArmRig.Resolve(bones, ArmSide.Right),
            ResolveSpineBones(bones),
            PushLeanDegrees,
            ResolveLegs(bones));
    }

    /// <summary>
    /// Uses the first-person arms' bone array, which is empty when the player or its arms are
    /// missing, leaving both arms unusable. The initializer runs after the constructor and replaces
    /// its null reach root with the local arms transform. With no legs, that transform is shifted
    /// along the reach direction rather than only downward.
    /// </summary>
    internal static PayloadPushBodyRig ResolveViewArms(PlayerControllerB player)
    {
        var bones = player != null && player.thisPlayerModelArms != null ? player.thisPlayerModelArms.bones : Array.Empty<Transform>();

        return new PayloadPushBodyRig(
            player,
            ArmRig.Resolve(bones, ArmSide.Left),
            ArmRig.Resolve(bones, ArmSide.Right),
            null,
            0f,
            null) { _reachRoot = player != null ? player.localArmsTransform : null, _rigName = "view" };
    }

    private readonly PlayerControllerB _player;
    private readonly ArmRig _leftArm;
    private readonly ArmRig _rightArm;
    private readonly Transform[] _spineBones;
    private readonly float _leanDegrees;
    private readonly Transform[] _legs;
    /// <summary>
    /// Set once a diagnostic solve line has been written, so each rig logs at most one.
    /// </summary>
    private bool _solveLogged;
    private Transform _reachRoot;
    /// <summary>
    /// Local position written after the last shift; ReleaseReachShift compares against it to see
    /// whether anything has moved the root since.
    /// </summary>
    private Vector3 _reachRootLocalWritten;
    private Vector3 _reachRootLocalOriginal;
    private bool _reachShiftActive;
    private float _reachShift;
    /// <summary>
    /// Starts at infinity so the first ApplyLate call never counts as settled.
    /// </summary>
    private Vector3 _lastActorPosition = Vector3.positiveInfinity;
    private string _rigName = "body";

    private PayloadPushBodyRig(PlayerControllerB player, ArmRig leftArm, ArmRig rightArm, Transform[] spineBones, float leanDegrees, Transform[] legs)
    {
        _player = player;
        _leftArm = leftArm;
        _rightArm = rightArm;
        _spineBones = spineBones ?? Array.Empty<Transform>();
        _leanDegrees = leanDegrees;
        _legs = legs;
        // ResolveLegs only returns legs whose two thighs share a non-null parent, so this is the
        // pelvis.
        _reachRoot = legs != null ? legs[0].parent : null;
    }

    internal bool IsFor(PlayerControllerB player) => player != null && player == _player;

    /// <summary>
    /// Larger of the two hand-to-grip distances after the last pose; positive infinity when either
    /// arm is unusable or either grip is null.
    /// </summary>
    internal float MaximumGripError { get; private set; }

    private void RecordGripError(Transform left, Transform right)
    {
        MaximumGripError = _leftArm.IsUsable && _rightArm.IsUsable && left != null && right != null
            ? Mathf.Max(Vector3.Distance(_leftArm.Hand.position, left.position), Vector3.Distance(_rightArm.Hand.position, right.position))
            : float.PositiveInfinity;
    }

    /// <summary>
    /// Logs only when diagnostics are enabled. Because the flag is set only on logging, enabling
    /// diagnostics later still yields one log line.
    /// </summary>
    internal void ApplyActor(Transform actor, Transform left, Transform right, bool walking)
    {
        Pose(actor, left, right, walking, out var leftOk, out var rightOk);
        if (_solveLogged || !BlacksiteDiagnostics.Enabled)
            return;

        _solveLogged = true;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.IK] First LateUpdate solve: carrier=soldier, leftOk={leftOk}, rightOk={rightOk}, " +
            $"walking={walking}, gripError={MaximumGripError:0.000}.");
    }

    /// <summary>
    /// True when at least one side has an upper arm, forearm and hand.
    /// </summary>
    internal bool HasUsableArms => _leftArm.IsUsable || _rightArm.IsUsable;

    /// <summary>
    /// When no body root is found, the rig has empty arms and no spine bones, so posing changes
    /// nothing. The metarig falls back to the root itself. The summary line is always logged; the
    /// hierarchy dump and per-bone matches only when verbose.
    /// </summary>
    internal static PayloadPushBodyRig Resolve(PlayerControllerB player, float leanDegrees, bool verboseLog = true)
    {
        var root = FindThirdPersonBodyRoot(player);
        if (root == null)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Payload.IK] Could not find third-person ScavengerModel body root; push IK disabled for this attach.");
            return new PayloadPushBodyRig(player, ArmRig.Empty, ArmRig.Empty, Array.Empty<Transform>(), leanDegrees, null);
        }

        var metarig = FindMetarig(root) ?? root;
        if (verboseLog) LogHierarchy(root);

        var bones = metarig.GetComponentsInChildren<Transform>(true);
        var left = ArmRig.Resolve(bones, ArmSide.Left);
        var right = ArmRig.Resolve(bones, ArmSide.Right);
        var spine = ResolveSpineBones(bones);
        var legs = ResolveLegs(bones);

        if (verboseLog)
        {
            LogArm("left", left);
            LogArm("right", right);
            ContractsBootstrap.Log?.LogInfo(spine.Length > 0
                ? "[MoonContracts.Payload.IK] Spine lean bones: " + string.Join(", ", TransformNames(spine))
                : "[MoonContracts.Payload.IK] Spine lean bones: none matched");
        }

        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.Payload.IK] IK resolve summary: " +
            $"playerClientId={(player != null ? player.actualClientId.ToString() : "none")}, " +
            $"root='{root.name}', metarig='{metarig.name}', " +
            $"leftUsable={left.IsUsable}, rightUsable={right.IsUsable}, " +
            $"pelvis='{(legs != null ? legs[0].parent.name : "none")}', " +
            $"leanDegrees={leanDegrees:0.##}, verbose={verboseLog}.");

        return new PayloadPushBodyRig(player, left, right, spine, leanDegrees, legs);
    }

    /// <summary>
    /// Calls for any other player are ignored. A move of at most 0.01 m since the previous call
    /// counts as settled. One line is logged, without checking the diagnostics flag, once the
    /// player is settled or both hands land within tolerance.
    /// </summary>
    internal void ApplyLate(PlayerControllerB player, Transform leftGrip, Transform rightGrip, bool walking)
    {
        if (player == null || player != _player)
            return;

        Pose(player.transform, leftGrip, rightGrip, walking, out var leftOk, out var rightOk);
        bool settled = (player.transform.position - _lastActorPosition).sqrMagnitude <= 0.0001f;
        _lastActorPosition = player.transform.position;
        if (_solveLogged || (!settled && !(leftOk && rightOk)))
            return;

        _solveLogged = true;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.IK] Settled grip solve: rig={_rigName}, leftOk={leftOk}, rightOk={rightOk}, " +
            $"walking={walking}, rootShift={_reachShift:0.000}, gripError={MaximumGripError:0.000}.");
    }

    /// <summary>
    /// The lean runs before fitting, so reach is measured from leaned shoulders. Fitting runs
    /// before the arm solve because the shift moves the shoulders. The grip error is taken only
    /// after both arms are posed.
    /// </summary>
    private void Pose(Transform actor, Transform left, Transform right, bool walking, out bool leftOk, out bool rightOk)
    {
        ResolveGripSides(actor, ref left, ref right);
        ApplyLean(actor);
        FitBodyToHandles(actor, left, right, walking);
        leftOk = SolveArm(_leftArm, left, actor, -1f);
        rightOk = SolveArm(_rightArm, right, actor, 1f);
        RecordGripError(left, right);
    }

    /// <summary>
    /// Chain length keeps a 0.015 m margin, and the shoulder is treated as already moved by the
    /// shift. Grips less than 0.01 m beyond reach need no shift. Vertical mode only lowers the
    /// body: with length 0.6, horizontal gap 0.36 and grip 0.7 below, the lowest reachable drop is
    /// sqrt(0.36-0.1296)=0.48, giving a 0.22 m downward shift.
    /// </summary>
    private static Vector3 ReachShift(ArmRig arm, Transform grip, Vector3 shifted, bool vertical)
    {
        if (!arm.IsUsable || grip == null)
            return Vector3.zero;

        float length = Vector3.Distance(arm.UpperArm.position, arm.Forearm.position) +
                       Vector3.Distance(arm.Forearm.position, arm.Hand.position) - 0.015f;
        var delta = grip.position - arm.UpperArm.position - shifted;
        float remaining = delta.magnitude - length;
        float horizontal = new Vector2(delta.x, delta.z).magnitude;

        if (remaining < 0.01f)
            return Vector3.zero;
        if (!vertical)
            return delta.normalized * remaining;
        return Vector3.down *
               Mathf.Max(0f, -delta.y - Mathf.Sqrt(Mathf.Max(0f, length * length - horizontal * horizontal)));
    }

    /// <summary>
    /// Releases the previous shift first, so measurements start from the unshifted pose. With legs,
    /// the shift is vertical and computed in one pass. Without legs, two passes run, and the second
    /// measures from the first pass's result.
    /// </summary>
    private void FitBodyToHandles(Transform actor, Transform left, Transform right, bool walking)
    {
        ReleaseReachShift();
        if (_reachRoot == null)
            return;

        bool vertical = _legs != null;
        var shift = Vector3.zero;
        for (int pass = vertical ? 1 : 0; pass < 2; pass++)
        {
            var l = ReachShift(_leftArm, left, shift, vertical);
            var r = ReachShift(_rightArm, right, shift, vertical);
            // Takes whichever arm needs the larger shift; the smaller need is then covered too, or
            // handled on the next pass.
            var candidate = l.sqrMagnitude >= r.sqrMagnitude ? l : r;
            if (candidate == Vector3.zero)
                break;
            // The total is capped at MaxReachShift, 0.4 m, even if a grip stays out of reach.
            shift = Vector3.ClampMagnitude(shift + candidate, MaxReachShift);
        }
        _reachShift = shift.magnitude;
        if (shift == Vector3.zero)
            return;

        // When standing still with legs, ankle positions and foot rotations are captured before
        // the pelvis moves. While walking, the legs simply follow the shifted pelvis.
        bool ik = vertical && !walking;
        var leftAnkle = ik ? _legs![2].position : default;
        var rightAnkle = ik ? _legs![5].position : default;
        var leftFoot = ik ? _legs![2].rotation : default;
        var rightFoot = ik ? _legs![5].rotation : default;
        // Saves the local position before and after the shift so ReleaseReachShift can restore it.
        _reachRootLocalOriginal = _reachRoot.localPosition;
        _reachRoot.position += shift;
        _reachRootLocalWritten = _reachRoot.localPosition;
        _reachShiftActive = true;
        if (!ik)
            return;

        // Re-solves each thigh-shin-foot chain back to the captured ankle positions and restores
        // the foot rotations, keeping the feet planted while the pelvis drops.
        BlacksiteRiflePose.SolveArm(_legs![0], _legs[1], _legs[2], leftAnkle, actor.forward);
        BlacksiteRiflePose.SolveArm(_legs[3], _legs[4], _legs[5], rightAnkle, actor.forward);
        _legs[2].rotation = leftFoot;
        _legs[5].rotation = rightFoot;
    }

    /// <summary>
    /// Clears the active flag in every case, but restores the root only if its local position still
    /// matches what was written (within 1e-4 m). A newer value written by animation or other code
    /// is left in place.
    /// </summary>
    internal void ReleaseReachShift()
    {
        if (!_reachShiftActive)
            return;
        _reachShiftActive = false;
        if (_reachRoot == null)
            return;
        if ((_reachRoot.localPosition - _reachRootLocalWritten).sqrMagnitude > 1e-8f)
            return;
        _reachRoot.localPosition = _reachRootLocalOriginal;
    }

    /// <summary>
    /// Swaps the grips when the nominal right grip lies on the actor's left side, so each hand goes
    /// to the handle on its own side.
    /// </summary>
    private static void ResolveGripSides(Transform actor, ref Transform left, ref Transform right)
    {
        if (actor != null && left != null && right != null && Vector3.Dot(right.position - left.position, actor.right) < 0f)
        {
            (left, right) = (right, left);
        }
    }

    /// <summary>
    /// Splits the total lean evenly across up to three spine bones, for example 8 degrees over two
    /// bones gives 4 each. Each rotation is about the actor's right axis. It is pre-multiplied, so
    /// it applies in world space on top of the animated pose.
    /// </summary>
    private void ApplyLean(Transform actor)
    {
        if (_spineBones.Length == 0 || Mathf.Abs(_leanDegrees) < 0.01f)
            return;

        var axis = actor.right;
        if (axis.sqrMagnitude < 0.0001f)
            axis = Vector3.right;
        var rotation = Quaternion.AngleAxis(_leanDegrees / _spineBones.Length, axis.normalized);

        for (int i = 0; i < _spineBones.Length; i++)
        {
            var bone = _spineBones[i];
            if (bone != null)
                bone.rotation = rotation * bone.rotation;
        }
    }

    /// <summary>
    /// Analytic two-bone solve. Reach is clamped so that a triangle with the bone lengths always
    /// exists. Along the shoulder-to-grip axis the elbow sits at x=(u²-f²+r²)/(2r); with u=f=0.3
    /// and r=0.5 this gives x=0.25, offset sqrt(0.09-0.0625)≈0.166 sideways.
    /// </summary>
    private static bool SolveArm(ArmRig arm, Transform grip, Transform actor, float sideSign)
    {
        if (arm == null || !arm.IsUsable || grip == null)
            return false;

        var upper = arm.UpperArm;
        var fore = arm.Forearm;
        var hand = arm.Hand;

        var shoulder = upper.position;
        var elbow = fore.position;
        var wrist = hand.position;

        float upperLength = Vector3.Distance(shoulder, elbow);
        float forearmLength = Vector3.Distance(elbow, wrist);
        if (upperLength < 0.01f || forearmLength < 0.01f)
            return false;

        var gripPos = grip.position;
        var toGrip = gripPos - shoulder;
        float distance = toGrip.magnitude;
        if (distance < 0.001f)
            return false;

        var axis = toGrip / distance;
        float max = Mathf.Max(0.01f, upperLength + forearmLength - 0.001f);
        float min = Mathf.Max(0.001f, Mathf.Abs(upperLength - forearmLength) + 0.001f);
        float reach = Mathf.Clamp(distance, min, max);
        var reachedWrist = shoulder + axis * reach;

        // Keeps the current elbow bend plane where possible. Otherwise it falls back to the
        // actor's side (sideSign is -1 for left), then to world axes, when a projection
        // degenerates.
        var preferred = Vector3.ProjectOnPlane(elbow - shoulder, axis);
        if (preferred.sqrMagnitude < 0.0001f)
            preferred = Vector3.ProjectOnPlane(actor != null ? actor.right * sideSign : Vector3.right * sideSign, axis);
        if (preferred.sqrMagnitude < 0.0001f)
            preferred = Vector3.Cross(axis, Vector3.up);
        if (preferred.sqrMagnitude < 0.0001f)
            preferred = Vector3.Cross(axis, Vector3.forward);
        preferred.Normalize();

        float x = (upperLength * upperLength - forearmLength * forearmLength + reach * reach) / (2f * reach);
        float perpendicularSquared = Mathf.Max(0f, upperLength * upperLength - x * x);
        var reachedElbow = shoulder + axis * x + preferred * Mathf.Sqrt(perpendicularSquared);

        var currentElbow = elbow - shoulder;
        var desiredElbow = reachedElbow - shoulder;
        if (currentElbow.sqrMagnitude > 0.0001f && desiredElbow.sqrMagnitude > 0.0001f)
            upper.rotation = Quaternion.FromToRotation(currentElbow, desiredElbow) * upper.rotation;

        // Forearm position is read again after the upper arm rotates, so a forearm parented under
        // it is aimed from its new place.
        var currentWrist = hand.position - fore.position;
        var desiredWrist = reachedWrist - fore.position;
        if (currentWrist.sqrMagnitude > 0.0001f && desiredWrist.sqrMagnitude > 0.0001f)
            fore.rotation = Quaternion.FromToRotation(currentWrist, desiredWrist) * fore.rotation;

        // The hand copies the grip orientation. Success means the hand ends within 0.12 m of the
        // grip.
        hand.rotation = grip.rotation;
        return Vector3.Distance(hand.position, gripPos) <= 0.12f;
    }

    /// <summary>
    /// Depth-first search for a transform named ScavengerModel, ignoring case. Falls back to the
    /// body animator's transform unless that carries a first-person arms name.
    /// </summary>
    private static Transform FindThirdPersonBodyRoot(PlayerControllerB player)
    {
        if (player == null)
            return null;

        var scavenger = FindDeep(player.transform, t =>
            string.Equals(t.name, "ScavengerModel", StringComparison.OrdinalIgnoreCase) &&
            !IsFirstPersonArmsName(t.name));
        if (scavenger != null)
            return scavenger;

        var animator = player.playerBodyAnimator != null ? player.playerBodyAnimator.transform : null;
        if (animator != null && !IsFirstPersonArmsName(animator.name))
            return animator;

        return null;
    }

    /// <summary>
    /// Returns the first transform, depth-first, whose name contains metarig (any case) and is not
    /// a first-person arms name.
    /// </summary>
    private static Transform FindMetarig(Transform bodyRoot)
    {
        return FindDeep(bodyRoot, t =>
            t != null &&
            t.name != null &&
            t.name.IndexOf("metarig", StringComparison.OrdinalIgnoreCase) >= 0 &&
            !IsFirstPersonArmsName(t.name));
    }

    /// <summary>
    /// Pre-order depth-first search that tests the root itself first and returns the first match.
    /// </summary>
    private static Transform FindDeep(Transform root, Func<Transform, bool> predicate)
    {
        if (root == null || predicate == null)
            return null;
        if (predicate(root))
            return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), predicate);
            if (found != null)
                return found;
        }
        return null;
    }

    private static void LogHierarchy(Transform root)
    {
        var sb = new StringBuilder(4096);
        sb.AppendLine($"[MoonContracts.Payload.IK] Third-person body hierarchy under '{root.name}':");
        AppendHierarchy(root, sb, 0, 0, 512);
        ContractsBootstrap.Log?.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Indents two spaces per depth. The running count is returned, so siblings share one budget of
    /// limit lines. Only the top-level call appends the truncation note.
    /// </summary>
    private static int AppendHierarchy(Transform t, StringBuilder sb, int depth, int count, int limit)
    {
        if (t == null || count >= limit)
            return count;

        sb.Append(' ', depth * 2);
        sb.AppendLine(t.name);
        count++;

        for (int i = 0; i < t.childCount && count < limit; i++)
            count = AppendHierarchy(t.GetChild(i), sb, depth + 1, count, limit);

        if (depth == 0 && count >= limit)
            sb.AppendLine("... hierarchy dump truncated at 512 transforms ...");

        return count;
    }

    /// <summary>
    /// Keeps at most the first three spine, chest or torso matches in array order.
    /// </summary>
    private static Transform[] ResolveSpineBones(Transform[] bones)
    {
        var found = new List<Transform>();
        for (int i = 0; i < bones.Length; i++)
        {
            var bone = bones[i];
            if (bone == null || string.IsNullOrEmpty(bone.name))
                continue;
            var n = Normalize(bone.name);
            if (n.Contains("spine") || n.Contains("chest") || n.Contains("torso"))
            {
                if (!IsFirstPersonArmsName(bone.name))
                    found.Add(bone);
            }
        }
        if (found.Count > 3)
            found.RemoveRange(3, found.Count - 3);
        return found.ToArray();
    }

    /// <summary>
    /// Slots 0-2 are left thigh, shin and foot; slots 3-5 are the right ones. Each shin or foot
    /// must descend from the bone in the slot before it, and the first qualifying bone in array
    /// order wins. Any empty slot, or thighs without a shared parent, gives null, which disables
    /// leg IK and vertical shifting.
    /// </summary>
    private static Transform[] ResolveLegs(Transform[] bones)
    {
        var result = new Transform[6];
        for (int slot = 0; slot < result.Length; slot++)
        {
            string role = slot % 3 == 0 ? "thigh" : (slot % 3 == 1 ? "shin" : "foot");
            foreach (var bone in bones)
            {
                if (result[slot] != null || bone == null)
                    continue;
                if (!Normalize(bone.name).Contains(role))
                    continue;
                if (!TryMatchSide(bone.name, slot < 3 ? ArmSide.Left : ArmSide.Right, out _))
                    continue;
                if (slot % 3 == 0 || IsDescendantOf(bone, result[slot - 1]))
                    result[slot] = bone;
            }
            if (result[slot] == null)
                return null;
        }
        return result[0].parent != null && result[0].parent == result[3].parent ? result : null;
    }

    private static void LogArm(string label, ArmRig arm)
    {
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.IK] {label} arm matches: " +
            $"shoulder={arm.ShoulderMatch}, upper={arm.UpperArmMatch}, forearm={arm.ForearmMatch}, hand={arm.HandMatch}.");
    }

    private static string[] TransformNames(Transform[] transforms)
    {
        var names = new string[transforms.Length];
        for (int i = 0; i < transforms.Length; i++)
            names[i] = transforms[i] != null ? transforms[i].name : "null";
        return names;
    }

    /// <summary>
    /// Case-insensitive substring test against first-person arms naming, used to keep those bones
    /// out of third-person matches.
    /// </summary>
    private static bool IsFirstPersonArmsName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var lower = name.ToLowerInvariant();
        return lower.Contains("armsonly") ||
               lower.Contains("player-model-arms") ||
               lower.Contains("playermodelarms") ||
               lower.Contains("armsmetarig") ||
               lower.Contains("arms_only");
    }

    /// <summary>
    /// Strips spaces and hyphens and lowercases, so "Upper-Arm L" becomes "upperarml".
    /// </summary>
    private static string Normalize(string name)
    {
        return (name ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Score is the role score, plus 100 when under the preferred ancestor, plus 8 for a ".L" or
    /// ".R" marker of either side. "upper_arm.L" under the chosen shoulder scores 70+100+8=178.
    /// Ties keep the earlier bone, and with no match Transform stays null.
    /// </summary>
    private static BoneMatch FindBestBone(Transform[] bones, ArmSide side, BoneRole role, Transform preferredAncestor)
    {
        var best = new BoneMatch { Description = "none", Score = int.MinValue };
        for (int i = 0; i < bones.Length; i++)
        {
            var bone = bones[i];
            if (bone == null || string.IsNullOrEmpty(bone.name))
                continue;
            if (IsFirstPersonArmsName(bone.name))
                continue;
            if (!TryMatchSide(bone.name, side, out var sidePattern))
                continue;
            if (!TryMatchRole(bone.name, role, out var rolePattern, out var roleScore))
                continue;

            int score = roleScore;
            if (preferredAncestor != null && IsDescendantOf(bone, preferredAncestor))
                score += 100;
            if (bone.name.IndexOf(".L", StringComparison.OrdinalIgnoreCase) >= 0 ||
                bone.name.IndexOf(".R", StringComparison.OrdinalIgnoreCase) >= 0)
                score += 8;

            if (score > best.Score)
            {
                best.Transform = bone;
                best.Score = score;
                best.Description = bone.name + " (" + rolePattern + " + " + sidePattern + ")";
            }
        }
        return best;
    }

    /// <summary>
    /// The first listed pattern for a role wins. In the UpperArm case &amp;&amp; binds tighter than
    /// ||. The fallback excludes fore, lower and hand, so "LowerArm" matches only Forearm, scoring
    /// 65.
    /// </summary>
    private static bool TryMatchRole(string rawName, BoneRole role, out string pattern, out int score)
    {
        var n = Normalize(rawName);
        pattern = null;
        score = 0;
        switch (role)
        {
            case BoneRole.Shoulder:
                if (n.Contains("shoulder")) { pattern = "name contains shoulder"; score = 60; return true; }
                if (n.Contains("clavicle")) { pattern = "name contains clavicle"; score = 55; return true; }
                break;
            case BoneRole.UpperArm:
                if (n.Contains("upper") && n.Contains("arm") || n.Contains("uparm")) { pattern = "upper arm"; score = 70; return true; }
                if (n.Contains("arm") && !n.Contains("fore") && !n.Contains("lower") && !n.Contains("hand")) { pattern = "arm without fore/lower/hand"; score = 45; return true; }
                break;
            case BoneRole.Forearm:
                if (n.Contains("forearm")) { pattern = "name contains forearm"; score = 70; return true; }
                if (n.Contains("lower") && n.Contains("arm")) { pattern = "lower arm"; score = 65; return true; }
                break;
            case BoneRole.Hand:
                if (n.Contains("hand")) { pattern = "name contains hand"; score = 70; return true; }
                if (n.Contains("wrist")) { pattern = "name contains wrist"; score = 55; return true; }
                break;
        }
        return false;
    }

    /// <summary>
    /// Tries the full side word, then a ".l"/"_l" style marker anywhere, then a trailing side
    /// letter after a dot, underscore or hyphen. "Hand-R" normalizes to "handr" and matches through
    /// the last rule.
    /// </summary>
    private static bool TryMatchSide(string rawName, ArmSide side, out string pattern)
    {
        var n = Normalize(rawName);
        var wantedWord = side == ArmSide.Left ? "left" : "right";
        var dotSuffix = side == ArmSide.Left ? ".l" : ".r";
        var underscoreSuffix = side == ArmSide.Left ? "_l" : "_r";
        var endSuffix = side == ArmSide.Left ? "l" : "r";

        if (n.Contains(wantedWord))
        {
            pattern = "contains " + wantedWord;
            return true;
        }

        var lower = rawName.ToLowerInvariant();
        if (lower.Contains(dotSuffix))
        {
            pattern = "contains " + dotSuffix;
            return true;
        }
        if (lower.Contains(underscoreSuffix))
        {
            pattern = "contains " + underscoreSuffix;
            return true;
        }
        if (n.EndsWith(endSuffix, StringComparison.Ordinal))
        {
            bool hasDelimiter =
                rawName.EndsWith("." + endSuffix, StringComparison.OrdinalIgnoreCase) ||
                rawName.EndsWith("_" + endSuffix, StringComparison.OrdinalIgnoreCase) ||
                rawName.EndsWith("-" + endSuffix, StringComparison.OrdinalIgnoreCase);
            if (hasDelimiter)
            {
                pattern = "ends with side suffix " + endSuffix;
                return true;
            }
        }

        pattern = null;
        return false;
    }

    /// <summary>
    /// A bone counts as its own descendant. A null ancestor never matches, so the result is false.
    /// </summary>
    private static bool IsDescendantOf(Transform child, Transform ancestor)
    {
        for (var current = child; current != null; current = current.parent)
        {
            if (current == ancestor)
                return true;
        }
        return false;
    }

    private enum ArmSide
    {
        Left,
        Right
    }

    private enum BoneRole
    {
        Shoulder,
        UpperArm,
        Forearm,
        Hand
    }

    /// <summary>
    /// Score starts at int.MinValue, so any bone that passes the side and role tests replaces the
    /// empty match.
    /// </summary>
    private struct BoneMatch
    {
        internal Transform Transform;
        internal string Description;
        internal int Score;
    }

    private sealed class ArmRig
    {
        /// <summary>
        /// Shared instance with every bone null, so it is never usable.
        /// </summary>
        internal static readonly ArmRig Empty = new ArmRig();

        internal Transform Shoulder;
        internal Transform UpperArm;
        internal Transform Forearm;
        internal Transform Hand;

        internal string ShoulderMatch = "none";
        internal string UpperArmMatch = "none";
        internal string ForearmMatch = "none";
        internal string HandMatch = "none";

        /// <summary>
        /// The shoulder is not required; it only guides the upper-arm search.
        /// </summary>
        internal bool IsUsable => UpperArm != null && Forearm != null && Hand != null;

        /// <summary>
        /// Each role is searched in turn, preferring descendants of the previous match, so the
        /// chain tends to stay within one limb.
        /// </summary>
        internal static ArmRig Resolve(Transform[] bones, ArmSide side)
        {
            var rig = new ArmRig();

            var shoulderMatch = FindBestBone(bones, side, BoneRole.Shoulder, null);
            var upperMatch = FindBestBone(bones, side, BoneRole.UpperArm, shoulderMatch.Transform);
            var forearmMatch = FindBestBone(bones, side, BoneRole.Forearm, upperMatch.Transform);
            var handMatch = FindBestBone(bones, side, BoneRole.Hand, forearmMatch.Transform);

            rig.Shoulder = shoulderMatch.Transform;
            rig.UpperArm = upperMatch.Transform;
            rig.Forearm = forearmMatch.Transform;
            rig.Hand = handMatch.Transform;

            rig.ShoulderMatch = shoulderMatch.Description;
            rig.UpperArmMatch = upperMatch.Description;
            rig.ForearmMatch = forearmMatch.Description;
            rig.HandMatch = handMatch.Description;

            return rig;
        }
    }

    /// <summary>
    /// Used only by ResolveActor; Resolve takes its lean as a parameter.
    /// </summary>
    private const float PushLeanDegrees = 8f;
    /// <summary>
    /// Upper bound in metres on the total reach shift from FitBodyToHandles.
    /// </summary>
    private const float MaxReachShift = 0.4f;
}
