/*
 * Holds one contract progression record: its event ID and kind, the player, contract details, a
 * count, a seconds value, and success and crew-wide flags.
 */
namespace TelviVia.Contracts._Shared
{
    public sealed class ContractProgressionEvent
    {
        /// <summary>
        /// The setters are internal, so code outside this assembly can read an event but cannot
        /// fill in or change one.
        /// </summary>
        public int SchemaVersion { get; internal set; }
        public string EventId { get; internal set; }
        public ContractProgressionEventKind Kind { get; internal set; }
        public ulong PlayerClientId { get; internal set; }
        public string ContractId { get; internal set; }
        public string ContractType { get; internal set; }
        public string SourceLabel { get; internal set; }
        public string RiskLevel { get; internal set; }
        public int Count { get; internal set; }
        public float Seconds { get; internal set; }
        public bool ContractSucceeded { get; internal set; }
        public bool CrewWide { get; internal set; }
    }
}
