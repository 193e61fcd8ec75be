/*
 * Runtime HUD types: the kinds of probe a side-objective trial can read, plus the pity timer's
 * reading, per-step input and phases.
 */
using TelviVia.Bootstrap;
using TelviVia.Contracts.Whistleblower;

namespace TelviVia.Contracts._Shared
{
    internal enum SideObjectiveTrialProbeKind
    {
        Counter,
        Active,
        Inactive,
        ColliderOff,
        AnimatorBool,
        AnimatorState
    }

    /// <summary>
    /// NotSampled comes first, so a default ContractPityTimerInput reads NotSampled.
    /// </summary>
    internal enum ContractPityReading
    {
        NotSampled,
        NoObjective,
        TargetOutside,
        TargetInside
    }

    internal struct ContractPityTimerInput
    {
        internal float DeltaSeconds;
        internal bool Enabled;
        internal bool LocalPlayerAlive;
        internal bool LocalPlayerInside;
        internal ContractPityReading Reading;
        internal string ObjectiveKey;
        internal bool ObjectiveFound;
    }

    internal enum ContractPityTimerPhase
    {
        Idle,
        Counting,
        Blinking,
        Waiting,
        Done
    }
}
