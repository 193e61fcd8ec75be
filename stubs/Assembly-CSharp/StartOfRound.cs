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

    public int collidersAndRoomMask;
    public int collidersAndRoomMaskAndDefault;
    public int walkableSurfacesMask;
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

    public void StartGame()
    {
        inShipPhase = false;
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        if (levelID >= 0 && levelID < levels.Length) currentLevel = levels[levelID];
    }

    public void SetPlanetsWeather(int connectedPlayersOnServer = 0) { }

    public void SetMapScreenInfoToCurrentLevel() { }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
    }

    private void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        ShipLeave();
    }

    private IEnumerator openingDoorsSequence()
    {
        shipHasLanded = true;
        hangarDoorsClosed = false;
        yield break;
    }

    [ClientRpc]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer) { }

    [ClientRpc]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion = false) { }

    [ClientRpc]
    public void AllPlayersHaveRevivedClientRpc() { }

    public void ReviveDeadPlayers() { }

    public void ResetShip() { }

    public void OnClientConnect(ulong clientId) { }

    public void OnClientDisconnect(ulong clientId) { }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId) { }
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
