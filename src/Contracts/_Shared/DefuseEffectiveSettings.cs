/*
 * Holds one immutable, range-limited copy of the Defuse tuning values for a single evaluation. The
 * constructor clamps every numeric input to the same ranges the config file accepts, so a value
 * built from any source stays inside them.
 */
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    /// <summary>Effective values for one completion/failure evaluation.</summary>
    internal readonly struct DefuseEffectiveSettings
    {
        internal readonly ContractRiskLevel Risk;
        internal readonly float DeadlineNormalizedTime;
        internal readonly float ExplosionRadiusMeters;
        internal readonly int MinCorrectWireInputs;
        internal readonly int MaxCorrectWireInputs;
        internal readonly float InteractDistanceMeters;
        internal readonly bool UseFacilityMeltdownOnFailure;

        internal DefuseEffectiveSettings(
            ContractRiskLevel risk,
            float deadlineNormalizedTime,
            float explosionRadiusMeters,
            int minCorrectWireInputs,
            int maxCorrectWireInputs,
            float interactDistanceMeters,
            bool useFacilityMeltdownOnFailure)
        {
            Risk = risk;
            DeadlineNormalizedTime = Mathf.Clamp(deadlineNormalizedTime, 0.1f, 0.95f);
            ExplosionRadiusMeters = Mathf.Clamp(explosionRadiusMeters, 1f, 30f);
            MinCorrectWireInputs = Mathf.Clamp(minCorrectWireInputs, 1, 5);
            // Clamped after the minimum so the maximum can never fall below it: min 3 with max 1
            // yields 3-3.
            MaxCorrectWireInputs = Mathf.Clamp(maxCorrectWireInputs, MinCorrectWireInputs, 5);
            InteractDistanceMeters = Mathf.Clamp(interactDistanceMeters, 1f, 6f);
            UseFacilityMeltdownOnFailure = useFacilityMeltdownOnFailure;
        }
    }
}
