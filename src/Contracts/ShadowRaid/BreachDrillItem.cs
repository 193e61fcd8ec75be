/*
 * Drives a drill item that is dropped onto a container lock and later falls off when the lock
 * breaks. On the server, Update catches the frame the drill is let go, looks for a free closed
 * container within reach, records this drill and an absolute finish time on that container, and
 * seats the drill at the lock anchor. Later ticks either release the drill if the container was
 * opened, or open it, publish where the drill lands and pose it there. Clients never keep their
 * own attachment state; they re-read the container whenever NotifyReplicatedContainerStateChanged
 * runs. The static LiveDrills list is shared by all instances for lookups and removals.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// The Shadow Raid drill. Dropped next to a closed shipping container's lock, the server seats
    /// it on the lock and starts the countdown; when it runs out the container opens and the drill
    /// falls to the floor in front of the doors. The attached and completed state lives on the
    /// container's network variables, so every peer poses its drill from there.
    /// </summary>
    internal sealed class BreachDrillItem : NetworkBehaviour
    {
        /// <summary>How close to a lock anchor a dropped drill must land to take hold.</summary>
        private const float AttachReachMeters = 1.6f;
        /// <summary>
        /// Used when InitializeRuntime gets a non-positive duration, and as the starting value if
        /// it is never called.
        /// </summary>
        private const float DefaultDurationSeconds = 60f;

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so it may hold unspawned drills such as the
        /// prefab; lookups filter those out.
        /// </summary>
        private static readonly List<BreachDrillItem> LiveDrills = new List<BreachDrillItem>();

        private GrabbableObject _grabbable;
        private BreachDrillScreenDisplay _screen;
        private float _durationSeconds = DefaultDurationSeconds;
        /// <summary>
        /// The held state from the previous Update; a change from true to false marks the frame the
        /// drill was let go.
        /// </summary>
        private bool _wasHeld;
        /// <summary>
        /// The completion sequence last posed from; while it equals the container's
        /// CompletedDrillSequence, repeated notifications don't move the drill again.
        /// </summary>
        private int _appliedCompletionSequence;
        /// <summary>
        /// Set after the first search so a drill without a screen renderer doesn't search its
        /// children every frame.
        /// </summary>
        private bool _screenSearched;

        /// <summary>True while the drill sits on a container lock and counts down.</summary>
        internal bool Attached => AttachedContainer != null;

        /// <summary>Seconds until the attached drill breaks the lock; 0 when not attached.</summary>
        internal float RemainingSeconds
        {
            get
            {
                BreachContainerController container = AttachedContainer;
                // Example: a finish time of 130.0 at server time 100.4 gives 29.6 s; a finish time
                // already passed clamps to 0.
                return container != null ? Mathf.Max(0f, container.AttachedDrillFinishServerTime - ServerTime) : 0f;
            }
        }

        /// <summary>
        /// Attachment is looked up from the container that names this drill's network id, so every
        /// peer reads the same answer; an unspawned drill has no id and counts as loose.
        /// </summary>
        private BreachContainerController AttachedContainer =>
            IsSpawned ? BreachContainerController.FindContainerDrilledBy(NetworkObjectId) : null;

        /// <summary>
        /// Falls back to local time when no network manager exists.
        /// </summary>
        private static float ServerTime => (float)(NetworkManager.Singleton != null
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.timeAsDouble);

        private void Awake()
        {
            _grabbable = GetComponent<GrabbableObject>();
            LiveDrills.Add(this);
        }

        public override void OnDestroy()
        {
            LiveDrills.Remove(this);
            _screen?.Dispose();
            _screen = null;
            base.OnDestroy();
        }

        /// <summary>Sets the countdown length and the name the drill shows.</summary>
        internal void InitializeRuntime(float durationSeconds, string itemName)
        {
            // A duration of 0 or less keeps the 60 s default.
            _durationSeconds = durationSeconds > 0f ? durationSeconds : DefaultDurationSeconds;
            if (_grabbable != null && !string.IsNullOrEmpty(itemName))
            {
                _grabbable.customGrabTooltip = "Grab " + itemName.ToLowerInvariant();
            }

            ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null && !string.IsNullOrEmpty(itemName))
            {
                scan.headerText = itemName;
            }
        }

        private void Update()
        {
            if (_grabbable == null)
            {
                return;
            }

            bool held = _grabbable.isHeld;
            // Only the server attaches drills and advances the countdown; clients follow the
            // container's replicated state.
            if (IsServer)
            {
                // A drill let go of this frame tries to take hold of a nearby lock.
                if (_wasHeld && !held)
                {
                    TryAttachServer();
                }

                TickAttachedServer();
            }

            _wasHeld = held;
            // The screen updates on every peer, server included.
            TickScreen();
        }

        /// <summary>
        /// Held drills are levelled on the holder's heading after the game has posed them, so the
        /// screen stays readable while walking.
        /// </summary>
        internal void ApplyHeldPoseAfterVanilla()
        {
            Transform parent = _grabbable != null ? _grabbable.parentObject : null;
            if (parent == null)
            {
                return;
            }

            // Flattening the holder's forward removes pitch; when the holder looks almost straight
            // up or down the flattened vector nearly vanishes and the rotation is left as posed.
            Vector3 forward = Vector3.ProjectOnPlane(parent.forward, Vector3.up);
            if (forward.sqrMagnitude > 1e-4f)
            {
                Vector3 offset = _grabbable.itemProperties != null ? _grabbable.itemProperties.rotationOffset : Vector3.zero;
                transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up) * Quaternion.Euler(offset);
            }
        }

        /// <summary>
        /// Clients pose every drill from the containers' replicated drill state.
        /// </summary>
        internal static void NotifyReplicatedContainerStateChanged()
        {
            // Null entries, left by destroyed objects, are skipped.
            for (int i = LiveDrills.Count - 1; i >= 0; i--)
            {
                BreachDrillItem drill = LiveDrills[i];
                if (drill != null)
                {
                    drill.ApplyReplicatedState();
                }
            }
        }

        /// <summary>The spawned drill in play, preferring one that is attached.</summary>
        internal static BreachDrillItem FindActive()
        {
            BreachDrillItem found = null;
            for (int i = 0; i < LiveDrills.Count; i++)
            {
                BreachDrillItem drill = LiveDrills[i];
                // The prefab and unspawned copies are not drills in play.
                if (drill == null || !drill.IsSpawned || drill.gameObject == BreachDrillItemRegistry.Prefab)
                {
                    continue;
                }

                if (drill.Attached)
                {
                    return drill;
                }

                // The first spawned loose drill is kept as a fallback and returned only when no
                // drill is attached.
                found ??= drill;
            }

            return found;
        }

        /// <summary>Server: despawns every spawned drill; returns how many.</summary>
        internal static int RemoveAllRuntimeDrills(string reason)
        {
            return RemoveWhere(_ => true, reason);
        }

        /// <summary>Server: despawns drills that were brought back aboard the ship.</summary>
        internal static void RemoveReturnedDrillsFromShip(string reason)
        {
            RemoveWhere(drill => drill._grabbable != null && (drill._grabbable.isInShipRoom || drill._grabbable.isInElevator), reason);
        }

        private static int RemoveWhere(Func<BreachDrillItem, bool> match, string reason)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Clients return 0 without touching anything.
            if (manager == null || !manager.IsServer)
            {
                return 0;
            }

            int removed = 0;
            // Iterates over a copy so changes to LiveDrills while drills are despawned can't
            // disturb the loop.
            foreach (BreachDrillItem drill in LiveDrills.ToArray())
            {
                if (drill == null || !drill.IsSpawned || !match(drill))
                {
                    continue;
                }

                // The container's link is cleared first so it doesn't keep naming a despawned
                // drill.
                BreachContainerController container = drill.AttachedContainer;
                if (container != null)
                {
                    container.ClearAttachedDrillServer();
                }

                drill.NetworkObject.Despawn(true);
                removed++;
            }

            if (removed > 0)
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.ShadowRaid] Removed {removed} Shadow Raid drill(s) ({reason}).");
            }

            return removed;
        }

        private void TryAttachServer()
        {
            if (Attached || !IsSpawned)
            {
                return;
            }

            BreachContainerController container = BreachContainerController.FindNearestClosedContainer(transform.position, AttachReachMeters);
            // A container already holding another drill refuses a second one.
            if (container == null || container.AttachedDrillNetworkId != 0UL)
            {
                return;
            }

            // The finish time is absolute server time; example: dropped at 100 with a 60 s
            // duration, it finishes at 160.
            container.SetAttachedDrillServer(NetworkObjectId, ServerTime + _durationSeconds);
            SeatOnLock(container);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Drill attached to container {container.NetworkId} for {_durationSeconds:0}s.");
        }

        private void TickAttachedServer()
        {
            BreachContainerController container = AttachedContainer;
            if (container == null)
            {
                return;
            }

            // A container opened some other way while drilled frees the drill without the
            // completion drop.
            if (container.IsOpen)
            {
                container.ClearAttachedDrillServer();
                ReleaseFromLock();
                return;
            }

            if (ServerTime < container.AttachedDrillFinishServerTime)
            {
                return;
            }

            Transform anchor = container.LockAnchor;
            // The drill lands 0.6 m in front of the lock along the anchor's forward.
            Vector3 drop = anchor.position + anchor.forward * 0.6f;
            // Casts 4 m down from 0.5 m above the drop point, ignoring triggers, using the game's
            // room mask when available and all layers otherwise; with no hit the drill stays at
            // the drop point.
            Vector3 floor = Physics.Raycast(drop + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0, QueryTriggerInteraction.Ignore)
                ? hit.point
                : drop;
            container.OpenContainerLocal();
            // Publishing the drop and floor points lets clients pose the drill the same way; the
            // server then applies it directly.
            container.PublishDrillCompletionServer(NetworkObjectId, drop, floor, anchor.eulerAngles.y);
            ApplyCompletion(container);
        }

        private void ApplyReplicatedState()
        {
            if (!IsSpawned)
            {
                return;
            }

            // An attached state takes precedence over any earlier completion.
            BreachContainerController attached = AttachedContainer;
            if (attached != null)
            {
                SeatOnLock(attached);
                return;
            }

            BreachContainerController completed = BreachContainerController.FindContainerThatCompletedDrill(NetworkObjectId);
            // Only a completion with a sequence not yet applied re-poses the drill.
            if (completed != null && completed.CompletedDrillSequence != _appliedCompletionSequence)
            {
                ApplyCompletion(completed);
            }
        }

        private void SeatOnLock(BreachContainerController container)
        {
            Transform anchor = container.LockAnchor;
            transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            if (_grabbable != null)
            {
                // The drill can't be grabbed while seated, and its fall start and target are both
                // set to the anchor in parent space so it is held at the lock.
                _grabbable.grabbable = false;
                _grabbable.targetFloorPosition = _grabbable.transform.parent != null
                    ? _grabbable.transform.parent.InverseTransformPoint(anchor.position)
                    : anchor.position;
                _grabbable.startFallingPosition = _grabbable.targetFloorPosition;
                _grabbable.fallTime = 1f;
            }
        }

        private void ApplyCompletion(BreachContainerController container)
        {
            _appliedCompletionSequence = container.CompletedDrillSequence;
            // The floor point is raised by the registry's ground offset so the drill rests on the
            // floor.
            Vector3 floor = container.CompletedDrillFloorPosition + Vector3.up * BreachDrillItemRegistry.GroundVerticalOffset;
            transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, container.CompletedDrillDropYaw, 0f));
            ReleaseFromLock();
        }

        private void ReleaseFromLock()
        {
            if (_grabbable == null)
            {
                return;
            }

            // Converts to parent space when parented, then pins start and target to the current
            // spot so the drill stays where it was placed, grabbable again.
            Vector3 local = _grabbable.transform.parent != null
                ? _grabbable.transform.parent.InverseTransformPoint(transform.position)
                : transform.position;
            _grabbable.startFallingPosition = local;
            _grabbable.targetFloorPosition = local;
            _grabbable.fallTime = 1f;
            _grabbable.grabbable = true;
        }

        private void TickScreen()
        {
            if (_screen == null)
            {
                if (_screenSearched)
                {
                    return;
                }

                // The renderer is searched for once; the display is built only if one is found.
                _screenSearched = true;
                Renderer screen = FindScreenRenderer();
                if (screen == null)
                {
                    return;
                }

                _screen = new BreachDrillScreenDisplay(screen);
            }

            BreachContainerController container = AttachedContainer;
            if (container == null)
            {
                // A loose drill shows no time and zero progress.
                _screen.Tick(false, string.Empty, 0f);
                return;
            }

            float remaining = RemainingSeconds;
            int seconds = Mathf.CeilToInt(remaining);
            // Example: 75.2 s remaining rounds up to 76 and shows 1:16; with a 60 s duration and
            // 30 s left progress is 0.5; the floor of 1 avoids dividing by zero.
            _screen.Tick(true, $"{seconds / 60}:{seconds % 60:00}", 1f - Mathf.Clamp01(remaining / Mathf.Max(1f, _durationSeconds)));
        }

        private Renderer FindScreenRenderer()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // The first renderer whose name contains Screen, in any case, including inactive
                // ones, is taken.
                if (renderer.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return renderer;
                }
            }

            return null;
        }
    }
}
