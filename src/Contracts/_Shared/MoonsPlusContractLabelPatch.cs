/*
 * Adds contract labels to an external moon menu by reflecting into the MP assembly and, once the
 * found members pass shape checks, installing Harmony postfixes on its row builder and footer
 * builder. The row postfix rewrites each moon row's suffix, sizing the inline tag against the
 * terminal's TMP text width, which shrinks when a video reel shares the page. The footer postfix
 * appends the contract of the selected menu item. Apply must run first because EnsurePatched
 * returns early until a Harmony instance is stored. The postfixes read the cached reflection
 * members and the shared terminal, and one-shot flags limit how often they log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Moons;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Thin adapter for TerminalStuff Moons Plus. A postfix on MP's
/// MoonInfo.AddToMenuName appends an inline "[<short name>]" tag to each moon
/// row's suffix unless no contract is presented for that moon. The tag is
/// measured with the terminal's TMP preferred width and dropped when the
/// prefix/name/suffix would not fit; the drop is logged once. When the page
/// shows a video reel, the measurement width shrinks to leave room for it.
/// A postfix on MoonsPlus.GetMoonsFooter adds the highlighted moon's contract.
/// Handlers resolve on demand per TerminalStuff assembly, and an unsupported
/// API fails soft with a single warning.
/// </summary>
internal static class MoonsPlusContractLabelPatch
{
    /// <summary>
    /// The flags carry no Instance or Static bit, so every lookup below adds one; without it the
    /// reflection calls would find nothing.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so decorating a row does not allocate a new corner array.
    /// </summary>
    private static readonly Vector3[] ReelCorners = new Vector3[4];
    private static Harmony _harmony;
    /// <summary>
    /// The last assembly an install was attempted on. A different assembly object triggers a fresh
    /// attempt.
    /// </summary>
    private static Assembly _attemptedAssembly;
    /// <summary>
    /// Reflection handles filled by EnsurePatched and read by the postfixes; which postfix is
    /// installed depends on the checks of the handles it uses.
    /// </summary>
    private static FieldInfo _level, _menuItem, _moonInfo;
    private static FieldInfo _menu, _displayed, _menuNode, _displayVideo;
    private static PropertyInfo _name, _prefix, _suffix, _enabled, _reels, _showingReel, _activeSelection;
    /// <summary>
    /// Set from EnsurePatched's argument, or looked up lazily in Postfix.
    /// </summary>
    private static Terminal _terminal;
    /// <summary>
    /// _reportedFailure is shared by every failure path, so only the first failure of any kind is
    /// warned.
    /// </summary>
    private static bool _reportedFailure, _reportedDrop;

    internal static void Apply(Harmony harmony)
    {
        // Stored before EnsurePatched because it does nothing while no Harmony instance is held.
        _harmony = harmony;
        EnsurePatched();
    }

    internal static void EnsurePatched(Terminal terminal = null)
    {
        // The terminal is kept even when patching returns early, so a terminal passed before Apply
        // is not lost.
        if (terminal != null)
        {
            _terminal = terminal;
        }

        if (_harmony == null)
        {
            // Apply has not run yet; a later call resolves the assembly.
            return;
        }

        var mpAssembly = MoonRowText.FindTerminalStuffAssembly();
        // Repeated calls are cheap and never patch the same assembly twice.
        if (mpAssembly == null || mpAssembly == _attemptedAssembly)
        {
            return;
        }

        // Recorded before the try block, so an assembly that throws is not retried on every call.
        _attemptedAssembly = mpAssembly;
        try
        {
            var moonInfoType = mpAssembly.GetType("TerminalStuff.MoonsTweaks.MoonInfo");
            var moonsPlusType = mpAssembly.GetType("TerminalStuff.MoonsTweaks.MoonsPlus");
            // Type.EmptyTypes selects only the parameterless overload.
            var addToMenuName = moonInfoType?.GetMethod(
                "AddToMenuName", BindingFlags.Instance | Members, null, Type.EmptyTypes, null);
            var getMoonsFooter = moonsPlusType?.GetMethod(
                "GetMoonsFooter", BindingFlags.Static | Members, null, Type.EmptyTypes, null);
            _level = moonInfoType?.GetField("Level", BindingFlags.Instance | Members);
            _menuItem = moonInfoType?.GetField("MenuItem", BindingFlags.Instance | Members);
            var menuItemType = _menuItem?.FieldType;
            _name = menuItemType?.GetProperty("Name", BindingFlags.Instance | Members);
            _prefix = menuItemType?.GetProperty("Prefix", BindingFlags.Instance | Members);
            _suffix = menuItemType?.GetProperty("Suffix", BindingFlags.Instance | Members);
            _moonInfo = menuItemType?.GetField("moonInfo", BindingFlags.Instance | Members);
            _enabled = mpAssembly.GetType("TerminalStuff.Configs.Commands")
                ?.GetProperty("TerminalMoonsPlus", BindingFlags.Static | Members);
            _reels = mpAssembly.GetType("TerminalStuff.Configs.MoonsPlusConfig")
                ?.GetProperty("ShowVideoReels", BindingFlags.Static | Members);
            _showingReel = moonsPlusType?.GetProperty("ShowingReel", BindingFlags.Static | Members);
            _menu = moonsPlusType?.GetField("MoonsPlusMenu", BindingFlags.Static | Members);
            var menuType = _menu?.FieldType;
            _displayed = menuType?.GetField("DisplayMenuItemsOfType", BindingFlags.Instance | Members);
            _activeSelection = menuType?.GetProperty("ActiveSelection", BindingFlags.Instance | Members);
            _menuNode = menuType?.GetField("MenuNode", BindingFlags.Instance | Members);
            _displayVideo = typeof(TerminalNode).GetField(
                "displayVideo", BindingFlags.Instance | Members);
            // Prerequisites shared by both channels: a SelectableLevel field, a string Name, the
            // bool enable switch and the menu field.
            var patchable = _level?.FieldType == typeof(SelectableLevel)
                && MoonRowText.IsStringProperty(_name)
                && _enabled?.PropertyType == typeof(ConfigEntry<bool>)
                && _menu != null;
            // The row channel also needs everything Postfix and PageShowsReel touch, including a
            // writable suffix, because Postfix replaces it.
            var rowAnchored = patchable
                && addToMenuName != null
                && addToMenuName.ReturnType == typeof(void)
                && MoonRowText.IsStringProperty(_prefix)
                && MoonRowText.IsStringProperty(_suffix)
                && _suffix.CanWrite
                && _reels?.PropertyType == typeof(ConfigEntry<bool>)
                && _showingReel?.PropertyType == typeof(bool)
                && _menuNode?.FieldType == typeof(TerminalNode)
                && _displayVideo != null
                && typeof(UnityEngine.Object).IsAssignableFrom(_displayVideo.FieldType);
            // The footer channel needs the item's moonInfo field to accept a MoonInfo, an IList of
            // displayed items for indexed access, and a readable int selection.
            var footerAnchored = patchable
                && getMoonsFooter != null
                && getMoonsFooter.ReturnType == typeof(string)
                && _moonInfo != null
                && _moonInfo.FieldType.IsAssignableFrom(moonInfoType)
                && _displayed != null
                && typeof(IList).IsAssignableFrom(_displayed.FieldType)
                && _activeSelection?.PropertyType == typeof(int)
                && _activeSelection.CanRead;
            if (!rowAnchored || !footerAnchored)
            {
                // The message names the missing channel. With rows anchored and the footer not, it
                // says "footer". With only the footer anchored, it says "moon rows". With neither,
                // it says both.
                ReportFailure("Unsupported TerminalStuff Moons Plus API ("
                    + (rowAnchored ? "footer"
                        : footerAnchored ? "moon rows" : "moon rows and footer")
                    + "); that contract channel is skipped. The independent contract-list terminal command is unaffected.");
            }
            // Each channel is patched on its own, so a partly matching API still gets one.
            if (rowAnchored)
            {
                // Priority.Last runs this postfix after other postfixes on the same method, so it
                // sees their final suffix.
                _harmony.Patch(addToMenuName, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(MoonsPlusContractLabelPatch), nameof(Postfix))) { priority = Priority.Last });
            }

            if (footerAnchored)
            {
                _harmony.Patch(getMoonsFooter, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(MoonsPlusContractLabelPatch), nameof(FooterPostfix))) { priority = Priority.Last });
            }

            if (rowAnchored || footerAnchored)
            {
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.MoonsPlus] Patched"
                    + (rowAnchored ? " MoonInfo.AddToMenuName (inline tags, reel-aware budget)" : string.Empty)
                    + (footerAnchored ? " MoonsPlus.GetMoonsFooter (highlighted moon's contract)" : string.Empty) + ".");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from reflection or patching become one warning; the assembly is already
            // recorded, so it is not retried.
            ReportFailure("Could not install moon-row adapter: " + ex.Message);
        }
    }

    // MP's gate: its own config switch decides. Absent or odd configuration
    // leaves MP's default row layout (no tags).
    private static bool MoonsPlusEnabled()
    {
        // A missing or differently typed ConfigEntry reads as disabled.
        return (_enabled.GetValue(null) as ConfigEntry<bool>)?.Value ?? false;
    }

    /// <summary>
    /// Harmony injects the MoonInfo being built as __instance.
    /// </summary>
    private static void Postfix(object __instance)
    {
        try
        {
            if (!MoonsPlusEnabled())
            {
                return;
            }

            var level = _level.GetValue(__instance) as SelectableLevel;
            var menuItem = _menuItem.GetValue(__instance);
            if (level == null || menuItem == null)
            {
                return;
            }

            var name = _name.GetValue(menuItem) as string;
            // Every exit below that writes the suffix writes this RemoveLabel result or a value
            // built from it, never the raw suffix.
            var baseSuffix = MoonsPlusContractLabelFormatter.RemoveLabel(_suffix.GetValue(menuItem) as string);
            if (MoonRowText.IsConcealed(name))
            {
                // Company rows must not present the underlying moon's contract.
                _suffix.SetValue(menuItem, baseSuffix);
                return;
            }

            // Assignments are refreshed before PresentsNoContract, so the check uses current data.
            MoonContractState.RefreshAssignments("moons plus row");
            if (MoonContractState.PresentsNoContract(level))
            {
                // Remove a stale inline tag when no contract is presented.
                _suffix.SetValue(menuItem, baseSuffix);
                return;
            }

            if (_terminal == null)
            {
                _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            }

            var screen = _terminal?.screenText?.textComponent;
            // Without a terminal text component, the method returns before writing, so the suffix
            // keeps whatever it had.
            if (screen == null)
            {
                return;
            }

            // TMP margins are left, top, right and bottom; only left (x) and right (z) count, and
            // negative values count as zero. Example: rect width 600 with margins 10 and 10 gives
            // a width of 580.
            var margins = Mathf.Max(0f, screen.margin.x) + Mathf.Max(0f, screen.margin.z);
            var width = screen.rectTransform.rect.width - margins;
            // With reels enabled and the page carrying a video, the budget drops to 45 percent.
            // Example: 580 becomes 261.
            if ((_reels.GetValue(null) as ConfigEntry<bool>)?.Value == true && PageShowsReel())
            {
                width *= 0.45f;
                // If terminalImage is not a Graphic, only the 45 percent cut applies.
                var reel = (_terminal.terminalImage as Graphic)?.rectTransform;
                // The unboxing cast relies on the bool property type that the row checks
                // confirmed.
                if (reel != null && (bool)_showingReel.GetValue(null))
                {
                    reel.GetWorldCorners(ReelCorners);
                    // The left edge is the smallest x among the reel's corners in the screen's
                    // local space. Example: xMin -300, left margin 10 and reel edge 100 give 390,
                    // so min(261, 390) keeps 261.
                    var limit = ReelCorners.Min(
                        corner => screen.rectTransform.InverseTransformPoint(corner).x);
                    width = Mathf.Min(
                        width,
                        limit - screen.rectTransform.rect.xMin - Mathf.Max(0f, screen.margin.x));
                }
            }

            var shortName = MoonContractState.GetShortNameForLevel(level);
            // The measurer subtracts the same margins as the budget, so both use the same units;
            // unbounded extents give the single-line preferred width.
            var text = MoonsPlusContractLabelFormatter.AddLabel(
                _prefix.GetValue(menuItem) as string, name,
                baseSuffix, shortName, width,
                value => Mathf.Max(0f,
                    screen.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x
                    - margins),
                out var dropped, out var rowWidth, out var budget);
            // The suffix is written even when the tag was dropped, since AddLabel returns the
            // suffix to use in both cases.
            _suffix.SetValue(menuItem, text);
            if (dropped && !_reportedDrop)
            {
                // Once per process.
                _reportedDrop = true;
                // Invariant culture keeps the decimal separator fixed in the log.
                var culture = CultureInfo.InvariantCulture;
                ContractsBootstrap.Log?.LogInfo(string.Format(
                    culture,
                    "[MoonContracts.MoonsPlus] Inline contract tag did not fit a moon row (row {0:0.#}, budget {1:0.#}, short '{2}'); the footer shows the highlighted moon's contract.",
                    rowWidth, budget, shortName));
            }
        }
        catch (Exception ex)
        {
            ReportFailure("Could not decorate moon row: " + ex.Message);
        }
    }

    /// <summary>
    /// The ref __result lets the postfix replace the footer string that GetMoonsFooter returns.
    /// </summary>
    private static void FooterPostfix(ref string __result)
    {
        try
        {
            if (!MoonsPlusEnabled())
            {
                return;
            }

            var menu = _menu.GetValue(null);
            if (menu == null || !(_displayed.GetValue(menu) is IList displayed))
            {
                return;
            }

            var selection = (int)_activeSelection.GetValue(menu);
            // A selection outside the displayed list, such as -1 or Count, leaves the footer
            // unchanged.
            if (selection < 0 || selection >= displayed.Count)
            {
                return;
            }

            var item = displayed[selection];
            // The item must be the menu item type, because _name and _moonInfo are read from it.
            if (item == null || !_menuItem.FieldType.IsInstanceOfType(item))
            {
                return;
            }

            var name = _name.GetValue(item) as string;
            if (MoonRowText.IsConcealed(name))
            {
                return; // Company rows are gated.
            }

            var moonInfo = _moonInfo.GetValue(item);
            if (moonInfo == null || !(_level.GetValue(moonInfo) is SelectableLevel level) || level == null)
            {
                return;
            }

            MoonContractState.RefreshAssignments("moons plus footer");
            if (MoonContractState.PresentsNoContract(level))
            {
                return;
            }

            // The footer uses the display name, while rows use the short name.
            var shortName = MoonContractState.GetDisplayNameForLevel(level);
            __result = MoonsPlusContractLabelFormatter.AddFooterLine(__result, shortName, name);
        }
        catch (Exception ex)
        {
            ReportFailure("Could not add the contract footer: " + ex.Message);
        }
    }

    // The page node's own video reference decides whether a reel is shown.
    private static bool PageShowsReel()
    {
        var menu = _menu.GetValue(null);
        var node = menu == null ? null : _menuNode.GetValue(menu) as TerminalNode;
        // Comparing as UnityEngine.Object uses Unity's null check, so a destroyed video counts as
        // no reel.
        return node != null && _displayVideo.GetValue(node) as UnityEngine.Object != null;
    }

    private static void ReportFailure(string message)
    {
        // The flag is shared by all failure paths, so only the first failure of any kind is
        // logged.
        if (_reportedFailure)
        {
            return;
        }

        _reportedFailure = true;
        ContractsBootstrap.Log?.LogWarning("[MoonContracts.MoonsPlus] " + message);
    }
}
