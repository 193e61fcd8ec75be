/*
 * Wires Contracted into the shared module registries on first call: a quota unlock catalog of
 * contract names under "assignment" and an objectives capability that answers per-level assignment
 * queries from MoonContractState. Later calls return at once because the adapter field doubles as
 * the registered flag. The adapter holds no state of its own; each query and lock is forwarded to
 * MoonContractState by level index or level id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.Escalations.Bundy;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Objectives;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Registers Contracted's assignment directory and contract catalog with the shared modules, once.
    /// </summary>
    internal static class ContractedModuleProviders
    {
        private static MoonAssignmentDirectoryAdapter _assignments;
        private static Func<IReadOnlyList<string>> _contractCatalog;

        internal static void EnsureRegistered()
        {
            // The adapter field serves as the registered flag and is assigned before the
            // registrations below run.
            if (_assignments != null)
                return;

            _assignments = new MoonAssignmentDirectoryAdapter();
            BundyEnvironmentalNoiseAdapter.EnsureRegistered();
            _contractCatalog = BuildContractCatalog;
            // The catalog is registered as a delegate, so the list is built when the registry
            // invokes it, not at registration.
            QuotaUnlockCatalogs.Register("assignment", _contractCatalog);
            // Presentations are served live from MoonContractState, so every read reflects the current assignment.
            ModuleCapabilityRegistry.Register("zenririx.objectives.assignments", _assignments);
        }

        // None is the no-op assignment; every other value is a real contract.
        private static IReadOnlyList<string> BuildContractCatalog()
        {
            // Enum order decides catalog order and names come from ToString, so renaming an enum
            // member changes its catalog entry.
            return Enum.GetValues(typeof(MoonContractType)).Cast<MoonContractType>().Where(type => type != MoonContractType.None)
                .Select(type => type.ToString()).ToArray();
        }

        private sealed class MoonAssignmentDirectoryAdapter : IMoonAssignmentDirectory
        {
            public void RefreshAssignments(string reason)
            {
                MoonContractState.RefreshAssignments(reason, false, false);
            }

            public bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation)
            {
                // Presentation lookups are repeated for title, briefing and art, so each field
                // comes from a separate call; the last argument is true when the level holds the
                // no-op None contract.
                presentation = new MoonAssignmentPresentation(
                    MoonContractState.GetDisplayNameForLevel(levelIndex),
                    MoonContractState.GetShortNameForLevel(levelIndex),
                    MoonContractState.GetPresentationForLevel(levelIndex).Title,
                    MoonContractState.GetPresentationForLevel(levelIndex).Briefing,
                    MoonContractState.GetGameplayDescriptionForLevel(levelIndex),
                    MoonContractState.GetPresentationForLevel(levelIndex).Art,
                    MoonContractState.GetContractEffectSummaryForLevel(levelIndex, ContractEffectDirection.Difficulty),
                    MoonContractState.GetContractEffectSummaryForLevel(levelIndex, ContractEffectDirection.Bonus),
                    MoonContractState.GetContractForLevel(levelIndex) == MoonContractType.None);
                // The presentation is assigned even when empty; the return value tells the caller
                // whether it has anything to show.
                return presentation.HasContent;
            }

            public bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation)
            {
                presentation = new MoonAssignmentPresentation(
                    MoonContractState.GetDisplayNameForLevelId(levelId),
                    MoonContractState.GetShortNameForLevelId(levelId),
                    MoonContractState.GetPresentationForLevelId(levelId).Title,
                    MoonContractState.GetPresentationForLevelId(levelId).Briefing,
                    MoonContractState.GetGameplayDescriptionForLevelId(levelId),
                    MoonContractState.GetPresentationForLevelId(levelId).Art,
                    MoonContractState.GetContractEffectSummaryForLevelId(levelId, ContractEffectDirection.Difficulty),
                    MoonContractState.GetContractEffectSummaryForLevelId(levelId, ContractEffectDirection.Bonus),
                    MoonContractState.GetContractForLevelId(levelId) == MoonContractType.None);
                return presentation.HasContent;
            }

            public bool LockByLevelIndex(int levelIndex, string reason)
            {
                // Lock calls return MoonContractState's own result unchanged.
                return MoonContractState.LockContractForLevel(levelIndex, reason);
            }

            public bool LockByLevelId(int levelId, string reason)
            {
                return MoonContractState.LockContractForLevelId(levelId, reason);
            }
        }
    }
}
