/*
 * Pins a scan node on each side-objective subject for a fixed time. SideObjectiveScanPinPolicy
 * holds the durations and the reuse rule. SideObjectiveScanPins keeps one node per slot: it either
 * reuses a suitable node already under the subject or creates its own child node, and it remembers
 * which nodes it created so that Release destroys only those. Reveal pins for RevealSeconds and
 * Complete re-pins the same node for CompletionSeconds; any exception is logged once and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Experience.Scan;

namespace TelviVia.Contracts._Shared
{
    /// <summary>Timed pin policy shared by side-objective reveal and completion.</summary>
    internal static class SideObjectiveScanPinPolicy
    {
        internal const float RevealSeconds = 6f;
        internal const float CompletionSeconds = 3f;
        internal const int NoCreature = -1;
        internal const int ScrapNodeType = 2;

        internal static bool CanReuse(bool active, bool scanCollider, int creatureScanID, int nodeType)
        {
            // All four conditions must hold. For example, an active node with a scan collider but
            // a creatureScanID of 3 is rejected.
            return active && scanCollider && creatureScanID == NoCreature && nodeType != ScrapNodeType;
        }

        internal static string Header(ContractHudSideKind kind, string title)
        {
            // An empty title falls back to the section header for the kind; the result is escaped
            // in both cases.
            return ContractHudObjectivePresentation.Escape(string.IsNullOrEmpty(title)
                ? ContractHudSideSection.Header(kind, title) : title);
        }
    }

    /// <summary>One fixed node per side-objective slot; stale owned nodes cannot accumulate.</summary>
    internal sealed class SideObjectiveScanPins
    {
        /// <summary>
        /// Shared by every instance, so only the first fault across all pin sets is logged.
        /// </summary>
        private static bool _faultReported;

        private const string NodeName = "ZENRIRIXSideObjectiveScanNode";
        private const float NodeRadius = 0.5f;

        /// <summary>
        /// Parallel arrays indexed by slot; _owned marks the nodes this class created and must
        /// destroy.
        /// </summary>
        private readonly ScanNodeProperties[] _nodes;
        private readonly bool[] _owned;

        internal SideObjectiveScanPins(int slotCount)
        {
            _nodes = new ScanNodeProperties[slotCount];
            _owned = new bool[slotCount];
        }

        internal void Reveal(int slot, Transform subject, Vector3 worldPosition, string header,
            string subText)
        {
            // Clearing the slot first means a slot never holds two nodes, and a null subject
            // leaves it empty.
            Release(slot);
            if (subject == null)
            {
                return;
            }

            try
            {
                // An existing reusable node under the subject is pinned; otherwise one is created.
                ScanNodeProperties node = FindReusableNode(subject);
                bool owned = node == null;
                if (owned)
                {
                    node = CreateNode(subject, worldPosition, header, subText);
                }

                _nodes[slot] = node;
                _owned[slot] = owned;
                if (!PinnedScanNodes.Pin(node, SideObjectiveScanPinPolicy.RevealSeconds))
                {
                    // A node that cannot be pinned is released at once, which also destroys it if
                    // it was created here.
                    Release(slot);
                }
            }
            catch (Exception ex)
            {
                ReportFault(ex);
            }
        }

        internal void Complete(int slot, string subText)
        {
            try
            {
                ScanNodeProperties node = _nodes[slot];
                // Nothing to do when Reveal never stored a node or the slot was already released.
                if (node == null)
                {
                    return;
                }

                if (_owned[slot])
                {
                    // A reused node belongs to the subject, so its text is left unchanged and it
                    // is only pinned again.
                    node.subText = subText;
                }

                PinnedScanNodes.Pin(node, SideObjectiveScanPinPolicy.CompletionSeconds);
            }
            catch (Exception ex)
            {
                ReportFault(ex);
            }
        }

        internal void Release(int slot)
        {
            ScanNodeProperties node = _nodes[slot];
            bool owned = _owned[slot];
            // The slot is cleared before any call that might throw, so a failed unpin cannot leave
            // a stale entry behind.
            _nodes[slot] = null;
            _owned[slot] = false;
            // The object cast tests for a true null reference, so a node Unity has already
            // destroyed is still unpinned. The later node != null uses Unity's own check and skips
            // destroying it again.
            if ((object)node == null)
            {
                return;
            }

            try
            {
                PinnedScanNodes.Unpin(node);
                if (owned && node != null)
                {
                    DestroyOwned(node);
                }
            }
            catch (Exception ex)
            {
                ReportFault(ex);
            }
        }

        private static void DestroyOwned(ScanNodeProperties node)
        {
            GameObject go = node.gameObject;
            // Deactivated first because Destroy only takes effect at the end of the frame; this
            // way the node stops showing immediately.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }

        internal void ReleaseAll()
        {
            for (int i = 0; i < _nodes.Length; i++)
            {
                Release(i);
            }
        }

        internal static void ReportFault(Exception e)
        {
            if (_faultReported)
            {
                return;
            }

            _faultReported = true;
            ContractsBootstrap.Log?.LogWarning(string.Format(
                "[MoonContracts.Side] A side-objective scan pin failed; the card carries on without it: {0}", e));
        }

        /// <summary>
        /// The centre of the combined bounds of the subject's enabled mesh renderers, ignoring
        /// those under a scan node; the subject's own position when there are none.
        /// </summary>
        internal static Vector3 SubjectPoint(Transform subject)
        {
            RendererScratch.Clear();
            // Inactive children are skipped, and the shared scratch list avoids an allocation on
            // every call.
            subject.GetComponentsInChildren<Renderer>(false, RendererScratch);
            bool any = false;
            Bounds bounds = default;
            for (int i = 0; i < RendererScratch.Count; i++)
            {
                Renderer renderer = RendererScratch[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                // GetComponentInParent also checks the renderer's own object and every ancestor.
                // So if the subject or one of its parents carries a scan node, every renderer is
                // skipped and the subject's position is returned.
                if (renderer.GetComponentInParent<ScanNodeProperties>() != null)
                {
                    continue;
                }

                if (any)
                {
                    // For example, meshes spanning x 0..2 and x 4..6 combine to 0..6, which gives
                    // a centre at x 3.
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                    any = true;
                }
            }

            // Cleared again so the static list holds no renderer references between calls.
            RendererScratch.Clear();
            return any ? bounds.center : subject.position;
        }

        /// <summary>
        /// A node already rooted under the subject that may be reused: active, with an enabled
        /// collider on the scan layer, not a creature node and not a scrap node.
        /// </summary>
        private static ScanNodeProperties FindReusableNode(Transform subject)
        {
            ScanNodeProperties fallback = null;
            NodeScratch.Clear();
            subject.GetComponentsInChildren<ScanNodeProperties>(false, NodeScratch);
            for (int i = 0; i < NodeScratch.Count; i++)
            {
                ScanNodeProperties candidate = NodeScratch[i];
                if (candidate == null)
                {
                    continue;
                }

                var collider = candidate.GetComponent<UnityEngine.Collider>();
                bool scanCollider = collider != null && collider.enabled
                    && candidate.gameObject.layer == TelviVia.Experience.Scan.ScanNodePolicy.Layer;
                if (!SideObjectiveScanPinPolicy.CanReuse(candidate.gameObject.activeInHierarchy, scanCollider,
                        candidate.creatureScanID, candidate.nodeType))
                {
                    continue;
                }

                // Takes the first qualifying node in hierarchy order.
                fallback = candidate;
                break;
            }

            NodeScratch.Clear();
            return fallback;
        }

        private static ScanNodeProperties CreateNode(Transform subject, Vector3 worldPosition,
            string header, string subText)
        {
            var go = new GameObject(NodeName);
            // Parented without keeping its world position, then placed at the given world point,
            // so from then on it moves with the subject.
            go.transform.SetParent(subject, false);
            go.transform.position = worldPosition;

            var collider = go.AddComponent<SphereCollider>();
            collider.radius = NodeRadius;
            // A trigger, so the sphere does not physically block anything.
            collider.isTrigger = true;

            var node = go.AddComponent<ScanNodeProperties>();
            TelviVia.Experience.Scan.ScanNodePolicy.Apply(node,
                TelviVia.Experience.Scan.ScanNodeRole.Objective,
                0, header, subText);
            node.scrapValue = 0;

            return node;
        }

        private static readonly List<ScanNodeProperties> NodeScratch = new List<ScanNodeProperties>(4);
        private static readonly List<Renderer> RendererScratch = new List<Renderer>(32);
    }
}
