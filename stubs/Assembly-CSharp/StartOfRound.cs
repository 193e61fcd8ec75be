// Stands in for the host game (Assembly-CSharp): the round/ship controller (StartOfRound) with its stats, map screen and item list.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public int livingPlayers;
    public bool allPlayersDead;

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool isChallengeFile;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed = true;
    public bool travellingToNewLevel;
    public bool newGameIsLoading;
    public bool beganLoadingNewLevel;
    public bool magnetOn;

    public AllItemsList allItemsList;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI screenLevelDescription;

    public Transform elevatorTransform;
    public Transform propsContainer;
    public Transform outsideShipSpawnPosition;
    public Transform outsideDoorPosition;
    public Transform notSpawnedPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Transform magnetPoint;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public AudioListener audioListener;
    public Camera spectateCamera;
    public Camera activeCamera;
    public GameObject explosionPrefab;

    public AudioClip shipArriveSFX;
    public AudioClip shipDepartSFX;
    public AudioClip openingHangarDoorAudio;
    public AudioSource startGameWhir;
    public AudioClip[] shutDoorMetal;

    // The game's layers: Default 0, Room 8 (the facility and the moon's ground), Colliders 11.
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = 1 | (1 << 8) | (1 << 11);
    public int walkableSurfacesMask = 1 | (1 << 8) | (1 << 11);
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public bool gotCurrentTerrainAlphamaps;
    public float[,,] currentTerrainAlphaMaps;
    public float playerLookMagnitudeThisFrame;

    public void Awake()
    {
        Instance = this;
    }

    private void Start() { }

    private void LateUpdate() { }

    public void SwitchCamera(Camera newCamera)
    {
        if (activeCamera != null) activeCamera.enabled = false;
        if (newCamera != null) newCamera.enabled = true;
        activeCamera = newCamera;
    }

    /// <summary>
    /// The lever is pulled: the ship leaves orbit for the routed moon, whose scene loads, and the round manager
    /// builds the level (the facility, its scrap and map objects) while the ship comes down.
    /// </summary>
    public void StartGame()
    {
        if (!IsServer) return;
        inShipPhase = false;
        allPlayersDead = false;
        livingPlayers = connectedPlayersAmount + 1;
        RoundManager round = RoundManager.Instance;
        if (round == null || currentLevel == null) return;
        if (!string.IsNullOrEmpty(currentLevel.sceneName)) MoonScene.Load(currentLevel);
        round.LoadNewLevel(randomMapSeed, currentLevel);
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        if (levelID >= 0 && levelID < levels.Length) currentLevel = levels[levelID];
    }

    /// <summary>The terminal's route: the ship travels to the moon and the crew pays for it.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        ChangeLevel(levelID);
        SetMapScreenInfoToCurrentLevel();
    }

    public void SetPlanetsWeather(int connectedPlayersOnServer = 0) { }

    /// <summary>The ship monitor's orbit page: the moon, its description and its weather.</summary>
    public void SetMapScreenInfoToCurrentLevel()
    {
        if (screenLevelDescription == null || currentLevel == null) return;
        string weather = currentLevel.currentWeather != LevelWeatherType.None ? "Weather: " + currentLevel.currentWeather : "";
        screenLevelDescription.text = "Orbiting: " + currentLevel.PlanetName + "\n" + currentLevel.LevelDescription + "\n" + weather;
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    /// <summary>The ship takes off; once it has left the moon the scene is unloaded and the round ends.</summary>
    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        hangarDoorsClosed = true;
        StartCoroutine(ShipTakeOff());
    }

    private IEnumerator ShipTakeOff()
    {
        yield return new WaitForSeconds(6f);
        ShipHasLeft();
    }

    public void ShipHasLeft()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.UnloadSceneObjectsEarly();
        StartCoroutine(unloadSceneForAllPlayers());
    }

    private IEnumerator unloadSceneForAllPlayers()
    {
        yield return new WaitForSeconds(2f);
        MoonScene.Unload();
        gameStats.daysSpent++;
        int scrap = RoundManager.Instance != null ? RoundManager.Instance.scrapCollectedInLevel : 0;
        EndOfGameClientRpc(0, gameStats.daysSpent, connectedPlayersAmount, scrap);
    }

    private void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        ShipLeave();
    }

    internal IEnumerator openingDoorsSequence()
    {
        shipHasLanded = true;
        hangarDoorsClosed = false;
        yield break;
    }

    [ClientRpc]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        StartCoroutine(EndOfGame(bodiesInsured, connectedPlayersOnServer, scrapCollectedOnServer));
    }

    /// <summary>
    /// Back in orbit: the stats screen, the penalty and the crew's levels, the dead revived, a day passed
    /// against the deadline (the quota met or the crew fired on its last day), then the ship is ready to land again.
    /// </summary>
    private IEnumerator EndOfGame(int bodiesInsured, int connectedPlayersOnServer, int scrapCollected)
    {
        yield return new WaitForSeconds(1f);
        HUDManager hud = HUDManager.Instance;
        int playersDead = 0;
        foreach (PlayerControllerB player in allPlayerScripts)
            if (player != null && player.isPlayerDead) playersDead++;
        if (hud != null)
        {
            hud.FillEndGameStats(gameStats, scrapCollected);
            if (hud.endgameStatsAnimator != null) hud.endgameStatsAnimator.SetTrigger("displayStats");
            ShowStats(hud, true);
        }
        yield return new WaitForSeconds(10f);
        if (hud != null)
        {
            if (playersDead > 0 && hud.endgameStatsAnimator != null) hud.endgameStatsAnimator.SetTrigger("displayPenalty");
            PlayerControllerB local = localPlayerController;
            hud.SetPlayerLevel(local != null && local.isPlayerDead, false, allPlayersDead);
        }
        yield return new WaitForSeconds(5f);
        if (hud != null) ShowStats(hud, false);
        ReviveDeadPlayers();
        AllPlayersHaveRevivedClientRpc();
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            time.daysUntilDeadline = Mathf.Max(0, time.daysUntilDeadline - 1);
            if (time.daysUntilDeadline > 0)
            {
                if (hud != null) hud.DisplayDaysLeft(time.daysUntilDeadline);
            }
            else if (time.quotaFulfilled >= time.profitQuota)
            {
                time.SetNewProfitQuota();
            }
            else
            {
                FirePlayersAfterDeadlineClientRpc(new int[4]);
            }
        }
        SetMapScreenInfoToCurrentLevel();
        SetShipReadyToLand();
    }

    // The stats animation fades the screen in and out again; without its clips, the panel's canvas group is set.
    private static void ShowStats(HUDManager hud, bool shown)
    {
        CanvasGroup group = hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.GetComponent<CanvasGroup>() : null;
        if (group != null) group.alpha = shown ? 1f : 0f;
    }

    /// <summary>The deadline passed with the quota unmet: the host resets the saved game values, and the run starts over.</summary>
    [ClientRpc]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion = false)
    {
        if (IsServer && GameNetworkManager.Instance != null) GameNetworkManager.Instance.ResetSavedGameValues();
        ResetShip();
    }

    [ClientRpc]
    public void AllPlayersHaveRevivedClientRpc() { }

    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || !player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
        }
        livingPlayers = connectedPlayersAmount + 1;
    }

    /// <summary>The run's start: nothing fulfilled, no quota met yet, the starting quota and a full deadline.</summary>
    public void ResetShip()
    {
        TimeOfDay time = TimeOfDay.Instance;
        if (time == null) return;
        time.quotaFulfilled = 0;
        time.timesFulfilledQuota = 0;
        time.profitQuota = TimeOfDay.StartingQuota;
        time.daysUntilDeadline = TimeOfDay.DeadlineDaysAmount;
    }

    /// <summary>A client joined: it takes the first free player slot.</summary>
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer || ClientPlayerList.ContainsKey(clientId)) return;
        for (int slot = 1; slot < allPlayerScripts.Length; slot++)
        {
            PlayerControllerB player = allPlayerScripts[slot];
            if (player == null || player.isPlayerControlled || ClientPlayerList.ContainsValue(slot)) continue;
            ClientPlayerList[clientId] = slot;
            player.actualClientId = clientId;
            player.playerClientId = (ulong)slot;
            player.isPlayerControlled = true;
            connectedPlayersAmount++;
            livingPlayers++;
            return;
        }
    }

    public void OnClientDisconnect(ulong clientId)
    {
        if (!IsServer || !ClientPlayerList.TryGetValue(clientId, out int slot)) return;
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = Mathf.Max(0, connectedPlayersAmount - 1);
        OnPlayerDC(slot, clientId);
    }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        PlayerControllerB player = playerObjectNumber < allPlayerScripts.Length ? allPlayerScripts[playerObjectNumber] : null;
        if (player == null) return;
        if (!player.isPlayerDead) livingPlayers = Mathf.Max(0, livingPlayers - 1);
        player.isPlayerControlled = false;
        player.disconnectedMidGame = true;
    }
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public PlayerControllerB targetedPlayer;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
}
