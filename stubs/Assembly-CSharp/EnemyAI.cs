// Stands in for the host game (Assembly-CSharp): the enemy base class (EnemyAI), its type asset and behaviour states.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Mimics the game's EnemyAI with much less behaviour. The owner's Update calls DoAIInterval on a
/// timer, and that only steers the NavMeshAgent toward destination. Hits, kills, stuns and state
/// switches just set fields locally.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public NavMeshAgent agent;
    public GameObject[] allAINodes;
    public PlayerControllerB targetPlayer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool inSpecialAnimation;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public bool isClientCalculatingAI;
    public bool ventAnimationFinished;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public float openDoorSpeedMultiplier = 1f;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float stunNormalizedTimer;
    public float postStunInvincibilityTimer;
    public int stunnedIndefinitely;
    public AudioClip dieSFX;
    public bool isInsidePlayerShip;
    public bool swimming;
    public float enemySwimTimer;
    public float previousYRotation;
    public float targetYRotation;
    public float syncMovementSpeed = 0.22f;
    public Vector3 destination;
    public Vector3 serverPosition;
    public bool removedPowerLevel;
    public AISearchRoutine currentSearch;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[0];
        serverPosition = transform.position;
        if (RoundManager.Instance != null) allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        // Only the owner runs the enemy's AI.
        if (IsOwner) SyncPositionToClients();
        else SetClientCalculatingAI(false);
    }

    private float updateDestinationInterval;

    public virtual void Update()
    {
        // The owner runs the AI every AIIntervalTime.
        if (IsOwner && !isEnemyDead && (updateDestinationInterval -= Time.deltaTime) <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        else if (postStunInvincibilityTimer >= 0f) postStunInvincibilityTimer -= Time.deltaTime * 5f;
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType != null && creatureSFX != null && enemyType.hitBodySFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default(Vector3), PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemyClientRpc(force, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1, playHitSFX, hitID);
    }

    [ClientRpc]
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        PlayerControllerB player = null;
        if (playerWhoHit >= 0 && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null && playerWhoHit < StartOfRound.Instance.allPlayerScripts.Length)
            player = StartOfRound.Instance.allPlayerScripts[playerWhoHit];
        HitEnemy(force, player, playHitSFX, hitID);
    }

    public virtual void HitFromExplosion(float distance) { }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        // Dying here only sets the flag and may destroy the object, while the game also plays the
        // death sound and animation.
        if (destroy) Object.Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        KillEnemyClientRpc(overrideDestroy);
    }

    [ClientRpc]
    public void KillEnemyClientRpc(bool destroy)
    {
        if (!isEnemyDead) KillEnemy(destroy);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (setToStunned)
        {
            // setStunnedByPlayer is ignored, while the game records who stunned the enemy.
            stunNormalizedTimer = setToStunTime * enemyType.stunTimeMultiplier;
        }
        else
        {
            stunNormalizedTimer = 0f;
        }
    }

    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        if (skinnedMeshRenderers != null) foreach (SkinnedMeshRenderer r in skinnedMeshRenderers) if (r != null) r.enabled = enable;
        if (meshRenderers != null) foreach (MeshRenderer r in meshRenderers) if (r != null) r.enabled = enable;
    }

    public virtual void ReceiveLoudNoiseBlast(Vector3 position, float angle) { }

    public virtual void OnSyncPositionFromServer(Vector3 newPos) { }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        inSpecialAnimationWithPlayer = null;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
        SwitchToBehaviourClientRpc(stateIndex);
    }

    [ClientRpc]
    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (stateIndex != currentBehaviourStateIndex) SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length) currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        // Sets the destination without checking for a path, even when checkForPath is true, and
        // always reports success; the game can reject an unreachable position.
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkForSpawnPosition = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Transform from = overrideEye != null ? overrideEye : eye;
        if (from == null) return false;
        float distance = Vector3.Distance(from.position, objectPosition);
        if (distance >= range) return false;
        // Only distance and view angle count here, while the game also casts a line to the
        // position so that walls block sight.
        return Vector3.Angle(from.forward, objectPosition - from.position) < width || (proximityAwareness > 0f && distance < proximityAwareness);
    }

    public bool PathIsIntersectedByLineOfSight(Vector3 targetPos, bool calculatePathDistance = false, bool avoidLineOfSight = true, bool checkLOSToTargetPlayer = false)
    {
        // Always false, so no path is ever reported as crossing a player's sight, whereas the game
        // traces the path against players' view.
        return false;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        // Only flags the search as running and gathers or visits no nodes, while the game's search
        // walks the AI nodes over time.
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        currentSearch.currentSearchStartPosition = startOfSearch;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.unsearchedNodes.Clear();
    }

    [ClientRpc]
    public void UpdateEnemyPositionRpc(Vector3 newPos)
    {
        serverPosition = newPos;
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
    }

    // Only the client that runs the enemy's AI moves its agent.
    public void SetClientCalculatingAI(bool enable)
    {
        isClientCalculatingAI = enable;
        if (agent != null) agent.enabled = enable;
    }

    // The one host owns every network object, so only whether this machine is the new owner decides who runs the AI.
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        SetClientCalculatingAI(newOwnerClientId == NetworkManager.LocalClientId);
    }

    public void MoveWithMineshaftElevator() { }
}

public class EnemyBehaviourState
{
    public string name;
    public bool boolValue;
    public bool IsAnimTrigger;
    public string parameterString;
}

public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public GameObject nextTargetNode;
    public bool waitingForTargetNode;
    public bool choseTargetNode;
    public Vector3 currentSearchStartPosition;
    public int timesFinishingSearch;
    public int nodesEliminatedInCurrentSearch;
    public bool inProgress;
    public bool calculatingNodeInSearch;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
    public bool randomized;
    public bool onlySearchNodesInLOS;
    public bool startedSearchAtSelf;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public AnimationCurve probabilityCurve;
    public bool useNumberSpawnedFalloff;
    public AnimationCurve numberSpawnedFalloff;
    public bool spawningDisabled;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public float normalizedTimeInDayToLeave = 1f;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel;
    public int MaxCount = 1;
    public bool canDie = true;
    public bool destroyOnDeath = true;
    public bool canBeDestroyed = true;
    public bool canBeStunned;
    public float stunTimeMultiplier = 1f;
    public float stunGameDifficultyMultiplier;
    public float doorSpeedMultiplier = 1f;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public bool disableAnimatorWhenFar;
    public AudioClip hitBodySFX;
    public AudioClip hitEnemyVoiceSFX;
    public AudioClip[] audioClips;
}

public enum ThreatType
{
    Enemy,
}

public interface IVisibleThreat
{
    ThreatType type { get; }
    int SendSpecialBehaviour(int id);
    int GetThreatLevel(Vector3 seenByPosition);
    int GetInterestLevel();
    Transform GetThreatLookTransform();
    Transform GetThreatTransform();
    Vector3 GetThreatVelocity();
    float GetVisibility();
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
    public bool onlyCollideWhenGrounded;
    public bool alwaysAllowHitting;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
        else if (canCollideWithEnemies && other.CompareTag("Enemy"))
        {
            EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != mainScript) mainScript.OnCollideWithEnemy(other, detect.mainScript);
        }
    }

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
