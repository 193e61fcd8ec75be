/*
 * Times a HUD alert line. Show starts a reveal, a reading hold and an entrance. Tick moves every
 * clock forward by the frame time, and the read-only properties turn those clocks into alpha,
 * offset, pulse and scroll values for a view to sample. ChangeMessage starts a text fade-out. When
 * Tick finishes that fade, it resets scroll and hold, returns true on that frame and fades the new
 * text in. One frame's time is split across fade-out, fade-in and hold, so a long frame can pass
 * through several phases. Clear zeroes everything and is the first step of Show.
 */
using System;

namespace TelviVia.Contracts._Shared;

internal sealed class ContractHudAlertMotion
{
    /// <summary>
    /// Alpha ramps from 0 to 1 over this many seconds of age.
    /// </summary>
    internal const float RevealSeconds = 0.35f;
    internal const float ReadSeconds = 2.5f;
    internal const float FadeOutSeconds = 0.12f;
    internal const float FadeInSeconds = 0.2f;
    /// <summary>
    /// Once the hold is used up, the remaining frame time scrolls at this rate; for example, 0.1 s
    /// left over adds 3.5 units.
    /// </summary>
    internal const float ScrollUnitsPerSecond = 35f;

    /// <summary>
    /// The entrance eases the line across EntranceTravelUnits over this time; for example, 19 units
    /// in 0.3 s.
    /// </summary>
    internal const float EntranceSeconds = 0.30f;
    internal const float EntranceTravelUnits = 19f;

    private enum Transition { None, Out, In }

    /// <summary>
    /// Out while the old text fades, In while the new text fades in, None otherwise.
    /// </summary>
    private Transition _transition;
    private double _age;
    private double _transitionAge;
    /// <summary>
    /// Seconds still to wait before ScrollDistance starts to grow.
    /// </summary>
    private double _hold;
    private double _entranceAge;
    /// <summary>
    /// Text alpha captured when a fade-out begins, so a change that arrives mid fade-in fades down
    /// from its partial level instead of jumping to full.
    /// </summary>
    private float _fadeFrom;
    private bool _active;
    private bool _entering;
    /// <summary>
    /// Set by ChangeMessage(true); when the pending swap completes, it replays the entrance.
    /// </summary>
    private bool _enterAtSwap;

    internal double ScrollDistance { get; private set; }

    internal bool WaitingToSwap => _transition == Transition.Out;

    /// <summary>
    /// Linear ramp; for example, at an age of 0.175 s the result is 0.5.
    /// </summary>
    internal float Alpha => _active ? Clamp(_age / RevealSeconds) : 0f;

    /// <summary>
    /// For example, a fade-out starting from 1 gives 0.5 at 0.06 s; a fade-in gives 0.5 at 0.1 s.
    /// </summary>
    internal float TextAlpha => _transition switch
    {
        Transition.Out => _fadeFrom * (1f - Clamp(_transitionAge / FadeOutSeconds)),
        Transition.In => Clamp(_transitionAge / FadeInSeconds),
        _ => 1f,
    };

    /// <summary>
    /// Half-sine bump between 0.25 s and 0.65 s of age, peaking at 1.16 at 0.45 s and 1 everywhere
    /// else.
    /// </summary>
    internal float PulseGain =>
        _active && _age >= 0.25 && _age < 0.65
            ? 1f + 0.16f * (float)Math.Sin(Math.PI * (_age - 0.25) / 0.40)
            : 1f;

    // Eased 0 to 1 across the opening.
    internal float EntranceProgress
    {
        get
        {
            if (!_active || !_entering)
            {
                return 1f;
            }
            // Smoothstep on the clamped fraction; t = 0.25 gives 0.15625, t = 0.5 gives 0.5.
            float t = Clamp(_entranceAge / EntranceSeconds);
            return t * t * (3f - 2f * t);
        }
    }

    /// <summary>
    /// EntranceProgress reports 1 while inactive, so this gate is what makes an inactive alert
    /// invisible.
    /// </summary>
    internal float EntranceAlpha => _active ? EntranceProgress : 0f;

    /// <summary>
    /// Slides from the full 19 units down to 0 as the eased progress rises.
    /// </summary>
    internal float EntranceOffset => _active && _entering ? (1f - EntranceProgress) * EntranceTravelUnits : 0f;

    // The entrance's clock. Infinity once settled, and restarts with each opening.
    internal float EntranceElapsed => !_active ? 0f : _entering ? (float)_entranceAge : float.PositiveInfinity;

    internal void Show()
    {
        Clear();
        _active = true;
        // The first hold covers the reveal plus the reading time, 2.85 s in total, before any
        // scrolling.
        _hold = (double)RevealSeconds + ReadSeconds;
        _entering = true;
    }

    internal void ChangeMessage(bool enter = false)
    {
        if (!_active)
        {
            return;
        }
        // The opening's setup, folded into a resumed fade-out rather than dropped.
        _enterAtSwap |= enter;
        // A fade-out is already running, so only the enter flag above is merged and the fade keeps
        // its progress.
        if (WaitingToSwap)
        {
            return;
        }
        // If a fade-in is halfway (TextAlpha 0.5), the new fade-out starts from 0.5.
        _fadeFrom = TextAlpha;
        _transition = Transition.Out;
        _transitionAge = 0.0;
    }

    /// <summary>
    /// Returns -1 when the belt centre is greater than the card centre, and +1 otherwise, including
    /// when they are equal.
    /// </summary>
    internal static float TowardCard(float beltCenterY, float cardCenterY)
            => beltCenterY > cardCenterY ? -1f : 1f;

    internal bool Tick(float deltaTime)
    {
        // Zero, negative, NaN or infinite frame times change nothing, so the clocks only move by
        // finite positive amounts.
        if (!_active || deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
        {
            return false;
        }
        double seconds = deltaTime;
        _age += seconds;
        // The entrance takes the whole frame here; an entrance started at the swap below receives
        // only the time after the fade-out.
        AdvanceEntrance(seconds);

        bool swapped = false;
        if (_transition == Transition.Out)
        {
            // The fade-out takes only what it still needs; with 0.05 s left and a 0.2 s frame, it
            // spends 0.05 s and passes 0.15 s on.
            double spent = Math.Min(seconds, Math.Max(0.0, FadeOutSeconds - _transitionAge));
            _transitionAge += spent;
            seconds -= spent;
            if (_transitionAge < FadeOutSeconds)
            {
                return false;
            }
            // The swap: scroll restarts and the hold is reading time only, since the reveal is not
            // replayed.
            _transition = Transition.In;
            _transitionAge = 0.0;
            ScrollDistance = 0.0;
            _hold = ReadSeconds;
            swapped = true;
            if (_enterAtSwap)
            {
                // The part of the frame left after the fade-out also drives the new entrance.
                StartEntranceAtSwap(seconds);
            }
        }

        if (_transition == Transition.In)
        {
            // Same split for the fade-in; if the frame ends mid fade-in, swapped is still returned
            // so the swap is reported.
            double spent = Math.Min(seconds, Math.Max(0.0, FadeInSeconds - _transitionAge));
            _transitionAge += spent;
            seconds -= spent;
            if (_transitionAge < FadeInSeconds)
            {
                return swapped;
            }
            _transition = Transition.None;
        }

        // The hold absorbs time first; for example, with 0.02 s of hold and 0.1 s left, 0.08 s
        // scrolls, which is 2.8 units.
        double held = Math.Min(seconds, _hold);
        _hold -= held;
        seconds -= held;
        ScrollDistance += seconds * ScrollUnitsPerSecond;
        return swapped;
    }

    internal void Clear()
    {
        _active = false;
        _age = _transitionAge = _hold = _entranceAge = 0.0;
        _transition = Transition.None;
        // Resetting to 1 makes a fade-out from a fresh state start at full alpha.
        _fadeFrom = 1f;
        ScrollDistance = 0.0;
        _entering = _enterAtSwap = false;
    }

    // Extends the hold by the part of the entrance the fade-in does not cover,
    // then feeds the leftover frame time into the entrance.
    private void StartEntranceAtSwap(double leftover)
    {
        _enterAtSwap = false;
        // Adds 0.30 - 0.20 = 0.10 s of hold. If an entrance is already running, only the hold
        // grows.
        _hold += Math.Max(0.0, EntranceSeconds - FadeInSeconds);
        if (_entering)
        {
            return;
        }
        _entering = true;
        _entranceAge = 0.0;
        // The entrance starts at the swap moment, so only the leftover time is counted.
        AdvanceEntrance(leftover);
    }

    private void AdvanceEntrance(double seconds)
    {
        if (!_entering)
        {
            return;
        }
        _entranceAge += seconds;
        // Ends the entrance; EntranceElapsed then reports infinity and EntranceOffset reports 0.
        if (_entranceAge >= EntranceSeconds)
        {
            _entering = false;
        }
    }

    private static float Clamp(double value) => (float)Math.Max(0.0, Math.Min(1.0, value));
}
