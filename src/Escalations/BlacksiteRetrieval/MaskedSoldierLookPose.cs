/*
 * Builds a copy of a soldier's skeleton under a Masked enemy, skins the soldier's meshes onto it,
 * and poses it every late update from the Masked's bones. TryCreate first validates the Masked
 * mesh and maps each soldier bone to a Masked bone by name. It then clones only the transforms the
 * kept renderers need, at their bind pose, calls BuildRenderers, BuildCopy, HideMaskedBody and
 * BuildMasks in that order, and runs a first Apply. Apply turns Masked bone rotations into
 * clone-local rotations root to leaf, carries the Masked hips' travel onto the topmost copied
 * bones, mirrors LOD0's layer and visibility, and pins the mask objects to the clone head.
 * Teardown restores the Masked and destroys the clone, and acts only on its first call.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Draws the soldier's skinned meshes on a clone of his skeleton that hangs under a Masked. Every mapped
    /// clone bone copies the matching Masked bone's rotation. The Masked's own body is hidden, and his mask
    /// objects are placed on the clone's head.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class MaskedSoldierLookPose : MonoBehaviour
    {
        /// <summary>
        /// Appended to the visual root's name to name the clone root object.
        /// </summary>
        internal const string CloneSuffix = "_MaskedLook";

        /// Slab thickness, in metres, measured back from the most forward head vertex when finding the face.
        private const float FaceSlabMetres = 0.03f;
        /// Summed head-bone weight a vertex must exceed to count as head.
        private const float HeadWeightFloor = 0.5f;

        /// <summary>
        /// The Masked enemy's transform. The clone root is parented to it and hip travel is
        /// measured in its frame. Apply does nothing once it is destroyed.
        /// </summary>
        private Transform _maskedRoot;
        /// <summary>
        /// Root of the cloned skeleton, standing in for the soldier's visual root. Apply expresses
        /// every copied rotation relative to it.
        /// </summary>
        private Transform _cloneRoot;

        /// The Masked skeleton bone the clone is driven by.
        private Transform _maskedHips;

        /// Clone head the mask objects follow.
        private Transform _cloneHead;

        // The driven bones, root→leaf.
        private Transform[] _src;
        /// <summary>
        /// Clone bones written each frame; _src[i] is the Masked bone that drives _dst[i], and
        /// every per-bone array shares this index and its root→leaf order.
        /// </summary>
        private Transform[] _dst;
        /// <summary>
        /// Per bone, the fixed rotation that turns a Masked bone's world rotation into the clone
        /// bone's rotation in the clone root's frame.
        /// </summary>
        private Quaternion[] _pre;

        /// <summary>Bind rotation of each bone's parent relative to its nearest copied ancestor, or to the
        /// visual root when it has none.</summary>
        private Quaternion[] _parentOffset;

        /// <summary>
        /// Scratch for the current frame: each bone's rotation in the clone root's frame, read back
        /// by its descendants through _ancestor.
        /// </summary>
        private Quaternion[] _now;
        /// <summary>
        /// Index of the nearest copied ancestor, or -1; it is always smaller than the bone's own
        /// index because ancestors sort before their descendants by depth.
        /// </summary>
        private int[] _ancestor;
        /// <summary>
        /// Indices of the bones with no copied ancestor, whose positions are also driven.
        /// </summary>
        private int[] _hipsSlots;
        /// <summary>
        /// Bind position of each of those bones in the visual root's frame.
        /// </summary>
        private Vector3[] _hipsBind;
        /// <summary>
        /// Inverse of each such bone's parent pose in the visual root's frame, taking a
        /// visual-frame point into the parent's local space.
        /// </summary>
        private Matrix4x4[] _hipsParentInverse;
        /// <summary>
        /// Bind position of the Masked root bone in the Masked transform's local frame; hip travel
        /// is measured from it.
        /// </summary>
        private Vector3 _maskedHipsBind;
        /// <summary>
        /// Clone-to-Masked hip height ratio applied to the travel; 1 when either height is 0.05 m
        /// or less.
        /// </summary>
        private float _hipsScale;
        /// <summary>
        /// Takes a direction from the soldier's local frame into the clone root's frame.
        /// </summary>
        private Matrix4x4 _rootToClone;

        /// <summary>
        /// The Masked LOD0 renderer whose layer and enabled state the clone renderers copy.
        /// </summary>
        private SkinnedMeshRenderer _lod0;
        private GameObject _lod0Object;
        /// <summary>
        /// Last layer copied; -1 matches no real layer, so the first Apply always syncs.
        /// </summary>
        private int _layer = -1;
        /// <summary>
        /// Clone renderers, paired by index with their GameObjects in _rendererObjects.
        /// </summary>
        private SkinnedMeshRenderer[] _renderers;
        private GameObject[] _rendererObjects;
        /// <summary>
        /// Last enabled state copied from LOD0.
        /// </summary>
        private bool _shown;

        /// <summary>
        /// Masked renderers forced off while the clone shows, with their earlier forceRenderingOff
        /// values kept in _hiddenWas for Teardown.
        /// </summary>
        private Renderer[] _hidden;
        private bool[] _hiddenWas;

        /// <summary>
        /// Topmost mask-related objects under the Masked head. They stay parented there, and only
        /// their world position is set each frame.
        /// </summary>
        private Transform[] _masks;
        /// <summary>
        /// Each mask's point in the clone head's local space.
        /// </summary>
        private Vector3[] _maskPoint;
        /// <summary>
        /// Original local position, scale and rotation of each mask, restored by Teardown.
        /// </summary>
        private Vector3[] _maskPosition;
        private Vector3[] _maskScale;
        private Quaternion[] _maskRotation;

        /// <summary>
        /// Set by the first Teardown; makes Apply and later Teardown calls return at once.
        /// </summary>
        private bool _tornDown;

        internal BlacksiteSoldierAI Soldier { get; private set; }
        internal int CopiedBones => _dst.Length;
        internal int MaskCount => _masks.Length;
        /// <summary>
        /// Text telling how the masks were placed, with the face shift or the scale factor.
        /// </summary>
        internal string MaskRule { get; private set; }

        // Runs late in the frame so the Masked's bones are already posed.
        private void LateUpdate() => Apply();

        /// <summary>
        /// Called once from TryCreate, then every LateUpdate. Bones are visited root→leaf, so a
        /// copied ancestor's _now already holds this frame's value when a child reads it. The
        /// parent's rotation in the clone root frame is that ancestor's rotation times a fixed bind
        /// offset, so bones in between are treated as being at bind. The local rotation is then
        /// parent⁻¹·now.
        /// </summary>
        internal void Apply()
        {
            if (_tornDown || _maskedRoot == null)
            {
                return;
            }
            Quaternion invClone = Quaternion.Inverse(_cloneRoot.rotation);
            for (int i = 0; i < _dst.Length; i++)
            {
                // With the Masked bone at its bind pose this equals the soldier bone's bind
                // rotation in the visual root's frame, because _pre cancels both the Masked bind
                // rotation and the clone root's rotation under the Masked.
                Quaternion now = invClone * _src[i].rotation * _pre[i];
                _now[i] = now;
                int a = _ancestor[i];
                // Without a copied ancestor, the stored offset is already the parent's bind
                // rotation in the clone root's frame.
                Quaternion parent = a >= 0 ? _now[a] * _parentOffset[i] : _parentOffset[i];
                _dst[i].localRotation = Quaternion.Inverse(parent) * now;
            }
            // Bones with no copied ancestor also follow the Masked hips' travel from their bind position,
            // scaled by the ratio of the two hip heights.
            Vector3 move = _rootToClone.MultiplyVector(
                (_maskedRoot.InverseTransformPoint(_maskedHips.position) - _maskedHipsBind) * _hipsScale);
            // Example: the Masked hips drop 0.10 m from bind and _hipsScale is 0.9, so each listed
            // bone sits 0.09 m below its bind position, converted into its parent's local space.
            for (int i = 0; i < _hipsSlots.Length; i++)
            {
                _dst[_hipsSlots[i]].localPosition = _hipsParentInverse[i].MultiplyPoint3x4(_hipsBind[i] + move);
            }
            if (_lod0 != null)
            {
                int layer = _lod0Object.layer;
                bool shown = _lod0.enabled;
                // Only a change in LOD0's layer or enabled flag is pushed to the clone renderers,
                // so they follow LOD0's layer and visibility.
                if (layer != _layer || shown != _shown)
                {
                    _layer = layer;
                    _shown = shown;
                    for (int i = 0; i < _renderers.Length; i++)
                    {
                        _rendererObjects[i].layer = layer;
                        _renderers[i].enabled = shown;
                    }
                }
            }
            for (int i = 0; i < _masks.Length; i++)
            {
                // Destroyed masks are skipped. Only position is set; rotation still comes from the
                // mask's parent on the Masked head.
                if (_masks[i] != null)
                {
                    _masks[i].position = _cloneHead.TransformPoint(_maskPoint[i]);
                }
            }
        }

        /// <summary>
        /// Undoes what TryCreate changed on the Masked. It restores each hidden renderer's
        /// forceRenderingOff and each mask's local pose, then destroys the clone root, which
        /// carries this component. Destroyed entries are skipped.
        /// </summary>
        internal void Teardown()
        {
            if (_tornDown)
            {
                return;
            }
            _tornDown = true;
            for (int i = 0; i < _hidden.Length; i++)
            {
                if (_hidden[i] != null)
                {
                    _hidden[i].forceRenderingOff = _hiddenWas[i];
                }
            }
            for (int i = 0; i < _masks.Length; i++)
            {
                if (_masks[i] == null)
                {
                    continue;
                }
                _masks[i].localPosition = _maskPosition[i];
                _masks[i].localRotation = _maskRotation[i];
                _masks[i].localScale = _maskScale[i];
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Builds the look pose, or returns null with a reason. Every refusal happens before the
        /// clone root is created, so a failed call adds nothing to the scene.
        /// </summary>
        internal static MaskedSoldierLookPose TryCreate(BlacksiteSoldierAI soldier, Transform visualRoot, Transform weaponRoot,
            MaskedPlayerEnemy masked, out string reason)
        {
            reason = null;
            if (masked == null)
            {
                reason = "the Masked is gone";
                return null;
            }

            // bones[] and the bindposes give the pose the Masked mesh was skinned in.
            SkinnedMeshRenderer maskedR = masked.rendererLOD0;
            Mesh maskedMesh = maskedR != null ? maskedR.sharedMesh : null;
            Transform[] maskedBones = maskedR != null ? maskedR.bones : null;
            Matrix4x4[] bindposes = maskedMesh != null ? maskedMesh.bindposes : null;
            // bindposes is only read once maskedMesh is known to be non-null; its count must match
            // the bones so indices line up.
            if (maskedMesh == null || maskedBones == null || maskedBones.Length == 0 || bindposes.Length != maskedBones.Length)
            {
                reason = "the Masked LOD0 renderer has no bindposes for its bones";
                return null;
            }
            if (!TryMaskedBindFrame(masked, maskedMesh, bindposes, out Matrix4x4 maskedFrame, out int maskedRootIndex)
                || maskedBones[maskedRootIndex] == null)
            {
                reason = "the Masked root bone is missing";
                return null;
            }

            // Maps Masked bone names, with '.' replaced by '_', to their index; the first bone
            // with a given key wins. Soldier names are looked up unchanged, so a Masked
            // 'spine.001' matches a soldier 'spine_001'.
            var maskedIndex = new Dictionary<string, int>(maskedBones.Length, StringComparer.Ordinal);
            for (int i = 0; i < maskedBones.Length; i++)
            {
                if (maskedBones[i] != null)
                {
                    string key = maskedBones[i].name.Replace('.', '_');
                    if (!maskedIndex.ContainsKey(key))
                    {
                        maskedIndex.Add(key, i);
                    }
                }
            }

            // The head is the first Masked bone found above any mask object.
            int maskedHeadIndex = HeadIndex(masked, maskedBones);
            if (maskedHeadIndex < 0)
            {
                reason = "the Masked mask hangs from no metarig bone";
                return null;
            }

            // Map every skinned renderer under the visual root except the weapon's. The first refusal is
            // kept as the reason when none can be mapped.
            var kept = new List<Source>();
            string refused = null;
            var meshRenderers = visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int ri = 0; ri < meshRenderers.Length; ri++)
            {
                SkinnedMeshRenderer r = meshRenderers[ri];
                // Renderers under the weapon root are not copied.
                if (r == null || (weaponRoot != null && r.transform.IsChildOf(weaponRoot)))
                {
                    continue;
                }
                if (TryMapSource(r, visualRoot, maskedIndex, out Source source, out string why))
                {
                    kept.Add(source);
                }
                else if (refused == null)
                {
                    refused = why;
                }
            }
            if (kept.Count == 0)
            {
                reason = refused ?? "the soldier has no skinned renderer";
                return null;
            }

            // Soldier bone bind poses in the visual root's frame.
            var keptBind = new Dictionary<Transform, Matrix4x4>();
            Transform cloneHead = null;
            Source headSource = null;
            int headSlot = -1;
            for (int ki = 0; ki < kept.Count; ki++)
            {
                Source source = kept[ki];
                // Renderer-in-visual times the inverse bindpose gives each bone's bind pose in the
                // visual root's frame. When several renderers share a bone, the first renderer's
                // bind is kept.
                Matrix4x4 rendererInVisual = visualRoot.worldToLocalMatrix * source.Renderer.transform.localToWorldMatrix;
                for (int i = 0; i < source.Bones.Length; i++)
                {
                    Transform bone = source.Bones[i];
                    if (bone == null)
                    {
                        continue;
                    }
                    if (!keptBind.ContainsKey(bone))
                    {
                        keptBind.Add(bone, rendererInVisual * source.Bind[i].inverse);
                    }
                    // The first soldier bone that maps to the Masked head becomes the clone head,
                    // remembered with its renderer and slot for finding the face.
                    if (cloneHead == null && source.Map[i] == maskedHeadIndex)
                    {
                        cloneHead = bone;
                        headSource = source;
                        headSlot = i;
                    }
                }
            }
            if (cloneHead == null)
            {
                reason = "no soldier bone maps the Masked head";
                return null;
            }

            // The visual root relative to the soldier; the clone root takes this pose under the Masked.
            Matrix4x4 visualLocal = soldier.transform.worldToLocalMatrix * visualRoot.localToWorldMatrix;

            // Every created object takes the Masked LOD0's layer.
            int maskedLayer = maskedR.gameObject.layer;
            GameObject root = new GameObject(visualRoot.name + CloneSuffix) { layer = maskedLayer };
            Transform cloneRoot = root.transform;
            // Parented without keeping its world pose, then given visualLocal, so the clone sits
            // under the Masked as the visual root sits under the soldier.
            cloneRoot.SetParent(masked.transform, false);
            Decompose(visualLocal, out Vector3 cloneLocalPosition, out Quaternion cloneLocalRotation, out Vector3 cloneLocalScale);
            cloneRoot.localPosition = cloneLocalPosition;
            cloneRoot.localRotation = cloneLocalRotation;
            cloneRoot.localScale = cloneLocalScale;

            // Collects each kept renderer's object, root bone and bones, plus their ancestors
            // below the visual root; only these are cloned.
            var needed = new HashSet<Transform>();
            for (int ki = 0; ki < kept.Count; ki++)
            {
                Source source = kept[ki];
                Need(source.Renderer.transform, visualRoot, needed);
                if (source.Renderer.rootBone != null)
                {
                    Need(source.Renderer.rootBone, visualRoot, needed);
                }
                for (int i = 0; i < source.Bones.Length; i++)
                {
                    if (source.Bones[i] != null)
                    {
                        Need(source.Bones[i], visualRoot, needed);
                    }
                }
            }

            // Maps each original transform to its clone; seeded with the visual root.
            var clones = new Dictionary<Transform, Transform> { { visualRoot, cloneRoot } };
            CloneBranch(visualRoot, cloneRoot, visualRoot, needed, keptBind, clones, maskedLayer);

            var lookPose = root.AddComponent<MaskedSoldierLookPose>();
            lookPose.Soldier = soldier;
            lookPose._maskedRoot = masked.transform;
            lookPose._cloneRoot = cloneRoot;
            lookPose._lod0 = maskedR;
            lookPose._lod0Object = maskedR.gameObject;
            // Order matters: BuildRenderers and BuildCopy need the finished clone map, and the
            // final Apply poses the clone at once instead of waiting for the next LateUpdate.
            lookPose.BuildRenderers(kept, clones, maskedR);
            lookPose.BuildCopy(kept, keptBind, clones, visualRoot, visualLocal, maskedBones, bindposes, maskedFrame, maskedRootIndex);
            lookPose.HideMaskedBody(masked, maskedBones[maskedRootIndex]);
            // maskedFrame times the head's inverse bindpose is the Masked head's bind pose in the
            // Masked's local frame; visualLocal times keptBind is the soldier head's bind pose in
            // the soldier's frame.
            lookPose.BuildMasks(masked, maskedBones[maskedHeadIndex], maskedFrame * bindposes[maskedHeadIndex].inverse,
                maskedMesh, maskedFrame, maskedHeadIndex, clones[cloneHead], visualLocal * keptBind[cloneHead],
                headSource, headSlot, soldier.transform);
            lookPose.Apply();
            return lookPose;
        }

        /// Masked bind frame, taken from the enemy prefab's renderer when it shares the mesh, otherwise from
        /// this instance's renderer.
        private static bool TryMaskedBindFrame(MaskedPlayerEnemy masked, Mesh mesh, Matrix4x4[] bindposes,
            out Matrix4x4 frame, out int rootIndex)
        {
            frame = Matrix4x4.identity;
            rootIndex = 0;
            MaskedPlayerEnemy source = masked;
            GameObject prefab = masked.enemyType != null ? masked.enemyType.enemyPrefab : null;
            MaskedPlayerEnemy sourcePrefab = prefab != null ? prefab.GetComponent<MaskedPlayerEnemy>() : null;
            if (sourcePrefab != null && sourcePrefab.rendererLOD0 != null && sourcePrefab.rendererLOD0.sharedMesh == mesh)
            {
                source = sourcePrefab;
            }
            // Bones come from whichever renderer was chosen, so with the prefab they are the
            // prefab's transforms.
            Transform[] bones = source.rendererLOD0.bones;
            if (bones.Length != bindposes.Length)
            {
                return false;
            }
            Transform root = source.rendererLOD0.rootBone;
            // A missing root bone, or one not in the bones list, falls back to index 0.
            rootIndex = root != null ? Array.IndexOf(bones, root) : -1;
            if (rootIndex < 0)
            {
                rootIndex = 0;
            }
            if (bones[rootIndex] == null)
            {
                return false;
            }
            // Mesh space into the source's local space: the bindpose takes mesh space into the
            // root bone's space, and the root bone's current pose then takes that into the
            // source's local frame.
            frame = source.transform.worldToLocalMatrix * bones[rootIndex].localToWorldMatrix * bindposes[rootIndex];
            return true;
        }

        /// <summary>
        /// Walks up from each mask object's parent and returns the first Masked bone it meets.
        /// Masks are tried in array order, and -1 means no mask hangs from a listed bone.
        /// </summary>
        private static int HeadIndex(MaskedPlayerEnemy masked, Transform[] bones)
        {
            if (masked.maskTypes == null)
            {
                return -1;
            }
            for (int m = 0; m < masked.maskTypes.Length; m++)
            {
                GameObject mask = masked.maskTypes[m];
                if (mask == null)
                {
                    continue;
                }
                for (Transform t = mask.transform.parent; t != null; t = t.parent)
                {
                    int i = Array.IndexOf(bones, t);
                    if (i >= 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Fills a Source whose Map gives, per soldier bone, the Masked bone index or -1. A bone
        /// that is null, is the visual root, lies outside it, or has no name match stays at -1 when
        /// it carries no weight, and refuses the whole renderer when it does.
        /// </summary>
        private static bool TryMapSource(SkinnedMeshRenderer renderer, Transform visualRoot,
            Dictionary<string, int> maskedIndex, out Source source, out string why)
        {
            source = null;
            why = null;
            Mesh soldierMesh = renderer.sharedMesh;
            Transform[] soldierBones = renderer.bones;
            if (soldierMesh == null || soldierBones == null || soldierBones.Length == 0)
            {
                why = $"soldier renderer '{renderer.name}' has no skinned mesh";
                return false;
            }
            Matrix4x4[] soldierBind = soldierMesh.bindposes;
            if (soldierBind.Length != soldierBones.Length)
            {
                why = $"soldier renderer '{renderer.name}' has {soldierBind.Length} bindposes for {soldierBones.Length} bones";
                return false;
            }

            bool[] weighted = WeightedBones(soldierMesh, soldierBones);
            var map = new int[soldierBones.Length];
            for (int b = 0; b < soldierBones.Length; b++)
            {
                map[b] = -1;
                Transform bone = soldierBones[b];
                if (bone == null || bone == visualRoot || !bone.IsChildOf(visualRoot))
                {
                    // Only a bone that actually weights the mesh must be under the visual root.
                    if (weighted[b])
                    {
                        why = $"soldier renderer '{renderer.name}' bone {b} is not under its visual root";
                        return false;
                    }
                    continue;
                }
                if (maskedIndex.TryGetValue(bone.name, out int slot))
                {
                    map[b] = slot;
                    continue;
                }
                if (weighted[b])
                {
                    why = $"soldier bone '{bone.name}' has no Masked metarig counterpart";
                    return false;
                }
            }

            source = new Source
            {
                Renderer = renderer,
                Bones = soldierBones,
                Bind = soldierBind,
                Map = map,
            };
            return true;
        }

        /// Which bones actually carry weight. When the mesh is not readable or has no weights, every bone
        /// but the "_end" leaves counts as weighted.
        private static bool[] WeightedBones(Mesh mesh, Transform[] bones)
        {
            var weighted = new bool[bones.Length];
            if (mesh.isReadable)
            {
                NativeArray<BoneWeight1> weights = mesh.GetAllBoneWeights();
                if (weights.Length > 0)
                {
                    for (int i = 0; i < weights.Length; i++)
                    {
                        BoneWeight1 w = weights[i];
                        // Zero weights and out-of-range bone indices are ignored.
                        if (w.weight > 0f && w.boneIndex >= 0 && w.boneIndex < weighted.Length)
                        {
                            weighted[w.boneIndex] = true;
                        }
                    }
                    return weighted;
                }
            }
            for (int i = 0; i < weighted.Length; i++)
            {
                // Null bones count as weighted, so under this fallback a null bone makes
                // TryMapSource refuse the renderer.
                weighted[i] = bones[i] == null || !bones[i].name.EndsWith("_end", StringComparison.Ordinal);
            }
            return weighted;
        }

        /// <summary>
        /// Adds t and its ancestors up to, but not including, the visual root; passing the visual
        /// root itself adds nothing.
        /// </summary>
        private static void Need(Transform t, Transform visualRoot, HashSet<Transform> needed)
        {
            for (; t != null && t != visualRoot; t = t.parent)
            {
                if (!needed.Add(t))
                {
                    return; // the rest of the chain is already there
                }
            }
        }

        /// <summary>Recreates every needed transform under the clone, skin bones at their bind pose. Unneeded
        /// children are skipped.</summary>
        private static void CloneBranch(Transform source, Transform clone, Transform visualRoot, HashSet<Transform> needed,
            Dictionary<Transform, Matrix4x4> bind, Dictionary<Transform, Transform> clones, int layer)
        {
            // Recurses depth-first, adding each clone to the map as it is created so later steps
            // can find it by its original.
            for (int c = 0; c < source.childCount; c++)
            {
                Transform child = source.GetChild(c);
                if (!needed.Contains(child))
                {
                    continue;
                }
                Transform copy = new GameObject(child.name) { layer = layer }.transform;
                copy.SetParent(clone, false);
                if (bind.TryGetValue(child, out Matrix4x4 bindRelative))
                {
                    // The parent's pose in the visual frame, inverted, times the child's bind pose
                    // gives the child's bind pose relative to its parent, so cloned skin bones
                    // rebuild the bind pose under the clone root.
                    Decompose(InVisual(source, visualRoot, bind).inverse * bindRelative, out Vector3 p, out Quaternion q, out Vector3 s);
                    copy.localPosition = p;
                    copy.localRotation = q;
                    copy.localScale = s;
                }
                else
                {
                    // Not a skin bone: keep its current local pose.
                    copy.localPosition = child.localPosition;
                    copy.localRotation = child.localRotation;
                    copy.localScale = child.localScale;
                }
                clones.Add(child, copy);
                CloneBranch(child, copy, visualRoot, needed, bind, clones, layer);
            }
        }

        /// <summary>A transform in the visual root's frame: its bind pose for a skin bone, its current pose
        /// otherwise.</summary>
        private static Matrix4x4 InVisual(Transform t, Transform visualRoot, Dictionary<Transform, Matrix4x4> bind)
        {
            if (t == visualRoot)
            {
                return Matrix4x4.identity;
            }
            return bind.TryGetValue(t, out Matrix4x4 m) ? m : visualRoot.worldToLocalMatrix * t.localToWorldMatrix;
        }

        /// <summary>
        /// Adds a SkinnedMeshRenderer to each renderer's clone object, pointing at the cloned
        /// bones; bones with no clone become null slots. Mesh, materials, bounds and probe settings
        /// come from the soldier's renderer, and shadow settings and enabled state from the Masked
        /// LOD0. Blend-shape weights are copied once.
        /// </summary>
        private void BuildRenderers(List<Source> kept, Dictionary<Transform, Transform> clones, SkinnedMeshRenderer lod0)
        {
            _renderers = new SkinnedMeshRenderer[kept.Count];
            _rendererObjects = new GameObject[kept.Count];
            for (int ki = 0; ki < kept.Count; ki++)
            {
                Source source = kept[ki];
                SkinnedMeshRenderer r = source.Renderer;
                var bones = new Transform[source.Bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i] = source.Bones[i] != null && clones.TryGetValue(source.Bones[i], out Transform b) ? b : null;
                }
                // Need collected the renderer's own transform, so its clone exists; a renderer on
                // the visual root itself maps to the clone root.
                GameObject go = clones[r.transform].gameObject;
                SkinnedMeshRenderer clone = go.AddComponent<SkinnedMeshRenderer>();
                clone.sharedMesh = r.sharedMesh;
                clone.bones = bones;
                clone.rootBone = r.rootBone != null && clones.TryGetValue(r.rootBone, out Transform rb) ? rb : null;
                clone.sharedMaterials = r.sharedMaterials;
                clone.localBounds = r.localBounds;
                clone.updateWhenOffscreen = r.updateWhenOffscreen;
                clone.quality = r.quality;
                clone.skinnedMotionVectors = r.skinnedMotionVectors;
                clone.motionVectorGenerationMode = r.motionVectorGenerationMode;
                clone.lightProbeUsage = r.lightProbeUsage;
                clone.reflectionProbeUsage = r.reflectionProbeUsage;
                clone.renderingLayerMask = r.renderingLayerMask;
                clone.shadowCastingMode = lod0.shadowCastingMode;
                clone.receiveShadows = lod0.receiveShadows;
                for (int s = 0; s < r.sharedMesh.blendShapeCount; s++)
                {
                    clone.SetBlendShapeWeight(s, r.GetBlendShapeWeight(s));
                }
                clone.enabled = lod0.enabled;
                _renderers[ki] = clone;
                _rendererObjects[ki] = go;
            }
        }

        /// <summary>
        /// Lists each mapped soldier bone once, with the first renderer's mapping winning. It sorts
        /// them by depth below the visual root and fills the per-bone arrays and hip data that
        /// Apply reads.
        /// </summary>
        private void BuildCopy(List<Source> kept, Dictionary<Transform, Matrix4x4> bind, Dictionary<Transform, Transform> clones,
            Transform visualRoot, Matrix4x4 visualLocal, Transform[] maskedBones, Matrix4x4[] maskedBind,
            Matrix4x4 maskedFrame, int maskedRootIndex)
        {
            var uniqueBones = new List<Transform>();
            var targetSlot = new List<int>();
            for (int ki = 0; ki < kept.Count; ki++)
            {
                Source source = kept[ki];
                for (int i = 0; i < source.Bones.Length; i++)
                {
                    if (source.Map[i] >= 0 && !uniqueBones.Contains(source.Bones[i]))
                    {
                        uniqueBones.Add(source.Bones[i]);
                        targetSlot.Add(source.Map[i]);
                    }
                }
            }

            int n = uniqueBones.Count;
            var depth = new int[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                // Depth counts steps up to the visual root; TryMapSource only maps bones under it,
                // so the walk ends there.
                for (Transform t = uniqueBones[i]; t != visualRoot; t = t.parent)
                {
                    depth[i]++;
                }
            }
            Array.Sort(depth, order); // root→leaf, so ancestors are placed before their children

            // The visual root's rotation in the soldier's frame, which is also the clone root's
            // rotation under the Masked.
            Quaternion frameRotation = Rotation(visualLocal);
            _src = new Transform[n];
            _dst = new Transform[n];
            _pre = new Quaternion[n];
            _parentOffset = new Quaternion[n];
            _now = new Quaternion[n];
            _ancestor = new int[n];
            var indexOf = new Dictionary<Transform, int>(n);
            int hipsSlotCount = 0;
            for (int i = 0; i < n; i++)
            {
                Transform soldierBone = uniqueBones[order[i]];
                int slot = targetSlot[order[i]];
                indexOf.Add(soldierBone, i);
                _src[i] = maskedBones[slot];
                _dst[i] = clones[soldierBone];
                // Masked bone → visual root frame → clone frame → clone bone.
                _pre[i] = Quaternion.Inverse(Rotation(maskedFrame * maskedBind[slot].inverse))
                    * frameRotation * Rotation(bind[soldierBone]);
                _ancestor[i] = -1;
                Transform ancestorBone = null;
                // Only earlier, shallower bones are in indexOf yet, so the first one met walking
                // up is the nearest copied ancestor.
                for (Transform t = soldierBone.parent; t != null && t != visualRoot; t = t.parent)
                {
                    if (indexOf.TryGetValue(t, out int a))
                    {
                        _ancestor[i] = a;
                        ancestorBone = t;
                        break;
                    }
                }
                // Without a copied ancestor the parent's rotation is taken in the visual root's frame.
                Quaternion parent = Rotation(InVisual(soldierBone.parent, visualRoot, bind));
                // With an ancestor, the offset is the parent's bind rotation relative to that
                // ancestor's bind rotation, both in the visual frame. Apply multiplies it by the
                // ancestor's live rotation.
                _parentOffset[i] = ancestorBone != null
                    ? Quaternion.Inverse(Rotation(bind[ancestorBone])) * parent
                    : parent;
                if (ancestorBone == null)
                {
                    hipsSlotCount++;
                }
            }

            _hipsSlots = new int[hipsSlotCount];
            _hipsBind = new Vector3[hipsSlotCount];
            _hipsParentInverse = new Matrix4x4[hipsSlotCount];
            _maskedHips = maskedBones[maskedRootIndex];
            // Column 3 of the Masked root bone's bind pose in the Masked frame is its bind
            // position.
            _maskedHipsBind = ((Vector3)(maskedFrame * maskedBind[maskedRootIndex].inverse).GetColumn(3));
            _rootToClone = visualLocal.inverse;
            float cloneHipsHeight = 0f;
            for (int i = 0, h = 0; i < n; i++)
            {
                if (_ancestor[i] >= 0)
                {
                    continue;
                }
                Transform soldierBone = uniqueBones[order[i]];
                _hipsSlots[h] = i;
                _hipsBind[h] = (Vector3)bind[soldierBone].GetColumn(3);
                _hipsParentInverse[h] = InVisual(soldierBone.parent, visualRoot, bind).inverse;
                // The first ancestor-less bone in depth order gives the clone hip height, measured
                // in the soldier's frame.
                if (h == 0)
                {
                    cloneHipsHeight = visualLocal.MultiplyPoint3x4(_hipsBind[h]).y;
                }
                h++;
            }
            // Example: clone hips at 0.90 m and Masked hips at 1.00 m give 0.9. A height of 0.05 m
            // or less on either side leaves the scale at 1.
            _hipsScale = cloneHipsHeight > 0.05f && _maskedHipsBind.y > 0.05f ? cloneHipsHeight / _maskedHipsBind.y : 1f;
        }

        /// <summary>
        /// Collects LOD0 to LOD2 and every mesh or skinned renderer under the Masked root bone,
        /// except those under a mask object, with no duplicates. It records each one's
        /// forceRenderingOff, then forces it off.
        /// </summary>
        private void HideMaskedBody(MaskedPlayerEnemy masked, Transform maskedRootBone)
        {
            var targets = new List<Renderer>();
            SkinnedMeshRenderer[] lods = { masked.rendererLOD0, masked.rendererLOD1, masked.rendererLOD2 };
            for (int i = 0; i < lods.Length; i++)
            {
                if (lods[i] != null && !targets.Contains(lods[i]))
                {
                    targets.Add(lods[i]);
                }
            }
            Renderer[] rigged = maskedRootBone.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rigged.Length; i++)
            {
                if ((rigged[i] is MeshRenderer || rigged[i] is SkinnedMeshRenderer)
                    && !targets.Contains(rigged[i])
                    && !UnderMask(masked, rigged[i].transform))
                {
                    targets.Add(rigged[i]);
                }
            }
            _hidden = targets.ToArray();
            _hiddenWas = new bool[_hidden.Length];
            for (int i = 0; i < _hidden.Length; i++)
            {
                _hiddenWas[i] = _hidden[i].forceRenderingOff;
                _hidden[i].forceRenderingOff = true;
            }
        }

        /// <summary>
        /// True when t is a mask object itself or lies below one.
        /// </summary>
        private static bool UnderMask(MaskedPlayerEnemy masked, Transform t)
        {
            if (masked.maskTypes != null)
            {
                for (int i = 0; i < masked.maskTypes.Length; i++)
                {
                    if (masked.maskTypes[i] != null && t.IsChildOf(masked.maskTypes[i].transform))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses which mask-related objects to move and where each one sits relative to the clone
        /// head. It saves their local poses for Teardown and sets MaskRule.
        /// </summary>
        private void BuildMasks(MaskedPlayerEnemy masked, Transform maskedHead, Matrix4x4 maskedHeadBind,
            Mesh maskedMesh, Matrix4x4 maskedFrame, int maskedHeadIndex, Transform cloneHead, Matrix4x4 soldierHeadBind,
            Source headSource, int headSlot, Transform soldierRoot)
        {
            _cloneHead = cloneHead;
            var all = new List<Transform>();
            if (masked.maskTypes != null)
            {
                for (int i = 0; i < masked.maskTypes.Length; i++)
                {
                    if (masked.maskTypes[i] != null)
                    {
                        all.Add(masked.maskTypes[i].transform);
                    }
                }
            }
            if (masked.maskFloodParticle != null)
            {
                all.Add(masked.maskFloodParticle.transform);
            }
            if (masked.maskEyesGlow != null)
            {
                for (int i = 0; i < masked.maskEyesGlow.Length; i++)
                {
                    if (masked.maskEyesGlow[i] != null)
                    {
                        all.Add(masked.maskEyesGlow[i].transform);
                    }
                }
            }
            if (masked.maskEyesGlowLight != null)
            {
                all.Add(masked.maskEyesGlowLight.transform);
            }

            // Keep only the topmost of these objects under the Masked head; nested ones move with them.
            var roots = new List<Transform>();
            for (int i = 0; i < all.Count; i++)
            {
                Transform t = all[i];
                // Skips the head itself, objects not under the head, and objects already kept.
                if (t == maskedHead || !t.IsChildOf(maskedHead) || roots.Contains(t))
                {
                    continue;
                }
                bool nested = false;
                for (int j = 0; j < all.Count; j++)
                {
                    Transform u = all[j];
                    // t is dropped when another listed object under the head is its ancestor.
                    if (u != t && u != maskedHead && u.IsChildOf(maskedHead) && t.IsChildOf(u))
                    {
                        nested = true;
                        break;
                    }
                }
                if (!nested)
                {
                    roots.Add(t);
                }
            }

            // When both faces are found, each object is placed at its Masked head-bind position shifted by
            // the offset between the two faces. Otherwise it keeps its head-local point and is scaled by the
            // ratio of the two head scales.
            Matrix4x4 soldierHeadInVisual = soldierRoot.worldToLocalMatrix
                * headSource.Renderer.transform.localToWorldMatrix;
            // The non-short-circuit & runs both searches, so both face points are assigned before
            // shift uses them.
            bool anchored = TryFacePoint(maskedMesh, maskedHeadIndex, maskedFrame, out Vector3 maskedFace)
                & TryFacePoint(headSource.Renderer.sharedMesh, headSlot, soldierHeadInVisual, out Vector3 soldierFace);
            Vector3 shift = soldierFace - maskedFace;
            // Example: a soldier head bind scale of 1.0 against a Masked one of 0.5 gives x2.0;
            // the Max keeps a zero Masked scale from dividing by zero.
            float scaleCorrection = Scale(soldierHeadBind) / Mathf.Max(1e-6f, Scale(maskedHeadBind));
            MaskRule = anchored
                ? $"face-anchored on his head (shift {shift.x:0.000},{shift.y:0.000},{shift.z:0.000} m)"
                : $"re-parented on his head (scale x{scaleCorrection:0.000})";

            _masks = roots.ToArray();
            _maskPoint = new Vector3[_masks.Length];
            _maskPosition = new Vector3[_masks.Length];
            _maskRotation = new Quaternion[_masks.Length];
            _maskScale = new Vector3[_masks.Length];
            Matrix4x4 soldierHeadBindInv = soldierHeadBind.inverse;
            for (int i = 0; i < _masks.Length; i++)
            {
                Transform mask = _masks[i];
                _maskPosition[i] = mask.localPosition;
                _maskRotation[i] = mask.localRotation;
                _maskScale[i] = mask.localScale;
                // The mask's current position in the Masked head's local space.
                Vector3 local = maskedHead.InverseTransformPoint(mask.position);
                if (anchored)
                {
                    // The head-local point goes to the Masked head bind in the Masked frame, is
                    // moved by the face offset, and is brought back through the inverse soldier
                    // head bind into the clone head's local space.
                    _maskPoint[i] = soldierHeadBindInv.MultiplyPoint3x4(maskedHeadBind.MultiplyPoint3x4(local) + shift);
                }
                else
                {
                    _maskPoint[i] = local;
                    // Here the point is reused unchanged and only the scale is corrected; Teardown
                    // restores the scale.
                    mask.localScale = _maskScale[i] * scaleCorrection;
                }
            }
        }

        /// <summary>
        /// Buffer filled by GetVertices and shared by every TryFacePoint call; it is emptied in
        /// finally so each call starts from an empty list.
        /// </summary>
        private static readonly List<Vector3> Vertices = new List<Vector3>();

        /// <summary>
        /// The centroid, in <paramref name="meshToRoot"/>'s space, of the vertices weighted onto
        /// <paramref name="headIndex"/> that lie within the face slab behind the most forward such vertex.
        /// Returns false when the mesh is missing, not readable or has no usable weights.
        /// </summary>
        private static bool TryFacePoint(Mesh mesh, int headIndex, Matrix4x4 meshToRoot, out Vector3 face)
        {
            face = Vector3.zero;
            if (mesh == null || !mesh.isReadable || headIndex < 0)
            {
                return false;
            }
            NativeArray<byte> perVertex = mesh.GetBonesPerVertex();
            NativeArray<BoneWeight1> all = mesh.GetAllBoneWeights();
            mesh.GetVertices(Vertices);
            try
            {
                // Bone weights are stored per vertex, back to back; perVertex gives each vertex's
                // influence count and 'first' tracks the running offset into them.
                if (perVertex.Length != Vertices.Count || all.Length == 0)
                {
                    return false;
                }
                // chestmost ends as the largest z of any head vertex in the target frame;
                // float.MinValue means no vertex passed the weight floor.
                float chestmost = float.MinValue;
                for (int v = 0, first = 0; v < Vertices.Count; v++)
                {
                    if (HeadWeight(perVertex[v], all, first, headIndex) > HeadWeightFloor)
                    {
                        chestmost = Mathf.Max(chestmost, meshToRoot.MultiplyPoint3x4(Vertices[v]).z);
                    }
                    first += perVertex[v];
                }
                if (chestmost == float.MinValue)
                {
                    return false;
                }
                int count = 0;
                Vector3 sum = Vector3.zero;
                for (int v = 0, first = 0; v < Vertices.Count; v++)
                {
                    if (HeadWeight(perVertex[v], all, first, headIndex) > HeadWeightFloor)
                    {
                        Vector3 r = meshToRoot.MultiplyPoint3x4(Vertices[v]);
                        // Example: a largest z of 0.12 m keeps the head vertices with z of 0.09 m
                        // or more.
                        if (r.z >= chestmost - FaceSlabMetres)
                        {
                            sum += r;
                            count++;
                        }
                    }
                    first += perVertex[v];
                }
                // count is at least 1, since the vertex that set chestmost lies inside the slab.
                face = sum / count;
                return true;
            }
            finally
            {
                Vertices.Clear();
            }
        }

        /// <summary>
        /// Sums the weights this vertex gives to headIndex among its influences starting at first;
        /// a bone listed twice adds both of its weights.
        /// </summary>
        private static float HeadWeight(int influences, NativeArray<BoneWeight1> weights, int first, int headIndex)
        {
            float sum = 0f;
            for (int i = 0; i < influences; i++)
            {
                if (weights[first + i].boneIndex == headIndex)
                {
                    sum += weights[first + i].weight;
                }
            }
            return sum;
        }

        /// <summary>
        /// Forward is exactly the z column, and up is the y column projected off it, so any scale
        /// in the matrix is ignored.
        /// </summary>
        private static Quaternion Rotation(Matrix4x4 m) =>
            Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));

        /// <summary>
        /// Uses only the x column's length as the scale.
        /// </summary>
        private static float Scale(Matrix4x4 m) => ((Vector3)m.GetColumn(0)).magnitude;

        /// <summary>
        /// Position from column 3, rotation through Rotation, and scale as the three column
        /// lengths, which are never negative.
        /// </summary>
        private static void Decompose(Matrix4x4 m, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = m.GetColumn(3);
            rotation = Rotation(m);
            scale = new Vector3(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(1)).magnitude,
                ((Vector3)m.GetColumn(2)).magnitude);
        }

        /// <summary>
        /// One mappable soldier renderer: its bones and bindposes, plus Map from soldier bone index
        /// to Masked bone index, or -1 when unmapped.
        /// </summary>
        private sealed class Source
        {
            internal SkinnedMeshRenderer Renderer;
            internal Transform[] Bones;
            internal Matrix4x4[] Bind;
            internal int[] Map;
        }
    }
}
