/*
 * Animates only the cart's visual child each LateUpdate, layering offsets on top of the local pose
 * captured when that child was resolved. Speed comes from the root's horizontal world
 * displacement, smoothed exponentially. A jump in smoothed speed kicks a pitch rock that
 * SmoothDamp eases back to zero. Frame-to-frame changes in the ground sampler's front/rear height
 * difference trigger cooldown-limited jolt audio. Speed-gated Perlin jitter and the controller's
 * owner hop lift are added last. Position and rotation are rebuilt from the base pose every frame,
 * so offsets never accumulate.
 */
using BepInEx.Logging;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.Payload
{
    // Cheap presentation-only cart juice. It animates only the rendered visual child: the root
    // keeps the collider, driver authority and authoritative motion.
    internal sealed class PayloadCartVisualJuice : MonoBehaviour
    {
        private const string VisualChildName = "PayloadCart_Visual";
        /// <summary>
        /// Used as a rate in 1 - exp(-14 * dt). At 60 fps, dt ≈ 0.0167 gives t ≈ 0.208, so each
        /// frame closes about 21% of the gap to the raw speed.
        /// </summary>
        private const float SpeedSmooth = 14f;
        private const float MovingSpeedThreshold = 0.08f;
        private const float SpeedJoltThreshold = 1.1f;   // m/s frame-to-frame delta that counts as starts/stops
        private const float StartRockDegrees = -4.5f;    // slight nose-up on acceleration (pitch)
        private const float StopRockDegrees = 6.5f;      // MORE nose-down on braking / impact
        private const float RockSmoothTime = 0.24f;      // SmoothDamp toward 0 — smooth not bouncy
        private const float VerticalSmoothTime = 0.12f;
        private const float StepJoltLogThreshold = 0.12f; // large front/back terrain delta

        internal const float JoltSfxCooldownSeconds = 0.25f;
        private const float JoltIntensityReference = 0.36f;
        private const float NoisePositionAmplitude = 0.012f;
        private const float NoiseRotationAmplitude = 1.15f;
        private const float OwnerLiftDecaySeconds = 0.08f;

        private Transform _visual;
        private Vector3 _baseLocalPosition;
        private Quaternion _baseLocalRotation;
        /// <summary>
        /// While false, LateUpdate does nothing except retry RefreshVisualRoot, once per frame.
        /// </summary>
        private bool _baseCaptured;

        private Vector3 _lastWorldPosition;
        private bool _lastWorldPositionValid;
        private float _smoothedSpeed;
        private float _lastSmoothedSpeed;

        private readonly PayloadCartGroundSampler.SampleState _groundSampleState =
            new PayloadCartGroundSampler.SampleState();
        private float _rockPitch;
        private float _rockPitchVelocity;
        private float _verticalOffset;
        private float _verticalVelocity;

        private float _lastFrontBackHeightDelta;
        private bool _stepLogged;
        private bool _joltLogged;

        private float _noiseSeed;
        private float _nextJoltSfxAt;
        private PayloadCartController _controller;
        private float _ownerLift;

        private void Awake()
        {
            // Gives each instance its own offset into Perlin space, in the range 0..100.
            _noiseSeed = UnityEngine.Random.value * 100f;
            _controller = GetComponent<PayloadCartController>();
            RefreshVisualRoot();
        }

        /// <summary>
        /// Drops the lift at once instead of letting LateUpdate decay it.
        /// </summary>
        internal void ResetOwnerLift()
        {
            _ownerLift = 0f;
        }

        internal void RefreshVisualRoot()
        {
            var target = transform.Find(VisualChildName);
            // Falls back to the first child when the named child is missing. Only a root with no
            // children at all leaves the juice disabled.
            if (target == null && transform.childCount > 0)
            {
                target = transform.GetChild(0);
            }
            if (target == null)
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload.Juice] Visual child '{VisualChildName}' not found; cart visual juice disabled.");
                _visual = null;
                _baseCaptured = false;
                return;
            }

            // Re-resolving the same child must not recapture its base pose. The current local pose
            // already contains this frame's offsets and would be baked in.
            if (_visual == target && _baseCaptured)
            {
                return;
            }

            _visual = target;
            _baseLocalPosition = _visual.localPosition;
            _baseLocalRotation = _visual.localRotation;
            _baseCaptured = true;
            // A newly resolved visual invalidates the sampler's cached footprint.
            PayloadCartGroundSampler.InvalidateFootprintCache();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Juice] Visual root resolved: '{_visual.name}', " +
                $"baseLocalPos={_baseLocalPosition}, baseLocalRot={_baseLocalRotation.eulerAngles}.");
        }

        private void LateUpdate()
        {
            if (_visual == null || !_baseCaptured)
            {
                RefreshVisualRoot();
                return;
            }

            // The clamp keeps the speed division and the exponent finite when deltaTime is zero.
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // --- Speed from world displacement (frame-rate independent) ---
            var worldSpeed = 0f;
            var worldPos = transform.position;
            // The first frame after enable has no previous position, so it reports speed 0.
            if (_lastWorldPositionValid)
            {
                var disp = worldPos - _lastWorldPosition;
                // Vertical motion such as steps or the hop lift is dropped so it never counts as
                // travel speed.
                disp.y = 0f;
                worldSpeed = disp.magnitude / dt;
            }
            _lastWorldPosition = worldPos;
            _lastWorldPositionValid = true;

            var t = 1f - Mathf.Exp(-SpeedSmooth * dt);
            // The rock is driven by the per-frame change in smoothed speed. Example: smoothed 0
            // with raw 6 m/s at t ≈ 0.208 gives 1.25. That delta exceeds 1.1, so a start rock
            // fires.
            _lastSmoothedSpeed = _smoothedSpeed;
            _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, worldSpeed, t);

            // --- Accel/decel body rock (damped spring -> returns to 0) ---
            ApplyStopStartRock(_smoothedSpeed - _lastSmoothedSpeed);

            // --- Terrain/step motion from raw fresh-ray support ---
            // The ground sample drives only the step jolt; the base pose targets stay level.
            var targetRoll = 0f;
            var targetVerticalRoll = 0f;
            var verticalTarget = 0f;
            if (PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState, out var ground))
            {
                targetRoll = 0f;
                targetVerticalRoll = 0f;
                verticalTarget = 0f;

                var rawFrontBackHeightDelta = ground.FrontY - ground.RearY;
                // A steady slope keeps this near zero; only a change in slope counts. Example: a
                // previous delta of 0.0 and a current one of 0.15 gives 0.15, which passes the
                // 0.12 threshold.
                var stepDelta = Mathf.Abs(rawFrontBackHeightDelta - _lastFrontBackHeightDelta);
                if (stepDelta >= StepJoltLogThreshold)
                {
                    PlayStepJoltAudio(stepDelta);
                    if (!_stepLogged)
                    {
                        _stepLogged = true;
                        ContractsBootstrap.Log?.LogInfo(
                            $"[MoonContracts.Payload.Juice] Reactive step motion detected: frontY={ground.FrontY:0.###}, " +
                            $"rearY={ground.RearY:0.###}, basePitch={targetRoll:0.#}deg, " +
                            $"baseRoll={targetVerticalRoll:0.#}deg, verticalTarget={verticalTarget:0.###}.");
                    }
                }
                // Updated only on a successful sample, so the next comparison is always against
                // the last good sample.
                _lastFrontBackHeightDelta = rawFrontBackHeightDelta;
            }

            // The target is always 0; pitch leaves zero only through impulses from
            // ApplyStopStartRock.
            _rockPitch = Mathf.SmoothDamp(_rockPitch, 0f, ref _rockPitchVelocity, RockSmoothTime, Mathf.Infinity, dt);
            // verticalTarget stays 0 on every path, so any vertical offset only settles back
            // toward zero.
            _verticalOffset = Mathf.SmoothDamp(_verticalOffset, verticalTarget, ref _verticalVelocity, VerticalSmoothTime, Mathf.Infinity, dt);

            // --- Subtle speed-gated noise ---
            var noiseGate = _smoothedSpeed > MovingSpeedThreshold ? Mathf.Clamp01(_smoothedSpeed / 4f) : 0f;
            var noisePosY = Noise(_noiseSeed, Time.time * 13.1f) * NoisePositionAmplitude * noiseGate;
            var noisePosZ = Noise(_noiseSeed + 17f, Time.time * 17.7f) * NoisePositionAmplitude * noiseGate;
            var noiseRotX = Noise(_noiseSeed + 29f, Time.time * 15.3f) * NoiseRotationAmplitude * noiseGate;
            var noiseRotY = Noise(_noiseSeed + 41f, Time.time * 11.9f) * NoiseRotationAmplitude * noiseGate * 0.65f;
            var noiseRotZ = Noise(_noiseSeed + 53f, Time.time * 19.4f) * NoiseRotationAmplitude * noiseGate;

            // A live lift from the controller overrides the stored value. Without one, the last
            // value decays away.
            if (_controller != null && _controller.TryGetOwnerHopLift(out var ownerLift))
            {
                _ownerLift = ownerLift;
            }
            else if (_ownerLift != 0f)
            {
                // Time constant of 0.08 s. At 60 fps each frame keeps about 81% of the lift, and
                // it snaps to 0 below 0.001.
                _ownerLift *= Mathf.Exp(-dt / OwnerLiftDecaySeconds);
                if (_ownerLift < 0.001f)
                {
                    _ownerLift = 0f;
                }
            }

            _visual.localPosition = _baseLocalPosition
                + Vector3.up * (_verticalOffset + noisePosZ + _ownerLift)
                + Vector3.right * noisePosY;

            var groundRotation = Quaternion.Euler(-targetRoll, 0f, targetVerticalRoll);
            var visualRotation = Quaternion.Euler(_rockPitch + noiseRotX, noiseRotY, noiseRotZ);
            // Base first, so the ground and rock offsets are applied in the visual's own rotated
            // frame.
            _visual.localRotation = _baseLocalRotation * groundRotation * visualRotation;
        }

        private void PlayStepJoltAudio(float stepDelta)
        {
            // No sound while nearly stopped, and at most one jolt every 0.25 s.
            if (_smoothedSpeed <= MovingSpeedThreshold || Time.time < _nextJoltSfxAt)
            {
                return;
            }

            _nextJoltSfxAt = Time.time + JoltSfxCooldownSeconds;
            var stepIntensity = Mathf.Clamp01(stepDelta / JoltIntensityReference);
            var speedIntensity = Mathf.Clamp01(_smoothedSpeed / 4f);
            // Example: a stepDelta of 0.18 gives 0.5, and 2 m/s gives 0.5 × 0.65 = 0.325. The
            // louder term wins, so intensity is 0.5.
            var intensity = Mathf.Clamp01(Mathf.Max(stepIntensity, speedIntensity * 0.65f));
            PayloadCartAudio.PlayJoltAt(transform.position, intensity);
        }

        private void ApplyStopStartRock(float speedDelta)
        {
            if (Mathf.Abs(speedDelta) < SpeedJoltThreshold)
            {
                return;
            }

            // Accelerating adds -4.5° and braking adds +6.5°.
            var pitchImpulse = speedDelta > 0f ? StartRockDegrees : StopRockDegrees;
            // The clamp caps stacked impulses. Two quick stops give 6.5 + 6.5 = 13, which is held
            // at 12.
            _rockPitch = Mathf.Clamp(_rockPitch + pitchImpulse, -12f, 12f);

            // Only the first rock per component instance is logged.
            if (!_joltLogged)
            {
                _joltLogged = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Juice] Stop/start visual rock triggered: speedDelta={speedDelta:0.##}m/s, " +
                    $"impulse={pitchImpulse:0.#}deg.");
            }
        }

        private static float Noise(float x, float y)
        {
            // PerlinNoise returns roughly 0..1; recenter to -1..1 for symmetric jitter.
            return (Mathf.PerlinNoise(x, y) - 0.5f) * 2f;
        }
    }
}
