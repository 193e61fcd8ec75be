/*
 * Tracks containers by nonzero id through a single chance roll and queues the winners, releasing
 * at most one per frame. Stock marks an id eligible, or already decided for objectives; Open marks
 * it opened; Roll decides once when both hold and live is true; TryTake dequeues; Reset clears
 * everything.
 */
namespace TelviVia.Contracts.ShadowRaid;

internal sealed class ShadowRaidContainerEncounters
{
    internal void Open(ulong id)
    {
        if (id != 0UL)
            _opened.Add(id);
    }

    internal void Stock(ulong id, bool objective)
    {
        if (id == 0UL)
            return;
        if (objective)
        {
            // Objective ids count as decided, so NeedsRoll never selects them.
            _decided.Add(id);
            return;
        }
        _eligible.Add(id);
    }

    internal bool NeedsRoll(ulong id, bool live) =>
        live && _opened.Contains(id) && _eligible.Contains(id) && !_decided.Contains(id);

    internal bool Roll(ulong id, bool live, int chance, double unitRoll)
    {
        if (!NeedsRoll(id, live))
            return false;
        // Marked decided before the outcome is known, so a failed roll is never retried.
        _decided.Add(id);
        // With chance 25, the roll passes when unitRoll is below 0.25. A chance of 100 or more
        // always passes, and 0 or less never does.
        bool passed = chance >= 100 || (chance > 0 && unitRoll < chance / 100.0);
        if (passed)
            _pending.Enqueue(id);
        return passed;
    }

    internal bool TryTake(int frame, bool runtimeReady, out ulong id)
    {
        id = 0UL;
        // Starting at -1 lets frame 0 drain.
        if (!runtimeReady || _lastDrainFrame == frame || _pending.Count == 0)
            return false;
        _lastDrainFrame = frame;
        id = _pending.Dequeue();
        return true;
    }

    internal void Reset()
    {
        _opened.Clear();
        _eligible.Clear();
        _decided.Clear();
        _pending.Clear();
        _lastDrainFrame = -1;
    }

    private readonly System.Collections.Generic.HashSet<ulong> _opened = new();
    private readonly System.Collections.Generic.HashSet<ulong> _eligible = new();
    private readonly System.Collections.Generic.HashSet<ulong> _decided = new();
    private readonly System.Collections.Generic.Queue<ulong> _pending = new();
    private int _lastDrainFrame = -1;
}
