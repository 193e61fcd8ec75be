namespace TelviVia.Contracts.ObjectiveHints
{
    internal enum ObjectiveOutlineOwner { Pity, FirstSight }

    /// <summary>
    /// Count must match the number of ObjectiveOutlineOwner members.
    /// </summary>
    internal static class ObjectiveOutlineOwners
    {
        // Pity + FirstSight are the only outline owners.
        internal const int Count = 2;

        /// <summary>
        /// Outline channel used for objective hints.
        /// </summary>
        internal const int HintChannel = 2;
    }
}
