/*
 * Holds one contract clause's progress: display text, a done/total count, failure, lethal and loss
 * flags, a kind and a stable key, with the counts normalized in the constructor.
 */
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    internal readonly struct MoonContractObjective
    {
        internal const string ReturnObjectiveKey = "contract.return";

        internal readonly string Text;
        internal readonly int Complete;
        internal readonly int Total;
        internal readonly bool Failed;
        internal readonly MoonContractObjectiveKind Kind;
        // Stable semantic key from the clause constructor; not parsed from display text.
        internal readonly string Key;
        internal readonly bool Lethal;
        internal readonly bool Lost;

        internal MoonContractObjective(
            string text,
            int complete,
            int total,
            bool failed = false,
            MoonContractObjectiveKind kind = MoonContractObjectiveKind.Action,
            string key = null,
            bool lethal = false,
            bool lost = false)
        {
            Text = text;
            // Example: complete 7 with total 5 becomes 5/5; total -3 becomes 0/0 whatever complete
            // was.
            Complete = Mathf.Clamp(complete, 0, Mathf.Max(total, 0));
            Total = Mathf.Max(total, 0);
            Failed = failed;
            Kind = kind;
            Key = key;
            Lethal = lethal;
            Lost = lost;
        }

        /// <summary>
        /// A zero total counts as complete unless the objective failed; failure always outweighs
        /// the counts.
        /// </summary>
        internal bool IsComplete { get { return !Failed && (Total <= 0 || Complete >= Total); } }

        internal bool IsFailed { get { return Failed; } }

        /// <summary>
        /// Key first, then Text, then empty, so an unkeyed objective is identified by its display
        /// text.
        /// </summary>
        internal string SignatureKey { get { return Key ?? Text ?? string.Empty; } }
    }
}
