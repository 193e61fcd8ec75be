/*
 * An immutable value describing one side objective: its identity (source, scope, entry), its
 * progress, and its completed, claimed and revealed flags. SameObjective compares identity only,
 * Equals compares every field, and WithRevealed returns a copy with only the revealed flag
 * changed.
 */
using System;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// One authoritative view of the card's single secondary objective.
    /// </summary>
    internal readonly struct SideObjectiveSnapshot : IEquatable<SideObjectiveSnapshot>
    {
        /// <summary>
        /// The default value bypasses the constructor, so its Scope and Entry are null rather than
        /// empty, and HasObjective is false for it.
        /// </summary>
        internal static readonly SideObjectiveSnapshot None = default;

        internal SideObjectiveSnapshot(
            SideObjectiveSource source,
            string scope,
            string entry,
            int count,
            int required,
            bool completed,
            bool rewardClaimed,
            bool revealed)
        {
            Source = source;
            // A null scope or entry is stored as empty, so null and empty name the same objective.
            Scope = scope ?? string.Empty;
            Entry = entry ?? string.Empty;
            Count = count;
            Required = required;
            Completed = completed;
            RewardClaimed = rewardClaimed;
            Revealed = revealed;
        }

        internal SideObjectiveSource Source { get; }
        internal string Scope { get; }
        internal string Entry { get; }
        internal int Count { get; }
        internal int Required { get; }
        internal bool Completed { get; }
        internal bool RewardClaimed { get; }
        internal bool Revealed { get; }

        internal bool HasObjective
        {
            // An objective needs both a source other than None and a non-empty entry; an empty
            // scope is allowed.
            get { return Source != SideObjectiveSource.None && !string.IsNullOrEmpty(Entry); }
        }

        /// <summary>
        /// Identity only. A trial keeps revealing the same station while its progress changes,
        /// so progress is deliberately excluded.
        /// </summary>
        internal bool SameObjective(in SideObjectiveSnapshot other)
        {
            // The ?? guards cover the default value, whose strings are null.
            return Source == other.Source
                && string.Equals(Scope ?? string.Empty, other.Scope ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(Entry ?? string.Empty, other.Entry ?? string.Empty, StringComparison.Ordinal);
        }

        internal SideObjectiveSnapshot WithRevealed(bool revealed)
        {
            return new SideObjectiveSnapshot(
                Source, Scope, Entry, Count, Required, Completed, RewardClaimed, revealed);
        }

        public bool Equals(SideObjectiveSnapshot other)
        {
            return SameObjective(other)
                && Count == other.Count
                && Required == other.Required
                && Completed == other.Completed
                && RewardClaimed == other.RewardClaimed
                && Revealed == other.Revealed;
        }

        public override bool Equals(object obj)
        {
            return obj is SideObjectiveSnapshot other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Uses only fields that Equals also compares, so equal snapshots hash alike.
            return StringComparer.Ordinal.GetHashCode(Entry ?? string.Empty)
                ^ Count * 397 ^ (int)Source;
        }
    }
}
