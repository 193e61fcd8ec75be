/*
 * Rewrites the ship's level-description monitor with the current moon contract, risk, weather,
 * objective and reward. When the config entry turns that display off, it puts the game's own
 * styling back. Harmony postfixes drive Refresh from three points: right after the game's
 * map-screen refresh, after planet weather is set, and from LateUpdate through the throttled Tick.
 * Refresh caches every input it rendered, so an unchanged contract costs no rebuild, and it writes
 * again whenever the on-screen text no longer matches what it last wrote. The text object's style
 * is captured before the first write, and MoonContractShipMonitorPolicy decides between writing,
 * restoring and asking for a vanilla redraw.
 */
using System;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Contracts.PestControl;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared;

internal static class MoonContractShipMonitor
{
    // Minimum time between the refreshes driven from LateUpdate.
    private const float RefreshIntervalSeconds = 0.15f;
    // Scales the vanilla paragraph spacing the monitor text is written with.
    private const float ParagraphSpacingScale = 0.75f;

    /// <summary>
    /// Unscaled time before which Tick does nothing, so the throttle does not depend on the game's
    /// time scale.
    /// </summary>
    private static float _nextRefreshAt;

    // The one text object ZENRIRIX last wrote and the style it had before, so
    // turning the rendering off restores the game instead of freezing it.
    private static TextMeshProUGUI _captured;
    /// <summary>
    /// Snapshot taken by CaptureVanillaStyle; its ParagraphSpacing is also the base for the scaled
    /// spacing used on every write.
    /// </summary>
    private static TextStyle _vanilla;
    /// <summary>
    /// True once the _captured object holds ZENRIRIX text; it gates both the settled check and the
    /// style restore.
    /// </summary>
    private static bool _wrote;
    // A vanilla refresh is still owed after leaving the monitor.
    private static bool _vanillaPending;

    /// <summary>
    /// Inputs of the last write; they are only compared while _wrote is true, so their initial
    /// values, including the out-of-range contract, never decide anything alone.
    /// </summary>
    private static string _lastPlanetName;
    private static MoonContractType _lastContract = (MoonContractType)(-1);
    private static bool _lastNoContract;
    private static char _lastRiskTier;
    private static LevelWeatherType _lastWeather = LevelWeatherType.None;
    private static int _lastPestCapturesRequired;
    private static bool _lastChallengeFile;
    private static int _lastSummaryRevision;
    private static string _lastReward;
    /// <summary>
    /// The full body last written; if anything else replaces text.text, the comparison in Refresh
    /// fails and the body is written again.
    /// </summary>
    private static string _lastText;

    internal static void Tick()
    {
        if (Time.unscaledTime < _nextRefreshAt)
        {
            return;
        }

        // The next slot counts from now, so a tick at 10.00 s blocks further ticks until 10.15 s.
        _nextRefreshAt = Time.unscaledTime + RefreshIntervalSeconds;
        RefreshCurrent();
    }

    internal static void RefreshCurrent()
    {
        Refresh(vanillaJustRan: false);
    }

    /// <summary>
    /// Runs right after the game's own map-screen refresh, so Refresh knows the vanilla text was
    /// just redrawn and no redraw remains owed.
    /// </summary>
    internal static void AfterVanillaRefresh()
    {
        Refresh(vanillaJustRan: true);
    }

    private static void Refresh(bool vanillaJustRan)
    {
        StartOfRound round = StartOfRound.Instance;
        TextMeshProUGUI text = round != null ? round.screenLevelDescription : null;
        SelectableLevel level = round != null ? round.currentLevel : null;
        // No round or no level yet: there is nothing to write or restore.
        if (text == null || level == null)
        {
            return;
        }

        // A different text object means earlier writes and owed refreshes belonged to the old one;
        // resetting makes the new object's style get captured before any write.
        if (text != _captured)
        {
            _wrote = false;
            _vanillaPending = false;
        }

        // A missing config entry counts as enabled.
        bool showMonitorText = ContractsBootstrap.ShipMonitorText?.Value ?? true;
        // Leaving only when the display is off and this monitor still shows ZENRIRIX text or owes
        // a vanilla redraw; the && keeps the lease check from being called otherwise.
        bool leaving = !showMonitorText && (_wrote || _vanillaPending);
        MoonContractShipMonitorPolicy.Decision step = MoonContractShipMonitorPolicy.Decide(
            showMonitorText,
            _wrote,
            _vanillaPending,
            leaving && DaysLeftPopupReplayGate.MonitorLeaseHolds(narrowed: true),
            leaving && text.enabled);
        // Display off and already left: the policy returns default and nothing happens.
        if (!step.Write)
        {
            if (leaving)
            {
                LeaveMonitor(text, step, vanillaJustRan);
            }

            return;
        }

        MoonContractType contract = MoonContractState.GetCurrentContract();
        bool noContract = contract == MoonContractType.None && MoonContractState.IsNoContractLevel(level);
        char riskTier = MoonContractState.GetCurrentRiskTier();
        LevelWeatherType weather = level.currentWeather;
        int pestCapturesRequired = contract == MoonContractType.PestControl
            ? PestControlContract.GetCapturesRequired()
            : 0;
        bool challengeFile = round.isChallengeFile;
        int summaryRevision = MoonContractState.EffectSummaryRevision;
        // True only when a write already happened and every input, plus the text currently on
        // screen, equals what was last written.
        bool contractStillSettled = _wrote
            && contract == _lastContract
            && noContract == _lastNoContract
            && riskTier == _lastRiskTier
            && weather == _lastWeather
            && pestCapturesRequired == _lastPestCapturesRequired
            && challengeFile == _lastChallengeFile
            && string.Equals(level.PlanetName, _lastPlanetName, StringComparison.Ordinal)
            && string.Equals(text.text, _lastText, StringComparison.Ordinal);
        // Nothing changed, the effect summary revision included, so all string work is skipped.
        if (contractStillSettled && summaryRevision == _lastSummaryRevision)
        {
            return;
        }

        string rewardSummary = MoonContractState.GetContractEffectSummaryForLevel(level, ContractEffectDirection.Display);
        string displayedReward = MoonContractShipMonitorText.Reward(rewardSummary);
        // The revision moved but the shortened reward reads the same, so only the revision is
        // recorded and the screen is left alone.
        if (contractStillSettled && string.Equals(displayedReward, _lastReward, StringComparison.Ordinal))
        {
            _lastSummaryRevision = summaryRevision;
            return;
        }

        MoonContractDefinition displayedContract = MoonContractNoContractRule.Present(contract, noContract);

        string planetName = CleanValue(level.PlanetName, "Unknown Moon");
        string contractName = CleanValue(displayedContract.DisplayName, "Salvage");
        // '\0' means no tier and becomes "-" through the fallback.
        string risk = CleanValue(riskTier == '\0' ? string.Empty : riskTier.ToString(), "-");
        // Enum identifiers such as DustClouds are split into words for display.
        string weatherName = FormatIdentifier(weather.ToString());
        // A no-contract level gets a null objective, and Build then also leaves out the reward
        // line.
        string objective = noContract ? null : GetObjectiveSummary(displayedContract, contract);
        string body = MoonContractShipMonitorText.Build(
            planetName,
            contractName,
            risk,
            weatherName,
            objective,
            rewardSummary);
        // Captured only before the first write, so the snapshot holds the game's style rather than
        // the one set below.
        if (!_wrote)
        {
            CaptureVanillaStyle(text);
        }

        _wrote = true;
        _vanillaPending = false;
        _lastPlanetName = level.PlanetName;
        _lastContract = contract;
        _lastNoContract = noContract;
        _lastRiskTier = riskTier;
        _lastWeather = weather;
        _lastPestCapturesRequired = pestCapturesRequired;
        _lastChallengeFile = challengeFile;
        _lastSummaryRevision = summaryRevision;
        _lastReward = displayedReward;
        _lastText = body;
        // Every property set from here on is also saved by TextStyle, so LeaveMonitor can undo all
        // of them; for example, a captured paragraph spacing of 20 is written as 15.
        text.richText = true;
        text.enableWordWrapping = true;
        text.enableAutoSizing = false;
        text.fontSize = 26f;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.overflowMode = TextOverflowModes.Overflow;
        text.lineSpacing = 1f;
        // Scaled from the vanilla paragraph gap captured before the first write.
        text.paragraphSpacing = _vanilla.ParagraphSpacing * ParagraphSpacingScale;
        text.margin = new Vector4(12f, 10f, 12f, 10f);
        text.color = Color.white;
        // Assigning only on a change avoids re-setting identical text on each refresh.
        if (!string.Equals(text.text, body, StringComparison.Ordinal))
        {
            text.text = body;
        }
    }

    private static void CaptureVanillaStyle(TextMeshProUGUI text)
    {
        // True only for a new text object, so recapturing the same object after leaving the
        // monitor is not logged again.
        bool firstCapture = text != _captured;
        _captured = text;
        _vanilla = new TextStyle(text);
        if (firstCapture)
        {
            ContractsBootstrap.Log?.LogInfo(FormattableString.Invariant(
                $"[MoonContracts.ShipMonitor] Vanilla monitor style: paragraphSpacing={_vanilla.ParagraphSpacing}, lineSpacing={_vanilla.LineSpacing}, fontSize={_vanilla.FontSize}; the mod writes paragraphSpacing x {ParagraphSpacingScale}."));
        }
    }

    // Config off: stop the ZENRIRIX write and leave the game's own text.
    private static void LeaveMonitor(TextMeshProUGUI text, MoonContractShipMonitorPolicy.Decision step, bool vanillaJustRan)
    {
        // Set only when this monitor was written; clearing _wrote and the cached strings forces a
        // fresh capture and a full rewrite if the display is turned back on.
        if (step.RestoreStyle)
        {
            _vanilla.ApplyTo(text);
            _wrote = false;
            _lastText = null;
            _lastReward = null;
            _lastPlanetName = null;
        }

        // If the game just redrew the monitor, no redraw is owed any more.
        _vanillaPending = step.VanillaPending && !vanillaJustRan;
        // The patched method's postfix re-enters Refresh; because _wrote and _vanillaPending are
        // already updated above, that nested call is not leaving and returns at once.
        if (step.VanillaRefresh && !vanillaJustRan)
        {
            // Let the vanilla refresh redraw the monitor.
            StartOfRound.Instance.SetMapScreenInfoToCurrentLevel();
        }
    }

    private static string GetObjectiveSummary(MoonContractDefinition definition, MoonContractType contract)
    {
        if (contract == MoonContractType.PestControl)
        {
            int required = PestControlContract.GetCapturesRequired();
            if (required > 1)
            {
                // More than one capture required: show the trap count.
                return MoonContractShipMonitorText.TrapObjective(required);
            }
        }

        // Every other case, a single capture included, uses the contract's own objective text.
        return CleanValue(definition.Objective, "Recover valuable scrap");
    }

    private static string CleanValue(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // A null separator splits on any whitespace, so runs collapse to one space: "  Dust\t
        // Clouds " becomes "Dust Clouds".
        string[] words = value.Trim().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? fallback : string.Join(" ", words);
    }

    private static string FormatIdentifier(string value)
    {
        string clean = CleanValue(value, "None");
        if (string.Equals(clean, "None", StringComparison.OrdinalIgnoreCase))
        {
            return "None";
        }

        StringBuilder builder = new StringBuilder(clean.Length + 4);
        for (int index = 0; index < clean.Length; index++)
        {
            char c = clean[index];
            // A space goes before an upper-case letter that follows a lower-case one, so
            // "DustClouds" becomes "Dust Clouds", while a run of capitals such as "ABC" stays
            // joined.
            if (index > 0 && char.IsUpper(c) && char.IsLower(clean[index - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Snapshot of the same eleven properties Refresh overwrites; of the three readable ones, only
    /// ParagraphSpacing feeds a write, and the other two are only logged.
    /// </summary>
    private readonly struct TextStyle
    {
        internal readonly float FontSize;
        internal readonly float LineSpacing;
        internal readonly float ParagraphSpacing;
        private readonly bool _richText;
        private readonly bool _wordWrapping;
        private readonly bool _autoSizing;
        private readonly FontStyles _fontStyle;
        private readonly TextAlignmentOptions _alignment;
        private readonly TextOverflowModes _overflowMode;
        private readonly Vector4 _margin;
        private readonly Color _color;

        internal TextStyle(TextMeshProUGUI text)
        {
            _richText = text.richText;
            _wordWrapping = text.enableWordWrapping;
            _autoSizing = text.enableAutoSizing;
            FontSize = text.fontSize;
            _fontStyle = text.fontStyle;
            _alignment = text.alignment;
            _overflowMode = text.overflowMode;
            LineSpacing = text.lineSpacing;
            ParagraphSpacing = text.paragraphSpacing;
            _margin = text.margin;
            _color = text.color;
        }

        internal void ApplyTo(TextMeshProUGUI text)
        {
            text.richText = _richText;
            text.enableWordWrapping = _wordWrapping;
            text.enableAutoSizing = _autoSizing;
            text.fontSize = FontSize;
            text.fontStyle = _fontStyle;
            text.alignment = _alignment;
            text.overflowMode = _overflowMode;
            text.lineSpacing = LineSpacing;
            text.paragraphSpacing = ParagraphSpacing;
            text.margin = _margin;
            text.color = _color;
        }
    }
}

/// <summary>
/// The map-screen and weather postfixes refresh the monitor at once, while LateUpdate goes through
/// the throttled Tick so the contract text returns if something overwrote it.
/// </summary>
[HarmonyPatch]
internal static class MoonContractShipMonitorPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetMapScreenInfoToCurrentLevel))]
    private static void RefreshAfterRouteDisplayUpdate()
    {
        MoonContractShipMonitor.AfterVanillaRefresh();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather))]
    private static void RefreshAfterWeatherUpdate()
    {
        MoonContractShipMonitor.RefreshCurrent();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
    private static void KeepContractDisplayAuthoritative()
    {
        MoonContractShipMonitor.Tick();
    }
}

/// <summary>One decision for the contract text of the ship monitor, kept apart from Unity so it
/// can be checked without a game running.
/// <para>
/// While enabled the monitor is written. Once disabled after a write, the captured style is
/// restored, and a vanilla refresh is either requested now or left pending.
/// </para></summary>
internal static class MoonContractShipMonitorPolicy
{
    internal readonly struct Decision
    {
        internal readonly bool Write;
        internal readonly bool RestoreStyle;
        internal readonly bool VanillaRefresh;
        internal readonly bool VanillaPending;

        internal Decision(bool write, bool restoreStyle, bool vanillaRefresh, bool vanillaPending)
        {
            Write = write;
            RestoreStyle = restoreStyle;
            VanillaRefresh = vanillaRefresh;
            VanillaPending = vanillaPending;
        }
    }

    /// <summary>
    /// Worked cases with the display off after a write: lease gone and label enabled gives restore
    /// plus redraw now; lease holding gives restore plus pending, and later calls with only the
    /// pending flag request the redraw once the lease ends while the label is shown.
    /// </summary>
    internal static Decision Decide(
        bool enabled,
        bool wroteThisMonitor,
        bool vanillaPending,
        bool leaseHolds,
        bool labelShown)
    {
        if (enabled)
        {
            return new Decision(
                write: true,
                restoreStyle: false,
                vanillaRefresh: false,
                vanillaPending: false);
        }

        if (!wroteThisMonitor && !vanillaPending)
        {
            return default;
        }

        // Non-short-circuit & on two bools: a redraw is asked for only when the lease is gone and
        // the label is enabled; otherwise it stays owed.
        bool hideNow = !leaseHolds & labelShown;
        return new Decision(
            write: false,
            restoreStyle: wroteThisMonitor,
            vanillaRefresh: hideNow,
            vanillaPending: !hideNow);
    }
}
