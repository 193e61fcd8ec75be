/*
 * Holds the fixed display copy for side objectives: one row per scope and entry pair with a title,
 * a claim verb and whether the objective is seen as a prop or a spawned enemy. Lookup maps an
 * exact pair to its row, and DisplayName turns a scope key into spaced text. ResolveScope picks
 * the scope for an entry name that several scopes share by counting how many of the other offered
 * names each scope also holds.
 */
using System;

namespace TelviVia.Contracts._Shared;

internal static class SideObjectiveCopyTable
{
    /// <summary>
    /// Scope keys; the rows, DisplayName and every lookup match against these exact strings with
    /// ordinal, case-sensitive comparison.
    /// </summary>
    internal const string GrandArmory = "GrandArmory";
    internal const string AtlanteanCitadel = "AtlanteanCitadel";
    internal const string Carnival = "Carnival";
    internal const string AstenLab = "AstenLab";
    internal const string ExpandedFacility = "ExpandedFacility";
    internal const string ExtendedMineshaft = "ExtendedMineshaft";
    internal const string FracturedComplex = "FracturedComplex";
    internal const string Greenhouse = "Greenhouse";
    internal const string ArtGallery = "ArtGallery";
    internal const string DeepSewers = "DeepSewers";
    internal const string DilapidatedManor = "DilapidatedManor";
    internal const string RubberRooms = "RubberRooms";
    internal const string ToyStore = "ToyStore";

    // Copy used when a scope and entry pair has no row of its own.
    internal const string FallbackTitle = "Complete the objective";
    internal const string FallbackClaimVerb = "Collect the reward";

    /// <summary>
    /// Short aliases so each row fits on one line; Prop is also the sight kind of the fallback row.
    /// </summary>
    private const SideObjectiveSightKind Prop = SideObjectiveSightKind.Prop;
    private const SideObjectiveSightKind Enemy = SideObjectiveSightKind.SpawnedEnemy;

    /// <summary>
    /// Each scope has three rows. An entry name may repeat across scopes (Security in AstenLab and
    /// FracturedComplex, Pressure in FracturedComplex and Greenhouse), which is what ResolveScope
    /// settles; each scope and entry pair appears only once, so Lookup's first match is the only
    /// match.
    /// </summary>
    private static readonly SideObjectiveCopy[] Rows =
    {
        // GrandArmory
        new(GrandArmory, "Radios", "Tune the frequencies", "Open the case", Prop),
        new(GrandArmory, "Code", "Find the code", "Open the case", Prop),
        new(GrandArmory, "Morse", "Decipher the morse code", "Open the case", Prop),

        // AtlanteanCitadel
        new(AtlanteanCitadel, "Weight", "Fill the tribute waters", "Open the vault", Prop),
        new(AtlanteanCitadel, "Fountains", "Turn on the fountains", "Open the vault", Prop),
        new(AtlanteanCitadel, "Stars", "Seek the hidden stars", "Open the vault", Prop),

        // Carnival
        new(Carnival, "Balloons", "Pop the balloons", "Press the button", Prop),
        new(Carnival, "Rope", "Solve the rope maze", "Press the button", Prop),
        new(Carnival, "Wind", "Brave the wind", "Press the button", Prop),

        // AstenLab
        new(AstenLab, "Security", "Check the monitors", "Open the door", Prop),
        new(AstenLab, "Contamination", "Kill the fleas", "Open the door", Enemy),
        new(AstenLab, "Lockdown", "Lift the lockdown", "Open the door", Prop),

        // ExpandedFacility
        new(ExpandedFacility, "Crank", "Restart the power", "Twist the dial", Prop),
        new(ExpandedFacility, "Switches", "Fix the breakers", "Twist the dial", Prop),
        new(ExpandedFacility, "Machine", "Control the pressure", "Twist the dial", Prop),

        // ExtendedMineshaft
        new(ExtendedMineshaft, "Power", "Flick the switches", "Open the door", Prop),
        new(ExtendedMineshaft, "Generator", "Fuel the generator", "Open the door", Prop),
        new(ExtendedMineshaft, "Spider", "Dissolve the webs", "Open the door", Prop),

        // FracturedComplex
        new(FracturedComplex, "Fusebox", "Fix the power panels", "Open the doors", Prop),
        new(FracturedComplex, "Pressure", "Stabilise the pressure", "Open the doors", Prop),
        new(FracturedComplex, "Security", "Cross the security room", "Open the doors", Prop),

        // Greenhouse
        new(Greenhouse, "Towers", "Power the towers", "Open the doors", Prop),
        new(Greenhouse, "Pressure", "Stabilise the pressure", "Open the doors", Prop),
        new(Greenhouse, "Plasma", "Burn the Blatodara", "Open the doors", Prop),

        // ArtGallery
        new(ArtGallery, "Symbols", "Decipher the code", "Collect the reward", Prop),
        new(ArtGallery, "Safes", "Crack the vault", "Collect the reward", Prop),
        new(ArtGallery, "Bugs", "Discover the tower", "Collect the reward", Prop),

        // DeepSewers
        new(DeepSewers, "Flow", "Stabilise the flow", "Pull the valve", Prop),
        new(DeepSewers, "Knobs", "Restart the power", "Pull the valve", Prop),
        new(DeepSewers, "Sludge", "Traverse the sludge maze", "Pull the valve", Prop),

        // DilapidatedManor
        new(DilapidatedManor, "Paintings", "Reveal the key", "Collect the reward", Prop),
        new(DilapidatedManor, "Books", "Pull the books", "Collect the reward", Prop),
        new(DilapidatedManor, "Diner", "Prepare for dinner", "Collect the reward", Prop),

        // RubberRooms
        new(RubberRooms, "Gut", "Gut the corpse", "Insert the key", Prop),
        new(RubberRooms, "Autopsy", "Discover the body", "Insert the key", Prop),
        new(RubberRooms, "Blood", "Fill the test", "Insert the key", Prop),

        // ToyStore
        new(ToyStore, "Key", "Kill the key keeper", "Insert the key", Enemy),
        new(ToyStore, "Masks", "Turn the masks", "Open the chest", Prop),
        new(ToyStore, "Wires", "Avoid the wires", "Open the chest", Prop),
    };

    /// <summary>
    /// Returned by Lookup for a missing or unknown pair; its empty scope and entry match no real
    /// row.
    /// </summary>
    internal static readonly SideObjectiveCopy Fallback = new(
        string.Empty, string.Empty, FallbackTitle, FallbackClaimVerb, Prop);

    internal static int Count => Rows.Length;

    /// <summary>
    /// Raw index access for callers walking 0..Count-1; an index outside that range throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static SideObjectiveCopy RowAt(int index) => Rows[index];

    internal static string DisplayName(string scope)
    {
        // Single-word keys (Carnival, Greenhouse) return the key itself; any unknown or null scope
        // yields an empty string.
        switch (scope)
        {
            case GrandArmory: return "Grand Armory";
            case AtlanteanCitadel: return "Atlantean Citadel";
            case Carnival: return Carnival;
            case AstenLab: return "Asten Lab";
            case ExpandedFacility: return "Expanded Facility";
            case ExtendedMineshaft: return "Extended Mineshaft";
            case FracturedComplex: return "Fractured Complex";
            case Greenhouse: return Greenhouse;
            case ArtGallery: return "Art Gallery";
            case DeepSewers: return "Deep Sewers";
            case DilapidatedManor: return "Dilapidated Manor";
            case RubberRooms: return "Rubber Rooms";
            case ToyStore: return "Toy Store";
            default: return string.Empty;
        }
    }

    internal static SideObjectiveCopy Lookup(string scope, string entry)
    {
        // Null or empty on either side skips the scan and goes straight to the fallback.
        if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(entry))
        {
            return Fallback;
        }

        for (var i = 0; i < Rows.Length; i++)
        {
            var row = Rows[i];
            // Both parts must match exactly and case-sensitively; "astenlab" or "security" finds
            // nothing and falls through to Fallback.
            if (string.Equals(row.Scope, scope, StringComparison.Ordinal)
                && string.Equals(row.Entry, entry, StringComparison.Ordinal))
            {
                return row;
            }
        }

        return Fallback;
    }

    // The scope for the chosen entry: among the scopes that hold a row for it, the one
    // whose rows share the most of the first `entryCount` names in `entryNames`. A tie
    // between scopes resolves to no scope.
    internal static string ResolveScope(string chosenEntry, string[] entryNames, int entryCount)
    {
        if (string.IsNullOrEmpty(chosenEntry))
        {
            return string.Empty;
        }

        var best = string.Empty;
        // Starting below zero lets the first matching row win even with an overlap of 0, so an
        // entry held by only one scope resolves to that scope.
        var bestOverlap = -1;
        var tied = false;
        for (var i = 0; i < Rows.Length; i++)
        {
            var row = Rows[i];
            if (!string.Equals(row.Entry, chosenEntry, StringComparison.Ordinal))
            {
                continue;
            }

            var overlap = Overlap(row.Scope, entryNames, entryCount);
            // Worked case: chosenEntry "Pressure" with names Fusebox, Pressure, Security gives
            // FracturedComplex 3 and Greenhouse 1, so FracturedComplex wins. A later strictly
            // higher overlap clears an earlier tie.
            if (overlap > bestOverlap)
            {
                best = row.Scope;
                bestOverlap = overlap;
                tied = false;
            }
            else if (overlap == bestOverlap)
            {
                tied = true;
            }
        }

        // An entry that no row holds leaves best empty; null entryNames give every candidate 0,
        // which ties whenever two scopes hold the entry.
        return tied ? string.Empty : best;
    }

    private static int Overlap(string scope, string[] entryNames, int entryCount)
    {
        if (entryNames == null)
        {
            return 0;
        }

        var overlap = 0;
        // Clamped to the array so an entryCount past its end reads nothing out of range; zero or a
        // negative count yields 0.
        var count = Math.Min(entryCount, entryNames.Length);
        for (var i = 0; i < count; i++)
        {
            var name = entryNames[i];
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // The break makes each name count at most once per scope, but a name repeated in
            // entryNames is counted once per occurrence.
            for (var row = 0; row < Rows.Length; row++)
            {
                if (string.Equals(Rows[row].Scope, scope, StringComparison.Ordinal)
                    && string.Equals(Rows[row].Entry, name, StringComparison.Ordinal))
                {
                    overlap++;
                    break;
                }
            }
        }

        return overlap;
    }
}
