/*
 * Gathers what the contract card should show (title, icon, staged objective rows and step, side
 * line, fault, result and belt text) into one shared HudContractCardState. Publish normalises its
 * inputs, then Write compares every field with the current state. Only when something differs does
 * Write copy the values, bump SectionsRevision if the side or fault changed, and raise Changed;
 * its bool return tells the caller whether anything changed. Callers stage Rows and Step, then
 * publish. PublishHidden empties the whole card, and PublishBeltHidden drops only the belt text.
 */
using System;
using System.Collections.Generic;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

// Owns the belt card's structured state, independent from any particular view.
// Views observe Changed.
internal sealed class ContractHudCardSource : IHudContractCardSource, IHudSurfaceSource
{
    private const string SalvageIconName = "contract-salvage";

    /// <summary>
    /// The same object for the life of the source; Write mutates it in place, so holders of Current
    /// see updates without re-fetching.
    /// </summary>
    private readonly HudContractCardState _current = new();
    /// <summary>
    /// Staging list that callers fill through Rows; Write copies it into the state's Objectives.
    /// </summary>
    private readonly List<HudCheckRow> _rows = new(4);
    /// <summary>
    /// Cache for the icon name, rebuilt only when the contract kind changes.
    /// </summary>
    private MoonContractType _iconKind;
    private string _iconName = SalvageIconName;

    public event Action Changed;

    public HudContractCardState Current => _current;

    internal List<HudCheckRow> Rows => _rows;

    internal ContractHudCardStep Step { get; set; }

    /// <summary>
    /// Counts changes to side presence, side text or fault; a change of side state alone does not
    /// count.
    /// </summary>
    internal int SectionsRevision { get; private set; }

    // A card view's preferred height wins over the stock height when it has one.
    internal static float CardHeight(float stockHeight, HudSurfaceAttachment attachment)
    {
        return attachment is IHudContractCardView cardView
                && cardView.PreferredHeight > 0f
                ? cardView.PreferredHeight
                : stockHeight;
    }

    /// <summary>
    /// Only a card-view attachment can change the height, and only when its preferred height is
    /// positive.
    /// </summary>
    internal static float BeltChangedHeight(float currentHeight, HudSurfaceAttachment attachment)
    {
        return attachment is IHudContractCardView
                ? CardHeight(currentHeight, attachment)
                : currentHeight;
    }

    internal bool Publish(
            MoonContractType kind, string title, bool hasSide, HudCheckRow side, string fault,
            string result, string beltText, bool beltLethal, int sideVisibleCharacters = -1)
    {
        bool hasResult = !string.IsNullOrEmpty(result);
        if (hasResult)
        {
            // A result clears the staged step and every other section.
            ClearStaged();
            hasSide = false;
            side = default;
            fault = null;
            beltText = null;
            beltLethal = false;
        }
        else
        {
            // An empty result becomes null, so Write compares and stores a single form.
            result = null;
        }
        if (string.IsNullOrEmpty(fault))
        {
            fault = null;
        }
        if (string.IsNullOrEmpty(beltText))
        {
            beltText = null;
            beltLethal = false;
        }
        if (!hasSide)
        {
            side = default;
        }
        // -1 shows the whole side line.
        if (!hasSide || sideVisibleCharacters < 0)
        {
            sideVisibleCharacters = -1;
        }
        // There is no icon while a result is shown or when the title is empty.
        string iconName = hasResult || string.IsNullOrEmpty(title) ? null : IconNameOf(kind);
        return Write(title, iconName, _rows, Step, hasSide, side, sideVisibleCharacters, fault, result, beltText, beltLethal);
    }

    internal bool PublishHidden()
    {
        ClearStaged();
        // Returns false if the card was already empty.
        return Publish(MoonContractType.None, null, false, default, null, null, null, false);
    }

    internal void ClearStaged()
    {
        _rows.Clear();
        Step = default;
    }

    /// <summary>
    /// Passes the state's own Objectives list as rows; SameRows of a list with itself is true, so
    /// Write skips the Clear and AddRange that would empty it.
    /// </summary>
    internal bool PublishBeltHidden() => Write(
            _current.Title, _current.IconName, _current.Objectives,
            new ContractHudCardStep(
                _current.Goal, _current.GoalContext, _current.MarksDone, _current.MarksTotal, _current.Timer),
            _current.HasSide, _current.Side, _current.SideVisibleCharacters, _current.Fault, _current.Result,
            null, false);

    private bool Write(
            string title, string iconName, List<HudCheckRow> rows, ContractHudCardStep step,
            bool hasSide, HudCheckRow side, int sideVisibleCharacters, string fault, string result,
            string beltText, bool beltLethal)
    {
        // Null and empty texts compare equal, so switching between them counts as no change and
        // raises nothing.
        if (SameText(_current.Title, title)
                && SameText(_current.IconName, iconName)
                && SameRows(_current.Objectives, rows)
                && SameText(_current.Goal, step.Goal)
                && SameText(_current.GoalContext, step.GoalContext)
                && _current.MarksDone == step.MarksDone
                && _current.MarksTotal == step.MarksTotal
                && SameText(_current.Timer, step.Timer)
                && _current.HasSide == hasSide
                && SameRow(_current.Side, side)
                && _current.SideVisibleCharacters == sideVisibleCharacters
                && SameText(_current.Fault, fault)
                && SameText(_current.Result, result)
                && SameText(_current.BeltText, beltText)
                && _current.BeltLethal == beltLethal)
        {
            return false;
        }

        if (_current.HasSide != hasSide || !SameText(_current.Side.Text, side.Text)
                || !SameText(_current.Fault, fault))
        {
            SectionsRevision++;
        }

        _current.Title = title;
        _current.IconName = iconName;
        // The existing list is refilled rather than replaced, so the state keeps the same
        // Objectives instance.
        if (!SameRows(_current.Objectives, rows))
        {
            _current.Objectives.Clear();
            _current.Objectives.AddRange(rows);
        }
        _current.Goal = step.Goal;
        _current.GoalContext = step.GoalContext;
        _current.MarksDone = step.MarksDone;
        _current.MarksTotal = step.MarksTotal;
        _current.Timer = step.Timer;
        _current.HasSide = hasSide;
        _current.Side = side;
        _current.SideVisibleCharacters = sideVisibleCharacters;
        _current.Fault = fault;
        _current.Result = result;
        _current.BeltText = beltText;
        _current.BeltLethal = beltLethal;
        // Raised after every field is set, so handlers see a complete state.
        Changed?.Invoke();
        return true;
    }

    private string IconNameOf(MoonContractType kind)
    {
        if (kind != _iconKind)
        {
            _iconKind = kind;
            // Any kind other than None becomes "contract-" plus its lowercased name.
            _iconName = kind == MoonContractType.None
                    ? SalvageIconName
                    : "contract-" + kind.ToString().ToLowerInvariant();
        }
        return _iconName;
    }

    private static bool SameText(string a, string b)
    {
        // Null and "" are equal; other texts must match exactly (ordinal).
        return string.IsNullOrEmpty(a) ? string.IsNullOrEmpty(b) : string.Equals(a, b, StringComparison.Ordinal);
    }

    private static bool SameRow(HudCheckRow a, HudCheckRow b)
    {
        return a.State == b.State && SameText(a.Text, b.Text);
    }

    /// <summary>
    /// Order matters: the same rows in a different order count as changed.
    /// </summary>
    private static bool SameRows(List<HudCheckRow> a, List<HudCheckRow> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (!SameRow(a[i], b[i]))
            {
                return false;
            }
        }
        return true;
    }
}
