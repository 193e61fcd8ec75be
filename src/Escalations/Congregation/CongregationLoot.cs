/*
 * Builds two scrap prefabs at runtime, a KnifeItem weapon and a plain PhysicsProp pickup,
 * registers them as network prefabs and items, and spawns them on the server when a congregant
 * drops one. Register runs once and builds each root through CreateLootRoot, InstantiateModel,
 * FitPickupBox and AddScanNode, then passes it to RegisterPrefab. HydrateVanillaKnife then fills
 * the knife from the stock knife, either straight away or on a later call. Static fields hold the
 * prefabs, items and knife parts that registration, hydration and DropServer share. DropServer
 * returns null off the server, and it returns null for the knife until hydration has succeeded.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Experience.Scan;
using TelviVia.Escalations.Congregation;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations.Congregation
{
    // Congregation scrap, built at runtime.
    //  - Long knife: a KnifeItem whose audio, icon, blood particle and (without a custom model) mesh are
    //    borrowed from the stock knife when StartOfRound.Awake runs.
    //  - Drumstick: standard pickup, value 15-30.
    internal static class CongregationLoot
    {
        /// <summary>
        /// Both ends of each range are inclusive, because DropServer draws with the integer
        /// Random.Range(min, max + 1). The knife can be worth 30 through 60.
        /// </summary>
        private const int KnifeMinValue = 30;
        private const int KnifeMaxValue = 60;
        private const int DrumstickMinValue = 15;
        private const int DrumstickMaxValue = 30;

        /// <summary>
        /// Every root, child object and model transform created here is put on this layer.
        /// </summary>
        private const int PropsLayer = 6; // "Props"

        /// <summary>
        /// Keeps a second Register call from building and registering duplicate prefabs and items.
        /// </summary>
        private static bool _registered;

        private static GameObject _knifePrefab;
        private static Item _knifeItem;
        private static KnifeItem _knife;
        /// <summary>
        /// Kept so hydration can copy the stock knife's root mixer group onto this source once the
        /// prefab exists.
        /// </summary>
        private static AudioSource _knifeRootAudio;
        /// <summary>
        /// Child of the knife root that takes the stock knife's local scale. The blood particle and
        /// the interim mesh are parented under it so they inherit that scale.
        /// </summary>
        private static Transform _vanillaKnifeFrame;
        /// <summary>
        /// True when CongregationPropsAssets.Knife produced a model. It stops hydration from adding
        /// the interim mesh.
        /// </summary>
        private static bool _knifeHasCustomModel;
        /// <summary>
        /// Set only after a stock KnifeItem is found. DropServer checks it before spawning a knife.
        /// </summary>
        private static bool _knifeHydrated;
        /// <summary>
        /// Limits the missing-knife warning to one, because the state is static and the warning
        /// call can run many times.
        /// </summary>
        private static bool _knifeMissingWarned;

        private const string VanillaKnifeAssetName = "Knife";

        private static GameObject _drumstickPrefab;
        private static Item _drumstickItem;

        /// <summary>
        /// Pickup box used for the knife when no custom model supplies mesh bounds.
        /// </summary>
        private static readonly Vector3 VanillaKnifePickupCenter = new Vector3(0f, -0.006f, 0.2285f);
        private static readonly Vector3 VanillaKnifePickupSize = new Vector3(0.345f, 0.276f, 0.792f);
        private static readonly Vector3 DrumstickFallbackPickupSize = new Vector3(0.06f, 0.06f, 0.45f);
        /// <summary>
        /// Per-axis floor for a fitted box, so a flat or thin mesh still has at least 0.06 on every
        /// axis.
        /// </summary>
        private static readonly Vector3 MinimumPickupSize = new Vector3(0.06f, 0.06f, 0.06f);

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            _registered = true;

            // The knife must be built first, because HydrateVanillaKnife returns at once while
            // _knifePrefab is null. The false argument keeps this early attempt quiet if the stock
            // knife is not loaded yet.
            RegisterKnife();
            RegisterDrumstick();
            // Hydrate now if the stock knife prefab is already resident.
            HydrateVanillaKnife(false);
        }

        // Copies the stock knife's parts (icon, sounds, mixer groups, blood particle, interim mesh) onto
        // the long-knife prefab. Runs once per session.
        internal static void HydrateVanillaKnife(bool warnIfMissing)
        {
            // Makes repeated calls cheap no-ops, and blocks hydration before registration has
            // built the knife.
            if (_knifeHydrated || _knifePrefab == null)
            {
                return;
            }

            var vanilla = FindVanillaKnifeItem();
            var vanillaKnife = vanilla != null ? vanilla.spawnPrefab.GetComponent<KnifeItem>() : null;
            if (vanillaKnife == null)
            {
                if (warnIfMissing && !_knifeMissingWarned)
                {
                    _knifeMissingWarned = true;
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.Cult] No vanilla KnifeItem found; congregants drop no long knife this session.");
                }

                return;
            }

            // Set before copying, so hydration is never retried after this point, even if some
            // optional stock parts turn out to be missing below.
            _knifeHydrated = true;
            _knifeItem.itemIcon = vanilla.itemIcon;
            _knifeItem.grabSFX = vanilla.grabSFX;
            _knifeItem.dropSFX = vanilla.dropSFX;
            _knifeItem.pocketSFX = vanilla.pocketSFX;
            _knifeItem.throwSFX = vanilla.throwSFX;

            _knife.swingSFX = vanillaKnife.swingSFX;
            _knife.hitSFX = vanillaKnife.hitSFX;

            var vt = vanillaKnife.transform;
            // Only scale is copied, so the frame keeps its zero local position and rotation under
            // the root.
            _vanillaKnifeFrame.localScale = vt.localScale;

            var vaudio = vanillaKnife.GetComponent<AudioSource>();
            // The mixer group is copied only when the stock one exists; otherwise the root source
            // keeps its default output.
            if (vaudio != null && vaudio.outputAudioMixerGroup != null)
            {
                _knifeRootAudio.outputAudioMixerGroup = vaudio.outputAudioMixerGroup;
            }

            if (vanillaKnife.knifeAudio != null && vanillaKnife.knifeAudio.outputAudioMixerGroup != null)
            {
                _knife.knifeAudio.outputAudioMixerGroup = vanillaKnife.knifeAudio.outputAudioMixerGroup;
            }

            // Blood burst, plus an interim mesh while the custom model is absent.
            if (vanillaKnife.bloodParticle != null)
            {
                // The particle is copied into the frame rather than referenced, so it belongs to
                // the long-knife prefab and spawns with every instance. The false argument keeps
                // its local transform.
                var blood = UnityEngine.Object.Instantiate(vanillaKnife.bloodParticle.gameObject, _vanillaKnifeFrame, false);
                blood.name = vanillaKnife.bloodParticle.gameObject.name;
                _knife.bloodParticle = blood.GetComponent<ParticleSystem>();
            }

            var addedInterimMesh = false;
            var vmesh = vanillaKnife.GetComponent<MeshFilter>();
            var vrender = vanillaKnife.GetComponent<MeshRenderer>();
            // Requires both a MeshFilter and a MeshRenderer on the stock knife's root. The interim
            // object shares the mesh and materials instead of copying them.
            if (!_knifeHasCustomModel && vmesh != null && vrender != null)
            {
                var interim = new GameObject("InterimVanillaKnifeModel") { layer = PropsLayer };
                interim.transform.SetParent(_vanillaKnifeFrame, false);
                var mesh = interim.AddComponent<MeshFilter>();
                mesh.sharedMesh = vmesh.sharedMesh;
                var mr = interim.AddComponent<MeshRenderer>();
                mr.sharedMaterials = vrender.sharedMaterials;
                addedInterimMesh = true;
            }

            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Cult] Long knife loot borrowed the vanilla '" + vanilla.name + "' parts; model=" +
                (_knifeHasCustomModel ? "CongregationKnife" : addedInterimMesh ? "interim vanilla knife" : "none") + ".");
        }

        // Server spawn of a congregant drop.
        internal static GrabbableObject DropServer(CongregationPropKind kind, Vector3 origin, float yaw, bool outside)
        {
            // Clients, and runs with no NetworkManager, get null, so every caller must handle a
            // null result.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
            {
                return null;
            }

            GameObject prefab;
            Item item;
            switch (kind)
            {
                case CongregationPropKind.Knife:
                    if (!_knifeHydrated)
                    {
                        return null; // no vanilla knife to borrow this run
                    }

                    prefab = _knifePrefab;
                    item = _knifeItem;
                    break;
                case CongregationPropKind.Drumstick:
                    prefab = _drumstickPrefab;
                    item = _drumstickItem;
                    break;
                default:
                    return null;
            }

            // A drumstick has a null prefab when its asset was absent at registration, so the drop
            // quietly yields nothing.
            if (prefab == null || item == null)
            {
                return null;
            }

            var container = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
            // The drop point is adjusted before instantiating. Yaw only turns the object about the
            // vertical axis.
            var pos = BlacksiteDriveCarrier.ResolveReachableDropPoint(origin);
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f), container);
            go.SetActive(true);

            var obj = go.GetComponent<GrabbableObject>();
            // Start and target fall positions are both the spawn's local position under the
            // container, with zero fall time, so no fall offset is set up.
            obj.isInFactory = !outside;
            obj.startFallingPosition = go.transform.localPosition;
            obj.targetFloorPosition = obj.startFallingPosition;
            obj.fallTime = 0f;
            // The fields above are set before Spawn, so the spawned object starts with them.
            go.GetComponent<NetworkObject>().Spawn();

            // Random.Range with ints excludes its upper bound, hence the +1. For the drumstick
            // this gives 15 through 30.
            var value = UnityEngine.Random.Range(item.minValue, item.maxValue + 1);
            ContractScrapValueSync.PublishServer(obj, value, true);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Cult] Congregant dropped {item.itemName} worth {value} at {pos}.");
            return obj;
        }

        private static void RegisterKnife()
        {
            // The root source plays from 3 to 27 m. The separate KnifeAudio child below plays from
            // 5 to 17 m and is handed to the KnifeItem.
            var root = CreateLootRoot("CongregationKnifeLoot", "LongKnife", out _knifeRootAudio);

            var knifeAudioGo = new GameObject("KnifeAudio") { layer = PropsLayer };
            knifeAudioGo.transform.SetParent(root.transform, false);
            var knifeAudio = knifeAudioGo.AddComponent<AudioSource>();
            ConfigureAudio(knifeAudio, 5f, 17f);

            // Created empty now so hydration has a fixed parent for the borrowed blood particle
            // and interim mesh.
            _vanillaKnifeFrame = new GameObject("VanillaKnifeFrame") { layer = PropsLayer }.transform;
            _vanillaKnifeFrame.SetParent(root.transform, false);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "CongregationLongKnifeItem";
            item.itemName = "Congregation long knife";
            item.spawnPrefab = root;
            item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
            item.isScrap = true;
            item.minValue = KnifeMinValue;
            item.maxValue = KnifeMaxValue;
            item.creditsWorth = 0;
            item.weight = 1f;
            item.itemSpawnsOnGround = true;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.disableHandsOnWall = true;
            item.holdButtonUse = false;
            item.isConductiveMetal = true;
            item.requiresBattery = false;
            item.grabAnim = "HoldKnife";
            item.syncGrabFunction = false;
            item.syncUseFunction = true;
            item.syncDiscardFunction = false;
            item.syncInteractLRFunction = false;
            item.isDefensiveWeapon = true;
            item.toolTips = new[] { "Stab : [RMB]" };
            // The item icon and grab sound come from the stock knife at hydration.
            item.verticalOffset = 0.07f;
            item.restingRotation = new Vector3(0f, 90f, -90f);
            item.rotationOffset = new Vector3(-20f, -87.5f, -853.5f);
            item.positionOffset = new Vector3(-0.03f, 0.16f, 0f);
            item.meshOffset = false;

            var knife = root.AddComponent<KnifeItem>();
            knife.itemProperties = item;
            knife.grabbable = true;
            knife.grabbableToEnemies = true;
            knife.knifeAudio = knifeAudio;
            knife.knifeHitForce = 1;

            var knifeModel = InstantiateModel(CongregationPropsAssets.Knife, root.transform, "LongKnifeModel");
            // A null model here means hydration may later add the stock mesh instead.
            _knifeHasCustomModel = knifeModel != null;

            var box = root.AddComponent<BoxCollider>();
            // With a model the box follows the mesh bounds; without one it uses the stock-knife
            // constants.
            FitPickupBox(root.transform, knifeModel, box, VanillaKnifePickupCenter,
                VanillaKnifePickupSize);
            // Must follow FitPickupBox, because the scan trigger copies the box's final center and
            // size.
            AddScanNode(root.transform, box, item.itemName);

            // Published only after setup is complete. Hydration and DropServer read these fields.
            _knifePrefab = root;
            _knifeItem = item;
            _knife = knife;
            RegisterPrefab(root, item, "congregation_long_knife");
        }

        private static void RegisterDrumstick()
        {
            var visual = CongregationPropsAssets.Drumstick;
            // With no drumstick asset, nothing is registered and its fields stay null. The knife,
            // in contrast, registers even without a model.
            if (visual == null)
            {
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Cult] Drumstick loot not registered: the props sidecar has no CongregationDrumstick; the drummer drops nothing.");
                return;
            }

            // The root audio source is still created and configured, but no reference to it is
            // kept.
            var root = CreateLootRoot("CongregationDrumstickLoot", "Drumstick", out _);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "CongregationDrumstickItem";
            item.itemName = "Congregation drumstick";
            item.spawnPrefab = root;
            item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
            item.isScrap = true;
            item.minValue = DrumstickMinValue;
            item.maxValue = DrumstickMaxValue;
            item.creditsWorth = 0;
            item.weight = 1f;
            item.itemSpawnsOnGround = true;
            item.twoHanded = false;
            item.requiresBattery = false;
            item.isConductiveMetal = false;

            var drum = root.AddComponent<PhysicsProp>();
            drum.itemProperties = item;
            drum.grabbable = true;
            drum.grabbableToEnemies = true;

            var model = InstantiateModel(visual, root.transform, "DrumstickModel");

            var box = root.AddComponent<BoxCollider>();
            // The fallback center is z = 0.45 × 0.5 = 0.225, so the box runs from the root origin
            // to 0.45 forward. It is used only if the model has no meshes.
            FitPickupBox(root.transform, model, box,
                new Vector3(0f, 0f, DrumstickFallbackPickupSize.z * 0.5f), DrumstickFallbackPickupSize);
            AddScanNode(root.transform, box, item.itemName);

            _drumstickPrefab = root;
            _drumstickItem = item;
            RegisterPrefab(root, item, "congregation_drumstick");
        }

        // Hidden prefab root on the Props layer with a stable network hash, a kinematic rigidbody and
        // a 3D audio source.
        private static GameObject CreateLootRoot(string name, string hashKey, out AudioSource audio)
        {
            var go = ContractAssetLoader.CreateHiddenPrefabRoot(name);
            go.layer = PropsLayer;
            go.tag = "PhysicsProp";
            // Both roots use the group name "Congregation" but different keys, "LongKnife" and
            // "Drumstick".
            ContractAssetLoader.AssignStableNetworkHash(go.AddComponent<NetworkObject>(), "Congregation", hashKey);
            // Kinematic, so physics does not move the prop on its own.
            go.AddComponent<Rigidbody>().isKinematic = true;

            audio = go.AddComponent<AudioSource>();
            ConfigureAudio(audio, 3f, 27f);
            return go;
        }

        private static void ConfigureAudio(AudioSource audio, float minDistance, float maxDistance)
        {
            audio.playOnAwake = false;
            // Fully 3D, with linear falloff between the given minimum and maximum distances.
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = minDistance;
            audio.maxDistance = maxDistance;
        }

        // Copies the visual under the root, strips any authored collider (the root BoxCollider is sized
        // off the model instead) and puts the whole hierarchy on the Props layer.
        private static GameObject InstantiateModel(GameObject visual, Transform root, string name)
        {
            if (visual == null)
            {
                return null;
            }

            var model = UnityEngine.Object.Instantiate(visual, root, false);
            model.name = name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // The true argument includes inactive children. Colliders are destroyed immediately,
            // so they are gone before the root BoxCollider is fitted.
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = PropsLayer;
            }

            return model;
        }

        // Sizes the pickup box to the model's mesh bounds in root space, or to the fallback without a model.
        private static void FitPickupBox(Transform root, GameObject model, BoxCollider box, Vector3 fallbackCenter,
            Vector3 fallbackSize)
        {
            var found = false;
            var bounds = default(Bounds);
            if (model != null)
            {
                // Combined with each filter's localToWorldMatrix, this maps mesh-local points into
                // root space.
                var toRoot = root.worldToLocalMatrix;
                foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mesh = filter.sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }

                    var matrix = toRoot * filter.transform.localToWorldMatrix;
                    var meshBounds = mesh.bounds;
                    // All 8 corners are transformed, because a rotated child makes its local box
                    // unaligned in root space. Bits 0, 1 and 2 choose the x, y and z signs; corner
                    // 5 (binary 101) gives (+1, -1, +1).
                    for (var corner = 0; corner < 8; corner++)
                    {
                        var sign = new Vector3(
                            (corner & 1) == 0 ? -1f : 1f,
                            (corner & 2) == 0 ? -1f : 1f,
                            (corner & 4) == 0 ? -1f : 1f);
                        var point = matrix.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, sign));
                        if (found)
                        {
                            bounds.Encapsulate(point);
                        }
                        else
                        {
                            // The first corner seeds the bounds with zero size. Encapsulating into
                            // default(Bounds) would wrongly pull in the origin.
                            bounds = new Bounds(point, Vector3.zero);
                            found = true;
                        }
                    }
                }
            }

            box.center = found ? bounds.center : fallbackCenter;
            // Vector3.Max works per component, so bounds of (0.02, 0.3, 0.8) become (0.06, 0.3,
            // 0.8).
            box.size = found ? Vector3.Max(bounds.size, MinimumPickupSize) : fallbackSize;
        }

        private static void AddScanNode(Transform root, BoxCollider pickup, string header)
        {
            var node = new GameObject("ScanNode");
            node.transform.SetParent(root, false);
            // The trigger matches the pickup box's center and size but keeps default rotation and
            // scale under the root.
            node.transform.localPosition = pickup.center;
            var trigger = node.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = pickup.size;
            ScanNodePolicy.Apply(node.AddComponent<ScanNodeProperties>(), ScanNodeRole.Scrap, 2, header,
                "Value: ???", -1);
        }

        private static void RegisterPrefab(GameObject root, Item item, string itemKey)
        {
            // Mixer groups are fixed before the prefab and item are registered.
            DawnLibCompat.FixMixerGroups(root);
            DawnLibCompat.RegisterNetworkPrefab(root);
            DawnLibCompat.RegisterItem(itemKey, item);
            ContractAssetLoader.LogRegisteredPrefab("[MoonContracts.Cult]", root, true);
        }

        // Prefers the item asset named "Knife"; otherwise the first other item carrying a KnifeItem.
        private static Item FindVanillaKnifeItem()
        {
            Item fallback = null;
            // Returns loaded objects that are not in the scene as well. The result depends on what
            // is loaded, so a search that fails at Register can succeed on a later call.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Item>())
            {
                // Skips this class's own item and prefab, because the long-knife root also carries
                // a KnifeItem and would otherwise match.
                if (candidate == null || candidate == _knifeItem || candidate.spawnPrefab == null ||
                    candidate.spawnPrefab == _knifePrefab || candidate.spawnPrefab.GetComponent<KnifeItem>() == null)
                {
                    continue;
                }

                if (candidate.name == VanillaKnifeAssetName)
                {
                    return candidate;
                }

                // The fallback is whichever qualifying item comes first in the enumeration, whose
                // order is not specified.
                if (fallback == null)
                {
                    fallback = candidate;
                }
            }

            return fallback;
        }
    }
}
