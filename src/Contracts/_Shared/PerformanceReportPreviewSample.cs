/*
 * Builds a fixed, repeatable sample performance report for the viewer-tuning preview. Build clamps
 * the requested slot count to the variant's row cap, puts the ledger row on the local player's
 * slot, and fills the other slots in order from a pool of canned rows. It then counts the rows
 * that are not alive and uses that count for the revised quota and the grade. The footer receipts
 * come from canned contract effects, chosen by whether the variant is six-cell. BuildPlayerNotes
 * maps the built rows back into a slot-indexed note array, and each Build call creates fresh row
 * objects, so the Slot written on them never carries over between calls.
 */
using System;
using System.Collections.Generic;
using TelviVia.Contracts;

namespace TelviVia.Contracts._Shared
{
    // Synthetic data for the performance-report viewer-tuning preview. Every
    // value in here is a sample, not live state: the scrap counts, the note
    // text, the grade, even the viewer's own player name. Tuning has to be
    // repeatable, and a level's actual deliveries depend on where the player
    // happened to be standing when they hit preview.
    internal sealed class PerformanceReportPreviewSample
    {
        /// <summary>
        /// Row cap for every variant except EightRows, so the six-cell and default previews show at
        /// most four rows.
        /// </summary>
        internal const int MaxRows = 4;
        /// <summary>
        /// Row cap used only by the EightRows variant; it matches the eight-entry pool that variant
        /// builds.
        /// </summary>
        internal const int MaxEightRows = 8;

        internal PerformanceReportPreviewVariant Variant;
        internal string ContractName;
        internal int DirectivePercent;
        internal bool HazardPayApplied;
        internal string HazardPayWeather;
        internal int HazardPayPercent;
        internal int PlayersDead;
        /// <summary>
        /// Receives the per-death penalty sum (dead count times 0.12), not the six-cell crew loss
        /// that is subtracted in Build.
        /// </summary>
        internal float CrewLossPenaltyFraction;
        internal int QuotaBeforeModifiers;
        internal int RevisedQuota;
        internal int ScrapCollected;
        internal int ScrapInLevel;
        /// <summary>
        /// Grade enum rendered with ToString, so the viewer shows its member name.
        /// </summary>
        internal string Grade;
        internal int SideObjectivesAvailable;
        internal int SideObjectivesCompleted;
        internal IReadOnlyList<string> FooterReceiptLines;
        /// <summary>
        /// Slot index of the local player, which is the slot holding the ledger row.
        /// </summary>
        internal int XpSlot;
        /// <summary>
        /// Each row's Slot is set by Build to its position in this list, so Rows[i].Slot == i.
        /// </summary>
        internal IReadOnlyList<PerformanceReportPreviewRow> Rows;

        internal static PerformanceReportPreviewSample Build(
            PerformanceReportPreviewVariant variant, int slotCount, int localSlot, string localName)
        {
            // Clamps slotCount into 0..cap, with a cap of 8 for EightRows and 4 otherwise. For
            // example, slotCount 6 gives 4 rows by default and 6 with EightRows, and a negative
            // slotCount gives 0.
            int rows = Math.Max(0, Math.Min(variant == PerformanceReportPreviewVariant.EightRows ? MaxEightRows : MaxRows, slotCount));
            // An out-of-range localSlot falls back to slot 0, so whenever rows > 0 exactly one
            // slot gets the ledger row. With rows == 0 this stays 0, but the loop below never
            // runs.
            int local = localSlot >= 0 && localSlot < rows ? localSlot : 0;
            bool sixCells = variant == PerformanceReportPreviewVariant.SixCells;

            // Index 0 is reserved for the local player's ledger row. A blank or whitespace name
            // becomes "Employee", and any other name is trimmed.
            var pool = new List<PerformanceReportPreviewRow>
            {
                BuildLedgerRow(string.IsNullOrWhiteSpace(localName) ? "Employee" : localName.Trim()),
                BuildCoronerRow(),
                BuildNotesRow(),
                BuildMissingRow(),
            };
            // Eight rows add four more sample notes for the empty slots, so the
            // viewer sees a German death line, a kept deadpan joke and a dropped
            // absurd one side by side.
            if (variant == PerformanceReportPreviewVariant.EightRows)
            {
                pool.Add(BuildGermanCoronerRow());
                pool.Add(BuildKeptJokeRow());
                pool.Add(BuildDroppedJokeRow());
                pool.Add(BuildActLineRow());
            }
            // Pre-sized to the clamped row count so each slot gets exactly one row.
            var built = new List<PerformanceReportPreviewRow>(rows);
            // Starts past the ledger row at pool[0]. Because one slot always takes pool[0], at
            // most rows - 1 spares are drawn, so the index stays within the pool (4 or 8 entries).
            int spare = 1;
            for (int slot = 0; slot < rows; slot++)
            {
                // Only the local player's slot takes the ledger row; everyone
                // else keeps their sample note.
                var row = slot == local ? pool[0] : pool[spare++];
                // Writes onto the pooled object itself. This is harmless because the pool is
                // rebuilt on every call. Example: with rows 4 and local 2, the slots get coroner,
                // notes, ledger and missing.
                row.Slot = slot;
                built.Add(row);
            }

            // Counts Dead and Missing alike. All four default rows give 2, and all eight EightRows
            // rows give 3 (both coroner rows plus the missing one). Two rows give 1, because only
            // the coroner row joins the ledger.
            int playersDead = 0;
            foreach (var row in built)
            {
                if (row.State != PerformanceReportPreviewPlayerState.Alive)
                {
                    playersDead++;
                }
            }
            const float deathLossPerPlayer = 0.12f;
            const float perfectBonus = 0.8f;
            // Six-cell keeps the value it was agreed at (10%).
            float crewLoss = sixCells ? 0.1f : 0f;
            float deathPenalty = playersDead * deathLossPerPlayer;
            // Example: four default rows give 0.8 - 0 + 2 * 0.12 = 1.04, and six-cell with four
            // rows gives 0.8 - 0.1 + 0.24 = 0.94.
            float multiplier = perfectBonus - crewLoss + deathPenalty;
            // Also reported as QuotaBeforeModifiers, so the viewer shows the base next to the
            // revised figure.
            int quotaBase = 1200;
            // The float product widens to double before rounding, and midpoints round to even. For
            // example, 1200 * 1.04 gives 1248 and 1200 * 0.94 gives 1128.
            int revised = (int)Math.Round(quotaBase * multiplier);

            // Grade is computed from the literals 1284 and 1690 rather than from ScrapCollected
            // and ScrapInLevel, so those pairs must be changed together. Its all-dead flag is
            // always false here, because the ledger row is alive whenever any row exists.
            return new PerformanceReportPreviewSample
            {
                Variant = variant,
                ContractName = "Containment Breach",
                DirectivePercent = 20,
                HazardPayApplied = sixCells,
                HazardPayWeather = sixCells ? "Eclipsed" : string.Empty,
                HazardPayPercent = sixCells ? 10 : 0,
                PlayersDead = playersDead,
                CrewLossPenaltyFraction = deathPenalty,
                QuotaBeforeModifiers = quotaBase,
                RevisedQuota = revised,
                ScrapCollected = 1284,
                ScrapInLevel = 1690,
                SideObjectivesAvailable = SampleSideObjectivesAvailable,
                SideObjectivesCompleted = SampleSideObjectivesCompleted,
                FooterReceiptLines = BuildReceiptLines(sixCells),
                Grade = PerformanceReportGrade.Compute(1284, 1690f, built.Count, playersDead, built.Count > 0 && playersDead >= built.Count,
                    PerformanceReportContractResult.Success, SampleSideObjectivesAvailable, SampleSideObjectivesCompleted).ToString(),
                XpSlot = local,
                Rows = built,
            };
        }

        // The exact per-slot note array the live path would hand to the client,
        // so the slot mapping can be tested from a sample instead of needing a
        // second player to spawn.
        internal string[] BuildPlayerNotes(int slotCount)
        {
            // Sized by the caller's slotCount, not by the row count. Slots without a row stay
            // null, and rows whose Slot falls outside the array are dropped.
            var notes = new string[Math.Max(0, slotCount)];
            foreach (var row in Rows)
            {
                if (row.Slot >= 0 && row.Slot < notes.Length)
                {
                    // A later row with the same Slot would overwrite an earlier one. Build gives
                    // every row a distinct Slot.
                    notes[row.Slot] = row.CompanyNote;
                }
            }
            return notes;
        }

        // One sample key per progression family, plus a crew share of a
        // sub-objective. The raw numbers stay visible: the viewer is about
        // tuning the bars, not pretending progress was smooth.
        private static PerformanceReportPreviewRow BuildLedgerRow(string name)
        {
            // Keys, labels and amounts are parallel arrays of ten entries; index i of each
            // describes the same source.
            var keys = new[]
            {
                "contract.completion",
                "subobjective.containmentbreachwavesurvived",
                "scrap.delivered",
                "combat.kills",
                "employee.record",
                "presence.interior",
                "rank.streak",
                "movement.steps",
                "scrap.discovered",
                "crew.subobjective.containmentbreachwavesurvived",
            };
            var labels = new[]
            {
                "Containment Breach completed",
                "Survived the third and final containment breach wave",
                "$1,284 scrap delivered to the Company ship",
                "3 hostiles killed",
                "Recovered a crewmate's body from the lower maintenance tunnels behind the reactor",
                "8m 12s inside the facility",
                "Five days in a row without losing a single crew member",
                "2,140 steps covered",
                "$406 scrap found",
                "Crew share of a breach wave",
            };
            // These ten amounts sum to 391, and that sum feeds SourceTotal below.
            var amounts = new[] { 120, 45, 80, 36, 25, 18, 15, 12, 10, 30 };
            var interiorNote = new PerformanceReportNoteEntry("Cracked the container", 30, 110);
            // The total is 7, plus the interior note's Amount, plus the ten source amounts (391),
            // so changing any of them moves SourceTotal.
            int total = 7 + interiorNote.Amount;
            foreach (var amount in amounts) total += amount;
            // The interior note comes first, followed by a second candidate built with a zero
            // middle argument.
            var xpNoteCandidates = new[] { interiorNote, new PerformanceReportNoteEntry("Recovered the hard drive", 0, 40) };

            return new PerformanceReportPreviewRow
            {
                Name = name,
                State = PerformanceReportPreviewPlayerState.Alive,
                VanillaNotes = VanillaNotesHeader,
                CompanyNote = NoteLine("$1,284 scrap delivered.", 80),
                XpNoteCandidates = xpNoteCandidates,
                SourceKeys = keys,
                SourceLabels = labels,
                SourceAmounts = amounts,
                SourceTotal = total,
            };
        }

        /// <summary>
        /// A dead crewmate whose company note has no XP suffix and whose only XP candidate is the
        /// death line.
        /// </summary>
        private static PerformanceReportPreviewRow BuildCoronerRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "Mira Castellanos-Whitfield",
                State = PerformanceReportPreviewPlayerState.Dead,
                VanillaNotes = CoronerNotes,
                CompanyNote = string.Join("\n",
                    NoteLine("Died to Bracken inside."),
                    NoteLine("$120 scrap delivered.")),
                XpNoteCandidates = new[] { DeathLine("Died to Bracken inside.") },
            };
        }

        /// <summary>
        /// An alive row with XP-suffixed note lines but no XP candidates or source breakdown.
        /// </summary>
        private static PerformanceReportPreviewRow BuildNotesRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "Dex",
                State = PerformanceReportPreviewPlayerState.Alive,
                VanillaNotes = VanillaNotesHeader,
                CompanyNote = string.Join("\n",
                    NoteLine("$206 scrap delivered.", 45),
                    NoteLine("Planted 3 survey beacons", 45),
                    NoteLine("2m 37s through the breach.")),
            };
        }

        // A missing player with only the vanilla header: the company note for
        // the level still has to land.
        private static PerformanceReportPreviewRow BuildMissingRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "xX_NightShiftJanitor_Xx",
                State = PerformanceReportPreviewPlayerState.Missing,
                VanillaNotes = VanillaNotesHeader,
                CompanyNote = string.Join("\n",
                    NoteLine("Died outside; cause unknown."),
                    NoteLine("1m 12s inside the facility.")),
                XpNoteCandidates = new[] { DeathLine("Died outside; cause unknown.") },
            };
        }

        /// <summary>
        /// A dead row whose vanilla notes use the German header instead of "Notes:", so it appears
        /// only in the EightRows pool.
        /// </summary>
        private static PerformanceReportPreviewRow BuildGermanCoronerRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "Jürgen",
                State = PerformanceReportPreviewPlayerState.Dead,
                VanillaNotes = GermanCoronerNotes,
                CompanyNote = string.Join("\n",
                    NoteLine("Died to a landmine inside."),
                    NoteLine("$64 scrap delivered.")),
                XpNoteCandidates = new[] { DeathLine("Died to a landmine inside.") },
            };
        }

        /// <summary>
        /// An alive row whose vanilla notes keep one joke line under the header; it has a single
        /// unsuffixed company line.
        /// </summary>
        private static PerformanceReportPreviewRow BuildKeptJokeRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "Pip",
                State = PerformanceReportPreviewPlayerState.Alive,
                VanillaNotes = KeptJokeNotes,
                CompanyNote = NoteLine("$58 scrap delivered."),
            };
        }

        // A dropped joke line still earns company XP like anything else.
        private static PerformanceReportPreviewRow BuildDroppedJokeRow()
        {
            // Parallel three-entry arrays, like the ledger row's.
            var keys = new[] { "scrap.delivered", "combat.kills", "presence.interior" };
            var labels = new[] { "$312 scrap found", "2 hostiles killed", "6m 40s inside" };
            var amounts = new[] { 60, 24, 12 };
            // SourceTotal is written by hand as 96, which is 60 + 24 + 12. It is not summed, so it
            // must be updated together with the amounts.
            return new PerformanceReportPreviewRow
            {
                Name = "Okonkwo-Lindqvist",
                State = PerformanceReportPreviewPlayerState.Alive,
                VanillaNotes = DroppedJokeNotes,
                CompanyNote = NoteLine("$312 scrap delivered.", 60),
                SourceKeys = keys,
                SourceLabels = labels,
                SourceAmounts = amounts,
                SourceTotal = 96,
            };
        }

        /// <summary>
        /// An alive row with only the vanilla header and a single unsuffixed company line.
        /// </summary>
        private static PerformanceReportPreviewRow BuildActLineRow()
        {
            return new PerformanceReportPreviewRow
            {
                Name = "Sal",
                State = PerformanceReportPreviewPlayerState.Alive,
                VanillaNotes = VanillaNotesHeader,
                CompanyNote = NoteLine("Opened 4 locked doors."),
            };
        }

        /// <summary>
        /// Wraps the note in the same "&gt; " prefix used by company notes, so a death candidate
        /// matches its company-note line text exactly.
        /// </summary>
        private static PerformanceReportNoteEntry DeathLine(string text)
        {
            // Every death candidate shares these two fixed arguments; only the text varies.
            return new PerformanceReportNoteEntry(NoteLine(text), 0, 900);
        }

        private static string NoteLine(string text, int amount = 0)
        {
            // Every line gets the "> " prefix. The XP suffix is appended only for positive
            // amounts, so zero and negative amounts render as bare text.
            return "> " + text + (amount > 0 ? PerformanceReportXpAmounts.FormatSuffix(amount) : string.Empty);
        }

        internal const string CoronerNotes =
            "Notes: \nCause of Death:\n* Dragged off into the dark by a Bracken while carrying the apparatus back out.";

        internal const string GermanCoronerNotes =
            "Todesursache: \n* Hat die Landmine für einen Teller gehalten.\n";

        internal const string KeptJokeNotes =
            "Notes: \n* Waved at the turret.\n";

        internal const string DroppedJokeNotes =
            "Notes: \n* Hid in the ship all day.\n";

        /// <summary>
        /// Header shared by the ledger, notes, missing and act-line rows.
        /// </summary>
        private const string VanillaNotesHeader = "Notes: \n";

        /// <summary>
        /// Feeds both the sample's side-objective fields and the Grade computation, which keeps the
        /// two consistent.
        /// </summary>
        private const int SampleSideObjectivesAvailable = 2;
        private const int SampleSideObjectivesCompleted = 1;

        /// <summary>
        /// Build passes sixCells here, so the six-cell variant gets the three-receipt list and
        /// every other variant gets the eight-receipt list.
        /// </summary>
        private static string[] BuildReceiptLines(bool fewReceipts)
        {
            // Each receipt is built through the Applied, Owed or Rejected factory. Applied
            // receipts take a trailing value; Owed and Rejected ones do not.
            var raw = fewReceipts
                ? new[]
                {
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.DirectiveBonusFraction, 20), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 20),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.HazardPayFlat, 150), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 150),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Owed(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.ItemIssued, 2, "Walkie-talkie", "Walkie-talkie"), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota),
                }
                : new[]
                {
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.SalvageBonusGrace, 250), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 250),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.DirectiveBonusFraction, 10), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 7.5),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.HazardPayScrap, 100), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 100),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.HazardPayFlat, 250), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 250),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Owed(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.ItemIssued, 2, "Extension ladder", "Extension ladder"), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Applied(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.ScrapItems, 1, "WiderShip", "Wider Ship"), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota, 1),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Rejected(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.ScrapItems, 1, "TwoStoryShip", "Two Story Ship"), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota),
                    ZENRIRIXCore.Modules.Quota.ContractEffectReceipt.Owed(
                        new ZENRIRIXCore.Modules.Quota.ContractEffect(
                            ZENRIRIXCore.Modules.Quota.ContractEffectKind.HazardPayFlat, 100), ZENRIRIXCore.Modules.Quota.ContractEffectDirection.RaisesQuota),
                };
            // Produces one formatted line per receipt, in the same order as the raw array.
            var lines = new string[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                lines[i] = ZENRIRIXCore.Modules.Quota.ContractEffectText.Format(raw[i]);
            }
            return lines;
        }
    }
}
