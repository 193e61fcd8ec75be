using System;
using System.Reflection;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Core.Compatibility
{
    /// <summary>
    /// Keeps Lategame Upgrades' own contract shop from selling contracts, since this plug-in runs
    /// the moon contracts: both purchase entry points of its contract application are refused.
    /// Suppressing is true once both are patched, while the host's setting asks for it (clients are
    /// always refused).
    /// </summary>
    internal static class LategameUpgradesShopSuppression
    {
        private const string LogPrefix = "[MoonContracts.LGU]";

        private static bool _patched;

        internal static bool Suppressing => _patched
            && (!LategameUpgradesCompat.IsServerPeer || ContractsBootstrap.SuppressLguContractShop?.Value != false);

        internal static void Apply(Harmony harmony)
        {
            if (_patched || harmony == null || !LategameUpgradesCompat.IsLoaded)
            {
                return;
            }

            MethodInfo random = LategameUpgradesCompat.PurchaseRandomMoonContractMethod;
            MethodInfo specified = LategameUpgradesCompat.PurchaseSpecifiedMoonContractMethod;
            if (random == null || specified == null)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Contract purchase methods not found; Lategame Upgrades' contract shop stays open.");
                return;
            }

            try
            {
                var refuse = new HarmonyMethod(typeof(LategameUpgradesShopSuppression).GetMethod(nameof(RefusePurchase), BindingFlags.NonPublic | BindingFlags.Static));
                harmony.Patch(random, prefix: refuse);
                harmony.Patch(specified, prefix: refuse);
                _patched = true;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not suppress the contract shop: {ex.Message}");
            }
        }

        private static bool RefusePurchase()
        {
            return !Suppressing;
        }
    }
}
