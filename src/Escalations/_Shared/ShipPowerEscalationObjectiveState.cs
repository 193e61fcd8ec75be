/*
 * Tracks the ship-power emergency as a two-step objective: recover the restore item, then install
 * the battery. UpdateRuntime must be polled to turn ShipSystemsServices flags into local state.
 * ReadObjectives and GetActiveObjectives build objective rows from that state. _restored stays set
 * after a resolution until ResetRunState or the next activation, so the completed rows keep
 * showing.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// Objective state of the ship-power emergency escalation, driven by the
    /// shared ship-power services.
    /// </summary>
    internal static class ShipPowerEscalationObjectiveState
    {
        private static bool _active;
        /// <summary>
        /// Always set together with _active while the emergency holds; resolution requires both.
        /// </summary>
        private static bool _restoreInProgress;
        private static bool _apparatusRecovered;
        private static bool _restored;

        internal static bool IsActive => _active;
        internal static string ActiveTitle => "POWER FAILURE";
        internal static bool RestoredThisRun => _restored;

        internal static void ResetRunState()
        {
            _active = false;
            _restoreInProgress = false;
            _apparatusRecovered = false;
            _restored = false;
        }

        internal static void UpdateRuntime()
        {
            bool hasActiveInput = ShipSystemsServices.IsRestoreObjectiveActive;
            bool activeEscalation = ShipSystemsServices.IsBatteryBroken;

            if (hasActiveInput || activeEscalation)
            {
                // Only true when the emergency was inactive, so the reset and the log happen once
                // per activation.
                if (!_active || !_restoreInProgress)
                {
                    _active = true;
                    _apparatusRecovered = false;
                    _restored = false;
                    ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShipPower] Ship power emergency escalation activated.");
                }

                _restoreInProgress = true;
                // Latches: once someone holds the item, recovery stays done even if it is dropped,
                // until the next activation or reset.
                _apparatusRecovered = _apparatusRecovered || IsAnyPlayerHoldingRestoreItem();
                _restored = false;
                return;
            }

            // Counts as restored only if an emergency was active. A clear state with nothing
            // active changes nothing.
            if (_active && _restoreInProgress)
            {
                _restoreInProgress = false;
                _restored = true;
                _active = false;
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShipPower] Ship power emergency escalation resolved.");
            }
        }

        internal static List<MoonContractObjective> GetActiveObjectives()
        {
            List<MoonContractObjective> objectives = new List<MoonContractObjective>(2);
            ReadObjectives(objectives);
            return objectives;
        }

        internal static void ReadObjectives(List<MoonContractObjective> objectives)
        {
            // Clears the caller's list, so the same list can be reused on every read.
            objectives.Clear();

            if (!_active && !_restored)
                return;

            // The first step counts as done once the item was recovered or power was restored.
            objectives.Add(new MoonContractObjective(
                RestoreRecoveryObjectiveText,
                _apparatusRecovered || _restored ? 1 : 0,
                1,
                false,
                MoonContractObjectiveKind.Action,
                "shippower.recover",
                false,
                false));

            // The install step is shown only after recovery.
            if (_apparatusRecovered || _restored)
            {
                objectives.Add(new MoonContractObjective(
                    "Install the battery",
                    _restored ? 1 : 0,
                    1,
                    false,
                    MoonContractObjectiveKind.Action,
                    "shippower.install",
                    false,
                    false));
            }
        }

        internal static string RestoreRecoveryObjectiveText
        {
            get
            {
                // Falls back to fixed text when the service gives blank text.
                string objectiveText = ShipSystemsServices.RestoreRecoveryObjectiveText;
                return string.IsNullOrWhiteSpace(objectiveText)
                    ? "Recover the apparatus"
                    : objectiveText;
            }
        }

        private static bool IsAnyPlayerHoldingRestoreItem()
        {
            // Uses the service's answer when power status is available. Otherwise it scans for a
            // controlled, living player whose server-side held object is a LungProp.
            if (ShipSystemsServices.HasPowerStatus)
                return ShipSystemsServices.IsAnyPlayerHoldingRestoreItem;

            PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return false;

            return players.Any(player =>
                player != null &&
                player.isPlayerControlled &&
                !player.isPlayerDead &&
                player.currentlyHeldObjectServer is LungProp);
        }
    }
}
