// Stands in for Unity Netcode for GameObjects (Unity.Netcode.Components): NetworkTransform keeping its sync settings.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;
        public bool Interpolate = true;
    }
}
