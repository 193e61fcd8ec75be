/*
 * Runs the local player's body through a timed lever throw beside a trap preview. The static Play
 * entry returns unless the target is the local, living player outside any special animation, works
 * out the remaining hold time, then attaches or reuses one component on that player. Begin cancels
 * any running hold and starts HoldRoutine, which either opens a bridged interaction with
 * first-person arm crossfades or fires a body-animator trigger. The routine then pins the body to
 * the stand node, blends camera pitch toward the lever grip, and restores everything at the end.
 * LateUpdate re-applies the arm overrides and steps the pitch blend each frame. Teardown runs in a
 * fixed order (end interaction, restore aim, release), and Begin and OnDisable both follow it.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Contracts.PestControl;

internal sealed class PestControlLeverPlayerAnimation : MonoBehaviour
{
    /// <summary>
    /// Trigger name used only on the non-bridged path, where the throw plays through the body
    /// animator.
    /// </summary>
    private const string PullTrigger = "SA_PullLever";
    private const float PlantLerpRate = 20f;
    /// <summary>
    /// How long the non-bridged path watches layer 0 for the trigger to change state before giving
    /// up.
    /// </summary>
    private const float LegacyStateResolveSeconds = 0.20f;
    /// <summary>
    /// Upper bound on the hold length taken from a resolved clip.
    /// </summary>
    private const float MaxLegacyThrowSeconds = 1.5f;
    private const float AimBlendInSeconds = 0.12f;
    private const float AimBlendOutSeconds = 0.14f;
    /// <summary>
    /// Grip pitch is clamped to ±70° before blending, so a grip almost straight up or down cannot
    /// twist the camera fully.
    /// </summary>
    private const float MaxAimPitchDegrees = 70f;
    private const float FirstPersonCrossfadeSeconds = 0.06f;

    private PlayerControllerB _player;
    private PestControlTrapPreview _preview;
    private Transform _standNode;
    private Coroutine _hold;
    /// <summary>
    /// Opaque handle returned by the bridge. While it is non-null, the bridged interaction is still
    /// open and must be ended exactly once.
    /// </summary>
    private object _interactionHandle;
    /// <summary>
    /// Set while arm visibility is overridden. It guards against a second save overwriting the
    /// originals kept in the next two fields.
    /// </summary>
    private bool _armsForced;
    private bool _savedArmsEnabled;
    private bool _savedLocalArmsMatchCamera;
    /// <summary>
    /// Set while the camera pitch is overridden. BeginAim skips saving while it is true, so the
    /// saved pitch and clamps stay the pre-throw values.
    /// </summary>
    private bool _aimEngaged;
    /// <summary>
    /// Current blend from saved pitch (0) to grip pitch (1). It moves toward _aimTarget in
    /// UpdateAim.
    /// </summary>
    private float _aimWeight;
    private float _aimTarget;
    private float _savedCameraUp;
    private float _savedMinVerticalClamp;
    private float _savedMaxVerticalClamp;

    /// <summary>
    /// Finds the player by client id and forwards to the overload. If no player matches, nothing
    /// happens.
    /// </summary>
    internal static void Play(ulong playerClientId, bool pushingDown, float elapsedSeconds,
        PestControlTrapPreview preview)
    {
        PlayerControllerB player = FindPlayer(playerClientId);
        if (player != null)
        {
            Play(player, pushingDown, elapsedSeconds, preview);
        }
    }

    internal static void Play(PlayerControllerB player, bool pushingDown, float elapsedSeconds,
        PestControlTrapPreview preview)
    {
        // A null preview or a preview without a stand node turns the call into a no-op.
        Transform standNode = preview != null ? preview.LeverStandNode : null;
        if (player == null || player.playerBodyAnimator == null || standNode == null)
        {
            return;
        }

        // Only the machine that owns this player animates it. Calls for remote players return
        // here.
        if (GameNetworkManager.Instance == null
            || GameNetworkManager.Instance.localPlayerController != player)
        {
            return;
        }

        if (player.isPlayerDead || player.inSpecialInteractAnimation)
        {
            return;
        }

        // The throw window is 0.5 s counted from when the throw began. Elapsed 0.2 leaves a 0.3 s
        // hold, elapsed 0.5 or more skips the animation, and a negative elapsed is treated as 0.
        float holdSeconds = 0.5f
            - Mathf.Max(0f, elapsedSeconds);
        if (holdSeconds <= 0f)
        {
            return;
        }

        // Keeps one component per player. A repeat call reuses it, and Begin interrupts the
        // earlier hold.
        PestControlLeverPlayerAnimation animator = player.GetComponent<PestControlLeverPlayerAnimation>()
            ?? player.gameObject.AddComponent<PestControlLeverPlayerAnimation>();
        animator.Begin(player, preview, standNode, holdSeconds, pushingDown);
    }

    private static PlayerControllerB FindPlayer(ulong playerClientId)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        for (int index = 0; index < players.Length; index++)
        {
            PlayerControllerB candidate = players[index];
            if (candidate != null && candidate.playerClientId == playerClientId)
            {
                return candidate;
            }
        }

        return null;
    }

    private void Begin(PlayerControllerB player, PestControlTrapPreview preview, Transform standNode,
        float holdSeconds, bool pushingDown)
    {
        // An unfinished hold is torn down first. Without RestoreAim, BeginAim would see
        // _aimEngaged still set and keep the earlier hold's values instead of saving fresh ones.
        if (_hold != null)
        {
            StopCoroutine(_hold);
            EndInteraction(interrupted: true);
            RestoreAim();
            Release();
        }

        _player = player;
        _preview = preview;
        _standNode = standNode;
        _hold = StartCoroutine(HoldRoutine(holdSeconds, pushingDown));
    }

    private IEnumerator HoldRoutine(float holdSeconds, bool pushingDown)
    {
        _player.ResetFallGravity();
        _player.Crouch(false);
        // True means the bridge owns the throw animation and returned a handle. False falls back
        // to the body-animator trigger below.
        bool authored = PestControlLeverInteractionsBridge.TryStartLeverThrow(
            _player, pushingDown, out _interactionHandle);
        if (authored)
        {
            BeginArmsPresentation();
            CrossFadeFirstPersonArms(pushingDown ? "Push" : "Pull");
        }

        // Locks the player into a special animation facing the stand node's yaw. The cast to short
        // drops the fractional degrees.
        _player.UpdateSpecialAnimationValue(true, (short)_standNode.eulerAngles.y, 0f, false);
        _player.inSpecialInteractAnimation = true;
        BeginAim();

        // Fallback path. It records the layer 0 state, fires the trigger, and waits up to 0.2 s
        // for the state to change so it can read the new clip's length.
        if (!authored)
        {
            Animator animator = _player.playerBodyAnimator;
            int beforeHash = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // Clears any trigger already pending so that only this set is queued.
            animator.ResetTrigger(PullTrigger);
            animator.SetTrigger(PullTrigger);

            float waited = 0f;
            while (waited < LegacyStateResolveSeconds)
            {
                yield return null;
                waited += Time.deltaTime;
                if (_player == null || _player.isPlayerDead)
                {
                    break;
                }

                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
                if (info.fullPathHash != beforeHash)
                {
                    // Real playback time is clip length divided by speed. A 1.2 s clip at speed 2
                    // gives 0.6.
                    float length = info.speed > 0f ? info.length / info.speed : info.length;
                    // Keeps the hold at least the remaining window and at most 1.5 s. With a 0.3 s
                    // window, a 0.6 clip holds 0.6, a 2.4 clip holds 1.5, and a 0.1 clip holds
                    // 0.3.
                    holdSeconds = Mathf.Clamp(length, holdSeconds, MaxLegacyThrowSeconds);
                    break;
                }
            }

            // Time spent waiting is deducted so the total plant matches. For example, 0.6 − 0.05
            // leaves 0.55.
            holdSeconds = Mathf.Max(0f, holdSeconds - waited);
        }

        yield return PlantFor(holdSeconds);

        // On the bridged path the throw ends as not interrupted and the arms return to Neutral.
        // The aim starts blending out while the body stays planted for the bridge's exit time.
        if (authored && _interactionHandle != null)
        {
            PestControlLeverInteractionsBridge.TryEndLeverThrow(_interactionHandle, interrupted: false);
            _interactionHandle = null;
            CrossFadeFirstPersonArms("Neutral");
            _aimTarget = 0f;
            yield return PlantFor(PestControlLeverInteractionsBridge.ExitSeconds);
        }

        // Waits for the aim to finish blending out before Release frees the player.
        yield return ReleaseAim();

        Release();
        _hold = null;
    }

    /// <summary>
    /// Each frame the body moves toward the stand node by deltaTime × 20 of the remaining gap,
    /// about a third per frame at 60 fps. It stops early if the player dies or either object goes
    /// away.
    /// </summary>
    private IEnumerator PlantFor(float seconds)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            if (_player == null || _player.isPlayerDead || _standNode == null)
            {
                yield break;
            }

            Transform body = _player.thisPlayerBody;
            if (body != null)
            {
                body.position = Vector3.Lerp(body.position, _standNode.position,
                    Time.deltaTime * PlantLerpRate);
                body.rotation = Quaternion.Lerp(body.rotation, _standNode.rotation,
                    Time.deltaTime * PlantLerpRate);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    private void CrossFadeFirstPersonArms(string stateName)
    {
        Animator animator = _player != null ? _player.playerBodyAnimator : null;
        // If the arms layer is missing from the animator, the crossfade is skipped silently.
        int layer = animator != null ? animator.GetLayerIndex("PestLeverFirstPersonArms") : -1;
        if (animator == null || layer < 0)
        {
            return;
        }

        animator.CrossFadeInFixedTime(stateName, FirstPersonCrossfadeSeconds, layer);
    }

    /// <summary>
    /// Saves the original arm visibility once, then forces the first-person arms on.
    /// </summary>
    private void BeginArmsPresentation()
    {
        if (_armsForced || _player == null || _player.thisPlayerModelArms == null)
        {
            return;
        }

        _savedArmsEnabled = _player.thisPlayerModelArms.enabled;
        _savedLocalArmsMatchCamera = _player.localArmsMatchCamera;
        _armsForced = true;
        ApplyArmsPresentation();
    }

    /// <summary>
    /// Re-run every LateUpdate while forced, so the arms stay shown and camera-matched even if
    /// other per-frame code changes them.
    /// </summary>
    private void ApplyArmsPresentation()
    {
        if (_player == null)
        {
            return;
        }

        if (_player.thisPlayerModelArms != null)
        {
            _player.thisPlayerModelArms.enabled = true;
        }

        _player.localArmsMatchCamera = true;
    }

    /// <summary>
    /// Puts the local arms 0.5 units below the camera container along the camera's up axis, and
    /// copies the rotation target onto the arm metarig.
    /// </summary>
    private void ApplyCameraMatchedArmsPose()
    {
        if (_player == null || _player.gameplayCamera == null)
        {
            return;
        }

        if (_player.localArmsTransform != null && _player.cameraContainerTransform != null)
        {
            _player.localArmsTransform.position = _player.cameraContainerTransform.position
                + _player.gameplayCamera.transform.up * -0.5f;
        }

        if (_player.playerModelArmsMetarig != null && _player.localArmsRotationTarget != null)
        {
            _player.playerModelArmsMetarig.rotation = _player.localArmsRotationTarget.rotation;
        }
    }

    private void RestoreArmsPresentation()
    {
        if (!_armsForced)
        {
            return;
        }

        _armsForced = false;
        if (_player != null)
        {
            if (_player.thisPlayerModelArms != null)
            {
                _player.thisPlayerModelArms.enabled = _savedArmsEnabled;
            }

            _player.localArmsMatchCamera = _savedLocalArmsMatchCamera;
        }
    }

    /// <summary>
    /// Aiming needs a preview, because the grip position comes from it, and a gameplay camera. It
    /// saves the current pitch and both clamps, then sets the target to 1 so the blend-in starts.
    /// </summary>
    private void BeginAim()
    {
        if (_aimEngaged || _player == null || _preview == null || _player.gameplayCamera == null)
        {
            return;
        }

        _savedCameraUp = _player.cameraUp;
        _savedMinVerticalClamp = _player.minVerticalClamp;
        _savedMaxVerticalClamp = _player.maxVerticalClamp;
        _aimWeight = 0f;
        _aimTarget = 1f;
        _aimEngaged = true;
    }

    /// <summary>
    /// Waits until UpdateAim finishes the blend-out and clears _aimEngaged, or at most 0.24 s. It
    /// then restores anyway in case the blend never finished.
    /// </summary>
    private IEnumerator ReleaseAim()
    {
        _aimTarget = 0f;
        float waited = 0f;
        while (_aimEngaged && waited < AimBlendOutSeconds + 0.1f)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        RestoreAim();
    }

    /// <summary>
    /// Idempotent. Only the first call after BeginAim writes back the saved pitch and clamps.
    /// </summary>
    private void RestoreAim()
    {
        if (!_aimEngaged)
        {
            return;
        }

        _aimEngaged = false;
        _aimWeight = 0f;
        if (_player == null)
        {
            return;
        }

        _player.cameraUp = _savedCameraUp;
        _player.minVerticalClamp = _savedMinVerticalClamp;
        _player.maxVerticalClamp = _savedMaxVerticalClamp;
    }

    /// <summary>
    /// Pitch from the camera to the grip, negated so a grip above the camera gives a negative
    /// value. An offset of 1 up and 1 across gives −45°. When the grip sits on the camera, the
    /// saved pitch is returned.
    /// </summary>
    private float GripPitchDegrees()
    {
        Vector3 offset = _preview.LeverGripPosition - _player.gameplayCamera.transform.position;
        float horizontal = new Vector2(offset.x, offset.z).magnitude;
        if (horizontal < 0.01f && Mathf.Abs(offset.y) < 0.01f)
        {
            return _savedCameraUp;
        }

        return -Mathf.Atan2(offset.y, horizontal) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Order matters: arms are shown first, then the pitch is applied, then the arm pose is snapped
    /// to the updated camera.
    /// </summary>
    private void LateUpdate()
    {
        if (_armsForced)
        {
            ApplyArmsPresentation();
        }

        UpdateAim();

        if (_armsForced)
        {
            // Reassert after the base update so the metarig never persists below camera.
            ApplyCameraMatchedArmsPose();
        }
    }

    private void UpdateAim()
    {
        if (!_aimEngaged)
        {
            return;
        }

        // If the player, preview or camera becomes unusable mid-blend, the pre-throw pitch is
        // restored at once.
        if (_player == null || _player.isPlayerDead || _preview == null || _player.gameplayCamera == null)
        {
            RestoreAim();
            return;
        }

        // Weight moves at 1/duration per second. A full blend-in takes 0.12 s and a full blend-out
        // takes 0.14 s.
        float duration = _aimTarget > _aimWeight ? AimBlendInSeconds : AimBlendOutSeconds;
        _aimWeight = duration > 0f
            ? Mathf.MoveTowards(_aimWeight, _aimTarget, Time.deltaTime / duration)
            : _aimTarget;
        // Once the weight reaches 0 during blend-out, the saved pitch and clamps are written back
        // and the aim is disengaged.
        if (_aimTarget <= 0f && _aimWeight <= 0f)
        {
            RestoreAim();
            return;
        }

        float grip = Mathf.Clamp(GripPitchDegrees(), -MaxAimPitchDegrees, MaxAimPitchDegrees);
        // Smoothstep eases the blend, and LerpAngle takes the shorter arc. With saved 10°, grip
        // −40° and weight 0.5, the pitch is −15°. Setting both clamps to that pitch locks vertical
        // look to it.
        float pitch = Mathf.LerpAngle(_savedCameraUp, grip, Mathf.SmoothStep(0f, 1f, _aimWeight));
        _player.minVerticalClamp = pitch;
        _player.maxVerticalClamp = pitch;
        _player.cameraUp = pitch;
    }

    /// <summary>
    /// Ends the bridged interaction only if a handle is still open, then drops the handle so it
    /// cannot be ended twice.
    /// </summary>
    private void EndInteraction(bool interrupted)
    {
        if (_interactionHandle == null)
        {
            return;
        }

        PestControlLeverInteractionsBridge.TryEndLeverThrow(_interactionHandle, interrupted);
        _interactionHandle = null;
    }

    /// <summary>
    /// Restores the arm overrides and takes the player out of the special animation. It does not
    /// touch the aim, which is restored separately.
    /// </summary>
    private void Release()
    {
        RestoreArmsPresentation();
        if (_player == null)
        {
            return;
        }

        _player.inSpecialInteractAnimation = false;
        _player.UpdateSpecialAnimationValue(false, 0, 0f, false);
    }

    /// <summary>
    /// If the component is disabled mid-hold, the same teardown as Begin runs, so the player is not
    /// left locked.
    /// </summary>
    private void OnDisable()
    {
        if (_hold == null)
        {
            return;
        }

        StopCoroutine(_hold);
        _hold = null;
        EndInteraction(interrupted: true);
        RestoreAim();
        Release();
    }
}
