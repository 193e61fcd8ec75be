/*
 * Shows a synthetic round-end performance report over the live endgame stats HUD on demand, then
 * puts the page back as it was. On a first open, Show snapshots the XP ledger, the vanilla stats
 * labels and whether it hides the HUD. It then writes a sample's ledger entries and labels, builds
 * report data and starts a coroutine on the HUD. That coroutine waits for the panel to settle and
 * retries TryApply once per frame. Showing again while open restores the live page first but keeps
 * the first snapshots, so cycling never stacks captures. A config entry gates everything and adds
 * or removes a component that maps Ctrl+Alt+F11 to Cycle.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TelviVia.Contracts._Shared
{
    // Activate ContractPerformanceReportUi.TryApply over live HUD widgets with a synthetic
    // report, without reaching a round end. Manual only.
    internal static class PerformanceReportPreview
    {
        /// <summary>
        /// Counted in frames, because each failed attempt yields one frame; at 60 fps, 90 attempts
        /// is about a second and a half before the preview gives up and closes.
        /// </summary>
        private const int MaxApplyAttempts = 90;

        // How long the measuring capture may wait for the vanilla panel slide-in to finish.
        private const float MaxSettleSeconds = 3f;
        /// <summary>
        /// Returned by Show and Close while the config entry is off, without going through Report,
        /// so nothing is logged.
        /// </summary>
        private const string DisabledMessage = "Performance report preview is off (Diagnostics / Performance Report Preview).";

        /// <summary>
        /// Null until Initialize runs, and Enabled reads false in that case.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// True from a successful Show until CloseInternal; it decides whether Show replaces an
        /// open preview or takes fresh snapshots.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// The HUD the preview drew on; Show closes against it first if HUDManager.Instance has
        /// changed.
        /// </summary>
        private static HUDManager _hud;
        private static PerformanceReportPreviewVariant _variant;
        /// <summary>
        /// Handle to the running ApplyWhenReady coroutine on _hud; the coroutine clears it itself
        /// when it succeeds or gives up.
        /// </summary>
        private static Coroutine _applyCoroutine;
        /// <summary>
        /// Taken only on a first open, never on a replace, so it always holds the ledger from
        /// before the preview.
        /// </summary>
        private static PerformanceReportXpLedger.SavedState _savedLedger;
        private static VanillaStatsLabels _savedLabels;
        /// <summary>
        /// True only when the preview itself hid the HUD, so closing unhides only what it hid.
        /// </summary>
        private static bool _hidHud;
        /// <summary>
        /// Set once the preview has opened the panel; later replacements reopen it only if the
        /// panel body is no longer showing.
        /// </summary>
        private static bool _panelTriggered;

        internal static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Unsubscribes from any earlier entry before subscribing to the new one, so repeated calls
        /// never fire OnEnabledChanged twice; the hotkey is synced at once rather than on the first
        /// change.
        /// </summary>
        internal static void Initialize(ConfigEntry<bool> enabled)
        {
            if (_enabled != null)
            {
                _enabled.SettingChanged -= OnEnabledChanged;
            }

            _enabled = enabled;
            if (_enabled != null)
            {
                _enabled.SettingChanged += OnEnabledChanged;
            }

            SyncHotkey();
        }

        /// <summary>
        /// Returns the logged status line, or a refusal or disabled message, so a caller can echo
        /// the outcome.
        /// </summary>
        internal static string Show(PerformanceReportPreviewVariant variant)
        {
            if (!Enabled)
            {
                return DisabledMessage;
            }

            HUDManager hud = HUDManager.Instance;
            // If the HUD instance changed while a preview was open, it is closed against the old
            // HUD, so the steps below treat this as a fresh open.
            if (_active && _hud != hud)
            {
                CloseInternal();
            }

            // Checked after that close, so the "endgame panel is already open" test sees _active
            // as false for a new HUD.
            string refused = GetRefusalReason(hud);
            if (refused != null)
            {
                return Report("refused: action=show, variant=" + variant + ", reason='" + refused + "'.");
            }

            bool replace = _active;
            if (replace)
            {
                // Cycling variants must not stack captures: restore the live page from the
                // preview's snapshots, then capture over the vanilla layout again.
                StopApply();
                ContractPerformanceReportUi.StopPreviewSequence();
                ContractPerformanceReportUi.Restore(hud);
            }
            else
            {
                // Snapshots are taken before any sample value is written; Restore on close depends
                // on them holding the vanilla content.
                _savedLedger = PerformanceReportXpLedger.Save();
                _savedLabels = VanillaStatsLabels.Capture(hud.statsUIElements);
                // Hidden only when the HUD is currently visible and the setting asks for it; if
                // the player already had the HUD hidden, _hidHud stays false and closing leaves it
                // hidden.
                _hidHud = !hud.hudHidden && ContractReportHudSetting.HidesHud;
                if (_hidHud)
                {
                    hud.HideHUD(true);
                }
            }

            _active = true;
            _hud = hud;
            _variant = variant;

            // The smaller of the name and note label counts; the sample is built for that many
            // slots.
            int slotCount = GetSlotCount(hud.statsUIElements);
            PerformanceReportPreviewSample sample = PerformanceReportPreviewSample.Build(
                variant, slotCount, GetLocalSlot(), GetLocalName());
            // False if any row's sources were refused by the ledger; the value is only reported,
            // and the preview goes on either way.
            bool ledgerAccepted = WriteSampleLedger(sample);
            WriteSampleLabels(hud.statsUIElements, sample, slotCount);
            // Runs after the sample names and notes are already in the labels.
            ContractPerformanceReportUi.CaptureForeignPlayerNotes(hud);
            ContractPerformanceReportData report = MoonContractRoundEndState.BuildPreviewReportData(sample, slotCount);

            ContractPerformanceReportUi.RoundEndTheme.OnFillEndGameStats(
                hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null,
                hud.playerLevelBoxAnimator != null ? hud.playerLevelBoxAnimator.transform : null,
                true);

            // Started on the HUD, so StopApply stops it through _hud, and it waits for the panel
            // to settle before placing the report.
            _applyCoroutine = hud.StartCoroutine(ApplyWhenReady(hud, report));

            // Two fixed cells plus one for each optional part present; for example, with a
            // directive and crew losses but no revised quota, this gives 4.
            int cellCount = 2 + (report.Directive != null ? 1 : 0) + (report.CrewLosses != null ? 1 : 0)
                + (report.RevisedQuota != null ? 1 : 0);
            return Report((replace ? "replace" : "show") + ": variant=" + variant
                + ", cells=" + cellCount + ", rows=" + sample.Rows.Count
                + ", xpSlot=" + sample.XpSlot + ", xpLedgerAccepted=" + ledgerAccepted
                + ", quota=" + sample.QuotaBeforeModifiers + "->" + sample.RevisedQuota
                + ", hidHud=" + _hidHud + ".");
        }

        internal static string Close()
        {
            if (!Enabled)
            {
                return DisabledMessage;
            }

            if (!_active)
            {
                return Report("close: nothing open.");
            }

            PerformanceReportPreviewVariant variant = _variant;
            CloseInternal();
            return Report("close: variant=" + variant + ", restored ledger, labels and HUD.");
        }

        // Ctrl+Alt+F11 target: six cells -> five cells -> eight rows (more than four slots) -> closed.
        internal static string Cycle()
        {
            if (!_active)
            {
                return Show(PerformanceReportPreviewVariant.SixCells);
            }

            if (_variant == PerformanceReportPreviewVariant.SixCells)
            {
                return Show(PerformanceReportPreviewVariant.FiveCells);
            }

            HUDManager hud = HUDManager.Instance;
            // The eight-row sample is offered only when the panel has more than four slots;
            // otherwise the five-cell step goes straight to close.
            if (_variant == PerformanceReportPreviewVariant.FiveCells && hud != null
                && hud.statsUIElements != null && GetSlotCount(hud.statsUIElements) > 4)
            {
                return Show(PerformanceReportPreviewVariant.EightRows);
            }

            return Close();
        }

        /// <summary>
        /// Does not check Enabled, so OnEnabledChanged can still close a preview after the entry
        /// has been switched off, where Close would only return DisabledMessage.
        /// </summary>
        internal static void CloseIfOpen(string reason)
        {
            if (!_active)
            {
                return;
            }

            PerformanceReportPreviewVariant variant = _variant;
            CloseInternal();
            Report("close: variant=" + variant + ", reason='" + reason + "'.");
        }

        /// <summary>
        /// Checks run in order and the first match wins; null means the preview may be shown.
        /// </summary>
        private static string GetRefusalReason(HUDManager hud)
        {
            if (hud == null || hud.statsUIElements == null || StartOfRound.Instance == null)
            {
                return "not in a game";
            }

            if (StartOfRound.Instance.shipIsLeaving)
            {
                return "the ship is leaving; a real round-end report is coming";
            }

            if (MoonContractRoundEndState.IsPerformanceReportPendingOrApplying)
            {
                return "a real round-end report is pending";
            }

            if (ContractPerformanceReportUi.IsRoundEndPresentationActive)
            {
                return "a real round-end presentation is on screen";
            }

            // Applied only on a fresh open, because during a replace the open panel is the
            // preview's own.
            if (!_active && ContractPerformanceReportUi.IsEndgameStatsPanelOpen(hud))
            {
                return "the endgame panel is already open";
            }

            return null;
        }

        private static IEnumerator ApplyWhenReady(HUDManager hud, ContractPerformanceReportData report)
        {
            // The first settle check runs only after the current frame has finished rendering.
            yield return new WaitForEndOfFrame();

            // Wait for the vanilla slide-in to finish before measuring the panel.
            float settleStart = Time.realtimeSinceStartup;
            int settleFrames = 0;
            // Uses unscaled real time, and after MaxSettleSeconds it measures anyway, settled or
            // not.
            while (hud != null && !ContractPerformanceReportUi.IsEndgameStatsPanelSettled(hud)
                && Time.realtimeSinceStartup - settleStart < MaxSettleSeconds)
            {
                settleFrames++;
                yield return null;
            }

            // Unity's null comparison is also true for a destroyed HUD, so the coroutine ends
            // quietly if the HUD goes away while it waits.
            if (hud == null)
            {
                yield break;
            }

            // A first apply always opens the panel; a replacement opens it again only if the
            // preview opened it before and its body is no longer showing.
            bool openPanel = !_panelTriggered || !ContractPerformanceReportUi.IsEndgameStatsBodyShowing(hud);
            ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] Performance report preview measuring at the panel's resting pose: "
                + "waitedFrames=" + settleFrames + ", waitedSeconds="
                + (Time.realtimeSinceStartup - settleStart).ToString("0.00") + ", "
                + "settled=" + ContractPerformanceReportUi.IsEndgameStatsPanelSettled(hud) + ", "
                + "opensPanelAfterApply=" + openPanel + ", "
                + ContractPerformanceReportUi.DescribeEndgameStatsPose(hud) + ".");

            if (openPanel)
            {
                // A new epoch is begun only on a pass that will open the panel, before any
                // TryApply.
                ContractPerformanceReportUi.BeginEndgameStatsEpoch();
            }

            for (int attempt = 0; attempt < MaxApplyAttempts; attempt++)
            {
                if (hud == null)
                {
                    yield break;
                }

                // Retried once per frame until it reports success or MaxApplyAttempts frames have
                // gone by.
                if (ContractPerformanceReportUi.TryApply(hud, report))
                {
                    // Cleared before returning because the coroutine ends here, so a later
                    // StopApply has nothing to stop.
                    _applyCoroutine = null;
                    if (openPanel)
                    {
                        ContractPerformanceReportUi.OpenPreviewPanel(hud);
                        _panelTriggered = true;
                    }

                    yield break;
                }

                yield return null;
            }

            _applyCoroutine = null;
            ContractsBootstrap.Log?.LogWarning("[MoonContracts] Performance report preview could not be placed after "
                + MaxApplyAttempts + " frames; closed it.");
            // After giving up, the preview is closed and everything it wrote is restored.
            CloseInternal();
        }

        /// <summary>
        /// Undoes Show: it stops the coroutine and sequence, restores the report UI, labels and
        /// panel on the stored HUD, unhides the HUD if the preview hid it, then restores the ledger
        /// and resets all state.
        /// </summary>
        private static void CloseInternal()
        {
            StopApply();
            ContractPerformanceReportUi.StopPreviewSequence();
            // Uses the stored HUD rather than HUDManager.Instance, so restoring targets the page
            // that was actually overwritten.
            HUDManager hud = _hud;
            if (hud != null)
            {
                ContractPerformanceReportUi.Restore(hud);
                _savedLabels?.Restore();
                ContractPerformanceReportUi.ClosePreviewPanel(hud);
                if (_hidHud)
                {
                    hud.HideHUD(false);
                }
            }

            // Foreign notes and the ledger are restored even when the HUD is gone, since neither
            // is tied to that object.
            ContractPerformanceReportUi.ClearForeignPlayerNotes();
            PerformanceReportXpLedger.Restore(_savedLedger);
            _active = false;
            _hud = null;
            _savedLedger = null;
            _savedLabels = null;
            _hidHud = false;
            _panelTriggered = false;
        }

        private static void StopApply()
        {
            // Without a stored HUD the coroutine cannot be stopped here, but its handle is still
            // dropped.
            if (_applyCoroutine != null && _hud != null)
            {
                _hud.StopCoroutine(_applyCoroutine);
            }

            _applyCoroutine = null;
        }

        private static bool WriteSampleLedger(PerformanceReportPreviewSample sample)
        {
            // The whole ledger is cleared first, so only the sample's rows remain; rows without a
            // ledger add nothing.
            PerformanceReportXpLedger.Clear(null);
            bool accepted = true;
            foreach (PerformanceReportPreviewRow row in sample.Rows)
            {
                if (row.HasLedger)
                {
                    // Uses the non-short-circuit &=, so every row is still recorded after an
                    // earlier refusal; with no ledger rows, the result stays true.
                    accepted &= PerformanceReportXpLedger.RecordSources(row.Slot, row.SourceKeys,
                        row.SourceLabels, row.SourceAmounts, row.SourceTotal);
                }
            }

            return accepted;
        }

        private static void WriteSampleLabels(EndOfGameStatUIElements ui, PerformanceReportPreviewSample sample, int slotCount)
        {
            // Reset every panel slot whole, so the previous open's names, notes and state icons
            // do not show through the sample's panel.
            for (int slot = 0; slot < slotCount; slot++)
            {
                SetText(ui.playerNamesText, slot, string.Empty);
                SetText(ui.playerNotesText, slot, string.Empty);
                SetState(ui, slot, false, null);
            }

            foreach (PerformanceReportPreviewRow row in sample.Rows)
            {
                SetText(ui.playerNamesText, row.Slot, row.Name);
                SetText(ui.playerNotesText, row.Slot, row.VanillaNotes);
                // Dead maps to the deceased icon, Missing to the missing icon, and any other state
                // to the alive icon.
                Sprite sprite = row.State == PerformanceReportPreviewPlayerState.Dead ? ui.deceasedIcon
                    : row.State == PerformanceReportPreviewPlayerState.Missing ? ui.missingIcon : ui.aliveIcon;
                SetState(ui, row.Slot, true, sprite);
            }

            // The quota numbers, the grade and the all-dead overlay are vanilla widgets; the
            // preview fills them with the sample's values.
            if (ui.quotaNumerator != null)
            {
                // Formatted with the invariant culture, so the numbers do not depend on the
                // player's locale.
                ui.quotaNumerator.text = sample.ScrapCollected.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (ui.quotaDenominator != null)
            {
                ui.quotaDenominator.text = sample.ScrapInLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (ui.gradeLetter != null)
            {
                ui.gradeLetter.text = sample.Grade;
            }

            if (ui.allPlayersDeadOverlay != null)
            {
                // Always off in the preview, whatever the sample's rows say; the captured value
                // brings it back on close.
                ui.allPlayersDeadOverlay.enabled = false;
            }
        }

        private static void SetText(TextMeshProUGUI[] labels, int slot, string value)
        {
            // Null arrays, out-of-range slots and null labels are skipped, and a null value is
            // written as an empty string.
            if (labels != null && slot >= 0 && slot < labels.Length && labels[slot] != null)
            {
                labels[slot].text = value ?? string.Empty;
            }
        }

        private static void SetState(EndOfGameStatUIElements ui, int slot, bool enabled, Sprite sprite)
        {
            Image[] states = ui.playerStates;
            if (states == null || slot < 0 || slot >= states.Length || states[slot] == null)
            {
                return;
            }

            states[slot].enabled = enabled;
            // A null sprite leaves the current one in place; the reset loop in WriteSampleLabels
            // relies on this to disable the icon only.
            if (sprite != null)
            {
                states[slot].sprite = sprite;
            }
        }

        private static int GetSlotCount(EndOfGameStatUIElements ui)
        {
            int noteCount = ui.playerNotesText != null ? ui.playerNotesText.Length : 0;
            int nameCount = ui.playerNamesText != null ? ui.playerNamesText.Length : 0;
            // For example, 4 name labels and 8 note labels give 4 slots; a missing array gives 0.
            return Math.Min(noteCount, nameCount);
        }

        private static int GetLocalSlot()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // playerClientId is unsigned; an id above int.MaxValue, or no local player at all,
            // falls back to slot 0.
            return local != null && local.playerClientId <= int.MaxValue ? (int)local.playerClientId : 0;
        }

        private static string GetLocalName()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            return local != null ? local.playerUsername : null;
        }

        private static string Report(string message)
        {
            // Logged at info level and also returned, so a command caller shows the same line that
            // went to the log.
            string line = "[MoonContracts.ReportDiag] Performance report preview " + message;
            ContractsBootstrap.Log?.LogInfo(line);
            return line;
        }

        private static void OnEnabledChanged(object sender, EventArgs args)
        {
            // The hotkey component follows the setting first, then a preview left open is closed
            // when the setting turns off.
            SyncHotkey();
            if (!Enabled)
            {
                CloseIfOpen("preview switched off");
            }
        }

        private static void SyncHotkey()
        {
            // Without a coroutine host yet, nothing is added or removed; the next Initialize or
            // setting change tries again.
            MonoBehaviour host = Plugin.CoroutineHost;
            if (host == null)
            {
                return;
            }

            PerformanceReportPreviewHotkey hotkey = host.GetComponent<PerformanceReportPreviewHotkey>();
            // The component is added at most once, since an existing one is looked up first.
            if (Enabled && hotkey == null)
            {
                host.gameObject.AddComponent<PerformanceReportPreviewHotkey>();
                ContractsBootstrap.Log?.LogInfo("[MoonContracts] Performance report preview on: Ctrl+Alt+F11 "
                    + "steps the hazard-pay sample, the plain sample, the eight-row sample (more than four "
                    + "player slots), closed.");
            }
            else if (!Enabled && hotkey != null)
            {
                UnityEngine.Object.Destroy(hotkey);
            }
        }

        // Live widget content the preview overwrites, so closing restores the page.
        private sealed class VanillaStatsLabels
        {
            /// <summary>
            /// Holds the same widget container it captured from, so Restore writes back to those
            /// widgets.
            /// </summary>
            private EndOfGameStatUIElements _ui;
            private string[] _names;
            private string[] _notes;
            private bool[] _stateEnabled;
            private Sprite[] _stateSprites;
            private string _numerator;
            private string _denominator;
            private string _grade;
            private bool _allDeadOverlay;

            internal static VanillaStatsLabels Capture(EndOfGameStatUIElements ui)
            {
                var labels = new VanillaStatsLabels
                {
                    _ui = ui,
                    _names = CaptureTexts(ui.playerNamesText),
                    _notes = CaptureTexts(ui.playerNotesText),
                    _numerator = ui.quotaNumerator != null ? ui.quotaNumerator.text : null,
                    _denominator = ui.quotaDenominator != null ? ui.quotaDenominator.text : null,
                    _grade = ui.gradeLetter != null ? ui.gradeLetter.text : null,
                    _allDeadOverlay = ui.allPlayersDeadOverlay != null && ui.allPlayersDeadOverlay.enabled,
                };

                // The arrays are sized to the live state array; null entries keep false and null
                // and are skipped again on restore.
                Image[] states = ui.playerStates;
                int count = states != null ? states.Length : 0;
                labels._stateEnabled = new bool[count];
                labels._stateSprites = new Sprite[count];
                for (int i = 0; i < count; i++)
                {
                    if (states[i] == null)
                    {
                        continue;
                    }

                    labels._stateEnabled[i] = states[i].enabled;
                    labels._stateSprites[i] = states[i].sprite;
                }

                return labels;
            }

            internal void Restore()
            {
                RestoreTexts(_ui.playerNamesText, _names);
                RestoreTexts(_ui.playerNotesText, _notes);
                Image[] states = _ui.playerStates;
                // Bounded by both the live and captured lengths, so a state array resized in
                // between cannot index out of range.
                for (int i = 0; states != null && i < states.Length && i < _stateEnabled.Length; i++)
                {
                    if (states[i] == null)
                    {
                        continue;
                    }

                    states[i].enabled = _stateEnabled[i];
                    states[i].sprite = _stateSprites[i];
                }

                if (_ui.quotaNumerator != null)
                {
                    _ui.quotaNumerator.text = _numerator;
                }
                if (_ui.quotaDenominator != null)
                {
                    _ui.quotaDenominator.text = _denominator;
                }
                if (_ui.gradeLetter != null)
                {
                    _ui.gradeLetter.text = _grade;
                }
                if (_ui.allPlayersDeadOverlay != null)
                {
                    _ui.allPlayersDeadOverlay.enabled = _allDeadOverlay;
                }
            }

            private static string[] CaptureTexts(TextMeshProUGUI[] labels)
            {
                // A null label array gives an empty array, so RestoreTexts writes nothing for it.
                int count = labels != null ? labels.Length : 0;
                var texts = new string[count];
                for (int i = 0; i < count; i++)
                {
                    texts[i] = labels[i] != null ? labels[i].text : null;
                }

                return texts;
            }

            private static void RestoreTexts(TextMeshProUGUI[] labels, string[] texts)
            {
                for (int i = 0; labels != null && i < labels.Length && i < texts.Length; i++)
                {
                    if (labels[i] != null)
                    {
                        labels[i].text = texts[i];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Polls the Input System keyboard each frame and calls Cycle once per F11 press while either
    /// Ctrl key and either Alt key are held.
    /// </summary>
    internal sealed class PerformanceReportPreviewHotkey : MonoBehaviour
    {
        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.f11Key.wasPressedThisFrame)
            {
                return;
            }

            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            bool alt = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;
            if (ctrl && alt)
            {
                PerformanceReportPreview.Cycle();
            }
        }
    }
}
