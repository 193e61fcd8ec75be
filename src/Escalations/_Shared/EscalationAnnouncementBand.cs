using System;
using TelviVia.Contracts._Shared;
using TelviVia.Experience.UITheme;

namespace TelviVia.Escalations._Shared
{
    // Full-screen presentation of an escalation announcement, built under HUDManager's own HUDContainer
    // (or a fallback overlay canvas when that container is unavailable). The whole scene (vignette, card,
    // both rules together) hides while the pause menu is over it. The strip collapses onto the vanilla
    // alert belt when its geometry can be captured; otherwise it collapses onto a fallback rect near the
    // safe area's top-right corner.
    internal sealed class EscalationAnnouncementBand : UnityEngine.MonoBehaviour
    {
        // ---- Palette ----

        // Value scale applied to the tint for the card backing.
        private const float BackingValueScale = 0.27f;
        private const float BackingAlpha = 0.7f;
        // White blend on the rules during a flash frame.
        private const float FlashWhiteBlend = 0.85f;
        // Scanner sweep: width share of the observed target (design: ~16%), centre white blend (design 50%).
        private const float SweepWidthOfTarget = 0.16f;
        private const float SweepWhiteBlend = 0.5f;

        // Fallback target height as a share of the area height when the alert belt can't be resolved.
        private const float FallbackTargetHeightOfHeight = 0.028f;

        // Two-line window wrap rule: body text squeezing onto a third line shrinks to the largest relative
        // size that keeps it to two lines (down to this floor, never below it).
        private const float BodyMinFontUnits = 12f;
        private const int BodyFitIterations = 10;
        private const string OneLineReference = "A";
        private const string TwoLineReference = "A\nA";

        private static EscalationAnnouncementBand _current;
        private static UnityEngine.Canvas _fallbackCanvas;
        private static TMPro.TMP_FontAsset _fallbackFont;
        private static bool _fallbackFontSearched;
        private const float MinCardUnit = 0.0001f;
        private const float FallbackCanvasReferenceWidth = 1920f;
        private const float FallbackCanvasReferenceHeight = 1080f;
        private const int FallbackCanvasSortingOrder = 101;

        private UnityEngine.RectTransform _root;
        private UnityEngine.CanvasGroup _rootGroup;
        private EscalationBandVignette _vignette;
        private UnityEngine.RectTransform _band;
        private UnityEngine.CanvasGroup _bandGroup;
        private UnityEngine.UI.Image _backing;
        private UnityEngine.UI.Image _ruleTop;
        private UnityEngine.UI.Image _ruleBottom;
        private UnityEngine.RectTransform _text;
        private UnityEngine.CanvasGroup _textGroup;
        private ContractHudLineArt _icon;
        private TMPro.TextMeshProUGUI _header;
        private TMPro.TextMeshProUGUI _body;
        private UnityEngine.UI.Image _sweep;
        private EscalationAnnouncementCopy _copy;
        private float _naturalHeightUnits;
        private float _lastCardUnit;

        // Decode scramble state: once every target character is resolved the targets are stamped once and
        // per frame work stops.
        private bool _decodeDone;
        private int _lastDecodeFrame;
        private int _lastHeaderResolved;
        private int _lastBodyResolved;
        private char[] _headerBuffer = Array.Empty<char>();
        private char[] _bodyBuffer = Array.Empty<char>();

        // Per-frame locals and change-detection memory so frames that reuse the same geometry write nothing.
        private readonly UnityEngine.Vector3[] _corners = new UnityEngine.Vector3[4];
        private UnityEngine.Color _primary;
        private UnityEngine.Color _bodyColor;
        private UnityEngine.Color _backingColor;
        private UnityEngine.Color _accent;
        private UnityEngine.Color _accentBacking;
        private UnityEngine.Color _danger;
        private UnityEngine.Color _white;
        private UnityEngine.Vector2 _lastBandPosition;
        private UnityEngine.Vector2 _lastBandSize;
        private UnityEngine.Color _lastRuleColor;
        private UnityEngine.Color _lastBackingColor;
        private float _lastBandAlpha;
        private float _lastTextAlpha;
        private float _lastRootAlpha = 1f;
        private float _lastVignetteAlpha;
        private bool _sweepVisible;
        /// <summary>
        /// 3.95 is the parked time: GoIdle resets to it and Play restarts at zero, so a band that
        /// never played starts idle rather than mid-timeline.
        /// </summary>
        private float _t = 3.95f;

        /// <summary>
        /// Returns the single live band, rebuilding it when the container it should sit under has
        /// changed; a band under the old container is destroyed first so two never coexist.
        /// </summary>
        internal static EscalationAnnouncementBand Ensure()
        {
            var parent = ResolveVanillaHudContainer();
            var container = parent != null ? parent : EnsureFallbackCanvas().transform;
            // Reuse only when the band is still parented to the container chosen this call; a band
            // left on the fallback canvas after the HUD returns is rebuilt under the HUD.
            if (_current != null && _current.transform.parent == container)
            {
                return _current;
            }
            if (_current != null)
            {
                UnityEngine.Object.Destroy(_current.gameObject);
            }
            _current = null;
            // Once the vanilla container is back the fallback canvas has no band left on it and is
            // removed; it is built again on a later call if the container goes away.
            if (parent != null && _fallbackCanvas != null)
            {
                UnityEngine.Object.Destroy(_fallbackCanvas.gameObject);
                _fallbackCanvas = null;
            }
            // If Build throws, _current stays null and the exception reaches the caller.
            _current = Build(container);
            return _current;
        }

        /// <summary>
        /// Parks the current band without destroying it, so the next Ensure can reuse it.
        /// </summary>
        internal static void HideCurrent()
        {
            if (_current != null)
            {
                _current.GoIdle();
            }
        }

        private static UnityEngine.Transform ResolveVanillaHudContainer()
        {
            var hud = HUDManager.Instance;
            var container = hud != null ? hud.HUDContainer : null;
            return container != null ? container.transform : null;
        }

        // Dedicated 1080p overlay canvas for when the vanilla HUD container is unavailable; it survives scene
        // loads and is destroyed once the HUD container is back.
        private static UnityEngine.Canvas EnsureFallbackCanvas()
        {
            if (_fallbackCanvas != null)
            {
                return _fallbackCanvas;
            }
            var canvasObject = new UnityEngine.GameObject("ZENRIRIX_EscalationBandCanvas");
            UnityEngine.Object.DontDestroyOnLoad(canvasObject);
            _fallbackCanvas = canvasObject.AddComponent<UnityEngine.Canvas>();
            _fallbackCanvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
            _fallbackCanvas.sortingOrder = FallbackCanvasSortingOrder;
            var scaler = canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new UnityEngine.Vector2(FallbackCanvasReferenceWidth, FallbackCanvasReferenceHeight);
            // A match of 1 scales by height only: a 2560x1440 screen scales by 1440/1080 = 1.333
            // whatever its width.
            scaler.matchWidthOrHeight = 1f;
            return _fallbackCanvas;
        }

        /// <summary>
        /// Builds the root, its canvas group and all children, then leaves the root inactive until
        /// Play turns it on.
        /// </summary>
        private static EscalationAnnouncementBand Build(UnityEngine.Transform parent)
        {
            // Every child takes the container's layer so a camera culling by layer treats the band
            // like the HUD it sits in.
            var layer = parent.gameObject.layer;
            var rootObject = new UnityEngine.GameObject("ZENRIRIX_EscalationBand", typeof(UnityEngine.RectTransform));
            rootObject.layer = layer;
            rootObject.transform.SetParent(parent, false);
            var root = (UnityEngine.RectTransform)rootObject.transform;
            Stretch(root);
            // Own sorting context: the escalation HUD draws above vanilla's HUD regardless of where in
            // hierarchy order this container lands.
            rootObject.AddComponent<UnityEngine.Canvas>();
            var group = rootObject.AddComponent<UnityEngine.CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            var band = rootObject.AddComponent<EscalationAnnouncementBand>();
            // A half-built hierarchy is destroyed before the exception propagates, so no orphan
            // root stays under the container.
            try
            {
                band.BuildChildren(root, layer);
            }
            catch
            {
                UnityEngine.Object.Destroy(rootObject);
                throw;
            }
            // Deactivated so nothing shows and Update does not run before Play.
            rootObject.SetActive(false);
            return band;
        }

        private void BuildChildren(UnityEngine.RectTransform root, int layer)
        {
            _root = root;
            _rootGroup = root.GetComponent<UnityEngine.CanvasGroup>();

            // The vignette starts disabled; ApplyVignette enables it only while its alpha is above
            // the threshold.
            _vignette = CreateGraphic<EscalationBandVignette>(root, "Vignette", layer);
            Stretch(_vignette.rectTransform);
            _vignette.enabled = false;

            _band = CreateRect(root, "Band", layer);
            _band.anchorMin = _band.anchorMax = _band.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            _bandGroup = _band.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            _bandGroup.interactable = false;
            _bandGroup.blocksRaycasts = false;
            // The mask clips the text and rules while the strip shrinks during the collapse, so
            // content never spills outside the strip.
            _band.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();

            _backing = CreateGraphic<UnityEngine.UI.Image>(_band, "Backing", layer);
            Stretch(_backing.rectTransform);

            // Two thin rules flush with the strip's horizontal edges, one across the top, one across the
            // bottom.
            _ruleTop = CreateGraphic<UnityEngine.UI.Image>(_band, "RuleTop", layer);
            var ruleTop = _ruleTop.rectTransform;
            ruleTop.anchorMin = new UnityEngine.Vector2(0f, 1f);
            ruleTop.anchorMax = UnityEngine.Vector2.one;
            ruleTop.pivot = new UnityEngine.Vector2(0.5f, 1f);
            ruleTop.anchoredPosition = UnityEngine.Vector2.zero;

            _ruleBottom = CreateGraphic<UnityEngine.UI.Image>(_band, "RuleBottom", layer);
            var ruleBottom = _ruleBottom.rectTransform;
            ruleBottom.anchorMin = UnityEngine.Vector2.zero;
            ruleBottom.anchorMax = new UnityEngine.Vector2(1f, 0f);
            ruleBottom.pivot = new UnityEngine.Vector2(0.5f, 0f);
            ruleBottom.anchoredPosition = UnityEngine.Vector2.zero;

            _text = CreateRect(_band, "Text", layer);
            // Top-left anchor and pivot let FitText place children with negative y offsets
            // measured down from the strip's top edge.
            _text.anchorMin = _text.anchorMax = _text.pivot = new UnityEngine.Vector2(0f, 1f);
            _text.anchoredPosition = UnityEngine.Vector2.zero;
            _textGroup = _text.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            _textGroup.interactable = false;
            _textGroup.blocksRaycasts = false;

            _icon = CreateGraphic<ContractHudLineArt>(_text, "Icon", layer);
            _icon.Icon = ContractHudLineArt.Shape.Warning;
            var iconRect = _icon.rectTransform;
            iconRect.anchorMax = iconRect.anchorMin = new UnityEngine.Vector2(0f, 1f);
            // The icon's pivot is at its vertical middle, so FitText can centre it on the header
            // line by giving the line's midpoint.
            iconRect.pivot = new UnityEngine.Vector2(0f, 0.5f);
            iconRect.sizeDelta = new UnityEngine.Vector2(30f, 30f);

            _header = CreateText(_text, "Header", layer, false);
            _body = CreateText(_text, "Body", layer, true);

            // The sweep is parented to the root, not the band, so the band's mask does not clip it
            // and it is placed in root coordinates.
            _sweep = CreateGraphic<UnityEngine.UI.Image>(root, "Sweep", layer);
            var sweepRect = _sweep.rectTransform;
            sweepRect.pivot = sweepRect.anchorMax = sweepRect.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
            _sweep.enabled = false;
        }

        // Starts the timeline at zero, then gates and applies the first frame at once so the opening slide
        // is laid out before it shows.
        internal void Play(EscalationAnnouncementCopy copy)
        {
            _copy = copy;
            ReadColours(copy.Tone);
            AssignFont(_header);
            AssignFont(_body);
            // Buffers only grow; one sized for a long earlier message is reused for a shorter one.
            EnsureCapacity(ref _headerBuffer, copy.Header.Length);
            EnsureCapacity(ref _bodyBuffer, copy.Body.Length);
            _header.color = _primary;
            _body.color = _bodyColor;
            _icon.color = _primary;
            _t = 0f;
            _decodeDone = false;
            // The change-detection memory is reset to values a real frame can never produce (NaN,
            // negative colours and alphas), so the first Apply writes every property.
            _lastDecodeFrame = int.MinValue;
            _lastHeaderResolved = -1;
            _lastBodyResolved = -1;
            _lastBandPosition = new UnityEngine.Vector2(float.NaN, float.NaN);
            _lastBandSize = new UnityEngine.Vector2(float.NaN, float.NaN);
            _lastRuleColor = _lastBackingColor = new UnityEngine.Color(-1f, -1f, -1f, -1f);
            _lastBandAlpha = _lastTextAlpha = _lastVignetteAlpha = -1f;
            _lastCardUnit = -1f;
            _sweepVisible = false;
            _sweep.enabled = false;
            KeepOnTop();
            // The root must be active before FitText, since the text is measured while it is laid
            // out.
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
            }
            // Text is fitted once per Play; the natural height is then reused each frame for the
            // toast rect.
            _naturalHeightUnits = FitText();
            // The gate runs before the first Apply so a band played while the pause menu is open
            // never flashes visible for a frame.
            ApplyGameplayGate(GameplayUiVisibility.IsVisibleUnderPauseMenu);
            // A previous time of -1 lies before every timeline event, so a flash frame at the
            // start can still be detected.
            Apply(-1f, 0f);
        }

        private void Update()
        {
            var previousT = _t;
            // Unscaled time keeps the animation running when the game's time scale is changed or
            // zero.
            _t += UnityEngine.Time.unscaledDeltaTime;
            try
            {
                ApplyGameplayGate(GameplayUiVisibility.IsVisibleUnderPauseMenu);
                Apply(previousT, _t);
            }
            catch (Exception ex)
            {
                // A HUD helper should not take the game loop down with it.
                Bootstrap.ContractsBootstrap.Log?.LogDebug("[MoonContracts.Escalation] Escalation band stopped: " + ex.Message);
                // After a failure the band parks itself; the next Play starts again from zero.
                GoIdle();
            }
        }

        private void OnDestroy()
        {
            if (_current == this)
            {
                _current = null;
            }
        }

        private void GoIdle()
        {
            _t = 3.95f;
            if (_vignette != null) _vignette.enabled = false;
            if (_sweep != null) _sweep.enabled = false;
            _sweepVisible = false;
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }
        }

        // Whole-scene rule, not a per-field judgement: the band's content is the announcement itself.
        private void ApplyGameplayGate(bool visible)
        {
            // Only the root group's alpha changes, so the timeline keeps running hidden and the
            // band comes back at its current point when the pause menu closes.
            SetAlpha(_rootGroup, visible ? 1f : 0f, ref _lastRootAlpha);
        }

        private void Apply(float previousT, float t)
        {
            if (EscalationBandTimeline.IsIdle(t))
            {
                GoIdle();
                return;
            }
            KeepOnTop();
            var area = _root.rect;
            var safe = SafeArea(area);

            // ---- Timeline ----
            ApplyVignette(EscalationBandTimeline.VignetteAlpha(t, _copy.Tone));
            ApplyDecode(t);
            // The card's corners are read each frame so the toast follows a moving or resized
            // card; when they can't be read, TryRootRect reports failure and the observed rect is
            // the default zero rect.
            var full = Box(area);
            var resolution = EscalationToastLayout.ToastRect(
                TryRootRect(ContractHUDManager.TryGetCardWorldCorners(_corners), out var observed),
                Box(observed), full, safe, _naturalHeightUnits);
            ApplyCardUnit(EscalationToastLayout.CardUnit(resolution));
            var set = new UnityEngine.Rect(resolution.X, resolution.Y, resolution.Width, resolution.Height);
            var rect = set;
            var target = default(UnityEngine.Rect);
            var onStrip = false;
            // Before 3 seconds the strip slides sideways by a share of its own width; after that
            // it lerps from its set rect to the collapse target.
            if (t < 3f)
            {
                rect.x += EscalationBandTimeline.SlideOffset(t) * set.width;
            }
            else
            {
                // The target is resolved only during the collapse, so the alert belt is looked up
                // only once it is needed.
                onStrip = ResolveTarget(area, safe, out target);
                rect = LerpRect(set, target, EscalationBandTimeline.CollapseProgress(t));
            }
            ApplyBandRect(area, rect);

            // ---- Rule and backing accent blend (backings take no flash).
            var accentBlend = EscalationBandTimeline.AccentBlend(t);
            var ruleColor = Brighten(
                UnityEngine.Color.Lerp(_primary, _accent, accentBlend),
                EscalationBandTimeline.RuleBrightness(t));
            // The flash test takes both times, so a flash falling between two frames still lights
            // one frame even at a low frame rate.
            if (EscalationBandTimeline.FlashFrame(previousT, t))
            {
                ruleColor = UnityEngine.Color.Lerp(ruleColor, _white, FlashWhiteBlend);
            }
            // Colours are compared with their last written values so steady frames cause no
            // graphic rebuild.
            if (ruleColor != _lastRuleColor)
            {
                _ruleTop.color = ruleColor;
                _ruleBottom.color = ruleColor;
                _lastRuleColor = ruleColor;
            }
            var backingColor = UnityEngine.Color.Lerp(_backingColor, _accentBacking, accentBlend);
            if (backingColor != _lastBackingColor)
            {
                _backing.color = backingColor;
                _lastBackingColor = backingColor;
            }

            // ---- Group alphas ----
            SetAlpha(_bandGroup, EscalationBandTimeline.BandAlpha(t), ref _lastBandAlpha);
            SetAlpha(_textGroup, EscalationBandTimeline.TextAlpha(t), ref _lastTextAlpha);

            // ---- Scanner sweep - only while the strip heads for the resolved alert belt ----
            ApplySweep(t, onStrip, target, area);
        }

        // Sizes the header and body at their base font sizes, shrinking the header to fit its width and the
        // body to two lines on the 460 body width (down to the 12-unit floor), lays out icon, header and
        // body, and returns the strip's natural height in card units.
        private float FitText()
        {
            FitSingleLine(_header, _copy.Header, 32f, 422f);
            // The header height comes from a one-line reference string, so every header has the
            // same line height whatever its glyphs.
            var headerHeight = string.IsNullOrEmpty(_copy.Header) ? 0f : _header.GetPreferredValues(OneLineReference).y;
            FitBody(_body, _copy.Body);
            var bodyHeight = string.IsNullOrEmpty(_copy.Body)
                ? 0f
                : _body.GetPreferredValues(_copy.Body, 460f, float.PositiveInfinity).y;
            var naturalHeight = EscalationToastLayout.NaturalHeightUnits(headerHeight, bodyHeight);

            // Fixed offsets in card units: icon at x 20, header at x 58 with width 422 (58 + 422 =
            // 480), body at x 20 with width 460 (also ending at 480), all inside the 500-wide text
            // block.
            const float top = 10f;
            _text.sizeDelta = new UnityEngine.Vector2(500f, naturalHeight);
            _icon.rectTransform.anchoredPosition = new UnityEngine.Vector2(20f, -(top + headerHeight * 0.5f));
            var headerRect = _header.rectTransform;
            headerRect.anchoredPosition = new UnityEngine.Vector2(58f, -top);
            headerRect.sizeDelta = new UnityEngine.Vector2(422f, headerHeight);
            var bodyRect = _body.rectTransform;
            // The body starts 6 units below the header line.
            bodyRect.anchoredPosition = new UnityEngine.Vector2(20f, -(top + headerHeight + 6f));
            bodyRect.sizeDelta = new UnityEngine.Vector2(460f, bodyHeight);
            return naturalHeight;
        }

        // Shrinks a single line proportionally so it fits the given width, never below size 1.
        private static void FitSingleLine(TMPro.TextMeshProUGUI tmp, string text, float fontSize, float width)
        {
            tmp.fontSize = fontSize;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var measured = tmp.GetPreferredValues(text).x;
            if (measured > width && measured > 0f)
            {
                // Scaling is linear: a 32-unit header measuring 528 on a 422 width gets 32 * 422 /
                // 528 = 25.6.
                tmp.fontSize = UnityEngine.Mathf.Max(1f, fontSize * width / measured);
            }
        }

        // Two-line window rule: the body keeps its 22-unit size while it fits two lines at the 460 width;
        // otherwise a binary search finds the largest size that does, down to the 12-unit floor.
        private static void FitBody(TMPro.TextMeshProUGUI tmp, string text)
        {
            const float naturalSize = 22f;
            tmp.fontSize = naturalSize;
            // The search runs only when the body overflows two lines at 22 units; empty text keeps
            // 22.
            if (string.IsNullOrEmpty(text) || FitsBodyLines(tmp, text))
            {
                return;
            }
            // Ten halvings of the 12 to 22 range leave a gap of 10 / 1024, under 0.01 units. Low
            // always holds a size that fits, or the 12 floor if none does.
            var low = BodyMinFontUnits;
            var high = naturalSize;
            for (var i = 0; i < BodyFitIterations; i++)
            {
                var middle = (low + high) * 0.5f;
                tmp.fontSize = middle;
                if (FitsBodyLines(tmp, text))
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }
            // When no size in range fits, the body settles at the 12-unit floor and may still wrap
            // to three lines.
            tmp.fontSize = low;
        }

        private static bool FitsBodyLines(TMPro.TextMeshProUGUI tmp, string text)
        {
            var wrapped = tmp.GetPreferredValues(text, 460f, float.PositiveInfinity).y;
            var twoLinesTall = tmp.GetPreferredValues(TwoLineReference).y;
            // The 0.5-unit allowance keeps rounding in the measurement from rejecting text that
            // really fits two lines.
            return wrapped <= twoLinesTall + 0.5f;
        }

        // Stamps both targets once decoding completes; otherwise writes a scrambled frame whenever the
        // scramble frame or either resolved count changes.
        private void ApplyDecode(float t)
        {
            // After the final stamp no more text is written, so the typed text is never
            // overwritten by a late scramble frame.
            if (_decodeDone)
            {
                return;
            }
            if (EscalationBandTimeline.DecodeProgress(t) >= 1f)
            {
                _header.text = _copy.Header;
                _body.text = _copy.Body;
                _decodeDone = true;
                return;
            }
            var frame = EscalationBandDecode.ScrambleFrame(t);
            var headerResolved = EscalationBandDecode.ResolvedCount(_copy.Header.Length, t);
            var bodyResolved = EscalationBandDecode.ResolvedCount(_copy.Body.Length, t);
            // Text is rewritten only when the scramble frame or a resolved count changes, not on
            // every render frame.
            if (frame == _lastDecodeFrame && headerResolved == _lastHeaderResolved && bodyResolved == _lastBodyResolved)
            {
                return;
            }
            _lastDecodeFrame = frame;
            _lastHeaderResolved = headerResolved;
            _lastBodyResolved = bodyResolved;
            WriteDecoded(_header, _copy.Header, t, frame, _headerBuffer);
            WriteDecoded(_body, _copy.Body, t, frame, _bodyBuffer);
        }

        // An empty result clears the text; otherwise the buffer is written directly.
        private static void WriteDecoded(TMPro.TextMeshProUGUI tmp, string target, float t, int frame, char[] buffer)
        {
            var count = EscalationBandDecode.Write(target, t, frame, buffer);
            if (count == 0)
            {
                tmp.text = string.Empty;
                return;
            }
            // SetCharArray reads from the reused buffer, so no new string is made for each
            // scramble frame.
            tmp.SetCharArray(buffer, 0, count);
        }

        // RGB stays danger; only alpha moves, and the vignette graphic is disabled once faded out.
        private void ApplyVignette(float alpha)
        {
            // Changes of up to 0.0001 are ignored; this also keeps a fully faded vignette from
            // being touched again.
            if (UnityEngine.Mathf.Abs(alpha - _lastVignetteAlpha) <= MinCardUnit)
            {
                return;
            }
            _lastVignetteAlpha = alpha;
            var visible = alpha > MinCardUnit;
            if (visible)
            {
                _vignette.color = new UnityEngine.Color(_danger.r, _danger.g, _danger.b, alpha);
            }
            if (_vignette.enabled != visible)
            {
                _vignette.enabled = visible;
            }
        }

        private void ApplyBandRect(UnityEngine.Rect area, UnityEngine.Rect rect)
        {
            // The band is anchored at the root's centre, so its position is the offset of the
            // rect's centre from the area's centre.
            var position = rect.center - area.center;
            var size = rect.size;
            if (position != _lastBandPosition)
            {
                _band.anchoredPosition = position;
                _lastBandPosition = position;
            }
            if (size != _lastBandSize)
            {
                _band.sizeDelta = size;
                _lastBandSize = size;
            }
        }

        // Sweep only on a strip headed for the resolved alert belt: a bright slice crosses the belt while
        // the timeline's sweep is active.
        private void ApplySweep(float t, bool onStrip, UnityEngine.Rect target, UnityEngine.Rect area)
        {
            var sweeping = onStrip && EscalationBandTimeline.SweepActive(t);
            if (sweeping)
            {
                var progress = EscalationBandTimeline.SweepProgress(t);
                // Example: a 300-wide target gives a 48-wide slice, whose centre travels from xMin
                // + 24 to xMax - 24 so it never leaves the target.
                var width = target.width * SweepWidthOfTarget;
                var centerX = UnityEngine.Mathf.Lerp(
                    target.xMin + width * 0.5f, target.xMax - width * 0.5f, progress);
                var rect = _sweep.rectTransform;
                rect.anchoredPosition = new UnityEngine.Vector2(centerX, target.center.y) - area.center;
                rect.sizeDelta = new UnityEngine.Vector2(width, target.height);
                var color = UnityEngine.Color.Lerp(_accent, _white, SweepWhiteBlend);
                // Alpha follows a sine arch: zero at both ends and full at mid-sweep.
                color.a = UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * progress);
                _sweep.color = color;
            }
            // Only the enabled state is change-checked; position and colour are written each
            // sweeping frame.
            if (sweeping != _sweepVisible)
            {
                _sweep.enabled = sweeping;
                _sweepVisible = sweeping;
            }
        }

        // Strip children lay out in raw points, so the shared card unit scales the text subtree's local
        // scale and rule thickness; a non-positive card unit leaves the last scale in place.
        private void ApplyCardUnit(float cardUnit)
        {
            // A card unit at or below 0.0001, or one within 1e-5 of the last one, changes nothing.
            if (cardUnit <= MinCardUnit || UnityEngine.Mathf.Abs(cardUnit - _lastCardUnit) <= 1e-5f)
            {
                return;
            }
            _lastCardUnit = cardUnit;
            _text.localScale = new UnityEngine.Vector3(cardUnit, cardUnit, 1f);
            // Rules stay 2 card units thick; at a card unit of 0.5 they are 1 unit tall.
            var rule = new UnityEngine.Vector2(0f, 2f * cardUnit);
            _ruleTop.rectTransform.sizeDelta = rule;
            _ruleBottom.rectTransform.sizeDelta = rule;
        }

        // Draw order within the container is draw order on the screen; re-landing as the last child keeps
        // the strip above its siblings.
        private void KeepOnTop()
        {
            var parent = _root.parent;
            // Re-parenting only when not already last avoids reordering the hierarchy every frame.
            if (parent != null && _root.GetSiblingIndex() != parent.childCount - 1)
            {
                _root.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Screen.safeArea is in screen pixels; each edge is turned into a 0 to 1 fraction and
        /// mapped onto the root rect, so the box matches the canvas's own units.
        /// </summary>
        private static EscalationToastBox SafeArea(UnityEngine.Rect area)
        {
            var safe = UnityEngine.Screen.safeArea;
            // Width and height are at least 1 so a zero-sized screen never divides by zero.
            var screenWidth = UnityEngine.Mathf.Max(1f, UnityEngine.Screen.width);
            var screenHeight = UnityEngine.Mathf.Max(1f, UnityEngine.Screen.height);
            var xMin = area.xMin + area.width * UnityEngine.Mathf.Clamp01(safe.xMin / screenWidth);
            var xMax = area.xMin + area.width * UnityEngine.Mathf.Clamp01(safe.xMax / screenWidth);
            var yMin = area.yMin + area.height * UnityEngine.Mathf.Clamp01(safe.yMin / screenHeight);
            var yMax = area.yMin + area.height * UnityEngine.Mathf.Clamp01(safe.yMax / screenHeight);
            return new EscalationToastBox(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        private static EscalationToastBox Box(UnityEngine.Rect rect)
        {
            return new EscalationToastBox(rect.xMin, rect.yMin, rect.width, rect.height);
        }

        private bool TryRootRect(bool filled, out UnityEngine.Rect rect)
        {
            rect = default;
            if (!filled)
            {
                return false;
            }
            // The four world corners are brought into root space and their bounds taken, so a
            // rotated or scaled source still gives an upright rect.
            var first = _root.InverseTransformPoint(_corners[0]);
            float left = first.x, right = first.x, bottom = first.y, top = first.y;
            for (var i = 1; i < _corners.Length; i++)
            {
                var point = _root.InverseTransformPoint(_corners[i]);
                left = UnityEngine.Mathf.Min(left, point.x);
                right = UnityEngine.Mathf.Max(right, point.x);
                bottom = UnityEngine.Mathf.Min(bottom, point.y);
                top = UnityEngine.Mathf.Max(top, point.y);
            }
            // Rects no wider than 1 or no taller than 0.5 are treated as unresolved, so a
            // collapsed or hidden source never becomes a target.
            if (right - left <= 1f || top - bottom <= 0.5f)
            {
                return false;
            }
            rect = UnityEngine.Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }

        // Destination: the vanilla alert belt's world corners projected into root space. When they are
        // unavailable, a fallback rect inset from the safe area's top-right corner is used and the call
        // reports no strip.
        private bool ResolveTarget(UnityEngine.Rect area, EscalationToastBox safe, out UnityEngine.Rect target)
        {
            if (TryRootRect(ContractHUDManager.TryGetAlertBeltWorldCorners(_corners), out target))
            {
                return true;
            }
            // The inset is 24 units of a 1080-high area, scaled to the actual height; the fallback
            // target is 19.5% of the area wide and 2.8% of it tall.
            var inset = area.height * (24f / 1080f);
            var width = area.width * 0.195f;
            var height = area.height * FallbackTargetHeightOfHeight;
            target = new UnityEngine.Rect(safe.XMax - inset - width, safe.YMax - inset - height, width, height);
            return false;
        }

        // ---- Colour resolution ----

        // Calm leads with the HUD accent, other tones with danger; lethal also tints the body.
        private void ReadColours(EscalationAnnouncementTone tone)
        {
            _white = ContractUiTheme.White;
            _accent = ContractUiTheme.HudAccent;
            _danger = ContractUiTheme.Danger;
            _primary = tone == EscalationAnnouncementTone.Calm ? _accent : _danger;
            _bodyColor = tone == EscalationAnnouncementTone.Lethal ? _danger : _white;
            // Both backings are computed up front so each frame only has to lerp between them by
            // the accent blend.
            _backingColor = Backing(_primary);
            _accentBacking = Backing(_accent);
        }

        private static UnityEngine.Color Backing(UnityEngine.Color tint)
        {
            return new UnityEngine.Color(
                tint.r * BackingValueScale, tint.g * BackingValueScale, tint.b * BackingValueScale, BackingAlpha);
        }

        // Scales the RGB channels by the gain, clamped to full value.
        private static UnityEngine.Color Brighten(UnityEngine.Color tint, float gain)
        {
            return new UnityEngine.Color(
                UnityEngine.Mathf.Min(1f, tint.r * gain),
                UnityEngine.Mathf.Min(1f, tint.g * gain),
                UnityEngine.Mathf.Min(1f, tint.b * gain),
                tint.a);
        }

        private static UnityEngine.Rect LerpRect(UnityEngine.Rect from, UnityEngine.Rect to, float t)
        {
            // Unclamped lerp lets collapse progress above 1 or below 0 carry the rect past either
            // end instead of stopping there.
            return UnityEngine.Rect.MinMaxRect(
                UnityEngine.Mathf.LerpUnclamped(from.xMin, to.xMin, t),
                UnityEngine.Mathf.LerpUnclamped(from.yMin, to.yMin, t),
                UnityEngine.Mathf.LerpUnclamped(from.xMax, to.xMax, t),
                UnityEngine.Mathf.LerpUnclamped(from.yMax, to.yMax, t));
        }

        private static void SetAlpha(UnityEngine.CanvasGroup group, float alpha, ref float last)
        {
            // The change test uses the same 0.0001 threshold as the vignette; the first write
            // after Play always happens because last starts at -1.
            if (UnityEngine.Mathf.Abs(alpha - last) <= MinCardUnit)
            {
                return;
            }
            group.alpha = alpha;
            last = alpha;
        }

        private static void EnsureCapacity(ref char[] buffer, int length)
        {
            if (buffer.Length < length)
            {
                buffer = new char[length];
            }
        }

        // The vanilla HUD clock's font asset and material are used when available; otherwise the first
        // 3270-named font asset is the fallback.
        private static void AssignFont(TMPro.TextMeshProUGUI tmp)
        {
            var hud = HUDManager.Instance;
            var clock = hud != null ? hud.clockNumber : null;
            // The clock's material goes with its font so the text matches the HUD's look; the
            // fallback font keeps whatever material it already had.
            if (clock != null && clock.font != null)
            {
                if (tmp.font != clock.font)
                {
                    tmp.font = clock.font;
                }
                var material = clock.fontSharedMaterial;
                if (material != null && tmp.fontSharedMaterial != material)
                {
                    tmp.fontSharedMaterial = material;
                }
                return;
            }
            var fallback = ResolveFallbackFont();
            if (fallback != null && tmp.font != fallback)
            {
                tmp.font = fallback;
            }
        }

        private static TMPro.TMP_FontAsset ResolveFallbackFont()
        {
            // The search for the fallback font runs once per session, even when nothing is found,
            // because FindObjectsOfTypeAll scans every loaded asset.
            if (_fallbackFontSearched)
            {
                return _fallbackFont;
            }
            _fallbackFontSearched = true;
            var fonts = UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
            for (var i = 0; i < fonts.Length; i++)
            {
                if (fonts[i] != null && fonts[i].name.Contains("3270"))
                {
                    _fallbackFont = fonts[i];
                    break;
                }
            }
            return _fallbackFont;
        }

        // ---- Authoring helpers ----

        private static UnityEngine.RectTransform CreateRect(UnityEngine.Transform parent, string name, int layer)
        {
            var gameObject = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
            gameObject.layer = layer;
            gameObject.transform.SetParent(parent, false);
            return (UnityEngine.RectTransform)gameObject.transform;
        }

        private static T CreateGraphic<T>(UnityEngine.Transform parent, string name, int layer)
            where T : UnityEngine.UI.Graphic
        {
            var graphic = CreateRect(parent, name, layer).gameObject.AddComponent<T>();
            // Raycasts are off on every graphic so the band never takes clicks away from the game
            // UI under it.
            graphic.raycastTarget = false;
            return graphic;
        }

        private static TMPro.TextMeshProUGUI CreateText(UnityEngine.Transform parent, string name, int layer, bool wrap)
        {
            var tmp = CreateGraphic<TMPro.TextMeshProUGUI>(parent, name, layer);
            // Rich text is off, so markup in an announcement is shown literally rather than read
            // as tags.
            tmp.richText = false;
            tmp.enableWordWrapping = wrap;
            tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
            tmp.alignment = TMPro.TextAlignmentOptions.TopLeft;
            tmp.fontStyle = TMPro.FontStyles.Normal;
            tmp.characterSpacing = 0f;
            tmp.text = string.Empty;
            var rect = tmp.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new UnityEngine.Vector2(0f, 1f);
            return tmp;
        }

        private static void Stretch(UnityEngine.RectTransform rect)
        {
            rect.anchorMin = UnityEngine.Vector2.zero;
            rect.anchorMax = UnityEngine.Vector2.one;
            rect.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            rect.offsetMin = UnityEngine.Vector2.zero;
            rect.offsetMax = UnityEngine.Vector2.zero;
        }
    }
}
