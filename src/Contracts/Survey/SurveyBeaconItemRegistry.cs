/*
 * Registers the Survey Beacon as a network item built around the bundle's model. It also lends the
 * beacon a drop sound from the loaded game's item list and poses it between the holder's hands.
 * Register runs once and, unlike the Shadow Raid builders, refuses to build without the model. On
 * success it stores Prefab and ItemProperties, which TryGet reads without building. While a beacon
 * is held, a Harmony postfix on GrabbableObject.LateUpdate passes it to its SurveyDroneItem.
 * SurveyBeaconCarryPose computes a frame at the midpoint of the hands, facing the holder's level
 * heading, and re-applies held-pose tuning whenever the tuning version changes.
 */
using System;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Experience.Scan;
using UnityEngine;

namespace TelviVia.Contracts.Survey
{
    /// <summary>
    /// The Survey Beacon item: a two-handed, worthless network item built at start-up around the
    /// bundle's SurveyBeacon model, with a SurveyDroneItem driving it. Without the model the
    /// item is not registered and the Survey contract cannot deliver beacons.
    /// </summary>
    internal static class SurveyBeaconItemRegistry
    {
        private const string PrefabName = "LGU_SurveyBeacon";
        private const string ModelAssetName = "SurveyBeacon";

        private static bool _attempted;
        /// <summary>
        /// Set only once an item list is found, so calls made before a game is loaded keep trying.
        /// </summary>
        private static bool _dropSoundResolved;

        internal static GameObject Prefab { get; private set; }
        internal static Item ItemProperties { get; private set; }

        /// <summary>Builds the prefab once; a failed build is not retried.</summary>
        internal static bool Register()
        {
            if (_attempted)
            {
                return ItemProperties != null;
            }

            _attempted = true;
            GameObject model = ContractAssetLoader.Bundle != null ? ContractAssetLoader.Bundle.LoadAsset<GameObject>(ModelAssetName) : null;
            // Checked before any object is created, so this path has nothing to clean up.
            if (model == null)
            {
                ContractsBootstrap.Log?.LogError("[MoonContracts.Survey] The SurveyBeacon prefab is missing from the contract bundle; Survey beacons cannot be delivered.");
                return false;
            }

            GameObject prefab = null;
            try
            {
                prefab = ContractAssetLoader.CreateHiddenPrefabRoot(PrefabName);
                prefab.layer = LayerMask.NameToLayer("Props");
                prefab.tag = "PhysicsProp";
                ContractItemPrefabBuilder.AddNetworkObject(prefab, "Survey", PrefabName);

                var body = prefab.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;

                GameObject visual = UnityEngine.Object.Instantiate(model, prefab.transform, false);
                Renderer mainRenderer = visual.GetComponentInChildren<Renderer>(true);
                // Without a renderer the bounds fall back to a 0.4 × 0.6 × 0.4 box centred 0.3
                // above the root.
                Bounds bounds = mainRenderer != null ? mainRenderer.bounds : new Bounds(Vector3.up * 0.3f, new Vector3(0.4f, 0.6f, 0.4f));
                bounds.center = prefab.transform.InverseTransformPoint(bounds.center);

                var collider = prefab.AddComponent<BoxCollider>();
                collider.center = bounds.center;
                collider.size = bounds.size;

                var prop = prefab.AddComponent<PhysicsProp>();
                prop.grabbable = true;
                prop.grabbableToEnemies = false;
                prop.propBody = body;
                prop.originalScale = Vector3.one;
                prop.mainObjectRenderer = mainRenderer as MeshRenderer;
                prop.propColliders = new Collider[] { collider };

                GameObject scan = ContractItemPrefabBuilder.CreateScanNodeVolume(prefab, bounds.center, bounds.size);
                ScanNodePolicy.Apply(scan.AddComponent<ScanNodeProperties>(), ScanNodeRole.Objective, 1, "Survey Beacon");

                Item item = ScriptableObject.CreateInstance<Item>();
                item.name = PrefabName + " Item";
                item.itemName = "Survey Beacon";
                item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
                item.isScrap = false;
                item.twoHanded = true;
                // Sets the two-handed animation in addition to the two-handed flag.
                item.twoHandedAnimation = true;
                item.weight = 1.1f;
                item.canBeGrabbedBeforeGameStart = true;
                item.spawnPrefab = prefab;
                item.grabAnimationTime = 0.25f;
                item.syncGrabFunction = true;
                item.syncUseFunction = true;
                item.syncDiscardFunction = true;
                item.toolTips = Array.Empty<string>();
                item.allowDroppingAheadOfPlayer = true;
                prop.itemProperties = item;
                // Applies the tuning once at build time; SurveyBeaconCarryPose re-applies it when
                // the tuning version changes.
                SurveyHeldPoseTuning.Apply(item);

                prefab.AddComponent<SurveyDroneItem>();
                DawnLibCompat.FixMixerGroups(prefab);
                DawnLibCompat.RegisterNetworkPrefab(prefab);
                DawnLibCompat.RegisterItem("survey_beacon", item);
                // Assigned only after every registration step, so TryGet never returns an Item
                // that was not registered.
                Prefab = prefab;
                ItemProperties = item;
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.Survey] Registered the Survey Beacon item.");
                return true;
            }
            catch (Exception error)
            {
                // Prefab and ItemProperties stay null on failure, because they are assigned only
                // at the end of the try block.
                if (prefab != null)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                }

                ContractsBootstrap.Log?.LogError("[MoonContracts.Survey] Survey Beacon registration failed: " + error);
                return false;
            }
        }

        internal static bool TryGet(out Item item)
        {
            // Does not call Register, unlike the Shadow Raid registries, so it returns false until
            // Register has succeeded.
            item = ItemProperties;
            return item != null;
        }

        /// <summary>
        /// The beacon borrows a metal drop sound from the game's item list the first time a beacon
        /// exists in a loaded game, since it carries none of its own.
        /// </summary>
        internal static void EnsureDropSound()
        {
            // Does nothing once a sound has been chosen or searched for, when there is no item, or
            // when the item already has a drop sound.
            if (_dropSoundResolved || ItemProperties == null || ItemProperties.dropSFX != null)
            {
                return;
            }

            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null)
            {
                return;
            }

            // Set before the search, so if no item qualifies the search is not repeated and the
            // beacon stays without a drop sound.
            _dropSoundResolved = true;
            foreach (Item candidate in items)
            {
                // Takes the first conductive-metal item with a drop sound, in list order.
                if (candidate != null && candidate.isConductiveMetal && candidate.dropSFX != null)
                {
                    ItemProperties.dropSFX = candidate.dropSFX;
                    return;
                }
            }
        }

        /// <summary>Depth-first search of the hierarchy under root for a transform by exact name.</summary>
        internal static Transform FindChildByName(Transform root, string name)
        {
            // The root's own name is never compared. Each child's whole subtree is searched before
            // its next sibling. For example, with children A (which has a child X) and B named X,
            // A's X is returned.
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == name)
                {
                    return child;
                }

                Transform found = FindChildByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The two-handed carry of a beacon: centred between both hands, facing the holder's heading,
    /// then the Item's held offsets (and the tuning entries, when they change).
    /// </summary>
    internal sealed class SurveyBeaconCarryPose
    {
        /// <summary>
        /// Holds the tuning version last applied to the Item. Tuning is re-applied only when
        /// SurveyHeldPoseTuning.Version differs from this value.
        /// </summary>
        private int _appliedTuningVersion = -1;

        internal void Apply(GrabbableObject item)
        {
            var player = item != null ? item.playerHeldBy : null;
            // Without a holder or both hand targets, the item is left where the game placed it.
            if (player == null || player.leftHandItemTarget == null || player.rightHandItemTarget == null)
            {
                return;
            }

            // The tuning writes into the Item asset shared by the prefab's instances, not into
            // this instance alone.
            if (item.itemProperties != null && _appliedTuningVersion != SurveyHeldPoseTuning.Version)
            {
                _appliedTuningVersion = SurveyHeldPoseTuning.Version;
                SurveyHeldPoseTuning.Apply(item.itemProperties);
            }

            Solve(player.leftHandItemTarget.position, player.rightHandItemTarget.position, player.transform.forward, true,
                out Vector3 position, out Quaternion rotation);
            if (item.itemProperties != null)
            {
                // The offsets are applied in the carry frame: the position offset is rotated by
                // the frame's rotation, and the rotation offset turns the item about its own axes.
                position += rotation * item.itemProperties.positionOffset;
                rotation *= Quaternion.Euler(item.itemProperties.rotationOffset);
            }

            item.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// The carry frame between two hands: at their midpoint, facing forward on the level.
        /// With followHands the frame also rolls with the line from the left to the right hand.
        /// </summary>
        internal static void Solve(Vector3 left, Vector3 right, Vector3 forward, bool followHands, out Vector3 position, out Quaternion rotation)
        {
            // Midpoint example: left (0,1,0) and right (0.4,1,0) give (0.2,1,0).
            position = (left + right) * 0.5f;
            // Looking straight up or down leaves a near-zero flat vector, so world forward is used
            // instead.
            Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flatForward.sqrMagnitude < 1e-6f)
            {
                flatForward = Vector3.forward;
            }

            Vector3 up = Vector3.up;
            Vector3 across = right - left;
            if (followHands && across.sqrMagnitude > 1e-6f)
            {
                // Level hands give world up. For example, forward (0,0,1) and across (1,0,0) give
                // up (0,1,0); a raised right hand tilts across, which rolls the frame.
                up = Vector3.Cross(flatForward.normalized, across.normalized);
                // Keeps the frame upright when the hands are crossed. For example, across (-1,0,0)
                // gives (0,-1,0), which is flipped to (0,1,0).
                if (up.y < 0f)
                {
                    up = -up;
                }
            }

            // The forward direction is kept exactly; up only sets the roll around it.
            rotation = Quaternion.LookRotation(flatForward.normalized, up);
        }
    }

    /// <summary>
    /// Re-poses a held Survey beacon after the game's own held-item update.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
    internal static class SurveyBeaconCarryPatch
    {
        /// <summary>
        /// Runs after LateUpdate, and at Priority.Last after other postfixes, so the beacon's pose
        /// is the one that remains.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GrabbableObject __instance)
        {
            // Only held objects that carry a SurveyDroneItem are re-posed; every other item is
            // left untouched.
            if (__instance.isHeld && __instance.TryGetComponent(out SurveyDroneItem beacon))
            {
                beacon.ApplyHeldPoseAfterVanilla(__instance);
            }
        }
    }
}
