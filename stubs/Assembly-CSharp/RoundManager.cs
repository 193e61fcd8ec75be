// Stands in for the host game (Assembly-CSharp): the level generator and spawner (RoundManager) and its map/enemy records.
using System.Collections;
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
    // A buffer that path queries fill with their corners.
    public Vector3[] storedPathCorners = new Vector3[50];
    public Collider[] tempColliderResults = new Collider[20];

    private void Awake()
    {
        Instance = this;
    }

    private void Update() { }

    /// <summary>The server starts the level of the moon the ship lands on.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        if (!IsServer) return;
        currentLevel = newLevel;
        dungeonCompletedGenerating = false;
        dungeonFinishedGeneratingForAllPlayers = false;
        scrapCollectedInLevel = 0;
        totalScrapValueInLevel = 0f;
        if (loadingLevel != null) StopCoroutine(loadingLevel);
        loadingLevel = StartCoroutine(LoadNewLevelWait(randomSeed));
    }

    private Coroutine loadingLevel;

    /// <summary>
    /// The level's sequence: the floor generated (each player acknowledges it), then the scrap and map objects,
    /// the lights, and the ship's doors once it is down.
    /// </summary>
    private IEnumerator LoadNewLevelWait(int randomSeed)
    {
        yield return null;
        yield return null;
        playersFinishedGeneratingFloor.Clear();
        if (StartOfRound.Instance != null) StartOfRound.Instance.randomMapSeed = randomSeed;
        if (currentLevel.spawnEnemiesAndScrap)
        {
            dungeonIsGenerating = true;
            GenerateNewFloor();
            yield return new WaitUntil(() => dungeonCompletedGenerating);
            yield return new WaitUntil(() => playersFinishedGeneratingFloor.Count >= (GameNetworkManager.Instance != null ? GameNetworkManager.Instance.connectedPlayers : 1));
        }
        else
        {
            FinishGeneratingLevel();
        }
        dungeonFinishedGeneratingForAllPlayers = true;
        mapPropsContainer = GameObject.FindGameObjectWithTag("MapPropsContainer");
        if (currentLevel.spawnEnemiesAndScrap)
        {
            SpawnScrapInLevel();
            SpawnMapObjects();
        }
        // The ship is still coming down while the level is built.
        yield return new WaitForSeconds(5f);
        FinishGeneratingNewLevelClientRpc();
    }

    /// <summary>
    /// Generates the facility: the flow picked by rarity from the level's list (the seed decides), sized by the
    /// level and the map, with the dungeon generator of the moon's scene.
    /// </summary>
    public void GenerateNewFloor()
    {
        RuntimeDungeon sceneGenerator = Object.FindObjectOfType<RuntimeDungeon>();
        if (sceneGenerator != null) dungeonGenerator = sceneGenerator;
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        int flow = PickFlow(new System.Random(seed));
        if (dungeonGenerator == null || flow < 0 || flow >= dungeonFlowTypes.Length || dungeonFlowTypes[flow].dungeonFlow == null)
        {
            Debug.LogError("RoundManager: the moon has no facility to generate.", this);
            FinishGeneratingLevel();
            return;
        }
        currentDungeonType = flow;
        DungeonGenerator generator = dungeonGenerator.Generator;
        generator.DungeonFlow = dungeonFlowTypes[flow].dungeonFlow;
        generator.Seed = seed;
        generator.LengthMultiplier = currentLevel.factorySizeMultiplier * mapSizeMultiplier;
        generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
        generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
        generator.Generate();
    }

    private int PickFlow(System.Random random)
    {
        IntWithRarity[] flows = currentLevel.dungeonFlowTypes;
        if (flows == null || flows.Length == 0) return dungeonFlowTypes.Length > 0 ? 0 : -1;
        int total = 0;
        foreach (IntWithRarity entry in flows) total += Mathf.Max(0, entry.rarity);
        int roll = random.Next(Mathf.Max(1, total));
        foreach (IntWithRarity entry in flows)
        {
            roll -= Mathf.Max(0, entry.rarity);
            if (roll < 0) return entry.id;
        }
        return flows[0].id;
    }

    private void Generator_OnGenerationStatusChanged(DungeonGenerator generator, GenerationStatus status)
    {
        if (status == GenerationStatus.Complete && !dungeonCompletedGenerating)
        {
            generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
            FinishGeneratingLevel();
        }
        else if (status == GenerationStatus.Failed)
        {
            generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
            Debug.LogError("RoundManager: the facility failed to generate.", this);
        }
    }

    public void FinishGeneratingLevel()
    {
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        allEnemyVents = Object.FindObjectsOfType<EnemyVent>();
        dungeonCompletedGenerating = true;
        dungeonIsGenerating = false;
        FinishedGeneratingLevelServerRpc(NetworkManager.Singleton.LocalClientId);
    }

    /// <summary>A player reports its floor generated.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void FinishedGeneratingLevelServerRpc(ulong playerId)
    {
        if (!playersFinishedGeneratingFloor.Contains(playerId)) playersFinishedGeneratingFloor.Add(playerId);
    }

    /// <summary>Scrap from the game's item list (its scrap items, picked by the seed) at the facility's AI nodes.</summary>
    public void SpawnScrapInLevel()
    {
        AllItemsList items = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        if (items == null || insideAINodes.Length == 0) return;
        List<Item> scrap = items.itemsList.FindAll(item => item != null && item.isScrap && item.spawnPrefab != null);
        if (scrap.Count == 0) return;
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 2);
        foreach (GameObject node in insideAINodes)
        {
            Item item = scrap[random.Next(scrap.Count)];
            GameObject spawned = Object.Instantiate(item.spawnPrefab, node.transform.position, Quaternion.identity, mapPropsContainer != null ? mapPropsContainer.transform : null);
            spawned.SetActive(true);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            if (grabbable == null) continue;
            grabbable.SetScrapValue((int)(random.Next(item.minValue, Mathf.Max(item.minValue, item.maxValue) + 1) * scrapValueMultiplier));
            totalScrapValueInLevel += grabbable.scrapValue;
            NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.Spawn();
        }
    }

    /// <summary>Scrap brought into the ship's room: its value counts as collected this round.</summary>
    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        scrapCollectedInLevel += scrapObject.scrapValue;
    }

    /// <summary>
    /// The level's indoor hazards (breaker box, turrets, mines, ...): each as many times as its curve gives for a
    /// roll of the seed, at free spots of the facility that take its prefab.
    /// </summary>
    public void SpawnMapObjects()
    {
        if (currentLevel == null || currentLevel.indoorMapHazards == null) return;
        var random = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + 587 : 587);
        var spots = new List<RandomMapObject>(Object.FindObjectsOfType<RandomMapObject>());
        foreach (IndoorMapHazard hazard in currentLevel.indoorMapHazards)
        {
            GameObject prefab = hazard?.hazardType?.prefabToSpawn;
            if (prefab == null || hazard.numberToSpawn == null) continue;
            int count = (int)hazard.numberToSpawn.Evaluate((float)random.NextDouble());
            for (int i = 0; i < count; i++)
            {
                List<RandomMapObject> fits = spots.FindAll(spot => spot.spawnablePrefabs.Contains(prefab));
                if (fits.Count == 0) break;
                RandomMapObject spot = fits[random.Next(fits.Count)];
                spots.Remove(spot);
                GameObject spawned = Object.Instantiate(prefab, spot.transform.position, spot.transform.rotation, mapPropsContainer != null ? mapPropsContainer.transform : null);
                spawned.SetActive(true);
                NetworkObject networkObject = spawned.GetComponentInChildren<NetworkObject>();
                if (networkObject != null) networkObject.Spawn(true);
            }
        }
    }

    /// <summary>Every client: the lights of the new floor, the power roll, and the ship's doors open.</summary>
    [ClientRpc]
    public void FinishGeneratingNewLevelClientRpc()
    {
        RefreshLightsList();
        if (IsServer) SetPowerOffAtStart();
        if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(StartOfRound.Instance.openingDoorsSequence());
    }

    /// <summary>The facility's powered lights: each PoweredLight-tagged fixture with its animator and its light.</summary>
    public void RefreshLightsList()
    {
        allPoweredLights.Clear();
        allPoweredLightsAnimators.Clear();
        foreach (GameObject fixture in GameObject.FindGameObjectsWithTag("PoweredLight"))
        {
            Animator animator = fixture.GetComponentInChildren<Animator>();
            if (animator == null) continue;
            allPoweredLightsAnimators.Add(animator);
            allPoweredLights.Add(fixture.GetComponentInChildren<Light>(true));
        }
    }

    /// <summary>The ship has left: the round's enemies go before the scene does.</summary>
    public void UnloadSceneObjectsEarly()
    {
        foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            if (enemy != null) Object.Destroy(enemy.gameObject);
        SpawnedEnemies.Clear();
    }

    /// <summary>Now and then (the seed decides) the facility starts with its power off; otherwise its lights come on.</summary>
    private void SetPowerOffAtStart()
    {
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        if (new System.Random(seed + 3).NextDouble() >= 0.08)
        {
            TurnOnAllLights(true);
            return;
        }
        BreakerBox breaker = Object.FindObjectOfType<BreakerBox>();
        if (breaker != null) breaker.SetSwitchesOff();
        SwitchPower(false);
    }

    /// <summary>The facility's power (the breaker box): its lights go on or off with it.</summary>
    public void SwitchPower(bool on)
    {
        TurnOnAllLights(on);
    }

    public void TurnOnAllLights(bool on)
    {
        foreach (Light light in allPoweredLights) if (light != null) light.enabled = on;
        foreach (Animator animator in allPoweredLightsAnimators) if (animator != null) animator.SetBool("on", on);
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) { }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    /// <summary>
    /// Spawns an enemy on the server: the given type, or the level's enemy at enemyNumber. Its network object is
    /// spawned and the enemy joins SpawnedEnemies.
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default(NetworkObjectReference);
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        if (enemyType == null || enemyType.enemyPrefab == null) return default(NetworkObjectReference);
        GameObject enemy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.SetActive(true);
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>();
        if (networkObject == null) networkObject = enemy.AddComponent<NetworkObject>();
        networkObject.Spawn(true);
        EnemyAI ai = enemy.GetComponent<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
        return networkObject;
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
