// Stands in for the ZENRIRIXCore shared library: the ship-systems services facade; with no ship-systems module present it reports an intact, idle ship.
namespace ZENRIRIXCore.Modules.ShipSystems
{
    public static class ShipSystemsServices
    {
        public static bool HasPowerStatus => false;

        public static bool IsBatteryBroken => false;

        public static bool IsRestoreObjectiveActive => false;

        public static bool IsRestoreRecoveryActionableInOrbit => false;

        public static bool IsAnyPlayerHoldingRestoreItem => false;

        public static string RestoreRecoveryObjectiveText => string.Empty;

        public static bool TryForceBatterySabotageTarget(object enemy) => false;

        public static bool IsBatterySabotageTargetActive(object enemy) => false;

        public static bool TryGetBatterySabotageDestination(object enemy, out float x, out float y, out float z)
        {
            x = 0f;
            y = 0f;
            z = 0f;
            return false;
        }

        public static object TryGetBatterySabotageInterruptTarget(object enemy) => null;

        public static bool ShouldReleaseBatterySabotageInterrupt(object enemy, object player) => true;

        public static void ClearBatterySabotageInterrupt(object enemy)
        {
        }
    }
}
