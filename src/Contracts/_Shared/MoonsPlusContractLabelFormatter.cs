using System;
using System.Text.RegularExpressions;

namespace TelviVia.Contracts._Shared;

// MoonsPlus's routing rows get the contract tag on the same line, only when the
// row still fits the terminal width. The footer gets a contract line above
// "Currently Orbiting".
internal static class MoonsPlusContractLabelFormatter
{
    // Link id that marks text this mod added.
    private const string Marker = "zenririx.moonsplus-contract";

    // Every label this mod placed.
    private static readonly Regex OwnedLabel = new(
        "<link=\"" + Marker + "\">.*?</link>",
        RegexOptions.CultureInvariant | RegexOptions.Singleline);

    // The footer line the contract line is placed above.
    private const string OrbitingMarker = "Currently Orbiting";

    // Labels a previous pass added are removed so the fresh one replaces them.
    internal static string RemoveLabel(string suffix)
    {
        // Non-greedy with Singleline, so each label is removed separately even across line breaks,
        // and untagged text between two labels stays.
        return OwnedLabel.Replace(suffix ?? string.Empty, string.Empty);
    }

    // dropped = the row did not fit (or could not be measured).
    internal static string AddLabel(string prefix, string name, string suffix,
        string shortTitle, float width, Func<string, float> measure, out bool dropped,
        out float rowWidth, out float budget)
    {
        dropped = false;
        rowWidth = 0f;
        budget = 0f;
        // Any old label is stripped first, so a dropped row also loses a stale tag.
        suffix = RemoveLabel(suffix);
        if (string.IsNullOrEmpty(shortTitle) || measure == null)
            return suffix;

        var candidate = prefix + name + suffix;
        // Measured with the ">>> " cursor prefix and the tag, so the row must fit in its widest
        // form.
        rowWidth = measure(">>> " + candidate + " " + MoonContractCatalogueFormatter.FormatContractTag(shortTitle));
        // Two spaces of width are kept free; e.g. width 500 and "  " measuring 12 gives a budget
        // of 488.
        budget = Finite(width) ? width - measure("  ") : width;
        // Non-finite or non-positive widths and invalid measurements all drop the label instead of
        // risking overflow.
        var fits = Finite(width)
                   && width > 0f
                   && Finite(rowWidth)
                   && rowWidth >= 0f
                   && rowWidth <= budget;
        if (!fits)
        {
            dropped = true;
            return suffix;
        }
        return suffix + Own(shortTitle);
    }

    internal static string AddFooterLine(string footer, string contractDisplayName, string moonName)
    {
        var orbiting = MoonContractCatalogueFormatter.FormatContractLine(contractDisplayName, moonName);
        if (orbiting == null)
            return footer;

        orbiting = "<color=#00D7E6>" + orbiting + "</color>";

        footer = footer ?? string.Empty;
        var index = footer.IndexOf(OrbitingMarker, StringComparison.Ordinal);
        // Without the marker the line is put at the top of the footer instead.
        if (index < 0)
            return "\n" + orbiting + "\n" + footer;

        // The contract line goes on its own line just above "Currently Orbiting".
        return footer.Insert(index, orbiting + "\n");
    }

    private static string Own(string title)
    {
        return "<link=\"" + Marker + "\"> " + MoonContractCatalogueFormatter.FormatContractTag(title) + "</link>";
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

}
