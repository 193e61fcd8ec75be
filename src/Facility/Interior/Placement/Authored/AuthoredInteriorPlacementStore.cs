/*
 * Keeps hand-placed interior object poses in memory and in one JSON file, each stored in the local
 * frame of the dungeon tile it was recorded in. Load fills the shared Records list from disk;
 * RecordPlacement, RecordCameraView and DeletePlacement change that list and then rewrite the
 * whole file through Save. Queries filter records by normalised kind and by flow name.
 * TryResolvePoses maps each matching record back to world space on every tile of the current
 * dungeon whose prefab name, as TileKey derives it, equals the record's tile name. The list starts
 * empty, so Load has to run before any query can find anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DunGen;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// Hand-placed interior objects, kept in one JSON file in the BepInEx config folder. Each
    /// record is stored relative to the tile prefab it was placed in, so it resolves onto every
    /// copy of that tile in any dungeon generated from the same flow.
    /// </summary>
    internal static class AuthoredInteriorPlacementStore
    {
        private const string FileName = "com.zenririx.company.authored-placements.json";
        private const string ProfilePrefix = "com.zenririx.company.authored-placements.";
        /// <summary>
        /// Kind written by RecordCameraView; unlike RecordPlacement, it is passed to Upsert without
        /// going through AuthoredInteriorPlacementKinds.Normalize.
        /// </summary>
        private const string CameraViewKind = "camera-view";

        /// <summary>
        /// JsonUtility only handles [Serializable] types and their public fields, and it uses the
        /// field name as the JSON key, so renaming records would stop existing files from loading.
        /// </summary>
        [Serializable]
        private sealed class StoreFile
        {
            public List<AuthoredInteriorPlacementRecord> records = new List<AuthoredInteriorPlacementRecord>();
        }

        /// <summary>
        /// The single in-memory copy of the store: every query reads it, and every change rewrites
        /// the whole file from it.
        /// </summary>
        private static readonly List<AuthoredInteriorPlacementRecord> Records = new List<AuthoredInteriorPlacementRecord>();
        /// <summary>
        /// Message of the last failed Load; null after a clean or file-less load. BuildStatus
        /// reports it.
        /// </summary>
        private static string _loadError;

        private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>
        /// Reads the store file; a missing file is an empty store, an unreadable one is reported
        /// and leaves the store empty.
        /// </summary>
        internal static void Load()
        {
            // Clearing first means a reload drops records deleted from disk, and a failed parse
            // leaves the store empty rather than half-filled.
            Records.Clear();
            _loadError = null;
            string path = FilePath;
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                StoreFile file = JsonUtility.FromJson<StoreFile>(File.ReadAllText(path));
                if (file?.records != null)
                {
                    // Null entries are dropped here, so the rest of the class can read record
                    // fields without null checks.
                    Records.AddRange(file.records.Where(r => r != null));
                }
            }
            catch (Exception ex)
            {
                _loadError = ex.Message;
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Authored] Could not read '{path}': {ex.Message}; no authored placements are used.");
            }
        }

        internal static string BuildStatus()
        {
            var status = new StringBuilder();
            status.Append("authored placements: ").Append(Records.Count).Append(" record(s) in '").Append(FilePath).Append('\'');
            if (_loadError != null)
            {
                status.Append(" (load failed: ").Append(_loadError).Append(')');
            }

            // Null and empty flow names form separate groups, so both can print as "<no flow>".
            // Each line reads like "FlowA: mainframe x2, vault x1", counting records per raw,
            // unnormalised kind.
            foreach (IGrouping<string, AuthoredInteriorPlacementRecord> flow in Records.GroupBy(r => r.flowName).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                status.Append("\n  ").Append(string.IsNullOrEmpty(flow.Key) ? "<no flow>" : flow.Key).Append(": ");
                status.Append(string.Join(", ", flow.GroupBy(r => r.objectKind).Select(k => k.Key + " x" + k.Count())));
            }

            return status.ToString();
        }

        /// <summary>
        /// The flows that hold at least one record of the given kinds.
        /// </summary>
        internal static IReadOnlyList<string> GetConfiguredFlowNames(string[] kinds)
        {
            // A null kinds array gives an empty set, so the result is empty. Records with no flow
            // name are skipped, and names come back in the order they first appear in Records.
            var wanted = new HashSet<string>((kinds ?? Array.Empty<string>()).Select(AuthoredInteriorPlacementKinds.Normalize));
            return Records
                .Where(r => wanted.Contains(AuthoredInteriorPlacementKinds.Normalize(r.objectKind)) && !string.IsNullOrEmpty(r.flowName))
                .Select(r => r.flowName)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The records of the kind placed in the flow.
        /// </summary>
        internal static IReadOnlyList<AuthoredInteriorPlacementRecord> GetRecordsForFlow(string kind, string flowName)
        {
            string wanted = AuthoredInteriorPlacementKinds.Normalize(kind);
            // Flow names are compared exactly and case-sensitively; kinds are normalised on both
            // sides, so differently written forms of one kind still match.
            return Records
                .Where(r => r.flowName == flowName && AuthoredInteriorPlacementKinds.Normalize(r.objectKind) == wanted)
                .ToList();
        }

        /// <summary>
        /// The tile prefab names that hold records of the kind in the flow.
        /// </summary>
        internal static bool TryGetTileNames(string flowName, string kind, out HashSet<string> tileNames)
        {
            // Names are compared ordinally against prefab names in
            // AuthoredInteriorTileInjectionService.ContainsTile. That works because each record's
            // tileName was cut down by TileKey.
            tileNames = new HashSet<string>(GetRecordsForFlow(kind, flowName).Select(r => r.tileName), StringComparer.Ordinal);
            return tileNames.Count > 0;
        }

        /// <summary>
        /// Every record of the kind placed onto the matching tiles of the current dungeon. False
        /// when there is no dungeon or nothing resolves.
        /// </summary>
        internal static bool TryResolvePoses(string kind, out List<AuthoredInteriorPlacementPose> poses)
        {
            poses = new List<AuthoredInteriorPlacementPose>();
            string wanted = AuthoredInteriorPlacementKinds.Normalize(kind);
            // Every step is null-conditional, so with no RoundManager, generator or flow the
            // method returns false instead of throwing.
            DungeonGenerator generator = RoundManager.Instance?.dungeonGenerator?.Generator;
            Dungeon dungeon = generator?.CurrentDungeon;
            string flowName = generator?.DungeonFlow != null ? generator.DungeonFlow.name : null;
            if (dungeon == null || dungeon.AllTiles == null || string.IsNullOrEmpty(flowName))
            {
                return false;
            }

            foreach (AuthoredInteriorPlacementRecord record in Records)
            {
                if (AuthoredInteriorPlacementKinds.Normalize(record.objectKind) != wanted || record.flowName != flowName)
                {
                    continue;
                }

                // A record is applied to every tile whose key matches, so one record yields as
                // many poses as the dungeon has copies of that tile. The cost grows with the
                // number of records times the number of tiles.
                foreach (Tile tile in dungeon.AllTiles)
                {
                    if (tile == null || TileKey(tile) != record.tileName)
                    {
                        continue;
                    }

                    Transform frame = tile.transform;
                    // This undoes Upsert's conversion. Example: a tile at (10,0,0) turned 90°
                    // about y, with unit scale, maps localPosition (1,0,0) to world (10,0,-1), and
                    // its world rotation is the tile's rotation followed by localEuler.
                    poses.Add(new AuthoredInteriorPlacementPose(
                        record,
                        tile,
                        frame.TransformPoint(record.localPosition),
                        frame.rotation * Quaternion.Euler(record.localEuler)));
                }
            }

            return poses.Count > 0;
        }

        /// <summary>
        /// Saves the object's pose relative to the tile it stands in, replacing the record of the
        /// same kind, id and flow. outputPath is the store file, or the reason on failure.
        /// </summary>
        internal static bool RecordPlacement(Transform transform, string objectKind, string objectId, string metadataJson, out string outputPath)
        {
            if (transform == null)
            {
                outputPath = "no object to record";
                return false;
            }

            // The object's world pose is passed on; Upsert finds the tile and converts it into
            // that tile's frame.
            return Upsert(AuthoredInteriorPlacementKinds.Normalize(objectKind), objectId, transform.position, transform.rotation, metadataJson, out outputPath);
        }

        internal static bool RecordCameraView(string objectId, Vector3 position, Quaternion rotation, out string outputPath)
        {
            // Camera views carry no metadata and use the same tile lookup as objects, so a view
            // can only be recorded while standing inside a tile's bounds.
            return Upsert(CameraViewKind, objectId, position, rotation, string.Empty, out outputPath);
        }

        internal static string DeletePlacement(string objectKind, string objectId)
        {
            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            string id = (objectId ?? string.Empty).Trim();
            // Unlike Upsert, deletion ignores the flow, so one call removes matching records in
            // every flow. Ids match after trimming and regardless of case.
            int removed = Records.RemoveAll(r => AuthoredInteriorPlacementKinds.Normalize(r.objectKind) == kind
                && string.Equals(r.objectId, id, StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
            {
                return $"delete failed: no '{kind}' record with id '{id}'";
            }

            // The file is rewritten only when something was removed. On failure, path holds the
            // file path with the exception message appended.
            return Save(out string path) ? $"deleted {removed} record(s) from {path}" : "delete failed: " + path;
        }

        /// <summary>
        /// Writes the records of one flow (every record when flowName is empty) to a profile file
        /// beside the store.
        /// </summary>
        internal static bool ExportLocalProfile(string flowName, out string exportedPath, out int count, out string outputPath)
        {
            var file = new StoreFile();
            // Pass null or empty flowName to export the whole store.
            file.records.AddRange(Records.Where(r => string.IsNullOrEmpty(flowName) || r.flowName == flowName));
            count = file.records.Count;
            // Invalid file name characters are dropped by splitting on them and rejoining, so
            // "A/B" becomes "AB". Load never reads these profile files; it reads only the store
            // file.
            string suffix = string.IsNullOrEmpty(flowName) ? "all" : string.Concat(flowName.Split(Path.GetInvalidFileNameChars()));
            exportedPath = Path.Combine(Paths.ConfigPath, ProfilePrefix + suffix + ".json");
            try
            {
                File.WriteAllText(exportedPath, JsonUtility.ToJson(file, true));
                outputPath = exportedPath;
                return true;
            }
            catch (Exception ex)
            {
                outputPath = exportedPath + " (" + ex.Message + ")";
                return false;
            }
        }

        private static bool Upsert(string kind, string objectId, Vector3 position, Quaternion rotation, string metadataJson, out string outputPath)
        {
            DungeonGenerator generator = RoundManager.Instance?.dungeonGenerator?.Generator;
            Dungeon dungeon = generator?.CurrentDungeon;
            // The first tile in AllTiles whose bounds contain the point wins, so where tile bounds
            // overlap, the pose is stored against whichever of them comes first.
            Tile tile = dungeon?.AllTiles?.FirstOrDefault(t => t != null && t.Bounds.Contains(position));
            if (tile == null || generator.DungeonFlow == null)
            {
                outputPath = "no dungeon tile at the placement";
                return false;
            }

            string id = (objectId ?? string.Empty).Trim();
            string flowName = generator.DungeonFlow.name;
            // The replace key is kind, flow and id (id case-insensitive), so the same id may hold
            // one record per flow.
            Records.RemoveAll(r => AuthoredInteriorPlacementKinds.Normalize(r.objectKind) == kind
                && r.flowName == flowName
                && string.Equals(r.objectId, id, StringComparison.OrdinalIgnoreCase));
            Transform frame = tile.transform;
            // The pose is stored relative to the tile transform: InverseTransformPoint also
            // removes the tile's scale, and the rotation is the tile's inverse rotation times the
            // world rotation, written as Euler angles.
            Records.Add(new AuthoredInteriorPlacementRecord
            {
                objectKind = kind,
                objectId = id,
                flowName = flowName,
                tileName = TileKey(tile),
                localPosition = frame.InverseTransformPoint(position),
                localEuler = (Quaternion.Inverse(frame.rotation) * rotation).eulerAngles,
                metadataJson = metadataJson ?? string.Empty
            });
            // The new record stays in memory even when the write fails; the false return and the
            // message in outputPath report the failure.
            return Save(out outputPath);
        }

        private static bool Save(out string path)
        {
            path = FilePath;
            try
            {
                var file = new StoreFile();
                file.records.AddRange(Records);
                // The whole list is written each time, indented for readability, replacing the
                // previous file.
                File.WriteAllText(path, JsonUtility.ToJson(file, true));
                return true;
            }
            catch (Exception ex)
            {
                path = path + " (" + ex.Message + ")";
                return false;
            }
        }

        /// <summary>
        /// The tile's prefab name: the instance name without Unity's clone suffix.
        /// </summary>
        internal static string TileKey(Tile tile)
        {
            string name = tile.name ?? string.Empty;
            // Cuts at the first "(Clone)" and trims, so "Hallway (Clone)" and
            // "Hallway(Clone)(Clone)" both give "Hallway". A null name gives an empty key.
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
        }
    }
}
