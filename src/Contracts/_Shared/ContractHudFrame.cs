using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared
{
    /// Vanilla fonts and sprites, company geometry. Every contract card wears
    /// a frame whose role ContractUiTheme.CardLook names; how it draws it is
    /// shared substrate, here. Created once per card behind its content, it
    /// borrows the resolved vanilla clock frame's own sprite, material and
    /// pixels-per-unit, scaled to this card's on-screen size; while no source
    /// resolves it draws its own vector ring. Role changes apply as tint,
    /// refreshed in LateUpdate.
    internal sealed class ContractHudFrame : Image
    {
        internal static ContractHudFrame Create(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var frame = go.AddComponent<ContractHudFrame>();
            var rect = frame.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Frame stretches across the whole parent and never blocks pointer input.
            frame.raycastTarget = false;
            // Sprite-backed only once it has one (after the first provenance
            // refresh, or on the next play if it preloaded); before that the
            // rite draws its own vector ring in this graphic's material.
            frame.type = Image.Type.Sliced;
            frame.fillCenter = false;
            // Set before color so the first RefreshSource sees the frame as resting and can
            // re-tint it.
            frame._normalTint = RestingTint;
            frame.color = frame._normalTint;
            frame.RefreshSource();
            return frame;
        }

        private static Color RestingTint =>
            ContractUiTheme.Role(ContractUiTheme.CardLook.FrameRole);

        private void LateUpdate()
        {
            RefreshSource();
        }

        /// Glow moves the frame's tint toward `toward` by `amount`; zero
        /// returns it to the resting tint.
        internal void SetGlow(Color toward, float amount)
        {
            // SetGlow never changes _normalTint, so a later zero amount returns exactly to the
            // resting tint.
            var target = _normalTint;
            // Alpha is the frame's own resting alpha: the 3D rite drives the
            // box's visibility through color.a, and the frame glows inside it.
            if (amount > 0) { target = Color.Lerp(_normalTint, toward, amount); target.a = _normalTint.a; }
            if (color != target) color = target;
        }

        private void RefreshSource()
        {
            var tint = RestingTint;
            // A new role tint is only applied when the frame is at rest, so an active glow is not
            // overwritten.
            if (color == _normalTint && color != tint)
                color = tint;
            _normalTint = tint;

            var source = ContractUiTheme.ClockFrame;
            // Logging happens once for each source change.
            if (_source != source)
            {
                _source = source;
                _loggedSource = false;
            }

            float target = ScreenUnits(rectTransform, canvas);
            if (_source == null)
            {
                if (sprite != null) sprite = null;
                if (material != defaultMaterial) material = null;
                if (target <= 0.001f) return;

                // Stroke in local units so it is 4.5 screen pixels at 1080p. For example, a target
                // of 2 screen pixels per unit gives 4.5 / 2 = 2.25 units.
                float strokeUnits = 4.5f * Screen.height / 1080f /
                    Mathf.Max(0.001f, target);
                if (Mathf.Abs(strokeUnits - _strokeUnits) > 0.01f)
                {
                    _strokeUnits = strokeUnits;
                    SetVerticesDirty();
                }
                return;
            }

            if (sprite != _source.sprite)
                sprite = _source.sprite;
            if (material != _source.material)
                material = _source.material;

            float sourceSize = ScreenUnits(_source.rectTransform, _source.canvas);
            if (sourceSize <= 0.001f || target <= 0.001f || pixelsPerUnit <= 0)
                return;

            // Scales the pixels per unit so the borrowed slices look as thick on this card as on
            // the source. For example, a source size of 2, a target of 1 and equal pixels per unit
            // double the multiplier.
            float matchingPPU = _source.pixelsPerUnitMultiplier *
                _source.pixelsPerUnit / pixelsPerUnit * target / sourceSize;
            // Very small changes are ignored so the multiplier is not reset every frame; the value
            // is clamped to at least 0.01.
            if (Mathf.Abs(pixelsPerUnitMultiplier - matchingPPU) > 0.001f)
                pixelsPerUnitMultiplier = Mathf.Max(0.01f, matchingPPU);

            if (!_loggedSource)
            {
                _loggedSource = true;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Frame] " + name +
                    ": source=" + _source.transform.parent.name + "/" +
                    _source.name + ", " +
                    "sprite=" + sprite.name + ", tint=" + _source.color +
                    ", material=" + material.name + ", " +
                    "sourcePPU=" + _source.pixelsPerUnitMultiplier.ToString("F3") +
                    ", targetPPU=" + pixelsPerUnitMultiplier.ToString("F3") + ", " +
                    "sourcePixelsPerUnit=" + sourceSize.ToString("F3") +
                    ", targetPixelsPerUnit=" + target.ToString("F3"));
            }
        }

        /// <summary>
        /// Measures screen pixels per local unit along the rect's x and y axes over 10 units,
        /// returning the larger. An overlay canvas uses a null camera.
        /// </summary>
        private static float ScreenUnits(RectTransform rect, Canvas owner)
        {
            if (owner == null) return 0f;
            var camera = owner.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : owner.worldCamera;
            Vector3 center = rect.TransformPoint(rect.rect.center);
            Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, center);
            float x = Vector2.Distance(p, RectTransformUtility.WorldToScreenPoint(
                camera, center + rect.TransformVector(Vector3.right * 10f))) / 10f;
            float y = Vector2.Distance(p, RectTransformUtility.WorldToScreenPoint(
                camera, center + rect.TransformVector(Vector3.up * 10f))) / 10f;
            return Mathf.Max(x, y);
        }

        /// With a borrowed sprite the frame draws as a sliced image; without
        /// one it draws its own rounded ring, its stroke 4.5 pixels at a
        /// 1080-pixel screen height.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_styleHidden)
                return;

            if (sprite != null)
            {
                base.OnPopulateMesh(vh);
                return;
            }

            var r = rectTransform.rect;
            // The stroke is capped at a quarter of the shorter side, and the corner radius is 1.5
            // strokes.
            float stroke = Mathf.Min(_strokeUnits, Mathf.Min(r.width, r.height) * 0.25f);
            AddRing(vh, r, stroke, stroke * 1.5f);
        }

        internal bool StyleHidden
        {
            get => _styleHidden;
            set
            {
                if (_styleHidden == value) return;
                _styleHidden = value;
                SetVerticesDirty();
            }
        }

        // Quarter arc centers ride radius; the band between r and r-w is this
        // corner's ring. One ring, four corner arcs welded by straight edges.
        private void AddRing(VertexHelper vh, Rect outer, float width, float radius)
        {
            // When the width is larger than the radius, the outer arc uses the width, so the inner
            // arc never crosses the outer one.
            float outerRadius = Mathf.Max(radius, width);
            float innerRadius = Mathf.Max(0f, radius - width);
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners run counter-clockwise from the top-right, matching the start angle of
                // corner × 90°, so the arcs join in order.
                bool right = corner == 0 || corner == 3;
                bool top = corner < 2;
                Vector2 center = new Vector2(
                    right ? outer.xMax - radius : outer.xMin + radius,
                    top ? outer.yMax - radius : outer.yMin + radius);
                Vector2 innerCenter = new Vector2(
                    right ? outer.xMax - outerRadius : outer.xMin + outerRadius,
                    top ? outer.yMax - outerRadius : outer.yMin + outerRadius);
                for (int step = 0; step <= ArcSteps; step++)
                {
                    float angle = (corner * 90f + step * 90f / ArcSteps) *
                        Mathf.Deg2Rad;
                    var direction = new Vector2(Mathf.Cos(angle),
                        Mathf.Sin(angle));
                    vh.AddVert(center + direction * radius, color,
                        Vector2.zero);
                    vh.AddVert(innerCenter + direction * innerRadius, color,
                        Vector2.zero);
                }
            }
            // Vertices come in outer/inner pairs; wrapping with % count closes the ring from the
            // last pair back to the first.
            int count = vh.currentVertCount;
            for (int vertex = 0; vertex < count; vertex += 2)
            {
                int next = (vertex + 2) % count;
                vh.AddTriangle(vertex, next, vertex + 1);
                vh.AddTriangle(next, (next + 1) % count, vertex + 1);
            }
        }

        private const int ArcSteps = 6;

        private float _strokeUnits = 6f;
        private Image _source;
        private bool _loggedSource;
        private Color _normalTint;
        private bool _styleHidden;
    }
}
