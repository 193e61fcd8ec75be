namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Decides when the landed dropship opens its doors on its own while contract cargo is aboard: shortly before the
    /// thirty-second departure.
    /// </summary>
    internal static class ContractDropshipAutoOpenRule
    {
        internal const float VanillaLeaveSeconds = 30f;
        internal const float OpenLeadSeconds = 5f;

        internal static bool ShouldOpen(
            bool landed,
            bool doorsOpened,
            bool deliveringVehicle,
            bool contractCargoAboard,
            float shipTimer,
            float deltaTime)
        {
            return landed
                && !doorsOpened
                && !deliveringVehicle
                && contractCargoAboard
                && shipTimer + deltaTime >= VanillaLeaveSeconds - OpenLeadSeconds;
        }
    }
}
