/*
 * Holds the fixed table of bomb archetypes and the pure rules built on it: choosing a round's
 * archetype and case code from a seed mixed from the round's map seed and level, judging each wire
 * cut, and formatting names, colors and manual text. Cut progress is passed in as an int bitmask
 * where bit n set means wire slot n is already cut, and callers keep that mask themselves.
 * BuildProfileForCurrentRound stores only an archetype index, which GetArchetype later resolves
 * against Archetypes.
 */
using TelviVia.Contracts._Shared;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TelviVia.Contracts.Defuse
{
    internal static class DefuseRules
    {
        /// <summary>
        /// BuildTargetMask and CountCutTargetWires ignore any cut slot outside 0..MaxWireSlots-1,
        /// so masks only ever use the low five bits.
        /// </summary>
        internal const int MaxWireSlots = 5;
        internal const int CodeDigits = 4;

        /// <summary>
        /// CutSlots are zero-based positions in the left-to-right Wires list; in Ordered mode their
        /// order is the required cut order, so Blue, Yellow, Green with {1,0,2} means yellow, then
        /// blue, then green.
        /// </summary>
        internal static readonly DefuseArchetype[] Archetypes = new[]
        {
            new DefuseArchetype(DefuseBombFamily.Kilo, DefuseDisplayState.Armed, new[]{DefuseWireColor.Red, DefuseWireColor.Blue, DefuseWireColor.Yellow}, new[]{1}, DefuseCutMode.AnyOrder, "Cut the blue wire only."),
            new DefuseArchetype(DefuseBombFamily.Kilo, DefuseDisplayState.Error, new[]{DefuseWireColor.Green, DefuseWireColor.Red, DefuseWireColor.Black, DefuseWireColor.Yellow}, new[]{0,1,2,3}, DefuseCutMode.Ordered, "Cut every wire from left to right."),
            new DefuseArchetype(DefuseBombFamily.Manta, DefuseDisplayState.Locked, new[]{DefuseWireColor.Blue, DefuseWireColor.Yellow, DefuseWireColor.Green}, new[]{1,0,2}, DefuseCutMode.Ordered, "Cut yellow, then blue, then green."),
            new DefuseArchetype(DefuseBombFamily.Manta, DefuseDisplayState.Armed, new[]{DefuseWireColor.Red, DefuseWireColor.White, DefuseWireColor.Blue, DefuseWireColor.Black}, new[]{0,1,2}, DefuseCutMode.AnyOrder, "Cut every non-black wire in any order."),
            new DefuseArchetype(DefuseBombFamily.Rust, DefuseDisplayState.Error, new[]{DefuseWireColor.Red, DefuseWireColor.Yellow, DefuseWireColor.Black}, new[]{2}, DefuseCutMode.AnyOrder, "Cut the black wire only."),
            new DefuseArchetype(DefuseBombFamily.Rust, DefuseDisplayState.Locked, new[]{DefuseWireColor.Green, DefuseWireColor.Red, DefuseWireColor.Blue, DefuseWireColor.Yellow, DefuseWireColor.Black}, new[]{1,2,3,4,0}, DefuseCutMode.Ordered, "Cut red, blue, yellow, black, then green last."),
            new DefuseArchetype(DefuseBombFamily.Omega, DefuseDisplayState.Armed, new[]{DefuseWireColor.White, DefuseWireColor.Red, DefuseWireColor.Green}, new[]{1}, DefuseCutMode.AnyOrder, "Cut the center wire only."),
            new DefuseArchetype(DefuseBombFamily.Omega, DefuseDisplayState.Error, new[]{DefuseWireColor.Blue, DefuseWireColor.Black, DefuseWireColor.Yellow, DefuseWireColor.Green}, new[]{0,3,2,1}, DefuseCutMode.Ordered, "Cut blue, green, yellow, then black."),
            new DefuseArchetype(DefuseBombFamily.Type7, DefuseDisplayState.Locked, new[]{DefuseWireColor.Yellow, DefuseWireColor.Red, DefuseWireColor.White, DefuseWireColor.Blue, DefuseWireColor.Green}, new[]{1,3}, DefuseCutMode.Ordered, "Cut red, then blue. Leave the others intact."),
            new DefuseArchetype(DefuseBombFamily.Type7, DefuseDisplayState.Error, new[]{DefuseWireColor.Black, DefuseWireColor.Green, DefuseWireColor.Red}, new[]{2,1,0}, DefuseCutMode.Ordered, "Cut every wire from right to left."),
        };

        /// <summary>
        /// Out-of-range indices are clamped, not rejected: with ten entries, -3 gives entry 0 and
        /// 42 gives entry 9; null comes back only for an empty table.
        /// </summary>
        internal static DefuseArchetype GetArchetype(int index)
        {
            if (Archetypes.Length == 0) return null;
            return Archetypes[Mathf.Clamp(index, 0, Archetypes.Length - 1)];
        }

        /// <summary>
        /// Checks the same three inputs BuildProfileForCurrentRound mixes into its seed, so callers
        /// can wait until the round's values exist before building a profile.
        /// </summary>
        internal static bool IsRoundSeedAvailable()
        {
            var start = StartOfRound.Instance;
            return start != null && start.randomMapSeed != 0 && start.currentLevel != null;
        }

        /// <summary>
        /// The seed is 7307 XOR the map seed XOR ((levelID * 73856093) XOR the planet name hash),
        /// so identical round inputs always yield the same archetype and code. The archetype is
        /// drawn before the code, so reordering the two rng calls would change the code for a given
        /// seed.
        /// </summary>
        internal static DefuseProfile BuildProfileForCurrentRound()
        {
            int seed = 7307;
            var start = StartOfRound.Instance;
            if (start != null)
            {
                seed ^= start.randomMapSeed;
                if (start.currentLevel != null) seed ^= start.currentLevel.levelID * 73856093 ^ StableHash(start.currentLevel.PlanetName);
            }
            var rng = new System.Random(seed);
            // Without balance settings the fallback allows 1 to MaxWireSlots correct inputs, which
            // admits every archetype in the table.
            var effective = TelviVia.Bootstrap.ContractsBootstrap.DefuseBalance?.GetEffective() ?? new DefuseEffectiveSettings(ContractRiskLevel.C, 0.5625f, 8f, 1, MaxWireSlots, 2.8f, false);
            // Keeps original table indices whose cut count lies within the allowed range; with Min
            // 2 and Max 3 the survivors are entries 2, 3, 8 and 9.
            var eligibleArchetypes = Enumerable.Select(Archetypes, (candidate, index) => new { candidate, index })
                .Where(entry => entry.candidate != null && entry.candidate.CutSlots.Length >= effective.MinCorrectWireInputs && entry.candidate.CutSlots.Length <= effective.MaxCorrectWireInputs)
                .Select(entry => entry.index).ToArray();
            // When no archetype fits, any entry may be picked; Max(1, ...) keeps rng.Next valid
            // even for an empty table.
            int archetypeIndex = eligibleArchetypes.Length > 0
                ? eligibleArchetypes[rng.Next(0, eligibleArchetypes.Length)]
                : rng.Next(0, Mathf.Max(1, Archetypes.Length));
            // Draws 0 to 9999, which fits in CodeDigits digits.
            int code = rng.Next(0, 10000);
            return new DefuseProfile(archetypeIndex, code);
        }

        /// <summary>
        /// Only judges the cut and never changes cutMask; the caller sets the bit afterward.
        /// complete is true only when this cut finishes the wire phase, and reason explains the
        /// verdict.
        /// </summary>
        internal static bool IsWireCutAccepted(DefuseArchetype archetype, int cutMask, int wireSlot, out bool complete, out string reason)
        {
            complete = false;
            reason = string.Empty;
            if (archetype == null) { reason = "missing archetype"; return false; }
            if (wireSlot < 0 || wireSlot >= archetype.WireCount) { reason = "invalid slot"; return false; }
            int bit = 1 << wireSlot;
            // Re-cutting a wire that is already cut counts as accepted but never completes the
            // phase.
            if ((cutMask & bit) != 0) { reason = "already cut"; return true; }
            int target = BuildTargetMask(archetype);
            // In AnyOrder mode any target wire is accepted; the phase completes once every target
            // bit is set after adding this cut.
            if (archetype.CutMode == DefuseCutMode.AnyOrder)
            {
                if ((target & bit) == 0) { reason = "wire not in any-order target set"; return false; }
                int next = cutMask | bit;
                complete = (next & target) == target;
                reason = complete ? "wire phase complete" : "accepted";
                return true;
            }
            // In Ordered mode the number of target wires already cut is the position in CutSlots
            // that must come next. For example, with {1,0,2} and only slot 1 cut, slot 0 is
            // expected, and cutting slot 2 fails with "expected slot 1" (shown 1-based).
            int expectedIndex = CountCutTargetWires(archetype, cutMask);
            // Reached when every target wire is already cut, so any further uncut wire is refused.
            if (expectedIndex < 0 || expectedIndex >= archetype.CutSlots.Length) { reason = "no more wires expected"; return false; }
            int expectedSlot = archetype.CutSlots[expectedIndex];
            if (wireSlot != expectedSlot) { reason = $"expected slot {expectedSlot + 1}"; return false; }
            complete = expectedIndex + 1 >= archetype.CutSlots.Length;
            reason = complete ? "wire phase complete" : "accepted";
            return true;
        }

        internal static string GetFamilyName(DefuseBombFamily family)
        {
            switch (family)
            {
                case DefuseBombFamily.Kilo: return "KILO";
                case DefuseBombFamily.Manta: return "MANTA";
                case DefuseBombFamily.Rust: return "RUST";
                case DefuseBombFamily.Omega: return "OMEGA";
                case DefuseBombFamily.Type7: return "TYPE-7";
                default: return "UNKNOWN";
            }
        }

        internal static string GetDisplayName(DefuseDisplayState state)
        {
            // Armed and any unlisted value both show as "ARMED".
            switch (state) { case DefuseDisplayState.Error: return "ERROR"; case DefuseDisplayState.Locked: return "LOCKED"; default: return "ARMED"; }
        }

        internal static string GetWireName(DefuseWireColor color)
        {
            switch (color)
            {
                case DefuseWireColor.Blue: return "blue";
                case DefuseWireColor.Yellow: return "yellow";
                case DefuseWireColor.Green: return "green";
                case DefuseWireColor.Black: return "black";
                case DefuseWireColor.White: return "white";
                // Red and any unlisted color both read as "red".
                default: return "red";
            }
        }

        /// <summary>
        /// RGBA components lie in 0..1; as with names, the default branch serves red.
        /// </summary>
        internal static Color GetWireColor(DefuseWireColor color)
        {
            switch (color)
            {
                case DefuseWireColor.Blue: return new Color(0.03f, 0.13f, 0.82f, 1f);
                case DefuseWireColor.Yellow: return new Color(0.95f, 0.72f, 0.03f, 1f);
                case DefuseWireColor.Green: return new Color(0.04f, 0.55f, 0.12f, 1f);
                case DefuseWireColor.Black: return new Color(0.01f, 0.01f, 0.012f, 1f);
                case DefuseWireColor.White: return new Color(0.86f, 0.84f, 0.78f, 1f);
                default: return new Color(0.75f, 0.03f, 0.02f, 1f);
            }
        }

        /// <summary>
        /// Take limits output to the first WireCount entries even if Wires holds more.
        /// </summary>
        internal static string FormatWireList(DefuseArchetype archetype)
        {
            if (archetype == null || archetype.WireCount == 0) return "none";
            return string.Join(", ", archetype.Wires.Take(archetype.WireCount).Select(GetWireName).ToArray());
        }

        /// <summary>
        /// Numbers archetypes from 1 in table order. Each line uses the same family, display and
        /// wire-list format as FormatArchetypeBrief, followed by the procedure, so a brief can be
        /// matched against the manual.
        /// </summary>
        internal static string FormatManual()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Match the on-site marking, display text, and left-to-right wire list.");
            sb.AppendLine("After the wire procedure is complete, enter the case code.");
            sb.AppendLine();
            for (int i = 0; i < Archetypes.Length; i++)
            {
                var a = Archetypes[i];
                sb.Append(i + 1).Append(". ");
                sb.Append(GetFamilyName(a.Family)).Append(" / ").Append(GetDisplayName(a.DisplayState)).Append(" / ");
                sb.Append(a.WireCount).Append(" wires [").Append(FormatWireList(a)).Append("]: ").AppendLine(a.Procedure);
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        internal static string FormatArchetypeBrief(DefuseArchetype archetype)
        {
            if (archetype == null) return "No bomb profile has been loaded.";
            return GetFamilyName(archetype.Family) + " / " + GetDisplayName(archetype.DisplayState) + " / " + archetype.WireCount + " wires [" + FormatWireList(archetype) + "]";
        }

        /// <summary>
        /// For CutSlots {1,3} the mask is 0b01010, which is 10.
        /// </summary>
        private static int BuildTargetMask(DefuseArchetype archetype)
        {
            int mask = 0; if (archetype?.CutSlots == null) return mask;
            for (int i = 0; i < archetype.CutSlots.Length; i++) { int slot = archetype.CutSlots[i]; if (slot >= 0 && slot < MaxWireSlots) mask |= 1 << slot; }
            return mask;
        }

        /// <summary>
        /// Only target slots are counted, so cuts of non-target wires never advance the ordered
        /// position; with targets {1,3} and cutMask 0b00111 the count is 1.
        /// </summary>
        private static int CountCutTargetWires(DefuseArchetype archetype, int cutMask)
        {
            int count = 0; for (int i = 0; i < archetype.CutSlots.Length; i++) { int slot = archetype.CutSlots[i]; if (slot >= 0 && slot < MaxWireSlots && (cutMask & (1 << slot)) != 0) count++; }
            return count;
        }

        /// <summary>
        /// A polynomial hash starting at 23 with multiplier 31 that wraps on overflow. It gives the
        /// same result for the same text on every run, and null hashes to 23.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked { int h = 23; if (value == null) return h; for (int i = 0; i < value.Length; i++) h = h * 31 + value[i]; return h; }
        }
    }
}
