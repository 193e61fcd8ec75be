using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Contracts.PestControl
{
    internal static class PestControlZapTimeline
    {
        /// <summary>
        /// The whole electrocution hold: beams, flashing and ash all run against this length, and
        /// the ledger schedules removal this long after the zap begins.
        /// </summary>
        internal const float ZapDurationSeconds = 2.4f;

        // A killed body stays where it fell for this long before it is despawned.
        internal const float KillDespawnGraceSeconds = 2f;

        /// <summary>
        /// The first stroke burns this long; the later two only flicker for SurgeFlickerSeconds.
        /// </summary>
        internal const float SurgeSeconds = 0.15f;
        internal const float SurgeFlickerSeconds = 0.06f;
        /// <summary>
        /// Share of the hold at which the middle stroke fires; with a 2.4 s hold that is 0.96 s,
        /// before the scale-out at 1.6 s.
        /// </summary>
        internal const float SurgeFraction = 0.4f;

        // Strokes per hold: at its start, at `SurgeFraction` of it, and when
        // the scale-out begins.
        internal const int SurgesPerZap = 3;

        /// <summary>
        /// Flash cycles per second; each cycle is a white phase and a black phase, so 6 phases per
        /// second.
        /// </summary>
        internal const float ElectrocuteFlashHz = 3f;
        /// <summary>
        /// Written as a float division so it is two thirds rather than the integer 2 / 3, which
        /// would be zero and start the scale-out at once.
        /// </summary>
        internal const float ScaleOutStartFraction = (float)2 / 3;
        /// <summary>
        /// Kept above zero so the beams never collapse to a zero scale; ScaleFactor lands here both
        /// at the end of its curve and after the hold.
        /// </summary>
        internal const float MinScale = 0.001f; // tiny but never zero
        internal const int BeamsPerZap = 4;

        // Each beam's jagged bolt is recut at this cadence.
        internal const float JitterIntervalSeconds = 0.05f;

        /// <summary>
        /// Particles released at once when the scale-out starts, before the steady rate takes over.
        /// </summary>
        internal const int AshBurstCount = 18;
        internal const float AshRatePerSecond = 45f;
        /// <summary>
        /// Share of the enemy's footprint the ash pile covers; a 1.5 m footprint gives 1.2 m, then
        /// clamped to the min and max below.
        /// </summary>
        internal const float AshPileFootprintFraction = 0.8f;
        internal const float AshPileMinDiameter = 0.35f;
        internal const float AshPileMaxDiameter = 1.6f;
        internal const float AshFallMaxWidth = 2f;

        /// <summary>
        /// A negative duration is treated as zero so the start is never negative; 2.4 s gives 1.6
        /// s.
        /// </summary>
        internal static float ScaleOutStart(float duration) => Math.Max(0f, duration) * ScaleOutStartFraction;

        internal static bool BeamsVisible(float t, float duration)
        {
            // Half-open: visible at t == 0 and gone exactly at duration, so a zero-length hold
            // never shows beams.
            return t >= 0f && t < duration;
        }

        // The beams' local scale factor at moment `t` of a `duration` hold:
        // full size until the scale-out starts in the final third, then a
        // smoothstep down to `MinScale`, which is also held once the hold is over.
        internal static float ScaleFactor(float t, float duration)
        {
            // Checked first so a zero duration returns MinScale instead of dividing by zero below.
            if (t >= duration)
            {
                return MinScale;
            }
            float start = ScaleOutStart(duration);
            if (t < start)
            {
                return 1f;
            }
            // The checks above guarantee duration > start here, so the divisor is positive and
            // normalized runs 0..1.
            float normalized = (t - start) / (duration - start);
            normalized = normalized * normalized * (3f - 2f * normalized);
            // Scales by 0.999 so the end of the curve is exactly MinScale rather than zero.
            return 1f - 0.999f * normalized;
        }

        // How many ash particles have been emitted by moment `t`: a burst at
        // the scale-out start, then a steady rate until the hold ends.
        internal static int AshEmittedBy(float t, float duration)
        {
            float start = ScaleOutStart(duration);
            // A non-positive duration would put start at zero and emit the burst at once, so it
            // counts as no ash.
            if (t < start || duration <= 0f)
            {
                return 0;
            }
            // Clamped to the hold's end so the count stops growing afterwards; with 2.4 s, t = 2.0
            // gives 18 + (int)(0.4 * 45) = 36.
            float active = Math.Min(t, duration) - start;
            return AshBurstCount + (int)(active * AshRatePerSecond);
        }

        // Whole flash phases inside a `duration` hold, two per flash period.
        internal static int FlashPhaseCount(float duration)
        {
            // At least one phase so FlashPhase's clamp never goes negative; 2.4 s at 3 Hz gives 14
            // phases.
            return Math.Max(1, (int)Math.Floor(Math.Max(0f, duration) * ElectrocuteFlashHz * 2f));
        }

        internal static int FlashPhase(float t, float duration)
        {
            // Twice the flash rate because each period holds a white and a black phase; t = 0.5
            // gives phase 3.
            int onColors = t <= 0f ? 0 : (int)Math.Floor(t * ElectrocuteFlashHz * 2f);
            // Past the hold the phase stays on the last one rather than running on.
            return Math.Min(onColors, FlashPhaseCount(duration) - 1);
        }

        // Even phases are white, odd phases black.
        internal static bool IsFlashWhite(float t, float duration)
        {
            return (FlashPhase(t, duration) % 2) == 0;
        }

        // The ash pile's ground diameter: a share of the enemy's footprint,
        // clamped; a non-positive footprint falls through to the floor.
        internal static float AshPileDiameter(float footprintMeters)
        {
            // Written as a negated comparison so NaN also falls to the minimum.
            if (!(footprintMeters > 0f))
            {
                return AshPileMinDiameter;
            }
            return Math.Min(AshPileMaxDiameter, Math.Max(AshPileMinDiameter, footprintMeters * AshPileFootprintFraction));
        }

        // How much of the pile has built by moment `t` of a `duration` hold:
        // empty until the scale-out starts, then a smoothstep to full.
        internal static float AshPileGrowth(float t, float duration)
        {
            // Checked first so a zero duration yields a full pile instead of dividing by zero.
            if (t >= duration)
            {
                return 1f;
            }
            float start = ScaleOutStart(duration);
            if (t < start)
            {
                return 0f;
            }
            float normalized = (t - start) / (duration - start);
            return normalized * normalized * (3f - 2f * normalized);
        }

        // When surge `index` fires on a `duration` hold.
        internal static float SurgeOnset(int index, float duration)
        {
            switch (index)
            {
                case 0:
                    return 0f;
                case 1:
                    return Math.Max(0f, duration) * SurgeFraction;
                default:
                    // Every index from 2 up maps to the scale-out start, so SurgesPerZap above 3
                    // would stack strokes at the same moment.
                    return ScaleOutStart(duration);
            }
        }

        // How many strokes have fired by moment `t` of a `duration` hold
        // (time since the beams appeared): none before the start, every
        // stroke at or past the end.
        internal static int SurgesBy(float t, float duration)
        {
            if (!BeamsVisible(t, duration))
            {
                // Outside the visible window: before the start nothing has fired, at or past the
                // end every stroke counts.
                return t >= duration ? SurgesPerZap : 0;
            }
            int fired = 0;
            for (int i = 0; i < SurgesPerZap; i++)
            {
                if (t >= SurgeOnset(i, duration))
                {
                    fired++;
                }
            }
            return fired;
        }

        // Whether a stroke is mid-burst at moment `t`: the first stroke lasts
        // `SurgeSeconds`, the later ones `SurgeFlickerSeconds`.
        internal static bool IsSurging(float t, float duration)
        {
            if (!BeamsVisible(t, duration))
            {
                return false;
            }
            for (int i = 0; i < SurgesPerZap; i++)
            {
                float onset = SurgeOnset(i, duration);
                // Windows are half-open; a stroke is off exactly at onset + length.
                float length = i == 0 ? SurgeSeconds : SurgeFlickerSeconds;
                if (t >= onset && t < onset + length)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // The enemy's own renderers (mesh and skin, active, enabled, not on the
    // skipped layer) recorded with their original materials at `Begin`,
    // switched between the white and black materials by `Apply`, and
    // restored by `Restore`, which also drops the recording.
    internal sealed class PestControlZapFlash
    {
        /// <summary>
        /// Parallel to _originals: index i holds renderer i's materials from Begin.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>(8);
        private readonly List<Material[]> _originals = new List<Material[]>(8);
        private Material _white;
        private Material _black;
        /// <summary>
        /// Last colour written: 0 white, 1 black, -1 none since Begin or Restore, so the first
        /// Apply always writes.
        /// </summary>
        private int _shown = -1;

        internal int RendererCount => _renderers.Count;

        // Shared material arrays per slot count, one cache per colour.
        private static readonly Dictionary<int, Material[]> WhiteSets = new Dictionary<int, Material[]>(4);
        private static readonly Dictionary<int, Material[]> BlackSets = new Dictionary<int, Material[]>(4);

        internal void Begin(Transform body, Material white, Material black, List<Renderer> scratch, int skipLayer)
        {
            // Any earlier recording is put back first so original materials are never lost to a
            // second Begin.
            Restore();
            if (body == null || white == null || black == null)
            {
                return;
            }
            _white = white;
            _black = black;
            scratch.Clear();
            // Includes inactive children; the loop then drops disabled or inactive ones itself.
            body.GetComponentsInChildren(true, scratch);
            for (int i = 0; i < scratch.Count; i++)
            {
                Renderer renderer = scratch[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
                {
                    continue;
                }
                if (skipLayer >= 0 && renderer.gameObject.layer == skipLayer)
                {
                    continue;
                }
                // The array kept here is what Restore writes back, so it must be captured before
                // any Apply.
                Material[] live = renderer.sharedMaterials;
                if (live == null || live.Length == 0)
                {
                    continue;
                }
                _renderers.Add(renderer);
                _originals.Add(live);
            }
            scratch.Clear();
        }

        // The renderers are only rewritten when the shown colour changes.
        internal void Apply(bool white)
        {
            int target = white ? 0 : 1;
            if (target == _shown || _renderers.Count == 0)
            {
                return;
            }
            _shown = target;
            Material material = white ? _white : _black;
            Dictionary<int, Material[]> sets = white ? WhiteSets : BlackSets;
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer != null)
                {
                    // Every slot gets the flash material; the slot count matches the original so
                    // the renderer's submeshes stay covered.
                    renderer.sharedMaterials = SetOf(sets, material, _originals[i].Length);
                }
            }
        }

        internal void Restore()
        {
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer != null)
                {
                    // A renderer destroyed meanwhile is skipped, yet its entry is still cleared
                    // below.
                    renderer.sharedMaterials = _originals[i];
                }
            }
            _renderers.Clear();
            _originals.Clear();
            _white = null;
            _black = null;
            _shown = -1;
        }

        // A slot-length array whose every slot is `material` (cached per
        // length).
        private static Material[] SetOf(Dictionary<int, Material[]> sets, Material material, int count)
        {
            // A cached array is only reused when it already holds this material; another material
            // rebuilds and replaces the cache for that length.
            if (sets.TryGetValue(count, out Material[] set) && set[0] == material)
            {
                return set;
            }
            set = new Material[count];
            for (int i = 0; i < count; i++)
            {
                set[i] = material;
            }
            sets[count] = set;
            return set;
        }
    }

    /// <summary>
    /// One resolved step for a zapped enemy: which enemy, what to do now, and how its removal was
    /// chosen.
    /// </summary>
    internal readonly struct PestControlZapDue<TEnemy>
        where TEnemy : class
    {
        internal PestControlZapDue(TEnemy enemy, PestControlZapAction action, PestControlZapRemoval removal)
        {
            Enemy = enemy;
            Action = action;
            Removal = removal;
        }

        internal TEnemy Enemy { get; }
        internal PestControlZapAction Action { get; }
        internal PestControlZapRemoval Removal { get; }
    }

    internal sealed class PestControlZapLedger<TEnemy>
        where TEnemy : class
    {
        private readonly List<Entry> _entries = new List<Entry>(4);

        internal int Count => _entries.Count;

        /// <summary>
        /// Enemies that cannot die are despawned; the rest are killed first.
        /// </summary>
        internal static PestControlZapRemoval ChooseRemoval(bool canDie)
        {
            return !canDie
                ? PestControlZapRemoval.Despawn
                : PestControlZapRemoval.Kill;
        }

        /// <summary>
        /// Moves enemies from the contained entries into `drained`, skipping nulls and ones already
        /// there by reference, then empties the source.
        /// </summary>
        private static int DrainContained<TEntry>(List<TEntry> contained, Func<TEntry, TEnemy> selector, List<TEnemy> drained)
        {
            if (contained == null)
            {
                return 0;
            }
            int found = 0;
            for (int i = 0; i < contained.Count; i++)
            {
                TEnemy enemy = selector(contained[i]);
                if (enemy != null && !ContainsReference(drained, enemy))
                {
                    drained.Add(enemy);
                    found++;
                }
            }
            contained.Clear();
            return found;
        }

        /// <summary>
        /// Compacts `captured` in place, keeping non-null credited enemies in order, and trims the
        /// rest; returns how many remain.
        /// </summary>
        internal static int KeepCredited(List<TEnemy> captured, Func<TEnemy, bool> isCredited)
        {
            if (captured == null)
            {
                return 0;
            }
            int kept = 0;
            for (int i = 0; i < captured.Count; i++)
            {
                TEnemy enemy = captured[i];
                if (enemy != null && isCredited(enemy))
                {
                    captured[kept++] = enemy;
                }
            }
            captured.RemoveRange(kept, captured.Count - kept);
            return kept;
        }

        // Unique contained and credited targets in source order; the
        // contained list is emptied.
        internal static int CollectZapTargets<TEntry>(
            List<TEntry> contained,
            Func<TEntry, TEnemy> selector,
            List<TEnemy> credited,
            List<TEnemy> targets)
        {
            // Contained enemies are added before credited ones, so they keep the earlier slots in
            // `targets`.
            int added = DrainContained(contained, selector, targets);
            if (credited == null)
            {
                return added;
            }
            for (int i = 0; i < credited.Count; i++)
            {
                TEnemy enemy = credited[i];
                if (enemy != null && !ContainsReference(targets, enemy))
                {
                    targets.Add(enemy);
                    added++;
                }
            }
            return added;
        }

        internal bool IsZapping(TEnemy enemy)
        {
            if (enemy == null)
            {
                return false;
            }
            for (int i = 0; i < _entries.Count; i++)
            {
                if (ReferenceEquals(_entries[i].Enemy, enemy))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The removal kind is reported even when the zap is refused.
        /// </summary>
        internal bool TryBegin(TEnemy enemy, bool isGone, bool canDie, float now, float duration, out PestControlZapRemoval removal)
        {
            removal = ChooseRemoval(canDie);
            // An enemy already in the ledger is not scheduled twice.
            if (enemy == null || isGone || IsZapping(enemy))
            {
                return false;
            }
            // Removal time uses a non-negative hold, so a negative duration comes due immediately.
            float removeAt = now + Math.Max(0f, duration);
            _entries.Add(new Entry
            {
                Enemy = enemy,
                Removal = removal,
                RemoveAt = removeAt,
                // A kill leaves the body for a grace period before it is despawned.
                DespawnAt = removal == PestControlZapRemoval.Kill ? removeAt + PestControlZapTimeline.KillDespawnGraceSeconds : removeAt,
                Killed = false,
            });
            return true;
        }

        private struct Entry
        {
            public TEnemy Enemy;
            public PestControlZapRemoval Removal;
            public float RemoveAt;
            public float DespawnAt;
            public bool Killed;
        }

        internal void CollectDue(float now, Func<TEnemy, bool> isGone, List<PestControlZapDue<TEnemy>> results)
        {
            int i = 0;
            while (i < _entries.Count)
            {
                Entry entry = _entries[i];
                // Entries come due at the end of the zap; a killed entry again
                // at its despawn time.
                if (!(entry.Killed ? now >= entry.DespawnAt : now >= entry.RemoveAt))
                {
                    i++;
                }
                else if (isGone != null && isGone(entry.Enemy))
                {
                    results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Gone, entry.Removal));
                    // Removed without advancing i, since the next entry has shifted into this
                    // slot.
                    _entries.RemoveAt(i);
                }
                else if (entry.Removal == PestControlZapRemoval.Kill && !entry.Killed)
                {
                    results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Kill, entry.Removal));
                    // A kill keeps the entry so it comes back at DespawnAt for the despawn.
                    entry.Killed = true;
                    _entries[i] = entry;
                    i++;
                }
                else
                {
                    results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Despawn, entry.Removal));
                    _entries.RemoveAt(i);
                }
            }
        }

        // Round end: every entry resolves now (kills included).
        internal void DrainAll(Func<TEnemy, bool> isGone, List<PestControlZapDue<TEnemy>> results)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                if (isGone != null && isGone(entry.Enemy))
                {
                    results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Gone, entry.Removal));
                    continue;
                }
                if (entry.Removal == PestControlZapRemoval.Kill && !entry.Killed)
                {
                    results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Kill, entry.Removal));
                }
                results.Add(new PestControlZapDue<TEnemy>(entry.Enemy, PestControlZapAction.Despawn, entry.Removal));
            }
            _entries.Clear();
        }

        internal void Clear()
        {
            _entries.Clear();
        }

        private static bool ContainsReference(List<TEnemy> list, TEnemy value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], value))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
