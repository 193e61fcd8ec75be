// Stands in for the ZENRIRIXCore shared library: the round's entrance teleports, found once and kept until cleared.
using System;

namespace ZENRIRIXCore.Moons
{
    public static class RoundEntranceCache
    {
        private static EntranceTeleport[] _entrances;

        /// <summary>True with the cached entrances once a scan ran and none of them was destroyed since.</summary>
        public static bool TryGet(out EntranceTeleport[] entrances)
        {
            entrances = _entrances;
            if (entrances == null) return false;
            foreach (EntranceTeleport entrance in entrances)
            {
                if (entrance == null)
                {
                    entrances = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>Finds the scene's entrances again and caches them.</summary>
        public static EntranceTeleport[] Rescan()
        {
            _entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>() ?? Array.Empty<EntranceTeleport>();
            return _entrances;
        }

        public static void Clear()
        {
            _entrances = null;
        }
    }
}
