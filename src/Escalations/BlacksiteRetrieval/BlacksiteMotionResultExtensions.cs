/*
 * Issued, Unchanged and OwnedByMotor count as motion underway; any other result does not.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteMotionResultExtensions
    {
        internal static bool MotionUnderway(this BlacksiteMotionResult result) => result == BlacksiteMotionResult.Issued || result == BlacksiteMotionResult.Unchanged || result == BlacksiteMotionResult.OwnedByMotor;
    }
}
