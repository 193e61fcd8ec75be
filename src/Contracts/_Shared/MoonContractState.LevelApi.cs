using System;

namespace TelviVia.Contracts._Shared
{
    // Contract picks for one level, named by level id, as other plug-ins ask for them through
    // MoonContractApi. A pick is held like a debug force for the next landing on that level.
    internal static partial class MoonContractState
    {
        // The contract's name when it can be set on the level, otherwise null.
        internal static string GetAssignableContractNameForLevelId(int levelId, string requestedContract)
        {
            return TryResolveAssignableContract(levelId, requestedContract, out _, out MoonContractType contract)
                ? contract.ToString()
                : null;
        }

        internal static bool TrySetContractForLevelId(int levelId, string contractName)
        {
            if (!TryResolveAssignableContract(levelId, contractName, out int index, out MoonContractType contract))
            {
                return false;
            }

            SetForcedContract(index, contract, false);
            return true;
        }

        // Only the host sets contracts; the level must be in the level list, the name one of
        // the selectable contracts, and the force rules must allow it there.
        private static bool TryResolveAssignableContract(
            int levelId, string contractName, out int index, out MoonContractType contract)
        {
            index = -1;
            contract = MoonContractType.None;
            StartOfRound start = StartOfRound.Instance;
            SelectableLevel level = FindLevelById(levelId);
            if (RoundSetupDebugReply.AuthorityRefusal(start) != null || start.levels == null || level == null)
            {
                return false;
            }

            index = Array.IndexOf(start.levels, level);
            return index >= 0
                && MoonContractForceRule.TryParseContract(
                    contractName, ContractSelectionConfig.SelectableContracts, out contract, out _)
                && GetForcedContractRefusal(level, contract) == null;
        }
    }
}
