/*
 * Refresh is the entry point for each use. It resolves the Model Replacement API field accessors
 * once per process. It keeps the tracked replacement while that replacement is still active and
 * its three object references are unchanged; otherwise it rescans the player and rebuilds the
 * tables. The cull calls form a bracket: BeginCullOverride records what it changed,
 * WriteCullOverride flips those records between target and saved values, and EndCullOverride
 * restores them and clears the records. Body objects fill the front slots of _objects up to
 * _bodyObjectCount and are followed by hand and shadow-clone objects, and that split decides each
 * slot's target layer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using Object = UnityEngine.Object;

namespace TelviVia.Contracts.Payload
{
    // When Model Replacement API is loaded, the active body replacement on the local player is tracked so the cart's
    // third-person camera can draw it: while that camera culls, the replacement body is moved to a visible layer and
    // made to cast shadows, and its view model and shadow clone are moved to an invisible layer; afterwards the saved
    // layers and shadow modes are restored.
    internal sealed class PayloadModelReplacementCompat
    {
        internal const string PluginGuid = "meow.ModelReplacementAPI";

        private const string BodyTypeName = "ModelReplacement.BodyReplacementBase";

        private const int VisibleLayer = 0;
        private const int NoPostVisibleLayer = 27;
        private const int InvisibleLayer = 31;

        /// <summary>
        /// After the first attempt Resolve returns s_available unchanged, whether or not the plugin
        /// turns up later.
        /// </summary>
        private static bool s_resolveAttempted;
        private static bool s_available;
        private static Type s_bodyType;

        /// <summary>
        /// Harmony field-ref delegates bound to the replacement type's public instance fields; used
        /// only once s_available is true.
        /// </summary>
        private static AccessTools.FieldRef<object, GameObject> s_model;
        private static AccessTools.FieldRef<object, GameObject> s_viewModel;
        private static AccessTools.FieldRef<object, GameObject> s_shadow;
        private static AccessTools.FieldRef<object, bool> s_isActive;
        private static AccessTools.FieldRef<object, bool> s_noPostProcessing;

        /// <summary>
        /// Reused for every scan and emptied after each use.
        /// </summary>
        private readonly List<Component> _components = new List<Component>();
        private readonly List<Renderer> _scan = new List<Renderer>();
        /// <summary>
        /// Deduplicates GameObjects across the model, view model and shadow roots, so an object
        /// with several renderers, or one reached from two roots, takes a single slot.
        /// </summary>
        private readonly HashSet<GameObject> _seen = new HashSet<GameObject>();

        private Component _replacement;
        private GameObject _model;
        private GameObject _viewModel;
        private GameObject _shadow;

        /// <summary>
        /// Parallel arrays indexed by slot; only the first _objectCount entries are live, and Grow
        /// enlarges them but nothing shrinks them.
        /// </summary>
        private GameObject[] _objects = Array.Empty<GameObject>();
        private int[] _savedLayers = Array.Empty<int>();
        private bool[] _layerChanged = Array.Empty<bool>();

        /// <summary>
        /// Parallel arrays for body renderers up to _bodyRendererCount; unlike _objects, these
        /// entries are not deduplicated.
        /// </summary>
        private Renderer[] _bodyRenderers = Array.Empty<Renderer>();
        private UnityEngine.Rendering.ShadowCastingMode[] _savedShadows = Array.Empty<UnityEngine.Rendering.ShadowCastingMode>();
        private bool[] _shadowChanged = Array.Empty<bool>();

        private int _bodyLayer;
        private int _objectCount;
        private int _bodyObjectCount;
        private int _bodyRendererCount;

        internal bool Active { get; private set; }

        internal bool Refresh(PlayerControllerB player)
        {
            if (!Resolve())
            {
                return false;
            }

            // Fast path: the same component is still active and still points at the same model,
            // view model and shadow, so the gathered tables stay valid.
            Component current = _replacement;
            if (current != null && s_isActive(current) &&
                ReferenceEquals(s_model(current), _model) &&
                ReferenceEquals(s_viewModel(current), _viewModel) &&
                ReferenceEquals(s_shadow(current), _shadow))
            {
                return true;
            }

            // Any change, such as a swapped suit or a rebuilt model object, leads to a full rescan
            // of the player's components.
            Component found = FindActive(player);
            if (found == null)
            {
                // The message is logged only on the change from tracked to untracked, not on every
                // Refresh that finds no replacement.
                if (Active)
                {
                    Clear();
                    ContractsBootstrap.Log?.LogInfo(
                        "[MoonContracts.Payload.Camera] Third-person camera: the suit body replacement is gone; the vanilla body is drawn again.");
                }
                return false;
            }

            Track(found);
            return true;
        }

        internal void Clear()
        {
            // Nulls out the used entries so old objects and renderers are no longer referenced;
            // array capacity is kept for the next Track.
            Array.Clear(_objects, 0, _objectCount);
            Array.Clear(_bodyRenderers, 0, _bodyRendererCount);
            _objectCount = 0;
            _bodyObjectCount = 0;
            _bodyRendererCount = 0;
            _replacement = null;
            _model = null;
            _viewModel = null;
            _shadow = null;
            Active = false;
        }

        internal bool BeginCullOverride(bool showBody)
        {
            bool changed = false;
            // With showBody false, the body slots are skipped and only hand and shadow-clone slots
            // go to InvisibleLayer; for example, _bodyObjectCount 4 and _objectCount 7 visit slots
            // 4 to 6.
            int from = showBody ? 0 : _bodyObjectCount;
            for (int slot = from; slot < _objectCount; slot++)
            {
                GameObject go = _objects[slot];
                if (go == null)
                {
                    continue;
                }
                int actual = go.layer;
                int want = TargetLayer(slot);
                // Only objects not already on the target layer are recorded, so EndCullOverride
                // puts back just what this call changed.
                if (actual != want)
                {
                    _savedLayers[slot] = actual;
                    _layerChanged[slot] = true;
                    go.layer = want;
                    changed = true;
                }
            }
            // Shadow casting is forced only when the body is shown; otherwise the body renderers
            // are not touched.
            if (!showBody)
            {
                return changed;
            }
            for (int i = 0; i < _bodyRendererCount; i++)
            {
                Renderer renderer = _bodyRenderers[i];
                if (renderer == null)
                {
                    continue;
                }
                UnityEngine.Rendering.ShadowCastingMode mode = renderer.shadowCastingMode;
                if (mode != UnityEngine.Rendering.ShadowCastingMode.On)
                {
                    _savedShadows[i] = mode;
                    _shadowChanged[i] = true;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Acts only on entries BeginCullOverride recorded: on writes target layers and On shadows,
        /// off writes the saved values. The flags stay set, so this can toggle repeatedly until
        /// EndCullOverride.
        /// </summary>
        internal void WriteCullOverride(bool on)
        {
            for (int slot = 0; slot < _objectCount; slot++)
            {
                if (!_layerChanged[slot])
                {
                    continue;
                }
                GameObject go = _objects[slot];
                int want = on ? TargetLayer(slot) : _savedLayers[slot];
                if (go != null && go.layer != want)
                {
                    go.layer = want;
                }
            }
            for (int i = 0; i < _bodyRendererCount; i++)
            {
                if (!_shadowChanged[i])
                {
                    continue;
                }
                Renderer renderer = _bodyRenderers[i];
                UnityEngine.Rendering.ShadowCastingMode want = on
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : _savedShadows[i];
                if (renderer != null && renderer.shadowCastingMode != want)
                {
                    renderer.shadowCastingMode = want;
                }
            }
        }

        /// <summary>
        /// An object is restored only if it still has its target layer, and a renderer only if it
        /// still casts On, so a value changed elsewhere since Begin is not overwritten; every
        /// record flag is cleared either way.
        /// </summary>
        internal void EndCullOverride()
        {
            for (int slot = 0; slot < _objectCount; slot++)
            {
                if (!_layerChanged[slot])
                {
                    continue;
                }
                _layerChanged[slot] = false;
                GameObject go = _objects[slot];
                if (go != null && go.layer == TargetLayer(slot))
                {
                    go.layer = _savedLayers[slot];
                }
            }
            for (int i = 0; i < _bodyRendererCount; i++)
            {
                if (!_shadowChanged[i])
                {
                    continue;
                }
                _shadowChanged[i] = false;
                Renderer renderer = _bodyRenderers[i];
                if (renderer != null && renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On)
                {
                    renderer.shadowCastingMode = _savedShadows[i];
                }
            }
        }

        /// <summary>
        /// Example: with _bodyObjectCount 3, slots 0 to 2 get _bodyLayer and slot 3 onward gets
        /// InvisibleLayer.
        /// </summary>
        private int TargetLayer(int slot)
        {
            return slot < _bodyObjectCount ? _bodyLayer : InvisibleLayer;
        }

        /// <summary>
        /// When several components are active, the loop keeps the last one in GetComponents order.
        /// </summary>
        private Component FindActive(PlayerControllerB player)
        {
            player.gameObject.GetComponents(s_bodyType, _components);
            Component found = null;
            for (int i = 0; i < _components.Count; i++)
            {
                Component candidate = _components[i];
                if (candidate != null && s_isActive(candidate))
                {
                    found = candidate;
                }
            }
            _components.Clear();
            return found;
        }

        private void Track(Component replacement)
        {
            // Clear first, so counts and tables restart from zero before gathering.
            Clear();
            _replacement = replacement;
            _model = s_model(replacement);
            _viewModel = s_viewModel(replacement);
            _shadow = s_shadow(replacement);
            // UseNoPostProcessing picks NoPostVisibleLayer for the body instead of VisibleLayer.
            _bodyLayer = s_noPostProcessing(replacement) ? NoPostVisibleLayer : VisibleLayer;

            Gather(_model, body: true);
            // Taken between gathers, this marks where the body slots end; an object already
            // gathered under the model is not added again from the view model or shadow roots.
            _bodyObjectCount = _objectCount;
            Gather(_viewModel, body: false);
            Gather(_shadow, body: false);
            // _seen is needed only during one Track, so it is emptied once all three roots are
            // gathered.
            _seen.Clear();
            Active = true;

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Camera] Third-person camera draws the {replacement.GetType().Name} suit body: " +
                $"{_bodyRendererCount} body renderer(s) on layer {_bodyLayer} and {_objectCount - _bodyObjectCount} hand and shadow-clone object(s) " +
                $"on layer {InvisibleLayer} while that camera culls.");
        }

        private void Gather(GameObject root, bool body)
        {
            if (root == null)
            {
                return;
            }
            // includeInactive true also collects renderers on disabled children.
            root.GetComponentsInChildren(true, _scan);
            int added = _scan.Count;
            // Capacity is grown for the worst case, in which every renderer's object is new;
            // deduplication may then fill fewer slots.
            Grow(ref _objects, _objectCount + added);
            Grow(ref _savedLayers, _objectCount + added);
            Grow(ref _layerChanged, _objectCount + added);
            if (body)
            {
                Grow(ref _bodyRenderers, _bodyRendererCount + added);
                Grow(ref _savedShadows, _bodyRendererCount + added);
                Grow(ref _shadowChanged, _bodyRendererCount + added);
            }
            for (int index = 0; index < added; index++)
            {
                Renderer renderer = _scan[index];
                if (body)
                {
                    // Every body renderer is recorded, even one whose GameObject was already seen.
                    _bodyRenderers[_bodyRendererCount++] = renderer;
                }
                GameObject go = renderer.gameObject;
                if (_seen.Add(go))
                {
                    _objects[_objectCount++] = go;
                }
            }
            _scan.Clear();
        }

        private static void Grow<T>(ref T[] array, int size)
        {
            if (array.Length < size)
            {
                Array.Resize(ref array, size);
            }
        }

        private static bool Resolve()
        {
            if (s_resolveAttempted)
            {
                return s_available;
            }
            s_resolveAttempted = true;
            try
            {
                // An absent plugin returns false with no warning, and since the attempt is latched
                // it is not checked again.
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info))
                {
                    return false;
                }
                Assembly assembly = info.Instance != null ? info.Instance.GetType().Assembly : null;
                Type type = assembly?.GetType(BodyTypeName, throwOnError: false);
                // The ?? chain stops at the first missing or mistyped field, so the warning names
                // only that one.
                string missing = type == null
                    ? BodyTypeName
                    : MissingField(type, "replacementModel", typeof(GameObject)) ??
                      MissingField(type, "replacementViewModel", typeof(GameObject)) ??
                      MissingField(type, "replacementModelShadow", typeof(GameObject)) ??
                      MissingField(type, "IsActive", typeof(bool)) ??
                      MissingField(type, "UseNoPostProcessing", typeof(bool));
                if (missing != null)
                {
                    LogUnavailable(missing + " was not found");
                    return false;
                }
                // Accessors are bound only after every field has passed its check, so s_available
                // never turns true with a partial set.
                s_model = AccessTools.FieldRefAccess<GameObject>(type, "replacementModel");
                s_viewModel = AccessTools.FieldRefAccess<GameObject>(type, "replacementViewModel");
                s_shadow = AccessTools.FieldRefAccess<GameObject>(type, "replacementModelShadow");
                s_isActive = AccessTools.FieldRefAccess<bool>(type, "IsActive");
                s_noPostProcessing = AccessTools.FieldRefAccess<bool>(type, "UseNoPostProcessing");
                s_bodyType = type;
                s_available = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.ModelReplacement] Model Replacement API {info.Metadata.Version}: the cart's third-person camera draws replacement suit bodies.");
            }
            catch (Exception exception)
            {
                // After an exception s_available stays false, and the latched attempt makes every
                // later call return false.
                LogUnavailable("lookup failed: " + exception.GetType().Name + ": " + exception.Message);
            }
            return s_available;
        }

        private static string MissingField(Type type, string name, Type fieldType)
        {
            // Only public instance fields match; a property, or a non-public field, of that name
            // counts as missing.
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return field != null && field.FieldType == fieldType
                ? null
                : BodyTypeName + "." + name;
        }

        private static void LogUnavailable(string reason)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Payload.ModelReplacement] Model Replacement API suit body unavailable in the cart's third person: " + reason +
                ". That camera shows the vanilla body and the replacement's first-person hands instead.");
        }
    }
}
