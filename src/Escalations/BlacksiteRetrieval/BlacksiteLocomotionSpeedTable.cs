/*
 * Maps a role's movement speed onto blend-tree parameters and animator playback rates, and probes
 * a blend sampler to decide whether a forward walk can be held without the run clip bleeding in.
 * Children lists each tree node's clip, blend position and ground speed, and stroll profiles point
 * into it by index. SelectStroll yields a capability that StrollBlend later uses to reshape blend
 * values.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal readonly struct BlacksiteStrollProfile(
    string name,
    int walk,
    int otherWalk,
    string runClip)
{
    internal readonly string Name = name;
    internal readonly string WalkClip = BlacksiteLocomotionSpeedTable.Children[walk].Clip;
    internal readonly string OtherWalkClip = BlacksiteLocomotionSpeedTable.Children[otherWalk].Clip;
    internal readonly string RunClip = runClip;
    internal readonly float WalkX = BlacksiteLocomotionSpeedTable.Children[walk].X;
    internal readonly float WalkZ = BlacksiteLocomotionSpeedTable.Children[walk].Z;
    internal readonly float OtherWalkX = BlacksiteLocomotionSpeedTable.Children[otherWalk].X;
    internal readonly float OtherWalkZ = BlacksiteLocomotionSpeedTable.Children[otherWalk].Z;
}

internal readonly struct BlacksiteStrollCapability(int profile, float walkWeight, float runWeight)
{
    internal readonly int Profile = profile;
    internal readonly float WalkWeight = walkWeight;
    internal readonly float RunWeight = runWeight;
    /// <summary>
    /// Profile -1 marks that no stroll is usable, and StrollBlend leaves blend values untouched for
    /// it.
    /// </summary>
    internal static readonly BlacksiteStrollCapability None = new(-1, 0f, 0f);
    internal bool IsValid => Profile >= 0;

    internal string Name => IsValid ? BlacksiteLocomotionSpeedTable.StrollProfiles[Profile].Name : "none";
}

internal readonly struct BlacksiteLocomotionChild(
    string tree,
    string clip,
    float x,
    float z,
    float groundSpeed)
{
    internal readonly string Tree = tree;
    internal readonly string Clip = clip;
    internal readonly float X = x;
    internal readonly float Z = z;
    internal readonly float GroundSpeed = groundSpeed;
}

internal static class BlacksiteLocomotionSpeedTable
{
    internal const float NormalRoleSpeed = 3.6f;
    internal const float UrgentRoleSpeed = 4.8f;
    internal const float StrollSpeed = 1.98f;
    internal const float ReferenceSpeed = 3f;
    internal const float StationaryBlend = 0.05f;
    private const float MinimumRoleSpeed = 0.1f;
    internal const float RunBlendZ = 1f;
    internal const float MaxStrollRunWeight = 0.15f;
    internal const float StrollRunSelectWeight = 0.1f;
    internal const float MinStrollWalkWeight = 0.5f;
    internal const float MembershipWeight = 0.9f;
    internal const float StrollBlendRadius = 0.55f;
    internal static readonly BlacksiteLocomotionChild[] Children =
    [
        new("StandingPatrol", "RestWalkForward", 0f, 0.55f, 1.949f),
        new("StandingPatrol", "RestRunForward", 0f, 1f, 6.486f),
        new("StandingPatrol", "RestWalkBackward", 0f, -0.58f, 1.618f),
        new("StandingPatrol", "RestWalkBackward", 0f, -1f, 1.618f),
        new("StandingAimed", "RunForward", 0f, 1f, 7.507f),
        new("StandingAimed", "WalkForwardLeft", -0.41f, 0.41f, 2.898f),
        new("StandingAimed", "WalkForwardRight", 0.41f, 0.41f, 3f),
        new("StandingAimed", "AimStrafeLeft", -0.58f, 0f, 2.373f),
        new("StandingAimed", "AimStrafeLeft", 0.58f, 0f, 2.373f),
        new("StandingAimed", "WalkBackward", 0f, -0.58f, 1.519f),
        new("StandingAimed", "AimStrafeLeft", -1f, 0f, 2.373f),
        new("StandingAimed", "AimStrafeLeft", 1f, 0f, 2.373f),
        new("StandingAimed", "WalkBackward", 0f, -1f, 1.519f),
        new("StandingAimed", "WalkForwardLeft", -0.7f, 0.7f, 2.898f),
        new("StandingAimed", "WalkForwardRight", 0.7f, 0.7f, 3f),
        new("CrouchedLocomotion", "CrouchWalkForward", 0f, 0.55f, 1.752f),
        new("CrouchedLocomotion", "CrouchWalkForward", 0f, 1f, 1.752f),
        new("CrouchedLocomotion", "CrouchWalkRight", 0.55f, 0f, 3.357f),
        new("CrouchedLocomotion", "CrouchWalkRight", -0.55f, 0f, 3.357f),
        new("CrouchedLocomotion", "CrouchWalkBackward", 0f, -0.55f, 3.33f),
    ];
    /// <summary>
    /// Built after Children because static initializers run in textual order and each profile reads
    /// Children in its constructor; placed above Children it would read a null array.
    /// </summary>
    internal static readonly BlacksiteStrollProfile[] StrollProfiles =
    [
        new("RestWalkForward", 0, 0, "RestRunForward"),
        new("RestWalkForwardLegacyRun", 0, 0, "RunForward"),
    ];

    internal static float RoleSpeed(bool urgent) => urgent ? UrgentRoleSpeed : NormalRoleSpeed;

    /// <summary>
    /// Playback rate relative to ReferenceSpeed with role speed floored at 0.1: normal speed 3.6
    /// gives 1.2, urgent 4.8 gives 1.6.
    /// </summary>
    internal static float AnimatorSpeed(float roleSpeed) => Math.Max(MinimumRoleSpeed, roleSpeed) / ReferenceSpeed;

    /// <summary>
    /// Same floor, but relative to the normal role speed, so normal gives 1 and urgent about 1.33.
    /// </summary>
    internal static float BatonAnimatorSpeed(float roleSpeed) =>
        Math.Max(MinimumRoleSpeed, roleSpeed) / NormalRoleSpeed;

    internal static void Blend(
        float localX,
        float localZ,
        float roleSpeed,
        out float moveX,
        out float moveZ,
        out float speed)
    {
        // The 0.1 floor keeps zero or negative role speeds from dividing by zero or flipping
        // direction, and Clamp turns NaN into 0; for example, local (0, 1.8) at role speed 3.6
        // gives moveZ 0.5 and speed 0.5.
        var denominator = Math.Max(MinimumRoleSpeed, roleSpeed);
        moveX = Clamp(localX / denominator, -1f, 1f);
        moveZ = Clamp(localZ / denominator, -1f, 1f);
        speed = Clamp((float)Math.Sqrt(localX * localX + localZ * localZ) / denominator, 0f, 1f);
    }

    internal static float CalibratedRate(float groundSpeed, float x, float z) =>
        groundSpeed <= 0f ? 0f : ReferenceSpeed * (float)Math.Sqrt(x * x + z * z) / groundSpeed;

    /// <summary>
    /// Ground speed cancels out, leaving blend radius times floored role speed, or zero when ground
    /// speed is not positive; for example, RestRunForward at 3.6 gives rate 3/6.486 ≈ 0.463, times
    /// 1.2, times 6.486 = 3.6.
    /// </summary>
    internal static float StrideSpeed(in BlacksiteLocomotionChild child, float roleSpeed) =>
        CalibratedRate(child.GroundSpeed, child.X, child.Z) * AnimatorSpeed(roleSpeed) * child.GroundSpeed;

    /// <summary>
    /// Takes the first profile whose run clip dominates at full forward blend and whose walk clips
    /// pass TryStroll, keeping the lowest walk weight and highest run weight seen. The sampler is
    /// stateful, so each Weight reads the position set by the latest Sample.
    /// </summary>
    internal static BlacksiteStrollCapability SelectStroll(IBlacksiteBlendSampler sampler)
    {
        for (var index = 0; index < StrollProfiles.Length; index++)
        {
            var profile = StrollProfiles[index];
            sampler.Sample(0f, RunBlendZ);
            if (sampler.Weight(profile.RunClip) < MembershipWeight) continue;
            if (!TryStroll(sampler, profile.WalkClip, profile.WalkX, profile.WalkZ, profile.RunClip,
                    out var walk, out var run)) continue;
            var otherWalk = walk;
            var otherRun = run;
            // When both walk nodes use the same clip, the first probe's weights are reused.
            if (profile.OtherWalkClip != profile.WalkClip &&
                !TryStroll(sampler, profile.OtherWalkClip, profile.OtherWalkX, profile.OtherWalkZ, profile.RunClip,
                    out otherWalk, out otherRun)) continue;
            return new(index, Math.Min(walk, otherWalk), Math.Max(run, otherRun));
        }

        return BlacksiteStrollCapability.None;
    }

    private static bool TryStroll(
        IBlacksiteBlendSampler sampler,
        string walk,
        float x,
        float z,
        string run,
        out float walkWeight,
        out float runWeight)
    {
        // Outputs are zeroed first so a rejection reports zero weights.
        walkWeight = runWeight = 0f;
        sampler.Sample(x, z);
        // The walk clip must dominate at its own node; then, at the stroll radius, it must keep at
        // least half the weight while the run clip stays at or below 0.1.
        if (sampler.Weight(walk) < MembershipWeight) return false;
        sampler.Sample(0f, StrollBlendRadius);
        walkWeight = sampler.Weight(walk);
        runWeight = sampler.Weight(run);
        if (runWeight > StrollRunSelectWeight || walkWeight < MinStrollWalkWeight) return false;
        // Sweeps z from 0.055 to 0.495 in tenths of the radius, since the radius itself was
        // sampled just above.
        for (var step = 1; step < 10; step++)
        {
            sampler.Sample(0f, StrollBlendRadius * step / 10f);
            if (sampler.Weight(run) > StrollRunSelectWeight) return false;
        }

        return true;
    }

    internal static void StrollBlend(in BlacksiteStrollCapability stroll, ref float moveX, ref float moveZ)
    {
        if (!stroll.IsValid) return;
        var magnitude = Math.Sqrt(moveX * moveX + moveZ * moveZ);
        // Collapses movement onto the forward axis while keeping its magnitude: direction is twice
        // the forward share, clamped to ±1, so anything within 60 degrees of forward becomes full
        // forward and pure sideways becomes zero. For example, (0.3, 0.4) has magnitude 0.5 and
        // direction 1.6, clamped to 1, giving (0, 0.5).
        var walkDirection = magnitude < 1e-4 ? 1d : Math.Max(-1d, Math.Min(1d, 2d * moveZ / magnitude));
        moveX = 0f;
        moveZ = (float)(magnitude * walkDirection);
    }

    private static float Clamp(float value, float min, float max) =>
        float.IsNaN(value) ? 0f : Math.Max(min, Math.Min(max, value));

}
