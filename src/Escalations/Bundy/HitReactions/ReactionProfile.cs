/*
 * Holds the settings a BodyPartReactor reads on each hit and each frame: whether new hits are
 * accepted mid-reaction, how long a reaction lasts, how fast its weight ramps in and out, the
 * curve that maps weight to blend, and the per-axis random swing limits.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.HitReactions
{
    /// <summary>
    ///     Data-only profile for procedural body-part hit reactions.
    /// </summary>
    public class ReactionProfile : ScriptableObject
    {
        /// <summary>
        /// IgnoreWhileActive drops hits while a reaction timer is running; RestartTimer rolls a
        /// fresh offset and restarts the timer.
        /// </summary>
        public enum HitAcceptance
        {
            IgnoreWhileActive,
            RestartTimer
        }

        [Header("Hit Acceptance")]
        public HitAcceptance hitAcceptance;

        [Header("Timing")]
        [Tooltip("How long the reaction pose is held (seconds).")]
        public float reactionDuration = 0.3f;
        [Tooltip("Blend-in speed (units/second).")]
        public float blendInSpeed = 5f;
        [Tooltip("Blend-out speed (units/second).")]
        public float blendOutSpeed = 5f;

        [Header("Blend Curve")]
        public AnimationCurve blendCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Rotation")]
        [Tooltip("Maximum random swing per axis, in degrees.")]
        public Vector3 rotationStrength = new Vector3(10f, 10f, 5f);
    }
}
