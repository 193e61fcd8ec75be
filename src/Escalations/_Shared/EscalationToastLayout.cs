namespace TelviVia.Escalations._Shared
{
    /// <summary>An axis-aligned box in the band root's units, y up (X, Y is the bottom-left corner).</summary>
    internal readonly struct EscalationToastBox
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Width;
        internal readonly float Height;

        internal EscalationToastBox(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        internal float XMax => X + Width;

        internal float YMax => Y + Height;
    }

    /// <summary>
    /// Where the announcement strip sits: under the contract card it follows, as wide as the card, or,
    /// with no card, 500 card units wide (scaled by the area's height against 1080) at the safe area's
    /// top-right corner. The strip's text block is 500 card units wide, so the strip's width sets the
    /// card unit.
    /// </summary>
    internal static class EscalationToastLayout
    {
        private const float CardWidthUnits = 500f;
        private const float PaddingUnits = 10f;
        // Space between the header line and the body, in card units.
        private const float BodyGapUnits = 6f;
        // Space between the observed card and the strip under it, in card units.
        private const float CardGapUnits = 8f;
        private const float ReferenceHeight = 1080f;
        private const float InsetOfReference = 24f;

        /// <summary>10 units above the header, 6 between header and body (only with a body), 10 below.</summary>
        internal static float NaturalHeightUnits(float headerHeight, float bodyHeight)
        {
            var height = PaddingUnits + headerHeight + PaddingUnits;
            if (bodyHeight > 0f)
            {
                height += BodyGapUnits + bodyHeight;
            }
            return height;
        }

        internal static EscalationToastBox ToastRect(
            bool observed, EscalationToastBox card, EscalationToastBox full, EscalationToastBox safe, float naturalHeightUnits)
        {
            var scale = full.Height / ReferenceHeight;
            var width = observed ? card.Width : CardWidthUnits * scale;
            // Never wider than the safe area.
            if (width > safe.Width)
            {
                width = safe.Width;
            }
            var cardUnit = width / CardWidthUnits;
            var height = naturalHeightUnits * cardUnit;
            float x;
            float y;
            if (observed)
            {
                x = card.X;
                y = card.Y - CardGapUnits * cardUnit - height;
            }
            else
            {
                var inset = InsetOfReference * scale;
                x = safe.XMax - inset - width;
                y = safe.YMax - inset - height;
            }
            // Kept inside the safe area; where it cannot fit, the left and bottom edges hold.
            if (x + width > safe.XMax) x = safe.XMax - width;
            if (x < safe.X) x = safe.X;
            if (y + height > safe.YMax) y = safe.YMax - height;
            if (y < safe.Y) y = safe.Y;
            return new EscalationToastBox(x, y, width, height);
        }

        /// <summary>Root units per card unit for a strip laid out by ToastRect.</summary>
        internal static float CardUnit(EscalationToastBox toast) => toast.Width / CardWidthUnits;
    }
}
