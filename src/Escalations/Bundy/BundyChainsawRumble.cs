/*
 * Each LateUpdate, the prop's local rotation is rocked by a sine offset around a normalized blade
 * axis. The offset's amplitude is a smoothed envelope that follows the volume of a looping
 * AudioSource under the prop. The authored pose is cached and replaced only when some other writer
 * has changed the rotation, so the offset sits on that pose instead of stacking on this
 * component's own previous write. When the envelope decays to zero or the component is disabled,
 * the cached pose is written back to remove the last offset. Settings are read from the plugin
 * config each frame, clamped, with built-in fallbacks.
 */
using UnityEngine;

using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Client-only cosmetic rumble for Bundy's visible chainsaw. It rocks the
    /// authored prop transform while the existing chainsaw loop is playing,
    /// boosting with "revs" when the loop volume rises above its base.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class BundyChainsawRumble : MonoBehaviour
    {
        /// <summary>
        /// Default local-space axis the blade rocks around.
        /// </summary>
        public static readonly Vector3 DefaultBladeAxis = new(
            0.69950f,
            -0.02280f,
            -0.71420f);

        /// <summary>
        /// Name of the direct child of the prop that holds the loop AudioSource.
        /// </summary>
        private const string LoopAudioObjectName = "BundyMovementLoopAudio";

        /// <summary>
        /// Normalized in Awake, and replaced with the default if it is close to zero length.
        /// </summary>
        public Vector3 bladeAxis = DefaultBladeAxis;

        public Transform prop;

        /// <summary>
        /// Envelope time constants: a rising target uses the short attack and a falling one uses
        /// the longer release, so revs kick in fast and fade slowly.
        /// </summary>
        private const float RevAttackSeconds = 0.06f;
        private const float RevReleaseSeconds = 0.35f;

        private static bool Enabled
        {
            get => BundyPlugin.ModConfig?.ChainsawRumbleEnabled?.Value ?? true;
        }

        private static float FrequencyHz
        {
            get => Mathf.Clamp(
                BundyPlugin.ModConfig?.ChainsawRumbleFrequencyHz?.Value ?? 11.0f,
                0.1f,
                60.0f);
        }

        private static float AmplitudeDegrees
        {
            get => Mathf.Clamp(
                BundyPlugin.ModConfig?.ChainsawRumbleAmplitudeDegrees?.Value ?? 0.7f,
                0.0f,
                15.0f);
        }

        private static float RevGain
        {
            get => Mathf.Clamp(
                BundyPlugin.ModConfig?.ChainsawRumbleRevGain?.Value ?? 1.6f,
                0.0f,
                8.0f);
        }

        private static float LoopBaseVolume
        {
            // Loop volume at or below this gives no rev boost; volume above it scales toward full
            // boost at 1.
            get => Mathf.Clamp01(BundyPlugin.ModConfig?.ChainsawLoopBaseVolume?.Value ?? 0.65f);
        }

        private AudioSource _loop;

        private Quaternion _authoredLocalRotation = Quaternion.identity;
        /// <summary>
        /// The rotation this component last wrote; comparing the prop against it shows whether
        /// another writer moved it.
        /// </summary>
        private Quaternion _lastWritten = Quaternion.identity;
        private float _phase;
        private float _revEnvelope;
        private bool _hasBaseline;
        private bool _wroteOffsetLastFrame;
        /// <summary>
        /// Limits the missing-writer message to once per instance.
        /// </summary>
        private bool _warnedNoAnimatorWrites;

        private void Awake()
        {
            if (prop == null)
            {
                prop = transform;
            }

            // Normalizing a near-zero vector would give no usable axis.
            if (bladeAxis.sqrMagnitude < 0.0001f)
            {
                bladeAxis = DefaultBladeAxis;
            }

            bladeAxis = bladeAxis.normalized;
        }

        private void LateUpdate()
        {
            if (prop == null)
            {
                prop = transform;
            }

            var dt = Mathf.Max(0.0f, Time.deltaTime);
            var targetAmplitude = ResolveTargetAmplitudeDegrees();
            var tau = targetAmplitude > _revEnvelope ? RevAttackSeconds : RevReleaseSeconds;
            // Frame-rate-independent smoothing, e.g. dt 0.016 with tau 0.06 gives alpha ≈ 0.234,
            // so the envelope moves about 23% of the way to the target.
            _revEnvelope = Mathf.Lerp(_revEnvelope, targetAmplitude, DampingAlpha(dt, tau));
            // Snaps tiny values to zero so the rest branch below is eventually reached.
            if (_revEnvelope < 0.0005f)
            {
                _revEnvelope = 0.0f;
            }

            _phase += Mathf.PI * 2.0f * FrequencyHz * dt;
            // Keeps the phase in one cycle so float precision does not drift over long play.
            if (_phase > Mathf.PI * 2.0f)
            {
                _phase -= Mathf.PI * 2.0f * Mathf.Floor(_phase / (Mathf.PI * 2.0f));
            }

            var authored = ResolveAuthoredRotation();
            if (_revEnvelope <= 0.0f)
            {
                // Restores the pose once after an offset was written; otherwise the rotation is
                // left alone for other writers.
                if (_hasBaseline && _wroteOffsetLastFrame)
                {
                    prop.localRotation = authored;
                    _lastWritten = authored;
                    _wroteOffsetLastFrame = false;
                }

                return;
            }

            var offsetDegrees = _revEnvelope * Mathf.Sin(_phase);
            // Right-multiplying applies the offset in the prop's local frame, on top of the
            // authored pose.
            var rotated = authored * Quaternion.AngleAxis(offsetDegrees, bladeAxis);
            prop.localRotation = rotated;
            _lastWritten = rotated;

            _wroteOffsetLastFrame = true;
        }

        private Quaternion ResolveAuthoredRotation()
        {
            var current = prop.localRotation;
            if (!_hasBaseline)
            {
                _authoredLocalRotation = current;
                _hasBaseline = true;
                return _authoredLocalRotation;
            }

            // If the prop differs from our last write, another writer set it this frame and it
            // becomes the new baseline. Otherwise the current value still holds last frame's
            // offset, and reusing it would compound the rotation.
            if (Quaternion.Angle(current, _lastWritten) > 0.0005f)
            {
                _authoredLocalRotation = current;
            }
            else if (!_warnedNoAnimatorWrites
                && _revEnvelope > 0.0f
                && BundyLogGate.Allows(BundyLogCategory.Anim))
            {
                _warnedNoAnimatorWrites = true;
                LogRumbleInfo(
                    "[BundyChainsawRumble] no upstream writer for the prop's localRotation this frame "
                    + "(expected during sprint, whose clips carry no BundyProp_Chainsaw bindings); holding the "
                    + "cached authored pose so the offset cannot compound.");
            }

            return _authoredLocalRotation;
        }

        private float ResolveTargetAmplitudeDegrees()
        {
            if (!Enabled)
            {
                return 0.0f;
            }

            ResolveLoopSource();
            if (_loop == null || !_loop.isPlaying)
            {
                return 0.0f;
            }

            var baseVolume = LoopBaseVolume;
            // Example: base 0.65 gives a range of 0.35, and volume 0.825 gives revMix 0.5, so the
            // result is 0.7 × (1 + 1.6 × 0.5) = 1.26 degrees. The 0.01 floor avoids dividing by
            // zero when the base is 1.
            var revRange = Mathf.Max(0.01f, 1.0f - baseVolume);
            var revMix = Mathf.Clamp01((_loop.volume - baseVolume) / revRange);
            return AmplitudeDegrees * (1.0f + RevGain * revMix);
        }

        /// <summary>
        /// Searches each frame until the source is found, then reuses the cached reference.
        /// </summary>
        private void ResolveLoopSource()
        {
            if (_loop != null)
            {
                return;
            }

            var loopObject = prop != null ? prop.Find(LoopAudioObjectName) : null;
            if (loopObject != null)
            {
                _loop = loopObject.GetComponent<AudioSource>();
            }
        }

        /// <summary>
        /// Returns 0 for a zero time step, so the envelope holds its value.
        /// </summary>
        private static float DampingAlpha(float deltaTime, float timeConstant)
        {
            if (deltaTime <= 0.0f)
            {
                return 0.0f;
            }

            return 1.0f - Mathf.Exp(-deltaTime / Mathf.Max(0.0001f, timeConstant));
        }

        private static void LogRumbleInfo(string message)
        {
            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogInfo(message);
            }
            else
            {
                Debug.Log(message);
            }
        }

        private void OnDisable()
        {
            // Release the offset so nothing holds a non-zero angle while the
            // behaviour is paused.
            if (_hasBaseline && _wroteOffsetLastFrame && prop != null)
            {
                prop.localRotation = _authoredLocalRotation;
                _lastWritten = _authoredLocalRotation;
            }

            // Resetting the envelope makes a re-enabled component ramp up from rest.
            _wroteOffsetLastFrame = false;
            _revEnvelope = 0.0f;
        }
    }
}
