using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The run's record of owed contract effects: rewards and debits the host could not apply
    /// yet. The record survives a relog and is retried when the same company answers again.
    /// It is persisted through an <see cref="IContractEffectLedgerStore"/>; contract definitions
    /// stay purely local and never touch it.
    /// Shape contract: breaking the v1 layout needs a new file name and a new
    /// import/export path, never an in-place tightening.
    /// </summary>
    internal sealed class ContractEffectLedger
    {
        /// <summary>
        /// Counted per entry after validation; a decoded text with more entries than this keeps the
        /// first 64 that pass and counts the rest as dropped.
        /// </summary>
        internal const int MaxEntries = 64;
        internal const string EncodingVersion = "v1";

        private const char EntrySeparator = ';';
        private const char FieldSeparator = ',';
        /// <summary>
        /// Any of these three characters, or a control character, inside a text field is written as
        /// this mark plus two hex digits, so separators never appear raw in a field.
        /// </summary>
        private const char EscapeMark = '%';
        // actionId,direction,kind,amount,targetId,targetLabel,quota
        private const int FieldCount = 7;

        private readonly List<ContractEffectLedgerEntry> _entries = new();

        internal IReadOnlyList<ContractEffectLedgerEntry> Entries => _entries;
        internal int Count => _entries.Count;
        internal bool IsFull => _entries.Count >= MaxEntries;
        internal bool HasUnsavedChanges { get; private set; }

        /// <summary>
        /// Records dropped while decoding — malformed, duplicate, kindless. Surfaced by the
        /// caller so a shrunken ledger is never silent.
        /// </summary>
        internal int DroppedOnDecode { get; private set; }

        /// <summary>
        /// Whether an effect may be owed at all: a valid reward, or a penalty whose kind the
        /// penalty rules accept, that is either an upgrade or a credits or dropship effect with
        /// a whole amount. Every caller inherits this rule through <see cref="Add"/>.
        /// </summary>
        internal static bool IsOwable(ContractEffectDirection direction, ContractEffect effect)
        {
            if (!effect.IsValid)
            {
                return false;
            }

            // Rules out any direction value outside the two known members, which Encode could not
            // write back faithfully.
            if (direction != ContractEffectDirection.Reward && direction != ContractEffectDirection.Penalty)
            {
                return false;
            }

            if (direction == ContractEffectDirection.Penalty && !ContractEffectKinds.PenaltyAccepts(effect.Kind))
            {
                return false;
            }

            // Credits and dropship effects must carry a whole amount, because the retry path
            // converts them to an int without checking the result again.
            return effect.Kind == ContractEffectKind.Upgrade
                || ((effect.Kind == ContractEffectKind.Credits || effect.Kind == ContractEffectKind.Dropship)
                    && ContractEffectPipeline.TryWholeAmount(effect.Amount, out _));
        }

        /// <summary>
        /// The single insertion path: validity, the one-id invariant, an upgrade already owed
        /// for the same target, and the cap are all decided here and nowhere else. The first
        /// entry is the one that persists; a duplicate is
        /// <see cref="ContractEffectLedgerAdd.AlreadyOwed"/> without changing anything.
        /// </summary>
        internal ContractEffectLedgerAdd Add(ContractEffectLedgerEntry entry)
        {
            // An empty id cannot be found again by IndexOf, so it could never be removed or
            // recognised as a duplicate; it is refused here.
            if (entry.ActionId.Length == 0 || !IsOwable(entry.Direction, entry.Effect))
            {
                return ContractEffectLedgerAdd.NotOwable;
            }

            // Duplicates are checked before the cap, so a repeat of an owed action reports
            // AlreadyOwed even when the ledger is full.
            if (IndexOf(entry.ActionId) >= 0 || OwesUpgrade(entry))
            {
                return ContractEffectLedgerAdd.AlreadyOwed;
            }

            if (IsFull)
            {
                return ContractEffectLedgerAdd.Full;
            }

            _entries.Add(entry);
            HasUnsavedChanges = true;
            return ContractEffectLedgerAdd.Added;
        }

        /// <summary>
        /// Banks every effect the application could not apply. Entries the ledger refuses as
        /// full or non-owable are rejected in place so they are never counted as owed.
        /// </summary>
        internal ContractEffectLedgerAdd[] Keep(ContractEffectApplication application)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            ContractEffectLedgerEntry[] owed = application.Owed;
            ContractEffectLedgerAdd[] outcomes = new ContractEffectLedgerAdd[owed.Length];
            for (int index = 0; index < owed.Length; index++)
            {
                outcomes[index] = Add(owed[index]);
                // AlreadyOwed is left alone: the effect is still owed through the earlier entry,
                // so the receipt stays Owed.
                if (outcomes[index] == ContractEffectLedgerAdd.Full || outcomes[index] == ContractEffectLedgerAdd.NotOwable)
                {
                    application.RejectOwed(owed[index].ActionId);
                }
            }

            return outcomes;
        }

        internal bool Contains(string actionId)
        {
            return IndexOf(actionId) >= 0;
        }

        internal bool Remove(string actionId)
        {
            int index = IndexOf(actionId);
            if (index < 0)
            {
                return false;
            }

            _entries.RemoveAt(index);
            HasUnsavedChanges = true;
            return true;
        }

        internal void Clear()
        {
            _entries.Clear();
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Writes the current state out when it changed: an empty ledger deletes the record,
        /// any other ledger is saved encoded. Flush is the sole owner of the dirty gate:
        /// <see cref="Encode"/> keeps no marker side effect, so a caller that encodes but drops
        /// the value can never present an unwritten save.
        /// </summary>
        /// <returns>
        /// <c>true</c> when a write or a delete reached the store; <c>false</c> when the state
        /// was not dirty and nothing was touched.
        /// </returns>
        internal bool Flush(IContractEffectLedgerStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (!HasUnsavedChanges)
            {
                return false;
            }

            // An empty ledger removes the stored record instead of saving a bare version header.
            if (_entries.Count == 0)
            {
                store.Delete();
            }
            else
            {
                store.Save(Encode());
            }

            // Cleared only after the store call returns; if Save or Delete throws, the ledger
            // stays dirty and the next Flush tries again.
            HasUnsavedChanges = false;
            return true;
        }

        /// <remarks>
        /// Encode truncates defensively: <see cref="Add"/>, <see cref="TryDecode"/>, and
        /// <see cref="Clear"/> all preserve the <see cref="MaxEntries"/> invariant, but a direct
        /// <c>List.Add</c> bypass would otherwise persist an unbounded ledger.
        /// </remarks>
        internal string Encode()
        {
            // Output always starts with the version tag, then one ';'-prefixed entry per item, for
            // example "v1;a1,r,credits,150,,,3" for a single entry with empty target fields.
            StringBuilder builder = new(EncodingVersion);
            int encodable = Math.Min(_entries.Count, MaxEntries);
            for (int index = 0; index < encodable; index++)
            {
                ContractEffectLedgerEntry entry = _entries[index];
                ContractEffect effect = entry.Effect;
                builder.Append(EntrySeparator);
                AppendEscaped(builder, entry.ActionId);
                // Every direction other than Penalty is written as 'r'; IsOwable keeps anything
                // else out of the list.
                builder.Append(FieldSeparator).Append(entry.Direction == ContractEffectDirection.Penalty ? 'p' : 'r');
                builder.Append(FieldSeparator).Append(ContractEffectKinds.ToId(effect.Kind));
                // "R" round-trips the double, so the whole-amount check gives the same result
                // after a reload.
                builder.Append(FieldSeparator).Append(effect.Amount.ToString("R", CultureInfo.InvariantCulture));
                builder.Append(FieldSeparator);
                AppendEscaped(builder, effect.TargetId);
                builder.Append(FieldSeparator);
                AppendEscaped(builder, effect.TargetLabel);
                builder.Append(FieldSeparator).Append(entry.Quota.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Versioned and degrade-on-failure: an unknown version leaves the ledger empty, and
        /// entries that are malformed, duplicated, or kindless are dropped while the rest loads.
        /// Never an exception through the load path. Dropped content is counted in
        /// <see cref="DroppedOnDecode"/> for the caller to report. Callers that need the
        /// distinction between "empty" and "not decodable" use the return value.
        /// </summary>
        internal bool TryDecode(string text)
        {
            // Decoding replaces the state completely; a failed or unknown-version decode leaves an
            // empty ledger, not the previous contents.
            _entries.Clear();
            DroppedOnDecode = 0;
            HasUnsavedChanges = false;

            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            try
            {
                string[] segments = text.Split(EntrySeparator);
                // Only the leading segment is checked against the version, so a text without a
                // separator still yields a segments[0] to compare.
                if (!string.Equals(segments[0].Trim(), EncodingVersion, StringComparison.Ordinal))
                {
                    return false;
                }

                for (int index = 1; index < segments.Length; index++)
                {
                    // Add is the single insertion path, so entries beyond the cap, duplicate
                    // actions, and kindless effects are all refused there — duplicates and
                    // invalid entries are dropped and counted, never fatal.
                    if (!TryDecodeEntry(segments[index], out ContractEffectLedgerEntry entry)
                        || Add(entry) != ContractEffectLedgerAdd.Added)
                    {
                        DroppedOnDecode++;
                    }
                }

                // Add set the dirty flag for each loaded entry; a fresh load matches the store, so
                // the flag is reset.
                HasUnsavedChanges = false;
                return true;
            }
            catch (Exception)
            {
                // A throw in the middle of the loop would leave some entries loaded; the list is
                // emptied so failure always means empty.
                _entries.Clear();
                HasUnsavedChanges = false;
                return false;
            }
        }

        /// <summary>
        /// Re-presents every owed effect in place: whatever is now applied or rejected leaves
        /// the ledger; an effect that is still owed stays. A dropship effect waits untouched
        /// until the ship has landed.
        /// </summary>
        internal IReadOnlyList<ContractEffectReceipt> Retry(IContractEffectHost host, bool shipLanded)
        {
            return Retry(host, shipLanded, null);
        }

        /// <summary>
        /// Same as the two-argument overload; <paramref name="onOutcome"/> fires once for every
        /// outcome the drain produced, applied, rejected or still owed.
        /// </summary>
        internal IReadOnlyList<ContractEffectReceipt> Retry(IContractEffectHost host, bool shipLanded, Action<ContractEffectLedgerEntry, ContractEffectReceipt> onOutcome)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            if (_entries.Count == 0)
            {
                return Array.Empty<ContractEffectReceipt>();
            }

            // Iterates over a copy because Remove and the callback can change _entries during the
            // drain.
            ContractEffectLedgerEntry[] snapshot = _entries.ToArray();
            List<ContractEffectReceipt> receipts = new(snapshot.Length);
            for (int index = 0; index < snapshot.Length; index++)
            {
                ContractEffectLedgerEntry entry = snapshot[index];

                // The entry may already have left the ledger during an earlier outcome callback
                // in the same drain.
                if (!Contains(entry.ActionId) || !TryRetryOne(entry, host, shipLanded, out ContractEffectReceipt receipt))
                {
                    // A landed-gated dropship returns false here and produces no receipt, so it is
                    // neither reported nor removed.
                    continue;
                }

                // Applied and Rejected both leave the ledger; only Owed stays for the next retry.
                if (receipt.Status != ContractEffectStatus.Owed)
                {
                    Remove(entry.ActionId);
                }

                receipts.Add(receipt);
                if (onOutcome != null)
                {
                    // Runs after Remove, so the callback sees the ledger without the settled
                    // entry.
                    onOutcome(entry, receipt);
                }
            }

            return receipts;
        }

        private static bool TryRetryOne(ContractEffectLedgerEntry entry, IContractEffectHost host, bool shipLanded, out ContractEffectReceipt receipt)
        {
            ContractEffect effect = entry.Effect;
            ContractEffectDirection direction = entry.Direction;
            switch (effect.Kind)
            {
                // The guard must come before the plain Credits case; otherwise a credit penalty
                // would be paid out as a reward.
                case ContractEffectKind.Credits when direction == ContractEffectDirection.Penalty:
                    // Loud deduction is the host's shared pipeline (IContractEffectHost.TryDebitCredits).
                    ContractEffectPipeline.TryWholeAmount(effect.Amount, out int debit);
                    receipt = host.TryDebitCredits(debit, out int lost)
                        ? ContractEffectReceipt.Applied(effect, direction, lost)
                        : ContractEffectReceipt.Owed(effect, direction);
                    return true;

                case ContractEffectKind.Credits:
                case ContractEffectKind.Upgrade:
                    int replayQuota = entry.Quota;
                    double credited = 1;
                    if (effect.Kind == ContractEffectKind.Credits)
                    {
                        // Credit rewards replay their whole amount; upgrades have no visible
                        // amount, so their replay speaks 1.
                        ContractEffectPipeline.TryWholeAmount(effect.Amount, out int creditAmount);
                        credited = creditAmount;
                    }

                    ContractEffectKinds.TryGetRewardKind(effect.Kind, out string rewardKind);
                    QuotaRewardGrant replay = new QuotaRewardGrant(
                        rewardKind,
                        entry.ActionId,
                        replayQuota,
                        credited,
                        false,
                        effect.TargetId).AsReplay();
                    QuotaRewardResult result = host.OfferReward(replay);
                    // The already-owned check turns a repeat upgrade into a rejection, so it is
                    // not retried forever.
                    receipt = QuotaRewardOutcome.Consumes(result)
                        ? ContractEffectReceipt.Applied(effect, direction, credited)
                        : ContractEffectPipeline.IsAlreadyOwned(effect.Kind, result)
                            ? ContractEffectReceipt.Rejected(effect, direction)
                            : ContractEffectReceipt.Owed(effect, direction);
                    return true;

                case ContractEffectKind.Dropship:
                    if (!shipLanded)
                    {
                        receipt = default;
                        return false;
                    }

                    ContractEffectPipeline.TryWholeAmount(effect.Amount, out int quantity);
                    // The host's shared catalogue resolution (IContractEffectHost.LookupItem):
                    // an unknown item is rejected, a known one is queued on the dropship.
                    switch (host.LookupItem(effect.TargetId, out int itemId, out string displayName))
                    {
                        case ContractItemLookup.Unknown:
                            receipt = ContractEffectReceipt.Rejected(effect, direction);
                            return true;

                        case ContractItemLookup.Known:
                            // A catalogue display name replaces the stored label on the receipt;
                            // the ledger entry keeps its original label.
                            ContractEffect indexed = string.IsNullOrWhiteSpace(displayName)
                                ? effect
                                : new ContractEffect(effect.Kind, effect.Amount, effect.TargetId, displayName);
                            receipt = host.TryQueueDropshipItem(itemId, quantity)
                                ? ContractEffectReceipt.Applied(indexed, direction, quantity)
                                : ContractEffectReceipt.Owed(indexed, direction);
                            return true;

                        default:
                            // The catalogue cannot answer yet; the effect stays owed for a
                            // later attempt.
                            receipt = ContractEffectReceipt.Owed(effect, direction);
                            return true;
                    }

                default:
                    receipt = ContractEffectReceipt.Rejected(effect, direction);
                    return true;
            }
        }

        private int IndexOf(string actionId)
        {
            if (string.IsNullOrEmpty(actionId))
            {
                return -1;
            }

            for (int index = 0; index < _entries.Count; index++)
            {
                if (string.Equals(_entries[index].ActionId, actionId, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether an upgrade for the same target is already owed, whatever its quota: an
        /// action re-presented with a new quota must not become a second banked upgrade.
        /// </summary>
        private bool OwesUpgrade(ContractEffectLedgerEntry entry)
        {
            if (entry.Effect.Kind != ContractEffectKind.Upgrade)
            {
                return false;
            }

            for (int index = 0; index < _entries.Count; index++)
            {
                ContractEffect other = _entries[index].Effect;
                if (other.Kind != ContractEffectKind.Upgrade)
                {
                    continue;
                }

                // Target ids are compared without regard to case, unlike action ids, which are
                // compared ordinally.
                if (string.Equals(other.TargetId, entry.Effect.TargetId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryDecodeEntry(string segment, out ContractEffectLedgerEntry entry)
        {
            entry = default;
            string[] fields = segment.Split(FieldSeparator);
            // An escaped field never holds a raw ',', so exactly seven pieces means a well-formed
            // entry.
            if (fields.Length != FieldCount)
            {
                return false;
            }

            ContractEffectDirection direction;
            switch (fields[1])
            {
                case "r":
                    direction = ContractEffectDirection.Reward;
                    break;
                case "p":
                    direction = ContractEffectDirection.Penalty;
                    break;
                default:
                    return false;
            }

            if (!TryUnescape(fields[0], out string actionId)
                || !ContractEffectKinds.TryParse(fields[2], out ContractEffectKind kind)
                || !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double amount)
                || !TryUnescape(fields[4], out string targetId)
                || !TryUnescape(fields[5], out string targetLabel)
                || !int.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quota))
            {
                return false;
            }

            entry = new ContractEffectLedgerEntry(actionId, direction, new ContractEffect(kind, amount, targetId, targetLabel), quota);

            return true;
        }

        private static void AppendEscaped(StringBuilder text, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            foreach (char character in value)
            {
                // Control characters are escaped too, so a stored newline or similar cannot break
                // the record.
                if (character == EscapeMark || character == EntrySeparator || character == FieldSeparator || character < ' ')
                {
                    text.Append(EscapeMark).Append(((int)character).ToString("X2", CultureInfo.InvariantCulture));
                    continue;
                }

                text.Append(character);
            }
        }

        private static bool TryUnescape(string value, out string result)
        {
            if (value.IndexOf(EscapeMark) < 0)
            {
                result = value;
                return true;
            }

            StringBuilder builder = new(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (character != EscapeMark)
                {
                    builder.Append(character);
                    continue;
                }

                // Needs two hex digits after the mark, for example "%2C" decodes to ','. A
                // trailing "%" or "%4" fails the whole field.
                if (index + 2 >= value.Length || !int.TryParse(value.Substring(index + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                {
                    result = null;
                    return false;
                }

                builder.Append((char)code);
                index += 2;
            }

            result = builder.ToString();
            return true;
        }
    }
}
