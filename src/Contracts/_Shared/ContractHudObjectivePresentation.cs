namespace TelviVia.Contracts._Shared;

using System.Collections.Generic;

internal static class ContractHudObjectivePresentation
{
    // A failed objective wins outright; otherwise the first open action,
    // falling back to the first open status row.
    internal static MoonContractObjective? Select(IReadOnlyList<MoonContractObjective> objectives)
    {
        MoonContractObjective? current = null;
        MoonContractObjective? status = null;
        // A null list yields no selection; a failed row anywhere before the loop ends returns
        // immediately, even after an open action was found.
        if (objectives == null) return null;
        for (int i = 0; i < objectives.Count; i++)
        {
            MoonContractObjective objective = objectives[i];
            if (objective.IsFailed) return objective;
            if (objective.IsComplete) continue;
            if (objective.Kind == MoonContractObjectiveKind.Action && !current.HasValue)
                current = objective;
            if (objective.Kind == MoonContractObjectiveKind.Status && !status.HasValue)
                status = objective;
        }
        // Example: rows [Status open, Action open] returns the action; with no open action, the
        // first open status row; all complete gives null.
        return current ?? status;
    }

    // The locate and breakers rows of the blackout objective, shown as a pair
    // while locating has started but is not finished. Null when either row is
    // absent or failed, or the breakers row is already complete.
    internal static MoonContractObjective[] BlackoutPair(
        IReadOnlyList<MoonContractObjective> objectives)
    {
        MoonContractObjective? locate = null;
        MoonContractObjective? breakers = null;
        if (objectives != null)
            for (int i = 0; i < objectives.Count; i++)
            {
                // When a key appears more than once, the last matching row wins.
                if (objectives[i].SignatureKey == "blackout.locate")
                    locate = objectives[i];
                if (objectives[i].SignatureKey == "blackout.breakers")
                    breakers = objectives[i];
            }
        // Locate must have more than one step and at least one done, so a fresh or single-step
        // locate shows alone.
        if (locate == null || breakers == null
            || locate.Value.Total <= 1 || locate.Value.Complete <= 0
            || breakers.Value.IsComplete
            || locate.Value.IsFailed || breakers.Value.IsFailed) return null;
        return new MoonContractObjective[] { locate.Value, breakers.Value };
    }

    // The completed objective sharing the previous row's key, unless there is
    // no previous row or it carries the same key as the next one.
    internal static MoonContractObjective? CompletedPrevious(
        IReadOnlyList<MoonContractObjective> objectives,
        MoonContractObjective? previous,
        MoonContractObjective? next)
    {
        if (!previous.HasValue
            || (next.HasValue && previous.Value.SignatureKey == next.Value.SignatureKey))
            return null;
        if (objectives != null)
            foreach (MoonContractObjective objective in objectives)
            {
                // Matches by signature key, so the first completed row with that key is returned
                // even if an earlier duplicate is open.
                if (objective.SignatureKey == previous.Value.SignatureKey
                    && objective.IsComplete) return objective;
            }
        return null;
    }

    // Fold connective status text into an action via the row's own
    // separator; suspended while failed so the sting stays isolated.
    internal static MoonContractObjective WithStatusContext(
        MoonContractObjective selected,
        IReadOnlyList<MoonContractObjective> objectives)
    {
        if (selected.Kind != MoonContractObjectiveKind.Action
            || selected.IsFailed) return selected;
        // Every open status row is appended in list order, each preceded by the separator.
        string text = selected.Text;
        if (objectives != null)
            foreach (MoonContractObjective objective in objectives)
            {
                if (objective.Kind == MoonContractObjectiveKind.Status
                    && !objective.IsComplete && !objective.IsFailed)
                    text += " · " + objective.Text;
            }
        // The trailing flag is always written false here, whatever the selected row carried.
        return new MoonContractObjective(
            text, selected.Complete, selected.Total, selected.Failed,
            selected.Kind, selected.SignatureKey, selected.Lethal, false);
    }

    // Ratchet for completed single-step actions: once a keyed action has been
    // seen complete, a later reading of it as not complete is held done and
    // its key reported as regressed.
    internal static void PinCompletedActions(
        IList<MoonContractObjective> objectives,
        ISet<string> pinnedKeys,
        IList<string> regressedKeys)
    {
        // A null regressed list is allowed; pinning still happens but nothing is reported.
        if (objectives == null || pinnedKeys == null) return;
        for (int i = 0; i < objectives.Count; i++)
        {
            MoonContractObjective objective = objectives[i];
            // Only single-step actions are pinned; counters with a total above one can
            // legitimately move backwards.
            if (objective.Kind != MoonContractObjectiveKind.Action
                || objective.Total != 1
                || objective.IsFailed) continue;
            if (objective.IsComplete) pinnedKeys.Add(objective.SignatureKey);
            else if (pinnedKeys.Contains(objective.SignatureKey))
            {
                // Rewritten with Complete equal to Total and not failed, so the row reads as done;
                // the key passed is Key, not SignatureKey.
                objectives[i] = new MoonContractObjective(
                    objective.Text, objective.Total, objective.Total, false,
                    objective.Kind, objective.Key, objective.Lethal, false);
                regressedKeys?.Add(objective.SignatureKey);
            }
        }
    }

    // The blacksite drive row lost rather than failed outright: move-on
    // guidance, not a contract failure.
    internal static bool IsDriveDeparted(MoonContractObjective? selected) =>
        selected is { IsFailed: true, Lost: true }
        && selected.Value.SignatureKey == "shadow.blacksite";

    /// <summary>
    /// A departed drive is failed but still gets no voided line.
    /// </summary>
    internal static bool AppendsVoidedLine(MoonContractObjective selected) =>
        selected.IsFailed && !IsDriveDeparted(selected);

    internal static string Title(string name, bool struck) =>
        struck ? $"<s>{Escape(name)}</s>" : Escape(name);

    internal static string WithCounter(in MoonContractObjective o)
        => o.Total <= 1
            ? Escape(o.Text)
            : $"{Escape(o.Text)} {o.Complete}/{o.Total}";

    /// <summary>
    /// Angle brackets become look-alike characters so row text cannot inject TMP rich-text tags;
    /// the span matcher compares through EscapedChar for the same reason.
    /// </summary>
    internal static string Escape(string text)
        => (text ?? string.Empty).Replace("<", "‹").Replace(">", "›");
}
