// Stands in for the host game (Assembly-CSharp): moons and their spawn tables (SelectableLevel, ...), the day clock (TimeOfDay) and the session manager (GameNetworkManager).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string LevelDescription = "";
    public string sceneName;
    public int levelID;
    public string riskLevel;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1f;
    public int maxEnemyPowerCount = 4;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5,
}

public class IntWithRarity
{
    public IntWithRarity(int id, int rarity, LevelAmbienceLibrary overrideLevelAmbience = null)
    {
        this.id = id;
        this.rarity = rarity;
        this.overrideLevelAmbience = overrideLevelAmbience;
    }

    public int id;
    public int rarity;
    public LevelAmbienceLibrary overrideLevelAmbience;
}

public class LevelAmbienceLibrary : ScriptableObject
{
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public bool spawnFacingAwayFromWall;
    public bool spawnFacingWall;
    public bool spawnWithBackToWall;
    public bool spawnWithBackFlushAgainstWall;
    public bool requireDistanceBetweenSpawns;
    public bool disallowSpawningNearEntrances;
}

public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
    public bool spawnFacingAwayFromWall;
    public bool spawnFacingWall;
    public bool spawnWithBackToWall;
    public bool spawnWithBackFlushAgainstWall;
    public bool requireDistanceBetweenSpawns;
    public bool disallowSpawningNearEntrances;
    public bool allowInMineshaft;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable;
    public float currentWeatherVariable2;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float totalTime;
    public float currentDayTime;
    public int profitQuota = StartingQuota;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = DeadlineDaysAmount;

    // The game's quota settings: the run's first quota, and the days a quota gives.
    internal const int StartingQuota = 130;
    internal const int DeadlineDaysAmount = 3;

    private void Awake()
    {
        Instance = this;
    }

    public void UpdateProfitQuotaCurrentTime() { }

    /// <summary>
    /// profitQuota is sent back unchanged and the overtime bonus is always 0, so the quota never
    /// rises here. The game works out a higher quota each time one is met.
    /// </summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = 0;
        SyncNewProfitQuotaClientRpc(profitQuota, 0, timesFulfilledQuota);
    }

    /// <summary>Every peer: the new quota, and a new deadline for it.</summary>
    [ClientRpc]
    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int overtimeBonus, int fulfilledQuota)
    {
        profitQuota = newProfitQuota;
        timesFulfilledQuota = fulfilledQuota;
        daysUntilDeadline = DeadlineDaysAmount;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public int gameVersionNum;
    public bool isHostingGame;
    public int connectedPlayers;

    private void Awake()
    {
        Instance = this;
    }

    // The host counts its players as they connect and leave, and seats them in the round.
    private void Start()
    {
        NetworkManager manager = _manager = NetworkManager.Singleton;
        isHostingGame = manager.IsServer;
        connectedPlayers = manager.ConnectedClientsIds.Count;
        manager.OnClientConnectedCallback += Singleton_OnClientConnectedCallback;
        manager.OnClientDisconnectCallback += Singleton_OnClientDisconnectCallback;
    }

    private NetworkManager _manager;

    // Taken down with its scene, it stops listening to the network manager, which may outlive it.
    private void OnDestroy()
    {
        if (_manager is null) return;
        _manager.OnClientConnectedCallback -= Singleton_OnClientConnectedCallback;
        _manager.OnClientDisconnectCallback -= Singleton_OnClientDisconnectCallback;
    }

    private void Singleton_OnClientConnectedCallback(ulong clientId)
    {
        connectedPlayers = NetworkManager.Singleton.ConnectedClientsIds.Count;
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnClientConnect(clientId);
    }

    private void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        connectedPlayers = NetworkManager.Singleton.ConnectedClientsIds.Count;
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnClientDisconnect(clientId);
    }

    /// <summary>
    /// Empty here, unlike the game, which leaves the session and returns to the menu.
    /// </summary>
    public void Disconnect() { }

    /// <summary>
    /// Empty here, so nothing is written to the save file.
    /// </summary>
    public void SaveGameValues() { }

    public void ResetSavedGameValues() { }
}
