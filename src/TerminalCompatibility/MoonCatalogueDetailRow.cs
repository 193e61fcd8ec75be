using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility;

// The contract-details detached row, identified by its closed grammar:
// "  " + optional cyan "Contract: name" + optional " | " + optional amber
// "Fuel: value". Only rows of exactly this shape are rewritten.
internal static class MoonCatalogueDetailRow
{
  /// <summary>
  /// The lookahead demands a color tag right after the two spaces, so a bare indented line never
  /// matches even though both groups are optional.
  /// </summary>
  private static readonly Regex OwnedRow = new(
    "^  (?=<color=)(?:(?<contract><color=#00D7E6>Contract: [^<>\\r\\n]+</color>)" +
    "(?: \\| )?)?(?<fuel><color=#EFB939>Fuel: [^<>\\r\\n]+</color>)?\\r?$",
    RegexOptions.CultureInvariant);

  internal static bool HasDetails(string? text)
  {
    if (string.IsNullOrEmpty(text)) return false;
    // Lines are split on '\n' only, so a trailing '\r' stays on each line and the pattern's
    // optional \r accepts it.
    foreach (var line in text!.Split('\n')) if (OwnedRow.IsMatch(line)) return true;
    return false;
  }

  internal static bool TryRead(string line, out string contractField, out string fuelField)
  {
    var match = OwnedRow.Match(line);
    // On a failed match both groups read as empty strings, so callers get empty fields rather than
    // null.
    contractField = match.Groups["contract"].Value;
    fuelField = match.Groups["fuel"].Value;
    return match.Success;
  }

  internal static string Field(string? value, bool contract)
  {
    // Angle brackets are stripped and line breaks flattened so a value cannot open a tag or split
    // the row; a value that becomes blank yields no field at all.
    var plain = value?.Replace("<", "", System.StringComparison.Ordinal)
      .Replace(">", "", System.StringComparison.Ordinal)
      .Replace("\r", " ", System.StringComparison.Ordinal)
      .Replace("\n", " ", System.StringComparison.Ordinal);
    if (string.IsNullOrWhiteSpace(plain)) return string.Empty;
    return contract
      ? "<color=#00D7E6>Contract: " + plain + "</color>"
      : "<color=#EFB939>Fuel: " + plain + "</color>";
  }

  /// <summary>
  /// The separator appears only when both fields are present, keeping the row inside the grammar
  /// OwnedRow accepts.
  /// </summary>
  internal static string Join(string contractField, string fuelField) =>
    contractField + (contractField.Length > 0 && fuelField.Length > 0 ? " | " : "") + fuelField;

  // Set one field in the detached row that follows a line, or start one for a
  // line that has none. Never touches anything that is not that row.
  internal static string Annotate(string? text, System.Func<string, string?> resolve, bool contract)
  {
    if (string.IsNullOrEmpty(text)) return text!;
    var lines = text!.Split('\n');
    var result = new List<string>(lines.Length);
    for (var i = 0; i < lines.Length; i++)
    {
      var line = lines[i];
      result.Add(line);
      var value = resolve(line);
      var next = i + 1 < lines.Length ? OwnedRow.Match(lines[i + 1]) : Match.Empty;
      // A line with nothing to add and no owned row after it is passed through unchanged.
      if (value == null && !next.Success) continue;
      var contractField = next.Success ? next.Groups["contract"].Value : string.Empty;
      var fuelField = next.Success ? next.Groups["fuel"].Value : string.Empty;
      if (next.Success) i++; // replace the owned row instead of duplicating it
      var field = Field(value, contract);
      if (contract) contractField = field; else fuelField = field;
      var detail = Join(contractField, fuelField);
      // When the last field is cleared the whole detail row is dropped rather than left as bare
      // indentation.
      if (detail.Length > 0)
        result.Add("  " + detail + (line.EndsWith("\r", System.StringComparison.Ordinal) ? "\r" : ""));
    }
    return string.Join("\n", result);
  }
}
