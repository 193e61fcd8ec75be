/*
 * Gives the cultist a knife or drumstick prop in its right hand. Each prop is cloned at most once,
 * on its first Show request. The clone goes under a socket object made the first time the hand
 * bone is searched for, and Show then switches the props on and off. A failed build leaves that
 * prop null for good, because its built flag is already set and later Show calls only toggle what
 * exists.
 */
using System;
using TelviVia.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// The knife and drumstick the cultist holds. The props parent to the
    /// right hand bone under a socket that cancels the hand's scale; every
    /// collider is stripped from the clones so they ride the hand by
    /// transform alone.
    /// </summary>
    internal sealed class CongregantHandProp
    {
        /// <summary>
        /// The name must match exactly. It is found by a depth-first search anywhere under the rig.
        /// </summary>
        private const string HandBoneName = "CC_Base_R_Hand";

        // The socket cancels the hand chain's scale, so these grips are not
        // shrunk or grown by the rig.
        internal static readonly Vector3 KnifeGripLocalPosition = new Vector3(0f, 0f, -0.06f);
        internal static readonly Vector3 KnifeGripLocalEuler = new Vector3(0f, 225f, 0f);
        internal static readonly Vector3 KnifeGripLocalScale = Vector3.one;
        internal static readonly Vector3 DrumstickGripLocalPosition = new Vector3(0f, 0f, -0.06f);
        internal static readonly Vector3 DrumstickGripLocalEuler = new Vector3(0f, 225f, 0f);
        internal static readonly Vector3 DrumstickGripLocalScale = Vector3.one;

        private readonly Transform _rig;
        private readonly int _layer;
        /// <summary>
        /// Static, so a rig without the hand bone logs a warning once across all congregants, not
        /// once per cultist.
        /// </summary>
        private static bool _missingHandLogged;

        private Transform _socket;
        /// <summary>
        /// Set even when the search finds nothing, so a missing bone is searched for only once and
        /// every later build gets null.
        /// </summary>
        private bool _socketResolved;

        private GameObject _knife;
        /// <summary>
        /// Each built flag is set before Build runs, so a null prefab or missing socket is not
        /// retried on later Show calls.
        /// </summary>
        private bool _knifeBuilt;
        private GameObject _drumstick;
        private bool _drumstickBuilt;

        /// <summary>
        /// Starts at the enum's default value, so a first Show with that value returns early.
        /// </summary>
        private CongregationPropKind _shown;

        internal CongregantHandProp(Transform rig, int layer)
        {
            _rig = rig;
            _layer = layer;
        }

        internal void Show(CongregationPropKind kind)
        {
            if (kind == _shown)
            {
                return;
            }

            _shown = kind;

            // Building happens only on the first request for each prop; afterwards Show only
            // toggles activity.
            if (kind == CongregationPropKind.Knife && !_knifeBuilt)
            {
                _knifeBuilt = true;
                _knife = Build(CongregationPropsAssets.Knife, "CongregantKnife", KnifeGripLocalPosition, KnifeGripLocalEuler, KnifeGripLocalScale);
            }
            else if (kind == CongregationPropKind.Drumstick && !_drumstickBuilt)
            {
                _drumstickBuilt = true;
                _drumstick = Build(CongregationPropsAssets.Drumstick, "CongregantDrumstick", DrumstickGripLocalPosition, DrumstickGripLocalEuler, DrumstickGripLocalScale);
            }

            // Any kind other than Knife or Drumstick hides both props.
            if (_knife != null)
            {
                _knife.SetActive(kind == CongregationPropKind.Knife);
            }

            if (_drumstick != null)
            {
                _drumstick.SetActive(kind == CongregationPropKind.Drumstick);
            }
        }

        private GameObject Build(GameObject prefab, string name, Vector3 position, Vector3 euler, Vector3 scale)
        {
            if (prefab == null)
            {
                return null;
            }

            Transform socket = ResolveSocket();
            if (socket == null)
            {
                return null;
            }

            // One clone per congregant per prop.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, socket, false);
            instance.name = name;
            // The true argument includes inactive children, so colliders on disabled parts are
            // removed as well.
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (Transform piece in instance.GetComponentsInChildren<Transform>(true))
            {
                // Every piece of the clone takes the layer given to the constructor.
                piece.gameObject.layer = _layer;
            }

            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }

            Transform t = instance.transform;
            // Parenting used worldPositionStays false, so these grip values are local to the
            // socket and so already free of the hand's scale.
            t.localPosition = position;
            t.localRotation = Quaternion.Euler(euler);
            t.localScale = scale;
            return instance;
        }

        private Transform ResolveSocket()
        {
            if (_socketResolved)
            {
                return _socket;
            }

            // Marked before the search so that a failure result is cached too.
            _socketResolved = true;
            Transform hand = FindChildRecursive(_rig, HandBoneName);
            if (hand == null)
            {
                if (!_missingHandLogged)
                {
                    _missingHandLogged = true;
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.Cult] Congregant rig has no " + HandBoneName + "; hand props are skipped.");
                }

                return null;
            }

            GameObject socket = new GameObject("CongregantHandSocket") { layer = _layer };
            socket.transform.SetParent(hand, false);
            Vector3 lossy = hand.lossyScale;
            // The socket's local scale is the inverse of the hand's lossy scale at this moment.
            // For example, a hand lossy scale of (0.01, 0.01, 0.01) gives a socket scale of (100,
            // 100, 100), which nets to 1 for the props. Later changes to the hand's scale are not
            // followed.
            socket.transform.localScale = new Vector3(Inverse(lossy.x), Inverse(lossy.y), Inverse(lossy.z));
            _socket = socket.transform;
            return _socket;
        }

        private static float Inverse(float value)
        {
            // An axis scale at or near zero maps to 1 instead of dividing by zero.
            return Mathf.Abs(value) > 1e-6f ? 1f / value : 1f;
        }

        private static Transform FindChildRecursive(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // The root is tested before its children, and children are walked in index order, so
            // the first match depth-first wins.
            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
