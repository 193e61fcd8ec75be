/*
 * Runs the victim's half of a paired finisher on one player. A MonoBehaviour on the player plays a
 * sequence of registered victim clips through a PlayableGraph on an instantiated proxy rig. It
 * then shows one of three bodies: that proxy, a cloned copy of the player's body, or the player's
 * own bones retargeted from the proxy. RegisterClips fills static clip and prefab tables from an
 * asset bundle. The static Begin checks a requested sequence against those tables and adds or
 * reuses the controller; BeginInternal then saves the player's state, locks movement, builds the
 * visuals and graph, and starts an end-of-frame loop. Each frame the sequence is evaluated from
 * network time, bones are copied, the retarget root is shifted onto an anchor and the camera
 * target is refreshed. EndInternal may place the player at the proxy's release point, then
 * destroys the graph and proxies and restores every saved player setting; it is reached by
 * timeout, death, the static End helpers or destruction.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;
using Object = UnityEngine.Object;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// One instance lives on each player GameObject that has been a victim. It is added on the
    /// first Begin and reused afterwards, and EndInternal resets all per-playback state so the
    /// component can start again.
    /// </summary>
    internal sealed class BundyVictimPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Seconds added after the sequence length before LateUpdate ends playback as a timeout;
        /// for a 4.9 s sequence started at time 100, _cleanupAt is 100 + 4.9 + 0.75 = 105.65.
        /// </summary>
        private const float CleanupGraceSeconds = 0.75f;
        /// <summary>
        /// Largest horizontal distance, in metres, between the release transform and the paired
        /// origin that TryPlacePlayerAtProxyRelease accepts before it falls back to a point in
        /// front of the origin.
        /// </summary>
        private const float ProxyReleaseMaxDistance = 8f;
        /// <summary>
        /// Lower bound of the release height relative to the paired origin; the release Y is
        /// clamped between origin Y plus this value and origin Y plus the maximum offset.
        /// </summary>
        private const float ProxyReleaseMinYOffset = -1.25f;
        /// <summary>
        /// Upper bound of that clamp; with the origin at Y = 10, a release bone at Y = 16 places
        /// the player at 14.5.
        /// </summary>
        private const float ProxyReleaseMaxYOffset = 4.5f;
        /// <summary>
        /// Fraction of a clip's length after which the next clip in a sequence starts. It sets both
        /// the start offsets in BuildClipSequenceTiming and the fade-out start in
        /// UpdateVictimSequencePlayback.
        /// </summary>
        private const float SequenceTransitionStartNormalized = 0.95f;
        /// <summary>
        /// Fraction of the outgoing clip's length over which the crossfade runs. Together with the
        /// start fraction it ends the fade exactly at the clip's end, because 0.95 + 0.05 = 1.
        /// </summary>
        private const float SequenceTransitionDurationNormalized = 0.05f;
        /// <summary>
        /// Default yaw added to the paired rotation for chainsaw clips when no config value is
        /// available; ResolveVictimPlacementRotation applies it.
        /// </summary>
        private const float ChainsawAuthoredVictimYawOffsetDegrees = 180f;
        /// <summary>
        /// Default uniform scale of the chainsaw victim pair root when config has no value;
        /// ResolveChainsawVictimProxyScale clamps whatever value it uses to the 0.1–8 range.
        /// </summary>
        private const float ChainsawAuthoredVictimProxyScale = 1.75f;
        /// <summary>
        /// Static table from clip id to the clip name and proxy prefab name looked up in the
        /// bundle. The three chainsaw ids share one prefab name, so all three get the same prefab
        /// asset.
        /// </summary>
        private static readonly Dictionary<BundyVictimClipId, VictimClipDefinition> Definitions = new()
        {
            {
                BundyVictimClipId.PressUpThrow,
                new VictimClipDefinition(
                    "megajam_Paired_PressUpThrow_Vic",
                    "megajam_Paired_PressUpThrow_Vic")
            },
            {
                BundyVictimClipId.ChainsawNeckSlash,
                new VictimClipDefinition(
                    "chainsaw_Paired_Chainsaw_NeckSlash_Vic",
                    "chainsaw_ChainsawVictimProxy")
            },
            {
                BundyVictimClipId.ChainsawSawMiddle,
                new VictimClipDefinition(
                    "chainsaw_Paired_Chainsaw_SawMiddle_Vic",
                    "chainsaw_ChainsawVictimProxy")
            },
            {
                BundyVictimClipId.ChainsawStabLift,
                new VictimClipDefinition(
                    "chainsaw_Paired_Chainsaw_StabLift_Vic",
                    "chainsaw_ChainsawVictimProxy")
            }
        };
        /// <summary>
        /// Filled by RegisterClips and shared by every controller. An id can have a clip here but
        /// no entry in ProxyPrefabs when its prefab was missing from the bundle.
        /// </summary>
        private static readonly Dictionary<BundyVictimClipId, AnimationClip> Clips = new();
        /// <summary>
        /// Proxy prefab per id; Begin and IsClipReady need an entry here as well as in Clips before
        /// an id can play.
        /// </summary>
        private static readonly Dictionary<BundyVictimClipId, GameObject> ProxyPrefabs = new();
        /// <summary>
        /// Source-to-target bone pairs from the proxy rig to the player rig, used for non-chainsaw
        /// clips; every entry copies rotation only.
        /// </summary>
        private static readonly BoneRetargetMap[] RealPlayerRetargetMap =
        {
            new("pelvis", "spine", false),
            new("spine_01", "spine.001", false),
            new("spine_02", "spine.002", false),
            new("spine_03", "spine.003", false),
            new("neck_01", "spine.004", false),
            new("head", "spine.004_end", false),
            new("clavicle_l", "shoulder.L", false),
            new("upperarm_l", "arm.L_upper", false),
            new("lowerarm_l", "arm.L_lower", false),
            new("hand_l", "hand.L", false),
            new("clavicle_r", "shoulder.R", false),
            new("upperarm_r", "arm.R_upper", false),
            new("lowerarm_r", "arm.R_lower", false),
            new("hand_r", "hand.R", false),
            new("thigh_l", "thigh.L", false),
            new("calf_l", "shin.L", false),
            new("foot_l", "foot.L", false),
            new("thigh_r", "thigh.R", false),
            new("calf_r", "shin.R", false),
            new("foot_r", "foot.R", false)
        };
        /// <summary>
        /// Same pairs as RealPlayerRetargetMap, except that the pelvis also copies world position.
        /// Chainsaw clips therefore move the target's pelvis with the proxy's pelvis instead of
        /// only rotating it.
        /// </summary>
        private static readonly BoneRetargetMap[] ChainsawRealPlayerRetargetMap =
        {
            new("pelvis", "spine", true),
            new("spine_01", "spine.001", false),
            new("spine_02", "spine.002", false),
            new("spine_03", "spine.003", false),
            new("neck_01", "spine.004", false),
            new("head", "spine.004_end", false),
            new("clavicle_l", "shoulder.L", false),
            new("upperarm_l", "arm.L_upper", false),
            new("lowerarm_l", "arm.L_lower", false),
            new("hand_l", "hand.L", false),
            new("clavicle_r", "shoulder.R", false),
            new("upperarm_r", "arm.R_upper", false),
            new("lowerarm_r", "arm.R_lower", false),
            new("hand_r", "hand.R", false),
            new("thigh_l", "thigh.L", false),
            new("calf_l", "shin.L", false),
            new("foot_l", "foot.L", false),
            new("thigh_r", "thigh.R", false),
            new("calf_r", "shin.R", false),
            new("foot_r", "foot.R", false)
        };

        /// <summary>
        /// Player and enemy of the current playback. Both are set in BeginInternal and cleared by
        /// EndInternal, and LateUpdate ends playback when either becomes null or the enemy dies.
        /// </summary>
        private PlayerControllerB _player;
        private BundyAIBase _bundy;
        /// <summary>
        /// First id of the sequence. End and IsActive compare against this value only, and it is
        /// the key used to look up the proxy prefab.
        /// </summary>
        private BundyVictimClipId _clipId;
        /// <summary>
        /// Whole requested sequence of ids, parallel to _clips.
        /// </summary>
        private BundyVictimClipId[] _clipSequence = Array.Empty<BundyVictimClipId>();
        private AnimationClip _clip;
        private AnimationClip[] _clips = Array.Empty<AnimationClip>();
        /// <summary>
        /// Start offset in seconds of each clip on the shared sequence timeline, built by
        /// BuildClipSequenceTiming.
        /// </summary>
        private float[] _clipSequenceStartTimes = Array.Empty<float>();
        /// <summary>
        /// Start of the last clip plus its length; elapsed time is clamped to this value, and the
        /// timeout is sized from it.
        /// </summary>
        private float _clipSequenceLength;
        /// <summary>
        /// Index of the clip with the largest weight at the last evaluation, used for logs and
        /// debug state.
        /// </summary>
        private int _currentClipSequenceIndex;
        /// <summary>
        /// Time.frameCount of the last evaluation, so unforced calls evaluate at most once per
        /// frame; -1 lets the first call through.
        /// </summary>
        private int _lastSequenceEvaluationFrame = -1;
        /// <summary>
        /// Chooses where the retargeted body is anchored. A source-driven mode follows the proxy
        /// pelvis; any other mode uses the enemy's hands through ResolveBundyCarryAnchorPosition.
        /// </summary>
        private BundyVictimAnchorMode _anchorMode;
        /// <summary>
        /// Graph, mixer and per-clip playables are created together by CreateVictimSequenceGraph
        /// and released together by DestroyGraph.
        /// </summary>
        private PlayableGraph _graph;
        private AnimationMixerPlayable _sequenceMixer;
        private AnimationClipPlayable[] _clipPlayables = Array.Empty<AnimationClipPlayable>();
        /// <summary>
        /// Reused scratch buffer of raw weights, reallocated only when the clip count changes.
        /// </summary>
        private float[] _sequenceWeights = Array.Empty<float>();
        /// <summary>
        /// Set only after the graph is built in BeginInternal; the static helpers and LateUpdate
        /// treat the controller as idle while it is false.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Parent object placed at the paired origin. The authored proxy, the cloned player and the
        /// overlays hang below it, so destroying it removes them all.
        /// </summary>
        private GameObject _victimPairRoot;
        private GameObject _victimVisualProxy;
        private GameObject _playerVisualProxy;
        private GameObject _playerIdentityOverlayRoot;
        /// <summary>
        /// Animator of the authored proxy that the graph drives; its bones are the source of every
        /// retarget binding.
        /// </summary>
        private Animator _victimProxyAnimator;
        /// <summary>
        /// Transform the death camera follows. It is replaced as the visual branch changes, and
        /// when it is null the camera falls back to the real player's spine.
        /// </summary>
        private Transform _proxyCameraTarget;
        /// <summary>
        /// Chosen retarget root inside the cloned player, together with the scoring text that
        /// explains the choice; both are kept for the branch log.
        /// </summary>
        private Transform _clonedPlayerTargetRoot;
        private string _clonedPlayerTargetRootReason;
        /// <summary>
        /// True when a visible body other than the real player is shown. It decides whether the
        /// real renderers are hidden and which branches BeginInternal still tries.
        /// </summary>
        private bool _proxyHasVisibleRenderers;
        /// <summary>
        /// True once at least ten bindings have resolved. It is set both when the target is the
        /// real body and when it is the cloned player.
        /// </summary>
        private bool _retargetRealPlayerBody;
        /// <summary>
        /// True only when the bindings target the cloned-player proxy.
        /// </summary>
        private bool _retargetVisiblePlayerProxy;
        /// <summary>
        /// Upward offset applied to the pair root; it is set through ApplyActivePresentationLift
        /// and is never below zero.
        /// </summary>
        private float _presentationLiftY;
        /// <summary>
        /// Bone moved as a whole each frame so that the anchor bone lands on the desired anchor; it
        /// is the target root passed to TryConfigureVictimRetarget.
        /// </summary>
        private Transform _realPlayerRetargetRootBone;
        /// <summary>
        /// Bone on the target rig whose position must match the desired anchor.
        /// </summary>
        private Transform _realPlayerRetargetAnchorBone;
        /// <summary>
        /// Bone on the proxy rig that serves as the desired anchor in source-driven modes and as
        /// the first choice of release transform.
        /// </summary>
        private Transform _sourceRetargetAnchorBone;
        /// <summary>
        /// Enemy bones found by name for the hand-contact anchor. Any of them may be null, and the
        /// anchor code falls back step by step.
        /// </summary>
        private Transform _bundyLeftHand;
        private Transform _bundyRightHand;
        private Transform _bundyCarryReference;
        /// <summary>
        /// Handle of the end-of-frame loop. While it is non-null, unforced
        /// UpdateVictimSequencePlayback calls return early, so only the loop evaluates the graph.
        /// </summary>
        private Coroutine _endOfFrameFollowRoutine;
        /// <summary>
        /// Network time at which the sequence started; GetElapsedSeconds subtracts it from the
        /// current server time, so every client computes the same clip time.
        /// </summary>
        private double _networkStartTime;
        /// <summary>
        /// World position and yaw-only rotation of the pairing; the rotation is flattened on Begin
        /// so pitch and roll never reach placement.
        /// </summary>
        private Vector3 _pairedOrigin;
        private Quaternion _pairedRotation;
        /// <summary>
        /// Time.time at which LateUpdate ends playback as a timeout.
        /// </summary>
        private float _cleanupAt;
        /// <summary>
        /// True when the body animator sits on a different transform from the player root; in that
        /// case the root is pinned to the origin on every LateUpdate.
        /// </summary>
        private bool _lockPlayerRootDuringPlayback;
        /// <summary>
        /// Root and body animator positions at start, used only to report in the end log how far
        /// each one moved.
        /// </summary>
        private Vector3 _startPosition;
        private Vector3 _startAnimatorPosition;
        /// <summary>
        /// Values from the last evaluation, used by the debug logs and the debug state string.
        /// </summary>
        private float _currentSequenceElapsed;
        private float _currentClipLocalTime;
        private float _currentClipWeight;
        /// <summary>
        /// Time.time thresholds that limit each of the two sync-debug logs to one line every 0.25
        /// s.
        /// </summary>
        private float _nextSyncDebugTickAt;
        private float _nextRetargetSyncDebugAt;
        private int _syncDebugTick;
        /// <summary>
        /// Clip index written in the last sync-debug line; a change forces a new line regardless of
        /// the throttle.
        /// </summary>
        private int _lastSyncDebugPhaseIndex = -1;
        /// <summary>
        /// Set when a chainsaw clip falls back to showing the authored proxy; it flips
        /// ShouldShowAuthoredProxyRenderers and UsesAuthoredChainsawProxyOnly to true.
        /// </summary>
        private bool _forceAuthoredChainsawProxyFallback;

        /// <summary>
        /// Player settings captured by SavePlayerState before anything changes them, and written
        /// back by RestorePlayerState.
        /// </summary>
        private bool _savedInSpecialInteractAnimation;
        private bool _savedSnapToServerPosition;
        private bool _savedDisableMoveInput;
        private bool _savedDisableLookInput;
        private bool _savedDisableSyncInAnimation;
        private bool _savedFreeRotationInInteractAnimation;
        private EnemyAI _savedInAnimationWithEnemy;
        /// <summary>
        /// Saved animator flags; a missing animator counts as enabled, so restoring never disables
        /// something that was not there.
        /// </summary>
        private bool _savedAnimatorApplyRootMotion;
        private bool _savedAnimatorEnabled;
        /// <summary>
        /// Renderers disabled by HideRealPlayerVisuals, each with its previous enabled flag and
        /// shadow mode.
        /// </summary>
        private readonly List<RendererState> _hiddenRendererStates = new();
        /// <summary>
        /// Active source-to-target bone bindings that ApplyRealPlayerRetarget applies every frame.
        /// </summary>
        private readonly List<BoneRetargetBinding> _boneRetargetBindings = new();
        /// <summary>
        /// Local transform of each bound target bone before binding, one entry per bone, restored
        /// by RestoreRealPlayerRetarget.
        /// </summary>
        private readonly List<TransformState> _savedRetargetBoneStates = new();

        /// <summary>
        /// Rebuilds both static tables from the bundle. Clearing first means a null bundle leaves
        /// no clip playable. A missing clip skips its id with only a gated info line; a missing
        /// prefab logs a warning and leaves the clip registered but not ready.
        /// </summary>
        internal static void RegisterClips(AssetBundle bundle)
        {
            Clips.Clear();
            ProxyPrefabs.Clear();

            if (bundle == null)
            {
                LogWarning("Victim playable registration skipped; bundle is null.");
                return;
            }

            // Loads every clip in the bundle once, then matches each definition by exact,
            // case-sensitive name.
            AnimationClip[] clips = bundle.LoadAllAssets<AnimationClip>();
            foreach (KeyValuePair<BundyVictimClipId, VictimClipDefinition> entry in Definitions)
            {
                AnimationClip clip = FindClip(clips, entry.Value.ClipName);
                if (clip == null)
                {
                    if (BundyLogGate.Allows(BundyLogCategory.Anim, 1))
                    {
                        LogInfo($"Legacy victim playable clip not in bundle (served by the Interactions pack): '{entry.Value.ClipName}'.");
                    }
                    continue;
                }

                // The clip is stored before the prefab lookup, so an id whose prefab is missing
                // still has a clip entry.
                Clips[entry.Key] = clip;
                GameObject proxyPrefab = FindPrefab(bundle, entry.Value.ProxyPrefabName);
                if (proxyPrefab == null)
                {
                    LogWarning($"Victim playable proxy prefab missing from bundle: '{entry.Value.ProxyPrefabName}'. Clip '{entry.Value.ClipName}' will not be used.");
                    continue;
                }

                ProxyPrefabs[entry.Key] = proxyPrefab;
                LogInfo($"Registered victim playable clip '{clip.name}' ({clip.length:F2}s, humanMotion={clip.isHumanMotion}) " +
                    $"with proxy prefab '{proxyPrefab.name}'.");
            }
        }

        /// <summary>
        /// An id is playable only when both tables hold a non-null asset for it.
        /// </summary>
        internal static bool IsClipReady(BundyVictimClipId clipId)
        {
            return Clips.TryGetValue(clipId, out AnimationClip clip) &&
                   clip != null &&
                   ProxyPrefabs.TryGetValue(clipId, out GameObject proxyPrefab) &&
                   proxyPrefab != null;
        }

        /// <summary>
        /// Null or empty input counts as not ready; otherwise every id must be ready, so one
        /// missing prefab fails the whole sequence.
        /// </summary>
        internal static bool IsClipSequenceReady(params BundyVictimClipId[] clipIds)
        {
            if (clipIds == null || clipIds.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < clipIds.Length; i++)
            {
                if (!IsClipReady(clipIds[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks both actors and the sequence against the static tables, then adds the controller
        /// to the player if it is absent and hands over. It returns false without touching the
        /// player when either actor is null, the player is dead, the sequence is empty, or any id
        /// lacks a clip or prefab.
        /// </summary>
        internal static bool Begin(
            PlayerControllerB player,
            BundyAIBase bundy,
            BundyVictimClipId[] clipSequence,
            BundyVictimAnchorMode anchorMode,
            double networkStartTime,
            Vector3 pairedOrigin,
            Quaternion pairedRotation)
        {
            if (player == null || bundy == null || player.isPlayerDead)
            {
                return false;
            }

            if (clipSequence == null || clipSequence.Length == 0)
            {
                LogWarning("Victim playable begin skipped; empty clip sequence.");
                return false;
            }

            // Clips are collected in sequence order, so clips[i] plays for clipSequence[i].
            AnimationClip[] clips = new AnimationClip[clipSequence.Length];
            for (int i = 0; i < clipSequence.Length; i++)
            {
                BundyVictimClipId clipId = clipSequence[i];
                if (!Clips.TryGetValue(clipId, out AnimationClip clip) || clip == null)
                {
                    LogWarning($"Victim playable begin skipped; clip '{clipId}' is not registered.");
                    return false;
                }

                if (!ProxyPrefabs.TryGetValue(clipId, out GameObject proxyPrefab) || proxyPrefab == null)
                {
                    LogWarning($"Victim playable begin skipped; proxy prefab '{clipId}' is not registered.");
                    return false;
                }

                clips[i] = clip;
            }

            // One controller per player; a second Begin reuses it, and BeginInternal ends the
            // running playback first.
            BundyVictimPlayableController controller = player.GetComponent<BundyVictimPlayableController>();
            if (controller == null)
            {
                controller = player.gameObject.AddComponent<BundyVictimPlayableController>();
            }

            // The sequence is copied with ToArray, so later changes to the caller's array do not
            // alter the running playback.
            return controller.BeginInternal(
                player,
                bundy,
                clipSequence.ToArray(),
                clips,
                anchorMode,
                networkStartTime,
                pairedOrigin,
                pairedRotation);
        }

        /// <summary>
        /// Ends playback only when the active sequence's first clip id matches. A caller holding an
        /// id therefore cannot end a newer sequence that starts with a different clip.
        /// </summary>
        internal static void End(PlayerControllerB player, BundyVictimClipId clipId, string reason)
        {
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller != null && controller._active && controller._clipId == clipId)
            {
                controller.EndInternal(reason);
            }
        }

        /// <summary>
        /// Also keyed on the first clip id of the sequence, not on the clip currently playing.
        /// </summary>
        internal static bool IsActive(PlayerControllerB player, BundyVictimClipId clipId)
        {
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            return controller != null && controller._active && controller._clipId == clipId;
        }

        /// <summary>
        /// Ends whatever playback is active on the player, whatever its clip or enemy.
        /// </summary>
        internal static void EndActive(PlayerControllerB player, string reason)
        {
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller != null && controller._active)
            {
                controller.EndInternal(reason);
            }
        }

        /// <summary>
        /// Walks every player slot and ends playback driven by this enemy. A player with no active
        /// playback that is still marked as in animation with the enemy has only the movement locks
        /// cleared.
        /// </summary>
        internal static void EndForBundy(BundyAIBase bundy, string reason)
        {
            PlayerControllerB[] allPlayers = StartOfRound.Instance?.allPlayerScripts;
            if (allPlayers == null || bundy == null)
            {
                return;
            }

            foreach (PlayerControllerB player in allPlayers)
            {
                if (player == null)
                {
                    continue;
                }

                BundyVictimPlayableController controller = player.GetComponent<BundyVictimPlayableController>();
                if (controller != null && controller._active && controller._bundy == bundy)
                {
                    controller.EndInternal(reason);
                }
                else if (player.inAnimationWithEnemy == bundy)
                {
                    ClearBundyLocks(player, bundy);
                }
            }
        }

        /// <summary>
        /// Refreshes pose and retarget before reading, so the anchor reflects the current clip
        /// time. The refresh itself returns early when the pose was already evaluated this frame or
        /// the end-of-frame loop is running. The anchor falls back from the source anchor bone to
        /// the target anchor, the proxy root and the player root.
        /// </summary>
        internal static bool TryGetActiveSourceAnchor(PlayerControllerB player, BundyAIBase bundy, out Vector3 anchorPosition)
        {
            anchorPosition = Vector3.zero;
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller == null || !controller._active || controller._bundy != bundy)
            {
                return false;
            }

            controller.UpdateVictimSequencePlayback();
            controller.ApplyRealPlayerRetarget();
            return controller.TryGetCurrentSourceAnchor(out anchorPosition);
        }

        /// <summary>
        /// Reports the source, target and desired anchors plus a state string. The outputs keep
        /// their zero and "&lt;inactive&gt;" values when the player has no playback with this
        /// enemy.
        /// </summary>
        internal static bool TryGetActiveDebugState(
            PlayerControllerB player,
            BundyAIBase bundy,
            out Vector3 sourceAnchor,
            out Vector3 realPlayerAnchor,
            out Vector3 desiredAnchor,
            out string state)
        {
            sourceAnchor = Vector3.zero;
            realPlayerAnchor = Vector3.zero;
            desiredAnchor = Vector3.zero;
            state = "<inactive>";

            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller == null || !controller._active || controller._bundy != bundy)
            {
                return false;
            }

            controller.UpdateVictimSequencePlayback();
            controller.ApplyRealPlayerRetarget();

            // Falls back to the proxy root, then to zero, when no source anchor bone was resolved.
            sourceAnchor = controller._sourceRetargetAnchorBone != null
                ? controller._sourceRetargetAnchorBone.position
                : controller._victimProxyAnimator != null
                    ? controller._victimProxyAnimator.transform.position
                    : Vector3.zero;
            // Same fallback chain on the target side: the anchor bone, then the player root, then
            // zero.
            realPlayerAnchor = controller._realPlayerRetargetAnchorBone != null
                ? controller._realPlayerRetargetAnchorBone.position
                : controller._player != null
                    ? controller._player.transform.position
                    : Vector3.zero;
            desiredAnchor = controller.ResolveDesiredRetargetAnchorPosition();
            state = controller.BuildSyncDebugState();
            return true;
        }

        /// <summary>
        /// Steps run in a fixed order. It saves state and places the player, builds the authored
        /// proxy, picks a visible branch, hides the real renderers and starts the camera; then it
        /// builds and evaluates the graph. A failed proxy creation restores the player and returns
        /// false; an exception during graph setup goes through EndInternal, so nothing built so far
        /// stays behind.
        /// </summary>
        private bool BeginInternal(
            PlayerControllerB player,
            BundyAIBase bundy,
            BundyVictimClipId[] clipSequence,
            AnimationClip[] clips,
            BundyVictimAnchorMode anchorMode,
            double networkStartTime,
            Vector3 pairedOrigin,
            Quaternion pairedRotation)
        {
            // Ending first restores the previous run's saved state before new state is saved, so
            // the saved values are the player's own rather than those of the locked previous run.
            if (_active)
            {
                EndInternal("replaced by new Bundy victim playable");
            }

            // The body animator is needed for the lock-root check and the saved flags below, so a
            // player without one is rejected before anything changes.
            if (player.playerBodyAnimator == null)
            {
                LogWarning($"Victim playable begin skipped; player '{player.playerUsername}' has no playerBodyAnimator.");
                return false;
            }

            _player = player;
            _bundy = bundy;
            _clipSequence = clipSequence ?? Array.Empty<BundyVictimClipId>();
            _clips = clips ?? Array.Empty<AnimationClip>();
            // _clipId and _clip always refer to the first clip of the sequence.
            _clipId = _clipSequence.Length > 0 ? _clipSequence[0] : default;
            _clip = _clips.Length > 0 ? _clips[0] : null;
            _anchorMode = anchorMode;
            BuildClipSequenceTiming();
            _networkStartTime = networkStartTime;
            _lastSequenceEvaluationFrame = -1;
            _pairedOrigin = pairedOrigin;
            // Only yaw is kept; for example, a rotation of (10, 90, 5) becomes (0, 90, 0).
            _pairedRotation = FlattenRotation(pairedRotation);
            // Timeout measured from now: the sequence length, never less than 0.1 s, plus the
            // grace, so even a degenerate sequence ends on its own.
            _cleanupAt = Time.time + Mathf.Max(_clipSequenceLength, 0.1f) + CleanupGraceSeconds;
            // Pinning the root is needed only when the animator is on a child; when it is on the
            // root itself the flag stays false and the root is placed just once.
            _lockPlayerRootDuringPlayback = player.playerBodyAnimator.transform != player.transform;
            // _startPosition is the paired origin rather than the player's position before the
            // move, so rootDelta in the end log measures drift from the origin.
            _startPosition = pairedOrigin;
            _startAnimatorPosition = player.playerBodyAnimator.transform.position;
            _currentSequenceElapsed = 0f;
            _currentClipLocalTime = 0f;
            _currentClipWeight = 0f;
            _lastSyncDebugPhaseIndex = -1;
            _nextSyncDebugTickAt = 0f;
            _nextRetargetSyncDebugAt = 0f;
            _syncDebugTick = 0;
            _presentationLiftY = 0f;
            _forceAuthoredChainsawProxyFallback = false;

            // State is saved before PlaceAtPairedOrigin and RefreshPlayerLockState change it;
            // RestorePlayerState relies on that order to undo them.
            SavePlayerState();
            PlaceAtPairedOrigin();
            RefreshPlayerLockState();
            // Logs the chainsaw predicates before any branch runs, so the log shows what was
            // planned even if a later step fails.
            LogInfo(
                $"Victim visual path selection for {PlayerLabel(player)}; " +
                $"clips={FormatClipSequence()}, anchorMode={_anchorMode}, " +
                $"chainsawMode={GetChainsawPresentationMode()}, " +
                $"preferChainsawRealPlayer={ShouldPreferChainsawRealPlayerVisuals()}, " +
                $"authoredProxyOnly={UsesAuthoredChainsawProxyOnly()}, " +
                $"chainsawBasisCorrection={UsesChainsawSourceRigBasisCorrection()}.");

            // Without an authored proxy there is no animator to drive, so the player is restored
            // and Begin reports failure.
            if (!CreateVictimVisualProxy())
            {
                RestorePlayerState();
                return false;
            }

            // Only the chainsaw identity-overlay mode dresses the authored proxy with the player's
            // suit and mask.
            if (ShouldUseChainsawIdentityOverlays())
            {
                ApplyChainsawIdentityOverlays();
            }

            // Branches are tried in order, and each runs only while nothing visible has been set
            // up. The order is the cloned player body, then retargeting the real body, then the
            // authored chainsaw proxy as a last resort.
            if (!_proxyHasVisibleRenderers && ShouldUseVisiblePlayerProxy())
            {
                TryCreatePlayerVisualProxyFromClonedRig();
            }

            if (!_proxyHasVisibleRenderers && ShouldUseRealPlayerRetarget())
            {
                TryConfigureRealPlayerRetarget();
            }

            // For chainsaw clips that prefer the player's own look, failing to get either a cloned
            // body or a retarget falls back to the authored proxy.
            if (!_proxyHasVisibleRenderers && !_retargetRealPlayerBody && ShouldPreferChainsawRealPlayerVisuals())
            {
                TryActivateAuthoredChainsawProxyFallback("real-player visual proxy unavailable");
            }

            // Only a warning: playback continues without a visible proxy, and the real body keeps
            // its own animation.
            if (!_proxyHasVisibleRenderers && UsesAuthoredChainsawProxyOnly())
            {
                LogWarning(
                    $"Chainsaw source-proxy-only finisher has no visible authored proxy for {PlayerLabel(_player)}; " +
                    "skipping cloned-player/real-player retarget fallback so the test does not mutate the player rig.");
            }

            // When the real body is retargeted, its own animator is turned off so it does not
            // overwrite the copied bone rotations; RestorePlayerState re-enables it from the saved
            // flag.
            if (_retargetRealPlayerBody && _player.playerBodyAnimator != null)
            {
                _player.playerBodyAnimator.enabled = false;
            }

            // The real renderers are hidden only when a proxy body is shown in their place, so the
            // player never disappears without a replacement.
            if (_proxyHasVisibleRenderers)
            {
                HideRealPlayerVisuals();
            }

            // The special-animation sync and the camera start before the graph, so teardown
            // through EndInternal can undo both if graph setup fails.
            SyncSpecialAnimationFlag(true);
            BeginLocalThirdPersonCamera();

            try
            {
                // The graph is built, evaluated once and retargeted before _active is set, so the
                // first visible frame already shows the first pose. This evaluation runs because
                // the end-of-frame loop has not started yet.
                CreateVictimSequenceGraph();
                UpdateVictimSequencePlayback();
                ApplyRealPlayerRetarget();
                LogVictimBranchSelection();
                _active = true;
                // The loop starts only after _active is true, since it exits as soon as the flag
                // is false.
                _endOfFrameFollowRoutine = StartCoroutine(EndOfFrameFollowLoop());
                string networkStartLog =
                    $"Started victim proxy playable '{FormatClipSequence()}' for {PlayerLabel(player)}; " +
                    $"origin={FormatVector(_pairedOrigin)}, yaw={_pairedRotation.eulerAngles.y:F1}, " +
                    $"victimYaw={ResolveVictimPlacementRotation().eulerAngles.y:F1}, " +
                    $"start={networkStartTime:F3}, proxyRootMotion={_victimProxyAnimator.applyRootMotion}, " +
                    $"anchorMode={_anchorMode}, " +
                    $"length={_clipSequenceLength:F2}, lockPlayerRoot={_lockPlayerRootDuringPlayback}, " +
                    $"sourceProxyOnly={UsesAuthoredChainsawProxyOnly()}.";
                if (BundyLogGate.Allows(BundyLogCategory.Anim, 1))
                {
                    LogInfo(networkStartLog);
                }

                return true;
            }
            catch (Exception ex)
            {
                // On a failure the exception type and message are logged, and EndInternal unwinds
                // the proxy, locks and camera already set up above.
                LogWarning($"Victim playable begin failed for {PlayerLabel(player)}: {ex.GetType().Name}: {ex.Message}");
                EndInternal("begin failed");
                return false;
            }
        }

        /// <summary>
        /// Per-frame watchdog and driver. It ends playback when either actor is gone, the enemy is
        /// dead, the player stops being player-controlled or the timeout passes; otherwise it keeps
        /// the locks, pose and camera current.
        /// </summary>
        private void LateUpdate()
        {
            if (!_active)
            {
                return;
            }

            if (_player == null || _bundy == null || _bundy.isEnemyDead)
            {
                EndInternal("actor invalid");
                return;
            }

            // A dead victim keeps playing only while a proxy body is visible and the timeout has
            // not passed; locks and retarget are no longer applied to the dead player.
            if (_player.isPlayerDead)
            {
                // A chainsaw playback that shows the authored proxy without retargeting the real
                // body ends at the moment of death.
                if (IsChainsawVictimClip(_clipId) && ShouldEndChainsawProxyOnDeath())
                {
                    EndInternal("chainsaw victim died");
                    return;
                }

                if (!_proxyHasVisibleRenderers || Time.time >= _cleanupAt)
                {
                    EndInternal("actor invalid");
                    return;
                }

                UpdateVictimSequencePlayback();
                UpdateLocalThirdPersonCamera();
                return;
            }

            // A player slot that is no longer controlled has nobody left to animate, so playback
            // ends.
            if (!_player.isPlayerControlled)
            {
                EndInternal("victim no longer player-controlled");
                return;
            }

            if (Time.time >= _cleanupAt)
            {
                EndInternal("clip timeout");
                return;
            }

            // Playback is evaluated before the locks and retarget, so the bones copied this frame
            // come from the current clip time.
            UpdateVictimSequencePlayback();
            RefreshPlayerLockState();
            ApplyRealPlayerRetarget();
            UpdateLocalThirdPersonCamera();
        }

        /// <summary>
        /// Unwinds an active playback when the component or the player object is destroyed, so the
        /// player's flags and renderers are put back.
        /// </summary>
        private void OnDestroy()
        {
            if (_active)
            {
                EndInternal("controller destroyed");
            }
        }

        /// <summary>
        /// Captures each flag that the lock and retarget code later changes, then makes sure the
        /// body animator is enabled for the playback.
        /// </summary>
        private void SavePlayerState()
        {
            _savedInSpecialInteractAnimation = _player.inSpecialInteractAnimation;
            _savedSnapToServerPosition = _player.snapToServerPosition;
            _savedDisableMoveInput = _player.disableMoveInput;
            _savedDisableLookInput = _player.disableLookInput;
            _savedDisableSyncInAnimation = _player.disableSyncInAnimation;
            _savedFreeRotationInInteractAnimation = _player.freeRotationInInteractAnimation;
            _savedInAnimationWithEnemy = _player.inAnimationWithEnemy;
            // Root-motion flag of the body animator; false when there is no animator.
            _savedAnimatorApplyRootMotion = _player.playerBodyAnimator != null && _player.playerBodyAnimator.applyRootMotion;
            _savedAnimatorEnabled = _player.playerBodyAnimator == null || _player.playerBodyAnimator.enabled;

            if (_player.playerBodyAnimator != null)
            {
                _player.playerBodyAnimator.enabled = true;
            }
        }

        /// <summary>
        /// Moves the player root to the origin with the victim rotation and copies the new local
        /// position into serverPlayerPosition so the two agree after the move.
        /// </summary>
        private void PlaceAtPairedOrigin()
        {
            if (_player == null)
            {
                return;
            }

            _player.transform.SetPositionAndRotation(_pairedOrigin, ResolveVictimPlacementRotation());
            _player.serverPlayerPosition = _player.transform.localPosition;
            _player.ResetFallGravity();
        }

        /// <summary>
        /// Reapplied on every LateUpdate, so a change to these flags elsewhere lasts at most one
        /// frame. Move input is blocked while look input is left free, and inAnimationWithEnemy
        /// ties the player to the enemy.
        /// </summary>
        private void RefreshPlayerLockState()
        {
            if (_player == null)
            {
                return;
            }

            _player.inSpecialInteractAnimation = true;
            _player.snapToServerPosition = true;
            _player.disableMoveInput = true;
            _player.disableLookInput = false;
            _player.disableSyncInAnimation = true;
            _player.freeRotationInInteractAnimation = true;
            _player.inAnimationWithEnemy = _bundy;
            // The root is pinned only when the animator is on a child transform; see
            // _lockPlayerRootDuringPlayback.
            if (_lockPlayerRootDuringPlayback)
            {
                _player.transform.SetPositionAndRotation(_pairedOrigin, ResolveVictimPlacementRotation());
            }
            _player.serverPlayerPosition = _player.transform.localPosition;
            _player.ResetFallGravity();
        }

        /// <summary>
        /// Teardown that can be called more than once. It returns at once when nothing is active,
        /// built, spawned or hidden, so repeated calls change nothing.
        /// </summary>
        private void EndInternal(string reason)
        {
            if (!_active && !_graph.IsValid() && _victimVisualProxy == null && _hiddenRendererStates.Count == 0)
            {
                return;
            }

            // The loop stops first so it cannot reapply a pose between the steps below.
            StopEndOfFrameFollow();

            // The clip and player are captured before the fields are reset, so the final log can
            // still name them.
            AnimationClip endedClip = _clip;
            PlayerControllerB player = _player;
            // Release placement reads the proxy's bones, so it must run before DestroyGraph and
            // RestorePlayerState tear the proxy down.
            TryPlacePlayerAtProxyRelease(reason);
            DestroyGraph();
            // RestorePlayerState still needs _player and _bundy, so those fields are cleared only
            // after it returns.
            RestorePlayerState();

            _active = false;
            _bundy = null;
            _clip = null;
            _clipSequence = Array.Empty<BundyVictimClipId>();
            _clips = Array.Empty<AnimationClip>();
            _clipSequenceStartTimes = Array.Empty<float>();
            _clipSequenceLength = 0f;
            _currentClipSequenceIndex = 0;
            _lastSequenceEvaluationFrame = -1;
            // HandContact is the anchor mode held between playbacks.
            _anchorMode = BundyVictimAnchorMode.HandContact;
            _player = null;
            _victimPairRoot = null;
            _playerVisualProxy = null;
            _playerIdentityOverlayRoot = null;
            _victimProxyAnimator = null;
            _proxyCameraTarget = null;
            _clonedPlayerTargetRoot = null;
            _clonedPlayerTargetRootReason = null;
            _proxyHasVisibleRenderers = false;
            _retargetRealPlayerBody = false;
            _retargetVisiblePlayerProxy = false;
            _presentationLiftY = 0f;
            _realPlayerRetargetRootBone = null;
            _realPlayerRetargetAnchorBone = null;
            _sourceRetargetAnchorBone = null;
            _bundyLeftHand = null;
            _bundyRightHand = null;
            _bundyCarryReference = null;
            _lockPlayerRootDuringPlayback = false;
            _currentSequenceElapsed = 0f;
            _currentClipLocalTime = 0f;
            _currentClipWeight = 0f;
            _lastSyncDebugPhaseIndex = -1;
            _nextSyncDebugTickAt = 0f;
            _nextRetargetSyncDebugAt = 0f;
            _syncDebugTick = 0;
            _forceAuthoredChainsawProxyFallback = false;

            // The deltas use the player captured above. _clipId is not reset, so it names the clip
            // in the log when the clip reference was null.
            string rootDelta = player != null ? FormatVector(player.transform.position - _startPosition) : "<unknown>";
            string bodyDelta = player != null && player.playerBodyAnimator != null
                ? FormatVector(player.playerBodyAnimator.transform.position - _startAnimatorPosition)
                : "<unknown>";
            LogInfo($"Ended victim playable '{(endedClip != null ? endedClip.name : _clipId.ToString())}' for {PlayerLabel(player)}; reason={reason}, rootDelta={rootDelta}, bodyDelta={bodyDelta}.");
        }

        /// <summary>
        /// Destroying the graph releases the mixer, clip playables and output with it; the fields
        /// are then reset so IsValid checks on them fail.
        /// </summary>
        private void DestroyGraph()
        {
            if (_graph.IsValid())
            {
                _graph.Destroy();
            }

            _sequenceMixer = default;
            _clipPlayables = Array.Empty<AnimationClipPlayable>();
            _sequenceWeights = Array.Empty<float>();
        }

        /// <summary>
        /// Each clip starts 95% of the previous clip's length after the previous start, and the
        /// sequence ends at the last start plus the last length. For clips of 2.0 s and 3.0 s the
        /// starts are 0 and 1.9 and the length is 4.9; null or zero-length clips count as 0.01 s.
        /// </summary>
        private void BuildClipSequenceTiming()
        {
            _clipSequenceStartTimes = new float[_clips.Length];
            _clipSequenceLength = 0f;
            _currentClipSequenceIndex = 0;

            for (int i = 0; i < _clips.Length; i++)
            {
                if (i == 0)
                {
                    _clipSequenceStartTimes[i] = 0f;
                }
                else
                {
                    AnimationClip previous = _clips[i - 1];
                    float previousLength = previous != null ? Mathf.Max(0.01f, previous.length) : 0.01f;
                    _clipSequenceStartTimes[i] = _clipSequenceStartTimes[i - 1] +
                                                 previousLength * SequenceTransitionStartNormalized;
                }

                AnimationClip current = _clips[i];
                float currentLength = current != null ? Mathf.Max(0.01f, current.length) : 0.01f;
                _clipSequenceLength = _clipSequenceStartTimes[i] + currentLength;
            }
        }

        /// <summary>
        /// Builds one mixer with one input per clip, connects the clips in order with foot and
        /// playable IK off, gives only clip 0 weight at first and sends the output to the proxy
        /// animator. It throws on a missing animator, an empty list or a null clip; BeginInternal
        /// catches the exception and ends the playback.
        /// </summary>
        private void CreateVictimSequenceGraph()
        {
            if (_victimProxyAnimator == null || _clips == null || _clips.Length == 0)
            {
                throw new InvalidOperationException("Victim sequence playable graph requires an animator and at least one clip.");
            }

            // The graph name carries the first clip id and the player's client id.
            _graph = PlayableGraph.Create($"BundyVictim_{_clipId}_{_player.playerClientId}");
            // Clip times are set by hand in UpdateVictimSequencePlayback from network time, and
            // the graph is evaluated there explicitly.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            _sequenceMixer = AnimationMixerPlayable.Create(_graph, _clips.Length);
            _clipPlayables = new AnimationClipPlayable[_clips.Length];

            for (int i = 0; i < _clips.Length; i++)
            {
                AnimationClip clip = _clips[i];
                if (clip == null)
                {
                    throw new InvalidOperationException($"Victim sequence clip {i} is null.");
                }

                AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(_graph, clip);
                clipPlayable.SetApplyFootIK(false);
                clipPlayable.SetApplyPlayableIK(false);
                clipPlayable.SetDuration(clip.length);
                clipPlayable.SetTime(0.0);
                _clipPlayables[i] = clipPlayable;

                // Mixer input i is clip i, which is the index UpdateVictimSequencePlayback uses
                // for weights.
                _graph.Connect(clipPlayable, 0, _sequenceMixer, i);
                _sequenceMixer.SetInputWeight(i, i == 0 ? 1f : 0f);
            }

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "BundyVictimOutput", _victimProxyAnimator);
            output.SetSourcePlayable(_sequenceMixer);
            _graph.Play();
        }

        /// <summary>
        /// Computes each clip's local time from the elapsed network time, weights the clips by
        /// crossfade, normalises the weights, then sets times and weights and evaluates the graph.
        /// Unforced calls run at most once per frame and never while the end-of-frame loop is
        /// running; the loop passes force.
        /// </summary>
        private void UpdateVictimSequencePlayback(bool force = false)
        {
            if (!_graph.IsValid() || !_sequenceMixer.IsValid() || _clipPlayables == null || _clipPlayables.Length == 0)
            {
                return;
            }

            if (!force && (_lastSequenceEvaluationFrame == Time.frameCount || _endOfFrameFollowRoutine != null))
            {
                return;
            }

            // Elapsed time is clamped to the sequence, so a start time still in the future holds
            // the first frame and times past the end hold the last.
            float elapsed = Mathf.Clamp((float)GetElapsedSeconds(), 0f, Mathf.Max(0f, _clipSequenceLength));
            float[] weights = _sequenceWeights;
            if (weights == null || weights.Length != _clipPlayables.Length)
            {
                weights = new float[_clipPlayables.Length];
                _sequenceWeights = weights;
            }
            else
            {
                // Reusing the buffer avoids an allocation each frame; it is cleared because clips
                // outside their window must carry no weight.
                Array.Clear(weights, 0, weights.Length);
            }

            float totalWeight = 0f;
            int dominantIndex = 0;
            float dominantWeight = 0f;

            for (int i = 0; i < _clipPlayables.Length; i++)
            {
                AnimationClip clip = i < _clips.Length ? _clips[i] : null;
                if (clip == null || !_clipPlayables[i].IsValid())
                {
                    continue;
                }

                float startTime = _clipSequenceStartTimes != null && i < _clipSequenceStartTimes.Length
                    ? _clipSequenceStartTimes[i]
                    : 0f;
                float length = Mathf.Max(0.01f, clip.length);
                float localTime = elapsed - startTime;
                bool finalClip = i == _clipPlayables.Length - 1;
                // Once the sequence is over, the final clip is pinned to its last frame instead of
                // dropping out.
                if (elapsed >= _clipSequenceLength && finalClip)
                {
                    localTime = length;
                }

                // Clips outside their window get zero weight, and their time is left as it was.
                if (localTime < 0f || localTime > length)
                {
                    _sequenceMixer.SetInputWeight(i, 0f);
                    continue;
                }

                float weight = 1f;
                // Fade-in: with the 2.0 s and 3.0 s example, clip 1 starts at 1.9 with a 0.1 s
                // fade (5% of clip 0), so at elapsed 1.95 its weight is 0.05 / 0.1 = 0.5.
                if (i > 0)
                {
                    float previousTransition = GetSequenceTransitionDuration(i - 1);
                    if (previousTransition > 0f && localTime < previousTransition)
                    {
                        weight = Mathf.Min(weight, Mathf.Clamp01(localTime / previousTransition));
                    }
                }

                // Fade-out: clip 0 fades from 95% of its length, so at elapsed 1.95 its weight is
                // 1 - (1.95 - 1.9) / 0.1 = 0.5, and it reaches zero at 2.0, exactly where its
                // window ends.
                if (i + 1 < _clipPlayables.Length)
                {
                    float transition = GetSequenceTransitionDuration(i);
                    float transitionStart = length * SequenceTransitionStartNormalized;
                    if (transition > 0f && localTime >= transitionStart)
                    {
                        weight = Mathf.Min(
                            weight,
                            Mathf.Clamp01(1f - ((localTime - transitionStart) / transition)));
                    }
                }

                // The time is clamped into the clip, so the playable never runs past its duration.
                _clipPlayables[i].SetTime(Mathf.Clamp(localTime, 0f, length));
                weights[i] = weight;
                totalWeight += weight;
                // The first clip with the strictly largest weight becomes dominant; at weights 0.5
                // and 0.5 that is the earlier clip.
                if (weight > dominantWeight)
                {
                    dominantWeight = weight;
                    dominantIndex = i;
                }
            }

            // When no clip has weight, one is forced to full weight: the last one once the
            // sequence is over, otherwise the first.
            if (totalWeight <= 0f)
            {
                dominantIndex = elapsed >= _clipSequenceLength ? _clipPlayables.Length - 1 : 0;
                totalWeight = 1f;
                weights[dominantIndex] = 1f;
            }

            // Weights are divided by their sum, so the mixer always receives a total of 1; for
            // example, 0.3 and 0.3 become 0.5 each.
            for (int i = 0; i < _clipPlayables.Length; i++)
            {
                _sequenceMixer.SetInputWeight(i, weights[i] / totalWeight);
            }

            _lastSequenceEvaluationFrame = Time.frameCount;
            // Evaluate applies the pose to the proxy at once, so the bone reads in
            // ApplyRealPlayerRetarget right after this call see this frame's pose.
            _graph.Evaluate();
            // Runs after evaluation so it can remove the horizontal root motion the evaluation
            // just applied.
            PinVictimProxyHorizontalRootIfNeeded();
            _currentClipSequenceIndex = Mathf.Clamp(dominantIndex, 0, _clipPlayables.Length - 1);
            _currentSequenceElapsed = elapsed;
            _currentClipLocalTime = GetClipLocalTime(_currentClipSequenceIndex, elapsed);
            // Share of the dominant clip after normalisation, e.g. 0.5 halfway through a
            // crossfade.
            _currentClipWeight = weights[_currentClipSequenceIndex] / totalWeight;
            LogSyncDebug();
        }

        /// <summary>
        /// Crossfade length out of a clip: 5% of its length, never below one sixtieth of a second.
        /// That gives 0.1 s for a 2.0 s clip and 1/60 s for a 0.2 s clip. Invalid indices and null
        /// clips give 0, which turns the fade off.
        /// </summary>
        private float GetSequenceTransitionDuration(int sourceClipIndex)
        {
            if (_clips == null || sourceClipIndex < 0 || sourceClipIndex >= _clips.Length)
            {
                return 0f;
            }

            AnimationClip sourceClip = _clips[sourceClipIndex];
            if (sourceClip == null)
            {
                return 0f;
            }

            return Mathf.Max(1f / 60f, sourceClip.length * SequenceTransitionDurationNormalized);
        }

        /// <summary>
        /// Joins clip names with arrows for the logs, writing &lt;null&gt; for missing clips.
        /// </summary>
        private string FormatClipSequence()
        {
            if (_clips == null || _clips.Length == 0)
            {
                return "<empty>";
            }

            return string.Join(" -> ", _clips.Select(sequenceClip => sequenceClip != null ? sequenceClip.name : "<null>").ToArray());
        }

        /// <summary>
        /// Same local time as the evaluation uses, but always clamped into the clip, so times past
        /// the end read as the clip's length.
        /// </summary>
        private float GetClipLocalTime(int clipIndex, float elapsed)
        {
            if (_clips == null || clipIndex < 0 || clipIndex >= _clips.Length || _clips[clipIndex] == null)
            {
                return 0f;
            }

            float startTime = _clipSequenceStartTimes != null && clipIndex < _clipSequenceStartTimes.Length
                ? _clipSequenceStartTimes[clipIndex]
                : 0f;
            return Mathf.Clamp(elapsed - startTime, 0f, Mathf.Max(0.01f, _clips[clipIndex].length));
        }

        /// <summary>
        /// Writes a line at most every 0.25 s, or at once when the dominant clip changes, and only
        /// when the anim log category allows level 2.
        /// </summary>
        private void LogSyncDebug()
        {
            if (!SyncDebugEnabled || _clips == null || _clips.Length == 0)
            {
                return;
            }

            bool phaseChanged = _currentClipSequenceIndex != _lastSyncDebugPhaseIndex;
            if (!phaseChanged && Time.time < _nextSyncDebugTickAt)
            {
                return;
            }

            // Resetting the timer on a phase line too means the next tick line comes 0.25 s after
            // it.
            _nextSyncDebugTickAt = Time.time + 0.25f;
            string reason = phaseChanged ? "phase" : "tick";
            _lastSyncDebugPhaseIndex = _currentClipSequenceIndex;
            _syncDebugTick++;

            AnimationClip clip = _currentClipSequenceIndex >= 0 && _currentClipSequenceIndex < _clips.Length
                ? _clips[_currentClipSequenceIndex]
                : null;
            float clipLength = clip != null ? Mathf.Max(0.01f, clip.length) : 0.01f;

            LogInfo(
                $"BundySyncDebug victim {reason}: tick={_syncDebugTick}, frame={Time.frameCount}, " +
                $"player={PlayerLabel(_player)}, anchorMode={_anchorMode}, retargetRealPlayer={_retargetRealPlayerBody}, " +
                $"visibleProxyRetarget={_retargetVisiblePlayerProxy}, " +
                $"elapsed={_currentSequenceElapsed:F3}/{_clipSequenceLength:F3}, " +
                $"clipIndex={_currentClipSequenceIndex}, clip='{(clip != null ? clip.name : "<none>")}', " +
                $"clipLocal={_currentClipLocalTime:F3}/{clipLength:F3}, weight={_currentClipWeight:F2}, " +
                $"sourceAnchor={FormatVector(_sourceRetargetAnchorBone != null ? _sourceRetargetAnchorBone.position : Vector3.zero)}, " +
                $"playerAnchor={FormatVector(_realPlayerRetargetAnchorBone != null ? _realPlayerRetargetAnchorBone.position : Vector3.zero)}, " +
                $"desiredAnchor={FormatVector(ResolveDesiredRetargetAnchorPosition())}, " +
                $"playerRoot={FormatVector(_player != null ? _player.transform.position : Vector3.zero)}, " +
                $"retargetRoot={FormatVector(_realPlayerRetargetRootBone != null ? _realPlayerRetargetRootBone.position : Vector3.zero)}, " +
                $"proxyRoot={FormatVector(_victimProxyAnimator != null ? _victimProxyAnimator.transform.position : Vector3.zero)}.");
        }

        /// <summary>
        /// Single-line summary of the last evaluation for TryGetActiveDebugState; it reads cached
        /// values and evaluates nothing itself.
        /// </summary>
        private string BuildSyncDebugState()
        {
            AnimationClip currentClip = _currentClipSequenceIndex >= 0 && _clips != null && _currentClipSequenceIndex < _clips.Length
                ? _clips[_currentClipSequenceIndex]
                : null;
            return
                $"victimClipIndex={_currentClipSequenceIndex}, victimClip='{(currentClip != null ? currentClip.name : "<none>")}', " +
                $"victimElapsed={_currentSequenceElapsed:F3}/{_clipSequenceLength:F3}, " +
                $"victimLocal={_currentClipLocalTime:F3}, victimWeight={_currentClipWeight:F2}, " +
                $"anchorMode={_anchorMode}, retarget={_retargetRealPlayerBody}, visibleProxyRetarget={_retargetVisiblePlayerProxy}, " +
                $"bindings={_boneRetargetBindings.Count}/{RealPlayerRetargetMap.Length}, " +
                $"sourceAnchor={FormatVector(_sourceRetargetAnchorBone != null ? _sourceRetargetAnchorBone.position : Vector3.zero)}, " +
                $"playerAnchor={FormatVector(_realPlayerRetargetAnchorBone != null ? _realPlayerRetargetAnchorBone.position : Vector3.zero)}, " +
                $"desiredAnchor={FormatVector(ResolveDesiredRetargetAnchorPosition())}";
        }

        /// <summary>
        /// Runs after every LateUpdate of the frame, forcing an evaluation and reapplying retarget
        /// and camera so these writes follow any LateUpdate writes in that frame. It exits when
        /// _active turns false or StopEndOfFrameFollow stops it.
        /// </summary>
        private IEnumerator EndOfFrameFollowLoop()
        {
            // One wait instruction is reused for every iteration.
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (_active)
            {
                yield return wait;
                // Checked again after the wait, because playback may have ended during the frame.
                if (!_active)
                {
                    yield break;
                }

                UpdateVictimSequencePlayback(force: true);
                ApplyRealPlayerRetarget();
                UpdateLocalThirdPersonCamera();
            }
        }

        /// <summary>
        /// Clears the handle as well, which lets unforced evaluation in
        /// UpdateVictimSequencePlayback run again.
        /// </summary>
        private void StopEndOfFrameFollow()
        {
            if (_endOfFrameFollowRoutine == null)
            {
                return;
            }

            StopCoroutine(_endOfFrameFollowRoutine);
            _endOfFrameFollowRoutine = null;
        }

        /// <summary>
        /// Undoes everything BeginInternal changed, in dependency order. The camera and
        /// special-animation flag go first, then the retargeted bones before the proxy that drives
        /// them is destroyed, then renderers, locks and saved flags. Finally the body animator is
        /// re-enabled and updated with a zero time step to refresh its pose.
        /// </summary>
        private void RestorePlayerState()
        {
            if (_player == null)
            {
                return;
            }

            RestoreLocalThirdPersonCamera();
            SyncSpecialAnimationFlag(false);
            RestoreRealPlayerRetarget();
            DestroyVictimVisualProxy();
            RestoreRealPlayerVisuals();
            // ClearBundyLocks zeroes the lock flags first; the saved values written next then
            // replace them with what the player had before.
            ClearBundyLocks(_player, _bundy);
            _player.freeRotationInInteractAnimation = _savedFreeRotationInInteractAnimation;
            _player.inSpecialInteractAnimation = _savedInSpecialInteractAnimation;
            _player.snapToServerPosition = _savedSnapToServerPosition;
            _player.disableMoveInput = _savedDisableMoveInput;
            _player.disableLookInput = _savedDisableLookInput;
            _player.disableSyncInAnimation = _savedDisableSyncInAnimation;
            // If the player was tied to a different enemy before playback, that link is put back;
            // if it was already this enemy, the link is cleared instead of restored.
            if (_savedInAnimationWithEnemy != _bundy)
            {
                _player.inAnimationWithEnemy = _savedInAnimationWithEnemy;
            }
            else if (_player.inAnimationWithEnemy == _bundy)
            {
                _player.inAnimationWithEnemy = null;
            }
            if (_player.playerBodyAnimator != null)
            {
                _player.playerBodyAnimator.applyRootMotion = _savedAnimatorApplyRootMotion;
                _player.playerBodyAnimator.enabled = _savedAnimatorEnabled;
                // A zero-length update re-poses the body from its controller at once, replacing
                // the retargeted rotations just restored.
                _player.playerBodyAnimator.Update(0f);
            }
            _player.serverPlayerPosition = _player.transform.localPosition;
            _player.ResetFallGravity();
        }

        /// <summary>
        /// Instantiates the authored proxy for the first clip id under a new pair root at the
        /// paired origin, disables its runtime components except the Animator, and decides whether
        /// its skinned renderers are shown. It returns false and cleans up when no prefab is
        /// registered, the clone has no Animator, or any step throws.
        /// </summary>
        private bool CreateVictimVisualProxy()
        {
            if (_player == null)
            {
                return false;
            }

            // Any proxy left from an earlier attempt is removed first, so only one pair root
            // exists.
            DestroyVictimVisualProxy();

            if (!ProxyPrefabs.TryGetValue(_clipId, out GameObject proxyPrefab) || proxyPrefab == null)
            {
                LogWarning($"Victim proxy creation failed for {PlayerLabel(_player)}; no authored proxy prefab registered for {_clipId}.");
                return false;
            }

            try
            {
                // The pair root is named with the clip id and client id so separate victims can be
                // told apart in the hierarchy.
                _victimPairRoot = new GameObject($"BundyVictimPairRoot_{_clipId}_{_player.actualClientId}");
                PlaceVictimPairRoot();

                _victimVisualProxy = Instantiate(proxyPrefab, _victimPairRoot.transform, false);
                _victimVisualProxy.name = $"BundyVictimProxy_{_clipId}_{_player.actualClientId}";
                // The proxy is zeroed under the pair root, so position, rotation and scale come
                // only from the root.
                _victimVisualProxy.transform.localPosition = Vector3.zero;
                _victimVisualProxy.transform.localRotation = Quaternion.identity;
                _victimVisualProxy.transform.localScale = Vector3.one;
                StripProxyRuntimeComponents(_victimVisualProxy);

                _victimProxyAnimator = _victimVisualProxy.GetComponent<Animator>() ??
                                       _victimVisualProxy.GetComponentInChildren<Animator>(true);
                if (_victimProxyAnimator == null)
                {
                    LogWarning($"Victim proxy creation failed for {PlayerLabel(_player)}; cloned visual has no Animator.");
                    DestroyVictimVisualProxy();
                    return false;
                }

                _victimProxyAnimator.enabled = true;
                // Root motion stays on so the clip moves the proxy relative to the pair root;
                // PinVictimProxyHorizontalRootIfNeeded strips the horizontal part in one mode.
                _victimProxyAnimator.applyRootMotion = true;
                // AlwaysAnimate keeps the pose updating even when the proxy is off screen or its
                // renderers are off, since its bones still drive the retarget.
                _victimProxyAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _victimProxyAnimator.updateMode = AnimatorUpdateMode.Normal;
                PlaceProxyAnimatorAtPairedOrigin();

                Renderer[] proxyRenderers = _victimVisualProxy.GetComponentsInChildren<Renderer>(true);
                SkinnedMeshRenderer[] proxySkinnedRenderers = _victimVisualProxy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                bool showAuthoredRenderers = ShouldShowAuthoredProxyRenderers();
                // A skinned renderer counts as visible only with a mesh and at least one bone.
                _proxyHasVisibleRenderers = showAuthoredRenderers && proxySkinnedRenderers.Any(renderer =>
                    renderer != null &&
                    renderer.sharedMesh != null &&
                    renderer.bones != null &&
                    renderer.bones.Length > 0);
                // Every renderer is switched explicitly. Skinned renderers with a mesh and bones
                // follow the show flag; every other renderer is turned off together with its
                // shadow.
                foreach (Renderer renderer in proxyRenderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    bool _skinned = renderer is SkinnedMeshRenderer smr && smr.sharedMesh != null && smr.bones != null && smr.bones.Length > 0;
                    bool shouldEnable = showAuthoredRenderers && _skinned;
                    renderer.enabled = shouldEnable;
                    renderer.shadowCastingMode = shouldEnable ? ShadowCastingMode.On : ShadowCastingMode.Off;
                }

                // The camera follows the proxy pelvis when the proxy is visible, otherwise the
                // real player's spine.
                _proxyCameraTarget = _proxyHasVisibleRenderers
                    ? ResolveProxyCameraTarget()
                    : ResolveRealPlayerCameraTarget();
                // In authored-only mode the proxy's camera target also serves as the source
                // anchor, because no retarget sets one.
                if (UsesAuthoredChainsawProxyOnly() && _proxyHasVisibleRenderers)
                {
                    _sourceRetargetAnchorBone = _proxyCameraTarget;
                }

                if (BundyLogGate.Allows(BundyLogCategory.Anim, 1))
                {
                    LogInfo(
                    $"Created victim visual proxy for {PlayerLabel(_player)}; source='{GetHierarchyPath(proxyPrefab.transform)}', " +
                    $"proxy='{_victimVisualProxy.name}', animator='{GetHierarchyPath(_victimProxyAnimator.transform)}', " +
                    $"avatar='{(_victimProxyAnimator.avatar != null ? _victimProxyAnimator.avatar.name : "<none>")}', " +
                    $"pairRootScale={FormatVector(_victimPairRoot.transform.localScale)}, " +
                    $"pairedYaw={_pairedRotation.eulerAngles.y:F1}, victimYaw={ResolveVictimPlacementRotation().eulerAngles.y:F1}, " +
                    $"basis='{GetHierarchyPath(ResolveBundyVisualBasis())}', " +
                    $"cameraTarget='{GetHierarchyPath(_proxyCameraTarget)}', " +
                    $"sourceProxyVisible={showAuthoredRenderers}, " +
                    $"visibleProxy={_proxyHasVisibleRenderers}, " +
                    $"renderers={proxyRenderers.Length}, skinnedRenderers={proxySkinnedRenderers.Length}.");
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWarning($"Victim proxy creation failed for {PlayerLabel(_player)}: {ex.GetType().Name}: {ex.Message}");
                DestroyVictimVisualProxy();
                return false;
            }
        }

        /// <summary>
        /// With a pair root, the root carries placement; without one, the animator transform itself
        /// is placed and scaled.
        /// </summary>
        private void PlaceProxyAnimatorAtPairedOrigin()
        {
            if (_victimProxyAnimator == null)
            {
                return;
            }

            if (_victimPairRoot != null)
            {
                PlaceVictimPairRoot();
                return;
            }

            _victimProxyAnimator.transform.SetPositionAndRotation(_pairedOrigin, ResolveVictimPlacementRotation());
            _victimProxyAnimator.transform.localScale = ResolvePairedRootScale();
        }

        /// <summary>
        /// Places the pair root at the origin with the victim yaw, raises it by the presentation
        /// lift when that is positive, and applies the chainsaw scale.
        /// </summary>
        private void PlaceVictimPairRoot()
        {
            if (_victimPairRoot == null)
            {
                return;
            }

            _victimPairRoot.transform.SetPositionAndRotation(_pairedOrigin, ResolveVictimPlacementRotation());
            if (_presentationLiftY > 0f)
            {
                _victimPairRoot.transform.position = _pairedOrigin + Vector3.up * _presentationLiftY;
            }

            _victimPairRoot.transform.localScale = ResolvePairedRootScale();
        }

        /// <summary>
        /// For chainsaw clips the configured yaw offset is added to the paired yaw and flattened,
        /// so a paired yaw of 30 with the default 180 gives 210. Other clips use the paired
        /// rotation unchanged.
        /// </summary>
        private Quaternion ResolveVictimPlacementRotation()
        {
            if (!UsesChainsawSourceRigBasisCorrection())
            {
                return _pairedRotation;
            }

            return FlattenRotation(_pairedRotation * Quaternion.Euler(0f, ResolveChainsawVictimYawOffsetDegrees(), 0f));
        }

        /// <summary>
        /// Chainsaw clips scale the pair root uniformly by the configured factor, 1.75 by default;
        /// other clips use unit scale.
        /// </summary>
        private Vector3 ResolvePairedRootScale()
        {
            if (!UsesChainsawSourceRigBasisCorrection())
            {
                return Vector3.one;
            }

            return Vector3.one * ResolveChainsawVictimProxyScale();
        }

        private static float ResolveChainsawVictimYawOffsetDegrees()
        {
            // Uses the config value when the config and its entry exist, otherwise the constant
            // default.
            return BundyPlugin.ModConfig?.ChainsawFinisherVictimYawOffset?.Value ??
                   ChainsawAuthoredVictimYawOffsetDegrees;
        }

        private static float ResolveChainsawVictimProxyScale()
        {
            // Clamped to 0.1–8, so a configured 0 becomes 0.1 and 20 becomes 8.
            return Mathf.Clamp(
                BundyPlugin.ModConfig?.ChainsawFinisherVictimProxyScale?.Value ?? ChainsawAuthoredVictimProxyScale,
                0.1f,
                8f);
        }

        /// <summary>
        /// Picks the enemy's visual transform: a direct child named Visual, else the first Animator
        /// found below the root, else the root itself. The hand and carry lookups use it, and it is
        /// logged.
        /// </summary>
        private Transform ResolveBundyVisualBasis()
        {
            if (_bundy == null)
            {
                return null;
            }

            Transform visual = _bundy.transform.Find("Visual");
            if (visual != null)
            {
                return visual;
            }

            // GetComponentsInChildren includes the root, so an Animator on the root itself is
            // skipped.
            Animator[] animators = _bundy.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                if (animator != null && animator.transform != _bundy.transform)
                {
                    return animator.transform;
                }
            }

            return _bundy.transform;
        }

        /// <summary>
        /// Takes the first pelvis-like bone found on the proxy, in the order listed, and falls back
        /// to the animator transform.
        /// </summary>
        private Transform ResolveProxyCameraTarget()
        {
            if (_victimProxyAnimator == null)
            {
                return _victimVisualProxy != null ? _victimVisualProxy.transform : null;
            }

            Transform preferred = FindChildByLeafName(_victimProxyAnimator.transform, "pelvis") ??
                                  FindChildByLeafName(_victimProxyAnimator.transform, "Hips") ??
                                  FindChildByLeafName(_victimProxyAnimator.transform, "spine_03") ??
                                  FindChildByLeafName(_victimProxyAnimator.transform, "spine_02") ??
                                  FindChildByLeafName(_victimProxyAnimator.transform, "root");

            return preferred != null ? preferred : _victimProxyAnimator.transform;
        }

        /// <summary>
        /// Uses lowerSpine, then the body animator, then the player root.
        /// </summary>
        private Transform ResolveRealPlayerCameraTarget()
        {
            if (_player == null)
            {
                return null;
            }

            return _player.lowerSpine != null
                ? _player.lowerSpine
                : _player.playerBodyAnimator != null
                    ? _player.playerBodyAnimator.transform
                    : _player.transform;
        }

        /// <summary>
        /// Clones the player's visible body under the pair root, turns off everything but the body
        /// renderer, picks a bone root in the clone and binds it to the proxy rig. On any failure
        /// the clone is destroyed and false is returned, so BeginInternal can try the next branch.
        /// On success the clone becomes the visible body and the camera target.
        /// </summary>
        private bool TryCreatePlayerVisualProxyFromClonedRig()
        {
            if (_player == null || _victimProxyAnimator == null || _victimVisualProxy == null)
            {
                return false;
            }

            GameObject sourceVisualRoot = ResolvePlayerVisualProxySourceRoot();
            if (sourceVisualRoot == null)
            {
                return false;
            }

            _playerVisualProxy = new GameObject($"BundyPlayerVisualProxy_{_clipId}_{_player.actualClientId}");
            // Parented to the pair root when there is one, so DestroyVictimVisualProxy removes it
            // together with the proxy.
            Transform proxyParent = _victimPairRoot != null ? _victimPairRoot.transform : _victimVisualProxy.transform;
            _playerVisualProxy.transform.SetParent(proxyParent, false);
            _playerVisualProxy.transform.localPosition = Vector3.zero;
            _playerVisualProxy.transform.localRotation = Quaternion.identity;
            _playerVisualProxy.transform.localScale = Vector3.one;

            // worldPositionStays is true, so the clone starts exactly where the source body is.
            GameObject cloned = Instantiate(sourceVisualRoot, _playerVisualProxy.transform, true);
            cloned.name = sourceVisualRoot.name + "_BundyVisualClone";
            // The clone is activated explicitly, since the source root may be inactive.
            cloned.SetActive(true);
            StripPlayerVisualProxyRuntimeComponents(cloned);

            int enabledRenderers = EnablePlayerVisualProxyRenderers(sourceVisualRoot.transform, cloned.transform);
            Transform clonedTargetRoot = ResolvePlayerVisualProxyTargetRoot(sourceVisualRoot.transform, cloned.transform, out string targetReason);
            // A clone with no enabled renderer, or no bone root, has nothing to show or drive, so
            // it is dropped.
            if (enabledRenderers <= 0 || clonedTargetRoot == null)
            {
                LogWarning(
                    $"Visible player victim proxy skipped for {PlayerLabel(_player)}; " +
                    $"source='{GetHierarchyPath(sourceVisualRoot.transform)}', renderers={enabledRenderers}, " +
                    $"targetRoot='{GetHierarchyPath(clonedTargetRoot)}'.");
                DestroyPlayerVisualProxyOnly();
                return false;
            }

            if (!TryConfigureVictimRetarget(clonedTargetRoot, "visible cloned-player", visibleProxyTarget: true))
            {
                DestroyPlayerVisualProxyOnly();
                return false;
            }

            _proxyHasVisibleRenderers = true;
            _clonedPlayerTargetRoot = clonedTargetRoot;
            _clonedPlayerTargetRootReason = targetReason;
            // The camera prefers the bound anchor bone and otherwise looks at the chosen clone
            // root.
            _proxyCameraTarget = _realPlayerRetargetAnchorBone != null ? _realPlayerRetargetAnchorBone : clonedTargetRoot;
            // Applied once straight away, so the clone is posed before the first frame shows it.
            ApplyRealPlayerRetarget();

            LogInfo(
                $"Created visible cloned-player victim proxy for {PlayerLabel(_player)}; " +
                $"source='{GetHierarchyPath(sourceVisualRoot.transform)}', clone='{GetHierarchyPath(cloned.transform)}', " +
                $"renderers={enabledRenderers}, targetRoot='{GetHierarchyPath(clonedTargetRoot)}', " +
                $"targetRootReason='{targetReason}', anchorBone='{GetHierarchyPath(_realPlayerRetargetAnchorBone)}', " +
                $"sourceAnchor='{GetHierarchyPath(_sourceRetargetAnchorBone)}', cloneLocalRot={FormatVector(_playerVisualProxy.transform.localEulerAngles)}, " +
                $"cloneWorldYaw={_playerVisualProxy.transform.eulerAngles.y:F1}.");
            return true;
        }

        /// <summary>
        /// Only source-driven anchor modes use a cloned body, and never in authored-only chainsaw
        /// mode.
        /// </summary>
        private bool ShouldUseVisiblePlayerProxy()
        {
            return UsesSourceDrivenVictimPose() && !UsesAuthoredChainsawProxyOnly();
        }

        /// <summary>
        /// The real body is retargeted for non-chainsaw clips only, because chainsaw clips either
        /// prefer the cloned body or are authored-only.
        /// </summary>
        private bool ShouldUseRealPlayerRetarget()
        {
            if (ShouldPreferChainsawRealPlayerVisuals())
            {
                return false;
            }

            return !UsesAuthoredChainsawProxyOnly();
        }

        /// <summary>
        /// Authored renderers are shown unless the clip prefers the player's look, and shown again
        /// once the chainsaw fallback is forced.
        /// </summary>
        private bool ShouldShowAuthoredProxyRenderers()
        {
            return !ShouldPreferChainsawRealPlayerVisuals() || _forceAuthoredChainsawProxyFallback;
        }

        /// <summary>
        /// True for chainsaw clips that do not prefer the player's look, or that were forced onto
        /// the authored fallback.
        /// </summary>
        private bool UsesAuthoredChainsawProxyOnly()
        {
            return IsChainsawVictimClip(_clipId) &&
                   (!ShouldPreferChainsawRealPlayerVisuals() || _forceAuthoredChainsawProxyFallback);
        }

        /// <summary>
        /// Needs a chainsaw clip, ClonedPlayer mode and the experimental option, which counts as on
        /// when config is missing.
        /// </summary>
        private bool ShouldPreferChainsawRealPlayerVisuals()
        {
            return IsChainsawVictimClip(_clipId) &&
                   GetChainsawPresentationMode() == ChainsawPresentationMode.ClonedPlayer &&
                   (BundyPlugin.ModConfig?.ExperimentalChainsawRealPlayerFinishers?.Value ?? true);
        }

        /// <summary>
        /// Needs a chainsaw clip, the identity-overlay mode and its own experimental option, which
        /// also counts as on by default.
        /// </summary>
        private bool ShouldUseChainsawIdentityOverlays()
        {
            return IsChainsawVictimClip(_clipId) &&
                   GetChainsawPresentationMode() == ChainsawPresentationMode.AuthoredWithIdentityOverlays &&
                   (BundyPlugin.ModConfig?.ExperimentalChainsawIdentityOverlays?.Value ?? true);
        }

        /// <summary>
        /// Non-chainsaw clips report AuthoredPlaceholder. For chainsaw clips a configured value
        /// outside 0–2 becomes ClonedPlayer, so 5 and -1 both read as ClonedPlayer.
        /// </summary>
        private ChainsawPresentationMode GetChainsawPresentationMode()
        {
            if (!IsChainsawVictimClip(_clipId))
            {
                return ChainsawPresentationMode.AuthoredPlaceholder;
            }

            int configured = BundyPlugin.ModConfig?.ChainsawFinisherPresentationMode?.Value ?? (int)ChainsawPresentationMode.ClonedPlayer;
            if (configured < (int)ChainsawPresentationMode.ClonedPlayer ||
                configured > (int)ChainsawPresentationMode.AuthoredWithIdentityOverlays)
            {
                configured = (int)ChainsawPresentationMode.ClonedPlayer;
            }

            return (ChainsawPresentationMode)configured;
        }

        /// <summary>
        /// The yaw-offset and scale corrections apply to every chainsaw clip.
        /// </summary>
        private bool UsesChainsawSourceRigBasisCorrection()
        {
            return IsChainsawVictimClip(_clipId);
        }

        /// <summary>
        /// SourcePelvis and SourcePairRoot make the player follow the proxy pelvis; any other mode
        /// follows the enemy's hands.
        /// </summary>
        private bool UsesSourceDrivenVictimPose()
        {
            return _anchorMode == BundyVictimAnchorMode.SourcePelvis ||
                   _anchorMode == BundyVictimAnchorMode.SourcePairRoot;
        }

        private static bool IsChainsawVictimClip(BundyVictimClipId clipId)
        {
            return clipId == BundyVictimClipId.ChainsawNeckSlash ||
                   clipId == BundyVictimClipId.ChainsawSawMiddle ||
                   clipId == BundyVictimClipId.ChainsawStabLift;
        }

        /// <summary>
        /// Adds every skinned renderer below root that has a mesh; the set keeps out duplicates.
        /// </summary>
        private static void AddSkinnedRenderers(HashSet<SkinnedMeshRenderer> renderers, GameObject root)
        {
            if (renderers == null || root == null)
            {
                return;
            }

            SkinnedMeshRenderer[] childRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in childRenderers)
            {
                AddSkinnedRenderer(renderers, renderer);
            }
        }

        private static void AddSkinnedRenderer(HashSet<SkinnedMeshRenderer> renderers, SkinnedMeshRenderer renderer)
        {
            if (renderers != null && renderer != null && renderer.sharedMesh != null)
            {
                renderers.Add(renderer);
            }
        }

        /// <summary>
        /// Collects distinct candidate roots in priority order and returns the first with a skinned
        /// renderer that has a mesh and bones. If none qualifies it returns the first candidate,
        /// and null when there are none.
        /// </summary>
        private GameObject ResolvePlayerVisualProxySourceRoot()
        {
            if (_player == null)
            {
                return null;
            }

            List<GameObject> candidates = new List<GameObject>();
            AddGameObjectCandidate(candidates, _player.meshContainer != null ? _player.meshContainer.gameObject : null);
            AddGameObjectCandidate(candidates, _player.thisPlayerBody != null ? _player.thisPlayerBody.gameObject : null);
            AddGameObjectCandidate(candidates, _player.playerBodyAnimator != null ? _player.playerBodyAnimator.gameObject : null);
            AddGameObjectCandidate(candidates, _player.thisPlayerModel != null ? _player.thisPlayerModel.gameObject : null);
            AddGameObjectCandidate(candidates, _player.thisPlayerModelLOD1 != null ? _player.thisPlayerModelLOD1.gameObject : null);
            AddGameObjectCandidate(candidates, _player.thisPlayerModelLOD2 != null ? _player.thisPlayerModelLOD2.gameObject : null);

            for (int i = 0; i < candidates.Count; i++)
            {
                GameObject candidate = candidates[i];
                if (candidate != null && HasUsableSkinnedRenderer(candidate))
                {
                    return candidate;
                }
            }

            return candidates.Count > 0 ? candidates[0] : null;
        }

        /// <summary>
        /// Scores each candidate root in the clone by how many mapped target bone names can be
        /// found below it, returns the best and reports every score in reason. A candidate must
        /// score strictly higher to replace the current best, so ties go to the earlier one; if the
        /// relative path and the metarig leaf both score 20, the relative path wins.
        /// </summary>
        private Transform ResolvePlayerVisualProxyTargetRoot(Transform sourceVisualRoot, Transform cloneRoot, out string reason)
        {
            reason = "<none>";
            if (cloneRoot == null)
            {
                return null;
            }

            BoneRetargetMap[] retargetMap = GetRetargetMapForCurrentClip();
            Transform sourceRetargetRoot = ResolveRealPlayerRetargetRoot();
            Transform mappedMetarig = null;
            string metarigPath = string.Empty;
            // The path from the player's visual root to its real retarget root is replayed in the
            // clone, which gives the clone bone matching the real one.
            if (sourceVisualRoot != null && sourceRetargetRoot != null && sourceRetargetRoot.IsChildOf(sourceVisualRoot))
            {
                metarigPath = GetRelativePath(sourceVisualRoot, sourceRetargetRoot);
                mappedMetarig = FindChildByRelativePath(cloneRoot, metarigPath);
            }

            List<RetargetRootCandidate> candidates = new List<RetargetRootCandidate>();
            AddRetargetRootCandidate(candidates, mappedMetarig, $"relative:'{metarigPath}'");
            AddRetargetRootCandidate(candidates, FindChildByLeafName(cloneRoot, "metarig"), "leaf:'metarig'");
            AddRetargetRootCandidate(candidates, FindChildByLeafName(cloneRoot, "root"), "leaf:'root'");
            AddRetargetRootCandidate(candidates, FindChildByLeafName(cloneRoot, "spine"), "leaf:'spine'");
            // The clone root itself is always a candidate, so a non-null clone always yields a
            // result.
            AddRetargetRootCandidate(candidates, cloneRoot, "fallback:cloneRoot");

            Transform best = null;
            int bestScore = -1;
            string bestReason = "<none>";
            List<string> debugParts = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                RetargetRootCandidate candidate = candidates[i];
                int score = CountResolvedRetargetTargets(candidate.Transform, retargetMap);
                debugParts.Add($"{candidate.Reason}=>'{GetHierarchyPath(candidate.Transform)}'[{score}]");
                if (score > bestScore)
                {
                    best = candidate.Transform;
                    bestScore = score;
                    bestReason = candidate.Reason;
                }
            }

            reason = $"{bestReason}, score={bestScore}, candidates=[{string.Join(", ", debugParts.ToArray())}]";
            return best;
        }

        /// <summary>
        /// Skips null transforms and any transform already listed, so a transform keeps the reason
        /// it was first added with.
        /// </summary>
        private static void AddRetargetRootCandidate(
            List<RetargetRootCandidate> candidates,
            Transform candidate,
            string reason)
        {
            if (candidates == null || candidate == null || string.IsNullOrEmpty(reason))
            {
                return;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Transform == candidate)
                {
                    return;
                }
            }

            candidates.Add(new RetargetRootCandidate(candidate, reason));
        }

        /// <summary>
        /// Returns -1 for a null root or map, so an invalid candidate loses even to one that
        /// resolves nothing.
        /// </summary>
        private static int CountResolvedRetargetTargets(Transform targetRoot, BoneRetargetMap[] retargetMap)
        {
            if (targetRoot == null || retargetMap == null)
            {
                return -1;
            }

            int resolved = 0;
            for (int i = 0; i < retargetMap.Length; i++)
            {
                if (FindChildByLeafName(targetRoot, retargetMap[i].TargetBoneName) != null)
                {
                    resolved++;
                }
            }

            return resolved;
        }

        /// <summary>
        /// Chainsaw clips use the map that also copies pelvis position.
        /// </summary>
        private BoneRetargetMap[] GetRetargetMapForCurrentClip()
        {
            return IsChainsawVictimClip(_clipId)
                ? ChainsawRealPlayerRetargetMap
                : RealPlayerRetargetMap;
        }

        /// <summary>
        /// Keeps the list free of nulls and duplicates while keeping insertion order.
        /// </summary>
        private static void AddGameObjectCandidate(List<GameObject> candidates, GameObject candidate)
        {
            if (candidates == null || candidate == null)
            {
                return;
            }

            if (!candidates.Contains(candidate))
            {
                candidates.Add(candidate);
            }
        }

        /// <summary>
        /// True when any skinned renderer below root, inactive ones included, has a mesh and at
        /// least one bone.
        /// </summary>
        private static bool HasUsableSkinnedRenderer(GameObject root)
        {
            if (root == null)
            {
                return false;
            }

            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                if (renderer != null && renderer.sharedMesh != null && renderer.bones != null && renderer.bones.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides which cloned renderers stay on. The player's main body model, or the first of
        /// its LODs found below the source root, is located in the clone by relative path. Every
        /// other renderer in the clone is turned off. It returns the count of enabled renderers,
        /// and the caller drops the clone on zero.
        /// </summary>
        private int EnablePlayerVisualProxyRenderers(Transform sourceRoot, Transform cloneRoot)
        {
            if (sourceRoot == null || cloneRoot == null)
            {
                return 0;
            }

            List<Renderer> sourceRenderers = new List<Renderer>();
            // Only one body model is used: LOD1 is tried only when the main model was not found,
            // and LOD2 only when LOD1 was not.
            AddAllowedPlayerBodyRenderer(sourceRenderers, _player != null ? _player.thisPlayerModel : null, sourceRoot);
            if (sourceRenderers.Count == 0)
            {
                AddAllowedPlayerBodyRenderer(sourceRenderers, _player != null ? _player.thisPlayerModelLOD1 : null, sourceRoot);
            }
            if (sourceRenderers.Count == 0)
            {
                AddAllowedPlayerBodyRenderer(sourceRenderers, _player != null ? _player.thisPlayerModelLOD2 : null, sourceRoot);
            }

            HashSet<Renderer> allowedClones = new HashSet<Renderer>();
            for (int i = 0; i < sourceRenderers.Count; i++)
            {
                Renderer sourceRenderer = sourceRenderers[i];
                // The relative path from the source root is replayed in the clone, whose names and
                // nesting match the source.
                string relativePath = GetRelativePath(sourceRoot, sourceRenderer.transform);
                Transform cloneTransform = FindChildByRelativePath(cloneRoot, relativePath);
                Renderer cloneRenderer = cloneTransform != null ? cloneTransform.GetComponent<Renderer>() : null;
                if (cloneRenderer != null)
                {
                    allowedClones.Add(cloneRenderer);
                }
            }

            // Fallback: if source renderers weren't found or didn't map, pick a skinned body renderer from clone
            if (allowedClones.Count == 0)
            {
                // Only the first skinned renderer with a mesh that passes the name filter is
                // taken; the filter ignores case.
                foreach (SkinnedMeshRenderer smr in cloneRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || smr.sharedMesh == null)
                    {
                        continue;
                    }
                    // Filter out arm-only meshes by name heuristics
                    string n = smr.name ?? string.Empty;
                    if (n.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    allowedClones.Add(smr);
                    break;
                }
            }

            int enabled = 0;
            Renderer[] cloneRenderers = cloneRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < cloneRenderers.Length; i++)
            {
                Renderer renderer = cloneRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                bool shouldEnable = allowedClones.Contains(renderer);
                renderer.enabled = shouldEnable;
                renderer.shadowCastingMode = shouldEnable ? ShadowCastingMode.On : ShadowCastingMode.Off;
                // Enabled skinned renderers update while off screen, so their bounds follow the
                // animated bones that TryGetVisibleBoundsMinY reads.
                if (renderer is SkinnedMeshRenderer skinnedRenderer)
                {
                    if (!shouldEnable || skinnedRenderer.sharedMesh == null)
                    {
                        continue;
                    }

                    skinnedRenderer.updateWhenOffscreen = true;
                }

                if (shouldEnable)
                {
                    enabled++;
                }
            }

            LogInfo(
                $"Prepared cloned-player victim renderers for {PlayerLabel(_player)}; " +
                $"enabled={enabled}, disabled={Mathf.Max(0, cloneRenderers.Length - enabled)}, " +
                $"sourceRoot='{GetHierarchyPath(sourceRoot)}', cloneRoot='{GetHierarchyPath(cloneRoot)}'.");
            return enabled;
        }

        /// <summary>
        /// Accepts a renderer only when it sits under sourceRoot, so its relative path can be
        /// rebuilt in the clone.
        /// </summary>
        private static void AddAllowedPlayerBodyRenderer(List<Renderer> renderers, Renderer renderer, Transform sourceRoot)
        {
            if (renderers == null || renderer == null || sourceRoot == null)
            {
                return;
            }

            if (!renderer.transform.IsChildOf(sourceRoot))
            {
                return;
            }

            if (!renderers.Contains(renderer))
            {
                renderers.Add(renderer);
            }
        }

        /// <summary>
        /// Builds the slash-separated path of names from root down to child; with root A and child
        /// A/B/C it gives "B/C". It returns an empty string when child is root or is not under
        /// root, and FindChildByRelativePath maps an empty path back to root.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform child)
        {
            if (root == null || child == null || child == root)
            {
                return string.Empty;
            }

            Stack<string> segments = new Stack<string>();
            Transform cursor = child;
            while (cursor != null && cursor != root)
            {
                segments.Push(cursor.name);
                cursor = cursor.parent;
            }

            return cursor == root ? string.Join("/", segments.ToArray()) : string.Empty;
        }

        /// <summary>
        /// Walks the path one segment at a time, matching direct children by exact, case-sensitive
        /// name and taking the first match. Empty segments are skipped, and any missing segment
        /// returns null.
        /// </summary>
        private static Transform FindChildByRelativePath(Transform root, string relativePath)
        {
            if (root == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(relativePath))
            {
                return root;
            }

            Transform current = root;
            string[] segments = relativePath.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (string.IsNullOrEmpty(segment))
                {
                    continue;
                }

                Transform next = null;
                for (int childIndex = 0; childIndex < current.childCount; childIndex++)
                {
                    Transform candidate = current.GetChild(childIndex);
                    if (string.Equals(candidate.name, segment, StringComparison.Ordinal))
                    {
                        next = candidate;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// Removes only the cloned body and its flags, leaving the authored proxy and pair root in
        /// place for the next branch.
        /// </summary>
        private void DestroyPlayerVisualProxyOnly()
        {
            if (_playerVisualProxy != null)
            {
                Destroy(_playerVisualProxy);
            }

            _playerVisualProxy = null;
            _clonedPlayerTargetRoot = null;
            _clonedPlayerTargetRootReason = null;
            _retargetVisiblePlayerProxy = false;
            _proxyHasVisibleRenderers = false;
        }

        /// <summary>
        /// Runs the two overlay steps independently, so a missing mask leaves an applied suit in
        /// place.
        /// </summary>
        private void ApplyChainsawIdentityOverlays()
        {
            bool suitApplied = ApplyPlayerSuitMaterialToAuthoredVictim();
            bool headMaskApplied = TryAttachPlayerHeadMaskOverlay();
            LogInfo(
                $"Applied chainsaw identity overlays for {PlayerLabel(_player)}; " +
                $"suitApplied={suitApplied}, headMaskApplied={headMaskApplied}, " +
                $"overlayRoot='{GetHierarchyPath(_playerIdentityOverlayRoot != null ? _playerIdentityOverlayRoot.transform : null)}'.");
        }

        /// <summary>
        /// Copies the player's body material onto each skinned renderer of the proxy: into slot 1
        /// when a renderer has more than one material, otherwise into slot 0. The array is read,
        /// edited and assigned back, because Unity returns a copy of sharedMaterials.
        /// </summary>
        private bool ApplyPlayerSuitMaterialToAuthoredVictim()
        {
            if (_player == null || _victimVisualProxy == null)
            {
                return false;
            }

            Material suitMaterial = _player.thisPlayerModel != null ? _player.thisPlayerModel.sharedMaterial : null;
            if (suitMaterial == null)
            {
                return false;
            }

            int changed = 0;
            SkinnedMeshRenderer[] renderers = _victimVisualProxy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMesh == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                int materialIndex = materials.Length > 1 ? 1 : 0;
                materials[materialIndex] = suitMaterial;
                renderer.sharedMaterials = materials;
                changed++;
            }

            if (changed > 0)
            {
                LogInfo($"Applied player suit material to authored chainsaw victim for {PlayerLabel(_player)}; material='{suitMaterial.name}', renderers={changed}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the player's visible head mask onto the proxy's head bone, keeping the offset
        /// from the head that the mask has on the player. It returns true only when the copy has at
        /// least one renderer.
        /// </summary>
        private bool TryAttachPlayerHeadMaskOverlay()
        {
            if (_player == null || _victimProxyAnimator == null)
            {
                return false;
            }

            Transform maskSource = ResolvePlayerHeadMaskSource();
            if (maskSource == null)
            {
                return false;
            }

            Transform sourceHead = _player.playerGlobalHead != null ? _player.playerGlobalHead : _player.transform;
            // Looks for the proxy's head under several bone names, in the order listed.
            Transform targetHead = FindChildByLeafName(_victimProxyAnimator.transform, "spine.004_end") ??
                                   FindChildByLeafName(_victimProxyAnimator.transform, "head") ??
                                   FindChildByLeafName(_victimProxyAnimator.transform, "Head");
            if (targetHead == null)
            {
                LogWarning($"Chainsaw head-mask overlay skipped for {PlayerLabel(_player)}; authored head anchor missing.");
                return false;
            }

            EnsurePlayerIdentityOverlayRoot(targetHead);
            GameObject overlay = Instantiate(maskSource.gameObject, _playerIdentityOverlayRoot.transform, false);
            overlay.name = maskSource.name + "_BundyHeadMaskOverlay";
            StripIdentityOverlayRuntimeComponents(overlay);

            Transform overlayTransform = overlay.transform;
            // Mask position and rotation are expressed in the player head's frame, so under the
            // overlay root at the proxy head they reproduce the same placement; a mask 0.1 m in
            // front of the player's head sits 0.1 m along the same local axis of the proxy head.
            overlayTransform.localPosition = Quaternion.Inverse(sourceHead.rotation) * (maskSource.position - sourceHead.position);
            overlayTransform.localRotation = Quaternion.Inverse(sourceHead.rotation) * maskSource.rotation;
            overlayTransform.localScale = maskSource.localScale;

            int enabledRenderers = 0;
            Renderer[] renderers = overlay.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // Every renderer in the copy is turned on, since the source mask was chosen for
                // having a visible renderer.
                renderer.enabled = true;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                enabledRenderers++;
            }

            LogInfo(
                $"Attached chainsaw head-mask overlay for {PlayerLabel(_player)}; source='{GetHierarchyPath(maskSource)}', " +
                $"targetHead='{GetHierarchyPath(targetHead)}', localPos={FormatVector(overlayTransform.localPosition)}, " +
                $"localRot={FormatVector(overlayTransform.localEulerAngles)}, renderers={enabledRenderers}.");
            return enabledRenderers > 0;
        }

        /// <summary>
        /// Searches the player body for each mask name in turn and returns the first whose subtree
        /// has an enabled renderer; null when no mask is visible.
        /// </summary>
        private Transform ResolvePlayerHeadMaskSource()
        {
            if (_player == null)
            {
                return null;
            }

            Transform body = _player.playerBodyAnimator != null ? _player.playerBodyAnimator.transform : _player.transform;
            string[] maskNames =
            {
                "HeadMaskComedy",
                "HeadMaskTragedy"
            };

            for (int i = 0; i < maskNames.Length; i++)
            {
                Transform mask = FindChildByLeafName(body, maskNames[i]);
                if (mask == null)
                {
                    continue;
                }

                Renderer[] renderers = mask.GetComponentsInChildren<Renderer>(true);
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    if (renderers[rendererIndex] != null && renderers[rendererIndex].enabled)
                    {
                        return mask;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Created once per playback under the proxy head and reused; it is destroyed together with
        /// the pair root.
        /// </summary>
        private void EnsurePlayerIdentityOverlayRoot(Transform targetParent)
        {
            if (_playerIdentityOverlayRoot != null)
            {
                return;
            }

            _playerIdentityOverlayRoot = new GameObject($"BundyPlayerIdentityOverlay_{_clipId}_{_player.actualClientId}");
            _playerIdentityOverlayRoot.transform.SetParent(targetParent, false);
            _playerIdentityOverlayRoot.transform.localPosition = Vector3.zero;
            _playerIdentityOverlayRoot.transform.localRotation = Quaternion.identity;
            _playerIdentityOverlayRoot.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Turns off colliders, physics, audio, animators and every other Behaviour on the copy, so
        /// it only renders.
        /// </summary>
        private static void StripIdentityOverlayRuntimeComponents(GameObject overlay)
        {
            if (overlay == null)
            {
                return;
            }

            Collider[] colliders = overlay.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                collider.enabled = false;
            }

            Rigidbody[] rigidbodies = overlay.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            AudioSource[] audioSources = overlay.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                audioSource.enabled = false;
            }

            Animator[] animators = overlay.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                animator.enabled = false;
            }

            Behaviour[] behaviours = overlay.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Sets the fallback flag, which switches the predicates to authored-only, re-places the
        /// proxy and turns on each skinned renderer with a mesh and bones. It returns whether
        /// anything became visible; when something did, the proxy's camera target also becomes the
        /// source anchor.
        /// </summary>
        private bool TryActivateAuthoredChainsawProxyFallback(string reason)
        {
            if (!IsChainsawVictimClip(_clipId) || _victimVisualProxy == null)
            {
                return false;
            }

            _forceAuthoredChainsawProxyFallback = true;
            PlaceProxyAnimatorAtPairedOrigin();

            Renderer[] renderers = _victimVisualProxy.GetComponentsInChildren<Renderer>(true);
            int visibleRenderers = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                bool shouldEnable = renderer is SkinnedMeshRenderer smr && smr.sharedMesh != null && smr.bones != null && smr.bones.Length > 0;
                renderer.enabled = shouldEnable;
                renderer.shadowCastingMode = shouldEnable ? ShadowCastingMode.On : ShadowCastingMode.Off;
                if (shouldEnable)
                {
                    visibleRenderers++;
                }
            }

            _proxyHasVisibleRenderers = visibleRenderers > 0;
            _proxyCameraTarget = _proxyHasVisibleRenderers ? ResolveProxyCameraTarget() : ResolveRealPlayerCameraTarget();
            if (_proxyHasVisibleRenderers)
            {
                _sourceRetargetAnchorBone = _proxyCameraTarget;
            }

            LogWarning(
                $"Falling back to authored chainsaw victim proxy for {PlayerLabel(_player)}; " +
                $"reason={reason}, visibleRenderers={visibleRenderers}, " +
                $"pairRootScale={FormatVector(_victimPairRoot != null ? _victimPairRoot.transform.localScale : Vector3.one)}, " +
                $"victimYaw={ResolveVictimPlacementRotation().eulerAngles.y:F1}.");
            return _proxyHasVisibleRenderers;
        }

        /// <summary>
        /// Refreshes the pose, then reports the lowest visible world Y of the shown body; false
        /// when nothing visible is found or the player has no playback with this enemy.
        /// </summary>
        internal static bool TryGetActiveVisibleBoundsMinY(
            PlayerControllerB player,
            BundyAIBase bundy,
            out float minY)
        {
            minY = 0f;
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller == null || !controller._active || controller._bundy != bundy)
            {
                return false;
            }

            controller.UpdateVictimSequencePlayback();
            controller.ApplyRealPlayerRetarget();
            return controller.TryGetVisibleBoundsMinY(out minY);
        }

        /// <summary>
        /// Stores the lift, never below zero, re-places the proxy with it and reapplies the
        /// retarget so the body follows at once.
        /// </summary>
        internal static void ApplyActivePresentationLift(
            PlayerControllerB player,
            BundyAIBase bundy,
            float liftY)
        {
            BundyVictimPlayableController controller = player != null ? player.GetComponent<BundyVictimPlayableController>() : null;
            if (controller == null || !controller._active || controller._bundy != bundy)
            {
                return;
            }

            controller._presentationLiftY = Mathf.Max(0f, liftY);
            controller.ApplyPresentationLift();
            controller.ApplyRealPlayerRetarget();
        }

        /// <summary>
        /// The cloned body is measured first; the authored proxy is measured only when no enabled
        /// cloned renderer was found and the proxy is visible.
        /// </summary>
        private bool TryGetVisibleBoundsMinY(out float minY)
        {
            minY = 0f;
            bool found = false;
            float overallMinY = float.PositiveInfinity;

            AccumulateSkinnedBoundsMinY(_playerVisualProxy, ref found, ref overallMinY);
            if (!found && _proxyHasVisibleRenderers)
            {
                AccumulateSkinnedBoundsMinY(_victimVisualProxy, ref found, ref overallMinY);
            }

            if (!found || !IsFinite(overallMinY))
            {
                return false;
            }

            minY = overallMinY;
            return true;
        }

        /// <summary>
        /// Takes the lowest bounds Y over every enabled skinned renderer with a mesh, setting found
        /// when at least one counts.
        /// </summary>
        private static void AccumulateSkinnedBoundsMinY(GameObject root, ref bool found, ref float minY)
        {
            if (root == null)
            {
                return;
            }

            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMesh == null || !renderer.enabled)
                {
                    continue;
                }

                minY = Mathf.Min(minY, renderer.bounds.min.y);
                found = true;
            }
        }

        /// <summary>
        /// Moves the pair root, or the animator when there is no pair root, up from the origin by
        /// the lift, and reapplies rotation, scale and the horizontal pin.
        /// </summary>
        private void ApplyPresentationLift()
        {
            if (_victimPairRoot != null)
            {
                _victimPairRoot.transform.SetPositionAndRotation(
                    _pairedOrigin + Vector3.up * _presentationLiftY,
                    ResolveVictimPlacementRotation());
                _victimPairRoot.transform.localScale = ResolvePairedRootScale();
                PinVictimProxyHorizontalRootIfNeeded();
                return;
            }

            if (_victimProxyAnimator != null)
            {
                _victimProxyAnimator.transform.SetPositionAndRotation(
                    _pairedOrigin + Vector3.up * _presentationLiftY,
                    ResolveVictimPlacementRotation());
                _victimProxyAnimator.transform.localScale = ResolvePairedRootScale();
                PinVictimProxyHorizontalRootIfNeeded();
            }
        }

        /// <summary>
        /// In authored-only mode with SourcePairRoot, the proxy keeps only vertical root motion.
        /// Its X and Z go back to the origin and its rotation to the victim yaw, so a root at (2.4,
        /// 0.8, 5.1) with origin (2, 0, 5) ends at (2, 0.8, 5).
        /// </summary>
        private void PinVictimProxyHorizontalRootIfNeeded()
        {
            if (!UsesAuthoredChainsawProxyOnly() ||
                _anchorMode != BundyVictimAnchorMode.SourcePairRoot ||
                _victimProxyAnimator == null)
            {
                return;
            }

            Transform rootTransform = _victimProxyAnimator.transform;
            Vector3 currentPosition = rootTransform.position;
            rootTransform.SetPositionAndRotation(
                new Vector3(_pairedOrigin.x, currentPosition.y, _pairedOrigin.z),
                ResolveVictimPlacementRotation());
        }

        /// <summary>
        /// Recursively maps each normalised name to the first transform found with it, depth first,
        /// so a later duplicate name is ignored.
        /// </summary>
        private static void CollectSourceBonesByName(Transform transform, Dictionary<string, Transform> bonesByName)
        {
            if (transform == null || bonesByName == null)
            {
                return;
            }

            string normalized = NormalizeBoneName(transform.name);
            if (!string.IsNullOrEmpty(normalized) && !bonesByName.ContainsKey(normalized))
            {
                bonesByName.Add(normalized, transform);
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                CollectSourceBonesByName(transform.GetChild(i), bonesByName);
            }
        }

        /// <summary>
        /// Tries the mapped source name for a player bone first, then the player bone's own name,
        /// both normalised; null when neither is in the dictionary.
        /// </summary>
        private static Transform ResolveProxyBoneForPlayerBone(Transform playerBone, Dictionary<string, Transform> sourceBonesByName)
        {
            if (playerBone == null || sourceBonesByName == null)
            {
                return null;
            }

            string sourceBoneName = ResolveSourceBoneNameForPlayerBone(playerBone.name);
            if (!string.IsNullOrEmpty(sourceBoneName) &&
                sourceBonesByName.TryGetValue(NormalizeBoneName(sourceBoneName), out Transform sourceBone))
            {
                return sourceBone;
            }

            if (sourceBonesByName.TryGetValue(NormalizeBoneName(playerBone.name), out sourceBone))
            {
                return sourceBone;
            }

            return null;
        }

        /// <summary>
        /// Reverse lookup in RealPlayerRetargetMap by normalised target name, so "arm.L_upper"
        /// gives "upperarm_l"; an unknown name is returned unchanged.
        /// </summary>
        private static string ResolveSourceBoneNameForPlayerBone(string playerBoneName)
        {
            string normalized = NormalizeBoneName(playerBoneName);
            for (int i = 0; i < RealPlayerRetargetMap.Length; i++)
            {
                BoneRetargetMap mapping = RealPlayerRetargetMap[i];
                if (string.Equals(
                        NormalizeBoneName(mapping.TargetBoneName),
                        normalized,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return mapping.SourceBoneName;
                }
            }

            return playerBoneName;
        }

        /// <summary>
        /// Drops any prefix up to the last colon, then removes dots, underscores and hyphens and
        /// lowercases, so "Rig:spine.004_end" becomes "spine004end". A name ending in a colon keeps
        /// its full text, colon included.
        /// </summary>
        private static string NormalizeBoneName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            int separator = name.LastIndexOf(':');
            if (separator >= 0 && separator < name.Length - 1)
            {
                name = name.Substring(separator + 1);
            }

            return name
                .Replace(".", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Retargets onto the real player's own bone root, which needs both the proxy animator and
        /// the body animator.
        /// </summary>
        private bool TryConfigureRealPlayerRetarget()
        {
            if (_player == null || _victimProxyAnimator == null || _player.playerBodyAnimator == null)
            {
                return false;
            }

            Transform targetRoot = ResolveRealPlayerRetargetRoot();
            return TryConfigureVictimRetarget(targetRoot, "real-player", visibleProxyTarget: false);
        }

        /// <summary>
        /// Resets all retarget state, resolves the anchors and the enemy's hand and carry bones,
        /// then binds each mapped source bone to its target, saving each target's local transform
        /// first. The result stands only when at least ten of the map's pairs resolved; otherwise
        /// the saved bones are restored, state is cleared and false is returned.
        /// </summary>
        private bool TryConfigureVictimRetarget(Transform targetRoot, string targetLabel, bool visibleProxyTarget)
        {
            _boneRetargetBindings.Clear();
            _savedRetargetBoneStates.Clear();
            _retargetRealPlayerBody = false;
            _retargetVisiblePlayerProxy = false;
            _realPlayerRetargetRootBone = null;
            _realPlayerRetargetAnchorBone = null;
            _sourceRetargetAnchorBone = null;
            _bundyLeftHand = null;
            _bundyRightHand = null;
            _bundyCarryReference = null;

            Transform sourceRoot = _victimProxyAnimator != null ? _victimProxyAnimator.transform : null;
            if (sourceRoot == null || targetRoot == null)
            {
                LogWarning($"{targetLabel} victim retarget skipped for {PlayerLabel(_player)}; sourceRoot='{GetHierarchyPath(sourceRoot)}', targetRoot='{GetHierarchyPath(targetRoot)}'.");
                return false;
            }

            _realPlayerRetargetRootBone = targetRoot;
            // The source anchor is the proxy's pelvis, else its Hips, else the proxy root.
            _sourceRetargetAnchorBone = FindChildByLeafName(sourceRoot, "pelvis") ??
                                        FindChildByLeafName(sourceRoot, "Hips") ??
                                        sourceRoot;
            _realPlayerRetargetAnchorBone = ResolveRealPlayerAnchorBone(targetRoot);
            _bundyLeftHand = ResolveBundyHand("CC_Base_L_Hand", "mixamorig:LeftHand", "LeftHand", "hand_l", "hand.L");
            _bundyRightHand = ResolveBundyHand("CC_Base_R_Hand", "mixamorig:RightHand", "RightHand", "hand_r", "hand.R");
            _bundyCarryReference = ResolveBundyCarryReference();

            BoneRetargetMap[] retargetMap = GetRetargetMapForCurrentClip();
            List<string> missing = new List<string>();
            for (int i = 0; i < retargetMap.Length; i++)
            {
                BoneRetargetMap mapping = retargetMap[i];
                Transform source = FindChildByLeafName(sourceRoot, mapping.SourceBoneName);
                Transform target = FindChildByLeafName(targetRoot, mapping.TargetBoneName);
                if (source == null || target == null)
                {
                    missing.Add($"{mapping.SourceBoneName}->{mapping.TargetBoneName}");
                    continue;
                }

                // Saved before the binding reads its bind pose, so RestoreRealPlayerRetarget can
                // return the bone to exactly this state.
                SaveRetargetBoneState(target);
                // The binding records both bones' current local rotation and world position as its
                // bind pose. BeginInternal reaches this before the graph exists, so the source
                // bind pose is the proxy as instantiated.
                _boneRetargetBindings.Add(new BoneRetargetBinding(
                    source,
                    target,
                    mapping.CopyWorldPosition));
            }

            // Both maps have 20 pairs, so 10 resolved passes and 9 fails.
            _retargetRealPlayerBody = _boneRetargetBindings.Count >= 10;
            _retargetVisiblePlayerProxy = visibleProxyTarget && _retargetRealPlayerBody;
            if (!_retargetRealPlayerBody)
            {
                LogWarning(
                    $"{targetLabel} victim retarget skipped for {PlayerLabel(_player)}; " +
                    $"only {_boneRetargetBindings.Count}/{retargetMap.Length} bones resolved. " +
                    $"Missing: {string.Join(", ", missing.ToArray().Take(8).ToArray())}");
                RestoreRealPlayerRetarget();
                return false;
            }

            // The camera follows the target anchor bone once the retarget is active.
            _proxyCameraTarget = _realPlayerRetargetAnchorBone;
            LogInfo(
                $"Configured {targetLabel} victim retarget for {PlayerLabel(_player)}; " +
                $"sourceRoot='{GetHierarchyPath(sourceRoot)}', targetRoot='{GetHierarchyPath(targetRoot)}', " +
                $"sourceAnchor='{GetHierarchyPath(_sourceRetargetAnchorBone)}', " +
                $"anchorBone='{GetHierarchyPath(_realPlayerRetargetAnchorBone)}', " +
                $"leftHand='{GetHierarchyPath(_bundyLeftHand)}', rightHand='{GetHierarchyPath(_bundyRightHand)}', " +
                $"carryRef='{GetHierarchyPath(_bundyCarryReference)}', " +
                $"contactOffset={FormatVector(GetCarryAnchorContactOffset())}, " +
                $"bindings={_boneRetargetBindings.Count}/{retargetMap.Length}, " +
                $"retargetProfile={(IsChainsawVictimClip(_clipId) ? "chainsaw" : "default")}, " +
                $"cameraTarget='{GetHierarchyPath(_proxyCameraTarget)}', " +
                $"visibleProxyTarget={_retargetVisiblePlayerProxy}, " +
                $"missing={missing.Count}.");
            return true;
        }

        /// <summary>
        /// Source-driven modes anchor the target's pelvis or spine to the proxy pelvis; other modes
        /// anchor a mid-spine bone to the enemy's hands. The target root is the last fallback.
        /// </summary>
        private Transform ResolveRealPlayerAnchorBone(Transform targetRoot)
        {
            if (targetRoot == null)
            {
                return null;
            }

            if (UsesSourceDrivenVictimPose())
            {
                return FindChildByLeafName(targetRoot, "pelvis") ??
                       FindChildByLeafName(targetRoot, "spine") ??
                       targetRoot;
            }

            return FindChildByLeafName(targetRoot, "spine.002") ??
                   FindChildByLeafName(targetRoot, "spine.003") ??
                   FindChildByLeafName(targetRoot, "spine.001") ??
                   targetRoot;
        }

        /// <summary>
        /// Root bone of the player's main skinned model, else the body animator, else the player
        /// root.
        /// </summary>
        private Transform ResolveRealPlayerRetargetRoot()
        {
            if (_player == null)
            {
                return null;
            }

            if (_player.thisPlayerModel != null && _player.thisPlayerModel.rootBone != null)
            {
                return _player.thisPlayerModel.rootBone;
            }

            if (_player.playerBodyAnimator != null)
            {
                return _player.playerBodyAnimator.transform;
            }

            return _player.transform;
        }

        /// <summary>
        /// Copies every bound rotation, plus pelvis position where the map asks for it, then shifts
        /// the whole root so the anchor bone lands on the desired point. It does nothing until a
        /// retarget has been configured.
        /// </summary>
        private void ApplyRealPlayerRetarget()
        {
            if (!_retargetRealPlayerBody || _boneRetargetBindings.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _boneRetargetBindings.Count; i++)
            {
                _boneRetargetBindings[i].Apply();
            }

            ApplyRealPlayerCarryAnchor();
        }

        /// <summary>
        /// Moves the retarget root by the gap between the desired anchor and the current anchor
        /// bone; a desired point of (1, 2, 3) with the anchor at (1, 1.5, 3) raises the root by
        /// 0.5. A gap that is not finite or longer than 8 m (squared length over 64) is not
        /// applied, and the skip is logged.
        /// </summary>
        private void ApplyRealPlayerCarryAnchor()
        {
            if (_realPlayerRetargetRootBone == null || _realPlayerRetargetAnchorBone == null)
            {
                return;
            }

            Vector3 desiredAnchor = ResolveDesiredRetargetAnchorPosition();
            Vector3 anchorBefore = _realPlayerRetargetAnchorBone.position;
            Vector3 rootBefore = _realPlayerRetargetRootBone.position;
            Vector3 root = desiredAnchor - _realPlayerRetargetAnchorBone.position;
            if (!IsFinite(root) || root.sqrMagnitude > 8f * 8f)
            {
                LogRetargetSyncDebug(desiredAnchor, anchorBefore, anchorBefore, Vector3.zero, skipped: true);
                return;
            }

            _realPlayerRetargetRootBone.position += root;
            LogRetargetSyncDebug(desiredAnchor, anchorBefore, _realPlayerRetargetAnchorBone.position, _realPlayerRetargetRootBone.position - rootBefore, skipped: false);
        }

        /// <summary>
        /// Source-driven modes return the proxy anchor bone; other modes, and source modes without
        /// an anchor bone, return the hand-contact point.
        /// </summary>
        private Vector3 ResolveDesiredRetargetAnchorPosition()
        {
            switch (_anchorMode)
            {
                case BundyVictimAnchorMode.SourcePelvis:
                case BundyVictimAnchorMode.SourcePairRoot:
                    if (_sourceRetargetAnchorBone != null)
                    {
                        return _sourceRetargetAnchorBone.position;
                    }
                    break;
            }

            return ResolveBundyCarryAnchorPosition();
        }

        /// <summary>
        /// Returns the first available of the source anchor, target anchor, proxy root and player
        /// root; false only when all are missing.
        /// </summary>
        private bool TryGetCurrentSourceAnchor(out Vector3 anchorPosition)
        {
            if (_sourceRetargetAnchorBone != null)
            {
                anchorPosition = _sourceRetargetAnchorBone.position;
                return true;
            }

            if (_realPlayerRetargetAnchorBone != null)
            {
                anchorPosition = _realPlayerRetargetAnchorBone.position;
                return true;
            }

            if (_victimProxyAnimator != null)
            {
                anchorPosition = _victimProxyAnimator.transform.position;
                return true;
            }

            if (_player != null)
            {
                anchorPosition = _player.transform.position;
                return true;
            }

            anchorPosition = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Throttled to one line every 0.25 s on its own timer, separate from LogSyncDebug's.
        /// </summary>
        private void LogRetargetSyncDebug(Vector3 desiredAnchor, Vector3 anchorBefore, Vector3 anchorAfter, Vector3 rootDelta, bool skipped)
        {
            if (!SyncDebugEnabled || Time.time < _nextRetargetSyncDebugAt)
            {
                return;
            }

            _nextRetargetSyncDebugAt = Time.time + 0.25f;
            LogInfo(
                $"BundySyncDebug victim retarget tick: frame={Time.frameCount}, player={PlayerLabel(_player)}, " +
                $"skipped={skipped}, anchorMode={_anchorMode}, retargetRealPlayer={_retargetRealPlayerBody}, " +
                $"visibleProxyRetarget={_retargetVisiblePlayerProxy}, " +
                $"clipIndex={_currentClipSequenceIndex}, elapsed={_currentSequenceElapsed:F3}/{_clipSequenceLength:F3}, " +
                $"desiredAnchor={FormatVector(desiredAnchor)}, playerAnchorBefore={FormatVector(anchorBefore)}, " +
                $"playerAnchorAfter={FormatVector(anchorAfter)}, rootDelta={FormatVector(rootDelta)}, " +
                $"sourceAnchor={FormatVector(_sourceRetargetAnchorBone != null ? _sourceRetargetAnchorBone.position : Vector3.zero)}, " +
                $"retargetRoot={FormatVector(_realPlayerRetargetRootBone != null ? _realPlayerRetargetRootBone.position : Vector3.zero)}, " +
                $"bindings={_boneRetargetBindings.Count}/{RealPlayerRetargetMap.Length}.");
        }

        /// <summary>
        /// Starts from the midpoint of the enemy's hands, or the one hand found, or a fixed offset
        /// from the origin in the paired frame, then adds the contact offset along side, up and
        /// away axes. With the default offset (0, 0.32, 0.38), hands at (0, 1.5, 0) and away along
        /// +Z, the anchor is (0, 1.82, 0.38).
        /// </summary>
        private Vector3 ResolveBundyCarryAnchorPosition()
        {
            Vector3 handMidpoint;
            if (_bundyLeftHand != null && _bundyRightHand != null)
            {
                handMidpoint = (_bundyLeftHand.position + _bundyRightHand.position) * 0.5f;
            }
            else if (_bundyLeftHand != null)
            {
                handMidpoint = _bundyLeftHand.position;
            }
            else if (_bundyRightHand != null)
            {
                handMidpoint = _bundyRightHand.position;
            }
            else
            {
                handMidpoint = _pairedOrigin + (_pairedRotation * new Vector3(0f, 1.65f, 0.2f));
            }

            Vector3 contactOffset = GetCarryAnchorContactOffset();
            Vector3 awayDirection = ResolveCarryAwayDirection(handMidpoint);
            // The side axis is perpendicular to up and away; when away is nearly vertical the
            // cross product vanishes, and the paired right axis is used instead.
            Vector3 sideDirection = Vector3.Cross(Vector3.up, awayDirection);
            if (sideDirection.sqrMagnitude < 0.001f)
            {
                sideDirection = _pairedRotation * Vector3.right;
            }
            else
            {
                sideDirection.Normalize();
            }

            return handMidpoint +
                sideDirection * contactOffset.x +
                Vector3.up * contactOffset.y +
                awayDirection * contactOffset.z;
        }

        /// <summary>
        /// Direction from the enemy's torso reference to the hands. If that is not finite or
        /// shorter than 0.1 m (squared length under 0.01), the enemy's forward with Y zeroed is
        /// used, then the paired forward; the result is a unit vector.
        /// </summary>
        private Vector3 ResolveCarryAwayDirection(Vector3 handMidpoint)
        {
            Vector3 fromBundy = Vector3.zero;
            if (_bundyCarryReference != null)
            {
                fromBundy = handMidpoint - _bundyCarryReference.position;
            }

            if (!IsFinite(fromBundy) || fromBundy.sqrMagnitude < 0.01f)
            {
                fromBundy = _bundy != null ? _bundy.transform.forward : _pairedRotation * Vector3.forward;
                fromBundy.y = 0f;
            }

            if (!IsFinite(fromBundy) || fromBundy.sqrMagnitude < 0.01f)
            {
                fromBundy = _pairedRotation * Vector3.forward;
            }

            return fromBundy.normalized;
        }

        /// <summary>
        /// Config values when config is loaded, otherwise a fixed default; x is sideways, y up and
        /// z away from the enemy in ResolveBundyCarryAnchorPosition.
        /// </summary>
        private static Vector3 GetCarryAnchorContactOffset()
        {
            if (BundyPlugin.ModConfig == null)
            {
                return new Vector3(0f, 0.32f, 0.38f);
            }

            return new Vector3(
                BundyPlugin.ModConfig.PressUpThrowCarryAnchorOffsetX.Value,
                BundyPlugin.ModConfig.PressUpThrowCarryAnchorOffsetY.Value,
                BundyPlugin.ModConfig.PressUpThrowCarryAnchorOffsetZ.Value);
        }

        /// <summary>
        /// Tries each name in order across the enemy hierarchy, then again under the visual basis,
        /// and returns the first match. Matching uses FindChildByLeafName, so "Rig:hand_l" still
        /// matches "hand_l".
        /// </summary>
        private Transform ResolveBundyHand(params string[] names)
        {
            if (_bundy == null || names == null)
            {
                return null;
            }

            for (int i = 0; i < names.Length; i++)
            {
                Transform found = FindChildByLeafName(_bundy.transform, names[i]);
                if (found != null)
                {
                    return found;
                }
            }

            Transform visualBasis = ResolveBundyVisualBasis();
            if (visualBasis != null && visualBasis != _bundy.transform)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    Transform found = FindChildByLeafName(visualBasis, names[i]);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same two-pass search over a list of spine and head names. It falls back to the enemy
        /// root, so the result is non-null whenever the enemy is set.
        /// </summary>
        private Transform ResolveBundyCarryReference()
        {
            if (_bundy == null)
            {
                return null;
            }

            string[] names =
            {
                "mixamorig:Spine2",
                "mixamorig:Spine1",
                "mixamorig:Spine",
                "CC_Base_Spine02",
                "CC_Base_Spine01",
                "CC_Base_Waist",
                "Spine2",
                "Spine1",
                "Spine",
                "spine_03",
                "spine_02",
                "spine_01",
                "mixamorig:Head",
                "CC_Base_Head",
                "Head",
                "head"
            };

            for (int i = 0; i < names.Length; i++)
            {
                Transform found = FindChildByLeafName(_bundy.transform, names[i]);
                if (found != null)
                {
                    return found;
                }
            }

            Transform visualBasis = ResolveBundyVisualBasis();
            if (visualBasis != null && visualBasis != _bundy.transform)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    Transform found = FindChildByLeafName(visualBasis, names[i]);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return _bundy.transform;
        }

        /// <summary>
        /// Stores each bone only once, so the first saved pose is the one restored even if a bone
        /// is bound twice.
        /// </summary>
        private void SaveRetargetBoneState(Transform target)
        {
            if (target == null)
            {
                return;
            }

            for (int i = 0; i < _savedRetargetBoneStates.Count; i++)
            {
                if (_savedRetargetBoneStates[i].Transform == target)
                {
                    return;
                }
            }

            _savedRetargetBoneStates.Add(new TransformState(target));
        }

        /// <summary>
        /// Returns every saved bone to its local pose, then clears the bindings and every retarget
        /// reference.
        /// </summary>
        private void RestoreRealPlayerRetarget()
        {
            for (int i = 0; i < _savedRetargetBoneStates.Count; i++)
            {
                _savedRetargetBoneStates[i].Restore();
            }

            _savedRetargetBoneStates.Clear();
            _boneRetargetBindings.Clear();
            _retargetRealPlayerBody = false;
            _retargetVisiblePlayerProxy = false;
            _realPlayerRetargetRootBone = null;
            _realPlayerRetargetAnchorBone = null;
            _sourceRetargetAnchorBone = null;
            _bundyLeftHand = null;
            _bundyRightHand = null;
            _bundyCarryReference = null;
        }

        /// <summary>
        /// Leaves the authored proxy purely visual: colliders and audio off, rigidbodies kinematic
        /// without collisions, and every Behaviour except Animator disabled, since the Animator
        /// receives the graph output.
        /// </summary>
        private static void StripProxyRuntimeComponents(GameObject proxy)
        {
            if (proxy == null)
            {
                return;
            }

            Collider[] colliders = proxy.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                collider.enabled = false;
            }

            Rigidbody[] rigidbodies = proxy.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            AudioSource[] audioSources = proxy.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                audioSource.enabled = false;
            }

            Behaviour[] behaviours = proxy.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour behaviour in behaviours)
            {
                if (behaviour == null || behaviour is Animator)
                {
                    continue;
                }

                behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Like the authored-proxy strip, but Animators on the cloned body are also disabled with
        /// root motion off, because the retarget bindings write its bones instead.
        /// </summary>
        private static void StripPlayerVisualProxyRuntimeComponents(GameObject proxy)
        {
            if (proxy == null)
            {
                return;
            }

            Collider[] colliders = proxy.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                collider.enabled = false;
            }

            Rigidbody[] rigidbodies = proxy.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            AudioSource[] audioSources = proxy.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                audioSource.enabled = false;
            }

            Animator[] animators = proxy.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                animator.applyRootMotion = false;
                animator.enabled = false;
            }

            Behaviour[] behaviours = proxy.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Gathers every renderer under the player's mesh container, body and animator, plus the
        /// model, LOD and arms renderers, into a set; records each one's state once and disables
        /// it.
        /// </summary>
        private void HideRealPlayerVisuals()
        {
            _hiddenRendererStates.Clear();
            if (_player == null)
            {
                return;
            }

            HashSet<Renderer> renderers = new HashSet<Renderer>();
            AddRenderers(renderers, _player.meshContainer != null ? _player.meshContainer.gameObject : null);
            AddRenderers(renderers, _player.thisPlayerBody != null ? _player.thisPlayerBody.gameObject : null);
            AddRenderers(renderers, _player.playerBodyAnimator != null ? _player.playerBodyAnimator.gameObject : null);
            AddRenderer(renderers, _player.thisPlayerModel);
            AddRenderer(renderers, _player.thisPlayerModelLOD1);
            AddRenderer(renderers, _player.thisPlayerModelLOD2);
            AddRenderer(renderers, _player.thisPlayerModelArms);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                _hiddenRendererStates.Add(new RendererState(
                    renderer,
                    renderer.enabled,
                    renderer.shadowCastingMode));
                renderer.enabled = false;
            }

            LogInfo($"Hid real player visual for {PlayerLabel(_player)}; renderers={_hiddenRendererStates.Count}.");
        }

        /// <summary>
        /// Restores the enabled flag and shadow mode of each recorded renderer that still exists,
        /// then forgets them.
        /// </summary>
        private void RestoreRealPlayerVisuals()
        {
            foreach (RendererState state in _hiddenRendererStates)
            {
                if (state.Renderer == null)
                {
                    continue;
                }

                state.Renderer.enabled = state.Enabled;
                state.Renderer.shadowCastingMode = state.ShadowCastingMode;
            }

            if (_hiddenRendererStates.Count > 0)
            {
                LogInfo($"Restored real player visual for {PlayerLabel(_player)}; renderers={_hiddenRendererStates.Count}.");
            }

            _hiddenRendererStates.Clear();
        }

        /// <summary>
        /// Destroys the pair root, which takes the authored proxy, cloned body and overlays with
        /// it, or the proxy alone when there is no root. Unity destroys the objects at the end of
        /// the frame, so every reference into them is cleared here.
        /// </summary>
        private void DestroyVictimVisualProxy()
        {
            if (_victimPairRoot != null)
            {
                Destroy(_victimPairRoot);
            }
            else if (_victimVisualProxy != null)
            {
                Destroy(_victimVisualProxy);
            }

            _victimPairRoot = null;
            _victimVisualProxy = null;
            _playerVisualProxy = null;
            _playerIdentityOverlayRoot = null;
            _victimProxyAnimator = null;
            _proxyCameraTarget = null;
            _clonedPlayerTargetRoot = null;
            _clonedPlayerTargetRootReason = null;
            _proxyHasVisibleRenderers = false;
            _retargetVisiblePlayerProxy = false;
            _realPlayerRetargetRootBone = null;
            _realPlayerRetargetAnchorBone = null;
            _sourceRetargetAnchorBone = null;
            _bundyLeftHand = null;
            _bundyRightHand = null;
            _bundyCarryReference = null;
        }

        /// <summary>
        /// For release, impact or recover endings of a living player, moves the player to the
        /// proxy's release transform with its flattened rotation. A release point that is not
        /// finite or more than 8 m from the origin horizontally is replaced by a point 1.1 m ahead
        /// of the origin with the paired rotation; the height is then clamped to the allowed band.
        /// </summary>
        private void TryPlacePlayerAtProxyRelease(string reason)
        {
            if (_player == null || _player.isPlayerDead || _victimVisualProxy == null || !ShouldUseProxyRelease(reason))
            {
                return;
            }

            Transform releaseTransform = ResolveProxyReleaseTransform();
            Vector3 releasePosition = releaseTransform.position;
            Quaternion releaseRotation = FlattenRotation(releaseTransform.rotation);
            bool usedFallback = false;
            if (!IsFinite(releasePosition) ||
                Vector3.Distance(FlattenPosition(releasePosition), FlattenPosition(_pairedOrigin)) > ProxyReleaseMaxDistance)
            {
                releasePosition = _pairedOrigin + (_pairedRotation * (Vector3.forward * 1.1f));
                releaseRotation = _pairedRotation;
                usedFallback = true;
            }

            // With the origin at Y = 10, the release height ends up between 8.75 and 14.5.
            releasePosition.y = Mathf.Clamp(releasePosition.y, _pairedOrigin.y + ProxyReleaseMinYOffset, _pairedOrigin.y + ProxyReleaseMaxYOffset);
            _player.transform.SetPositionAndRotation(releasePosition, releaseRotation);
            _player.serverPlayerPosition = _player.transform.localPosition;
            _player.ResetFallGravity();
            LogInfo(
                $"Placed real player at victim proxy release for {PlayerLabel(_player)}; reason={reason}, " +
                $"pos={FormatVector(releasePosition)}, fallback={usedFallback}.");
        }

        /// <summary>
        /// Returns the first available of the source anchor, the camera target, a pelvis-like proxy
        /// bone, the proxy root and finally the player root.
        /// </summary>
        private Transform ResolveProxyReleaseTransform()
        {
            if (_sourceRetargetAnchorBone != null)
            {
                return _sourceRetargetAnchorBone;
            }

            if (_proxyCameraTarget != null)
            {
                return _proxyCameraTarget;
            }

            if (_victimProxyAnimator != null)
            {
                Transform root = _victimProxyAnimator.transform;
                // Use pelvis or hips for most natural positioning after release
                Transform sourcePelvis = FindChildByLeafName(root, "pelvis") ?? 
                                        FindChildByLeafName(root, "Hips") ??
                                        FindChildByLeafName(root, "spine_02") ??
                                        FindChildByLeafName(root, "spine_03");
                return sourcePelvis != null ? sourcePelvis : root;
            }

            return _victimVisualProxy != null ? _victimVisualProxy.transform : _player.transform;
        }

        /// <summary>
        /// Adds every renderer below root, inactive ones included.
        /// </summary>
        private static void AddRenderers(HashSet<Renderer> renderers, GameObject root)
        {
            if (renderers == null || root == null)
            {
                return;
            }

            Renderer[] childRenderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in childRenderers)
            {
                AddRenderer(renderers, renderer);
            }
        }

        private static void AddRenderer(HashSet<Renderer> renderers, Renderer renderer)
        {
            if (renderers != null && renderer != null)
            {
                renderers.Add(renderer);
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the end reason, so "Throw Release" and "impact
        /// ground" qualify while "clip timeout" does not.
        /// </summary>
        private static bool ShouldUseProxyRelease(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }

            return reason.IndexOf("release", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("impact", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("recover", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the authored proxy is what is shown rather than a retargeted body.
        /// </summary>
        private bool ShouldEndChainsawProxyOnDeath()
        {
            return _proxyHasVisibleRenderers && !_retargetRealPlayerBody;
        }

        /// <summary>
        /// Names the branch by checking authored-only, then cloned-player retarget, then
        /// real-player retarget, and logs the yaw of each root involved.
        /// </summary>
        private void LogVictimBranchSelection()
        {
            string branch = UsesAuthoredChainsawProxyOnly()
                ? "authored-proxy"
                : _retargetVisiblePlayerProxy
                    ? "cloned-player-proxy"
                    : _retargetRealPlayerBody
                        ? "real-player-retarget"
                        : "unknown";

            float pairRootYaw = _victimPairRoot != null ? _victimPairRoot.transform.eulerAngles.y : 0f;
            float sourceRootYaw = _victimProxyAnimator != null ? _victimProxyAnimator.transform.eulerAngles.y : 0f;
            float cloneLocalYaw = _playerVisualProxy != null ? _playerVisualProxy.transform.localEulerAngles.y : 0f;
            float cloneWorldYaw = _playerVisualProxy != null ? _playerVisualProxy.transform.eulerAngles.y : 0f;

            LogInfo(
                $"Victim branch selected for {PlayerLabel(_player)}; branch={branch}, " +
                $"chainsawMode={GetChainsawPresentationMode()}, " +
                $"chainsawBasisCorrection={UsesChainsawSourceRigBasisCorrection()}, " +
                $"pairRootYaw={pairRootYaw:F1}, sourceRootYaw={sourceRootYaw:F1}, " +
                $"cloneLocalYaw={cloneLocalYaw:F1}, cloneWorldYaw={cloneWorldYaw:F1}, " +
                $"pairRoot='{GetHierarchyPath(_victimPairRoot != null ? _victimPairRoot.transform : null)}', " +
                $"sourceRoot='{GetHierarchyPath(_victimProxyAnimator != null ? _victimProxyAnimator.transform : null)}', " +
                $"cloneTargetRoot='{GetHierarchyPath(_clonedPlayerTargetRoot)}', " +
                $"cloneTargetRootReason='{_clonedPlayerTargetRootReason ?? "<none>"}'.");
        }

        /// <summary>
        /// A vector is finite only when all three components are neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Drops height so distances compare positions on the ground plane only.
        /// </summary>
        private static Vector3 FlattenPosition(Vector3 value)
        {
            value.y = 0f;
            return value;
        }

        /// <summary>
        /// Gives the death camera the current target and pairing frame;
        /// UpdateLocalThirdPersonCamera repeats this every frame as the target changes.
        /// </summary>
        private void BeginLocalThirdPersonCamera()
        {
            BundyVictimDeathCam.Begin(_player, _bundy, ResolveDeathCamTarget(), _pairedOrigin, _pairedRotation);
        }

        private void UpdateLocalThirdPersonCamera()
        {
            BundyVictimDeathCam.UpdateTarget(_player, _bundy, ResolveDeathCamTarget(), _pairedOrigin, _pairedRotation);
        }

        private void RestoreLocalThirdPersonCamera()
        {
            BundyVictimDeathCam.End(_player, _bundy, "legacy victim playable restore");
        }

        /// <summary>
        /// Uses the proxy camera target when set, otherwise the real player's spine chain.
        /// </summary>
        private Transform ResolveDeathCamTarget()
        {
            return _proxyCameraTarget != null ? _proxyCameraTarget : ResolveRealPlayerCameraTarget();
        }

        /// <summary>
        /// Only the local player's controller calls UpdateSpecialAnimationValue. On start it passes
        /// the paired yaw truncated to a short, so 123.7 degrees becomes 123. Exceptions are logged
        /// and swallowed so start and teardown continue.
        /// </summary>
        private void SyncSpecialAnimationFlag(bool active)
        {
            if (!IsLocalPlayer(_player))
            {
                return;
            }

            try
            {
                _player.UpdateSpecialAnimationValue(
                    active,
                    active ? (short)_pairedRotation.eulerAngles.y : (short)0,
                    0f,
                    false);
            }
            catch (Exception ex)
            {
                LogWarning($"Special animation sync {(active ? "start" : "stop")} failed for {PlayerLabel(_player)}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// A player is local when it is the GameNetworkManager's local player controller.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player)
        {
            return player != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player;
        }

        /// <summary>
        /// Releases the movement and input locks, clears the enemy link only when it points at this
        /// enemy, and copies the current position into serverPlayerPosition.
        /// </summary>
        private static void ClearBundyLocks(PlayerControllerB player, EnemyAI bundy)
        {
            if (player == null)
            {
                return;
            }

            player.inSpecialInteractAnimation = false;
            player.snapToServerPosition = false;
            player.disableMoveInput = false;
            player.disableLookInput = false;
            player.disableSyncInAnimation = false;
            if (player.inAnimationWithEnemy == bundy)
            {
                player.inAnimationWithEnemy = null;
            }

            player.serverPlayerPosition = player.transform.localPosition;
            player.ResetFallGravity();
        }

        /// <summary>
        /// Uses Netcode server time when a NetworkManager exists, so the elapsed time comes from
        /// the same clock as the network start time; otherwise it uses local time. A negative
        /// result, from a start still in the future, becomes 0.
        /// </summary>
        private double GetElapsedSeconds()
        {
            double now = Unity.Netcode.NetworkManager.Singleton != null
                ? Unity.Netcode.NetworkManager.Singleton.ServerTime.Time
                : Time.timeAsDouble;
            return Math.Max(0d, now - _networkStartTime);
        }

        /// <summary>
        /// Exact, case-sensitive name match; the first hit wins.
        /// </summary>
        private static AnimationClip FindClip(AnimationClip[] clips, string clipName)
        {
            if (clips == null)
            {
                return null;
            }

            foreach (AnimationClip clip in clips)
            {
                if (clip != null && string.Equals(clip.name, clipName, StringComparison.Ordinal))
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries a direct load by name first, then scans all GameObjects in the bundle for an exact
        /// name match.
        /// </summary>
        private static GameObject FindPrefab(AssetBundle bundle, string prefabName)
        {
            if (bundle == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            GameObject direct = bundle.LoadAsset<GameObject>(prefabName);
            if (direct != null)
            {
                return direct;
            }

            GameObject[] assets = bundle.LoadAllAssets<GameObject>();
            foreach (GameObject asset in assets)
            {
                if (asset != null && string.Equals(asset.name, prefabName, StringComparison.Ordinal))
                {
                    return asset;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search starting at parent itself, matching a name exactly or as the part
        /// after a colon, ignoring case. "pelvis" matches "Pelvis" and "Rig:pelvis" but not
        /// "pelvis_twist", and the first match in child order wins.
        /// </summary>
        private static Transform FindChildByLeafName(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (string.Equals(parent.name, childName, StringComparison.OrdinalIgnoreCase) ||
                parent.name.EndsWith(":" + childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase) ||
                    child.name.EndsWith(":" + childName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                Transform nested = FindChildByLeafName(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only yaw, dropping pitch and roll.
        /// </summary>
        private static Quaternion FlattenRotation(Quaternion rotation)
        {
            return Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
        }

        private static string PlayerLabel(PlayerControllerB player)
        {
            return player != null ? $"{player.playerUsername} (clientId={player.actualClientId})" : "<null>";
        }

        /// <summary>
        /// Full path from the scene root such as "Root/Body/pelvis", or "&lt;null&gt;".
        /// </summary>
        private static string GetHierarchyPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            Stack<string> segments = new Stack<string>();
            Transform cursor = transform;
            while (cursor != null)
            {
                segments.Push(cursor.name);
                cursor = cursor.parent;
            }

            return string.Join("/", segments.ToArray());
        }

        private static string FormatVector(Vector3 value)
        {
            return $"({value.x:F3}, {value.y:F3}, {value.z:F3})";
        }

        /// <summary>
        /// Sync-debug lines need the anim log category at level 2, one above ordinary info lines.
        /// </summary>
        private static bool SyncDebugEnabled => BundyLogGate.Allows(BundyLogCategory.Anim, 2);

        /// <summary>
        /// Names to look up in the bundle for one clip id.
        /// </summary>
        private readonly struct VictimClipDefinition
        {
            internal readonly string ClipName;
            internal readonly string ProxyPrefabName;

            internal VictimClipDefinition(string clipName, string proxyPrefabName)
            {
                ClipName = clipName;
                ProxyPrefabName = proxyPrefabName;
            }
        }

        /// <summary>
        /// One source-to-target bone pair; CopyWorldPosition also moves the target by the source's
        /// displacement.
        /// </summary>
        private readonly struct BoneRetargetMap
        {
            internal readonly string SourceBoneName;
            internal readonly string TargetBoneName;
            internal readonly bool CopyWorldPosition;

            internal BoneRetargetMap(string sourceBoneName, string targetBoneName, bool copyWorldPosition)
            {
                SourceBoneName = sourceBoneName;
                TargetBoneName = targetBoneName;
                CopyWorldPosition = copyWorldPosition;
            }
        }

        /// <summary>
        /// A candidate retarget root together with a label saying how it was found.
        /// </summary>
        private readonly struct RetargetRootCandidate
        {
            internal readonly Transform Transform;
            internal readonly string Reason;

            internal RetargetRootCandidate(Transform transform, string reason)
            {
                Transform = transform;
                Reason = reason;
            }
        }

        /// <summary>
        /// Transfers a source bone's motion onto a target bone relative to both bones' poses at
        /// construction, so differing rest poses on the two rigs do not matter.
        /// </summary>
        private readonly struct BoneRetargetBinding
        {
            private readonly Transform _source;
            private readonly Transform _target;
            private readonly Quaternion _sourceBindLocalRotation;
            private readonly Quaternion _targetBindLocalRotation;
            private readonly Vector3 _sourceBindWorldPosition;
            private readonly Vector3 _targetBindWorldPosition;
            private readonly bool _copyWorldPosition;

            internal BoneRetargetBinding(Transform source, Transform target, bool copyWorldPosition)
            {
                _source = source;
                _target = target;
                _copyWorldPosition = copyWorldPosition;
                _sourceBindLocalRotation = source != null ? source.localRotation : Quaternion.identity;
                _targetBindLocalRotation = target != null ? target.localRotation : Quaternion.identity;
                _sourceBindWorldPosition = source != null ? source.position : Vector3.zero;
                _targetBindWorldPosition = target != null ? target.position : Vector3.zero;
            }

            /// <summary>
            /// Applies the source's rotation change since binding on top of the target's bind
            /// rotation. A source turned 30 degrees about its bind-pose local X turns the target 30
            /// degrees about its own bind-pose local X. With position copy, the target moves by the
            /// same world offset the source has moved.
            /// </summary>
            internal void Apply()
            {
                if (_source == null || _target == null)
                {
                    return;
                }

                Quaternion delta = Quaternion.Inverse(_sourceBindLocalRotation) * _source.localRotation;
                _target.localRotation = _targetBindLocalRotation * delta;

                if (_copyWorldPosition)
                {
                    _target.position = _targetBindWorldPosition + (_source.position - _sourceBindWorldPosition);
                }
            }
        }

        /// <summary>
        /// Local position, rotation and scale of one bone, so it can be restored later.
        /// </summary>
        private readonly struct TransformState
        {
            internal readonly Transform Transform;
            private readonly Vector3 _localPosition;
            private readonly Quaternion _localRotation;
            private readonly Vector3 _localScale;

            internal TransformState(Transform transform)
            {
                Transform = transform;
                _localPosition = transform != null ? transform.localPosition : Vector3.zero;
                _localRotation = transform != null ? transform.localRotation : Quaternion.identity;
                _localScale = transform != null ? transform.localScale : Vector3.one;
            }

            /// <summary>
            /// Skips bones that have since been destroyed.
            /// </summary>
            internal void Restore()
            {
                if (Transform == null)
                {
                    return;
                }

                Transform.localPosition = _localPosition;
                Transform.localRotation = _localRotation;
                Transform.localScale = _localScale;
            }
        }

        /// <summary>
        /// State of a renderer recorded before hiding, restored by RestoreRealPlayerVisuals.
        /// </summary>
        private readonly struct RendererState
        {
            internal readonly Renderer Renderer;
            internal readonly bool Enabled;
            internal readonly ShadowCastingMode ShadowCastingMode;

            internal RendererState(Renderer renderer, bool enabled, ShadowCastingMode shadowCastingMode)
            {
                Renderer = renderer;
                Enabled = enabled;
                ShadowCastingMode = shadowCastingMode;
            }
        }

        /// <summary>
        /// GetChainsawPresentationMode accepts only values from ClonedPlayer to
        /// AuthoredWithIdentityOverlays, so the numbering of these members defines the valid config
        /// range.
        /// </summary>
        private enum ChainsawPresentationMode
        {
            ClonedPlayer = 0,
            AuthoredPlaceholder = 1,
            AuthoredWithIdentityOverlays = 2
        }

        /// <summary>
        /// Info lines need the anim log category at level 1; warnings below are written whenever
        /// the log exists.
        /// </summary>
        private static void LogInfo(string message)
        {
            if (!BundyLogGate.Allows(BundyLogCategory.Anim, 1))
            {
                return;
            }

            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogInfo("[Bundy] " + message);
            }
        }

        private static void LogWarning(string message)
        {
            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogWarning("[Bundy] " + message);
            }
        }
    }
}
