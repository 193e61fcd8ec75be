/*
 * Feeds live player and network state into BundyDummyVictimPolicy.IsHostDummy, and also requires
 * the player object to be active in the hierarchy. It returns false whenever the player, a
 * singleton or the client player list is missing.
 */
using GameNetcodeStuff;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundyDummyVictims
    {
        internal static bool IsLivingHostDummy(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                return false;
            }

            Unity.Netcode.NetworkManager network = Unity.Netcode.NetworkManager.Singleton;
            GameNetworkManager gameNetwork = GameNetworkManager.Instance;
            StartOfRound round = StartOfRound.Instance;
            if (network == null || gameNetwork == null || round == null ||
                round.ClientPlayerList == null)
            {
                return false;
            }

            // This is true only when the list maps the player's actualClientId to this same
            // playerClientId. Such a match makes IsHostDummy return false.
            bool mapsActualIdToPlayer = round.ClientPlayerList.TryGetValue(
                player.actualClientId,
                out int clientListPlayerId) &&
                clientListPlayerId == (int)player.playerClientId;
            return BundyDummyVictimPolicy.IsHostDummy(
                network.IsServer,
                player.IsOwner,
                player.isPlayerControlled,
                player.isPlayerDead,
                gameNetwork.localPlayerController == player,
                mapsActualIdToPlayer) &&
                player.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns false for a null array. Null entries are rejected by the null check in
        /// IsLivingHostDummy.
        /// </summary>
        internal static bool AnyLivingHostDummy(PlayerControllerB[] players)
        {
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Length; i++)
            {
                if (IsLivingHostDummy(players[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
