using System;
using System.Collections.Generic;

namespace TelviVia.Contracts.ContainmentBreach;

/// <summary>
/// Closes the main-entrance door leaf once when the lockdown gate closes over it.
/// </summary>
internal sealed class ContainmentEntranceLeafLatch
{
    internal const int MainEntranceId = 0;

    private bool _fired;

    /// <summary>The main entrance cannot be opened while the lockdown is active.</summary>
    internal static bool AllowOpen(int entranceId, bool lockdownActive)
        => entranceId != MainEntranceId || !lockdownActive;

    internal void Reset() => _fired = false;

    /// <summary>Close the main-entrance leaf once when <paramref name="mainEntranceGateClosed"/>
    /// is true. Returns a log message, or null when it already ran or the gate is not closed.</summary>
    internal string OnGatesClosed(bool mainEntranceGateClosed, Func<IEnumerable<IContainmentEntranceLeaf>> findEntrances)
    {
        // The leaf is closed at most once per Reset, even if the gate-closed signal repeats.
        if (_fired || !mainEntranceGateClosed)
            return null;
        // Marked as fired before the search, so a failed or empty search is not retried on the
        // next call.
        _fired = true;

        try
        {
            IContainmentEntranceLeaf mainLeaf = null;
            bool wasOpen = false;
            // An open main-entrance leaf is preferred; failing that, the first main-entrance leaf
            // found is closed anyway.
            foreach (IContainmentEntranceLeaf leaf in findEntrances())
            {
                if (leaf == null || leaf.EntranceId != MainEntranceId)
                    continue;
                if (leaf.IsOpen)
                {
                    mainLeaf = leaf;
                    wasOpen = true;
                    break;
                }
                mainLeaf ??= leaf;
            }
            if (mainLeaf == null)
                return "closed no door leaf: no main-entrance door was found.";

            string label = mainLeaf.Label;
            mainLeaf.CloseLocal();
            return $"closed the main-entrance door leaf at {label} with the lockdown gate (leaf was open: {wasOpen}).";
        }
        catch (Exception ex)
        {
            return $"skipped the main-entrance door leaf close: {ex.Message}";
        }
    }
}
