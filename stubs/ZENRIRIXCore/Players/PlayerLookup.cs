// Stands in for the ZENRIRIXCore shared library: finds a player by the network client id that drives it.
using GameNetcodeStuff;

namespace ZENRIRIXCore.Players
{
    public static class PlayerLookup
    {
        /// <summary>The controlled or dead player whose actual client id matches; null when none does.</summary>
        public static PlayerControllerB ByActualClientId(ulong clientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return null;
            foreach (PlayerControllerB player in players)
            {
                if (player != null && player.actualClientId == clientId && (player.isPlayerControlled || player.isPlayerDead)) return player;
            }
            return null;
        }
    }
}
