namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// The announcement's edge vignette: a frame over the whole rect in the graphic's colour at its
    /// outer edge, fading to clear toward an inner rect inset by a share of the shorter side.
    /// </summary>
    internal sealed class EscalationBandVignette : UnityEngine.UI.MaskableGraphic
    {
        private const float InsetOfShortSide = 0.3f;

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
        {
            vh.Clear();
            var rect = rectTransform.rect;
            // The negated test also rejects NaN, so a bad rect draws nothing.
            if (!(rect.width > 0f) || !(rect.height > 0f))
            {
                return;
            }
            var inset = UnityEngine.Mathf.Min(rect.width, rect.height) * InsetOfShortSide;
            var outer = color;
            var inner = new UnityEngine.Color(outer.r, outer.g, outer.b, 0f);
            // Outer corners 0-3 and inner corners 4-7, each bottom-left, top-left, top-right,
            // bottom-right.
            vh.AddVert(new UnityEngine.Vector3(rect.xMin, rect.yMin), outer, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMin, rect.yMax), outer, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMax, rect.yMax), outer, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMax, rect.yMin), outer, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMin + inset, rect.yMin + inset), inner, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMin + inset, rect.yMax - inset), inner, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMax - inset, rect.yMax - inset), inner, UnityEngine.Vector2.zero);
            vh.AddVert(new UnityEngine.Vector3(rect.xMax - inset, rect.yMin + inset), inner, UnityEngine.Vector2.zero);
            // One band per edge, each two triangles between an outer edge and its inner edge.
            for (var edge = 0; edge < 4; edge++)
            {
                var next = (edge + 1) % 4;
                vh.AddTriangle(edge, next, next + 4);
                vh.AddTriangle(edge, next + 4, edge + 4);
            }
        }
    }
}
