/*
 * Builds the Shadow Raid drill and the objective hard drive as network item prefabs at start-up.
 * Both go through one shared builder, which makes a hidden root holding a network object, a
 * kinematic body, a collider fitted to the bundle model (or to a plain fallback box), a scan node
 * and a non-scrap Item. Each registry tries its build once, adds its own behaviour component, then
 * publishes the prefab and Item through the DawnLib compat layer. TryGet calls Register, so the
 * first caller triggers the build and later callers get the stored result.
 */
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Experience.Scan;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// The Shadow Raid drill item: a worthless, grabbable network prefab built at start-up
    /// around the bundle's drill model (a plain box without it) with a BreachDrillItem on it.
    /// </summary>
    internal static class BreachDrillItemRegistry
    {
        private const string PrefabName = "LGU_ShadowRaidDrill";
        private const string ModelAssetName = "ShadowRaidDrill";

        /// <summary>How far above the ground the drill rests, shared with every drill instance's Item.</summary>
        internal const float GroundVerticalOffset = 0.12f;

        /// <summary>
        /// Set before building, so a build that returns false or throws is never retried; later
        /// calls only report what was stored.
        /// </summary>
        private static bool _attempted;

        internal static GameObject Prefab { get; private set; }
        internal static Item ItemProperties { get; private set; }

        /// <summary>Builds the prefab once; a failed build is not retried.</summary>
        internal static bool Register()
        {
            if (_attempted)
            {
                return Prefab != null && ItemProperties != null;
            }

            _attempted = true;
            // fallbackSize sizes the box, collider and scan volume only when the bundle has no
            // drill model. A model without a renderer also falls back to this size.
            if (!ShadowRaidItemPrefabs.TryBuild(PrefabName, ModelAssetName, "Shadow Raid Drill", ShadowRaidItemIcons.Drill,
                    new Vector3(0.45f, 0.35f, 0.7f), 9f, twoHanded: true, out GameObject prefab, out Item item))
            {
                return false;
            }

            // The builder leaves verticalOffset unset, so it is set here on the Item that drill
            // instances read.
            item.verticalOffset = GroundVerticalOffset;
            // Added before Publish, so the registered network prefab already carries the drill
            // behaviour.
            prefab.AddComponent<BreachDrillItem>();
            ShadowRaidItemPrefabs.Publish("shadow_raid_drill", prefab, item);
            // Stored only after publishing, so TryGet succeeds only for a published drill.
            Prefab = prefab;
            ItemProperties = item;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Registered the Shadow Raid drill item.");
            return true;
        }

        internal static bool TryGet(out GameObject prefab, out Item itemProperties)
        {
            Register();
            prefab = Prefab;
            itemProperties = ItemProperties;
            return prefab != null && itemProperties != null;
        }
    }

    /// <summary>
    /// The objective hard drive: a small one-handed network item with a BreachHardDriveItem,
    /// built at start-up around the bundle's drive model (a plain box without it).
    /// </summary>
    internal static class BreachHardDriveItemRegistry
    {
        private const string PrefabName = "LGU_BlacksiteHardDrive";
        private const string ModelAssetName = "BlacksiteHardDrive";

        private static bool _attempted;
        /// <summary>
        /// Only the Item is kept; the prefab is reachable as _item.spawnPrefab, which the builder
        /// sets.
        /// </summary>
        private static Item _item;

        internal static bool Register()
        {
            if (_attempted)
            {
                return _item != null;
            }

            _attempted = true;
            if (!ShadowRaidItemPrefabs.TryBuild(PrefabName, ModelAssetName, "Hard Drive", ShadowRaidItemIcons.HardDrive,
                    new Vector3(0.25f, 0.06f, 0.18f), 1.05f, twoHanded: false, out GameObject prefab, out Item item))
            {
                return false;
            }

            prefab.AddComponent<BreachHardDriveItem>();
            ShadowRaidItemPrefabs.Publish("blacksite_hard_drive", prefab, item);
            _item = item;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Registered the hard drive item.");
            return true;
        }

        internal static bool TryGet(out Item item)
        {
            Register();
            item = _item;
            return item != null;
        }
    }

    /// <summary>The build steps both Shadow Raid items share.</summary>
    internal static class ShadowRaidItemPrefabs
    {
        /// <summary>
        /// A hidden prefab root with a network object, kinematic body, collider, model, scan node
        /// and a non-scrap Item; the caller adds its own behaviour, then publishes it.
        /// </summary>
        internal static bool TryBuild(
            string prefabName,
            string modelAssetName,
            string displayName,
            Sprite icon,
            Vector3 fallbackSize,
            float weight,
            bool twoHanded,
            out GameObject prefab,
            out Item item)
        {
            // Cleared first, so every failure path hands back null for both outputs.
            prefab = null;
            item = null;
            try
            {
                prefab = ContractAssetLoader.CreateHiddenPrefabRoot(prefabName);
                prefab.layer = LayerMask.NameToLayer("Props");
                prefab.tag = "PhysicsProp";
                ContractItemPrefabBuilder.AddNetworkObject(prefab, "ShadowRaid", prefabName);

                // A kinematic body without gravity is not moved by physics; the PhysicsProp places
                // the item itself.
                var body = prefab.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;

                // Null when the bundle is not loaded or lacks the asset, which selects the
                // fallback box below.
                GameObject model = ContractAssetLoader.Bundle != null ? ContractAssetLoader.Bundle.LoadAsset<GameObject>(modelAssetName) : null;
                Renderer mainRenderer;
                Bounds local;
                if (model != null)
                {
                    GameObject visual = Object.Instantiate(model, prefab.transform, false);
                    mainRenderer = visual.GetComponentInChildren<Renderer>(true);
                    // Renderer.bounds is a world-space box. Only its centre is converted into the
                    // root's local space; its size is kept as measured.
                    local = mainRenderer != null ? mainRenderer.bounds : new Bounds(Vector3.zero, fallbackSize);
                    local.center = prefab.transform.InverseTransformPoint(local.center);
                }
                else
                {
                    GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // The cube's own collider is removed at once, so the root BoxCollider added
                    // below is the item's only collider.
                    Object.DestroyImmediate(box.GetComponent<Collider>());
                    box.name = "Model";
                    box.transform.SetParent(prefab.transform, false);
                    // A unit cube scaled by fallbackSize matches the bounds exactly. For example,
                    // the drill's cube becomes 0.45 × 0.35 × 0.7.
                    box.transform.localScale = fallbackSize;
                    mainRenderer = box.GetComponent<Renderer>();
                    local = new Bounds(Vector3.zero, fallbackSize);
                }

                var collider = prefab.AddComponent<BoxCollider>();
                collider.center = local.center;
                collider.size = local.size;

                var prop = prefab.AddComponent<PhysicsProp>();
                prop.grabbable = true;
                prop.grabbableToEnemies = false;
                prop.propBody = body;
                prop.originalScale = Vector3.one;
                // The cast yields null when the main renderer is not a MeshRenderer, such as a
                // skinned mesh.
                prop.mainObjectRenderer = mainRenderer as MeshRenderer;
                prop.propColliders = new Collider[] { collider };

                // The scan volume spans the same bounds as the collider.
                GameObject scan = ContractItemPrefabBuilder.CreateScanNodeVolume(prefab, local.center, local.size);
                ScanNodePolicy.Apply(scan.AddComponent<ScanNodeProperties>(), ScanNodeRole.Equipment, 1, displayName);

                item = ScriptableObject.CreateInstance<Item>();
                item.name = prefabName + " Item";
                item.itemName = displayName;
                item.itemIcon = icon;
                // An empty list gives the item no level spawn position types.
                item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
                // Non-scrap, so a crate's item spawn assigns these items no scrap value.
                item.isScrap = false;
                item.twoHanded = twoHanded;
                item.weight = weight;
                item.canBeGrabbedBeforeGameStart = true;
                item.spawnPrefab = prefab;
                item.grabAnimationTime = 0.25f;
                item.syncGrabFunction = true;
                item.syncUseFunction = true;
                item.syncDiscardFunction = true;
                item.toolTips = System.Array.Empty<string>();
                item.allowDroppingAheadOfPlayer = true;
                prop.itemProperties = item;
                return true;
            }
            catch (System.Exception error)
            {
                // Discards the half-built prefab. The outputs are reset because prefab may already
                // have been assigned when the exception was thrown.
                if (prefab != null)
                {
                    Object.DestroyImmediate(prefab);
                }

                prefab = null;
                item = null;
                ContractsBootstrap.Log?.LogError($"[MoonContracts.ShadowRaid] Failed to build the {displayName} prefab: {error}");
                return false;
            }
        }

        /// <summary>
        /// Every item is published the same way: the mixer fix, then network prefab registration,
        /// then item registration under key.
        /// </summary>
        internal static void Publish(string key, GameObject prefab, Item item)
        {
            DawnLibCompat.FixMixerGroups(prefab);
            DawnLibCompat.RegisterNetworkPrefab(prefab);
            DawnLibCompat.RegisterItem(key, item);
        }
    }
}
