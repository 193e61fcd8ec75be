/*
 * Reroutes the typed word 'contracts' to this mod's contract list page when Lategame Upgrades owns
 * that word through Interactive Terminal API. Bind resolves the API manager's registry fields and
 * ContainsApplication by reflection once and caches the outcome. Apply then checks for LGU's
 * contract application type and confirms that CustomParser is registered as a postfix on
 * Terminal.ParsePlayerSentence before placing CustomParser_Prefix in front of it. At parse time
 * the prefix swaps in the page and skips CustomParser only when the typed word, shop suppression,
 * the IsLguContractApplication registry check and the page lookup all agree. Each failure is
 * logged once by key, and the word then stays with its owner.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TelviVia.Bootstrap;
using TelviVia.Core.Compatibility;
using ZENRIRIXCore.Interop;

namespace TelviVia.Contracts._Shared
{
    // Hijacks the word the narrowing moved to. When Lategame Upgrades owns the
    // vanilla `contract(s)` parser entry and Interactive Terminal API is present,
    // the committed verb `contracts` is ours: this moon's contract. The solved UI
    // stays suppressed; the word prints the contract list view.
    //
    // IT API's registry is
    // InteractiveTerminalAPI.UI.InteractiveTerminalManager.registeredApplications
    // (word -> Func<Application>) and .commandSensitive (lowercased words);
    // ContainsApplication(string) exists; TerminalPatcher.CustomParser runs as a
    // POSTFIX on Terminal.ParsePlayerSentence with `ref Terminal __0, ref
    // TerminalNode __1`. A prefix on that postfix runs before its body and
    // `return false` skips it, so our prefix returns false for the contract word
    // and nothing else. The contract application is identified after
    // registration: the registered factory's closure type carries the
    // RegisterApplication<T> argument, MoreShipUpgrades.UI.Application.
    // ContractApplication. No signature -> no takeover.
    internal static class MoonContractLguTerminalTakeover
    {
        internal const string Word = "contracts";

        private const string LogPrefix = "[MoonContracts][Terminal]";
        private const string ManagerTypeName = "InteractiveTerminalAPI.UI.InteractiveTerminalManager";
        private const string PatcherTypeName = "InteractiveTerminalAPI.Patches.TerminalComponents.TerminalPatcher";

        /// <summary>
        /// Bind's cached outcome: Unresolved until the first lookup, then Ready or Broken for the
        /// rest of the session; Broken is never retried.
        /// </summary>
        private enum Binding { Unresolved, Ready, Broken }

        private static Binding _binding;
        private static FieldInfo _registeredApplications;
        private static FieldInfo _commandSensitive;
        private static MethodInfo _containsApplication;
        /// <summary>
        /// Set on the first Apply call that has a Harmony instance, so later calls return at once
        /// even when binding failed.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// True only after the prefix has been patched in; CanTakeOverContracts requires it.
        /// </summary>
        private static bool _prefixAttached;

        /// <summary>
        /// Computed on each read, and the registry check reads the live dictionaries, so a change
        /// in the word's owner shows up immediately.
        /// </summary>
        internal static bool CanTakeOverContracts
        {
            get { return _prefixAttached && LategameUpgradesShopSuppression.Suppressing && IsLguContractApplication(Word); }
        }

        /// <summary>
        /// False for a null or empty word and when binding failed; a throw from the reflected call
        /// is reported once and also yields false.
        /// </summary>
        internal static bool ContainsApplication(string word)
        {
            if (string.IsNullOrEmpty(word) || Bind() != Binding.Ready) return false;
            try
            {
                object result = _containsApplication.Invoke(null, new object[] { word });
                // Anything other than a boxed true counts as absent.
                return result is bool contains && contains;
            }
            catch (Exception e)
            {
                ReportOnce("ContainsApplication",
                    LogPrefix + " Interactive Terminal API ContainsApplication('" + word + "') failed: " +
                    (e.InnerException ?? e).Message, warning: true);
                return false;
            }
        }

        internal static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;
            _applied = true;
            // Without a bound registry the takeover is skipped; Bind has already reported why.
            if (Bind() != Binding.Ready) return;
            if (TypeLookup.Find("MoreShipUpgrades.UI.Application.ContractApplication") == null)
            {
                ReportOnce("unavailable:MoreShipUpgrades.UI.Application.ContractApplication",
                    LogPrefix + " Lategame Upgrades type MoreShipUpgrades.UI.Application.ContractApplication not found; " +
                    "'contracts' is not taken over, the contract list is on 'contractlist' only.", warning: false);
                return;
            }

            // member names the step being checked, so the catch reports the last thing reached.
            string member = PatcherTypeName + ".CustomParser(ref Terminal, ref TerminalNode)";
            try
            {
                MethodInfo customParser = TypeLookup.Find(PatcherTypeName)?.GetMethod(
                    "CustomParser",
                    BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    new[] { typeof(Terminal).MakeByRefType(), typeof(TerminalNode).MakeByRefType() },
                    null);
                // The prefix's two ref parameters are written for this exact static, non-public,
                // void signature; anything else is reported as missing.
                if (customParser == null || customParser.ReturnType != typeof(void))
                {
                    ReportUnavailable(member, "not found");
                    return;
                }

                member = "Harmony postfix " + PatcherTypeName + ".CustomParser on Terminal.ParsePlayerSentence";
                MethodInfo terminalParse = AccessTools.Method(typeof(Terminal), "ParsePlayerSentence");
                Patches patches = terminalParse == null ? null : Harmony.GetPatchInfo(terminalParse);
                // The prefix only matters if CustomParser really runs as a ParsePlayerSentence
                // postfix, and the patch info proves that registration.
                if (patches == null || !patches.Postfixes.Any(patch => patch.PatchMethod == customParser))
                {
                    ReportUnavailable(member, "not found");
                    return;
                }

                member = "prefix on " + PatcherTypeName + ".CustomParser";
                // The patch goes on CustomParser itself, not on ParsePlayerSentence, so returning
                // false skips only CustomParser's body.
                harmony.Patch(customParser, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(MoonContractLguTerminalTakeover), nameof(CustomParser_Prefix))));
                _prefixAttached = true;
                ContractsBootstrap.Log?.LogInfo(LogPrefix + " '" + Word + "' prefix attached to " + PatcherTypeName +
                    ".CustomParser; it prints the contract list while LGU's contract shop is suppressed.");
            }
            catch (Exception e)
            {
                ReportUnavailable(member, Unreadable(e));
            }
        }

        private static bool CustomParser_Prefix(ref Terminal __0, ref TerminalNode __1)
        {
            try
            {
                Terminal terminal = __0;
                if (terminal == null || terminal.screenText == null) return true;
                string text = terminal.screenText.text;
                int count = terminal.textAdded;
                // textAdded must equal the word's length and fit inside the screen text. Example:
                // 'contracts' has 9 characters, so textAdded must be 9 and the last 9 characters
                // of the screen are compared.
                if (text == null || count != Word.Length || count > text.Length) return true;
                string command = text.Substring(text.Length - count);
                // Any failing condition returns true, and CustomParser then runs as usual.
                if (!string.Equals(command, Word, StringComparison.OrdinalIgnoreCase) ||
                    !LategameUpgradesShopSuppression.Suppressing ||
                    !IsLguContractApplication(command) ||
                    !MoonContractsTerminalCommand.TryGetPage(terminal, out TerminalNode page))
                    return true;
                // Hands the contract list page back through the ref parameter and skips
                // CustomParser.
                __1 = page;
                return false;
            }
            catch (Exception e)
            {
                // A throw is reported once and falls back to running CustomParser.
                ReportOnce("prefix",
                    LogPrefix + " '" + Word + "' takeover failed (" + e.Message + "); Lategame Upgrades keeps the word.",
                    warning: true);
                return true;
            }
        }

        // Dispatch check against the live registry: the word's factory registers
        // the contract application. commandSensitive lookups are case-insensitive;
        // the registered-application key is not, so the fallback scan is explicit.
        private static bool IsLguContractApplication(string command)
        {
            if (Bind() != Binding.Ready) return false;
            try
            {
                // Both fields must hold non-generic IDictionary values; anything else is reported
                // once and leaves the word alone.
                if (!(_registeredApplications.GetValue(null) is IDictionary applications) ||
                    !(_commandSensitive.GetValue(null) is IDictionary commandSensitive))
                {
                    ReportOnce("registry", LogPrefix + " Interactive Terminal API registry (" +
                        ManagerTypeName + ".registeredApplications/commandSensitive) is not a dictionary; " +
                        "'contracts' stays with Lategame Upgrades, the contract list is on 'contractlist' only.",
                        warning: true);
                    return false;
                }

                // Exact-key lookup comes first.
                object entry = applications.Contains(command) ? applications[command] : null;
                // When the lowercased word is listed in commandSensitive, the scan replaces entry
                // with the first key equal to the word ignoring case, so a key stored as
                // 'Contracts' still resolves for 'contracts'.
                if (commandSensitive.Contains(command.ToLower()))
                {
                    foreach (DictionaryEntry candidate in applications)
                    {
                        if (candidate.Key is string key &&
                            string.Equals(key, command, StringComparison.OrdinalIgnoreCase))
                        {
                            entry = candidate.Value;
                            break;
                        }
                    }
                }
                // No factory for the word means it is not LGU's contract application.
                if (entry == null) return false;

                // ModHelpers.RegisterApplication<T> registers `() => instance.GetComponent<T>()`,
                // so the C# closure type carries the application type as its generic argument.
                var factory = entry as Delegate;
                // A capturing lambda's Target is its closure instance; when there is no target,
                // the declaring type of the lambda's method is used instead.
                Type closure = factory?.Target?.GetType() ?? factory?.Method.DeclaringType;
                if (closure == null || !closure.IsGenericType)
                {
                    ReportOnce("factory", LogPrefix + " Interactive Terminal API factory for '" + command +
                        "' has no RegisterApplication<T> closure type argument (Func.Target/Method.DeclaringType generic argument); " +
                        "'contracts' stays with its owner, the contract list is on 'contractlist' only.",
                        warning: true);
                    return false;
                }

                // True if any generic argument's full name matches ContractApplication's exactly,
                // compared ordinally.
                return closure.GetGenericArguments().Any(argument =>
                    string.Equals(argument.FullName, "MoreShipUpgrades.UI.Application.ContractApplication", StringComparison.Ordinal));
            }
            catch (Exception e)
            {
                ReportOnce("registry-read",
                    LogPrefix + " Interactive Terminal API registry unreadable (" + e.Message + "); 'contracts' stays with Lategame Upgrades, " +
                    "the contract list is on 'contractlist' only.",
                    warning: true);
                return false;
            }
        }

        /// <summary>
        /// Runs the reflection lookups once; every later call returns the cached Ready or Broken.
        /// </summary>
        private static Binding Bind()
        {
            if (_binding != Binding.Unresolved) return _binding;

            string member = ManagerTypeName;
            try
            {
                Type manager = TypeLookup.Find(ManagerTypeName);
                if (manager == null)
                {
                    ReportUnavailable(member, "not found");
                    return _binding = Binding.Broken;
                }

                // All three members are checked before deciding, so one report names every member
                // that is missing.
                List<string> missing = new List<string>();

                member = ManagerTypeName + ".registeredApplications";
                _registeredApplications = manager.GetField("registeredApplications", BindingFlags.NonPublic | BindingFlags.Static);
                if (!IsDictionaryField(_registeredApplications)) missing.Add(member);

                member = ManagerTypeName + ".commandSensitive";
                _commandSensitive = manager.GetField("commandSensitive", BindingFlags.NonPublic | BindingFlags.Static);
                if (!IsDictionaryField(_commandSensitive)) missing.Add(member);

                member = ManagerTypeName + ".ContainsApplication(string)";
                _containsApplication = manager.GetMethod("ContainsApplication",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (_containsApplication == null || _containsApplication.ReturnType != typeof(bool))
                    missing.Add(member);

                // The assignment caches the outcome and returns it in one step.
                if (missing.Count == 0) return _binding = Binding.Ready;

                ReportUnavailable(string.Join(", ", missing), "not found");
            }
            catch (Exception e)
            {
                ReportUnavailable(member, Unreadable(e));
            }
            return _binding = Binding.Broken;
        }

        /// <summary>
        /// Accepts any field whose declared type implements non-generic IDictionary, which
        /// Dictionary&lt;TKey,TValue&gt; does.
        /// </summary>
        private static bool IsDictionaryField(FieldInfo field)
        {
            return field != null && typeof(IDictionary).IsAssignableFrom(field.FieldType);
        }

        /// <summary>
        /// Formats an exception's type and message as the reason part of a report.
        /// </summary>
        private static string Unreadable(Exception e) { return "unreadable (" + e.GetType().Name + ": " + e.Message + ")"; }

        // Silence is a defect: every failed proof names what it could not reach.
        private static void ReportUnavailable(string member, string reason)
        {
            // The key includes the member text, so each distinct missing member is reported once,
            // at warning level by default.
            ReportOnce("unavailable:" + member,
                LogPrefix + " Interactive Terminal API " + member + " " + reason + "; 'contracts' is not taken over, " +
                "the contract list is on 'contractlist' only.");
        }

        // Each failure is reported once.
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>(StringComparer.Ordinal);

        private static void ReportOnce(string key, string message, bool warning = true)
        {
            // HashSet.Add returns false for a key already seen, which suppresses the repeat.
            if (!ReportedFailures.Add(key)) return;
            if (warning) ContractsBootstrap.Log?.LogWarning(message); else ContractsBootstrap.Log?.LogInfo(message);
        }
    }
}
