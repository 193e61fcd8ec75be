namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Resolves the contract card's visual treatment from config, with an optional preview style that overrides the
    /// configured one until it is cleared.
    /// </summary>
    internal static class ContractCardStyleSettings
    {
        internal static readonly string[] Options = { "Framed", "Minimal", "Bracket" };
        internal const ContractCardStyle Default = ContractCardStyle.Minimal;

        // The style being previewed; null when nothing differs from the committed style.
        internal static ContractCardStyle? Preview { get; private set; }

        internal static ContractCardStyle Normalize(int value)
        {
            // Any value outside 0 to 2 falls back to Minimal, so a stale or hand-edited config
            // index still yields a valid style.
            return value < 0 || value > 2 ? ContractCardStyle.Minimal : (ContractCardStyle)value;
        }

        internal static void SetPreview(int index, ContractCardStyle committed)
        {
            var resolved = Normalize(index);
            // A preview equal to the committed style is stored as null, so callers only see a
            // preview when it actually differs.
            Preview = resolved == Normalize((int)committed) ? (ContractCardStyle?)null : resolved;
        }

        internal static void ClearPreview()
        {
            Preview = null;
        }

        internal static ContractCardPresentation Resolve(ContractCardStyle configured, ContractCardStyle? preview, bool slotThemed)
        {
            if (slotThemed)
            {
                return ContractCardPresentation.Themed;
            }

            // Presentation values sit one past the style values because Themed comes first; Framed
            // (0) maps to presentation 1. A themed slot wins over any preview or configured style.
            return (ContractCardPresentation)(1 + (int)Normalize((int?)preview ?? (int)configured));
        }
    }
}
