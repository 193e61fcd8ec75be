/*
 * Hides the vanilla HUD chrome while the round-end performance report is shown, keeps it hidden
 * frame by frame, and hands it back either after a short delay or all at once; it also styles
 * report cells and finds the vanilla report's title, canvas, content root and text template.
 * StartRoundEndHudChromeKeepAlive runs a coroutine that loops while
 * ShouldSuppressRoundEndHudChrome holds, re-claiming HUD elements, canvas groups and control-tip
 * objects through ReportHudHold, then releases them all. ForceRestoreRoundEndHudSuppression resets
 * the XP handoff, stops that coroutine and has ReportHudHold restore everything immediately. The
 * static fields _tooltipRestoreRunning and _tooltipRestoreCoroutine track whether the loop is
 * live, and the coroutine's finally block clears both. The lookup helpers walk up from the title
 * text and the vanilla quota and grade figures, and the Describe helpers build transform paths for
 * diagnostic logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UITheme = TelviVia.Experience.UITheme;
using TelviVia.Bootstrap;
using GameNetcodeStuff;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TelviVia.Contracts._Shared
{
    internal static partial class ContractPerformanceReportUi
    {
        /// <summary>
        /// Starts the keep-alive loop on the plugin's shared coroutine host, or on the HUD itself
        /// if there is none. With neither host nothing starts and both tracking fields keep their
        /// previous values.
        /// </summary>
        private static void StartRoundEndHudChromeKeepAlive(HUDManager hud)
        {
            MonoBehaviour coroutineHost = Plugin.CoroutineHost;
            if (coroutineHost == null)
            {
                coroutineHost = hud;
            }
            if (coroutineHost == null)
            {
                return;
            }

            // Raised before StartCoroutine because Unity runs the body up to its first yield
            // inside that call. Every path through the body yields at least once, so the finally
            // block cannot run before the handle below is stored.
            _tooltipRestoreRunning = true;
            _tooltipRestoreCoroutine = coroutineHost.StartCoroutine(MaintainSuppressedRoundEndHudChrome());
        }

        /// <summary>
        /// Re-applies suppression once per frame for as long as it is wanted, then waits briefly
        /// and releases the held chrome. The HUDManager is fetched fresh each frame rather than
        /// captured, so a replaced HUD instance is picked up.
        /// </summary>
        private static IEnumerator MaintainSuppressedRoundEndHudChrome()
        {
            try
            {
                // A negative value means the HUD was present on the previous frame; otherwise it
                // holds the real time at which it first went missing.
                float hudMissingSince = -1f;
                while (ShouldSuppressRoundEndHudChrome())
                {
                    HUDManager hud = HUDManager.Instance;
                    if (hud == null)
                    {
                        // A destroyed HUD would otherwise keep the chrome
                        // suppressed forever; give up and force-restore it.
                        if (hudMissingSince < 0f)
                        {
                            // The first frame without a HUD only records the time. The loop gives
                            // up once the absence lasts longer than
                            // HudMissingKeepAliveGiveUpSeconds without a break.
                            hudMissingSince = Time.realtimeSinceStartup;
                        }
                        else if (Time.realtimeSinceStartup - hudMissingSince > HudMissingKeepAliveGiveUpSeconds)
                        {
                            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ReportDiag] Round-end HUD keep-alive gave up: no HUDManager for {2f:0.#}s; force-restoring suppressed chrome.");
                            // Cleared before the force-restore so that
                            // ForceRestoreRoundEndHudSuppression does not try to StopCoroutine on
                            // this coroutine while it is still executing.
                            _tooltipRestoreCoroutine = null;
                            ForceRestoreRoundEndHudSuppression("keep-alive lost HUDManager");
                            yield break;
                        }
                        yield return null;
                        continue;
                    }

                    // A HUD that comes back resets the timer, so a brief gap never adds up toward
                    // the give-up limit.
                    hudMissingSince = -1f;
                    SuppressRoundEndHudChromeObjects(hud);
                    yield return null;
                }

                // The grace period uses real time, so it still elapses while Time.timeScale is
                // zero. Chrome is released only if suppression was not requested again during the
                // wait.
                yield return new WaitForSecondsRealtime(0.15f);
                if (!ShouldSuppressRoundEndHudChrome())
                {
                    RestoreSuppressedControlTipLines();
                }
            }
            finally
            {
                // Runs on normal completion and on the give-up path's yield break, so the running
                // flag never stays set after the body has finished.
                _tooltipRestoreCoroutine = null;
                _tooltipRestoreRunning = false;
            }
        }

        /// <summary>
        /// Drops every round-end hold at once: it ends the endgame stats speed-up, clears the
        /// queued-days-left hold, resets the XP handoff, stops the keep-alive loop and lands any
        /// pending fades through ReportHudHold.ForceRestore.
        /// </summary>
        internal static void ForceRestoreRoundEndHudSuppression(string reason)
        {
            ReleaseEndgameStatsSpeed(reason);
            _holdChromeForQueuedDaysLeft = false;

            int groupCount = ReportHudHold.GroupCount;
            int objectCount = ReportHudHold.ObjectCount;
            // The XP window counts as owning the screen either through XpHandoff or while the
            // real-time suppression deadline has not yet passed.
            bool xpWindowOwnsScreen = XpHandoff.OwnsScreen || Time.realtimeSinceStartup < _suppressRoundEndHudChromeUntilRealtime;
            // Returns without logging only when nothing is held, faded, timed or running. This
            // lets the method be called freely without producing a warning each time.
            if (groupCount == 0 && objectCount == 0 && !xpWindowOwnsScreen && !ReportHudHold.HasFadesIn && _tooltipRestoreCoroutine == null && !_tooltipRestoreRunning)
            {
                return;
            }

            // These values are captured before XpHandoff.Reset so that the warning below reports
            // the state as it was before the restore.
            bool reportWasOpen = XpHandoff.ReportOpen;
            bool xpHoldActive = XpHandoff.HoldsPresentation;
            bool xpWindowWasOwning = XpHandoff.OwnsScreen;
            XpHandoff.Reset(reason);
            // Zeroing the deadline ends the timed window at once, which also makes
            // ShouldSuppressPlayerInfoDuringRoundEndHudChrome false unless the report is open.
            _suppressRoundEndHudChromeUntilRealtime = 0f;

            if (_tooltipRestoreCoroutine != null)
            {
                MonoBehaviour coroutineHost = Plugin.CoroutineHost;
                try
                {
                    coroutineHost?.StopCoroutine(_tooltipRestoreCoroutine);
                }
                catch (Exception ex)
                {
                    // The flag is static and is not reset here, so a failing stop is logged at
                    // most once. The restore continues either way.
                    if (!_keepAliveStopFailureLogged)
                    {
                        _keepAliveStopFailureLogged = true;
                        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.ReportDiag] Round-end keep-alive stop threw {ex.GetType().Name}; continuing the force-restore.");
                    }
                }
                _tooltipRestoreCoroutine = null;
            }
            _tooltipRestoreRunning = false;

            // Returns the number of fades it completed, which is only used in the log line.
            int fadesLanded = ReportHudHold.ForceRestore();

            // Clears the cached lookups so the next report resolves the HUD objects again.
            ResetRoundEndLookupCaches();
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ReportDiag] Force-restored round-end HUD suppression ({reason}): "
                + $"canvasGroups={groupCount}, tooltipObjects={objectCount}, fadesLanded={fadesLanded}, "
                + $"reportOpen={reportWasOpen}, xpHold={xpHoldActive}, xpWindow={xpWindowWasOwning}, "
                + $"registryRemaining: groups={UITheme.HudSuppressionRegistry.SuppressedGroupCount}, "
                + $"objects={UITheme.HudSuppressionRegistry.SuppressedObjectCount}.");
        }

        /// <summary>
        /// Claims every piece of HUD chrome for the report. Nothing is claimed when
        /// ReportHudHold.SetEnabled refuses, which depends on the HidesHud setting.
        /// </summary>
        private static void SuppressRoundEndHudChromeObjects(HUDManager hud)
        {
            if (!ReportHudHold.SetEnabled(ContractReportHudSetting.HidesHud, UITheme.HudTransitionFade.Seconds))
            {
                return;
            }

            // The control-tip lines go through ClaimObject, not through a canvas group. Lines that
            // are null or destroyed are skipped.
            TextMeshProUGUI[] controlTipLines = hud != null ? hud.controlTipLines : null;
            if (controlTipLines != null)
            {
                for (int i = 0; i < controlTipLines.Length; i++)
                {
                    if (controlTipLines[i] == null || controlTipLines[i].gameObject == null)
                    {
                        continue;
                    }

                    TrySuppressControlTipObject(controlTipLines[i].gameObject);
                }
            }

            if (hud == null)
            {
                return;
            }

            SuppressHudElement(hud.Inventory);
            SuppressHudElement(hud.Chat);
            // Player info (level and XP) stays visible while the XP window owns the screen and is
            // hidden only during the report or the timed window.
            if (ShouldSuppressPlayerInfoDuringRoundEndHudChrome())
            {
                SuppressHudElement(hud.PlayerInfo);
            }
            SuppressHudElement(hud.Tooltips);
            SuppressHudElement(hud.InstabilityCounter);
            SuppressHudElement(hud.Clock);
            SuppressHudElement(hud.Compass);
            // These raw canvas groups have no HUDElement, so they are claimed with a null element.
            SuppressCanvasGroup(hud.selfRedCanvasGroup);
            SuppressCanvasGroup(hud.holdInteractionCanvasGroup);

            // Build-mode tips and inventory slot frames and icons are claimed as whole GameObjects
            // rather than by alpha.
            if (hud.buildModeControlTip != null)
            {
                TrySuppressControlTipObject(hud.buildModeControlTip.gameObject);
            }

            if (hud.itemOnlySlotIconFrame != null)
            {
                TrySuppressControlTipObject(hud.itemOnlySlotIconFrame.gameObject);
            }

            if (hud.itemSlotIconFrames != null)
            {
                for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
                {
                    if (hud.itemSlotIconFrames[i] != null)
                    {
                        TrySuppressControlTipObject(hud.itemSlotIconFrames[i].gameObject);
                    }
                }
            }

            if (hud.itemSlotIcons != null)
            {
                for (int i = 0; i < hud.itemSlotIcons.Length; i++)
                {
                    if (hud.itemSlotIcons[i] != null)
                    {
                        TrySuppressControlTipObject(hud.itemSlotIcons[i].gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Skips elements with no canvas group, because the hold works by fading the group.
        /// </summary>
        private static void SuppressHudElement(HUDElement element)
        {
            if (element == null || element.canvasGroup == null)
            {
                return;
            }

            SuppressCanvasGroup(element.canvasGroup, element);
        }

        /// <summary>
        /// Example: with the report closed, the XP window not owning the screen, the current time
        /// at 10 and the deadline at 12, this returns true. Once OwnsScreen becomes true it returns
        /// false, unless the report is open.
        /// </summary>
        private static bool ShouldSuppressPlayerInfoDuringRoundEndHudChrome()
        {
            return XpHandoff.ReportOpen || (!XpHandoff.OwnsScreen && Time.realtimeSinceStartup < _suppressRoundEndHudChromeUntilRealtime);
        }

        /// <summary>
        /// Before the XP replay, releases player info and the nearest canvas group at or above the
        /// level meter, level text and XP counter, then activates the vanilla level-up box. The
        /// true argument lets GetComponentInParent find groups on inactive objects.
        /// </summary>
        private static void RestoreXpHudElementsBeforeReplay(HUDManager hud)
        {
            if (hud == null)
            {
                return;
            }

            RestoreSuppressedHudElement(hud.PlayerInfo);
            RestoreSuppressedCanvasGroup(hud.playerLevelMeter != null ? hud.playerLevelMeter.GetComponentInParent<CanvasGroup>(true) : null);
            RestoreSuppressedCanvasGroup(hud.playerLevelText != null ? hud.playerLevelText.GetComponentInParent<CanvasGroup>(true) : null);
            RestoreSuppressedCanvasGroup(hud.playerLevelXPCounter != null ? hud.playerLevelXPCounter.GetComponentInParent<CanvasGroup>(true) : null);
            RectTransform levelUpBox = FindVanillaLevelUpBox(hud);
            if (levelUpBox != null && levelUpBox.gameObject != null)
            {
                levelUpBox.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Activates the level-up box and at most two of its ancestors, stopping after the first
        /// object named "LevelUp". Example: an inactive box under an inactive "LevelUp" parent
        /// activates both and leaves the grandparent alone.
        /// </summary>
        private static void SetLevelUpHierarchyActive(HUDManager hud)
        {
            RectTransform levelUpBox = FindVanillaLevelUpBox(hud);
            if (levelUpBox == null)
            {
                return;
            }

            Transform current = levelUpBox;
            for (int i = 0; current != null && i < 3; i++, current = current.parent)
            {
                if (current.gameObject != null && !current.gameObject.activeSelf)
                {
                    current.gameObject.SetActive(true);
                }

                if (string.Equals(current.gameObject.name, "LevelUp", StringComparison.Ordinal))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The reverse of SuppressHudElement: elements without a canvas group are skipped.
        /// </summary>
        private static void RestoreSuppressedHudElement(HUDElement element)
        {
            if (element == null || element.canvasGroup == null)
            {
                return;
            }

            RestoreSuppressedCanvasGroup(element.canvasGroup);
        }

        /// <summary>
        /// Suppression and release always use the theme's HUD fade duration, so hiding and showing
        /// run at the same speed.
        /// </summary>
        private static void SuppressCanvasGroup(CanvasGroup canvasGroup, HUDElement element = null)
        {
            ReportHudHold.ClaimGroup(canvasGroup, element, UITheme.HudTransitionFade.Seconds);
        }

        private static void RestoreSuppressedCanvasGroup(CanvasGroup canvasGroup)
        {
            ReportHudHold.ReleaseGroup(canvasGroup, UITheme.HudTransitionFade.Seconds);
        }

        private static void TrySuppressControlTipObject(GameObject obj)
        {
            ReportHudHold.ClaimObject(obj);
        }

        /// <summary>
        /// With no HUD, releases immediately. If the keep-alive loop is already running it does
        /// nothing, because that loop releases on exit. Otherwise it starts the loop, which
        /// releases 0.15 seconds after suppression is no longer wanted.
        /// </summary>
        private static void RestoreControlTipLinesAfterReportClose(HUDManager hud)
        {
            if (hud == null)
            {
                RestoreSuppressedControlTipLines();
                return;
            }

            if (_tooltipRestoreRunning)
            {
                return;
            }

            // Drops any stale handle before a new loop is started.
            _tooltipRestoreCoroutine = null;
            StartRoundEndHudChromeKeepAlive(hud);
        }

        /// <summary>
        /// Releases every group and object that ReportHudHold claimed, not only the control-tip
        /// lines.
        /// </summary>
        private static void RestoreSuppressedControlTipLines()
        {
            ReportHudHold.ReleaseAll(UITheme.HudTransitionFade.Seconds);
        }

        /// <summary>
        /// Active cells get ActiveColor borders and a faint ActiveColor fill at 4% alpha. Inactive
        /// cells get NeutralColor borders and the PanelColor fill. The sweep line is hidden in both
        /// cases.
        /// </summary>
        private static void SetCellActive(ReportCellVisual visual, bool active)
        {
            if (visual == null)
            {
                return;
            }

            ApplyBorderColor(visual, active ? ActiveColor : NeutralColor);
            if (visual.Fill != null)
            {
                visual.Fill.color = active ? new Color(ActiveColor.r, ActiveColor.g, ActiveColor.b, 0.04f) : PanelColor;
            }

            if (visual.Sweep != null)
            {
                visual.Sweep.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A cell made visible is reset to alpha 0 so it can fade in. The direction arrow is hidden
        /// whether or not the cell is visible.
        /// </summary>
        private static void SetCellVisible(ReportCellVisual visual, bool visible)
        {
            if (visual == null)
            {
                return;
            }

            if (visual.Rect != null)
            {
                visual.Rect.gameObject.SetActive(visible);
            }
            if (visual.TextRoot != null)
            {
                visual.TextRoot.SetActive(visible);
            }
            if (visual.DirectionArrow != null)
            {
                visual.DirectionArrow.SetActive(false);
            }
            if (visible)
            {
                ApplyCellAlpha(visual, 0f);
            }
        }

        /// <summary>
        /// The fill is rewritten to PanelColor scaled by alpha, which replaces any active tint set
        /// by SetCellActive. Borders and texts keep their RGB and only take NeutralColor.a × alpha.
        /// For example, 0.8 × 0.5 gives 0.4.
        /// </summary>
        private static void ApplyCellAlpha(ReportCellVisual visual, float alpha)
        {
            if (visual == null)
            {
                return;
            }

            alpha = Mathf.Clamp01(alpha);

            if (visual.Fill != null)
            {
                visual.Fill.color = new Color(PanelColor.r, PanelColor.g, PanelColor.b, PanelColor.a * alpha);
            }

            if (visual.Borders != null)
            {
                for (int i = 0; i < visual.Borders.Count; i++)
                {
                    Image image = visual.Borders[i];
                    if (image == null)
                    {
                        continue;
                    }
                    Color color = image.color;
                    color.a = NeutralColor.a * alpha;
                    image.color = color;
                }
            }

            if (visual.TextRoot != null)
            {
                // The true argument includes inactive children, so hidden texts fade along with
                // the rest of the cell.
                TextMeshProUGUI[] texts = visual.TextRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] == null)
                    {
                        continue;
                    }
                    Color color = texts[i].color;
                    color.a = NeutralColor.a * alpha;
                    texts[i].color = color;
                }
            }
        }

        private static void SetActiveScanlineProgress(ReportCellVisual visual, float progress, int direction = 1)
        {
            if (visual?.Sweep == null)
            {
                return;
            }

            visual.Sweep.gameObject.SetActive(direction != 0);
            if (visual.Sweep.rectTransform != null)
            {
                float position = PerformanceReportMotion.SweepPosition(progress, direction);
                visual.Sweep.rectTransform.anchorMin = new Vector2(0.08f, position);
                visual.Sweep.rectTransform.anchorMax = new Vector2(0.92f, position);
                visual.Sweep.rectTransform.offsetMin = new Vector2(0f, -0.35f);
                visual.Sweep.rectTransform.offsetMax = new Vector2(0f, 0.35f);
            }
        }

        private static void ApplyBorderColor(ReportCellVisual visual, Color color)
        {
            if (visual?.Borders == null)
            {
                return;
            }

            for (int i = 0; i < visual.Borders.Count; i++)
            {
                if (visual.Borders[i] != null)
                {
                    visual.Borders[i].color = color;
                }
            }
        }

        private static TextMeshProUGUI FindTitleText(HUDManager hud)
        {
            if (hud == null)
            {
                return null;
            }

            return FindPerformanceReportTitleText(hud);
        }

        /// <summary>
        /// Searches the roots in order and returns the first title candidate in child order. The
        /// instance-ID set skips a root that has already been searched, since the hud transform,
        /// the HUD container and the canvases can be the same object.
        /// </summary>
        private static TextMeshProUGUI FindPerformanceReportTitleText(HUDManager hud)
        {
            HashSet<int> visited = new HashSet<int>();
            foreach (Transform searchRoot in EnumerateReportSearchRoots(hud))
            {
                if (searchRoot == null || !visited.Add(searchRoot.GetInstanceID()))
                {
                    continue;
                }

                TextMeshProUGUI[] texts = searchRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
                TextMeshProUGUI candidate = texts.FirstOrDefault(IsPerformanceReportTitleCandidate);
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Candidates are tried in this order: player names, quota numerator, grade letter, then
        /// the fallback. The first candidate whose font covers every ReportFigureGlyphs character
        /// wins. If none does, the first candidate is used anyway, and with no candidates the
        /// method returns null.
        /// </summary>
        private static TextMeshProUGUI FindBoxTextTemplate(HUDManager hud, TextMeshProUGUI fallback)
        {
            List<TextMeshProUGUI> candidates = new List<TextMeshProUGUI>();
            if (hud?.statsUIElements?.playerNamesText != null)
            {
                for (int i = 0; i < hud.statsUIElements.playerNamesText.Length; i++)
                {
                    if (hud.statsUIElements.playerNamesText[i] != null)
                    {
                        candidates.Add(hud.statsUIElements.playerNamesText[i]);
                    }
                }
            }

            if (hud?.statsUIElements?.quotaNumerator != null)
            {
                candidates.Add(hud.statsUIElements.quotaNumerator);
            }

            if (hud?.statsUIElements?.gradeLetter != null)
            {
                candidates.Add(hud.statsUIElements.gradeLetter);
            }

            if (fallback != null)
            {
                candidates.Add(fallback);
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            TextMeshProUGUI selected = candidates[0];
            for (int i = 0; i < candidates.Count; i++)
            {
                if (FontHasGlyphs(candidates[i].font, ReportFigureGlyphs))
                {
                    selected = candidates[i];
                    break;
                }
            }

            // Logs only when the chosen font changes, not on every call.
            if (_reportGlyphFont != selected.font)
            {
                _reportGlyphFont = selected.font;
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Report text template: '{DescribeTransform(selected.transform)}' "
                    + $"font='{(selected.font != null ? selected.font.name : "<none>")}', "
                    + $"missing figure glyphs='{MissingGlyphs(selected.font, ReportFigureGlyphs)}'.");
            }

            return selected;
        }

        private static bool FontHasGlyphs(TMP_FontAsset font, string glyphs)
        {
            return font != null && MissingGlyphs(font, glyphs).Length == 0;
        }

        /// <summary>
        /// A null font reports every glyph as missing. Passing false means TMP's fallback fonts are
        /// not searched, so only the asset itself counts.
        /// </summary>
        private static string MissingGlyphs(TMP_FontAsset font, string glyphs)
        {
            if (font == null)
            {
                return glyphs;
            }

            System.Text.StringBuilder missing = new System.Text.StringBuilder();
            for (int i = 0; i < glyphs.Length; i++)
            {
                if (!font.HasCharacter(glyphs[i], false))
                {
                    missing.Append(glyphs[i]);
                }
            }

            return missing.ToString();
        }

        /// <summary>
        /// Prefers the nearest Canvas at or above the title, then the quota numerator, then the
        /// stats animator. It falls back to the animator's rect, the report root and finally the
        /// title's own rect.
        /// </summary>
        private static RectTransform FindCanvasRoot(HUDManager hud, TextMeshProUGUI titleText)
        {
            Canvas canvas = FindCanvas(titleText)
                ?? FindCanvas(hud?.statsUIElements?.quotaNumerator)
                ?? FindCanvas(hud?.endgameStatsAnimator);
            if (canvas != null && canvas.transform is RectTransform canvasRect)
            {
                return canvasRect;
            }

            if (hud?.endgameStatsAnimator != null && hud.endgameStatsAnimator.transform is RectTransform statsRect)
            {
                return statsRect;
            }

            RectTransform reportRoot = FindReportRoot(hud, titleText);
            if (reportRoot != null)
            {
                return reportRoot;
            }

            return titleText != null ? titleText.rectTransform : null;
        }

        /// <summary>
        /// Looks for a content parent that does not itself carry a Canvas. As a last resort it
        /// returns reportRoot, which may be a canvas root or null.
        /// </summary>
        private static RectTransform FindReportContentRoot(HUDManager hud, TextMeshProUGUI titleText)
        {
            RectTransform reportRoot = FindReportRoot(hud, titleText);
            if (reportRoot != null && !IsCanvasRoot(reportRoot))
            {
                return reportRoot;
            }

            if (titleText?.transform?.parent is RectTransform titleParent && !IsCanvasRoot(titleParent))
            {
                return titleParent;
            }

            if (hud?.endgameStatsAnimator != null && hud.endgameStatsAnimator.transform is RectTransform statsRect)
            {
                return statsRect;
            }

            return reportRoot;
        }

        private static bool IsCanvasRoot(RectTransform rect)
        {
            return rect != null && rect.GetComponent<Canvas>() != null;
        }

        private static Canvas FindCanvas(Component component)
        {
            return component != null ? component.GetComponentInParent<Canvas>(true) : null;
        }

        /// <summary>
        /// Yields search roots from most specific to broadest, so a title under the endgame stats
        /// is found before any broader search: stats animator, the quota and end-of-run canvases,
        /// the HUD container, then the HUD itself.
        /// </summary>
        private static IEnumerable<Transform> EnumerateReportSearchRoots(HUDManager hud)
        {
            if (hud == null)
            {
                yield break;
            }

            if (hud.endgameStatsAnimator != null)
            {
                yield return hud.endgameStatsAnimator.transform;
            }

            Canvas quotaNumeratorCanvas = FindCanvas(hud.statsUIElements?.quotaNumerator);
            if (quotaNumeratorCanvas != null)
            {
                yield return quotaNumeratorCanvas.transform;
            }

            Canvas endOfRunCanvas = FindCanvas(hud.EndOfRunStatsText);
            if (endOfRunCanvas != null)
            {
                yield return endOfRunCanvas.transform;
            }

            if (hud.HUDContainer != null)
            {
                yield return hud.HUDContainer.transform;
            }

            yield return hud.transform;
        }

        /// <summary>
        /// Matches titles that contain "PERFORMANCE REPORT" in any case, or titles already
        /// rewritten into one of the contract title forms.
        /// </summary>
        private static bool IsPerformanceReportTitleCandidate(TextMeshProUGUI text)
        {
            return text != null
                   && !string.IsNullOrWhiteSpace(text.text)
                   && (text.text.IndexOf("PERFORMANCE REPORT", StringComparison.OrdinalIgnoreCase) >= 0
                       || IsContractTitle(text.text));
        }

        /// <summary>
        /// Walks at most four ancestors and stops at canvasRoot. It returns the first ancestor
        /// larger than 20×10, or the text's own rect if none qualifies.
        /// </summary>
        private static RectTransform FindUsefulParentRect(TextMeshProUGUI text, RectTransform canvasRoot)
        {
            if (text == null)
            {
                return null;
            }

            Transform cursor = text.transform.parent;
            for (int i = 0; cursor != null && cursor != canvasRoot && i < 4; i++, cursor = cursor.parent)
            {
                if (!(cursor is RectTransform rect) || !IsUsefulRect(rect))
                {
                    continue;
                }

                return rect;
            }

            return text.rectTransform;
        }

        private static bool IsUsefulRect(RectTransform rect)
        {
            return rect != null && rect.rect.width > 20f && rect.rect.height > 10f;
        }

        /// <summary>
        /// Converts the rect's four world corners into canvasRoot's local space and adds each one
        /// to bounds.
        /// </summary>
        private static bool TryEncapsulateRect(RectTransform rect, RectTransform canvasRoot, ref LocalRectBounds bounds)
        {
            if (rect == null || canvasRoot == null)
            {
                return false;
            }
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            for (int i = 0; i < corners.Length; i++)
            {
                bounds.Encapsulate(canvasRoot.InverseTransformPoint(corners[i]));
            }

            return true;
        }

        /// <summary>
        /// Starts from default(LocalRectBounds) and adds only this rect's corners.
        /// </summary>
        private static bool TryGetLocalRectBounds(RectTransform rect, RectTransform canvasRoot, out LocalRectBounds bounds)
        {
            bounds = default(LocalRectBounds);
            return TryEncapsulateRect(rect, canvasRoot, ref bounds);
        }

        /// <summary>
        /// Finds the ancestor that contains the report's vanilla figures, preferring a path through
        /// the title. IsChildOf is also true for the transform itself.
        /// </summary>
        private static RectTransform FindReportRoot(HUDManager hud, TextMeshProUGUI titleText)
        {
            if (hud?.statsUIElements == null)
            {
                return null;
            }

            Transform quotaNumeratorTransform = hud.statsUIElements.quotaNumerator != null ? hud.statsUIElements.quotaNumerator.transform : null;
            Transform gradeLetterTransform = hud.statsUIElements.gradeLetter != null ? hud.statsUIElements.gradeLetter.transform : null;

            // Prefer the title's nearest ancestor that holds both vanilla figures.
            Transform root = titleText != null ? titleText.transform : null;
            if (root != null && quotaNumeratorTransform != null && gradeLetterTransform != null)
            {
                Transform candidate = root.parent;
                while (candidate != null)
                {
                    if (quotaNumeratorTransform.IsChildOf(candidate) && gradeLetterTransform.IsChildOf(candidate))
                    {
                        // The cast returns null if the shared ancestor is not a RectTransform.
                        return candidate as RectTransform;
                    }

                    candidate = candidate.parent;
                }
            }

            // Without both figures the title's parent is used, which is null when there is no
            // title.
            if (quotaNumeratorTransform == null || gradeLetterTransform == null)
            {
                return titleText != null ? titleText.transform.parent as RectTransform : null;
            }

            // Walks upward from the quota numerator itself to the lowest ancestor that also
            // contains the grade letter, and returns null if they share none.
            Transform parent = quotaNumeratorTransform;
            while (parent != null)
            {
                if (gradeLetterTransform.IsChildOf(parent))
                {
                    return parent as RectTransform;
                }

                parent = parent.parent;
            }

            return null;
        }

        /// <summary>
        /// Transform.Find looks only among direct children, unless childName is a slash-separated
        /// path. Object.Destroy takes effect at the end of the frame, so the child can still be
        /// found until then.
        /// </summary>
        private static void DestroyChild(RectTransform parent, string childName)
        {
            if (parent == null || string.IsNullOrWhiteSpace(childName))
            {
                return;
            }

            Transform child = parent.Find(childName);
            if (child != null)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Example: "MARCH · FAILURE" and "CONTRACT COMPLETE: X" both match after trimming. The
        /// suffixes require the " · " separator.
        /// </summary>
        private static bool IsContractTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim();
            return normalized.EndsWith(" · SUCCESSFUL", StringComparison.OrdinalIgnoreCase)
                   || normalized.EndsWith(" · FAILURE", StringComparison.OrdinalIgnoreCase)
                   || normalized.EndsWith(" · FULFILLED", StringComparison.OrdinalIgnoreCase)
                   || normalized.EndsWith(" · VOIDED", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("CONTRACT COMPLETE:", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("CONTRACT FAILED:", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("DIRECTIVE COMPLETE:", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("DIRECTIVE FAILED:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CRLF becomes a literal backslash-n, lone CR or LF becomes a space, and text longer than
        /// 80 characters is cut to 80 plus "...".
        /// </summary>
        private static string DescribeText(TextMeshProUGUI text)
        {
            if (text == null)
            {
                return "<null>";
            }

            string content = text.text ?? string.Empty;
            content = content.Replace("\r\n", "\\n").Replace('\n', ' ').Replace('\r', ' ');
            if (content.Length > 80)
            {
                content = content.Substring(0, 80) + "...";
            }

            return $"'{content}' at '{DescribeTransform(text.transform)}'";
        }

        private static bool IsCustomReportTransform(Transform transform)
        {
            return PerformanceReportCustomSubtree.Contains(transform);
        }

        /// <summary>
        /// Example: a 50-character value becomes its first 40 characters plus "...", 43 characters
        /// in all. Blank input returns an empty string.
        /// </summary>
        private static string SanitizeLogText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (value.Length <= 40)
            {
                return value;
            }

            return value.Substring(0, 40) + "...";
        }

        private static string DescribeTransform(Component component)
        {
            if (component == null)
            {
                return "<null>";
            }

            return DescribeTransform(component.transform);
        }

        private static string DescribeTransform(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            return GetTransformPath(transform);
        }

        /// <summary>
        /// Collects names from the leaf up, then reverses them, so the path reads from the root
        /// down, such as "Canvas/Stats/Title".
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            List<string> path = new List<string>();
            Transform cursor = transform;
            while (cursor != null)
            {
                path.Add(cursor.name);
                cursor = cursor.parent;
            }

            path.Reverse();
            return string.Join("/", path.ToArray());
        }
    }
}
