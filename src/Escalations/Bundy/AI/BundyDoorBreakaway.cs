/*
 * Breaks a door's leaf away as a loose physics copy and keeps that copy matched across peers over
 * a named Netcode message. On the host, ReleaseOnHost builds and launches the copy and sends a
 * Released stage. The copy's FixedUpdate then calls SettleOnHost when it stops, which sends a
 * Rested stage. Clients receive both through OnMessage, which resolves the door and routes to
 * ApplyReleased or ApplyRested; those build their own copy through the same Apply and SpawnCopy
 * path and snap or blend it onto the host's rest pose. All per-door state lives in the static
 * Entries list, which is emptied whenever the messaging manager changes, a round ends or the
 * session disconnects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.Bundy.AI
{
    /// <summary>
    /// Turns the leaf of a door whose seal broke into a loose physics copy. The host launches the copy, watches it
    /// come to rest and sends that pose to every client; clients build their own copy and move it onto the host's
    /// rest pose.
    /// </summary>
    internal static class BundyDoorBreakaway
    {
        /// <summary>
        /// The same string is used to register the handler and to send, so host and clients must
        /// agree on it exactly.
        /// </summary>
        private const string MessageName = "TelviVia.BundyDoorBreakaway.v1";

        /// <summary>
        /// Initial byte capacity of the temporary writer in Send; if a write ran past it,
        /// WriteValueSafe would throw into Send's catch and the message would only be logged.
        /// </summary>
        private const int WriterCapacity = 64;

        private const float CopyMassKilograms = 40f;

        /// <summary>
        /// Layer given to the copy's root object; the mesh pieces keep the layers of the renderers
        /// they were copied from.
        /// </summary>
        private const int CopyLayer = 12;
        /// <summary>
        /// Bit masks set on the copy's box collider as includeLayers and excludeLayers, adding
        /// contacts with the first set of layers and dropping contacts with the second, beyond what
        /// the layer matrix alone would give.
        /// </summary>
        private const int CopyIncludeLayers = 1 << 24 | 1 << 25 | 1 << 28 | 1 << 29;
        private const int CopyExcludeLayers = 1 << 3 | 1 << 6 | 1 << 9 | 1 << 19
                                            | 1 << 20 | 1 << 23 | 1 << 30;
        /// <summary>
        /// Priority handed to the box collider so its include and exclude masks are used when they
        /// clash with the other collider's masks.
        /// </summary>
        private const int CopyLayerOverridePriority = 1;

        /// <summary>
        /// The manager the handler is registered on; Tick compares against it to spot a new session
        /// and register again.
        /// </summary>
        private static CustomMessagingManager _registeredMessaging;
        /// <summary>
        /// Lazily created parent for every copy, so ClearAll can drop them all by destroying one
        /// object.
        /// </summary>
        private static Transform _container;

        /// <summary>
        /// One Entry per door, searched linearly by reference in Find; the list is never ordered.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();

        // Doors we were told about but have not been able to resolve yet, by network object id.
        private static readonly HashSet<ulong> UnresolvedDoors = new HashSet<ulong>();

        /// <summary>
        /// Looked up once by reflection; the null-conditional SetValue calls below skip the haunt
        /// clear when the field does not exist.
        /// </summary>
        private static readonly FieldInfo HauntedDoorField = typeof(DoorLock).GetField("hauntedDoor", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// ResendRegistry is handed in here as the callback that replays door state to one joining
        /// client.
        /// </summary>
        private static readonly EscalationLateJoinResync LateJoin =
            new EscalationLateJoinResync("[Bundy]", ResendRegistry);

        /// <summary>
        /// Registers the message handler against the live messaging manager (clearing everything when it changes)
        /// and drives the late-join resync.
        /// </summary>
        internal static void Tick()
        {
            // Polled every tick, so a manager that stops listening yields null and registration
            // waits until it listens again.
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager live = manager != null && manager.IsListening ? manager.CustomMessagingManager : null;
            // Clearing before registering drops entries and copies that belonged to the previous
            // session's doors.
            if (live != null && live != _registeredMessaging)
            {
                ClearAll("NewMessagingManager");
                _registeredMessaging = live;
                live.RegisterNamedMessageHandler(MessageName, OnMessage);
            }

            // Called on every tick, even while the manager is null or not listening.
            LateJoin.Sync(manager);
        }

        /// <summary>
        /// Host side: builds and launches the loose copy once per door and sends the release to every client.
        /// Returns null when the door was already released or the copy could not be built.
        /// </summary>
        internal static BundyDoorLeafCopy ReleaseOnHost(DoorLock door, Vector3 contact, Vector3 velocity, Vector3 angularVelocity)
        {
            // The entry is created before the guard, so the door's first call always gets a fresh
            // entry to work on.
            Entry entry = FindOrAdd(door);
            if (entry.HasReleased)
            {
                return null;
            }

            BundyDoorBreakawayMessage release = new BundyDoorBreakawayMessage
            {
                Stage = BundyDoorBreakawayStage.Released,
                DoorObjectId = door.NetworkObjectId,
                DoorBehaviourId = door.NetworkBehaviourId,
                Contact = contact,
                Velocity = velocity,
                AngularVelocity = angularVelocity,
            };

            // Apply can throw partway through, after the copy was spawned; the catch destroys that
            // partial copy so no stray object is left.
            try
            {
                Apply(entry, in release, host: true);
            }
            catch (Exception exception)
            {
                BundyPlugin.Log?.LogWarning($"[Bundy] Door breakaway on '{entry.DoorName}' (host) failed: {exception.Message}");
                if (entry.Copy != null)
                {
                    UnityEngine.Object.Destroy(entry.Copy.gameObject);
                }

                entry.Copy = null;
            }

            // Covers both a thrown Apply and the no-leaf branch, where Apply returns without
            // spawning; removing the entry lets a later call try the door again from a fresh
            // entry.
            if (entry.Copy == null)
            {
                Entries.Remove(entry);
                return null;
            }

            // Stored only after a copy exists, so ResendRegistry never replays a door whose
            // release failed on the host.
            entry.Released = release;
            entry.HasReleased = true;

            Send(in entry.Released);
            return entry.Copy;
        }

        // -- client side --

        /// <summary>
        /// Client side: applies a release for a door that has no copy yet and has not failed before.
        /// </summary>
        internal static void ApplyReleased(DoorLock door, in BundyDoorBreakawayMessage message)
        {
            // FindOrAdd makes an entry even for a message that will be ignored, which keeps the
            // Failed flag tied to the door for later messages.
            Entry entry = FindOrAdd(door);
            // A door that failed once on this peer stays on its fallback; every later message for
            // it is ignored.
            if (entry.Copy != null || entry.Failed)
            {
                return;
            }

            ApplyOnClient(entry, in message);
        }

        /// <summary>
        /// Client side: moves the copy to the host's rest pose, building it first when the release never arrived.
        /// A copy that was already flying blends onto the pose; a freshly built one is placed there at once.
        /// </summary>
        internal static void ApplyRested(DoorLock door, in BundyDoorBreakawayMessage message)
        {
            Entry entry = FindOrAdd(door);
            if (entry.HasRested || entry.Failed)
            {
                return;
            }

            // A copy already here means the Released stage arrived and the copy is in flight, so
            // it should glide rather than jump.
            bool alreadyKicked = entry.Copy != null;
            if (!alreadyKicked)
            {
                // Builds the copy straight from the Rested message; Apply sees the Rested stage
                // and leaves the body without velocities, and MoveToRest below places it.
                ApplyOnClient(entry, in message);
            }

            // Null when the build failed or no leaf was found; the fallback has already run, so
            // there is nothing to move.
            if (entry.Copy == null)
            {
                return;
            }

            entry.Rested = message;
            entry.HasRested = true;

            // Measured before the move to log how far this peer's simulation drifted from the
            // host, for example a copy 0.4 m short of the host's pose logs 0.40 m.
            float gap = Vector3.Distance(entry.Copy.transform.position, message.RestPosition);
            entry.Copy.MoveToRest(message.RestPosition, message.RestRotation, blend: alreadyKicked);
            BundyPlugin.Log?.LogInfo(
                $"[Bundy] Door leaf copy of '{entry.DoorName}' moved to the host's rest pose ({gap:F2} m)");
        }

        /// <summary>
        /// Host only: sends a message to every client, or to one client when <paramref name="targetClientId"/> is set.
        /// </summary>
        internal static void Send(in BundyDoorBreakawayMessage message, ulong? targetClientId = null)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Clients and stopped sessions return quietly, so callers on any peer may call Send
            // without checking the role first.
            if (!NetRole.IsServerOrHost() || manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                return;
            }

            using FastBufferWriter writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
            try
            {
                // The field order written here must match the read order in OnMessage exactly:
                // stage byte, object id, behaviour id, then the stage's own payload.
                byte stage = (byte)message.Stage;
                writer.WriteValueSafe(in stage);
                writer.WriteValueSafe(in message.DoorObjectId);
                writer.WriteValueSafe(in message.DoorBehaviourId);
                // Any stage other than Released is written as a rest pose; OnMessage rejects
                // unknown stages on the reading side.
                if (message.Stage == BundyDoorBreakawayStage.Released)
                {
                    writer.WriteValueSafe(in message.Contact);
                    writer.WriteValueSafe(in message.Velocity);
                    writer.WriteValueSafe(in message.AngularVelocity);
                }
                else
                {
                    writer.WriteValueSafe(in message.RestPosition);
                    writer.WriteValueSafe(in message.RestRotation);
                }

                if (targetClientId != null)
                {
                    // ReliableSequenced keeps messages to one client in order, so a Rested stage
                    // never overtakes the Released stage for the same door.
                    manager.CustomMessagingManager.SendNamedMessage(
                        MessageName, targetClientId.Value, writer, NetworkDelivery.ReliableSequenced);
                    return;
                }

                manager.CustomMessagingManager.SendNamedMessageToAll(
                    MessageName, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception exception)
            {
                BundyPlugin.Log?.LogWarning($"[Bundy] Door breakaway {message.Stage} send failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Destroys every copy and forgets every door.
        /// </summary>
        internal static void ClearAll(string hook)
        {
            int destroyed = 0;
            // Copies already destroyed elsewhere compare equal to null under Unity's check and are
            // skipped, so the count covers only copies destroyed here.
            for (int index = 0; index < Entries.Count; index++)
            {
                if (Entries[index].Copy == null)
                {
                    continue;
                }

                destroyed++;
                // Destroy takes effect at the end of the frame, so the objects still exist for the
                // rest of this frame.
                UnityEngine.Object.Destroy(Entries[index].Copy.gameObject);
            }

            Entries.Clear();
            UnresolvedDoors.Clear();
            if (_container != null)
            {
                // The copies are children of the container, so this also removes any copy the loop
                // above did not reach.
                UnityEngine.Object.Destroy(_container.gameObject);
            }

            _container = null;

            if (destroyed > 0)
            {
                BundyPlugin.Log?.LogInfo($"[Bundy] Door leaf copies cleared: {destroyed} ({hook})");
            }
        }

        /// <summary>
        /// True only while a copy exists; a door that took the no-leaf fallback, or whose copy was
        /// destroyed, reports false.
        /// </summary>
        internal static bool IsReleased(DoorLock door)
        {
            return Find(door)?.Copy != null;
        }

        /// <summary>
        /// The loose leaf copy a released door left behind.
        /// </summary>
        internal static bool TryGetCopy(DoorLock door, out GameObject copy)
        {
            // Unity's overloaded null check turns a destroyed copy into a false result.
            BundyDoorLeafCopy found = Find(door)?.Copy;
            copy = found != null ? found.gameObject : null;
            return copy != null;
        }

        /// <summary>
        /// The nearest recently spawned copy whose spawn box lies within <paramref name="radius"/> of
        /// <paramref name="point"/>, measured horizontally.
        /// </summary>
        internal static bool TryGetCopyNear(Vector3 point, float radius, out BundyDoorLeafCopy copy)
        {
            copy = null;
            // Distances are compared squared to avoid square roots; the radius sets the first
            // threshold, so a point exactly at the radius still matches.
            float best = radius * radius;
            for (int index = 0; index < Entries.Count; index++)
            {
                Entry candidate = Entries[index];
                // Only copies spawned within the last RestCapSeconds (8 s) count, the same window
                // in which the host may still be watching them settle.
                if (candidate.Copy == null || Time.time - candidate.SpawnedAt > BundyDoorLeafCopy.RestCapSeconds)
                {
                    continue;
                }

                Vector3 extents = candidate.SpawnBoxHalfExtents;
                // Moves the point into the spawn box's own frame so the box can be clamped axis by
                // axis.
                Vector3 local = Quaternion.Inverse(candidate.SpawnBoxOrientation) * (point - candidate.SpawnBoxCentre);
                // Clamping gives the box point nearest to the query point; a point inside the box
                // is its own nearest point and gives zero distance.
                Vector3 nearest = Vector3.Min(Vector3.Max(local, -extents), extents);
                // The vertical component is dropped, so height differences never count. Example:
                // half extents (0.5, 1, 0.05), point 2 m along the box's local x gives nearest x
                // 0.5 and a gap of 1.5 m, squared 2.25, which passes a 2 m radius (4).
                Vector3 along = Vector3.ProjectOnPlane(
                    candidate.SpawnBoxCentre + candidate.SpawnBoxOrientation * nearest - point, Vector3.up);
                if (along.sqrMagnitude > best)
                {
                    continue;
                }

                // Tightening the bound means a later candidate replaces this one only if it is
                // strictly nearer.
                best = along.sqrMagnitude;
                copy = candidate.Copy;
            }

            return copy != null;
        }

        /// <summary>
        /// Host side: the copy has come to rest; its pose is recorded and sent to every client.
        /// </summary>
        internal static void SettleOnHost(BundyDoorLeafCopy copy, float seconds)
        {
            Entry entry = null;
            // The loop stops at the first match, found by reference to the copy.
            for (int index = 0; index < Entries.Count && entry == null; index++)
            {
                if (Entries[index].Copy == copy)
                {
                    entry = Entries[index];
                }
            }

            // Guards against a second settle report; FixedUpdate also stops once the body is
            // kinematic.
            if (entry == null || entry.HasRested)
            {
                return;
            }

            Transform rested = copy.transform;
            // The ids are copied from the stored release so the Rested stage addresses the same
            // door on every client.
            entry.Rested = new BundyDoorBreakawayMessage
            {
                Stage = BundyDoorBreakawayStage.Rested,
                DoorObjectId = entry.Released.DoorObjectId,
                DoorBehaviourId = entry.Released.DoorBehaviourId,
                RestPosition = rested.position,
                RestRotation = rested.rotation,
            };
            entry.HasRested = true;
            // Sent after HasRested is set, so a client joining later is replayed this rest pose
            // rather than the launch.
            Send(in entry.Rested);
            BundyPlugin.Log?.LogInfo($"[Bundy] Door leaf copy of '{entry.DoorName}' at rest after {seconds:F2}s at {rested.position:F2}");
        }

        // -- shared application --

        /// <summary>
        /// A client's application of a message. When it fails the copy is dropped and the door takes the no-leaf
        /// fallback once.
        /// </summary>
        private static void ApplyOnClient(Entry entry, in BundyDoorBreakawayMessage message)
        {
            try
            {
                Apply(entry, in message, host: false);
            }
            catch (Exception exception)
            {
                // Apply may have spawned the copy and switched the real leaf off before throwing;
                // the partial copy is destroyed here.
                if (entry.Copy != null)
                {
                    UnityEngine.Object.Destroy(entry.Copy.gameObject);
                }

                entry.Copy = null;
                // Marks the door so ApplyReleased and ApplyRested ignore it from now on.
                entry.Failed = true;
                BundyPlugin.Log?.LogWarning(
                    $"[Bundy] Door breakaway on '{entry.DoorName}' (client) failed: {exception.Message}; the door takes the no-leaf fallback on this peer");
                // FellBack is set by ApplyFallback itself, so the animator change and the fallback
                // run at most once per entry.
                if (entry.FellBack)
                {
                    return;
                }

                AnimatedObjectTrigger trigger = BundyDoorLeaf.FindAnimatedTrigger(entry.Door);
                if (trigger != null && trigger.triggerAnimator != null)
                {
                    // SwitchOff may have disabled this animator before the failure; switching it
                    // back on lets the fallback's door animation play.
                    trigger.triggerAnimator.enabled = true;
                }

                ApplyFallback(entry);
            }
        }

        /// <summary>
        /// One peer's work for one released door: spawn the copy, switch the real leaf off and, for a release,
        /// launch the copy with the delivered velocities.
        /// </summary>
        private static void Apply(Entry entry, in BundyDoorBreakawayMessage message, bool host)
        {
            // Host and client share this path; the host flag only changes the log text, whether
            // the fallback runs and whether the copy watches for rest.
            string peer = host ? "host" : "client";
            BundyDoorLeaf.Measure(entry.Door, out BundyDoorLeafParts parts);
            if (parts.Leaf == null)
            {
                // The fallback is client only: on the host the entry keeps no copy and
                // ReleaseOnHost drops it.
                bool opened = !host && ApplyFallback(entry);
                BundyPlugin.Log?.LogInfo(
                    $"[Bundy] Door breakaway on '{entry.DoorName}' ({peer}): no hinged leaf found, nothing switched off" +
                    (opened ? "; the door opened on this peer" : string.Empty));
                return;
            }

            // The copy is spawned before the leaf is switched off, so the leaf's own colliders are
            // still enabled and are among those the copy ignores in SpawnCopy.
            SpawnCopy(entry, in parts, host);
            SwitchOff(entry.Door, in parts);
            // A Rested message carries no velocities, so the copy is left still for ApplyRested to
            // place.
            if (message.Stage == BundyDoorBreakawayStage.Rested)
            {
                BundyPlugin.Log?.LogInfo(
                    $"[Bundy] Door breakaway on '{entry.DoorName}' ({peer}): leaf parts off, loose copy placed at the host's rest pose");
                return;
            }

            // The body is still non-kinematic here, so the delivered velocities launch it the same
            // way on every peer that applies a release.
            entry.Copy.Body.velocity = message.Velocity;
            entry.Copy.Body.angularVelocity = message.AngularVelocity;
            BundyPlugin.Log?.LogInfo(
                $"[Bundy] Door breakaway on '{entry.DoorName}' ({peer}): leaf parts off, loose copy launched from {message.Contact:F2}");
        }

        /// <summary>
        /// Hides the real leaf, disables its colliders, triggers and obstacles, and unlocks the door.
        /// </summary>
        private static void SwitchOff(DoorLock door, in BundyDoorLeafParts parts)
        {
            Transform leaf = parts.Leaf;
            // Stopping the animator keeps it from driving the now hidden leaf.
            if (parts.Animator != null)
            {
                parts.Animator.enabled = false;
            }

            // includeInactive is true so parts on inactive children are also switched off and
            // cannot reappear when those children are activated.
            foreach (Renderer renderer in leaf.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in leaf.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            // Cleared at the same moment as the leaf vanishes so the door no longer reports itself
            // locked or haunted.
            ClearLockAndHaunt(door);
            SwitchOffTriggers(door);
            foreach (InteractTrigger trigger in leaf.GetComponentsInChildren<InteractTrigger>(true))
            {
                trigger.interactable = false;
            }

            // Both the door's cached obstacle and any obstacles under the leaf are removed, so
            // navigation treats the doorway as open.
            SwitchOff(BundyDoorLeaf.CachedObstacle(door));
            foreach (NavMeshObstacle slabObstacle in leaf.GetComponentsInChildren<NavMeshObstacle>(true))
            {
                SwitchOff(slabObstacle);
            }

            AnimatedObjectTrigger animatedTrigger = BundyDoorLeaf.FindAnimatedTrigger(door);
            if (animatedTrigger != null)
            {
                // Only the flag is set, without driving the animator, so the trigger reports an
                // open door while the leaf stays hidden.
                animatedTrigger.boolValue = true;
            }
        }

        /// <summary>
        /// The no-leaf path: makes the door openable on this peer by whatever mechanism it has. Returns whether the
        /// door's animation was started here.
        /// </summary>
        private static bool ApplyFallback(Entry entry)
        {
            DoorLock door = entry.Door;
            // Read before FellBack is set, so only the first call can start the animation.
            bool first = !entry.FellBack;
            entry.FellBack = true;

            HauntedDoorField?.SetValue(door, false);
            AnimatedObjectTrigger trigger = BundyDoorLeaf.FindAnimatedTrigger(door);
            // Without an animated trigger the only way to open is the door's own unlock, which
            // runs only when the door is locked; this branch never counts as an animation started
            // here.
            if (trigger == null || trigger.triggerAnimator == null)
            {
                if (!door.isLocked)
                {
                    return false;
                }

                try
                {
                    door.UnlockDoor();
                }
                catch (Exception exception)
                {
                    BundyPlugin.Log?.LogWarning($"[Bundy] Door breakaway on '{entry.DoorName}' (client): vanilla unlock failed: {exception.Message}");
                }

                return false;
            }

            // The triggers are switched off so no one can close the door again after it was forced
            // open.
            door.isLocked = false;
            SwitchOffTriggers(door);

            // Skips doors already shown open, such as one SwitchOff marked before a failure, so
            // the animation is not started twice.
            if (!first || (trigger.isBool && trigger.boolValue))
            {
                return false;
            }

            // A bool trigger keeps its flag in step with the animator; a plain trigger fires once.
            if (trigger.isBool)
            {
                trigger.boolValue = true;
                trigger.triggerAnimator.SetBool(trigger.animationString, true);
            }
            else
            {
                trigger.triggerAnimator.SetTrigger(trigger.animationString);
            }

            return true;
        }

        private static void ClearLockAndHaunt(DoorLock door)
        {
            // Shared by SwitchOff; the field write is skipped when reflection found no such field.
            HauntedDoorField?.SetValue(door, false);
            door.isLocked = false;
        }

        /// <summary>
        /// Makes both of the door's interact triggers non-interactable.
        /// </summary>
        private static void SwitchOffTriggers(DoorLock door)
        {
            if (door.doorTrigger != null)
            {
                door.doorTrigger.interactable = false;
            }

            if (door.doorTriggerB != null)
            {
                door.doorTriggerB.interactable = false;
            }
        }

        private static void SwitchOff(NavMeshObstacle obstacle)
        {
            if (obstacle == null)
            {
                return;
            }

            // Carving is turned off as well as the component, so the obstacle no longer cuts a
            // hole in the navmesh.
            obstacle.carving = false;
            obstacle.enabled = false;
        }

        /// <summary>
        /// Builds the loose copy of the leaf: its mesh pieces, one box collider fitted to the leaf box and a
        /// rigidbody, at the leaf's position with the box's orientation.
        /// </summary>
        private static void SpawnCopy(Entry entry, in BundyDoorLeafParts parts, bool host)
        {
            // The box measured here is kept on the entry for TryGetCopyNear and sizes the collider
            // below.
            BundyDoorLeaf.LeafBox(in parts, 0f, out Vector3 boxCentre, out Vector3 boxHalfExtents, out Quaternion boxOrientation);
            entry.SpawnBoxCentre = boxCentre;
            entry.SpawnBoxHalfExtents = boxHalfExtents;
            entry.SpawnBoxOrientation = boxOrientation;
            entry.SpawnedAt = Time.time;
            Transform leaf = parts.Leaf;
            GameObject copyObject = new GameObject("StrangerDoorLeaf " + entry.DoorName) { layer = CopyLayer };
            // The container is a new object at the world origin, so the world position set next
            // lands where intended.
            copyObject.transform.SetParent(Container(), worldPositionStays: false);
            // The copy takes the leaf's position but the box's orientation, so the box collider
            // below lines up with the copy's axes.
            copyObject.transform.SetPositionAndRotation(leaf.position, boxOrientation);
            BundyDoorLeafCopy copy = copyObject.AddComponent<BundyDoorLeafCopy>();
            entry.Copy = copy;

            // Multiplying by each renderer's world matrix gives its pose in the copy's space, so
            // each piece appears exactly where the original part was.
            Matrix4x4 toPieces = copyObject.transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer in leaf.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // Parts that fail the leaf test or have no mesh are left out of the copy.
                if (!BundyDoorLeaf.IsLeafGeometry(renderer) || filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                GameObject piece = new GameObject(renderer.name) { layer = renderer.gameObject.layer };
                piece.transform.SetParent(copyObject.transform, worldPositionStays: false);
                SetLocalMatrix(piece.transform, toPieces * renderer.transform.localToWorldMatrix);
                piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Renderer pieceRenderer = piece.AddComponent<MeshRenderer>();
                // Shared materials and mesh are reused, so the copy draws with the same assets and
                // allocates no new ones.
                pieceRenderer.sharedMaterials = renderer.sharedMaterials;
                pieceRenderer.shadowCastingMode = renderer.shadowCastingMode;
            }

            BoxCollider cube = copyObject.AddComponent<BoxCollider>();
            // The copy's origin is the leaf position, not the box centre, so the centre is moved
            // into local space.
            cube.center = copyObject.transform.InverseTransformPoint(boxCentre);
            // Doubling the half extents gives the full size along the copy's axes, which already
            // match the box's orientation.
            cube.size = boxHalfExtents * 2f;
            cube.includeLayers = CopyIncludeLayers;
            cube.excludeLayers = CopyExcludeLayers;
            cube.layerOverridePriority = CopyLayerOverridePriority;

            Rigidbody body = copyObject.AddComponent<Rigidbody>();
            body.mass = CopyMassKilograms;
            // Continuous dynamic detection keeps a fast launched copy from passing through thin
            // walls between physics steps.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Interpolation smooths the drawn motion; Freeze turns it off once the body is
            // kinematic.
            body.interpolation = RigidbodyInterpolation.Interpolate;

            Transform networkRoot = BundyDoorLeaf.NetworkRoot(entry.Door);
            // Every collider still enabled under the door's network root, the frame and the leaf
            // among them, is ignored so the copy does not jam in its own doorway.
            foreach (Collider inherited in networkRoot.GetComponentsInChildren<Collider>())
            {
                if (inherited.enabled)
                {
                    Physics.IgnoreCollision(cube, inherited, ignore: true);
                }
            }

            // Only the host copy is told it settles here; client copies wait for MoveToRest.
            copy.Init(body, entry.DoorName, host);
        }

        /// <summary>
        /// Applies a local matrix to a transform, keeping a mirrored matrix mirrored through a negative X scale.
        /// </summary>
        private static void SetLocalMatrix(Transform target, Matrix4x4 local)
        {
            // The first three columns carry rotation and scale; their lengths become the scale and
            // their directions the rotation.
            Vector3 right = local.GetColumn(0);
            Vector3 up = local.GetColumn(1);
            Vector3 forward = local.GetColumn(2);
            // A negative triple product means a mirrored basis. Example: right (-1,0,0), up
            // (0,1,0), forward (0,0,1): cross(right, up) is (0,0,-1), its dot with forward is -1,
            // so the scale becomes (-1,1,1) with an identity rotation, which rebuilds the same
            // matrix.
            float sign = Vector3.Dot(Vector3.Cross(right, up), forward) < 0f ? -right.magnitude : right.magnitude;
            target.localPosition = local.GetColumn(3);
            target.localRotation = Quaternion.LookRotation(forward, up);
            target.localScale = new Vector3(sign, up.magnitude, forward.magnitude);
        }

        private static Transform Container()
        {
            // Unity's null check also recreates the container after ClearAll or after a scene
            // unload destroyed it.
            if (_container == null)
            {
                _container = new GameObject("StrangerDoorLeafCopies").transform;
            }

            return _container;
        }

        private static Entry Find(DoorLock door)
        {
            for (int index = 0; index < Entries.Count; index++)
            {
                // Compared by reference, so each DoorLock instance has at most one entry.
                if (ReferenceEquals(Entries[index].Door, door))
                {
                    return Entries[index];
                }
            }

            return null;
        }

        private static Entry FindOrAdd(DoorLock door)
        {
            Entry entry = Find(door);
            if (entry == null)
            {
                // The name is captured once so logs and the copy's name still work after the door
                // object is gone.
                entry = new Entry { Door = door, DoorName = door.gameObject.name };
                Entries.Add(entry);
            }

            return entry;
        }

        /// <summary>
        /// The late-join path: every released door, in its latest stage, sent to the client that joined.
        /// </summary>
        private static void ResendRegistry(ulong joiningClientId)
        {
            for (int index = 0; index < Entries.Count; index++)
            {
                Entry entry = Entries[index];
                if (!entry.HasReleased)
                {
                    continue;
                }

                // Only the latest stage is sent: a joining client that gets a Rested stage builds
                // the copy straight at the rest pose with no launch.
                BundyDoorBreakawayMessage message = entry.HasRested ? entry.Rested : entry.Released;
                Send(in message, targetClientId: joiningClientId);
            }
        }

        // Client only, from the server. Payload: one stage byte, the door's (NetworkObjectId, NetworkBehaviourId),
        // then contact, velocity and angular velocity for a release, or the rest position and rotation.
        private static void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // The host's own message is ignored, as is a message from any sender other than the
            // server.
            if (manager == null || manager.IsServer || senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }

            // Fields the chosen stage does not read stay at their defaults.
            BundyDoorBreakawayMessage message = default;
            string readError = null;
            try
            {
                reader.ReadValueSafe(out byte stage);
                message.Stage = (BundyDoorBreakawayStage)stage;
                reader.ReadValueSafe(out message.DoorObjectId);
                reader.ReadValueSafe(out message.DoorBehaviourId);
                if (message.Stage == BundyDoorBreakawayStage.Released)
                {
                    reader.ReadValueSafe(out message.Contact);
                    reader.ReadValueSafe(out message.Velocity);
                    reader.ReadValueSafe(out message.AngularVelocity);
                }
                else if (message.Stage == BundyDoorBreakawayStage.Rested)
                {
                    reader.ReadValueSafe(out message.RestPosition);
                    reader.ReadValueSafe(out message.RestRotation);
                }
                else
                {
                    // Unknown stage values are rejected here, before any door lookup.
                    readError = $"unknown stage {stage}";
                }
            }
            catch (Exception exception)
            {
                readError = exception.Message;
            }

            if (readError != null)
            {
                BundyPlugin.Log?.LogWarning($"[Bundy] Door breakaway message unreadable: {readError}");
                return;
            }

            DoorLock door = null;
            // Both ids are needed: the object id finds the spawned network object and the
            // behaviour id picks the DoorLock among its behaviours.
            if (manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(message.DoorObjectId, out NetworkObject networkObject)
                && networkObject != null)
            {
                door = networkObject.GetNetworkBehaviourAtOrderIndex(message.DoorBehaviourId) as DoorLock;
            }

            if (door == null)
            {
                // The unknown door is logged only the first time its id is seen, but every message
                // for it is dropped.
                if (UnresolvedDoors.Add(message.DoorObjectId))
                {
                    BundyPlugin.Log?.LogInfo($"[Bundy] Door breakaway {message.Stage} for unknown door {message.DoorObjectId}/{message.DoorBehaviourId} dropped");
                }

                return;
            }

            if (message.Stage == BundyDoorBreakawayStage.Released)
            {
                ApplyReleased(door, in message);
            }
            else
            {
                ApplyRested(door, in message);
            }
        }

        /// <summary>
        /// What is known about one door this round.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Door identity is by reference; see Find.
            /// </summary>
            internal DoorLock Door;
            internal string DoorName;
            /// <summary>
            /// Null until a copy is built, and again after a failed build.
            /// </summary>
            internal BundyDoorLeafCopy Copy;
            /// <summary>
            /// Set only on clients when applying a message threw; blocks further messages for the
            /// door.
            /// </summary>
            internal bool Failed;
            /// <summary>
            /// Set on the first fallback so the door animation starts at most once.
            /// </summary>
            internal bool FellBack;
            internal Vector3 SpawnBoxCentre;
            internal Vector3 SpawnBoxHalfExtents;
            internal Quaternion SpawnBoxOrientation;
            /// <summary>
            /// Time of the spawn, compared with RestCapSeconds in TryGetCopyNear.
            /// </summary>
            internal float SpawnedAt;
            /// <summary>
            /// Set only on the host; it makes ResendRegistry include the door.
            /// </summary>
            internal bool HasReleased;
            internal BundyDoorBreakawayMessage Released;
            /// <summary>
            /// Set on the host by SettleOnHost and on clients by ApplyRested; the Rested message
            /// then supersedes Released when replaying.
            /// </summary>
            internal bool HasRested;
            internal BundyDoorBreakawayMessage Rested;
        }
    }

    /// <summary>
    /// The loose copy of a broken door's leaf. On the host it watches for rest (or the time cap) and reports it;
    /// on every peer it can blend onto a rest pose sent by the host.
    /// </summary>
    internal sealed class BundyDoorLeafCopy : MonoBehaviour
    {
        /// <summary>
        /// Thresholds are compared squared in FixedUpdate, so 0.05 m/s becomes 0.0025 and 0.1 rad/s
        /// becomes 0.01.
        /// </summary>
        private const float RestSpeedMetresPerSecond = 0.05f;
        private const float RestSpinRadiansPerSecond = 0.1f;
        private const float RestHoldSeconds = 0.5f;

        /// <summary>
        /// Also bounds TryGetCopyNear's window, so a copy counts as recent only while it could
        /// still be settling.
        /// </summary>
        internal const float RestCapSeconds = 8f;
        private const float BlendSeconds = 0.5f;

        /// <summary>
        /// Minimum closing speed along the contact normal for the landing sound.
        /// </summary>
        internal const float LandingImpactMetresPerSecond = 2f;
        /// <summary>
        /// True only on the host's copy; gates settling and the landing sound.
        /// </summary>
        private bool _settlesHere;

        // One landing sound per copy.
        private bool _landed;
        private float _launchedAt;

        /// <summary>
        /// Negative means no blend is running; Update returns at once.
        /// </summary>
        private float _blendStartedAt = -1f;
        private Vector3 _blendFromPosition;
        private Vector3 _blendToPosition;
        private Quaternion _blendFromRotation;
        private Quaternion _blendToRotation;
        /// <summary>
        /// Time the copy first fell under both rest thresholds, or -1 while it is moving.
        /// </summary>
        private float _slowSince = -1f;

        internal Rigidbody Body
        {
            get;
            private set;
        }

        internal string DoorName
        {
            get;
            private set;
        }

        /// <summary>
        /// Assigned from outside; when it stays null the landing sound is skipped.
        /// </summary>
        internal BundyAIBase Kicker
        {
            get;
            set;
        }

        internal void Init(Rigidbody body, string doorName, bool settlesHere)
        {
            Body = body;
            DoorName = doorName;
            _settlesHere = settlesHere;
            _launchedAt = Time.time;
        }

        /// <summary>
        /// Freezes the body and either places it at the given pose or blends onto it.
        /// </summary>
        internal void MoveToRest(Vector3 position, Quaternion rotation, bool blend)
        {
            // Freezing first stops the physics step from fighting the placement or the blend.
            Freeze();
            if (!blend)
            {
                // Placed directly, as for a copy built from a Rested message with no flight to
                // smooth over.
                transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                _blendFromPosition = transform.position;
                _blendFromRotation = transform.rotation;
                _blendToPosition = position;
                _blendToRotation = rotation;
                _blendStartedAt = Time.time;
            }
        }

        /// <summary>
        /// Settles the copy once it sleeps, stays slow for the hold time, or reaches the time cap.
        /// </summary>
        private void FixedUpdate()
        {
            // Client copies and frozen copies return here, so SettleOnHost is reached at most once
            // per copy from this method.
            if (!_settlesHere || Body.isKinematic)
            {
                return;
            }

            float now = Time.time;
            bool stationary = Body.velocity.sqrMagnitude < RestSpeedMetresPerSecond * RestSpeedMetresPerSecond
                              && Body.angularVelocity.sqrMagnitude < RestSpinRadiansPerSecond * RestSpinRadiansPerSecond;
            // Any fast step resets the clock. Example: a copy that moves under 0.05 m/s and spins
            // under 0.1 rad/s for 0.5 s in a row settles, even if the engine never puts it to
            // sleep.
            _slowSince = stationary ? (_slowSince < 0f ? now : _slowSince) : -1f;
            // The copy settles on whichever comes first: the body sleeping, the slow hold passing,
            // or 8 s since launch.
            if (!Body.IsSleeping() && (_slowSince < 0f || now - _slowSince < RestHoldSeconds) && now - _launchedAt < RestCapSeconds)
            {
                return;
            }

            // Frozen before reporting so the pose sent to clients is the pose the copy keeps.
            Freeze();
            BundyDoorBreakaway.SettleOnHost(this, now - _launchedAt);
        }

        /// <summary>
        /// Plays the landing sound once, on the first contact hard enough along its normal.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            // Only the host copy plays the sound; kinematic copies no longer count hits.
            if (!_settlesHere || _landed || Body.isKinematic)
            {
                return;
            }

            // With no contact points the world up axis is used, so only a vertical closing speed
            // counts.
            Vector3 normal = collision.contactCount > 0 ? collision.GetContact(0).normal : Vector3.up;
            // Only the speed along the normal counts. Example: a copy falling at 3 m/s onto a
            // floor with normal up passes 2 m/s; sliding at 5 m/s with 0.5 m/s down does not.
            if (Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal)) < LandingImpactMetresPerSecond)
            {
                return;
            }

            // Set even when no kicker is assigned, so only the first hard contact can ever play.
            _landed = true;
            if (Kicker != null)
            {
                Kicker.PlayDoorLandSound(DoorName, Time.time - _launchedAt);
            }
        }

        private void Update()
        {
            if (_blendStartedAt < 0f)
            {
                return;
            }

            // Weight rises linearly over 0.5 s; 0.25 s into the blend the copy sits halfway in
            // position and rotation.
            float weight = Mathf.Clamp01((Time.time - _blendStartedAt) / BlendSeconds);
            transform.SetPositionAndRotation(
                Vector3.Lerp(_blendFromPosition, _blendToPosition, weight),
                Quaternion.Slerp(_blendFromRotation, _blendToRotation, weight));
            // Ending at a weight of exactly 1 leaves the copy on the target pose before the blend
            // stops.
            if (weight >= 1f)
            {
                _blendStartedAt = -1f;
            }
        }

        private void Freeze()
        {
            // A kinematic body no longer reacts to forces, which FixedUpdate and OnCollisionEnter
            // both test.
            Body.isKinematic = true;
            Body.interpolation = RigidbodyInterpolation.None;
        }
    }

    /// <summary>
    /// Clears every door copy when a round or session ends.
    /// </summary>
    [HarmonyPatch]
    internal static class BundyDoorBreakawayRoundPatches
    {
        /// <summary>
        /// Each postfix below empties all door state at a boundary where copies from the ended
        /// round would no longer match any door.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        private static void OnSetShipReadyToLand()
        {
            BundyDoorBreakaway.ClearAll("SetShipReadyToLand");
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        private static void OnShipLeave()
        {
            BundyDoorBreakaway.ClearAll("ShipLeave");
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPostfix]
        private static void OnEndOfGame()
        {
            BundyDoorBreakaway.ClearAll("EndOfGameClientRpc");
        }

        /// <summary>
        /// On disconnect the entries are cleared; Tick registers again once a new manager is
        /// listening.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void OnDisconnect()
        {
            BundyDoorBreakaway.ClearAll("Disconnect");
        }
    }
}
