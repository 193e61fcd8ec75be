/*
 * Hands out the three rise-effect stages one per frame after Queue, or all remaining stages at
 * once through FlushRemaining. _next counts the stages already emitted and equals StageCount when
 * nothing is pending.
 */
namespace TelviVia.Escalations.Congregation;

/// <summary>One frame may emit at most one stage.</summary>
internal sealed class RiseEffectSchedule
{
    internal const int StageCount = 3;

    private int _next = StageCount;
    private int _lastFrame;

    internal int Remaining => StageCount - _next;

    internal void Queue(int frame)
    {
        // Queue records its own frame as the last emitting one, so the first stage comes out on a
        // later frame.
        _next = 0;
        _lastFrame = frame;
    }

    internal SeraphimRiseEffectStage TakeNext(int frame)
    {
        if (_next >= StageCount || frame == _lastFrame) return SeraphimRiseEffectStage.None;
        _lastFrame = frame;
        return StageAt(_next++);
    }

    /// <summary>Immediately emits all pending stages in authored order.</summary>
    internal int FlushRemaining(SeraphimRiseEffectStage[] into)
    {
        int written = 0;
        while (_next < StageCount && into != null && written < into.Length) into[written++] = StageAt(_next++);
        // Stages that do not fit into the array, or all of them when it is null, are dropped.
        _next = StageCount;
        return written;
    }

    /// <summary>
    /// Index 0 maps to enum value 1.
    /// </summary>
    private static SeraphimRiseEffectStage StageAt(int index) => (SeraphimRiseEffectStage)(index + 1);
}
