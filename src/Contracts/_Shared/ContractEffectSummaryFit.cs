/*
 * Shortens a list of effect clauses to a character limit, keeping them in order and counting
 * dropped ones in a "+N MORE" tail. Fit takes the separate clauses and keeps the longest leading
 * run that fits. Shorten takes an already joined summary, splits it on the separator and adds any
 * "+N MORE" it already ends with to the new count. When no run of clauses fits, Shorten cuts the
 * first clause down and, failing that, returns a bare total. Both track widths by subtracting one
 * clause at a time rather than re-joining.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Fits a card's active-effect summary (clauses joined by ", ") into a character budget.
///
/// Clauses are kept in array order; dropped clauses are counted in a trailing "+N MORE" marker.
///
/// Pure and unit-testable: no Unity references, and the full fit returns the joined string
/// without a marker.
/// </summary>
internal static class ContractEffectSummaryFit
{
    private const string Separator = ", ";
    private const string More = " MORE";

    /// <summary>
    /// Joins as many leading clauses as fit, followed by a "+N MORE" marker for the rest; when
    /// not even one clause fits, returns the marker for all of them.
    /// </summary>
    internal static string Fit(IReadOnlyList<string> items, int maxLength)
    {
        int count = items.Count;
        if (count == 0)
            return string.Empty;

        // Starting at minus one separator cancels the separator counted before the first clause,
        // so width ends as the exact joined length: "A", "BB", "CCC" gives -2 + 3 + 4 + 5 = 10 for
        // "A, BB, CCC".
        int width = -Separator.Length;
        for (int i = 0; i < count; i++)
            width += Separator.Length + items[i].Length;
        if (width <= maxLength)
            return Join(items, count, 0, width);

        // Each pass drops the last kept clause and prices the ", +N MORE" tail. With the three
        // clauses above and maxLength 9, keeping two costs 5 + 2 + 1 + 1 + 5 = 14 and keeping one
        // costs 10, so neither fits.
        for (int keep = count - 1; keep >= 1; keep--)
        {
            width -= Separator.Length + items[keep].Length;
            int rest = count - keep;
            int candidateWidth = width + Separator.Length
                + 1 + Digits(rest) + More.Length;
            if (candidateWidth <= maxLength)
                return Join(items, keep, rest, candidateWidth);
        }

        // Reached when no leading clause fits with its tail; the example above returns "+3 MORE".
        return "+" + count.ToString(CultureInfo.InvariantCulture) + More;
    }

    /// <summary>Presentation ellipsis for a summary whose row-one width is externally bounded.</summary>
    internal static string Shorten(string summary, int width, bool more)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return string.Empty;
        if (summary.Length <= width)
            return summary;

        var items = summary.Split(new[] { Separator }, System.StringSplitOptions.None);
        int count = items.Length;
        int inherited = 0;
        string last = items[count - 1];
        // Only a last part of the form '+', digits, " MORE" counts as an inherited tail.
        // NumberStyles.None rejects signs and spaces, and the last check keeps count - take +
        // inherited from overflowing int later.
        if (last.Length > 1 + More.Length && last[0] == '+'
            && last.EndsWith(More, System.StringComparison.Ordinal)
            && int.TryParse(
                last.AsSpan(1, last.Length - 1 - More.Length),
                NumberStyles.None, CultureInfo.InvariantCulture, out int parsedInherited)
            && parsedInherited <= int.MaxValue - (count - 1))
        {
            inherited = parsedInherited;
            count--;
        }
        if (count == 0)
            return string.Empty;

        int full = -Separator.Length;
        for (int i = 0; i < count; i++)
            full += Separator.Length + items[i].Length;

        // With take == count the tail carries only the inherited count. Example: "Fast, Loud, +2
        // MORE" at width 12 with more false gives inherited 2 and full 10. Keeping both needs 10 +
        // 3 for " +2", which is too long. Keeping "Fast" needs 4 + 3 and returns "Fast +3".
        for (int take = count; take >= 1; take--)
        {
            if (take < count)
                full -= Separator.Length + items[take].Length;
            string marker = Tail(count - take + inherited, more);
            if (full + marker.Length <= width)
                return Join(items, take) + marker;
        }

        string compactMarker = Tail(count - 1 + inherited, more);
        string? first = Cut(items[0], width - compactMarker.Length);
        if (first != null)
            return first + compactMarker;
        // When the tail leaves too little room, the first clause is tried alone at the full width
        // and the count is dropped. With an empty tail this retry would only repeat the previous
        // call.
        if (compactMarker.Length > 0 && (first = Cut(items[0], width)) != null)
            return first;

        string total = "+" + (count + inherited).ToString(CultureInfo.InvariantCulture) + More;
        return total.Length > width ? string.Empty : total;
    }

    private static string Tail(int rest, bool more)
    {
        if (rest <= 0)
            return string.Empty;
        string count = rest.ToString(CultureInfo.InvariantCulture);
        return more ? Separator + "+" + count + More : " +" + count;
    }

    private static string? Cut(string item, int room)
    {
        const string Ellipsis = ".";
        if (room < 1)
            return null;
        if (item.Length <= room)
            return item;

        // A leading label such as "Speed: " is dropped first, but only when the label itself has
        // no digit.
        int label = item.IndexOf(": ", System.StringComparison.Ordinal);
        if (label > 0 && label + 2 < item.Length && !HasDigit(item, 0, label))
        {
            item = item.Substring(label + 2);
            if (item.Length <= room)
                return item;
        }
        int window = item.Length;
        // Drops whole trailing words until the rest fits. It stops at a word holding a digit or
        // when no space is left, so "Loud heavy boots" at room 10 becomes "Loud heavy".
        while (window > room)
        {
            int space = item.LastIndexOf(' ', window - 1);
            if (space <= 0 || HasDigit(item, space + 1, window))
                break;
            window = space;
        }
        if (window <= room)
            return item.Substring(0, window);
        // A mid-word cut keeps room - 1 characters plus "."; it is refused with null when any
        // character it would drop from the window is a digit, so numbers are never shortened.
        if (room < 2 || HasDigit(item, room - 1, window))
            return null;
        string head = item.Substring(0, room - 1).TrimEnd();
        return head.Length > 0 ? head + Ellipsis : null;
    }

    private static bool HasDigit(string text, int start, int end)
    {
        for (int i = start; i < end; i++)
        {
            if (char.IsDigit(text[i]))
                return true;
        }
        return false;
    }

    private static string Join(IReadOnlyList<string> items, int take, int rest, int length)
    {
        var builder = new StringBuilder(length);
        for (int i = 0; i < take; i++)
        {
            if (i > 0)
                builder.Append(Separator);
            builder.Append(items[i]);
        }

        if (rest > 0)
        {
            builder.Append(Separator)
                .Append('+')
                .Append(rest.ToString(CultureInfo.InvariantCulture))
                .Append(More);
        }

        return builder.ToString();
    }

    private static string Join(string[] items, int take)
        => string.Join(Separator, items, 0, take);

    private static int Digits(int value)
    {
        int digits = 1;
        while (value >= 10)
        {
            value /= 10;
            digits++;
        }
        return digits;
    }
}
