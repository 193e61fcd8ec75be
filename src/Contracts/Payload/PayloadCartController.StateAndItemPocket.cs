using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Bindings;

namespace TelviVia.Contracts.Payload
{
    // Single authority for the payload cart: owns the drive handle, the drivetrain
    // simulation, ground adaptation and network state. Cart mechanism state lives in the
    // motion, ground and physics partials.
    public partial class PayloadCartController : NetworkBehaviour
    {
        private readonly NetworkVariable<ulong> _npcPusher = new NetworkVariable<ulong>(ulong.MaxValue);
        private int _npcPusherMember = -1;

        private readonly PayloadCartRouteScratch _npcStuckRouteScratch = new PayloadCartRouteScratch();
        private readonly Vector3[] _npcPlanPositions = new Vector3[NpcPlanCapacity];
        private readonly float[] _npcPlanYaws = new float[NpcPlanCapacity];
        private readonly float[] _npcPlanRuns = new float[NpcPlanCapacity];
        private readonly NpcPoseNode[] _npcSearchNodes = new NpcPoseNode[48];
        private float _npcPlanSearchedAt = -10f;
        private PayloadCartMotionMath.WheelContacts _npcPoseResultWheels = PayloadCartMotionMath.WheelContacts.Unread;
        private readonly PayloadCartRouteScratch _npcCartRouteScratch = new PayloadCartRouteScratch();
        private static readonly float[] NpcCorridorBearings = { 90f, -90f, 45f, -45f };
        private float _npcRefusedUntil = float.NegativeInfinity;
        private float _npcCorridorSearchedAt = -10f;
        private readonly Vector3[] _npcRefusedWaypoints = new Vector3[3];
        private float _npcNodeBestDistance = float.MaxValue;
        private float _npcNodeBestYawError = float.MaxValue;

        // Elevator lift sensing for the NPC driver: climb conveyors are presented to the
        // AI as hills, but only moving the cart onto the conveyor proves it is riding. The
        // centre continuity sample has to be refreshed at most once per frame.
        private int _npcElevatorFrame = -10;

        // ZENRIRIX-BLACKSITE magnet: only this cart may re-pose an attack-stowed enemy, and
        // only once it is on the rolling deck.
        private readonly NetworkVariable<ulong> _blacksiteMagnetOwner = new NetworkVariable<ulong>(ulong.MaxValue);
        private readonly NetworkVariable<bool> _stowedOnBlacksiteDeck = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<ulong> _attachedClientId = new NetworkVariable<ulong>(ulong.MaxValue);
        internal float NpcSlopeSpeedScale { get; private set; } = 1f;

        private readonly NetworkVariable<bool> _outside = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<bool> _delivered = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<bool> _failed = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<int> _cargoValue = new NetworkVariable<int>(0);
        private readonly NetworkVariable<bool> _located = new NetworkVariable<bool>(false);

        private readonly PayloadThirdPersonView _thirdPersonView = new PayloadThirdPersonView();
        // Slides the driving player's own first-person arms back home while the view is
        // pulled out; owns no restore state.
        private readonly PayloadPushViewArms _pushViewArms = new PayloadPushViewArms();
        // Other clients' static arm pose and track squeal; owns no restore state.
        private readonly RemotePushPresentation _remotePush = new RemotePushPresentation();

        private float _savedBodyAnimatorSpeed = 1f;

        // Which driven arms the model's own animator is already driving this tick, so overrides
        // on a shared bool and a locked snapshot layer do not overlap.
        private readonly PayloadPushLocomotion.SecondaryFlags _pushBodySecondary = new PayloadPushLocomotion.SecondaryFlags();
        private readonly PayloadCartGroundSampler.SampleState _groundSampleState = new PayloadCartGroundSampler.SampleState();
        // Seconds since a driver was first credited, accumulated in the server's fixed timestep,
        // per player.
        private readonly Dictionary<ulong, float> _serverPilotSeconds = new Dictionary<ulong, float>();

        // Kill zones reject per collider: inside zone... containing only rejected colliders,
        // cosmetic scenery overlaps included, is no zone at all.
        private readonly HashSet<int> _rejectedKillZoneColliders = new HashSet<int>();
        private static readonly Collider[] s_killZoneHits = new Collider[128];
        internal static readonly Vector3 MotionHalfExtents = new Vector3(0.41f, 0.625f, 0.69f);
        internal static readonly Vector3 MotionCenter = new Vector3(0f, 0.745f, 0f);
        private readonly RaycastHit[] _motionHits = new RaycastHit[64];
        private float _driveReceivedAt = -10f;
        private readonly HeldItemHider _localHeldItem = new HeldItemHider();
        private float _driverLostHandleAt = -1f;
        private float _nextLedgeHoldLogAt = -10f;
        private readonly Collider[] _motionOverlaps = new Collider[64];
        // Hull contacts collected at an unmoving start; candidate directions must not add to it.
        private readonly Collider[] _unstickContacts = new Collider[16];
        private static readonly Collider[] SpawnOverlaps = new Collider[32];
        private static int s_pocketSlot = -1;
        private static readonly Collider[] PusherOverlaps = new Collider[32];
        private static readonly RaycastHit[] PusherFloorHits = new RaycastHit[8];

        internal bool IsThirdPersonView => _thirdPersonView.IsApplied;

        private int CollectUnstickContacts(Vector3 position, Quaternion rotation)
        {
            int n = Physics.OverlapBoxNonAlloc(position + rotation * MotionCenter, MotionHalfExtents, _motionOverlaps,
                rotation, MotionMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped overlaps, so the contact set is unknown. -1 tells the
            // caller not to trust any count.
            if (n == _motionOverlaps.Length) return -1;
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                if (IgnoreMotionCollider(_motionOverlaps[i])) continue;
                // More than sixteen real hull contacts also yields -1. A partial contact list
                // would let later checks treat an uncounted collider as a blocker.
                if (count == _unstickContacts.Length) return -1;
                _unstickContacts[count++] = _motionOverlaps[i];
            }
            return count;
        }

        private bool OverlapsOnlyContacts(Vector3 position, Quaternion rotation, int contacts)
        {
            int n = Physics.OverlapBoxNonAlloc(position + rotation * MotionCenter, MotionHalfExtents, _motionOverlaps,
                rotation, MotionMask, QueryTriggerInteraction.Ignore);
            // With the buffer full, a collider outside the contact set may have been cut off, so
            // the pose cannot be proven to touch only the contacts.
            if (n == _motionOverlaps.Length) return false;
            for (int i = 0; i < n; i++)
            {
                var c = _motionOverlaps[i];
                // A candidate pose passes only if every collider it touches was already touching
                // the cart at the start. One new collider rejects it.
                if (!IgnoreMotionCollider(c) && !IsUnstickContact(c, contacts)) return false;
            }
            return true;
        }

        private bool IsUnstickContact(Collider collider, int contacts)
        {
            for (int i = 0; i < contacts; i++)
                if (ReferenceEquals(_unstickContacts[i], collider)) return true;
            return false;
        }

        private float ContactPenetration(Vector3 position, Quaternion rotation, int contacts, out Vector3 push)
        {
            push = Vector3.zero;
            float depth = 0f;
            var probe = MotionProbe;
            for (int i = 0; i < contacts; i++)
            {
                var contact = _unstickContacts[i];
                // Unity's null check also catches a contact destroyed since it was collected. Such
                // a contact adds nothing to the depth or the push.
                if (contact == null) continue;
                if (Physics.ComputePenetration(probe, position, rotation,
                    contact, contact.transform.position, contact.transform.rotation, out Vector3 dir, out float distance))
                {
                    // Push is the sum of the separation vectors, and depth is the sum of the
                    // distances. For example, 0.1 along +x and 0.05 along -x give a depth of 0.15
                    // but a push of only 0.05 along +x.
                    push += dir * distance;
                    depth += distance;
                }
            }
            return depth;
        }

        private Vector3 SweepOutOfContacts(Vector3 position, Vector3 movement, Quaternion rotation, int contacts)
        {
            float length = movement.magnitude;
            // Movement must be non-zero. A zero length would divide to a NaN direction.
            Vector3 direction = movement / length;
            int n = Physics.BoxCastNonAlloc(position + rotation * MotionCenter, MotionHalfExtents, direction, _motionHits,
                rotation, length + MotionSkin, MotionMask, QueryTriggerInteraction.Ignore);
            // A full hit buffer may hide the nearest hit, so the sweep stays at the start rather
            // than risk moving into it.
            if (n == _motionHits.Length) return position;
            float reach = length + MotionSkin;
            for (int i = 0; i < n; i++)
            {
                var c = _motionHits[i].collider;
                if (IgnoreMotionCollider(c)) continue;
                // A contact the start already touches does not stop the sweep out of it.
                if (_motionHits[i].distance <= 0f && IsUnstickContact(c, contacts)) continue;
                // Only the nearest hit that counts limits how far the cart moves.
                reach = Mathf.Min(reach, _motionHits[i].distance);
            }
            // The cart stops MotionSkin short of the hit and never goes past the requested length.
            // With a length of 1 and a hit at 0.4, it moves 0.4 minus the skin, and never below
            // zero.
            return position + direction * Mathf.Clamp(reach - MotionSkin, 0f, length);
        }

        // The motion probe is what the solver sweeps, so it is built from the cart's own
        // measured bounds — hull plus the carried player paused in the deck — rotated and
        // translated to each motion's pose. It has to match PayloadCartReach's envelope:
        // swollen collisions reject legal motion, a smaller shell reopens the overhang crush.
        private static BoxCollider MotionProbe
        {
            get
            {
                // One probe is shared by every cart. Each caller passes the pose to
                // ComputePenetration rather than moving the probe.
                if (s_motionProbe != null) return s_motionProbe;
                var go = new GameObject("PayloadCartMotionProbe");
                go.hideFlags = HideFlags.HideAndDontSave;
                // IgnoreRaycast, as CartCollisionShell does: the riding probes sit between the
                // camera and the cart, and must stay out of every camera query.
                go.layer = 2;
                // Parked far below the level, so its resting pose overlaps nothing in the scene.
                go.transform.position = new Vector3(0f, -100000f, 0f);
                s_motionProbe = go.AddComponent<BoxCollider>();
                s_motionProbe.center = MotionCenter;
                s_motionProbe.size = MotionHalfExtents * 2f;
                // As a trigger it never pushes rigidbodies, and ComputePenetration still measures
                // it against the contacts.
                s_motionProbe.isTrigger = true;
                return s_motionProbe;
            }
        }

        // A two-handed pocketed item keeps the locomotion speed multiplier out regardless of
        // whether the hands are actually armed, so the pocket stays load-bearing.
        internal static bool BlocksItemGrab(PlayerControllerB player)
        {
            // Grabbing is refused while this player is pushing and the pocket holds a two-handed
            // item.
            return PayloadPushPocketRule.BlocksItemGrab(IsLocalPlayerPushingPayload(player), PocketHoldsTwoHanded(player));
        }

        internal static bool RefusesTrigger(InteractTrigger trigger, Transform playerBody)
        {
            var player = s_pocketPlayer;
            return PayloadPushPocketRule.RefusesTrigger(
                !ReferenceEquals(player, null) && ReferenceEquals(playerBody, player.thisPlayerBody) && PocketHoldsTwoHanded(player),
                trigger.twoHandedItemAllowed, trigger.specialCharacterAnimation, trigger.isLadder, trigger.usingLadder);
        }

        private static bool PocketHoldsTwoHanded(PlayerControllerB player)
        {
            return !ReferenceEquals(s_pocketCart, null) && s_pocketItemTwoHanded && !ReferenceEquals(player, null)
                && ReferenceEquals(player, s_pocketPlayer);
        }

        // A pushed item keeps running its own playerHeldBy so kill states still resolve,
        // while the hands serve the push.
        private void PocketHeldItem(PlayerControllerB player)
        {
            bool taken = !ReferenceEquals(s_pocketCart, null);
            // An earlier cart's pocket is taken over before anything is checked, so that even an
            // empty-handed push removes the older cart's claim.
            if (taken)
            {
                // Only the newest push owns a pocket: the displaced cart's restore must not
                // fight it, and its item has left the hands the displacement already emptied.
                s_pocketCart = this;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Pocket] Waiting pocket taken over by the new push: slot {s_pocketSlot} -> {s_pocketItemSlot}.");
            }

            var held = player.currentlyHeldObjectServer;
            // Empty hands leave nothing to pocket. A taken-over pocket keeps its earlier item and
            // slots.
            if (held == null) return;

            int pocket = PayloadPushPocketRule.PocketSlot(taken, HandsBusy(player), player.currentItemSlot,
                player.FirstEmptyItemSlot(null));
            // -1 means no slot could take the item, so it stays in hand and no pocket state is
            // written.
            if (pocket == -1)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Pocket] Held item '{held.name}' stays in hand, hidden: pocket open={taken}, no empty slot or busy hands (slot {player.currentItemSlot}).");
                return;
            }

            s_pocketSlot = pocket;
            s_pocketItemSlot = player.currentItemSlot;
            s_pocketItem = held;
            // Two-handedness is recorded when the item is pocketed, because the item may no longer
            // be held when the pocket is resolved.
            s_pocketItemTwoHanded = held.itemProperties != null && held.itemProperties.twoHanded;
            s_pocketPlayer = player;
            s_pocketWaitLogged = false;
            // The owner is set last, after every other pocket field, so it is never set with
            // half-written state.
            s_pocketCart = this;
            // The switch moves the hands to the pocket slot. The item itself stays in its
            // inventory slot.
            SwitchItemSlot(player, pocket);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Pocket] Held item '{held.name}' pocketed: slot {s_pocketItemSlot} -> {pocket}, twoHanded={s_pocketItemTwoHanded}.");
        }

        // A wait defers rather than forfeits the return: the frames a round transition frees the
        // hands are where the display-button tap lands, and a strict real-hand-only switch misses
        // every one of them until the item dropped.
        private void ResolvePocket()
        {
            // Only the cart that owns the pocket resolves it. A displaced cart leaves it alone.
            if (s_pocketCart != this) return;
            var player = s_pocketPlayer;
            // With no player left, the item is dropped from the pocket bookkeeping and nothing is
            // switched.
            var outcome = PayloadPushPocketRule.Outcome.Drop;
            if (player != null)
            {
                bool playing = !player.isPlayerDead && player.isPlayerControlled && player.IsSpawned
                    && HUDManager.Instance != null;
                var held = player.currentlyHeldObjectServer;
                outcome = PayloadPushPocketRule.Resolve(
                    s_pocketSlot, s_pocketItemTwoHanded, playing, HandsBusy(player), player.currentItemSlot,
                    SlotItem(player, s_pocketSlot) == null,
                    s_pocketItem != null && SlotItem(player, s_pocketItemSlot) == s_pocketItem,
                    held != null && held.itemProperties != null && held.itemProperties.twoHanded);
            }

            if (outcome == PayloadPushPocketRule.Outcome.Wait)
            {
                if (!s_pocketWaitLogged)
                {
                    s_pocketWaitLogged = true;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload.Pocket] Pocketed item waits for free hands: slot {s_pocketSlot} -> {s_pocketItemSlot}.");
                }
                return;
            }

            // The return slot is read before ForgetPocket clears the pocket state.
            int returnSlot = s_pocketItemSlot;
            bool restore = outcome == PayloadPushPocketRule.Outcome.Restore;
            // The pocket is forgotten before the switch back, so the switch runs with no pocket
            // claim standing.
            ForgetPocket(restore ? "restored" : "left where it is");
            if (restore) SwitchItemSlot(player, returnSlot);
        }

        private void ForgetPocket(string outcome)
        {
            // Only the owning cart may clear the shared static pocket state.
            if (!ReferenceEquals(s_pocketCart, this)) return;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Pocket] Pocketed item {outcome}: slot {s_pocketSlot} -> {s_pocketItemSlot}.");
            s_pocketCart = null;
            s_pocketSlot = -1;
            s_pocketItem = null;
            s_pocketPlayer = null;
        }

        private void RestoreViewControlTips()
        {
            DiscardStaleItemTips();
            if (_viewTipLines != null && _savedViewTips != null)
            {
                for (int i = 0; i < _viewTipLines.Length; i++)
                {
                    if (_viewTipLines[i] == null) continue;
                    // Leave a tip another writer already changed; reverting it would clobber that writer.
                    if (_viewTipLines[i].text == (i == 0 ? _viewTipText : string.Empty))
                        _viewTipLines[i].text = _savedViewTips[i] ?? string.Empty;
                }
            }
            // All tip state is cleared even when nothing was restored, so the next refresh starts
            // by capturing afresh.
            _viewTipLines = null;
            _savedViewTips = null;
            _viewTipText = null;
            _viewTipItem = null;
            _viewTipPlayerDead = false;
        }

        private static void ForgetWaitingPocket()
        {
            // A round reset drops any waiting pocket without switching slots.
            if (!ReferenceEquals(s_pocketCart, null)) s_pocketCart.ForgetPocket("dropped: round reset");
        }

        private static bool HandsBusy(PlayerControllerB player)
        {
            return player.inSpecialInteractAnimation || player.isClimbingLadder
                || player.isGrabbingObjectAnimation || player.activatingItem
                || player.throwingObject || player.inTerminalMenu;
        }

        private static GrabbableObject SlotItem(PlayerControllerB player, int slot)
        {
            // The utility slot is read from ItemOnlySlot, not from the ItemSlots array.
            if (slot == UtilityItemSlot) return player.ItemOnlySlot;
            var slots = player.ItemSlots;
            // A slot out of range, or a missing slot array, reads as an empty slot rather than
            // throwing.
            return slots == null || slot < 0 || slot >= slots.Length ? null : slots[slot];
        }

        private static void SwitchItemSlot(PlayerControllerB player, int slot)
        {
            // The grab flag is cleared before the switch.
            if (player.playerBodyAnimator != null) player.playerBodyAnimator.SetBool("GrabValidated", false);
            // The local switch runs first so the hands change at once. The RPC then tells the
            // server about the same slot.
            player.SwitchToItemSlot(slot, null);
            player.SwitchToSlotServerRpc(slot);
            var item = player.currentlyHeldObjectServer;
            var source = item != null && item.itemProperties != null ? item.GetComponent<AudioSource>() : null;
            if (source != null) source.PlayOneShot(item.itemProperties.grabSFX, 0.6f);
            // Resetting the switch timer matches a manual slot change.
            player.timeSinceSwitchingSlots = 0f;
        }

        // The pusher stands FollowDistance ahead of the cart along its yaw; the spot must be free
        // of scenery, backed by a walkable floor and on the navmesh. Players and enemies never block.
        internal static bool IsPusherStandClear(Vector3 cartPosition, Quaternion rotation, out string blocker, Transform ignore = null)
        {
            blocker = null;
            int mask = PayloadCartGroundSampler.SurfaceMask;
            // Only yaw is used, so a cart pitched on a slope still puts the stand spot level ahead
            // of it. For example, with a yaw of 90 the spot is FollowDistance along +x.
            Vector3 stand = cartPosition + Quaternion.Euler(0f, rotation.eulerAngles.y, 0f) * Vector3.forward * FollowDistance;
            // The capsule starts 0.35 above the stand, so the floor the pusher stands on does not
            // count as a blocker.
            int n = Physics.OverlapCapsuleNonAlloc(stand + Vector3.up * 0.35f, stand + Vector3.up * PusherCapsuleTop,
                PusherCapsuleRadius, PusherOverlaps, mask, QueryTriggerInteraction.Ignore);
            // A saturated buffer cannot be checked in full, so the spot counts as blocked.
            if (n == PusherOverlaps.Length)
            {
                blocker = "<too many colliders>";
                return false;
            }

            for (int i = 0; i < n; i++)
            {
                var hit = PusherOverlaps[i];
                // Entries are cleared as they are read, so the shared static buffer holds no scene
                // references between calls.
                PusherOverlaps[i] = null;
                if (hit == null) continue;
                if (ignore != null && (hit.transform == ignore || hit.transform.IsChildOf(ignore))) continue;
                if (hit.GetComponentInParent<PlayerControllerB>() != null || hit.GetComponentInParent<EnemyAI>() != null) continue;
                // The first blocker's name is reported, and the loop still clears the remaining
                // buffer entries.
                if (blocker == null) blocker = hit.name;
            }
            if (blocker != null) return false;

            // Clear air is not enough; the spot needs a floor under it.
            if (!TryFindPusherFloor(stand, mask, ignore))
            {
                blocker = "<no floor under pusher>";
                return false;
            }
            // The spot must lie within 0.5 of the navmesh.
            if (!NavMesh.SamplePosition(stand, out NavMeshHit _, 0.5f, NavMesh.AllAreas))
            {
                blocker = "<no navmesh under pusher>";
                return false;
            }
            return true;
        }

        private static bool TryFindPusherFloor(Vector3 stand, int mask, Transform ignore)
        {
            // The ray starts 0.5 above the stand and runs 1 unit, so it finds a floor up to 0.5
            // below the stand.
            Vector3 origin = stand + Vector3.up * 0.5f;
            if (ignore == null)
            {
                return Physics.Raycast(origin, Vector3.down, out RaycastHit floor, 1f, mask, QueryTriggerInteraction.Ignore)
                    && floor.normal.y >= 0.5f;
            }

            // With an ignored transform the nearest hit may belong to it, so every hit is
            // examined. RaycastNonAlloc does not sort its hits.
            int n = Physics.RaycastNonAlloc(new Ray(origin, Vector3.down), PusherFloorHits, 1f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hit = PusherFloorHits[i];
                if (hit.collider == null) continue;
                var t = hit.collider.transform;
                if (t == ignore || t.IsChildOf(ignore)) continue;
                if (hit.normal.y >= 0.5f) return true;
            }
            return false;
        }

        private bool CanContinueLocalPush(PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            // The push continues only for the same live, controlled local player who is still
            // attached, and not while the ship is leaving or a new game is loading.
            return _localPushActive && player != null && player == _localPushPlayer && !player.isPlayerDead
                && player.isPlayerControlled && IsAttachedToLocalPlayer
                && (round == null || (!round.shipIsLeaving && !round.newGameIsLoading));
        }

        internal void ToggleLocalView()
        {
            // Toggling is refused while the push is still settling.
            if (!CanContinueLocalPush(LocalPlayer()) || _pushSettleLateUpdates > 0) return;
            if (_thirdPersonView.IsApplied)
            {
                _thirdPersonView.Disable();
                // The grab distance extended for third person is restored when going back to first
                // person.
                RestoreGrabDistance(_localPushPlayer);
            }
            else
            {
                // The grab distance is saved before third person is enabled, so the saved value is
                // the original.
                SaveAndExtendGrabDistance(_localPushPlayer);
                _thirdPersonView.Enable(_localPushPlayer);
            }
            RefreshViewControlTip();
        }

        private static string ViewToggleToken =>
            BindingLabel.Token(s_viewToggleAction ??= BindingLabel.Vanilla("ItemSecondaryUse"));

        // The push's own control tips replace the HUD's while it lasts; the originals are kept
        // to be put back when it ends.
        private void RefreshViewControlTip()
        {
            TextMeshProUGUI[] lines = HUDManager.Instance != null ? HUDManager.Instance.controlTipLines : null;
            // If the HUD's tip array was replaced, the old lines are restored before the new ones
            // are captured.
            if (lines != _viewTipLines)
            {
                RestoreViewControlTips();
                _viewTipLines = lines;
                if (lines != null)
                {
                    _savedViewTips = new string[lines.Length];
                    _viewTipItem = _localPushPlayer != null && _localPushPlayer.isHoldingObject
                        ? _localPushPlayer.currentlyHeldObjectServer : null;
                    _viewTipPlayerDead = _localPushPlayer != null && _localPushPlayer.isPlayerDead;
                    for (int i = 0; i < lines.Length; i++)
                        _savedViewTips[i] = lines[i] != null ? lines[i].text : string.Empty;
                }
            }
            // With no tip lines there is nothing to write.
            if (lines == null || lines.Length == 0) return;

            DiscardStaleItemTips();
            // A line another writer changed since the last refresh becomes the text to restore.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] != null && _viewTipText != null && lines[i].text != (i == 0 ? _viewTipText : string.Empty))
                    _savedViewTips[i] = lines[i].text;
            }

            bool applied = _thirdPersonView.IsApplied;
            string token = ViewToggleToken;
            // The text is rebuilt only when the view or the binding token changes. The token is
            // compared by reference, so any new token string triggers a rebuild.
            if (_viewTipText == null || applied != _viewTipApplied || !ReferenceEquals(token, _viewTipToken))
            {
                _viewTipApplied = applied;
                _viewTipToken = token;
                // The tip names the view the toggle switches to, not the one now shown.
                _viewTipText = (applied ? "First" : "Third") + " person : " + token;
            }

            for (int i = 0; i < lines.Length; i++)
            {
                string text = i == 0 ? _viewTipText : string.Empty;
                // A line is written only when its text differs, so an unchanged tip is not
                // rewritten.
                if (lines[i] != null && lines[i].text != text) lines[i].text = text;
            }
        }

        // The saved tips belong to the held item and life they were read under; once either
        // changes, the game writes its own tips and the saved ones are dropped.
        private void DiscardStaleItemTips()
        {
            var item = _localPushPlayer != null && _localPushPlayer.isHoldingObject
                ? _localPushPlayer.currentlyHeldObjectServer : null;
            bool dead = _localPushPlayer != null && _localPushPlayer.isPlayerDead;
            if (ReferenceEquals(item, _viewTipItem) && dead == _viewTipPlayerDead) return;
            // The saved tips are emptied instead of dropped, so a restore blanks the lines and the
            // game writes its own tips for the new item or life.
            if (_savedViewTips != null) Array.Clear(_savedViewTips, 0, _savedViewTips.Length);
            _viewTipItem = item;
            _viewTipPlayerDead = dead;
        }
    }
}
