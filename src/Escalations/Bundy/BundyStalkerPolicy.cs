/*
 * Pure decision rules for how Bundy reacts to a kill attempt and whether a stun takes effect.
 */
namespace TelviVia.Escalations.Bundy
{
    internal static class BundyStalkerPolicy
    {
        /// <summary>
        /// Being dead already wins over everything. A captured rig then means death, and otherwise
        /// a kill during a paired action is ignored and any other kill knocks Bundy down.
        /// </summary>
        internal static BundyKillOutcome DecideKill(bool rigCaptured, bool pairedAction, bool alreadyDead)
        {
            if (alreadyDead)
                return BundyKillOutcome.Ignore;
            if (rigCaptured)
                return BundyKillOutcome.Die;
            return pairedAction ? BundyKillOutcome.Ignore : BundyKillOutcome.KnockDown;
        }

        internal static bool AcceptStun(bool fromRig, bool immunityActive, bool pairedAction,
            bool knockdownActive, bool sprintArrivalActive)
        {
            // A stun from the rig is always accepted; any other stun is refused while immunity, a
            // paired action, a knockdown or a sprint arrival is active.
            return fromRig || (immunityActive | pairedAction | knockdownActive | sprintArrivalActive) == false;
        }
    }
}
