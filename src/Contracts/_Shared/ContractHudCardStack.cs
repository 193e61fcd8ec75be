using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    /// Classifies a card from already-typed objective facts.
    internal sealed class ContractHudCardStack
    {
        /// <summary>
        /// Live means a Status row that is neither complete nor failed; only these feed status
        /// lines and clocks.
        /// </summary>
        internal static bool IsLiveStatus(in MoonContractObjective row)
        {
            return row.Kind == MoonContractObjectiveKind.Status &&
                   !row.IsComplete && !row.IsFailed;
        }

        internal IReadOnlyList<MoonContractObjective> MainRows => _main;
        internal IReadOnlyList<MoonContractObjective> StatusRows => _status;
        internal bool Voided { get; private set; }

        /// The act itself recorded no win/loss: the overview retires its live
        /// title struck, beneath its paid outcome row.
        internal bool TitleStruck { get; private set; }

        /// <summary>
        /// Resets every output first, so a reused stack never carries over rows, Voided or
        /// TitleStruck from an earlier composition.
        /// </summary>
        internal void Compose(MoonContractType displayed,
            IReadOnlyList<MoonContractObjective> objectives)
        {
            _main.Clear();
            _status.Clear();
            Voided = false;
            TitleStruck = false;

            if (displayed == MoonContractType.None)
            {
                _main.Add(ContractHudCardRows.Salvage);
                return;
            }

            var pair = ContractHudObjectivePresentation.BlackoutPair(objectives);
            if (pair != null)
            {
                _main.Add(pair[0]);
                _main.Add(pair[1]);
            }
            else
            {
                var selected = ContractHudObjectivePresentation.Select(objectives);
                if (!selected.HasValue)
                {
                    // Same sentence the phosphor card rows carry — the row, too,
                    // is data now, reaching the card image itself.
                    _main.Add(ContractHudCardStackComposer.AllCompleteRow);
                    // Returns before the status rows are added: an all-complete card shows no
                    // supporting statuses.
                    return;
                }

                _main.Add(selected.Value);
                TitleStruck = ContractHudObjectivePresentation.IsDriveDeparted(selected);
                Voided = ContractHudObjectivePresentation.AppendsVoidedLine(
                    selected.Value);
                // The departed craft runs no drive clock; and its title already
                // carries the bid the viewer must be told.
                if (TitleStruck)
                    return;
            }

            AddStatusRows(objectives);
        }

        private void AddStatusRows(IReadOnlyList<MoonContractObjective> objectives)
        {
            if (objectives == null) return;

            // Safe only because every path that reaches this point has added at least one main
            // row.
            var main = _main[0];
            // When the single main row is itself a live status, the first live status in the list
            // is assumed to be that same row and is skipped.
            bool singleProgress =
                _main.Count == 1 && IsLiveStatus(main);

            // Timers read upward above ordinary supporting statuses.
            for (int tier = 0; tier < 2; tier++)
            {
                // The skip flag is reset for each tier, so the main status is excluded in both
                // passes.
                bool skippedStatus = singleProgress;
                for (int index = 0; index < objectives.Count; index++)
                {
                    var objective = objectives[index];
                    if (!IsLiveStatus(objective)) continue;
                    if (skippedStatus) { skippedStatus = false; continue; }
                    // Tier 0 collects timers and tier 1 the other statuses, so all timers are
                    // listed before the ordinary statuses.
                    if (ContractHudCardStackComposer.IsTimer(objective)
                            != (tier == 0)) continue;
                    _status.Add(objective);
                }
            }
        }

        private readonly List<MoonContractObjective> _main =
            new List<MoonContractObjective>(2);
        private readonly List<MoonContractObjective> _status =
            new List<MoonContractObjective>(4);
    }
}
