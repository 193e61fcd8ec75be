using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

// One feed line, paired with the index of the player slot it belongs under.
internal readonly struct IndexedPerformanceNote
{
    internal readonly int PlayerIndex;
    internal readonly string Text;

    internal IndexedPerformanceNote(int playerIndex, string text)
    {
        PlayerIndex = playerIndex;
        Text = text;
    }
}

// Lays collected level notes out one per player slot.
internal static class PerformanceReportNoteSlots
{
    // The slot count is the larger of the caller's floor and one past the highest player index
    // carrying notes. Tagged lines land in their player's slot; slots without notes stay null.
    internal static IReadOnlyList<string> Build(int minimumSlotCount, IEnumerable<IndexedPerformanceNote> indexedNotes)
    {
        // A negative floor counts as zero slots.
        int slotCount = Math.Max(0, minimumSlotCount);
        var notes = indexedNotes != null ? new List<IndexedPerformanceNote>(indexedNotes) : new List<IndexedPerformanceNote>();
        for (int i = 0; i < notes.Count; i++)
        {
            // Negative indices neither widen the slots nor get placed.
            if (notes[i].PlayerIndex >= 0) slotCount = Math.Max(slotCount, notes[i].PlayerIndex + 1);
        }

        var slots = new string[slotCount];
        for (int i = 0; i < notes.Count; i++)
        {
            IndexedPerformanceNote note = notes[i];
            if (note.PlayerIndex >= 0 && note.PlayerIndex < slots.Length)
                slots[note.PlayerIndex] = note.Text ?? string.Empty;
        }

        return slots;
    }

    // Strips a leading "...Notes:" header line from a slot's text, leaving the content.
    internal static string StripHudHeader(string slotText)
    {
        if (string.IsNullOrWhiteSpace(slotText)) return string.Empty;
        string trimmed = slotText.Trim();

        int breakIndex = trimmed.IndexOf('\n');
        if (breakIndex < 0)
        {
            // A single line that is only a "...Notes:" header leaves nothing behind.
            return trimmed.EndsWith("Notes:", StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed;
        }

        string firstLine = trimmed.Substring(0, breakIndex).TrimEnd();
        // Only the first line is checked; a header-like line further down is kept.
        if (firstLine.EndsWith("Notes:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(breakIndex + 1);
        return trimmed.Trim();
    }
}
