namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Multiplayer generation gate: one finisher is owned by exactly one generation, so a
/// stale begin, a second begin, a kill regression, or a kill after teardown does not drive gameplay.
/// Pure class, no Unity references.
///
/// ReleasedTeardown is terminal for the adopted generation: once released, no kill may land, and a
/// kill that does land resolves only its own victim.
/// </summary>
internal sealed class BundyFinisherGenerationGate
{
    internal uint Newest { get; private set; }
    internal bool Begun { get; private set; }
    internal bool Killed { get; private set; }
    internal bool Bled { get; private set; }
    internal bool Released { get; private set; }
    /// <summary>Presentation end recorded for the adopted generation.</summary>
    internal bool Ended { get; private set; }

    /// <summary>
    /// Adopt <paramref name="generation"/>: TRUE only when it is strictly newer than every generation
    /// seen so far (0 and stale/older generations are ignored), which re-opens every per-generation flag.
    /// </summary>
    internal bool TryBegin(uint generation)
    {
        // Generation 0 means "none" and is never adopted; equal generations are not re-begun, so a
        // duplicate begin is refused.
        if (generation == 0u || generation <= Newest)
        {
            return false;
        }

        Adopt(generation);
        Begun = true;
        return true;
    }

    /// <summary>
    /// Record the single terminal teardown: FALSE for 0/stale generations; TRUE for the exact adopted
    /// generation not yet released, or an unseen (lost-begin) generation that newly adopts its
    /// teardown alone. A second release of the same generation returns FALSE.
    /// </summary>
    internal bool TryRelease(uint generation)
    {
        if (generation == 0u || generation < Newest)
        {
            return false;
        }

        // A teardown for an unseen newer generation adopts it and releases at once, so its begin
        // and kill arriving later are refused.
        if (generation > Newest)
        {
            Adopt(generation);
        }
        else if (Released)
        {
            return false;
        }

        Released = true;
        return true;
    }

    /// <summary>Record presentation End once for the adopted, unreleased generation.</summary>
    internal bool EndPresentation(uint generation)
    {
        if (generation == 0u || generation != Newest || Ended || Released)
        {
            return false;
        }

        Ended = true;
        return true;
    }

    /// <summary>
    /// Record a KILL: stale generations are rejected; a newer generation adopts (kill-before-begin
    /// case: Begin is never re-run); a repeat of an adopted, already-Killed generation is Repeat; a
    /// kill is rejected once Released, so a delayed foreign kill can never land.
    /// </summary>
    internal BundyFinisherKillVerdict TryKill(uint generation)
    {
        if (generation == 0u || generation < Newest)
        {
            return BundyFinisherKillVerdict.Reject;
        }

        // A kill for an unseen generation adopts it with Begun false, so TryBlood for that
        // generation always fails afterwards.
        if (generation > Newest)
        {
            Adopt(generation);
        }
        else
        {
            // Repeat is checked before Released, so a duplicate kill after teardown reports Repeat
            // rather than Reject.
            if (Killed)
            {
                return BundyFinisherKillVerdict.Repeat;
            }

            if (Released)
            {
                return BundyFinisherKillVerdict.Reject;
            }
        }

        Killed = true;
        return BundyFinisherKillVerdict.First;
    }

    /// <summary>Record the first capsule emit of the adopted generation, after its Begin and before its kill.</summary>
    internal bool TryBlood(uint generation)
    {
        if (generation == 0u || generation != Newest)
        {
            return false;
        }

        if (!Begun || Bled || Killed || Released || Ended)
        {
            return false;
        }

        Bled = true;
        return true;
    }

    /// <summary>Record the one capsule kill emit authorized by a server-resolved kill.</summary>
    internal bool TryKillBlood(uint generation)
    {
        if (generation == 0u || generation != Newest)
        {
            return false;
        }

        // Kill blood requires a recorded kill and shares the Bled flag, so a generation emits
        // blood at most once, from either path.
        if (!Killed || Bled || Released || Ended)
        {
            return false;
        }

        Bled = true;
        return true;
    }

    /// <summary>
    /// Which body index a finisher kill uses: the captured body index wins only on its exact
    /// capture generation; otherwise the action-resolved index decides. Clamped to 0..2.
    /// </summary>
    internal static int KillBodyIndex(uint generation, uint snapshotGeneration, int snapshotBodyIndex, int actionBodyIndex)
    {
        int i = generation != 0u && generation == snapshotGeneration
            ? snapshotBodyIndex
            : actionBodyIndex;
        // Negative indices map to 0 and anything above 2 to 2; e.g. 5 becomes 2.
        return i > 0 ? System.Math.Min(i, 2) : 0;
    }

    /// <summary>
    /// Own-victim guard: <paramref name="finisherVictimIndex"/> is the finisher's OWN
    /// snapshotted victim index; negative indices never match.
    /// </summary>
    internal static bool IsFinisherOwnVictim(int resolvedIndex, int finisherVictimIndex)
    {
        return resolvedIndex >= 0 && resolvedIndex == finisherVictimIndex;
    }

    /// <summary>
    /// A kill lands only when the resolved victim is the finisher's own snapshotted victim AND the
    /// generation was not released before arrival.
    /// </summary>
    internal static bool ShouldLandFinisherKill(
        int resolvedVictimIndex,
        int finisherVictimIndex,
        bool releasedBeforeKill,
        bool victimAnimationActive)
    {
        // victimAnimationActive does not affect the result.
        return IsFinisherOwnVictim(resolvedVictimIndex, finisherVictimIndex) && !releasedBeforeKill;
    }

    private void Adopt(uint generation)
    {
        Newest = generation;
        Begun = false;
        Killed = false;
        Bled = false;
        Released = false;
        Ended = false;
    }
}

/// <summary>Gib kinds a finisher kill may show, chosen from the authorized set.</summary>
internal static class BundyFinisherGibKind
{
    internal const int None = 0;
    internal const int Full = 1;
    internal const int Partial = 2;
    internal const int Split = 3;
    internal const int Tear = 4;
    internal const int Spill = 5;

    // Full, Partial, Split and Spill; Tear is never selected.
    private const int SelectableKinds = (1 << Full) | (1 << Partial) | (1 << Split) | (1 << Spill);

    internal static int Preferred(int bodyIndex)
    {
        int clamped = bodyIndex <= 0 ? 0 : bodyIndex >= 2 ? 2 : bodyIndex;
        switch (clamped)
        {
            case 0:
                return Full;
            case 1:
                return Split;
            default:
                return Partial;
        }
    }

    internal static int Select(int bodyIndex, int authorizedMask)
    {
        int allowed = authorizedMask & SelectableKinds;
        if (allowed == 0)
        {
            return None;
        }

        int preferred = Preferred(bodyIndex);
        if ((allowed & (1 << preferred)) != 0)
        {
            return preferred;
        }

        // True when exactly one kind is allowed; that kind is returned.
        if ((allowed & (allowed - 1)) == 0)
        {
            return LowestKind(allowed);
        }

        // With several kinds but no Full, the lowest-numbered allowed kind wins; otherwise Full is
        // the fallback.
        if ((allowed & (1 << Full)) == 0)
        {
            return LowestKind(allowed);
        }

        return Full;
    }

    private static int LowestKind(int mask)
    {
        for (int kind = Full; kind <= Spill; kind++)
        {
            if ((mask & (1 << kind)) != 0)
            {
                return kind;
            }
        }

        return None;
    }
}
