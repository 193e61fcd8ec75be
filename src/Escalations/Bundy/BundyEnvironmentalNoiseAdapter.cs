/*
 * Turns environmental noise reports into events on the active stranger Bundy. EnsureRegistered
 * registers one shared instance under the "zenririx.environment.noise" capability key. Report
 * rejects invalid events and returns false when MoonEscalationState has no active Bundy. Otherwise
 * it converts the position, maps the kind through Bucket, looks up the causing player by actual
 * client id, hands all of it to the Bundy, and returns true.
 */
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.Bundy.AI;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Environment;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// ZENRIRIXCore.Modules environmental noise consumer for the Bundy.
    /// Core publishes a noise fact; this adapter resolves the active Bundy
    /// and maps the stable noise key onto its local world-noise event.
    /// </summary>
    internal sealed class BundyEnvironmentalNoiseAdapter : IEnvironmentalNoiseService
    {
        /// <summary>
        /// Acts as the single shared instance and as the guard against registering twice.
        /// </summary>
        private static BundyEnvironmentalNoiseAdapter _registered;

        /// <summary>
        /// Can be called repeatedly; only the first call creates and registers an instance.
        /// </summary>
        internal static void EnsureRegistered()
        {
            if (_registered != null)
            {
                return;
            }

            _registered = new BundyEnvironmentalNoiseAdapter();
            ModuleCapabilityRegistry.Register(
                "zenririx.environment.noise",
                _registered);
        }

        public bool Report(EnvironmentalNoiseEvent noise)
        {
            if (!noise.IsValid)
            {
                return false;
            }

            if (!MoonEscalationState.TryGetActiveStrangerBundy(out BundyAIBase bundy) ||
                bundy == null)
            {
                return false;
            }

            // Null means the causing player is unknown.
            PlayerControllerB causedBy = ResolvePlayer(noise.CausedByClientId);

            bundy.OnWorldNoiseEvent(
                new Vector3(noise.Position.X, noise.Position.Y, noise.Position.Z),
                Bucket(noise.NoiseKind),
                causedBy,
                -1.0f);
            return true;
        }

        /// <summary>Maps a stable noise key to the local world-noise event;
        /// unknown keys fall back to ScanPing.</summary>
        internal static BundyWorldNoise Bucket(string noiseKind)
        {
            // The keys must match exactly, including case. For example, "Ship_Horn" does not match
            // "ship_horn" and falls through to ScanPing.
            switch (noiseKind)
            {
                case "ship_teleporter":
                    return BundyWorldNoise.ShipTeleporter;
                case "breaker_flip":
                    return BundyWorldNoise.BreakerFlip;
                case "big_door_open":
                    return BundyWorldNoise.BigDoorOpen;
                case "ship_horn":
                    return BundyWorldNoise.ShipHorn;
                case "turret_fire":
                    return BundyWorldNoise.TurretFire;
                case "terminal_use":
                    return BundyWorldNoise.TerminalUse;
                case "scan_ping":
                    return BundyWorldNoise.ScanPing;
                case "walkie_transmit":
                    return BundyWorldNoise.WalkieTransmit;
                case "cctv_station_use":
                    return BundyWorldNoise.CctvStationUse;
                case "ship_turret_fire":
                    return BundyWorldNoise.ShipTurretFire;
                case "battery_restore":
                    return BundyWorldNoise.BatteryRestore;
                case "battery_repair":
                    return BundyWorldNoise.BatteryRepair;
                default:
                    return BundyWorldNoise.ScanPing;
            }
        }

        private static PlayerControllerB ResolvePlayer(ulong clientId)
        {
            // ulong.MaxValue stands for no causing client, so the lookup is skipped.
            if (clientId == ulong.MaxValue)
            {
                return null;
            }

            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            // The first player whose actualClientId matches wins. The method returns null when no
            // player matches or when StartOfRound is absent.
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null && players[i].actualClientId == clientId)
                {
                    return players[i];
                }
            }

            return null;
        }
    }
}
