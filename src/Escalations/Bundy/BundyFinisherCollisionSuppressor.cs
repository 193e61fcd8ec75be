/*
 * Temporarily makes a Bundy enemy's solid colliders ignore a victim player's solid colliders, then
 * puts every pair's ignore flag back to what it was before. Suppress snapshots the prior flag of
 * each collider pair into a flat array before forcing the ignore, and stores the record in the
 * static Suppressed dictionary keyed by the two instance ids. Restore, RestoreAllForBundy,
 * RestoreAllForBundyId and StopAll remove records and hand them to RestorePair, which replays the
 * saved flags. A repeated Suppress for a recorded pair keeps its first snapshot, so the baseline
 * survives overlapping finishers until that record is restored.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy;

// Purely local Unity physics ignores. No RPCs or movement ownership: each ignore is restored exactly
// to its prior flag, and a reference-safe ledger preserves that baseline across overlapping finishers.
internal static class BundyFinisherCollisionSuppressor
{
    /// <summary>
    /// Identity of one bundy/victim record, built from the two Unity instance ids; for ids 3 and 5
    /// the hash is (3*397)^5 = 1191^5 = 1186.
    /// </summary>
    private readonly struct PairKey : IEquatable<PairKey>
    {
        internal readonly int BundyId;
        private readonly int _victimId;

        internal PairKey(int bundyId, int victimId)
        {
            BundyId = bundyId;
            _victimId = victimId;
        }

        public bool Equals(PairKey other)
        {
            return BundyId == other.BundyId && _victimId == other._victimId;
        }

        public override bool Equals(object obj)
        {
            return obj is PairKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (BundyId * 397) ^ _victimId;
        }
    }

    /// <summary>
    /// Keeps the exact collider arrays seen at suppress time so restore touches the same colliders;
    /// PriorIgnore is flat, indexed b * VictimColliders.Length + v.
    /// </summary>
    private sealed class SuppressedPair
    {
        internal readonly EnemyAI Bundy;
        internal readonly PlayerControllerB Victim;
        internal readonly Collider[] BundyColliders;
        internal readonly Collider[] VictimColliders;
        internal readonly bool[] PriorIgnore;

        internal SuppressedPair(
            EnemyAI bundy,
            PlayerControllerB victim,
            Collider[] bundyColliders,
            Collider[] victimColliders,
            bool[] priorIgnore)
        {
            Bundy = bundy;
            Victim = victim;
            BundyColliders = bundyColliders;
            VictimColliders = victimColliders;
            PriorIgnore = priorIgnore;
        }
    }

    private static readonly Dictionary<PairKey, SuppressedPair> Suppressed = new();
    /// <summary>
    /// Shared buffer for the bulk restore methods, cleared before and after each use.
    /// </summary>
    private static readonly List<PairKey> ScratchKeys = new();

    internal static bool Suppress(EnemyAI bundy, PlayerControllerB victim, string reason)
    {
        if (bundy == null || victim == null)
        {
            return false;
        }

        PairKey key = new PairKey(bundy.GetInstanceID(), victim.GetInstanceID());
        // A second Suppress for the same pair changes nothing and reports success, because a fresh
        // snapshot would read the already-forced true flags as the baseline.
        if (Suppressed.ContainsKey(key))
        {
            return true;
        }

        Collider[] bundyColliders = CollectColliders(bundy.transform);
        Collider[] victimColliders = CollectColliders(victim.transform);
        // If either side has no solid collider (or a child died), do NOT record a empty/partial pair.
        // Restoring an empty record would be a no-op while we falsely report "suppressed".
        if (bundyColliders.Length == 0 || victimColliders.Length == 0)
        {
            LogInfo(
                "Finisher collision suppression skipped for " + PlayerLabel(victim) + "; " +
                string.Format(
                    "bundyColliders={0}, victimColliders={1}, reason={2}.",
                    bundyColliders.Length,
                    victimColliders.Length,
                    reason));
            return false;
        }

        // Flat snapshot: with 2 bundy and 3 victim colliders there are 6 slots, and bundy 1 with
        // victim 2 uses slot 1*3+2 = 5.
        bool[] prior = new bool[bundyColliders.Length * victimColliders.Length];
        int appliedPairs = 0;
        for (int b = 0; b < bundyColliders.Length; b++)
        {
            Collider bundyCollider = bundyColliders[b];
            // A collider destroyed since collection compares equal to null; its slots stay false
            // and it is not counted.
            if (bundyCollider == null)
            {
                continue;
            }

            for (int v = 0; v < victimColliders.Length; v++)
            {
                Collider victimCollider = victimColliders[v];
                if (victimCollider == null)
                {
                    continue;
                }

                try
                {
                    // The current flag is read before it is forced, so restore returns each pair
                    // to its earlier state rather than simply to false.
                    prior[b * victimColliders.Length + v] = Physics.GetIgnoreCollision(bundyCollider, victimCollider);
                    Physics.IgnoreCollision(bundyCollider, victimCollider, true);
                    appliedPairs++;
                }
                catch (Exception e)
                {
                    // A failing pair is logged and skipped; its slot keeps false and appliedPairs
                    // does not count it.
                    LogWarning(
                        "Finisher collision suppression pair failed (" +
                        bundyCollider.name + " <-> " + victimCollider.name + "): " +
                        e.GetType().Name + ": " + e.Message);
                }
            }
        }

        // The record is stored before appliedPairs is checked, so a call that returns false can
        // still leave an entry for Restore or StopAll to clear.
        Suppressed[key] = new SuppressedPair(bundy, victim, bundyColliders, victimColliders, prior);
        LogInfo(
            string.Format("Finisher collision suppressed for {0}; pairs={1}, ", PlayerLabel(victim), appliedPairs) +
            string.Format(
                "bundyColliders={0}, victimColliders={1}, reason={2}.",
                bundyColliders.Length,
                victimColliders.Length,
                reason));
        return appliedPairs > 0;
    }

    internal static bool Restore(EnemyAI bundy, PlayerControllerB victim, string reason)
    {
        if (bundy is null || victim is null)
        {
            return false;
        }

        PairKey key = new PairKey(bundy.GetInstanceID(), victim.GetInstanceID());
        if (!Suppressed.TryGetValue(key, out SuppressedPair pair))
        {
            return false;
        }

        // The entry is removed before replaying, so a later Suppress for the same pair takes a new
        // snapshot.
        Suppressed.Remove(key);
        RestorePair(pair, reason);
        return true;
    }

    internal static void RestoreAllForBundy(EnemyAI bundy, string reason)
    {
        if (bundy is null)
        {
            return;
        }

        RestoreAllForBundyId(bundy.GetInstanceID(), reason);
    }

    /// <summary>Restores ignores for one Bundy id.</summary>
    internal static void RestoreAllForBundyId(int bundyId, string reason)
    {
        if (Suppressed.Count == 0)
        {
            return;
        }

        // Matching keys are copied out first because removing from a Dictionary while enumerating
        // it throws.
        ScratchKeys.Clear();
        foreach (KeyValuePair<PairKey, SuppressedPair> kv in Suppressed)
        {
            if (kv.Key.BundyId == bundyId)
            {
                ScratchKeys.Add(kv.Key);
            }
        }

        for (int i = 0; i < ScratchKeys.Count; i++)
        {
            // TryGetValue re-checks each key before removing and restoring it.
            if (Suppressed.TryGetValue(ScratchKeys[i], out SuppressedPair pair))
            {
                Suppressed.Remove(ScratchKeys[i]);
                RestorePair(pair, reason);
            }
        }

        ScratchKeys.Clear();
    }

    internal static void StopAll(string reason)
    {
        if (Suppressed.Count == 0)
        {
            return;
        }

        ScratchKeys.Clear();
        // Every key is copied before any record is replayed; the dictionary is emptied in one step
        // afterwards.
        foreach (KeyValuePair<PairKey, SuppressedPair> kv in Suppressed)
        {
            ScratchKeys.Add(kv.Key);
        }

        for (int i = 0; i < ScratchKeys.Count; i++)
        {
            if (Suppressed.TryGetValue(ScratchKeys[i], out SuppressedPair pair))
            {
                RestorePair(pair, reason);
            }
        }

        Suppressed.Clear();
        ScratchKeys.Clear();
    }

    /// <summary>Exercises the registry's generic collection types once, outside of a finisher.</summary>
    internal static void WarmRegistryGenerics()
    {
        // Works only on local collections, so the shared Suppressed and ScratchKeys are not
        // touched; a null record value is enough here.
        Dictionary<PairKey, SuppressedPair> warm = new();
        List<PairKey> warmKeys = new();
        PairKey k = new PairKey(0, 0);
        warm[k] = null;
        if (warm.ContainsKey(k))
        {
            foreach (KeyValuePair<PairKey, SuppressedPair> kv in warm)
            {
                warmKeys.Add(kv.Key);
            }
        }

        for (int i = 0; i < warmKeys.Count; i++)
        {
            if (warm.TryGetValue(warmKeys[i], out SuppressedPair sp))
            {
                warm.Remove(warmKeys[i]);
            }
        }

        warm.Clear();
        warmKeys.Clear();
    }

    private static void RestorePair(SuppressedPair pair, string reason)
    {
        int restoredPairs = 0;

        for (int b = 0; b < pair.BundyColliders.Length; b++)
        {
            Collider bundyCollider = pair.BundyColliders[b];
            if (bundyCollider == null)
            {
                continue;
            }

            for (int v = 0; v < pair.VictimColliders.Length; v++)
            {
                Collider victimCollider = pair.VictimColliders[v];
                if (victimCollider == null)
                {
                    continue;
                }

                try
                {
                    int index = b * pair.VictimColliders.Length + v;
                    // Falls back to false (collide again) when the snapshot is missing or shorter
                    // than the collider grid.
                    bool restoreTo = pair.PriorIgnore != null && index < pair.PriorIgnore.Length &&
                                     pair.PriorIgnore[index];
                    Physics.IgnoreCollision(bundyCollider, victimCollider, restoreTo);
                    restoredPairs++;
                }
                catch (Exception e)
                {
                    LogWarning(
                        "Finisher collision restore pair failed (" +
                        bundyCollider.name + " <-> " + victimCollider.name + "): " +
                        e.GetType().Name + ": " + e.Message);
                }
            }
        }

        LogInfo(
            string.Format("Finisher collision restored for {0}; pairs={1}, reason={2}.",
                PlayerLabel(pair.Victim),
                restoredPairs,
                reason));
    }

    private static Collider[] CollectColliders(Transform root)
    {
        if (root == null)
        {
            return Array.Empty<Collider>();
        }

        // Inactive children are included; trigger colliders are dropped, so only solid colliders
        // enter the grid.
        Collider[] all = root.GetComponentsInChildren<Collider>(true);
        List<Collider> solid = new List<Collider>(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            Collider collider = all[i];
            if (collider == null || collider.isTrigger)
            {
                continue;
            }

            solid.Add(collider);
        }

        return solid.ToArray();
    }

    private static string PlayerLabel(PlayerControllerB player)
    {
        return player == null ? "<null>" : player.playerUsername + " (clientId=" + player.actualClientId + ")";
    }

    private static void LogInfo(string message)
    {
        BundyPlugin.Log?.LogInfo("[Bundy] " + message);
    }

    private static void LogWarning(string message)
    {
        BundyPlugin.Log?.LogWarning("[Bundy] " + message);
    }
}
