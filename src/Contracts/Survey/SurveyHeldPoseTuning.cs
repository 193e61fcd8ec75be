/*
 * Lets the held beacon's position and rotation offsets be overridden through two string config
 * entries. Bind creates both entries and raises a version counter whenever either one changes, so
 * a caller can compare Version to notice edits. Apply parses each entry on its own as three
 * floats. It writes only those that parse onto the Item and leaves the other offset as it was.
 */
using BepInEx.Configuration;
using System.Globalization;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Survey;

/// <summary>
/// Runtime held-pose override read from config. The two entries inside are temporary tuning aids.
/// </summary>
internal static class SurveyHeldPoseTuning
{
    internal static readonly Vector3 DefaultPositionOffset = Vector3.zero;
    internal static readonly Vector3 DefaultRotationOffset = Vector3.zero;

    private static ConfigEntry<string> _position;
    private static ConfigEntry<string> _rotation;
    /// <summary>
    /// Starts at zero on each run, since it lives only in memory.
    /// </summary>
    private static int _version;

    /// <summary>Strictly increases whenever the player changes a pose entry.</summary>
    internal static int Version => _version;

    internal static void Bind(ConfigFile config, string section)
    {
        _position = config.Bind(
            section,
            "Held Position Offset (tuning)",
            string.Empty,
            "Temporary. Held beacon position offset as \"x, y, z\" metres in the built-in carry frame after centering it between both hands; empty keeps the built-in value.");
        _rotation = config.Bind(
            section,
            "Held Rotation Offset (tuning)",
            string.Empty,
            "Temporary. Held beacon rotation offset as \"x, y, z\" degrees from the built-in carry; empty keeps the built-in value.");
        // Both entries raise the same counter, so a caller learns that something changed but not
        // which entry.
        _position.SettingChanged += (_, __) => _version++;
        _rotation.SettingChanged += (_, __) => _version++;
    }

    /// <summary>Writes both entries onto the Item; absent entries keep its current value.</summary>
    internal static bool Apply(Item item)
    {
        // Apply also returns false before Bind, because the null entries yield null text that
        // never parses.
        if (item == null)
        {
            return false;
        }
        bool applied = false;
        if (TryParse(_position?.Value, out Vector3 position))
        {
            item.positionOffset = position;
            applied = true;
        }
        if (TryParse(_rotation?.Value, out Vector3 rotation))
        {
            item.rotationOffset = rotation;
            applied = true;
        }
        if (applied)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Survey] Held pose tuning applied: position={item.positionOffset:F3} rotation={item.rotationOffset:F1}");
        }
        return applied;
    }

    private static bool TryParse(string text, out Vector3 value)
    {
        // On any failure the output is zero, but callers only use it when true is returned.
        value = Vector3.zero;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Commas, semicolons and spaces all act as separators and runs of them collapse, so "1, 2,
        // 3", "1;2;3" and "1 2 3" parse alike, while "1,2" or "1,2,3,4" fail.
        string[] parts = text.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            return false;
        }
        float[] values = new float[3];
        for (int i = 0; i < 3; i++)
        {
            // Invariant culture means '.' is always the decimal mark; a decimal comma would
            // instead be split as a separator.
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }
        value = new Vector3(values[0], values[1], values[2]);
        return true;
    }
}
