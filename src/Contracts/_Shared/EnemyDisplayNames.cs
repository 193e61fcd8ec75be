/*
 * Maps enemy type names to player-facing names with one case-insensitive dictionary lookup in
 * Resolve. Null, empty or blank input yields an empty string, and a trimmed unknown name comes
 * back as given.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Resolves enemy internal names to the names a player actually knows ("Flowerman" ->
/// "Bracken"). An unknown name passes through unchanged.
/// </summary>
internal static class EnemyDisplayNames
{
    /// <summary>
    /// Internal type name -> player-facing name.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Flowerman"] = "Bracken",
        ["Crawler"] = "Thumper",
        ["Centipede"] = "Snare Flea",
        ["MouthDog"] = "Eyeless Dog",
        ["ForestGiant"] = "Forest Keeper",
        ["Puffer"] = "Spore Lizard",
        ["SandSpider"] = "Bunker Spider",
        ["Blob"] = "Hygrodere",
        ["DressGirl"] = "Ghost Girl",
        ["Jester"] = "Jester",
        ["Nutcracker"] = "Nutcracker",
        ["Masked"] = "Masked",
        ["Butler"] = "Butler",
        ["BushWolf"] = "Kidnapper Fox",
        ["RadMech"] = "Old Bird",
        ["ClaySurgeon"] = "Barber",
        ["FlowerSnake"] = "Tulip Snake",
        ["Doublewing"] = "Manticoil",
        ["Docile Locust Bees"] = "Roaming Locusts",
        ["Red Locust Bees"] = "Circuit Bees",
        ["BaboonHawk"] = "Baboon Hawk",
        ["SpringMan"] = "Coil-Head",
        ["Earth Leviathan"] = "Earth Leviathan",
        ["LassoMan"] = "Lasso Man",
    };

    internal static string Resolve(string? enemyName)
    {
        // Whitespace-only names also count as missing, so callers never get back a blank but
        // non-empty label.
        if (string.IsNullOrWhiteSpace(enemyName))
        {
            return string.Empty;
        }

        // Trimming before the lookup lets " flowerman " resolve to "Bracken", because the
        // ignore-case comparer handles the casing. An unmatched key returns trimmed, so " Foo "
        // gives "Foo".
        string key = enemyName!.Trim();
        return Map.TryGetValue(key, out string? display) ? display! : key;
    }
}
