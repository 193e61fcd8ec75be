/*
 * Drives the animated performance report in time with the end-of-game stats animation.
 * EndgameStatsReading captures the state of that clip on one frame. EndgameStatsTriggerEpoch
 * decides whether a trigger is recent enough to trust the clip. PerformanceReportClock turns the
 * readings into a single report time. The ReportSequence coroutine uses that time to place each
 * cell's beat. It works on the cells and the host only through their interfaces, so the legacy
 * cells, the prefab cells and preview runs all share one timeline. EndgameStatsSpeedHold slows an
 * animator and later gives back its speed only if no one else has changed it.
 */
using System.Linq;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared {
    /// <summary>
    /// Only the Playing state carries a clip time; the other three states are shared instances
    /// whose time is always 0.
    /// </summary>
    internal readonly struct EndgameStatsReading {
        internal readonly EndgameStatsClipState State;
        internal readonly float ClipSeconds;

        private EndgameStatsReading(EndgameStatsClipState state, float clipSeconds) {
            State = state;
            ClipSeconds = clipSeconds;
        }

        internal static EndgameStatsReading Playing(float clipSeconds)
            => new EndgameStatsReading(EndgameStatsClipState.Playing, clipSeconds);

        internal static readonly EndgameStatsReading NoAnimator
            = new EndgameStatsReading(EndgameStatsClipState.NoAnimator, 0f);
        internal static readonly EndgameStatsReading AwaitingTrigger
            = new EndgameStatsReading(EndgameStatsClipState.AwaitingTrigger, 0f);
        internal static readonly EndgameStatsReading Unreadable
            = new EndgameStatsReading(EndgameStatsClipState.Unreadable, 0f);
    }

    /// <summary>
    /// Counts triggers so that a reading can ignore any trigger noted before the current epoch
    /// began.
    /// </summary>
    internal sealed class EndgameStatsTriggerEpoch {
        private int _triggers;
        private int _epochTriggers;
        private int _lastTriggerFrame;

        internal void BeginEpoch() => _epochTriggers = _triggers;
        internal void NoteTrigger(int frame) {
            _triggers++;
            _lastTriggerFrame = frame;
        }
        /// <summary>
        /// Needs at least one trigger since BeginEpoch, and the frame must be two or more past the
        /// last trigger frame. Example: a trigger noted on frame 10 is not current on frame 11, but
        /// is current on frame 12.
        /// </summary>
        internal bool IsTriggerCurrent(int frame) => _triggers > _epochTriggers && frame > _lastTriggerFrame + 1;

        /// <summary>
        /// The order of checks sets priority: a missing animator wins first, then a stale trigger,
        /// and only then an unreadable clip.
        /// </summary>
        internal EndgameStatsReading Read(int frame, bool hasAnimator, bool clipReadable, float clipSeconds) {
            if (!hasAnimator) return EndgameStatsReading.NoAnimator;
            if (!IsTriggerCurrent(frame)) return EndgameStatsReading.AwaitingTrigger;
            if (!clipReadable) return EndgameStatsReading.Unreadable;
            return EndgameStatsReading.Playing(clipSeconds);
        }
    }

    /// <summary>
    /// Follows the clip time while the clip keeps advancing. Once the clip has not risen for
    /// StallSeconds, or stops reporting Playing, the clock runs on by real time multiplied by the
    /// speed. The result does not go backwards while the speed is non-negative.
    /// </summary>
    internal sealed class PerformanceReportClock {
        internal const float StallSeconds = 0.5f;
        private readonly float _speed;
        private float _seconds;
        private float _clipRoseAt;
        private float _readAt = -1f;
        private float _clip = -1f;

        internal PerformanceReportClock(float speed) => _speed = speed;

        internal float Read(float realtime, EndgameStatsReading reading) {
            // The first read, and any read where realtime has not moved forward, adds no time.
            float delta = _readAt >= 0f && realtime > _readAt ? realtime - _readAt : 0f;
            _readAt = realtime;
            if (reading.State == EndgameStatsClipState.Playing) {
                // _clip starts at -1, so the first Playing reading always counts as a rise and
                // starts the stall window.
                if (reading.ClipSeconds > _clip) { _clip = reading.ClipSeconds; _clipRoseAt = realtime; }
                // While following the clip, this frame's real-time delta is dropped, so time is
                // not counted twice. Example: the clip reads 1.0 from realtime 10.0 onward. It
                // returns 1.0 until 10.5, then adds (realtime minus last read) times the speed on
                // each later read.
                if (realtime - _clipRoseAt < StallSeconds) {
                    if (reading.ClipSeconds > _seconds) _seconds = reading.ClipSeconds;
                    return _seconds;
                }
            }
            _seconds += delta * _speed;
            return _seconds;
        }
    }

    internal sealed class EndgameStatsSpeedHold {
        private UnityEngine.Animator _animator;
        private float _foundSpeed;
        private float _heldSpeed;

        internal bool Hold(UnityEngine.Animator animator, float speed, out float foundSpeed) {
            Release(out _);
            foundSpeed = 0f;
            // The negated comparison also rejects a NaN speed. Speeds of 1 or more leave the
            // animator untouched, and any earlier hold has already been released.
            if (animator == null || !(speed < 1f)) return false;
            foundSpeed = animator.speed;
            _animator = animator;
            _foundSpeed = foundSpeed;
            _heldSpeed = speed;
            animator.speed = speed;
            return true;
        }

        internal bool Release(out bool gaveBack) {
            UnityEngine.Animator animator = _animator;
            _animator = null;
            gaveBack = false;
            // The object cast tests the plain reference, so an animator destroyed since Hold still
            // counts as held (returns true). The Unity null check that follows then skips
            // restoring its speed.
            if ((object)animator == null) return false;
            // Gives back the original speed only if the speed is still the held value. A speed
            // that someone else changed in the meantime is left as it is, and gaveBack stays
            // false.
            if (animator != null && animator.speed == _heldSpeed) {
                animator.speed = _foundSpeed;
                gaveBack = true;
            }
            return true;
        }
    }

    internal static partial class ContractPerformanceReportUi {
        private sealed partial class LegacyReportCells : IPerformanceReportCells {
            public bool Reveal(int index) {
                ReportCellVisual visual = _amounts[index].Visual;
                // Returning false makes RevealCell skip the fade tween for a cell with no visual.
                if (visual == null) return false;
                SetCellVisible(visual, true);
                return true;
            }
            public void Fade(int index, float alpha) => ApplyCellAlpha(_amounts[index].Visual, alpha);
            public void Activate(int index) => SetCellActive(_amounts[index].Visual, true);
            public void SetValue(int index, string value) {
                TMPro.TextMeshProUGUI text = _amounts[index].Text;
                if (text != null) text.text = value;
            }
            public void Scan(int index, float progress, int direction)
                => SetActiveScanlineProgress(_amounts[index].Visual, progress, direction);
            public void ShowDirection(int index, bool shown) {
                AnimatedAmount amount = _amounts[index];
                SetFinalQuotaDirectionArrowActive(amount.Visual, amount.Box, shown);
            }
            /// <summary>
            /// Flash reads visual.Fill without a null check. It depends on this returning false for
            /// a missing visual, because FlashCellConfirm only flashes after Confirm succeeds.
            /// </summary>
            public bool Confirm(int index, bool strong) => _amounts[index].Visual != null;
            public void Flash(int index, float pulse, bool strong) {
                ReportCellVisual visual = _amounts[index].Visual;
                // The border blends from neutral toward active as the pulse rises. The fill keeps
                // the active colour, with an alpha that scales with the pulse.
                ApplyBorderColor(visual, UnityEngine.Color.Lerp(NeutralColor, ActiveColor, pulse));
                if (visual.Fill != null) visual.Fill.color = new UnityEngine.Color(
                    ActiveColor.r, ActiveColor.g, ActiveColor.b, strong ? 0.2f * pulse : ConfirmFlashSeconds * pulse);
            }
            public void Deactivate(int index) => SetCellActive(_amounts[index].Visual, false);
            public void ShowFooter() => ShowFooterTexts(_footers);
            public void End() { }
        }

        /// <summary>The production sequence's single side-effecting and timing boundary.</summary>
        private sealed class ReportSequenceHost : IPerformanceReportSequenceHost {
            private readonly HUDManager _hud;
            private readonly IPerformanceReportCells _cells;
            private readonly int _visibleBoxCount;
            private readonly bool _preview;

            internal ReportSequenceHost(HUDManager hud, IPerformanceReportCells cells,
                int visibleBoxCount, bool preview, float speed) {
                _hud = hud;
                _cells = cells;
                _visibleBoxCount = visibleBoxCount;
                _preview = preview;
                Speed = speed;
            }

            public float UnscaledDeltaTime => UnityEngine.Time.unscaledDeltaTime;
            public float Realtime => UnityEngine.Time.realtimeSinceStartup;
            public float Speed { get; }

            public EndgameStatsReading ReadEndgameStats() => ReadEndgameStatsForReport(_hud);

            public void OpenReport() {
                XpHandoff.OpenReport(UnityEngine.Time.realtimeSinceStartup);
                SuppressControlTipLinesForReport(_hud, true);
            }

            public void Engaged() => ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] Performance report sequence engaged: "
                + $"boxes={_visibleBoxCount}, sequenceItems={_cells.Count}, "
                + $"animatedValues={CountAnimatedReportValueCells(_cells)}, preview={_preview}.");

            /// <summary>
            /// Silent when the effective volume is not positive (NaN included), when there is no
            /// HUD or UI audio source, or when the clip cannot be resolved. Missing settings count
            /// as audio off, volume 0 and boost 1.
            /// </summary>
            public void Play(PerformanceReportCue cue) {
                float gain = PerformanceReportAudioPolicy.Gain(cue);
                float linear = PerformanceReportAudioPolicy.EffectiveVolume(gain,
                    ContractsBootstrap.ContractHudAudioEnabled != null && ContractsBootstrap.ContractHudAudioEnabled.Value,
                    ContractsBootstrap.ContractHudAudioVolume != null ? ContractsBootstrap.ContractHudAudioVolume.Value : 0f);
                if (!(linear > 0f) || _hud == null || _hud.UIAudio == null) return;
                UnityEngine.AudioClip clip = ResolveReportClip(_hud, PerformanceReportAudioPolicy.Clip(cue));
                if (clip == null) return;
                float boost = PerformanceReportAudioPolicy.ClampReportCueBoost(
                    ContractsBootstrap.ContractHudAudioReportCueBoost != null
                        ? ContractsBootstrap.ContractHudAudioReportCueBoost.Value : 1f);
                _hud.UIAudio.PlayOneShot(ReportCueBoosts.Resolve(clip, boost), linear);
            }

            /// <summary>
            /// Closes the report's hand-off window before starting the XP window, and only then
            /// brings back the control tips that OpenReport hid.
            /// </summary>
            public void HandOff() {
                XpHandoff.CloseReport(UnityEngine.Time.realtimeSinceStartup);
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts.ReportDiag] Performance report sequence handing off to the existing XP window: "
                    + XpHandoff.FormatForLog() + ".");
                StartXpHandoff(_hud);
                RestoreControlTipLinesAfterReportClose(_hud);
            }

            /// <summary>
            /// ElementAtOrDefault returns null for arrays that are too short, and ?. covers missing
            /// arrays, so a missing sound leaves Play silent instead of throwing.
            /// </summary>
            private static UnityEngine.AudioClip ResolveReportClip(HUDManager hud, PerformanceReportClip clip) {
                switch (clip) {
                    case PerformanceReportClip.ComputerBeep4:
                        return hud.dialogueBleeps?.ElementAtOrDefault(3);
                    case PerformanceReportClip.TipsHUD2:
                        return hud.tipsSFX?.ElementAtOrDefault(1);
                    case PerformanceReportClip.LevelUp:
                        return hud.levelIncreaseSFX;
                    case PerformanceReportClip.LevelDown:
                        return hud.levelDecreaseSFX;
                    default:
                        return null;
                }
            }
        }

        /// <summary>Concrete port over the vanilla scoreboard's repeated player rows.</summary>
        private sealed class StockPlayerRows : IPerformanceReportStockRows {
            /// <summary>
            /// The first four player rows are left to the animated report. Only rows from index 4
            /// up to the eighth on-screen slot are hidden and then brought back one by one.
            /// </summary>
            private const int AnimatedSlots = 4;
            private const int OnScreenSlots = 8;
            private readonly EndOfGameStatUIElements _stats;

            internal StockPlayerRows(EndOfGameStatUIElements stats) => _stats = stats;

            public int Count {
                get {
                    if (_stats == null || _stats.playerStates == null || _stats.playerNotesText == null) {
                        return 0;
                    }
                    // Takes the shorter of the two arrays and caps it at eight. Example: 6 states
                    // and 5 note texts give min(5, 8) = 5, which leaves 1 row to stage.
                    int available = System.Math.Min(System.Math.Min(_stats.playerStates.Length, _stats.playerNotesText.Length), OnScreenSlots);
                    return System.Math.Max(0, available - AnimatedSlots);
                }
            }

            public void HideAll() {
                int first = AnimatedSlots;
                int last = first + Count;
                for (int i = first; i < last; i++) {
                    Hide(_stats.playerStates[i]);
                    Hide(_stats.playerNotesText[i]);
                }
            }

            public void Show(int index) {
                if (index < 0 || index >= Count) {
                    return;
                }
                ShowHidden(_stats.playerStates[AnimatedSlots + index]);
                ShowHidden(_stats.playerNotesText[AnimatedSlots + index]);
            }

            public void ShowAll() => ShowHiddenStockRows();

            /// <summary>
            /// Records only the objects this call actually deactivated. ShowHidden reactivates an
            /// object only when it comes out of that shared set, so rows hidden elsewhere stay
            /// hidden.
            /// </summary>
            private static void Hide(UnityEngine.Component part) {
                if (part == null || !part.gameObject.activeSelf) return;
                part.gameObject.SetActive(false);
                HiddenStockRowObjects.Add(part.gameObject);
            }

            private static void ShowHidden(UnityEngine.Component part) {
                if (part == null) return;
                if (HiddenStockRowObjects.Remove(part.gameObject)) part.gameObject.SetActive(true);
            }
        }

        private sealed class NoteLabelState {
            internal UnityEngine.Vector2 OffsetMin;
            internal UnityEngine.Vector2 OffsetMax;
            internal bool HasRect;
            internal bool RichText;
            internal bool WordWrapping;
            internal TMPro.TextOverflowModes OverflowMode;
            internal TMPro.TextAlignmentOptions Alignment;
            internal bool AutoSizing;
            internal float FontSizeMin;
            internal float FontSizeMax;
            internal float FontSize;
            internal float LineSpacing;
            internal UnityEngine.Vector4 Margin;
            internal UnityEngine.Color Color;
        }

        private struct VanillaGridPlacement {
            internal float MinX;
            internal float MaxX;
            internal float SlotBottomY;
            internal float BlockTopY;
            internal float BlockBottomY;
        }

        private enum XpHandoffPhase {
            ReShow = 0,
            Hold = 1,
            Window = 2,
        }

        /// <summary>
        /// Uses one speed, read from the host at construction, both for the clock's fallback rate
        /// and for every tween step.
        /// </summary>
        private sealed class ReportSequence {
            private readonly IPerformanceReportSequenceHost _host;
            private readonly IPerformanceReportCells _cells;
            private readonly bool _preview;
            private readonly IPerformanceReportStockRows _stockRows;
            private readonly float _speed;
            private readonly PerformanceReportClock _clock;
            private bool _footerShown;
            private int _stockRowCount;
            private int _stockRowsShown;

            internal ReportSequence(IPerformanceReportSequenceHost host,
                IPerformanceReportCells cells, bool preview, IPerformanceReportStockRows stockRows) {
                _host = host;
                _cells = cells;
                _preview = preview;
                _stockRows = stockRows;
                _speed = host.Speed;
                _clock = new PerformanceReportClock(_speed);
            }

            /// <summary>
            /// Each access reads the animation again and advances the clock's state, so reading it
            /// is not free of side effects.
            /// </summary>
            private float ClipSeconds => _clock.Read(_host.Realtime, _host.ReadEndgameStats());
            /// <summary>
            /// Uses unscaled delta time, so the tweens ignore Time.timeScale.
            /// </summary>
            private float TweenStep => _host.UnscaledDeltaTime * _speed;

            /// <summary>
            /// The order is: open the report, begin the cells, hide the extra stock rows, fill in
            /// the starting values, then wait for the intro. After that, each box either plays on
            /// its beat or settles at once if it is late. The footer, End and the body fade come
            /// last.
            /// </summary>
            internal System.Collections.IEnumerator Run() {
                int count = _cells.Count;
                // Preview runs neither open nor hand off the real report.
                if (!_preview) _host.OpenReport();
                try {
                    _cells.Begin();
                    _stockRowCount = _stockRows != null ? _stockRows.Count : 0;
                    if (_stockRowCount > 0) _stockRows.HideAll();
                    _host.Engaged();
                    for (int i = 0; i < count; i++) {
                        ContractPerformanceReportBox box = _cells.Box(i);
                        // Every cell gets its starting text before the intro wait, so values are
                        // already in place when cells appear.
                        _cells.Prepare(i, box != null ? FormatInitialAmount(box) : null);
                    }

                    yield return WaitForIntro();
                    int ordinary = 0;
                    for (int i = 0; i < count; i++) {
                        ContractPerformanceReportBox box = _cells.Box(i);
                        if (box != null) {
                            bool grade = box.Kind == ReportPerformanceBoxKind.Grade;
                            // The grade box always uses beat slot 0. Ordinary boxes number
                            // themselves in order among the non-null boxes.
                            int slot = grade ? 0 : ordinary++;
                            float beat = CellBeatSeconds(slot, grade);
                            // Puts the footer in before the first cell whose beat falls after the
                            // scrap-line beat.
                            if (!_footerShown && beat > ScrapLineBeatSeconds) yield return ShowFooterOnBeat();
                            // A late cell jumps straight to its final state, with no fade,
                            // countdown, flash or sound.
                            if (IsLate(beat)) {
                                SettleCell(i, box);
                            } else {
                                yield return WaitForClip(beat);
                                yield return PlayCell(i, box, grade);
                            }
                        }
                    }
                    if (!_footerShown) yield return ShowFooterOnBeat();
                    _cells.End();
                    yield return WaitForClip(BodyFadeEndSeconds);
                } finally {
                    _cells.End();
                    if (!_preview) _host.HandOff();
                    if (_stockRowCount > 0) _stockRows.ShowAll();
                }
            }

            /// <summary>
            /// Gives up after ReportIntroTimeoutSeconds of real time. It yields plain nulls, so the
            /// footer and stock rows do not advance during the intro.
            /// </summary>
            private System.Collections.IEnumerator WaitForIntro() {
                float giveUpAt = _host.Realtime + ReportIntroTimeoutSeconds;
                while (!IsIntroOver(_host.ReadEndgameStats()) && _host.Realtime < giveUpAt) {
                    yield return null;
                }
            }

            /// <summary>
            /// NoAnimator and Unreadable count as over, so the report never waits on a clip it
            /// cannot read.
            /// </summary>
            private static bool IsIntroOver(EndgameStatsReading reading) {
                switch (reading.State) {
                    case EndgameStatsClipState.AwaitingTrigger: return false;
                    case EndgameStatsClipState.Playing: return reading.ClipSeconds >= IntroSettleSeconds;
                    default: return true;
                }
            }

            /// <summary>
            /// A beat counts as missed once the body fade has begun, or once the clock is more than
            /// the tolerance past it.
            /// </summary>
            private bool IsLate(float beat) {
                float now = ClipSeconds;
                return now >= BodyFadeStartSeconds || now > beat + LateBeatToleranceSeconds;
            }

            /// <summary>
            /// Waits through NextFrame so the footer and the stock rows keep appearing on their own
            /// beats meanwhile.
            /// </summary>
            private System.Collections.IEnumerator WaitForClip(float seconds) {
                while (ClipSeconds < seconds) yield return NextFrame();
            }

            private object NextFrame() {
                ShowFooterIfDue();
                ShowStockRowsIfDue();
                return null;
            }

            private void ShowStockRowsIfDue() {
                // Stock row k appears on the beat of ordinary cell k. The while loop lets several
                // overdue rows appear in one frame.
                while (_stockRowsShown < _stockRowCount && ClipSeconds >= CellBeatSeconds(_stockRowsShown, false)) {
                    _stockRows.Show(_stockRowsShown++);
                }
            }

            private void ShowFooterIfDue() {
                if (!_footerShown && ClipSeconds >= ScrapLineBeatSeconds) ShowFooter();
            }

            /// <summary>
            /// If the scrap-line beat has already been missed, the footer is shown at once with no
            /// wait.
            /// </summary>
            private System.Collections.IEnumerator ShowFooterOnBeat() {
                if (!IsLate(ScrapLineBeatSeconds)) yield return WaitForClip(ScrapLineBeatSeconds);
                ShowFooter();
            }

            private void ShowFooter() {
                if (_footerShown) return;
                _footerShown = true;
                _cells.ShowFooter();
            }

            private System.Collections.IEnumerator PlayCell(int index, ContractPerformanceReportBox box, bool isGrade) {
                // The failure cue needs an exact, case-sensitive "FAILURE" override; every other
                // box plays the normal reveal cue.
                _host.Play(string.Equals(box.ValueOverride, "FAILURE",
                        System.StringComparison.Ordinal)
                    ? PerformanceReportCue.Failure : PerformanceReportCue.Reveal);
                yield return RevealCell(index);
                _cells.Activate(index);

                if (isGrade) {
                    yield return AnimateGradeLetter(index, box);
                } else if (ShouldAnimateNumeric(box)) {
                    yield return AnimateNumericAmount(index, box, GetCountdownDuration(box));
                    _host.Play(PerformanceReportCue.Settle);
                } else {
                    _cells.SetValue(index, FormatFinalAmount(box));
                }

                yield return FlashCellConfirm(index, box.IsFinalQuota);
                _cells.Deactivate(index);
            }

            /// <summary>
            /// Also sets the direction arrow, so a settled final-quota cell looks the same as one
            /// that played through.
            /// </summary>
            private void SettleCell(int index, ContractPerformanceReportBox box) {
                _cells.Reveal(index);
                _cells.Fade(index, 1f);
                _cells.SetValue(index, box.Kind == ReportPerformanceBoxKind.Grade
                    ? FormatGradeLetter(box) : FormatFinalAmount(box));
                // The arrow shows only for a final-quota box that has a start amount different
                // from its amount.
                _cells.ShowDirection(index, box.IsFinalQuota && box.HasStartAmount
                    && box.Amount != box.StartAmount);
                _cells.Deactivate(index);
            }

            /// <summary>
            /// The fade rises from 0 toward 1 over CellRevealSeconds, scaled by speed. The final
            /// Fade(1) covers a last step that stopped short of full opacity.
            /// </summary>
            private System.Collections.IEnumerator RevealCell(int index) {
                if (!_cells.Reveal(index)) yield break;
                float elapsed = 0f;
                while (elapsed < CellRevealSeconds) {
                    _cells.Fade(index, UnityEngine.Mathf.Clamp01(elapsed / CellRevealSeconds));
                    elapsed += TweenStep;
                    yield return NextFrame();
                }
                _cells.Fade(index, 1f);
            }

            private System.Collections.IEnumerator AnimateNumericAmount(
                int index, ContractPerformanceReportBox box, float duration) {
                int start = GetStartAmount(box);
                int target = GetTargetAmount(box);
                // The sign gives -1, 0 or 1, so an unchanged amount scans with no direction.
                int direction = System.Math.Sign(target - start);
                _cells.ShowDirection(index, box.IsFinalQuota && box.HasStartAmount
                    && box.Amount != box.StartAmount);
                // A countdown of 0.01 seconds or less jumps straight to the target and finishes
                // the scan.
                if (duration <= 0.01f) {
                    _cells.SetValue(index, FormatAmount(box, target));
                    _cells.Scan(index, 1f, direction);
                    yield break;
                }
                // Final-quota boxes ask GetSettlingAmount for its steady curve.
                bool steady = box.IsFinalQuota;
                float elapsed = 0f;
                while (elapsed < duration) {
                    float fraction = UnityEngine.Mathf.Clamp01(elapsed / duration);
                    _cells.SetValue(index, FormatAmount(box,
                        GetSettlingAmount(start, target, fraction, steady)));
                    _cells.Scan(index, fraction, direction);
                    elapsed += TweenStep;
                    yield return NextFrame();
                }
                _cells.SetValue(index, FormatAmount(box, target));
                _cells.Scan(index, 1f, direction);
            }

            private System.Collections.IEnumerator AnimateGradeLetter(int index, ContractPerformanceReportBox box) {
                string finalGrade = FormatGradeLetter(box);
                float elapsed = 0f;
                while (elapsed < GradeFlickerSeconds) {
                    // Maps elapsed time onto an index into GradeFlicker, clamped to the last
                    // entry. Example: with four entries and 60% elapsed, floor(2.4) gives step 2.
                    int step = UnityEngine.Mathf.Clamp((int)System.Math.Floor(
                        elapsed / GradeFlickerSeconds * GradeFlicker.Length), 0, GradeFlicker.Length - 1);
                    _cells.SetValue(index, GradeFlicker[step]);
                    elapsed += TweenStep;
                    yield return NextFrame();
                }
                _cells.SetValue(index, finalGrade);
                // A final "F", in either case, plays the failure cue instead of the grade cue.
                _host.Play(string.Equals(finalGrade, "F", System.StringComparison.OrdinalIgnoreCase)
                    ? PerformanceReportCue.Failure : PerformanceReportCue.Grade);
            }

            private System.Collections.IEnumerator FlashCellConfirm(int index, bool strong) {
                if (!_cells.Confirm(index, strong)) yield break;
                float duration = strong ? StrongConfirmFlashSeconds : ConfirmFlashSeconds;
                float elapsed = 0f;
                while (elapsed < duration) {
                    // The pulse decays from 1 toward 0 over the flash duration.
                    _cells.Flash(index, 1f - UnityEngine.Mathf.Clamp01(elapsed / duration), strong);
                    elapsed += TweenStep;
                    yield return NextFrame();
                }
            }
        }
    }
}
