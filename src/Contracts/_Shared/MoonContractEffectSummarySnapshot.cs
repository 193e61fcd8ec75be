/*
 * Packs per-level reward and penalty summaries into a compact byte trailer, reads such a trailer
 * back, and keeps a published copy whose changes show up as a higher Revision. A writer calls
 * BeginWrite, then SetSummary per entry and direction, then Write. A reader calls Read with the
 * level index for each entry and then queries TryGetRemoteSummary. Strings are stored once in a
 * table, and each entry holds two one-byte indices, reward first and penalty second, with
 * NoSummary meaning none. Write and Read both end by publishing.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    internal sealed partial class MoonContractEffectSummarySnapshot
    {
        /// <summary>
        /// These limits bound the wire size. MaxTrailerBytes is 1 + 1024 + 1024 * 2 = 3073 bytes:
        /// one count byte, the string table, and two index bytes per level.
        /// </summary>
        internal const int MaxLevelCount = 1024;
        internal const int MaxSummaryLength = 96;
        internal const int MaxStrings = 255;
        internal const int MaxStringTableBytes = 1024;
        internal const int MaxTrailerBytes = 1 + MaxStringTableBytes + MaxLevelCount * 2;
        /// <summary>
        /// 255 also equals MaxStrings, so stored strings use indices 0 to 254 and this value never
        /// names one.
        /// </summary>
        private const byte NoSummary = byte.MaxValue;

        private int _stringCount;
        private int _stringTableBytes;
        private int _entryCount;
        private int _publishedCount;

        internal int Revision { get; private set; }
        /// <summary>
        /// Example: strings "A+5" and "B" with two levels give 1 + (1 + 3) + (1 + 1) + 2 * 2 = 11
        /// bytes.
        /// </summary>
        internal int WireLength => 1 + _stringTableBytes + _entryCount * 2;

        /// <summary>
        /// Revision only advances when something had been published, so clearing an empty snapshot
        /// does not count as a change.
        /// </summary>
        internal void Clear()
        {
            Reset();
            if (_publishedCount == 0)
            {
                return;
            }

            Array.Clear(_publishedRewards, 0, _publishedCount);
            Array.Clear(_publishedPenalties, 0, _publishedCount);
            _publishedCount = 0;
            Revision++;
        }

        private void Reset()
        {
            Array.Clear(_strings, 0, _stringCount);
            _stringIndices.Clear();
            _levelEntries.Clear();
            _stringCount = 0;
            _stringTableBytes = 0;
            _entryCount = 0;
        }

        /// <summary>
        /// Compares the current entries with the published ones slot by slot, copies them over, and
        /// bumps Revision once if the count or any level, reward or penalty differs. An empty
        /// levelIndices makes each entry's level its own position, as Write uses. Published text
        /// beyond the new count is set to null so stale text is not kept.
        /// </summary>
        private void Publish(ReadOnlySpan<int> levelIndices)
        {
            bool changed = _entryCount != _publishedCount;
            for (int entry = 0; entry < _entryCount; entry++)
            {
                int level = levelIndices.IsEmpty ? entry : levelIndices[entry];
                string reward = TextAt(entry * 2);
                string penalty = TextAt((entry * 2) + 1);
                changed |= level != _publishedLevels[entry]
                    || !string.Equals(reward, _publishedRewards[entry], StringComparison.Ordinal)
                    || !string.Equals(penalty, _publishedPenalties[entry], StringComparison.Ordinal);

                _publishedLevels[entry] = level;
                _publishedRewards[entry] = reward;
                _publishedPenalties[entry] = penalty;
            }

            for (int entry = _entryCount; entry < _publishedCount; entry++)
            {
                _publishedRewards[entry] = null;
                _publishedPenalties[entry] = null;
            }

            _publishedCount = _entryCount;
            if (changed)
            {
                Revision++;
            }
        }

        private string TextAt(int slot)
        {
            int index = _indices[slot];
            // Any index at or above the string count, including NoSummary, reads as null.
            return index < _stringCount ? _strings[index] : null;
        }

        internal void BeginWrite(int levelCount)
        {
            if (levelCount < 0 || levelCount > MaxLevelCount)
            {
                throw new ArgumentOutOfRangeException(nameof(levelCount));
            }

            Reset();
            _entryCount = levelCount;
            // Every slot starts as NoSummary, so an entry that is never given a summary publishes
            // as null.
            Array.Fill(_indices, NoSummary, 0, levelCount * 2);
        }

        internal bool SetSummary(int entry, ContractEffectDirection direction, string summary)
        {
            if (entry < 0 || entry >= _entryCount)
            {
                throw new ArgumentOutOfRangeException(nameof(entry));
            }

            byte index = Intern(summary);
            // Each entry takes two slots, even for the reward and odd for the penalty, so entry
            // 3's penalty is slot 7.
            int slot = (entry * 2) + (direction == ContractEffectDirection.Penalty ? 1 : 0);
            _indices[slot] = index;
            // Returns false only when Intern gives NoSummary for a non-blank summary; a blank
            // summary counts as success.
            return index != NoSummary || string.IsNullOrWhiteSpace(summary);
        }

        internal int Write(Span<byte> destination)
        {
            if (destination.Length < WireLength)
            {
                throw new ArgumentException("Assignment effect summary buffer is too small.", nameof(destination));
            }

            int cursor = 0;
            // Each character is written as its low byte. A trailer only reads back when every byte
            // is printable ASCII from 32 to 126, since TryRead rejects all others.
            destination[cursor++] = (byte)_stringCount;
            for (int entry = 0; entry < _stringCount; entry++)
            {
                string text = _strings[entry];
                destination[cursor++] = (byte)text.Length;
                for (int index = 0; index < text.Length; index++)
                {
                    destination[cursor++] = (byte)text[index];
                }
            }

            // The index bytes follow the table directly. Publish(default) makes each entry's level
            // its own position on the writing side.
            _indices.AsSpan(0, _entryCount * 2).CopyTo(destination[cursor..]);
            Publish(default);
            return WireLength;
        }

        internal bool Read(ReadOnlySpan<byte> source, ReadOnlySpan<int> levelIndices)
        {
            bool accepted = TryRead(source, levelIndices);
            // Publishing runs even when the trailer is rejected. Reject leaves zero entries, so a
            // bad trailer publishes an empty set and bumps Revision if anything was published
            // before.
            Publish(levelIndices);
            return accepted;
        }

        private bool TryRead(ReadOnlySpan<byte> source, ReadOnlySpan<int> levelIndices)
        {
            Reset();
            if (levelIndices.Length > MaxLevelCount || source.IsEmpty)
            {
                return false;
            }

            int stringCount = source[0];
            int cursor = 1;
            Span<char> text = stackalloc char[MaxSummaryLength];
            for (int entry = 0; entry < stringCount; entry++)
            {
                if (cursor >= source.Length)
                {
                    return Reject();
                }

                int length = source[cursor++];
                // Each string must be 1 to 96 bytes long, fit in the remaining source, and keep
                // the table within 1024 bytes, counting its length byte.
                if (length == 0 || length > MaxSummaryLength || length > source.Length - cursor
                    || _stringTableBytes + 1 + length > MaxStringTableBytes)
                {
                    return Reject();
                }

                for (int index = 0; index < length; index++)
                {
                    byte value = source[cursor++];
                    if (value < 32 || value > 126)
                    {
                        return Reject();
                    }

                    text[index] = (char)value;
                }

                _strings[_stringCount++] = new string(text[..length]);
                _stringTableBytes += 1 + length;
            }

            // One reward byte and one penalty byte are needed per level. Bytes after them are
            // ignored.
            if (levelIndices.Length * 2 > source.Length - cursor)
            {
                return Reject();
            }

            _entryCount = levelIndices.Length;
            source.Slice(cursor, _entryCount * 2).CopyTo(_indices);
            for (int entry = 0; entry < _entryCount; entry++)
            {
                // An entry with a negative level index is kept but cannot be reached through
                // TryGetRemoteSummary. A repeated level maps to its last entry.
                if (levelIndices[entry] >= 0)
                {
                    _levelEntries[levelIndices[entry]] = entry;
                }
            }

            return true;
        }

        private bool Reject()
        {
            Reset();
            return false;
        }

        /// <summary>
        /// Returns remoteAuthority unchanged, so true tells the caller to use summary, which is
        /// empty when the level or the text is missing. When false, summary stays empty.
        /// </summary>
        internal bool TryGetRemoteSummary(bool remoteAuthority, int levelIndex,
            ContractEffectDirection direction, out string summary)
        {
            summary = string.Empty;
            if (remoteAuthority && _levelEntries.TryGetValue(levelIndex, out int entry))
            {
                summary = TextAt((entry * 2) + (direction == ContractEffectDirection.Penalty ? 1 : 0)) ?? string.Empty;
            }

            return remoteAuthority;
        }

        private readonly string[] _strings = new string[MaxStrings];
        private readonly byte[] _indices = new byte[MaxLevelCount * 2];
        private readonly Dictionary<string, byte> _stringIndices = new Dictionary<string, byte>(StringComparer.Ordinal);
        private readonly Dictionary<int, int> _levelEntries = new Dictionary<int, int>();
        private readonly int[] _publishedLevels = new int[MaxLevelCount];
        private readonly string[] _publishedRewards = new string[MaxLevelCount];
        private readonly string[] _publishedPenalties = new string[MaxLevelCount];
    }
}
