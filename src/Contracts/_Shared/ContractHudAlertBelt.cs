/*
 * Builds and runs a one-line scrolling alert strip attached under a card. Build creates the
 * hierarchy once: backing, four frame edges, a clipped viewport holding the label, and a warning
 * marker. Segment lists enter through SetSegments, which hands text to ContractHudAlertContent and
 * timing to ContractHudAlertMotion. Tick advances the motion, and ApplyMotion writes alpha, scroll
 * position, entrance slide and tints, skipping any value that has not changed since the last
 * write. ObserveEdges should run before SetSegments on the same segments, because the entrance
 * flag it sets is read and cleared by the next SetSegments call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using TMPro;

using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The comms-link alert ticker, drawn beneath the card as one perimeter. A single marquee
    /// line with a warning marker on its left; queued segments run one after another in the
    /// accent colour, and failed segments draw in the danger colour.
    /// </summary>
    internal sealed class ContractHudAlertBelt
    {
        /// <summary>
        /// Belt height in pixels, also used as the measuring height for the label and as the
        /// fallback slide distance for the entrance.
        /// </summary>
        internal const float Height = 38f;
        private const float LabelFontSize = 22f;
        /// <summary>
        /// Minimum blank space, in pixels, that follows each copy of the pass text before the next
        /// copy starts.
        /// </summary>
        private const float LoopGap = 64f;
        private RectTransform _root;
        private CanvasGroup _group;
        private CanvasGroup _textGroup;
        /// <summary>
        /// Frame edges in the fixed order left, top, right, bottom; EdgeAlpha and _bottomRule rely
        /// on these indexes.
        /// </summary>
        private readonly List<UnityEngine.UI.Image> _frame = new List<UnityEngine.UI.Image>(4);
        private ContractHudLineArt _warningIcon;
        private RectTransform _labelRect;
        private TextMeshProUGUI _label;
        private readonly ContractHudAlertContent _content = new ContractHudAlertContent();
        private readonly ContractHudAlertMotion _motion = new ContractHudAlertMotion();
        /// <summary>
        /// Width of one text copy plus its trailing gap. Zero means no label has been laid out, and
        /// Tick then does nothing.
        /// </summary>
        private float _passWidth;
        /// <summary>
        /// Visible text width from Layout: the belt width minus the 48 pixels of viewport insets.
        /// </summary>
        private float _stripWidth;
        private bool _active;
        /// <summary>
        /// The -1 and NaN starting values differ from any real value, so the first ApplyMotion
        /// always writes.
        /// </summary>
        private float _lastAppliedAlpha = -1f;
        private float _lastTextAlpha = -1f;
        private float _lastAppliedX = float.NaN;
        private Color _lastFrameTint;
        private Color _lastIconTint;
        /// <summary>
        /// Parts slid together during the entrance: backing, the four frame edges, the viewport and
        /// the warning marker.
        /// </summary>
        private readonly RectTransform[] _entranceParts = new RectTransform[7];
        private RectTransform _card;
        private float _entranceSign = -1f;
        /// <summary>
        /// Current slide as a fraction of _entranceHeight, already added to every entrance part's
        /// anchors; zero means the parts are at rest.
        /// </summary>
        private float _entranceShift;
        private float _entranceHeight = Height;
        private readonly ContractHudBeltEdgeTracker _edges = new ContractHudBeltEdgeTracker();
        /// <summary>
        /// Identities of posted alerts seen on the last ObserveEdges call; swapped with _postedNext
        /// on each call, so neither list is reallocated.
        /// </summary>
        private List<string> _postedSeen = new List<string>(4);
        private List<string> _postedNext = new List<string>(4);
        /// <summary>
        /// Set by ObserveEdges when a sourced line appears, then read and cleared by the next
        /// SetSegments.
        /// </summary>
        private bool _enterPending;
        private bool _styleDirty = true;
        /// <summary>
        /// Current right anchor of the bottom rule, from 0 to 1.
        /// </summary>
        private float _ruleFill = 1f;
        private const float BackingAlpha = 0.12f;
        private UnityEngine.UI.Image _backing;
        private RectTransform _bottomRule;
        private ContractCardPresentation _style;

        internal System.Action<ContractHudBeltCues> CuesRaised;
        internal bool IsActive => _active;
        internal Transform Root => _root;
        internal bool MessageChanged => _content.MessageChanged;
        internal bool HasLethal => _content.HasLethal;
        internal string PassText => _content.Pass;
        internal ContractHudBeltCues SteadyCues() => ContractHudBeltCuePolicy.Steady(_active, HasLethal);

        /// <summary>
        /// Resets every cached value so that the new objects start hidden and unmeasured, then
        /// builds the hierarchy under the parent.
        /// </summary>
        internal void Build(Transform parent, System.Action<TextMeshProUGUI> assignFont)
        {
            _content.Clear();
            _motion.Clear();
            _frame.Clear();
            _active = false;
            _passWidth = _stripWidth = 0f;
            _lastAppliedAlpha = _lastTextAlpha = -1f;
            _lastAppliedX = float.NaN;
            _lastFrameTint = _lastIconTint = Color.clear;
            _entranceShift = 0f;
            _enterPending = false;
            _styleDirty = true;
            _ruleFill = 1f;

            // Null when the parent is not a RectTransform; the entrance then falls back to a fixed
            // downward direction.
            _card = parent as RectTransform;
            GameObject beltObj = new GameObject("AlertBelt");
            beltObj.transform.SetParent(parent, false);
            _root = beltObj.AddComponent<RectTransform>();
            // Stretches across the parent's top edge; Layout sets the vertical band through
            // offsets.
            _root.anchorMin = new Vector2(0f, 1f);
            _root.anchorMax = Vector2.one;
            _root.pivot = new Vector2(0.5f, 1f);
            beltObj.AddComponent<Canvas>();
            _group = beltObj.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            // Starts fully transparent; ApplyMotion sets the real alpha.
            _group.alpha = 0f;

            UnityEngine.UI.Image backing = CreateImage(beltObj.transform, "BeltBacking", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            backing.color = new Color(0f, 0f, 0f, BackingAlpha);
            _backing = backing;
            // Each edge is a thin strip inset from one side: 4 pixels wide on the left, 2 pixels
            // on the other three sides.
            _frame.Add(CreateImage(beltObj.transform, "BeltLeft", Vector2.zero, Vector2.up, Vector2.zero, new Vector2(4f, 0f)));
            _frame.Add(CreateImage(beltObj.transform, "BeltTop", Vector2.up, Vector2.one, new Vector2(0f, -2f), Vector2.zero));
            _frame.Add(CreateImage(beltObj.transform, "BeltRight", Vector2.right, Vector2.one, new Vector2(-2f, 0f), Vector2.zero));
            _frame.Add(CreateImage(beltObj.transform, "BeltBottom", Vector2.zero, Vector2.right, Vector2.zero, new Vector2(0f, 2f)));
            // Kept so that ApplyRuleFill can grow the bottom edge from the left in the Minimal
            // style.
            _bottomRule = _frame[3].rectTransform;

            GameObject mask = new GameObject("TickerViewport", typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
            mask.transform.SetParent(beltObj.transform, false);
            RectTransform maskRect = mask.GetComponent<RectTransform>();
            maskRect.anchorMin = Vector2.zero;
            maskRect.anchorMax = Vector2.one;
            // The 40-pixel left inset clears the warning marker, which sits at x=9 and is 23
            // pixels wide, so it ends at 32.
            maskRect.offsetMin = new Vector2(40f, 3f);
            maskRect.offsetMax = new Vector2(-8f, -3f);
            // A separate group lets the text fade on its own while the belt's alpha stays as it
            // is.
            _textGroup = mask.AddComponent<CanvasGroup>();
            _textGroup.interactable = false;
            _textGroup.blocksRaycasts = false;

            GameObject warningObj = new GameObject("WarningMarker", typeof(RectTransform));
            warningObj.transform.SetParent(beltObj.transform, false);
            _warningIcon = warningObj.AddComponent<ContractHudLineArt>();
            _warningIcon.Icon = ContractHudLineArt.Shape.Warning;
            _warningIcon.raycastTarget = false;
            RectTransform warningRect = _warningIcon.rectTransform;
            warningRect.anchorMin = warningRect.anchorMax = new Vector2(0f, 0.5f);
            warningRect.pivot = new Vector2(0f, 0.5f);
            warningRect.anchoredPosition = new Vector2(9f, 0f);
            warningRect.sizeDelta = new Vector2(23f, 23f);

            _entranceParts[0] = backing.rectTransform;
            for (int index = 0; index < _frame.Count; index++)
            {
                _entranceParts[1 + index] = _frame[index].rectTransform;
            }
            _entranceParts[5] = maskRect;
            _entranceParts[6] = warningRect;

            GameObject labelObj = new GameObject("BeltLabel");
            labelObj.transform.SetParent(maskRect, false);
            _label = labelObj.AddComponent<TextMeshProUGUI>();
            _label.fontSize = LabelFontSize;
            _label.fontStyle = FontStyles.Normal;
            _label.characterSpacing = 0f;
            _label.alignment = TextAlignmentOptions.Left;
            // No wrapping, with overflow allowed, keeps the double-length line on one row; the
            // viewport's RectMask2D does the clipping.
            _label.enableWordWrapping = false;
            _label.overflowMode = TextOverflowModes.Overflow;
            _label.richText = true;
            _label.raycastTarget = false;
            _labelRect = _label.rectTransform;
            // Anchored to the viewport's left edge at full height; RebuildLabel sets the width to
            // two pass widths.
            _labelRect.anchorMin = Vector2.zero;
            _labelRect.anchorMax = Vector2.up;
            _labelRect.pivot = new Vector2(0f, 0.5f);
            _labelRect.anchoredPosition = Vector2.zero;
            if (assignFont != null)
            {
                assignFont(_label);
            }

            // Stays hidden until SetSegments finds text; ApplyTheme pushes the first colours.
            beltObj.SetActive(false);
            ApplyTheme();
        }

        /// <summary>
        /// Places a raycast-free image between two anchor points, with pixel offsets from those
        /// anchors.
        /// </summary>
        private static UnityEngine.UI.Image CreateImage(Transform parent, string name, Vector2 min, Vector2 max, Vector2 insetMin, Vector2 insetMax)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            UnityEngine.UI.Image image = obj.AddComponent<UnityEngine.UI.Image>();
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = insetMin;
            rect.offsetMax = insetMax;
            return image;
        }

        internal void AssignFont(System.Action<TextMeshProUGUI> assignFont)
        {
            if (_label != null && assignFont != null)
            {
                assignFont(_label);
            }
        }

        /// <summary>
        /// Re-measures the label, for example after a font change. It is skipped while a swap is
        /// pending, because Tick rebuilds the label when the motion reports the swap.
        /// </summary>
        internal void Remeasure()
        {
            if (!_active || _motion.WaitingToSwap)
            {
                return;
            }
            RebuildLabel(force: true);
        }

        /// <summary>
        /// Shows or refreshes the belt from the given segments. Returns false when nothing changed;
        /// when no segment has text the belt hides.
        /// </summary>
        internal bool SetSegments(List<ContractHudAlertSegment> segments)
        {
            // Taken before any early return, so a pending entrance is dropped even when the
            // segments turn out unchanged.
            var shouldEnter = _enterPending;
            _enterPending = false;
            bool wasActive = _active;
            bool hadLethal = HasLethal;
            // False means neither the message set nor the coloured pass text changed.
            if (!_content.Set(segments, ContractUiTheme.RoleHex(ContractUiTheme.CardLook.EmphasisRole), ContractUiTheme.DangerHex))
            {
                return false;
            }
            if (!_content.HasContent)
            {
                Hide();
                return true;
            }

            // A first show lays out the text at once. A changed message goes to the motion, which
            // swaps it later through Tick. A colour-only change rebuilds now unless a swap is
            // already waiting.
            if (!_active)
            {
                _active = true;
                _motion.Show();
                RebuildLabel(force: true);
            }
            else if (_content.MessageChanged)
            {
                _motion.ChangeMessage(shouldEnter);
            }
            else if (!_motion.WaitingToSwap)
            {
                RebuildLabel(force: true);
            }
            ApplyMotion();
            // Hide deactivates the root, so it has to be switched back on here.
            if (_root != null && !_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
            }
            RaiseCues(ContractHudBeltCuePolicy.For(wasActive, true, MessageChanged, hadLethal, HasLethal));
            return true;
        }

        /// <summary>
        /// Observes the line edges, plays their audio cue and marks a pending entrance when a line
        /// was added. Returns true when a posted alert is new or an edge wakes the belt.
        /// </summary>
        internal bool ObserveEdges(List<ContractHudAlertSegment> segments)
        {
            var edges = _edges.Observe(segments);
            if (ContractHudAudioPolicy.TryBeltCue(edges, out var cue))
            {
                ContractHudAudio.Play(cue);
            }
            if ((edges & ContractHudBeltEdges.LineAdded) != 0)
            {
                _enterPending = true;
            }
            // The non-short-circuit | always runs ObservePostedAlerts, so its seen list stays
            // current even when an edge already woke the belt.
            return ObservePostedAlerts(segments) | ContractCardModeFade.BeltWakes(edges);
        }

        /// <summary>
        /// Posted alerts are segments with no Source. The result is true when any current identity
        /// was absent last call; removals alone return false. For example, last [A,B] and now [B]
        /// gives false, while now [B,C] gives true.
        /// </summary>
        private bool ObservePostedAlerts(List<ContractHudAlertSegment> segments)
        {
            var changed = false;
            _postedNext.Clear();
            for (var index = 0; segments != null && index < segments.Count; index++)
            {
                if (segments[index].Source != null)
                {
                    continue;
                }
                var id = segments[index].Identity;
                _postedNext.Add(id);
                changed |= !_postedSeen.Contains(id);
            }
            (_postedSeen, _postedNext) = (_postedNext, _postedSeen);
            return changed;
        }

        /// <summary>
        /// After this call, the next ObserveEdges treats every sourced line as added and every
        /// posted alert as new.
        /// </summary>
        internal void ResetEdges()
        {
            _edges.Reset();
            _enterPending = false;
            _postedSeen.Clear();
        }

        /// <summary>
        /// Places the belt in the band from top to top+Height below the parent's top edge, inset by
        /// sidePadding on both sides. When the rect has not been computed yet, the width comes from
        /// the parent: 500 wide with padding 10 gives 500-20-48=432.
        /// </summary>
        internal void Layout(float top, float sidePadding)
        {
            if (_root == null)
            {
                return;
            }
            _root.offsetMin = new Vector2(sidePadding, -(top + Height));
            _root.offsetMax = new Vector2(-sidePadding, -top);

            float width = Mathf.Max(0f, _root.rect.width - 48f);
            if (width <= 0f && _root.parent is RectTransform parent)
            {
                width = Mathf.Max(0f, parent.rect.width - sidePadding * 2f - 48f);
            }
            // Changes of half a pixel or less are ignored, so the text is not re-laid out for
            // rounding noise.
            if (Mathf.Abs(width - _stripWidth) <= 0.5f)
            {
                return;
            }
            _stripWidth = width;
            if (_active && !_motion.WaitingToSwap)
            {
                RebuildLabel(force: false);
            }
        }

        internal void Tick(float unscaledDeltaTime)
        {
            // Nothing scrolls until a pass width has been measured.
            if (!_active || _labelRect == null || _passWidth <= 0f)
            {
                return;
            }
            // True means the motion has reached the point where the new message should replace the
            // old text.
            if (_motion.Tick(unscaledDeltaTime))
            {
                RebuildLabel(force: true);
            }
            ApplyMotion();
        }

        internal void ApplyTheme()
        {
            ContractHudCardLook look = ContractUiTheme.CardLook;
            if (_label != null)
            {
                _label.color = ContractUiTheme.Role(look.EmphasisRole);
            }
            // The text is rebuilt only when the colour change altered the pass string and no swap
            // is waiting.
            if (_content.Recolor(ContractUiTheme.RoleHex(look.EmphasisRole), ContractUiTheme.DangerHex) &&
                _active && !_motion.WaitingToSwap)
            {
                RebuildLabel(force: true);
            }
            ApplyMotion();
        }

        /// <summary>
        /// Reference equality on the presentation skips redundant work; _styleDirty forces
        /// ApplyMotion to rewrite the edge tints even when the tint is the same.
        /// </summary>
        internal void SetStyle(ContractCardPresentation presentation)
        {
            if (presentation == _style)
            {
                return;
            }
            _style = presentation;
            _styleDirty = true;
            // Reapplied at once so a style change shows immediately.
            ApplyMotion();
        }

        /// <summary>
        /// Clears content and motion before ApplyMotion, so alpha and scroll settle at their
        /// cleared values; a Hide cue is raised only if the belt was active.
        /// </summary>
        internal void Hide()
        {
            var wasActive = _active;
            _active = false;
            _content.Clear();
            _motion.Clear();
            _passWidth = 0f;
            ApplyMotion();
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
            RaiseCues(ContractHudBeltCuePolicy.For(wasActive, false, false, false, false));
        }

        private void RaiseCues(ContractHudBeltCues cues)
        {
            if (cues != ContractHudBeltCues.None)
            {
                CuesRaised?.Invoke(cues);
            }
        }

        /// <summary>
        /// Lays out two copies of the pass text, each followed by a gap, so scrolling modulo one
        /// pass width loops seamlessly. Each pass is at least the strip width plus LoopGap, so a
        /// short message fully leaves before its copy arrives. For example, text 300 and strip 432
        /// give a pass of 496 and a gap of 196.
        /// </summary>
        private void RebuildLabel(bool force)
        {
            if (_label == null || !_content.HasContent)
            {
                return;
            }
            float textWidth = _label.GetPreferredValues(_content.Pass, 4000f, Height).x;
            // A zero measurement leaves the previous label untouched.
            if (textWidth <= 0f)
            {
                return;
            }
            float passWidth = Mathf.Max(textWidth + LoopGap, _stripWidth + LoopGap);
            // Unforced calls only rewrite when the pass width moves by more than half a pixel.
            if (!force && Mathf.Abs(passWidth - _passWidth) <= 0.5f)
            {
                return;
            }
            _passWidth = passWidth;
            // Invariant formatting keeps a dot as the decimal separator inside the rich-text space
            // tag.
            string gap = "<space=" + (passWidth - textWidth).ToString("0.###", CultureInfo.InvariantCulture) + ">";
            _label.text = _content.Pass + gap + _content.Pass + gap;
            _labelRect.sizeDelta = new Vector2(passWidth * 2f, 0f);
            // NaN makes the next ApplyMotion reposition the label for the new width.
            _lastAppliedX = float.NaN;
        }

        private void ApplyMotion()
        {
            // Belt alpha is the motion's fade times its entrance fade; each value is written only
            // when it moves by more than 0.0001.
            float alpha = _motion.Alpha * _motion.EntranceAlpha;
            if (_group != null && Mathf.Abs(alpha - _lastAppliedAlpha) > 0.0001f)
            {
                _group.alpha = alpha;
                _lastAppliedAlpha = alpha;
            }
            float textAlpha = _motion.TextAlpha;
            if (_textGroup != null && Mathf.Abs(textAlpha - _lastTextAlpha) > 0.0001f)
            {
                _textGroup.alpha = textAlpha;
                _lastTextAlpha = textAlpha;
            }
            // The offset runs from 0 down toward -passWidth and then wraps. For example, a scroll
            // distance of 600 with a pass of 496 gives x = -104.
            float x = _passWidth > 0f ? -(float)(_motion.ScrollDistance % _passWidth) : 0f;
            if (_labelRect != null)
            {
                if (float.IsNaN(_lastAppliedX) || Mathf.Abs(x - _lastAppliedX) > 0.01f)
                {
                    _labelRect.anchoredPosition = new Vector2(x, 0f);
                    _lastAppliedX = x;
                }
            }
            ApplyEntranceOffset();

            float pulseGain = _motion.PulseGain;
            ContractHudCardLook look = ContractUiTheme.CardLook;
            Color frameTint = Brighten(ContractUiTheme.Role(look.BeltFrameRole), pulseGain);
            Color iconTint = Brighten(ContractUiTheme.Role(look.EmphasisRole), pulseGain);
            // Edge tints are recomputed when the pulse changes the tint or when the style changed;
            // each edge's alpha is scaled by EdgeAlpha.
            if (frameTint != _lastFrameTint || _styleDirty)
            {
                for (int index = 0; index < _frame.Count; index++)
                {
                    UnityEngine.UI.Image edge = _frame[index];
                    if (edge != null)
                    {
                        Color edgeTint = frameTint;
                        edgeTint.a *= EdgeAlpha(_style, index);
                        edge.color = edgeTint;
                    }
                }
                if (_backing != null)
                {
                    // The Minimal style removes the dark backing; every other style keeps
                    // BackingAlpha.
                    _backing.color = new Color(0f, 0f, 0f, _style == ContractCardPresentation.Minimal ? 0f : BackingAlpha);
                }
                _lastFrameTint = frameTint;
                _styleDirty = false;
            }
            ApplyRuleFill();
            if (_warningIcon != null && iconTint != _lastIconTint)
            {
                _warningIcon.color = iconTint;
                _lastIconTint = iconTint;
            }
        }

        /// <summary>
        /// Scales RGB by the gain, clamped to 1, and leaves alpha as it is; 0.6 with a gain of 1.5
        /// gives 0.9.
        /// </summary>
        private static Color Brighten(Color tint, float gain)
        {
            return new Color(Mathf.Min(1f, tint.r * gain), Mathf.Min(1f, tint.g * gain), Mathf.Min(1f, tint.b * gain), tint.a);
        }

        /// <summary>
        /// The belt's frame keeps the card's presentation instead of reverting to a full frame. Minimal
        /// draws the bottom rule, Bracket draws the top and bottom, any other presentation all four.
        /// </summary>
        private static float EdgeAlpha(ContractCardPresentation style, int edge)
        {
            switch (style)
            {
                case ContractCardPresentation.Minimal:
                    return edge == 3 ? 1f : 0f;
                case ContractCardPresentation.Bracket:
                    return edge == 1 || edge == 3 ? 1f : 0f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Only the Minimal style animates the rule's right anchor; every other style holds it at
        /// 1. The anchor is written only when the target differs.
        /// </summary>
        private void ApplyRuleFill()
        {
            // In Minimal the bottom rule draws itself in along with the entrance.
            float target = _style == ContractCardPresentation.Minimal ? ContractHudStyleMotion.RuleFill(_motion.EntranceElapsed) : 1f;
            if (_bottomRule == null || target == _ruleFill)
            {
                return;
            }
            var max = _bottomRule.anchorMax;
            max.x = target;
            _bottomRule.anchorMax = max;
            _ruleFill = target;
        }

        /// <summary>
        /// Converts the motion's pixel offset to an anchor fraction and moves every entrance part
        /// by the difference from the last applied shift, so repeated calls never accumulate. With
        /// height 38, offset 19 and sign -1, the target is -0.5; when the offset returns to 0, the
        /// same delta undoes the shift.
        /// </summary>
        private void ApplyEntranceOffset()
        {
            float offset = _motion.EntranceOffset;
            if (offset > 0f && _entranceShift == 0f)
            {
                BeginEntrancePose();
            }
            float target = offset > 0f ? _entranceSign * offset / _entranceHeight : 0f;
            float delta = target - _entranceShift;
            // Moves under 0.001 pixels are skipped, but a return to exactly zero always applies,
            // so the parts end at rest.
            if (delta == 0f || (target != 0f && Mathf.Abs(delta * _entranceHeight) < 0.001f))
            {
                return;
            }
            Vector2 shift = new Vector2(0f, delta);
            foreach (RectTransform rect in _entranceParts)
            {
                if (rect != null)
                {
                    rect.anchorMin += shift;
                    rect.anchorMax += shift;
                }
            }
            _entranceShift = target;
        }

        /// <summary>
        /// Resolves the slide height and direction only when an entrance is about to use them.
        /// </summary>
        private void BeginEntrancePose()
        {
            // Uses the belt's measured height when layout has produced one. The direction comes
            // from comparing the belt's centre, in card space, with the card's centre.
            float measured = _root != null ? _root.rect.height : 0f;
            _entranceHeight = measured > 0f ? measured : Height;
            _entranceSign = _root != null && _card != null
                ? ContractHudAlertMotion.TowardCard(_card.InverseTransformPoint(_root.TransformPoint(_root.rect.center)).y, _card.rect.center.y)
                : -1f;
        }
    }
}
