/*
 * Loads equipment assets from a bundle file that sits beside the mod assembly, builds a networked
 * stun-baton item prefab from them, and spawns copies of that prefab. Load opens the bundle on its
 * first call only, then caches every lookup by name, nulls included. Register builds the prefab
 * from the bundle's visual, a Shovel component and an Item, registers it, and sets DroppedBaton
 * only after everything succeeds. DropServer does nothing until Register has set DroppedBaton.
 * RopeClipSeconds reads a clip length from the same bundle once and keeps the value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteEquipmentAssets
{
    internal const string FileName = "blacksite-equipment.bundle";

    private static AssetBundle _bundle;
    /// <summary>
    /// Set before the file is read, so a missing or unreadable bundle is never retried: _bundle
    /// stays null and every later Load returns null.
    /// </summary>
    private static bool _attempted;
    /// <summary>
    /// Keyed by name alone and not by type, so a later Load of the same name with a different T
    /// gets the cached object cast with `as`, which is null when the types differ.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Object> Assets = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Missing = new(StringComparer.OrdinalIgnoreCase);

    internal static bool BundleLoaded => _bundle != null;
    internal static bool LoadAttempted => _attempted;
    internal static GameObject DroppedBaton { get; private set; }

    internal static T Load<T>(string name, bool warnOnMiss = true) where T : UnityEngine.Object
    {
        if (!_attempted)
        {
            _attempted = true;
            string path = Path.Combine(Path.GetDirectoryName(typeof(BlacksiteEquipmentAssets).Assembly.Location), FileName);
            if (File.Exists(path))
            {
                using (new MoonContractTimingScope("Blacksite.Equipment.LoadFromFile"))
                    _bundle = AssetBundle.LoadFromFile(path);
            }
            if (_bundle == null)
                ContractsBootstrap.Log?.LogError("[Blacksite.Equipment] Required equipment bundle missing: " + FileName);
        }

        // Cached misses are stored as null, so they also return here without another bundle
        // lookup.
        if (Assets.TryGetValue(name, out UnityEngine.Object cached))
            return cached as T;

        T asset;
        using (new MoonContractTimingScope("Blacksite.Equipment.LoadAsset"))
            asset = _bundle != null ? _bundle.LoadAsset<T>(name) : null;
        // A miss is cached just below, so only the first lookup of a name can reach this warning,
        // and only if that first call passes warnOnMiss.
        if (asset == null && warnOnMiss && Missing.Add(name))
            ContractsBootstrap.Log?.LogWarning("[Blacksite.Equipment] " + FileName + " has no " + typeof(T).Name + " named '" + name + "'; every use of it is silently skipped until the bundle is rebuilt.");
        Assets[name] = asset;
        return asset;
    }

    private static float? _ropeClipSeconds;
    /// <summary>
    /// The nullable backing field keeps a result of 0 as well, so a missing clip is looked up only
    /// once.
    /// </summary>
    internal static float RopeClipSeconds => _ropeClipSeconds ??= MeasureRopeClip();
    private static float MeasureRopeClip()
    {
        RuntimeAnimatorController controller = Load<RuntimeAnimatorController>("BlacksiteBatonRuntime");
        // Picks the first clip whose name matches exactly; the result is 0 seconds when either the
        // controller or the clip is absent.
        AnimationClip clip = controller == null ? null : controller.animationClips.FirstOrDefault(c => c != null && c.name == "BS_RopeClimb");
        return clip == null ? 0f : clip.length;
    }

    internal static void Register()
    {
        // DroppedBaton is assigned only as the last step, so it marks a finished registration and
        // makes repeated calls return early.
        if (DroppedBaton != null)
            return;

        // These results are unused here; the calls fill the cache and raise missing-asset warnings
        // up front.
        Load<RuntimeAnimatorController>("BlacksiteBatonRuntime");
        Load<Avatar>("BlacksiteBatonAvatar");
        Load<GameObject>("BlacksiteBaton_Holster");
        Load<AudioClip>("ElectricLoop");
        Load<AudioClip>("PowerOff");
        GameObject visual = Load<GameObject>("BlacksiteBaton_Visual");
        // Returning here leaves DroppedBaton null, so both a later Register call and DropServer
        // see no prefab.
        if (visual == null)
            return;

        GameObject prefab = ContractAssetLoader.CreateHiddenPrefabRoot("BlacksiteStunBaton");
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        ContractAssetLoader.AssignStableNetworkHash(prefab.AddComponent<NetworkObject>(), "Blacksite", "StunBaton");

        Rigidbody body = prefab.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.mass = 1.2f;

        AudioSource audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.maxDistance = 18f;

        Shovel baton = prefab.AddComponent<Shovel>();
        // The first loaded Item whose spawn prefab has a Shovel serves as a template. It is
        // cloned, so the edits below leave the original untouched. Without such an item, a blank
        // Item is created and only the fields set here differ from its defaults.
        Item template = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(candidate => candidate.spawnPrefab != null && candidate.spawnPrefab.GetComponent<Shovel>() != null);
        Item item = template != null ? UnityEngine.Object.Instantiate(template) : ScriptableObject.CreateInstance<Item>();
        item.name = "Blacksite Stun Baton Item";
        item.itemName = "Blacksite stun baton";
        item.spawnPrefab = prefab;
        item.spawnPositionTypes = new List<ItemGroup>();
        item.twoHanded = false;
        item.twoHandedAnimation = true;
        item.holdButtonUse = true;
        item.grabAnim = "HoldLung";
        item.isDefensiveWeapon = true;
        item.weight = 1.04f;
        item.isScrap = false;
        item.creditsWorth = 0;
        item.requiresBattery = false;
        item.canBeGrabbedBeforeGameStart = true;
        item.itemSpawnsOnGround = true;
        item.isConductiveMetal = true;
        item.syncGrabFunction = true;
        item.syncUseFunction = true;
        item.syncDiscardFunction = true;
        item.toolTips = new[] { "Swing : [LMB]" };
        item.grabAnimationTime = 0.30f;
        // The hold offset is rotated by the same 200° yaw used for rotationOffset, so the offset
        // vector stays aligned with the turned model.
        item.positionOffset = Quaternion.Euler(0f, 200f, 0f) * new Vector3(0.035f, -0.15f, -0.59f);
        item.rotationOffset = new Vector3(0f, 200f, 0f);
        item.restingRotation = new Vector3(0f, 0f, 90f);
        item.verticalOffset = 0.045f;

        baton.itemProperties = item;
        baton.grabbable = true;
        baton.grabbableToEnemies = false;
        baton.propBody = body;
        baton.originalScale = Vector3.one;
        baton.shovelHitForce = 2;
        baton.shovelAudio = audio;
        baton.reelUp = Load<AudioClip>("PowerOn");
        baton.swing = Load<AudioClip>("Swing");
        baton.hitSFX = new[] { Load<AudioClip>("Impact") };

        GameObject model = UnityEngine.Object.Instantiate(visual, prefab.transform, false);
        model.name = "BatonModel";
        model.transform.localScale = Vector3.one * 1.693f;
        // Strips every collider from the instantiated visual, inactive children included, so only
        // the two box colliders added below remain on the prefab.
        foreach (Collider childCollider in model.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(childCollider);

        BoxCollider grab = prefab.AddComponent<BoxCollider>();
        // With center 0.52 and height 1.22, the box spans about -0.09 to 1.13 on the local Y axis.
        grab.center = new Vector3(0f, 0.52f, 0f);
        grab.size = new Vector3(0.12f, 1.22f, 0.12f);

        // The scan node copies the grab box's center and size, but as a trigger it never collides
        // physically.
        GameObject scanNode = new GameObject("ScanNode");
        scanNode.transform.SetParent(prefab.transform, false);
        scanNode.transform.localPosition = grab.center;
        BoxCollider scanBox = scanNode.AddComponent<BoxCollider>();
        scanBox.isTrigger = true;
        scanBox.size = grab.size;
        Experience.Scan.ScanNodePolicy.Apply(scanNode.AddComponent<ScanNodeProperties>(), Experience.Scan.ScanNodeRole.Equipment, 2, item.itemName);

        model.AddComponent<BlacksiteBatonEffects>();
        DawnLibCompat.FixMixerGroups(prefab);
        DawnLibCompat.RegisterNetworkPrefab(prefab);
        DawnLibCompat.RegisterItem("blacksite_stun_baton", item);
        DroppedBaton = prefab;
    }

    internal static void DropServer(BlacksiteSoldierAI soldier)
    {
        if (DroppedBaton == null)
            return;
        Transform parent = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
        Vector3 position = BlacksiteDriveCarrier.ResolveReachableDropPoint(soldier.transform.position);
        // Only the soldier's yaw is kept, so the baton lies level whatever pitch or roll the
        // soldier has.
        GameObject dropped = UnityEngine.Object.Instantiate(DroppedBaton, position, Quaternion.Euler(0f, soldier.transform.eulerAngles.y, 0f), parent);
        dropped.SetActive(true);
        GrabbableObject grabbable = dropped.GetComponent<Shovel>();
        grabbable.isHeld = false;
        grabbable.isHeldByEnemy = false;
        grabbable.isPocketed = false;
        grabbable.fallTime = 0f;
        grabbable.isInFactory = !soldier.isOutside;
        // The start and target floor positions are the same point, in the props container's local
        // space when there is one, so there is no fall distance.
        grabbable.startFallingPosition = parent != null ? parent.InverseTransformPoint(position) : dropped.transform.localPosition;
        grabbable.targetFloorPosition = grabbable.startFallingPosition;
        NetworkObject networkObject = dropped.GetComponent<NetworkObject>();
        // After Spawn, the parent is set again through NetworkObject with worldPositionStays true,
        // so the spawn position is kept.
        networkObject.Spawn();
        if (parent != null)
            networkObject.TrySetParent(parent, true);
    }
}
