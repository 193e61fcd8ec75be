// Stands in for the host game's content (Assembly-CSharp): the moon scene loaded on landing and the facility's tile assets (flow Level1Flow).
using DunGen;
using DunGen.Graph;
using UnityEngine;

/// <summary>
/// What each moon's scene holds for a round: flat ground with a collider at y = 0, the facility's main entrance and a
/// fire exit (the outside halves of the entrance pairs), the outside AI nodes, the item drop ship, the dungeon
/// generator whose root stands 200 units below the ground, and the container of the round's scrap and map objects.
/// </summary>
public static class MoonScene
{
    public static GameObject Current { get; private set; }

    public static GameObject Load(SelectableLevel level)
    {
        Unload();
        var root = new GameObject(level.sceneName);
        Current = root;
        var ground = Child(root, "Ground", Vector3.zero).AddComponent<BoxCollider>();
        ground.gameObject.layer = 8;
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(400f, 1f, 400f);
        var generator = Child(root, "DungeonGenerator", Vector3.zero).AddComponent<RuntimeDungeon>();
        generator.Generator.Root = Child(root, "LevelGenerationRoot", new Vector3(0f, -200f, 0f));
        Child(root, "MapPropsContainer", Vector3.zero).tag = "MapPropsContainer";
        if (level.spawnEnemiesAndScrap)
        {
            Entrance(root, "EntranceTeleportA", new Vector3(0f, 0f, 60f), new Vector3(0f, 0f, -2f), 0, true);
            Entrance(root, "EntranceTeleportB", new Vector3(80f, 0f, 60f), new Vector3(0f, 0f, -2f), 1, true);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Child(root, "OutsideAINode", new Vector3(40f * Mathf.Cos(angle), 0f, 30f + 40f * Mathf.Sin(angle))).tag = "OutsideAINode";
            }
        }
        var dropship = Child(root, "ItemShip", new Vector3(-30f, 0f, 20f)).AddComponent<ItemDropship>();
        dropship.gameObject.AddComponent<Unity.Netcode.NetworkObject>();
        dropship.itemSpawnPositions = new[]
        {
            Child(dropship.gameObject, "ItemSpawn1", new Vector3(-1f, 0f, 0f)).transform,
            Child(dropship.gameObject, "ItemSpawn2", new Vector3(1f, 0f, 0f)).transform,
        };
        // The scene's network objects are spawned as it loads.
        foreach (var networkObject in root.GetComponentsInChildren<Unity.Netcode.NetworkObject>()) networkObject.Spawn(true);
        return root;
    }

    /// <summary>The ship has left: the moon's scene and all it holds (the facility too) go.</summary>
    public static void Unload()
    {
        if (Current != null) Object.Destroy(Current);
        Current = null;
    }

    internal static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // One half of an entrance pair; its entrance point is where a player coming through the other half stands.
    internal static EntranceTeleport Entrance(GameObject parent, string name, Vector3 localPosition, Vector3 pointOffset, int id, bool toBuilding)
    {
        var entrance = Child(parent, name, localPosition).AddComponent<EntranceTeleport>();
        entrance.entranceId = id;
        entrance.isEntranceToBuilding = toBuilding;
        entrance.entrancePoint = Child(entrance.gameObject, "EntrancePoint", pointOffset).transform;
        return entrance;
    }
}

/// <summary>
/// The facility's assets: the flow Level1Flow whose one line runs through the tile sets of five rooms, each room a
/// 20 x 6 x 20 tile walled in between its floor and ceiling colliders, joined to the next along +X by a doorway. StartRoom holds the main
/// entrance's inside door, ServerRoom the fire exit's; StartRoom, StorageRoom and ServerRoom have a powered light;
/// Hallway and BoilerRoom each have a spot for the breaker box; every room past StartRoom has an enemy vent.
/// </summary>
public static class FacilityAssets
{
    public static readonly string[] Level1Tiles = { "StartRoom", "Hallway", "StorageRoom", "BoilerRoom", "ServerRoom" };

    private static GameObject s_breakerBox;

    /// <summary>
    /// The breaker box: its body, and five levers, each a trigger whose animator's bool is its lever's state (up is on).
    /// A prefab in no scene: it waits, active, under an inactive holder, so that its copies come out active.
    /// </summary>
    public static GameObject BreakerBox
    {
        get
        {
            if (s_breakerBox != null) return s_breakerBox;
            var holder = new GameObject("FacilityPrefabs");
            holder.SetActive(false);
            s_breakerBox = MoonScene.Child(holder, "BreakerBox", Vector3.zero);
            s_breakerBox.AddComponent<Unity.Netcode.NetworkObject>();
            MoonScene.Child(s_breakerBox, "Body", Vector3.zero).AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 1.2f, 0f), new Vector3(1f, 0.8f, 0.2f));
            var box = s_breakerBox.AddComponent<BreakerBox>();
            box.breakerSwitches = new Animator[5];
            for (int i = 0; i < 5; i++)
            {
                GameObject lever = MoonScene.Child(s_breakerBox, "BreakerSwitch" + (i + 1), new Vector3(-0.4f + 0.2f * i, 1.2f, 0.1f));
                box.breakerSwitches[i] = lever.AddComponent<Animator>();
                var trigger = lever.AddComponent<AnimatedObjectTrigger>();
                trigger.triggerAnimator = box.breakerSwitches[i];
                trigger.animationString = "turnedLeft";
                trigger.boolValue = true;
                lever.AddComponent<InteractTrigger>().hoverTip = "Switch breaker";
            }
            return s_breakerBox;
        }
    }

    public static DungeonFlow Level1Flow()
    {
        var flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.name = "Level1Flow";
        var archetype = ScriptableObject.CreateInstance<DungeonArchetype>();
        archetype.name = "Level1Rooms";
        for (int i = 0; i < Level1Tiles.Length; i++)
        {
            var set = ScriptableObject.CreateInstance<TileSet>();
            set.name = Level1Tiles[i] + "Tiles";
            set.TileWeights.Weights.Add(new GameObjectChance { Value = Room(Level1Tiles[i], i == 0, i == Level1Tiles.Length - 1) });
            archetype.TileSets.Add(set);
        }
        var line = new GraphLine();
        line.DungeonArchetypes.Add(archetype);
        flow.Lines.Add(line);
        flow.Nodes.Add(new GraphNode());
        flow.Nodes.Add(new GraphNode());
        flow.Length = new IntRange { Min = Level1Tiles.Length, Max = Level1Tiles.Length };
        flow.BranchCount = new IntRange { Min = 0, Max = 0 };
        return flow;
    }

    private static void Wall(GameObject room, Vector3 center, Vector3 size)
    {
        var wall = MoonScene.Child(room, "Wall", Vector3.zero).AddComponent<BoxCollider>();
        wall.gameObject.layer = 8;
        wall.center = center;
        wall.size = size;
    }

    private static GameObject Room(string name, bool first, bool last)
    {
        var room = new GameObject(name);
        room.SetActive(false);
        room.AddComponent<Tile>().TileBoundsOverride = new Bounds(new Vector3(0f, 3f, 0f), new Vector3(20f, 6f, 20f));
        var floor = MoonScene.Child(room, "Floor", Vector3.zero).AddComponent<BoxCollider>();
        floor.gameObject.layer = 8;
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(20f, 1f, 20f);
        var ceiling = MoonScene.Child(room, "Ceiling", Vector3.zero).AddComponent<BoxCollider>();
        ceiling.gameObject.layer = 8;
        ceiling.center = new Vector3(0f, 6.5f, 0f);
        ceiling.size = new Vector3(20f, 1f, 20f);
        Wall(room, new Vector3(0f, 3f, 10.25f), new Vector3(20f, 6f, 0.5f));
        Wall(room, new Vector3(0f, 3f, -10.25f), new Vector3(20f, 6f, 0.5f));
        foreach (float side in new[] { -1f, 1f })
        {
            // A side with a doorway leaves a 4 m gap in the middle of its wall.
            if (side < 0f ? first : last) Wall(room, new Vector3(side * 10.25f, 3f, 0f), new Vector3(0.5f, 6f, 20f));
            else foreach (float half in new[] { -1f, 1f }) Wall(room, new Vector3(side * 10.25f, 3f, half * 6f), new Vector3(0.5f, 6f, 8f));
        }
        if (name == "Hallway" || name == "BoilerRoom")
        {
            // A breaker box's spot, on the north wall facing into the room.
            GameObject spot = MoonScene.Child(room, "BreakerSpot", new Vector3(0f, 0f, 9.8f));
            spot.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            spot.AddComponent<RandomMapObject>().spawnablePrefabs.Add(BreakerBox);
        }
        if (!first) MoonScene.Child(room, "DoorwayWest", new Vector3(-10f, 0f, 0f)).AddComponent<Doorway>();
        if (!last) MoonScene.Child(room, "DoorwayEast", new Vector3(10f, 0f, 0f)).AddComponent<Doorway>();
        if (!first)
        {
            // An enemy vent in the room's corner; enemies that come through it stand on its floor node.
            var vent = MoonScene.Child(room, "EnemyVent", new Vector3(8f, 0f, -8f)).AddComponent<EnemyVent>();
            vent.floorNode = MoonScene.Child(vent.gameObject, "FloorNode", new Vector3(-1f, 0f, 1f)).transform;
        }
        MoonScene.Child(room, "AINode", new Vector3(-5f, 0f, 5f)).tag = "AINode";
        MoonScene.Child(room, "AINode", new Vector3(5f, 0f, -5f)).tag = "AINode";
        if (name != "Hallway" && name != "BoilerRoom")
        {
            GameObject fixture = MoonScene.Child(room, "PoweredLight", new Vector3(0f, 5.5f, 0f));
            fixture.tag = "PoweredLight";
            fixture.AddComponent<Animator>();
            MoonScene.Child(fixture, "Bulb", Vector3.zero).AddComponent<Light>();
        }
        if (first) MoonScene.Entrance(room, "EntranceTeleportA", new Vector3(-8f, 0f, 0f), new Vector3(2f, 0f, 0f), 0, false);
        if (last) MoonScene.Entrance(room, "EntranceTeleportB", new Vector3(8f, 0f, 0f), new Vector3(-2f, 0f, 0f), 1, false);
        return room;
    }
}
