using System;
using System.Globalization;
using TelviVia.Core;
using TelviVia.RoundSetup;

namespace TelviVia.Contracts._Shared;

// Debug/API surface of the contract's host override knob: the forced-contract registry,
// keyed by level index, through MoonContractState.SetForcedContract/ClearForcedContracts.
// The writes are host-only; a client's read surfaces are ListContracts, whose refusal
// strings carry the reason, and GetStateJson, where the authority field says whose
// registry the forced list is. Each surface reports failures through RoundSetupDebugReply.
public static class RoundSetupContractDebugApi
{
    // Every selectable contract and whether it could be forced on the running moon, each
    // line '<contract>|<display name>|<forceable>|<refusal-or-empty>': forceable is true
    // when the contract could be forced now, and refusal is empty when it could be.
    public static string[] ListContracts()
    {
        try
        {
            SelectableLevel current = StartOfRound.Instance?.currentLevel;
            MoonContractType[] selectable = ContractSelectionConfig.SelectableContracts;
            string[] lines = new string[selectable.Length];
            for (int index = 0; index < selectable.Length; index++)
            {
                MoonContractType selected = selectable[index];
                string display = MoonContractCatalog.Get(selected).DisplayName;
                // Without the running moon the verdict falls back to the capability check
                // alone.
                string refusal = current != null
                    ? MoonContractState.GetForcedContractRefusal(current, selected)
                    : MoonContractForceRule.Refusal(selected, display, string.Empty, MoonContractLguBridge.IsContractCapabilityAvailable(selected), false, null);
                lines[index] = string.Format(
                    "{0}|{1}|{2}|{3}",
                    selected,
                    display,
                    refusal == null ? "true" : "false",
                    refusal);
            }
            return lines;
        }
        catch (Exception ex)
        {
            return new[] { RoundSetupDebugReply.InternalError("ListContracts", ex) };
        }
    }

    // Force @contract on @moon for the next landing there; @sticky keeps it for every
    // landing until cleared. 'ok: forced' naming what the contract does now, when it
    // applies immediately ('... and applies now.'); otherwise why the running moon (if it
    // is the same) keeps its contract.
    // Clients refuse 'refused: host only'.
    public static string ForceContract(string moon, string contract, bool sticky)
    {
        try
        {
            StartOfRound start = StartOfRound.Instance;
            string refusal = RoundSetupDebugReply.AuthorityRefusal(start);
            if (refusal != null) { return refusal; }

            if (!TryResolveMoon(start, moon, out int index, out refusal)
                || !MoonContractForceRule.TryParseContract(contract, ContractSelectionConfig.SelectableContracts, out MoonContractType chosen, out refusal))
            {
                return RoundSetupDebugReply.Refused(refusal);
            }

            // Index comes from TryResolveMoon, which only succeeds when it is inside start.levels.
            SelectableLevel level = start.levels[index];
            refusal = MoonContractState.GetForcedContractRefusal(level, chosen);
            if (refusal != null) { return RoundSetupDebugReply.Refused(refusal); }

            MoonContractState.SetForcedContract(index, chosen, sticky);
            string forced = MoonContractCatalog.Get(chosen).DisplayName + " is forced on "
                + level.PlanetName
                + (sticky ? " for every landing there until cleared" : " for the next landing");
            // The override is already stored whether or not it applies now; the branches below
            // only choose the reply.
            if (MoonContractState.IsBeforeLanding(start))
            {
                // The landing has not begun: the override applies to it.
                return RoundSetupDebugReply.Ok(forced + " and applies now.");
            }
            if (start.currentLevel == level)
            {
                return RoundSetupDebugReply.Ok(
                    forced + "; the running round keeps " + ShownContract(level) + ".");
            }
            return RoundSetupDebugReply.Ok(forced + ".");
        }
        catch (Exception ex)
        {
            return RoundSetupDebugReply.InternalError("ForceContract", ex);
        }
    }

    // Clear the forced contract on @moon ("all" for the whole forced registry):
    // 'ok: ...' naming the outcome, whether anything was forced.
    // Clients refuse 'refused: host only'.
    public static string ClearForcedContract(string moon)
    {
        try
        {
            StartOfRound start = StartOfRound.Instance;
            string refusal = RoundSetupDebugReply.AuthorityRefusal(start);
            if (refusal != null) { return refusal; }

            bool duringRun = !MoonContractState.IsBeforeLanding(start);
            string target = moon?.Trim() ?? string.Empty;
            if (string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
            {
                // -1 selects every moon. The count decides between the empty reply and the plural
                // wording: 1 gives "contract", 2 gives "contracts".
                int cleared = MoonContractState.ClearForcedContracts(-1, false);
                if (cleared == 0) { return RoundSetupDebugReply.Ok("No contract was forced."); }
                return RoundSetupDebugReply.Ok(
                    string.Format("Cleared {0} forced contract{1}; ", cleared, cleared == 1 ? string.Empty : "s")
                    + (duringRun ? "the running round keeps its contract and the other moons" : "the moons")
                    + " show their rolled contracts again.");
            }

            if (!TryResolveMoon(start, moon, out int index, out refusal))
            {
                return RoundSetupDebugReply.Refused(refusal);
            }
            SelectableLevel level = start.levels[index];
            if (MoonContractState.ClearForcedContracts(index, false) == 0)
            {
                return RoundSetupDebugReply.Ok("No contract was forced on " + level.PlanetName + ".");
            }
            if (duringRun && start.currentLevel == level)
            {
                return RoundSetupDebugReply.Ok(
                    "Cleared the forced contract on " + level.PlanetName + "; the running round keeps "
                    + ShownContract(level) + ".");
            }
            return RoundSetupDebugReply.Ok(
                "Cleared the forced contract on " + level.PlanetName + "; it shows "
                + ShownContract(level) + " again.");
        }
        catch (Exception ex)
        {
            return RoundSetupDebugReply.InternalError("ClearForcedContract", ex);
        }
    }

    // The contract state as JSON: the forced registry (host only) and the running moon's
    // current contract, with its display name.
    public static string GetStateJson()
    {
        try
        {
            StartOfRound start = StartOfRound.Instance;
            // A client still gets the authority field, and "forced" is null for it, so readers can
            // tell a withheld list from an empty one.
            bool authority = NetRole.IsServerOrHost(start);

            var response = new ZENRIRIXJsonObject();
            response.SetString("authority", authority ? "host" : "client");
            response.Set("forced", authority ? (ZENRIRIXJsonValue)BuildForcedJson(start) : null);
            response.Set("current", (ZENRIRIXJsonValue)(start != null && start.currentLevel != null ? BuildCurrentJson(start) : null));

            return ZENRIRIXJson.Write(response, false);
        }
        catch (Exception ex)
        {
            return RoundSetupDebugReply.InternalError("GetStateJson", ex);
        }
    }

    private static ZENRIRIXJsonArray BuildForcedJson(StartOfRound start)
    {
        var forced = new ZENRIRIXJsonArray();
        foreach (var pair in MoonContractState.ForcedContractSlots)
        {
            // A slot whose key is past the level list is still emitted, with levelId -1 and an
            // empty moon name.
            SelectableLevel level = start.levels != null && pair.Key < start.levels.Length
                ? start.levels[pair.Key] : null;
            var entry = new ZENRIRIXJsonObject();
            entry.SetInt("levelId", level != null ? level.levelID : -1);
            entry.SetString("moon", level != null ? level.PlanetName : string.Empty);
            entry.SetString("contract", pair.Value.Value.ToString());
            entry.SetBool("sticky", pair.Value.Sticky);
            // "this" marks a slot bound to the landing in progress, and "next" one waiting for a
            // later landing.
            entry.SetString("landing", pair.Value.BoundToLanding ? "this" : "next");
            forced.Add(entry);
        }
        return forced;
    }

    private static ZENRIRIXJsonObject BuildCurrentJson(StartOfRound start)
    {
        SelectableLevel level = start.currentLevel;
        var current = new ZENRIRIXJsonObject();
        current.SetInt("levelId", level.levelID);
        current.SetString("moon", level.PlanetName);
        current.SetString("contract", MoonContractState.GetContractForLevel(level).ToString());
        current.SetString("displayName", MoonContractState.GetDisplayNameForLevel(level));
        current.SetBool("locked", MoonContractState.IsContractLocked(level));
        current.SetBool("landed", !MoonContractState.IsBeforeLanding(start));
        return current;
    }

    private static string ShownContract(SelectableLevel level)
    {
        return MoonContractCatalog.Get(MoonContractState.GetContractForLevel(level)).DisplayName;
    }

    // Resolves the moon target: a level id, the full or number-less moon name (case
    // insensitive first, then by normalized lookup key; a name counts only when unique),
    // or "current".
    private static bool TryResolveMoon(StartOfRound start, string moon, out int index, out string reason)
    {
        index = -1;
        reason = null;
        string target = moon?.Trim() ?? string.Empty;
        SelectableLevel[] levels = start.levels;
        if (levels == null) { reason = "The moon list is not loaded."; return false; }
        if (target.Length == 0) { reason = "No moon was named."; return false; }

        if (string.Equals(target, "current", StringComparison.OrdinalIgnoreCase))
        {
            index = MoonContractState.FindLevelIndex(start.currentLevel);
            if (index < 0) { reason = "There is no current moon."; }
            return index >= 0;
        }

        // Numeric input is read only as a level id and never as a name. An id shared by two moons
        // is refused rather than guessing.
        if (int.TryParse(target, NumberStyles.Integer, CultureInfo.InvariantCulture, out int levelId))
        {
            int matches = 0;
            for (int candidate = 0; candidate < levels.Length; candidate++)
            {
                if (levels[candidate] != null && levels[candidate].levelID == levelId)
                {
                    matches++;
                    index = candidate;
                }
            }
            if (matches == 1) { return true; }
            index = -1;
            reason = matches == 0 ? "No moon has level id " + levelId + "." : "More than one moon has level id " + levelId + ".";
            return false;
        }

        string normalized = ContractConfigRules.NormalizeLookupKey(target);
        // Pass 0 matches trimmed names without case, and pass 1 matches normalized keys. A later
        // pass runs only when the earlier one found nothing; an ambiguous pass refuses at once.
        for (int pass = 0; pass < 2; pass++)
        {
            int matches = 0;
            for (int entry = 0; entry < levels.Length; entry++)
            {
                SelectableLevel candidate = levels[entry];
                if (candidate == null) { continue; }
                string planetName = candidate.PlanetName?.Trim() ?? string.Empty;
                string basePart = MoonContractCatalogueFormatter.NumberlessMoonName(planetName);
                bool hit = pass == 0
                    ? string.Equals(planetName, target, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(basePart, target, StringComparison.OrdinalIgnoreCase)
                    : normalized.Length > 0 && (ContractConfigRules.NormalizeLookupKey(planetName) == normalized
                        || ContractConfigRules.NormalizeLookupKey(basePart) == normalized);
                if (!hit) { continue; }
                matches++;
                index = entry;
            }
            if (matches == 1) { return true; }
            if (matches > 1) { index = -1; reason = "More than one moon matches '" + target + "'."; return false; }
        }

        reason = "No moon is named '" + target + "'.";
        return false;
    }
}
