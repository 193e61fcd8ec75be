namespace TelviVia.Contracts._Shared
{
    internal sealed partial class MoonContractEffectSummarySnapshot
    {
        /// <summary>
        /// The table index of the summary, adding it on first use. Blank text, text the wire
        /// cannot carry (longer than MaxSummaryLength or outside printable ASCII) and text that no
        /// longer fits the table all give NoSummary.
        /// </summary>
        private byte Intern(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
            {
                return NoSummary;
            }

            if (_stringIndices.TryGetValue(summary, out byte known))
            {
                return known;
            }

            if (summary.Length > MaxSummaryLength || _stringCount >= MaxStrings
                || _stringTableBytes + 1 + summary.Length > MaxStringTableBytes)
            {
                return NoSummary;
            }

            for (int index = 0; index < summary.Length; index++)
            {
                if (summary[index] < 32 || summary[index] > 126)
                {
                    return NoSummary;
                }
            }

            byte added = (byte)_stringCount;
            _strings[_stringCount++] = summary;
            _stringTableBytes += 1 + summary.Length;
            _stringIndices.Add(summary, added);
            return added;
        }
    }
}
