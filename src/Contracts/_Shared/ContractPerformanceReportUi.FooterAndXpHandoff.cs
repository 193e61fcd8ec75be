/*
 * Builds the footer lines and text cells of the contract performance report, then manages the
 * handoff from the closed report to the vanilla level-up (XP) box running on the endgame stats
 * animator. BeginPerformanceReportDelay opens the XpHandoff hold and hides round-end HUD chrome.
 * CancelPerformanceReportDelay closes it and starts a coroutine that steps through the ReShow,
 * Hold and Window phases once per frame. When the window ends, fails or throws, HandBackXpWindow
 * gives back the animator speed, pushes the Days Left delay forward and holds chrome briefly.
 * Shared static state covers a run counter that retires stale coroutines, real-time deadlines for
 * the Days Left popup and chrome suppression, and throttled caches for the level box and token
 * strips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Experience.Fonts;

namespace TelviVia.Contracts._Shared
{
    internal static partial class ContractPerformanceReportUi
    {
        /// <summary>
        /// Makes one hidden text per non-blank footer line, anchored along the bottom edge of the
        /// row. The result can be shorter than footerLines because blank entries are skipped, and
        /// ShowFooterTexts later turns the texts on.
        /// </summary>
        private static TextMeshProUGUI[] CreateReportFooter(
            RectTransform row,
            TextMeshProUGUI template,
            string[] footerLines
        )
        {
            // Any missing input gives an empty array, never null, so callers can loop without a
            // null check.
            if (row == null || template == null || footerLines == null || footerLines.Length == 0)
            {
                return Array.Empty<TextMeshProUGUI>();
            }

            var footers = new List<TextMeshProUGUI>(footerLines.Length);
            for (var i = 0; i < footerLines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(footerLines[i]))
                {
                    continue;
                }

                var footer = CreateText(
                    row,
                    template,
                    FooterTextName,
                    footerLines[i],
                    0f,
                    0f,
                    1f,
                    0f,
                    14f,
                    TextAlignmentOptions.Center
                );

                // The offsets come from the source index i, not from the number of footers created
                // so far. A skipped blank line therefore still takes up its slot in the layout.
                PerformanceReportCellLayout.FooterLineOffsets(
                    i,
                    15f,
                    1f,
                    out var offsetMin,
                    out var offsetMax
                );
                var footerRect = footer.rectTransform;
                // A top-centre pivot lets the line hang down from the vertical offsets just
                // computed.
                footerRect.pivot = new Vector2(0.5f, 1f);
                footerRect.offsetMin = new Vector2(0f, offsetMin);
                footerRect.offsetMax = new Vector2(0f, offsetMax);
                footer.color = CellChromeColor;
                // Footers start inactive so they appear only once the amounts have settled.
                footer.gameObject.SetActive(false);
                footers.Add(footer);
            }

            return footers.ToArray();
        }

        /// <summary>
        /// Counts raw footer lines, blanks included, so this can be larger than the number of texts
        /// CreateReportFooter builds.
        /// </summary>
        private static int FooterLineCount(ContractPerformanceReportData report)
        {
            return report?.FooterLines == null ? 0 : report.FooterLines.Length;
        }

        private static string SanitizeObjectNameFragment(string value)
        {
            // Null or empty gives "Cell". Otherwise only spaces are removed: "Final Quota" becomes
            // "FinalQuota", while other whitespace is kept.
            return string.IsNullOrEmpty(value) ? "Cell" : value.Replace(" ", string.Empty);
        }

        private static void GetCompactCategoryAnchors(
            RectTransform row,
            int index,
            IReadOnlyList<ContractPerformanceReportBox> boxes,
            out Vector2 anchorMin,
            out Vector2 anchorMax
        )
        {
            // When the row is missing, a 1 by 1 size is used, and a null box list counts as zero
            // boxes. The solved edges are copied straight into anchors, so they act as fractions
            // of the row.
            var rect = PerformanceReportCellLayout.Solve(
                ReportLayout.CellLayout,
                row != null ? row.rect.width : 1f,
                row != null ? row.rect.height : 1f,
                boxes != null ? boxes.Count : 0,
                index
            );
            anchorMin = new Vector2(rect.MinX, rect.MinY);
            anchorMax = new Vector2(rect.MaxX, rect.MaxY);
        }


        /// <summary>
        /// Creates a text object that fills the given anchor box exactly. Auto-sizing can shrink
        /// the text from fontSize down to 11, and text that still doesn't fit on its single line is
        /// cut with an ellipsis. The template is dereferenced here and in ApplyReportFont, so it
        /// must not be null.
        /// </summary>
        private static TextMeshProUGUI CreateText(
            RectTransform parent,
            TextMeshProUGUI template,
            string name,
            string value,
            float minX,
            float minY,
            float maxX,
            float maxY,
            float fontSize,
            TextAlignmentOptions alignment,
            bool autoSize = true
        )
        {
            var go = new GameObject(name);
            // Passing false keeps local values, so the anchors below are measured against the
            // parent and not against the new object's world position.
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(minX, minY);
            rect.anchorMax = new Vector2(maxX, maxY);
            // Zero offsets make the rect match its anchor box with no margin.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var text = go.AddComponent<TextMeshProUGUI>();
            text.text = value ?? string.Empty;
            ApplyReportFont(text, template);
            text.fontStyle = FontStyles.Normal;
            text.fontSize = fontSize;
            text.enableAutoSizing = autoSize;
            text.fontSizeMin = 11f;
            text.fontSizeMax = fontSize;
            text.alignment = alignment;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Report text is display only, so it takes no pointer raycasts and can't block clicks
            // meant for other UI.
            text.raycastTarget = false;
            text.color = NeutralColor;
            text.characterSpacing = template.characterSpacing;
            return text;
        }

        private static void ApplyReportFont(TextMeshProUGUI text, TextMeshProUGUI template)
        {
            // Prefer the HUD 3270 font; otherwise copy the template's font and material.
            if (VanillaFonts.TryGetHud3270Sdf(out var hud3270) && hud3270 != null && template.font != hud3270)
            {
                // Returning here skips copying the template's material, which belongs to the
                // template's own font atlas.
                text.font = hud3270;
                return;
            }

            text.font = template.font;
            if (template.fontSharedMaterial != null)
            {
                text.fontSharedMaterial = template.fontSharedMaterial;
            }
        }

        /// <summary>
        /// Opens, or reopens, the report hold that keeps XP and token presentation waiting, using
        /// real time so that timeScale has no effect. Calling it while already open is allowed; the
        /// log records alreadyOpen=true in that case.
        /// </summary>
        internal static void BeginPerformanceReportDelay(
            HUDManager hud,
            string reason,
            string pendingDescription
        )
        {
            // Read before OpenReport so the log shows the state as it was before this call.
            var wasOpen = XpHandoff.ReportOpen;
            XpHandoff.OpenReport(Time.realtimeSinceStartup);

            SuppressControlTipLinesForReport(hud, suppress: true);
            var opened =
                $"[MoonContracts.ReportDiag] Opened the performance report XP/token hold: "
                + $"reason='{reason ?? "unspecified"}', alreadyOpen={wasOpen}, "
                + $"pending={pendingDescription ?? "<none>"}, "
                + $"{XpHandoff.FormatForLog()}.";
            ContractsBootstrap.Log?.LogDebug(opened);
        }

        /// <summary>
        /// Closes the report hold and starts the XP handoff. The round-end theme override is
        /// cleared only when the given HUD is the live HUDManager.Instance.
        /// </summary>
        internal static void CancelPerformanceReportDelay(HUDManager hud, string reason)
        {
            if (ReferenceEquals(hud, HUDManager.Instance))
            {
                RoundEndTheme.ClearReportOverride();
            }

            var wasOpen = XpHandoff.ReportOpen;
            // CloseReport must run before StartXpHandoff, because StartXpHandoff returns at once
            // while ReportOpen is still true.
            XpHandoff.CloseReport(Time.realtimeSinceStartup);
            StartXpHandoff(hud);

            RestoreControlTipLinesAfterReportClose(hud);
            // Logs only when a report was actually open, so repeated cancels stay quiet.
            if (wasOpen)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Cancelled performance report XP/token delay: "
                        + $"reason='{reason ?? "unspecified"}', {XpHandoff.FormatForLog()}."
                );
            }
        }

        /// <summary>
        /// Reads the configured report speed, using DefaultReportSpeed when no setting exists, and
        /// clamps it. It then asks EndgameStatsSpeed to hold the endgame animator at that speed and
        /// returns the report sequence enumerator for the caller to run. Any speed held here is
        /// given back later through ReleaseEndgameStatsSpeed.
        /// </summary>
        private static IEnumerator AnimateQuotaNumbers(
            HUDManager hud,
            IPerformanceReportCells cells,
            int visibleBoxCount,
            bool preview
        )
        {
            var reportSpeed = ClampReportSpeed(
                ContractsBootstrap.ReportSpeed?.Value ?? DefaultReportSpeed
            );

            // A true result means the hold took effect; writerSpeed is the value found on the
            // animator and is only logged.
            if (EndgameStatsSpeed.Hold(
                    hud != null ? hud.endgameStatsAnimator : null,
                    reportSpeed,
                    out var writerSpeed
                ))
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts] Endgame stats animator held at speed {reportSpeed:0.00}, found {writerSpeed:0.00}."
                );
            }

            return RunReportSequence(
                new ReportSequenceHost(hud, cells, visibleBoxCount, preview, reportSpeed),
                cells,
                preview,
                new StockPlayerRows(hud.statsUIElements)
            );
        }

        /// <summary>
        /// Jumps every animated amount straight to its settled state: shown, fully opaque, no
        /// longer highlighted, with its final text. Footers are revealed at the end.
        /// </summary>
        private static void ShowSettledAmounts(
            List<AnimatedAmount> amounts,
            TextMeshProUGUI[] footers
        )
        {
            for (var i = 0; i < amounts.Count; i++)
            {
                var animated = amounts[i];
                SetCellVisible(animated.Visual, true);
                ApplyCellAlpha(animated.Visual, 1f);
                SetCellActive(animated.Visual, false);
                if (animated.Text != null)
                {
                    animated.Text.text = FormatFinalAmount(animated.Box);
                }

                if (animated.Box != null)
                {
                    // The direction arrow shows only for a final-quota box that has a start amount
                    // different from its amount. For example, a start of 300 and an amount of 450
                    // shows it, while 450 and 450 does not.
                    SetFinalQuotaDirectionArrowActive(
                        animated.Visual,
                        animated.Box,
                        animated.Box.IsFinalQuota
                            && animated.Box.HasStartAmount
                            && animated.Box.Amount != animated.Box.StartAmount
                    );
                }
            }

            ShowFooterTexts(footers);
        }

        /// <summary>
        /// A null array or null entries are skipped; each remaining footer is simply activated.
        /// </summary>
        private static void ShowFooterTexts(TextMeshProUGUI[] footers)
        {
            if (footers == null)
            {
                return;
            }

            for (var i = 0; i < footers.Length; i++)
            {
                if (footers[i] != null)
                {
                    footers[i].gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Counts the cells whose box passes ShouldAnimateNumeric, out of all cells.Count cells.
        /// </summary>
        private static int CountAnimatedReportValueCells(IPerformanceReportCells cells)
        {
            var count = 0;
            for (var i = 0; i < cells.Count; i++)
            {
                if (ShouldAnimateNumeric(cells.Box(i)))
                {
                    count++;
                }
            }

            return count;
        }

        internal static void NoteEndgameStatsTrigger(string name)
        {
            // Ordinal comparison, so only exact, case-matching trigger names mark the epoch, and
            // the mark is the current frame number.
            if (
                string.Equals(name, VanillaEndgameStatsDisplayTriggerName, StringComparison.Ordinal)
                || string.Equals(
                    name,
                    VanillaEndgameStatsDisplayChallengeTriggerName,
                    StringComparison.Ordinal
                )
            )
            {
                EndgameStatsEpoch.NoteTrigger(Time.frameCount);
            }
        }

        /// <summary>
        /// Starts a new epoch first, then brings back any stock rows hidden earlier.
        /// </summary>
        internal static void BeginEndgameStatsEpoch()
        {
            EndgameStatsEpoch.BeginEpoch();
            ShowHiddenStockRows();
        }

        /// <summary>
        /// Reactivates every hidden row that still exists and then empties the list, so each row is
        /// restored only once. Destroyed rows compare equal to null and are skipped.
        /// </summary>
        private static void ShowHiddenStockRows()
        {
            for (var i = 0; i < HiddenStockRowObjects.Count; i++)
            {
                if (HiddenStockRowObjects[i] != null)
                {
                    HiddenStockRowObjects[i].SetActive(true);
                }
            }

            HiddenStockRowObjects.Clear();
        }

        /// <summary>
        /// Combines the current frame, whether an endgame animator exists, and the clip's elapsed
        /// seconds if they can be read, into one reading from EndgameStatsEpoch.
        /// </summary>
        private static EndgameStatsReading ReadEndgameStatsForReport(HUDManager hud)
        {
            var clipSeconds_found = TryGetEndgameStatsClipSeconds(hud, out var clipSeconds);
            return EndgameStatsEpoch.Read(
                Time.frameCount,
                hud != null && hud.endgameStatsAnimator != null,
                clipSeconds_found,
                clipSeconds
            );
        }

        /// <summary>
        /// Fails with zero seconds when the animator is missing, inactive or in a transition on
        /// layer 0, since during a transition the current state info does not settle which clip is
        /// showing. Otherwise the seconds come from the state's normalized time, length and the
        /// animator's speed, and only while the stats state is current.
        /// </summary>
        private static bool TryGetEndgameStatsClipSeconds(HUDManager hud, out float seconds)
        {
            seconds = 0f;
            var animator = hud != null ? hud.endgameStatsAnimator : null;
            if (
                animator == null
                || !animator.isActiveAndEnabled
                || animator.IsInTransition(0)
            )
            {
                return false;
            }

            var state = animator.GetCurrentAnimatorStateInfo(0);
            return IsEndgameStatsState(state)
                && TryStockClipSeconds(state.normalizedTime, state.length, animator.speed, out seconds);
        }

        /// <summary>
        /// The popup waits while the handoff owns the screen or until the real-time deadline set
        /// after the XP window.
        /// </summary>
        internal static bool ShouldDelayDaysLeftPopup()
        {
            return XpHandoff.OwnsScreen || Time.realtimeSinceStartup < _delayDaysLeftUntilRealtime;
        }

        /// <summary>
        /// Adds conditions tied to the HUD: the XP meter still animating, the fines panel playing
        /// after a deferred penalty fired, or the vanilla new-quota display running.
        /// </summary>
        internal static bool ShouldDelayDaysLeftPopup(HUDManager hud)
        {
            return ShouldDelayDaysLeftPopup()
                || IsXpMeterAnimating(hud)
                || (XpHandoff.FiredDeferredPenalty && IsFinesPanelPlaying(hud))
                || (hud != null && hud.displayingNewQuota);
        }

        /// <summary>
        /// The hud argument is not used; the answer depends only on XpHandoff.HoldsPresentation.
        /// </summary>
        internal static bool ShouldHoldXpPresentation(HUDManager hud)
        {
            return XpHandoff.HoldsPresentation;
        }

        /// <summary>
        /// Starts the handoff only after the report has closed and while the presentation is still
        /// held; otherwise nothing happens. Plugin.CoroutineHost runs the coroutine, with the HUD
        /// as a fallback. With neither, the hold is released at once so the XP window is not left
        /// suppressed.
        /// </summary>
        private static void StartXpHandoff(HUDManager hud)
        {
            if (XpHandoff.ReportOpen || !XpHandoff.HoldsPresentation)
            {
                return;
            }

            MonoBehaviour locator = Plugin.CoroutineHost;
            if (locator == null)
            {
                locator = hud;
            }

            if (locator == null)
            {
                // No object to run the handoff — release rather than leave the XP window suppressed.
                if (XpHandoff.ReleaseWithoutWindow(
                        "no coroutine host for the level box re-show",
                        Time.realtimeSinceStartup
                    ))
                {
                    HandBackXpWindow(hud);
                }
                return;
            }

            // Each start increments the run number. A coroutine from an earlier run sees a
            // mismatch in StepXpHandoff and stops.
            var run = ++_xpHandoffRun;
            locator.StartCoroutine(RunXpHandoff(hud, run));
        }

        /// <summary>
        /// Runs one step per frame until StepXpHandoff returns false.
        /// </summary>
        private static IEnumerator RunXpHandoff(HUDManager hud, int run)
        {
            var phase = XpHandoffPhase.ReShow;
            while (StepXpHandoff(hud, run, ref phase))
            {
                yield return null;
            }
        }

        /// <summary>
        /// One frame of the handoff. Phases fall through within the same call: a successful ReShow
        /// goes straight into Hold, and a finished Hold goes straight into Window. It returns true
        /// to run again next frame and false once the handoff is finished. Every exit that releases
        /// the hold calls HandBackXpWindow only when the release call reports that it did the
        /// releasing.
        /// </summary>
        private static bool StepXpHandoff(HUDManager hud, int run, ref XpHandoffPhase phase)
        {
            try
            {
                if (phase == XpHandoffPhase.ReShow)
                {
                    // The re-show fails when the HUD is gone or the stats clip is no longer
                    // playing. The level box then never gets a window and the hold is released.
                    if (!ReShowLevelUpBox(hud, out var cannotShowReason))
                    {
                        if (XpHandoff.ReleaseWithoutWindow(
                                cannotShowReason,
                                Time.realtimeSinceStartup
                            ))
                        {
                            HandBackXpWindow(hud);
                        }
                        return false;
                    }

                    phase = XpHandoffPhase.Hold;
                }

                if (phase == XpHandoffPhase.Hold)
                {
                    // Waiting is done only by the current run, while presentation is still held
                    // and the report is closed. Otherwise the phase moves straight on and the
                    // Window check below decides whether anything remains to do.
                    if (run == _xpHandoffRun && XpHandoff.HoldsPresentation && !XpHandoff.ReportOpen)
                    {
                        var now = Time.realtimeSinceStartup;
                        if (hud == null)
                        {
                            if (XpHandoff.ReleaseWithoutWindow("hud destroyed", now))
                            {
                                HandBackXpWindow(hud);
                            }
                            return false;
                        }

                        // Chrome suppression is renewed every frame for a short tolerance, so it
                        // lapses soon after this loop stops.
                        HoldRoundEndHudChrome(hud, LateBeatToleranceSeconds);

                        // While Tick returns false, the loop keeps waiting as long as the stats
                        // clip plays. If the clip has ended, the box will never show, so the hold
                        // is released with the clip's reason.
                        if (!XpHandoff.Tick(IsXpPopupVisible(hud), now))
                        {
                            if (!IsEndgameStatsClipPlaying(hud, out var whileHolding))
                            {
                                if (XpHandoff.ReleaseWithoutWindow(
                                        "level box never became visible; " + whileHolding,
                                        now
                                    ))
                                {
                                    HandBackXpWindow(hud);
                                }
                                return false;
                            }
                            return true;
                        }

                        // Max means an existing later deadline is never shortened. For example,
                        // with a deadline already at now+5 and a buffer of 2, it stays at now+5.
                        _delayDaysLeftUntilRealtime = Mathf.Max(
                            _delayDaysLeftUntilRealtime,
                            now + PostXpDaysLeftBufferSeconds
                        );
                    }

                    phase = XpHandoffPhase.Window;
                }

                // A newer run, losing screen ownership, or presentation still being held ends this
                // coroutine without handing back.
                if (run != _xpHandoffRun || !XpHandoff.OwnsScreen || XpHandoff.HoldsPresentation)
                {
                    return false;
                }

                string endedReason = null;
                if (hud == null)
                {
                    endedReason = "hud destroyed";
                }
                else
                {
                    if (!IsEndgameStatsClipPlaying(hud, out var clipEndedReason))
                    {
                        endedReason = clipEndedReason;
                    }
                }

                // The window lasts as long as the stats clip plays. It ends when the HUD is gone
                // or the clip has stopped or left the stats state.
                if (endedReason != null)
                {
                    // The clip finished or the hud went away while the level box was still displaying — hand back rather than hold forever.
                    if (XpHandoff.FinishWindow(endedReason, Time.realtimeSinceStartup))
                    {
                        HandBackXpWindow(hud);
                    }
                    return false;
                }

                HoldRoundEndHudChrome(hud, LateBeatToleranceSeconds);
                return true;
            }
            catch (Exception ex)
            {
                // An exception escaping the coroutine would leave the XP window suppressed and the
                // Days Left hold in force. Release whichever waiter we own and say what happened.
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.ReportDiag] XP handoff driver threw {ex.GetType().Name}: {ex.Message}; "
                        + "releasing the XP window."
                );
                var now = Time.realtimeSinceStartup;
                var handBack = false;
                // Which release applies depends on where the handoff had got to: still holding the
                // presentation, or already owning the screen in the window.
                if (XpHandoff.HoldsPresentation && !XpHandoff.ReportOpen)
                {
                    handBack = XpHandoff.ReleaseWithoutWindow(
                        "handoff driver threw " + ex.GetType().Name,
                        now
                    );
                }
                else if (XpHandoff.OwnsScreen && !XpHandoff.HoldsPresentation)
                {
                    handBack = XpHandoff.FinishWindow(
                        "handoff driver threw " + ex.GetType().Name,
                        now
                    );
                }

                if (handBack)
                {
                    HandBackXpWindow(hud);
                }
                return false;
            }
        }

        /// <summary>
        /// Restores the XP HUD elements and activates the level-up hierarchy before checking the
        /// clip. The box is therefore activated even when attaching then fails.
        /// </summary>
        private static bool ReShowLevelUpBox(HUDManager hud, out string cannotShowReason)
        {
            if (hud == null)
            {
                cannotShowReason = "hud destroyed before the level box re-show";
                return false;
            }

            RestoreXpHudElementsBeforeReplay(hud);
            SetLevelUpHierarchyActive(hud);
            return AttachToEndgameStatsClip(hud, out cannotShowReason);
        }

        // The level box has had its display window — let everything held for it come back.
        private static void HandBackXpWindow(HUDManager hud)
        {
            // Set to true only when this call actually released the held animator speed.
            // HoldChromeWhileDaysLeftQueued uses it, so the queued Days Left chrome hold follows a
            // real release.
            _holdChromeForQueuedDaysLeft = ReleaseEndgameStatsSpeed("XP window handed back");
            _delayDaysLeftUntilRealtime = Mathf.Max(
                _delayDaysLeftUntilRealtime,
                Time.realtimeSinceStartup + PostXpDaysLeftBufferSeconds
            );
            // Chrome stays hidden a little after the window closes, so it does not flash back
            // between the XP box and the Days Left popup.
            HoldRoundEndHudChrome(hud, XpWindowCloseChromeHoldSeconds);
            RestoreControlTipLinesAfterReportClose(hud);
            RoundEndTheme.EndXp();
        }

        // Give the endgame-stats animator back. Returns true when the window was ours and this call released it.
        internal static bool ReleaseEndgameStatsSpeed(string reason)
        {
            // Returns false with no log when no speed hold was held, which makes repeated calls
            // harmless.
            if (!EndgameStatsSpeed.Release(out var wroteSpeed))
            {
                return false;
            }

            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts] Endgame stats animator released ({reason}): "
                    + (
                        wroteSpeed
                            ? "speed given back."
                            : "left as found (another writer or animator gone)."
                    )
            );
            return true;
        }

        // Whether the endgame-stats animator is still running its stats clip. Reports the reason it has stopped.
        private static bool IsEndgameStatsClipPlaying(HUDManager hud, out string endedReason)
        {
            var animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                endedReason = "endgame animator missing or inactive";
                return false;
            }

            // Only layer 0 is checked.
            var state = animator.GetCurrentAnimatorStateInfo(0);
            if (!IsEndgameStatsState(state))
            {
                endedReason =
                    $"endgame animator left the stats state: stateHash={state.fullPathHash}, "
                    + $"normalized={state.normalizedTime:0.00}";
                return false;
            }

            // normalizedTime counts completed plays of the clip, so a value of 1 or more means the
            // clip has run through once and the window should end.
            if (state.normalizedTime >= 1f)
            {
                endedReason =
                    $"endgame stats clip finished: stateHash={state.fullPathHash}, "
                    + $"normalized={state.normalizedTime:0.00}";
                return false;
            }

            endedReason = null;
            return true;
        }

        // Whether the stats clip is currently playing the vanilla FinesUI state.
        private static bool IsFinesPanelPlaying(HUDManager hud)
        {
            var animator = hud != null ? hud.endgameStatsAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return false;
            }

            var state = animator.GetCurrentAnimatorStateInfo(0);
            // Matches the state by its short name hash and counts it only before its first
            // play-through completes.
            return state.shortNameHash == Animator.StringToHash(VanillaEndgameFinesStateName)
                && state.normalizedTime < 1f;
        }

        /// <summary>
        /// Zeroing the retry times lets the next lookup search at once instead of waiting for the
        /// throttle.
        /// </summary>
        private static void ResetRoundEndLookupCaches()
        {
            _cachedLevelUpBox = null;
            CachedUpgradeTokenStrips.Clear();
            _levelUpBoxLookupRetryAtRealtime = 0f;
            _upgradeTokenStripLookupRetryAtRealtime = 0f;
        }

        /// <summary>
        /// Restores the control tip lines in every case. The chrome hold happens only when
        /// holdChrome is set.
        /// </summary>
        internal static void HoldDaysLeftPopupSequence(HUDManager hud, bool holdChrome)
        {
            if (holdChrome)
            {
                HoldRoundEndHudChrome(hud, DaysLeftPopupHudChromeHoldSeconds);
            }
            RestoreControlTipLinesAfterReportClose(hud);
        }

        internal static void HoldChromeWhileDaysLeftQueued(HUDManager hud)
        {
            // Renews a short chrome hold only after a real animator release, and only while Days
            // Left is still delayed or the fines panel plays after a deferred penalty. Called
            // every frame, this keeps the chrome hidden until those conditions end.
            if (
                _holdChromeForQueuedDaysLeft
                && (
                    ShouldDelayDaysLeftPopup()
                    || (XpHandoff.FiredDeferredPenalty && IsFinesPanelPlaying(hud))
                )
            )
            {
                HoldRoundEndHudChrome(hud, LateBeatToleranceSeconds);
            }
        }

        /// <summary>
        /// Clears the flag so later frames stop renewing the chrome hold.
        /// </summary>
        internal static void EndChromeHoldForQueuedDaysLeft()
        {
            _holdChromeForQueuedDaysLeft = false;
        }

        /// <summary>
        /// Expects a non-null HUD; ReShowLevelUpBox checks for that before calling. Attaching
        /// succeeds only while the stats state is current and unfinished, and the logged attach
        /// point is clamped to 0 to 1.
        /// </summary>
        private static bool AttachToEndgameStatsClip(HUDManager hud, out string cannotAttachReason)
        {
            var animator = hud.endgameStatsAnimator;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                cannotAttachReason = "endgame animator missing or inactive at report close";
                return false;
            }

            var state = animator.GetCurrentAnimatorStateInfo(0);
            if (!IsEndgameStatsState(state) || state.normalizedTime >= 1f)
            {
                cannotAttachReason =
                    "endgame animator not playing the stats clip at report close: "
                    + $"stateHash={state.fullPathHash}, normalized={state.normalizedTime:0.00}";
                return false;
            }

            ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] XP handoff re-showed the level box on the running endgame clip: "
                    + $"stateHash={state.fullPathHash}, stateLength={state.length:0.00}s, "
                    + $"attachedAt={Mathf.Clamp01(state.normalizedTime):0.00}."
            );
            cannotAttachReason = null;
            return true;
        }

        private static bool IsXpMeterAnimating(HUDManager hud)
        {
            // Either the levelling sound still playing or a token strip still active counts as the
            // meter animating.
            return (hud?.LevellingAudio != null && hud.LevellingAudio.isPlaying)
                || IsUpgradeTokenStripVisible();
        }

        // Whether the level box is actually visible on screen this frame.
        private static bool IsXpPopupVisible(HUDManager hud)
        {
            var box = FindVisibleVanillaLevelUpBox(hud);
            if (box == null || box.gameObject == null || !box.gameObject.activeInHierarchy)
            {
                return false;
            }

            // Visible here requires, in order: an active box, an enabled parent canvas, canvas
            // groups above it that are not faded out, at least one enabled graphic with alpha
            // above 0.03, and a rect that overlaps the screen.
            var canvas = box.GetComponentInParent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled || !IsXpCanvasGroupPathVisible(box))
            {
                return false;
            }

            var graphics = box.GetComponentsInChildren<Graphic>(includeInactive: false);
            var hasVisibleGraphic = false;
            for (var i = 0; i < graphics.Length; i++)
            {
                var graphic = graphics[i];
                if (
                    graphic != null
                    && graphic.enabled
                    && graphic.gameObject.activeInHierarchy
                    && graphic.color.a > 0.03f
                )
                {
                    hasVisibleGraphic = true;
                    break;
                }
            }

            return hasVisibleGraphic && IsXpRectOnScreen(box, canvas);
        }

        // CanvasGroups apply to descendants, so the level box inherits alpha from the whole chain above it.
        private static bool IsXpCanvasGroupPathVisible(Transform transform)
        {
            var visibleAlpha = 1f;
            // Walks upward multiplying the alpha of active groups. Any product at or below 0.03
            // counts as hidden; for example, 0.5 × 0.05 = 0.025 returns false. A group with
            // ignoreParentGroups stops the walk once its own object's groups have been applied.
            for (var current = transform; current != null; current = current.parent)
            {
                var groups = current.GetComponents<CanvasGroup>();
                var ignoreParentGroups = false;
                for (var i = 0; i < groups.Length; i++)
                {
                    var group = groups[i];
                    if (group == null || !group.isActiveAndEnabled)
                    {
                        continue;
                    }

                    visibleAlpha *= group.alpha;
                    if (visibleAlpha <= 0.03f)
                    {
                        return false;
                    }

                    ignoreParentGroups |= group.ignoreParentGroups;
                }

                if (ignoreParentGroups)
                {
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Treats a canvas with no usable screen size as on screen. Otherwise it tests whether the
        /// screen-space bounding box of the rect's four corners overlaps the canvas's screen rect;
        /// a partial overlap or a touching edge counts.
        /// </summary>
        private static bool IsXpRectOnScreen(RectTransform rect, Canvas canvas)
        {
            var screenRect = CanvasScreenRect(canvas);
            if (screenRect.width <= 0f || screenRect.height <= 0f)
            {
                return true;
            }

            // Overlay canvases map world points to the screen with a null camera; other render
            // modes use the canvas's world camera.
            Camera camera =
                canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            rect.GetWorldCorners(XpPopupWorldCorners);
            var minX = float.PositiveInfinity;
            var minY = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var maxY = float.NegativeInfinity;
            for (var i = 0; i < XpPopupWorldCorners.Length; i++)
            {
                var screenPoint = RectTransformUtility.WorldToScreenPoint(
                    camera,
                    XpPopupWorldCorners[i]
                );
                minX = Mathf.Min(minX, screenPoint.x);
                minY = Mathf.Min(minY, screenPoint.y);
                maxX = Mathf.Max(maxX, screenPoint.x);
                maxY = Mathf.Max(maxY, screenPoint.y);
            }

            return maxX >= screenRect.xMin
                && minX <= screenRect.xMax
                && maxY >= screenRect.yMin
                && minY <= screenRect.yMax;
        }

        /// <summary>
        /// Returns the cached box as soon as it exists, without checking that it is visible. A
        /// destroyed box compares equal to null and triggers a new lookup. Lookups are throttled,
        /// so a failed search returns null until the retry time. The exact scene path is tried
        /// first, then a scan of every loaded GameObject, inactive ones included, where the first
        /// named match wins. The hud argument is not used.
        /// </summary>
        private static RectTransform FindVisibleVanillaLevelUpBox(HUDManager hud)
        {
            if (_cachedLevelUpBox != null)
            {
                return _cachedLevelUpBox;
            }

            var now = Time.realtimeSinceStartup;
            if (now < _levelUpBoxLookupRetryAtRealtime)
            {
                return null;
            }

            _levelUpBoxLookupRetryAtRealtime = now + RoundEndLookupRetrySeconds;
            var canonical = GameObject.Find(
                "/Systems/UI/Canvas/EndgameStats/LevelUp/LevelUpBox"
            );
            if (
                canonical != null
                && canonical.TryGetComponent<RectTransform>(out var canonicalRect)
            )
            {
                _cachedLevelUpBox = canonicalRect;
                return canonicalRect;
            }

            // FindObjectsOfTypeAll also returns objects that are not in a loaded scene, so this
            // fallback can match any loaded object with that name.
            var roots = Resources.FindObjectsOfTypeAll<GameObject>();
            for (var rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                var candidate = roots[rootIndex];
                if (candidate == null || candidate.name != "LevelUpBox")
                {
                    continue;
                }

                if (!candidate.TryGetComponent<RectTransform>(out var candidateRect))
                {
                    continue;
                }

                _cachedLevelUpBox = candidateRect;
                return candidateRect;
            }

            return null;
        }

        /// <summary>
        /// Falls back to the panel that holds the level meter, text and XP counter when no level
        /// box can be found.
        /// </summary>
        private static RectTransform FindVanillaLevelUpBox(HUDManager hud)
        {
            var levelUpBox = FindVisibleVanillaLevelUpBox(hud);
            if (levelUpBox != null)
            {
                return levelUpBox;
            }

            // Fall back to the rank panel that holds the level meter, text and XP counter.
            var rankPanel = FindCommonRankPanelRoot(hud);
            if (rankPanel != null)
            {
                return rankPanel;
            }

            return null;
        }

        private static RectTransform FindCommonRankPanelRoot(HUDManager hud)
        {
            var meter = hud != null ? hud.playerLevelMeter : null;
            if (meter == null)
            {
                return null;
            }

            // Starts at the meter itself and climbs until it reaches a parent that is not a
            // RectTransform. The nearest rect that encloses all three HUD parts wins; a missing
            // text or counter makes the result null.
            for (var current = meter.rectTransform; current != null; current = current.parent as RectTransform)
            {
                if (
                    current is RectTransform panel
                    && ContainsTransform(panel, meter)
                    && ContainsTransform(panel, hud.playerLevelText)
                    && ContainsTransform(panel, hud.playerLevelXPCounter)
                )
                {
                    return panel;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts the root itself as containing, so a component sitting on the root matches.
        /// </summary>
        private static bool ContainsTransform(Transform root, Component child)
        {
            if (root == null || child == null)
            {
                return false;
            }

            var transform = child.transform;
            return transform == root || transform.IsChildOf(root);
        }

        private static bool IsUpgradeTokenStripVisible()
        {
            // Walks backwards so that removing dead entries does not skip the next one. Any cached
            // strip that is active ends the search with true.
            for (var i = CachedUpgradeTokenStrips.Count - 1; i >= 0; i--)
            {
                var cached = CachedUpgradeTokenStrips[i];
                if (cached == null || cached.gameObject == null)
                {
                    CachedUpgradeTokenStrips.RemoveAt(i);
                    continue;
                }

                if (cached.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            // Between throttled rescans, no active cached strip means false.
            var now = Time.realtimeSinceStartup;
            if (now < _upgradeTokenStripLookupRetryAtRealtime)
            {
                return false;
            }

            // A full rescan rebuilds the cache from every RectTransform with a matching name and
            // reports whether any of them is active.
            _upgradeTokenStripLookupRetryAtRealtime = now + RoundEndLookupRetrySeconds;
            CachedUpgradeTokenStrips.Clear();
            var result = false;
            var objects = Resources.FindObjectsOfTypeAll<RectTransform>();
            for (var i = 0; i < objects.Length; i++)
            {
                var candidate = objects[i];
                if (candidate == null || candidate.gameObject == null)
                {
                    continue;
                }

                if (!IsUpgradeTokenStripName(candidate.name))
                {
                    continue;
                }

                CachedUpgradeTokenStrips.Add(candidate);

                result |= candidate.gameObject.activeInHierarchy;
            }

            return result;
        }

        /// <summary>
        /// Exact, case-sensitive name match against three strip names.
        /// </summary>
        private static bool IsUpgradeTokenStripName(string name)
        {
            return string.Equals(
                    name,
                    "ZENRIRIX_TokensGrantedExtension",
                    StringComparison.Ordinal
                )
                || string.Equals(
                    name,
                    "ZENRIRIX_MarksGrantedStrip",
                    StringComparison.Ordinal
                )
                || string.Equals(
                    name,
                    "ZENRIRIX_MarksGrantedExtension",
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// False restores the suppressed control tips; true makes sure round-end chrome is hidden.
        /// </summary>
        private static void SuppressControlTipLinesForReport(HUDManager hud, bool suppress)
        {
            if (!suppress)
            {
                RestoreSuppressedControlTipLines();
                return;
            }

            EnsureRoundEndHudChromeSuppressed(hud);
        }

        /// <summary>
        /// Only ever extends the suppression deadline, and negative seconds count as zero. With a
        /// deadline at now+1, seconds of 3 moves it to now+3, while 0.5 leaves it at now+1.
        /// </summary>
        internal static void HoldRoundEndHudChrome(HUDManager hud, float seconds)
        {
            _suppressRoundEndHudChromeUntilRealtime = Mathf.Max(
                _suppressRoundEndHudChromeUntilRealtime,
                Time.realtimeSinceStartup + Mathf.Max(0f, seconds)
            );
            EnsureRoundEndHudChromeSuppressed(hud);
        }

        private static bool ShouldSuppressRoundEndHudChrome()
        {
            // Chrome stays suppressed while the handoff owns the screen or until the real-time
            // deadline.
            return XpHandoff.OwnsScreen
                || Time.realtimeSinceStartup < _suppressRoundEndHudChromeUntilRealtime;
        }

        /// <summary>
        /// Hides the chrome objects on every call. If a tooltip restore is already running, it is
        /// left alone; otherwise the stored restore coroutine reference is dropped and the
        /// keep-alive is started.
        /// </summary>
        private static void EnsureRoundEndHudChromeSuppressed(HUDManager hud)
        {
            SuppressRoundEndHudChromeObjects(hud);

            if (_tooltipRestoreRunning)
            {
                return;
            }

            _tooltipRestoreCoroutine = null;
            StartRoundEndHudChromeKeepAlive(hud);
        }
    }
}
