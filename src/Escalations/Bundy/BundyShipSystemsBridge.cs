/*
 * Forwards Bundy's battery-sabotage queries and commands to the ship systems services in
 * ZENRIRIXCore. Along the way it turns the three returned floats into a Vector3 and casts the
 * returned interrupt target to PlayerControllerB.
 */
namespace TelviVia.Escalations.Bundy
{
    internal static class BundyShipSystemsBridge
    {
        internal static bool TryForceBatterySabotageTarget(EnemyAI enemy)
        {
            return ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.TryForceBatterySabotageTarget(enemy);
        }

        internal static bool IsBatterySabotageTargetActive(EnemyAI enemy)
        {
            return ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.IsBatterySabotageTargetActive(enemy);
        }

        internal static bool TryGetBatterySabotageDestination(EnemyAI enemy, out UnityEngine.Vector3 destination)
        {
            bool found = ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.TryGetBatterySabotageDestination(enemy, out float x, out float y, out float z);
            // When nothing is found the destination is Vector3.zero, so callers must check the
            // return value.
            destination = found ? new UnityEngine.Vector3(x, y, z) : UnityEngine.Vector3.zero;
            return found;
        }

        internal static bool TryGetBatterySabotageInterruptTarget(EnemyAI enemy, out GameNetcodeStuff.PlayerControllerB player)
        {
            // A target that is null or not a PlayerControllerB becomes null and the method returns
            // false.
            player = ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.TryGetBatterySabotageInterruptTarget(enemy)
                as GameNetcodeStuff.PlayerControllerB;
            return player != null;
        }

        internal static bool ShouldReleaseBatterySabotageInterrupt(EnemyAI enemy, GameNetcodeStuff.PlayerControllerB player)
        {
            return ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.ShouldReleaseBatterySabotageInterrupt(enemy, player);
        }

        internal static void ClearBatterySabotageInterrupt(EnemyAI enemy)
        {
            ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.ClearBatterySabotageInterrupt(enemy);
        }
    }
}
