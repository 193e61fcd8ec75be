/*
 * Rewrites moon catalogue text marked up with rich-text tags. Arrange lines up each starred moon
 * row's name, bracketed contract tag and trailing weather into measured columns using invisible
 * space tags, and RenderFuel pins the FUEL tag to the right edge; inserted spacing is tagged with
 * a link id so RemoveLayout and RestoreFuel can undo it before the next pass. When a row has
 * unrecognised trailing text or foreign layout tags, or would overflow the width, Arrange falls
 * back to PromoteToDetails, which strips contract and fuel from the moon line and places them in a
 * detached row built with MoonCatalogueDetailRow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility;

internal static class MoonCatalogueColumns
{
  private const string GapLink = "zenririx.catalogue-gap";

  /// <summary>
  /// Strips each gap that Padding inserted, together with its leading space; null or empty input is
  /// returned as given.
  /// </summary>
  internal static string RemoveLayout(string? text) =>
    string.IsNullOrEmpty(text) ? text! : Gap.Replace(text!, " ");

  internal static string RestoreFuel(string? text) =>
    string.IsNullOrEmpty(text) ? text! : RenderedFuel.Replace(
      text!,
      m => "<color=#FF5220>FUEL " + m.Groups["value"].Value + "</color>");

  /// <summary>
  /// Removes both the rendered and the raw form, plus one preceding space per match.
  /// </summary>
  internal static string RemoveFuel(string line) =>
    RemoveMatches(RemoveMatches(line, RenderedFuel), RawFuel);

  /// <summary>
  /// True when any foreign layout tag remains once fuel is removed, or when a line's text after
  /// nameEnd, minus fuel and contract, is not only weather; lines where nameEnd is negative are
  /// skipped.
  /// </summary>
  internal static bool RequiresDetails(string? text, System.Func<string, int> nameEnd)
  {
    if (ForeignLayout.IsMatch(RemoveFuel(text!))) return true;
    foreach (var line in text!.Split('\n'))
    {
      var index = nameEnd(line);
      if (index < 0) continue;
      var weather = RemoveMatches(RemoveFuel(line.Substring(index)), Contract);
      if (!IsWeather(weather)) return true;
    }
    return false;
  }

  // Keep FUEL attached to the row's end but draw it right-aligned at the
  // line's end. Each value is rendered at most once, so repeated refreshes
  // cannot compound the negative space.
  internal static string RenderFuel(string? text, string icon, System.Func<string, float> measure) =>
    RawFuel.Replace(text!, m =>
    {
      var value = icon + m.Groups["value"].Value;
      var width = measure(value) + 2f;
      // A non-finite or non-positive width leaves the tag as it was. Otherwise pos=100% jumps to
      // the line end and the negative space steps back by the measured width plus 2, so a value
      // measuring 30 gives space=-32.
      return !Finite(width) || width <= 0f ? m.Value :
        "<link=\"zenririx.catalogue-fuel\"><pos=100%><space=-" + Number(width) +
        "><color=#EFB939>" + value + "</color></link>";
    });

  internal static string FixedFuelCell(string digits, string icon, int width)
  {
    // The icon counts as one character whatever its length. Example: digits 120, a one-character
    // icon and width 6 give content 4 and two leading spaces; if content exceeds width, no padding
    // is added.
    var content = digits.Length + (icon.Length > 0 ? 1 : 0);
    return new string(' ', System.Math.Max(0, width - content)) + icon + digits;
  }

  internal static string Arrange(string? text, float availableWidth, System.Func<string, float> measure)
  {
    if (string.IsNullOrEmpty(text) || measure == null || !Finite(availableWidth) ||
        availableWidth <= 0f) return text!;
    text = RemoveLayout(text!);
    // Existing gaps are stripped before measuring; text that already has a detail row is returned
    // stripped but not rearranged.
    if (MoonCatalogueDetailRow.HasDetails(text)) return text;
    var lines = text.Split('\n');
    var rows = new List<Row>();
    var nameWidth = 0f;
    var contractWidth = 0f;
    var space = measure(" ");
    // The gap is twice the largest of 1, one space and one M advance: space 5, MM 20 and M 10 give
    // 20.
    var columnGap = Math.Max(1f, Math.Max(space, measure("MM") - measure("M"))) * 2f;
    if (!Finite(columnGap)) return PromoteToDetails(text);
    for (var i = 0; i < lines.Length; i++)
    {
      var line = lines[i];
      if (!MoonRow.IsMatch(line)) continue;
      var contract = Contract.Match(line);
      var fuel = FuelMatch(line);
      if (!contract.Success && !fuel.Success) continue;
      // Fuel is removed and a trailing carriage return is set aside, and the contract is matched
      // again because its index shifted.
      var working = RemoveFuel(line).TrimEnd('\r');
      contract = Contract.Match(working);
      var row = new Row
      {
        Index = i, Base = working, Fuel = fuel,
        Ending = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : string.Empty
      };
      if (contract.Success)
      {
        row.Name = working.Substring(0, contract.Index).TrimEnd();
        row.Contract = contract.Value;
        row.Weather = TrimVisibleStart(working.Substring(contract.Index + contract.Length));
        row.HasWeather = Tags.Replace(row.Weather, string.Empty).Trim().Length > 0;
        // One unrecognised row abandons columns for the whole text.
        if (!IsWeather(row.Weather) || ForeignLayout.IsMatch(row.Name)) return PromoteToDetails(text);
        nameWidth = Math.Max(nameWidth, measure(row.Name));
        contractWidth = Math.Max(contractWidth, measure(row.Contract));
      }
      rows.Add(row);
    }
    // Example: a widest name of 100 and a gap of 20 put contracts at 120; a widest contract of 60
    // puts weather at 200.
    var contractColumn = nameWidth + columnGap;
    var weatherColumn = contractColumn + contractWidth + columnGap;
    // This pass only validates, so either every row is rearranged or the whole text is promoted;
    // with width 400, fuel 40 and gap 20, a row may take at most 340.
    foreach (var row in rows)
    {
      var fuelText = row.Fuel.Success && row.Fuel.Groups["icon"].Success
        ? row.Fuel.Groups["icon"].Value + row.Fuel.Groups["value"].Value
        : row.Fuel.Value;
      var fuelWidth = row.Fuel.Success ? measure(fuelText) + 2f : 0f;
      var rowWidth = row.Contract == null
        ? measure(row.Base)
        : row.HasWeather
          ? weatherColumn + measure(row.Weather)
          : contractColumn + measure(row.Contract);
      if (!Finite(rowWidth) || !Finite(fuelWidth))
        return PromoteToDetails(text);
      if (rowWidth > availableWidth - (row.Fuel.Success ? fuelWidth + columnGap : 0f))
        return PromoteToDetails(text);
    }
    foreach (var row in rows)
    {
      var arranged = row.Base;
      if (row.Contract != null)
      {
        // Padding prepends a literal space, so it subtracts one space width: column 120, name 70
        // and space 5 give space=45.
        arranged = row.Name + Padding(contractColumn - measure(row.Name), space) + row.Contract;
        if (row.HasWeather)
          arranged += Padding(weatherColumn - contractColumn - measure(row.Contract), space);
        arranged += row.Weather;
      }
      // Fuel is appended in its original form after a single space.
      if (row.Fuel.Success) arranged = arranged + " " + row.Fuel.Value;
      lines[row.Index] = arranged + row.Ending;
    }
    return string.Join("\n", lines);
  }

  internal static string PromoteToDetails(string? text)
  {
    var lines = RemoveLayout(text).Split('\n');
    var result = new List<string>(lines.Length);
    for (var i = 0; i < lines.Length; i++)
    {
      var line = lines[i];
      if (!MoonRow.IsMatch(line)) { result.Add(line); continue; }
      var contract = Contract.Match(line);
      var fuel = FuelMatch(line);
      if (!contract.Success && !fuel.Success) { result.Add(line); continue; }
      var row = RemoveMatches(RemoveFuel(line), Contract);
      string contractField = string.Empty, fuelField = string.Empty;
      // A detail row already following the line is consumed and its fields reused, so promotion
      // never duplicates it; fields found on the moon line override them.
      if (i + 1 < lines.Length && MoonCatalogueDetailRow.TryRead(lines[i + 1], out contractField, out fuelField)) i++;
      if (contract.Success) contractField = MoonCatalogueDetailRow.Field(contract.Groups["value"].Value, true);
      if (fuel.Success) fuelField = MoonCatalogueDetailRow.Field(fuel.Groups["value"].Value, false);
      result.Add(row);
      result.Add("  " + MoonCatalogueDetailRow.Join(contractField, fuelField) +
                 (row.EndsWith("\r", StringComparison.Ordinal) ? "\r" : string.Empty));
    }
    return string.Join("\n", result);
  }

  private static Match FuelMatch(string line)
  {
    var rendered = RenderedFuel.Match(line);
    return rendered.Success ? rendered : RawFuel.Match(line);
  }

  private static bool IsWeather(string text) =>
    Weather.IsMatch(Tags.Replace(text, string.Empty).Trim());

  private static string Padding(float width, float spaceWidth) =>
    " <link=\"zenririx.catalogue-gap\"><space=" + Number(Math.Max(0f, width - spaceWidth)) + "></link>";

  /// <summary>
  /// Invariant culture keeps '.' as the decimal separator, which the [0-9.]+ patterns in Gap and
  /// RenderedFuel rely on.
  /// </summary>
  private static string Number(float value) =>
    value.ToString("0.###", CultureInfo.InvariantCulture);

  private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

  private static string RemoveMatches(string line, Regex pattern)
  {
    var matches = pattern.Matches(line);
    // Removing from the last match backwards keeps the earlier match indexes valid.
    for (var i = matches.Count - 1; i >= 0; i--)
    {
      var index = matches[i].Index;
      var length = matches[i].Length;
      if (index > 0 && line[index - 1] == ' ') { index--; length++; }
      line = line.Remove(index, length);
    }
    return line;
  }

  /// <summary>
  /// Skips leading whitespace but keeps leading tags, so ' &lt;b&gt; (Rain)' becomes
  /// '&lt;b&gt;(Rain)'; an unclosed '&lt;' stops the scan.
  /// </summary>
  private static string TrimVisibleStart(string text)
  {
    var tags = string.Empty;
    var i = 0;
    while (i < text.Length)
    {
      if (char.IsWhiteSpace(text[i])) { i++; continue; }
      if (text[i] != '<') break;
      var end = text.IndexOf('>', i);
      if (end < 0) break;
      tags += text.Substring(i, end - i + 1);
      i = end + 1;
    }
    return tags + text.Substring(i);
  }

  private static readonly Regex Gap = new(" ?<link=\"zenririx.catalogue-gap\"><space=[0-9.]+></link>",
    RegexOptions.CultureInvariant);
  private static readonly Regex Contract = new("<color=#00D7E6>\\[(?<value>[^<>\\r\\n\\]]+)\\]</color>",
    RegexOptions.CultureInvariant);
  private static readonly Regex RawFuel = new("<color=#FF5220>FUEL (?<value>[^<>\\r\\n]+)</color>",
    RegexOptions.CultureInvariant);
  /// <summary>
  /// The closing link is required only when the opening link was captured, through the conditional
  /// group.
  /// </summary>
  private static readonly Regex RenderedFuel =
    new("(?<owned><link=\"zenririx.catalogue-fuel\">)?" +
        "<pos=100%><space=-[0-9.]+><color=#EFB939>(?<icon><sprite name=\"ship_fuel\" tint=1>|FUEL)" +
        "(?<value>[^<>\\r\\n]+)</color>(?(owned)</link>)",
      RegexOptions.CultureInvariant);
  private static readonly Regex Tags = new("<[^>]*>", RegexOptions.CultureInvariant);
  private static readonly Regex MoonRow = new("^(?:\\s|<[^>]*>)*\\*",
    RegexOptions.CultureInvariant);
  private static readonly Regex ForeignLayout = new(
    "<(?:pos|space|indent|line-indent|width|align|margin|size|mspace|cspace|sprite|link|" +
    "font|b|i|voffset|rotate|nobr|style)\\b",
    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
  /// <summary>
  /// Also matches an empty string, so a row without weather passes.
  /// </summary>
  private static readonly Regex Weather = new(
    "^(?:(?:\\([^()\\r\\n]+\\)|\\[planetTime\\])\\s*)*$",
    RegexOptions.CultureInvariant);

  private sealed class Row
  {
    internal int Index;
    internal string Base = string.Empty;
    internal string Name = string.Empty;
    /// <summary>
    /// Null when the row has fuel but no contract tag; such rows keep their base text.
    /// </summary>
    internal string? Contract;
    internal string Weather = string.Empty;
    internal string Ending = string.Empty;
    internal bool HasWeather;
    internal System.Text.RegularExpressions.Match Fuel = Match.Empty;
  }
}
