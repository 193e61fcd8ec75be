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

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        if (triggerAnimator != null && isBool) triggerAnimator.SetBool(animationString, boolValue);
    }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse && !boolValue : !boolValue;
        if (triggerAnimator != null && isBool) triggerAnimator.SetBool(animationString, boolValue);
    }

    [ClientRpc]
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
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

    public void TeleportPlayer() { }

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

    public void SetSwitchesOff() { }

    public void SwitchBreaker(bool on)
    {
        leversSwitchedOff += on ? -1 : 1;
        if (leversSwitchedOff < 0) leversSwitchedOff = 0;
        isPowerOn = leversSwitchedOff <= 0;
    }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public float shipTimer;
    public bool deliveringVehicle;
    public Transform[] itemSpawnPositions = new Transform[0];
    private List<int> itemsToDeliver = new List<int>();

    public void Update() { }

    private void LandShipOnServer()
    {
        shipLanded = true;
    }

    public void OpenShipDoorsOnServer()
    {
        shipDoorsOpened = true;
    }

    public void TryOpeningShip()
    {
        OpenShipDoorsOnServer();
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
