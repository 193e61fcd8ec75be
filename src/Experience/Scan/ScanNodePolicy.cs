using UnityEngine;

namespace TelviVia.Experience.Scan
{
    /// <summary>
    /// What a scan node stands for; the role sets its colour, reach and whether it needs a line of
    /// sight.
    /// </summary>
    internal enum ScanNodeRole
    {
        Scrap,
        Equipment,
        Objective,
        Hazard,
        AlwaysVisibleEnemy,
        SeraphimCorruptSignal,
        WorldBehavior,
        VisibleProp,
        LowPriorityInformation,
        Bespoke
    }

    /// <summary>
    /// One place that dresses every scan node the plug-in creates, so nodes of a role look and
    /// reach alike. Node types follow the game's scan colours: 0 information, 1 danger, 2 value.
    /// </summary>
    internal static class ScanNodePolicy
    {
        private const string ScanNodeLayerName = "ScanNode";

        /// <summary>
        /// The layer scan nodes live on; -1 when the game defines no such layer.
        /// </summary>
        internal static int Layer => LayerMask.NameToLayer(ScanNodeLayerName);

        /// <summary>
        /// nodeType -1 takes the role's colour; a Bespoke node keeps the colour it already has.
        /// </summary>
        internal static void Apply(
            ScanNodeProperties node,
            ScanNodeRole role,
            int minRange,
            string headerText,
            string subText = "",
            int nodeType = -1)
        {
            if (node == null)
            {
                return;
            }

            GetRoleDefaults(role, out int roleType, out int maxRange, out bool requiresLineOfSight);
            node.headerText = headerText ?? string.Empty;
            node.subText = subText ?? string.Empty;
            node.minRange = minRange;
            node.maxRange = Mathf.Max(minRange + 1, maxRange);
            node.requiresLineOfSight = requiresLineOfSight;
            if (nodeType >= 0)
            {
                node.nodeType = nodeType;
            }
            else if (role != ScanNodeRole.Bespoke)
            {
                node.nodeType = roleType;
            }

            int layer = Layer;
            if (layer >= 0)
            {
                node.gameObject.layer = layer;
            }
        }

        private static void GetRoleDefaults(ScanNodeRole role, out int nodeType, out int maxRange, out bool requiresLineOfSight)
        {
            switch (role)
            {
                case ScanNodeRole.Scrap:
                    nodeType = 2; maxRange = 13; requiresLineOfSight = true;
                    break;
                case ScanNodeRole.Equipment:
                    nodeType = 0; maxRange = 13; requiresLineOfSight = true;
                    break;
                case ScanNodeRole.Objective:
                    nodeType = 0; maxRange = 120; requiresLineOfSight = false;
                    break;
                case ScanNodeRole.Hazard:
                    nodeType = 1; maxRange = 45; requiresLineOfSight = true;
                    break;
                case ScanNodeRole.AlwaysVisibleEnemy:
                    nodeType = 1; maxRange = 80; requiresLineOfSight = false;
                    break;
                case ScanNodeRole.SeraphimCorruptSignal:
                    nodeType = 1; maxRange = 60; requiresLineOfSight = false;
                    break;
                case ScanNodeRole.WorldBehavior:
                    nodeType = 1; maxRange = 35; requiresLineOfSight = true;
                    break;
                case ScanNodeRole.VisibleProp:
                    nodeType = 0; maxRange = 25; requiresLineOfSight = true;
                    break;
                case ScanNodeRole.LowPriorityInformation:
                    nodeType = 0; maxRange = 20; requiresLineOfSight = true;
                    break;
                default:
                    nodeType = 0; maxRange = 20; requiresLineOfSight = true;
                    break;
            }
        }
    }
}
