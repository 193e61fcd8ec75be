using System;
using TelviVia.Contracts._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>Owns the shared preparation slice for one frame and keeps the planning/navigation lanes fairly interleaved.</summary>
internal sealed class BlacksitePreparationLane
{
    /// <summary>
    /// This lane's share per frame; Fits also caps the whole shared budget at 2.0 ms.
    /// </summary>
    internal const double SliceMilliseconds = 1.5;
    // Each unit kind keeps its own cost estimate; a new measurement replaces
    // it only when larger, otherwise the old estimate decays, so a transient
    // spike cannot price its unit out for good.
    internal const double CostDecay = 0.8;
    private const int UnitKinds = 9;
    internal double ChargedMilliseconds { get; private set; }
    private readonly ContractRuntimeFrameBudget _budget;
    private BlacksitePreparationOwner _owner;
    private double _frameSpent;
    private readonly ContractFrameDeferral _deferral = new();
    internal int DeferredFrames => _deferral.DeferredFrames;
    // Indexed by the unit's cast.
    private readonly double[] _cost = new double[UnitKinds];
    private readonly bool[] _priced = new bool[UnitKinds];
    // int.MinValue is what no frame could ever be.
    private const int NoFrame = int.MinValue;
    // Per owner: the frame each one last asked for/claimed a turn, indexed by
    // the owner's cast.
    private readonly int[] _asked = { NoFrame, NoFrame };
    private readonly int[] _claimed = { NoFrame, NoFrame };
    private int _frame = NoFrame;
    // A held plan through a given frame: nothing moves until then, so neither
    // owner may open a frame.
    private int _heldThrough = NoFrame;

    internal BlacksitePreparationLane(ContractRuntimeFrameBudget budget)
    {
        _budget = budget;
    }

    /// <summary>The owner whose work opened the given frame, or null when that frame is not the open one.</summary>
    internal BlacksitePreparationOwner? FrameOwner(int frame) =>
        frame == _frame ? _owner : null;

    /// <summary>Work that holds its plans has nothing to advance and may yield
    /// through the given frame.</summary>
    internal void HoldThrough(int lastHeldFrame)
    {
        if (lastHeldFrame > _heldThrough) _heldThrough = lastHeldFrame;
    }

    /// <summary>Runs every unit the owner can still spend this frame, then returns the count.</summary>
    internal int Advance(BlacksitePreparationOwner owner, IBlacksitePreparationWork work, int frame,
        bool claim = false)
    {
        var unit = work.NextUnit();
        if (unit == BlacksitePreparationUnit.None) return 0;
        // A claim always opens a new frame; a plain admission may yield or be deferred.
        if (claim ? !Claim(owner, unit, frame) : !TryAdmit(owner, unit, frame)) return 0;
        var units = 0;
        do
        {
            Charge(unit, frame, work.RunNextUnit());
            units++;
            unit = work.NextUnit();
        } while (unit != BlacksitePreparationUnit.None && TryAdmit(owner, unit, frame));
        return units;
    }

    internal bool TryAdmit(BlacksitePreparationOwner owner, BlacksitePreparationUnit unit, int frame)
    {
        var index = (int)owner;
        _asked[index] = frame;
        // Fits needs a priced unit, so a unit kind's first run only ever happens as the first unit
        // of a frame.
        if (frame == _frame) return Fits(owner, unit, frame);
        if (frame <= _heldThrough || Yields(index, 1 - index, frame)) return false;
        if (!_deferral.TryRun(_budget, frame)) return false;
        Open(owner, frame);
        return true;
    }

    internal bool Claim(BlacksitePreparationOwner owner, BlacksitePreparationUnit unit, int frame)
    {
        var index = (int)owner;
        // A claim clears deferral, so the next plain admission starts from a fresh deferral count.
        _asked[index] = _claimed[index] = frame;
        _deferral.Reset();
        if (frame == _frame) return Fits(owner, unit, frame);
        Open(owner, frame);
        return true;
    }

    private bool Fits(BlacksitePreparationOwner owner, BlacksitePreparationUnit unit, int frame)
    {
        if (owner != _owner) return false;
        var index = (int)unit;
        var charge = _cost[index];
        // Example: 1.0 ms spent plus a 0.6 ms estimate gives 1.6, over the 1.5 slice, so refused.
        return _priced[index] && _frameSpent + charge < SliceMilliseconds
            && _budget.Spent(frame) + charge < 2.0;
    }

    internal void Charge(BlacksitePreparationUnit unit, int frame, double milliseconds)
    {
        if (milliseconds < 0) milliseconds = 0;
        var index = (int)unit;
        // Example: estimate 2.0, measured 0.5 gives max(0.5, 1.6) = 1.6; another 0.5 gives 1.28.
        _cost[index] = _priced[index] ? Math.Max(milliseconds, _cost[index] * CostDecay) : milliseconds;
        _priced[index] = true;
        // Time charged outside the open frame still reaches the shared budget but not this slice.
        if (frame == _frame) _frameSpent += milliseconds;
        _budget.Charge(frame, milliseconds);
        ChargedMilliseconds += milliseconds;
    }

    /// <summary>A pass's own time net of whatever units already charged inside the pass, so the remainder charges exactly once.</summary>
    internal double UnchargedPassMilliseconds(double chargedAtPassStart, double passMilliseconds) =>
        Math.Max(0, passMilliseconds - (ChargedMilliseconds - chargedAtPassStart));

    /// <summary>
    /// Unit cost estimates survive a round reset.
    /// </summary>
    internal void ResetRound()
    {
        _deferral.Reset();
        _frame = NoFrame;
        _frameSpent = 0;
        for (var index = 0; index < _asked.Length; index++) _asked[index] = _claimed[index] = NoFrame;
    }

    /// <summary>
    /// frame - 1 counts the previous frame as recent.
    /// </summary>
    private bool Yields(int self, int other, int frame)
    {
        // A rival's recent claim outranks this owner regardless of who paid last.
        if (_claimed[other] >= frame - 1) return true;
        // And the reverse: an owner that just claimed keeps its turn.
        if (_claimed[self] >= frame - 1) return false;
        // Otherwise the owner of the last frame gives way to a rival that asked recently.
        return _frame != NoFrame && (int)_owner == self && _asked[other] >= frame - 1;
    }

    private void Open(BlacksitePreparationOwner owner, int frame)
    {
        _frame = frame;
        _owner = owner;
        _frameSpent = 0;
    }

    /// <summary>The process-wide lane, framed against the process-wide contract frame budget.</summary>
    internal static readonly BlacksitePreparationLane Shared = new(ContractRuntimeFrameBudget.Shared);
}
