/*
 * Keeps a static list of the round's Defuse bomb controllers and turns the active one into
 * terminal text: status, manual, diagnostic report and a one-line summary. Bombs join and leave
 * through RegisterBomb and UnregisterBomb, and every text method starts from GetActiveBomb, which
 * picks the first live bomb or else the last one registered. The defused and failed notices leave
 * an outcome line that the status shows once no bomb remains; a new registration clears it.
 * SubmitDiagnostic checks the crew's answers against the bomb's archetype before it asks the
 * server to record the diagnostic. DefuseDetonation keeps a per-client set of detonation ids, so a
 * repeated call for the same id explodes nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// The live Defuse bombs of the round and the Field Support terminal texts built from them:
    /// status, manual, the crew's diagnostic and the report it unlocks. The deadline is a point
    /// in the day (Deadline Normalized Time).
    /// </summary>
    internal static class DefuseContract
    {
        /// <summary>
        /// Registration order matters: when no bomb is live, GetActiveBomb falls back to the last
        /// entry.
        /// </summary>
        private static readonly List<DefuseBombController> Bombs = new List<DefuseBombController>();
        /// <summary>
        /// Empty means there is no outcome to report, and the status then says no assignment is
        /// active.
        /// </summary>
        private static string _lastOutcome = string.Empty;

        internal static void RegisterBomb(DefuseBombController bomb)
        {
            // Duplicate registrations are ignored, and a newly registered bomb clears the previous
            // bomb's outcome so the status never shows a stale result.
            if (bomb != null && !Bombs.Contains(bomb))
            {
                Bombs.Add(bomb);
                _lastOutcome = string.Empty;
            }
        }

        internal static void UnregisterBomb(DefuseBombController bomb)
        {
            Bombs.Remove(bomb);
        }

        internal static void NotifyDefused(DefuseBombController bomb)
        {
            _lastOutcome = "Device made safe.";
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Defuse] Bomb defused.");
        }

        internal static void NotifyFailed(DefuseBombController bomb, string reason)
        {
            _lastOutcome = "Device failed (" + (reason ?? "unknown") + ").";
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Defuse] Bomb failed: " + (reason ?? "unknown") + ".");
        }

        /// <summary>
        /// Real seconds left until the day reaches the deadline; 0 once it has, and when no day
        /// clock runs.
        /// </summary>
        internal static int GetDeadlineRemainingSeconds()
        {
            TimeOfDay time = TimeOfDay.Instance;
            if (time == null || time.totalTime <= 0f)
                return 0;
            // Example: with totalTime 1000 and the fallback deadline 0.5625, the deadline falls at
            // day time 562.5; at currentDayTime 500 and speed 1 that is 62.5, rounded up to 63
            // seconds. The speed floor of 0.01 keeps the division away from zero and negative
            // values, and Max(0, …) returns 0 once the deadline has passed.
            float deadlineDayTime = GetDeadlineNormalizedTime() * time.totalTime;
            float speed = Mathf.Max(0.01f, time.globalTimeSpeedMultiplier);
            return Mathf.Max(0, Mathf.CeilToInt((deadlineDayTime - time.currentDayTime) / speed));
        }

        internal static bool IsDeadlineExpired()
        {
            TimeOfDay time = TimeOfDay.Instance;
            if (time == null || time.totalTime <= 0f)
                return false;
            // This compares the elapsed fraction of the day: 600 of 1000 gives 0.6, which is at or
            // past 0.5625, so the deadline has expired. Without a running clock the deadline never
            // expires, while the remaining seconds read 0.
            return time.currentDayTime / time.totalTime >= GetDeadlineNormalizedTime();
        }

        internal static string GetFieldSupportStatusText()
        {
            DefuseBombController bomb = GetActiveBomb();
            if (bomb == null)
                return string.IsNullOrEmpty(_lastOutcome)
                    ? "FIELD SUPPORT STATUS\n\nNo Defuse assignment is active."
                    : "FIELD SUPPORT STATUS\n\n" + _lastOutcome;

            var text = new StringBuilder("FIELD SUPPORT STATUS\n\n");
            // Defused is checked before failed, and any other state reads LIVE.
            text.Append("Device: ").AppendLine(bomb.IsDefused ? "SAFE" : bomb.IsFailed ? "FAILED" : "LIVE");
            text.Append("Wires: ").AppendLine(bomb.WirePhaseComplete ? "accepted" : "pending");
            text.Append("Diagnostic: ").AppendLine(bomb.DiagnosticIdentified ? "on file" : "not submitted");
            if (bomb.IsLive)
            {
                int seconds = GetDeadlineRemainingSeconds();
                // Prints minutes and zero-padded seconds, so 63 seconds shows as 1:03.
                text.Append("Time left: ").AppendLine($"{seconds / 60}:{seconds % 60:00}");
            }
            // TrimEnd drops the newline that the last AppendLine left.
            return text.ToString().TrimEnd();
        }

        internal static string GetManualText()
        {
            return "DEFUSE INSTRUCTIONS\n\n" + DefuseRules.FormatManual();
        }

        /// <summary>
        /// The cut procedure and the case code, shown only once the crew's diagnostic matched the
        /// bomb.
        /// </summary>
        internal static string GetDiagnosticInfoText()
        {
            DefuseBombController bomb = GetActiveBomb();
            if (bomb == null)
                return "DEFUSE REPORT\n\nNo Defuse assignment is active.";
            if (!bomb.DiagnosticIdentified)
                return "DEFUSE REPORT\n\nNo diagnostic on file. Type START to enter the crew's observations.";

            DefuseArchetype archetype = DefuseRules.GetArchetype(bomb.ArchetypeIndex);
            return "DEFUSE REPORT\n\n"
                + DefuseRules.FormatArchetypeBrief(archetype) + "\n"
                + "Procedure: " + (archetype?.Procedure ?? "unknown") + "\n"
                + $"Case code: {Mathf.Max(0, bomb.AssignedCode):D4}";
        }

        /// <summary>
        /// Compares the crew's observations with the live bomb. A match is sent to the server and
        /// answered with a reply starting "DIAGNOSTIC SAVED"; anything else explains what did not
        /// match.
        /// </summary>
        internal static string SubmitDiagnostic(
            string familyName,
            string displayName,
            int redCount,
            int blueCount,
            int yellowCount,
            int greenCount,
            int whiteCount,
            int blackCount,
            int totalWires,
            string wireOrderCsv)
        {
            DefuseBombController bomb = GetActiveBomb();
            if (bomb == null || !bomb.IsLive)
                return "No live device to diagnose.";

            DefuseArchetype archetype = DefuseRules.GetArchetype(bomb.ArchetypeIndex);
            if (archetype == null)
                return "The device has not reported its configuration yet. Try again.";

            // Every answer must match. Names are compared without regard to case and the counts
            // exactly, and the wire order must equal the archetype's wire names upper-cased and
            // joined by commas without spaces. A null order is compared as empty.
            bool matches = string.Equals(familyName, DefuseRules.GetFamilyName(archetype.Family), StringComparison.OrdinalIgnoreCase)
                && string.Equals(displayName, DefuseRules.GetDisplayName(archetype.DisplayState), StringComparison.OrdinalIgnoreCase)
                && totalWires == archetype.WireCount
                && redCount == Count(archetype, DefuseWireColor.Red)
                && blueCount == Count(archetype, DefuseWireColor.Blue)
                && yellowCount == Count(archetype, DefuseWireColor.Yellow)
                && greenCount == Count(archetype, DefuseWireColor.Green)
                && whiteCount == Count(archetype, DefuseWireColor.White)
                && blackCount == Count(archetype, DefuseWireColor.Black)
                && string.Equals(wireOrderCsv ?? string.Empty, FormatWireOrder(archetype), StringComparison.OrdinalIgnoreCase);
            if (!matches)
                return "The observations do not match any device on record. Check the marking, display and wires, then submit again.";

            // The saved reply is returned as soon as the request is sent, without waiting for the
            // server to act on it.
            bomb.IdentifyDiagnosticServerRpc(bomb.ArchetypeIndex);
            return "DIAGNOSTIC SAVED";
        }

        internal static string GetActiveProfileSummary()
        {
            DefuseBombController bomb = GetActiveBomb();
            if (bomb == null)
                return "No active Defuse bomb.";
            return DefuseRules.FormatArchetypeBrief(DefuseRules.GetArchetype(bomb.ArchetypeIndex))
                + $" code={Mathf.Max(0, bomb.AssignedCode):D4}";
        }

        /// <summary>
        /// A bomb object dressed as the active bomb's archetype (or the first one) for placement
        /// tools; it registers nothing and is never spawned on the network.
        /// </summary>
        internal static GameObject CreatePlacementPreview()
        {
            DefuseBombController active = GetActiveBomb();
            var preview = new GameObject("DefusePlacementPreview");
            DefuseBombController bomb = preview.AddComponent<DefuseBombController>();
            // With no registered bomb, the preview uses archetype 0.
            bomb.ConfigurePlacementPreview(active != null ? active.ArchetypeIndex : 0);
            // A preview only shows; it never ticks a timer, beeps or wires inputs.
            bomb.enabled = false;
            return preview;
        }

        private static DefuseBombController GetActiveBomb()
        {
            // A destroyed Unity object compares equal to null, so bombs destroyed without being
            // unregistered are pruned here before the search.
            Bombs.RemoveAll(bomb => bomb == null);
            for (int i = 0; i < Bombs.Count; i++)
            {
                if (Bombs[i].IsLive)
                    return Bombs[i];
            }
            // With no live bomb, the most recently registered one stands in, so the status and the
            // report can still describe a safe or failed device.
            return Bombs.Count > 0 ? Bombs[Bombs.Count - 1] : null;
        }

        private static float GetDeadlineNormalizedTime()
        {
            // Used when no Defuse balance settings are available.
            return ContractsBootstrap.DefuseBalance?.GetEffective().DeadlineNormalizedTime ?? 0.5625f;
        }

        private static int Count(DefuseArchetype archetype, DefuseWireColor color)
        {
            int count = 0;
            // Only the first WireCount entries of Wires are counted, matching FormatWireOrder.
            for (int i = 0; i < archetype.WireCount; i++)
            {
                if (archetype.Wires[i] == color)
                    count++;
            }
            return count;
        }

        private static string FormatWireOrder(DefuseArchetype archetype)
        {
            var names = new string[archetype.WireCount];
            for (int i = 0; i < names.Length; i++)
                names[i] = DefuseRules.GetWireName(archetype.Wires[i]).ToUpperInvariant();
            return string.Join(",", names);
        }
    }

    /// <summary>
    /// The local explosion of a failed bomb; each bomb detonates at most once per client.
    /// </summary>
    internal static class DefuseDetonation
    {
        private static readonly HashSet<int> Played = new HashSet<int>();

        internal static void Play(Vector3 position, float radius, int detonationId)
        {
            // HashSet.Add returns false for an id already seen, so a second call with the same id
            // does nothing. Nothing here clears the set, so an id stays used for as long as the
            // process runs.
            if (!Played.Add(detonationId))
                return;
            // Passes half the radius and the full radius as the explosion's two ranges, with the
            // visual effect shown.
            Landmine.SpawnExplosion(position, true, radius * 0.5f, radius);
        }
    }
}
