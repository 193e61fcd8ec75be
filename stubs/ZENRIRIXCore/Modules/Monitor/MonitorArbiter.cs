// Stands in for the ZENRIRIXCore shared library: the ship monitor arbiter, which surface is leased to which owner at which priority.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Monitor
{
    /// <summary>Lease priorities in rising order.</summary>
    public enum MonitorPriority
    {
        AmbientBackdrop = 0,
        Standard = 1,
        TransitionReward = 2,
        Ceremony = 3,
    }

    public sealed class MonitorLease
    {
        public MonitorLease(string surface, string ownerId, MonitorPriority priority)
        {
            Surface = surface ?? string.Empty;
            OwnerId = ownerId ?? string.Empty;
            Priority = priority;
        }

        public string Surface { get; }

        public string OwnerId { get; }

        public MonitorPriority Priority { get; }
    }

    public static class MonitorSurfaces
    {
        public const string MainMonitor = "main";
        public const string ProfitQuotaMonitor = "profit-quota";
        public const string DeadlineMonitor = "deadline";

        public static readonly IReadOnlyList<string> All = new[] { MainMonitor, ProfitQuotaMonitor, DeadlineMonitor };
    }

    public static class MonitorArbiter
    {
        private static readonly Dictionary<string, MonitorLease> Owners = new Dictionary<string, MonitorLease>(StringComparer.Ordinal);

        public static bool TryGetOwner(string surface, out MonitorLease owner)
        {
            owner = null;
            return surface != null && Owners.TryGetValue(surface, out owner) && owner != null;
        }

        /// <summary>Whether any surface is leased at the given priority or higher.</summary>
        public static bool IsAnyHeldAtOrAbove(MonitorPriority priority)
        {
            foreach (MonitorLease lease in Owners.Values)
            {
                if (lease != null && lease.Priority >= priority) return true;
            }
            return false;
        }
    }
}
