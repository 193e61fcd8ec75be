/*
 * Holds fixed tuning constants for the retrieval squad and derives per-soldier variation from an
 * integer animation seed. CreateAnimationSeed folds a squad id and member index into that seed.
 * Each getter passes the seed with its own salt through BlacksiteMotionPolicy to get a unit value,
 * then spreads it across a fixed range. Different salts keep acceleration, ramp time, cadence and
 * phase from moving in lockstep for one soldier.
 */
using UnityEngine;
namespace TelviVia.Escalations.BlacksiteRetrieval;
internal static class BlacksiteRetrievalTuning
{
    private const float BaseAcceleration = 18f;
    private const float MinAccelerationMultiplier = 0.94f;
    private const float MaxAccelerationMultiplier = 1.06f;
    private const float MinAcquisitionRampSeconds = 0.35f;
    private const float MaxAcquisitionRampSeconds = 0.9f;
    private const float MinBurstCadenceWindowSeconds = 2f;
    private const float MaxBurstCadenceWindowSeconds = 3f;
    internal const float AlertedAcquisitionRampMultiplier = 0.7f;
    internal const float AcquisitionRampLineOfSightGraceSeconds = 0.5f;
    internal const float HostedWeaponUniformScale = 1f;
    internal const float HostedWeaponMuzzleFlashScale = 0.8f;
    internal const float SweepHoldMinSeconds = 3f;
    internal const float SweepHoldMaxSeconds = 6f;
    internal static float GetBurstCadenceWindowSeconds(int animationSeed)
    {
        // Mathf.Lerp clamps its factor to 0..1, so the window stays between 2 and 3 seconds.
        return Mathf.Lerp(
            MinBurstCadenceWindowSeconds,
            MaxBurstCadenceWindowSeconds,
            GetUnit(animationSeed, 127));
    }

    internal static int CreateAnimationSeed(ulong squadId, int memberIndex)
    {
        // Folds the high and low 32 bits of the squad id together, so both halves affect the seed.
        var seed = (uint)squadId ^ (uint)(squadId >> 32);
        // Each member index is offset by a different multiple of the constant; unchecked lets the
        // product wrap instead of throwing on overflow.
        seed ^= (uint)((memberIndex + 1) * unchecked((int)0x9E3779B9));
        seed = Mix(seed);
        // A mixed result of zero is replaced by memberIndex + 1.
        return seed != 0 ? (int)seed : memberIndex + 1;
    }

    internal static float GetDeploymentDelay(
        BlacksiteSoldierTacticalRole tacticalRole,
        int memberIndex,
        int animationSeed)
    {
        // Delay grows 0.08 s per member from a 0.05 s base, and negative indices count as 0.
        // Member 2 waits 0.05 + 2 × 0.08 = 0.21 s.
        return 0.05f + Mathf.Max(0, memberIndex) * 0.08f;
    }

    internal static float GetMovementAcceleration(int animationSeed)
    {
        // The multiplier spans 0.94 to 1.06, so acceleration ranges from 16.92 to 19.08.
        return BaseAcceleration * Mathf.Lerp(
            MinAccelerationMultiplier,
            MaxAccelerationMultiplier,
            GetUnit(animationSeed, 23));
    }

    internal static float GetAcquisitionRampSeconds(int animationSeed)
    {
        return Mathf.Lerp(
            MinAcquisitionRampSeconds,
            MaxAcquisitionRampSeconds,
            GetUnit(animationSeed, 89));
    }

    internal static float GetAnimationPhase(int animationSeed)
    {
        return GetUnit(animationSeed, 53);
    }

    internal static float GetFacingSweepHoldSeconds(int animationSeed, int targetIndex)
    {
        return BlacksiteMotionPolicy.FacingSweepHold(animationSeed, targetIndex);
    }

    internal static int GetFacingSweepStride(int animationSeed, int targetCount)
    {
        return BlacksiteMotionPolicy.FacingSweepStride(animationSeed, targetCount);
    }

    private static float GetUnit(int seed, int salt)
    {
        return BlacksiteMotionPolicy.SeededUnit(seed, salt);
    }

    private static uint Mix(uint value)
    {
        return BlacksiteMotionPolicy.Mix(value);
    }

    internal static readonly Vector3 HostedWeaponLocalPosition = Vector3.zero;
    internal static readonly Vector3 HostedWeaponLocalEuler = Vector3.zero;
}
