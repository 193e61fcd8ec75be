/*
 * Turns the local player's gameplay camera into a mouse-orbited third-person camera between Enable
 * and Disable. Enable saves the camera's local pose, the two camera-look rig weights and the
 * enabled and shadow state of the body, arms and visor renderers. LateApply runs each frame for
 * that same player: it turns mouse delta into yaw and pitch, zeroes the rig weights, sphere-casts
 * to pull the camera in front of obstacles, sets renderer visibility and places the camera aimed
 * at a pivot. Disable writes the saved state back. The static BeforeCameraCull/AfterCameraCull
 * pair reaches the enabled instance through s_cullingView and changes the body's layer and shadows
 * only while the gameplay camera culls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Payload;

internal sealed class PayloadThirdPersonView
{
    /// <summary>
    /// Used both as the desired orbit distance in LateApply and as the starting value of
    /// _currentCameraDistance.
    /// </summary>
    internal const float CameraDistanceMeters = 2.5f;

    private const float CameraHeight = 0.4f;
    private const float FreeLookMaxPitch = 55f;
    private const float CameraOcclusionSphereRadius = 0.22f;
    private const float CameraOcclusionSkin = 0.05f;
    /// <summary>
    /// Meters per second used with MoveTowards when the camera moves back out; going from 0.5 m to
    /// 2.5 m takes about 0.67 s.
    /// </summary>
    private const float CameraOcclusionReturnSpeed = 3f;
    private const float MinCameraDistance = 0.5f;
    /// <summary>
    /// SphereCastNonAlloc fills at most this many hits, so any further hits in one cast are not
    /// considered.
    /// </summary>
    private const int OcclusionHitBufferSize = 24;

    private PlayerControllerB _player;
    private readonly List<RendererState> _bodyRenderers = new();
    private readonly List<RendererState> _armsRenderers = new();
    private readonly List<RendererState> _visorRenderers = new();
    private readonly PayloadModelReplacementCompat _modelReplacement = new();
    /// <summary>
    /// Static, so every instance shares one hit buffer; it is only read inside
    /// ResolveCameraOccludedDistance, right after the cast that fills it.
    /// </summary>
    private static readonly RaycastHit[] s_occlusionHits = new RaycastHit[OcclusionHitBufferSize];
    private Vector3 _savedCameraLocalPosition;
    private Quaternion _savedCameraLocalRotation;
    private bool _savedCameraLocalPositionValid;
    private bool _applied;
    /// <summary>
    /// Smoothed distance carried between frames; LateApply snaps it inward at once and eases it
    /// outward.
    /// </summary>
    private float _currentCameraDistance = CameraDistanceMeters;
    /// <summary>
    /// Orbit offsets in degrees relative to body yaw; yaw is kept within +/-100 and pitch within
    /// +/-55.
    /// </summary>
    private float _orbitYaw;
    private float _orbitPitch;
    private RigWeightAccessor _cameraLookRig1;
    private RigWeightAccessor _cameraLookRig2;
    private float _savedCameraLookRig1Weight;
    private float _savedCameraLookRig2Weight;
    private bool _savedCameraLookRig1WeightValid;
    private bool _savedCameraLookRig2WeightValid;
    private bool _freeLookClampLogged;
    private bool _cameraLookRigSuppressLogged;
    private bool _cameraOcclusionLogged;
    private bool _closeCameraBodyHiddenLogged;
    /// <summary>
    /// Written each LateApply and read by BeforeCull, so the cull-time override never shows a body
    /// that LateApply hid.
    /// </summary>
    private bool _bodyHiddenForCloseCamera;

    /// <summary>
    /// Snapshot passed from BeforeCameraCull to the matching AfterCameraCull for one camera; the
    /// copy kept in s_live is the override currently in effect.
    /// </summary>
    internal struct CullSwapState
    {
        internal Renderer Renderer;
        internal int Layer;
        internal ShadowCastingMode Shadow;
        internal bool LayerChanged;
        internal bool ShadowChanged;

        // Camera-cull-time model-replacement mesh swap; see
        // PayloadModelReplacementCompat.BeginCullOverride.
        internal PayloadModelReplacementCompat Replacement;

        // Set when a non-gameplay camera culled while the live override was active.
        internal bool Suspended;
    }

    public bool IsApplied => _applied;

    public void Enable(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }

        // A second Enable first runs Disable, restoring the previous player's camera, renderers
        // and rig weights before anything is captured again.
        if (_applied)
        {
            Disable();
        }

        _player = player;
        _applied = true;
        // Makes this instance the target of the static cull callbacks; Disable clears it only if
        // it still points here.
        s_cullingView = this;
        _savedCameraLocalPositionValid = false;
        _currentCameraDistance = CameraDistanceMeters;
        _bodyRenderers.Clear();
        _armsRenderers.Clear();
        _visorRenderers.Clear();
        if (player.gameplayCamera != null)
        {
            _savedCameraLocalPosition = player.gameplayCamera.transform.localPosition;
            _savedCameraLocalRotation = player.gameplayCamera.transform.localRotation;
            _savedCameraLocalPositionValid = true;
        }

        CaptureCameraLookRigWeights(player);

        // One seen-set covers the three LOD meshes and the ScavengerModel children, so a renderer
        // reached twice is captured once; only the three LOD entries get forceVisible, which makes
        // LateApply show them even if they were disabled when captured.
        HashSet<Renderer> seenBody = new();
        Capture(player.thisPlayerModel, _bodyRenderers, seenBody, true);
        Capture(player.thisPlayerModelLOD1, _bodyRenderers, seenBody, true);
        Capture(player.thisPlayerModelLOD2, _bodyRenderers, seenBody, true);

        Transform scavengerModel = FindChildDeep(player.transform, "ScavengerModel");
        if (scavengerModel != null)
        {
            foreach (Renderer renderer in scavengerModel.GetComponentsInChildren<Renderer>(true))
            {
                Capture(renderer, _bodyRenderers, seenBody, false);
            }
        }

        HashSet<Renderer> seenArms = new();
        Capture(player.thisPlayerModelArms, _armsRenderers, seenArms, false);

        Transform scavengerArms = FindChildDeep(player.transform, "ScavengerModelArmsOnly");
        if (scavengerArms != null)
        {
            foreach (Renderer renderer in scavengerArms.GetComponentsInChildren<Renderer>(true))
            {
                Capture(renderer, _armsRenderers, seenArms, false);
            }
        }

        // Visor renderers share the arms seen-set, so a renderer already captured as an arm is not
        // added to the visor list as well.
        if (player.localVisor != null)
        {
            foreach (Renderer renderer in player.localVisor.GetComponentsInChildren<Renderer>(true))
            {
                Capture(renderer, _visorRenderers, seenArms, false);
            }
        }
    }

    /// <summary>
    /// Returns without doing anything unless Enable was called with this same player and the player
    /// has a gameplay camera.
    /// </summary>
    public void LateApply(PlayerControllerB player)
    {
        if (!_applied || player == null || player != _player)
        {
            return;
        }

        Camera camera = player.gameplayCamera;
        if (camera == null)
        {
            return;
        }

        Transform cameraTransform = camera.transform;
        // Without a camera container the camera's parent is used; the pivot then falls back to the
        // player's root only if that parent is also null.
        Transform cameraContainer = player.cameraContainerTransform != null ? player.cameraContainerTransform : cameraTransform.parent;
        Vector3 cameraPivot = ResolveCameraPivot(player, cameraContainer);
        // Floored so the easing step never becomes zero.
        float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        UpdateOrbitOffsets();
        ApplyCameraLookRigSuppression();
        float bodyYaw = player.thisPlayerBody != null
            ? player.thisPlayerBody.eulerAngles.y
            : player.transform.eulerAngles.y;
        // Vector3.back rotated by pitch about X and by body yaw plus orbit yaw about Y; with both
        // offsets zero the camera sits straight behind the body, and positive pitch raises it,
        // since (0,0,-1) becomes (0, sin p, -cos p).
        Vector3 orbitDirection = Quaternion.Euler(_orbitPitch, bodyYaw + _orbitYaw, 0f) * Vector3.back;
        float desiredCameraDistance = CameraDistanceMeters;
        float occludedCameraDistance = ResolveCameraOccludedDistance(player, cameraPivot, orbitDirection, desiredCameraDistance);
        // Obstructions pull the camera in on the same frame; when the obstruction clears, distance
        // grows back by at most 3 m/s times deltaTime.
        if (occludedCameraDistance < _currentCameraDistance)
        {
            _currentCameraDistance = occludedCameraDistance;
        }
        else
        {
            _currentCameraDistance = Mathf.MoveTowards(_currentCameraDistance, occludedCameraDistance, CameraOcclusionReturnSpeed * deltaTime);
        }

        // Distances are clamped to at least 0.5, so this threshold of 0.55 is met when the camera
        // is pinned at or near its minimum.
        _bodyHiddenForCloseCamera = _currentCameraDistance <= MinCameraDistance + 0.05f;
        // Refresh's result is passed as modelReplacementActive, which makes
        // ApplyRendererVisibility skip the captured body renderers.
        ApplyRendererVisibility(_bodyHiddenForCloseCamera, _modelReplacement.Refresh(player));
        cameraTransform.position = cameraPivot + orbitDirection * _currentCameraDistance;
        Vector3 lookDirection = cameraPivot - cameraTransform.position;
        // Guards LookRotation against a zero vector; normally the distance is at least 0.5, so
        // this holds.
        if (lookDirection.sqrMagnitude > 0.0001f)
        {
            cameraTransform.rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// Can be called when not applied: it then only detaches from s_cullingView, clears the lists
    /// and resets the per-session fields.
    /// </summary>
    public void Disable()
    {
        if (s_cullingView == this)
        {
            s_cullingView = null;
        }

        if (_applied)
        {
            // Position and rotation are written back only when Enable found a camera to save them
            // from.
            if (_player != null && _player.gameplayCamera != null && _savedCameraLocalPositionValid)
            {
                _player.gameplayCamera.transform.localPosition = _savedCameraLocalPosition;
            }

            if (_player != null && _player.gameplayCamera != null && _savedCameraLocalPositionValid)
            {
                _player.gameplayCamera.transform.localRotation = _savedCameraLocalRotation;
            }

            // For a dead player the body and arms renderers are left as they are; the visor and
            // rig weights are still restored.
            if (_player != null && !_player.isPlayerDead)
            {
                // While a model replacement is active, enabled is false, so only the saved shadow
                // modes of the body renderers are written back.
                Restore(_bodyRenderers, enabled: !_modelReplacement.Refresh(_player));
                Restore(_armsRenderers);
            }
            Restore(_visorRenderers);
            RestoreCameraLookRigWeights();
        }

        _bodyRenderers.Clear();
        _armsRenderers.Clear();
        _visorRenderers.Clear();
        _modelReplacement.Clear();
        _player = null;
        _applied = false;
        _orbitYaw = 0f;
        _orbitPitch = 0f;
        _cameraLookRig1 = null;
        _cameraLookRig2 = null;
        _freeLookClampLogged = false;
        _cameraLookRigSuppressLogged = false;
        _cameraOcclusionLogged = false;
        _closeCameraBodyHiddenLogged = false;
        _bodyHiddenForCloseCamera = false;
        // Resetting the one-shot log flags lets the next Enable log each message once again.
        _cullSwapLogged = false;
    }

    // Cull-time counterpart to the LateApply draw suppression: while the gameplay camera culls, the local body
    // is moved to a layer that camera draws and made to cast shadows, then restored afterwards.
    private bool _cullSwapLogged;
    /// <summary>
    /// BeforeCull only moves the body here when the camera's mask includes bit 0, so the moved body
    /// is drawn.
    /// </summary>
    private const int OverrideLayer = 0;
    private static PayloadThirdPersonView s_cullingView;
    /// <summary>
    /// The override now in effect; AfterCameraCull for the camera that set it clears it.
    /// </summary>
    private static CullSwapState s_live;

    /// <summary>
    /// Each call must be paired with AfterCameraCull for the same camera, passing back the state
    /// this method filled.
    /// </summary>
    internal static void BeforeCameraCull(Camera camera, out CullSwapState state)
    {
        state = default;
        // With an override already live, no new override starts; a different camera's cull instead
        // lifts the live one once and marks its state Suspended, so its AfterCameraCull reapplies
        // the override.
        if (s_live.Renderer != null || s_live.Replacement != null)
        {
            // Another camera culls while the live override is active: lift the override until that camera's
            // AfterCameraCull puts it back.
            if (!s_liveSuspended && (s_cullingView == null || !s_cullingView.IsGameplayCamera(camera)))
            {
                WriteOverride(false);
                s_liveSuspended = true;
                state.Suspended = true;
            }
            return;
        }
        // Null when no instance is enabled, leaving state default so AfterCameraCull does nothing.
        s_cullingView?.BeforeCull(camera, ref state);
    }

    /// <summary>
    /// True while a non-gameplay camera has lifted the live override; it stops a second such camera
    /// from lifting it again.
    /// </summary>
    private static bool s_liveSuspended;

    /// <summary>
    /// Checks run in order: a suspended state reapplies the live override, a replacement state ends
    /// the mesh swap, and a renderer state reverts layer and shadows.
    /// </summary>
    internal static void AfterCameraCull(CullSwapState state)
    {
        if (state.Suspended)
        {
            s_liveSuspended = false;
            WriteOverride(true);
            return;
        }

        if (state.Replacement != null)
        {
            s_live = default;
            s_liveSuspended = false;
            state.Replacement.EndCullOverride();
            return;
        }

        // ReferenceEquals separates a state that never held a renderer from one whose renderer was
        // destroyed; a destroyed one still clears s_live below, then stops before touching the
        // object.
        if (ReferenceEquals(state.Renderer, null))
        {
            return;
        }

        s_live = default;
        s_liveSuspended = false;

        Renderer renderer = state.Renderer;
        if (renderer == null)
        {
            return;
        }

        GameObject target = renderer.gameObject;
        // Reverts only if the value is still the one the override wrote, so a change made during
        // the cull by other code is kept.
        if (state.LayerChanged && target.layer == OverrideLayer)
        {
            target.layer = state.Layer;
        }

        if (state.ShadowChanged && renderer.shadowCastingMode == ShadowCastingMode.On)
        {
            renderer.shadowCastingMode = state.Shadow;
        }
    }

    /// <summary>
    /// Switches the live override on or off without clearing s_live, which is how a suspension can
    /// be undone.
    /// </summary>
    private static void WriteOverride(bool on)
    {
        if (s_live.Replacement != null)
        {
            s_live.Replacement.WriteCullOverride(on);
            return;
        }

        Renderer renderer = s_live.Renderer;
        if (renderer == null)
        {
            return;
        }

        GameObject target = renderer.gameObject;
        if (s_live.LayerChanged)
        {
            // Only the properties BeforeCull actually changed are toggled, and each is written
            // only when it differs from the wanted value.
            int want = on ? OverrideLayer : s_live.Layer;
            if (target.layer != want)
            {
                target.layer = want;
            }
        }

        if (s_live.ShadowChanged)
        {
            ShadowCastingMode want = on ? ShadowCastingMode.On : s_live.Shadow;
            if (renderer.shadowCastingMode != want)
            {
                renderer.shadowCastingMode = want;
            }
        }
    }

    private bool IsGameplayCamera(Camera camera)
    {
        return _player != null && camera == _player.gameplayCamera;
    }

    private void BeforeCull(Camera camera, ref CullSwapState state)
    {
        // While a model replacement is active this path decides alone: the plain-renderer swap
        // below never runs, whichever camera is culling.
        if (_modelReplacement.Active)
        {
            if (IsGameplayCamera(camera) && _modelReplacement.BeginCullOverride(showBody: !_bodyHiddenForCloseCamera))
            {
                state.Replacement = _modelReplacement;
                s_live = state;
                s_liveSuspended = false;
            }
            return;
        }

        // The hidden check keeps a camera forced close to the head from being blocked by the body
        // mesh.
        if (!_applied || _bodyHiddenForCloseCamera || !IsGameplayCamera(camera))
        {
            return;
        }

        SkinnedMeshRenderer renderer = _player.thisPlayerModel;
        if (renderer == null || !renderer.enabled)
        {
            return;
        }

        int layer = renderer.gameObject.layer;
        int mask = camera.cullingMask;
        // The layer swap is needed only when the body's layer is missing from the mask while layer
        // 0 is present; for example a body on layer 23 with a mask holding bit 0 but not bit 23
        // moves to layer 0, but if bit 0 is absent moving would not help.
        bool layerWouldCull = (mask & (1 << layer)) == 0 && (mask & 0x1) != 0;
        // Any mode other than On, including ShadowsOnly, is switched to On for the cull.
        bool shadowPassWouldCull = renderer.shadowCastingMode != ShadowCastingMode.On;
        if (!layerWouldCull && !shadowPassWouldCull)
        {
            return;
        }

        state.Renderer = renderer;
        state.Layer = layer;
        state.Shadow = renderer.shadowCastingMode;
        state.LayerChanged = layerWouldCull;
        state.ShadowChanged = shadowPassWouldCull;
        s_live = state;
        s_liveSuspended = false;
        // Stored in s_live before writing, since WriteOverride reads s_live rather than the local
        // state.
        WriteOverride(on: true);

        if (layerWouldCull && !_cullSwapLogged)
        {
            _cullSwapLogged = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Camera] Drawing the local body for the third-person camera: layer {layer} -> {OverrideLayer} while that camera culls.");
        }
    }

    private void UpdateOrbitOffsets()
    {
        if (Mouse.current == null)
        {
            return;
        }

        // Raw pointer delta scaled to degrees: 100 units of motion gives 0.8, which a look
        // sensitivity of 10 then turns into 8 degrees.
        Vector2 delta = Mouse.current.delta.ReadValue() * 0.008f;
        if (IngamePlayerSettings.Instance != null)
        {
            delta *= (float)IngamePlayerSettings.Instance.settings.lookSensitivity;
            if (IngamePlayerSettings.Instance.flipCamera)
            {
                delta.x = -delta.x;
            }

            if (IngamePlayerSettings.Instance.settings.invertYAxis)
            {
                delta.y *= -1f;
            }
        }

        // Frames with no meaningful motion leave the offsets unchanged.
        if (delta.sqrMagnitude < 0.000001f)
        {
            return;
        }

        _orbitYaw += delta.x;
        // Yaw is clamped and logged once per session; pitch on the next line is clamped silently.
        if (_orbitYaw < -100f || _orbitYaw > 100f)
        {
            _orbitYaw = Mathf.Clamp(_orbitYaw, -100f, 100f);
            if (!_freeLookClampLogged)
            {
                _freeLookClampLogged = true;
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Controls] Payload camera orbit yaw clamped to +/-{100f:0.#} degrees.");
            }
        }

        // Subtracting delta.y means upward motion lowers pitch and so lowers the camera, unless
        // invertYAxis flipped the sign above.
        _orbitPitch = Mathf.Clamp(_orbitPitch - delta.y, -FreeLookMaxPitch, FreeLookMaxPitch);
    }

    /// <summary>
    /// Rig objects are read by field name through reflection; a missing or null field yields a null
    /// accessor, whose saved weight is marked invalid and never restored.
    /// </summary>
    private void CaptureCameraLookRigWeights(PlayerControllerB player)
    {
        _cameraLookRig1 = RigWeightAccessor.Create(GetFieldValue(player, "cameraLookRig1"));
        _cameraLookRig2 = RigWeightAccessor.Create(GetFieldValue(player, "cameraLookRig2"));
        _savedCameraLookRig1WeightValid = TryGetRigWeight(_cameraLookRig1, out _savedCameraLookRig1Weight);
        _savedCameraLookRig2WeightValid = TryGetRigWeight(_cameraLookRig2, out _savedCameraLookRig2Weight);
        if (_savedCameraLookRig1WeightValid || _savedCameraLookRig2WeightValid)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Controls] Captured camera look rig weights: rig1={(_savedCameraLookRig1WeightValid ? _savedCameraLookRig1Weight.ToString("0.###") : "missing")}, rig2={(_savedCameraLookRig2WeightValid ? _savedCameraLookRig2Weight.ToString("0.###") : "missing")}.");
        }
    }

    /// <summary>
    /// Runs every LateApply; TrySet reports that a write path exists, not that the value changed,
    /// so the log fires on the first frame with any writable rig.
    /// </summary>
    private void ApplyCameraLookRigSuppression()
    {
        bool changed = TrySetRigWeight(_cameraLookRig1, 0f);
        changed |= TrySetRigWeight(_cameraLookRig2, 0f);
        if (changed && !_cameraLookRigSuppressLogged)
        {
            _cameraLookRigSuppressLogged = true;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload.Controls] Suppressing vanilla camera-look spine/neck rig during payload mouse camera orbit.");
        }
    }

    private void ApplyRendererVisibility(bool hideBodyForCloseCamera, bool modelReplacementActive)
    {
        if (hideBodyForCloseCamera && !_closeCameraBodyHiddenLogged)
        {
            _closeCameraBodyHiddenLogged = true;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload.Camera] Hiding local body while payload camera is forced close to the head pivot.");
        }

        int bodyCount = modelReplacementActive ? 0 : _bodyRenderers.Count;
        for (int i = 0; i < bodyCount; i++)
        {
            RendererState state = _bodyRenderers[i];
            Renderer renderer = state.Renderer;
            if (renderer == null)
            {
                continue;
            }

            // A body renderer is shown when not hidden for the close camera and it was either
            // enabled at capture or is one of the forced LOD meshes.
            bool enabled = !hideBodyForCloseCamera && (state.ForceVisible || state.Enabled);
            if (renderer.enabled != enabled)
            {
                renderer.enabled = enabled;
            }

            // Shadows are forced on for every body renderer, including hidden ones, which are then
            // not drawn at all.
            if (renderer.shadowCastingMode != ShadowCastingMode.On)
            {
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        // Arms and visor renderers are disabled on every frame while the view is applied, whatever
        // their captured state.
        for (int i = 0; i < _armsRenderers.Count; i++)
        {
            Renderer renderer = _armsRenderers[i].Renderer;
            if (renderer != null && renderer.enabled)
            {
                renderer.enabled = false;
            }
        }

        for (int i = 0; i < _visorRenderers.Count; i++)
        {
            Renderer renderer = _visorRenderers[i].Renderer;
            if (renderer != null && renderer.enabled)
            {
                renderer.enabled = false;
            }
        }
    }

    private float ResolveCameraOccludedDistance(PlayerControllerB player, Vector3 origin, Vector3 direction, float desiredDistance)
    {
        if (direction.sqrMagnitude < 0.0001f)
        {
            return desiredDistance;
        }

        direction.Normalize();
        // The fallback mask -5 has every bit set except bit 2, so it hits every layer but Unity's
        // Ignore Raycast layer.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        int hitCount = Physics.SphereCastNonAlloc(
            origin,
            CameraOcclusionSphereRadius,
            direction,
            s_occlusionHits,
            desiredDistance,
            mask,
            QueryTriggerInteraction.Ignore);
        float nearestDistance = desiredDistance;
        for (int h = 0; h < hitCount; h++)
        {
            Collider collider = s_occlusionHits[h].collider;
            if (ShouldIgnoreCameraOcclusionHit(player, collider))
            {
                continue;
            }

            // The skin keeps the camera short of the surface and the floor keeps it at least 0.5 m
            // out: a hit at 1.2 m gives 1.15, and a hit at 0 m gives 0.5.
            float candidate = Mathf.Max(MinCameraDistance, s_occlusionHits[h].distance - CameraOcclusionSkin);
            if (candidate < nearestDistance)
            {
                nearestDistance = candidate;
            }
        }

        if (nearestDistance < desiredDistance - 0.01f && !_cameraOcclusionLogged)
        {
            _cameraOcclusionLogged = true;
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Payload.Camera] Third-person camera occlusion active: mask=StartOfRound.collidersAndRoomMaskAndDefault, " +
                $"sphereRadius={CameraOcclusionSphereRadius:0.##}, skin={CameraOcclusionSkin:0.##}.");
        }

        // The result always lies between 0.5 and the desired distance.
        return Mathf.Clamp(nearestDistance, MinCameraDistance, desiredDistance);
    }

    /// <summary>
    /// Skips the player's own colliders, the cart this client is attached to, and anything under an
    /// EnemyAI, so none of them pull the camera in.
    /// </summary>
    private static bool ShouldIgnoreCameraOcclusionHit(PlayerControllerB player, Collider collider)
    {
        if (collider == null)
        {
            return true;
        }

        Transform hitTransform = collider.transform;
        if (player != null && player.transform != null && hitTransform.IsChildOf(player.transform))
        {
            return true;
        }

        PayloadCartController attachedCart = PayloadCartController.LocalAttachedCart;
        if (attachedCart != null
            && attachedCart.transform != null
            && (hitTransform == attachedCart.transform || hitTransform.IsChildOf(attachedCart.transform)))
        {
            return true;
        }

        if (collider.GetComponentInParent<EnemyAI>() != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pivot is 0.4 m above the camera container, or 1.6 m above the player's root when there is no
    /// container.
    /// </summary>
    private static Vector3 ResolveCameraPivot(PlayerControllerB player, Transform pivot)
    {
        if (pivot != null)
        {
            return pivot.position + Vector3.up * CameraHeight;
        }

        return player.transform.position + Vector3.up * 1.6f;
    }


    private void RestoreCameraLookRigWeights()
    {
        if (_savedCameraLookRig1WeightValid)
        {
            TrySetRigWeight(_cameraLookRig1, _savedCameraLookRig1Weight);
        }

        if (_savedCameraLookRig2WeightValid)
        {
            TrySetRigWeight(_cameraLookRig2, _savedCameraLookRig2Weight);
        }
    }

    /// <summary>
    /// Looks up an instance field of any visibility by exact name and returns null when the target,
    /// name or field is missing.
    /// </summary>
    private static object GetFieldValue(object target, string fieldName)
    {
        if (target == null || string.IsNullOrEmpty(fieldName))
        {
            return null;
        }

        FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return field?.GetValue(target);
    }

    private static bool TryGetRigWeight(RigWeightAccessor rig, out float weight)
    {
        weight = 0f;
        return rig != null && rig.TryGet(out weight);
    }

    private static bool TrySetRigWeight(RigWeightAccessor rig, float weight)
    {
        return rig != null && rig.TrySet(weight);
    }

    /// <summary>
    /// Reads and writes a float member named weight on an object of unknown type, preferring bound
    /// property delegates, then reflective property access, then a field.
    /// </summary>
    private sealed class RigWeightAccessor
    {
        private readonly object _target;
        private readonly Action<float> _setter;
        private readonly Func<float> _getter;
        private readonly PropertyInfo _property;
        private readonly FieldInfo _field;

        private RigWeightAccessor(object target, Action<float> setter, Func<float> getter, PropertyInfo property, FieldInfo field)
        {
            _target = target;
            _setter = setter;
            _getter = getter;
            _property = property;
            _field = field;
        }

        internal static RigWeightAccessor Create(object rig)
        {
            if (rig == null)
            {
                return null;
            }

            Type rigType = rig.GetType();
            PropertyInfo property = rigType.GetProperty("weight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A weight property of another type is ignored, as is a non-float field below.
            if (property != null && property.PropertyType != typeof(float))
            {
                property = null;
            }

            Action<float> setter = null;
            Func<float> getter = null;
            if (property != null)
            {
                // Accessor methods are bound as delegates, non-public ones included; a binding
                // failure leaves the delegate null so TryGet and TrySet fall back to reflection.
                setter = CreateDelegate<Action<float>>(rig, property.GetSetMethod(true));
                getter = CreateDelegate<Func<float>>(rig, property.GetGetMethod(true));
            }

            FieldInfo field = rigType.GetField("weight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType != typeof(float))
            {
                field = null;
            }

            // Null when the object has neither a float property nor a float field named weight.
            return property == null && field == null ? null : new RigWeightAccessor(rig, setter, getter, property, field);
        }

        private static T CreateDelegate<T>(object target, MethodInfo method) where T : class
        {
            if (method == null)
            {
                return null;
            }

            try
            {
                return method.CreateDelegate(typeof(T), target) as T;
            }
            catch
            {
                return null;
            }
        }

        internal bool TryGet(out float weight)
        {
            if (_getter != null)
            {
                weight = _getter();
                return true;
            }

            // Reached when no getter delegate was bound; the property is read through reflection
            // and used only if it yields a float.
            if (_property != null && _property.CanRead && _property.GetValue(_target, null) is float propertyWeight)
            {
                weight = propertyWeight;
                return true;
            }

            if (_field != null)
            {
                // A field reaches this point only if Create confirmed it is of type float.
                weight = (float)_field.GetValue(_target);
                return true;
            }

            weight = 0f;
            return false;
        }

        internal bool TrySet(float weight)
        {
            if (_setter != null)
            {
                _setter(weight);
                return true;
            }

            if (_property != null && _property.CanWrite)
            {
                _property.SetValue(_target, weight, null);
                return true;
            }

            if (_field != null)
            {
                _field.SetValue(_target, weight);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Skips null and already seen renderers and records enabled state and shadow mode as they are
    /// at capture time.
    /// </summary>
    private static void Capture(Renderer renderer, List<RendererState> states, HashSet<Renderer> seen, bool forceVisible)
    {
        if (renderer == null || seen.Contains(renderer))
        {
            return;
        }

        seen.Add(renderer);
        states.Add(new RendererState
        {
            Renderer = renderer,
            Enabled = renderer.enabled,
            ShadowCastingMode = renderer.shadowCastingMode,
            ForceVisible = forceVisible,
        });
    }

    /// <summary>
    /// The enabled flag chooses whether to restore each renderer's captured enabled state; shadow
    /// modes are always restored, and destroyed renderers are skipped.
    /// </summary>
    private static void Restore(List<RendererState> states, bool enabled = true)
    {
        for (int i = 0; i < states.Count; i++)
        {
            RendererState state = states[i];
            if (state.Renderer == null)
            {
                continue;
            }

            if (enabled)
            {
                state.Renderer.enabled = state.Enabled;
            }

            state.Renderer.shadowCastingMode = state.ShadowCastingMode;
        }
    }

    /// <summary>
    /// Depth-first search in child order that also tests the root itself, returning the first
    /// transform whose name matches exactly.
    /// </summary>
    internal static Transform FindChildDeep(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        if (string.Equals(root.name, childName, StringComparison.Ordinal))
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildDeep(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Per-renderer capture; ForceVisible marks the LOD body meshes that LateApply shows even if
    /// they started disabled.
    /// </summary>
    private sealed class RendererState
    {
        public Renderer Renderer;
        public bool Enabled;
        public ShadowCastingMode ShadowCastingMode;
        public bool ForceVisible;
    }
}
