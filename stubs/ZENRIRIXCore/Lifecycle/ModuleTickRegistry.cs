// Stands in for the ZENRIRIXCore shared library: the module tick and teardown registry the host drives.
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ZENRIRIXCore.Lifecycle
{
    /// <summary>
    /// Ticks run every host frame and teardowns run once at shutdown, each in order of their order
    /// number and then of registration. A throwing entry is logged and the rest still run.
    /// </summary>
    public static class ModuleTickRegistry
    {
        private sealed class Entry
        {
            internal string OwnerId;
            internal int Order;
            internal string Label;
            internal Action Action;
            internal bool Faulted;
        }

        private static readonly List<Entry> Ticks = new List<Entry>();
        private static readonly List<Entry> Teardowns = new List<Entry>();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ZENRIRIXCore.Ticks");

        public static void RegisterTick(string ownerId, int order, string label, Action tick)
        {
            Insert(Ticks, ownerId, order, label, tick);
        }

        public static void RegisterTeardown(string ownerId, int order, string label, Action teardown)
        {
            Insert(Teardowns, ownerId, order, label, teardown);
        }

        /// <summary>
        /// Runs every registered tick once, in order; the host calls it once per frame with the
        /// frame number, which names the frame in the log when a tick throws.
        /// </summary>
        public static void Tick(int frame)
        {
            Entry[] snapshot = Ticks.ToArray();
            foreach (Entry entry in snapshot)
            {
                try
                {
                    entry.Action();
                }
                catch (Exception ex)
                {
                    // Logged once per tick so a tick that keeps throwing does not flood the log.
                    if (!entry.Faulted)
                    {
                        entry.Faulted = true;
                        Log.LogError("Tick '" + entry.Label + "' of " + entry.OwnerId + " threw at frame " + frame + ": " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs and removes the teardowns of the given owners, and removes their ticks, so a
        /// teardown runs at most once.
        /// </summary>
        public static void RunTeardown(string[] ownerIds)
        {
            var owners = new HashSet<string>(ownerIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            Ticks.RemoveAll(entry => owners.Contains(entry.OwnerId));
            List<Entry> due = Teardowns.FindAll(entry => owners.Contains(entry.OwnerId));
            Teardowns.RemoveAll(entry => owners.Contains(entry.OwnerId));
            foreach (Entry entry in due)
            {
                try
                {
                    entry.Action();
                }
                catch (Exception ex)
                {
                    Log.LogError("Teardown '" + entry.Label + "' of " + entry.OwnerId + " threw: " + ex);
                }
            }
        }

        private static void Insert(List<Entry> list, string ownerId, int order, string label, Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var entry = new Entry
            {
                OwnerId = ownerId ?? string.Empty,
                Order = order,
                Label = label ?? string.Empty,
                Action = action,
            };
            // After every entry of the same or a lower order, so equal orders keep registration order.
            int index = list.Count;
            while (index > 0 && list[index - 1].Order > order) index--;
            list.Insert(index, entry);
        }
    }
}
