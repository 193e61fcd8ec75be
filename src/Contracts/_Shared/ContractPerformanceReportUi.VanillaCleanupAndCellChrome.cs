/*
 * Hides the vanilla performance-report bottom row and builds the compact category cells that
 * replace it. Vanilla objects are hidden either by walking up from a text field or by testing
 * graphic bounds against the lower band. Each hidden object is recorded so it can be hidden again
 * if something reactivates it, and put back as it was by RestoreVanillaBottomRowBlock. The vanilla
 * outline sheet may instead be trimmed above the band; its sprite, size and position are saved so
 * the trim can be undone. The cell helpers create a frame first and then its text, linked through
 * a shared ReportCellVisual per box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    internal static partial class ContractPerformanceReportUi
    {
        /// <summary>
        /// Holds hidden objects that were already inactive before they were hidden, so a restore
        /// leaves them inactive rather than turning them on.
        /// </summary>
        private static readonly HashSet<GameObject> InitiallyInactiveVanillaBottomRowObjects = new HashSet<GameObject>();

        /// <summary>
        /// Scans every Graphic under cleanupRoot, inactive ones included, and hides those whose
        /// bounds in coordinateRoot space overlap the lower band within 4 units and are sized like
        /// a bottom-row element. Text, TextMeshPro sub-meshes and the report's own objects are
        /// skipped, so only vanilla art goes.
        /// </summary>
        private static void HideVanillaBottomRowGraphicsByBounds(RectTransform cleanupRoot, RectTransform coordinateRoot, LocalRectBounds lowerBounds, List<string> hiddenDescriptions)
        {
            if (cleanupRoot == null || coordinateRoot == null || !lowerBounds.HasAny)
            {
                return;
            }

            foreach (Graphic graphic in cleanupRoot.GetComponentsInChildren<Graphic>(true))
            {
                // TextMeshPro sub-meshes are Graphics too; hiding one would blank part of a text
                // that is meant to stay.
                if (graphic == null || graphic is TMP_Text || IsTextMeshProSubMeshGraphic(graphic) || IsCustomReportTransform(graphic.transform))
                {
                    continue;
                }

                RectTransform graphicRect = graphic.transform as RectTransform;
                if (graphicRect != null && TryGetLocalRectBounds(graphicRect, coordinateRoot, out LocalRectBounds graphicBounds) && graphicBounds.Overlaps(lowerBounds, 4f) && IsLikelyVanillaBottomRowGraphic(graphicBounds, lowerBounds))
                {
                    TryHideVanillaBottomRowObject(graphic.gameObject, hiddenDescriptions, "graphic " + graphic.GetType().Name);
                }
            }
        }

        private static bool IsTextMeshProSubMeshGraphic(Graphic graphic)
        {
            // Matches on the runtime type name, case-insensitively, so no direct reference to the
            // sub-mesh type is needed.
            return graphic != null && graphic.GetType().Name.IndexOf("TMP_SubMeshUI", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rejects graphics too big to belong to the row. For example, a lower band of 300×20 gives
        /// a width limit of max(525, 80) = 525 and a height limit of 33. A 400×20 graphic passes;
        /// one 600 wide or 40 tall is kept visible. Degenerate graphics no larger than 0.5 in
        /// either axis are also rejected.
        /// </summary>
        private static bool IsLikelyVanillaBottomRowGraphic(LocalRectBounds graphicBounds, LocalRectBounds lowerBounds)
        {
            if (!graphicBounds.HasAny || !lowerBounds.HasAny)
            {
                return false;
            }

            float graphicWidth = graphicBounds.Width;
            float graphicHeight = graphicBounds.Height;
            if (graphicWidth <= 0.5f || graphicHeight <= 0.5f)
            {
                return false;
            }

            float maxReasonableBand = Mathf.Max(lowerBounds.Width * 1.75f, lowerBounds.Height * 4f);
            if (graphicWidth > maxReasonableBand)
            {
                return false;
            }

            if (graphicHeight > lowerBounds.Height * 1.65f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks up from the text to reportRoot and hides every ancestor that passes
        /// IsSafeBottomRowHideTarget. Each one is logged with the field's sanitized text as the
        /// reason, and objects already hidden are skipped.
        /// </summary>
        private static void HideVanillaBottomRowElement(TextMeshProUGUI text, RectTransform reportRoot, TextMeshProUGUI protectedSibling, List<string> hiddenDescriptions)
        {
            if (text == null || reportRoot == null)
            {
                return;
            }

            Transform current = text.transform;
            while (current != null && current != reportRoot)
            {
                RectTransform rect = current as RectTransform;
                if (rect != null && IsSafeBottomRowHideTarget(rect, reportRoot, protectedSibling))
                {
                    TryHideVanillaBottomRowObject(rect.gameObject, hiddenDescriptions, "field '" + SanitizeLogText(text.text) + "'");
                }

                current = current.parent;
            }
        }

        /// <summary>
        /// A target is refused if it is the report root, carries a Canvas, is named RowName, or
        /// contains the protected sibling. Hiding any of those would take down more than the single
        /// vanilla field.
        /// </summary>
        private static bool IsSafeBottomRowHideTarget(RectTransform target, RectTransform reportRoot, TextMeshProUGUI protectedSibling)
        {
            if (target == null || reportRoot == null)
            {
                return false;
            }

            if (target == reportRoot || target.GetComponent<Canvas>() != null || string.Equals(target.name, RowName, StringComparison.Ordinal))
            {
                return false;
            }

            if (protectedSibling != null && protectedSibling.transform.IsChildOf(target))
            {
                return false;
            }

            return target.IsChildOf(reportRoot);
        }

        /// <summary>
        /// Returns false for null or already-hidden objects, so repeated passes do not log or
        /// record the same object twice.
        /// </summary>
        private static bool TryHideVanillaBottomRowObject(GameObject obj, List<string> hiddenDescriptions, string reason)
        {
            if (obj == null || HiddenVanillaBottomRowObjects.Contains(obj))
            {
                return false;
            }

            HiddenVanillaBottomRowObjects.Add(obj);
            if (hiddenDescriptions != null)
            {
                hiddenDescriptions.Add(reason + ": " + DescribeTransform(obj.transform));
            }

            // Must be checked before SetActive(false); afterwards every object would look
            // inactive.
            if (!obj.activeSelf)
            {
                InitiallyInactiveVanillaBottomRowObjects.Add(obj);
            }

            obj.SetActive(false);
            return true;
        }

        /// <summary>
        /// Reactivates in reverse order of hiding. Objects that were inactive before being hidden
        /// are left off.
        /// </summary>
        private static void RestoreVanillaBottomRowBlock()
        {
            for (int i = HiddenVanillaBottomRowObjects.Count - 1; i >= 0; i--)
            {
                GameObject obj = HiddenVanillaBottomRowObjects[i];
                if (obj != null && !InitiallyInactiveVanillaBottomRowObjects.Contains(obj))
                {
                    obj.SetActive(true);
                }
            }

            // Clear the sets so the next hide pass starts fresh and logs again, then put back the
            // outline sheet.
            HiddenVanillaBottomRowObjects.Clear();
            ReassertedVanillaBottomRowObjects.Clear();
            InitiallyInactiveVanillaBottomRowObjects.Clear();
            RestoreVanillaOutlineSheet();
        }

        /// <summary>
        /// Adds the suppressor only once per row, so calling this again is harmless.
        /// </summary>
        private static void EnsureVanillaBottomRowSuppressor(RectTransform row)
        {
            if (row == null || row.GetComponent<VanillaBottomRowSuppressor>() != null)
            {
                return;
            }

            row.gameObject.AddComponent<VanillaBottomRowSuppressor>();
        }

        /// <summary>
        /// Deactivates any recorded object that has become active again. The debug line is written
        /// only the first time a given object is re-hidden, because the set's Add returns false
        /// after that.
        /// </summary>
        private static void ReassertVanillaBottomRowHidden()
        {
            for (int i = 0; i < HiddenVanillaBottomRowObjects.Count; i++)
            {
                GameObject obj = HiddenVanillaBottomRowObjects[i];
                if (obj == null || !obj.activeSelf)
                {
                    continue;
                }

                obj.SetActive(false);
                if (ReassertedVanillaBottomRowObjects.Add(obj))
                {
                    ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] Re-hid a vanilla bottom-row object the animator re-activated: " + DescribeTransform(obj.transform) + ".");
                }
            }

            // Puts the trimmed sprite back if something has swapped the sheet's sprite since the
            // trim.
            if (_trimmedOutlineSheet != null && _trimmedOutlineSheetSprite != null && _trimmedOutlineSheet.sprite != _trimmedOutlineSheetSprite)
            {
                _trimmedOutlineSheet.sprite = _trimmedOutlineSheetSprite;
            }
        }

        /// <summary>
        /// Restores any earlier trim first, so repeated calls never shrink the sheet twice. The
        /// trim needs the panel band, the panel graphic and a positive sprite height, and it goes
        /// ahead only when DescribeOutlineSheetTrimBlocker reports no blocker.
        /// </summary>
        private static void TrimVanillaOutlineSheet(RectTransform cleanupRoot, RectTransform coordinateRoot, List<string> hiddenDescriptions)
        {
            RestoreVanillaOutlineSheet();
            if (cleanupRoot == null || coordinateRoot == null || !_vanillaPanelArt.HasValue || !_vanillaPanelArt.Value.HasBand || _vanillaPanelGraphic == null || _vanillaPanelSpriteHeight <= 0f)
            {
                return;
            }

            Image sheet = PerformanceReportSurfaceSprites.FindVanillaOutlineSheetImage(cleanupRoot);
            string blocker = DescribeOutlineSheetTrimBlocker(sheet, coordinateRoot, out RectTransform sheetRect);
            if (blocker != null)
            {
                ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] Vanilla outline sheet left untrimmed: sheet=" + (sheet != null ? DescribeTransform(sheet.transform) : "<none>") + ", type=" + (sheet != null ? sheet.type.ToString() : "-") + ", reason=" + blocker + ".");
                return;
            }

            float bandTop = _vanillaPanelArt.Value.BandTop;
            Sprite trimmed = PerformanceReportSurfaceSprites.GetOutlineSheetAboveBand(sheet.sprite, bandTop);
            if (trimmed == null)
            {
                return;
            }

            // Scales the band top from sprite pixels to rect units. For example, a 200-unit rect,
            // bandTop 150 and a 300-pixel sprite give 200 × 0.5 = 100 units.
            float trimmedHeight = sheetRect.rect.height * (bandTop / _vanillaPanelSpriteHeight);
            _trimmedOutlineSheet = sheet;
            // Original sprite, size and position are saved before anything changes, so
            // RestoreVanillaOutlineSheet can undo the trim exactly.
            _trimmedOutlineSheetOriginalSprite = sheet.sprite;
            _trimmedOutlineSheetOriginalSizeDelta = sheetRect.sizeDelta;
            _trimmedOutlineSheetOriginalAnchoredPosition = sheetRect.anchoredPosition;
            sheet.sprite = trimmed;
            _trimmedOutlineSheetSprite = trimmed;
            // Shrink from the bottom, keeping the top edge in place.
            sheetRect.sizeDelta = new Vector2(sheetRect.sizeDelta.x, sheetRect.sizeDelta.y - trimmedHeight);
            // Shrinking sizeDelta.y by t moves the top edge down by (1 − pivot.y)·t, and this
            // shift cancels that. With pivot 0.5 and t = 100 the sheet moves up 50.
            sheetRect.anchoredPosition = new Vector2(sheetRect.anchoredPosition.x, sheetRect.anchoredPosition.y + (1f - sheetRect.pivot.y) * trimmedHeight);
            hiddenDescriptions?.Add(string.Format("outline sheet trimmed {0:0}px/{1:0.0}u: {2}", bandTop, trimmedHeight, DescribeTransform(sheet.transform)));
        }

        // Why the sheet cannot be trimmed, or null when it can.
        private static string DescribeOutlineSheetTrimBlocker(Image sheet, RectTransform coordinateRoot, out RectTransform sheetRect)
        {
            // sheetRect is assigned on every path because it is an out parameter; it stays null
            // when the check fails before the cast.
            sheetRect = null;
            if (sheet == null)
            {
                return "no vanilla outline sheet under the cleanup root";
            }

            if (sheet.type != Image.Type.Simple)
            {
                return "sheet image type " + sheet.type + " is not Simple";
            }

            sheetRect = sheet.transform as RectTransform;
            if (sheetRect == null)
            {
                return "sheet has no RectTransform";
            }

            // The trim uses pixel rows of the panel sprite, so the sheet sprite must have the same
            // pixel height.
            if (!Mathf.Approximately(sheet.sprite.rect.height, _vanillaPanelSpriteHeight))
            {
                return string.Format("sheet sprite height {0:0} differs from panel sprite height {1:0}", sheet.sprite.rect.height, _vanillaPanelSpriteHeight);
            }

            if (!TryGetLocalRectBounds(sheetRect, coordinateRoot, out LocalRectBounds sheetBounds))
            {
                return "sheet bounds could not be measured";
            }

            if (!TryGetLocalRectBounds(_vanillaPanelGraphic.rectTransform, coordinateRoot, out LocalRectBounds panelBounds))
            {
                return "panel bounds could not be measured";
            }

            // Both vertical edges must match the panel's within 2 units, and the sheet may stick
            // out past the panel sides by at most 2 units. Otherwise cutting at the panel's band
            // row would cut the sheet in the wrong place.
            const float tolerance = 2f;
            string measured = "sheet=" + FormatBounds(sheetBounds) + ", panel=" + FormatBounds(panelBounds);
            if (Mathf.Abs(sheetBounds.MinY - panelBounds.MinY) > tolerance
                || Mathf.Abs(sheetBounds.MaxY - panelBounds.MaxY) > tolerance)
            {
                return "sheet vertical edges do not match the panel's (" + measured + ")";
            }

            if (sheetBounds.MinX < panelBounds.MinX - tolerance || sheetBounds.MaxX > panelBounds.MaxX + tolerance)
            {
                return "sheet extends horizontally past the panel (" + measured + ")";
            }

            return null;
        }

        /// <summary>
        /// Safe to call with nothing trimmed; it then only clears the fields.
        /// </summary>
        private static void RestoreVanillaOutlineSheet()
        {
            if (_trimmedOutlineSheet != null)
            {
                _trimmedOutlineSheet.sprite = _trimmedOutlineSheetOriginalSprite;
                if (_trimmedOutlineSheet.transform is RectTransform sheetRect)
                {
                    sheetRect.sizeDelta = _trimmedOutlineSheetOriginalSizeDelta;
                    sheetRect.anchoredPosition = _trimmedOutlineSheetOriginalAnchoredPosition;
                }
            }

            _trimmedOutlineSheet = null;
            _trimmedOutlineSheetOriginalSprite = null;
            _trimmedOutlineSheetSprite = null;
        }

        /// <summary>
        /// Builds one cell's background: a PanelColor fill stretched to the category's anchor span
        /// within the row. It adds borders, a hidden scanline sweep and, for the final quota, a
        /// direction arrow. The returned visual is later given its text root by
        /// CreateCompactCategoryText.
        /// </summary>
        private static ReportCellVisual CreateCompactCategoryFrame(RectTransform row, ContractPerformanceReportBox box, int index, IReadOnlyList<ContractPerformanceReportBox> boxes)
        {
            GetCompactCategoryAnchors(row, index, boxes, out Vector2 categoryAnchorMin, out Vector2 categoryAnchorMax);
            GameObject frame = new GameObject(CellFrameNamePrefix + SanitizeObjectNameFragment(box.Heading));
            frame.transform.SetParent(row, false);
            RectTransform frameRect = frame.AddComponent<RectTransform>();
            frameRect.anchorMin = categoryAnchorMin;
            frameRect.anchorMax = categoryAnchorMax;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;

            Image fill = frame.AddComponent<Image>();
            fill.color = PanelColor;
            fill.raycastTarget = false;

            // Without the sliced frame sprite this returns four lines, so callers must not assume
            // a single border image.
            List<Image> borders = CreateCellFrameBorders(frameRect);
            Image activity = CreateActiveScanlineSweep(frameRect);
            GameObject directionArrow = box.IsFinalQuota ? CreateFinalQuotaDirectionArrow(frameRect, box) : null;
            return new ReportCellVisual(frameRect, fill, borders, activity, directionArrow);
        }

        // Prefer the sliced frame sprite; otherwise fall back to four tiled
        // border lines.
        private static List<Image> CreateCellFrameBorders(RectTransform rect)
        {
            Sprite frameSprite = PerformanceReportSurfaceSprites.VanillaBoxFrameSprite;
            if (frameSprite != null)
            {
                // Sliced with fillCenter off draws only the frame's edges over the fill. The
                // pixels-per-unit multiplier is taken from the rect so the edge thickness follows
                // the cell size.
                Image frame = CreateBorderLine(rect, CellFrameSliceName, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, NeutralColor, frameSprite, Image.Type.Sliced);
                frame.fillCenter = false;
                frame.pixelsPerUnitMultiplier = PerformanceReportSurfaceSprites.VanillaBoxFramePixelsPerUnitMultiplier(rect);
                return new List<Image> { frame };
            }

            // Each line is anchored to one edge and offset inward by the thickness. For example,
            // Top spans the full width from thickness units below the top edge up to the edge.
            float thickness = PerformanceReportSurfaceSprites.VanillaRuleThicknessUnits();
            Sprite topBottomSprite = PerformanceReportSurfaceSprites.GetDistressSprite(true);
            Sprite sideSprite = PerformanceReportSurfaceSprites.GetDistressSprite(false);
            return new List<Image>
            {
                CreateBorderLine(rect, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -thickness), new Vector2(0f, 0f), NeutralColor, topBottomSprite),
                CreateBorderLine(rect, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, thickness), NeutralColor, topBottomSprite),
                CreateBorderLine(rect, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(thickness, 0f), NeutralColor, sideSprite),
                CreateBorderLine(rect, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-thickness, 0f), new Vector2(0f, 0f), NeutralColor, sideSprite)
            };
        }

        /// <summary>
        /// Returns null when the box has no start amount or the amount did not change. The arrow
        /// points up for an increase and down for a decrease, and is created inactive;
        /// SetFinalQuotaDirectionArrowActive shows it.
        /// </summary>
        private static GameObject CreateFinalQuotaDirectionArrow(RectTransform parent, ContractPerformanceReportBox box)
        {
            if (parent == null || box == null || !box.HasStartAmount || box.Amount == box.StartAmount)
            {
                return null;
            }

            bool increase = box.Amount > box.StartAmount;
            GameObject arrowObject = new GameObject(increase ? DirectionArrowUpName : DirectionArrowDownName);
            arrowObject.transform.SetParent(parent, false);

            RectTransform rect = arrowObject.AddComponent<RectTransform>();
            rect.anchorMin = ReportLayout.RevisedQuotaArrowAnchorMin;
            rect.anchorMax = ReportLayout.RevisedQuotaArrowAnchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = arrowObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.color = DirectionArrowColor(increase);
            image.sprite = increase ? LoadFinalQuotaArrowSprite(ref _finalQuotaIncreaseArrowSprite, FinalQuotaArrowUpIcon) : LoadFinalQuotaArrowSprite(ref _finalQuotaDecreaseArrowSprite, FinalQuotaArrowDownIcon);
            arrowObject.SetActive(false);
            return arrowObject;
        }

        /// <summary>
        /// Loads through the ref cache, so each arrow sprite is loaded at most once. A null result
        /// leaves the cache empty and is retried on the next call.
        /// </summary>
        private static Sprite LoadFinalQuotaArrowSprite(ref Sprite cached, string icon)
        {
            if (cached == null)
            {
                cached = EmbeddedSprites.Load("PerformanceReportIcons." + icon + ".png", icon, FilterMode.Bilinear);
            }

            return cached;
        }

        private static void SetFinalQuotaDirectionArrowActive(ReportCellVisual visual, ContractPerformanceReportBox box, bool active)
        {
            if (visual?.DirectionArrow == null)
            {
                return;
            }

            // Repeats the creation checks, so showing the arrow never displays it for an unchanged
            // or non-final-quota box.
            bool visible = active && box != null && box.IsFinalQuota && box.HasStartAmount && box.Amount != box.StartAmount;
            visual.DirectionArrow.SetActive(visible);
        }

        /// <summary>
        /// Tries three covers for the vanilla row in order. If the outline sheet was trimmed,
        /// nothing more is needed. Next it tries a clone of the panel's band art. Failing both, it
        /// draws a plain scrub rectangle with scanlines and rules.
        /// </summary>
        private static void CreateVanillaBottomRowScrubMask(RectTransform row, Graphic vanillaPanel, int footerLines)
        {
            if (row == null)
            {
                return;
            }

            if (OutlineSheetTrimmed)
            {
                return;
            }

            if (TryCreateVanillaPanelClone(row, vanillaPanel))
            {
                return;
            }

            GameObject scrubObject = new GameObject(VanillaBottomScrubName);
            scrubObject.transform.SetParent(row, false);

            RectTransform scrubRect = scrubObject.AddComponent<RectTransform>();
            scrubRect.anchorMin = Vector2.zero;
            scrubRect.anchorMax = Vector2.one;
            // Reaches 4 units past the row on each side and 2 above. Below, it reaches 2 units
            // plus the footer reserve for footerLines lines, so footer text under the row is
            // covered too.
            scrubRect.offsetMin = new Vector2(-4f, -2f - PerformanceReportCellLayout.FooterReserveFor(15f, footerLines));
            scrubRect.offsetMax = new Vector2(4f, 2f);

            Image scrub = scrubObject.AddComponent<Image>();
            scrub.color = VanillaBottomRowScrubColor;
            scrub.raycastTarget = false;

            CreateScanlineOverlay(scrubRect);
            CreateBottomRowScrubRule(scrubRect, "TopRule", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -0.75f), new Vector2(0f, XpWindowCloseChromeHoldSeconds));
            CreateBottomRowScrubRule(scrubRect, "BottomRule", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -0.75f), new Vector2(0f, XpWindowCloseChromeHoldSeconds));
        }

        /// <summary>
        /// Fails without an Image source with a sprite, a recorded band placement, or a band
        /// sprite, and the caller then falls back to the scrub.
        /// </summary>
        private static bool TryCreateVanillaPanelClone(RectTransform row, Graphic source)
        {
            if (row == null || !(source is Image sourceImage) || sourceImage.sprite == null || !_vanillaPanelBand.HasValue)
            {
                return false;
            }

            Sprite bandSprite = PerformanceReportSurfaceSprites.GetPanelBandSprite(sourceImage.sprite);
            if (bandSprite == null)
            {
                return false;
            }

            GameObject cloneObject = new GameObject(VanillaPanelCloneName);
            cloneObject.transform.SetParent(row, false);
            VanillaBandPlacement band = _vanillaPanelBand.Value;
            // Top edge of the row, taken as the anchored position plus half the height.
            float rowTop = row.anchoredPosition.y + row.sizeDelta.y * 0.5f;
            RectTransform cloneRect = cloneObject.AddComponent<RectTransform>();
            cloneRect.anchorMin = new Vector2(0.5f, 1f);
            cloneRect.anchorMax = new Vector2(0.5f, 1f);
            cloneRect.pivot = new Vector2(0.5f, 1f);
            // With a top-centre pivot, this puts the clone's top at band.TopY and centres it on
            // the band. For example, row y = −100 with height 40 gives rowTop −80, and band.TopY
            // −60 places the clone 20 units above the row top. Its height runs from the band top
            // down to the art bottom.
            cloneRect.anchoredPosition = new Vector2(band.CenterX - row.anchoredPosition.x, band.TopY - rowTop);
            cloneRect.sizeDelta = new Vector2(band.Width, band.TopY - band.ArtBottomY);
            Image cloneImage = cloneObject.AddComponent<Image>();
            cloneImage.sprite = bandSprite;
            cloneImage.type = Image.Type.Simple;
            cloneImage.preserveAspect = false;
            // Copies material, colour and mesh effect from the vanilla panel, so the clone matches
            // it.
            cloneImage.material = source.material;
            cloneImage.color = source.color;
            cloneImage.raycastTarget = false;
            TelviVia.Experience.UITheme.PerformanceReportThemeMeshEffect.TryMirror(source, cloneImage);

            // Adds a backing-opacity component only while the live one is enabled, so the clone
            // matches the panel's treatment.
            if (_reportBackingOpacity != null && _reportBackingOpacity.enabled)
            {
                cloneObject.AddComponent<ReportBackingOpacity>();
            }

            cloneObject.AddComponent<VanillaPanelCloneFollower>().Bind(source, cloneImage);
            return true;
        }

        /// <summary>
        /// Returns the nearest CanvasGroup on the vanilla quota numerator or one of its parents, or
        /// null when the HUD or its stats elements are absent.
        /// </summary>
        private static CanvasGroup FindVanillaReportBodyGroup(HUDManager hud)
        {
            TextMeshProUGUI quota = hud != null && hud.statsUIElements != null ? hud.statsUIElements.quotaNumerator : null;
            return quota != null ? quota.GetComponentInParent<CanvasGroup>() : null;
        }

        private static void ApplyReportBackingOpacity(Graphic backing)
        {
            // Only an Image whose sprite name contains "endgameStatsBG" counts as the panel band.
            // Any other backing turns off the opacity component tracked so far.
            bool isPanelBand = backing is Image panelImage && panelImage.sprite != null && panelImage.sprite.name.IndexOf("endgameStatsBG", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isPanelBand)
            {
                RestoreReportBackingOpacity();
                return;
            }

            ReportBackingOpacity component = backing.GetComponent<ReportBackingOpacity>();
            // If a different backing is now in use, the old component is disabled before this one
            // is tracked.
            if (_reportBackingOpacity != component)
            {
                RestoreReportBackingOpacity();
            }

            _reportBackingOpacity = component ?? backing.gameObject.AddComponent<ReportBackingOpacity>();
            _reportBackingOpacity.enabled = true;
            // Marks the mesh dirty so the graphic rebuilds it with the component enabled.
            backing.SetVerticesDirty();
        }

        /// <summary>
        /// Disables rather than removes the component, so a later apply can enable it again on the
        /// same object.
        /// </summary>
        private static void RestoreReportBackingOpacity()
        {
            if (_reportBackingOpacity != null)
            {
                _reportBackingOpacity.enabled = false;
            }

            _reportBackingOpacity = null;
        }

        private static void CreateBottomRowScrubRule(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            CreateBorderLine(parent, name, anchorMin, anchorMax, offsetMin, offsetMax, VanillaBottomRowRuleColor);
        }

        /// <summary>
        /// Draws nothing when no scanline sprite is available. Otherwise the overlay is tiled over
        /// the whole parent at 16% alpha of CellChromeColor.
        /// </summary>
        private static void CreateScanlineOverlay(RectTransform parent)
        {
            Sprite scanlines = PerformanceReportSurfaceSprites.GetScanlineSprite();
            if (scanlines == null)
            {
                return;
            }

            Image overlay = CreateBorderLine(parent, ScanlineOverlayName, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, CellChromeColor, scanlines);
            overlay.color = UiPalette.WithAlpha(CellChromeColor, 0.16f);
        }

        /// <summary>
        /// A thin 0.7-unit strip on the cell's bottom edge, covering the middle 84% of its width at
        /// 30% alpha. It starts hidden.
        /// </summary>
        private static Image CreateActiveScanlineSweep(RectTransform parent)
        {
            Image sweep = CreateBorderLine(parent, "ActiveScanlineSweep", new Vector2(0.08f, 0f), new Vector2(0.92f, 0f), new Vector2(0f, -0.35f), new Vector2(0f, 0.35f), NeutralColor, PerformanceReportSurfaceSprites.GetDistressSprite(true));
            sweep.color = new Color(NeutralColor.r, NeutralColor.g, NeutralColor.b, 0.30f);
            sweep.gameObject.SetActive(false);
            return sweep;
        }

        /// <summary>
        /// With no sprite the line is a plain coloured rectangle. With one, the sprite is tiled
        /// unless spriteType says otherwise. Raycasts are off so the decoration never blocks input.
        /// </summary>
        private static Image CreateBorderLine(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color, Sprite sprite = null, Image.Type spriteType = Image.Type.Tiled)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent, false);

            RectTransform lineRect = lineObject.AddComponent<RectTransform>();
            lineRect.anchorMin = anchorMin;
            lineRect.anchorMax = anchorMax;
            lineRect.offsetMin = offsetMin;
            lineRect.offsetMax = offsetMax;

            Image image = lineObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;

            if (sprite != null)
            {
                image.sprite = sprite;
                image.type = spriteType;
            }

            return image;
        }

        /// <summary>
        /// Creates the text container over the same anchor span as the cell's frame. When the
        /// frame's visual exists, it is linked as TextRoot, so the frame must be built before the
        /// text for that link to exist.
        /// </summary>
        private static void CreateCompactCategoryText(RectTransform row, TextMeshProUGUI template, ContractPerformanceReportBox box, int index, IReadOnlyList<ContractPerformanceReportBox> boxes, Dictionary<ContractPerformanceReportBox, ReportCellVisual> visuals, List<AnimatedAmount> animated)
        {
            GetCompactCategoryAnchors(row, index, boxes, out Vector2 categoryAnchorMin, out Vector2 categoryAnchorMax);
            GameObject parent = new GameObject(CellTextNamePrefix + SanitizeObjectNameFragment(box.Heading));
            parent.transform.SetParent(row, false);
            RectTransform parentRect = parent.AddComponent<RectTransform>();
            parentRect.anchorMin = categoryAnchorMin;
            parentRect.anchorMax = categoryAnchorMax;
            parentRect.offsetMin = Vector2.zero;
            parentRect.offsetMax = Vector2.zero;
            ReportCellVisual visual = null;
            // A null dictionary or a box without a frame leaves visual null; the text is still
            // built and animated without a visual.
            visuals?.TryGetValue(box, out visual);
            if (visual != null)
            {
                visual.TextRoot = parent;
            }

            bool grade = box.Kind == ReportPerformanceBoxKind.Grade;
            TextMeshProUGUI title = CreateText(parentRect, template, HeadingTextName, box.Heading, 0.1f, 0.64f, 0.9f, 0.94f, 11f, TextAlignmentOptions.Center);
            title.color = CellChromeColor;

            // The revised-quota value stops at 0.74 of the width, leaving the right side of the
            // cell free. Grade boxes get a larger value font, 22.4 instead of 14.
            float primaryMaxX = box.Kind == ReportPerformanceBoxKind.RevisedQuota ? 0.74f : 0.9f;
            TextMeshProUGUI value = CreateText(parentRect, template, PrimaryTextName, FormatInitialAmount(box), 0.1f, 0.01999998f, primaryMaxX, 0.62f, grade ? 22.4f : 14f, TextAlignmentOptions.Baseline, true);
            RegisterPrimaryValue(value, box);
            // The value starts at the initial amount and is added to the animated list so it can
            // count up afterwards.
            animated?.Add(new AnimatedAmount(value, box, visual));
        }
    }
}
