/*
 * Loads an asset bundle from beside the plugin assembly once, giving an ingot model and icon, and
 * builds from them a networked, grabbable scrap prefab and item that are registered once.
 * TrySpawnServer then makes a copy of that prefab on the server, spawns it over the network and
 * publishes its scrap value. Any failure along the way undoes the spawn. Both the bundle load and
 * the registration are one-shot: they set their attempted flag first, so a failure is not retried
 * for the rest of the process.
 */
using System.IO;
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal
{
    // Reads the self-contained ingot bundle on first access.
    internal static class ContractSlagIngotAssets
    {
        internal const string FileName = "zenririx-slag-ingot.bundle";

        /// <summary>
        /// Set before any loading work, so a missing or broken bundle is not opened again and
        /// Visual and Icon simply stay null.
        /// </summary>
        private static bool _attempted;
        private static AssetBundle _bundle;
        private static GameObject _visual;
        private static Sprite _icon;

        internal static bool BundleLoaded => _bundle != null;
        internal static bool LoadAttempted => _attempted;
        /// <summary>
        /// Reading either property triggers the one-time load, so the first caller pays for opening
        /// the bundle and every caller gets null if the file or asset was absent.
        /// </summary>
        internal static GameObject Visual { get { Load(); return _visual; } }
        internal static Sprite Icon { get { Load(); return _icon; } }

        private static void Load()
        {
            if (_attempted)
            {
                return;
            }

            _attempted = true;
            // The bundle must sit in the same directory as the assembly that defines
            // ContractAssetLoader.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Contracts._Shared.ContractAssetLoader).Assembly.Location), FileName);
            if (File.Exists(path))
            {
                _bundle = AssetBundle.LoadFromFile(path);
            }

            if (_bundle != null)
            {
                _visual = _bundle.LoadAsset<GameObject>("ContractSlagIngot");
                _icon = _bundle.LoadAsset<Sprite>("ContractSlagIngot_Icon");
            }

            // One warning covers both a missing file and a bundle that lacks either asset; in the
            // second case the bundle itself stays loaded.
            if (_visual == null || _icon == null)
            {
                Bootstrap.ContractsBootstrap.Log?.LogWarning("[WasteDisposal.Ingot] zenririx-slag-ingot.bundle missing or incomplete; burns are disabled rather than consuming scrap without an ingot.");
            }
        }
    }

    internal static class ContractSlagIngotItemRegistry
    {
        internal const string DisplayName = "Fused Slag Ingot";

        /// <summary>
        /// After the first call, the result is recomputed from Prefab and ItemProperties, so a
        /// failed registration keeps returning false without rebuilding anything.
        /// </summary>
        private static bool _attempted;

        internal static GameObject Prefab { get; private set; }
        internal static Item ItemProperties { get; private set; }

        internal static bool EnsureRegistered()
        {
            if (_attempted)
            {
                return Prefab != null && ItemProperties != null;
            }

            _attempted = true;
            GameObject visual = ContractSlagIngotAssets.Visual;
            // Both assets are required before anything is built, because the item needs the icon
            // and the prefab needs the model.
            if (visual == null || ContractSlagIngotAssets.Icon == null)
            {
                return false;
            }

            GameObject prefab = null;
            try
            {
                prefab = Contracts._Shared.ContractAssetLoader.CreateHiddenPrefabRoot("ContractSlagIngot");
                prefab.layer = LayerMask.NameToLayer("Props");
                prefab.tag = "PhysicsProp";

                var network = prefab.AddComponent<Unity.Netcode.NetworkObject>();
                network.SynchronizeTransform = true;
                network.SceneMigrationSynchronization = true;
                network.DontDestroyWithOwner = true;
                // The network hash is keyed on the contract and item strings passed here rather
                // than on the object's own identity.
                Contracts._Shared.ContractAssetLoader.AssignStableNetworkHash(network, "WasteDisposal", "ContractSlagIngot");

                var body = prefab.AddComponent<Rigidbody>();
                body.mass = 1.1f;
                body.useGravity = true;
                body.angularDrag = 4f;

                AudioSource source = prefab.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 1f;
                source.maxDistance = 12f;

                var physicsProp = prefab.AddComponent<PhysicsProp>();
                physicsProp.grabbable = true;
                physicsProp.grabbableToEnemies = false;
                physicsProp.propBody = body;
                physicsProp.originalScale = Vector3.one;
                physicsProp.customGrabTooltip = "Grab ingot";

                // The model is parented under the root with its local transform kept
                // (worldPositionStays false), so its offsets inside the bundle carry over.
                GameObject visibleModel = Object.Instantiate(visual, prefab.transform, false);
                MeshRenderer mesh = visibleModel.GetComponentInChildren<MeshRenderer>(true);
                if (mesh == null)
                {
                    throw new System.InvalidOperationException("ContractSlagIngot has no renderer.");
                }

                // localBounds are in the mesh's own space, so the centre is moved mesh-local to
                // world to prefab-local; this makes the box line up with the model even when the
                // renderer sits on an offset child. The size is copied from the mesh bounds
                // without being transformed.
                Bounds local = mesh.localBounds;
                var collider = prefab.AddComponent<BoxCollider>();
                collider.center = prefab.transform.InverseTransformPoint(mesh.transform.TransformPoint(local.center));
                collider.size = local.size;
                physicsProp.mainObjectRenderer = mesh;
                physicsProp.propColliders = new Collider[] { collider };

                var protection = prefab.AddComponent<WasteDisposalItemProtection>();
                var scanPlacement = Contracts._Shared.ContractItemPrefabBuilder.CreateScanNodeVolume(prefab, collider.center, collider.size);
                var scanInfo = scanPlacement.AddComponent<ScanNodeProperties>();
                Experience.Scan.ScanNodePolicy.Apply(scanInfo, Experience.Scan.ScanNodeRole.Bespoke, 2, DisplayName, "Value: $0", -1);

                Item properties = ScriptableObject.CreateInstance<Item>();
                properties.name = "ContractSlagIngot Item";
                properties.itemName = DisplayName;
                properties.itemIcon = ContractSlagIngotAssets.Icon;
                properties.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
                properties.isScrap = true;
                properties.isConductiveMetal = true;
                properties.weight = 1.03f;
                properties.canBeGrabbedBeforeGameStart = true;
                properties.itemSpawnsOnGround = true;
                properties.spawnPrefab = prefab;
                properties.grabAnimationTime = 0.25f;
                properties.syncGrabFunction = true;
                properties.syncUseFunction = true;
                properties.syncDiscardFunction = true;
                properties.toolTips = System.Array.Empty<string>();
                properties.allowDroppingAheadOfPlayer = true;
                properties.canBeInspected = true;
                physicsProp.itemProperties = properties;

                // Prefab and ItemProperties are assigned only after every step and registration
                // call succeeds, so EnsureRegistered's later checks see both or neither.
                Core.Compat.DawnLibCompat.FixMixerGroups(prefab);
                Core.Compat.DawnLibCompat.RegisterNetworkPrefab(prefab);
                Core.Compat.DawnLibCompat.RegisterItem("contract_slag_ingot", properties);
                Prefab = prefab;
                ItemProperties = properties;
                return true;
            }
            catch (System.Exception error)
            {
                // The half-built root is destroyed immediately on any exception. Because
                // _attempted is already set, registration is never tried again after this.
                if (prefab != null)
                {
                    Object.DestroyImmediate(prefab);
                }

                Bootstrap.ContractsBootstrap.Log?.LogError("[WasteDisposal.Ingot] Registration failed: " + error);
                return false;
            }
        }

        internal static bool TrySpawnServer(Vector3 position, int value)
        {
            // Without a positive value, the value sync, a RoundManager and a registered prefab,
            // the method returns false before anything is instantiated.
            if (value <= 0 || !Contracts._Shared.ContractScrapValueSync.Ready || RoundManager.Instance == null || !EnsureRegistered())
            {
                return false;
            }

            GameObject instance = null;
            try
            {
                // The copy is parented under propsContainer when StartOfRound exists; otherwise it
                // is placed at the scene root.
                instance = Object.Instantiate(
                    Prefab,
                    position,
                    Quaternion.identity,
                    StartOfRound.Instance?.propsContainer);
                instance.hideFlags = HideFlags.None;
                instance.SetActive(true);
                var physicsProp = instance.GetComponent<PhysicsProp>();
                physicsProp.isInFactory = true;
                // Start and target fall positions both equal the spawn point and fallTime is zero,
                // so the prop begins with no distance to fall.
                physicsProp.startFallingPosition = instance.transform.localPosition;
                physicsProp.targetFloorPosition = physicsProp.startFallingPosition;
                physicsProp.fallTime = 0f;
                // Spawn(false) is Netcode's destroyWithScene flag, so the object is not tied to
                // the scene's lifetime.
                instance.GetComponent<Unity.Netcode.NetworkObject>().Spawn(false);
                // Only a successful value publish returns true. A false result falls through to
                // the same cleanup as an exception.
                if (Contracts._Shared.ContractScrapValueSync.PublishServer(physicsProp, value, true))
                {
                    return true;
                }
            }
            catch (System.Exception error)
            {
                // The short error is logged once per server session; the full exception goes to
                // the debug log on every failure.
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.WasteDisposal.ingotSpawnFailed", ZENRIRIXCore.Diagnostics.LogScope.ServerSession))
                {
                    Bootstrap.ContractsBootstrap.Log?.LogError("[MoonContracts.WasteDisposal] Ingot spawn failed; restoring inputs: " + error.GetType().Name + ": " + error.Message);
                }

                Bootstrap.ContractsBootstrap.Log?.LogDebug("[MoonContracts.WasteDisposal] Ingot spawn exception detail: " + error);
            }

            // A copy that already spawned is despawned through the network (true also destroys
            // it); a copy that never spawned is only destroyed locally. Either way the caller gets
            // false.
            if (instance != null)
            {
                var networkObject = instance.GetComponent<Unity.Netcode.NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned)
                {
                    networkObject.Despawn(true);
                }
                else
                {
                    Object.Destroy(instance);
                }
            }

            return false;
        }
    }
}
