/*
 * Bundles a motion outcome, result and reason. Motion counts as underway when moving, arrived or
 * owned by the motor, and also when blocked for exactly the hazard-disc reason.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteMotionVerdict
    {
        internal readonly BlacksiteMotionOutcome Outcome;
        internal readonly BlacksiteMotionResult Result;
        internal readonly string Reason;
        // A blocked verdict with this exact reason still counts as motion underway.
        internal const string HazardDiscReason = "hazardDisc";
        internal BlacksiteMotionVerdict(BlacksiteMotionOutcome outcome, BlacksiteMotionResult result, string reason)
        {
            Outcome = outcome;
            Result = result;
            Reason = reason;
        }
        /// <summary>
        /// The reason is compared as an ordinal string, so a difference in case counts as a
        /// different reason.
        /// </summary>
        internal bool MotionUnderway() =>
            Outcome == BlacksiteMotionOutcome.Moving
            || Outcome == BlacksiteMotionOutcome.Arrived
            || Outcome == BlacksiteMotionOutcome.OwnedByMotor
            || (Outcome == BlacksiteMotionOutcome.Blocked && Reason == HazardDiscReason);
        /// <summary>
        /// Gives the enum member's name, so renaming a member changes the token.
        /// </summary>
        internal static string Token(BlacksiteMotionOutcome outcome) => outcome.ToString();
    }

}
