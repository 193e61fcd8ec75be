// Stands in for the host game (Assembly-CSharp): the player controller (GameNetcodeStuff.PlayerControllerB) and its input actions.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool isHostPlayerObject;
        public bool isTestingPlayer;
        public bool disconnectedMidGame;
        public int health = 100;
        public bool criticallyInjured;
        public bool bleedingHeavily;

        public StartOfRound playersManager;
        public QuickMenuManager quickMenuManager;
        public PlayerActions playerActions;

        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform playerModelArmsMetarig;
        public Transform localArmsRotationTarget;
        public Transform localArmsTransform;
        public bool localArmsMatchCamera;
        public Animator playerBodyAnimator;
        public CharacterController thisController;
        public Transform meshContainer;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public Transform lowerSpine;
        public Transform upperSpine;
        public Transform playerEye;
        public Transform playerGlobalHead;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Transform leftHandItemTarget;
        public Transform rightHandItemTarget;
        public Transform[] bodyParts;
        public ParticleSystem bloodParticle;
        public AudioSource movementAudio;
        public Light nightVision;
        public Light helmetLight;
        public Light[] allHelmetLights;
        public DeadBodyInfo deadBody;
        public Sprite grabItemIcon;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isClimbingLadder;
        public bool isCrouching;
        public bool isSprinting;
        public bool isJumping;
        public bool isTypingChat;
        public bool isFreeCamera;
        public bool isGrabbingObjectAnimation;
        public bool activatingItem;
        public bool throwingObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool inSpecialInteractAnimation;
        public bool enteringSpecialAnimation;
        public bool inShockingMinigame;
        public bool inVehicleAnimation;
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool disableInteract;
        public bool disableSyncInAnimation;
        public bool snapToServerPosition;
        public bool freeRotationInInteractAnimation;
        public bool clampLooking;
        public EnemyAI inAnimationWithEnemy;
        public InteractTrigger hoveringOverTrigger;
        public InteractTrigger currentTriggerInAnimationWith;
        public PlayerControllerB spectatedPlayerScript;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;
        public float timeSinceSwitchingSlots;
        public float grabDistance = 3f;

        public Vector3 serverPlayerPosition;
        public Vector3 externalForceAutoFade;
        public Vector2 moveInputVector;
        public float movementSpeed = 4.6f;
        public float sinkingValue;
        public float cameraUp;
        public float oldCameraUp;
        public float previousYRot;
        public float minVerticalClamp = -85f;
        public float maxVerticalClamp = 85f;
        public float updatePlayerLookInterval;

        public bool IsInspectingItem { get; set; }

        private void Awake() { }
        private void Start() { }
        /// <summary>
        /// The owning, controlled player reads the "Move" action (nothing while in the terminal or a menu, or with
        /// movement disabled) and walks by it at movementSpeed, along the body's facing.
        /// </summary>
        private void Update()
        {
            if ((!IsOwner || !isPlayerControlled || (IsServer && !isHostPlayerObject)) && !isTestingPlayer) return;
            PlayerInput input = IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.playerInput : null;
            InputAction move = input != null && input.actions != null ? input.actions.FindAction("Move", false) : null;
            bool locked = inTerminalMenu || inSpecialMenu || isTypingChat || disableMoveInput || (quickMenuManager != null && quickMenuManager.isMenuOpen);
            moveInputVector = locked || move == null ? Vector2.zero : move.ReadValue<Vector2>();
            Transform body = thisPlayerBody != null ? thisPlayerBody : transform;
            // The walk vector has no downward part, so the body never falls; the game's own
            // controller also applies gravity, sprinting and jumping in its update, which this
            // stub leaves out.
            Vector3 walk = (body.right * moveInputVector.x + body.forward * moveInputVector.y) * movementSpeed * Time.deltaTime;
            if (thisController != null && thisController.enabled) thisController.Move(walk);
        }

        private void LateUpdate() { }

        /// <summary>
        /// Empty here, so the mouse never turns the camera or the body; the game's controller reads
        /// the Look action to rotate them.
        /// </summary>
        private void PlayerLookInput() { }

        /// <summary>
        /// hasDamageSFX, callRPC and fallDamage are ignored and nothing is sent to other peers,
        /// whereas the game also syncs the damage by RPC and marks the player critically injured at
        /// low health.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// Unlike the game, which also drops every held item and tells the other peers of the
        /// death, this stub only sets the flags, counts the living players down and asks for a
        /// body.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3), bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.livingPlayers = Mathf.Max(0, StartOfRound.Instance.livingPlayers - 1);
                StartOfRound.Instance.allPlayersDead = StartOfRound.Instance.livingPlayers == 0;
            }
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
        }

        /// <summary>
        /// Empty, so deadBody stays null after a death; the game spawns a ragdoll body here.
        /// </summary>
        private void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default(Vector3)) { }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        public void AddBloodToBody() { }
        public void DropBlood(Vector3 direction = default(Vector3), bool leaveBlood = true, bool leaveFootprint = false) { }
        public void ResetFallGravity() { }
        public void Crouch(bool crouch) { isCrouching = crouch; }
        public void ChangeAudioListenerToObject(GameObject addToObject) { }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
        }

        [ClientRpc]
        private void IsInSpecialAnimationClientRpc(bool specialAnimation, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
        }

        private void SpawnPlayerAnimation()
        {
            inSpecialInteractAnimation = false;
        }

        /// <summary>
        /// proximityAwareness and layerMask are ignored and nothing between the eye and pos is
        /// tested, so walls never block the view; the game's version also runs a linecast against
        /// obstacles.
        /// </summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            if (gameplayCamera == null) return false;
            Vector3 eye = gameplayCamera.transform.position;
            if (Vector3.Distance(eye, pos) >= range) return false;
            return Vector3.Angle(gameplayCamera.transform.forward, pos - eye) <= width;
        }

        public int FirstEmptyItemSlot(GrabbableObject itemToPlace = null)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null) return i;
            }
            return -1;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : null;
        }

        [ServerRpc]
        public void SwitchToSlotServerRpc(int slot) { SwitchToItemSlot(slot); }

        [ServerRpc]
        public void UpdatePlayerRotationServerRpc(short newRot, short newYRot) { }

        /// <summary>The item in the slot is gone: out of the player's hands and despawned.</summary>
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            if (itemSlot < 0 || itemSlot >= ItemSlots.Length) return;
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == currentlyHeldObjectServer)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
            }
            ItemSlots[itemSlot] = null;
            if (item == null) return;
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
            else Object.Destroy(item.gameObject);
        }

        /// <summary>
        /// The player lets go of the held item: it comes to rest at once on the floor below it (no fall), in the ship
        /// when the player stands in the ship.
        /// </summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default(Vector3), bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            if (placeObject && parentObjectTo != null)
            {
                PlaceGrabbableObject(parentObjectTo.transform, placePosition, matchRotationOfParent, item);
                return;
            }
            bool inShip = playersManager != null && playersManager.shipBounds != null && playersManager.shipBounds.bounds.Contains(transform.position);
            bool inShipRoom = playersManager != null && playersManager.shipInnerRoomBounds != null && playersManager.shipInnerRoomBounds.bounds.Contains(transform.position);
            Vector3 floor = item.transform.position;
            if (Physics.Raycast(floor + Vector3.up * 0.15f, Vector3.down, out RaycastHit hit, 80f, playersManager != null ? playersManager.collidersAndRoomMaskAndDefault : ~0, QueryTriggerInteraction.Ignore))
                floor = hit.point + Vector3.up * (0.04f + (item.itemProperties != null ? item.itemProperties.verticalOffset : 0f));
            Transform parent = inShip && playersManager != null ? playersManager.elevatorTransform : playersManager != null ? playersManager.propsContainer : null;
            SetObjectAsNoLongerHeld(inShip, inShipRoom, parent != null ? parent.InverseTransformPoint(floor) : floor, item);
        }

        /// <summary>
        /// The drop: the item leaves the player's hands and rests at the floor position (in the elevator's or the
        /// props container's space), noting whether it lies in the ship (its elevator, its room).
        /// </summary>
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            if (dropObject == null) return;
            Transform parent = playersManager == null ? null : droppedInElevator ? playersManager.elevatorTransform : playersManager.propsContainer;
            dropObject.parentObject = null;
            dropObject.transform.SetParent(parent, true);
            dropObject.transform.localPosition = targetFloorPosition;
            dropObject.startFallingPosition = dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.fallTime = 1f;
            dropObject.reachedFloorTarget = true;
            dropObject.hasHitGround = true;
            dropObject.EnablePhysics(true);
            dropObject.isHeld = false;
            dropObject.isPocketed = false;
            dropObject.heldByPlayerOnServer = false;
            dropObject.playerHeldBy = null;
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            dropObject.isInFactory = isInsideFactory;
            LetGo(dropObject);
        }

        /// <summary>Where the item now lies: brought into the ship's room it is collected; taken out again, its value no longer counts.</summary>
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            if (gObject.scrapPersistedThroughRounds || RoundManager.Instance == null) return;
            if (droppedInShipRoom) RoundManager.Instance.CollectNewScrapForThisRound(gObject);
            else RoundManager.Instance.scrapCollectedInLevel -= gObject.scrapValue;
        }

        /// <summary>The held item goes onto the given object (a shelf, a counter) at the offset.</summary>
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            placeObject.parentObject = null;
            placeObject.transform.SetParent(parentObject, true);
            placeObject.transform.localPosition = positionOffset;
            if (matchRotationOfParent) placeObject.transform.localRotation = Quaternion.identity;
            placeObject.startFallingPosition = placeObject.targetFloorPosition = positionOffset;
            placeObject.fallTime = 1f;
            placeObject.reachedFloorTarget = true;
            placeObject.hasHitGround = true;
            placeObject.EnablePhysics(true);
            placeObject.isHeld = false;
            placeObject.isPocketed = false;
            placeObject.heldByPlayerOnServer = false;
            placeObject.playerHeldBy = null;
            LetGo(placeObject);
        }

        private void LetGo(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) ItemSlots[i] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
        }

        private void DropHeldItem(GrabbableObject dropItem, bool itemIsInElevator, bool itemIsInShipRoom, Vector3 targetFloorPosition, Vector3 targetPosition, Vector3 localPositionOffset, Vector3 localRotationOffset, Vector3 localPositionOffsetWithRot, bool dropOnCollider, bool dropOnPlayer) { }

        /// <summary>The interact key: takes the item that the camera looks at within reach, into a free slot.</summary>
        private void BeginGrabObject()
        {
            if (gameplayCamera == null || isGrabbingObjectAnimation || inSpecialInteractAnimation || twoHanded || FirstEmptyItemSlot() == -1) return;
            Transform eye = gameplayCamera.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabDistance, LayerMask.GetMask("Props"), QueryTriggerInteraction.Collide)) return;
            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.isHeldByEnemy || item.NetworkObject == null || !item.NetworkObject.IsSpawned) return;
            GrabObjectServerRpc(item.NetworkObject);
        }

        [ServerRpc]
        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            GrabbableObject item = grabbedObject.TryGet(out NetworkObject networkObject) ? networkObject.GetComponentInChildren<GrabbableObject>() : null;
            bool valid = item != null && item.grabbable && !item.heldByPlayerOnServer;
            if (valid) item.heldByPlayerOnServer = true;
            GrabObjectClientRpc(valid, grabbedObject);
        }

        /// <summary>The grab as every peer sees it: the item goes into the player's hand and slot.</summary>
        [ClientRpc]
        private void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject)) return;
            GrabbableObject item = networkObject.GetComponentInChildren<GrabbableObject>();
            int slot = FirstEmptyItemSlot();
            if (item == null || slot == -1) return;
            SwitchToItemSlot(slot, item);
            isHoldingObject = true;
            twoHanded = item.itemProperties != null && item.itemProperties.twoHanded;
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.hasBeenHeld = true;
            item.isPocketed = false;
            item.EnablePhysics(false);
            item.GrabItem();
        }

        private void ActivateItem_performed(InputAction.CallbackContext context) { }
        private void ItemSecondaryUse_performed(InputAction.CallbackContext context) { }
        private void ItemTertiaryUse_performed(InputAction.CallbackContext context) { }
        private void InspectItem_performed(InputAction.CallbackContext context) { }
        private void QEItemInteract_performed(InputAction.CallbackContext context) { }
        private void ScrollMouse_performed(InputAction.CallbackContext context) { }
        private void UseUtilitySlot_performed(InputAction.CallbackContext context) { }
    }
}

public class PlayerActions
{
    /// <summary>
    /// Only the Look action under Movement; the game's generated input actions class holds its full
    /// set of maps and actions.
    /// </summary>
    public MovementActions Movement { get; } = new MovementActions();

    public class MovementActions
    {
        public InputAction Look { get; } = new InputAction("Look");
    }
}

public enum CauseOfDeath
{
    Unknown = 0,
    Bludgeoning = 1,
    Blast = 3,
    Mauling = 6,
    Gunshots = 7,
    Stabbing = 14,
}
