/*
 * Applies forced contract picks to per-index assignment tables and turns forcing input into
 * contracts or refusal messages. Overlay feeds each set force through SetPick. SetPick checks the
 * index, refuses locked or landed entries unless in orbit, writes the pick, and mirrors it to the
 * key that DuplicateKey finds. AddEndedOneShotKeys collects indices to restore after a lobby end.
 * TryParseContract and Refusal only return values and touch no tables.
 */
using System;
using System.Collections.Generic;
using TelviVia.RoundSetup;

namespace TelviVia.Contracts._Shared
{
    internal static class MoonContractForceRule
    {
        /// <summary>
        /// Marks a slot in levelIds that holds no level. Such slots are never assigned.
        /// </summary>
        internal const int NoLevel = int.MinValue;

        internal static void Overlay(
            Dictionary<int, MoonContractType> assignments,
            Dictionary<int, MoonContractType> locks,
            Dictionary<int, RoundSetupForce<MoonContractType>> forced,
            int[] levelIds,
            bool inOrbit,
            int landedIndex)
        {
            // Forces that SetPick refuses are skipped, and Overlay reports nothing about them.
            foreach (KeyValuePair<int, RoundSetupForce<MoonContractType>> entry in forced)
            {
                if (entry.Value.IsSet)
                {
                    SetPick(assignments, locks, levelIds, entry.Key, entry.Value.Value, inOrbit, landedIndex);
                }
            }
        }

        internal static bool SetPick(
            Dictionary<int, MoonContractType> assignments,
            Dictionary<int, MoonContractType> locks,
            int[] levelIds,
            int index,
            MoonContractType contract,
            bool inOrbit,
            int landedIndex)
        {
            if (index < 0 || index >= levelIds.Length || levelIds[index] == NoLevel)
            {
                return false;
            }

            bool permanent = locks.ContainsKey(index);
            // Outside orbit, a locked index or the landed index cannot change; in orbit, both can.
            if (!inOrbit && (permanent || index == landedIndex))
            {
                return false;
            }

            assignments[index] = contract;
            // Example: with levelIds [0, 7] and index 1, the pick is written to both
            // assignments[1] and assignments[7].
            int orbital = DuplicateKey(levelIds, index);
            if (orbital >= 0)
            {
                assignments[orbital] = contract;
            }

            if (permanent)
            {
                // A locked index stays locked, but the lock now holds the new contract.
                locks[index] = contract;
            }

            return true;
        }

        internal static void AddEndedOneShotKeys(
            List<int> restoreKeys,
            bool lobbyEnd,
            IReadOnlyList<int> endedOneShotIndices)
        {
            // Nothing is added unless the lobby ended. Negative indices and indices already listed
            // are skipped.
            if (!lobbyEnd)
            {
                return;
            }

            for (int item = 0; item < endedOneShotIndices.Count; item++)
            {
                int index = endedOneShotIndices[item];
                if (index >= 0 && !restoreKeys.Contains(index))
                {
                    restoreKeys.Add(index);
                }
            }
        }

        /// <summary>
        /// Returns the level id stored at index as a second key only when it is non-negative,
        /// differs from index, is not itself a used slot, and no earlier index holds the same id;
        /// otherwise it returns -1. Example: levelIds [0, 5, 5] gives 5 for index 1 and -1 for
        /// index 2, so only the first holder mirrors.
        /// </summary>
        internal static int DuplicateKey(int[] levelIds, int index)
        {
            int orbital = levelIds[index];
            if (orbital < 0 || orbital == index)
            {
                return -1;
            }

            if (orbital < levelIds.Length && levelIds[orbital] != NoLevel)
            {
                return -1;
            }

            for (int entry = 0; entry < index; entry++)
            {
                if (levelIds[entry] == orbital)
                {
                    return -1;
                }
            }

            return orbital;
        }

        internal static bool TryParseContract(
            string text,
            IReadOnlyList<MoonContractType> selectable,
            out MoonContractType contract,
            out string reason)
        {
            contract = MoonContractType.None;
            string value = text?.Trim() ?? string.Empty;
            if (value.Length == 0)
            {
                reason = "No contract was named.";
                return false;
            }

            for (int entry = 0; entry < selectable.Count; entry++)
            {
                // Matching uses the enum name, ignores case, and only considers selectable
                // contracts.
                if (string.Equals(selectable[entry].ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    contract = selectable[entry];
                    reason = null;
                    return true;
                }
            }

            // Input starting with a digit or a sign, such as "3" or "-1", gets a hint that
            // contracts are forced by name, not by id.
            reason = char.IsDigit(value[0]) || value[0] == '-' || value[0] == '+'
                ? $"Contracts are forced by name, not by id ('{value}')."
                : $"No selectable contract is named '{value}'.";
            return false;
        }

        internal static bool NeedsInteriorPool(MoonContractType contract)
        {
            return contract == MoonContractType.BlackoutAudit || contract == MoonContractType.ShadowRaid;
        }

        /// <summary>
        /// The checks run in order: None is always allowed, then the capability is checked, then a
        /// moon that takes no contract, then the interior pool for BlackoutAudit and ShadowRaid. A
        /// null result means no refusal.
        /// </summary>
        internal static string Refusal(
            MoonContractType contract,
            string displayName,
            string moonName,
            bool capabilityAvailable,
            bool noContractMoon,
            string interiorPoolFailure)
        {
            if (contract == MoonContractType.None)
            {
                return null;
            }

            if (!capabilityAvailable)
            {
                return $"{displayName} needs Lategame Upgrades loaded with that contract type available.";
            }

            if (noContractMoon)
            {
                return $"The moon {moonName} never takes a contract.";
            }

            return NeedsInteriorPool(contract) && interiorPoolFailure != null
                ? $"{displayName} has no approved interior on {moonName}: {interiorPoolFailure}."
                : null;
        }
    }
}
