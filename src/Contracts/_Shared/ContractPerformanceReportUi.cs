/*
 * Draws a contract performance report onto the end-of-round stats panel, either through a prefab
 * view or by building a legacy row of cells. TryApplyStage does one unit of work per call and
 * returns InProgress until done. TryApply and the presentation-switch handler loop it to
 * completion inside one call. Between calls, the part-built legacy row lives in
 * ReportWindow.Assembly and moves through begin, cells, notes and show. Any mismatch, broken
 * hierarchy or failure discards that assembly, so the next call starts again from the first stage.
 * Static fields share the drawn row, its title, colours and timing deadlines across all paths.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

internal static partial class ContractPerformanceReportUi
{
    /// <summary>
    /// Names of the report's own objects. BeginStagedReport destroys any child called RowName under
    /// the canvas, title parent and content roots before it builds, so a repeated apply replaces
    /// the row and does not stack a second one.
    /// </summary>
    private const string RowName = "LGU_ContractPerformanceQuotaSummaryRow";
    private const string CellFrameNamePrefix = "LGU_QuotaReportCellFrame_";
    private const string CellTextNamePrefix = "LGU_QuotaReportCellText_";
    private const string HeadingTextName = "Heading";
    private const string PrimaryTextName = "Primary";
    private const string FooterTextName = "LGU_QuotaReportFooter";
    private const string ScanlineOverlayName = "LGU_QuotaReportScanlineOverlay";
    private const string VanillaBottomScrubName = "LGU_QuotaReportVanillaBottomScrub";
    private const string VanillaPanelCloneName = "LGU_QuotaReportVanillaPanelClone";
    private const string CellFrameSliceName = "Frame";
    private const string DirectionArrowUpName = "FinalQuotaDirectionArrowUp";
    private const string DirectionArrowDownName = "FinalQuotaDirectionArrowDown";
    private const string FinalQuotaArrowUpIcon = "FinalQuotaArrowUp";
    private const string FinalQuotaArrowDownIcon = "FinalQuotaArrowDown";
    private const float ReportClosedAnimatorNormalizedTime = 0.99f;
    private const float PostXpDaysLeftBufferSeconds = 1.5f;
    private const float XpWindowCloseChromeHoldSeconds = 0.75f;
    private const float DaysLeftPopupHudChromeHoldSeconds = 4f;
    /// <summary>
    /// State and trigger names on the vanilla end-of-round stats animator, matched by string, so
    /// they must equal the animator's own names exactly.
    /// </summary>
    private const string VanillaEndgameStatsStateName = "EndgameStats";
    private const string VanillaEndgameStatsChallengeStateName = "EndgameStatsChallenge";
    private const string VanillaEndgameStatsDisplayTriggerName = "displayStats";
    private const string VanillaEndgameStatsDisplayChallengeTriggerName = "displayStatsChallenge";
    internal const string VanillaEndgameStatsPenaltyTriggerName = "displayPenalty";
    private const string VanillaEndgameFinesStateName = "FinesUI";

    private static Sprite _finalQuotaIncreaseArrowSprite;
    private static Sprite _finalQuotaDecreaseArrowSprite;

    private static int _xpHandoffRun;

    private static string[] _foreignPlayerNotes;
    private static HUDManager _foreignPlayerNotesHud;

    private static System.Collections.Generic.IReadOnlyList<string> _companyNoteBlocks;

    /// <summary>
    /// Deadlines measured on Time.realtimeSinceStartup, so the game's time scale does not stretch
    /// or shrink them; a deadline already passed means the hold is over.
    /// </summary>
    private static float _delayDaysLeftUntilRealtime;
    private static float _suppressRoundEndHudChromeUntilRealtime;
    private static bool _holdChromeForQueuedDaysLeft;

    private static Coroutine _tooltipRestoreCoroutine;
    private static bool _tooltipRestoreRunning;

    private const float HudMissingKeepAliveGiveUpSeconds = 2f;

    private static bool _themeSubscribed;

    // Retry cadence while the screen object is still loading.
    private const float RoundEndLookupRetrySeconds = 0.5f;

    private static bool _keepAliveStopFailureLogged;

    private static RectTransform _cachedLevelUpBox;
    private static float _levelUpBoxLookupRetryAtRealtime;

    private static float _upgradeTokenStripLookupRetryAtRealtime;

    /// <summary>
    /// The legacy row now drawn and the title it was drawn under. RemoveLegacyReportRow destroys
    /// and clears the row. OnReportPresentationChanged republishes only when the title is known.
    /// </summary>
    private static RectTransform _activeReportRow;
    private static TMP_Text _activeReportTitle;
    private static Graphic _vanillaPanelGraphic;
    private static ReportBackingOpacity _reportBackingOpacity;
    private static VanillaBandPlacement? _vanillaPanelBand;
    private static LocalRectBounds? _vanillaPanelBounds;
    private static PerformanceReportSurfaceSprites.VanillaPanelArt? _vanillaPanelArt;
    private static float _vanillaPanelSpriteHeight;
    /// <summary>
    /// The accent moved 22% of the way toward white, so active ink reads slightly brighter than the
    /// neutral accent.
    /// </summary>
    private static Color ActiveColor => Color.Lerp(PerformanceReportInks.Accent, PerformanceReportInks.White, 0.22f);
    private static Color NeutralColor => PerformanceReportInks.Accent;

    /// <summary>
    /// Panel ink with alpha forced to 0, so anything drawn in it is fully transparent whatever
    /// alpha the palette gives.
    /// </summary>
    private static Color PanelColor
    {
        get
        {
            var color = PerformanceReportInks.Panel;
            color.a = 0f;
            return color;
        }
    }

    /// <summary>
    /// The same panel ink forced fully opaque, so it fully covers whatever lies beneath it.
    /// </summary>
    private static Color VanillaBottomRowScrubColor
    {
        get
        {
            var color = PerformanceReportInks.Panel;
            color.a = 1f;
            return color;
        }
    }

    /// <summary>
    /// Dim ink at 38% alpha.
    /// </summary>
    private static Color VanillaBottomRowRuleColor => UiPalette.WithAlpha(PerformanceReportInks.Dim, 0.38f);
    private static Color CellChromeColor => PerformanceReportInks.Dim;

    /// <summary>
    /// A rising arrow takes the penalty ink and a falling arrow takes the benefit ink.
    /// </summary>
    private static Color DirectionArrowColor(bool pointsUp) =>
        PerformanceReportInks.Value(pointsUp ? ReportValence.Penalty : ReportValence.Benefit);

    /// <summary>
    /// Values of StagedReportAssembly.NextStage. A held assembly goes cells, then notes, then show.
    /// ApplyLegacyReportStage sends any value other than 1 or 2 to ShowStagedReport.
    /// </summary>
    private const int CellsStage = 1;
    private const int NotesStage = 2;
    private const int ShowStage = 3;
    /// <summary>
    /// Causes handed to NotReady when a held assembly fails IsStagedAssemblyIntact between stage
    /// calls.
    /// </summary>
    private const string HierarchyChangedCause = "the end-of-round screen changed while the report was being built";
    private const string PrewarmReportTookScreenReason = "a report took the screen";

    private const float PanelMinimumHeightInLowerBoxHeights = 2f;

    private const float OutlineSheetRectToleranceUnits = 2f;

    private const string ReportFigureGlyphs = "$+-%/";
    private static TMP_FontAsset _reportGlyphFont;
    private static Coroutine _previewSequence;
    private static HUDManager _previewSequenceHost;
    private static IPerformanceReportCells _previewCells;

    internal const string RoundEndOutcomeSuccess = "SUCCESSFUL";
    internal const string RoundEndOutcomeFailure = "FAILURE";
    /// <summary>
    /// Beat times in seconds, rising from the first slot to the body fade. The fade spans 8.5833 to
    /// 8.6833, a window of 0.1 s.
    /// </summary>
    internal const float SlotOneBeatSeconds = 0.5333f;
    internal const float SlotTwoBeatSeconds = 1.85f;
    internal const float SlotThreeBeatSeconds = 3.15f;
    internal const float SlotFourBeatSeconds = 4.4667f;
    internal const float ScrapLineBeatSeconds = 5.4333f;
    internal const float GradeBeatSeconds = 6.9167f;
    internal const float BodyFadeStartSeconds = 8.5833f;
    internal const float BodyFadeEndSeconds = 8.6833f;
    internal const float IntroSettleSeconds = 0.05f;
    private const float ReportIntroTimeoutSeconds = 3f;
    /// <summary>
    /// The default speed of 0.8 lies inside the 0.7 to 1 range given by the two bounds.
    /// </summary>
    internal const float DefaultReportSpeed = 0.8f;
    internal const float MinReportSpeed = 0.7f;
    internal const float MaxReportSpeed = 1f;
    private const float CellRevealSeconds = 0.05f;
    private const float ConfirmFlashSeconds = 0.12f;
    private const float StrongConfirmFlashSeconds = 0.2f;
    private const float GradeFlickerSeconds = 0.2f;
    private const float CountWindowSeconds = 0.6f;
    private const float QuotaCountSeconds = 1.5f;
    private const float LateBeatToleranceSeconds = 0.25f;
    private const string ContractFailureValue = "FAILURE";

    /// <summary>
    /// True while an outline image is held as trimmed.
    /// </summary>
    private static bool OutlineSheetTrimmed => _trimmedOutlineSheet != null;
    /// <summary>
    /// Written only through NotReady, which pairs a readable cause with the NotReady result so
    /// callers can say why a report was not drawn.
    /// </summary>
    internal static string NotReadyCause { get; private set; }

    private static PerformanceReportApplyResult NotReady(string cause)
    {
        NotReadyCause = cause;
        return PerformanceReportApplyResult.NotReady;
    }

    /// <summary>
    /// The outline image being trimmed, with its original sprite, size and anchored position kept
    /// next to the replacement sprite.
    /// </summary>
    private static UnityEngine.UI.Image _trimmedOutlineSheet;
    private static UnityEngine.Sprite _trimmedOutlineSheetOriginalSprite;
    private static UnityEngine.Sprite _trimmedOutlineSheetSprite;
    private static Vector2 _trimmedOutlineSheetOriginalSizeDelta;
    private static Vector2 _trimmedOutlineSheetOriginalAnchoredPosition;
    private static bool _hierarchyDumped;

    /// <summary>
    /// True while the XP handoff owns the screen or the chrome-suppression deadline lies ahead of
    /// real time. For example, a deadline 4 s past now keeps this true for the next 4 real seconds.
    /// </summary>
    internal static bool IsRoundEndPresentationActive =>
        XpHandoff.OwnsScreen || UnityEngine.Time.realtimeSinceStartup < _suppressRoundEndHudChromeUntilRealtime;

    /// <summary>
    /// Synchronous apply that runs every stage before returning. It returns true only when the
    /// report ended Applied.
    /// </summary>
    internal static bool TryApply(HUDManager hud, ContractPerformanceReportData report)
    {
        try
        {
            // Every stage run to completion in one call.
            PerformanceReportApplyResult result;
            // Passes 0 ms as the data time. Each pass either advances the held assembly or ends
            // with Applied or NotReady, which stops the loop.
            do
                result = TryApplyStage(hud, report, 0d);
            while (result == PerformanceReportApplyResult.InProgress);
            // A NotReady result returns false after the finally block below has dropped any
            // part-built row. A later call therefore begins again from the first stage instead of
            // resuming.
            return result == PerformanceReportApplyResult.Applied;
        }
        finally
        {
            // Success, every early-out and every exception all close the window.
            DiscardStagedAssembly("synchronous apply ended");
            CloseReportWindow();
        }
    }

    // One stage per call; InProgress asks the caller to call again.
    internal static PerformanceReportApplyResult TryApplyStage(
        HUDManager hud, ContractPerformanceReportData report, double dataMilliseconds)
    {
        EnsureThemeSubscription();
        // With no HUD, no stats panel or no report there is nothing to build on, so any held
        // assembly is dropped first and does not survive into a later call.
        if (hud == null || hud.statsUIElements == null || report == null)
        {
            DiscardStagedAssembly("report HUD or data missing");
            return NotReady("the end-of-round screen has no stats panel");
        }

        // An assembly is resumed only for the very same HUD and report objects; any other request
        // throws the held work away and starts again.
        if (ReportWindow.Assembly != null && !IsStagedAssemblyFor(hud, report))
            DiscardStagedAssembly("a different report asked to apply");
        var staged = ReportWindow.Assembly;
        // Timing is reset only when Open returns true. Laps from later stage calls of the same
        // assembly then add to one tally, which is described once the report is Applied.
        if (ReportWindow.Open())
            AssemblyTiming.Reset();
        AssemblyTiming.BeginFrame();
        AssemblyTiming.Add(PerformanceReportStage.Data, dataMilliseconds);

        PerformanceReportApplyResult result;
        // The prefab view builds everything in one call, so a legacy assembly held from an earlier
        // mode is discarded rather than resumed.
        if (RoundEndTheme.HasPrefabView)
        {
            if (staged != null)
                DiscardStagedAssembly("the report now has a prefab view");
            result = ApplyPrefabReport(hud, report);
        }
        else
            result = ApplyLegacyReportStage(hud, report, false, false);
        // Timing is logged only for an applied report, at warning or info level as
        // AssemblyTiming.Level decides from the timing-logging setting; a missing setting counts
        // as off.
        if (result == PerformanceReportApplyResult.Applied)
        {
            var timingLevel = AssemblyTiming.Level(
                TelviVia.Bootstrap.ContractsBootstrap.PerformanceTimingLogging?.Value ?? false);
            if (timingLevel != PerformanceReportLogLevel.None)
            {
                var timing = AssemblyTiming.Describe(PerformanceReportSpriteWarmup.Shared.ReportReadbacks);
                if (timingLevel == PerformanceReportLogLevel.Warning)
                    TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(timing);
                else
                    TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(timing);
            }
        }

        // Only Applied closes the window here. InProgress and NotReady leave it as it is, so the
        // caller's next call resumes or retries inside it.
        if (result == PerformanceReportApplyResult.Applied)
            CloseReportWindow();
        return result;
    }

    /// <summary>
    /// Dispatches one legacy stage by the held assembly's NextStage. With no assembly it begins a
    /// new one. logMissing turns missing-object messages into warnings. settled reuses the boxes
    /// RoundEndTheme already published instead of rebuilding them from the report.
    /// </summary>
    private static PerformanceReportApplyResult ApplyLegacyReportStage(
        HUDManager hud, ContractPerformanceReportData report, bool logMissing, bool settled)
    {
        var staged = ReportWindow.Assembly;
        // Settled data reuses the published boxes.
        if (staged == null)
            return BeginStagedReport(hud, report, logMissing, settled ? RoundEndTheme.PublishedBoxes : null);
        if (staged.NextStage == CellsStage)
            return BuildStagedReportCells(staged);
        if (staged.NextStage == NotesStage)
            return BuildStagedReportNotes(staged);
        return ShowStagedReport(staged, settled);
    }

    /// <summary>
    /// Redraws the published report when the round-end presentation switches between the prefab
    /// view and the legacy row.
    /// </summary>
    private static void OnReportPresentationChanged(bool hasPrefabView)
    {
        //A preview accumulated under the other mode's bands would be wrong in this one.
        PerformanceReportPreview.CloseIfOpen("round-end presentation mode changed");
        var hud = HUDManager.Instance;
        // Only a report already published for the current stats animator is redrawn; without one,
        // or without a stats panel, nothing changes.
        var report = PublishedReportOn(hud);
        if (report == null || hud.statsUIElements == null)
            return;
        // Going to the prefab view: the legacy row is torn down, then the theme, note tints and
        // publication are refreshed in place without rebuilding the cells.
        if (hasPrefabView)
        {
            //The legacy row must be gone before the restyle.
            RemoveLegacyReportRow();
            ApplyActiveReportTheme();
            TintReportNotes(hud, true);
            if (_activeReportTitle != null) PublishRoundEndReport(hud, report, RoundEndTheme.PublishedBoxes, _activeReportTitle);
            RoundEndTheme.RefreshReport();
            return;
        }
        // Going to legacy: the row is rebuilt synchronously from the published boxes. logMissing
        // makes a missing title, panel or text style log a warning, and the finally block drops
        // anything left part-built.
        ReportWindow.Open();
        try
        {
            PerformanceReportApplyResult result;
            do
                result = ApplyLegacyReportStage(hud, report, true, true);
            while (result == PerformanceReportApplyResult.InProgress);
        }
        finally
        {
            DiscardStagedAssembly("presentation switch ended");
            CloseReportWindow();
        }
    }

    //Only the notes this report labelled are retinted.
    private static void TintReportNotes(HUDManager hud, bool prefab)
    {
        var notes = hud.statsUIElements.playerNotesText;
        if (notes == null) return;
        var color = PerformanceReportInks.Note(prefab);
        for (var slot = 0; slot < notes.Length; slot++)
            if (notes[slot] != null && NoteLabelStates.ContainsKey(notes[slot]))
                notes[slot].color = color;
    }

    /// <summary>
    /// Tears down a drawn legacy row and undoes its effects on the vanilla screen, so the prefab
    /// view never draws over it.
    /// </summary>
    private static void RemoveLegacyReportRow()
    {
        if (_activeReportRow != null)
        {
            // Object.Destroy takes effect only at the end of the frame, so the row is deactivated
            // first to vanish at once.
            _activeReportRow.gameObject.SetActive(false);
            Object.Destroy(_activeReportRow.gameObject);
            _activeReportRow = null;
        }
        ClearPrimaryValueRegistry();
        RestoreVanillaBottomRowBlock();
        RestoreReportBackingOpacity();
    }

    //No builder: the prefab owns the frames and the cells.
    private static PerformanceReportApplyResult ApplyPrefabReport(HUDManager hud, ContractPerformanceReportData report)
    {
        var eligibleAt = PerformanceReportAssemblyTiming.Now();
        var title = FindTitleText(hud);
        var content = FindReportContentRoot(hud, title);
        if (title == null || content == null)
        {
            AssemblyTiming.Lap(PerformanceReportStage.Resolve, eligibleAt);
            return NotReady("the report's title or panel was not found on the end-of-round screen");
        }

        // The prefab view replaces, never stacks on, a drawn legacy row.
        RemoveLegacyReportRow();

        // The boxes built here feed the publication, the prefab cells and the animation, so all
        // three show the same values.
        var boxes = BuildBottomRowBoxes(hud, report);
        // Notes before the clamp to the panel.
        ApplyPlayerNotes(hud, report, true);
        ClampPlayerNotesToPanel(hud, content);

        // Title: prefab ink, capped size, one line.
        title.text = string.IsNullOrWhiteSpace(report.Title) ? "PERFORMANCE REPORT" : report.Title;
        title.color = PerformanceReportInks.Title(true);
        // The size only ever shrinks: a 28-point title drops to 22, while an 18-point one stays at
        // 18.
        title.fontSize = Mathf.Min(title.fontSize, 22f);
        title.enableWordWrapping = false;
        title.overflowMode = TextOverflowModes.Ellipsis;

        var notes = hud.statsUIElements.playerNotesText;
        if (notes != null)
            for (var i = 0; i < notes.Length; i++)
                // A preview's note rows take its XP candidates.
                ApplyNoteRow(hud, i, report.IsPreview ? GetPreviewXpNoteCandidates(report, i) : null);

        _activeReportTitle = title;
        PublishRoundEndReport(hud, report, boxes, title);
        var cells = new PerformanceReportPrefabCells(RoundEndTheme, boxes);
        // A preview runs the preview sequence; a real report starts the quota-count coroutine on
        // the HUD and logs its cell count and title.
        if (report.IsPreview)
            StartPreviewSequence(hud, cells, boxes.Count);
        else
            hud.StartCoroutine(AnimateQuotaNumbers(hud, cells, boxes.Count, false));
        if (!report.IsPreview)
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Performance report applied: cells={boxes.Count}, title='{title.text}'.");

        RoundEndTheme.RefreshReport();

        AssemblyTiming.Lap(PerformanceReportStage.Show, eligibleAt);
        return PerformanceReportApplyResult.Applied;
    }

    /// <summary>
    /// Copies the note texts and their label states into RoundEndNotes, passing the earlier copy
    /// back in, then publishes the report with the title's text and the boxes.
    /// </summary>
    private static void PublishRoundEndReport(
        HUDManager hud, ContractPerformanceReportData report,
        System.Collections.Generic.IReadOnlyList<ContractPerformanceReportBox> boxes, TMP_Text titleText)
    {
        RoundEndNotes = RoundEndTheme.CopyReportNotes(
            hud.statsUIElements.playerNotesText, NoteLabelStates, RoundEndNotes);
        RoundEndTheme.PublishReport(report, titleText.text, RoundEndNotes, boxes);
    }

    /// <summary>
    /// A missing HUD or missing stats animator passes a null transform to ReportFor.
    /// </summary>
    internal static ContractPerformanceReportData PublishedReportOn(HUDManager hud) =>
        RoundEndTheme.ReportFor((hud != null && hud.endgameStatsAnimator != null
            ? hud.endgameStatsAnimator.transform : null));

    // Stage-ownership gate: a reentry reuses the open window only when it describes the same
    // report on the same HUD.
    internal static bool IsStagedAssemblyFor(HUDManager hud, ContractPerformanceReportData report)
    {
        var staged = ReportWindow.Assembly;
        return staged != null && ReferenceEquals(staged.Hud, hud) && ReferenceEquals(staged.Report, report);
    }

    // Narrow reusable-UI exit: only for an assembly on this HUD.
    internal static void DiscardStagedAssemblyFor(HUDManager hud, string reason)
    {
        var staged = ReportWindow.Assembly;
        if (staged != null && ReferenceEquals(staged.Hud, hud))
            DiscardStagedAssembly(reason);
    }

    internal static void CloseReportWindow() => ReportWindow.Close();

    // A hold exit with staging happened, and no replay is coming to retry it: discard the
    // staged hierarchy and close the window.
    internal static void AbandonStagedReport(string reason)
    {
        if (!ReportWindow.IsActive)
            return;
        var assembly = ReportWindow.Abandon();
        if (assembly != null)
            DestroyStagedAssembly(assembly, reason);
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.ReportDiag] Abandoned a performance report its retry never closed ("
            + reason + "); " + (assembly != null
                ? $"part-built before stage {assembly.NextStage}."
                : "nothing was part-built."));
    }

    /// <summary>
    /// Release takes any held assembly out of the window. If nothing was held, there is nothing to
    /// destroy.
    /// </summary>
    private static void DiscardStagedAssembly(string reason)
    {
        var assembly = ReportWindow.Release();
        if (assembly == null)
            return;
        DestroyStagedAssembly(assembly, reason);
    }

    /// <summary>
    /// Restore runs only once the notes stage has set Showing, since the vanilla notes are changed
    /// from that point on. The row is destroyed and the registry cleared in every case.
    /// </summary>
    private static void DestroyStagedAssembly(
        ContractPerformanceReportUi.StagedReportAssembly assembly, string reason)
    {
        if (assembly.Showing && assembly.Hud != null)
            Restore(assembly.Hud);
        if (assembly.Row != null)
            Object.Destroy(assembly.Row.gameObject);
        ClearPrimaryValueRegistry();
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] Discarded a part-built performance report before stage {assembly.NextStage} ({reason}).");
    }

    // Hierarchy invariants for resuming.
    private static bool IsStagedAssemblyIntact(ContractPerformanceReportUi.StagedReportAssembly assembly)
    {
        return assembly.Hud != null
            && assembly.Hud.statsUIElements != null
            && assembly.TitleText != null
            && assembly.CanvasRoot != null
            && assembly.ReportRoot != null
            && assembly.Row != null
            && assembly.RowHider != null
            && assembly.TextTemplate != null;
    }

    // First stage: resolves the screen, builds the hidden row and holds the assembly.
    // Returns NotReady while anything is missing (retried, never drawn half-baked).
    private static PerformanceReportApplyResult BeginStagedReport(
        HUDManager hud, ContractPerformanceReportData report, bool logMissing,
        System.Collections.Generic.IReadOnlyList<ContractPerformanceReportBox> retainedBoxes = null)
    {
        var eligibleAt = PerformanceReportAssemblyTiming.Now();
        var title = FindTitleText(hud);
        var canvasRoot = FindCanvasRoot(hud, title);
        var reportRoot = FindReportContentRoot(hud, title);
        if (title == null || canvasRoot == null || reportRoot == null)
        {
            // The blocked message lists which of the three lookups failed, along with the vanilla
            // texts and animator, to help find what the screen lacked.
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] TryApply blocked: " +
                $"titleFound={title != null}, canvasFound={canvasRoot != null}, " +
                $"reportRootFound={reportRoot != null}, " +
                $"endOfRunStats={DescribeText(hud.EndOfRunStatsText)}, quota={DescribeText(hud.statsUIElements?.quotaNumerator)}, " +
                $"animator={DescribeTransform(hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null)}.");

            if (logMissing)
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts] Performance report title or panel not found on the end-of-round screen; " +
                    "the report is not redrawn after the HUD theme change; check for another mod that changes the end-of-round screen.");
            else
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts] Performance report title/root not ready; retrying.");

            AssemblyTiming.Lap(PerformanceReportStage.Resolve, eligibleAt);
            return NotReady("the report's title or panel was not found on the end-of-round screen");
        }

        // The old row references are cleared before any earlier row objects are destroyed, so
        // nothing keeps pointing at them.
        _activeReportRow = null;
        _activeReportTitle = null;
        // The old row may sit under the canvas, the title's parent or the content root; each
        // distinct root is searched once.
        DestroyChild(canvasRoot, RowName);
        var titleParent = FindReportRoot(hud, title);
        if (titleParent != null && titleParent != canvasRoot && titleParent != reportRoot)
            DestroyChild(titleParent, RowName);
        if (reportRoot != canvasRoot)
            DestroyChild(reportRoot, RowName);
        eligibleAt = AssemblyTiming.Lap(PerformanceReportStage.Resolve, eligibleAt);
        var boxes = retainedBoxes ?? BuildBottomRowBoxes(hud, report);
        eligibleAt = AssemblyTiming.Lap(PerformanceReportStage.Data, eligibleAt);
        //The row starts hidden.
        RectTransform row = CreateHiddenReportRow(reportRoot, out var rowHider);
        // Set only after the text template is found, just before placement starts. It tells the
        // catch block whether the vanilla bottom row may already have been changed and needs
        // restoring.
        var rowCreated = false;
        try
        {

        var textTemplate = FindBoxTextTemplate(hud, title);
        if (textTemplate == null)
        {
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] TryApply blocked: " +
                $"textTemplateFound=False, title={DescribeText(title)}, row={DescribeTransform(row)}.");
            // The hidden row is thrown away on each failed attempt, so every retry builds a fresh
            // one.
            Object.Destroy(row.gameObject);
            if (logMissing)
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts] Performance report text style not found on the end-of-round screen; " +
                    "the report's bottom row is not redrawn after the HUD theme change; check for another mod that changes the end-of-round screen.");
            else
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts] Performance report text template not ready; retrying.");

            AssemblyTiming.Lap(PerformanceReportStage.Resolve, eligibleAt);
            return NotReady("the report's text style was not found on the end-of-round screen");
        }
        eligibleAt = AssemblyTiming.Lap(PerformanceReportStage.Resolve, eligibleAt);
        rowCreated = true;
        // Placement needs the vanilla bottom row to be measurable; otherwise retry later.
        var placedFromVanillaBottomRow = TryPlaceReportRowInVanillaBottomRow(
            row, hud, reportRoot, boxes, FooterLineCount(report));
        if (!placedFromVanillaBottomRow)
        {
            // Failed placement can leave the vanilla bottom row part-changed, so it is restored
            // along with removing the row, and the cells stay unseen until a later retry.
            Object.Destroy(row.gameObject);
            RestoreVanillaBottomRowBlock();
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] Performance report bottom-row placement not ready; leaving custom quota cells hidden until vanilla bottom-row rects can be measured.");
            AssemblyTiming.Lap(PerformanceReportStage.Sprites, eligibleAt);
            return NotReady("the report's bottom row could not be measured on the end-of-round screen");
        }
        // Row chrome primed from the vanilla bottom row.
        PerformanceReportSurfaceSprites.PrimeFromVanilla(
            FindVanillaBottomRowCleanupRoot(hud, reportRoot));
        AssemblyTiming.Lap(PerformanceReportStage.Sprites, eligibleAt);

        //The hold: every following stage builds on this assembly.
        ReportWindow.Hold(new StagedReportAssembly
        {
            Hud = hud,
            Report = report,
            NextStage = CellsStage,
            TitleText = title,
            CanvasRoot = canvasRoot,
            ReportRoot = reportRoot,
            Row = row,
            RowHider = rowHider,
            TextTemplate = textTemplate,
            Boxes = boxes,
            PlacedFromVanillaBottomRow = placedFromVanillaBottomRow,
            Animated = new System.Collections.Generic.List<AnimatedAmount>()
        });
        return PerformanceReportApplyResult.InProgress;
        }
        catch
        {
            // Nothing part-built outlives a failure.
            Object.Destroy(row.gameObject);
            if (rowCreated)
                RestoreVanillaBottomRowBlock();
            throw;
        }
    }

    // Cells take their geometry and text while the row is still hidden.
    private static PerformanceReportApplyResult BuildStagedReportCells(StagedReportAssembly assembly)
    {
        if (!IsStagedAssemblyIntact(assembly))
        {
            DiscardStagedAssembly("report hierarchy changed before the cells were built");
            return NotReady(HierarchyChangedCause);
        }
        var eligibleAt = PerformanceReportAssemblyTiming.Now();
        var row = assembly.Row;
        var boxes = assembly.Boxes;
        // Cleared first, so the cells built below start from an empty registry.
        ClearPrimaryValueRegistry();

        // Two passes so every category frame exists before any label cells read shared
        // frame geometry.
        var frames = new System.Collections.Generic.Dictionary<ContractPerformanceReportBox, ReportCellVisual>();
        for (var i = 0; i < boxes.Count; i++)
        {
            // Frames are keyed by box object; if the same box object appeared twice, the later
            // frame would replace the earlier one in the map.
            frames[boxes[i]] = CreateCompactCategoryFrame(row, boxes[i], i, boxes);
        }

        for (var i = 0; i < boxes.Count; i++)
        {
            CreateCompactCategoryText(row, assembly.TextTemplate, boxes[i], i, boxes, frames, assembly.Animated);
        }

        // Every frame starts hidden.
        foreach (var frame in frames.Values)
            SetCellVisible(frame, false);

        // The footer is built after the cells, so the children list taken below includes the
        // footer texts.
        assembly.FooterTexts = CreateReportFooter(row, assembly.TextTemplate, assembly.Report.FooterLines);

        // Snapshot of every child of the row as it stands after cells and footer.
        var children = new Transform[row.childCount];
        for (var i = 0; i < children.Length; i++)
            children[i] = row.GetChild(i);
        assembly.CellObjects = children;
        assembly.NextStage = NotesStage;
        AssemblyTiming.Lap(PerformanceReportStage.Cells, eligibleAt);
        return PerformanceReportApplyResult.InProgress;
    }

    /// <summary>
    /// Writes the legacy-styled notes for the held report and clamps them to the panel, then hands
    /// on to the show stage.
    /// </summary>
    private static PerformanceReportApplyResult BuildStagedReportNotes(StagedReportAssembly assembly)
    {
        if (!IsStagedAssemblyIntact(assembly))
        {
            DiscardStagedAssembly("report hierarchy changed before the Notes were written");
            return NotReady(HierarchyChangedCause);
        }
        var eligibleAt = PerformanceReportAssemblyTiming.Now();
        var hud = assembly.Hud;
        var reportRoot = assembly.ReportRoot;

        // From here the notes belong to this report.
        assembly.Showing = true;

        // false selects the legacy styling of the notes, where the prefab path passes true.
        ApplyPlayerNotes(hud, assembly.Report, false);
        ClampPlayerNotesToPanel(hud, reportRoot);
        AssemblyTiming.Lap(PerformanceReportStage.Show, eligibleAt);
        assembly.NextStage = ShowStage;
        return PerformanceReportApplyResult.InProgress;
    }
}
