// Stands in for the host game (Assembly-CSharp): facility and ship objects (entrances, doors, triggers, breaker box, dropship, elevator, audio helpers).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.AI;
using UnityEngine.Events;

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractEventFloat : UnityEvent<float>
{
}

public class BooleanEvent : UnityEvent<bool>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Interact";
    public string disabledHoverTip;
    public string holdTip;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool touchTrigger;
    public bool triggerOnce;
    public bool disableTriggerMesh = true;
    public bool specialCharacterAnimation;
    public bool RandomChanceTrigger;
    public Transform playerPositionNode;
    public bool isLadder;
    public bool usingLadder;
    public Transform topOfLadderPosition;
    public Transform bottomOfLadderPosition;
    public Transform ladderHorizontalPosition;
    public Transform ladderPlayerPositionNode;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    public void StopSpecialAnimation()
    {
        usingLadder = false;
    }

    public void CancelLadderAnimation()
    {
        usingLadder = false;
    }

    public void Interact(Transform playerTransform)
    {
        // Only the interactable flag is checked and only onInteract is raised in this stub. The
        // game's trigger also applies triggerOnce and the interact cooldown.
        if (!interactable || playerTransform == null) return;
        PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
        onInteract?.Invoke(player);
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public Animator triggerAnimatorB;
    public bool isBool = true;
    public bool boolValue;
    public string animationString;
    public bool triggerByChance;
    public AudioSource thisAudioSource;
    public AudioClip[] boolFalseAudios;
    public AudioClip[] boolTrueAudios;
    public BooleanEvent onTriggerBool = new BooleanEvent();

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        if (triggerAnimator != null && isBool) triggerAnimator.SetBool(animationString, boolValue);
        if (isBool) onTriggerBool.Invoke(boolValue);
    }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse && !boolValue : !boolValue;
        if (triggerAnimator != null && isBool) triggerAnimator.SetBool(animationString, boolValue);
        if (isBool) onTriggerBool.Invoke(boolValue);
    }

    [ClientRpc]
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        // Only boolValue is set in this stub: no animator parameter changes and no sound plays.
        // The game's version of this RPC moves the lever's animation on every client.
        boolValue = setBool;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public int entranceId;
    public EntranceTeleport exitScript;

    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (other != this && other.entranceId == entranceId && other.isEntranceToBuilding != isEntranceToBuilding)
            {
                exitScript = other;
                return true;
            }
        }
        return false;
    }

    // The other half of the pair may load later (the facility is generated after the moon), so it is looked for until found.
    private void Update()
    {
        if (exitScript == null) FindExitPoint();
    }

    /// <summary>The local player goes through: to the other half's entrance point, inside or out.</summary>
    public void TeleportPlayer()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || (exitScript == null && !FindExitPoint()) || exitScript.entrancePoint == null) return;
        player.transform.position = exitScript.entrancePoint.position;
        player.isInsideFactory = isEntranceToBuilding;
    }

    [ClientRpc]
    public void TeleportPlayerClientRpc(int playerObj) { }

    public void StartOpeningEntrance() { }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public InteractTrigger doorTrigger;
    public InteractTrigger doorTriggerB;
    public DoorLock twinDoor;
    private bool isDoorOpened;
    private bool hauntedDoor;
    private NavMeshObstacle navMeshObstacle;

    public void UnlockDoor()
    {
        isLocked = false;
    }

    /// <summary>
    /// In this stub this only unlocks the door on the calling machine. The game's version also goes
    /// through the server, so that every client unlocks the door.
    /// </summary>
    public void UnlockDoorSyncWithServer()
    {
        UnlockDoor();
    }

    public void OpenDoorAsEnemy(bool setOpen = true)
    {
        isDoorOpened = setOpen;
    }

    [ServerRpc(RequireOwnership = false)]
    public void OpenDoorAsEnemyServerRpc()
    {
        OpenDoorAsEnemy(true);
    }
}

public class BreakerBox : NetworkBehaviour
{
    public int leversSwitchedOff;
    public bool isPowerOn = true;
    public Animator[] breakerSwitches = new Animator[0];
    public AudioSource thisAudioSource;
    public AudioSource breakerBoxHum;
    public AudioClip switchPowerSFX;
    public RoundManager roundManager;

    // Each switch's trigger reports its lever to the box (the prefab's wiring, made when the box starts).
    private void Start()
    {
        if (roundManager == null) roundManager = RoundManager.Instance;
        foreach (Animator breakerSwitch in breakerSwitches)
        {
            AnimatedObjectTrigger trigger = breakerSwitch != null ? breakerSwitch.GetComponent<AnimatedObjectTrigger>() : null;
            if (trigger != null) trigger.onTriggerBool.AddListener(SwitchBreaker);
        }
    }

    /// <summary>Every lever down: the power is off until they are all back up.</summary>
    public void SetSwitchesOff()
    {
        foreach (Animator breakerSwitch in breakerSwitches)
        {
            if (breakerSwitch == null) continue;
            AnimatedObjectTrigger trigger = breakerSwitch.GetComponent<AnimatedObjectTrigger>();
            if (trigger != null) trigger.boolValue = false;
            breakerSwitch.SetBool(trigger != null ? trigger.animationString : "turnedLeft", false);
        }
        leversSwitchedOff = breakerSwitches.Length;
        isPowerOn = false;
    }

    /// <summary>A lever moved: the facility's power follows whether any lever is still down.</summary>
    public void SwitchBreaker(bool on)
    {
        leversSwitchedOff += on ? -1 : 1;
        if (leversSwitchedOff < 0) leversSwitchedOff = 0;
        if (!IsServer) return;
        if (leversSwitchedOff <= 0 && !isPowerOn)
        {
            isPowerOn = true;
            if (roundManager != null) roundManager.SwitchPower(true);
        }
        else if (leversSwitchedOff > 0 && isPowerOn)
        {
            isPowerOn = false;
            if (roundManager != null) roundManager.SwitchPower(false);
        }
    }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public float shipTimer;
    public bool deliveringVehicle;
    public bool playersFirstOrder = true;
    public Transform[] itemSpawnPositions = new Transform[0];
    private List<int> itemsToDeliver = new List<int>();
    private Terminal terminalScript;
    private StartOfRound playersManager;

    private void Start()
    {
        terminalScript = Object.FindObjectOfType<Terminal>();
        playersManager = Object.FindObjectOfType<StartOfRound>();
    }

    /// <summary>
    /// On the server: an order waits out the delivery delay while the ship is landed (the crew's first order comes
    /// sooner), then the drop ship lands; once down it leaves again after thirty seconds.
    /// </summary>
    public void Update()
    {
        if (!IsServer || terminalScript == null || playersManager == null) return;
        if (!deliveringOrder)
        {
            if (terminalScript.orderedItemsFromTerminal.Count == 0 && terminalScript.orderedVehicleFromTerminal == -1) return;
            if (playersManager.shipHasLanded) shipTimer += Time.deltaTime;
            if (playersFirstOrder)
            {
                playersFirstOrder = false;
                shipTimer = 20f;
            }
            if (shipTimer > 40f) LandShipOnServer();
        }
        else if (shipLanded)
        {
            shipTimer += Time.deltaTime;
            if (shipTimer > 30f) ShipLeave();
        }
    }

    private void LandShipOnServer()
    {
        shipTimer = 0f;
        itemsToDeliver.Clear();
        itemsToDeliver.AddRange(terminalScript.orderedItemsFromTerminal);
        terminalScript.orderedItemsFromTerminal.Clear();
        playersFirstOrder = false;
        deliveringOrder = true;
        shipLanded = true;
        shipDoorsOpened = false;
    }

    /// <summary>The doors open and the ordered items come out at the spawn positions.</summary>
    public void OpenShipDoorsOnServer()
    {
        if (!shipLanded || shipDoorsOpened) return;
        int position = 0;
        foreach (int index in itemsToDeliver)
        {
            Item item = index >= 0 && index < terminalScript.buyableItemsList.Length ? terminalScript.buyableItemsList[index] : null;
            if (item == null || item.spawnPrefab == null || itemSpawnPositions.Length == 0) continue;
            Transform spawn = itemSpawnPositions[position++ % itemSpawnPositions.Length];
            GameObject delivered = Object.Instantiate(item.spawnPrefab, spawn.position, Quaternion.identity, playersManager.propsContainer);
            GrabbableObject grabbable = delivered.GetComponent<GrabbableObject>();
            if (grabbable != null) grabbable.fallTime = 0f;
            NetworkObject networkObject = delivered.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.Spawn();
        }
        itemsToDeliver.Clear();
        shipDoorsOpened = true;
    }

    public void TryOpeningShip()
    {
        if (!shipDoorsOpened) OpenShipDoorsOnServer();
    }

    public void ShipLeave()
    {
        shipDoorsOpened = false;
        shipLanded = false;
        deliveringOrder = false;
        shipTimer = 0f;
    }
}

public class ShipAlarmCord : NetworkBehaviour
{
    [ClientRpc]
    public void PullCordClientRpc(int playerPullingCord) { }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public Transform teleporterPosition;

    [ClientRpc]
    public void PressTeleportButtonClientRpc() { }
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public Transform elevatorInsidePoint;
    public Transform elevatorTopPoint;
    public Transform elevatorBottomPoint;
    public Transform elevatorBottomPointDoor;
    public Collider elevatorBounds;
    public bool elevatorMovingDown;
    public bool elevatorCalled;
    public bool elevatorFinishedMoving = true;
    public bool elevatorDoorOpen;
    public float elevatorFinishTimer;

    public void CallElevatorOnServer(bool callDown)
    {
        elevatorCalled = true;
        elevatorMovingDown = callDown;
    }

    public void PressElevatorButtonOnServer(bool requireLowerHeight = false) { }
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }

    public AudioMixer diageticMixer;
    public AudioSource ambienceAudio;

    private void Awake()
    {
        Instance = this;
    }
}

public class VehicleController : NetworkBehaviour
{
    public AudioClip[] minCollisions;
    public AudioClip[] medCollisions;
    public AudioClip[] maxCollisions;
    public AudioClip[] obstacleCollisions;
}

public class OutOfBoundsTrigger : MonoBehaviour
{
}
