using TelviVia.Contracts._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

// The slice-at-a-time driver shared by stow and release. On a congested host
// a single unsliced recall drain overran the budget-5 warning — it was the
// LAST synchronous statement of the Completed edge, before CompleteHandover
// even queued the dropship pickup, so the squad hovered on the site overlay
// past the run goal with nothing wedged. The same syscall pressure swallowed
// the instant-stow drain whole between two coarser budget records. The
// driver runs one message per deferred frame through the contract's
// budget-gated probe, and each slice hands its subclass one quantum of
// already-proved work between checks, so the statement that crossed the
// line is measured by the next probe mark. The live gate is stopwatch
// elapsed alone, and an over-budget resume closes it before the NEXT
// statement.
internal abstract class BlacksiteDeploySlice
{
    /// <summary>
    /// One member per frame bounds each slice to a single quantum between budget probes.
    /// </summary>
    internal const int MembersPerFrame = 1;

    protected BlacksiteDeploySlice()
    {
    }

    internal int SoldierCount;
    internal int Cursor;
    internal int EnqueuedFrame;
    internal bool Initialized;
    internal bool Infiltrating;
    /// <summary>
    /// -1 means no member is prepared yet, so member 0 still gets its preparation frame.
    /// </summary>
    internal int PreparedMember = -1;
    internal readonly ContractFrameDeferral Deferral = new();

    protected abstract void ConfigureSquad();
    protected abstract bool Stow(int member);
    protected abstract bool Release(int member);
    protected abstract void PublishInfiltrating();

    // A slice's own preparation door: a member that needs preparation gets
    // one frame for it before its stow or release quantum runs. A failed
    // preparation fails the whole slice.
    protected virtual bool NeedsPreparation(int member, bool releasing)
        => false;

    protected virtual bool Prepare(int member, bool releasing)
        => true;

    // A release only stamps its clock; the roster and every per-soldier setup
    // run inside the drained slices, so the release pass holds no swept
    // region iteration.
    internal void BeginRelease(int frame)
    {
        Cursor = 0;
        EnqueuedFrame = frame;
        PreparedMember = -1;
        Deferral.Reset();
    }

    internal BlacksiteDeployResult Drain(
        int frame,
        bool releasing,
        ContractRuntimeFrameBudget budget)
    {
        // Nothing runs in the frame the slice was enqueued, so the first drain always waits at
        // least one frame.
        if (frame <= EnqueuedFrame)
            return BlacksiteDeployResult.Pending;
        if (!Deferral.TryRun(budget, frame))
            return BlacksiteDeployResult.Pending;
        // The first eligible release frame only configures the squad and returns, keeping roster
        // setup in its own slice.
        if (releasing && !Initialized)
        {
            ConfigureSquad();
            Initialized = true;
            return BlacksiteDeployResult.Pending;
        }
        // PreparedMember stops the same member being prepared twice; the next drain runs its
        // quantum.
        if (Cursor < SoldierCount
            && PreparedMember != Cursor
            && NeedsPreparation(Cursor, releasing))
        {
            if (!Prepare(Cursor, releasing))
                return BlacksiteDeployResult.Failed;
            PreparedMember = Cursor;
            return BlacksiteDeployResult.Pending;
        }
        for (var quantum = 0; quantum < MembersPerFrame && Cursor < SoldierCount; quantum++)
        {
            var member = Cursor++;
            var ok = releasing ? Release(member) : Stow(member);
            if (!ok)
                return BlacksiteDeployResult.Failed;
            // Infiltration is published once, after the first successful release.
            if (releasing && !Infiltrating)
            {
                Infiltrating = true;
                PublishInfiltrating();
            }
        }
        // Only a release reports Complete; a stow always returns Pending or Failed.
        return releasing && Cursor >= SoldierCount
            ? BlacksiteDeployResult.Complete
            : BlacksiteDeployResult.Pending;
    }
}
