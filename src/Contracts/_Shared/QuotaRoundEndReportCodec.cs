/*
 * Serializes a round-end quota report to a Netcode byte stream and reads it back in the same field
 * order. Write emits a fixed run of fields, then a trailing section: the report-owner flag, a
 * grade byte, two side-objective counts, a length-prefixed receipt block and a math-owner byte.
 * Read takes the fixed run unconditionally, then probes the trailing section step by step and
 * keeps whatever it has decoded when the stream ends. Receipts travel as a self-contained byte
 * block that EncodeReceipts builds and DecodeReceipts checks record by record, discarding the
 * whole block on any bad record. Text fields and receipt labels are cut to fixed caps before
 * writing, so every variable part has a known upper size.
 */
using System;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Wire format for host-authoritative round-end quota feedback.
    /// The receipt block is a bounded, length-prefixed summary, not an
    /// unbounded diagnostic dump.
    /// </summary>
    internal static class QuotaRoundEndReportCodec
    {
        /// <summary>
        /// Cap on UTF-16 units for WriteText and ReadText; longer strings are cut on write, and a
        /// larger length prefix makes ReadText return an empty string.
        /// </summary>
        internal const int MaxTextLength = 64;
        internal const int MaxReceipts = 8;
        internal const int MaxReceiptLabelLength = 24;
        /// <summary>
        /// Per-receipt header: kind, direction and status bytes, two little-endian Int32 amounts in
        /// hundredths, and one label-length byte, 12 bytes in all.
        /// </summary>
        private const int ReceiptFixedBytes = 1 + 1 + 1 + 4 + 4 + 1;
        /// <summary>
        /// Largest possible block is one count byte plus eight receipts of 12 + 24 bytes, so 1 + 8
        /// * 36 = 289, which fits the ushort length prefix that WriteReceipts writes.
        /// </summary>
        internal const int MaxReceiptBlockLength = 1 + MaxReceipts * (
            ReceiptFixedBytes + MaxReceiptLabelLength);
        /// <summary>
        /// Shared empty result for every missing or rejected receipt block, so Read never leaves
        /// Receipts null.
        /// </summary>
        private static readonly ContractEffectReceipt[] NoReceipts =
            Array.Empty<ContractEffectReceipt>();

        /// <summary>
        /// The field order here is the wire contract; Read must consume the same types in the same
        /// order, and new fields can only be appended after the last one.
        /// </summary>
        internal static void Write(
            ref global::Unity.Netcode.FastBufferWriter writer,
            in QuotaRoundEndReport report)
        {
            // Booleans go out as a single byte, 1 or 0; Read treats any nonzero byte as true.
            writer.WriteValueSafe(report.HasContract ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.ContractType);
            writer.WriteValueSafe(report.Completed ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.RewardApplied ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.RewardAmount);
            writer.WriteValueSafe(report.UsesExactQuotaCredit ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.SuccessfulBurnValue);
            writer.WriteValueSafe(report.PenaltyApplied ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.PenaltyAmount);
            writer.WriteValueSafe(report.QuotaBeforeModifiers);
            writer.WriteValueSafe(report.NewQuota);
            writer.WriteValueSafe(report.DirectivePercent);
            writer.WriteValueSafe(report.RevisedQuota);
            writer.WriteValueSafe(report.HazardPayApplied ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.HazardPayPercent);
            writer.WriteValueSafe(report.HazardPayAmount);
            WriteText(ref writer, report.HazardPayWeather);
            writer.WriteValueSafe(report.CrewLossCaptured ? (byte)1 : (byte)0);
            writer.WriteValueSafe(report.CrewLossPlayersDead);
            writer.WriteValueSafe(report.CrewLossBodiesInsured);
            writer.WriteValueSafe(report.CrewLossPlayerCount);
            writer.WriteValueSafe(report.CrewLossPenaltyFraction);
            writer.WriteValueSafe(report.CrewLossPenaltyAmount);
            // Appended after the crew-loss block: the report-owner flag, the
            // grade token and the side-objective counts.
            writer.WriteValueSafe(report.Ownership.ReportOn ? (byte)1 : (byte)0);
            // Grade travels as one byte: the grade character itself, or 0 when the string is not
            // exactly one valid grade character.
            writer.WriteValueSafe(EncodeGrade(report.Grade));
            writer.WriteValueSafe(ClampToByte(report.SideObjectivesAvailable));
            writer.WriteValueSafe(ClampToByte(report.SideObjectivesCompleted));
            // Appended whole as its own length-prefixed block.
            WriteReceipts(ref writer, report.Receipts);
            // The quota-math owner rides as one trailing byte so receiver
            // diagnostics match the sender.
            writer.WriteValueSafe(report.Ownership.MathOn ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Fields up to the crew-loss block are read with ReadValueSafe and throw if the stream is
        /// short. Everything after that is optional and probed with TryBeginRead, so a shorter
        /// packet still yields a report with defaults for the missing tail.
        /// </summary>
        internal static QuotaRoundEndReport Read(ref global::Unity.Netcode.FastBufferReader reader)
        {
            var report = new QuotaRoundEndReport();
            reader.ReadValueSafe(out byte hasContract);
            report.HasContract = hasContract != 0;
            reader.ReadValueSafe(out report.ContractType);
            reader.ReadValueSafe(out byte completed);
            report.Completed = completed != 0;
            reader.ReadValueSafe(out byte rewardApplied);
            report.RewardApplied = rewardApplied != 0;
            reader.ReadValueSafe(out report.RewardAmount);
            reader.ReadValueSafe(out byte usesExactCredit);
            report.UsesExactQuotaCredit = usesExactCredit != 0;
            reader.ReadValueSafe(out report.SuccessfulBurnValue);
            reader.ReadValueSafe(out byte penalty);
            report.PenaltyApplied = penalty != 0;
            reader.ReadValueSafe(out report.PenaltyAmount);
            reader.ReadValueSafe(out report.QuotaBeforeModifiers);
            reader.ReadValueSafe(out report.NewQuota);
            reader.ReadValueSafe(out report.DirectivePercent);
            reader.ReadValueSafe(out report.RevisedQuota);
            reader.ReadValueSafe(out byte hazardPayApplied);
            report.HazardPayApplied = hazardPayApplied != 0;
            reader.ReadValueSafe(out report.HazardPayPercent);
            reader.ReadValueSafe(out report.HazardPayAmount);
            // ReadText consumes the length prefix and, only when that length is in range, the
            // units after it.
            ReadText(ref reader, out string hazardPayWeather);
            report.HazardPayWeather = hazardPayWeather;
            reader.ReadValueSafe(out byte crewLossCaptured);
            report.CrewLossCaptured = crewLossCaptured != 0;
            reader.ReadValueSafe(out report.CrewLossPlayersDead);
            reader.ReadValueSafe(out report.CrewLossBodiesInsured);
            reader.ReadValueSafe(out report.CrewLossPlayerCount);
            reader.ReadValueSafe(out report.CrewLossPenaltyFraction);
            reader.ReadValueSafe(out report.CrewLossPenaltyAmount);
            // An older host's packet may end early: a missing report-owner
            // flag reads as on, and a truncated tail keeps the fields read so far.
            bool reportOn = true;
            // Without this byte, reportOn stays true.
            if (reader.TryBeginRead(sizeof(byte)))
            {
                reader.ReadByte(out byte ownerReportOn);
                reportOn = ownerReportOn != 0;
            }
            // Provisional ownership built from the report flag alone; it is replaced only if the
            // trailing math-owner byte is also read.
            report.Ownership = QuotaMathOwnership.FromOlderHost(reportOn);
            report.Receipts = NoReceipts;
            // Grade and both counts are read together; with fewer than three bytes left, Grade and
            // the counts keep their defaults.
            if (!reader.TryBeginRead(sizeof(byte) * 3)) return report;
            reader.ReadByte(out byte grade);
            reader.ReadByte(out byte available);
            reader.ReadByte(out byte completedObjectives);
            report.Grade = DecodeGrade(grade);
            report.SideObjectivesAvailable = available;
            report.SideObjectivesCompleted = completedObjectives;
            // ReadReceipts returns false when the prefix is missing, the length exceeds 289, or
            // fewer bytes remain than it declares; in those cases the math-owner byte is not read
            // and the provisional ownership stays.
            if (!ReadReceipts(ref reader, out report.Receipts)
                || !reader.TryBeginRead(sizeof(byte))) return report;
            reader.ReadByte(out byte ownerMathOn);
            // Only a complete trailing section replaces the provisional ownership with both flags
            // as sent.
            report.Ownership = new QuotaOwnership(
                ownerMathOn != 0, reportOn);
            return report;
        }

        /// <summary>
        /// Null writes as an empty string. The format is an Int32 unit count, then each UTF-16 unit
        /// as a ushort, so a 3-character string takes 4 + 3 * 2 = 10 bytes.
        /// </summary>
        internal static void WriteText(
            ref global::Unity.Netcode.FastBufferWriter writer,
            string value)
        {
            string text = value ?? string.Empty;
            // Truncation counts UTF-16 units and keeps the first 64.
            if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength);
            writer.WriteValueSafe(text.Length);
            for (int i = 0; i < text.Length; i++)
                writer.WriteValueSafe((ushort)text[i]);
        }

        /// <summary>
        /// Reads the format WriteText produces; ReadValueSafe throws if the stream ends inside the
        /// units.
        /// </summary>
        internal static void ReadText(
            ref global::Unity.Netcode.FastBufferReader reader,
            out string value)
        {
            reader.ReadValueSafe(out int length);
            // A negative or too-large count yields an empty string and returns without consuming
            // any units.
            if (length < 0 || length > MaxTextLength)
            {
                value = string.Empty;
                return;
            }
            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                reader.ReadValueSafe(out ushort unit);
                chars[i] = (char)unit;
            }
            value = new string(chars);
        }

        /// <summary>
        /// Maps a grade string to its single wire byte; null, empty, multi-character or non-grade
        /// strings all become 0.
        /// </summary>
        private static byte EncodeGrade(string grade)
        {
            return string.IsNullOrEmpty(grade)
                   || grade.Length != 1
                   || !PerformanceReportGrade.IsGrade(grade[0])
                ? (byte)0
                : (byte)grade[0];
        }

        /// <summary>
        /// Any byte that PerformanceReportGrade.IsGrade rejects decodes to a null grade.
        /// </summary>
        private static string DecodeGrade(byte grade)
        {
            return PerformanceReportGrade.IsGrade((char)grade)
                ? ((char)grade).ToString()
                : null;
        }

        /// <summary>
        /// Saturates instead of wrapping: -3 becomes 0, 300 becomes 255, and 42 stays 42.
        /// </summary>
        private static byte ClampToByte(int value)
        {
            return value <= 0 ? (byte)0 : value >= byte.MaxValue ? byte.MaxValue : (byte)value;
        }

        /// <summary>
        /// Frames the encoded block with a ushort byte count, so ReadReceipts can check the size
        /// before reading the block.
        /// </summary>
        private static void WriteReceipts(
            ref global::Unity.Netcode.FastBufferWriter writer,
            ContractEffectReceipt[] receipts)
        {
            byte[] block = EncodeReceipts(receipts);
            writer.WriteValueSafe((ushort)block.Length);
            for (int i = 0; i < block.Length; i++)
                writer.WriteValueSafe(block[i]);
        }

        /// <summary>
        /// Returns false only when the prefix or the block cannot be read or the length exceeds
        /// 289. A block that reads but fails decoding still returns true, with NoReceipts.
        /// </summary>
        private static bool ReadReceipts(
            ref global::Unity.Netcode.FastBufferReader reader,
            out ContractEffectReceipt[] receipts)
        {
            receipts = NoReceipts;
            if (!reader.TryBeginRead(sizeof(ushort))) return false;
            reader.ReadValueSafe(out ushort length);
            if (length > MaxReceiptBlockLength
                || !reader.TryBeginRead(length)) return false;
            var block = new byte[length];
            for (int i = 0; i < block.Length; i++) reader.ReadByte(out block[i]);
            receipts = DecodeReceipts(block);
            return true;
        }

        /// <summary>
        /// Receipts with an undefined kind, direction or status are skipped, and encoding stops
        /// after eight accepted receipts, so any later ones are dropped. A null or empty array
        /// encodes as the single count byte 0.
        /// </summary>
        private static byte[] EncodeReceipts(ContractEffectReceipt[] receipts)
        {
            // Allocated at the maximum size, so writes can't run past the end, then trimmed to the
            // bytes actually used.
            var block = new byte[MaxReceiptBlockLength];
            int offset = 1;
            int count = 0;
            int total = receipts == null ? 0 : receipts.Length;
            for (int i = 0; i < total && count < MaxReceipts; i++)
            {
                ContractEffectReceipt receipt = receipts[i];
                // Skipping undefined enum values here means DecodeReceipts, which rejects them,
                // never discards a block this method produced.
                if (!IsDefinedReceipt(
                        (int)receipt.Planned.Kind,
                        (int)receipt.Direction,
                        (int)receipt.Status)) continue;
                // The label is at most 24 printable ASCII characters, so each character fits one
                // byte and the length fits the length byte.
                string label = WireLabel(receipt.Planned.TargetLabel);
                block[offset++] = (byte)receipt.Planned.Kind;
                block[offset++] = (byte)receipt.Direction;
                block[offset++] = (byte)receipt.Status;
                // Amounts travel as whole hundredths: a planned amount of -0.125 becomes -12.5,
                // rounds away from zero to -13, and decodes to -0.13.
                offset = PutInt32(block, offset, ToHundredths(receipt.Planned.Amount));
                offset = PutInt32(block, offset, ToHundredths(receipt.AppliedAmount));
                block[offset++] = (byte)label.Length;
                for (int c = 0; c < label.Length; c++) block[offset++] = (byte)label[c];
                count++;
            }

            // The count is written last because only now is it known how many receipts passed the
            // filter.
            block[0] = (byte)count;
            System.Array.Resize(ref block, offset);
            return block;
        }

        /// <summary>
        /// All-or-nothing: a count above eight, a record cut short, an undefined enum value or an
        /// oversized label turns the whole result into NoReceipts, not a partial list.
        /// </summary>
        private static ContractEffectReceipt[] DecodeReceipts(byte[] block)
        {
            if (block.Length < 1 || block[0] > MaxReceipts) return NoReceipts;
            var receipts = new ContractEffectReceipt[block[0]];
            int offset = 1;
            for (int i = 0; i < receipts.Length; i++)
            {
                // Ensures the 12-byte header is present before indexing into it.
                if (block.Length - offset < ReceiptFixedBytes) return NoReceipts;
                int kind = block[offset];
                int direction = block[offset + 1];
                int status = block[offset + 2];
                int amount = GetInt32(block, offset + 3);
                int applied = GetInt32(block, offset + 3 + 4);
                int labelLength = block[offset + ReceiptFixedBytes - 1];
                offset += ReceiptFixedBytes;
                // The label length is bounded and checked against the bytes that remain before any
                // label byte is copied.
                if (!IsDefinedReceipt(kind, direction, status)
                    || labelLength > MaxReceiptLabelLength
                    || block.Length - offset < labelLength) return NoReceipts;
                char[] chars = new char[labelLength];
                // Bytes outside printable ASCII become '?', the same mapping the sender applied.
                for (int c = 0; c < labelLength; c++)
                    chars[c] = AsciiOrQuestionMark((char)block[offset + c]);
                offset += labelLength;
                string label = new string(chars);
                // The decoded label fills both label arguments of ContractEffect, and the planned
                // amount is divided back from hundredths, so 1235 becomes 12.35.
                var effect = new ContractEffect(
                    (ContractEffectKind)kind,
                    amount / 100.0,
                    label,
                    label);
                var directionValue = (ContractEffectDirection)direction;
                // Only the Applied status uses the applied amount; Owed and Suppressed are rebuilt
                // without it, though it was on the wire.
                switch ((ContractEffectStatus)status)
                {
                    case ContractEffectStatus.Applied:
                        receipts[i] = ContractEffectReceipt.Applied(
                            effect, directionValue, applied / 100.0);
                        break;
                    case ContractEffectStatus.Owed:
                        receipts[i] = ContractEffectReceipt.Owed(effect, directionValue);
                        break;
                    case ContractEffectStatus.Suppressed:
                        receipts[i] = ContractEffectReceipt.Suppressed(effect, directionValue);
                        break;
                    // Any other defined status becomes a Rejected receipt.
                    default:
                        receipts[i] = ContractEffectReceipt.Rejected(effect, directionValue);
                        break;
                }
            }

            return receipts;
        }

        /// <summary>
        /// Checks all three values against their enum types; both encode and decode use it, so the
        /// two sides accept the same set.
        /// </summary>
        private static bool IsDefinedReceipt(int kind, int direction, int status)
        {
            return Enum.IsDefined(typeof(ContractEffectKind), kind)
                   && Enum.IsDefined(typeof(ContractEffectDirection), direction)
                   && Enum.IsDefined(typeof(ContractEffectStatus), status);
        }

        /// <summary>
        /// Truncates to 24 characters and replaces each character outside 0x20 to 0x7E with '?', so
        /// a tab and an accented letter both send as '?'.
        /// </summary>
        private static string WireLabel(string label)
        {
            string text = label ?? string.Empty;
            if (text.Length > MaxReceiptLabelLength)
                text = text.Substring(0, MaxReceiptLabelLength);
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                chars[i] = AsciiOrQuestionMark(chars[i]);
            return new string(chars);
        }

        private static char AsciiOrQuestionMark(char value)
        {
            return value < 0x20 || value > 0x7e ? '?' : value;
        }

        /// <summary>
        /// NaN becomes 0, and values beyond the Int32 range, infinities included, saturate at
        /// int.MaxValue or int.MinValue instead of overflowing in the cast.
        /// </summary>
        private static int ToHundredths(double amount)
        {
            if (double.IsNaN(amount)) return 0;
            double rounded = Math.Round(amount * 100.0, MidpointRounding.AwayFromZero);
            return rounded >= int.MaxValue
                ? int.MaxValue
                : rounded <= int.MinValue
                    ? int.MinValue
                    : (int)rounded;
        }

        /// <summary>
        /// Writes little-endian, low byte first, and returns the offset just past the four bytes.
        /// </summary>
        private static int PutInt32(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)value;
            buffer[at + 1] = (byte)(value >> 8);
            buffer[at + 2] = (byte)(value >> 16);
            buffer[at + 3] = (byte)(value >> 24);
            return at + 4;
        }

        /// <summary>
        /// Reassembles the little-endian value; the top byte shifted by 24 restores the sign bit,
        /// so negative amounts such as -13 round-trip.
        /// </summary>
        private static int GetInt32(byte[] buffer, int at)
        {
            return buffer[at] | (buffer[at + 1] << 8)
                              | (buffer[at + 2] << 16)
                              | (buffer[at + 3] << 24);
        }
    }
}
