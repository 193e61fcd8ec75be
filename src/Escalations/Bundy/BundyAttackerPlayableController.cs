/*
 * Plays a paired-action attacker animation sequence on a Bundy enemy by temporarily replacing its
 * Animator controller with a PlayableGraph. The static RegisterClips fills a shared name-to-clip
 * table from an asset bundle. Begin resolves an action's attacker clip names against that table,
 * then adds or reuses a controller component on the Bundy and starts the graph. Playback position
 * comes from network server time measured from a given start time, so each clip is placed and
 * cross-faded by elapsed seconds, not by accumulated frame deltas. LateUpdate checks end
 * conditions, and an end-of-frame coroutine re-evaluates the graph. EndInternal destroys the graph
 * and restores the saved Animator settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy;

internal sealed class BundyAttackerPlayableController : MonoBehaviour
{
    /// <summary>
    /// Extra seconds past the sequence length before LateUpdate ends playback with the "clip
    /// timeout" reason.
    /// </summary>
    private const float CleanupGraceSeconds = 1.25f;
    /// <summary>
    /// Each following clip starts at this fraction of the previous clip's length, so consecutive
    /// clips overlap by the last 5% of the earlier one.
    /// </summary>
    private const float SequenceTransitionStartNormalized = 0.95f;
    /// <summary>
    /// Cross-fade length as a fraction of the outgoing clip's length; GetSequenceTransitionDuration
    /// applies a floor of one 60th of a second.
    /// </summary>
    private const float SequenceTransitionDurationNormalized = 0.05f;

    /// <summary>
    /// Shared by every controller instance. RegisterClips fills it and TryResolveClipForAction
    /// reads it. Keys are compared ordinally, so clip names are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> ClipsByName =
        new(StringComparer.Ordinal);

    private BundyAIBase? _bundy;
    private Animator? _animator;
    private AnimationClip[] _clips = Array.Empty<AnimationClip>();
    private string? _actionId;
    /// <summary>
    /// Start offset in seconds of each clip on the sequence timeline, indexed like _clips.
    /// </summary>
    private float[] _clipSequenceStartTimes = Array.Empty<float>();
    /// <summary>
    /// Timeline end of the last clip, in seconds; this is both the clamp for elapsed time and the
    /// basis for the cleanup deadline.
    /// </summary>
    private float _clipSequenceLength;

    private PlayableGraph _graph;
    private AnimationMixerPlayable _sequenceMixer;
    private AnimationClipPlayable[] _clipPlayables = Array.Empty<AnimationClipPlayable>();
    /// <summary>
    /// Reused between evaluations so each frame does not allocate a new weights array; it is
    /// reallocated only when the clip count changes.
    /// </summary>
    private float[] _sequenceWeights = Array.Empty<float>();
    /// <summary>
    /// Frame number of the last evaluation, used to avoid evaluating twice in one frame when
    /// evaluation is not forced.
    /// </summary>
    private int _lastSequenceEvaluationFrame = -1;
    /// <summary>
    /// The saved values here and below are captured before the animator is taken over and written
    /// back by EndInternal.
    /// </summary>
    private RuntimeAnimatorController? _savedController;
    private bool _savedAnimatorEnabled;
    private bool _savedApplyRootMotion;
    private AnimatorUpdateMode _savedUpdateMode;
    private AnimatorCullingMode _savedCullingMode;
    /// <summary>
    /// Bone transform handed to the Bundy's root correction each evaluation; it falls back to the
    /// animator's own transform.
    /// </summary>
    private Transform? _attackerAnchor;
    /// <summary>
    /// Server-time origin of the sequence; elapsed time is measured from here.
    /// </summary>
    private double _networkStartTime;
    private float _cleanupAt;
    /// <summary>
    /// Strongest-weighted clip index, its local time and normalized weight, kept only for debug
    /// output; -1 means none yet.
    /// </summary>
    private int _currentStrongestIndex = -1;
    private float _currentStrongestLocalTime;
    private float _currentStrongestWeight;
    private bool _active;
    /// <summary>
    /// While this coroutine handle is non-null, LateUpdate leaves graph evaluation to the
    /// coroutine.
    /// </summary>
    private Coroutine? _endOfFrameRoutine;
    /// <summary>
    /// Static, so the missing-metadata message is written at most once per process across all
    /// controllers.
    /// </summary>
    private static bool _missingAttackerMetadataLogged;
    private float _nextSyncDebugTickAt;
    private int _syncDebugTick;

    /// <summary>
    /// Clears the table first, so a null bundle leaves no clips registered. Only clips whose names
    /// end in "_Att" or start with "megajam_Paired_" are kept. With duplicate names, the last one
    /// loaded replaces earlier ones.
    /// </summary>
    internal static void RegisterClips(AssetBundle? bundle)
    {
        ClipsByName.Clear();
        if (bundle == null)
        {
            LogWarning("Attacker playable clip registration skipped; bundle is null.");
            return;
        }

        foreach (AnimationClip? clip in bundle.LoadAllAssets<AnimationClip>())
        {
            if (clip == null || string.IsNullOrEmpty(clip.name))
            {
                continue;
            }

            if (clip.name.EndsWith("_Att", StringComparison.Ordinal) ||
                clip.name.StartsWith("megajam_Paired_", StringComparison.Ordinal))
            {
                ClipsByName[clip.name] = clip;
            }
        }

        LogInfo($"Registered paired attacker playable clips: {ClipsByName.Count}.");
    }

    /// <summary>
    /// Entry point for starting playback; returns false without touching the animator when the
    /// actor, action or any clip is missing.
    /// </summary>
    internal static bool Begin(
        BundyAIBase? bundy,
        string actionId,
        double networkStartTime)
    {
        if (bundy == null || string.IsNullOrEmpty(actionId))
        {
            return false;
        }

        // A catalog miss, a null definition and an empty attacker sequence are all treated alike:
        // the attacker keeps its normal Animator.
        if (!BundyPairedActionCatalog.TryGet(actionId, out BundyPairedActionDefinition action) ||
            action == null ||
            action.attackerSequence == null ||
            action.attackerSequence.Length == 0)
        {
            if (!_missingAttackerMetadataLogged && BundyLogGate.Allows(BundyLogCategory.Anim))
            {
                _missingAttackerMetadataLogged = true;
                LogInfo(
                    $"Attacker playable not used for paired action '{actionId}' (no attacker sequence in the bundle); " +
                    "the attacker keeps its Animator pose. Logged once per session.");
            }

            return false;
        }

        // Resolution is all-or-nothing. One unresolved clip name aborts the whole sequence before
        // any component is added.
        AnimationClip[] clips = new AnimationClip[action.attackerSequence.Length];
        for (int i = 0; i < action.attackerSequence.Length; i++)
        {
            string clipName = action.attackerSequence[i];
            if (!TryResolveClipForAction(actionId, clipName, out AnimationClip? clip, out string resolvedClipName) ||
                clip == null)
            {
                LogWarning($"Attacker playable begin skipped; clip '{clipName}' is not registered for action '{actionId}'.");
                return false;
            }

            // A differing resolved name means the chainsaw prefix-stripping path in
            // TryResolveClipForAction was taken.
            if (!string.Equals(resolvedClipName, clipName, StringComparison.Ordinal))
            {
                LogWarning(
                    $"Attacker playable resolved '{clipName}' -> source-pack clip '{resolvedClipName}' for action '{actionId}'.");
            }

            clips[i] = clip;
        }

        // One controller per Bundy object, added on first use and reused afterwards.
        BundyAttackerPlayableController controller =
            bundy.GetComponent<BundyAttackerPlayableController>();
        if (controller == null)
        {
            controller = bundy.gameObject.AddComponent<BundyAttackerPlayableController>();
        }

        return controller.BeginInternal(bundy, actionId, clips, networkStartTime);
    }

    /// <summary>
    /// For chainsaw finisher actions, names starting with "chainsaw_Paired_Chainsaw_" are first
    /// tried without the leading "chainsaw_". For example, "chainsaw_Paired_Chainsaw_X" becomes
    /// "Paired_Chainsaw_X". If that lookup fails, the original name is looked up as given.
    /// </summary>
    private static bool TryResolveClipForAction(
        string actionId,
        string clipName,
        out AnimationClip? clip,
        out string resolvedClipName)
    {
        clip = null;
        resolvedClipName = clipName;

        if (IsChainsawPairedAttackerAction(actionId) &&
            !string.IsNullOrEmpty(clipName) &&
            clipName.StartsWith("chainsaw_Paired_Chainsaw_", StringComparison.Ordinal))
        {
            string sourceClipName = clipName["chainsaw_".Length..];
            if (ClipsByName.TryGetValue(sourceClipName, out clip) && clip != null)
            {
                resolvedClipName = sourceClipName;
                return true;
            }
        }

        return !string.IsNullOrEmpty(clipName) &&
               ClipsByName.TryGetValue(clipName, out clip) &&
               clip != null;
    }

    private static bool IsChainsawPairedAttackerAction(string actionId)
    {
        return !string.IsNullOrEmpty(actionId) &&
               actionId.StartsWith("chainsaw.finisher.", StringComparison.Ordinal);
    }

    /// <summary>
    /// No-op when there is no controller or it is not playing.
    /// </summary>
    internal static void EndActive(BundyAIBase? bundy, string reason)
    {
        BundyAttackerPlayableController? controller = bundy == null
            ? null
            : bundy.GetComponent<BundyAttackerPlayableController>();
        if (controller != null && controller._active)
        {
            controller.EndInternal(reason);
        }
    }

    internal static bool IsActive(BundyAIBase? bundy)
    {
        BundyAttackerPlayableController? controller = bundy == null
            ? null
            : bundy.GetComponent<BundyAttackerPlayableController>();
        return controller != null && controller._active;
    }

    /// <summary>
    /// Produces a one-line status string; the placeholder text marks a Bundy that has never had a
    /// controller added.
    /// </summary>
    internal static string GetDebugState(BundyAIBase? bundy)
    {
        BundyAttackerPlayableController? controller = bundy == null
            ? null
            : bundy.GetComponent<BundyAttackerPlayableController>();
        if (controller == null)
        {
            return "attackerPlayableController=<missing>";
        }

        return controller.FormatDebugState();
    }

    /// <summary>
    /// A repeat request for the same action with start times within 0.05 s is treated as the same
    /// playback and returns true without restarting. Any other request while active ends the
    /// current playback first.
    /// </summary>
    private bool BeginInternal(
        BundyAIBase bundy,
        string actionId,
        AnimationClip[] clips,
        double networkStartTime)
    {
        if (_active)
        {
            if (string.Equals(_actionId, actionId, StringComparison.Ordinal) &&
                Math.Abs(_networkStartTime - networkStartTime) < 0.05)
            {
                return true;
            }

            EndInternal("replaced by new paired attacker playable");
        }

        _bundy = bundy;
        // Prefers the Bundy's assigned creature animator and otherwise searches children,
        // including inactive ones.
        _animator = bundy.creatureAnimator != null ? bundy.creatureAnimator : bundy.GetComponentInChildren<Animator>(true);
        if (_animator == null)
        {
            LogWarning($"Attacker playable begin skipped for action '{actionId}'; Bundy animator missing.");
            return false;
        }

        // Names are tried in the listed order, each searched depth-first, so an earlier name
        // anywhere in the hierarchy beats a later name closer to the root.
        _attackerAnchor = FindChildByLeafName(
            _animator.transform,
            "CC_Base_Hip",
            "CC_Base_Pelvis",
            "pelvis",
            "mixamorig:Hips",
            "Hips") ?? _animator.transform;
        _actionId = actionId;
        _clips = clips ?? Array.Empty<AnimationClip>();
        _networkStartTime = networkStartTime;
        BuildClipSequenceTiming();
        // The deadline uses local Time.time while playback uses server time. For example, a 2.0 s
        // sequence gives a deadline of now + 2.0 + 1.25 = now + 3.25 s.
        _cleanupAt = Time.time + Mathf.Max(_clipSequenceLength, 0.1f) + CleanupGraceSeconds;
        _currentStrongestIndex = -1;
        _currentStrongestLocalTime = 0f;
        _currentStrongestWeight = 0f;
        _lastSequenceEvaluationFrame = -1;
        _lastSyncDebugPhaseIndex = -1;
        _nextSyncDebugTickAt = 0f;
        _syncDebugTick = 0;
        // The original settings must be captured before the try block changes them, or EndInternal
        // would restore the overridden values.
        _savedController = _animator.runtimeAnimatorController;
        _savedAnimatorEnabled = _animator.enabled;
        _savedApplyRootMotion = _animator.applyRootMotion;
        _savedUpdateMode = _animator.updateMode;
        _savedCullingMode = _animator.cullingMode;

        try
        {
            // Root motion is turned off so the clips do not move the transform. AlwaysAnimate
            // keeps evaluation going off-screen. A null controller leaves the graph output as the
            // only driver of the pose.
            _animator.enabled = true;
            _animator.applyRootMotion = false;
            _animator.updateMode = AnimatorUpdateMode.Normal;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.runtimeAnimatorController = null;
            CreateGraph();
            // Applies the first pose right away. Because _active is still false, this call stops
            // after Evaluate and skips the strongest-clip bookkeeping and root correction.
            UpdateSequencePlayback();
            _active = true;
            // Started after _active is set, because the coroutine loop exits as soon as _active is
            // false.
            _endOfFrameRoutine = StartCoroutine(EndOfFrameLoop());
            if (BundyLogGate.Allows(BundyLogCategory.Anim))
            {
                LogInfo(
                    $"Started paired attacker playable '{actionId}' on '{_animator.name}'; " +
                    $"savedController='{(_savedController != null ? _savedController.name : "<null>")}', " +
                    $"controllerNowNull={_animator.runtimeAnimatorController == null}, animEnabled={_animator.enabled}, " +
                    $"graphValid={_graph.IsValid()}, graphPlaying={_graph.IsValid() && _graph.IsPlaying()}, " +
                    $"sequence={FormatSequence(_clips)}, start={networkStartTime:F3}, length={_clipSequenceLength:F2}.");
            }
            return true;
        }
        catch (Exception exception)
        {
            LogWarning($"Attacker playable begin failed for action '{actionId}': {exception.GetType().Name}: {exception.Message}");
            EndInternal("begin failed");
            return false;
        }
    }

    /// <summary>
    /// Runs every frame while active to check for a dead or missing actor and for the timeout. Its
    /// own evaluation call returns early whenever the end-of-frame coroutine is running.
    /// </summary>
    private void LateUpdate()
    {
        if (!_active)
        {
            return;
        }

        if (_bundy == null || _bundy.isEnemyDead || _animator == null)
        {
            EndInternal("actor invalid");
            return;
        }

        if (Time.time >= _cleanupAt)
        {
            EndInternal("clip timeout");
            return;
        }

        UpdateSequencePlayback();
    }

    /// <summary>
    /// Makes sure that destroying the component also destroys the graph and hands the animator back
    /// to its controller.
    /// </summary>
    private void OnDestroy()
    {
        if (_active)
        {
            EndInternal("controller destroyed");
        }
    }

    /// <summary>
    /// Re-evaluates after the frame's updates each frame. The call is forced so the once-per-frame
    /// guard does not skip it when an earlier evaluation already ran this frame.
    /// </summary>
    private System.Collections.IEnumerator EndOfFrameLoop()
    {
        WaitForEndOfFrame wait = new();
        while (_active)
        {
            yield return wait;
            if (!_active)
            {
                yield break;
            }

            UpdateSequencePlayback(force: true);
        }
    }

    /// <summary>
    /// Safe to call repeatedly; it returns early when playback is inactive and no graph exists. The
    /// graph is destroyed before the controller is restored. Update(0) applies the restored
    /// controller's pose immediately instead of on the next animator update.
    /// </summary>
    private void EndInternal(string reason)
    {
        if (!_active && !_graph.IsValid())
        {
            return;
        }

        if (_endOfFrameRoutine != null)
        {
            StopCoroutine(_endOfFrameRoutine);
            _endOfFrameRoutine = null;
        }

        // Captured before the fields are reset so the end log can still name the action.
        string? actionId = _actionId;
        DestroyGraph();

        if (_animator != null)
        {
            _animator.runtimeAnimatorController = _savedController;
            _animator.applyRootMotion = _savedApplyRootMotion;
            _animator.updateMode = _savedUpdateMode;
            _animator.cullingMode = _savedCullingMode;
            _animator.enabled = _savedAnimatorEnabled;
            if (_animator.enabled)
            {
                _animator.Update(0f);
            }
        }

        _active = false;
        _bundy = null;
        _animator = null;
        _attackerAnchor = null;
        _actionId = null;
        _clips = Array.Empty<AnimationClip>();
        _clipSequenceStartTimes = Array.Empty<float>();
        _clipSequenceLength = 0f;
        _networkStartTime = 0d;
        _cleanupAt = 0f;
        _currentStrongestIndex = -1;
        _currentStrongestLocalTime = 0f;
        _currentStrongestWeight = 0f;
        _lastSequenceEvaluationFrame = -1;
        _lastSyncDebugPhaseIndex = -1;
        _nextSyncDebugTickAt = 0f;
        _syncDebugTick = 0;
        if (BundyLogGate.Allows(BundyLogCategory.Anim))
        {
            LogInfo($"Ended paired attacker playable '{actionId}'; reason={reason}.");
        }
    }

    /// <summary>
    /// Builds one mixer input per clip, with only the first clip weighted at start. Foot IK and
    /// playable IK are disabled. Clip times are set explicitly on every evaluation rather than
    /// advanced by the graph's own clock.
    /// </summary>
    private void CreateGraph()
    {
        if (_animator == null || _clips == null || _clips.Length == 0)
        {
            throw new InvalidOperationException("Paired attacker playable requires an animator and clips.");
        }

        _graph = PlayableGraph.Create($"BundyAttacker_{_actionId}");
        _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        _sequenceMixer = AnimationMixerPlayable.Create(_graph, _clips.Length);
        _clipPlayables = new AnimationClipPlayable[_clips.Length];

        for (int i = 0; i < _clips.Length; i++)
        {
            AnimationClip? clip = _clips[i];
            if (clip == null)
            {
                throw new InvalidOperationException($"Paired attacker clip {i} is null.");
            }

            AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(_graph, clip);
            clipPlayable.SetApplyFootIK(false);
            clipPlayable.SetApplyPlayableIK(false);
            // Duration equals the clip length, so a clip's end is well defined for the local-time
            // clamping below.
            clipPlayable.SetDuration(clip.length);
            clipPlayable.SetTime(0d);
            _clipPlayables[i] = clipPlayable;
            _graph.Connect(clipPlayable, 0, _sequenceMixer, i);
            _sequenceMixer.SetInputWeight(i, i == 0 ? 1f : 0f);
        }

        AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "BundyAttackerOutput", _animator);
        output.SetSourcePlayable(_sequenceMixer);
        _graph.Play();
    }

    /// <summary>
    /// Lays out the timeline. For clips of 2.0 s and 1.0 s, starts are 0 and 2.0 × 0.95 = 1.9, and
    /// the length is 1.9 + 1.0 = 2.9 s. Null or zero-length clips count as 0.01 s.
    /// </summary>
    private void BuildClipSequenceTiming()
    {
        _clipSequenceStartTimes = new float[_clips.Length];
        _clipSequenceLength = 0f;

        for (int i = 0; i < _clips.Length; i++)
        {
            if (i == 0)
            {
                _clipSequenceStartTimes[i] = 0f;
            }
            else
            {
                AnimationClip? prev = _clips[i - 1];
                float prevLen = prev != null ? Mathf.Max(0.01f, prev.length) : 0.01f;
                _clipSequenceStartTimes[i] = _clipSequenceStartTimes[i - 1] + prevLen * SequenceTransitionStartNormalized;
            }

            AnimationClip? clip = _clips[i];
            float clipLen = clip != null ? Mathf.Max(0.01f, clip.length) : 0.01f;
            _clipSequenceLength = _clipSequenceStartTimes[i] + clipLen;
        }
    }

    /// <summary>
    /// Computes elapsed server time, each clip's local time, and fade weights. It then normalizes
    /// the weights, evaluates the graph once without advancing it, and finally asks the Bundy to
    /// correct its root against the attacker anchor.
    /// </summary>
    private void UpdateSequencePlayback(bool force = false)
    {
        if (!_graph.IsValid() || !_sequenceMixer.IsValid() || _clipPlayables == null || _clipPlayables.Length == 0)
        {
            return;
        }

        // Unless forced, skips evaluation when this frame was already evaluated or when the
        // end-of-frame coroutine owns evaluation.
        if (!force && (_lastSequenceEvaluationFrame == Time.frameCount || _endOfFrameRoutine != null))
        {
            return;
        }

        // Clamped to [0, sequence length], so early or late server time holds the first or final
        // pose.
        float elapsed = Mathf.Clamp((float)GetElapsedSeconds(), 0f, Mathf.Max(0f, _clipSequenceLength));
        float[] weights = _sequenceWeights;
        if (weights == null || weights.Length != _clipPlayables.Length)
        {
            weights = new float[_clipPlayables.Length];
            _sequenceWeights = weights;
        }
        else
        {
            Array.Clear(weights, 0, weights.Length);
        }

        float weightSum = 0f;
        int strongestIndex = 0;
        float strongestWeight = 0f;

        for (int i = 0; i < _clipPlayables.Length; i++)
        {
            AnimationClip? clip = i < _clips.Length ? _clips[i] : null;
            if (clip == null || !_clipPlayables[i].IsValid())
            {
                continue;
            }

            float clipStart = i < _clipSequenceStartTimes.Length ? _clipSequenceStartTimes[i] : 0f;
            float clipLen = Mathf.Max(0.01f, clip.length);
            float localTime = elapsed - clipStart;
            // Once the sequence has finished, the last clip is pinned to its end. localTime equals
            // clipLen, which passes the range check below, so that clip keeps its weight.
            if (elapsed >= _clipSequenceLength && i == _clipPlayables.Length - 1)
            {
                localTime = clipLen;
            }

            // Clips outside their window get zero weight, and their time is left unchanged.
            if (localTime < 0f || localTime > clipLen)
            {
                _sequenceMixer.SetInputWeight(i, 0f);
                continue;
            }

            // Example with clips A (2.0 s) and B (1.0 s) at elapsed 1.95. A's fade-out starts at
            // 1.9 and lasts 0.1, giving A weight 1 − 0.05/0.1 = 0.5. B's local time is 0.05 with a
            // 0.1 fade-in, giving B weight 0.5.
            float weight = 1f;
            if (i > 0)
            {
                float transitionIn = GetSequenceTransitionDuration(i - 1);
                if (transitionIn > 0f && localTime < transitionIn)
                {
                    weight = Mathf.Min(weight, Mathf.Clamp01(localTime / transitionIn));
                }
            }

            // The last clip never fades out, since no clip follows it.
            if (i + 1 < _clipPlayables.Length)
            {
                float transitionOut = GetSequenceTransitionDuration(i);
                float outStart = clipLen * SequenceTransitionStartNormalized;
                if (transitionOut > 0f && localTime >= outStart)
                {
                    weight = Mathf.Min(weight, Mathf.Clamp01(1f - ((localTime - outStart) / transitionOut)));
                }
            }

            _clipPlayables[i].SetTime(Mathf.Clamp(localTime, 0f, clipLen));
            weights[i] = weight;
            weightSum += weight;
            if (weight > strongestWeight)
            {
                strongestWeight = weight;
                strongestIndex = i;
            }
        }

        // If every clip weighs zero, all weight goes to the last clip once the sequence is
        // finished, and to the first clip otherwise, so the pose never blends to nothing.
        if (weightSum <= 0f)
        {
            strongestIndex = elapsed >= _clipSequenceLength ? _clipPlayables.Length - 1 : 0;
            weightSum = 1f;
            weights[strongestIndex] = 1f;
        }

        // Dividing by the sum makes the mixer weights add up to 1.
        for (int i = 0; i < _clipPlayables.Length; i++)
        {
            _sequenceMixer.SetInputWeight(i, weights[i] / weightSum);
        }

        _lastSequenceEvaluationFrame = Time.frameCount;
        // Zero delta applies the explicitly set times without moving playables forward.
        _graph.Evaluate(0f);
        // True during the first call from BeginInternal, so bookkeeping and root correction wait
        // until playback is marked active.
        if (!_active || _clipPlayables == null || _clipPlayables.Length == 0 || weights.Length == 0)
        {
            return;
        }

        int maxIndex = Mathf.Min(_clipPlayables.Length, weights.Length) - 1;
        if (maxIndex < 0)
        {
            return;
        }

        // Clamped to valid indices so the debug fields and the weights lookup stay in range.
        _currentStrongestIndex = Mathf.Clamp(strongestIndex, 0, maxIndex);
        _currentStrongestLocalTime = GetClipLocalTime(_currentStrongestIndex, elapsed);
        _currentStrongestWeight = weights[_currentStrongestIndex] / weightSum;
        LogSyncDebug(elapsed);

        _bundy?.ApplyPairedPlayableRootCorrection(_actionId, _attackerAnchor, elapsed, _clipSequenceLength);
    }

    /// <summary>
    /// Fade length is 5% of the source clip's length, with a minimum of 1/60 s. For example, a 2.0
    /// s clip fades over 0.1 s. An invalid index or a null clip yields 0, which disables the fade.
    /// </summary>
    private float GetSequenceTransitionDuration(int sourceClipIndex)
    {
        if (_clips == null || sourceClipIndex < 0 || sourceClipIndex >= _clips.Length)
        {
            return 0f;
        }

        AnimationClip? clip = _clips[sourceClipIndex];
        if (clip == null)
        {
            return 0f;
        }

        return Mathf.Max(1f / 60f, clip.length * SequenceTransitionDurationNormalized);
    }

    /// <summary>
    /// Uses networked server time when a NetworkManager exists and local time otherwise. The result
    /// is never negative, so the sequence holds at its start before the start time arrives.
    /// </summary>
    private double GetElapsedSeconds()
    {
        double now = NetworkManager.Singleton != null
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.timeAsDouble;
        return Math.Max(0d, now - _networkStartTime);
    }

    /// <summary>
    /// Same local-time formula as the playback loop, clamped to the clip's own range.
    /// </summary>
    private float GetClipLocalTime(int clipIndex, float elapsed)
    {
        if (_clips == null || clipIndex < 0 || clipIndex >= _clips.Length || _clips[clipIndex] == null)
        {
            return 0f;
        }

        float clipStart = _clipSequenceStartTimes != null && clipIndex < _clipSequenceStartTimes.Length
            ? _clipSequenceStartTimes[clipIndex]
            : 0f;
        return Mathf.Clamp(elapsed - clipStart, 0f, Mathf.Max(0.01f, _clips[clipIndex].length));
    }

    /// <summary>
    /// Sync logging requires verbosity level 2 of the animation log category.
    /// </summary>
    private static bool SyncDebugEnabled => BundyLogGate.Allows(BundyLogCategory.Anim, 2);

    /// <summary>
    /// Throttled output: writes when the strongest clip changes, and otherwise at most once every
    /// 0.25 s.
    /// </summary>
    private void LogSyncDebug(float elapsed)
    {
        if (!SyncDebugEnabled)
        {
            return;
        }

        if (_clips == null || _clips.Length == 0)
        {
            return;
        }

        bool phaseChanged = _currentStrongestIndex != _lastSyncDebugPhaseIndex;
        if (!phaseChanged && Time.time < _nextSyncDebugTickAt)
        {
            return;
        }

        _nextSyncDebugTickAt = Time.time + 0.25f;
        string reason = phaseChanged ? "phase" : "tick";
        _lastSyncDebugPhaseIndex = _currentStrongestIndex;
        _syncDebugTick++;

        AnimationClip? clip = _currentStrongestIndex >= 0 && _currentStrongestIndex < _clips.Length
            ? _clips[_currentStrongestIndex]
            : null;
        string clipName = clip != null ? clip.name : "<none>";
        float clipLength = clip != null ? Mathf.Max(0.01f, clip.length) : 0.01f;
        Vector3 bundyRoot = _bundy != null ? _bundy.transform.position : Vector3.zero;
        Vector3 anchor = _attackerAnchor != null ? _attackerAnchor.position : Vector3.zero;
        LogInfo(
            $"BundySyncDebug attacker {reason}: tick={_syncDebugTick}, frame={Time.frameCount}, " +
            $"action='{_actionId}', elapsed={elapsed:F3}/{_clipSequenceLength:F3}, " +
            $"clipIndex={_currentStrongestIndex}, clip='{clipName}', " +
            $"clipLocal={_currentStrongestLocalTime:F3}/{clipLength:F3}, weight={_currentStrongestWeight:F2}, " +
            $"bundyRoot={FormatVector(bundyRoot)}, attackerAnchor={FormatVector(anchor)}.");
    }

    /// <summary>
    /// Destroying the graph releases every playable created in it. The handle and buffers are then
    /// reset so stale playables are not reused.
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
    /// Renders the clip chain as "name(length s) -&gt; …" for the begin log and debug state.
    /// </summary>
    private static string FormatSequence(AnimationClip[]? clips)
    {
        if (clips == null || clips.Length == 0)
        {
            return "<empty>";
        }

        return string.Join(" -> ", clips.Select(FormatClip).ToArray());
    }

    /// <summary>
    /// Reports live animator and graph state next to the saved controller, so a failed restore
    /// shows up as a mismatch.
    /// </summary>
    private string FormatDebugState()
    {
        string savedController = _savedController != null ? _savedController.name : "<null>";
        string currentController = _animator != null && _animator.runtimeAnimatorController != null
            ? _animator.runtimeAnimatorController.name
            : "<null>";
        string clipName = _currentStrongestIndex >= 0 &&
                          _currentStrongestIndex < _clips.Length &&
                          _clips[_currentStrongestIndex] != null
            ? _clips[_currentStrongestIndex].name
            : "<none>";
        return $"attackerPlayableActive={_active}, action='{_actionId ?? "<none>"}', " +
               $"animator='{(_animator != null ? _animator.name : "<null>")}', savedController='{savedController}', " +
               $"runtimeController='{currentController}', controllerNull={_animator != null && _animator.runtimeAnimatorController == null}, " +
               $"animEnabled={_animator != null && _animator.enabled}, graphValid={_graph.IsValid()}, " +
               $"graphPlaying={_graph.IsValid() && _graph.IsPlaying()}, sequence={FormatSequence(_clips)}, " +
               $"activeClip='{clipName}', activeLocal={_currentStrongestLocalTime:F3}, activeWeight={_currentStrongestWeight:F2}";
    }

    private static string FormatClip(AnimationClip? clip)
    {
        if (clip == null)
        {
            return "<null>";
        }

        return $"{clip.name}({clip.length:F2}s)";
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:F3}, {value.y:F3}, {value.z:F3})";
    }

    /// <summary>
    /// Reset with the other per-run fields; -1 means no phase has been logged yet, so the first
    /// debug log counts as a phase change.
    /// </summary>
    private int _lastSyncDebugPhaseIndex = -1;

    /// <summary>
    /// Info messages are dropped unless animation logging is enabled. Warnings below are always
    /// written when a plugin log exists.
    /// </summary>
    private static void LogInfo(string message)
    {
        if (!BundyLogGate.Allows(BundyLogCategory.Anim))
        {
            return;
        }

        if (BundyPlugin.Log != null)
        {
            BundyPlugin.Log.LogInfo($"[Bundy] {message}");
        }
    }

    private static void LogWarning(string message)
    {
        if (BundyPlugin.Log != null)
        {
            BundyPlugin.Log.LogWarning($"[Bundy] {message}");
        }
    }

    /// <summary>
    /// Returns the first hit, in the order of the names given; null when nothing matches or the
    /// input is null.
    /// </summary>
    private static Transform? FindChildByLeafName(Transform? parent, params string[] childNames)
    {
        if (parent == null || childNames == null)
        {
            return null;
        }

        foreach (string childName in childNames)
        {
            Transform? result = FindChildByLeafName(parent, childName);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches the exact name or a colon-prefixed suffix, ignoring case, so "mixamorig:Hips"
    /// matches "Hips". The search is depth-first pre-order and checks the parent before its
    /// children.
    /// </summary>
    private static Transform? FindChildByLeafName(Transform? parent, string childName)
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
            Transform? result = FindChildByLeafName(parent.GetChild(i), childName);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
