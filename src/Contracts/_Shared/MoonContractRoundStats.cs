/*
 * Collects per-player round statistics in static collections keyed by client id, then turns them
 * into short lines for the end-of-round performance report. Game hooks feed it events (scrap
 * grabs, enemy hits and kills, payload piloting, contract progression), and UpdateRuntime samples
 * every player each frame for factory time, distance and nearby threats. CaptureEndOfRound then
 * fixes death, disconnect and delivered-scrap results. After that, BuildPlayerNotes ranks each
 * player's note candidates and hands the chosen text to the slot builder, and
 * BuildXpNoteCandidates exposes the XP-bearing subset. Reset must run between rounds, because all
 * state, including the shared note contributions and XP tables, lives in static fields until
 * cleared.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    internal static class MoonContractRoundStats
    {
        // Display-only limit on the notes selected for each player. This limit does not change
        // note generation, scoring, persistence, or transport.
        internal const int MaxNotesPerPlayer = 3;

        // Hard wording cap for every rendered note. It is intentionally separate from
        // MaxNotesPerPlayer. Every rendered note may reserve the XP suffix, so its full text,
        // including this suffix, must remain at or below this cap. The bullet is a normal token and
        // must never exceed the cap by itself.
        internal const int NoteWordLimit = 12;
        // Display-only bullet prefix for every selected note slot.
        internal const string NoteBullet = ">";

        // Ceiling for externally contributed note priorities, keeping them below the
        // round-owned notes.
        private const int MaximumExternalNotePriority = 64;
        /// <summary>
        /// Metres counted as one step. StepsTaken is always derived from total distance, so 76 m of
        /// movement gives floor(76 / 0.76) = 100 steps.
        /// </summary>
        private const float StepMeters = 0.76f;
        /// <summary>
        /// Nearest-enemy sampling runs at most once per 0.6 s of real time rather than every frame.
        /// </summary>
        private const float ThreatSampleIntervalSeconds = 0.6f;
        /// <summary>
        /// A sampled threat can still be named as the death cause up to 14 s after it was seen,
        /// measured from when the end-of-round capture runs.
        /// </summary>
        private const float ThreatRememberSeconds = 14f;
        /// <summary>
        /// Search radius, in world units, for the nearest-enemy lookups used for both threat
        /// sampling and death attribution.
        /// </summary>
        private const float ThreatAttributionDistance = 18f;

        /// <summary>
        /// Mutable accumulator for one player, created lazily by GetOrCreatePlayerStats and
        /// discarded only by Reset.
        /// </summary>
        private sealed class PlayerRoundStats
        {
            /// <summary>
            /// Key of PlayerStatsByClientId, taken from actualClientId.
            /// </summary>
            internal ulong ClientId;
            /// <summary>
            /// Taken from playerClientId. It orders players, keys XP amounts and external
            /// contributions, and places the note in its report slot.
            /// </summary>
            internal int PlayerIndex;
            /// <summary>
            /// Refreshed on every update and at capture, so it holds the latest username rather
            /// than the one seen at creation.
            /// </summary>
            internal string Name;
            internal float TimeInsideFactorySeconds;
            internal int StepsTaken;
            /// <summary>
            /// Sum of per-frame moves that pass the jitter and jump filter in UpdatePlayer.
            /// </summary>
            internal float DistanceMovedMeters;
            internal int MonstersKilled;
            internal float PayloadPilotSeconds;
            /// <summary>
            /// Credited once per item, to its first holder, at the item's value when first grabbed.
            /// </summary>
            internal int ScrapDiscoveredValue;
            /// <summary>
            /// Recomputed from scratch at each capture from the items sitting in the ship or
            /// elevator.
            /// </summary>
            internal int ScrapDeliveredValue;
            internal bool Died;
            internal bool Disconnected;
            /// <summary>
            /// Written only while the player is alive and controlled, so it freezes at the last
            /// living state and places a death inside when the player's own flag no longer says so.
            /// </summary>
            internal bool LastAliveInsideFactory;
            /// <summary>
            /// Last living position. Unlike LastPosition, it survives death so death attribution
            /// can search around it.
            /// </summary>
            internal bool HasLastKnownPosition;
            internal Vector3 LastKnownPosition;
            internal bool HasDeathLocation;
            internal bool DiedInsideFactory;
            internal string DeathEnemyName;
            /// <summary>
            /// Latest enemy name found by threat sampling. It is kept until replaced, and its age
            /// is checked against ThreatRememberSeconds.
            /// </summary>
            internal string LastThreatName;
            internal float LastThreatRealtime;
            /// <summary>
            /// Baseline for the next frame's distance. It is cleared while dead or not controlled,
            /// so the first frame back only sets a baseline and adds no distance.
            /// </summary>
            internal bool HasLastPosition;
            internal Vector3 LastPosition;
            /// <summary>
            /// One credit per merge key, in first-arrival order.
            /// </summary>
            internal readonly List<SubObjectiveCredit> SubObjectives = new List<SubObjectiveCredit>();
            /// <summary>
            /// One credit per source and entry pair, compared case-insensitively.
            /// </summary>
            internal readonly List<SideObjectiveCredit> SideObjectives = new List<SideObjectiveCredit>();
        }

        /// <summary>
        /// Merges every progression event that shares a merge key into one report line. Count is
        /// either a running event count or a high-water value, depending on the kind.
        /// </summary>
        private sealed class SubObjectiveCredit
        {
            internal readonly string Key;
            /// <summary>
            /// Kind of the first event merged in. It alone chooses the wording, even after other
            /// kinds are merged.
            /// </summary>
            internal readonly ContractProgressionEventKind LabelKind;
            internal readonly bool AuditLever;
            internal int Count;
            /// <summary>
            /// Passed to the wording helper to say whether the count is written inside the label
            /// text.
            /// </summary>
            internal readonly bool CountIsInLabel;
            /// <summary>
            /// Every kind merged into this credit. The XP for the line is the sum of each kind's
            /// amount.
            /// </summary>
            internal readonly HashSet<ContractProgressionEventKind> Kinds = new HashSet<ContractProgressionEventKind>();

            internal SubObjectiveCredit(ContractProgressionEventKind kind, bool auditLever, string key, int count, bool countIsInLabel)
            {
                Key = key;
                LabelKind = kind;
                AuditLever = auditLever;
                Count = count;
                CountIsInLabel = countIsInLabel;
                Kinds.Add(kind);
            }
        }

        /// <summary>
        /// Side-objective line for one source and entry. Its label is fixed from the first event,
        /// and later matching events only add their kind.
        /// </summary>
        private sealed class SideObjectiveCredit
        {
            internal readonly string Source;
            internal readonly string Entry;
            internal readonly string Label;
            internal readonly HashSet<ContractProgressionEventKind> Kinds = new HashSet<ContractProgressionEventKind>();

            internal SideObjectiveCredit(string source, string entry, string label, ContractProgressionEventKind kind)
            {
                Source = source;
                Entry = entry;
                Label = label;
                Kinds.Add(kind);
            }
        }

        /// <summary>
        /// Each value's ordinal is used as a bit position in SelectPlayerNoteText's int mask, so
        /// the enum must stay within 32 members.
        /// </summary>
        private enum NoteCategory
        {
            Survival,
            SubObjective,
            ContractObjective,
            ScrapContribution,
            Combat,
            Exposure,
            Activity
            , EmployeeRecord
        }

        // Note ordering is deterministic: priority first, then an integer generation order.
        private readonly struct NoteCandidate
        {
            internal readonly NoteCategory Category;
            internal readonly int Priority;
            internal readonly int Order;
            /// <summary>
            /// Final rendered text, already bulleted, word-limited and ending in any XP suffix.
            /// </summary>
            internal readonly string Text;
            /// <summary>
            /// XP amount whose suffix was appended to Text. BuildXpNoteCandidates uses it to strip
            /// that suffix again; zero means no suffix.
            /// </summary>
            internal readonly int Amount;

            internal NoteCandidate(NoteCategory category, int priority, int order, string text, int amount)
            {
                Category = category;
                Priority = priority;
                Order = order;
                Text = text;
                Amount = amount;
            }
        }

        /// <summary>
        /// Per-player stats keyed by actualClientId.
        /// </summary>
        private static readonly Dictionary<ulong, PlayerRoundStats> PlayerStatsByClientId = new Dictionary<ulong, PlayerRoundStats>();
        /// <summary>
        /// First player to hold each valuable item. It exists only so discovery value is credited
        /// once.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, ulong> FirstScrapDiscovererByObject = new Dictionary<GrabbableObject, ulong>();
        /// <summary>
        /// Overwritten on every grab. Delivery credit at capture goes to whoever held the item
        /// last.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, ulong> LastScrapHolderByObject = new Dictionary<GrabbableObject, ulong>();
        /// <summary>
        /// Keyed by the enemy's instance id, with the client id of the last player to hit it as the
        /// value.
        /// </summary>
        private static readonly Dictionary<int, ulong> LastEnemyHitByClientId = new Dictionary<int, ulong>();
        /// <summary>
        /// Instance ids of enemies already counted as killed, so repeated death notifications count
        /// once.
        /// </summary>
        private static readonly HashSet<int> CountedKilledEnemies = new HashSet<int>();
        /// <summary>
        /// Event ids already recorded, compared case-insensitively. A repeated id is dropped.
        /// </summary>
        private static readonly HashSet<string> ConsumedProgressionEventIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Snapshot totals written by CaptureEndOfRound and used for its log line.
        /// </summary>
        private static int _snapshotShipScrapValue;
        private static int _snapshotCasualties;
        /// <summary>
        /// Set at capture to the sum of per-player kills. NotifyEnemyKilled also adds kills that
        /// have no attributed player here.
        /// </summary>
        private static int _snapshotEnemyKills;
        /// <summary>
        /// Last logged summary, used to skip logging an identical capture again.
        /// </summary>
        private static string _lastCapturedSummary;
        /// <summary>
        /// Zero after Reset, so the first UpdateRuntime of a round samples threats immediately.
        /// </summary>
        private static float _nextThreatSampleRealtime;

        /// <summary>
        /// Clears every per-round table here plus the shared note contribution, XP amount and XP
        /// ledger stores. A debug line is logged only when a reason is given.
        /// </summary>
        internal static void Reset(string reason = null)
        {
            PlayerStatsByClientId.Clear();
            FirstScrapDiscovererByObject.Clear();
            LastScrapHolderByObject.Clear();
            LastEnemyHitByClientId.Clear();
            CountedKilledEnemies.Clear();
            ConsumedProgressionEventIds.Clear();
            PerformanceReportNoteContributions.Clear(reason);
            PerformanceReportXpAmounts.Clear(reason);
            PerformanceReportXpLedger.Clear(reason);
            _snapshotShipScrapValue = 0;
            _snapshotCasualties = 0;
            _snapshotEnemyKills = 0;
            _nextThreatSampleRealtime = 0f;
            _lastCapturedSummary = null;

            if (!string.IsNullOrWhiteSpace(reason))
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts.ReportStats] Reset round stats ({reason}).");
            }
        }

        /// <summary>
        /// Per-frame sampler. It does nothing until StartOfRound and its player array exist, and it
        /// updates every player before any threat sampling.
        /// </summary>
        internal static void UpdateRuntime()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return;
            }

            // A long hitch frame adds at most 0.25 s of factory time; a negative delta adds
            // nothing.
            float deltaSeconds = Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            for (int i = 0; i < players.Length; i++)
            {
                UpdatePlayer(players[i], deltaSeconds);
            }

            // Throttles the enemy scan; the next sample time is set before the scan runs.
            if (Time.realtimeSinceStartup >= _nextThreatSampleRealtime)
            {
                _nextThreatSampleRealtime = Time.realtimeSinceStartup + ThreatSampleIntervalSeconds;
                UpdateNearbyThreats(players);
            }
        }

        /// <summary>
        /// Order matters. The final UpdateRuntime refreshes positions and threats that death
        /// attribution reads, end states are set next, and delivered scrap is rebuilt last.
        /// playerCount and bodiesInsured are only written to the log.
        /// </summary>
        internal static void CaptureEndOfRound(int playersDead, int bodiesInsured, int playerCount)
        {
            UpdateRuntime();
            CapturePlayerEndStates();
            CaptureDeliveredScrapContributions();

            // Negative ship values or casualty counts are floored to zero.
            _snapshotShipScrapValue = Mathf.Max(0, MoonContractState.GetShipScrapValue());
            _snapshotCasualties = Mathf.Max(0, playersDead);
            _snapshotEnemyKills = PlayerStatsByClientId.Values.Sum(stats => Mathf.Max(0, stats.MonstersKilled));

            string summary = "[MoonContracts.ReportStats] Captured round summary: " +
                $"players={Mathf.Max(1, playerCount)}, casualties={_snapshotCasualties}, insured={Mathf.Max(0, bodiesInsured)}, " +
                $"shipScrap=${_snapshotShipScrapValue}, kills={_snapshotEnemyKills}.";
            // A repeat capture with the same numbers still updates state but logs nothing new.
            if (string.Equals(summary, _lastCapturedSummary, System.StringComparison.Ordinal))
            {
                return;
            }

            _lastCapturedSummary = summary;
            ContractsBootstrap.Log?.LogInfo(summary);
        }

        /// <summary>
        /// Orders players by index then name, builds and ranks each one's candidates, and passes
        /// one joined text per player to the slot builder sized by the lobby's player-script count.
        /// It returns an empty array when no player has stats, and it should run after
        /// CaptureEndOfRound so death and delivery fields are set.
        /// </summary>
        internal static IReadOnlyList<string> BuildPlayerNotes(MoonContractType contract, bool completed, int casualties, int revisedQuota)
        {
            List<PlayerRoundStats> players = new List<PlayerRoundStats>(PlayerStatsByClientId.Count);
            foreach (PlayerRoundStats stats in PlayerStatsByClientId.Values)
            {
                InsertPlayerByIndexThenName(players, stats);
            }

            if (players.Count == 0)
            {
                return System.Array.Empty<string>();
            }

            List<IndexedPerformanceNote> notes = new List<IndexedPerformanceNote>(players.Count);
            for (int i = 0; i < players.Count; i++)
            {
                PlayerRoundStats stats = players[i];
                IReadOnlyList<NoteCandidate> candidates = BuildPlayerNoteCandidates(stats, contract, completed, casualties, revisedQuota);
                notes.Add(new IndexedPerformanceNote(stats.PlayerIndex, SelectPlayerNoteText(candidates)));
            }

            return PerformanceReportNoteSlots.Build(StartOfRound.Instance?.allPlayerScripts?.Length ?? 0, notes);
        }

        /// <summary>
        /// One insertion-sort step. It walks back from the end while the existing entry sorts after
        /// the new one, so players with equal keys keep arrival order. For example, inserting index
        /// 1 into [0, 2] passes 2, stops at 0 and lands between them.
        /// </summary>
        private static void InsertPlayerByIndexThenName(List<PlayerRoundStats> players, PlayerRoundStats stats)
        {
            int insertionIndex = players.Count;
            while (insertionIndex > 0)
            {
                PlayerRoundStats existing = players[insertionIndex - 1];
                int comparison = existing.PlayerIndex.CompareTo(stats.PlayerIndex);
                if (comparison == 0)
                {
                    // Players sharing an index fall back to a case-insensitive name comparison.
                    comparison = System.StringComparer.OrdinalIgnoreCase.Compare(existing.Name, stats.Name);
                }

                if (comparison <= 0)
                {
                    break;
                }

                insertionIndex--;
            }

            players.Insert(insertionIndex, stats);
        }

        /// <summary>
        /// Sorts a copy of the candidates and takes at most MaxNotesPerPlayer lines joined by
        /// newlines, returning an empty string when nothing is picked. For example, Survival 120,
        /// Scrap 100 and two SubObjective 92 notes give Survival, Scrap and the first sub-objective
        /// note.
        /// </summary>
        private static string SelectPlayerNoteText(IReadOnlyList<NoteCandidate> candidates)
        {
            List<NoteCandidate> sorted = new List<NoteCandidate>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                sorted.Add(candidates[i]);
            }

            // Higher priority first; the generation order breaks ties.
            sorted.Sort((a, b) =>
            {
                if (a.Priority != b.Priority)
                {
                    return b.Priority.CompareTo(a.Priority);
                }

                // Order values are unique within one candidate list, so this tiebreak makes the
                // unstable List.Sort give the same result every time.
                return a.Order.CompareTo(b.Order);
            });

            // Selection contract for the report renderer: distinct categories first,
            // full order fills the three display slots for any remaining capacity
            int categoryMask = 0;
            List<string> sameFamilyNotes = null;
            List<string> selected = new List<string>(MaxNotesPerPlayer);
            for (int i = 0; i < sorted.Count && selected.Count < MaxNotesPerPlayer; i++)
            {
                NoteCandidate candidate = sorted[i];

                // Sub-objective notes are not limited to one per category; only identical
                // texts are skipped, so up to three distinct sub-objective observations may
                // be selected.
                if (candidate.Category == NoteCategory.SubObjective)
                {
                    sameFamilyNotes ??= new List<string>();
                    // Text includes the XP suffix, so the same wording with different XP amounts
                    // counts as distinct.
                    if (sameFamilyNotes.Contains(candidate.Text))
                    {
                        continue;
                    }

                    sameFamilyNotes.Add(candidate.Text);
                    if (!string.IsNullOrWhiteSpace(candidate.Text))
                    {
                        selected.Add(candidate.Text);
                    }

                    continue;
                }

                // Every other category contributes only its highest-ranked candidate; later ones
                // of the same category are skipped.
                int bit = 1 << (int)candidate.Category;
                if ((categoryMask & bit) != 0)
                {
                    continue;
                }
                // The bit is set even if the text turns out blank, so a blank top candidate still
                // blocks its category.
                categoryMask |= bit;

                if (!string.IsNullOrWhiteSpace(candidate.Text))
                {
                    selected.Add(candidate.Text);
                }
            }

            if (selected.Count <= 0)
            {
                return string.Empty;
            }

            return string.Join("\n", selected);
        }

        // Authoring audit for wording edits, not the round-completion path.
        // It catalogs representative note shapes plus the per-player suffix that must be
        // reserved in addition to their logical fragments.
        internal static string BuildNoteCatalogAudit()
        {
            // A fixed sample amount of 1,250 measures how many words the XP suffix adds. The
            // samples carry no bullet, so these counts leave out the bullet token that rendered
            // notes include.
            string auditSuffix = PerformanceReportXpAmounts.FormatSuffix(1_250);
            int auditSuffixWords = CountWords(auditSuffix);
            List<string> rows = new List<string>();
            int totalWords = 0;
            int maxWords = 0;
            for (int i = 0; i < NoteCatalogSamples.Length; i++)
            {
                int wordCount = CountWords(NoteCatalogSamples[i]);
                totalWords += wordCount;
                maxWords = Mathf.Max(maxWords, wordCount);
                rows.Add($"note.{i + 1:00} | words={wordCount} | decorated={wordCount + auditSuffixWords} | {NoteCatalogSamples[i]}{auditSuffix}");
            }

            // An empty sample array reports an average of 0 instead of dividing by zero.
            float averageWords = NoteCatalogSamples.Length == 0 ? 0f : (float)totalWords / NoteCatalogSamples.Length;
            rows.Add($"SUMMARY | count={NoteCatalogSamples.Length} average={averageWords:0.00} max={maxWords} " +
                     $"xpSuffixWords={auditSuffixWords} decoratedMax={maxWords + auditSuffixWords} targetAverage=3-6 targetMax=7 hardMax={NoteWordLimit}");
            return string.Join("\n", rows);
        }

        /// <summary>
        /// Filter order matters. Side-objective kinds are routed away first, non-countable kinds
        /// are dropped before their id is consumed, and crew-wide events do consume their id but
        /// add no note. Events whose client id is ulong.MaxValue or matches no player script are
        /// dropped.
        /// </summary>
        internal static void RecordProgressionEvent(ContractProgressionEvent progressionEvent)
        {
            if (progressionEvent == null || string.IsNullOrWhiteSpace(progressionEvent.EventId))
            {
                return;
            }

            if (PerformanceReportWording.IsSideObjectiveKind(progressionEvent.Kind))
            {
                RecordSideObjectiveEvent(progressionEvent);
                return;
            }

            bool auditLever = PerformanceReportWording.IsAuditLeverSource(progressionEvent.SourceLabel);
            string mergeKey = PerformanceReportWording.MergeKey(progressionEvent.Kind, auditLever);
            if (string.IsNullOrWhiteSpace(mergeKey))
            {
                return; // not a countable display event
            }

            if (!ConsumedProgressionEventIds.Add(progressionEvent.EventId))
            {
                return;
            }

            if (progressionEvent.CrewWide)
            {
                return; // crew-wide events produce no player note
            }

            PlayerRoundStats stats = GetOrCreatePlayerStats(progressionEvent.PlayerClientId);
            if (stats == null)
            {
                return;
            }

            ContractProgressionEventKind kind = progressionEvent.Kind;
            // Wave survival holds the highest wave reached, and Pest Control the highest running
            // total of specimens, not a count of events. Waves 1, 2 and 3 arriving in any order
            // leave Count at 3. Zero or negative counts are raised to 1.
            if (IsHighWaterSubObjective(kind))
            {
                SubObjectiveCredit existing = stats.SubObjectives.FirstOrDefault(credit => string.Equals(credit.Key, mergeKey, System.StringComparison.OrdinalIgnoreCase));
                int highWater = Mathf.Max(1, progressionEvent.Count);
                if (existing == null)
                {
                    stats.SubObjectives.Add(new SubObjectiveCredit(kind, auditLever, mergeKey, highWater, true));
                }
                else
                {
                    existing.Count = Mathf.Max(existing.Count, highWater);
                    existing.Kinds.Add(kind);
                }
                return;
            }

            // Merge path for counted kinds. For example, a second ordinary event with the same key
            // raises Count from 1 to 2, while a later completion marker leaves 2 but still adds
            // its kind, so its XP is summed.
            SubObjectiveCredit merged = stats.SubObjectives.FirstOrDefault(credit => string.Equals(credit.Key, mergeKey, System.StringComparison.OrdinalIgnoreCase));
            if (merged != null)
            {
                // Completion markers do not add to the count; every other event counts once.
                if (!PerformanceReportWording.IsCompletionMarker(kind))
                {
                    merged.Count++;
                }
                merged.Kinds.Add(kind);
                return;
            }

            // A new credit starts at 1 whatever the event's Count, even when the first event is a
            // completion marker.
            stats.SubObjectives.Add(new SubObjectiveCredit(kind, auditLever, mergeKey, 1, PerformanceReportWording.CountIsInsideLabel(kind)));
        }

        /// <summary>
        /// These kinds merge by keeping the largest reported count instead of counting events.
        /// </summary>
        private static bool IsHighWaterSubObjective(ContractProgressionEventKind kind)
        {
            return kind == ContractProgressionEventKind.ContainmentBreachWaveSurvived
                || kind == ContractProgressionEventKind.PestControlCapture
                || kind == ContractProgressionEventKind.PestControlCompleted;
        }

        /// <summary>
        /// The wording helper decides whether the event yields a side note and supplies its source
        /// and entry. The event id is consumed only after that succeeds, and the line label comes
        /// from the first event's SourceLabel.
        /// </summary>
        private static void RecordSideObjectiveEvent(ContractProgressionEvent progressionEvent)
        {
            if (!PerformanceReportWording.TryReadSideObjectiveNote(progressionEvent.Kind, progressionEvent.CrewWide,
                    progressionEvent.EventId, out string source, out string entry))
            {
                return;
            }

            if (!ConsumedProgressionEventIds.Add(progressionEvent.EventId))
            {
                return;
            }

            PlayerRoundStats stats = GetOrCreatePlayerStats(progressionEvent.PlayerClientId);
            if (stats == null)
            {
                return;
            }

            for (int i = 0; i < stats.SideObjectives.Count; i++)
            {
                SideObjectiveCredit existing = stats.SideObjectives[i];
                if (!string.Equals(existing.Source, source, System.StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(existing.Entry, entry, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                existing.Kinds.Add(progressionEvent.Kind);
                return;
            }

            stats.SideObjectives.Add(new SideObjectiveCredit(source, entry,
                PerformanceReportWording.DescribeSideObjective(source, progressionEvent.SourceLabel), progressionEvent.Kind));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RecordBlackoutBreakerRestored(int restoredCount, int totalCount)
        {
            // Intentionally empty; kept for existing callers.
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RecordDefuseCodeSubmitted(PlayerControllerB player, bool correct)
        {
            // Intentionally empty; kept for existing callers.
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RecordDefuseWireCut(PlayerControllerB player, bool accepted, int wireSlot)
        {
            // Intentionally empty; kept for existing callers.
        }

        /// <summary>
        /// Negative seconds add nothing. The payload note appears only once the total reaches 1 s
        /// on a completed Payload contract.
        /// </summary>
        internal static void RecordPayloadPilotSeconds(PlayerControllerB player, float seconds)
        {
            PlayerRoundStats stats = GetOrCreatePlayerStats(player);
            if (stats != null)
            {
                stats.PayloadPilotSeconds += Mathf.Max(0f, seconds);
            }
        }

        /// <summary>
        /// Only scrap with a positive value and a current holder counts.
        /// </summary>
        internal static void RecordScrapGrabbed(GrabbableObject item)
        {
            if (!IsValuableScrap(item) || item.playerHeldBy == null)
            {
                return;
            }

            PlayerRoundStats stats = GetOrCreatePlayerStats(item.playerHeldBy);
            if (stats == null)
            {
                return;
            }

            // Updated before the discovery check, so a later grab by another player moves delivery
            // credit without moving discovery credit.
            LastScrapHolderByObject[item] = stats.ClientId;
            if (FirstScrapDiscovererByObject.ContainsKey(item))
            {
                return;
            }

            FirstScrapDiscovererByObject[item] = stats.ClientId;
            stats.ScrapDiscoveredValue += Mathf.Max(0, item.scrapValue);
        }

        /// <summary>
        /// The last hitter wins; each hit overwrites the entry for that enemy.
        /// </summary>
        internal static void RecordEnemyHit(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy == null || player == null)
            {
                return;
            }

            PlayerRoundStats stats = GetOrCreatePlayerStats(player);
            if (stats == null)
            {
                return;
            }

            LastEnemyHitByClientId[enemy.GetInstanceID()] = stats.ClientId;
        }

        /// <summary>
        /// Returns ulong.MaxValue when the enemy is null or was never hit. The ulong overload of
        /// GetOrCreatePlayerStats treats that value as no player.
        /// </summary>
        internal static ulong ResolveEnemyKillerClientId(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return ulong.MaxValue;
            }

            return LastEnemyHitByClientId.TryGetValue(enemy.GetInstanceID(), out ulong clientId)
                ? clientId
                : ulong.MaxValue;
        }

        /// <summary>
        /// Counts each enemy instance once. Credit goes to its last recorded hitter, who has stats
        /// because RecordEnemyHit creates them; otherwise the kill is added to the snapshot total.
        /// </summary>
        internal static void NotifyEnemyKilled(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return;
            }

            int enemyId = enemy.GetInstanceID();
            if (!CountedKilledEnemies.Add(enemyId))
            {
                return;
            }

            if (LastEnemyHitByClientId.TryGetValue(enemyId, out ulong killerClientId)
                && PlayerStatsByClientId.TryGetValue(killerClientId, out PlayerRoundStats stats))
            {
                stats.MonstersKilled += 1;
            }
            else
            {
                _snapshotEnemyKills += 1;
            }
        }

        private static void UpdatePlayer(PlayerControllerB player, float deltaSeconds)
        {
            // Unused lobby seats get no stats entry, matching the end-of-round capture.
            if (player == null || (!player.isPlayerControlled && !player.isPlayerDead && !player.disconnectedMidGame))
            {
                return;
            }

            // Creates the entry on first sight, so seats that become active mid-round are picked
            // up.
            PlayerRoundStats stats = GetOrCreatePlayerStats(player);
            if (stats == null || player == null || player.transform == null)
            {
                return;
            }

            stats.Name = GetPlayerName(player);
            // Dead or uncontrolled players keep their accumulated stats but lose the distance
            // baseline.
            if (!player.isPlayerControlled || player.isPlayerDead)
            {
                stats.HasLastPosition = false;
                return;
            }

            if (player.isInsideFactory)
            {
                stats.TimeInsideFactorySeconds += deltaSeconds;
            }

            Vector3 currentPosition = player.transform.position;
            // These are written only on living frames, so after death they describe where the
            // player was last seen alive.
            stats.LastAliveInsideFactory = player.isInsideFactory;
            stats.LastKnownPosition = currentPosition;
            stats.HasLastKnownPosition = true;
            if (stats.HasLastPosition)
            {
                float movedDistance = Vector3.Distance(currentPosition, stats.LastPosition);
                // Moves of 0.02 m or less are ignored as jitter, and moves of 8 m or more in one
                // frame are not added. The baseline below still moves, so the next frame measures
                // from the new spot.
                if (movedDistance > 0.02f && movedDistance < 8f)
                {
                    stats.DistanceMovedMeters += movedDistance;
                    // Recomputed from the total rather than incremented, so fractions carry over
                    // between frames.
                    stats.StepsTaken = Mathf.FloorToInt(stats.DistanceMovedMeters / StepMeters);
                }
            }

            stats.LastPosition = currentPosition;
            stats.HasLastPosition = true;
        }

        /// <summary>
        /// Keyed by actualClientId. PlayerIndex comes from playerClientId and is capped at
        /// int.MaxValue, so the cast cannot overflow.
        /// </summary>
        private static PlayerRoundStats GetOrCreatePlayerStats(PlayerControllerB player)
        {
            if (player == null)
            {
                return null;
            }

            ulong clientId = player.actualClientId;
            if (!PlayerStatsByClientId.TryGetValue(clientId, out PlayerRoundStats stats))
            {
                stats = new PlayerRoundStats
                {
                    ClientId = clientId,
                    PlayerIndex = player.playerClientId <= int.MaxValue ? (int)player.playerClientId : int.MaxValue,
                    Name = GetPlayerName(player)
                };
                PlayerStatsByClientId[clientId] = stats;
            }

            return stats;
        }

        /// <summary>
        /// Looks up existing stats first, then scans the lobby for a script with that
        /// actualClientId. Unlike UpdatePlayer, this creates stats for any matching script without
        /// the controlled, dead or disconnected filter. It returns null for the sentinel or an
        /// unmatched id.
        /// </summary>
        private static PlayerRoundStats GetOrCreatePlayerStats(ulong clientId)
        {
            if (clientId == ulong.MaxValue)
            {
                return null;
            }

            if (PlayerStatsByClientId.TryGetValue(clientId, out PlayerRoundStats existing))
            {
                return existing;
            }

            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return null;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.actualClientId == clientId)
                {
                    return GetOrCreatePlayerStats(player);
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the same seat filter as UpdatePlayer and overwrites Died and Disconnected, so a
        /// repeated capture reflects the latest state.
        /// </summary>
        private static void CapturePlayerEndStates()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || (!player.isPlayerControlled && !player.isPlayerDead && !player.disconnectedMidGame))
                {
                    continue;
                }

                PlayerRoundStats stats = GetOrCreatePlayerStats(player);
                if (stats == null)
                {
                    continue;
                }

                stats.Name = GetPlayerName(player);
                stats.Died = player.isPlayerDead;
                stats.Disconnected = player.disconnectedMidGame;
                if (stats.Died)
                {
                    stats.HasDeathLocation = true;
                    // Counted as inside if the game still flags the player inside or they were
                    // last seen alive inside.
                    stats.DiedInsideFactory = player.isInsideFactory || stats.LastAliveInsideFactory;
                    stats.DeathEnemyName = ResolveLikelyDeathEnemyName(player, stats);
                }
            }
        }

        /// <summary>
        /// Falls back to one-based numbering when the username is blank, so playerClientId 0 gives
        /// "P1".
        /// </summary>
        private static string GetPlayerName(PlayerControllerB player)
        {
            if (player == null)
            {
                return "UNKNOWN";
            }

            if (!string.IsNullOrWhiteSpace(player.playerUsername))
            {
                return player.playerUsername.Trim();
            }

            return $"P{player.playerClientId + 1L}";
        }

        /// <summary>
        /// Only living, controlled players are sampled. When no enemy is in range, the previous
        /// threat is kept and left to age out.
        /// </summary>
        private static void UpdateNearbyThreats(PlayerControllerB[] players)
        {
            if (players == null)
            {
                return;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.transform == null)
                {
                    continue;
                }

                PlayerRoundStats stats = GetOrCreatePlayerStats(player);
                if (stats == null)
                {
                    continue;
                }

                if (TryFindClosestEnemyName(player.transform.position, ThreatAttributionDistance, out string enemyName))
                {
                    stats.LastThreatName = enemyName;
                    stats.LastThreatRealtime = Time.realtimeSinceStartup;
                }
            }
        }

        /// <summary>
        /// First looks for the nearest living enemy around the last living position at capture
        /// time. Failing that, it uses the sampled threat if it is at most 14 s old, otherwise an
        /// empty string, which renders as "cause unknown".
        /// </summary>
        private static string ResolveLikelyDeathEnemyName(PlayerControllerB player, PlayerRoundStats stats)
        {
            if (stats == null)
            {
                return string.Empty;
            }

            Vector3 referencePosition = stats.HasLastKnownPosition
                ? stats.LastKnownPosition
                : player != null && player.transform != null
                    ? player.transform.position
                    : Vector3.zero;

            // The current-enemy search runs only when a last living position was recorded.
            if (stats.HasLastKnownPosition && TryFindClosestEnemyName(referencePosition, ThreatAttributionDistance, out string currentEnemyName))
            {
                return currentEnemyName;
            }

            if (!string.IsNullOrWhiteSpace(stats.LastThreatName)
                && Time.realtimeSinceStartup - stats.LastThreatRealtime <= ThreatRememberSeconds)
            {
                return stats.LastThreatName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Linear scan of the round manager's spawned enemies, skipping null and dead ones. The
        /// search radius starts at max(1, maxDistance) and shrinks to each accepted distance, so
        /// enemies at 5 m and 12 m within 18 m yield the 5 m one; on an exact tie the later enemy
        /// wins.
        /// </summary>
        private static bool TryFindClosestEnemyName(Vector3 position, float maxDistance, out string enemyName)
        {
            enemyName = string.Empty;
            List<EnemyAI> spawnedEnemies = RoundManager.Instance?.SpawnedEnemies;
            if (spawnedEnemies == null || spawnedEnemies.Count == 0)
            {
                return false;
            }

            float best = Mathf.Max(1f, maxDistance);
            EnemyAI bestEnemy = null;
            for (int i = 0; i < spawnedEnemies.Count; i++)
            {
                EnemyAI enemy = spawnedEnemies[i];
                if (enemy == null || enemy.isEnemyDead || enemy.transform == null)
                {
                    continue;
                }

                float distance = Vector3.Distance(position, enemy.transform.position);
                if (distance > best)
                {
                    continue;
                }

                // Enemies without a resolvable display name are skipped and do not shrink the
                // radius.
                string candidateName = GetEnemyDisplayName(enemy);
                if (string.IsNullOrWhiteSpace(candidateName))
                {
                    continue;
                }

                best = distance;
                bestEnemy = enemy;
                enemyName = candidateName;
            }

            return bestEnemy != null;
        }

        /// <summary>
        /// Maps the enemy type's internal name through EnemyDisplayNames. It returns an empty
        /// string when the type or name is missing.
        /// </summary>
        private static string GetEnemyDisplayName(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return string.Empty;
            }

            if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
            {
                return EnemyDisplayNames.Resolve(enemy.enemyType.enemyName);
            }

            return string.Empty;
        }

        /// <summary>
        /// Lazy iterator, so the stats are read when the caller enumerates, not when this is
        /// called. It takes the first stats entry with a matching PlayerIndex in dictionary
        /// enumeration order and yields nothing if none matches.
        /// </summary>
        internal static IEnumerable<PerformanceReportNoteEntry> BuildXpNoteCandidates(int playerIndex)
        {
            PlayerRoundStats stats = null;
            foreach (PlayerRoundStats entry in PlayerStatsByClientId.Values)
            {
                if (entry.PlayerIndex == playerIndex)
                {
                    stats = entry;
                    break;
                }
            }

            if (stats == null)
            {
                yield break;
            }

            List<NoteCandidate> candidates = new List<NoteCandidate>();
            int order = 0;
            AddSurvivalNoteCandidate(candidates, stats, ref order);
            AddSubObjectiveNoteCandidates(candidates, stats, ref order);
            // The payload candidate is built as if a Payload contract completed, but only when XP
            // was recorded for its line key; it still needs at least 1 s of piloting.
            if (PerformanceReportXpAmounts.AmountFor(playerIndex, "payload.pilot") > 0)
            {
                AddPayloadNoteCandidate(candidates, stats, MoonContractType.Payload, true, ref order);
            }

            foreach (NoteCandidate candidate in candidates)
            {
                if (candidate.Category != NoteCategory.SubObjective
                    && candidate.Category != NoteCategory.ContractObjective
                    && candidate.Category != NoteCategory.Survival)
                {
                    continue;
                }

                // Strips the suffix AddNoteCandidate appended. This relies on FormatSuffix
                // returning the same text for the same amount, so the body comes back without its
                // XP tail.
                string noteText = candidate.Amount > 0
                    ? candidate.Text.Substring(0, candidate.Text.Length - PerformanceReportXpAmounts.FormatSuffix(candidate.Amount).Length)
                    : candidate.Text;
                // Survival entries get 900, entries with XP get 110 and the rest get 40.
                yield return new PerformanceReportNoteEntry(noteText, candidate.Amount,
                    candidate.Category == NoteCategory.Survival ? 900
                    : candidate.Amount > 0 ? 110 : 40);
            }
        }

        /// <summary>
        /// The order counter rises once per added candidate, so the call order here is the tiebreak
        /// between equal priorities.
        /// </summary>
        private static IReadOnlyList<NoteCandidate> BuildPlayerNoteCandidates(
            PlayerRoundStats stats,
            MoonContractType contract,
            bool completed,
            int casualties,
            int revisedQuota)
        {
            List<NoteCandidate> candidates = new List<NoteCandidate>();
            if (stats == null)
            {
                return candidates;
            }

            int order = 0;
            AddSurvivalNoteCandidate(candidates, stats, ref order);
            AddSubObjectiveNoteCandidates(candidates, stats, ref order);
            AddPayloadNoteCandidate(candidates, stats, contract, completed, ref order);
            AddScrapNoteCandidate(candidates, stats, ref order);
            AddCombatNoteCandidate(candidates, stats, ref order);
            AddContractPresenceNoteCandidate(candidates, stats, contract, completed, ref order);
            AddInteriorNoteCandidate(candidates, stats, ref order);
            AddMovementNoteCandidate(candidates, stats, ref order);
            AddExternalNoteCandidates(candidates, stats, ref order);
            return candidates;
        }

        /// <summary>
        /// Each contributed note's priority is clamped into 1..64, so 200 becomes 64 and 0 becomes
        /// 1. All of them share the EmployeeRecord category, so at most one is selected, and their
        /// XP is looked up under "employee.record".
        /// </summary>
        private static void AddExternalNoteCandidates(
            List<NoteCandidate> candidates,
            PlayerRoundStats stats,
            ref int order)
        {
            IReadOnlyList<PerformanceReportNoteContributions.Contribution> contributions =
                PerformanceReportNoteContributions.ForPlayer(stats.PlayerIndex);
            for (int i = 0; i < contributions.Count; i++)
            {
                AddNoteCandidate(candidates, NoteCategory.EmployeeRecord,
                    Mathf.Clamp(contributions[i].Priority, 1, MaximumExternalNotePriority),
                    ref order, stats.PlayerIndex, "employee.record", contributions[i].Text);
            }
        }

        /// <summary>
        /// Every credit that yields a wording line becomes a priority-92 SubObjective candidate.
        /// </summary>
        private static void AddSubObjectiveNoteCandidates(
            List<NoteCandidate> candidates,
            PlayerRoundStats stats,
            ref int order)
        {
            for (int i = 0; i < stats.SubObjectives.Count; i++)
            {
                SubObjectiveCredit credit = stats.SubObjectives[i];
                string subObjectiveLine = PerformanceReportWording.BuildActLine(
                    NoteBullet,
                    credit.LabelKind,
                    credit.AuditLever,
                    credit.Count,
                    credit.CountIsInLabel);
                if (string.IsNullOrWhiteSpace(subObjectiveLine))
                {
                    continue;
                }

                // XP is summed over every kind merged into the credit, not only the labelling
                // kind.
                int subObjectiveXp = 0;
                foreach (ContractProgressionEventKind kind in credit.Kinds)
                {
                    subObjectiveXp += PerformanceReportXpAmounts.AmountFor(stats.PlayerIndex,
                        PerformanceReportXpAmounts.SubObjective(kind.ToString()));
                }
                AddNoteCandidate(candidates, NoteCategory.SubObjective, 92, ref order, subObjectiveXp, subObjectiveLine);
            }

            if (stats.SideObjectives.Count == 0)
            {
                return;
            }

            // One set is passed to every side-credit call for this player and kept across the
            // loop.
            HashSet<ContractProgressionEventKind> renderedSideKinds = new HashSet<ContractProgressionEventKind>();
            for (int i = 0; i < stats.SideObjectives.Count; i++)
            {
                SideObjectiveCredit credit = stats.SideObjectives[i];
                int sideXp = PerformanceReportWording.TakeSideObjectiveXp(stats.PlayerIndex, credit.Kinds, renderedSideKinds);
                AddNoteCandidate(candidates, NoteCategory.SubObjective, 92, ref order, sideXp,
                    NoteBullet + " " + credit.Label);
            }
        }

        /// <summary>
        /// Death (120) outranks disconnection (118) in the same category, so a player who is both
        /// only shows the death note. Neither carries XP.
        /// </summary>
        private static void AddSurvivalNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats, ref int order)
        {
            if (stats.Died)
            {
                AddNoteCandidate(candidates, NoteCategory.Survival, 120, ref order, 0, BuildDeathFlavorLine(stats));
                return;
            }

            if (stats.Disconnected)
            {
                AddNoteCandidate(candidates, NoteCategory.Survival, 118, ref order, 0, NoteBullet + " Disconnected before extraction.");
            }
        }

        /// <summary>
        /// For example, a death inside with "Bracken" as the cause gives "&gt; Died to Bracken
        /// inside.", and with no cause "&gt; Died inside; cause unknown.".
        /// </summary>
        private static string BuildDeathFlavorLine(PlayerRoundStats stats)
        {
            string placeText = stats.HasDeathLocation
                ? (stats.DiedInsideFactory ? "inside" : "outside")
                : "on site";
            string cause = string.IsNullOrWhiteSpace(stats.DeathEnemyName)
                ? string.Empty
                : stats.DeathEnemyName.Trim();

            if (!string.IsNullOrWhiteSpace(cause))
            {
                return NoteBullet + " Died to " + cause + " " + placeText + ".";
            }

            return NoteBullet + " Died " + placeText + "; cause unknown.";
        }

        /// <summary>
        /// Added only for players with at least one credited kill.
        /// </summary>
        private static void AddCombatNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats, ref int order)
        {
            if (stats.MonstersKilled <= 0)
            {
                return;
            }

            AddNoteCandidate(candidates, NoteCategory.Combat, 84, ref order, stats.PlayerIndex, "combat.kills",
                NoteBullet + " " + PerformanceReportWording.FormatCount(stats.MonstersKilled, "hostile") + " killed.");
        }

        /// <summary>
        /// A delivery note replaces the discovery note. Found $206 with nothing delivered gives
        /// "&gt; $206 scrap found." at priority 96.
        /// </summary>
        private static void AddScrapNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats, ref int order)
        {
            if (stats.ScrapDeliveredValue > 0)
            {
                AddNoteCandidate(candidates, NoteCategory.ScrapContribution, 100, ref order, stats.PlayerIndex, "scrap.delivered",
                    NoteBullet + " $" + stats.ScrapDeliveredValue.ToString(CultureInfo.InvariantCulture) + " scrap delivered.");
                return;
            }

            if (stats.ScrapDiscoveredValue > 0)
            {
                AddNoteCandidate(candidates, NoteCategory.ScrapContribution, 96, ref order, stats.PlayerIndex, "scrap.discovered",
                    NoteBullet + " $" + stats.ScrapDiscoveredValue.ToString(CultureInfo.InvariantCulture) + " scrap found.");
            }
        }

        /// <summary>
        /// Needs a completed Payload contract and at least one second of piloting.
        /// </summary>
        private static void AddPayloadNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats,
            MoonContractType contract, bool completed, ref int order)
        {
            if (contract != MoonContractType.Payload || !completed || stats.PayloadPilotSeconds < 1f)
            {
                return;
            }

            AddNoteCandidate(candidates, NoteCategory.ContractObjective, 89, ref order, stats.PlayerIndex, "payload.pilot",
                PerformanceReportWording.BuildPayloadLine(NoteBullet, FormatDurationCompact(stats.PayloadPilotSeconds)));
        }

        /// <summary>
        /// Needs at least 20 s inside or 80 steps, and is skipped when the player has any
        /// sub-objective credit. Survey reports steps instead of time, and contract types not
        /// listed add nothing. It shares the Exposure category with the interior note and outranks
        /// it, so the interior note is shown only when this one is absent.
        /// </summary>
        private static void AddContractPresenceNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats,
            MoonContractType contract, bool completed, ref int order)
        {
            if (stats.TimeInsideFactorySeconds < 20f && stats.StepsTaken < 80)
            {
                return;
            }

            if (stats.SubObjectives.Count > 0)
            {
                return;
            }

            string durationText = FormatDurationCompact(stats.TimeInsideFactorySeconds);
            const string key = "presence.contract";
            switch (contract)
            {
                case MoonContractType.ShadowRaid:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 58, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " on Shadow Raid.");
                    break;
                case MoonContractType.BlackoutAudit:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 58, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " on Blackout Audit.");
                    break;
                case MoonContractType.Survey:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + PerformanceReportWording.FormatCount(stats.StepsTaken, "step") + " surveyed.");
                    break;
                case MoonContractType.Whistleblower:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " hunting the witness.");
                    break;
                case MoonContractType.ContainmentBreach:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " through the breach.");
                    break;
                case MoonContractType.PestControl:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " on Pest Control.");
                    break;
                case MoonContractType.WasteDisposal:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " hauling waste.");
                    break;
                case MoonContractType.Payload:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " escorting the payload.");
                    break;
                case MoonContractType.LguDataRetrieval:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " hunting the survey laptop.");
                    break;
                case MoonContractType.LguExtermination:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " working the bug nest.");
                    break;
                case MoonContractType.LguExtraction:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " searching for the scavenger.");
                    break;
                case MoonContractType.LguExorcism:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " gathering ritual items.");
                    break;
                case MoonContractType.LguDefusal:
                    AddNoteCandidate(candidates, NoteCategory.Exposure, 56, ref order, stats.PlayerIndex, key, NoteBullet + " " + durationText + " on the armed device.");
                    break;
            }
        }

        /// <summary>
        /// Added once a player has spent 30 s or more inside the factory.
        /// </summary>
        private static void AddInteriorNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats, ref int order)
        {
            if (stats.TimeInsideFactorySeconds < 30f)
            {
                return;
            }

            string durationText = FormatDurationCompact(stats.TimeInsideFactorySeconds);
            AddNoteCandidate(candidates, NoteCategory.Exposure, 44, ref order, stats.PlayerIndex, "presence.interior",
                NoteBullet + " " + durationText + " inside the facility.");
        }

        /// <summary>
        /// Threshold of 120 steps, which is about 91.2 m at 0.76 m per step.
        /// </summary>
        private static void AddMovementNoteCandidate(List<NoteCandidate> candidates, PlayerRoundStats stats, ref int order)
        {
            if (stats.StepsTaken < 120)
            {
                return;
            }

            AddNoteCandidate(candidates, NoteCategory.Activity, 32, ref order, stats.PlayerIndex, "movement.steps",
                NoteBullet + " " + PerformanceReportWording.FormatCount(stats.StepsTaken, "step") + " covered.");
        }

        /// <summary>
        /// Resolves the XP amount for this player and line key, then adds the note.
        /// </summary>
        private static void AddNoteCandidate(
            List<NoteCandidate> candidates,
            NoteCategory category,
            int priority,
            ref int order,
            int playerIndex,
            string lineKey,
            string text)
        {
            AddNoteCandidate(candidates, category, priority, ref order,
                PerformanceReportXpAmounts.AmountFor(playerIndex, lineKey), text);
        }

        /// <summary>
        /// Drops blank text. The XP suffix's words are reserved first, so with a two-word suffix
        /// the bulleted body is cut to ten words and the whole line stays at the twelve-word cap.
        /// </summary>
        private static void AddNoteCandidate(
            List<NoteCandidate> candidates,
            NoteCategory category,
            int priority,
            ref int order,
            int amount,
            string text)
        {
            if (candidates == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            string xpSuffix = amount > 0 ? PerformanceReportXpAmounts.FormatSuffix(amount) : string.Empty;
            int bodyWordLimit = NoteWordLimit - CountWords(xpSuffix);
            string normalized = EnforceNoteWordLimit(NormalizeNoteBullet(text), bodyWordLimit) + xpSuffix;
            // Order is only consumed when a candidate is actually added.
            candidates.Add(new NoteCandidate(category, priority, order++, normalized, amount));
        }

        // Display wording only. Every note is trimmed and given the single report bullet
        // token, replacing any leading '>', '*', '-' or bullet character. The bullet stays
        // inside the whitespace word-limit pass.
        private static string NormalizeNoteBullet(string text)
        {
            string normalized = (text ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return normalized;
            }

            // Only one leading marker is removed, so "> > x" becomes "> > x" and "- Found it"
            // becomes "> Found it".
            if (normalized.StartsWith(NoteBullet, System.StringComparison.Ordinal))
            {
                normalized = normalized.Substring(NoteBullet.Length);
            }
            else if (normalized[0] == '*'
                     || normalized[0] == '-'
                     || normalized[0] == '\u2022')
            {
                normalized = normalized.Substring(1);
            }

            normalized = normalized.TrimStart();
            // Text that was only a marker becomes empty.
            return normalized.Length == 0
                ? string.Empty
                : NoteBullet + " " + normalized;
        }

        /// <summary>
        /// The limit is raised to at least 1. Text within the limit is returned unchanged; longer
        /// text is logged as a warning and rebuilt from its first words joined by single spaces,
        /// losing the original spacing.
        /// </summary>
        private static string EnforceNoteWordLimit(string text, int limit = NoteWordLimit)
        {
            limit = Mathf.Max(1, limit);
            string[] words = text.Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length <= limit)
            {
                return text;
            }

            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ReportStats] Performance note exceeded {limit} words: '{text}'");
            return string.Join(" ", words.Take(limit));
        }

        /// <summary>
        /// Uses the same separators as the limit pass, so counts and cuts agree. Null or whitespace
        /// text counts as 0.
        /// </summary>
        private static int CountWords(string text)
        {
            return string.IsNullOrWhiteSpace(text)
                ? 0
                : text.Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Multiply-by-31 hash seeded with 17 that wraps on overflow. The result is never negative
        /// because int.MinValue maps to 0 and other values take their absolute value; null or empty
        /// input gives 17.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked
            {
                int hash = 17;
                if (!string.IsNullOrEmpty(value))
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        hash = (hash * 31) + value[i];
                    }
                }

                return hash == int.MinValue ? 0 : Mathf.Abs(hash);
            }
        }

        /// <summary>
        /// Rounds to the nearest second and clamps negatives to zero. For example, 157.4 gives "2m
        /// 37s", 59.6 gives "1m 00s" and 42 gives "42s".
        /// </summary>
        private static string FormatDurationCompact(float seconds)
        {
            seconds = Mathf.Max(0f, seconds);
            int totalSeconds = Mathf.RoundToInt(seconds);
            int minutes = totalSeconds / 60;
            int remainingSeconds = totalSeconds % 60;
            if (minutes <= 0)
            {
                return remainingSeconds.ToString(CultureInfo.InvariantCulture) + "s";
            }

            return minutes.ToString(CultureInfo.InvariantCulture) + "m " + remainingSeconds.ToString("00", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Totals are zeroed first so a repeated capture does not double them. Items in the ship
        /// room or elevator credit their last recorded holder at current value, and items never
        /// grabbed this round credit no one.
        /// </summary>
        private static void CaptureDeliveredScrapContributions()
        {
            foreach (PlayerRoundStats stats in PlayerStatsByClientId.Values)
            {
                stats.ScrapDeliveredValue = 0;
            }

            // Scans every loaded GrabbableObject, so the cost grows with the number of items in
            // the scene.
            GrabbableObject[] grabbables = Object.FindObjectsOfType<GrabbableObject>();
            for (int i = 0; i < grabbables.Length; i++)
            {
                GrabbableObject item = grabbables[i];
                if (!IsValuableScrap(item) || (!item.isInShipRoom && !item.isInElevator))
                {
                    continue;
                }

                if (LastScrapHolderByObject.TryGetValue(item, out ulong clientId)
                    && PlayerStatsByClientId.TryGetValue(clientId, out PlayerRoundStats stats))
                {
                    stats.ScrapDeliveredValue += Mathf.Max(0, item.scrapValue);
                }
            }
        }

        /// <summary>
        /// Valuable scrap means an item with properties, marked as scrap, and a positive value.
        /// </summary>
        private static bool IsValuableScrap(GrabbableObject item)
        {
            return item != null && item.itemProperties != null && item.itemProperties.isScrap && item.scrapValue > 0;
        }

        /// <summary>
        /// Read only by BuildNoteCatalogAudit. They are written without the bullet that rendered
        /// notes carry.
        /// </summary>
        private static readonly string[] NoteCatalogSamples =
        {
            "Disconnected before extraction.",
            "Died to Bracken inside.",
            "Died inside; cause unknown.",
            "Piloted the cart 2m 37s",
            "$206 scrap delivered.",
            "$206 scrap found.",
            "2 hostiles killed.",
            "2m 37s on Shadow Raid.",
            "2m 37s on Blackout Audit.",
            "540 steps surveyed.",
            "2m 37s hunting the witness.",
            "2m 37s through the breach.",
            "2m 37s on Pest Control.",
            "2m 37s hauling waste.",
            "2m 37s escorting the payload.",
            "2m 37s inside the facility.",
            "540 steps covered.",
            "Planted 3 survey beacons",
            "Cracked the container",
            "Survived wave 3",
            "Recovered the hard drive",
            "Fixed the incinerator x2",
            "Trapped 2 specimens",
            "Restored 2 breaker boxes",
            "Pulled the audit lever",
            "Crew placed 3 ritual items",
            "Completed the Grand Armory objective",
            "Completed the Crowd trial",
            "Searched the crashed ship"
        };
    }
}
