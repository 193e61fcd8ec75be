using System;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// One owed remote effect: the effect itself, the quota the record keys on, and the
    /// direction needed to replay a reward honestly. The ledger owes it; the host either
    /// applies it or keeps it owed.
    /// </summary>
    internal readonly struct ContractEffectLedgerEntry
    {
        private readonly string _actionId;

        internal ContractEffectLedgerEntry(string actionId, ContractEffectDirection direction, ContractEffect effect, int quota)
        {
            // The trimmed id is stored once; the identity property reads it back, so callers
            // never re-trim.
            _actionId = (actionId ?? string.Empty).Trim();
            Direction = direction;
            Effect = effect;
            Quota = quota;
        }

        /// <summary>
        /// A default-constructed struct has a null field; this keeps ActionId non-null.
        /// </summary>
        internal string ActionId => _actionId ?? string.Empty;
        internal ContractEffectDirection Direction { get; }
        internal ContractEffect Effect { get; }
        internal int Quota { get; }
    }

    /// <summary>
    /// One applied frame's effect outcomes, returned to the frame relay as a single value:
    /// the relay reconciles <see cref="Receipts"/> against <see cref="ActionIds"/> by
    /// matching action ids — positional or count-based pairing would latch a wrong identity
    /// onto later quotas after any partial failure.
    /// <see cref="Owed"/> carries the ledger entries the relay should <see cref="ContractEffectLedger.Keep"/>.
    /// </summary>
    internal sealed class ContractEffectApplication
    {
        internal ContractEffectApplication(ContractEffectReceipt[] receipts, string[] actionIds, ContractEffectLedgerEntry[] owed, int quotaReduced, int quotaIncreased, int directivePercent, int quotaAfter)
        {
            // Null arrays become empty ones, so RejectOwed and Keep can index without null checks.
            Receipts = receipts ?? Array.Empty<ContractEffectReceipt>();
            ActionIds = actionIds ?? Array.Empty<string>();
            Owed = owed ?? Array.Empty<ContractEffectLedgerEntry>();
            QuotaReduced = quotaReduced;
            QuotaIncreased = quotaIncreased;
            DirectivePercent = directivePercent;
            QuotaAfter = quotaAfter;
        }

        internal ContractEffectReceipt[] Receipts { get; }
        internal string[] ActionIds { get; }
        internal ContractEffectLedgerEntry[] Owed { get; }
        internal int QuotaReduced { get; }
        internal int QuotaIncreased { get; }
        internal int DirectivePercent { get; }
        internal int QuotaAfter { get; }

        /// <summary>
        /// Rejects a banked outcome in place — used when its ledger entry cannot be written
        /// (ledger full or non-owable), so the relay never counts an effect that is neither
        /// applied nor owed.
        /// </summary>
        internal bool RejectOwed(string actionId)
        {
            // Bounded by both arrays, so arrays of different lengths cannot go out of range.
            for (int index = 0; index < ActionIds.Length && index < Receipts.Length; index++)
            {
                // Only the first Owed receipt with the id is rewritten; receipts already Applied
                // or Rejected are left as they are.
                if (string.Equals(ActionIds[index], actionId, StringComparison.Ordinal) && Receipts[index].Status == ContractEffectStatus.Owed)
                {
                    Receipts[index] = ContractEffectReceipt.Rejected(Receipts[index].Planned, Receipts[index].Direction);
                    return true;
                }
            }

            return false;
        }
    }
}
