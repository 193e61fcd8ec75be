/*
 * Reskins container and crate objects using an optional asset bundle that sits beside the plugin
 * assembly. The bundle is loaded on the first Apply call. ApplyContainer swaps the
 * shipping-container materials, uses a separate material for floor renderers, adds a floor-wear
 * overlay and puts two freight markings on the sidewall. ApplyCrate swaps the crate material and
 * adds one data marking to the crate body. Markings are placed from renderer bounds converted into
 * the root's local space. They are given fixed child names so later calls can detect them.
 */
using System;
using System.IO;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid
{
    // Optional visual layer. Surfaces keep their original materials
    // if the plugin folder omits the bundle.
    internal static class ShadowRaidSurfaceAssets
    {
        /// <summary>
        /// Looked up in the same directory as this assembly's file.
        /// </summary>
        internal const string BundleName = "zenririx-shadow-raid-surfaces.bundle";

        /// <summary>
        /// Set before any loading work, so a missing file or an exception is never retried. Later
        /// calls only report whether _bundle exists.
        /// </summary>
        private static bool _attempted;
        private static AssetBundle _bundle;
        private static Material _container;
        private static Material _floor;
        private static Material _crate;
        private static GameObject _containerLabel;
        private static GameObject _crateLabel;
        private static GameObject _floorWear;

        internal static bool BundleLoaded => _bundle != null;
        internal static bool LoadAttempted => _attempted;

        private static bool Load()
        {
            if (_attempted)
            {
                return _bundle != null;
            }
            _attempted = true;

            try
            {
                string directory = Path.GetDirectoryName(typeof(ShadowRaidSurfaceAssets).Assembly.Location);
                string path = Path.Combine(directory, BundleName);
                if (!File.Exists(path))
                {
                    return false;
                }
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    return false;
                }
                _container = _bundle.LoadAsset<Material>("ShadowRaidContainerWeathered");
                _floor = _bundle.LoadAsset<Material>("ShadowRaidContainerFloor");
                _crate = _bundle.LoadAsset<Material>("ShadowRaidCrateWeathered");
                _containerLabel = _bundle.LoadAsset<GameObject>("ShadowRaidFreightMarking");
                _crateLabel = _bundle.LoadAsset<GameObject>("ShadowRaidDataMarking");
                _floorWear = _bundle.LoadAsset<GameObject>("ShadowRaidFloorWear");
                // Only the three materials decide the warning. A missing marking or wear prefab is
                // not logged; its placement is simply skipped.
                if (_container == null || _floor == null || _crate == null)
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Surface bundle is incomplete; missing surfaces retain their original materials.");
                }
                else
                {
                    ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Loaded weathered container and crate surfaces.");
                }
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Surface bundle unavailable; retaining original materials: " + exception.Message);
            }
            // Returns true whenever the bundle itself opened, even if assets are missing. So each
            // Apply method checks the individual fields.
            return _bundle != null;
        }

        internal static void ApplyContainer(GameObject root)
        {
            if (root == null || !Load())
            {
                return;
            }

            Renderer sidewall = null;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The sharedMaterials getter returns an array copy, so edits only take effect when
                // it is assigned back below.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Case-insensitive substring match, so a suffixed name such as one ending in "
                    // (Instance)" still matches.
                    if (materials[i] == null || materials[i].name.IndexOf("HQ Shipping Container", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Any renderer whose name contains "Floor" gets the floor material. The wear
                    // overlay below additionally requires the name to start with "Floor".
                    Material replacement = renderer.name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0
                        ? _floor
                        : _container;
                    // If that material is absent from the bundle, the slot keeps its original
                    // material.
                    if (replacement == null)
                    {
                        continue;
                    }
                    materials[i] = replacement;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                    // Only a renderer named exactly "Sidewall" is used for markings. If several
                    // match, the last one wins.
                    if (renderer.name == "Sidewall")
                    {
                        sidewall = renderer;
                    }

                    if (_floorWear != null && renderer.name.StartsWith("Floor", StringComparison.OrdinalIgnoreCase))
                    {
                        string wearName = "FloorWear_" + renderer.name;
                        // Checking for the named direct child keeps repeated calls from stacking
                        // overlays.
                        if (root.transform.Find(wearName) == null)
                        {
                            Bounds floor = LocalBounds(root.transform, renderer);
                            // The overlay is centred on the floor and lifted 0.003 above its top,
                            // so the two surfaces do not share a plane.
                            GameObject wear = Place(root.transform, _floorWear, wearName, new Vector3(
                                floor.center.x,
                                floor.max.y + 0.003f,
                                floor.center.z), Quaternion.identity);
                            // For example, a floor measuring 6 by 5.12 in local x and z gets a
                            // scale of (2, 1, 2).
                            wear.transform.localScale = new Vector3(floor.size.x / 3f, 1f, floor.size.z / 2.56f);
                        }
                    }
                }
            }

            // On a second call the materials are already replaced, so nothing matches, sidewall
            // stays null and no markings are re-added. The name check guards the remaining cases.
            if (sidewall != null && _containerLabel != null && root.transform.Find("FreightMarkingLeft") == null)
            {
                Bounds bounds = LocalBounds(root.transform, sidewall);
                Place(root.transform, _containerLabel, "FreightMarkingLeft", new Vector3(
                    bounds.center.x,
                    bounds.center.y + 0.38f,
                    bounds.min.z - 0.007f), Quaternion.identity);
                // Mirrors the left marking onto the max-z face, turned 180 degrees about Y so it
                // faces outward. Both markings sit 0.38 above the sidewall centre and 0.007 off
                // the face.
                Place(root.transform, _containerLabel, "FreightMarkingRight", new Vector3(
                    bounds.center.x,
                    bounds.center.y + 0.38f,
                    bounds.max.z + 0.007f), Quaternion.Euler(0f, 180f, 0f));
            }
        }

        internal static void ApplyCrate(GameObject root)
        {
            // Unlike containers, crates need their replacement material present, or nothing is
            // done.
            if (root == null || !Load() || _crate == null)
            {
                return;
            }

            Renderer body = null;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Exact name match, unlike the container's substring test, so a suffixed
                    // material name is not replaced.
                    if (materials[i] != null && materials[i].name == "BlacksiteCrateMat")
                    {
                        materials[i] = _crate;
                        changed = true;
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                    if (renderer.name == "CrateBody")
                    {
                        body = renderer;
                    }
                }
            }

            if (body != null && _crateLabel != null && root.transform.Find("DataMarking") == null)
            {
                Bounds bounds = LocalBounds(root.transform, body);
                Place(root.transform, _crateLabel, "DataMarking", new Vector3(
                    bounds.center.x,
                    bounds.center.y,
                    bounds.min.z - 0.007f), Quaternion.identity);
            }
        }

        /// <summary>
        /// renderer.bounds is a world-space axis-aligned box. Transforming only its centre would
        /// lose the root's rotation and scale. Instead, all eight corners are transformed and
        /// enclosed, giving a root-space box that contains the whole renderer. Bits 0, 1 and 2 of i
        /// pick the sign on x, y and z; for example, i = 5 gives (+, -, +).
        /// </summary>
        private static Bounds LocalBounds(Transform root, Renderer renderer)
        {
            Bounds world = renderer.bounds;
            // Starts as a zero-size box at the transformed centre, which already lies inside the
            // corners' hull.
            Bounds result = new Bounds(root.InverseTransformPoint(world.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = world.center + Vector3.Scale(world.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f,
                    (i & 2) == 0 ? -1f : 1f,
                    (i & 4) == 0 ? -1f : 1f));
                result.Encapsulate(root.InverseTransformPoint(corner));
            }
            return result;
        }

        private static GameObject Place(Transform parent, GameObject prefab, string name, Vector3 position, Quaternion rotation)
        {
            // worldPositionStays false, so the local position and rotation set next are relative
            // to the parent.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = name;
            instance.transform.localPosition = position;
            instance.transform.localRotation = rotation;
            return instance;
        }
    }
}
