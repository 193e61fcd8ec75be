using System.Collections.Generic;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// The military cargo crate (the BlacksiteCargoCrate prefab): a Shadow Raid cache embedded in a
    /// shipping container, or the Blacksite ship's retrieval cargo. It holds one item, shut away
    /// and ungrabbable until the crate opens; a loot crate may release further copies of its item
    /// at its container's loot anchor when it opens. Opening is decided by the server: players ask
    /// through the crate's hold trigger, a Blacksite override may open it directly.
    /// </summary>
    internal sealed class ShadowRaidCargoCrate : NetworkBehaviour
    {
        private const float OpenHoldSeconds = 1.2f;
        private const float ContentLift = 0.25f;

        private static readonly List<ShadowRaidCargoCrate> LiveCrates = new List<ShadowRaidCargoCrate>();

        private readonly NetworkVariable<bool> _opened = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<bool> _retrievalCargo = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<ulong> _containedItemId = new NetworkVariable<ulong>(0UL);

        private int _roundToken;
        private bool _openedLocal;
        private InteractTrigger _openTrigger;
        private GrabbableObject _containedItem;
        private ShadowRaidLootCopies _lootCopies;
        private Item _lootItem;
        private BreachContainerController _lootContainer;

        /// <summary>Every crate that exists, this round's or not; see IsLiveThisRound.</summary>
        internal static IReadOnlyList<ShadowRaidCargoCrate> Live => LiveCrates;

        internal ulong NetworkId => NetworkObject != null && NetworkObject.IsSpawned ? NetworkObject.NetworkObjectId : 0UL;
        internal bool Opened => _opened.Value;
        internal bool IsRetrievalCargo => _retrievalCargo.Value;
        internal ulong ContainedItemNetworkId => _containedItemId.Value;

        /// <summary>
        /// Set by the container that hides the crate's renderers while its own doors are shut, so
        /// the crate's markers and prompts agree with what is drawn.
        /// </summary>
        internal bool SuppressVisualRenderers { get; set; }

        internal bool VisualRenderersSuppressed => SuppressVisualRenderers;

        /// <summary>Spawned, active and created in the current Shadow Raid round.</summary>
        internal bool IsLiveThisRound =>
            this != null
            && gameObject.activeInHierarchy
            && _roundToken == ShadowRaidRoundRegistry.CurrentRound
            && IsSpawned;

        /// <summary>Where a player or soldier works the crate: its open trigger, else its visual centre.</summary>
        internal Vector3 InteractionPosition
        {
            get
            {
                if (_openTrigger != null)
                {
                    return _openTrigger.transform.position;
                }

                Renderer[] renderers = GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0)
                {
                    return transform.position + Vector3.up * ContentLift;
                }

                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }

                return bounds.center;
            }
        }

        private void Awake()
        {
            _roundToken = ShadowRaidRoundRegistry.CurrentRound;
            ShadowRaidSurfaceAssets.ApplyCrate(gameObject);
            if (!LiveCrates.Contains(this))
            {
                LiveCrates.Add(this);
            }
        }

        public override void OnNetworkSpawn()
        {
            _opened.OnValueChanged += HandleOpenedChanged;
            EnsureOpenTrigger();
            if (_opened.Value)
            {
                ApplyOpenedLocal();
            }
        }

        public override void OnNetworkDespawn()
        {
            _opened.OnValueChanged -= HandleOpenedChanged;
        }

        public override void OnDestroy()
        {
            LiveCrates.Remove(this);
            base.OnDestroy();
        }

        private void Update()
        {
            if (_openTrigger != null)
            {
                _openTrigger.interactable = !_opened.Value && !SuppressVisualRenderers;
            }

            // Until the crate opens its item stays shut inside it on every peer.
            if (!_opened.Value && ResolveContainedItem() is GrabbableObject item)
            {
                item.grabbable = false;
            }
        }

        /// <summary>Marks the crate as the Blacksite ship's retrieval cargo.</summary>
        internal void ConfigureRetrievalCargoServer()
        {
            if (IsServer)
            {
                _retrievalCargo.Value = true;
            }
        }

        /// <summary>
        /// Spawns the crate's single item inside it (the objective hard drive when objective is
        /// true). Refused when the crate already holds an item.
        /// </summary>
        internal bool ConfigureContainedItemServer(Item item, bool objective)
        {
            if (!IsServer || item == null || _containedItemId.Value != 0UL)
            {
                return false;
            }

            GrabbableObject spawned = SpawnInsideServer(item);
            if (spawned == null)
            {
                return false;
            }

            _containedItem = spawned;
            _containedItemId.Value = spawned.NetworkObject.NetworkObjectId;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Crate {NetworkId} holds '{item.itemName}' (objective={objective}).");
            return true;
        }

        /// <summary>
        /// Spawns one copy of a loot item inside the crate; the rest of count are released at the
        /// container's loot anchor when the crate opens.
        /// </summary>
        internal bool ConfigureContainedLootServer(Item item, int count, BreachContainerController container)
        {
            if (!ConfigureContainedItemServer(item, false))
            {
                return false;
            }

            _lootItem = item;
            _lootContainer = container;
            _lootCopies.Configure(count);
            return true;
        }

        internal bool TryGetContainedHardDrive(out BreachHardDriveItem drive)
        {
            GrabbableObject item = ResolveContainedItem();
            drive = item != null ? item.GetComponent<BreachHardDriveItem>() : null;
            return drive != null;
        }

        /// <summary>
        /// Opens the crate on the server for the given player (null for an override), releases
        /// any further loot copies and tells the Blacksite mission.
        /// </summary>
        internal void OpenFromServer(PlayerControllerB player)
        {
            if (!IsServer || _opened.Value)
            {
                return;
            }

            _opened.Value = true;
            ApplyOpenedLocal();
            ReleaseLootCopiesServer();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Crate {NetworkId} opened by {(player != null ? player.playerUsername : "override")}.");
            MoonEscalationState.NotifyBlacksiteCrateOpened(this);
        }

        /// <summary>
        /// Opens the crate only when the live server mission targets exactly this crate as its cache.
        /// </summary>
        internal bool TryOpenFromBlacksiteOverrideServer(BlacksiteRetrievalMissionController mission)
        {
            if (!IsServer
                || !IsSpawned
                || mission == null
                || !mission.IsServer
                || mission.IsTerminal
                || NetworkId == 0UL
                || mission.SecondaryTargetNetworkId != NetworkId)
            {
                return false;
            }

            OpenFromServer(null);
            return _opened.Value;
        }

        /// <summary>
        /// The local side of opening: the trigger goes quiet and the item inside can be taken.
        /// Runs once per instance.
        /// </summary>
        internal void ApplyOpenedLocal()
        {
            if (_openedLocal)
            {
                return;
            }

            _openedLocal = true;
            if (_openTrigger != null)
            {
                _openTrigger.interactable = false;
            }

            GrabbableObject item = ResolveContainedItem();
            if (item != null)
            {
                item.grabbable = true;
            }
        }

        internal static ShadowRaidCargoCrate FindByNetworkId(ulong networkObjectId)
        {
            if (networkObjectId == 0UL)
            {
                return null;
            }

            for (int i = 0; i < LiveCrates.Count; i++)
            {
                ShadowRaidCargoCrate crate = LiveCrates[i];
                if (crate != null && crate.NetworkId == networkObjectId)
                {
                    return crate;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops destroyed entries and every crate from the round that is ending or earlier.
        /// </summary>
        internal static int PurgeRound()
        {
            int removed = 0;
            for (int i = LiveCrates.Count - 1; i >= 0; i--)
            {
                ShadowRaidCargoCrate crate = LiveCrates[i];
                if (crate == null || crate._roundToken <= ShadowRaidRoundRegistry.CurrentRound)
                {
                    if (crate != null)
                    {
                        crate._lootCopies.Cancel();
                    }

                    LiveCrates.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        private void HandleOpenedChanged(bool previous, bool opened)
        {
            if (opened)
            {
                ApplyOpenedLocal();
            }
        }

        private void EnsureOpenTrigger()
        {
            if (_openTrigger != null)
            {
                return;
            }

            var host = new GameObject("CrateOpenTrigger");
            host.transform.SetParent(transform, false);
            host.transform.localPosition = Vector3.up * (ContentLift * 2f);
            BoxCollider box = host.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1f, 0.6f, 1f);
            host.layer = LayerMask.NameToLayer("InteractableObject");
            host.tag = "InteractTrigger";
            _openTrigger = host.AddComponent<InteractTrigger>();

            InteractTriggerSetup.ConfigureCommonTrigger(_openTrigger, true, OpenHoldSeconds);
            InteractPrompt.Set(_openTrigger, "Open crate", hold: true);
            _openTrigger.onInteract.AddListener(_ => MoonEscalationState.RequestOpenBlacksiteCrate(this));
        }

        private GrabbableObject ResolveContainedItem()
        {
            if (_containedItem != null || _containedItemId.Value == 0UL)
            {
                return _containedItem;
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(_containedItemId.Value, out NetworkObject networkObject)
                && networkObject != null)
            {
                _containedItem = networkObject.GetComponent<GrabbableObject>();
            }

            return _containedItem;
        }

        private void ReleaseLootCopiesServer()
        {
            if (_lootItem == null)
            {
                return;
            }

            Transform anchor = _lootContainer != null ? _lootContainer.LootAnchor : transform;
            while (_lootCopies.Remaining > 0)
            {
                Vector3 offset = new Vector3((_lootCopies.Released % 3 - 1) * 0.35f, 0f, 0.3f * (_lootCopies.Released / 3));
                if (SpawnItemServer(_lootItem, anchor.position + anchor.rotation * offset + Vector3.up * ContentLift, anchor.rotation) == null)
                {
                    _lootCopies.Cancel();
                    break;
                }

                _lootCopies.CommitSpawn();
            }
        }

        private GrabbableObject SpawnInsideServer(Item item)
        {
            return SpawnItemServer(item, transform.position + transform.up * ContentLift, transform.rotation);
        }

        /// <summary>
        /// Spawns an item where it stands, without a drop; scrap gets a value in the item's range
        /// scaled by the moon's scrap multiplier.
        /// </summary>
        private static GrabbableObject SpawnItemServer(Item item, Vector3 position, Quaternion rotation)
        {
            if (item?.spawnPrefab == null)
            {
                return null;
            }

            GameObject instance = Instantiate(item.spawnPrefab, position, rotation, StartOfRound.Instance?.propsContainer);
            GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            if (grabbable == null || networkObject == null)
            {
                Destroy(instance);
                return null;
            }

            grabbable.isInFactory = true;
            grabbable.startFallingPosition = instance.transform.localPosition;
            grabbable.targetFloorPosition = grabbable.startFallingPosition;
            grabbable.fallTime = 0f;
            networkObject.Spawn(false);
            if (item.isScrap)
            {
                float multiplier = RoundManager.Instance != null ? RoundManager.Instance.scrapValueMultiplier : 1f;
                int value = Mathf.RoundToInt(Random.Range(item.minValue, item.maxValue) * multiplier);
                ContractScrapValueSync.PublishServer(grabbable, value, true);
            }

            return grabbable;
        }
    }
}
