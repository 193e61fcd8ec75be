/*
 * Tracks one prefab's material preparation as a small state machine that moves from Collect to
 * Warm to Done, and keeps timing statistics for it. Track starts a cycle. The caller reports each
 * collect unit with Collected and each warm unit with Warmed, and logs unit timings with
 * RecordUnit. IsDone tells the caller when the tracked prefab has finished, and Abandon or
 * ResetRound ends a cycle early.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>Tracks the collect/warm progress of one prefab's materials across frames, 16 renderers per collect unit.</summary>
internal sealed class BlacksiteShipMaterialStaging
{
    /// <summary>
    /// Starts as Done, so an untracked instance offers no work.
    /// </summary>
    internal BlacksiteShipMaterialStage Stage { get; private set; } = BlacksiteShipMaterialStage.Done;
    internal const int MaterialsPerCollectUnit = 16;
    internal const int VariantsPerWarmUnit = 1;
    internal int Cursor { get; private set; }
    internal int Units { get; private set; }
    internal int Frames { get; private set; }
    internal double TotalMilliseconds { get; private set; }
    internal double MaxUnitMilliseconds { get; private set; }
    private object _prefab;
    private bool _tracking;
    private int _variants;
    private int _warmed;
    private int _lastFrame;

    /// <summary>Begins one collect/warm cycle for a prefab; re-tracking the same prefab is ignored so a turn can be offered each frame without restarting.</summary>
    internal bool Track(object prefab)
    {
        // Uses reference comparison: the same instance is ignored, and a different prefab restarts
        // everything. A null prefab is tracked but goes straight to Done.
        if (_tracking && prefab == _prefab) return false;
        _tracking = true;
        _prefab = prefab;
        Restart(prefab == null ? BlacksiteShipMaterialStage.Done : BlacksiteShipMaterialStage.Collect);
        return true;
    }

    internal bool IsDone(object prefab) => _tracking && prefab == _prefab
        && Stage == BlacksiteShipMaterialStage.Done;

    internal void Collected(int renderers, int totalRenderers, int variants)
    {
        if (Stage != BlacksiteShipMaterialStage.Collect) return;
        Cursor += renderers;
        // Cursor counts the renderers collected so far. For example, 40 renderers reported in
        // steps of 16 reach 16, 32, then 48, and only the third call moves on: to Warm when there
        // are variants, otherwise to Done.
        if (Cursor < totalRenderers) return;
        _variants = variants;
        Stage = variants > 0 ? BlacksiteShipMaterialStage.Warm : BlacksiteShipMaterialStage.Done;
    }

    internal void Warmed(bool complete)
    {
        if (Stage != BlacksiteShipMaterialStage.Warm) return;
        _warmed++;
        // Warming ends early when a unit reports complete, or after one call per variant.
        if (!complete && _warmed < _variants) return;
        Stage = BlacksiteShipMaterialStage.Done;
    }

    internal void Abandon()
    {
        // The prefab stays tracked, so IsDone then returns true and a later Track of the same
        // prefab is ignored.
        if (_tracking) Stage = BlacksiteShipMaterialStage.Done;
    }

    internal void RecordUnit(int frame, double milliseconds)
    {
        // Counts distinct frames that had work. The first unit counts a frame even when that frame
        // matches the 0 left in _lastFrame.
        if (Units == 0 || frame != _lastFrame) Frames++;
        _lastFrame = frame;
        Units++;
        TotalMilliseconds += milliseconds;
        if (milliseconds > MaxUnitMilliseconds) MaxUnitMilliseconds = milliseconds;
    }

    /// <summary>Drops an unfinished cycle at round end; returns whether one was dropped.</summary>
    internal bool ResetRound()
    {
        // A finished cycle is kept, so IsDone stays true for its prefab across the round reset.
        if (!_tracking || Stage == BlacksiteShipMaterialStage.Done) return false;
        _tracking = false;
        _prefab = null;
        Restart(BlacksiteShipMaterialStage.Done);
        return true;
    }

    private void Restart(BlacksiteShipMaterialStage stage)
    {
        Stage = stage;
        Cursor = 0;
        _variants = 0;
        _warmed = 0;
        Units = 0;
        Frames = 0;
        TotalMilliseconds = 0;
        MaxUnitMilliseconds = 0;
        _lastFrame = 0;
    }
}
