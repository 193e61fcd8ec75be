using System;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// One hand-placed object: its kind and id, the dungeon flow and tile prefab it was placed in,
    /// and its pose relative to that tile. Field names are the JSON keys of the store file.
    /// </summary>
    [Serializable]
    internal sealed class AuthoredInteriorPlacementRecord
    {
        public string objectKind = string.Empty;
        public string objectId = string.Empty;
        public string flowName = string.Empty;
        public string tileName = string.Empty;
        public Vector3 localPosition;
        public Vector3 localEuler;
        public string metadataJson = string.Empty;
    }

    /// <summary>
    /// A record resolved onto a tile of the current dungeon.
    /// </summary>
    internal sealed class AuthoredInteriorPlacementPose
    {
        internal AuthoredInteriorPlacementPose(AuthoredInteriorPlacementRecord record, Tile tile, Vector3 worldPosition, Quaternion worldRotation)
        {
            Record = record;
            Tile = tile;
            WorldPosition = worldPosition;
            WorldRotation = worldRotation;
        }

        internal AuthoredInteriorPlacementRecord Record { get; }
        internal Tile Tile { get; }
        internal Vector3 WorldPosition { get; }
        internal Quaternion WorldRotation { get; }
        internal string Source => "authored:" + (Record != null ? Record.flowName + "/" + Record.tileName : "<none>");
    }

    /// <summary>
    /// The object kinds the authored store knows, by their normalized names.
    /// </summary>
    internal static class AuthoredInteriorPlacementKinds
    {
        private const string ShipPrefix = "ship-";

        /// <summary>
        /// Lower case, trimmed, with spaces and underscores as dashes: " Pest_Trap" is "pest-trap".
        /// </summary>
        internal static string Normalize(string kind)
        {
            return string.IsNullOrWhiteSpace(kind)
                ? string.Empty
                : kind.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
        }

        /// <summary>
        /// Kinds placed on the ship rather than in the facility.
        /// </summary>
        internal static bool IsShipScoped(string kind) => Normalize(kind).StartsWith(ShipPrefix, StringComparison.Ordinal);

        internal static bool IsCctvCamera(string kind) => Normalize(kind) == "cctv-camera";
    }

    /// <summary>
    /// Per-kind settings carried in a record's metadata JSON.
    /// </summary>
    internal static class AuthoredInteriorPlacementMetadata
    {
        [Serializable]
        internal sealed class ContainerMetadata
        {
            public string containerSize = string.Empty;
        }

        /// <summary>
        /// Missing or unreadable metadata reads as the default container size.
        /// </summary>
        internal static ContainerMetadata ReadContainer(string metadataJson)
        {
            ContainerMetadata metadata = null;
            if (!string.IsNullOrWhiteSpace(metadataJson))
            {
                try
                {
                    metadata = JsonUtility.FromJson<ContainerMetadata>(metadataJson);
                }
                catch (ArgumentException)
                {
                    metadata = null;
                }
            }

            metadata ??= new ContainerMetadata();
            metadata.containerSize = NormalizeContainerSize(metadata.containerSize);
            return metadata;
        }

        internal static string NormalizeContainerSize(string containerSize)
        {
            return TelviVia.Contracts.ShadowRaid.BreachContainerController.NormalizeContainerSizeName(containerSize);
        }
    }

    /// <summary>
    /// Placement of ship-scoped kinds belongs to the ship systems module, which fills these in;
    /// without it ship placements are refused.
    /// </summary>
    internal static class ShipScopedPlacementHooks
    {
        internal static Func<string, string, Transform, string, string> SaveHandler;
        internal static Func<string, string, string> DeleteHandler;
        internal delegate bool PoseReader(string kind, string objectId, out Vector3 position, out Quaternion rotation);
        internal static PoseReader PoseHandler;

        internal static string Save(string kind, string objectId, Transform transform, string metadataJson)
        {
            return SaveHandler != null
                ? SaveHandler(kind, objectId, transform, metadataJson)
                : "save failed: no ship placement handler for '" + kind + "'";
        }

        internal static bool TryGetSavedPose(string kind, string objectId, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            return PoseHandler != null && PoseHandler(kind, objectId, out position, out rotation);
        }

        internal static string Delete(string kind, string objectId)
        {
            return DeleteHandler != null
                ? DeleteHandler(kind, objectId)
                : "delete failed: no ship placement handler for '" + kind + "'";
        }
    }
}
