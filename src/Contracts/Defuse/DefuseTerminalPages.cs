/*
 * Adds a field-support command to the game's Terminal through Harmony patches. Each terminal gets
 * its own State in a ConditionalWeakTable, so a state entry lives no longer than its terminal. On
 * Start, the "defuse" and "fieldsupport" keywords are registered to point at a home page. While
 * the player is on that home page or the result page, ParsePlayerSentence hands the typed text to
 * the session and shows its output in place of the game's result. QuitTerminal resets the session,
 * and TextPostProcess adds a help entry.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Contracts.Defuse
{
    internal static class DefuseTerminalPages
    {
        private sealed class State { internal TerminalNode Page; internal TerminalNode HomePage; internal readonly DefuseTerminalSession Session = new DefuseTerminalSession(); }
        private static readonly ConditionalWeakTable<Terminal, State> States = new ConditionalWeakTable<Terminal, State>();
        private const string PageName = "ContractedFieldSupport";
        private static State Get(Terminal terminal) => States.GetValue(terminal, _ => new State());

        /// <summary>
        /// One node per terminal is created on first use and then rewritten on every call, so
        /// TryParse can recognise the player as still on the page by comparing currentNode with it.
        /// </summary>
        private static TerminalNode Page(Terminal terminal, string text)
        {
            var state = Get(terminal);
            if (state.Page == null) { state.Page = ScriptableObject.CreateInstance<TerminalNode>(); state.Page.name = PageName; state.Page.clearPreviousText = true; state.Page.maxCharactersToType = 128; }
            state.Page.displayText = "\n" + (text ?? string.Empty).Trim() + "\n\n";
            return state.Page;
        }

        /// <summary>
        /// If a keyword word already exists, it is redirected to this terminal's home page only
        /// when its name shows it was created here; a same-word keyword from elsewhere is left as
        /// it is.
        /// </summary>
        internal static void Register(Terminal terminal)
        {
            if (terminal?.terminalNodes == null) return;
            var state = Get(terminal); state.Session.Reset();
            if (state.HomePage == null) { state.HomePage = ScriptableObject.CreateInstance<TerminalNode>(); state.HomePage.name = PageName + "Home"; state.HomePage.clearPreviousText = true; state.HomePage.maxCharactersToType = 128; state.HomePage.displayText = "\n" + DefuseTerminalSession.Home() + "\n"; }
            var keywords = (terminal.terminalNodes.allKeywords ?? Array.Empty<TerminalKeyword>()).ToList();
            string[] words = { "defuse", "fieldsupport" };
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                var found = keywords.FirstOrDefault(k => k != null && k.word == word);
                if (found != null) { if (found.name == PageName + word) found.specialKeywordResult = state.HomePage; continue; }
                var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                keyword.name = PageName + word; keyword.word = word; keyword.specialKeywordResult = state.HomePage;
                keywords.Add(keyword);
            }
            terminal.terminalNodes.allKeywords = keywords.ToArray();
        }

        /// <summary>
        /// textAdded is taken as the length of the player's input at the end of screenText;
        /// out-of-range values fall through to normal parsing. Arriving from the home page always
        /// starts a fresh session. Returning false lets the game parse the sentence itself.
        /// </summary>
        internal static bool TryParse(Terminal terminal, out TerminalNode result)
        {
            result = null;
            if (terminal?.screenText == null || terminal.textAdded <= 0) return false;
            string text = terminal.screenText.text ?? string.Empty;
            if (terminal.textAdded > text.Length) return false;
            var state = Get(terminal);
            bool homepage = state.HomePage != null && terminal.currentNode == state.HomePage;
            if (homepage) state.Session.Reset();
            bool inPage = homepage || (terminal.currentNode == state.Page && state.Page != null);
            if (!state.Session.TryHandle(text.Substring(text.Length - terminal.textAdded), inPage, DefuseContract.GetFieldSupportStatusText, DefuseContract.GetManualText, DefuseContract.GetDiagnosticInfoText, Submit, out string output)) return false;
            result = Page(terminal, output);
            return true;
        }

        /// <summary>
        /// Counts only exact uppercase color names; other entries still count toward wires.Length.
        /// </summary>
        private static string Submit(string marking, string display, string[] wires)
        {
            return DefuseContract.SubmitDiagnostic(marking, display, Count(wires, "RED"), Count(wires, "BLUE"), Count(wires, "YELLOW"), Count(wires, "GREEN"), Count(wires, "WHITE"), Count(wires, "BLACK"), wires.Length, string.Join(",", wires));
        }
        private static int Count(string[] wires, string color) => wires.Count(w => w == color);

        /// <summary>
        /// Uses TryGetValue so quitting never creates state for a terminal that has none.
        /// </summary>
        internal static void Reset(Terminal terminal)
        {
            if (terminal != null && States.TryGetValue(terminal, out var state)) { state.Session.Reset(); if (state.Page != null) state.Page.displayText = "\n" + DefuseTerminalSession.Home() + "\n"; }
        }

        internal static void AddHelp(Terminal terminal, TerminalNode node, ref string text)
        {
            var help = terminal?.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == "help");
            // Only the help keyword's page gets the entry, and the Contains check keeps repeated
            // processing from appending it twice.
            if (node != null && help?.specialKeywordResult == node && !(text ?? string.Empty).Contains(">DEFUSE")) text += "\n>DEFUSE\nField Support: bomb diagnostic, instructions, and report.\n";
        }
    }

    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class DefuseTerminalStartPatch { [HarmonyPostfix] private static void Postfix(Terminal __instance) => DefuseTerminalPages.Register(__instance); }

    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class DefuseTerminalParsePatch
    {
        /// <summary>
        /// Returning false skips the game's parser and uses __result. Any exception is logged and
        /// falls back to the normal parse, so the terminal keeps working.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try { if (!DefuseTerminalPages.TryParse(__instance, out var node)) return true; __result = node; return false; }
            catch (Exception e) { ContractsBootstrap.Log?.LogWarning($"[Defuse.Terminal] {e}"); return true; }
        }
    }

    [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
    internal static class DefuseTerminalQuitPatch { [HarmonyPostfix] private static void Postfix(Terminal __instance) => DefuseTerminalPages.Reset(__instance); }

    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class DefuseTerminalHelpPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, TerminalNode node, ref string __result) => DefuseTerminalPages.AddHelp(__instance, node, ref __result);
    }
}
