/*
 * Tracks extra loot copies for a mutable struct. Configure takes effect once, for a positive
 * total. It sets Remaining to the total minus one. CommitSpawn then moves one copy from Remaining
 * to Released, and Cancel drops whatever is left.
 */
namespace TelviVia.Contracts.ShadowRaid
{
    internal struct ShadowRaidLootCopies
    {
        internal bool Configured { get; private set; }
        internal int Remaining { get; private set; }
        internal int Released { get; private set; }

        internal void Configure(int totalCopies)
        {
            // Later calls, and calls with zero or a negative total, change nothing. So Configured
            // stays false until a positive total arrives.
            if (Configured || totalCopies <= 0)
            {
                return;
            }

            Configured = true;
            // Configure(3) leaves Remaining at 2, allowing two CommitSpawn calls. Configure(1)
            // leaves 0, so nothing is ever released.
            Remaining = totalCopies - 1;
        }

        internal void CommitSpawn()
        {
            if (Remaining <= 0)
            {
                return;
            }

            Remaining--;
            Released++;
        }

        internal void Cancel()
        {
            // Configured and Released are untouched, so a later Configure still returns early and
            // the released count is kept.
            Remaining = 0;
        }
    }
}
