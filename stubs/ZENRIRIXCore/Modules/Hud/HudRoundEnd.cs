// Stands in for the ZENRIRIXCore shared library: the round-end report as a HUD surface source, read from the stock report and overridden by the owning package.
using System;
using System.Collections.Generic;
using TMPro;

namespace ZENRIRIXCore.Modules.Hud
{
    public enum HudRoundEndBeat
    {
        Reveal,
        Value,
        Confirm,
    }

    /// <summary>One player row of the report, at its slot in the stock layout.</summary>
    public readonly struct HudRoundEndRow
    {
        public HudRoundEndRow(int slot, string name, string notes)
        {
            Slot = slot;
            Name = name ?? string.Empty;
            Notes = notes ?? string.Empty;
        }

        public int Slot { get; }

        public string Name { get; }

        public string Notes { get; }
    }

    /// <summary>One footer box: its heading, value, optional detail, and whether it reads as a loss.</summary>
    public readonly struct HudRoundEndFooterCell
    {
        public HudRoundEndFooterCell(string heading, string value, string detail, bool negative)
        {
            Heading = heading ?? string.Empty;
            Value = value ?? string.Empty;
            Detail = detail;
            Negative = negative;
        }

        public string Heading { get; }

        public string Value { get; }

        public string Detail { get; }

        public bool Negative { get; }
    }

    /// <summary>What the report shows: the rows in slot order.</summary>
    public sealed class HudRoundEndState
    {
        private readonly List<HudRoundEndRow> _rows = new List<HudRoundEndRow>();

        public int RowCount => _rows.Count;

        public IReadOnlyList<HudRoundEndRow> Rows => _rows;

        internal void SetRows(IEnumerable<HudRoundEndRow> rows)
        {
            _rows.Clear();
            _rows.AddRange(rows);
        }
    }

    /// <summary>Which package declared that it fills the report's rows.</summary>
    public static class HudRoundEndRowCapacity
    {
        private static readonly HashSet<string> Owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void DeclareOwner(string ownerId)
        {
            if (!string.IsNullOrEmpty(ownerId)) Owners.Add(ownerId);
        }
    }

    /// <summary>Marks on the report that a package, not the stock UI, stamps.</summary>
    public static class HudRoundEndStamps
    {
        /// <summary>Set by the package that stamps the scrap-lost figure itself.</summary>
        public static bool ScrapLostOwned;
    }

    /// <summary>
    /// The round-end surface source: rows read from the stock report, an override published by
    /// the owning package, and the footer reveal's per-cell beats.
    /// </summary>
    public sealed class HudRoundEndVanillaSource : IHudSurfaceSource
    {
        private sealed class CellState
        {
            internal bool Revealed;
            internal string Value;
            internal bool Confirmed;
        }

        private readonly HudRoundEndState _current = new HudRoundEndState();
        private readonly Dictionary<int, CellState> _cells = new Dictionary<int, CellState>();
        private readonly List<string> _notesOverride = new List<string>();
        private readonly List<HudRoundEndFooterCell> _footerOverride = new List<HudRoundEndFooterCell>();
        private bool _hasOverride;
        private string _titleOverride;
        private string _gradeOverride;
        private string _outcome;
        private bool _completed;
        private bool _revealing;

        public event Action Changed;

        public HudRoundEndState Current => _current;

        /// <summary>True while no theme package renders the report, so the stock report keeps it.</summary>
        public bool HandsReportToStock => HudThemePackages.RendererFor(HudSurface.Report) == null;

        /// <summary>Takes the rows from the stock report: every slot whose name label holds a name.</summary>
        public void ReadReport(HUDManager hud)
        {
            var rows = new List<HudRoundEndRow>();
            TextMeshProUGUI[] names = hud != null && hud.statsUIElements != null ? hud.statsUIElements.playerNamesText : null;
            TextMeshProUGUI[] notes = hud != null && hud.statsUIElements != null ? hud.statsUIElements.playerNotesText : null;
            if (names != null)
            {
                for (int slot = 0; slot < names.Length; slot++)
                {
                    string name = names[slot] != null ? names[slot].text : null;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string note = notes != null && slot < notes.Length && notes[slot] != null ? notes[slot].text : null;
                    rows.Add(new HudRoundEndRow(slot, name, note));
                }
            }
            _current.SetRows(rows);
            Changed?.Invoke();
        }

        public void SetReportOverride(string title, IReadOnlyList<string> notesBySlot, IReadOnlyList<HudRoundEndFooterCell> footerCells,
            string gradeOverride, string outcome, bool completed)
        {
            _hasOverride = true;
            _titleOverride = title;
            _notesOverride.Clear();
            if (notesBySlot != null) _notesOverride.AddRange(notesBySlot);
            _footerOverride.Clear();
            if (footerCells != null) _footerOverride.AddRange(footerCells);
            _gradeOverride = gradeOverride;
            _outcome = outcome;
            _completed = completed;
            Changed?.Invoke();
        }

        public void ClearReportOverride()
        {
            if (!_hasOverride) return;
            _hasOverride = false;
            _titleOverride = null;
            _notesOverride.Clear();
            _footerOverride.Clear();
            _gradeOverride = null;
            _outcome = null;
            _completed = false;
            Changed?.Invoke();
        }

        public void BeginReveal()
        {
            _cells.Clear();
            _revealing = true;
            Changed?.Invoke();
        }

        public void RevealCell(int slot)
        {
            Cell(slot).Revealed = true;
            Changed?.Invoke();
        }

        public void SetCellValue(int slot, string value)
        {
            CellState cell = Cell(slot);
            cell.Revealed = true;
            cell.Value = value;
            Changed?.Invoke();
        }

        public void ConfirmCell(int slot)
        {
            CellState cell = Cell(slot);
            cell.Revealed = true;
            cell.Confirmed = true;
            Changed?.Invoke();
        }

        public void EndReveal()
        {
            if (!_revealing) return;
            _revealing = false;
            Changed?.Invoke();
        }

        /// <summary>Forgets the rows, the override and the reveal.</summary>
        public void Clear()
        {
            _current.SetRows(Array.Empty<HudRoundEndRow>());
            _cells.Clear();
            _revealing = false;
            _hasOverride = false;
            _titleOverride = null;
            _notesOverride.Clear();
            _footerOverride.Clear();
            _gradeOverride = null;
            _outcome = null;
            _completed = false;
            Changed?.Invoke();
        }

        private CellState Cell(int slot)
        {
            if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
            if (!_cells.TryGetValue(slot, out CellState cell))
            {
                cell = new CellState();
                _cells.Add(slot, cell);
            }
            return cell;
        }
    }
}
