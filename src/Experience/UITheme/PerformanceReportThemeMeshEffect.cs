/*
 * Recolours the end-of-round performance report to the active UI theme. The applicator walks every
 * Graphic under the stats animator and skips custom rows and RawImages that are not CRT-named. It
 * assigns each remaining graphic a colour role and attaches or updates one mesh effect per
 * graphic. The effect rewrites vertex colours as the theme colour scaled by each vertex's
 * brightest channel. For flagged Images, it swaps in a greyscale copy of the sprite so the tint
 * reads cleanly. Copies are cached statically per source sprite, and the original sprite returns
 * when the default preset is active or the effect is disabled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Experience.UITheme
{
    [RequireComponent(typeof(Graphic))]
    internal sealed class PerformanceReportThemeMeshEffect : BaseMeshEffect
    {
        private PerformanceReportThemeRole _role;
        private bool _neutralizeSprite;
        private Sprite _sourceSprite;
        private Sprite _neutralSprite;
        /// <summary>
        /// Scratch vertex reused for every vertex read and write in ModifyMesh.
        /// </summary>
        private UIVertex _vertex;
        /// <summary>
        /// Shared by all effects and keyed by the source sprite's instance id, so each source is
        /// greyscaled once per process.
        /// </summary>
        private static readonly Dictionary<int, NeutralSpriteState> NeutralSprites = new Dictionary<int, NeutralSpriteState>();

        /// <summary>
        /// Idempotent: it reuses an existing effect and overwrites its role and flag. Capture runs
        /// before apply, so a sprite the game swapped in since the last call becomes the new source
        /// before it is neutralised.
        /// </summary>
        internal static PerformanceReportThemeMeshEffect Ensure(
            Graphic graphic,
            PerformanceReportThemeRole role,
            bool neutralizeSprite)
        {
            if (graphic == null)
            {
                return null;
            }

            PerformanceReportThemeMeshEffect effect =
                graphic.GetComponent<PerformanceReportThemeMeshEffect>();
            if (effect == null)
            {
                effect = graphic.gameObject.AddComponent<PerformanceReportThemeMeshEffect>();
            }

            effect._role = role;
            effect._neutralizeSprite = neutralizeSprite;
            effect.CaptureLiveSprite();
            effect.ApplySpriteForCurrentTheme();
            effect.Refresh();
            return effect;
        }

        /// <summary>
        /// Copies role and neutralise flag onto the target. It returns false when the source
        /// carries no effect, leaving the target unchanged.
        /// </summary>
        internal static bool TryMirror(Graphic source, Graphic target)
        {
            if (source == null || target == null)
            {
                return false;
            }

            PerformanceReportThemeMeshEffect sourceEffect =
                source.GetComponent<PerformanceReportThemeMeshEffect>();
            if (sourceEffect == null)
            {
                return false;
            }

            Ensure(target, sourceEffect._role, sourceEffect._neutralizeSprite);
            return true;
        }

        internal static Sprite GetNeutralCopy(Sprite source)
        {
            return source == null ? null : GetOrCreateNeutralSprite(source);
        }

        /// <summary>
        /// Marking vertices dirty makes the graphic rebuild its mesh, which runs ModifyMesh again
        /// with the current theme.
        /// </summary>
        internal void Refresh()
        {
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Theme subscriptions exist only while enabled, and OnDisable removes them in the same
            // pairs.
            UiTheme.ThemeChanged += OnThemeChanged;
            HudThemePackages.Changed += Refresh;
            CaptureLiveSprite();
            ApplySpriteForCurrentTheme();
            Refresh();
        }

        protected override void OnDisable()
        {
            UiTheme.ThemeChanged -= OnThemeChanged;
            HudThemePackages.Changed -= Refresh;
            // Puts the original sprite back so a disabled effect leaves no greyscale copy on
            // screen.
            RestoreSourceSprite();
            base.OnDisable();
        }

        /// <summary>
        /// The mesh is left as-is for the default green preset, or when a theme package supplies
        /// its own renderer for this surface.
        /// </summary>
        public override void ModifyMesh(VertexHelper vertexHelper)
        {
            if (!IsActive()
                || vertexHelper == null
                || UiTheme.CurrentPreset == HudColorPreset.DefaultGreen
                || HudThemePackages.RendererFor(HudSurface.PerformanceReport) != null)
            {
                return;
            }

            Color target = ResolveTargetColor();
            int vertexCount = vertexHelper.currentVertCount;
            for (int index = 0; index < vertexCount; index++)
            {
                vertexHelper.PopulateUIVertex(ref _vertex, index);
                Color source = _vertex.color;
                if (source.a <= 0f)
                {
                    continue;
                }

                // The brightest source channel scales the target colour, and source alpha is kept.
                // Example: source (0.5, 0.2, 0.1, 1) with target (0, 1, 0.5) gives (0, 0.5, 0.25,
                // 1). Fully transparent vertices are skipped.
                float alpha = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
                _vertex.color = new Color(
                    target.r * alpha,
                    target.g * alpha,
                    target.b * alpha,
                    source.a);
                vertexHelper.SetUIVertex(_vertex, index);
            }
        }

        private Color ResolveTargetColor()
        {
            switch (_role)
            {
                case PerformanceReportThemeRole.Dim:
                    return UiTheme.Dim;
                case PerformanceReportThemeRole.Danger:
                    return UiTheme.Danger;
                // The grade text is compared after trimming and ignoring case: " f " selects
                // Danger, while "A", null text or a non-TMP graphic select Accent.
                case PerformanceReportThemeRole.DynamicGrade:
                    TMP_Text text = graphic as TMP_Text;
                    return text != null && string.Equals(
                        text.text?.Trim(),
                        "F",
                        StringComparison.OrdinalIgnoreCase)
                            ? UiTheme.Danger
                            : UiTheme.Accent;
                case PerformanceReportThemeRole.DynamicPlayerState:
                    return IsDangerStateSprite() ? UiTheme.Danger : UiTheme.Accent;
                default:
                    return UiTheme.Accent;
            }
        }

        /// <summary>
        /// Prefers the captured source sprite's name, since the live sprite may be the greyscale
        /// copy. Example: "PlayerDeadIcon" matches "dead", so it is Danger.
        /// </summary>
        private bool IsDangerStateSprite()
        {
            Image image = graphic as Image;
            if (image == null || image.sprite == null)
            {
                return false;
            }

            string sourceName = _sourceSprite != null ? _sourceSprite.name : image.sprite.name;
            return ContainsIgnoreCase(sourceName, "dead")
                || ContainsIgnoreCase(sourceName, "deceased")
                || ContainsIgnoreCase(sourceName, "missing")
                || ContainsIgnoreCase(sourceName, "skull");
        }

        /// <summary>
        /// The greyscale copy or the current source is ignored. Any other sprite becomes the new
        /// source, and the stale copy reference is dropped so the next apply fetches a matching
        /// copy.
        /// </summary>
        private void CaptureLiveSprite()
        {
            Image image = graphic as Image;
            if (image == null)
            {
                return;
            }

            Sprite current = image.sprite;
            if (current == null || current == _neutralSprite || current == _sourceSprite)
            {
                return;
            }

            _sourceSprite = current;
            _neutralSprite = null;
        }

        /// <summary>
        /// Under a non-default preset with neutralising on, it swaps in the cached copy and assigns
        /// only when the sprite differs. Otherwise it restores the source.
        /// </summary>
        private void ApplySpriteForCurrentTheme()
        {
            Image image = graphic as Image;
            if (image == null)
            {
                return;
            }

            if (UiTheme.CurrentPreset == HudColorPreset.DefaultGreen || !_neutralizeSprite)
            {
                RestoreSourceSprite();
                return;
            }

            if (_sourceSprite == null)
            {
                _sourceSprite = image.sprite;
            }

            if (_sourceSprite == null)
            {
                return;
            }

            if (_neutralSprite == null)
            {
                _neutralSprite = GetOrCreateNeutralSprite(_sourceSprite);
            }

            if (_neutralSprite != null && image.sprite != _neutralSprite)
            {
                image.sprite = _neutralSprite;
            }
        }

        /// <summary>
        /// Restores only when the image still shows this effect's copy, so a sprite the game set
        /// itself is left alone.
        /// </summary>
        private void RestoreSourceSprite()
        {
            Image image = graphic as Image;
            if (image != null && _sourceSprite != null && image.sprite == _neutralSprite)
            {
                image.sprite = _sourceSprite;
            }
        }

        private void OnThemeChanged(HudColorPreset preset)
        {
            CaptureLiveSprite();
            ApplySpriteForCurrentTheme();
            Refresh();
        }

        /// <summary>
        /// A cached entry whose sprite was destroyed counts as missing and is rebuilt. A failed
        /// build is not cached, so it is retried on the next request.
        /// </summary>
        private static Sprite GetOrCreateNeutralSprite(Sprite source)
        {
            int key = source.GetInstanceID();
            NeutralSpriteState state;
            if (NeutralSprites.TryGetValue(key, out state) && state.Sprite != null)
            {
                return state.Sprite;
            }

            NeutralSpriteState created = CreateNeutralSprite(source);
            if (created == null)
            {
                return null;
            }

            NeutralSprites[key] = created;
            return created.Sprite;
        }

        /// <summary>
        /// Crops the sprite's rect out of its texture with a scaled, offset Blit into a temporary
        /// target, reads it back and greys it. Example: a 1024x1024 texture with rect (256, 512,
        /// 128, 64) uses scale (0.125, 0.0625), offset (0.25, 0.5) and a 128x64 target.
        /// </summary>
        private static NeutralSpriteState CreateNeutralSprite(Sprite source)
        {
            Texture2D sourceTexture = source != null ? source.texture : null;
            Rect rect = source != null ? source.rect : new Rect();
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            if (sourceTexture == null || width <= 0 || height <= 0)
            {
                return null;
            }

            RenderTexture previousTarget = RenderTexture.active;
            RenderTexture temporary = null;
            Texture2D neutralTexture = null;
            try
            {
                temporary = RenderTexture.GetTemporary(
                    width,
                    height,
                    0,
                    RenderTextureFormat.ARGB32);
                Vector2 scale = new Vector2(
                    rect.width / sourceTexture.width,
                    rect.height / sourceTexture.height);
                Vector2 offset = new Vector2(
                    rect.x / sourceTexture.width,
                    rect.y / sourceTexture.height);
                Graphics.Blit(sourceTexture, temporary, scale, offset);
                // ReadPixels reads from the active render target, so the temporary must be active
                // first. The finally block restores the previous one.
                RenderTexture.active = temporary;

                neutralTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = source.name + "_ZENRIRIXNeutral",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = sourceTexture.filterMode,
                    wrapMode = TextureWrapMode.Clamp
                };
                neutralTexture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                PerformanceReportSpriteWarmup.Shared.RecordReadback();

                Color32[] pixels = neutralTexture.GetPixels32();
                for (int index = 0; index < pixels.Length; index++)
                {
                    Color32 pixel = pixels[index];
                    // Each pixel becomes grey at its brightest channel with alpha kept: (200, 50,
                    // 30, 255) becomes (200, 200, 200, 255), matching the scaling in ModifyMesh.
                    byte luminance = (byte)Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
                    pixels[index] = new Color32(luminance, luminance, luminance, pixel.a);
                }

                neutralTexture.SetPixels32(pixels);
                // The second argument makes the texture no longer readable, releasing its CPU-side
                // copy after upload.
                neutralTexture.Apply(false, true);

                // Converts the pixel pivot to a normalised one for the cropped texture: pivot (64,
                // 32) in a 128x64 rect becomes (0.5, 0.5). The border is kept for sliced drawing.
                Vector2 pivot = new Vector2(
                    source.pivot.x / rect.width,
                    source.pivot.y / rect.height);
                Sprite sprite = Sprite.Create(
                    neutralTexture,
                    new Rect(0f, 0f, width, height),
                    pivot,
                    source.pixelsPerUnit,
                    0u,
                    SpriteMeshType.FullRect,
                    source.border);
                sprite.name = source.name + "_ZENRIRIXNeutral";
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return new NeutralSpriteState { Sprite = sprite, Texture = neutralTexture };
            }
            catch (Exception)
            {
                // A failure destroys the half-built texture and returns null. The temporary is
                // still released in finally.
                if (neutralTexture != null)
                {
                    UnityEngine.Object.Destroy(neutralTexture);
                }

                return null;
            }
            finally
            {
                RenderTexture.active = previousTarget;
                if (temporary != null)
                {
                    RenderTexture.ReleaseTemporary(temporary);
                }
            }
        }

        private static bool ContainsIgnoreCase(string value, string fragment)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps the greyscale sprite and the texture it was built on together in one cache entry.
        /// </summary>
        private sealed class NeutralSpriteState
        {
            internal Sprite Sprite;
            internal Texture2D Texture;
        }
    }

    internal static class PerformanceReportThemeApplicator
    {
        private const string CustomReportRowName = "LGU_ContractPerformanceQuotaSummaryRow";

        /// <summary>
        /// Includes inactive children. Stops when the HUD or its stats animator is missing.
        /// </summary>
        internal static void Apply(HUDManager hud)
        {
            Transform root = hud != null && hud.endgameStatsAnimator != null
                ? hud.endgameStatsAnimator.transform
                : null;
            if (root == null)
            {
                return;
            }

            EndOfGameStatUIElements stats = hud.statsUIElements;
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int index = 0; index < graphics.Length; index++)
            {
                Graphic graphic = graphics[index];
                // Rows added by this mod, and any object under an LGU_ or ZENRIRIX_ parent, keep
                // their own colours.
                if (graphic == null || IsCustomReportGraphic(graphic.transform, root))
                {
                    continue;
                }

                // RawImages are themed only when they or an ancestor up to the root have a
                // CRT-style name.
                if (graphic is RawImage && !HasCrtName(graphic.transform, root))
                {
                    continue;
                }

                PerformanceReportThemeRole role = ResolveRole(graphic, stats);
                bool neutralizeSprite = graphic is Image image
                    && ShouldNeutralizeSprite(image.sprite);
                PerformanceReportThemeMeshEffect.Ensure(graphic, role, neutralizeSprite);
            }
        }

        /// <summary>
        /// Matches by reference identity in a fixed order: Danger fields, then the grade letter,
        /// player state icons and Dim fields. Everything else is Accent, and with no stats object
        /// every graphic is Accent.
        /// </summary>
        private static PerformanceReportThemeRole ResolveRole(Graphic graphic, EndOfGameStatUIElements stats)
        {
            if (stats == null)
            {
                return PerformanceReportThemeRole.Accent;
            }

            if (ReferenceEquals(graphic, stats.penaltyAddition)
                || ReferenceEquals(graphic, stats.penaltyTotal)
                || ReferenceEquals(graphic, stats.allPlayersDeadOverlay))
            {
                return PerformanceReportThemeRole.Danger;
            }

            if (ReferenceEquals(graphic, stats.gradeLetter))
            {
                return PerformanceReportThemeRole.DynamicGrade;
            }

            if (Contains(stats.playerStates, graphic))
            {
                return PerformanceReportThemeRole.DynamicPlayerState;
            }

            if (ReferenceEquals(graphic, stats.quotaDenominator)
                || ReferenceEquals(graphic, stats.challengeCollectedText)
                || Contains(stats.playerNotesText, graphic))
            {
                return PerformanceReportThemeRole.Dim;
            }

            return PerformanceReportThemeRole.Accent;
        }

        /// <summary>
        /// A null sprite yields an empty name and therefore false.
        /// </summary>
        internal static bool ShouldNeutralizeSprite(Sprite sprite)
        {
            string name = sprite != null ? sprite.name : string.Empty;
            return ContainsIgnoreCase(name, "endgameStats")
                || ContainsIgnoreCase(name, "RedUIPanel")
                || ContainsIgnoreCase(name, "scanline");
        }

        /// <summary>
        /// Walks from the graphic up to and including the report root. Names above the root do not
        /// count.
        /// </summary>
        private static bool IsCustomReportGraphic(Transform transform, Transform root)
        {
            Transform current = transform;
            while (current != null)
            {
                string name = current.name ?? string.Empty;
                if (string.Equals(name, CustomReportRowName, StringComparison.Ordinal)
                    || name.StartsWith("LGU_", StringComparison.Ordinal)
                    || name.StartsWith("ZENRIRIX_", StringComparison.Ordinal))
                {
                    return true;
                }

                if (current == root)
                {
                    break;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Same bounded walk as above. Example: a parent named "CRTOverlay" matches "crt".
        /// </summary>
        private static bool HasCrtName(Transform transform, Transform root)
        {
            Transform current = transform;
            while (current != null)
            {
                string name = current.name ?? string.Empty;
                if (ContainsIgnoreCase(name, "scanline")
                    || ContainsIgnoreCase(name, "scan line")
                    || ContainsIgnoreCase(name, "crt")
                    || ContainsIgnoreCase(name, "glitch"))
                {
                    return true;
                }

                if (current == root)
                {
                    break;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Compares by reference only; a null array or a null candidate returns false.
        /// </summary>
        private static bool Contains<T>(T[] values, object candidate) where T : UnityEngine.Object
        {
            if (values == null || candidate == null)
            {
                return false;
            }

            for (int index = 0; index < values.Length; index++)
            {
                if (ReferenceEquals(values[index], candidate))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsIgnoreCase(string value, string fragment)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
