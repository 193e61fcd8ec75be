// Stands in for the host game (Assembly-CSharp): the game's dungeon generator (DunGen, DunGen.Graph): generator, dungeon, tiles, doorways, flows and tile sets.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
    /// <summary>
    /// Mimics DunGen's generator and graph types. Generate lays only a main path: one prefab per
    /// distinct tile set from the flow's lines and from its required injection rules. Each prefab
    /// is moved so its first doorway meets a free doorway of the tile before. Unlike DunGen, it
    /// makes no branches, ignores Length, LengthMultiplier and MaxAttemptCount, never retries and
    /// checks for no overlap.
    /// </summary>
    public enum GenerationStatus
    {
        NotStarted,
        PreProcessing,
        MainPath,
        Branching,
        InstantiatingTiles,
        PostProcessing,
        Complete,
        Failed,
    }

    public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

    public class GenerationStats
    {
        public int MainPathRoomCount { get; set; }
        public int BranchPathRoomCount { get; set; }
        public int TotalRoomCount { get; set; }
        public int PrunedBranchTileCount { get; set; }
        public int TotalRetries { get; set; }

        internal readonly Dictionary<GenerationStatus, float> stepTimes = new Dictionary<GenerationStatus, float>();

        public float GetGenerationStepTime(GenerationStatus step)
        {
            return stepTimes.TryGetValue(step, out float time) ? time : 0f;
        }
    }

    public class DungeonGenerator
    {
        public int Seed;
        public int MaxAttemptCount = 20;
        public float LengthMultiplier = 1f;
        public DungeonFlow DungeonFlow;
        public DungeonProxy proxyDungeon;
        public GameObject Root;

        public Dungeon CurrentDungeon { get; private set; }
        public GenerationStatus Status { get; private set; }
        public GenerationStats GenerationStats { get; private set; } = new GenerationStats();
        public bool IsGenerating { get; private set; }

        public event GenerationStatusDelegate OnGenerationStatusChanged;

        /// <summary>
        /// Builds the flow's main path under Root in one go: one tile from each tile set of the flow's lines (and of
        /// each required injection rule not on it yet), picked by weight from the seed, each joined to the one before
        /// by a doorway. Status changes are raised step by step as the generator moves on.
        /// </summary>
        public bool Generate()
        {
            IsGenerating = true;
            GenerationStats = new GenerationStats();
            var clock = Stopwatch.StartNew();
            ChangeStatus(GenerationStatus.NotStarted);
            if (CurrentDungeon != null) Object.Destroy(CurrentDungeon.gameObject);
            CurrentDungeon = null;

            ChangeStatus(GenerationStatus.PreProcessing);
            var random = new System.Random(Seed);
            var path = new List<GameObject>();
            var used = new HashSet<TileSet>();
            if (DungeonFlow != null)
            {
                foreach (GraphLine line in DungeonFlow.Lines)
                    foreach (DungeonArchetype archetype in line.DungeonArchetypes)
                        foreach (TileSet set in archetype.TileSets)
                            if (used.Add(set)) path.Add(Pick(set, random));
                foreach (TileInjectionRule rule in DungeonFlow.TileInjectionRules)
                    if (rule != null && rule.IsRequired && rule.TileSet != null && used.Add(rule.TileSet)) path.Add(Pick(rule.TileSet, random));
            }
            path.RemoveAll(prefab => prefab == null);
            Step(clock, GenerationStatus.PreProcessing);
            if (path.Count == 0)
            {
                IsGenerating = false;
                ChangeStatus(GenerationStatus.Failed);
                return false;
            }

            ChangeStatus(GenerationStatus.MainPath);
            proxyDungeon = new DungeonProxy();
            foreach (GameObject prefab in path) proxyDungeon.AllTiles.Add(new TileProxy());
            Step(clock, GenerationStatus.MainPath);
            ChangeStatus(GenerationStatus.Branching);
            // The step is timed but does nothing, so BranchPathRoomCount stays 0 and BranchCount
            // is never read.
            Step(clock, GenerationStatus.Branching);

            ChangeStatus(GenerationStatus.InstantiatingTiles);
            var root = new GameObject("Dungeon");
            if (Root != null) root.transform.SetParent(Root.transform, false);
            Dungeon dungeon = root.AddComponent<Dungeon>();
            Tile previous = null;
            foreach (GameObject prefab in path)
            {
                GameObject instance = Object.Instantiate(prefab, root.transform);
                instance.SetActive(true);
                Tile tile = instance.GetComponent<Tile>();
                Doorway[] doorways = instance.GetComponentsInChildren<Doorway>(true);
                foreach (Doorway doorway in doorways) doorway.Tile = tile;
                if (previous != null && doorways.Length > 0)
                {
                    Doorway exit = FreeDoorway(previous);
                    Doorway entrance = doorways[0];
                    if (exit != null)
                    {
                        instance.transform.position += exit.transform.position - entrance.transform.position;
                        exit.ConnectedDoorway = entrance;
                        entrance.ConnectedDoorway = exit;
                        previous.UsedDoorways.Add(exit);
                        tile.UsedDoorways.Add(entrance);
                    }
                }
                Bounds local = tile.TileBoundsOverride;
                tile.Placement.Bounds = new Bounds(instance.transform.TransformPoint(local.center), local.size);
                dungeon.allTiles.Add(tile);
                dungeon.mainPathTiles.Add(tile);
                previous = tile;
            }
            CurrentDungeon = dungeon;
            Step(clock, GenerationStatus.InstantiatingTiles);

            ChangeStatus(GenerationStatus.PostProcessing);
            GenerationStats.MainPathRoomCount = path.Count;
            GenerationStats.TotalRoomCount = path.Count;
            Step(clock, GenerationStatus.PostProcessing);
            IsGenerating = false;
            ChangeStatus(GenerationStatus.Complete);
            return true;
        }

        /// <summary>
        /// Draws uniformly, because these chance entries carry no weights, while DunGen picks by
        /// each entry's weight.
        /// </summary>
        private static GameObject Pick(TileSet set, System.Random random)
        {
            List<GameObjectChance> weights = set?.TileWeights?.Weights;
            if (weights == null || weights.Count == 0) return null;
            return weights[random.Next(weights.Count)].Value;
        }

        // The first doorway of the tile that leads nowhere yet and is not the one it was entered by.
        private static Doorway FreeDoorway(Tile tile)
        {
            foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                if (doorway.ConnectedDoorway == null) return doorway;
            return null;
        }

        private void Step(Stopwatch clock, GenerationStatus step)
        {
            GenerationStats.stepTimes[step] = (float)clock.Elapsed.TotalMilliseconds;
            clock.Restart();
        }

        private void ChangeStatus(GenerationStatus status)
        {
            if (Status == status) return;
            Status = status;
            OnGenerationStatusChanged?.Invoke(this, status);
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class Dungeon : MonoBehaviour
    {
        internal readonly List<Tile> allTiles = new List<Tile>();
        internal readonly List<Tile> mainPathTiles = new List<Tile>();

        public ReadOnlyCollection<Tile> AllTiles => allTiles.AsReadOnly();
        public ReadOnlyCollection<Tile> MainPathTiles => mainPathTiles.AsReadOnly();
    }

    public class DungeonProxy
    {
        public List<TileProxy> AllTiles = new List<TileProxy>();
    }

    public class TileProxy
    {
    }

    public class TilePlacementData
    {
        public Bounds Bounds { get; set; }
    }

    public class Tile : MonoBehaviour
    {
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public TilePlacementData Placement = new TilePlacementData();
        public Bounds TileBoundsOverride;

        public Bounds Bounds => Placement.Bounds;
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile { get; internal set; }
        public Doorway ConnectedDoorway { get; internal set; }
    }

    public class IntRange
    {
        public int Min;
        public int Max;
    }

    public class GameObjectChance
    {
        public GameObject Value;
    }

    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }

    public class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();
    }

    public class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchStartTileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
    }

    public class TileInjectionRule
    {
        public TileSet TileSet;
        public bool IsRequired;
    }
}

namespace DunGen.Graph
{
    public class GraphNode
    {
    }

    public class GraphLine
    {
        public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>();
    }

    public class DungeonFlow : ScriptableObject
    {
        public IntRange Length = new IntRange { Min = 6, Max = 10 };
        public IntRange BranchCount = new IntRange { Min = 1, Max = 5 };
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GraphLine> Lines = new List<GraphLine>();
        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();

        public TileSet[] GetUsedTileSets()
        {
            HashSet<TileSet> used = new HashSet<TileSet>();
            foreach (GraphLine line in Lines)
                foreach (DungeonArchetype archetype in line.DungeonArchetypes)
                    if (archetype != null)
                    {
                        foreach (TileSet set in archetype.TileSets) if (set != null) used.Add(set);
                        foreach (TileSet set in archetype.BranchStartTileSets) if (set != null) used.Add(set);
                        foreach (TileSet set in archetype.BranchCapTileSets) if (set != null) used.Add(set);
                    }
            TileSet[] array = new TileSet[used.Count];
            used.CopyTo(array);
            return array;
        }
    }
}
