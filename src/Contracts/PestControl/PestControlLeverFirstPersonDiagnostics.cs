/*
 * Logs one first-person lever throw at a time while a config toggle is on. BeginCrossfade opens a
 * throw, or continues it for Neutral, and logs a snapshot. CrossfadeQueued records the frame so
 * that Tick logs one extra snapshot on a later frame. Tick then logs up to eight samples spaced
 * 0.1 s apart in unscaled time, and End logs a last snapshot and clears the state. All state is
 * static, so only one throw is tracked and log lines are grouped by a throw id. Each snapshot
 * reports the animator layer's states, the arms renderer's visibility against the gameplay
 * camera's culling mask, and the arms rig's position and rotation relative to the camera.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// Client-side diagnostics for one first-person lever throw: samples the arms renderer,
/// the animator layer state, and the arms rig's offset from the gameplay camera.
/// </summary>
internal static class PestControlLeverFirstPersonDiagnostics
{
    /// <summary>
    /// Hashed once so KnownState can turn layer state hashes back into readable names.
    /// </summary>
    private static readonly int PushStateHash = Animator.StringToHash("Push");
    private static readonly int PullStateHash = Animator.StringToHash("Pull");
    private static readonly int NeutralStateHash = Animator.StringToHash("Neutral");

    /// <summary>
    /// With 0.1 s spacing and eight samples, a throw is followed for about 0.8 s after the request,
    /// plus the request, one-frame-later and end snapshots.
    /// </summary>
    private const float SampleIntervalSeconds = 0.1f;
    private const int MaxSamplesPerThrow = 8;

    private static bool _active;
    private static bool _postCrossfadePending;
    /// <summary>
    /// _nextThrowId counts every throw begun; _throwId is the throw being logged and tags each
    /// line.
    /// </summary>
    private static int _nextThrowId;
    private static int _throwId;
    /// <summary>
    /// -1 means no layer is known, and LogSnapshot then reports the state as unavailable.
    /// </summary>
    private static int _layer = -1;
    private static int _crossfadeFrame;
    private static int _sampleCount;
    private static float _nextSampleAt;
    private static string _requestedState = string.Empty;

    /// <summary>
    /// A config entry that is still null counts as disabled.
    /// </summary>
    private static bool Enabled => ContractsBootstrap.PestLeverFirstPersonDiagnostics?.Value ?? false;

    internal static void BeginCrossfade(PlayerControllerB player, Animator animator, int layer, string stateName,
        bool armsForced, bool savedArmsEnabled)
    {
        // Turning the toggle off drops any throw in flight without logging it.
        if (!Enabled)
        {
            Reset();
            return;
        }
        // A new Push or Pull is a distinct throw; Neutral only settles the one in flight.
        if (!_active || !string.Equals(stateName, "Neutral"))
        {
            // Example: a Push starts throw 1, a following Neutral keeps throw 1 and its sample
            // count, and a later Pull starts throw 2 with the count reset. A Neutral with nothing
            // active also starts a new throw.
            _throwId = ++_nextThrowId;
            _sampleCount = 0;
        }
        _active = true;
        // Cancels any one-frame-later snapshot from an earlier request; only a new CrossfadeQueued
        // call re-arms it.
        _postCrossfadePending = false;
        _layer = layer;
        _requestedState = stateName ?? string.Empty;
        // The first timed sample comes no sooner than 0.1 s after this request.
        _nextSampleAt = Time.unscaledTime + SampleIntervalSeconds;
        // The layer name in this message is a fixed text; only the resolved index and layer count
        // come from the call.
        LogSnapshot(player, animator, armsForced, savedArmsEnabled,
            "crossfade.request animator=" + (animator != null ? "present" : "null") +
            " layerName='PestLeverFirstPersonArms' " +
            $"resolvedLayer={layer} layerCount={(animator != null ? animator.layerCount : -1)}");
    }

    internal static void CrossfadeQueued()
    {
        // Has no effect unless BeginCrossfade has opened a throw.
        if (!_active || !Enabled)
        {
            return;
        }
        // The recorded frame lets Tick hold the extra snapshot until a later frame than the
        // request.
        _crossfadeFrame = Time.frameCount;
        _postCrossfadePending = true;
    }

    internal static void Tick(PlayerControllerB player, bool armsForced, bool savedArmsEnabled)
    {
        if (!_active)
        {
            return;
        }
        if (!Enabled)
        {
            Reset();
            return;
        }
        Animator animator = player != null ? player.playerBodyAnimator : null;
        // The strict comparison keeps this snapshot off the frame on which the crossfade was
        // queued.
        if (_postCrossfadePending && Time.frameCount > _crossfadeFrame)
        {
            _postCrossfadePending = false;
            LogSnapshot(player, animator, armsForced, savedArmsEnabled, "crossfade.one_frame_later");
            // Restarting the timer puts the next regular sample 0.1 s after this snapshot instead
            // of straight after it.
            _nextSampleAt = Time.unscaledTime + SampleIntervalSeconds;
        }
        // After eight samples the throw stays active but logs nothing more until BeginCrossfade
        // starts a new one or End closes it.
        if (_sampleCount >= MaxSamplesPerThrow || Time.unscaledTime < _nextSampleAt)
        {
            return;
        }
        _sampleCount++;
        _nextSampleAt = Time.unscaledTime + SampleIntervalSeconds;
        LogSnapshot(player, animator, armsForced, savedArmsEnabled,
            $"throw.sample index={_sampleCount}/{MaxSamplesPerThrow}");
    }

    internal static void End(PlayerControllerB player, bool armsForced, bool savedArmsEnabled, string reason)
    {
        if (!_active)
        {
            return;
        }
        // A snapshot is logged only while the toggle is on, but the state is cleared either way.
        if (Enabled)
        {
            LogSnapshot(player, player != null ? player.playerBodyAnimator : null,
                armsForced, savedArmsEnabled, "throw.end reason=" + reason);
        }
        Reset();
    }

    /// <summary>
    /// The throw ids are left untouched, so ids keep rising across throws. The crossfade frame and
    /// sample time are always set again before they are next read.
    /// </summary>
    private static void Reset()
    {
        _active = false;
        _postCrossfadePending = false;
        _layer = -1;
        _sampleCount = 0;
        _requestedState = string.Empty;
    }

    /// <summary>
    /// Each part of the report falls back to presence flags when the player, camera or a transform
    /// is missing, so one null does not stop the whole line.
    /// </summary>
    private static void LogSnapshot(PlayerControllerB player, Animator animator,
        bool armsForced, bool savedArmsEnabled, string stage)
    {
        Renderer renderer = player != null ? player.thisPlayerModelArms : null;
        Transform armsRoot = player != null ? player.playerModelArmsMetarig : null;
        Transform localArms = player != null ? player.localArmsTransform : null;
        Transform rotationTarget = player != null ? player.localArmsRotationTarget : null;
        Camera gameplayCamera = player != null ? player.gameplayCamera : null;
        Transform cameraRoot = gameplayCamera != null ? gameplayCamera.transform : null;

        string state = "unavailable";
        string next = "none";
        float weight = -1f;
        bool transitioning = false;
        // The range check covers the -1 default and a layer index beyond this animator's layer
        // count.
        if (animator != null && _layer >= 0 && _layer < animator.layerCount)
        {
            state = FormatState(animator.GetCurrentAnimatorStateInfo(_layer));
            weight = animator.GetLayerWeight(_layer);
            transitioning = animator.IsInTransition(_layer);
            if (transitioning)
            {
                next = FormatState(animator.GetNextAnimatorStateInfo(_layer));
            }
        }

        int rendererLayer = renderer != null && renderer.gameObject != null
            ? renderer.gameObject.layer : -1;
        // Tests the renderer's layer bit in the camera's culling mask; for example, layer 8 checks
        // bit 1<<8. Layers outside 0–31 cannot be in the 32-bit mask and report false.
        bool renderedByCameraMask = gameplayCamera != null && rendererLayer >= 0 && rendererLayer < 32 &&
                                    (gameplayCamera.cullingMask & (1 << rendererLayer)) != 0;
        string rendererReport = renderer == null
            ? "null"
            : $"enabled={renderer.enabled},active={renderer.gameObject.activeInHierarchy}," +
              $"isVisible={renderer.isVisible},layer={rendererLayer}," +
              $"renderedByGameplayCamera={renderedByCameraMask}";

        string armsDistance;
        if (armsRoot == null || cameraRoot == null)
        {
            armsDistance = "armsRoot=" + (armsRoot != null ? "present" : "null") +
                           ",camera=" + (cameraRoot != null ? "present" : "null");
        }
        else
        {
            armsDistance = $"armsRootWorld={FormatVector(armsRoot.position)}," +
                           $"cameraWorld={FormatVector(cameraRoot.position)}," +
                           $"rootMinusCamera={FormatVector(armsRoot.position - cameraRoot.position)}," +
                           $"distance={Vector3.Distance(armsRoot.position, cameraRoot.position):0.000}," +
                           $"armsRootLocal={FormatVector(armsRoot.localPosition)}";
        }

        // The angle is how far the arms rig's rotation differs from its rotation target, in
        // degrees.
        string armsRotation = armsRoot == null || rotationTarget == null
            ? "rotationRoot=" + (armsRoot != null ? "present" : "null") +
              ",rotationTarget=" + (rotationTarget != null ? "present" : "null")
            : $"armsRootEuler={FormatVector(armsRoot.eulerAngles)}," +
              $"rotationTargetEuler={FormatVector(rotationTarget.eulerAngles)}," +
              $"rootTargetAngle={Quaternion.Angle(armsRoot.rotation, rotationTarget.rotation):0.000}";

        // Expected local arms position: the camera container plus the camera up vector scaled by -0.5.
        string localArmsReport;
        if (player == null)
        {
            localArmsReport = "player=null";
        }
        else if (localArms == null || player.cameraContainerTransform == null || cameraRoot == null)
        {
            localArmsReport = $"localArmsMatchCamera={player.localArmsMatchCamera}," +
                              "localArms=" + (localArms != null ? "present" : "null") +
                              ",cameraContainer=" + (player.cameraContainerTransform != null ? "present" : "null");
        }
        else
        {
            // Example: with the container at (0, 1.6, 0) and camera up (0, 1, 0), the expected
            // position is (0, 1.1, 0).
            Vector3 expected = player.cameraContainerTransform.position + cameraRoot.up * -0.5f;
            localArmsReport = $"localArmsMatchCamera={player.localArmsMatchCamera}," +
                              $"localArmsWorld={FormatVector(localArms.position)}," +
                              $"expectedLocalArmsWorld={FormatVector(expected)}," +
                              $"localArmsDelta={Vector3.Distance(localArms.position, expected):0.000}";
        }

        string special = player != null ? player.inSpecialInteractAnimation.ToString() : "null";
        // Nothing is written while the shared log is null.
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.PestControl.FPDiag] throw={_throwId} " +
            $"frame={Time.frameCount} realtime={Time.unscaledTime:0.000} stage={stage} " +
            $"requestedState='{_requestedState}' resolvedLayer={_layer} " +
            $"currentState=" + state + " nextState=" + next + " " +
            $"layerWeight={weight:0.000} transitioning={transitioning} " +
            $"renderer={rendererReport} armsForced={armsForced} " +
            $"savedRendererEnabled={savedArmsEnabled} specialAnim={special} " +
            armsDistance + " " + armsRotation + " " +
            localArmsReport + ".");
    }

    private static string FormatState(AnimatorStateInfo state)
    {
        // An unrecognised state is still identified by its raw short and full hashes alongside its
        // normalised time.
        return $"{KnownState(state.shortNameHash)}(shortHash={state.shortNameHash}," +
               $"fullHash={state.fullPathHash},normalized={state.normalizedTime:0.000})";
    }

    private static string KnownState(int shortNameHash)
    {
        if (shortNameHash == PushStateHash)
        {
            return "Push";
        }
        if (shortNameHash == PullStateHash)
        {
            return "Pull";
        }
        if (shortNameHash == NeutralStateHash)
        {
            return "Neutral";
        }
        return "unknown";
    }

    private static string FormatVector(Vector3 value)
    {
        // A fixed three-decimal format keeps vectors comparable from line to line.
        return $"({value.x:0.000},{value.y:0.000},{value.z:0.000})";
    }
}
