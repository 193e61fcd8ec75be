// Stands in for the engine's text package (TMPro): the enums of text layout and style.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Left = 0x201,
        Center = 0x202,
        Baseline = 0x802,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        Vertices = 0x1,
        Colors32 = 0x10,
    }
}
