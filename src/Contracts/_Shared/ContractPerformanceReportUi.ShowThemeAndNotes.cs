using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Contracts;
using TelviVia.Experience.UITheme;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Hud;
using TMPro;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Fills the endgame performance report with contract cells placed over the spare
/// bottom-row area of the vanilla stats panel, recolors them with the HUD theme and
/// restores the stock screen afterwards.
/// </summary>
internal static partial class ContractPerformanceReportUi
{
		/// <summary>Install the staged assembly. The hierarchy is validated before any visual
		/// property so a changed hierarchy cannot receive a half-restyled report.</summary>
		private static PerformanceReportApplyResult ShowStagedReport(StagedReportAssembly assembly, bool settled)
		{
			// Validation runs before any title, colour or row change, so a hierarchy that changed
			// after staging is thrown away untouched and the caller gets a not-ready result
			// instead of a half-restyled screen.
			if (!IsStagedAssemblyIntact(assembly))
			{
				DiscardStagedAssembly("report hierarchy changed before the report was shown");
				return NotReady(HierarchyChangedCause);
			}

			long observationStart = PerformanceReportAssemblyTiming.Now();
			var hud = assembly.Hud;
			var report = assembly.Report;
			var reportTitle = assembly.TitleText;
			var canvasRoot = assembly.CanvasRoot;
			var reportRoot = assembly.ReportRoot;
			var reportRow = assembly.Row;
			var textTemplate = assembly.TextTemplate;
			var boxes = assembly.Boxes;
			var placedFromVanillaBottomRow = assembly.PlacedFromVanillaBottomRow;
			// Marked as showing before the first visual write, so the rest of this method acts on
			// an assembly already counted as live.
			assembly.Showing = true;
			var titleBefore = reportTitle.text;
			reportTitle.text = string.IsNullOrWhiteSpace(report.Title)
				? "PERFORMANCE REPORT"
				: report.Title;
			// Vanilla reads its STATS header in the muted parchment-amber ink; we match it, not the panel's primary accent.
			reportTitle.color = PerformanceReportInks.Title(false);
			// The stats header is smaller and tighter than the spare-chrome panel header, and never wraps.
			reportTitle.fontSize = Mathf.Min(reportTitle.fontSize, 22f);
			reportTitle.enableWordWrapping = false;
			reportTitle.overflowMode = TextOverflowModes.Ellipsis;

			// Dim the backing panel before the report is shown.
			ApplyReportBackingOpacity(_vanillaPanelGraphic);
			observationStart = AssemblyTiming.Lap(PerformanceReportStage.Show, observationStart);

			// Fold each player's XP lines into their note row before the report is published.
			var nativeNotes = hud.statsUIElements?.playerNotesText;
			if (nativeNotes != null)
			{
				for (var i = 0; i < nativeNotes.Length; i++)
				{
					// A preview takes its note candidates from the report itself. A live round
					// passes null, so the writer builds candidates from the round stats.
					ApplyNoteRow(hud, i, report.IsPreview ? GetPreviewXpNoteCandidates(report, i) : null);
				}
			}

			// Publishing comes after the note rows are folded, so the published rows carry the XP
			// lines.
			PublishRoundEndReport(hud, report, boxes, reportTitle);
			observationStart = AssemblyTiming.Lap(PerformanceReportStage.Panel, observationStart);
			DumpEndgameStatsHierarchyOnce(hud, reportRoot);
			HideVanillaBottomRowBlock(hud, reportRoot);
			EnsureVanillaBottomRowSuppressor(reportRow);
			// The scrub mask is sized from the footer line count, so a report with more footer
			// lines covers more of the stock bottom row.
			CreateVanillaBottomRowScrubMask(reportRow, _vanillaPanelGraphic, FooterLineCount(report));

			// Bring the cells to the front of the row.
			for (var i = 0; i < assembly.CellObjects.Length; i++)
			{
				if (assembly.CellObjects[i] != null)
				{
					assembly.CellObjects[i].SetAsLastSibling();
				}
			}
			observationStart = AssemblyTiming.Lap(PerformanceReportStage.Show, observationStart);

			// Both fields must be set before the theme pass, which returns early when the row is
			// null.
			_activeReportRow = reportRow;
			_activeReportTitle = reportTitle;
			ApplyActiveReportTheme();
			observationStart = AssemblyTiming.Lap(PerformanceReportStage.Theme, observationStart);

			// Reveal the staged row.
			ReportWindow.Release();
			assembly.RowHider.alpha = 1f;

			var presentationBody = FindVanillaReportBodyGroup(hud);
			// When the row sits outside the stock body group, that group's fade does not reach it.
			// A follower ties the row's hider to the group instead.
			if (presentationBody != null &&
				!reportRow.IsChildOf(presentationBody.transform))
			{
				reportRow.gameObject.AddComponent<ReportRowFadeFollower>()
					.Bind(presentationBody, assembly.RowHider);
			}
			else
			{
				// Under the body group the row already fades with its parent's CanvasGroup, so its
				// own hider is no longer needed.
				UnityEngine.Object.Destroy(assembly.RowHider);
			}
			// With no cells the row stays hidden and only the restyled title and notes show.
			reportRow.gameObject.SetActive(boxes.Count > 0);
			if (settled)
			{
				// The tally already played, so the numerals are shown at their final amounts.
				ShowSettledAmounts(assembly.Animated, assembly.FooterTexts);
			}
			else if (report.IsPreview)
			{
				// A fresh preview owns the count-up.
				StartPreviewSequence(hud, new LegacyReportCells(assembly.Animated, assembly.FooterTexts), boxes.Count);
			}
			else if (boxes.Count > 0)
			{
				hud.StartCoroutine(AnimateQuotaNumbers(hud, new LegacyReportCells(
					assembly.Animated,
					assembly.FooterTexts),
					boxes.Count,
					false));
			}
			else
			{
				// Nothing will count the numerals, so the report is already as ready as it gets.
				CancelPerformanceReportDelay(hud, "report applied with no boxes");
			}

			// The info line is logged only for a fresh live report, so replays and previews do not
			// repeat it.
			if (!settled && !report.IsPreview)
			{
				ContractsBootstrap.Log?.LogInfo(
					$"[MoonContracts] Performance report applied: cells={boxes.Count}, title='{reportTitle.text}'.");
			}

			ContractsBootstrap.Log?.LogDebug(
				"[MoonContracts.ReportDiag] TryApply success: " +
				$"titleBefore='{titleBefore}', titleAfter='{reportTitle.text}', " +
				$"titlePath='{DescribeTransform(reportTitle.transform)}', " +
				$"canvas='{DescribeTransform(canvasRoot)}', reportRoot='{DescribeTransform(reportRoot)}', " +
				$"row='{DescribeTransform(reportRow)}', placedFromVanillaBottomRow={placedFromVanillaBottomRow}, " +
				"layout=bottomRowCells, " +
				$"rowActive={reportRow.gameObject.activeSelf}, " +
				$"rowAnchors=({reportRow.anchorMin.x:0.###},{reportRow.anchorMin.y:0.###})-" +
				$"({reportRow.anchorMax.x:0.###},{reportRow.anchorMax.y:0.###}), " +
				$"rowPos=({reportRow.anchoredPosition.x:0.0},{reportRow.anchoredPosition.y:0.0}), " +
				$"rowSize=({reportRow.rect.width:0.0},{reportRow.rect.height:0.0}), " +
				$"boxes={boxes.Count}, children={reportRow.childCount}, " +
				$"textTemplate='{DescribeTransform(textTemplate.transform)}'.");
			observationStart = AssemblyTiming.Lap(PerformanceReportStage.Show, observationStart);

			// Let the HUD module restyle the rest of the endgame screen; it is reached by
			// delegate rather than by reference.
			var restyle = ZENRIRIXCore.Modules.Hud.UiPresentationSeams.PerformanceReportRestyle;
			// The restyle hook is optional. A throw from it is logged and swallowed, so the report
			// still counts as applied.
			if (restyle != null)
			{
				try { restyle(hud); }
				catch (Exception ex)
				{
					ContractsBootstrap.Log?.LogWarning(
						$"[MoonContracts] Performance report restyle failed: {ex.Message}");
				}
			}

			// Last, after the rows may have moved.
			RoundEndTheme.RefreshReport();
			AssemblyTiming.Lap(PerformanceReportStage.Theme, observationStart);
			return PerformanceReportApplyResult.Applied;
	}

	/// <summary>
	/// Undoes everything the report changed. It is meant to be called even when no report was ever
	/// shown, since every step checks for null or empty state.
	/// </summary>
	internal static void Restore(HUDManager hud)
	{
		ReleaseEndgameStatsSpeed("restore");
		DiscardStagedAssembly("restore");
		CloseReportWindow();

		var title = FindTitleText(hud);
		// The title is reset only when it still carries contract text, so a title set by something
		// else is left alone.
		if (title != null && IsContractTitle(title.text))
		{
			title.text = "PERFORMANCE REPORT";
			title.color = NeutralColor;
		}

		// Both roots: the row may have been parked under either one.
		var canvasRoot = FindCanvasRoot(hud, title);
		var reportRoot = FindReportContentRoot(hud, title);
		RestoreVanillaBottomRowBlock();
		RestoreNoteLabelStates();
		ShowHiddenStockRows();
		RestoreReportBackingOpacity();
		ClearForeignPlayerNotes();
		_companyNoteBlocks = null;
		// The array is cleared in place and keeps its length, so its slots stay valid for the next
		// round.
		Array.Clear(RoundEndNotes, 0, RoundEndNotes.Length);
		RoundEndTheme.ClearReportOverride();
		ContractsBootstrap.Log?.LogDebug(
			"[MoonContracts.ReportDiag] Restore requested: " +
			$"title={DescribeText(title)}, canvas='{DescribeTransform(canvasRoot)}', " +
			$"reportRoot='{DescribeTransform(reportRoot)}', " +
			$"canvasRowPresent={canvasRoot != null && canvasRoot.Find(RowName) != null}, " +
			$"reportRowPresent={reportRoot != null && reportRoot.Find(RowName) != null}.");
		if (canvasRoot != null)
		{
			DestroyChild(canvasRoot, RowName);
		}

		if (reportRoot != null)
		{
			DestroyChild(reportRoot, RowName);
		}

		// Also clear the row under the report root when it differs from both roots above.
		var contentParent = FindReportRoot(hud, title);
		// A third lookup, skipped when it matches either root above, so the same parent is not
		// searched twice.
		if (contentParent != null && contentParent != canvasRoot && contentParent != reportRoot)
		{
			DestroyChild(contentParent, RowName);
		}

		_activeReportRow = null;
		_vanillaPanelBounds = null;
		_activeReportTitle = null;
		_vanillaPanelGraphic = null;
		_vanillaPanelBand = null;
		_vanillaPanelArt = null;
		_reportGlyphFont = null;
		// Cleared so the hierarchy is dumped once again for the next report.
		_hierarchyDumped = false;
		ClearPrimaryValueRegistry();
		ResetRoundEndLookupCaches();
		// Runs after every field is cleared, so the round-end view refreshes against the restored
		// state.
		RoundEndTheme.RefreshReport();
	}

	private static void EnsureThemeSubscription()
	{
		// The flag makes the subscription happen once per process, however often prewarm starts.
		if (_themeSubscribed)
		{
			return;
		}

		_themeSubscribed = true;
		UiTheme.ThemeChanged += OnThemeChanged;
	}

	private static void OnThemeChanged(HudColorPreset preset)
	{
		// Cell art follows the HUD theme: the prewarmed sprites are marked dirty and the live
		// report is recolored.
		PerformanceReportSpriteWarmup.Shared.MarkDirty();
		ApplyActiveReportTheme();
		// The round-end refresh runs only while a report row is live. Otherwise only the title ink
		// and the sprite cache are touched.
		if (_activeReportRow != null)
		{
			RoundEndTheme.RefreshReport();
		}
	}

	private static bool IsReportPresentationActive => ReportWindow.IsActive ||
		_previewSequenceHost != null ||
		XpHandoff.OwnsScreen;

	internal static void StartSpritePrewarm(string reason)
	{
		var host = Plugin.CoroutineHost;
		if (host == null)
		{
			return;
		}

		EnsureThemeSubscription();
		// Prewarm is refused while any report presentation owns the screen, so it never competes
		// with a visible report.
		if (!PerformanceReportSpriteWarmup.Shared.TryBeginPrewarm(IsReportPresentationActive))
		{
			return;
		}

		host.StartCoroutine(RunSpritePrewarm(reason));
	}

	private static IEnumerator RunSpritePrewarm(string reason)
	{
		var steps = new List<Action>();
		// A screen that is not ready leaves the pass unfinished, so the next idle window retries.
		if (!TryQueueSpritePrewarm(HUDManager.Instance, steps))
		{
			PerformanceReportSpriteWarmup.Shared.EndPrewarm(false);
			yield break;
		}

		// One frame's budget at a time; a report taking the screen stops the pass at once.
		var completed = false;
		while (PerformanceReportSpriteWarmup.Shared.ShouldContinuePrewarm(IsReportPresentationActive))
		{
			if (PerformanceReportSpriteWarmup.Shared.RunFrame(steps))
			{
				completed = true;
				break;
			}

			yield return null;
		}

		PerformanceReportSpriteWarmup.Shared.EndPrewarm(completed);
		if (TelviVia.Bootstrap.ContractsBootstrap.PerformanceTimingLogging?.Value ?? false)
		{
			TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(PerformanceReportSpriteWarmup.Shared.DescribePrewarm(
				reason, completed ? null : PrewarmReportTookScreenReason));
		}
	}

	private static bool TryQueueSpritePrewarm(
		HUDManager hud,
		List<Action> steps)
	{
		// Queues the prewarm steps; false while the endgame screen is not ready.
		if (hud == null || hud.statsUIElements == null || hud.endgameStatsAnimator == null)
		{
			return false;
		}

		var title = FindTitleText(hud);
		var canvasRoot = FindCanvasRoot(hud, title);
		var reportRoot = FindReportContentRoot(hud, title);
		if (title == null || canvasRoot == null || reportRoot == null)
		{
			return false;
		}

		PerformanceReportSurfaceSprites.QueuePrewarmSteps(
			hud.endgameStatsAnimator.transform,
			FindVanillaBottomRowCleanupRoot(hud, reportRoot),
			steps);
		return true;
	}

	/// <summary>
	/// Recolors the live report to the current theme. Safe to call any time. Touches only
	/// Images and texts it recognizes by name; everything else keeps its own ink.
	/// </summary>
	private static void ApplyActiveReportTheme()
	{
		if (_activeReportTitle != null)
		{
			// The title gets the no-row ink when there is no report row, and the stats-header ink
			// when one is live.
			_activeReportTitle.color = PerformanceReportInks.Title(_activeReportRow == null);
		}

		if (_activeReportRow == null)
		{
			return;
		}

		foreach (var image in _activeReportRow.GetComponentsInChildren<Image>(true))
		{
			if (image == null)
			{
				continue;
			}

			// Exact names rank above the broad frame-name buckets.
			var name = image.name ?? string.Empty;
			// The cloned vanilla panel keeps the ink it was given when cloned.
			if (name == VanillaPanelCloneName)
			{
				continue;
			}
			Color ink;
			if (name == VanillaBottomScrubName)
			{
				ink = VanillaBottomRowScrubColor;
			}
			else if (name == "TopRule" || name == "BottomRule")
			{
				ink = VanillaBottomRowRuleColor;
			}
			else if (name == ScanlineOverlayName)
			{
				ink = CellChromeColor;
			}
			else if (name == DirectionArrowUpName)
			{
				ink = DirectionArrowColor(true);
			}
			else if (name == DirectionArrowDownName)
			{
				ink = DirectionArrowColor(false);
			}
			else if (name.IndexOf("Accent", StringComparison.OrdinalIgnoreCase) >= 0 ||
				name.IndexOf("Scanline", StringComparison.OrdinalIgnoreCase) >= 0 ||
				name.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				ink = ActiveColor;
			}
			else if (name == "Top" || name == "Bottom" || name == "Left" || name == "Right" ||
				name == CellFrameSliceName)
			{
				ink = NeutralColor;
			}
			else if (name.StartsWith(CellFrameNamePrefix, StringComparison.Ordinal))
			{
				ink = PanelColor;
			}
			else
			{
				// Images with unrecognised names keep their own colour.
				continue;
			}
			// Only RGB follows the theme. Alpha is kept, so fades and partly transparent chrome
			// survive a theme change.
			ink.a = image.color.a;
			image.color = ink;
		}

		foreach (var text in _activeReportRow.GetComponentsInChildren<TMP_Text>(true))
		{
			if (text == null)
			{
				continue;
			}

			var name = text.name ?? string.Empty;
			Color ink;
			if (name == HeadingTextName || name == FooterTextName)
			{
				ink = CellChromeColor;
			}
			else if (ActiveReportPrimaryValues.TryGetValue(text, out var box))
			{
				ink = GetValenceColor(box);
			}
			else
			{
				// Value / Secondary: clean white, domain neutral.
				ink = NeutralColor;
			}
			ink.a = text.color.a;
			text.color = ink;
		}
	}

	/// <summary>
	/// One register for the primary values of the active report panel, keyed by text.
	/// </summary>
	private static void RegisterPrimaryValue(TMP_Text text, ContractPerformanceReportBox box)
	{
		if (text == null || box == null)
		{
			return;
		}

		// Registering the same text again replaces its box, and the ink is applied at once, so the
		// value is coloured even before the next theme pass.
		ActiveReportPrimaryValues[text] = box;
		var ink = GetValenceColor(box);
		ink.a = text.color.a;
		text.color = ink;
	}

	private static void ClearPrimaryValueRegistry()
	{
		ActiveReportPrimaryValues.Clear();
	}

	/// <summary>
	/// Ink by what a card MEANS, not what it is called: collected scrap reads lead, the
	/// revised quota by quota direction, and the round's grade by letter band. Callers
	/// that explicitly set Valence win. Everything else stays neutral.
	/// </summary>
	private static Color GetValenceColor(ContractPerformanceReportBox box)
	{
		return PerformanceReportInks.Value(ResolveValence(box));
	}

	private static ReportValence ResolveValence(ContractPerformanceReportBox box)
	{
		if (box == null)
		{
			return ReportValence.Neutral;
		}

		// An explicit valence always wins over the kind-based rules below.
		if (box.Valence != ReportValence.Auto)
		{
			return box.Valence;
		}

		switch (box.Kind)
		{
			case ReportPerformanceBoxKind.Collected:
				// Collected scrap is the screen's lead signal.
				return ReportValence.Lead;
			case ReportPerformanceBoxKind.Grade:
				return ResolveGradeValence(box.ValueOverride);
			case ReportPerformanceBoxKind.RevisedQuota:
				// With no start amount, or no change, the quota reads neutral. For example, a
				// start of 500 and an amount of 450 gives Benefit, while 600 gives Penalty.
				if (!box.HasStartAmount || box.Amount == box.StartAmount)
				{
					return ReportValence.Neutral;
				}

				return box.Amount <= box.StartAmount
					? ReportValence.Benefit
					: ReportValence.Penalty;
			default:
				return ReportValence.Neutral;
		}
	}

	private static ReportValence ResolveGradeValence(string grade)
	{
		if (string.IsNullOrWhiteSpace(grade))
		{
			return ReportValence.Neutral;
		}

		// Only the first non-blank letter counts, so "a+" reads as A and is a Benefit. C, the
		// "-----" placeholder and unknown letters stay neutral.
		switch (char.ToUpperInvariant(grade.Trim()[0]))
		{
			case 'S':
			case 'A':
			case 'B':
				return ReportValence.Benefit;
			case 'D':
			case 'F':
				return ReportValence.Penalty;
			default:
				return ReportValence.Neutral;
		}
	}

	private static List<ContractPerformanceReportBox> BuildBottomRowBoxes(
		HUDManager hud,
		ContractPerformanceReportData report)
	{
		return BuildBottomRowBoxes(CreateCollectedBox(hud), report, CreateGradeBox(hud, report));
	}

	/// <summary>
	/// SCRAP: Numerator over Denominator when the game publishes a normal
	/// Collected: N/M; when the numerator is not a number, the game's own
	/// value is shown as it stands.
	/// </summary>
	private static ContractPerformanceReportBox CreateCollectedBox(HUDManager hud)
	{
		var rawNumerator = hud?.statsUIElements?.quotaNumerator?.text;
		var rawDenominator = hud?.statsUIElements?.quotaDenominator?.text;
		var numerator = NormalizeCollectedText(rawNumerator);
		var denominator = NormalizeCollectedText(rawDenominator);
		// When parsing fails, value is 0. The amount is then 0, there is no animation, and the raw
		// text is shown through ValueOverride.
		var parsed = int.TryParse(numerator, out var value);
		return new ContractPerformanceReportBox
		{
			Heading = "SCRAP",
			Amount = Mathf.Max(0, value),
			Animate = parsed && value > 0,
			Kind = ReportPerformanceBoxKind.Collected,
			SecondaryValue = denominator,
			ValueOverride = parsed ? null : GetCollectedValue(hud)
		};
	}

	private static string GetCollectedValue(HUDManager hud)
	{
		var numerator = NormalizeCollectedText(hud?.statsUIElements?.quotaNumerator?.text);
		var denominator = NormalizeCollectedText(hud?.statsUIElements?.quotaDenominator?.text);
		if (string.IsNullOrWhiteSpace(numerator) && string.IsNullOrWhiteSpace(denominator))
		{
			// The placeholder is shown only when both sides are blank.
			return "-----";
		}

		if (string.IsNullOrWhiteSpace(denominator))
		{
			return numerator;
		}

		if (string.IsNullOrWhiteSpace(numerator))
		{
			return denominator;
		}

		return numerator + "/" + denominator;
	}

	private static string NormalizeCollectedText(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		// For example, "Collected:\n320" becomes "Collected 320" and then "320" once the word is
		// removed below.
		var normalized = value
			.Replace("\r", " ")
			.Replace("\n", " ")
			.Replace(":", string.Empty)
			.Trim();
		normalized = RemoveIgnoreCase(normalized, "COLLECTED").Trim();
		return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
	}

	private static string RemoveIgnoreCase(string value, string token)
	{
		if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(token))
		{
			return value ?? string.Empty;
		}

		var index = value.IndexOf(token, StringComparison.OrdinalIgnoreCase);
		// The search restarts from the start after each removal, because a removal can join pieces
		// into a new match. For example, "COLCOLLECTEDLECTED" is reduced to empty.
		while (index >= 0)
		{
			value = value.Remove(index, token.Length);
			index = value.IndexOf(token, StringComparison.OrdinalIgnoreCase);
		}

		return value;
	}

	private static ContractPerformanceReportBox CreateGradeBox(HUDManager hud, ContractPerformanceReportData report)
	{
		// A grade override from the report wins over the game's letter.
		var letterOverride = !string.IsNullOrWhiteSpace(report?.GradeOverride)
			? report.GradeOverride
			: NormalizeGradeText(hud?.statsUIElements?.gradeLetter?.text);
		return new ContractPerformanceReportBox
		{
			Heading = "GRADE",
			Animate = true,
			Kind = ReportPerformanceBoxKind.Grade,
			ValueOverride = string.IsNullOrWhiteSpace(letterOverride) ? "-----" : letterOverride
		};
	}

	private static string NormalizeGradeText(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		var normalized = value
			.Replace("\r", " ")
			.Replace("\n", " ")
			.Replace(":", string.Empty)
			.Trim();
		normalized = RemoveIgnoreCase(normalized, "GRADE").Trim();
		return normalized;
	}

	internal static void CaptureForeignPlayerNotes(HUDManager hud)
	{
		var foreign = hud?.statsUIElements?.playerNotesText;
		// A missing or empty note array clears any earlier capture, so stale notes are never
		// reused.
		if (foreign == null || foreign.Length == 0)
		{
			ClearForeignPlayerNotes();
			return;
		}

		_foreignPlayerNotesHud = hud;
		_foreignPlayerNotes = new string[foreign.Length];
		for (var i = 0; i < foreign.Length; i++)
		{
			_foreignPlayerNotes[i] = foreign[i] != null ? foreign[i].text : null;
		}
	}

	internal static void ClearForeignPlayerNotes()
	{
		_foreignPlayerNotes = null;
		_foreignPlayerNotesHud = null;
	}

	private static string GetCapturedPlayerNote(HUDManager hud, int index)
	{
		// A capture taken on another HUD is ignored, as is an index outside the captured range.
		if (_foreignPlayerNotes == null || _foreignPlayerNotesHud != hud ||
			index < 0 || index >= _foreignPlayerNotes.Length)
		{
			return null;
		}

		return _foreignPlayerNotes[index];
	}

	private static string GetForeignPlayerNote(HUDManager hud, int index)
	{
		var captured = GetCapturedPlayerNote(hud, index);
		return captured == null
			? null
			: PerformanceReportNoteSlots.StripHudHeader(captured);
	}

	/// <summary>
	/// Folds this slot's XP ledger into the slot's note line. False when no report
	/// is published on this HUD and no report window is staged, or when the slot
	/// cannot be written.
	/// </summary>
	internal static bool TryApplyXpNotes(HUDManager hud, int playerIndex)
	{
		var liveReport = PublishedReportOn(hud);

		// Without a published report or a staged window there is nothing for the notes to join.
		if (liveReport == null && ReportWindow.Assembly == null)
		{
			return false;
		}

		if (!ApplyNoteRow(hud, playerIndex, null))
		{
			return false;
		}

		// Republish so the round-end rows pick up the updated notes.
		if (liveReport != null && _activeReportTitle != null)
		{
			PublishRoundEndReport(hud, liveReport, RoundEndTheme.PublishedBoxes, _activeReportTitle);
		}
		return true;
	}

	/// <summary>
	/// The single writer of a counted row's text, shared by panel construction,
	/// the XP handoff and the preview sequence so the ledger never forks.
	/// </summary>
	private static bool ApplyNoteRow(
		HUDManager hud,
		int playerIndex,
		IEnumerable<PerformanceReportNoteEntry> previewCandidates)
	{
		var notes = hud != null && hud.statsUIElements != null ? hud.statsUIElements.playerNotesText : null;
		// Only slots whose label state was captured are written, so a slot never restyled can
		// still be restored exactly.
		if (notes == null || playerIndex < 0 || playerIndex >= notes.Length ||
			notes[playerIndex] == null ||
			!NoteLabelStates.TryGetValue(notes[playerIndex], out var state))
		{
			return false;
		}

		var note = notes[playerIndex];
		// Rich text is turned off so ledger lines show and measure as literal text. The fallback
		// below restores the captured setting.
		note.richText = false;
		// At least 1 unit wide, so margins wider than the rect cannot give a zero or negative wrap
		// width to the measurement.
		var wrapWidth = Mathf.Max(
			1f,
			note.rectTransform.rect.width -
				note.margin.x - note.margin.z);
		var maxHeight = note.rectTransform.rect.height;
		var lines = PerformanceReportXpLedger.ComposeNotes(
			playerIndex,
			previewCandidates ?? MoonContractRoundStats.BuildXpNoteCandidates(playerIndex),
			_companyNoteBlocks != null && playerIndex < _companyNoteBlocks.Count
				? _companyNoteBlocks[playerIndex]
				: null,
			GetForeignPlayerNote(hud, playerIndex),
			block => note.GetPreferredValues(
				block,
				wrapWidth,
				float.PositiveInfinity).y,
			maxHeight);
		// An empty ledger falls back to the captured stock note. The slot still counts as written.
		if (lines.Count > 0)
		{
			note.text = string.Join("\n", lines);
			return true;
		}

		var captured = GetCapturedPlayerNote(hud, playerIndex);
		if (captured != null)
		{
			note.richText = state.RichText;
			note.text = captured;
		}

		return true;
	}

	/// <summary>
	/// When the company supplied note pages, each matching note slot is captured and
	/// restyled to wrap at a small fixed size, top-left aligned, and its text is then
	/// written through the shared note-row writer.
	/// </summary>
	private static void ApplyPlayerNotes(HUDManager hud, ContractPerformanceReportData report, bool prefab)
	{
		var blocks = report?.PlayerNotes;
		var fullPages = blocks != null && blocks.Count > 0;
		var notes = hud != null && hud.statsUIElements != null ? hud.statsUIElements.playerNotesText : null;
		if (!fullPages || notes == null || notes.Length <= 0)
		{
			return;
		}

		_companyNoteBlocks = blocks;

		for (var i = 0; i < notes.Length; i++)
		{
			var note = notes[i];
			if (note == null)
			{
				continue;
			}

			if (i >= blocks.Count || blocks[i] == null)
			{
				continue;
			}

			// The label state is captured before any style change, so Restore can return the stock
			// look.
			CaptureNoteLabelState(note);
			note.enableWordWrapping = true;
			note.overflowMode = TextOverflowModes.Overflow;
			note.alignment = TextAlignmentOptions.TopLeft;
			note.enableAutoSizing = false;
			note.fontSize = 10f;
			note.lineSpacing = -4.5f;
			// Bottom margin, not top: a top margin only steals the first line from the native nametag row, while
			// a bottom margin compresses the whole block.
			note.margin = new Vector4(0f, 0f, 0f, 4f);
			note.color = PerformanceReportInks.Note(prefab);
			ReclaimNoteRectPadding(note);
			ApplyNoteRow(
				hud,
				i,
				report.IsPreview ? GetPreviewXpNoteCandidates(report, i) : null);
		}
	}

	/// <summary>
	/// Resets the note rect's offsets from the captured original through the shared
	/// layout rule, undoing the padding vanilla adds on each size refit.
	/// </summary>
	private static void ReclaimNoteRectPadding(TextMeshProUGUI note)
	{
		if (note == null || !NoteLabelStates.TryGetValue(note, out var state))
		{
			return;
		}

		var rect = note.rectTransform;
		if (rect == null || !state.HasRect)
		{
			return;
		}

		var parent = rect.parent as RectTransform;
		if (parent == null || parent == rect)
		{
			return;
		}

		// The offsets are built from the captured original, not the current rect, so repeated
		// refits do not add up.
		var reclaimed = ReportLayout.ReclaimedNoteRect(new ReportRect(
			state.OffsetMin.x,
			state.OffsetMin.y,
			state.OffsetMax.x,
			state.OffsetMax.y));
		rect.offsetMin = new Vector2(reclaimed.MinX, reclaimed.MinY);
		rect.offsetMax = new Vector2(reclaimed.MaxX, reclaimed.MaxY);
	}

	/// <summary>
	/// One-sided wall: any note label reaching past the drawn panel's right edge is
	/// pulled back inside it, measured in the given coordinate root. No-op when the
	/// panel bounds are unknown.
	/// </summary>
	private static void ClampPlayerNotesToPanel(HUDManager hud, RectTransform coordinateRoot)
	{
		var limitX = GetNoteClampLimitX();
		if (coordinateRoot == null || !limitX.HasValue)
		{
			return;
		}

		var limit = limitX.Value;

		var notes = hud?.statsUIElements?.playerNotesText;
		if (notes == null)
		{
			return;
		}

		var pulled = new List<string>();
		for (var i = 0; i < notes.Length; i++)
		{
			var note = notes[i];
			if (note == null || !NoteLabelStates.ContainsKey(note))
			{
				continue;
			}

			var rect = note.rectTransform;
			if (rect == null)
			{
				continue;
			}

			var parent = rect.parent as RectTransform;
			if (parent == null ||
				!TryGetLocalRectBounds(rect, coordinateRoot, out var bounds) ||
				!bounds.HasAny ||
				!ReportLayout.NoteClampPullsBack(bounds.MinX, bounds.MaxX, limit))
			{
				continue;
			}

			// The overshoot is in root units and is converted to parent units. For example, 12
			// units past the edge with a root scale of 1 and a parent scale of 2 moves offsetMax
			// by 6. Near-zero scales fall back to the raw overshoot.
			var overshoot = bounds.MaxX - limit;
			var rootUnitsPerParentUnit = Mathf.Abs(coordinateRoot.lossyScale.x);
			var parentUnitsPerRootUnit = Mathf.Abs(parent.lossyScale.x);
			var parentDelta = parentUnitsPerRootUnit > 0.0001f && rootUnitsPerParentUnit > 0.0001f
				? overshoot * rootUnitsPerParentUnit / parentUnitsPerRootUnit
				: overshoot;
			// Only the right edge moves, so the left edge and the height stay put.
			rect.offsetMax = new Vector2(rect.offsetMax.x - parentDelta, rect.offsetMax.y);
			pulled.Add($"slot {i} by {overshoot:0.0}u");
		}

		if (pulled.Count > 0)
		{
			ContractsBootstrap.Log?.LogDebug(
				$"[MoonContracts.ReportDiag] Note labels clamped inside the drawn panel: " +
				$"limitX={limit:0.0}, {string.Join(", ", pulled.ToArray())}.");
		}
	}
	/// <summary>
	/// The drawn panel's right edge in report-root space, which is also the cut
	/// line the note labels must never cross.
	/// </summary>
	private static float? GetNoteClampLimitX()
	{
		if (!_vanillaPanelBounds.HasValue || !_vanillaPanelBounds.Value.HasAny)
		{
			return null;
		}

		// Stop a small inset short of the boundary instead of flush.
		return _vanillaPanelBounds.Value.MaxX - 6f;
	}

	private static RectTransform CreateHiddenReportRow(RectTransform reportRoot, out CanvasGroup hider)
	{
		var go = new GameObject(RowName);
		go.transform.SetParent(reportRoot, false);
		var rect = go.AddComponent<RectTransform>();
		rect.anchorMin = new Vector2(0.5f, 0.5f);
		rect.anchorMax = new Vector2(0.5f, 0.5f);
		rect.pivot = new Vector2(0.5f, 0.5f);
		// Zero-size holder: every visual lives in a correctly rooted spawned child.
		rect.sizeDelta = Vector2.zero;

		hider = go.AddComponent<CanvasGroup>();
		// The row starts invisible and ignores input until ShowStagedReport raises the alpha to 1.
		hider.alpha = 0f;
		hider.blocksRaycasts = false;
		hider.interactable = false;
		return rect;
	}
}
