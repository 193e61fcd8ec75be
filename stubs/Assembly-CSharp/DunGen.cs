// Stands in for the host game (Assembly-CSharp): the game's dungeon generator (DunGen, DunGen.Graph): generator, dungeon, tiles, doorways, flows and tile sets.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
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

        private readonly Dictionary<GenerationStatus, float> stepTimes = new Dictionary<GenerationStatus, float>();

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

        public Dungeon CurrentDungeon { get; private set; }
        public GenerationStatus Status { get; private set; }
        public GenerationStats GenerationStats { get; private set; } = new GenerationStats();
        public bool IsGenerating { get; private set; }

        public event GenerationStatusDelegate OnGenerationStatusChanged;

        public bool Generate()
        {
            IsGenerating = true;
            ChangeStatus(GenerationStatus.NotStarted);
            IsGenerating = false;
            ChangeStatus(GenerationStatus.Complete);
            return true;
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
        private readonly List<Tile> allTiles = new List<Tile>();
        private readonly List<Tile> mainPathTiles = new List<Tile>();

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
