/*
 * Orbits the local player's spectate camera around the midpoint between the victim's body and a
 * Bundy enemy, then puts the camera and player back when the sequence ends. Begin attaches or
 * reuses one component on the player. Its BeginInternal snapshots the camera and player state,
 * zeroes two look-rig weights by reflection and hides the arms and visor before switching to the
 * spectate camera. LateUpdate then moves the camera each frame from mouse or Look-action input
 * until End, an invalid actor or destruction calls RestoreInternal. UpdateTarget and End ignore
 * calls that name a different Bundy than the one the active cam was started with. The resolved
 * Look action is cached in static fields shared by every instance.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    internal sealed class BundyVictimDeathCam : MonoBehaviour
    {
        /// <summary>
        /// Looked up once in InputSystem.actions; if it is not found, ReadLookInput falls back to
        /// raw mouse delta.
        /// </summary>
        private const string LookActionName = "Look";
        /// <summary>
        /// Pitch is in degrees and is kept within MinPitch..MaxPitch by UpdateOrbitCameraInput;
        /// each Begin resets it to this value.
        /// </summary>
        private const float DefaultPitch = 12f;
        private const float MinPitch = -25f;
        private const float MaxPitch = 65f;
        /// <summary>
        /// Distance is measured back along the pitched view direction, SideOffset along the
        /// yaw-only right vector and HeightOffset along world up; ResolveVictimPoint also reuses
        /// SideOffset as a vertical lift.
        /// </summary>
        private const float Distance = 2.85f;
        private const float SideOffset = 0.55f;
        private const float HeightOffset = 0.45f;
        /// <summary>
        /// Caps rotation per frame, not per second of input: at 60 fps the cap is 180 × 0.0167 ≈ 3
        /// degrees, and the 1/120 floor keeps it at 1.5 degrees or more at high frame rates.
        /// </summary>
        private const float MaxRotationDegPerSecond = 180f;
        /// <summary>
        /// Public and non-public instance members, so private rig fields on the player can be read.
        /// </summary>
        private static readonly BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Static cache shared by all instances; the resolved flag stops the lookup from being
        /// retried after it fails or returns null.
        /// </summary>
        private static InputAction s_lookAction;
        private static bool s_lookActionResolved;

        /// <summary>
        /// Cleared in RestoreInternal's finally block; _active gates LateUpdate, UpdateCamera,
        /// UpdateTarget and End.
        /// </summary>
        private PlayerControllerB _player;
        private EnemyAI _bundy;
        private Transform _target;
        private Vector3 _fallbackPivot;
        private float _cameraYaw;
        private float _cameraPitch = DefaultPitch;
        private bool _active;

        /// <summary>
        /// Captured by BeginInternal before anything is changed and applied again by
        /// RestoreInternal.
        /// </summary>
        private Camera _savedActiveCamera;
        private Transform _savedSpectateCameraParent;
        private Vector3 _savedSpectateCameraLocalPosition;
        private Quaternion _savedSpectateCameraLocalRotation;
        private bool _savedSpectateCameraEnabled;
        private bool _savedGameplayCameraEnabled;
        private PlayerControllerB _savedSpectatedPlayerScript;
        private bool _savedArmsEnabled;
        private Vector3 _savedLocalVisorPosition;
        private ShadowCastingMode _savedBodyShadowMode;
        private RigWeightState _savedLookRig1;
        private RigWeightState _savedLookRig2;

        /// <summary>
        /// Returns false for any non-local player and for any exception, which is logged; one
        /// component per player is reused across calls.
        /// </summary>
        internal static bool Begin(
            PlayerControllerB player,
            EnemyAI bundy,
            Transform target,
            Vector3 fallbackPivot,
            Quaternion initialRotation)
        {
            if (!IsLocalPlayer(player))
            {
                return false;
            }

            try
            {
                var cam = player.GetComponent<BundyVictimDeathCam>();
                if (cam == null)
                {
                    cam = player.gameObject.AddComponent<BundyVictimDeathCam>();
                }

                // BeginInternal rethrows after its own rollback, so a failed start is logged here
                // and reported as false.
                cam.BeginInternal(player, bundy, target, fallbackPivot, initialRotation);
                return true;
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam begin failed for " + PlayerLabel(player) + ": " +
                           e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Retargets a running cam without resetting the camera pose; it does nothing when no cam
        /// is active on this player.
        /// </summary>
        internal static void UpdateTarget(
            PlayerControllerB player,
            EnemyAI bundy,
            Transform target,
            Vector3 fallbackPivot,
            Quaternion initialRotation)
        {
            try
            {
                var cam = player != null ? player.GetComponent<BundyVictimDeathCam>() : null;
                if (cam == null || !cam._active)
                {
                    return;
                }

                // A null bundy argument or a cam with no recorded Bundy skips the check; otherwise
                // only the Bundy that started the cam may change it.
                if (bundy != null && cam._bundy != null && cam._bundy != bundy)
                {
                    return;
                }

                cam._target = target;
                cam._fallbackPivot = fallbackPivot;
                // Yaw is seeded from initialRotation only while it is within 0.001 degrees of
                // zero; any other yaw, including one set by the user's orbit input, is kept.
                if (Mathf.Abs(cam._cameraYaw) < 0.001f)
                {
                    cam._cameraYaw = initialRotation.eulerAngles.y;
                }
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam target update failed for " + PlayerLabel(player) + ": " +
                           e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Applies the same Bundy match rule as UpdateTarget, then restores according to whether
        /// the player is dead now.
        /// </summary>
        internal static void End(PlayerControllerB player, EnemyAI bundy, string reason)
        {
            try
            {
                var cam = player != null ? player.GetComponent<BundyVictimDeathCam>() : null;
                if (cam == null || !cam._active)
                {
                    return;
                }

                if (bundy != null && cam._bundy != null && cam._bundy != bundy)
                {
                    return;
                }

                cam.RestoreInternal(reason, player != null && player.isPlayerDead);
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam end failed for " + PlayerLabel(player) + ": " +
                           e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A second start on an active cam restores the first one, so the snapshot below records
        /// the real game state rather than the death cam's own changes.
        /// </summary>
        private void BeginInternal(
            PlayerControllerB player,
            EnemyAI bundy,
            Transform target,
            Vector3 fallbackPivot,
            Quaternion initialRotation)
        {
            if (_active)
            {
                RestoreInternal("replaced by new Bundy victim death cam", player != null && player.isPlayerDead);
            }

            _player = player;
            _bundy = bundy;
            _target = target;
            _fallbackPivot = fallbackPivot;
            _cameraYaw = initialRotation.eulerAngles.y;
            _cameraPitch = DefaultPitch;

            // Without StartOfRound or a spectate camera this returns with _active still false, so
            // LateUpdate does nothing.
            try
            {
                var sor = StartOfRound.Instance;
                if (sor == null || sor.spectateCamera == null)
                {
                    return;
                }

                var spectateCamera = sor.spectateCamera;
                // Every value is read before any change below, so RestoreInternal can put each one
                // back.
                _savedActiveCamera = sor.activeCamera;
                _savedSpectateCameraParent = spectateCamera.transform.parent;
                _savedSpectateCameraLocalPosition = spectateCamera.transform.localPosition;
                _savedSpectateCameraLocalRotation = spectateCamera.transform.localRotation;
                _savedSpectateCameraEnabled = spectateCamera.enabled;
                _savedGameplayCameraEnabled = _player.gameplayCamera != null && _player.gameplayCamera.enabled;
                _savedSpectatedPlayerScript = _player.spectatedPlayerScript;
                _savedArmsEnabled = _player.thisPlayerModelArms != null && _player.thisPlayerModelArms.enabled;
                _savedBodyShadowMode = _player.thisPlayerModel != null
                    ? _player.thisPlayerModel.shadowCastingMode
                    : ShadowCastingMode.Off;
                _savedLocalVisorPosition = _player.localVisor != null ? _player.localVisor.position : Vector3.zero;
                // Each call zeroes the named rig's weight and returns its previous weight, or a
                // default state if the field or weight is missing.
                _savedLookRig1 = SuppressRigWeight(_player, "cameraLookRig1");
                _savedLookRig2 = SuppressRigWeight(_player, "cameraLookRig2");

                // Unparenting keeps the world pose, so the spectate camera no longer follows its
                // previous parent.
                spectateCamera.transform.SetParent(null, true);
                _player.spectatedPlayerScript = null;
                if (_player.thisPlayerModel != null)
                {
                    // Switches the body renderer to draw and cast shadows, so the victim's own
                    // body is visible from the orbit camera.
                    _player.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
                }

                if (_player.thisPlayerModelArms != null)
                {
                    _player.thisPlayerModelArms.enabled = false;
                }

                // The visor is parked at the not-spawned position; UpdateCamera repeats this every
                // frame.
                if (_player.localVisor != null && sor.notSpawnedPosition != null)
                {
                    _player.localVisor.position = sor.notSpawnedPosition.position;
                }

                // Set before UpdateCamera, which returns early while inactive, so the camera is
                // placed before the switch below shows it.
                _active = true;
                UpdateCamera();
                sor.SwitchCamera(spectateCamera);
                if (_player.gameplayCamera != null)
                {
                    _player.gameplayCamera.enabled = false;
                }

                _player.ChangeAudioListenerToObject(spectateCamera.gameObject);
                LogInfo("Local victim death cam started for " + PlayerLabel(_player) + ".");
            }
            catch
            {
                RestoreInternal("death cam begin failed", _player != null && _player.isPlayerDead);
                throw;
            }
        }

        /// <summary>
        /// LateUpdate runs after Update and animation each frame, so the camera follows the bodies'
        /// final positions for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_active)
            {
                return;
            }

            // A missing or dead Bundy, or a dead player, ends the cam; the isPlayerDead value
            // chooses the spectate path in RestoreInternal.
            if (_player == null || _bundy == null || _bundy.isEnemyDead || _player.isPlayerDead)
            {
                RestoreInternal("victim death cam actor invalid", _player != null && _player.isPlayerDead);
                return;
            }

            UpdateCamera();
        }

        /// <summary>
        /// Destroying the component while active still restores the camera and player.
        /// </summary>
        private void OnDestroy()
        {
            if (_active)
            {
                RestoreInternal("victim death cam destroyed", _player != null && _player.isPlayerDead);
            }
        }

        private void UpdateCamera()
        {
            if (!_active || _player == null || StartOfRound.Instance == null || StartOfRound.Instance.spectateCamera == null)
            {
                return;
            }

            if (_player.localVisor != null && StartOfRound.Instance.notSpawnedPosition != null)
            {
                _player.localVisor.position = StartOfRound.Instance.notSpawnedPosition.position;
            }

            UpdateOrbitCameraInput();

            var victimPoint = ResolveVictimPoint();
            // The Bundy point is 1.15 above its origin; without a Bundy, a point one unit ahead
            // along the current yaw keeps the focus offset from the victim.
            var bundyPoint = _bundy != null ? _bundy.transform.position + Vector3.up * 1.15f : victimPoint + Quaternion.Euler(0f, _cameraYaw, 0f) * Vector3.forward;
            var focus = (victimPoint + bundyPoint) * 0.5f;
            // The focus never sits below 0.25 above the victim point: victim y 1.0 and Bundy y 0.6
            // give a midpoint of 0.8, which is raised to 1.25.
            focus.y = Mathf.Max(focus.y, victimPoint.y + 0.25f);

            var pitchRotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
            var yawRotation = Quaternion.Euler(0f, _cameraYaw, 0f);
            // With pitch 0 and yaw 0 this is focus + (0.55, 0.45, −2.85): behind the focus on −z,
            // slightly right and up; positive pitch raises the camera and tilts it down.
            var desired = focus +
                          pitchRotation * Vector3.back * Distance +
                          yawRotation * Vector3.right * SideOffset +
                          Vector3.up * HeightOffset;

            var delta = desired - focus;
            var distance = delta.magnitude;
            // Casts from the focus toward the desired spot against the game's collider mask,
            // ignoring triggers; on a hit the camera sits 0.18 short of the surface instead of
            // inside the wall.
            if (distance > 0.01f)
            {
                var direction = delta / distance;
                var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                if (Physics.Raycast(focus, direction, out var hit, distance, mask, QueryTriggerInteraction.Ignore))
                {
                    desired = hit.point - direction * 0.18f;
                }
            }

            var camera = StartOfRound.Instance.spectateCamera;
            var lookDirection = focus - desired;
            // LookRotation needs a non-zero direction; forward is used when the camera ends up on
            // the focus.
            if (lookDirection.sqrMagnitude < 0.001f)
            {
                lookDirection = Vector3.forward;
            }

            camera.transform.SetPositionAndRotation(desired, Quaternion.LookRotation(lookDirection.normalized, Vector3.up));
        }

        /// <summary>
        /// Prefers the explicit target, then the lower spine, body animator and player root,
        /// lifting each by SideOffset or 0.75; without a player the fallback pivot is used.
        /// </summary>
        private Vector3 ResolveVictimPoint()
        {
            if (_target != null)
            {
                return _target.position + Vector3.up * SideOffset;
            }

            if (_player == null)
            {
                return _fallbackPivot + Vector3.up * 0.75f;
            }

            if (_player.lowerSpine != null)
            {
                return _player.lowerSpine.position + Vector3.up * SideOffset;
            }

            if (_player.playerBodyAnimator != null)
            {
                return _player.playerBodyAnimator.transform.position + Vector3.up * 0.75f;
            }

            return _player.transform.position + Vector3.up * 0.75f;
        }

        /// <summary>
        /// Turns look input into yaw and pitch changes using the game's sensitivity, flip and
        /// invert settings, clamped per frame.
        /// </summary>
        private void UpdateOrbitCameraInput()
        {
            var delta = ReadLookInput();
            if (delta.sqrMagnitude < 0.00000001f)
            {
                return;
            }

            var sensitivity = 0.008f;
            if (IngamePlayerSettings.Instance != null)
            {
                // Example: mouse delta (100, 0) with sensitivity setting 10 gives 100 × 0.08 = 8
                // degrees, which the 60 fps cap below cuts to 3.
                sensitivity = IngamePlayerSettings.Instance.settings.lookSensitivity * 0.008f;
                if (IngamePlayerSettings.Instance.flipCamera)
                {
                    delta.x = -delta.x;
                }

                if (IngamePlayerSettings.Instance.settings.invertYAxis)
                {
                    delta.y *= -1f;
                }
            }

            var velocity = delta * sensitivity;
            var maxDelta = MaxRotationDegPerSecond * Mathf.Max(Time.unscaledDeltaTime, 1f / 120f);
            if (velocity.magnitude > maxDelta)
            {
                // Scaling the whole vector keeps the direction of diagonal movement while limiting
                // its size.
                velocity = velocity.normalized * maxDelta;
            }

            _cameraYaw = NormalizeDegrees(_cameraYaw + velocity.x);
            // Positive y input lowers pitch; the result is clamped to −25..65 degrees, while yaw
            // is wrapped into −180..180.
            _cameraPitch = Mathf.Clamp(_cameraPitch - velocity.y, MinPitch, MaxPitch);
        }

        /// <summary>
        /// Undoes BeginInternal; a dead player is handed to normal spectating, a living one gets
        /// the saved camera pose and gameplay camera back.
        /// </summary>
        private void RestoreInternal(string reason, bool playerDead)
        {
            if (!_active)
            {
                return;
            }

            // Kept in a local because the finally block clears _player while later steps still use
            // it.
            var player = _player;
            try
            {
                // Rigs are restored first and on their own, since they do not depend on the player
                // or StartOfRound still existing.
                RestoreRigWeight(_savedLookRig1);
                RestoreRigWeight(_savedLookRig2);

                if (player != null)
                {
                    if (player.thisPlayerModel != null)
                    {
                        player.thisPlayerModel.shadowCastingMode = _savedBodyShadowMode;
                    }

                    if (player.thisPlayerModelArms != null)
                    {
                        player.thisPlayerModelArms.enabled = _savedArmsEnabled;
                    }

                    if (player.localVisor != null)
                    {
                        player.localVisor.position = _savedLocalVisorPosition;
                    }

                    player.spectatedPlayerScript = _savedSpectatedPlayerScript;
                }

                // Without StartOfRound the camera is left as is, but the finally block still ends
                // the cam.
                if (StartOfRound.Instance == null || StartOfRound.Instance.spectateCamera == null)
                {
                    return;
                }

                var spectateCamera = StartOfRound.Instance.spectateCamera;
                // For a dead player, the spectate camera stays detached and active instead of
                // being returned to its old parent.
                if (playerDead)
                {
                    spectateCamera.transform.SetParent(null, true);
                    spectateCamera.enabled = true;
                    StartOfRound.Instance.SwitchCamera(spectateCamera);
                    if (player != null)
                    {
                        player.ChangeAudioListenerToObject(spectateCamera.gameObject);
                    }

                    LogInfo("Local victim death cam yielded to spectate for dead player " +
                            PlayerLabel(player) + "; reason=" + reason + ".");
                    return;
                }

                if (_savedSpectateCameraParent != null)
                {
                    // Reparenting with worldPositionStays false, then applying the saved local
                    // pose, returns the camera to exactly where it sat under its parent.
                    spectateCamera.transform.SetParent(_savedSpectateCameraParent, false);
                }

                spectateCamera.transform.localPosition = _savedSpectateCameraLocalPosition;
                spectateCamera.transform.localRotation = _savedSpectateCameraLocalRotation;
                spectateCamera.enabled = _savedSpectateCameraEnabled;

                if (player != null && player.gameplayCamera != null)
                {
                    StartOfRound.Instance.SwitchCamera(player.gameplayCamera);
                    // The gameplay camera is left enabled if it was enabled before or was the
                    // active camera when the cam began.
                    player.gameplayCamera.enabled = _savedGameplayCameraEnabled || _savedActiveCamera == player.gameplayCamera;
                    player.ChangeAudioListenerToObject(player.gameplayCamera.gameObject);
                }

                LogInfo("Local victim death cam restored for " + PlayerLabel(player) + "; reason=" + reason + ".");
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam restore failed for " + PlayerLabel(player) + ": " +
                           e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                // Always runs, so later End, UpdateTarget and LateUpdate calls are no-ops; the
                // saved camera fields stay until the next Begin overwrites them.
                _active = false;
                _player = null;
                _bundy = null;
                _target = null;
                _savedLookRig1 = default(RigWeightState);
                _savedLookRig2 = default(RigWeightState);
            }
        }

        /// <summary>
        /// Uses the Look action's value when non-zero; a zero value falls through to the mouse
        /// delta, and an exception disables the action for all later reads.
        /// </summary>
        private static Vector2 ReadLookInput()
        {
            if (s_lookAction == null && !s_lookActionResolved)
            {
                ResolveLookAction();
            }

            if (s_lookAction != null)
            {
                try
                {
                    var value = s_lookAction.ReadValue<Vector2>();
                    // A zero reading is still returned when no mouse exists, since there is
                    // nothing else to read.
                    if (value.sqrMagnitude >= 0.00000001f || Mouse.current == null)
                    {
                        return value;
                    }
                }
                catch
                {
                    s_lookAction = null;
                    s_lookActionResolved = true;
                }
            }

            return Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
        }

        private static void ResolveLookAction()
        {
            // Marked resolved before the lookup, so a throwing or empty lookup is never repeated.
            s_lookActionResolved = true;
            try
            {
                s_lookAction = InputSystem.actions != null ? InputSystem.actions.FindAction(LookActionName) : null;
            }
            catch
            {
                s_lookAction = null;
            }
        }

        /// <summary>
        /// Wraps into −180..180: 190 becomes −170 and −200 becomes 160.
        /// </summary>
        private static float NormalizeDegrees(float angle)
        {
            while (angle > 180f) angle -= 360f;
            while (angle < -180f) angle += 360f;
            return angle;
        }

        /// <summary>
        /// Finds the named rig field on the player by reflection, reads its float weight through a
        /// property or field, sets it to 0 and returns the old value for RestoreRigWeight.
        /// </summary>
        private static RigWeightState SuppressRigWeight(PlayerControllerB player, string fieldName)
        {
            if (player == null || string.IsNullOrEmpty(fieldName))
            {
                return default(RigWeightState);
            }

            try
            {
                var field = player.GetType().GetField(fieldName, InstanceFlags);
                var rig = field != null ? field.GetValue(player) : null;
                if (rig == null)
                {
                    return default(RigWeightState);
                }

                var rigType = rig.GetType();
                var property = rigType.GetProperty("weight", InstanceFlags);
                var weightField = rigType.GetField("weight", InstanceFlags);
                float previousWeight;
                if (!TryGetWeight(rig, property, weightField, out previousWeight))
                {
                    return default(RigWeightState);
                }

                TrySetWeight(rig, property, weightField, 0f);
                return new RigWeightState(rig, property, weightField, previousWeight);
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam look-rig suppression failed for field '" + fieldName + "': " +
                           e.GetType().Name + ": " + e.Message);
                return default(RigWeightState);
            }
        }

        /// <summary>
        /// Default states, from skipped or failed suppression, are ignored; a failed write is
        /// logged, not thrown.
        /// </summary>
        private static void RestoreRigWeight(RigWeightState state)
        {
            if (!state.HasValue)
            {
                return;
            }

            try
            {
                TrySetWeight(state.Target, state.Property, state.Field, state.Weight);
            }
            catch (Exception e)
            {
                LogWarning("Victim death cam look-rig restore failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A readable property wins over a field; only a boxed float counts as success, any other
        /// value type yields false.
        /// </summary>
        private static bool TryGetWeight(object target, PropertyInfo property, FieldInfo field, out float weight)
        {
            weight = 0f;
            object value = null;
            if (property != null && property.CanRead)
            {
                value = property.GetValue(target, null);
            }
            else if (field != null)
            {
                value = field.GetValue(target);
            }

            if (value is float f)
            {
                weight = f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A writable property wins over a field; a null target or no usable accessor returns false
        /// without writing.
        /// </summary>
        private static bool TrySetWeight(object target, PropertyInfo property, FieldInfo field, float weight)
        {
            if (target == null)
            {
                return false;
            }

            if (property != null && property.CanWrite)
            {
                property.SetValue(target, weight, null);
                return true;
            }

            if (field != null)
            {
                field.SetValue(target, weight);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the local player may own a death cam; any other player makes Begin return false.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player)
        {
            return player != null && GameNetworkManager.Instance != null &&
                   GameNetworkManager.Instance.localPlayerController == player;
        }

        /// <summary>
        /// Used in log messages; a null player prints as a placeholder instead of throwing.
        /// </summary>
        private static string PlayerLabel(PlayerControllerB player)
        {
            return player == null ? "<null>" : player.playerUsername + " (clientId=" + player.actualClientId + ")";
        }

        /// <summary>
        /// Messages are dropped while the plugin log is null and carry a Bundy prefix otherwise.
        /// </summary>
        private static void LogInfo(string message)
        {
            var log = BundyPlugin.Log;
            if (log != null)
            {
                log.LogInfo("[Bundy] " + message);
            }
        }

        private static void LogWarning(string message)
        {
            var log = BundyPlugin.Log;
            if (log != null)
            {
                log.LogWarning("[Bundy] " + message);
            }
        }

        /// <summary>
        /// Holds a rig object, its weight accessor and the weight before suppression; default
        /// instances have a null target, so HasValue is false.
        /// </summary>
        private readonly struct RigWeightState
        {
            internal readonly object Target;
            internal readonly PropertyInfo Property;
            internal readonly FieldInfo Field;
            internal readonly float Weight;

            internal RigWeightState(object target, PropertyInfo property, FieldInfo field, float weight)
            {
                Target = target;
                Property = property;
                Field = field;
                Weight = weight;
            }

            internal bool HasValue => Target != null && (Property != null || Field != null);
        }
    }
}
