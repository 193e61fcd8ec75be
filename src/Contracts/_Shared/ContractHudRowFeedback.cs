namespace TelviVia.Contracts._Shared;

using System;
using System.Collections.Generic;

// One observation's feedback decision for one objective row.
internal enum ContractHudRowCue
{
    None,
    Complete,
    Fail,
    Progress
}

// Pure decision and timing core behind the per-row color feedback.
internal static class ContractHudRowFeedback
{
    internal const float SweepSeconds = 0.45f;
    internal const float SweepBand = 0.22f;
    internal const float GlowSeconds = 0.6f;
    internal const float RollSeconds = 0.3f;
    internal const float WordEventSeconds = 1.5f;

    // How long a cue can keep a row animating.
    internal const float LongestCueSeconds = WordEventSeconds;

    internal const float SweepStrength = 0.6f;
    internal const float GlowStrength = 0.75f;
    internal const float WordBrighten = 0.55f;
    internal const float WordDim = 0.45f;
    internal const float RollTravel = 0.55f;

    internal static ContractHudRowCue Decide(
        in MoonContractObjective previous, in MoonContractObjective current)
    {
        // Failure is sticky: once failed, no further cue fires until the row recovers, and the
        // recovering reading itself is silent.
        if (current.IsFailed)
            return previous.IsFailed ? ContractHudRowCue.None : ContractHudRowCue.Fail;
        if (previous.IsFailed) return ContractHudRowCue.None;

        if (current.IsComplete && !previous.IsComplete) return ContractHudRowCue.Complete;
        if (current.Complete != previous.Complete
            || current.Total != previous.Total) return ContractHudRowCue.Progress;
        return ContractHudRowCue.None;
    }

    // Which direction a row's numbers moved: the completed count when it
    // changed, the total otherwise.
    internal static int CounterDirection(
        in MoonContractObjective previous, in MoonContractObjective current)
    {
        int direction = Math.Sign(current.Complete - previous.Complete);
        // Example: 2/5 to 3/6 gives +1 from the count; 3/5 to 3/4 gives -1 from the total.
        return direction != 0 ? direction : Math.Sign(current.Total - previous.Total);
    }

    internal static bool ShowsCounter(in MoonContractObjective row)
        => row.Kind == MoonContractObjectiveKind.Action && row.Total > 1;

    // How strongly the reveal sweep lights a character. `position` is the
    // character's horizontal place in the row, left to right.
    internal static float SweepWeight(float age, float position)
    {
        if (age < 0f || age >= SweepSeconds) return 0f;
        // The head runs from -SweepBand to 1 + SweepBand, so the band fully enters and leaves the
        // row; at age 0.225 the head is 0.5.
        float head = -SweepBand + age / SweepSeconds * (1f + 2f * SweepBand);
        float distance = Math.Abs(position - head);
        return distance < SweepBand ? 1f - distance / SweepBand : 0f;
    }

    // Smooth rise and fall over a window, full strength in the middle.
    internal static float GlowLevel(float age)
        => Window(age, GlowSeconds);

    // 0..1 for a counter in flight, cubically settling.
    internal static float RollProgress(float age)
    {
        if (age < 0f || age >= RollSeconds) return 1f;
        float left = 1f - age / RollSeconds;
        // Example: at age 0.15 of 0.3, left is 0.5 and progress 0.875.
        return 1f - left * left * left;
    }

    internal static float WordEnvelope(float age)
        => Window(age, WordEventSeconds);

    // Shared per-frame modulation for every word artifact, so simultaneous
    // artifacts stay in step with the shared pulse.
    internal static float WordModulation(float now, float eventStart, bool requested)
    {
        float amount = requested ? 1f : WordEnvelope(now - eventStart);
        // Maps the shared pulse level 0..1 to -1..1, so the word alternately dims and brightens.
        return amount <= 0f ? 0f : amount * (2f * ContractHudWordPulse.Level(now) - 1f);
    }

    // When this event began, given the moment an earlier one began: a fresh
    // start once the earlier one is over, the earlier start during its first
    // half, and a mirrored start during its second half.
    internal static float Restart(float previousStart, float now, float duration)
    {
        float age = now - previousStart;
        // Example with duration 1.5: an event at age 1.0 restarts 0.5 earlier, so the sine
        // envelope continues from the same height on its rising side without a jump.
        return age < 0f || age >= duration
            ? now
            : age > duration * 0.5f ? now - (duration - age) : previousStart;
    }

    // The return directive's row, kept out of step-completion bookkeeping.
    internal static bool IsReturnRow(in MoonContractObjective row)
        => string.Equals(row.Key, "contract.return", StringComparison.Ordinal);

    // Motion cue for a step transition, in precedence order: a failure cue
    // outranks a finish flourish, which outranks a plain step.
    internal static ContractHudStepCue StepCue(
        bool failed, bool stepCompleted, bool stepsAllComplete)
    {
        if (failed) return ContractHudStepCue.Failed;
        if (!stepCompleted) return ContractHudStepCue.None;
        return stepsAllComplete ? ContractHudStepCue.Final : ContractHudStepCue.Intermediate;
    }

    // The character a literal '<' or '>' is rendered as after escaping.
    internal static char EscapedChar(char c) => c switch
    {
        '>' => '›',
        '<' => '‹',
        _ => c
    };

    // ── timing ──

    private static float Window(float age, float duration)
        => age < 0f || age >= duration ? 0f : (float)Math.Sin(Math.PI * age / duration);
}

// What one row's last reading was, and which feedback it started.
internal struct ContractHudRowState
{
    internal MoonContractObjective Last;
    internal string Key => Last.SignatureKey;
    internal ContractHudRowCue Cue;
    internal float SweepAt;
    internal float GlowAt;
    internal float WordAt;
    internal float RollAt;
    internal int RollDirection;
    internal bool RollComplete;
    internal bool RollTotal;
    internal bool Seen;
}

// Observation history turning consecutive readings into feedback decisions.
internal sealed class ContractHudRowFeedbackTracker
{
    private const float Never = float.NegativeInfinity;

    private readonly List<ContractHudRowState> _rows = new(8);
    private bool _stepCompleted;
    private bool _stepFailed;

    internal int Count => _rows.Count;
    internal ContractHudRowState this[int index] => _rows[index];

    // Bumps whenever a row's text changes or a row joins or leaves.
    internal int Revision { get; private set; }

    // The step cue decided by the most recent Observe.
    internal ContractHudStepCue StepCueThisObserve { get; private set; }

    internal void Observe(IReadOnlyList<MoonContractObjective> rows, float now, bool seedOnly)
    {
        _stepCompleted = false;
        _stepFailed = false;
        bool allComplete = true;
        for (int i = 0; i < _rows.Count; i++)
        {
            ContractHudRowState row = _rows[i];
            // Seen is reset so rows missing from this reading are removed below.
            row.Seen = false;
            _rows[i] = row;
        }

        int count = rows?.Count ?? 0;
        for (int r = 0; r < count; r++)
        {
            MoonContractObjective row = rows[r];
            // The return directive counts as finished for the final-step cue.
            allComplete &= row.IsComplete || ContractHudRowFeedback.IsReturnRow(in row);

            int index = IndexOf(row.SignatureKey);
            if (index < 0)
            {
                var fresh = new ContractHudRowState
                {
                    Last = row,
                    SweepAt = Never,
                    GlowAt = Never,
                    WordAt = Never,
                    RollAt = Never,
                    Seen = true,
                };
                // A row that first arrives already failed is a transition to
                // expose, unless the panel is only seeding.
                if (!seedOnly && row.IsFailed) Start(ref fresh, ContractHudRowCue.Fail, now);
                _rows.Add(fresh);
                Revision++;
                continue;
            }

            ContractHudRowState state = _rows[index];
            // Only the first row with a key is compared; later duplicates neither stamp nor change
            // Last.
            if (state.Seen) continue; // keyed duplicates share one timeline
            // Seeding records the reading without stamping, so panel setup never plays cues.
            if (!seedOnly) Stamp(ref state, in row, now);
            if (!string.Equals(state.Last.Text, row.Text, StringComparison.Ordinal))
                Revision++;
            state.Last = row;
            state.Seen = true;
            _rows[index] = state;
        }

        // Walks backward so RemoveAt does not shift indices still to be visited.
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            if (_rows[i].Seen) continue;
            _rows.RemoveAt(i);
            Revision++;
        }

        StepCueThisObserve = ContractHudRowFeedback.StepCue(_stepFailed, _stepCompleted, allComplete);
    }

    // Play one row's reveal sweep right away, independent of the tick cadence.
    internal bool PlayRevealSweep(string key, float now)
    {
        int index = IndexOf(key);
        if (index < 0) return false;
        ContractHudRowState state = _rows[index];
        state.Cue = ContractHudRowCue.Progress;
        state.SweepAt = now;
        _rows[index] = state;
        float until = now + ContractHudRowFeedback.SweepSeconds;
        // ActiveUntil only grows, so a short sweep never cuts off a longer running cue.
        if (until > ActiveUntil) ActiveUntil = until;
        return true;
    }

    internal float ActiveUntil { get; private set; } = Never;

    internal bool IsAnimating(float now)
    {
        ContractHudWordPulse.Prune(now);
        if (now < ActiveUntil) return true;
        for (int i = 0; i < _rows.Count; i++)
            if (ContractHudWordPulse.IsActive(_rows[i].Key, now)) return true;
        return false;
    }

    // Drop every row's memory.
    internal void Clear()
    {
        _rows.Clear();
        StepCueThisObserve = ContractHudStepCue.None;
        _stepCompleted = false;
        _stepFailed = false;
        ActiveUntil = Never;
        Revision++;
    }

    // ── bookkeeping ──

    private void Stamp(ref ContractHudRowState row, in MoonContractObjective current, float now)
    {
        ContractHudRowCue cue = ContractHudRowFeedback.Decide(row.Last, current);
        if (cue == ContractHudRowCue.None) return;
        Start(ref row, cue, now);

        // Changing numbers on a counter row also roll the counter.
        int direction = ContractHudRowFeedback.CounterDirection(row.Last, current);
        if (direction != 0 && ContractHudRowFeedback.ShowsCounter(current))
        {
            row.RollAt = now;
            row.RollDirection = direction;
            // Flags choose which digits roll: numerator, denominator, or both.
            row.RollComplete = row.Last.Complete != current.Complete;
            row.RollTotal = row.Last.Total != current.Total;
        }
    }

    private void Start(ref ContractHudRowState row, ContractHudRowCue cue, float now)
    {
        if (cue == ContractHudRowCue.Complete)
            _stepCompleted |= !ContractHudRowFeedback.IsReturnRow(in row.Last);
        else if (cue == ContractHudRowCue.Fail) _stepFailed = true;

        row.Cue = cue;
        // Progress plays a sweep and leaves the glow timestamp alone; Complete and Fail restart
        // the glow.
        if (cue == ContractHudRowCue.Progress) row.SweepAt = now;
        else row.GlowAt = ContractHudRowFeedback.Restart(
            row.GlowAt, now, ContractHudRowFeedback.GlowSeconds);
        row.WordAt = ContractHudRowFeedback.Restart(
            row.WordAt, now, ContractHudRowFeedback.WordEventSeconds);

        float persist = now + ContractHudRowFeedback.WordEventSeconds;
        if (persist > ActiveUntil) ActiveUntil = persist;
    }

    private int IndexOf(string key)
    {
        for (int i = 0; i < _rows.Count; i++)
            if (string.Equals(_rows[i].Key, key, StringComparison.Ordinal)) return i;
        return -1;
    }
}
