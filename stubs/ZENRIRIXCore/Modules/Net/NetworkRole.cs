// Stands in for the ZENRIRIXCore shared library: the local peer's network role, read from the network manager.
using Unity.Netcode;

namespace ZENRIRIXCore.Modules.Net
{
    public static class NetworkRole
    {
        /// <summary>True on the server, and when no manager exists or it is not listening (offline play).</summary>
        public static bool IsServerOrNotListening()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager == null || !manager.IsListening || manager.IsServer;
        }

        /// <summary>True on the server and when no manager exists; a manager that is not listening is not the server.</summary>
        public static bool IsServerOrNoManager()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager == null || manager.IsServer;
        }
    }
}
