/*
 * Declares weight and switch structs for runtime escalation kinds, a draw-step enum, a kind enum
 * and a pending, running or finished status struct. None of these types has any behaviour.
 */
namespace TelviVia.Escalations._Shared;
internal struct RuntimeEscalationWeights
{
    internal float None;

    internal float Stranger;

    internal float Congregation;

    internal float Blacksite;
}
internal struct RuntimeEscalationSwitches
{
    internal bool StrangerEnabled;

    internal bool StrangerForce;

    internal bool CongregationEnabled;

    internal bool CongregationForce;

    internal bool BlacksiteEnabled;

    internal bool BlacksiteForce;

    internal bool BlacksiteContractEligible;
}
internal enum RuntimeEscalationDrawStep
{
    ArmedForce,
    MoonGate,
    Forced,
    Roll
}
/// <summary>
/// Unrolled is the zero value, so a default field reads Unrolled rather than None.
/// </summary>
internal enum RuntimeEscalationKind
{
    Unrolled,
    None,
    Stranger,
    Congregation,
    BlacksiteRetrieval
}
internal struct EscalationKindStatus
{
    internal bool Pending;

    internal bool Running;

    internal bool Finished;
}
