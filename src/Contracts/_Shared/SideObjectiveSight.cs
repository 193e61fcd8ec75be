/*
 * Decides, on each Check call, whether the local player is interacting with a registered
 * side-objective target or has held sight of one long enough, and shows a first-sight outline when
 * either happens. Callers fill static lists through AddProp, AddEnemyType and SetCaseTrigger.
 * Check first matches the player's hovered or animating trigger against the hover roots and the
 * case trigger. Otherwise TrySee runs every renderer, point target and live enemy of a registered
 * type through Consider into a top-two pick, then linecasts from the camera, and the dwell tracker
 * decides whether the sighting counts. Registrations build up until ClearTargets or Reset clears
 * them.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Contracts.ObjectiveHints;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts._Shared {
    // Shared line-of-sight read for live props, point targets and enemy types, plus a hover test
    // against the roots registered through AddProp.
    internal static class SideObjectiveSight {
        /// <summary>
        /// Per-prop cap: AddProp derives its sampling step from this, so one prop contributes at
        /// most this many renderers.
        /// </summary>
        private const int MaxRenderersPerProp = 48;
        /// <summary>
        /// Global cap over all props: once reached, later props add no renderers, though their
        /// hover roots are still recorded.
        /// </summary>
        private const int MaxRenderers = 256;
        // Eyeline point on the near face, pulled a quarter of the way toward the centre so the
        // ray does not graze the edge of the bounds.
        private const float NearFaceInset = 0.25f;
        // Lines of sight inside ~10 cm carry no usable direction; require a real ray instead.
        private const float MinimumRaySqrLength = 0.01f;

        /// <summary>
        /// Box placed around the transform of a renderer-less prop registered with
        /// allowPointTarget, so it can still be seen.
        /// </summary>
        private static readonly Vector3 PointTargetSize = new(1f, 1f, 1f);
        /// <summary>
        /// Box for an enemy with no enabled renderer, centred one unit above its transform.
        /// </summary>
        private static readonly Vector3 EnemyFallbackSize = new(1.5f, 2f, 1.5f);
        /// <summary>
        /// Renderers, RendererRoots and RendererGroups are parallel: index i in each describes the
        /// same entry, so they are always added to and cleared together.
        /// </summary>
        private static readonly List<Renderer> Renderers = new(MaxRenderers);
        private static readonly List<Transform> RendererRoots = new(MaxRenderers);
        private static readonly List<int> RendererGroups = new(MaxRenderers);
        private static readonly List<Transform> PointTargets = new(16);
        private static readonly List<Transform> HoverRoots = new(16);
        private static readonly List<EnemyType> EnemyTypes = new(2);
        /// <summary>
        /// Reused buffer for GetComponentsInChildren; it is cleared before and after each use so no
        /// stale renderers carry over.
        /// </summary>
        private static readonly List<Renderer> RendererScratch = new(64);
        /// <summary>
        /// Refilled from the camera at the start of each TrySee and read by Consider.
        /// </summary>
        private static readonly Plane[] FrustumPlanes = new Plane[6];

        private static InteractTrigger _caseTrigger;
        private static readonly SideObjectiveSightDwell Dwell = new();
        /// <summary>
        /// Nothing shown here clears this latch, so only the first outline failure gets logged.
        /// </summary>
        private static bool _firstSightOutlineFailureLogged;

        // Two best distinct candidates, kept as a top-2 insert per considered target rather
        // than buffered.
        private static SideObjectiveSightPick _pick;
        /// <summary>
        /// Bounds and roots for the pick's two slots; Consider keeps them in step with _pick, and
        /// TrySee nulls the roots after each run.
        /// </summary>
        private static Bounds _firstBounds;
        private static Transform _firstRoot;
        private static Bounds _secondBounds;
        private static Transform _secondRoot;

        /// <summary>
        /// Full reset: targets and dwell, unlike ClearTargets.
        /// </summary>
        internal static void Reset() {
            ClearTargets();
            Dwell.Reset();
        }

        // Leaves the dwell latch untouched.
        internal static void ClearTargets() {
            Renderers.Clear();
            RendererRoots.Clear();
            RendererGroups.Clear();
            PointTargets.Clear();
            HoverRoots.Clear();
            EnemyTypes.Clear();
            RendererScratch.Clear();
            _caseTrigger = null;
            _firstRoot = null;
            _secondRoot = null;
        }

        /// <summary>
        /// The case trigger is matched directly in FindInteractingRoot even when it sits under no
        /// hover root.
        /// </summary>
        internal static void SetCaseTrigger(InteractTrigger trigger) {
            _caseTrigger = trigger;
        }

        // Props larger than MaxRenderersPerProp sample their renderers evenly across a bounded
        // fixed-capacity list: the test needs the spread of the model, not every renderer on it.
        internal static void AddProp(Component prop, bool allowPointTarget) {
            if (prop == null) {
                return;
            }

            Transform root = prop.transform;
            // Even a geometry-less prop keeps its hover root: hover detection never reads renderers.
            HoverRoots.Add(root);
            RendererScratch.Clear();
            // Inactive children are included here; TrySee skips disabled or inactive renderers at
            // check time.
            prop.GetComponentsInChildren<Renderer>(true, RendererScratch);

            int count = RendererScratch.Count;
            if (count == 0) {
                if (allowPointTarget) {
                    PointTargets.Add(root);
                }
                return;
            }

            // Every sampled renderer of this prop shares the root's instance ID as its group,
            // which is handed to the pick as the candidate's group.
            int group = root.GetInstanceID();
            // Ceiling of count/48. For example, 100 renderers give step 3 and take indices 0, 3,
            // ..., 99, which is 34 entries; 48 give step 1; 49 give step 2 and 25 entries.
            int step = (count + MaxRenderersPerProp - 1) / MaxRenderersPerProp;
            for (int i = 0; i < count && Renderers.Count < MaxRenderers; i += step) {
                Renderers.Add(RendererScratch[i]);
                RendererRoots.Add(root);
                RendererGroups.Add(group);
            }

            RendererScratch.Clear();
        }

        internal static void AddEnemyType(EnemyType type) {
            // Duplicates are ignored, so each type instance is listed once.
            if (type != null && !EnemyTypes.Contains(type)) {
                EnemyTypes.Add(type);
            }
        }

        /// <summary>
        /// Returns true when the player is interacting with a target, or when a sighting passes the
        /// dwell check. A missing, uncontrolled or dead player resets the dwell.
        /// </summary>
        internal static bool Check(float now) {
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB player = start != null ? start.localPlayerController : null;
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) {
                Dwell.Reset();
                return false;
            }

            // The hovered trigger is tried first and the animation trigger only if that finds
            // nothing. No extra root is passed.
            Transform interactingRoot = FindInteractingRoot(player.hoveringOverTrigger, _caseTrigger, HoverRoots, null)
                ?? FindInteractingRoot(player.currentTriggerInAnimationWith, _caseTrigger, HoverRoots, null);
            if (interactingRoot != null) {
                // Interaction counts at once, bypassing the dwell, and clears any partial
                // sighting.
                Dwell.Reset();
                TryShowFirstSightOutline(interactingRoot, player.gameplayCamera);
                return true;
            }

            Camera camera = player.gameplayCamera;
            Transform sightedRoot = null;
            // With no camera, seeing is false but still goes to the dwell, so it is recorded as a
            // frame without sight.
            bool seeing = camera != null && TrySee(camera, start, out sightedRoot);
            if (!Dwell.Observe(seeing, now)) {
                return false;
            }

            // The dwell is reset after each reported sighting.
            Dwell.Reset();
            TryShowFirstSightOutline(sightedRoot, camera);
            return true;
        }

        /// <summary>
        /// Outline exceptions are swallowed, so a failure here never stops Check from returning
        /// true.
        /// </summary>
        private static void TryShowFirstSightOutline(Transform root, Camera camera) {
            try {
                FirstSightOutlineRuntime.TryShow(root, camera, ObjectiveHintRuntime.IsPityBlinkActiveForTarget(root));
            } catch (System.Exception ex) {
                if (_firstSightOutlineFailureLogged) {
                    return;
                }

                _firstSightOutlineFailureLogged = true;
                Bootstrap.ContractsBootstrap.Log?.LogWarning($"[MoonContracts] First-sight outline failed: {ex}");
            }
        }

        /// <summary>
        /// Variant for callers with their own roots and optional extra root, using the same
        /// hovered-then-animation order.
        /// </summary>
        internal static bool IsInteractingWithTarget(
            PlayerControllerB player,
            InteractTrigger caseTrigger,
            List<Transform> roots,
            Transform extraRoot) {
            return FindInteractingRoot(player.hoveringOverTrigger, caseTrigger, roots, extraRoot) != null
                || FindInteractingRoot(player.currentTriggerInAnimationWith, caseTrigger, roots, extraRoot) != null;
        }

        // First match wins: the extra root, then roots in the caller's order, then the case
        // trigger itself.
        private static Transform FindInteractingRoot(
            InteractTrigger trigger,
            InteractTrigger caseTrigger,
            List<Transform> roots,
            Transform extraRoot) {
            if (trigger == null) {
                return null;
            }

            Transform t = trigger.transform;
            // IsChildOf is also true for the transform itself, so a trigger placed on a root
            // matches that root.
            if (extraRoot != null && t.IsChildOf(extraRoot)) {
                return extraRoot;
            }

            if (roots != null) {
                for (int i = 0; i < roots.Count; i++) {
                    Transform root = roots[i];
                    if (root != null && t.IsChildOf(root)) {
                        return root;
                    }
                }
            }

            // For the case trigger, the trigger's own transform is returned as the root.
            return caseTrigger != null && trigger == caseTrigger ? t : null;
        }

        private static bool TrySee(Camera camera, StartOfRound start, out Transform sightedRoot) {
            sightedRoot = null;
            // With nothing registered, no frustum, pick or linecast work is done.
            if (Renderers.Count == 0 && PointTargets.Count == 0 && EnemyTypes.Count == 0) {
                return false;
            }

            Transform eyeTransform = camera.transform;
            Vector3 eye = eyeTransform.position;
            Vector3 forward = eyeTransform.forward;

            GeometryUtility.CalculateFrustumPlanes(camera, FrustumPlanes);
            // The pick is reset on each call, and the slot roots are cleared once it has been
            // read.
            _pick.Reset();

            // Every consideration runs, even after two candidates are collected.
            long timingStart = MoonContractTimingScope.Timestamp();
            for (int i = 0; i < Renderers.Count; i++) {
                Renderer renderer = Renderers[i];
                // Destroyed, disabled or inactive renderers are skipped each check, because
                // registration kept them regardless.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) {
                    continue;
                }

                Bounds rendererBounds = renderer.bounds;
                if (rendererBounds.extents.sqrMagnitude < 0.000001f) {
                    // Skip renderers with empty bounds.
                    continue;
                }

                Consider(rendererBounds, RendererRoots[i], RendererGroups[i], eye, forward);
            }

            MoonContractTimingScope.Record("SideObjective.Sight.Renderers", timingStart);

            timingStart = MoonContractTimingScope.Timestamp();
            for (int i = 0; i < PointTargets.Count; i++) {
                Transform target = PointTargets[i];
                if (target == null || !target.gameObject.activeInHierarchy) {
                    continue;
                }

                // A point target is its own group, keyed by its instance ID.
                Consider(new Bounds(target.position, PointTargetSize), target, target.GetInstanceID(), eye, forward);
            }

            MoonContractTimingScope.Record("SideObjective.Sight.Points", timingStart);

            if (EnemyTypes.Count > 0) {
                using MoonContractTimingScope enemyTiming = new("SideObjective.Sight.Enemies");
                RoundManager roundManager = RoundManager.Instance;
                List<EnemyAI> spawns = roundManager != null ? roundManager.SpawnedEnemies : null;
                if (spawns != null) {
                    for (int i = 0; i < spawns.Count; i++) {
                        EnemyAI enemy = spawns[i];
                        if (enemy == null || enemy.isEnemyDead || !IsTargetType(enemy.enemyType)) {
                            continue;
                        }

                        // An enemy's group is the enemy's own instance ID.
                        Consider(EnemyBounds(enemy), enemy.transform, enemy.GetInstanceID(), eye, forward);
                    }
                }
            }

            int shown = _pick.Count;
            // Roots are copied and then nulled so no Transform references stay in the static slots
            // between calls. The bounds are only read while shown says they are valid.
            Transform firstRoot = _firstRoot;
            Transform secondRoot = _secondRoot;
            _firstRoot = null;
            _secondRoot = null;
            if (shown == 0) {
                return false;
            }

            // Linecasts run once over the picked candidates, not per kind.
            using MoonContractTimingScope rayTiming = new("SideObjective.Sight.Linecasts");
            int mask = start != null ? start.collidersAndRoomMask : -5;
            // The first candidate is tested at its bounds centre.
            if (HasClearLine(eye, _firstBounds.center, firstRoot, mask)) {
                sightedRoot = firstRoot;
                return true;
            }

            // The second candidate needs its own clear line.
            if (shown >= 2) {
                if (!HasClearLine(eye, _secondBounds.center, secondRoot, mask)) {
                    return false;
                }

                sightedRoot = secondRoot;
                return true;
            }

            // With a single candidate, a second try aims near its face. For example, bounds
            // centred at (0,0,10) with extents 1 and the eye at the origin give closest point
            // (0,0,9), and the inset moves it to (0,0,9.25).
            Vector3 near = Vector3.Lerp(_firstBounds.ClosestPoint(eye), _firstBounds.center, NearFaceInset);
            if (!HasClearLine(eye, near, firstRoot, mask)) {
                return false;
            }

            sightedRoot = firstRoot;
            return true;
        }

        private static void Consider(Bounds bounds, Transform root, int group, Vector3 eye, Vector3 forward) {
            // Zero when the eye lies inside the bounds, so an enclosing target always passes the
            // range test.
            float sqr = bounds.SqrDistance(eye);
            const float MaxSightSqr = SideObjectivePolicy.SightRangeMeters * SideObjectivePolicy.SightRangeMeters;
            // Out-of-range or off-frustum bounds never reach the pick.
            if (sqr > MaxSightSqr || !GeometryUtility.TestPlanesAABB(FrustumPlanes, bounds)) {
                return;
            }

            Vector3 toward = bounds.center - eye;
            float dist = toward.magnitude;
            // Cosine between the view direction and the direction to the centre: 1 straight ahead,
            // 0 at right angles. An eye at the centre counts as 1.
            float aim = dist > 0.0001f ? Vector3.Dot(forward, toward) / dist : 1f;

            bool inside = bounds.Contains(eye);
            // Read before Offer so a displaced first candidate can be detected afterwards.
            int firstGroup = _pick.FirstGroup;
            int before = _pick.Count;
            int slot = _pick.Offer(group, aim, sqr, inside, MaxSightSqr);
            if (slot == 0) {
                // When the previous first candidate was pushed down to the second slot, its
                // bounds and root move with it.
                if (before > 0 && _pick.Count == 2
                    && _pick.SecondGroup == firstGroup && firstGroup != group) {
                    _secondBounds = _firstBounds;
                    _secondRoot = _firstRoot;
                }

                _firstBounds = bounds;
                _firstRoot = root;
            } else if (slot == 1) {
                _secondBounds = bounds;
                _secondRoot = root;
            }
        }

        // A hit on the target's own colliders still counts as clear.
        private static bool HasClearLine(Vector3 eye, Vector3 point, Transform root, int mask) {
            // Points closer than about 10 cm fail outright instead of counting as seen.
            if ((point - eye).sqrMagnitude < MinimumRaySqrLength) {
                return false;
            }

            // Trigger colliders are ignored, so only solid geometry can block the line.
            if (!Physics.Linecast(eye, point, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore)) {
                return true;
            }

            // A hit on the root or any collider under it counts as clear; a hit on anything else
            // blocks.
            return hit.collider != null && root != null && hit.collider.transform.IsChildOf(root);
        }

        private static bool IsTargetType(EnemyType type) {
            if (type == null) {
                return false;
            }

            for (int i = 0; i < EnemyTypes.Count; i++) {
                if (EnemyTypes[i] == type) {
                    return true;
                }
            }

            return false;
        }

        private static Bounds EnemyBounds(EnemyAI enemy) {
            // Uses the first enabled skinned renderer's bounds, then the first enabled mesh
            // renderer's, then the fallback box. Only one renderer is used, not a union.
            SkinnedMeshRenderer[] skinned = enemy.skinnedMeshRenderers;
            if (skinned != null) {
                for (int i = 0; i < skinned.Length; i++) {
                    if (skinned[i] != null && skinned[i].enabled) {
                        return skinned[i].bounds;
                    }
                }
            }

            MeshRenderer[] meshes = enemy.meshRenderers;
            if (meshes != null) {
                for (int i = 0; i < meshes.Length; i++) {
                    if (meshes[i] != null && meshes[i].enabled) {
                        return meshes[i].bounds;
                    }
                }
            }

            return new Bounds(enemy.transform.position + Vector3.up, EnemyFallbackSize);
        }
    }
}
