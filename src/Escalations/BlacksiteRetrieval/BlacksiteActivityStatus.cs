/*
 * Status of a blacksite retrieval activity, backed by a byte. None is 0 and the default, followed
 * by stages from Inbound to Loaded and further states such as Contested, Extracted, Aborted and
 * Slipped.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal enum BlacksiteActivityStatus : byte
    {
        None,
        Inbound,
        Deploying,
        Breaching,
        Searching,
        Closing,
        AtObjective,
        Overriding,
        Taken,
        Hauling,
        Loading,
        Loaded,
        Contested,
        Withdrawing,
        Extracted,
        Denied,
        Aborted,
        Slipped
    }
}
