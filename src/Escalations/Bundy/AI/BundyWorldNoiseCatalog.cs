/*
 * Fixed lookup table for the world noises Bundy can react to, giving each one an audible radius, a
 * confidence weight and a log label. All three switches list the same twelve meanings; any other
 * value falls back to 30, 0.5 and "world noise". The values are independent: the walkie can be
 * heard map-wide but has the lowest confidence (0.2), while turret fire carries far (60) yet
 * scores only 0.45.
 */
using TelviVia.Bootstrap;
using TelviVia.Core;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    internal static class BundyWorldNoiseCatalog
    {
        /// <summary>
        /// Equals the number of meanings that each switch below names explicitly.
        /// </summary>
        internal const int MeaningCount = 12;

        // Infinity = map-wide event.
        internal static float GetAudibleRadius(BundyWorldNoise meaning)
            => meaning switch
            {
                BundyWorldNoise.ShipTeleporter => float.PositiveInfinity,
                BundyWorldNoise.ShipHorn => float.PositiveInfinity,
                BundyWorldNoise.WalkieTransmit => float.PositiveInfinity,
                BundyWorldNoise.TurretFire => 60f,
                BundyWorldNoise.BreakerFlip => 45f,
                BundyWorldNoise.BigDoorOpen => 40f,
                BundyWorldNoise.TerminalUse => 30f,
                BundyWorldNoise.ScanPing => 35f,
                BundyWorldNoise.ShipTurretFire => 60f,
                BundyWorldNoise.BatteryRestore => 50f,
                BundyWorldNoise.BatteryRepair => 35f,
                // CCTV station use is deliberately quieter than an open door.
                BundyWorldNoise.CctvStationUse => 30f,
                _ => 30f,
            };

        /// <summary>
        /// Weights run from 0.2 to 1; only the ship teleporter is fully certain, and values outside
        /// this table get 0.5.
        /// </summary>
        internal static float GetConfidence(BundyWorldNoise meaning)
            => meaning switch
            {
                BundyWorldNoise.ShipTeleporter => 1f,
                BundyWorldNoise.ShipHorn => 0.95f,
                BundyWorldNoise.TerminalUse => 0.9f,
                BundyWorldNoise.CctvStationUse => 0.9f,
                BundyWorldNoise.ShipTurretFire => 0.9f,
                BundyWorldNoise.BatteryRepair => 0.85f,
                BundyWorldNoise.BatteryRestore => 0.8f,
                BundyWorldNoise.BreakerFlip => 0.75f,
                BundyWorldNoise.BigDoorOpen => 0.65f,
                BundyWorldNoise.TurretFire => 0.45f,
                BundyWorldNoise.ScanPing => 0.5f,
                BundyWorldNoise.WalkieTransmit => 0.2f,
                _ => 0.5f,
            };

        /// <summary>
        /// Short human-readable names for log output; unlisted meanings share the generic label.
        /// </summary>
        internal static string GetLabel(BundyWorldNoise meaning)
            => meaning switch
            {
                BundyWorldNoise.ShipTeleporter => "ship teleporter",
                BundyWorldNoise.BreakerFlip => "breaker flip",
                BundyWorldNoise.BigDoorOpen => "big door",
                BundyWorldNoise.ShipHorn => "ship horn",
                BundyWorldNoise.TurretFire => "turret fire",
                BundyWorldNoise.TerminalUse => "terminal",
                BundyWorldNoise.ScanPing => "scan ping",
                BundyWorldNoise.WalkieTransmit => "walkie",
                BundyWorldNoise.CctvStationUse => "cctv station",
                BundyWorldNoise.ShipTurretFire => "ship turret",
                BundyWorldNoise.BatteryRestore => "battery restore",
                BundyWorldNoise.BatteryRepair => "battery repair",
                _ => "world noise",
            };
    }
}
