// Stands in for the ZENRIRIXCore shared library: whether a quota rollover really advanced the fulfilled-quota count.
namespace ZENRIRIXCore.Network
{
    public static class QuotaRolloverCheck
    {
        public static bool QuotaAdvanced(int timesFulfilledBefore, int timesFulfilledAfter)
        {
            return timesFulfilledAfter > timesFulfilledBefore;
        }
    }
}
