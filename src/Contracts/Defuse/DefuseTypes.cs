namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// The marking painted on the bomb case. The manual names each family in upper case.
    /// </summary>
    internal enum DefuseBombFamily
    {
        Kilo,
        Manta,
        Rust,
        Omega,
        Type7
    }

    /// <summary>
    /// The word the bomb display shows.
    /// </summary>
    internal enum DefuseDisplayState
    {
        Armed,
        Error,
        Locked
    }

    /// <summary>
    /// Wire colours. A bomb without an archetype colours its five slots by index, so the first
    /// five values are the slot colours.
    /// </summary>
    internal enum DefuseWireColor
    {
        Red,
        Blue,
        Yellow,
        Green,
        Black,
        White
    }

    /// <summary>
    /// Ordered: the cut slots must be cut in table order. AnyOrder: every cut slot, in any order.
    /// </summary>
    internal enum DefuseCutMode
    {
        Ordered,
        AnyOrder
    }

    /// <summary>
    /// What the bomb's own keypad text shows; mapped onto the shared keypad's display states.
    /// </summary>
    internal enum DefuseKeypadDisplayState
    {
        Normal,
        Success,
        Warning,
        Failed
    }

    /// <summary>
    /// One manual entry: what the crew sees on the bomb and the procedure that disarms it.
    /// </summary>
    internal sealed class DefuseArchetype
    {
        internal DefuseArchetype(
            DefuseBombFamily family,
            DefuseDisplayState displayState,
            DefuseWireColor[] wires,
            int[] cutSlots,
            DefuseCutMode cutMode,
            string procedure)
        {
            Family = family;
            DisplayState = displayState;
            Wires = wires ?? new DefuseWireColor[0];
            CutSlots = cutSlots ?? new int[0];
            CutMode = cutMode;
            Procedure = procedure ?? string.Empty;
        }

        internal DefuseBombFamily Family { get; }
        internal DefuseDisplayState DisplayState { get; }
        /// <summary>Wire colours from left to right.</summary>
        internal DefuseWireColor[] Wires { get; }
        /// <summary>Slots to cut; in Ordered mode their order is the cut order.</summary>
        internal int[] CutSlots { get; }
        internal DefuseCutMode CutMode { get; }
        internal string Procedure { get; }
        internal int WireCount => Wires.Length;
    }

    /// <summary>
    /// The round's bomb: which archetype it is and the four-digit case code.
    /// </summary>
    internal readonly struct DefuseProfile
    {
        internal DefuseProfile(int archetypeIndex, int code)
        {
            ArchetypeIndex = archetypeIndex;
            Code = code;
        }

        internal int ArchetypeIndex { get; }
        internal int Code { get; }
    }
}
