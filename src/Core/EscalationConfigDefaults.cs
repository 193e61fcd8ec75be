/*
 * Default escalation weights: 0.9 for none and 0.05 each for the Stranger, blacksite retrieval and
 * congregation, with congregation off by default.
 */
namespace TelviVia.Core
{
    internal static class EscalationConfigDefaults
    {
        internal const float NoneWeight = 0.9f;
        internal const float StrangerChance = 0.05f;
        internal const float BlacksiteRetrievalChance = 0.05f;
        internal const float CongregationChance = 0.05f;
        internal const bool CongregationEnabled = false;
    }
}
