/*
 * Shows a short-lived scan effect at a beacon: an expanding ground ring, plus copies of the HUD's
 * first scan element placed over nearby scan nodes. Play spawns the object and calls Begin once,
 * which picks up to 12 eligible nodes nearest the origin and clones one hidden mark per node, so
 * _targets and _marks stay index-aligned. Each frame Update grows the ring over the sweep and
 * reveals a mark only once the ring reaches its node and the node is on screen. Marks fade out
 * near the end, and the object then destroys itself. OnDestroy removes the clones and the ring
 * material.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.Survey
{
    // Compatible Survey deployment feedback: a transient HDRP ground sweep plus native screen scan
    // boxes.
    internal sealed class SurveyDeploymentScan : MonoBehaviour
    {
        /// <summary>
        /// Times are seconds, so the object lives SweepSeconds + MarkSeconds = 5.5 s.
        /// </summary>
        internal const float Radius = 15f, SweepSeconds = 1.5f, MarkSeconds = 4f;
        private const int MaxMarks = 12, Segments = 96;
        private readonly List<ScanNodeProperties> _targets = new List<ScanNodeProperties>();
        private readonly List<GameObject> _marks = new List<GameObject>();
        /// <summary>
        /// Reused buffers: _corners gets the player screen rect's world corners each frame, and
        /// _circle holds the ring points, so Update allocates nothing.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4], _circle = new Vector3[Segments];
        private Vector3 _origin; private float _started; private LineRenderer _ring; private Material _material;

        internal static void Play(Transform beacon)
        {
            if (beacon == null) return;
            var visual = new GameObject("Survey deployment scan") { transform = { position = beacon.position } };
            visual.AddComponent<SurveyDeploymentScan>().Begin(beacon.position);
        }

        private void Begin(Vector3 origin)
        {
            // The ring is made before the player checks, so the sweep still draws when the local
            // player is far away, dead or has no HUD; only the marks are skipped then.
            _origin = origin; _started = Time.time; CreateRing();
            var local = GameNetworkManager.Instance?.localPlayerController; var hud = HUDManager.Instance;
            if (local == null || local.isPlayerDead || hud == null || Vector3.Distance(local.transform.position, origin) > Radius) return;
            // One node may own several colliders in the overlap, and the set keeps it from being
            // listed twice.
            var seen = new HashSet<ScanNodeProperties>();
            foreach (var collider in Physics.OverlapSphere(origin, Radius, 1 << 22, QueryTriggerInteraction.Collide))
            {
                var node = collider.GetComponent<ScanNodeProperties>(); if (node == null || !seen.Add(node) || !Eligible(node, origin)) continue;
                // The line test starts 0.35 above the origin, and any hit on the masked layers
                // drops the node.
                if (node.requiresLineOfSight && Physics.Linecast(origin + Vector3.up * .35f, node.transform.position, (1 << 8) | (1 << 27), QueryTriggerInteraction.Ignore)) continue;
                _targets.Add(node);
            }
            // Sorting nearest-first makes the cut below keep the closest; with 15 nodes,
            // RemoveRange(12, 3) drops the three farthest.
            _targets.Sort((a, b) => (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude));
            if (_targets.Count > MaxMarks) _targets.RemoveRange(MaxMarks, _targets.Count - MaxMarks);
            // Clearing _targets without a template leaves both lists empty, because Update reads
            // _targets by mark index.
            if (hud.scanElements == null || hud.scanElements.Length == 0 || hud.scanElements[0] == null) { _targets.Clear(); return; }
            foreach (var node in _targets)
            {
                var template = hud.scanElements[0];
                var mark = UnityEngine.Object.Instantiate(template.gameObject, template.parent, false); mark.name = "Survey scan: " + node.headerText;
                // The clones ignore pointer raycasts, so they never block UI input.
                var group = mark.GetComponent<CanvasGroup>() ?? mark.AddComponent<CanvasGroup>(); group.blocksRaycasts = group.interactable = false;
                foreach (var graphic in mark.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) graphic.raycastTarget = false;
                var texts = mark.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true); if (texts.Length > 0) texts[0].text = node.headerText; if (texts.Length > 1) texts[1].text = node.subText;
                // Marks start hidden and Update reveals each one as the ring passes its node.
                mark.SetActive(false); _marks.Add(mark);
            }
            if (hud.scanSFX != null) AudioSource.PlayClipAtPoint(hud.scanSFX, origin, .4f);
        }

        /// <summary>
        /// Update calls this again every frame, so a node that is picked up, pocketed, deactivated
        /// or whose enemy dies loses its mark mid-scan. Only nodeType 1 or 2 qualifies.
        /// </summary>
        internal static bool Eligible(ScanNodeProperties node, Vector3 origin)
        {
            if (node == null || !node.gameObject.activeInHierarchy || (node.nodeType != 1 && node.nodeType != 2) || (node.transform.position - origin).sqrMagnitude > Radius * Radius) return false;
            var item = node.GetComponentInParent<GrabbableObject>(); if (item != null && (item.isHeld || item.isPocketed)) return false;
            var enemy = node.GetComponentInParent<EnemyAI>(); return enemy == null || !enemy.isEnemyDead;
        }

        private void Update()
        {
            var age = Time.time - _started; if (age >= SweepSeconds + MarkSeconds) { Destroy(gameObject); return; }
            // The radius grows linearly and then holds; at age 0.75 s it is 7.5, and from 1.5 s on
            // it stays 15.
            var radius = Radius * Mathf.Clamp01(age / SweepSeconds);
            if (_ring != null)
            {
                _ring.enabled = age < SweepSeconds;
                // 96 evenly spaced points sit 0.25 below the origin. After the sweep they are
                // still written, but the ring is disabled.
                for (var i = 0; i < Segments; i++) { float a = i * (Mathf.PI * 2 / Segments); _circle[i] = _origin + new Vector3(Mathf.Cos(a) * radius, -.25f, Mathf.Sin(a) * radius); }
                // Width thins from 0.065 to 0.015 across the sweep.
                _ring.SetPositions(_circle); _ring.widthMultiplier = Mathf.Lerp(.065f, .015f, Mathf.Clamp01(age / SweepSeconds));
            }
            var local = GameNetworkManager.Instance?.localPlayerController; var hud = HUDManager.Instance;
            // The player's current distance to the origin is rechecked, so walking out of range,
            // or entering a terminal or special animation, hides every mark.
            bool close = local != null && !local.isPlayerDead && !local.inTerminalMenu && !local.inSpecialInteractAnimation && local.gameplayCamera != null && hud != null && hud.playerScreenRectTransform != null && Vector3.Distance(local.transform.position, _origin) <= Radius;
            if (close) hud.playerScreenRectTransform.GetWorldCorners(_corners);
            for (var i = 0; i < _marks.Count; i++)
            {
                var mark = _marks[i]; var node = _targets[i]; if (mark == null) continue;
                bool visible = close && Eligible(node, _origin) && Vector3.Distance(node.transform.position, _origin) <= radius;
                var viewport = visible ? local.gameplayCamera.WorldToViewportPoint(node.transform.position) : Vector3.zero;
                // z > 0 keeps points in front of the camera; x and y must fall inside the visible
                // viewport.
                visible &= viewport.z > 0 && viewport.x >= 0 && viewport.x <= 1 && viewport.y >= 0 && viewport.y <= 1;
                // The animator colour is set only when a mark becomes visible, from the node's
                // type.
                if (mark.activeSelf != visible) { mark.SetActive(visible); if (visible) mark.GetComponent<Animator>()?.SetInteger("colorNumber", node.nodeType); }
                if (visible)
                {
                    var xPos = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.flipCamera ? 1f - viewport.x : viewport.x;
                    // This blends the rect's four world corners bilinearly; viewport (0.5, 0.5)
                    // lands at its centre.
                    mark.transform.position = Vector3.Lerp(Vector3.Lerp(_corners[0], _corners[3], xPos), Vector3.Lerp(_corners[1], _corners[2], xPos), viewport.y);
                    // Alpha stays 1 until the last 0.75 s; at age 5.0 it is (5.5 − 5.0) / 0.75 ≈
                    // 0.67.
                    mark.GetComponent<CanvasGroup>().alpha = Mathf.Clamp01((SweepSeconds + MarkSeconds - age) / .75f);
                }
            }
        }

        private void CreateRing()
        {
            // Without the shader no ring exists, and Update's null check skips it.
            var shader = Shader.Find("HDRP/Unlit"); if (shader == null) return;
            _material = new Material(shader); _material.SetColor("_UnlitColor", new Color(.12f, .7f, .3f, .6f)); _material.SetColor("_EmissiveColor", new Color(.12f, .7f, .3f));
            _material.SetFloat("_SurfaceType", 1); _material.SetFloat("_BlendMode", 1); _material.SetFloat("_ZWrite", 0); _material.SetFloat("_SrcBlend", 5); _material.SetFloat("_DstBlend", 1);
            _material.SetFloat("_AlphaSrcBlend", 5); _material.SetFloat("_AlphaDstBlend", 1); _material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); _material.EnableKeyword("_BLENDMODE_ADD"); _material.renderQueue = 3000;
            _ring = gameObject.AddComponent<LineRenderer>(); _ring.sharedMaterial = _material; _ring.useWorldSpace = true; _ring.loop = true; _ring.positionCount = Segments;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _ring.receiveShadows = false; _ring.widthMultiplier = .065f;
        }
        /// <summary>
        /// The marks live under the HUD and the material was created with new, so neither goes away
        /// with this object unless destroyed here.
        /// </summary>
        private void OnDestroy() { foreach (var mark in _marks) if (mark != null) Destroy(mark); if (_material != null) Destroy(_material); }
    }
}
