/*
 * Places a custom report row over the spot where the stock end-of-round stats panel draws its
 * quota and grade row, and hides that stock row. TryPlaceReportRowInVanillaBottomRow measures the
 * quota and grade texts in coordinateRoot space and gets the canvas's horizontal extent. It then
 * takes the row's vertical block and horizontal span from the first source that works: the
 * 964-wide grid sheet image, the band from the panel art, or the text band widened by the panel
 * bounds. FindFullReportPanelBounds resets and refills the shared static panel fields
 * (_vanillaPanelGraphic, _vanillaPanelBand, _vanillaPanelBounds, _vanillaPanelArt), and the later
 * branches read them, so it must run before the branch choice. HideVanillaBottomRowBlock first
 * calls RestoreVanillaBottomRowBlock, then hides stock labels, graphics and stat elements and
 * records what it hid in a log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DunGen;
using LethalLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using ZENRIRIXCore;

namespace TelviVia.Contracts._Shared;

internal static partial class ContractPerformanceReportUi
{
    /// <summary>
    /// Every failure path returns false before the row is touched; anchors, position and size are
    /// written only once all lookups and fits succeed.
    /// </summary>
    private static bool TryPlaceReportRowInVanillaBottomRow(RectTransform row, HUDManager hud, RectTransform coordinateRoot, IReadOnlyList<ContractPerformanceReportBox> boxes, int footerLines)
    {
        if (row == null || hud?.statsUIElements == null || coordinateRoot == null)
        {
            return false;
        }

        // lowerBounds is the union of the collected and grade bounds and drives the placement; the
        // two separate bounds are used only in the diagnostic log.
        if (!TryGetVanillaBottomRowBounds(hud, coordinateRoot, out LocalRectBounds collectedBounds, out LocalRectBounds gradeBounds, out LocalRectBounds lowerBounds))
        {
            return false;
        }

        if (!IsReasonableBounds(lowerBounds, coordinateRoot))
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ReportDiag] Rejected quota report lower bounds as unreasonable: lower={FormatBounds(lowerBounds)}, coordinate='{DescribeTransform(coordinateRoot)}'.");
            return false;
        }

        if (!lowerBounds.HasAny)
        {
            return false;
        }

        Canvas canvas;
        float viewportMinX, viewportMaxX;
        // Gives the whole canvas's horizontal range in coordinateRoot local units; the row is
        // later fitted inside it with 24 units kept free on each side.
        if (!TryGetViewportX(coordinateRoot, out canvas, out viewportMinX, out viewportMaxX))
        {
            return false;
        }

        // The strip and boxes are centred using one shared centre. The
        // full quota panel (text band PLUS the stock artwork's wood plate) is
        // the outer horizontal cap, so the two blocks share ONE framed width.
        bool hasFullPanel = FindFullReportPanelBounds(hud, coordinateRoot, lowerBounds, out LocalRectBounds fullPanelBounds, out string fullPanelSource);
        int boxCount = boxes?.Count ?? 0;
        float blockTopY;
        float blockBottomY;
        float reportMinX;
        float reportMaxX;
        string blockSource;
        // Only the text-band fallback clears this flag and sets a footer cap; the grid and band
        // branches keep the default cap of negative infinity.
        bool keepBlockAboveLower = true;
        float footerCapY = float.NegativeInfinity;
        if (TryGetVanillaGridPlacement(hud, coordinateRoot, out VanillaGridPlacement grid))
        {
            // One grid column -> BOTH ends from the
            // asset, never the text band. Slot C (score) owns the stock slot
            // TOP; the lower frozen region owns the stock block BOTTOM  -
            // exactly the block the vanilla scoreboard is drawn into.
            reportMinX = grid.MinX;
            reportMaxX = grid.MaxX;
            // Takes whichever of the two upper edges sits lower, so the block never reaches above
            // either the stock block or the slot line.
            blockTopY = Mathf.Min(grid.BlockTopY, grid.SlotBottomY);
            blockBottomY = grid.BlockBottomY;

            // Artwork-derived STRIP band (full panel top minus its arc-band
            // height so the score keeps the whole slot): lower edge = the frozen
            // bottom-cap art and drain bottom. Use full for the instant lay-out.
            if (_vanillaPanelBand != null)
            {
                VanillaBandPlacement b = _vanillaPanelBand.Value;
                // Min on the top and Max on the bottom mean the artwork band can only shrink the
                // grid block vertically, never enlarge it.
                blockTopY = Mathf.Min(blockTopY, b.TopY);
                blockBottomY = Mathf.Max(blockBottomY, b.FullBottomY);
            }
            blockSource = $"vanilla grid x={grid.MinX:0.0}..{grid.MaxX:0.0} slotBottom={grid.SlotBottomY:0.0}";
        }
        else if (_vanillaPanelBand != null)
        {
            // Band-plate STRIP (no asset grid sheet on this rig): sibling of the
            // score under stock layout rects; cap to stock side windows; drain
            // covers the lower cap + breathing room to the arc band.
            VanillaBandPlacement band = _vanillaPanelBand.Value;
            // Example: a 400-wide band gives an inset of 14, and a 200-wide band gives 7, which is
            // raised to 8. A band from TopY 50 down to FullBottomY -50 gives a gap of 12 and a
            // block of -38..38.
            float capInset = Mathf.Max(8f, band.Width * 0.035f);
            float drainGap = Mathf.Max(4f, (band.TopY - band.FullBottomY) * 0.12f);
            blockTopY = band.TopY - drainGap;
            blockBottomY = band.FullBottomY + drainGap;
            reportMinX = band.MinX + capInset;
            reportMaxX = band.MaxX - capInset;
            blockSource = $"band plate";
        }
        else
        {
            // The text-band fallback starts 2 units above the text. With a panel, the bottom goes
            // down to the lower of the text bottom and 4 units above the panel bottom. Example:
            // text MinY -100 and panel MinY -200 give min(-100, -196) = -196.
            blockTopY = lowerBounds.MaxY + 2f;
            blockBottomY = hasFullPanel
                ? Mathf.Min(lowerBounds.MinY, fullPanelBounds.MinY + 4f)
                : lowerBounds.MinY;
            reportMinX = hasFullPanel ? fullPanelBounds.MinX : lowerBounds.MinX;
            reportMaxX = hasFullPanel ? fullPanelBounds.MaxX : lowerBounds.MaxX;
            blockSource = "text band";
            keepBlockAboveLower = false;
            if (hasFullPanel)
            {
                footerCapY = fullPanelBounds.MinY;
            }
        }

        // The candidate span is fitted into the viewport shrunk by 24 on each side; if no fit is
        // possible, placement is abandoned and the row keeps its old layout.
        if (!PerformanceReportCellLayout.TryFitRowToViewport(
                reportMinX,
                reportMaxX,
                viewportMinX + 24f,
                viewportMaxX - 24f,
                160f,
                1200f,
                out ReportRowPlacement placement))
        {
            return false;
        }

        // The width comes from the fitted placement, not the raw span, so the height below is
        // computed for the width the row will actually get.
        float reportWidth = placement.Width;
        // Both the one-row and the compact two/three-row wrap are derived from
        // the strip's MEASURED inner canvas width at lay-out (sprite atlas
        // padding shrinks the grid plainly) - `placement.Width` is the
        // lower-bounds BAND width, never the template's intended box card
        // width. The frozen title is top-anchored inside that wrap.
        float reportHeight = boxCount > 0
            ? PerformanceReportCellLayout.RowHeightForWidth(ReportLayout.CellLayout, reportWidth, boxCount)
            : 110f;

        // Only Height, CenterY and FooterBottom are read from the result; the footer line count
        // and footerCapY let the helper keep room for footer text inside the block.
        ReportRowVerticalPlacement verticalPlacement = PerformanceReportCellLayout.PlaceRowInBlock(
            blockTopY,
            blockBottomY,
            reportHeight,
            15f,
            56f,
            110f,
            keepBlockAboveLower,
            footerCapY,
            footerLines);
        float rowHeight = verticalPlacement.Height;
        float reportCenterY = verticalPlacement.CenterY;
        float reportCenterX = placement.CenterX;

        // ScreenPointToLocalPointInRectangle returns local coordinates relative
        // to the pivot. Convert them to anchored coordinates before deciding
        // which quadrant the strip draws into; the canvas is mostly negative in
        // this HUD, so comparing them directly to opposite-pivot margins was wrong.
        float reportAnchoredX = PerformanceReportCellLayout.AnchoredPositionForLocalCenter(
            reportCenterX,
            coordinateRoot.rect.width,
            coordinateRoot.pivot.x);
        float reportAnchoredY = PerformanceReportCellLayout.AnchoredPositionForLocalCenter(
            reportCenterY,
            coordinateRoot.rect.height,
            coordinateRoot.pivot.y);

        // Because anchorMin equals anchorMax, sizeDelta is the row's full size, and the centre
        // pivot puts anchoredPosition at the row's centre.
        row.anchorMin = new Vector2(0.5f, 0.5f);
        row.anchorMax = new Vector2(0.5f, 0.5f);
        row.pivot = new Vector2(0.5f, 0.5f);
        row.anchoredPosition = new Vector2(reportAnchoredX, reportAnchoredY);
        row.sizeDelta = new Vector2(reportWidth, rowHeight);

        // Logs every input bound and the final centre and size on one line, so a misplaced row can
        // be traced back to the branch that produced it.
        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] Placed quota report in vanilla bottom row: " +
            $"collected={FormatBounds(collectedBounds)}, grade={FormatBounds(gradeBounds)}, " +
            $"lower={FormatBounds(lowerBounds)}, fullPanel={(hasFullPanel ? FormatBounds(fullPanelBounds) : "<none>")} from {fullPanelSource}, " +
            $"block={blockSource} y={blockBottomY:0.0}..{blockTopY:0.0}, " +
            $"viewport=({viewportMinX:0.0}..{viewportMaxX:0.0}), " +
            $"heightForWidth={reportHeight:0.0}, footerLines={footerLines} to y={verticalPlacement.FooterBottom:0.0}, " +
            $"center=({reportCenterX:0.0},{reportCenterY:0.0}), size=({reportWidth:0.0},{rowHeight:0.0}), " +
            $"items={boxCount}, parentSize=({coordinateRoot.rect.width:0.0},{coordinateRoot.rect.height:0.0}), canvas='{DescribeTransform(canvas)}'.");
        return true;
    }

    /// <summary>
    /// Accepts only a Simple image whose sprite is 964 pixels wide. A Simple image stretches the
    /// whole sprite over its rect, so sprite columns and rows map linearly to local units, and the
    /// fixed sheet columns and rows below rely on that.
    /// </summary>
    private static bool TryGetVanillaGridPlacement(HUDManager hud, RectTransform coordinateRoot, out VanillaGridPlacement grid)
    {
        grid = default;
        Image sheetImage = PerformanceReportSurfaceSprites.FindVanillaOutlineSheetImage(
            FindVanillaBottomRowCleanupRoot(hud, coordinateRoot));
        if (sheetImage == null || sheetImage.sprite == null
            || sheetImage.type != Image.Type.Simple
            || Mathf.Approximately(sheetImage.sprite.rect.width, 964f) == false
            || sheetImage.sprite.rect.height < 1f)
        {
            return false;
        }

        RectTransform imageRect = sheetImage.rectTransform;
        Rect sheetRect = sheetImage.sprite.rect;
        Rect graphicRect = imageRect.rect;
        // With preserveAspect the sprite is drawn letterboxed inside the rect, so the mapping uses
        // the drawn area from FitSpriteRect rather than the full rect.
        if (sheetImage.preserveAspect)
        {
            graphicRect = FitSpriteRect(graphicRect, sheetRect.size, imageRect.pivot);
        }

        if (graphicRect.width < 1f || graphicRect.height < 1f)
        {
            return false;
        }

        // Sprite-pixel column and row lines are converted to imageRect local units here;
        // TransformLocalRect then carries them into coordinateRoot space.
        float gridLeft = PerformanceReportCellLayout.SheetColumnToLocalX(
            20f + 68f, sheetRect.width, graphicRect.xMin, graphicRect.width);
        float gridRight = PerformanceReportCellLayout.SheetColumnToLocalX(
            678f + 177f, sheetRect.width, graphicRect.xMin, graphicRect.width);
        float slotTop = PerformanceReportCellLayout.SheetRowToLocalY(
            607f, sheetRect.height, graphicRect.yMax, graphicRect.height);
        float slotBottom = PerformanceReportCellLayout.SheetRowToLocalY(
            647f, sheetRect.height, graphicRect.yMax, graphicRect.height);
        float blockBottom = PerformanceReportCellLayout.SheetRowToLocalY(
            770f, sheetRect.height, graphicRect.yMax, graphicRect.height);
        // The slot rect spans the slot band, and the block rect runs from the block bottom line up
        // to the slot's lower line. Both share the same left and right columns, so the block's X
        // range also serves as the grid's X range.
        LocalRectBounds slotBounds = TransformLocalRect(imageRect, coordinateRoot, gridLeft, slotBottom, gridRight, slotTop);
        LocalRectBounds blockBounds = TransformLocalRect(imageRect, coordinateRoot, gridLeft, blockBottom, gridRight, slotBottom);

        // The asset grid sheet is 964x964 with an identical probed column
        // mapping on both the Comet score sheet and the all-white report
        // sheet: x = 20 + 33.5*c, width = 67, gap = 1.5. Its bottom border
        // IS the stock frozen-block bottom, and its 607..647 band is the
        // stock slot band the score occupies. Counts above the sheet's 5
        // columns come from the full panel art (_vanillaPanelBounds).
        if (!IsReasonableBounds(blockBounds, coordinateRoot))
        {
            return false;
        }

        // Only the block's reasonableness is checked before the grid is published; the slot rect
        // contributes just its upper edge.
        grid = new VanillaGridPlacement
        {
            MinX = blockBounds.MinX,
            MaxX = blockBounds.MaxX,
            SlotBottomY = slotBounds.MaxY,
            BlockTopY = blockBounds.MaxY,
            BlockBottomY = blockBounds.MinY,
        };
        return true;
    }

    /// <summary>
    /// Projects the four screen corners of the root canvas into coordinateRoot and keeps the
    /// smallest and largest X. The loop visits (xMin,yMin), (xMin,yMax), (xMax,yMin) and
    /// (xMax,yMax), which also covers a scaled or rotated root. Overlay canvases pass a null
    /// camera, as RectTransformUtility requires. A failed projection or a zero-width result returns
    /// false, and minX and maxX are left at their infinities.
    /// </summary>
    private static bool TryGetViewportX(RectTransform coordinateRoot, out Canvas canvas, out float minX, out float maxX)
    {
        minX = float.PositiveInfinity;
        maxX = float.NegativeInfinity;
        canvas = FindCanvas(coordinateRoot);
        if (canvas == null)
        {
            return false;
        }

        canvas = canvas.rootCanvas;
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Rect r = CanvasScreenRect(canvas);

        for (int i = 0; i < 4; i++)
        {
            Vector2 screenPoint = new(i < 2 ? r.xMin : r.xMax, (i & 1) == 0 ? r.yMin : r.yMax);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(coordinateRoot, screenPoint, cam, out Vector2 local))
            {
                return false;
            }
            minX = Mathf.Min(minX, local.x);
            maxX = Mathf.Max(maxX, local.x);
        }

        return maxX > minX;
    }

    /// <summary>
    /// Falls back to the full screen size when the canvas reports an empty pixel rect.
    /// </summary>
    private static Rect CanvasScreenRect(Canvas canvas)
    {
        Rect pixelRect = canvas.pixelRect;
        if (pixelRect.width > 0f && pixelRect.height > 0f)
        {
            return pixelRect;
        }

        return new Rect(0f, 0f, Screen.width, Screen.height);
    }

    /// <summary>
    /// Tries three sources in order: the drawn plate from registered panel art, which also yields a
    /// band; the panel graphic's own rect, which leaves the band null; and the union of direct
    /// children named BGBoxes and Lines. The four static panel fields are cleared before the
    /// search, so a failed search leaves no earlier panel behind. A null coordinateRoot returns
    /// before the reset and leaves the fields untouched.
    /// </summary>
    private static bool FindFullReportPanelBounds(HUDManager hud, RectTransform coordinateRoot, LocalRectBounds lowerBounds, out LocalRectBounds panelBounds, out string source)
    {
        panelBounds = default;
        source = "<none>";
        if (coordinateRoot == null)
        {
            return false;
        }

        RectTransform cleanupRoot = FindVanillaBottomRowCleanupRoot(hud, coordinateRoot);
        Graphic panelGraphic = FindVanillaPanelGraphic(cleanupRoot, coordinateRoot, lowerBounds);
        _vanillaPanelGraphic = null;
        _vanillaPanelBand = null;
        _vanillaPanelBounds = null;
        _vanillaPanelArt = null;
        if (panelGraphic != null)
        {
            if (TryGetDrawnPanelBounds(panelGraphic, coordinateRoot, out LocalRectBounds drawnBounds, out VanillaBandPlacement? drawnBand, out string artSource))
            {
                if (IsReasonableBounds(drawnBounds, coordinateRoot))
                {
                    _vanillaPanelGraphic = panelGraphic;
                    _vanillaPanelBand = drawnBand;
                    _vanillaPanelBounds = drawnBounds;
                    panelBounds = drawnBounds;
                    source = $"drawn art of '{GetTransformPath(panelGraphic.transform)}' [{artSource}]";
                    return true;
                }
            }

            // If the drawn art fails or is rejected, the same graphic's rect is tried next; this
            // path records the graphic and bounds but never a band.
            if (TryGetLocalRectBounds(panelGraphic.rectTransform, coordinateRoot, out LocalRectBounds graphicBounds)
                && IsReasonableBounds(graphicBounds, coordinateRoot))
            {
                _vanillaPanelGraphic = panelGraphic;
                _vanillaPanelBounds = graphicBounds;
                panelBounds = graphicBounds;
                source = $"panel graphic rect '{GetTransformPath(panelGraphic.transform)}' ({panelGraphic.GetType().Name})";
                return true;
            }
        }

        // panelBounds is still its default here, because earlier paths assign it only on success,
        // so this fallback is the union of just the two named children.
        TryEncapsulateRect(FindChildRectByName(cleanupRoot, "BGBoxes"), coordinateRoot, ref panelBounds);
        TryEncapsulateRect(FindChildRectByName(cleanupRoot, "Lines"), coordinateRoot, ref panelBounds);
        source = "BGBoxes/Lines";
        return panelBounds.HasAny && IsReasonableBounds(panelBounds, coordinateRoot);
    }

    /// <summary>
    /// Works only for a Simple Image whose sprite has registered panel art. Art values are
    /// sprite-pixel offsets added to the rect's bottom-left after scaling. Example: a 482-wide rect
    /// showing a 964-wide sprite has scaleX 0.5, so a PlateLeft of 40 lands 20 units right of xMin.
    /// It writes _vanillaPanelArt and _vanillaPanelSpriteHeight as soon as the art is found,
    /// whatever the caller later decides about the bounds.
    /// </summary>
    private static bool TryGetDrawnPanelBounds(
        Graphic panel,
        RectTransform coordinateRoot,
        out LocalRectBounds drawnBounds,
        out VanillaBandPlacement? band,
        out string artSource)
    {
        drawnBounds = default;
        band = null;
        artSource = "<none>";
        if (!(panel is Image image) || image.sprite == null || image.type != Image.Type.Simple
            || coordinateRoot == null
            || !PerformanceReportSurfaceSprites.TryGetPanelArt(image.sprite, out var art))
        {
            return false;
        }

        Rect spriteRect = image.sprite.rect;
        if (spriteRect.width < 1f || spriteRect.height < 1f)
        {
            return false;
        }

        RectTransform imageRect = image.rectTransform;
        Rect r = imageRect.rect;
        if (image.preserveAspect)
        {
            r = FitSpriteRect(r, spriteRect.size, imageRect.pivot);
        }

        _vanillaPanelArt = art;
        _vanillaPanelSpriteHeight = spriteRect.height;
        float scaleX = r.width / spriteRect.width;
        float scaleY = r.height / spriteRect.height;
        float left = r.xMin + art.PlateLeft * scaleX;
        float right = r.xMin + art.PlateRight * scaleX;

        drawnBounds = TransformLocalRect(imageRect, coordinateRoot,
            left, r.yMin + art.ArtBottom * scaleY,
            right, r.yMin + art.ArtTop * scaleY);

        // Both band rects share the plate's left and right and the band top; they differ only at
        // the bottom, which gives the band its art bottom and its full bottom edge.
        if (art.HasBand)
        {
            LocalRectBounds bandRows = TransformLocalRect(imageRect, coordinateRoot,
                left, r.yMin + art.BandArtBottom * scaleY,
                right, r.yMin + art.BandTop * scaleY);
            LocalRectBounds bandFull = TransformLocalRect(imageRect, coordinateRoot,
                left, r.yMin + art.BandFullBottom * scaleY,
                right, r.yMin + art.BandTop * scaleY);
            band = new VanillaBandPlacement
            {
                MinX = bandRows.MinX,
                MaxX = bandRows.MaxX,
                TopY = bandRows.MaxY,
                FullBottomY = bandFull.MinY,
                ArtBottomY = bandRows.MinY,
            };
        }

        artSource = art.ToString();
        return drawnBounds.HasAny;
    }

    /// <summary>
    /// Shrinks the rect to the sprite's aspect along one axis and shifts it by the pivot share of
    /// the removed space. Example: a 200x100 rect with a square sprite becomes 100 wide and moves
    /// right by 100 × pivot.x, which is 50 at pivot 0.5. Non-positive sizes return the rect
    /// unchanged.
    /// </summary>
    private static Rect FitSpriteRect(Rect rect, Vector2 spriteSize, Vector2 pivot)
    {
        if (spriteSize.x <= 0f || spriteSize.y <= 0f || rect.width <= 0f || rect.height <= 0f)
        {
            return rect;
        }

        float spriteAspect = spriteSize.x / spriteSize.y;
        float rectAspect = rect.width / rect.height;
        if (spriteAspect > rectAspect)
        {
            float oldHeight = rect.height;
            rect.height = rect.width * (1f / spriteAspect);
            rect.y += (oldHeight - rect.height) * pivot.y;
        }
        else
        {
            float oldWidth = rect.width;
            rect.width = rect.height * spriteAspect;
            rect.x += (oldWidth - rect.width) * pivot.x;
        }

        return rect;
    }

    /// <summary>
    /// Sends all four corners through world space into coordinateRoot and encapsulates them. The
    /// result is the axis-aligned box around any rotation, and the min and max arguments may be
    /// given in either order.
    /// </summary>
    private static LocalRectBounds TransformLocalRect(RectTransform rect, RectTransform coordinateRoot, float minX, float minY, float maxX, float maxY)
    {
        LocalRectBounds bounds = default;
        bounds.Encapsulate(coordinateRoot.InverseTransformPoint(rect.TransformPoint(new Vector3(minX, minY, 0f))));
        bounds.Encapsulate(coordinateRoot.InverseTransformPoint(rect.TransformPoint(new Vector3(maxX, minY, 0f))));
        bounds.Encapsulate(coordinateRoot.InverseTransformPoint(rect.TransformPoint(new Vector3(minX, maxY, 0f))));
        bounds.Encapsulate(coordinateRoot.InverseTransformPoint(rect.TransformPoint(new Vector3(maxX, maxY, 0f))));
        return bounds;
    }

    /// <summary>
    /// The first pass returns the first enabled image whose sprite name contains endgameStatsBG, or
    /// else the first disabled one found. Otherwise it picks the smallest-area enabled non-text
    /// graphic that spans the lower row within 1 unit on each side and is at least
    /// PanelMinimumHeightInLowerBoxHeights times the row's height. Custom report objects are
    /// excluded from both passes. Inactive objects are excluded by GetComponentsInChildren(false),
    /// while disabled components on active objects still appear, hence the enabled checks.
    /// </summary>
    private static Graphic FindVanillaPanelGraphic(RectTransform cleanupRoot, RectTransform coordinateRoot, LocalRectBounds lowerBounds)
    {
        if (cleanupRoot == null || coordinateRoot == null || !lowerBounds.HasAny)
        {
            return null;
        }

        Graphic best = null;
        float bestArea = float.MaxValue;
        Graphic[] graphics = cleanupRoot.GetComponentsInChildren<Graphic>(false);

        // The upper panel table graphic usually uses the endgameStatsBG sprite.
        Image namedBgCandidate = null;
        for (int i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] is Image namedImage
                && namedImage.sprite != null
                && namedImage.sprite.name.IndexOf("endgameStatsBG", StringComparison.OrdinalIgnoreCase) >= 0
                && !IsCustomReportTransform(namedImage.transform))
            {
                if (namedImage.enabled)
                {
                    return namedImage;
                }

                if (namedBgCandidate == null)
                {
                    namedBgCandidate = namedImage;
                }
            }
        }

        if (namedBgCandidate != null)
        {
            return namedBgCandidate;
        }

        for (int i = 0; i < graphics.Length; i++)
        {
            Graphic graphic = graphics[i];
            if (graphic == null || !graphic.enabled || graphic is TMP_Text || IsTextMeshProSubMeshGraphic(graphic) || IsCustomReportTransform(graphic.transform))
            {
                continue;
            }

            if (!(graphic.transform is RectTransform rect)
                || !TryGetLocalRectBounds(rect, coordinateRoot, out LocalRectBounds bounds)
                || !bounds.HasAny)
            {
                continue;
            }

            // Example: for a lower row spanning -100..100, a graphic spanning -100.5..99.5 still
            // counts as covering it.
            bool horizontallyCoversRow = bounds.MinX <= lowerBounds.MinX + 1f && bounds.MaxX >= lowerBounds.MaxX - 1f;
            if (!horizontallyCoversRow || bounds.Height < lowerBounds.Height * PanelMinimumHeightInLowerBoxHeights)
            {
                continue;
            }

            float area = bounds.Width * bounds.Height;
            if (area < bestArea)
            {
                bestArea = area;
                best = graphic;
            }
        }

        return best;
    }

    /// <summary>
    /// The flag is set before the root lookup, so the dump is attempted only once per session even
    /// if no root is found.
    /// </summary>
    private static void DumpEndgameStatsHierarchyOnce(HUDManager hud, RectTransform coordinateRoot)
    {
        if (_hierarchyDumped || coordinateRoot == null)
        {
            return;
        }

        _hierarchyDumped = true;
        RectTransform cleanupRoot = FindVanillaBottomRowCleanupRoot(hud, coordinateRoot);
        if (cleanupRoot == null)
        {
            return;
        }

        StringBuilder sb = new();
        sb.Append("[MoonContracts.ReportDiag] EndgameStats hierarchy (#747), bounds in '")
            .Append(GetTransformPath(coordinateRoot)).Append("' units:");

        // Includes inactive objects. Custom report transforms are skipped without counting, and
        // output stops after 400 entries.
        RectTransform[] rects = cleanupRoot.GetComponentsInChildren<RectTransform>(true);
        int emitted = 0;
        for (int i = 0; i < rects.Length && emitted < 400; i++)
        {
            RectTransform rect = rects[i];
            if (rect == null || IsCustomReportTransform(rect))
            {
                continue;
            }

            emitted++;
            sb.Append('\n').Append(GetTransformPath(rect));
            sb.Append(" active=").Append(rect.gameObject.activeInHierarchy ? "Y" : "N");
            if (TryGetLocalRectBounds(rect, coordinateRoot, out LocalRectBounds bounds))
            {
                sb.Append(" bounds=").Append(FormatBounds(bounds));
            }

            sb.Append(" size=(").Append(rect.rect.width.ToString("0.#")).Append(',').Append(rect.rect.height.ToString("0.#")).Append(')');
            sb.Append(" scale=").Append(rect.localScale.x.ToString("0.##"));

            Graphic graphic = rect.GetComponent<Graphic>();
            if (graphic != null)
            {
                sb.Append(" graphic=").Append(graphic.GetType().Name).Append(graphic.enabled ? "" : "(disabled)");
                sb.Append(" color=#").Append(ColorUtility.ToHtmlStringRGBA(graphic.color));
                if (graphic is Image image)
                {
                    sb.Append(" type=").Append(image.type);
                    if (image.sprite != null)
                    {
                        sb.Append(" sprite='").Append(image.sprite.name).Append('\'');
                        sb.Append(" spriteRect=(").Append(image.sprite.rect.width.ToString("0")).Append('x').Append(image.sprite.rect.height.ToString("0")).Append(')');
                        sb.Append(" border=").Append(image.sprite.border);
                        if (image.sprite.texture != null)
                        {
                            sb.Append(" tex='").Append(image.sprite.texture.name).Append('\'');
                        }
                    }
                }
                else if (graphic is RawImage raw)
                {
                    sb.Append(" tex='").Append(raw.texture != null ? raw.texture.name : "<null>").Append('\'');
                    sb.Append(" uv=").Append(raw.uvRect);
                }

                if (graphic.material != null)
                {
                    sb.Append(" mat='").Append(graphic.material.name).Append('\'');
                }
            }
        }

        if (emitted >= 400)
        {
            sb.Append("\n... (truncated)");
        }

        ContractsBootstrap.Log?.LogDebug(sb.ToString());
    }

    /// <summary>
    /// Searches only direct children, matching names case-insensitively, and returns the first
    /// match.
    /// </summary>
    private static RectTransform FindChildRectByName(RectTransform root, string name)
    {
        if (root == null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child is RectTransform rect && string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return rect;
            }
        }

        return null;
    }

    /// <summary>
    /// The collected bounds combine the useful parents of the numerator and denominator, and the
    /// grade bounds come from the grade letter's parent. The result is false when neither gives any
    /// area.
    /// </summary>
    private static bool TryGetVanillaBottomRowBounds(HUDManager hud, RectTransform canvasRoot, out LocalRectBounds collectedBounds, out LocalRectBounds gradeBounds, out LocalRectBounds lowerBounds)
    {
        collectedBounds = default;
        gradeBounds = default;
        lowerBounds = default;

        if (hud?.statsUIElements == null || canvasRoot == null)
        {
            return false;
        }

        TryEncapsulateRect(FindUsefulParentRect(hud.statsUIElements.quotaNumerator, canvasRoot), canvasRoot, ref collectedBounds);
        TryEncapsulateRect(FindUsefulParentRect(hud.statsUIElements.quotaDenominator, canvasRoot), canvasRoot, ref collectedBounds);
        TryEncapsulateRect(FindUsefulParentRect(hud.statsUIElements.gradeLetter, canvasRoot), canvasRoot, ref gradeBounds);

        lowerBounds.Encapsulate(collectedBounds);
        lowerBounds.Encapsulate(gradeBounds);
        return lowerBounds.HasAny;
    }

    /// <summary>
    /// RestoreVanillaBottomRowBlock runs before any hiding or null checks, so it runs even when
    /// nothing new is hidden.
    /// </summary>
    private static void HideVanillaBottomRowBlock(HUDManager hud, RectTransform reportRoot)
    {
        RestoreVanillaBottomRowBlock();

        if (hud?.statsUIElements == null || reportRoot == null)
        {
            return;
        }

        List<string> hidden = new();
        List<string> textCandidates = new();

        // The success flag is ignored. An empty lowerBounds makes the label pass below treat every
        // matching label as overlapping.
        TryGetVanillaBottomRowBounds(hud, reportRoot, out _ /*collected*/, out _ /*grade*/, out LocalRectBounds lowerBounds);
        RectTransform cleanupRoot = FindVanillaBottomRowCleanupRoot(hud, reportRoot);
        HideVanillaBottomRowLabelsByText(cleanupRoot, reportRoot, lowerBounds, hidden, textCandidates);
        HideVanillaBottomRowGraphicsByBounds(cleanupRoot, reportRoot, lowerBounds, hidden);
        // The numerator and denominator are each hidden with the grade letter passed alongside,
        // and the grade letter with the numerator, before the outline sheet is trimmed last.
        HideVanillaBottomRowElement(hud.statsUIElements.quotaNumerator, reportRoot, hud.statsUIElements.gradeLetter, hidden);
        HideVanillaBottomRowElement(hud.statsUIElements.quotaDenominator, reportRoot, hud.statsUIElements.gradeLetter, hidden);
        HideVanillaBottomRowElement(hud.statsUIElements.gradeLetter, reportRoot, hud.statsUIElements.quotaNumerator, hidden);
        TrimVanillaOutlineSheet(cleanupRoot, reportRoot, hidden);

        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] Hidden vanilla bottom-row objects: " +
            $"count={hidden.Count}, lower={FormatBounds(lowerBounds)}, " +
            $"cleanupRoot='{DescribeTransform(cleanupRoot)}', " +
            $"textCandidates={(textCandidates.Count > 0 ? string.Join("; ", textCandidates.Take(8)) : "<none>")}, " +
            $"objects={(hidden.Count > 0 ? string.Join("; ", hidden.Take(12)) : "<none>")}{(hidden.Count > 12 ? "; ..." : string.Empty)}");
    }

    /// <summary>
    /// Prefers the endgame stats animator's transform when the report sits under it. Otherwise it
    /// uses the nearest ancestor, starting from the parent, whose name contains
    /// VanillaEndgameStatsStateName, and finally reportRoot itself, which may be null.
    /// </summary>
    private static RectTransform FindVanillaBottomRowCleanupRoot(HUDManager hud, RectTransform reportRoot)
    {
        if (hud?.endgameStatsAnimator != null
            && hud.endgameStatsAnimator.transform is RectTransform endgameStatsRect
            && reportRoot != null
            && reportRoot.IsChildOf(endgameStatsRect))
        {
            return endgameStatsRect;
        }

        for (Transform candidate = reportRoot != null ? reportRoot.parent : null; candidate != null; candidate = candidate.parent)
        {
            if (candidate is RectTransform rect
                && candidate.name.IndexOf(VanillaEndgameStatsStateName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return rect;
            }
        }

        return reportRoot;
    }

    private static void HideVanillaBottomRowLabelsByText(RectTransform cleanupRoot, RectTransform coordinateRoot, LocalRectBounds lowerBounds, List<string> hiddenDescriptions, List<string> textCandidateDescriptions)
    {
        if (cleanupRoot == null || coordinateRoot == null)
        {
            return;
        }

        // Includes inactive labels, so stock text that is hidden now is still matched.
        TextMeshProUGUI[] labels = cleanupRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TextMeshProUGUI label = labels[i];
            if (label == null || IsCustomReportTransform(label.transform) || !IsVanillaBottomRowLabel(label.text))
            {
                continue;
            }

            // Overlap defaults to true, so a label is hidden when lowerBounds is empty or its own
            // bounds can't be measured; otherwise it must come within 18 units of the row.
            bool overlapsBottomRow = true;
            LocalRectBounds labelBounds = default;
            if (lowerBounds.HasAny && TryGetLocalRectBounds(label.rectTransform, coordinateRoot, out labelBounds))
            {
                overlapsBottomRow = labelBounds.Overlaps(lowerBounds, 18f);
            }

            // Every matching label is recorded as a candidate whether or not it ends up hidden,
            // which the diagnostic log uses.
            textCandidateDescriptions?.Add($"'{SanitizeLogText(label.text)}' overlap={overlapsBottomRow} bounds={FormatBounds(labelBounds)} path={DescribeTransform(label.transform)}");
            if (overlapsBottomRow)
            {
                TryHideVanillaBottomRowObject(label.gameObject, hiddenDescriptions, $"text '{SanitizeLogText(label.text)}'");
            }
        }
    }

    /// <summary>
    /// Matches case-insensitively on either word anywhere in the trimmed text, including inside
    /// longer words; null or whitespace text never matches.
    /// </summary>
    private static bool IsVanillaBottomRowLabel(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string normalized = text.Trim();
        return normalized.IndexOf("COLLECTED", StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
