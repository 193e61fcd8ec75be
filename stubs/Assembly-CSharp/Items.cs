// Stands in for the host game (Assembly-CSharp): grabbable items (GrabbableObject, Item) and the item subclasses, batteries and dead bodies.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public string grabAnim;
    public float grabAnimationTime;
    public bool isConductiveMetal;
    public bool isDefensiveWeapon;
    public bool requiresBattery;
    public bool holdButtonUse;
    public bool canBeGrabbedBeforeGameStart;
    public bool canBeInspected;
    public bool allowDroppingAheadOfPlayer;
    public bool disableHandsOnWall;
    public bool meshOffset;
    public bool itemSpawnsOnGround = true;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool syncInteractLRFunction;
    public string[] toolTips;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
}

public class ItemGroup : ScriptableObject
{
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool isBeingUsed;
    public bool heldByPlayerOnServer;
    public bool hasBeenHeld;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public bool itemUsedUp;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Transform radarIcon;
    public Rigidbody propBody;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders;
    public Vector3 originalScale = Vector3.one;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime;
    public string customGrabTooltip;
    public Battery insertedBattery;

    public virtual void Start() { }

    public virtual void Update() { }

    /// <summary>
    /// Only the parent's rotation and position are copied. The game also applies itemProperties'
    /// rotationOffset and positionOffset relative to the parent.
    /// </summary>
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.rotation = parentObject.rotation;
            transform.position = parentObject.position;
        }
    }

    public virtual void GrabItem() { }

    public virtual void DiscardItemFromEnemy()
    {
        isHeldByEnemy = false;
    }

    public void EnablePhysics(bool enable)
    {
        if (propColliders != null) foreach (Collider c in propColliders) if (c != null) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>()) r.enabled = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class Battery
{
    public bool empty;
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public int flashlightTypeID;
}

public class ShotgunItem : GrabbableObject
{
    public AudioSource gunShootAudio;
    public Transform shotgunRayPoint;
    public int shellsLoaded = 2;
    public EnemyAI heldByEnemy;

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip reelUp;
    public AudioClip swing;
    public AudioClip[] hitSFX;
}

public class KnifeItem : GrabbableObject
{
    public AudioSource knifeAudio;
    public int knifeHitForce = 1;
    public AudioClip[] swingSFX;
    public AudioClip[] hitSFX;
    public ParticleSystem bloodParticle;
}

public class StunGrenadeItem : GrabbableObject
{
    public bool dontRequirePullingPin;
    public bool spawnDamagingShockwave;
    public AudioClip pullPinSFX;
    public AudioClip explodeSFX;
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    /// <summary>
    /// Ends at once, with no waiting and no effect, unlike the game's coroutine, which plays out
    /// over time.
    /// </summary>
    public IEnumerator DisconnectFromMachinery()
    {
        yield break;
    }
}

public class KiwiBabyItem : GrabbableObject
{
    public bool deactivated;
}

public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }

    public void SetLocalClientSpeaking(bool speaking) { }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public Rigidbody[] bodyParts;
    public bool overrideSpawnPosition;
}
