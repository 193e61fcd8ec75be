/*
 * Finds report surface art under a report transform hierarchy, derives sprites from the game's
 * sheets by carving, trimming and pixel measurement, and caches every result in static fields and
 * instance-ID-keyed dictionaries. PrimeFromVanilla fills the scanline, box frame and outline-sheet
 * pixel ratio once per process. The getters then return those cached sprites, or build procedural
 * ones on first use. QueuePrewarmSteps enqueues closures that call the same cached paths
 * (GetOrMeasure, Neutralize, TryGetPanelArt), so later calls during report assembly only hit the
 * caches. Throughout, transforms under mod-named objects and sprites whose names contain _ZENRIRIX
 * are kept apart from game art.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Style-tier sprite sourcing for the Performance Report. This class sources the report's
    /// surface art once and caches it:
    ///
    /// - the vanilla scanline sprite and the vanilla box frame carved from the vanilla box sheet;
    /// - a procedural scanline fallback for when no vanilla scanline element is found;
    /// - the seeded distress strips, flat white with chosen opacities, built once and cached
    ///   as sprites.
    ///
    /// The sprite reads can be queued as LevelLoad warmup steps so they are not first paid
    /// inside report assembly.
    /// </summary>
    internal static class PerformanceReportSurfaceSprites
    {
        /// <summary>
        /// Height of the procedural scanline tile: one opaque row followed by three transparent
        /// rows, so repeating the tile draws a line every fourth pixel.
        /// </summary>
        private const int ScanlinePeriodPixels = 4;
        /// <summary>
        /// Distress strips are 64 pixels along their run and 2 pixels across; the horizontal strip
        /// is 64x2 and the vertical one 2x64.
        /// </summary>
        private const int DistressStripLengthPixels = 64;
        private const int DistressStripThicknessPixels = 2;

        // Pinned rather than random per session so every run shows the same texture.
        private const int DistressSeed = 21838;

        /// <summary>
        /// Both names are fragments matched case-insensitively against sprite names, not exact
        /// names.
        /// </summary>
        private const string VanillaBoxSheetSpriteName = "endgameStatsBoxes";
        private const string VanillaPanelSpriteName = "endgameStatsBG";

        // Where the box art sits inside the vanilla box sheet, as fractions of the sheet size.
        private const float VanillaBoxSheetLeftFraction = 0.3692946f;
        /// <summary>
        /// Applied to the sheet size in CarveVanillaBoxUncached; for a 1000x1000 sheet the box rect
        /// is x=369, y=684, 170 wide, 119 tall, with a border of round(170*0.0609756)=10 pixels.
        /// </summary>
        private const float VanillaBoxSheetWidthFraction = 0.17012449f;
        private const float VanillaBoxSheetBottomFraction = 0.6840278f;
        private const float VanillaBoxSheetHeightFraction = 0.11921296f;
        private const float VanillaBoxBorderFraction = 0.06097561f;

        /// <summary>
        /// Panel analysis thresholds: a pixel with alpha at least 16 counts as covered, and a row
        /// is a body row when at least 5% of its width is covered.
        /// </summary>
        private const byte PanelAlphaThreshold = 16;
        private const float PanelRowMinimumCoverage = 0.05f;
        /// <summary>
        /// Body rows separated by at most this many rows join one run. A band row counts as
        /// full-width when it reaches within 2 pixels of both plate edges.
        /// </summary>
        private const int PanelRowGapMerge = 4;
        private const int PanelEdgeTolerancePixels = 2;

        /// <summary>
        /// Process-wide caches; nothing here is ever reset once set.
        /// </summary>
        private static Sprite _vanillaScanlineSprite;
        private static Sprite _vanillaBoxFrameSprite;
        private static Sprite _proceduralScanlineSprite;
        private static Sprite _horizontalDistressSprite;
        private static Sprite _verticalDistressSprite;
        /// <summary>
        /// Set before any lookup, so a failed sourcing is not retried on a later report.
        /// </summary>
        private static bool _primed;

        /// <summary>
        /// The carved vanilla report box frame (null before priming or when no vanilla sheet
        /// sprite exists).
        /// </summary>
        internal static Sprite VanillaBoxFrameSprite => _vanillaBoxFrameSprite;

        /// <summary>
        /// Sources the scanline, box frame and outline-sheet pixel ratio from the report hierarchy
        /// exactly once; a null root leaves the class unprimed so a later call can still prime it.
        /// </summary>
        internal static void PrimeFromVanilla(Transform reportRoot)
        {
            if (_primed || reportRoot == null)
            {
                return;
            }

            // Even if every lookup below returns null, later calls return early and the getters
            // fall back to procedural art.
            _primed = true;
            _vanillaScanlineSprite = Neutralize(FindVanillaScanlineSprite(reportRoot));
            _vanillaBoxFrameSprite = Neutralize(FindVanillaBoxFrameSprite(reportRoot));
            // Stays at 1 when no outline sheet image is found, which
            // VanillaBoxFramePixelsPerUnitMultiplier and VanillaRuleThicknessUnits treat as the
            // unmeasured default.
            _vanillaOutlineSheetPixelsPerUnit = GetOutlineSheetPixelsPerUnit(FindVanillaOutlineSheetImage(reportRoot));

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ReportDiag] Report surface sprite sourcing: " +
                $"scanline={DescribeSprite(_vanillaScanlineSprite)} " +
                $"(fallback=procedural {ScanlinePeriodPixels}px period), " +
                $"boxFrame={DescribeSprite(_vanillaBoxFrameSprite)} at {_vanillaOutlineSheetPixelsPerUnit:0.00}px/unit " +
                $"(fallback=procedural seeded grain).");
        }

        /// <summary>
        /// Adds the report surface's sprite reads to the LevelLoad warmup so neither the carve
        /// nor the neutral copies are first paid synchronously inside report assembly.
        /// </summary>
        internal static void QueuePrewarmSteps(Transform animatorRoot, Transform cleanupRoot, List<Action> steps)
        {
            // Any preset other than GameOrange counts as the style tier; only then are neutral
            // copies queued.
            bool styleTierActive = UiTheme.CurrentPreset != HudColorPreset.GameOrange;
            // Deduplicates by sprite instance ID, so several Images sharing one sprite queue a
            // single neutral-copy step.
            HashSet<int> queuedTextures = new HashSet<int>();

            if (styleTierActive && animatorRoot != null)
            {
                Image[] plateImages = animatorRoot.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < plateImages.Length; i++)
                {
                    // Declared inside the loop body, so each lambda below captures its own sprite
                    // rather than the last one seen.
                    Image image = plateImages[i];
                    if (image == null || IsModOwned(image.transform))
                    {
                        continue;
                    }

                    Sprite source = image.sprite;
                    if (!IsVanillaSprite(source) || !PerformanceReportThemeApplicator.ShouldNeutralizeSprite(source))
                    {
                        continue;
                    }

                    if (queuedTextures.Add(source.GetInstanceID()))
                    {
                        // The step runs later in the warmup; its purpose is to fill the
                        // neutral-copy cache ahead of report assembly.
                        steps.Add(() => PerformanceReportThemeMeshEffect.GetNeutralCopy(source));
                    }
                }
            }

            if (cleanupRoot == null)
            {
                return;
            }

            Sprite panel = FindSpriteByName(cleanupRoot, VanillaPanelSpriteName);
            if (panel != null)
            {
                // Panel art is cached per sprite instance, so the original sprite and its neutral
                // copy are measured separately.
                steps.Add(() => TryGetPanelArt(panel, out _));
                if (styleTierActive && IsVanillaSprite(panel))
                {
                    steps.Add(() => TryGetPanelArt(PerformanceReportThemeMeshEffect.GetNeutralCopy(panel), out _));
                }
            }

            // Once primed, the scanline and box frame are already sourced, so only the panel steps
            // above are still worth queuing.
            if (_primed)
            {
                return;
            }

            // Same search PrimeFromVanilla uses, so the queued Neutralize warms the neutral copy
            // that priming will ask for.
            Sprite scanline = FindVanillaScanlineSprite(cleanupRoot);
            if (scanline != null)
            {
                steps.Add(() => Neutralize(scanline));
                if (styleTierActive && IsVanillaSprite(scanline))
                {
                    steps.Add(() => Neutralize(PerformanceReportThemeMeshEffect.GetNeutralCopy(scanline)));
                }
            }

            Sprite sheet = FindSpriteByName(cleanupRoot, VanillaBoxSheetSpriteName);
            if (sheet != null)
            {
                // Warms CarvedBoxBySheet for this sheet plus the neutral copy of the carved box.
                steps.Add(() => Neutralize(CarveVanillaBox(sheet)));
                if (styleTierActive && IsVanillaSprite(sheet))
                {
                    steps.Add(() =>
                    {
                        // The carve of a neutral sheet is cached under that copy's own instance
                        // ID, separately from the original sheet.
                        Sprite neutralSheet = PerformanceReportThemeMeshEffect.GetNeutralCopy(sheet);
                        if (neutralSheet != null)
                        {
                            Neutralize(CarveVanillaBox(neutralSheet));
                        }
                    });
                }
            }
        }

        /// <summary>
        /// True only for a non-null sprite whose name lacks _ZENRIRIX, matched case-insensitively.
        /// </summary>
        private static bool IsVanillaSprite(Sprite sprite)
        {
            // Sprites this class creates carry _ZENRIRIX in their names, so they are never treated
            // as game art.
            return sprite != null && PerformanceReportSurfaceSprites.ContainsIgnoreCase(sprite.name, "_ZENRIRIX") == false;
        }

        /// <summary>
        /// Factor that converts the vanilla outline sheet's pixels-per-unit into the box frame's
        /// pixels-per-unit multiplier on the frame's canvas. 1 when no vanilla box frame or
        /// sheet was measured.
        /// </summary>
        internal static float VanillaBoxFramePixelsPerUnitMultiplier(RectTransform frame)
        {
            // Also returns 1 before priming, because the box frame field is still null then.
            if (_vanillaBoxFrameSprite == null || _vanillaOutlineSheetPixelsPerUnit <= 0f)
            {
                return 1f;
            }

            Canvas canvas = frame != null ? frame.GetComponentInParent<Canvas>() : null;
            // The canvas reference pixels-per-unit is floored at 1, and 100 is used when the frame
            // has no parent canvas. Example: a ratio of 2, a canvas at 100 and a frame sprite at
            // 100 give 2*100/100 = 2.
            float canvasScale = canvas != null ? Mathf.Max(1f, canvas.referencePixelsPerUnit) : 100f;
            float frameSlicingDenominator = Mathf.Max(1f, _vanillaBoxFrameSprite.pixelsPerUnit);
            return (_vanillaOutlineSheetPixelsPerUnit * canvasScale) / frameSlicingDenominator;
        }

        /// <summary>
        /// Prefers the primed scanline from the game art; otherwise builds the procedural tile on
        /// first call and reuses it.
        /// </summary>
        internal static Sprite GetScanlineSprite()
        {
            if (_vanillaScanlineSprite != null)
            {
                return _vanillaScanlineSprite;
            }

            if (_proceduralScanlineSprite == null)
            {
                _proceduralScanlineSprite = CreateProceduralScanlineSprite();
            }

            return _proceduralScanlineSprite;
        }

        /// <summary>
        /// Each orientation is built lazily on first request and then reused; the two orientations
        /// use different seeds.
        /// </summary>
        internal static Sprite GetDistressSprite(bool horizontal)
        {
            if (horizontal)
            {
                if (_horizontalDistressSprite == null)
                {
                    _horizontalDistressSprite = CreateDistressSprite(horizontal: true);
                }

                return _horizontalDistressSprite;
            }

            if (_verticalDistressSprite == null)
            {
                _verticalDistressSprite = CreateDistressSprite(horizontal: false);
            }

            return _verticalDistressSprite;
        }

        /// <summary>
        /// Returns null only for null input; otherwise the neutral copy, or the source itself when
        /// no copy is produced.
        /// </summary>
        private static Sprite Neutralize(Sprite source)
        {
            if (source == null)
            {
                return null;
            }

            // Game-owned sprites are never mutated: use the neutral copy when one is available,
            // otherwise keep the source.
            return PerformanceReportThemeMeshEffect.GetNeutralCopy(source) ?? source;
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, inactive objects included.
        /// Image candidates match on sprite name; RawImage candidates match on texture or object
        /// name.
        /// </summary>
        private static Sprite FindVanillaScanlineSprite(Transform reportRoot)
        {
            Graphic[] graphics = reportRoot.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic == null || IsModOwned(graphic.transform))
                {
                    continue;
                }

                if (graphic is Image image && image.sprite != null
                    && ContainsIgnoreCase(image.sprite.name, "scanline"))
                {
                    return image.sprite;
                }

                if (graphic is RawImage rawImage
                    && rawImage.texture is Texture2D scanlineTexture
                    && (ContainsIgnoreCase(scanlineTexture.name, "scanline")
                        || ContainsIgnoreCase(rawImage.name, "scanline")))
                {
                    // A RawImage texture has no sprite, so it is wrapped into one once per texture
                    // instance ID. A failed wrap yields null and the method returns it without
                    // checking further candidates.
                    return PerformanceReportSpriteWarmup.GetOrMeasure(
                        WrappedScanlineByTexture, scanlineTexture.GetInstanceID(), scanlineTexture, WrapTextureOnce);
                }
            }

            return null;
        }

        private static Sprite FindVanillaBoxFrameSprite(Transform reportRoot)
        {
            // Logs the first Image candidates under the root to help diagnose a missing sheet.
            Sprite sheet = FindSpriteByName(reportRoot, VanillaBoxSheetSpriteName);
            if (sheet == null)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ReportDiag] No vanilla outline sheet under '{(reportRoot != null ? reportRoot.name : "<null>")}': images=" +
                    $"{DescribeSheetCandidates(reportRoot)}.");
                return null;
            }

            return CarveVanillaBox(sheet);
        }

        /// <summary>
        /// Callers pass a non-null sheet; the carve runs once per sheet instance ID, and a null
        /// result is cached like any other.
        /// </summary>
        private static Sprite CarveVanillaBox(Sprite sheet)
        {
            return PerformanceReportSpriteWarmup.GetOrMeasure(
                CarvedBoxBySheet, sheet.GetInstanceID(), sheet, CarveVanillaBoxOnce);
        }

        /// <summary>
        /// Skips sprites smaller than 4 pixels on either side. Returns the first matching sprite
        /// without _ZENRIRIX in its name; failing that, the first _ZENRIRIX-named match; failing
        /// that, null.
        /// </summary>
        private static Sprite FindSpriteByName(Transform reportRoot, string fragment)
        {
            if (reportRoot == null)
            {
                return null;
            }

            Sprite atlasFallback = null;
            Image[] images = reportRoot.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || image.sprite == null || IsModOwned(image.transform))
                {
                    continue;
                }

                Sprite sprite = image.sprite;
                if (!ContainsIgnoreCase(sprite.name, fragment)
                    || sprite.rect.width < 4f || sprite.rect.height < 4f)
                {
                    continue;
                }

                // Prefer the vanilla sheet over the mod's own _ZENRIRIX-derived sprites.
                if (!ContainsIgnoreCase(sprite.name, "_ZENRIRIX"))
                {
                    return sprite;
                }

                if (atlasFallback == null)
                {
                    atlasFallback = sprite;
                }
            }

            return atlasFallback;
        }

        /// <summary>
        /// Lists at most 12 non-mod Images as name:sprite pairs for the diagnostic log.
        /// </summary>
        private static string DescribeSheetCandidates(Transform reportRoot)
        {
            if (reportRoot == null)
            {
                return "<null root>";
            }

            List<string> entries = new List<string>();
            Image[] images = reportRoot.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length && entries.Count < 12; i++)
            {
                Image image = images[i];
                if (image == null || IsModOwned(image.transform))
                {
                    continue;
                }

                entries.Add($"{image.name}:{(image.sprite != null ? image.sprite.name : "<no sprite>")}");
            }

            return entries.Count > 0 ? string.Join(", ", entries.ToArray()) : "<none>";
        }

        /// <summary>
        /// Sheet sprite pixels per rendered UI unit, written only by PrimeFromVanilla; the default
        /// 1 means unmeasured.
        /// </summary>
        private static float _vanillaOutlineSheetPixelsPerUnit = 1f;
        /// <summary>
        /// Keyed by the sheet's instance ID combined with the rounded cut row (see
        /// GetOutlineSheetAboveBand).
        /// </summary>
        private static readonly Dictionary<long, Sprite> OutlineSheetAboveBandBySprite =
            new Dictionary<long, Sprite>();

        /// <summary>
        /// Kept in a static field so every GetOrMeasure call receives the same delegate instance.
        /// </summary>
        private static readonly Func<Sprite, Sprite> CarveVanillaBoxOnce = CarveVanillaBoxUncached;

        /// <summary>
        /// Exceptions are logged and turned into null, so a failed carve reaches PrimeFromVanilla
        /// as a missing box frame.
        /// </summary>
        private static Sprite CarveVanillaBoxUncached(Sprite sheet)
        {
            try
            {
                Texture2D texture = sheet.texture;
                if (texture == null)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.ReportDiag] Vanilla outline sheet '{sheet.name}' has no texture; no box carved.");
                    return null;
                }

                // When the sprite rect is the whole texture, the fractions are applied to the
                // sprite rect at its own offset. For an atlas sprite, they are applied to the
                // whole texture from its origin.
                bool singleSpriteTexture = Mathf.Approximately(sheet.rect.width, texture.width)
                    && Mathf.Approximately(sheet.rect.height, texture.height);
                float offsetX = singleSpriteTexture ? sheet.rect.x : 0f;
                float offsetY = singleSpriteTexture ? sheet.rect.y : 0f;
                float sheetWidth = singleSpriteTexture ? sheet.rect.width : texture.width;
                float sheetHeight = singleSpriteTexture ? sheet.rect.height : texture.height;

                Rect boxRect = new Rect(
                    offsetX + Mathf.Round(sheetWidth * VanillaBoxSheetLeftFraction),
                    offsetY + Mathf.Round(sheetHeight * VanillaBoxSheetBottomFraction),
                    Mathf.Round(sheetWidth * VanillaBoxSheetWidthFraction),
                    Mathf.Round(sheetHeight * VanillaBoxSheetHeightFraction));

                // Below 8 pixels on either side the nine-slice border would leave almost no
                // centre, so no box is carved.
                if (boxRect.width < 8f || boxRect.height < 8f)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.ReportDiag] Vanilla outline sheet '{sheet.name}' {sheet.rect.width:0}x{sheet.rect.height:0} is too small to carve a box from.");
                    return null;
                }

                // Uniform border in pixels; nine-slicing the box keeps the corners unstretched at
                // any height. Floored at 2px so a tiny carved rect can never produce a collapsed border.
                float borderSource = Mathf.Max(2f, Mathf.Round(boxRect.width * VanillaBoxBorderFraction));
                // The carved sprite shares the sheet's texture and pixels-per-unit; only the rect
                // and border differ.
                Sprite carved = Sprite.Create(
                    sheet.texture,
                    boxRect,
                    new Vector2(0.5f, 0.5f),
                    sheet.pixelsPerUnit,
                    extrude: 0,
                    meshType: SpriteMeshType.FullRect,
                    border: new Vector4(borderSource, borderSource, borderSource, borderSource));
                // The _ZENRIRIX suffix makes IsVanillaSprite and FindSpriteByName treat the carve
                // as mod-made. HideAndDontSave keeps it out of the hierarchy, out of scene saves
                // and out of unused-asset unloading.
                carved.name = sheet.name + "_ZENRIRIXBox";
                carved.hideFlags = HideFlags.HideAndDontSave;
                return carved;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ReportDiag] Could not carve a box from vanilla sheet '{sheet.name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The vanilla report outline sheet image, when the report still holds one.
        /// </summary>
        internal static Image FindVanillaOutlineSheetImage(Transform reportRoot)
        {
            if (reportRoot == null)
            {
                return null;
            }

            Image[] images = reportRoot.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || image.sprite == null || IsModOwned(image.transform))
                {
                    continue;
                }

                if (ContainsIgnoreCase(image.sprite.name, VanillaBoxSheetSpriteName))
                {
                    return image;
                }
            }

            return null;
        }

        /// <summary>
        /// The sheet sprite's pixel width over the image's rendered width. Returns 1 when the
        /// image or sheet is unusable.
        /// </summary>
        internal static float GetOutlineSheetPixelsPerUnit(Image sheet)
        {
            if (sheet == null || sheet.sprite == null || !(sheet.transform is RectTransform rect) || rect.rect.width <= 0f)
            {
                return 1f;
            }

            // Uses the rect's current layout width, so the result depends on layout having run
            // before priming.
            return sheet.sprite.rect.width / rect.rect.width;
        }

        /// <summary>
        /// The outline sheet above its bottom band: every source row above
        /// <paramref name="cutRowFromBottom"/> is kept, the cut clamped to the sprite's height.
        /// Results are cached per sheet and cut.
        /// </summary>
        internal static Sprite GetOutlineSheetAboveBand(Sprite sheet, float cutRowFromBottom)
        {
            if (sheet == null)
            {
                return null;
            }

            Rect rect = sheet.rect;
            // The cut is clamped to between 0 and height-1, so at least one row always remains.
            // Example: height 100 and cut 130.4 give a cut of 99 and a one-row sprite.
            float cut = Mathf.Clamp(Mathf.Round(cutRowFromBottom), 0f, rect.height - 1f);
            long key = (long)sheet.GetInstanceID() << 16 | (long)cut;
            // Unity's overloaded null check makes a destroyed cached sprite compare as null, so it
            // is rebuilt.
            if (OutlineSheetAboveBandBySprite.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }

            try
            {
                // Keeps rows from the cut upward; the rect bottom moves up by the cut and the
                // height shrinks by the same amount.
                Sprite above = Sprite.Create(
                    sheet.texture,
                    new Rect(rect.x, rect.y + cut, rect.width, rect.height - cut),
                    new Vector2(0.5f, 0.5f),
                    sheet.pixelsPerUnit,
                    extrude: 0,
                    meshType: SpriteMeshType.FullRect);
                above.name = sheet.name + "_ZENRIRIXAboveBand";
                above.hideFlags = HideFlags.HideAndDontSave;
                OutlineSheetAboveBandBySprite[key] = above;
                return above;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Could not trim vanilla outline sheet '{sheet.name}': {ex.Message}");
                return null;
            }
        }

        // Known layout of the vanilla `endgameStatsBG` (964 x 864) panel sprite, used when its
        // pixels cannot be read.
        private static readonly VanillaPanelArt VanillaPanelArtTable = new VanillaPanelArt(
            plateLeft: 60f, plateRight: 918f, artBottom: 76f, artTop: 822f,
            bandTop: 231f, bandFullBottom: 91f, bandArtBottom: 76f,
            source: "vanilla table");

        /// <summary>Vanilla report panel body plate and its detached band.</summary>
        internal readonly struct VanillaPanelArt
        {
            internal readonly float PlateLeft;
            internal readonly float PlateRight;

            internal readonly float ArtBottom;

            internal readonly float ArtTop;
            internal readonly float BandTop;

            internal readonly float BandFullBottom;
            internal readonly float BandArtBottom;
            internal readonly string Source;

            internal VanillaPanelArt(
                float plateLeft,
                float plateRight,
                float artBottom,
                float artTop,
                float bandTop,
                float bandFullBottom,
                float bandArtBottom,
                string source)
            {
                PlateLeft = plateLeft;
                PlateRight = plateRight;
                ArtBottom = artBottom;
                ArtTop = artTop;
                BandTop = bandTop;
                BandFullBottom = bandFullBottom;
                BandArtBottom = bandArtBottom;
                Source = source;
            }

            /// <summary>
            /// A band needs at least 4 rows between its art bottom and top. The one-plate and
            /// textureRect layouts set all three band fields equal, so they report no band.
            /// </summary>
            internal bool HasBand => BandTop - BandArtBottom >= 4f && BandFullBottom >= BandArtBottom;

            public override string ToString()
            {
                return $"plateX={PlateLeft:0}-{PlateRight:0} artY={ArtBottom:0}-{ArtTop:0} " +
                    (HasBand ? $"band={BandArtBottom:0}/{BandFullBottom:0}-{BandTop:0}" : "band=<none>") +
                    $" ({Source})";
            }
        }

        /// <summary>
        /// Panel layouts cached per sprite instance ID; a fallback layout is cached as permanently
        /// as a measured one.
        /// </summary>
        private static readonly Dictionary<int, VanillaPanelArt> PanelArtBySprite =
            new Dictionary<int, VanillaPanelArt>();

        /// <summary>
        /// Wraps MeasurePanelArt, which always yields a layout, so GetOrMeasure never caches a
        /// failure.
        /// </summary>
        private static readonly Func<Sprite, VanillaPanelArt> MeasurePanelArtOrFallback =
            delegate(Sprite s) { return MeasurePanelArt(s); };

        /// <summary>
        /// Vanilla panel layout from the sprite on the report's panel Image, measured in sprite
        /// pixels. When the pixels cannot be measured it falls back to the known vanilla table
        /// (for the vanilla panel sprite) or to the sprite's texture rect.
        /// </summary>
        internal static bool TryGetPanelArt(Sprite panelSprite, out VanillaPanelArt art)
        {
            // Returns false only for a null sprite; any other sprite gets a measured or fallback
            // layout.
            art = default;
            if (panelSprite == null)
            {
                return false;
            }

            art = PerformanceReportSpriteWarmup.GetOrMeasure(
                PanelArtBySprite, panelSprite.GetInstanceID(), panelSprite, MeasurePanelArtOrFallback);
            return true;
        }

        private static VanillaPanelArt MeasurePanelArt(Sprite panelSprite)
        {
            if (TryMeasurePanelArt(panelSprite, out VanillaPanelArt measured))
            {
                return measured;
            }

            // The fixed table is trusted only for the known 964x864 panel, because its numbers are
            // absolute pixel positions.
            Rect rect = panelSprite.rect;
            if (ContainsIgnoreCase(panelSprite.name, VanillaPanelSpriteName)
                && Mathf.Approximately(rect.width, 964f) && Mathf.Approximately(rect.height, 864f))
            {
                return VanillaPanelArtTable;
            }

            // textureRect is the packed area inside the texture; subtracting the rect origin
            // expresses it in sprite-local pixels, with all band fields collapsed to its bottom.
            Rect inner = panelSprite.textureRect;
            float innerLeft = inner.x - rect.x;
            float innerBottom = inner.y - rect.y;
            return new VanillaPanelArt(
                innerLeft,
                innerLeft + inner.width,
                innerBottom,
                innerBottom + inner.height,
                bandTop: innerBottom,
                bandFullBottom: innerBottom,
                bandArtBottom: innerBottom,
                source: "textureRect");
        }

        /// <summary>
        /// Carves only the detached band (band art bottom to band top, full plate width) from
        /// the panel sprite. null when the source has no measurable band or the carve fails.
        /// </summary>
        internal static Sprite GetPanelBandSprite(Sprite panelSprite)
        {
            // Band carves are cached per panel sprite instance ID, separately from the layout
            // cache.
            if (!TryGetPanelArt(panelSprite, out VanillaPanelArt art) || !art.HasBand)
            {
                return null;
            }

            int instanceId = panelSprite.GetInstanceID();
            if (PanelBandSpriteBySprite.TryGetValue(instanceId, out Sprite cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Rect rect = panelSprite.rect;
                // Using the fallback table, the band rect is offset (60, 76) from the sprite rect
                // origin, 858 wide and 155 tall.
                Rect bandRect = new Rect(
                    rect.x + art.PlateLeft,
                    rect.y + art.BandArtBottom,
                    art.PlateRight - art.PlateLeft,
                    art.BandTop - art.BandArtBottom);
                Sprite band = Sprite.Create(
                    panelSprite.texture,
                    bandRect,
                    new Vector2(0.5f, 0.5f),
                    panelSprite.pixelsPerUnit,
                    extrude: 0,
                    meshType: SpriteMeshType.FullRect);
                band.name = panelSprite.name + "_ZENRIRIXBand";
                band.hideFlags = HideFlags.HideAndDontSave;
                PanelBandSpriteBySprite[instanceId] = band;
                return band;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Could not carve the band from vanilla panel sprite '{panelSprite.name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the sprite's pixels through the GPU, so the source texture does not need to be
        /// CPU-readable.
        /// </summary>
        private static bool TryMeasurePanelArt(Sprite sprite, out VanillaPanelArt art)
        {
            art = default;
            Texture2D texture = sprite != null ? sprite.texture : null;
            Rect rect = sprite != null ? sprite.rect : default;
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            if (texture == null || width < 8 || height < 8)
            {
                return false;
            }

            // The active render texture is saved here and restored in finally, so the caller's
            // rendering state is unchanged on every path.
            RenderTexture previous = RenderTexture.active;
            RenderTexture renderTexture = null;
            Texture2D readable = null;
            try
            {
                renderTexture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                // The scale and offset are the sprite rect divided by the texture size, so only
                // the sprite's region is copied into a render texture of exactly the sprite's
                // size.
                Graphics.Blit(
                    texture,
                    renderTexture,
                    new Vector2(rect.width / texture.width, rect.height / texture.height),
                    new Vector2(rect.x / texture.width, rect.y / texture.height));
                RenderTexture.active = renderTexture;
                // ReadPixels copies from the active render texture into this CPU texture.
                readable = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                readable.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                // Counts each GPU readback on the shared warmup instance.
                PerformanceReportSpriteWarmup.Shared.RecordReadback();

                return TryAnalyzePanelPixels(readable.GetPixels32(), width, height, out art);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Could not read vanilla panel sprite '{sprite.name}' pixels: {ex.Message}");
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
                if (renderTexture != null)
                {
                    RenderTexture.ReleaseTemporary(renderTexture);
                }

                if (readable != null)
                {
                    // The temporary texture is destroyed once its pixels are in the array, or
                    // after a failure.
                    UnityEngine.Object.Destroy(readable);
                }
            }
        }

        /// <summary>
        /// Body rows are those where at least 5% of the sprite width carries alpha. Runs of body
        /// rows separated by more than four rows count as separate plates; the first run is the band.
        /// </summary>
        private static bool TryAnalyzePanelPixels(Color32[] pixels, int width, int height, out VanillaPanelArt art)
        {
            art = default;
            // Pixels are expected row-major from the bottom row, width*height long.
            if (pixels == null || pixels.Length < width * height)
            {
                return false;
            }

            // Example: a 964-pixel-wide panel needs round(48.2)=48 covered pixels in a row.
            int rowMinimum = Mathf.Max(1, Mathf.RoundToInt(width * PanelRowMinimumCoverage));
            int[] rowLeft = new int[height];
            int[] rowRight = new int[height];
            bool[] rowAnyAlpha = new bool[height];
            bool[] rowWideEnough = new bool[height];
            // Counts body rows per exact (first covered, last covered) column pair.
            Dictionary<long, int> bodyHorizontalSpans = new Dictionary<long, int>();
            for (int row = 0; row < height; row++)
            {
                int covered = 0;
                int firstCovered = int.MaxValue;
                int lastCovered = -1;
                int rowStart = row * width;
                for (int column = 0; column < width; column++)
                {
                    if (pixels[rowStart + column].a >= PanelAlphaThreshold)
                    {
                        covered++;
                        if (column < firstCovered)
                        {
                            firstCovered = column;
                        }

                        if (column > lastCovered)
                        {
                            lastCovered = column;
                        }
                    }
                }

                rowAnyAlpha[row] = covered > 0;
                rowWideEnough[row] = covered >= rowMinimum;
                rowLeft[row] = firstCovered;
                rowRight[row] = lastCovered;
                if (rowWideEnough[row])
                {
                    // Packs the left column into the high 32 bits and the right column into the
                    // low 32 bits, making the pair one dictionary key.
                    long span = ((long)firstCovered << 32) | (uint)lastCovered;
                    bodyHorizontalSpans.TryGetValue(span, out int count);
                    bodyHorizontalSpans[span] = count + 1;
                }
            }

            if (bodyHorizontalSpans.Count == 0)
            {
                return false;
            }

            long bodySpan = 0;
            int bestCoverage = -1;
            // The span shared by the most body rows becomes the plate; on a tie the first entry
            // enumerated wins because the comparison is strict.
            foreach (KeyValuePair<long, int> entry in bodyHorizontalSpans)
            {
                if (entry.Value > bestCoverage)
                {
                    bestCoverage = entry.Value;
                    bodySpan = entry.Key;
                }
            }

            int plateLeft = (int)(bodySpan >> 32);
            // The right edge becomes exclusive; covered columns 60 to 917 give plateRight 918,
            // matching the fallback table.
            int plateRight = (int)(bodySpan & 0xFFFFFFFFL) + 1;

            // Runs of body rows; gaps up to PanelRowGapMerge rows merge into one run.
            List<int> runBottoms = new List<int>();
            List<int> runTops = new List<int>();
            int runBottom = -1;
            int runTop = -1;
            // Example: body rows 76 to 230 and 251 to 821 give two runs, since 251-230=21 exceeds
            // 4. Body rows 100 and 103 (gap 3) would stay in one run.
            for (int row = 0; row < height; row++)
            {
                if (!rowWideEnough[row])
                {
                    continue;
                }

                if (runBottom < 0)
                {
                    runBottom = row;
                }
                else if (row - runTop > PanelRowGapMerge)
                {
                    runBottoms.Add(runBottom);
                    runTops.Add(runTop);
                    runBottom = row;
                }

                runTop = row;
            }

            if (runBottom >= 0)
            {
                runBottoms.Add(runBottom);
                runTops.Add(runTop);
            }

            if (runBottoms.Count == 0)
            {
                return false;
            }

            // Extends downward through faint rows that carry any alpha but missed the 5% coverage
            // bar.
            int artBottom = runBottoms[0];
            for (; artBottom > 0 && rowAnyAlpha[artBottom - 1]; artBottom--)
            {
            }

            int artTop = runTops[runTops.Count - 1];
            for (; artTop + 1 < height && rowAnyAlpha[artTop + 1]; artTop++)
            {
            }

            // Converts the inclusive top row into an exclusive edge.
            artTop++;

            // With a single run there is no detached band, so the band fields collapse to
            // artBottom and HasBand is false.
            if (runBottoms.Count < 2)
            {
                art = new VanillaPanelArt(
                    plateLeft, plateRight, artBottom, artTop,
                    bandTop: artBottom, bandFullBottom: artBottom, bandArtBottom: artBottom,
                    source: "measured, one plate");
                return true;
            }

            // Runs were collected bottom-up, so the first run is the lowest one, taken as the
            // band.
            int bandBottom = runBottoms[0];
            int bandTop = runTops[0];
            int bandTopEdge = bandTop + 1;
            int bandFullBottom = -1;
            // The first row of the band that spans the full plate width.
            for (int row = bandBottom; row <= bandTop; row++)
            {
                if (rowLeft[row] <= plateLeft + PanelEdgeTolerancePixels
                    && rowRight[row] >= plateRight - 1 - PanelEdgeTolerancePixels)
                {
                    bandFullBottom = row;
                    break;
                }
            }

            // When no band row reaches both plate edges, the band's first body row stands in for
            // the full-width bottom.
            if (bandFullBottom < 0)
            {
                bandFullBottom = bandBottom;
            }

            // The band's art bottom is artBottom, so faint rows below the first run are included
            // in the carved band.
            art = new VanillaPanelArt(
                plateLeft, plateRight, artBottom, artTop,
                bandTop: bandTopEdge, bandFullBottom: bandFullBottom, bandArtBottom: artBottom,
                source: $"measured, {runBottoms.Count} plates");
            return true;
        }

        private static Sprite CreateProceduralScanlineSprite()
        {
            // A 1x4 tile; point filtering keeps the line edge hard and Repeat wrap lets it tile
            // vertically.
            Texture2D texture = new Texture2D(1, ScanlinePeriodPixels, TextureFormat.RGBA32, mipChain: false)
            {
                name = "ZENRIRIX_ReportScanlineTile",
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            Color32[] pixels = new Color32[ScanlinePeriodPixels];
            for (int row = 0; row < ScanlinePeriodPixels; row++)
            {
                // Row 0 is the bottom row, so the opaque line sits at the bottom of each 4-pixel
                // period.
                byte alpha = row == 0 ? (byte)255 : (byte)0;
                pixels[row] = new Color32(255, 255, 255, alpha);
            }

            texture.SetPixels32(pixels);
            // Left readable and without mipmaps.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            return CreateTileSprite(texture, "ZENRIRIX_ReportScanline");
        }

        private static Sprite CreateDistressSprite(bool horizontal)
        {
            int stripLength = DistressStripLengthPixels;
            int stripThickness = DistressStripThicknessPixels;
            int width = horizontal ? stripLength : stripThickness;
            int height = horizontal ? stripThickness : stripLength;

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false)
            {
                name = horizontal ? "ZENRIRIX_ReportDistressH" : "ZENRIRIX_ReportDistressV",
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            // Fixed seeds give the same random sequence on every run, and the two orientations get
            // different patterns.
            System.Random random = new System.Random(horizontal ? DistressSeed : 22815);
            Color32[] pixels = new Color32[width * height];

            // Each position along the strip is sampled once, so the run across its thickness
            // shares one alpha; some positions leave a hole on the last row.
            for (int along = 0; along < stripLength; along++)
            {
                byte alpha = PickDistressOpacity(random);
                // About 22% of positions punch a hole in the last cross row; the first row keeps
                // the drawn alpha.
                bool holeAtThisAlong = random.NextDouble() < 0.22;
                for (int cross = 0; cross < stripThickness; cross++)
                {
                    byte pixelAlpha = (holeAtThisAlong && cross == stripThickness - 1)
                        ? (byte)0
                        : alpha;
                    int x = horizontal ? along : cross;
                    int y = horizontal ? cross : along;
                    // Row-major indexing: y picks the row of width pixels and x the column, so one
                    // loop serves both orientations.
                    pixels[y * width + x] = new Color32(255, 255, 255, pixelAlpha);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            return CreateTileSprite(texture, texture.name);
        }

        /// <summary>
        /// Cumulative thresholds give 5% fully clear, 13% at 115, 20% at 190 and 62% fully opaque.
        /// </summary>
        private static byte PickDistressOpacity(System.Random random)
        {
            double roll = random.NextDouble();
            if (roll < 0.05)
            {
                return 0;
            }

            // The remaining rolls fall into three opacity bands.
            if (roll < 0.18)
            {
                return 115;
            }

            if (roll < 0.38)
            {
                return 190;
            }

            return 255;
        }

        /// <summary>
        /// Wraps the whole texture at 100 pixels per unit; any exception becomes null, which the
        /// scanline search returns as-is.
        /// </summary>
        private static Sprite TryWrapTexture(Texture2D texture)
        {
            try
            {
                return Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit: 100f,
                    extrude: 0u,
                    meshType: SpriteMeshType.FullRect);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tile sprites cover the whole texture at 100 pixels per unit and are hidden and unsaved
        /// like the other sprites created here.
        /// </summary>
        private static Sprite CreateTileSprite(Texture2D texture, string name)
        {
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f,
                extrude: 0u,
                meshType: SpriteMeshType.FullRect);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Walks from the transform up through every parent; one ancestor with either prefix marks
        /// the whole branch, compared case-sensitively.
        /// </summary>
        private static bool IsModOwned(Transform transform)
        {
            Transform current = transform;
            while (current != null)
            {
                string name = current.name ?? string.Empty;
                if (name.StartsWith("LGU_", StringComparison.Ordinal)
                    || name.StartsWith("ZENRIRIX_", StringComparison.Ordinal))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        private static string DescribeSprite(Sprite sprite)
        {
            return sprite == null
                ? "<none>"
                : $"'{sprite.name}' {sprite.rect.width:0}x{sprite.rect.height:0} border={sprite.border}";
        }

        /// <summary>
        /// An empty or null value never matches; the comparison is ordinal and ignores case.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string fragment)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static float VanillaRuleThicknessUnits()
        {
            // The negated comparison also sends NaN to the 2-unit default, as well as ratios at or
            // below 0.01.
            if (!(_vanillaOutlineSheetPixelsPerUnit > 0.01f))
            {
                return 2f;
            }

            // Six sheet pixels converted to UI units; a ratio of 2 gives 3 units, and the
            // unmeasured default of 1 gives 6.
            return 6f / _vanillaOutlineSheetPixelsPerUnit;
        }

        /// <summary>
        /// Caches for carved boxes, wrapped RawImage textures and panel bands, each keyed by its
        /// source's instance ID.
        /// </summary>
        private static readonly Dictionary<int, Sprite> CarvedBoxBySheet = new Dictionary<int, Sprite>();
        private static readonly Func<Texture2D, Sprite> WrapTextureOnce = TryWrapTexture;
        private static readonly Dictionary<int, Sprite> WrappedScanlineByTexture = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> PanelBandSpriteBySprite = new Dictionary<int, Sprite>();
    }
}
