/*
 * Works out, from a door's animation, which part is its single moving leaf and how that leaf is
 * hinged, then plans where a body should stand at the hinge and whether the leaf can be thrown
 * clear. Measure copies the animator's transform hierarchy into a temporary shadow rig. It samples
 * each clip's end pose on that rig through a manually evaluated PlayableGraph and compares each
 * shadow node with its live node at rest. Survey runs Measure, BundyDoorSawRules.ClassifyLeaf,
 * PartsFound, PlanHinge, a NavMesh snap and two physics checks in order, returning as soon as a
 * stage fails. The static lists are shared scratch state that MeasureMotion fills and then clears,
 * so measuring cannot be nested or run from several threads at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TelviVia.Escalations.Bundy.AI
{
    internal static class BundyDoorLeaf
    {
        /// <summary>
        /// Layer mask for both the body-room overlap and the flight box cast; colliders on other
        /// layers never count as obstructions.
        /// </summary>
        private const int LevelLayers = 1107298561;
        /// <summary>
        /// IsLeafGeometry leaves renderers on this layer out of the leaf's renderer box.
        /// </summary>
        private const int MapRadarLayer = 14;
        /// <summary>
        /// Body clearance box around the stand point, in a frame that faces the leaf. It extends
        /// left and right sideways, behind and ahead along the inward direction, and from the floor
        /// clearance up to the top. With these values it is 1.7 m wide, 2.8 m tall and 1.9 m deep.
        /// </summary>
        private const float BodyLeftMetres = 1f;
        private const float BodyRightMetres = 0.7f;
        private const float BodyBehindMetres = 0.3f;
        private const float BodyAheadMetres = 1.6f;
        /// <summary>
        /// Also serves as the NavMesh.SamplePosition search radius in Survey.
        /// </summary>
        private const float BodyFloorClearMetres = 0.25f;
        private const float BodyTopMetres = 3.05f;
        /// <summary>
        /// Trims the cast box to 90% along the leaf's hinge and width axes; its thickness stays the
        /// same.
        /// </summary>
        private const float FlightBoxShrink = 0.1f;
        /// <summary>
        /// Looping clips are sampled this far before their length, because a looping clip's time
        /// wraps and sampling at exactly its length can show the start pose.
        /// </summary>
        private const float LoopingClipEndOffsetSeconds = 0.001f;
        /// <summary>
        /// Looked up once by reflection; if DoorLock has no such non-public field this is null, so
        /// CachedObstacle returns null and PartsFound fails.
        /// </summary>
        private static readonly FieldInfo CachedObstacleField = typeof(DoorLock).GetField("navMeshObstacle", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// LiveNodes, ShadowNodes and ParentNodes are parallel lists indexed by node. LiveNodes[i]
        /// is the real transform, ShadowNodes[i] is its copy, and ParentNodes[i] is the parent's
        /// index, or -1 for the root.
        /// </summary>
        private static readonly List<Transform> LiveNodes = new List<Transform>();
        private static readonly List<Transform> ShadowNodes = new List<Transform>();
        private static readonly List<int> ParentNodes = new List<int>();
        /// <summary>
        /// Local pose of every shadow node under the first clip that moved anything, used to count
        /// distinct open poses.
        /// </summary>
        private static readonly List<Vector3> OpenPositions = new List<Vector3>();
        private static readonly List<Quaternion> OpenRotations = new List<Quaternion>();
        /// <summary>
        /// Reused hit buffers; a query reports at most 32 hits and drops any beyond that.
        /// </summary>
        private static readonly Collider[] RoomHits = new Collider[32];
        private static readonly RaycastHit[] FlightHits = new RaycastHit[32];

        /// <summary>
        /// Searches the door itself, then its ancestors, then its descendants, including inactive
        /// ones.
        /// </summary>
        internal static AnimatedObjectTrigger FindAnimatedTrigger(DoorLock door)
        {
            return door.GetComponent<AnimatedObjectTrigger>() ??
                door.GetComponentInParent<AnimatedObjectTrigger>() ??
                door.GetComponentInChildren<AnimatedObjectTrigger>(true);
        }

        /// <summary>
        /// Returns null when the field is missing or holds no NavMeshObstacle.
        /// </summary>
        internal static NavMeshObstacle CachedObstacle(DoorLock door)
        {
            return CachedObstacleField?.GetValue(door) as NavMeshObstacle;
        }

        /// <summary>
        /// Colliders under this root count as part of the door in the room checks, not as
        /// obstructions.
        /// </summary>
        internal static Transform NetworkRoot(DoorLock door)
        {
            NetworkObject network = door.GetComponentInParent<NetworkObject>();
            return network != null ? network.transform : door.transform;
        }

        /// <summary>
        /// parts.Animator is set even when it is null. Motion is measured only when clips exist,
        /// and that implies a non-null animator and controller, so animator.transform below has a
        /// value.
        /// </summary>
        internal static BundyDoorLeafShape Measure(DoorLock door, out BundyDoorLeafParts parts)
        {
            parts = new BundyDoorLeafParts();
            AnimatedObjectTrigger trigger = FindAnimatedTrigger(door);
            Animator animator = trigger != null ? trigger.triggerAnimator : null;
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            AnimationClip[] clips = controller != null ? controller.animationClips : null;
            BundyDoorLeafShape shape = new BundyDoorLeafShape
            {
                HasTwinDoor = door.twinDoor != null,
                HasDoorTrigger = door.doorTrigger != null,
                HasDoorTriggerB = door.doorTriggerB != null,
                LeafClipCount = clips != null ? clips.Length : 0,
                HasSecondAnimator = trigger != null && trigger.triggerAnimatorB != null,
                LockHasSolid = HasEnabledSolid(door.GetComponents<Collider>()),
                LockHasInteractTrigger = door.GetComponent<InteractTrigger>() != null,
                LockHasObstacle = door.GetComponent<NavMeshObstacle>() != null,
            };
            parts.Animator = animator;

            if (shape.LeafClipCount > 0)
            {
                MeasureMotion(door, animator.transform, clips, ref shape, ref parts);
            }

            return shape;
        }

        /// <summary>
        /// Requires a leaf that was found and has an enabled non-trigger collider somewhere under
        /// it, plus a door trigger and the reflected obstacle.
        /// </summary>
        internal static bool PartsFound(DoorLock door, in BundyDoorLeafParts parts)
        {
            return parts.Leaf != null &&
                HasEnabledSolid(parts.Leaf.GetComponentsInChildren<Collider>()) &&
                door.doorTrigger != null &&
                CachedObstacle(door) != null;
        }

        /// <summary>
        /// Fills the survey one stage at a time, so the first flag left false shows where it
        /// stopped. plan keeps its default unless PlanHinge runs.
        /// </summary>
        internal static BundyDoorSawSurvey Survey(
            DoorLock door,
            Transform body,
            int areaMask,
            out BundyDoorHingePlan plan)
        {
            plan = new BundyDoorHingePlan();
            BundyDoorLeafShape shape = Measure(door, out BundyDoorLeafParts parts);
            BundyDoorSawSurvey survey = new BundyDoorSawSurvey
            {
                Leaf = BundyDoorSawRules.ClassifyLeaf(shape),
                Shape = shape,
            };

            if (survey.Leaf != BundyDoorLeafVerdict.Hinged)
            {
                return survey;
            }

            survey.PartsFound = PartsFound(door, parts);
            if (!survey.PartsFound)
            {
                return survey;
            }

            plan = PlanHinge(parts, body.position);
            // Snaps the stand point to the NavMesh within 0.25 m but rejects a snap that moves it
            // more than 0.15 m horizontally, so only a mainly vertical correction is accepted.
            if (!NavMesh.SamplePosition(plan.Stand, out NavMeshHit navHit, BodyFloorClearMetres, areaMask) ||
                BundyDoorOpener.HorizontalDistance(navHit.position, plan.Stand) > 0.15f)
            {
                return survey;
            }

            survey.StandOnNavMesh = true;
            plan.Stand = navHit.position;
            // Rebases the contact height on the snapped floor height, not on the body's height.
            plan.Contact.y = plan.Stand.y + BundyDoorSawRules.HingeSawContactHeightMetres;

            Transform root = NetworkRoot(door);
            survey.BodyRoom = HasBodyRoom(in plan, root, body);
            // The flight cast runs only when there is room for the body.
            survey.FlightRoom = survey.BodyRoom && HasFlightRoom(in parts, in plan, root, body);
            return survey;
        }

        /// <summary>
        /// -plan.Normal points away from the body's side, so the leaf flies forward and up from the
        /// body. It tips about the horizontal axis across that direction and yaws one way or the
        /// other depending on the hinge side.
        /// </summary>
        internal static void Launch(in BundyDoorHingePlan plan, out Vector3 velocity, out Vector3 angularVelocity)
        {
            Vector3 swing = -plan.Normal;
            velocity = swing * BundyDoorSawRules.LeafLaunchForwardMetresPerSecond + Vector3.up * BundyDoorSawRules.LeafLaunchUpMetresPerSecond;
            angularVelocity = Vector3.Cross(Vector3.up, swing) * BundyDoorSawRules.LeafLaunchTipRadiansPerSecond +
                Vector3.up * (plan.HingesOnLeft ? BundyDoorSawRules.LeafLaunchYawRadiansPerSecond : -BundyDoorSawRules.LeafLaunchYawRadiansPerSecond);
        }

        /// <summary>
        /// Builds a world-space oriented box from the leaf's local renderer box. Each axis is
        /// scaled by the world length of that leaf axis. Example: BoxSize (1, 2.2, 0.05) with hinge
        /// axis y, width axis x and shrink 0.1 gives (0.9, 1.98, 0.05), and at unit scale half
        /// extents of (0.45, 0.99, 0.025).
        /// </summary>
        internal static void LeafBox(
            in BundyDoorLeafParts parts,
            float shrink,
            out Vector3 centre,
            out Vector3 halfExtents,
            out Quaternion orientation)
        {
            Transform leaf = parts.Leaf;
            Vector3 right = leaf.TransformVector(Vector3.right);
            Vector3 up = leaf.TransformVector(Vector3.up);
            Vector3 forward = leaf.TransformVector(Vector3.forward);
            Vector3 size = parts.BoxSize;
            size[parts.HingeAxis] *= 1f - shrink;
            size[parts.WidthAxis] *= 1f - shrink;
            centre = leaf.TransformPoint(parts.BoxCentre);
            halfExtents = new Vector3(size.x * right.magnitude, size.y * up.magnitude, size.z * forward.magnitude) * 0.5f;
            orientation = Quaternion.LookRotation(forward, up);
        }

        private static void MeasureMotion(
            DoorLock door,
            Transform rigRoot,
            AnimationClip[] clips,
            ref BundyDoorLeafShape shape,
            ref BundyDoorLeafParts parts)
        {
            PlayableGraph graph = default;
            try
            {
                Transform root = BuildShadowRig(rigRoot);
                // Copies the rest pose onto the shadow before the Animator binds to it.
                ResetToRest();

                Animator animator = root.gameObject.AddComponent<Animator>();
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
                // Binds the new Animator to the shadow hierarchy, whose node names copy the live
                // rig's so the clip paths resolve.
                animator.Rebind();

                graph = PlayableGraph.Create("StrangerDoorLeafSample");
                // Manual mode: the graph changes the pose only when Evaluate is called.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "StrangerDoorLeafSample", animator);
                AnimationClip opened = null;

                // Counts distinct open poses. The first clip that moves anything sets the
                // reference pose, and each later moving clip whose end pose differs from that
                // reference adds one.
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] == null || !SampleEnd(clips[i], graph, output))
                    {
                        continue;
                    }

                    if (opened == null)
                    {
                        opened = clips[i];
                        StoreOpenPose();
                        shape.OpenPoseCount = 1;
                    }
                    else if (!MatchesOpenPose())
                    {
                        shape.OpenPoseCount++;
                    }
                }

                if (opened == null)
                {
                    return;
                }

                // Samples the chosen clip again, because the shadow now holds the pose of
                // whichever clip was sampled last.
                SampleEnd(opened, graph, output);
                int mover = -1;
                // Counts the topmost moved nodes, skipping any whose ancestor also moved. mover
                // keeps the last one, and it is used only when exactly one exists.
                for (int i = 0; i < LiveNodes.Count; i++)
                {
                    if (Moved(i) && !HasMovingAncestor(i))
                    {
                        shape.MoverCount++;
                        mover = i;
                    }
                }

                if (shape.MoverCount == 1)
                {
                    MeasureLeaf(door, LiveNodes[mover], ShadowNodes[mover], ref shape, ref parts);
                }
            }
            finally
            {
                // Runs on every exit, including early return and exceptions. It destroys the graph
                // and the shadow root (ShadowNodes[0]) and empties the scratch lists for the next
                // call.
                if (graph.IsValid())
                {
                    graph.Destroy();
                }
                if (ShadowNodes.Count > 0)
                {
                    UnityEngine.Object.DestroyImmediate(ShadowNodes[0].gameObject);
                }

                LiveNodes.Clear();
                ShadowNodes.Clear();
                ParentNodes.Clear();
                OpenPositions.Clear();
                OpenRotations.Clear();
            }
        }

        /// <summary>
        /// leaf is the live transform in its closed rest pose; open is its shadow copy in the open
        /// pose.
        /// </summary>
        private static void MeasureLeaf(
            DoorLock door,
            Transform leaf,
            Transform open,
            ref BundyDoorLeafShape shape,
            ref BundyDoorLeafParts parts)
        {
            shape.LockOnLeaf = door.transform.IsChildOf(leaf);
            Quaternion closed = leaf.localRotation;
            shape.RotationDegrees = Quaternion.Angle(closed, open.localRotation);
            (Quaternion.Inverse(closed) * open.localRotation).ToAngleAxis(out float _, out Vector3 axis);
            float tilt = Vector3.Angle(leaf.localToWorldMatrix.MultiplyVector(axis), Vector3.up);
            // Folds the tilt so an axis pointing down counts the same as one pointing up; for
            // example, 170° becomes 10°.
            shape.AxisTiltDegrees = Mathf.Min(tilt, 180f - tilt);
            // The shadow root shares the live rig's parent, so the two world positions can be
            // compared directly.
            shape.TranslationMetres = Vector3.Distance(leaf.position, open.position);

            if (!TryGetRendererBox(leaf, out Vector3 min, out Vector3 max))
            {
                return;
            }

            // The hinge axis is the leaf-local axis closest to the rotation axis. Of the other
            // two, the longer is the width and the shorter the thickness. Example: box (1, 2.2,
            // 0.05) with a y axis gives candidates z (0.05) and x (1), so width is x and thickness
            // is z.
            int hinge = LargestAxis(axis);
            int candidateA = (hinge + 1) % 3;
            int candidateB = (hinge + 2) % 3;
            int width = max[candidateA] - min[candidateA] >= max[candidateB] - min[candidateB] ? candidateA : candidateB;
            int thickness = width == candidateA ? candidateB : candidateA;
            shape.LeafWidth = max[width] - min[width];
            // Distance from the pivot, the leaf's local origin, to the nearer width face; it is
            // near zero when the pivot sits at an edge.
            shape.PivotToWidthFace = Mathf.Min(Mathf.Abs(min[width]), Mathf.Abs(max[width]));
            // True when the pivot lies within the leaf's thickness span.
            shape.HingeThroughThickness = min[thickness] <= 0f && max[thickness] >= 0f;

            Vector3 centre = (min + max) * 0.5f;
            parts.Leaf = leaf;
            parts.BoxCentre = centre;
            parts.BoxSize = max - min;
            parts.HingeAxis = hinge;
            parts.WidthAxis = width;
            // World displacement of the box centre between the closed and open poses; PlanHinge
            // uses it to tell pushing from pulling.
            parts.OpenSwing = open.TransformPoint(centre) - leaf.TransformPoint(centre);
        }

        /// <summary>
        /// Copies the hierarchy breadth-first, using LiveNodes as a growing queue, which is why the
        /// loop bound is read again on each pass. Only names and transforms are copied, and the
        /// copies are parented under the rig's own parent.
        /// </summary>
        private static Transform BuildShadowRig(Transform rigRoot)
        {
            Transform root = new GameObject(rigRoot.name).transform;
            LiveNodes.Add(rigRoot);
            ShadowNodes.Add(root);
            ParentNodes.Add(-1);
            root.SetParent(rigRoot.parent, false);
            for (int i = 0; i < LiveNodes.Count; i++)
            {
                Transform live = LiveNodes[i];
                for (int j = 0; j < live.childCount; j++)
                {
                    Transform child = live.GetChild(j);
                    Transform shadow = new GameObject(child.name).transform;
                    shadow.SetParent(ShadowNodes[i], false);
                    LiveNodes.Add(child);
                    ShadowNodes.Add(shadow);
                    ParentNodes.Add(i);
                }
            }

            return root;
        }

        /// <summary>
        /// Also activates each shadow node.
        /// </summary>
        private static void ResetToRest()
        {
            for (int i = 0; i < LiveNodes.Count; i++)
            {
                Transform live = LiveNodes[i];
                ShadowNodes[i].gameObject.SetActive(true);
                ShadowNodes[i].localPosition = live.localPosition;
                ShadowNodes[i].localRotation = live.localRotation;
                ShadowNodes[i].localScale = live.localScale;
            }
        }

        /// <summary>
        /// Returns true when any node differs from its live rest pose at the clip's end. Each call
        /// adds a playable to the graph, and those playables go when the graph is destroyed.
        /// </summary>
        private static bool SampleEnd(AnimationClip clip, PlayableGraph graph, AnimationPlayableOutput output)
        {
            ResetToRest();
            AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetTime(clip.isLooping
                ? Mathf.Max(0f, clip.length - LoopingClipEndOffsetSeconds)
                : clip.length);
            output.SetSourcePlayable(playable);
            graph.Evaluate();
            for (int i = 0; i < LiveNodes.Count; i++)
            {
                if (Moved(i))
                {
                    return true;
                }
            }

            return false;
        }

        private static void StoreOpenPose()
        {
            for (int i = 0; i < ShadowNodes.Count; i++)
            {
                OpenPositions.Add(ShadowNodes[i].localPosition);
                OpenRotations.Add(ShadowNodes[i].localRotation);
            }
        }

        /// <summary>
        /// Compares local position and rotation only; scale is ignored.
        /// </summary>
        private static bool MatchesOpenPose()
        {
            for (int i = 0; i < ShadowNodes.Count; i++)
            {
                if (Differs(ShadowNodes[i], OpenPositions[i], OpenRotations[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Moved(int node)
        {
            return Differs(ShadowNodes[node], LiveNodes[node].localPosition, LiveNodes[node].localRotation);
        }

        private static bool HasMovingAncestor(int node)
        {
            int parent = ParentNodes[node];
            while (parent >= 0)
            {
                if (Moved(parent))
                {
                    return true;
                }

                parent = ParentNodes[parent];
            }

            return false;
        }

        /// <summary>
        /// A node counts as changed when either its rotation or its position is beyond tolerance.
        /// </summary>
        private static bool Differs(Transform shadow, Vector3 localPosition, Quaternion localRotation)
        {
            return Quaternion.Angle(shadow.localRotation, localRotation) > BundyDoorSawRules.LeafPoseToleranceDegrees ||
                Vector3.Distance(shadow.localPosition, localPosition) > BundyDoorSawRules.LeafPoseToleranceMetres;
        }

        internal static bool IsLeafGeometry(Renderer renderer)
        {
            return renderer.enabled && renderer.gameObject.layer != MapRadarLayer;
        }

        /// <summary>
        /// Encloses the 8 corners of each qualifying renderer's local bounds in the leaf's local
        /// space. Returns false when no renderer qualifies, because min then stays at +infinity.
        /// </summary>
        private static bool TryGetRendererBox(Transform leaf, out Vector3 min, out Vector3 max)
        {
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            Matrix4x4 toDoor = leaf.worldToLocalMatrix;
            Renderer[] renderers = leaf.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!IsLeafGeometry(renderers[i]))
                {
                    continue;
                }

                Bounds bounds = renderers[i].localBounds;
                Matrix4x4 rendererToDoor = toDoor * renderers[i].transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 sign = new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = rendererToDoor.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign));
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }

            return min.x <= max.x;
        }

        /// <summary>
        /// Ties go to the lower index; for example, (0.7, 0.7, 0) gives 0.
        /// </summary>
        private static int LargestAxis(Vector3 v)
        {
            float x = Mathf.Abs(v.x);
            float y = Mathf.Abs(v.y);
            float z = Mathf.Abs(v.z);
            return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
        }

        private static bool HasEnabledSolid(Collider[] colliders)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i].enabled && !colliders[i].isTrigger)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// side is the horizontal direction from the pivot to the leaf's centre. swing is
        /// perpendicular to it and is flipped to face the body. The stand point is inset along the
        /// leaf and offset toward the body, and heights come from the body.
        /// </summary>
        private static BundyDoorHingePlan PlanHinge(in BundyDoorLeafParts parts, Vector3 body)
        {
            Vector3 pivot = parts.Leaf.position;
            Vector3 toLeaf = Vector3.ProjectOnPlane(parts.Leaf.TransformPoint(parts.BoxCentre) - pivot, Vector3.up);
            Vector3 side = toLeaf.normalized;
            Vector3 swing = Vector3.Cross(Vector3.up, side);
            if (Vector3.Dot(swing, body - pivot) < 0f)
            {
                swing = -swing;
            }

            Vector3 pull = -swing;
            Vector3 useSide = side * BundyDoorSawRules.HingeSawStandInsetMetres;
            Vector3 leafPoint = pivot + useSide;
            Vector3 stand = leafPoint + swing * BundyDoorSawRules.HingeSawStandOffMetres;
            stand.y = body.y;
            leafPoint.y = body.y + BundyDoorSawRules.HingeSawContactHeightMetres;
            return new BundyDoorHingePlan
            {
                Normal = swing,
                Stand = stand,
                Contact = leafPoint,
                HingesOnLeft = Vector3.Dot(side, Vector3.Cross(Vector3.up, pull)) > 0f,
                PushFace = Vector3.Dot(parts.OpenSwing, pull) > 0f,
            };
        }

        /// <summary>
        /// The box frame is LookRotation(inward), so local x is side. Its centre is shifted -0.15 m
        /// sideways, 1.65 m up and 0.65 m inward, so the box spans 1 m left to 0.7 m right and 0.25
        /// m to 3.05 m high.
        /// </summary>
        private static bool HasBodyRoom(in BundyDoorHingePlan plan, Transform doorRoot, Transform body)
        {
            Vector3 inward = -plan.Normal;
            Vector3 side = Vector3.Cross(Vector3.up, inward);
            Vector3 centre = plan.Stand +
                side * ((BodyRightMetres - BodyLeftMetres) * 0.5f) +
                Vector3.up * ((BodyTopMetres + BodyFloorClearMetres) * 0.5f) +
                inward * ((BodyAheadMetres - BodyBehindMetres) * 0.5f);
            Vector3 halfExtents = new Vector3(
                BodyRightMetres + BodyLeftMetres,
                BodyTopMetres - BodyFloorClearMetres,
                BodyAheadMetres + BodyBehindMetres) * 0.5f;

            int hits = Physics.OverlapBoxNonAlloc(
                centre,
                halfExtents,
                RoomHits,
                Quaternion.LookRotation(inward, Vector3.up),
                LevelLayers,
                QueryTriggerInteraction.Ignore);
            // Any hit that is neither part of the door nor part of the body means there is no
            // room.
            for (int i = 0; i < hits; i++)
            {
                if (!IsDoorOrBody(RoomHits[i], doorRoot, body))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sweeps the trimmed leaf box away from the body for the flight-clearance distance.
        /// </summary>
        private static bool HasFlightRoom(in BundyDoorLeafParts parts, in BundyDoorHingePlan plan, Transform doorRoot, Transform body)
        {
            LeafBox(in parts, FlightBoxShrink, out Vector3 centre, out Vector3 halfExtents, out Quaternion orientation);
            int hits = Physics.BoxCastNonAlloc(
                centre,
                halfExtents,
                -plan.Normal,
                FlightHits,
                orientation,
                BundyDoorSawRules.HingeSawFlightClearMetres,
                LevelLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (!IsDoorOrBody(FlightHits[i].collider, doorRoot, body))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// IsChildOf also matches the transform itself, so hits on the door root or on the body
        /// count too.
        /// </summary>
        private static bool IsDoorOrBody(Collider hit, Transform doorRoot, Transform body)
        {
            return hit == null || hit.transform.IsChildOf(doorRoot) || hit.transform.IsChildOf(body);
        }
    }
}
