/*
 * Holds the formatting, preview and endgame-stats-panel helpers for the contract performance
 * report, plus the static state and small nested types the report code shares. Note labels are
 * snapshotted once into NoteLabelStates by CaptureNoteLabelState and written back by
 * RestoreNoteLabelStates, so a capture must come before any restyling. A preview run keeps its
 * host, cells and coroutine in static fields: StartPreviewSequence fills them and
 * StopPreviewSequence halts the coroutine, ends the cells and clears them. Panel state is read
 * from layer 0 of the HUD's endgameStatsAnimator, looking at the destination state while a
 * transition is running. Box values go through FormatAmount and its wrappers, and counting uses
 * GetSettlingAmount with GetCountdownDuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    internal static partial class ContractPerformanceReportUi
    {
        /// <summary>
        /// Gives a one-decimal text form for log lines, or "&lt;empty&gt;" when no point was ever
        /// added; for example X 0..120.5 and Y 0..40 prints "(0.0,0.0)-(120.5,40.0)".
        /// </summary>
        private static string FormatBounds(LocalRectBounds bounds)
        {
            if (!bounds.HasAny)
            {
                return "<empty>";
            }

            return string.Format("({0:0.0},{1:0.0})-({2:0.0},{3:0.0})", bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
        }

        /// <summary>
        /// Returns false for empty bounds or a missing canvas. Otherwise it passes the bounds'
        /// width and height to ReportLayout.IsReasonableSpan, with a limit that
        /// ReportLayout.MaxReasonableSpan derives from the canvas rect's width and height.
        /// </summary>
        private static bool IsReasonableBounds(LocalRectBounds bounds, RectTransform canvasRoot)
        {
            if (!bounds.HasAny || canvasRoot == null)
            {
                return false;
            }

            Rect canvasRect = canvasRoot.rect;
            return ReportLayout.IsReasonableSpan(
                bounds.MaxX - bounds.MinX,
                bounds.MaxY - bounds.MinY,
                ReportLayout.MaxReasonableSpan(canvasRect.width, canvasRect.height));
        }

        /// <summary>
        /// Takes only the first snapshot per label; later calls are ignored, so the stored values
        /// stay the ones from before any report edits even if the label was restyled meanwhile. A
        /// label without a RectTransform is stored with HasRect false and zero offsets, so restore
        /// leaves its rect alone.
        /// </summary>
        internal static void CaptureNoteLabelState(TextMeshProUGUI note)
        {
            if (note == null || NoteLabelStates.ContainsKey(note))
            {
                return;
            }

            RectTransform rect = note.rectTransform;
            NoteLabelStates[note] = new NoteLabelState
            {
                OffsetMin = rect != null ? rect.offsetMin : Vector2.zero,
                OffsetMax = rect != null ? rect.offsetMax : Vector2.zero,
                HasRect = rect != null,
                RichText = note.richText,
                WordWrapping = note.enableWordWrapping,
                OverflowMode = note.overflowMode,
                Alignment = note.alignment,
                AutoSizing = note.enableAutoSizing,
                FontSizeMin = note.fontSizeMin,
                FontSizeMax = note.fontSizeMax,
                FontSize = note.fontSize,
                LineSpacing = note.lineSpacing,
                Margin = note.margin,
                Color = note.color
            };
        }

        /// <summary>
        /// Writes every captured setting back, skipping labels Unity has destroyed since capture;
        /// offsets are restored only when a rect was captured and still exists.
        /// </summary>
        internal static void RestoreNoteLabelStates()
        {
            foreach (KeyValuePair<TextMeshProUGUI, NoteLabelState> entry in NoteLabelStates)
            {
                TextMeshProUGUI note = entry.Key;
                if (note == null)
                {
                    continue;
                }

                NoteLabelState state = entry.Value;
                note.richText = state.RichText;
                note.enableWordWrapping = state.WordWrapping;
                note.overflowMode = state.OverflowMode;
                note.alignment = state.Alignment;
                note.enableAutoSizing = state.AutoSizing;
                note.fontSizeMin = state.FontSizeMin;
                note.fontSizeMax = state.FontSizeMax;
                note.fontSize = state.FontSize;
                note.lineSpacing = state.LineSpacing;
                note.margin = state.Margin;
                note.color = state.Color;
                RectTransform rect = note.rectTransform;
                if (state.HasRect && rect != null)
                {
                    rect.offsetMin = state.OffsetMin;
                    rect.offsetMax = state.OffsetMax;
                }
            }

            // Cleared after the loop, because changing the dictionary inside the foreach would
            // throw; clearing also lets the next capture take a fresh snapshot.
            NoteLabelStates.Clear();
        }

        /// <summary>
        /// Returns the player's candidate list, or an empty array when the report or array is null,
        /// the index is outside the array, or that player's slot is null, so callers can enumerate
        /// without checks.
        /// </summary>
        private static IEnumerable<PerformanceReportNoteEntry> GetPreviewXpNoteCandidates(ContractPerformanceReportData report, int playerIndex)
        {
            IReadOnlyList<PerformanceReportNoteEntry>[] candidates = report != null ? report.PreviewXpNoteCandidates : null;
            if (candidates == null || playerIndex < 0 || playerIndex >= candidates.Length || candidates[playerIndex] == null)
            {
                return Array.Empty<PerformanceReportNoteEntry>();
            }

            return candidates[playerIndex];
        }

        /// <summary>
        /// Stops any earlier preview first, so only one preview coroutine runs at a time and the
        /// old cells get End before being replaced. The coroutine runs on the given HUD, so hud
        /// must not be null; StopPreviewSequence later stops it through the same stored host.
        /// </summary>
        private static void StartPreviewSequence(HUDManager hud, IPerformanceReportCells cells, int boxCount)
        {
            StopPreviewSequence();
            _previewSequenceHost = hud;
            _previewCells = cells;
            _previewSequence = hud.StartCoroutine(AnimateQuotaNumbers(hud, cells, boxCount, true));
        }

        /// <summary>
        /// Can be called when nothing is running: the coroutine is stopped only if both it and its
        /// host are still set, and End is still called on stored cells even when the coroutine
        /// already finished. All three fields are reset so a later start begins clean.
        /// </summary>
        internal static void StopPreviewSequence()
        {
            if (_previewSequence != null && _previewSequenceHost != null)
            {
                _previewSequenceHost.StopCoroutine(_previewSequence);
            }

            _previewCells?.End();
            _previewSequence = null;
            _previewSequenceHost = null;
            _previewCells = null;
        }

        /// <summary>
        /// Fires the challenge variant of the display trigger when the current round is a challenge
        /// file, and the normal trigger otherwise; without an animator it does nothing.
        /// </summary>
        internal static void OpenPreviewPanel(HUDManager hud)
        {
            Animator animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null)
            {
                return;
            }

            animator.SetTrigger(IsChallengeFile() ? VanillaEndgameStatsDisplayChallengeTriggerName : VanillaEndgameStatsDisplayTriggerName);
        }

        /// <summary>
        /// Both triggers are reset first so an open request still pending cannot fire after the
        /// close. An inactive animator stops here, since its state cannot be sampled.
        /// </summary>
        internal static void ClosePreviewPanel(HUDManager hud)
        {
            Animator animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null)
            {
                return;
            }

            animator.ResetTrigger(VanillaEndgameStatsDisplayTriggerName);
            animator.ResetTrigger(VanillaEndgameStatsDisplayChallengeTriggerName);
            if (!animator.isActiveAndEnabled)
            {
                return;
            }

            // Only a stats state that has not yet reached the closed point is moved; for instance
            // a panel at normalized 0.4 jumps straight to ReportClosedAnimatorNormalizedTime, and
            // one already past that point is left alone.
            AnimatorStateInfo state = GetEndgameStatsState(animator);
            if (!IsEndgameStatsState(state) || state.normalizedTime >= ReportClosedAnimatorNormalizedTime)
            {
                return;
            }

            animator.Play(state.fullPathHash, 0, ReportClosedAnimatorNormalizedTime);
            // A zero-time update applies the jumped-to pose in this frame instead of waiting for
            // the animator's next tick.
            animator.Update(0f);
        }

        /// <summary>
        /// Counts as open while the current state, or the destination state during a transition, is
        /// one of the stats states and has not reached the closed normalized time.
        /// </summary>
        internal static bool IsEndgameStatsPanelOpen(HUDManager hud)
        {
            Animator animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return false;
            }

            AnimatorStateInfo state = GetEndgameStatsState(animator);
            return IsEndgameStatsState(state) && state.normalizedTime < ReportClosedAnimatorNormalizedTime;
        }

        /// <summary>
        /// An absent or inactive animator counts as settled, since nothing is left to wait for. Any
        /// layer-0 transition counts as unsettled. Outside the stats states it is settled, and
        /// inside them it needs the elapsed seconds from TryGetEndgameStatsClipSeconds to be
        /// available and at least IntroSettleSeconds.
        /// </summary>
        internal static bool IsEndgameStatsPanelSettled(HUDManager hud)
        {
            Animator animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return true;
            }

            if (animator.IsInTransition(0))
            {
                return false;
            }

            float seconds;
            return !IsEndgameStatsState(animator.GetCurrentAnimatorStateInfo(0))
                || (TryGetEndgameStatsClipSeconds(hud, out seconds) && seconds >= IntroSettleSeconds);
        }

        /// <summary>
        /// True only while the elapsed clip seconds are available and still below
        /// BodyFadeStartSeconds; when the seconds cannot be read it reports false.
        /// </summary>
        internal static bool IsEndgameStatsBodyShowing(HUDManager hud)
        {
            float seconds;
            return TryGetEndgameStatsClipSeconds(hud, out seconds) && seconds < BodyFadeStartSeconds;
        }

        /// <summary>
        /// Builds a diagnostic string. The scale part is always included, with a zero vector when
        /// no report root is found; state, normalized time and transition flag are added only while
        /// the animator is active.
        /// </summary>
        internal static string DescribeEndgameStatsPose(HUDManager hud)
        {
            Animator animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null)
            {
                return "animator=<null>";
            }

            Vector3 animatorScale = animator.transform.lossyScale;
            RectTransform reportRoot = FindReportRoot(hud, null);
            Vector3 rootScale = reportRoot != null ? reportRoot.lossyScale : Vector3.zero;
            string scales = string.Format("endgameStatsLossyScale=({0:G4},{1:G4},{2:G4}), ", animatorScale.x, animatorScale.y, animatorScale.z)
                + string.Format("reportRoot='{0}', reportRootLossyScale=({1:G4},{2:G4},{3:G4})", DescribeTransform(reportRoot), rootScale.x, rootScale.y, rootScale.z);
            if (!animator.isActiveAndEnabled)
            {
                return "animator=inactive, " + scales;
            }

            AnimatorStateInfo state = GetEndgameStatsState(animator);
            return string.Format("statsState={0}, normalized={1:0.000}, ", IsEndgameStatsState(state), state.normalizedTime)
                + string.Format("inTransition={0}, ", animator.IsInTransition(0))
                + scales;
        }

        /// <summary>
        /// During a transition the destination state is read, so an opening or closing panel is
        /// judged by where it is heading rather than the state it is leaving.
        /// </summary>
        private static AnimatorStateInfo GetEndgameStatsState(Animator animator)
        {
            return animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0)
                : animator.GetCurrentAnimatorStateInfo(0);
        }

        /// <summary>
        /// Matches on the short name hash against both stats state names, the normal one and the
        /// challenge one.
        /// </summary>
        private static bool IsEndgameStatsState(AnimatorStateInfo state)
        {
            return state.shortNameHash == Animator.StringToHash(VanillaEndgameStatsStateName)
                || state.shortNameHash == Animator.StringToHash(VanillaEndgameStatsChallengeStateName);
        }

        /// <summary>
        /// Treated as not a challenge file when there is no StartOfRound instance.
        /// </summary>
        private static bool IsChallengeFile()
        {
            return StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile;
        }

        /// <summary>
        /// Keeps a fixed order: collected, directive, crew losses, revised quota, then grade. Null
        /// boxes and boxes with a blank heading are dropped, so the list has zero to five entries;
        /// a null report yields at most collected and grade.
        /// </summary>
        internal static List<ContractPerformanceReportBox> BuildBottomRowBoxes(ContractPerformanceReportBox collected, ContractPerformanceReportData report, ContractPerformanceReportBox grade)
        {
            List<ContractPerformanceReportBox> boxes = new List<ContractPerformanceReportBox>();
            AddBox(boxes, collected);
            if (report != null)
            {
                AddBox(boxes, report.Directive);
                AddBox(boxes, report.CrewLosses);
                AddBox(boxes, report.RevisedQuota);
            }

            AddBox(boxes, grade);
            return boxes;
        }

        private static void AddBox(List<ContractPerformanceReportBox> boxes, ContractPerformanceReportBox box)
        {
            if (boxes == null || box == null || string.IsNullOrWhiteSpace(box.Heading))
            {
                return;
            }

            boxes.Add(box);
        }

        /// <summary>
        /// Grade shows its override or "-----", and Impact shows a non-blank override as is. Every
        /// other case clamps negatives to 0, so -15 prints "0". Collected with SecondaryValue "500"
        /// and amount 320 prints "320/500"; other kinds print the invariant-culture number.
        /// </summary>
        private static string FormatAmount(ContractPerformanceReportBox box, int amount)
        {
            if (box == null)
            {
                return string.Empty;
            }

            if (box.Kind == ReportPerformanceBoxKind.Grade)
            {
                return string.IsNullOrWhiteSpace(box.ValueOverride) ? "-----" : box.ValueOverride;
            }

            if (box.Kind == ReportPerformanceBoxKind.Impact && !string.IsNullOrWhiteSpace(box.ValueOverride))
            {
                return box.ValueOverride;
            }

            int clamped = Mathf.Max(0, amount);
            if (box.Kind == ReportPerformanceBoxKind.Collected)
            {
                // Without a secondary value, Collected uses the parameterless ToString, which
                // follows the current culture, unlike the invariant form used for the other kinds
                // below.
                return string.IsNullOrWhiteSpace(box.SecondaryValue)
                    ? clamped.ToString()
                    : string.Format("{0}/{1}", clamped, box.SecondaryValue);
            }

            return clamped.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The target a count runs toward is never negative.
        /// </summary>
        private static int GetTargetAmount(ContractPerformanceReportBox box)
        {
            return box == null ? 0 : Mathf.Max(0, box.Amount);
        }

        /// <summary>
        /// A non-blank override wins for every kind. Otherwise the clamped target is formatted, so
        /// a grade without an override becomes "-----".
        /// </summary>
        internal static string FormatFinalAmount(ContractPerformanceReportBox box)
        {
            if (box == null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(box.ValueOverride)
                ? FormatAmount(box, GetTargetAmount(box))
                : box.ValueOverride;
        }

        /// <summary>
        /// The list is cleared first so it can be reused, which means cells must not be null. Grade
        /// boxes are left out, and each remaining box adds a cell with its heading and its final
        /// text.
        /// </summary>
        internal static void FillRoundEndFooterCells(List<HudRoundEndFooterCell> cells, IReadOnlyList<ContractPerformanceReportBox> boxes)
        {
            cells.Clear();
            if (boxes == null)
            {
                return;
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                ContractPerformanceReportBox box = boxes[i];
                if (box != null && box.Kind != ReportPerformanceBoxKind.Grade)
                {
                    cells.Add(new HudRoundEndFooterCell(box.Heading, FormatFinalAmount(box), null, false));
                }
            }
        }

        /// <summary>
        /// Empty when there is no report or it has no contract, so callers can skip the outcome.
        /// </summary>
        internal static string RoundEndOutcome(ContractPerformanceReportData report)
        {
            if (report == null || !report.HasContract)
            {
                return string.Empty;
            }

            return report.Completed ? RoundEndOutcomeSuccess : "FAILURE";
        }

        /// <summary>
        /// Removes a trailing " · outcome" so the outcome is not shown twice; for example "CONTRACT
        /// 7 · FAILURE" with outcome "FAILURE" becomes "CONTRACT 7". The match ignores case, and a
        /// title no longer than the suffix is kept whole. A blank title falls back to "PERFORMANCE
        /// REPORT".
        /// </summary>
        internal static string RoundEndTitle(string displayedTitle, string outcome)
        {
            if (string.IsNullOrWhiteSpace(displayedTitle))
            {
                return "PERFORMANCE REPORT";
            }

            string title = displayedTitle.Trim();
            if (string.IsNullOrEmpty(outcome))
            {
                return title;
            }

            string suffix = " · " + outcome;
            if (title.Length <= suffix.Length || !title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return title;
            }

            return title.Substring(0, title.Length - suffix.Length).TrimEnd();
        }

        internal static float ClampReportSpeed(float value)
        {
            // Written as a negated less-than so NaN also fails the test and maps to
            // MaxReportSpeed; values at or below MinReportSpeed are raised to it.
            if (!(value < MaxReportSpeed))
            {
                return MaxReportSpeed;
            }

            return value > MinReportSpeed ? value : MinReportSpeed;
        }

        /// <summary>
        /// Elapsed seconds are the normalized time, floored at zero, times the state length; for
        /// example 1.5 × 2 s gives 3 s. A speed of exactly 1 returns at once. Any other speed
        /// scales the result, and a NaN or infinite product is reset to 0 and reported as failure.
        /// </summary>
        internal static bool TryStockClipSeconds(float normalizedTime, float stateLength, float animatorSpeed, out float seconds)
        {
            seconds = Mathf.Max(0f, normalizedTime) * stateLength;
            if (animatorSpeed == 1f)
            {
                return true;
            }

            seconds *= animatorSpeed;
            if (float.IsNaN(seconds) || float.IsInfinity(seconds))
            {
                seconds = 0f;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The grade always gets GradeBeatSeconds whatever its index. Index 1 to 3 map to the slot
        /// two to four beats, anything above 3 uses ScrapLineBeatSeconds, and 0 or negative indices
        /// use SlotOneBeatSeconds.
        /// </summary>
        internal static float CellBeatSeconds(int ordinaryIndex, bool isGrade)
        {
            if (isGrade)
            {
                return GradeBeatSeconds;
            }

            switch (ordinaryIndex)
            {
                case 1:
                    return SlotTwoBeatSeconds;
                case 2:
                    return SlotThreeBeatSeconds;
                case 3:
                    return SlotFourBeatSeconds;
                default:
                    return ordinaryIndex > 3 ? ScrapLineBeatSeconds : SlotOneBeatSeconds;
            }
        }

        /// <summary>
        /// Each call builds a new ReportSequence, so runs do not share sequence state; stock rows
        /// are optional.
        /// </summary>
        internal static IEnumerator RunReportSequence(IPerformanceReportSequenceHost host, IPerformanceReportCells cells, bool preview, IPerformanceReportStockRows stockRows = null)
        {
            return new ReportSequence(host, cells, preview, stockRows).Run();
        }

        /// <summary>
        /// The grade starts blank and is revealed later. An override is shown from the start, an
        /// explicit start amount is used when present, and otherwise animated boxes begin at 0 so
        /// they can count up while the rest show their final amount at once.
        /// </summary>
        private static string FormatInitialAmount(ContractPerformanceReportBox box)
        {
            if (box == null || box.Kind == ReportPerformanceBoxKind.Grade)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(box.ValueOverride))
            {
                return box.ValueOverride;
            }

            if (box.HasStartAmount)
            {
                return FormatAmount(box, box.StartAmount);
            }

            return FormatAmount(box, box.Animate ? 0 : box.Amount);
        }

        /// <summary>
        /// A single "-" stands in until a grade is set; a set grade is trimmed of surrounding
        /// spaces.
        /// </summary>
        private static string FormatGradeLetter(ContractPerformanceReportBox box)
        {
            return string.IsNullOrWhiteSpace(box.ValueOverride) ? "-" : box.ValueOverride.Trim();
        }

        /// <summary>
        /// Returns the target directly when there is nothing to count. Otherwise progress is
        /// clamped and eased unless steady; for example 0→100 at progress 0.5 gives 1 − 0.5³ =
        /// 0.875, so 88 eased or 50 steady.
        /// </summary>
        private static int GetSettlingAmount(int start, int target, float progress, bool steady)
        {
            if (start == target)
            {
                return target;
            }

            float clamped = Mathf.Clamp01(progress);
            return Mathf.RoundToInt(Lerp(start, target, steady ? clamped : EaseOutCubic(clamped)));
        }

        /// <summary>
        /// Fast at the start and slow near the end, mapping 0 to 0 and 1 to 1.
        /// </summary>
        private static float EaseOutCubic(float progress)
        {
            return 1f - (float)Math.Pow(1f - progress, 3d);
        }

        /// <summary>
        /// t is clamped again, so the value never overshoots either end even when called without a
        /// clamped input.
        /// </summary>
        private static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * Mathf.Clamp01(t);
        }

        /// <summary>
        /// Grade and Impact never count. Revised quota counts only when it has a start amount
        /// different from its amount. Other kinds need Animate set, no override and a nonzero
        /// amount.
        /// </summary>
        private static bool ShouldAnimateNumeric(ContractPerformanceReportBox box)
        {
            if (box == null || box.Kind == ReportPerformanceBoxKind.Grade || box.Kind == ReportPerformanceBoxKind.Impact)
            {
                return false;
            }

            if (box.Kind == ReportPerformanceBoxKind.RevisedQuota)
            {
                return box.HasStartAmount && box.StartAmount != box.Amount;
            }

            return box.Animate && string.IsNullOrWhiteSpace(box.ValueOverride) && Mathf.Abs(box.Amount) > 0;
        }

        /// <summary>
        /// Zero when no start amount is set; negative starts are clamped to 0 to match the clamped
        /// target.
        /// </summary>
        private static int GetStartAmount(ContractPerformanceReportBox box)
        {
            if (box == null || !box.HasStartAmount)
            {
                return 0;
            }

            return Mathf.Max(0, box.StartAmount);
        }

        /// <summary>
        /// A null box gets 0.5 s and the final quota always gets QuotaCountSeconds. Otherwise the
        /// distance between clamped start and target decides: 0 gives no count, 1 to 9 gives 0.5 s
        /// (0→7 takes 0.5 s), and 10 or more gives CountWindowSeconds.
        /// </summary>
        private static float GetCountdownDuration(ContractPerformanceReportBox box)
        {
            if (box == null)
            {
                return 0.5f;
            }

            if (box.IsFinalQuota)
            {
                return QuotaCountSeconds;
            }

            int distance = Math.Abs(GetTargetAmount(box) - GetStartAmount(box));
            if (distance <= 0)
            {
                return 0f;
            }

            return distance >= 10 ? CountWindowSeconds : 0.5f;
        }

        private static readonly List<GameObject> HiddenVanillaBottomRowObjects = new List<GameObject>();

        private static readonly List<GameObject> HiddenStockRowObjects = new List<GameObject>();

        /// <summary>
        /// Both callbacks send to the bootstrap log, info and warning, and do nothing while that
        /// log is null.
        /// </summary>
        internal static readonly ReportXpHandoff XpHandoff = new ReportXpHandoff(
            message => ContractsBootstrap.Log?.LogInfo(message),
            message => ContractsBootstrap.Log?.LogWarning(message));

        internal static readonly EndgameStatsSpeedHold EndgameStatsSpeed = new EndgameStatsSpeedHold();

        /// <summary>
        /// Receives a warning sink and OnReportPresentationChanged as its change callback.
        /// </summary>
        internal static readonly ContractRoundEndThemeBinding RoundEndTheme = new ContractRoundEndThemeBinding(
            message => ContractsBootstrap.Log?.LogWarning(message),
            OnReportPresentationChanged);


        /// <summary>
        /// Four note slots; the field is not readonly, so the array itself may be swapped out.
        /// </summary>
        private static string[] RoundEndNotes = new string[4];

        private static readonly ContractReportHudHold ReportHudHold = new ContractReportHudHold();

        private static readonly List<RectTransform> CachedUpgradeTokenStrips = new List<RectTransform>();

        private static readonly HashSet<GameObject> ReassertedVanillaBottomRowObjects = new HashSet<GameObject>();

        /// <summary>
        /// Maps each live primary value text to the box it shows.
        /// </summary>
        private static readonly Dictionary<TMP_Text, ContractPerformanceReportBox> ActiveReportPrimaryValues = new Dictionary<TMP_Text, ContractPerformanceReportBox>();

        private static readonly Vector3[] XpPopupWorldCorners = new Vector3[4];

        /// <summary>
        /// The window is typed on StagedReportAssembly and shares the sprite warmup instance
        /// PerformanceReportSpriteWarmup.Shared.
        /// </summary>
        private static readonly PerformanceReportWindow<StagedReportAssembly> ReportWindow =
            new PerformanceReportWindow<StagedReportAssembly>(PerformanceReportSpriteWarmup.Shared);

        private static readonly PerformanceReportAssemblyTiming AssemblyTiming = new PerformanceReportAssemblyTiming();

        private static readonly EndgameStatsTriggerEpoch EndgameStatsEpoch = new EndgameStatsTriggerEpoch();

        /// <summary>
        /// Wired with the boost builder, the warning used when a clip cannot be boosted, a non-null
        /// validity test, and a disposer that destroys copies so boosted clips do not stay loaded.
        /// </summary>
        private static readonly PerformanceReportCueBoostCache<AudioClip> ReportCueBoosts =
            new PerformanceReportCueBoostCache<AudioClip>(
                BuildBoostedReportCue,
                WarnUnboostableReportCue,
                value => value != null,
                copy =>
                {
                    if (copy != null)
                    {
                        UnityEngine.Object.Destroy(copy);
                    }
                });

        /// <summary>
        /// Builds a volume-boosted copy of a report cue. Requires a loaded
        /// DecompressOnLoad (uncompressed) source.
        /// </summary>
        private static AudioClip BuildBoostedReportCue(AudioClip clip, float boost)
        {
            // Sample data can only be read from a fully loaded decompressed clip, so anything else
            // yields null without logging here.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad
                || clip.loadState != AudioDataLoadState.Loaded)
            {
                return null;
            }

            AudioClip boosted = null;
            try
            {
                // GetData fills interleaved samples, so the buffer holds samples per channel times
                // channel count.
                float[] samples = new float[clip.samples * clip.channels];
                if (!clip.GetData(samples, 0))
                {
                    return null;
                }

                PerformanceReportAudioPolicy.ApplyBoost(samples, boost);
                // The copy keeps the source's sample count, channels and frequency and is not
                // streamed, so the boosted buffer fits it exactly; the name records the boost,
                // such as "x1.5".
                boosted = AudioClip.Create(
                    clip.name + " (report boost x" + boost.ToString("0.##", CultureInfo.InvariantCulture) + ")",
                    clip.samples,
                    clip.channels,
                    clip.frequency,
                    false);
                if (boosted.SetData(samples, 0))
                {
                    return boosted;
                }

                // A copy whose data could not be set is destroyed rather than returned half-built.
                UnityEngine.Object.Destroy(boosted);
            }
            catch (Exception exception)
            {
                // A copy created before the exception is destroyed so it does not leak; every
                // failure path ends in null.
                if (boosted != null)
                {
                    UnityEngine.Object.Destroy(boosted);
                }

                ContractsBootstrap.Log?.LogWarning(
                    "[Contracted] report cue " + clip.name + " boost build threw " + exception.GetType().Name + ": " + exception.Message);
            }

            return null;
        }

        private static void WarnUnboostableReportCue(AudioClip clip)
        {
            string reason = string.Format(
                CultureInfo.InvariantCulture,
                "[Contracted] report cue {0} cannot be boosted: loadType={1}",
                clip.name,
                clip.loadType);
            // Load state is added only when the load type is already right, because then the state
            // is why the clip was refused.
            if (clip.loadType == AudioClipLoadType.DecompressOnLoad)
            {
                reason += string.Format(CultureInfo.InvariantCulture, ", loadState={0}", clip.loadState);
            }

            ContractsBootstrap.Log?.LogWarning(reason);
        }

        private static readonly Dictionary<TextMeshProUGUI, NoteLabelState> NoteLabelStates =
            new Dictionary<TextMeshProUGUI, NoteLabelState>();

        /// <summary>
        /// Six letters in rising order from F to S.
        /// </summary>
        private static readonly string[] GradeFlicker = { "F", "D", "C", "B", "A", "S" };

        /// <summary>
        /// Derived values follow the stored edges; for example MinX 10 and MaxX 50 give Width 40
        /// and CenterX 30.
        /// </summary>
        private struct VanillaBandPlacement
        {
            internal float MinX;
            internal float MaxX;
            internal float TopY;
            internal float FullBottomY;
            internal float ArtBottomY;
            internal float Width { get { return this.MaxX - this.MinX; } }
            internal float CenterX { get { return (this.MinX + this.MaxX) * 0.5f; } }
        }

        /// <summary>
        /// Holds what one report build needs in one object, so the build can be carried on in
        /// stages, with NextStage as the stage counter; it is the item type of ReportWindow.
        /// </summary>
        private sealed class StagedReportAssembly
        {
            internal HUDManager Hud;
            internal ContractPerformanceReportData Report;
            internal int NextStage;
            internal TextMeshProUGUI TitleText;
            internal RectTransform CanvasRoot;
            internal RectTransform ReportRoot;
            internal RectTransform Row;
            internal CanvasGroup RowHider;
            internal TextMeshProUGUI TextTemplate;
            internal IReadOnlyList<ContractPerformanceReportBox> Boxes;
            internal bool PlacedFromVanillaBottomRow;
            internal List<AnimatedAmount> Animated;
            internal TextMeshProUGUI[] FooterTexts;
            internal Transform[] CellObjects;
            internal bool Showing;
        }

        /// <summary>
        /// Runs ReassertVanillaBottomRowHidden in every LateUpdate, after the frame's Update calls.
        /// </summary>
        private sealed class VanillaBottomRowSuppressor : MonoBehaviour
        {
            private void LateUpdate() => ReassertVanillaBottomRowHidden();
        }

        /// <summary>
        /// Mirrors the source graphic's color and enabled flag onto the target each LateUpdate,
        /// writing only on change. It is idle until a target is bound, and it destroys its own
        /// GameObject once the source is gone.
        /// </summary>
        private sealed class VanillaPanelCloneFollower : MonoBehaviour
        {
            private Graphic _source;
            private Graphic _target;

            internal void Bind(Graphic source, Graphic target)
            {
                this._source = source;
                this._target = target;
            }

            private void LateUpdate()
            {
                if (this._target == null)
                {
                    return;
                }

                if (this._source == null)
                {
                    UnityEngine.Object.Destroy(base.gameObject);
                    return;
                }

                if (this._target.color != this._source.color)
                {
                    this._target.color = this._source.color;
                }

                if (this._target.enabled != this._source.enabled)
                {
                    this._target.enabled = this._source.enabled;
                }
            }
        }

        /// <summary>
        /// Copies the source group's alpha onto the target each LateUpdate, writing only on change;
        /// nothing happens until both are bound and alive.
        /// </summary>
        private sealed class ReportRowFadeFollower : MonoBehaviour
        {
            private CanvasGroup _source;
            private CanvasGroup _target;

            internal void Bind(CanvasGroup source, CanvasGroup target)
            {
                this._source = source;
                this._target = target;
            }

            private void LateUpdate()
            {
                if (this._source != null && this._target != null && this._target.alpha != this._source.alpha)
                {
                    this._target.alpha = this._source.alpha;
                }
            }
        }

        /// <summary>
        /// Scales each vertex alpha by 0.94 while the effect is active, so 1.0 becomes 0.94 and 0.5
        /// becomes 0.47.
        /// </summary>
        private sealed class ReportBackingOpacity : BaseMeshEffect
        {
            public override void ModifyMesh(VertexHelper vertices)
            {
                if (!IsActive() || vertices == null)
                {
                    return;
                }

                UIVertex vertex = default(UIVertex);
                for (int i = 0; i < vertices.currentVertCount; i++)
                {
                    vertices.PopulateUIVertex(ref vertex, i);
                    Color color = vertex.color;
                    color.a *= 0.94f;
                    vertex.color = color;
                    vertices.SetUIVertex(vertex, i);
                }
            }
        }

        /// <summary>
        /// An empty value has HasAny false, and Width and Height then read 0 whatever the stored
        /// edges hold.
        /// </summary>
        private struct LocalRectBounds
        {
            internal bool HasAny;
            internal float MinX;
            internal float MaxX;
            internal float MinY;
            internal float MaxY;

            internal float Width { get { return this.HasAny ? this.MaxX - this.MinX : 0f; } }
            internal float Height { get { return this.HasAny ? this.MaxY - this.MinY : 0f; } }

            /// <summary>
            /// The first point sets min and max to itself; later points widen them, so (2,5) then
            /// (-1,8) give X -1..2 and Y 5..8.
            /// </summary>
            internal void Encapsulate(Vector3 point)
            {
                if (!this.HasAny)
                {
                    this.HasAny = true;
                    this.MinX = this.MaxX = point.x;
                    this.MinY = this.MaxY = point.y;
                    return;
                }

                this.MinX = Mathf.Min(this.MinX, point.x);
                this.MaxX = Mathf.Max(this.MaxX, point.x);
                this.MinY = Mathf.Min(this.MinY, point.y);
                this.MaxY = Mathf.Max(this.MaxY, point.y);
            }

            /// <summary>
            /// Adds the other bounds through two opposite corners; empty bounds are ignored.
            /// </summary>
            internal void Encapsulate(LocalRectBounds other)
            {
                if (!other.HasAny)
                {
                    return;
                }

                this.Encapsulate(new Vector3(other.MinX, other.MinY, 0f));
                this.Encapsulate(new Vector3(other.MaxX, other.MaxY, 0f));
            }

            /// <summary>
            /// Inclusive test with padding added on every side; empty bounds never overlap. For
            /// example X 0..10 against 12..20 with padding 2 overlaps, since 10 ≥ 12 − 2, given the
            /// Y spans also meet.
            /// </summary>
            internal bool Overlaps(LocalRectBounds other, float padding)
            {
                if (!this.HasAny || !other.HasAny)
                {
                    return false;
                }

                return this.MaxX >= other.MinX - padding
                    && this.MinX <= other.MaxX + padding
                    && this.MaxY >= other.MinY - padding
                    && this.MinY <= other.MaxY + padding;
            }
        }

        /// <summary>
        /// Ties one value text to its box and its cell visual.
        /// </summary>
        private readonly struct AnimatedAmount
        {
            internal readonly TextMeshProUGUI Text;
            internal readonly ContractPerformanceReportBox Box;
            internal readonly ReportCellVisual Visual;

            internal AnimatedAmount(TextMeshProUGUI text, ContractPerformanceReportBox box, ReportCellVisual visual)
            {
                this.Text = text;
                this.Box = box;
                this.Visual = visual;
            }
        }

        /// <summary>
        /// Rect, Fill, Borders, Sweep and the optional DirectionArrow are fixed at construction;
        /// only TextRoot can be set later.
        /// </summary>
        private sealed class ReportCellVisual
        {
            internal readonly RectTransform Rect;
            internal readonly Image Fill;
            internal readonly List<Image> Borders;
            internal readonly Image Sweep;
            internal readonly GameObject DirectionArrow;
            internal GameObject TextRoot;

            internal ReportCellVisual(RectTransform rect, Image fill, List<Image> borders, Image sweep, GameObject directionArrow = null)
            {
                this.Rect = rect;
                this.Fill = fill;
                this.Borders = borders;
                this.Sweep = sweep;
                this.DirectionArrow = directionArrow;
            }
        }

        private sealed partial class LegacyReportCells : IPerformanceReportCells
        {
            private readonly List<AnimatedAmount> _amounts;
            private readonly TextMeshProUGUI[] _footers;

            internal LegacyReportCells(List<AnimatedAmount> amounts, TextMeshProUGUI[] footers)
            {
                this._amounts = amounts;
                this._footers = footers;
            }

            /// <summary>
            /// Zero when no amount list was given.
            /// </summary>
            public int Count
            {
                get { return this._amounts == null ? 0 : this._amounts.Count; }
            }

            /// <summary>
            /// Indexes the list directly, so the index must be below Count.
            /// </summary>
            public ContractPerformanceReportBox Box(int index)
            {
                return this._amounts[index].Box;
            }

            /// <summary>
            /// This cell set needs no setup before a run.
            /// </summary>
            public void Begin()
            {
            }

            /// <summary>
            /// A null value or a missing text leaves the current text as it is.
            /// </summary>
            public void Prepare(int index, string value)
            {
                AnimatedAmount amount = this._amounts[index];
                if (amount.Text != null && value != null)
                {
                    amount.Text.text = value;
                }
            }
        }
    }
}
