// Stands in for the host game (Assembly-CSharp): the game's enemy classes (EnemyAI subclasses) and facility hazards (turret, landmine, spike trap, web).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Mimics the game's enemies and hazards with near-empty bodies. Most overrides just call the
/// EnemyAI base, and the rest only set a flag or timer, so unlike in the game none of these
/// creatures chase, attack, kill or play effects on their own.
/// </summary>
public class MaskedPlayerEnemy : EnemyAI
{
    public GameObject[] maskTypes = new GameObject[0];
    public GameObject[] maskEyesGlow = new GameObject[0];
    public Light maskEyesGlowLight;
    public ParticleSystem maskFloodParticle;
    public SkinnedMeshRenderer rendererLOD0;
    public SkinnedMeshRenderer rendererLOD1;
    public SkinnedMeshRenderer rendererLOD2;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    public bool startingKillAnimationLocalClient;
    private bool inKillAnimation;
    private bool enemyEnabled = true;
    private float timeAtLastUsingEntrance;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }

    public void SetMaskGlow(bool enable)
    {
        foreach (GameObject glow in maskEyesGlow) if (glow != null) glow.SetActive(enable);
        if (maskEyesGlowLight != null) maskEyesGlowLight.enabled = enable;
    }

    public void FinishKillAnimation(bool killedPlayer = false)
    {
        inKillAnimation = false;
        startingKillAnimationLocalClient = false;
        inSpecialAnimationWithPlayer = null;
    }
}

public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
    private bool aimingGun;
    private bool reloadingGun;
    private Vector3 lastSeenPlayerPos;

    public override void Update()
    {
        base.Update();
        switch (currentBehaviourStateIndex)
        {
            case 0: aimingGun = false; break;
            case 2: reloadingGun = false; break;
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        switch (currentBehaviourStateIndex)
        {
            case 0: movingTowardsTargetPlayer = false; break;
            case 2: SetDestinationToPosition(lastSeenPlayerPos); break;
        }
    }

    private void SetTargetDegreesToPosition(Vector3 pos) { }

    private void StopAimingGun()
    {
        aimingGun = false;
    }

    public void StopInspection() { }

    /// <summary>
    /// Shoots nothing here, while the game's nutcracker fires its shotgun in this call.
    /// </summary>
    [ClientRpc]
    public void FireGunClientRpc() { }

    [ServerRpc]
    public void AimGunServerRpc(Vector3 enemyPos)
    {
        aimingGun = true;
    }
}

public class BlobAI : EnemyAI
{
    public Transform[] SlimeBones = new Transform[0];
    public Transform[] SlimeRaycastTargets = new Transform[0];
    public Transform centerPoint;
    private Ray slimeRay;
    private float tamedTimer;
    private float angeredTimer;

    private void RaycastCollisionWithPlayers(float maxDistance) { }
}

public class JesterAI : EnemyAI
{
    public float beginCrankingTimer;
    public AudioClip killPlayerSFX;
    private bool inKillAnimation;
    private float noPlayersToChaseTimer;

    public override void DoAIInterval() { base.DoAIInterval(); }
}

public class GiantKiwiAI : EnemyAI
{
    public List<KiwiBabyItem> eggs = new List<KiwiBabyItem>();
    public GameObject birdNest;
    public float protectNestRadius = 10f;
    public Transform watchingThreatTransform;
    private IVisibleThreat watchingThreat;
    private IVisibleThreat attackingThreat;
    private List<Transform> seenThreatsHoldingEgg = new List<Transform>();
    private PlayerControllerB lastPlayerWhoAttacked;
    private float timeSinceGettingHit;

    public override void DoAIInterval() { base.DoAIInterval(); }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        lastPlayerWhoAttacked = playerWhoHit;
        timeSinceGettingHit = 0f;
    }

    public void CheckLOSForCreatures() { }
}

public class SandSpiderAI : EnemyAI
{
    public float overrideAnimation;
    public AudioClip attackSFX;
    public bool lookingForWallPosition;
    public bool overrideSpiderLookRotation;
    public bool onWall;
    public Transform meshContainer;
    public float spiderSpeed;
    private bool spoolingPlayerBody;
    private bool watchFromDistance;
    private float timeSinceHittingPlayer;

    public override void Update()
    {
        base.Update();
        switch (currentBehaviourStateIndex)
        {
            case 0: onWall = false; break;
            case 2: spoolingPlayerBody = false; break;
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        switch (currentBehaviourStateIndex)
        {
            case 0: watchFromDistance = false; break;
            case 2: movingTowardsTargetPlayer = true; break;
        }
    }

    [ClientRpc]
    public void HitPlayerClientRpc(int playerId)
    {
        timeSinceHittingPlayer = 0f;
    }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    private bool webHasBeenBroken;

    /// <summary>
    /// Empty, so the web never slows players or breaks, unlike the game's web.
    /// </summary>
    private void OnTriggerStay(Collider other) { }
}

public class CentipedeAI : EnemyAI
{
    public bool clingingToCeiling;
    public PlayerControllerB clingingToPlayer;
    public Transform modelContainer;
    public AudioClip clingToPlayer3D;
    private bool startedCeilingAnimationCoroutine;
    private Coroutine ceilingAnimationCoroutine;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }

    private void LateUpdate() { }

    private void ReactBehaviourToBeingHurt() { }

    [ServerRpc]
    public void ClingToPlayerServerRpc(ulong playerObjectId) { }

    [ServerRpc]
    public void TriggerCentipedeFallServerRpc(ulong clientId)
    {
        clingingToCeiling = false;
    }
}

public class SpringManAI : EnemyAI
{
    public float onCooldownPhase;
    public float timeAtLastCooldown;
    private bool stoppingMovement;
    private bool setOnCooldown;
    private float hitPlayerTimer;
    private float timeSinceHittingPlayer;

    public override void Update()
    {
        base.Update();
        bool stopped = currentBehaviourStateIndex == 1 && inSpecialAnimationWithPlayer == null;
        stoppingMovement = stopped != stoppingMovement ? stopped : stoppingMovement;
    }

    public override void DoAIInterval() { base.DoAIInterval(); }
}

public class FlowermanAI : EnemyAI
{
    public float angerMeter;
    public bool isInAngerMode;
    public bool inKillAnimation;
    public bool carryingPlayerBody;
    public AudioSource crackNeckAudio;
    public AudioClip crackNeckSFX;
    public AudioSource creatureAngerVoice;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }

    private void CalculateAnimationDirection(float maxSpeed = 1f) { }
}

public class ForestGiantAI : EnemyAI
{
    public Transform holdPlayerPoint;
    public Transform lookTarget;
    public Renderer bloodOnFaceDecal;
    public PlayerControllerB chasingPlayer;
    private bool inEatingPlayerAnimation;
    private bool lookingAtTarget;

    public override void Update()
    {
        base.Update();
        switch (currentBehaviourStateIndex)
        {
            case 0: lookingAtTarget = false; break;
            case 1: lookingAtTarget = chasingPlayer != null; break;
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        switch (currentBehaviourStateIndex)
        {
            case 0: chasingPlayer = null; break;
            case 1: movingTowardsTargetPlayer = chasingPlayer != null; break;
        }
    }

    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }

    [ServerRpc]
    public void GrabPlayerServerRpc(int playerId)
    {
        inEatingPlayerAnimation = true;
    }
}

public class MouthDogAI : EnemyAI
{
    public Transform mouthGrip;
    public bool inLunge;
    public bool endingLunge;
    public int suspicionLevel;
    public AudioClip killPlayerSFX;
    private bool inKillAnimation;
    private float lungeCooldown;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }

    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { base.OnCollideWithEnemy(other, collidedEnemy); }

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    private void EnterLunge()
    {
        inLunge = true;
        lungeCooldown = 0.25f;
    }
}

public class ButlerEnemyAI : EnemyAI
{
    public ParticleSystem stabBloodParticle;
    private float timeSinceChangingItem;
    private float timeSinceHittingPlayer;
    private float timeSinceStealthStab;
    private float berserkModeTimer;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    [ClientRpc]
    public void StabPlayerClientRpc(int playerId, bool setBerserkMode)
    {
        timeSinceHittingPlayer = 0f;
    }
}

public class ButlerBeesEnemyAI : EnemyAI
{
    private float timeAtSpawning;
    private float timeAtLastHurtingPlayer;
}

public class CrawlerAI : EnemyAI
{
    public AudioClip bitePlayerSFX;
    public float noticePlayerTimer;
    private float timeSinceHittingPlayer;
    private float agentSpeedWithNegative;
    private bool lostPlayerInChase;
    private bool hasEnteredChaseMode;

    public override void Update()
    {
        base.Update();
        switch (currentBehaviourStateIndex)
        {
            case 0: hasEnteredChaseMode = false; break;
            case 1: lostPlayerInChase = false; break;
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        switch (currentBehaviourStateIndex)
        {
            case 0: movingTowardsTargetPlayer = false; break;
            case 1: movingTowardsTargetPlayer = targetPlayer != null; break;
        }
    }

    [ClientRpc]
    public void HitPlayerClientRpc(int playerId)
    {
        timeSinceHittingPlayer = 0f;
    }
}

public class ClaySurgeonAI : EnemyAI
{
    public AudioClip snipScissors;
    private float timeSinceSnip;
    private float snareIntervalTimer;
    private float beatTimer;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    private void DanceBeat() { }
}

public class RadMechAI : EnemyAI
{
    private void StompLeftFoot() { }

    private void StompRightFoot() { }

    private void StompBothFeet() { }
}

public class CadaverBloomAI : EnemyAI
{
    public AudioSource burstSource;
    public AudioClip bitePlayer;
    private float timeSinceHittingPlayer;

    public override void Update() { base.Update(); }

    public override void DoAIInterval() { base.DoAIInterval(); }

    [ClientRpc]
    public void SyncBitePlayerRpc()
    {
        timeSinceHittingPlayer = Time.realtimeSinceStartup;
    }
}

public class CadaverGrowthAI : EnemyAI
{
}

public class RedLocustBees : EnemyAI
{
    public GameObject hive;
}

public class HoarderBugAI : EnemyAI
{
    // Each blow takes its force off the bug's hit points; at none left it dies.
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }
}

public class BaboonBirdAI : EnemyAI
{
}

public class BushWolfEnemy : EnemyAI
{
}

public class DocileLocustBeesAI : EnemyAI
{
}

public class DoublewingAI : EnemyAI
{
}

public class PufferAI : EnemyAI
{
}

public class DressGirlAI : EnemyAI
{
}

public class Turret : NetworkBehaviour
{
    /// <summary>
    /// Empty, so the turret never turns berserk as the game's turret does here.
    /// </summary>
    [ClientRpc]
    public void EnterBerserkModeClientRpc(int playerWhoTriggered) { }
}

public class Landmine : NetworkBehaviour
{
    public ParticleSystem explosionParticle;

    /// <summary>
    /// Spawns no effect and harms no one, whereas the game's version damages, and can kill, players
    /// and enemies within these ranges.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f) { }
}

public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
    public bool slammingDown;
    public float timeSinceMovingUp;

    /// <summary>
    /// Empty, so the trap never crushes anyone standing under it, as it does in the game.
    /// </summary>
    public void OnTriggerStay(Collider other) { }
}
