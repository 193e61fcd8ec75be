namespace TelviVia.Contracts._Shared;

/// <summary>
/// One bracket beside one block of the bracket card: a tick, a grow to the block's span, the
/// built bracket following the span, and the collapse. Driven by time and the block's span, so it
/// steps with no scene.
/// </summary>
internal sealed class ContractHudBracketSegment
{
    private ContractHudBracketPhase _phase = ContractHudBracketPhase.Hidden;
    private float _phaseStart;
    private float _collapseFrom;

    internal float Centre { get; private set; }
    internal float HalfSpan { get; private set; }
    internal bool EndTicksVisible { get; private set; }

    internal bool Visible => _phase == ContractHudBracketPhase.Tick
        || _phase == ContractHudBracketPhase.Grow
        || _phase == ContractHudBracketPhase.Built
        || _phase == ContractHudBracketPhase.Collapsing;

    /// <summary>
    /// Typing may start once the grow has passed its typing point, or once the bracket is built.
    /// </summary>
    internal bool TypewriterReady { get; private set; }

    internal void Reset()
    {
        _phase = ContractHudBracketPhase.Hidden;
        Centre = 0f;
        HalfSpan = 0f;
        EndTicksVisible = false;
        TypewriterReady = false;
    }

    /// <summary>
    /// Starts the tick; a segment already showing keeps its run.
    /// </summary>
    internal void Begin(float at)
    {
        if (_phase == ContractHudBracketPhase.Tick
            || _phase == ContractHudBracketPhase.Grow
            || _phase == ContractHudBracketPhase.Built)
        {
            return;
        }
        _phase = ContractHudBracketPhase.Tick;
        _phaseStart = at;
        TypewriterReady = false;
    }

    /// <summary>
    /// Only a grow in progress shrinks back; a built or ticking bracket closes at once.
    /// </summary>
    internal void Collapse(float now)
    {
        if (_phase == ContractHudBracketPhase.Grow)
        {
            _phase = ContractHudBracketPhase.Collapsing;
            _phaseStart = now;
            _collapseFrom = HalfSpan;
        }
        else if (_phase != ContractHudBracketPhase.Collapsing)
        {
            _phase = _phase == ContractHudBracketPhase.Hidden
                ? ContractHudBracketPhase.Hidden
                : ContractHudBracketPhase.Collapsed;
            HalfSpan = 0f;
        }
        EndTicksVisible = false;
        TypewriterReady = false;
    }

    internal void Step(float now, float centre, float halfSpan)
    {
        Centre = centre;
        if (halfSpan < 0f)
        {
            halfSpan = 0f;
        }

        if (_phase == ContractHudBracketPhase.Tick)
        {
            HalfSpan = System.Math.Min(halfSpan, ContractHudStyleMotion.BracketTickUnits * 0.5f);
            EndTicksVisible = false;
            if (now - _phaseStart < ContractHudStyleMotion.BracketTickSeconds)
            {
                return;
            }
            _phase = ContractHudBracketPhase.Grow;
            _phaseStart += ContractHudStyleMotion.BracketTickSeconds;
        }

        if (_phase == ContractHudBracketPhase.Grow)
        {
            float u = (now - _phaseStart) / ContractHudStyleMotion.BracketGrowSeconds;
            float tick = System.Math.Min(halfSpan, ContractHudStyleMotion.BracketTickUnits * 0.5f);
            HalfSpan = tick + ((halfSpan - tick) * ContractHudStyleMotion.Smoothstep(u));
            EndTicksVisible = true;
            TypewriterReady = u >= ContractHudStyleMotion.BracketTypewriterAt;
            if (u >= 1f)
            {
                _phase = ContractHudBracketPhase.Built;
                TypewriterReady = true;
            }
            return;
        }

        if (_phase == ContractHudBracketPhase.Built)
        {
            HalfSpan = halfSpan;
            EndTicksVisible = true;
            TypewriterReady = true;
            return;
        }

        if (_phase == ContractHudBracketPhase.Collapsing)
        {
            float u = (now - _phaseStart) / ContractHudStyleMotion.BracketCollapseSeconds;
            HalfSpan = _collapseFrom * (1f - ContractHudStyleMotion.Smoothstep(u));
            if (u >= 1f)
            {
                _phase = ContractHudBracketPhase.Collapsed;
                HalfSpan = 0f;
            }
            return;
        }

        HalfSpan = 0f;
        EndTicksVisible = false;
    }
}
