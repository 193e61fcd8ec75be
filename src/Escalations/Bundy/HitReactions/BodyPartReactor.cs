/*
 * Adds a short random rotation to one bone on top of whatever pose the animator wrote. React rolls
 * a random offset within the profile's per-axis limits, scaled by intensityMultiplier, and starts
 * a countdown. Update moves a 0..1 weight toward 1 while the countdown runs and back toward 0
 * afterwards. LateUpdate maps that weight through the profile curve and applies that fraction of
 * the offset to the bone. The baseline rotation is captured once, by an explicit call, by Start,
 * or by the first React.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.HitReactions
{
    /// <summary>
    ///     Procedural part-specific flinch reaction for one bone.
    /// </summary>
    public class BodyPartReactor : MonoBehaviour
    {
        [Header("References")]
        public Transform bone;

        [Header("Reaction Profile")]
        public ReactionProfile profile;

        [Header("Per-Bone Multipliers")]
        [Tooltip("0.5 = half strength / speed,  2 = double,  0 = mute")]
        [Range(0f, 3f)]
        public float intensityMultiplier = 1f;

        [Tooltip("Scales reactionDuration from the profile")]
        [Range(0.1f, 3f)]
        public float durationMultiplier = 1f;

        /// <summary>
        /// timer holds the seconds left in the current reaction; weight is the 0..1 blend fraction
        /// fed to the curve.
        /// </summary>
        private float timer;
        private float weight;
        private bool baselineCaptured;
        private Quaternion origRot;
        private Quaternion deltaRot;

        private void Start()
        {
            // Skipped when CaptureBaseline was already called, such as by a builder before Start,
            // so the baseline is not sampled a second time.
            if (!baselineCaptured)
            {
                CaptureBaseline();
            }
        }

        public void CaptureBaseline()
        {
            if (bone == null)
            {
                return;
            }

            origRot = bone.localRotation;
            baselineCaptured = true;
        }

        private void Update()
        {
            if (profile == null)
            {
                return;
            }

            // Blend-in speed scales with intensity but blend-out does not; for example, speed 16
            // at intensity 0.5 ramps at 8 per second, reaching full weight in 0.125 s, and
            // intensity 0 never rises.
            float scale = Mathf.Max(0f, intensityMultiplier);
            float blendIn = profile.blendInSpeed * scale;
            if (timer > 0f)
            {
                timer -= Time.deltaTime;
                weight = Mathf.MoveTowards(weight, 1f, blendIn * Time.deltaTime);
            }
            else
            {
                weight = Mathf.MoveTowards(weight, 0f, profile.blendOutSpeed * Time.deltaTime);
            }
        }

        public void React()
        {
            if (bone == null || profile == null)
            {
                return;
            }

            if (!baselineCaptured)
            {
                CaptureBaseline();
            }

            // Under RestartTimer a hit falls through even mid-reaction, restarting the timer and
            // rolling a new offset.
            if (profile.hitAcceptance == ReactionProfile.HitAcceptance.IgnoreWhileActive && timer > 0f)
            {
                return;
            }

            float scale = Mathf.Max(0f, intensityMultiplier);
            timer = profile.reactionDuration * durationMultiplier;
            // Resetting weight makes any in-progress offset vanish at once; the new one then ramps
            // in from zero.
            weight = 0f;

            // Each axis rolls within plus or minus strength times scale degrees; for example,
            // strength 14 at scale 0.5 gives ±7°.
            Quaternion randomLocalRotation = Quaternion.Euler(new Vector3(
                Random.Range(-profile.rotationStrength.x * scale, profile.rotationStrength.x * scale),
                Random.Range(-profile.rotationStrength.y * scale, profile.rotationStrength.y * scale),
                Random.Range(-profile.rotationStrength.z * scale, profile.rotationStrength.z * scale)
            )) * origRot;
            // Multiplying back by the inverse baseline leaves deltaRot equal to the random Euler
            // rotation, an offset independent of the bone's current pose.
            deltaRot = randomLocalRotation * Quaternion.Inverse(origRot);
        }

        private void LateUpdate()
        {
            if (bone == null || profile == null)
            {
                return;
            }

            float t = profile.blendCurve.Evaluate(weight);
            if (t <= 0f)
            {
                // Skip the compose step entirely at rest so the animator pose is not perturbed.
                return;
            }

            // Applied as a local post-multiply each frame, this relies on the animator rewriting
            // the bone before LateUpdate; otherwise the offset would compound.
            Quaternion full = Quaternion.Slerp(Quaternion.identity, deltaRot, t);
            bone.localRotation *= full;
        }
    }
}
