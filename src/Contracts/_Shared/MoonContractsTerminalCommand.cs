using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TelviVia.Bootstrap;
using Dawn;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Interop;

namespace TelviVia.Contracts._Shared;

// The Interactive Terminal-compatible face of the same live catalogue: one plain
// CONTRACTS page, reached through a keyword owned by this mod. Appended rather
// than overloaded onto the contracts verb, which another terminal mod may
// already own.
//
// RegisterTerminalKeyword takes the word first-come: when another keyword or
// application already owns it, this mod leaves it alone.
internal static class MoonContractsTerminalCommand
{
    /// <summary>
    /// Keyed weakly on the terminal, so a destroyed terminal's page goes with it and each terminal
    /// instance gets its own page.
    /// </summary>
    private static readonly ConditionalWeakTable<Terminal, State> States = new();
    // Owners already reported as holding the word.
    private static readonly HashSet<string> ReportedCollisions = new(StringComparer.OrdinalIgnoreCase);

    // Word and registration names stay stable: changing them abandons a saved or
    // handwritten verb and any terminal receipt already built for the old names.
    internal const string Word = "contractlist";
    internal const string KeywordName = "ContractedContractsCommand";
    internal const string PageName = "ContractedContractsPage";

    // The boot line reports a registration once, not every terminal instance
    // Start (save loads, scene reloads) re-presents it.
    private static bool? _announcedRegistered;

    /// <summary>
    /// Safe to call on every terminal Start: at most one owned keyword survives, and none when
    /// another owner holds the word.
    /// </summary>
    internal static void Register(Terminal terminal)
    {
        if (terminal == null || terminal.terminalNodes == null)
            return;

        var node = GetOrCreatePage(terminal);
        var keywords = (terminal.terminalNodes.allKeywords ?? Array.Empty<TerminalKeyword>()).ToList();

        // Re-registration keeps the one instance, rewritten, instead of stacking
        // a duplicate beside it.
        var owned = keywords.FirstOrDefault(IsOwned);

        // Looked up after taking the list copy, and never counts this mod's own keyword as
        // foreign.
        var collidedWith = ForeignOwner(keywords, Word);
        // One report per owner, not one per terminal Start.
        if (collidedWith != null && ReportedCollisions.Add(collidedWith))
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.TerminalCompat] Terminal word '{Word}' is owned by {collidedWith}; leaving it unchanged.");
        var registered = collidedWith == null;

        // With the word taken, every owned keyword is removed; otherwise all but the first one
        // found are removed.
        keywords.RemoveAll(keyword =>
            IsOwned(keyword) && (!registered || keyword != owned));
        if (registered)
        {
            if (owned == null)
            {
                owned = ScriptableObject.CreateInstance<TerminalKeyword>();
                owned.name = KeywordName;
                keywords.Add(owned);
            }
            // isVerb stays false: the keyword leads straight to the page through
            // specialKeywordResult.
            owned.word = Word;
            owned.isVerb = false;
            owned.specialKeywordResult = node;
        }
        // The array is replaced in full, so keywords added or removed above only take effect here.
        terminal.terminalNodes.allKeywords = keywords.ToArray();

        // Nullable so the first call always logs; later calls log again only when the result
        // flips, and only a successful registration is announced.
        if (_announcedRegistered != registered)
        {
            _announcedRegistered = registered;
            if (registered)
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.TerminalCompat] Contract list command registered as '{Word}'.");
        }
    }

    internal static bool TryGetPage(Terminal terminal, out TerminalNode page)
    {
        // Creates the page on demand, so this returns true for any non-null terminal even before
        // Register ran.
        page = terminal == null ? null : GetOrCreatePage(terminal);
        return page != null;
    }

    private static TerminalNode GetOrCreatePage(Terminal terminal)
    {
        // Created once per terminal; the page survives repeated Register calls and is reused as
        // the keyword target.
        var state = States.GetValue(terminal, static _ => new State());
        if (state.Page == null)
        {
            state.Page = ScriptableObject.CreateInstance<TerminalNode>();
            state.Page.name = PageName;
            state.Page.clearPreviousText = true;
            state.Page.maxCharactersToType = 35;
            state.Page.displayText = string.Empty;
        }

        return state.Page;
    }

    internal static void Refresh(Terminal terminal, TerminalNode node)
    {
        if (node == null || terminal == null)
            return;

        // Stamp only this terminal's instance.
        if (!States.TryGetValue(terminal, out var state) || node != state.Page)
            return;

        node.displayText = BuildText();
    }

    // Help does not list this mod's keyword on its own. Add a complete local row
    // only when Help itself exposes a live path to this page.
    internal static void AddHelp(Terminal terminal, TerminalNode node, ref string text)
    {
        if (terminal == null || terminal.terminalNodes == null || node == null)
            return;

        var keywords = terminal.terminalNodes.allKeywords;
        if (keywords == null)
            return;

        var helpIsVisible = false;
        var ownerIsVisible = false;
        foreach (var keyword in keywords)
        {
            if (keyword == null)
                continue;
            // Help counts as showing this page only when a help keyword resolves to the same node
            // object passed in.
            if (string.Equals(keyword.word, "help", StringComparison.OrdinalIgnoreCase)
                && ReferenceEquals(keyword.specialKeywordResult, node))
            {
                helpIsVisible = true;
            }

            if (IsOwned(keyword))
                ownerIsVisible = true;
        }

        if (!helpIsVisible)
            return;

        // The Terminal API's own presentation wins: if its takeover is live, say
        // `contracts`. Otherwise a live contractlist owner says `contractlist`,
        // not a command the player cannot reach.
        var word = MoonContractLguTerminalTakeover.CanTakeOverContracts
            ? "contracts"
            : ownerIsVisible ? Word : null;
        if (word == null)
            return;
        var lineStart = $">{word.ToUpperInvariant()}\n";
        // Ordinal search for the row header keeps a second postprocess pass from adding the row
        // twice, e.g. ">CONTRACTLIST\n" already present.
        if ((text ?? string.Empty).IndexOf(lineStart, StringComparison.Ordinal) >= 0)
            return;

        text = $"{text}\n{lineStart}Full contract assignments for available moons.\n";
    }

    internal static string BuildText()
    {
        // Refresh without rerolling: reading the page must not change the assignments.
        try
        {
            // Runs before reading levels so the rows reflect the current assignments; empty
            // current slots are not stamped.
            MoonContractState.RefreshAssignments("contracts command", force: false, clearLocks: false);
            var levels = EligibleLevels();
            var bareNames = levels.Select(level => MoonContractCatalogueFormatter.NumberlessMoonName(level.PlanetName)).ToList();
            var rows = new List<MoonContractCommandRow>(levels.Count);
            for (var i = 0; i < levels.Count; i++)
            {
                if (MoonContractState.PresentsNoContract(levels[i]))
                    continue; // assigned nothing: no contract line

                var display = MoonContractState.GetDisplayNameForLevel(levels[i]);
                // Number-less base name, unless two moons share it; then the full
                // planet name.
                var name = bareNames[i];
                // Counting runs over all eligible moons, including ones later skipped for having
                // no contract, so a hidden twin still forces the full planet name.
                if (bareNames.Count(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)) > 1)
                    name = levels[i].PlanetName?.Trim();
                rows.Add(new MoonContractCommandRow(name, display));
            }

            return MoonContractCatalogueFormatter.FormatContractsCommand(rows);
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.TerminalCompat] Failed to build the contract list: {exception.Message}");
            // Fallback page keeps the CONTRACTS heading so the terminal always shows something
            // readable.
            return "\nCONTRACTS\n\nThe contract list is unavailable right now.\n\n";
        }
    }

    private static List<SelectableLevel> EligibleLevels()
    {
        var levels = new List<SelectableLevel>();
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
            return levels;

        var moonLevels = startOfRound.levels;
        if (moonLevels == null)
            return levels;

        foreach (var level in moonLevels)
        {
            // Reference check drops a level listed twice in the game's level array; this scan is
            // quadratic in the moon count.
            if (level == null || levels.Any(existing => ReferenceEquals(existing, level)))
                continue;

            if (!IsRoutableAndVisibleInDawn(level))
                continue;

            // A moon DawnLib shows may still be hidden or locked by
            // LethalLevelLoader; without LLL this check passes every moon.
            if (IsConcealedByLethalLevelLoader(level))
                continue;

            levels.Add(level);
        }

        return levels;
    }

    // Only moons with a route node that DawnLib would let the player buy right now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsRoutableAndVisibleInDawn(SelectableLevel level)
    {
        try
        {
            var info = level.GetDawnInfo();
            var predicate = info?.DawnPurchaseInfo?.PurchasePredicate;
            if (info?.RouteNode == null || predicate == null)
                return false;

            // Only a success result counts; any other purchase result hides the moon.
            return predicate.CanPurchase() is Dawn.TerminalPurchaseResult.SuccessPurchaseResult;
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.TerminalCompat] DawnLib moon visibility unreadable; moon left out: {exception.Message}");
            return false;
        }
    }

    private static bool IsOwned(TerminalKeyword keyword)
    {
        // Ownership is by asset name, not word, so a renamed word still matches and is rewritten.
        return keyword != null && keyword.name == KeywordName;
    }

    // Who, if anyone other than this mod, owns the word: a foreign terminal
    // keyword or an Interactive Terminal API application. null when this mod is
    // free to own the word.
    private static string ForeignOwner(List<TerminalKeyword> keywords, string word)
    {
        var keyword = keywords.FirstOrDefault(k =>
            k != null && !IsOwned(k) && string.Equals(k.word, word, StringComparison.OrdinalIgnoreCase));
        if (keyword != null)
            return $"terminal keyword '{keyword.name}'";

        return MoonContractLguTerminalTakeover.ContainsApplication(word)
            ? "an Interactive Terminal API application"
            : null;
    }

    // LethalLevelLoader is an optional dependency, bound once through reflection.
    // LLL absent leaves the answer false (no filter); LLL present but unreadable
    // answers true, to be conservative: no contract label for a moon the player
    // may be unable to reach.
    private enum LevelLoaderBinding { Unresolved, Absent, Ready, Broken }

    private static LevelLoaderBinding _levelLoaderBinding;
    private static MethodInfo _getExtendedLevel;
    private static PropertyInfo _routeHidden;
    private static PropertyInfo _routeLocked;
    private static PropertyInfo _routeRemoved;
    private static PropertyInfo _contentType;
    private static object _externalContentType;

    private static bool IsConcealedByLethalLevelLoader(SelectableLevel level)
    {
        // Ready falls through to the per-moon check below.
        switch (BindLethalLevelLoader())
        {
            case LevelLoaderBinding.Absent:
                return false;
            case LevelLoaderBinding.Broken:
                return true;
        }

        try
        {
            var extended = _getExtendedLevel.Invoke(null, new object[] { level });
            // A level LLL does not track is left visible.
            if (extended == null)
                return false;
            if ((bool)_routeHidden.GetValue(extended) || (bool)_routeLocked.GetValue(extended))
                return true;
            // A removed route conceals the moon unless LLL marks it as External content.
            return (bool)_routeRemoved.GetValue(extended)
                && !Equals(_contentType.GetValue(extended), _externalContentType);
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.TerminalCompat] LLL route visibility unreadable; moon left out: {exception.Message}");
            // Failing per moon errs toward concealment, matching the Broken binding.
            return true;
        }
    }

    private static LevelLoaderBinding BindLethalLevelLoader()
    {
        // Resolved once per process; an Absent or Broken result is never retried.
        if (_levelLoaderBinding != LevelLoaderBinding.Unresolved)
            return _levelLoaderBinding;

        var type = TypeLookup.Find("LethalLevelLoader.LevelManager");
        if (type == null)
            return _levelLoaderBinding = LevelLoaderBinding.Absent;

        // Route visibility is read from LevelManager.GetExtendedLevel(SelectableLevel).
        _getExtendedLevel = type.GetMethod("GetExtendedLevel", BindingFlags.Public | BindingFlags.Static,
            null, new[] { typeof(SelectableLevel) }, null);

        var extended = _getExtendedLevel?.ReturnType;
        _routeHidden = BoolProperty(extended, "IsRouteHidden");
        _routeLocked = BoolProperty(extended, "IsRouteLocked");
        _routeRemoved = BoolProperty(extended, "IsRouteRemoved");
        _contentType = extended?.GetProperty("ContentType", BindingFlags.Public | BindingFlags.Instance);
        var contentTypeType = _contentType?.PropertyType;
        // External is read by name so the enum's numeric value does not matter.
        if (contentTypeType != null && contentTypeType.IsEnum && Enum.IsDefined(contentTypeType, "External"))
            _externalContentType = Enum.Parse(contentTypeType, "External");

        // ContentType itself is not checked separately: a found External value implies the
        // property exists.
        if (_routeHidden != null && _routeLocked != null && _routeRemoved != null
            && _externalContentType != null)
            return _levelLoaderBinding = LevelLoaderBinding.Ready;

        ContractsBootstrap.Log?.LogWarning(
            "[MoonContracts.TerminalCompat] LethalLevelLoader route visibility (LevelManager.GetExtendedLevel, " +
            "ExtendedLevel.IsRouteHidden/IsRouteLocked/IsRouteRemoved, ContentType.External) not found; " +
            "the contract list stays empty rather than name concealed moons.");
        return _levelLoaderBinding = LevelLoaderBinding.Broken;
    }

    private static PropertyInfo BoolProperty(Type type, string name)
    {
        var property = type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        // A property of another type or without a getter counts as missing, so the cast on read
        // cannot fail for that reason.
        return property != null && property.PropertyType == typeof(bool) && property.CanRead ? property : null;
    }

    private sealed class State
    {
        internal TerminalNode Page;
    }
}

// Registers the keyword once each terminal has started.
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class MoonContractsTerminalCommandStartPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Terminal __instance)
    {
        try
        {
            MoonContractsTerminalCommand.Register(__instance);
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.TerminalCompat] Could not register the contract list command: {exception.Message}");
        }
    }
}

// Fills the page with the current catalogue just before the terminal shows it.
[HarmonyPatch(typeof(Terminal), "LoadNewNode")]
internal static class MoonContractsTerminalCommandLoadPatch
{
    [HarmonyPrefix]
    private static void Prefix(Terminal __instance, TerminalNode node)
    {
        MoonContractsTerminalCommand.Refresh(__instance, node);
    }
}

[HarmonyPatch(typeof(Terminal), "TextPostProcess")]
internal static class MoonContractsTerminalCommandHelpPatch
{
    [HarmonyPostfix]
    private static void Postfix(Terminal __instance, TerminalNode node, ref string __result)
    {
        MoonContractsTerminalCommand.AddHelp(__instance, node, ref __result);
    }
}
