// Stands in for the host game (Assembly-CSharp): the level generator and spawner (RoundManager) and its map/enemy records.
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public int currentDungeonType = -1;
    public float mapSizeMultiplier = 1f;
    public bool dungeonIsGenerating;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public List<ulong> playersFinishedGeneratingFloor = new List<ulong>();
    public GameObject mapPropsContainer;
    public MineshaftElevatorController currentMineshaftElevator;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public float currentMaxInsidePower;
    public bool cannotSpawnMoreInsideEnemies;
    public int increasedMapHazardSpawnRateIndex = -1;

    public float totalScrapValueInLevel;
    public float scrapValueMultiplier = 1f;
    public int scrapCollectedInLevel;

    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public bool powerOffPermanently;

    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    public Vector3[] storedPathCorners = new Vector3[0];
    public Collider[] tempColliderResults = new Collider[20];

    private void Awake()
    {
        Instance = this;
    }

    private void Update() { }

    public void GenerateNewFloor() { }

    public void FinishGeneratingLevel()
    {
        dungeonCompletedGenerating = true;
        dungeonIsGenerating = false;
    }

    public void SpawnMapObjects() { }

    public void RefreshLightsList() { }

    public void UnloadSceneObjectsEarly() { }

    private void SetPowerOffAtStart() { }

    public void SwitchPower(bool on) { }

    public void TurnOnAllLights(bool on)
    {
        foreach (Light light in allPoweredLights) if (light != null) light.enabled = on;
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) { }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        return default(NetworkObjectReference);
    }

    // The three-argument overload that WhistleblowerEnemyIndexSpawnGuardPatch looks up by its parameter types.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyIndex)
    {
        return SpawnEnemyGameObject(spawnPosition, yRot, enemyIndex, null);
    }

    public void DespawnEnemyOnServer(NetworkObject enemyNetworkObject)
    {
        if (enemyNetworkObject == null) return;
        EnemyAI enemy = enemyNetworkObject.GetComponent<EnemyAI>();
        if (enemy != null) SpawnedEnemies.Remove(enemy);
        Object.Destroy(enemyNetworkObject.gameObject);
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask);
        this.navHit = navHit;
        return GotNavMeshPositionResult ? navHit.position : pos;
    }

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsidePosition = false)
    {
        foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance.entranceId != 0 || entrance.isEntranceToBuilding != getOutsidePosition) continue;
            return getTeleportPosition && entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
        }
        return Vector3.zero;
    }
}

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class EnemyVent : NetworkBehaviour
{
    public Transform floorNode;
}

public class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new List<GameObject>();
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}
