/*
 * Plays one clip at a time on an animator through a PlayableGraph, tearing the graph down and
 * rebuilding it whenever the clip changes. The AI calls SetLocomotion every frame, and it picks a
 * clip from speed and fear unless an action is still holding. PlayAction forces its clip even when
 * that clip is already playing, and blocks locomotion until the clip's length has passed, or for
 * good after death. Configure must supply the animator first, or nothing plays.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TelviVia.Contracts.Whistleblower
{
    /// <summary>
    /// Plays the Whistleblower's bundled clips straight onto its animator: locomotion follows the
    /// speed it moves at, and a one-shot action (punch, hit, death) holds for its clip's length
    /// before locomotion takes over again.
    /// </summary>
    internal sealed class WhistleblowerAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// Thresholds in metres per second. Example: 3 plays Walk, 5 plays Sprint, and 0.1 while
        /// scared plays CombatIdle.
        /// </summary>
        private const float WalkSpeed = 0.2f;
        private const float SprintSpeed = 4f;

        private Animator _animator;
        private PlayableGraph _graph;
        private bool _playing;
        private WhistleblowerClip _current;
        private float _actionUntil;

        internal void Configure(Animator animator)
        {
            _animator = animator;
        }

        internal void SetLocomotion(float speed, bool scared)
        {
            // While an action holds, locomotion calls change nothing, so the action clip runs to
            // its end.
            if (Time.time < _actionUntil)
            {
                return;
            }

            Play(speed > SprintSpeed ? WhistleblowerClip.Sprint
                : speed > WalkSpeed ? WhistleblowerClip.Walk
                : scared ? WhistleblowerClip.CombatIdle
                : WhistleblowerClip.Idle);
        }

        internal void PlayAction(WhistleblowerAnimationAction action)
        {
            WhistleblowerClip clip = ClipFor(action);
            if (Play(clip, force: true))
            {
                AnimationClip source = WhistleblowerVisualAssets.Clip(clip);
                // Death sets an end time of infinity, so locomotion never takes over again.
                _actionUntil = action == WhistleblowerAnimationAction.Death ? float.PositiveInfinity : Time.time + source.length;
            }
        }

        private static WhistleblowerClip ClipFor(WhistleblowerAnimationAction action)
        {
            switch (action)
            {
                case WhistleblowerAnimationAction.PunchLeft: return WhistleblowerClip.PunchLeft;
                case WhistleblowerAnimationAction.PunchRight: return WhistleblowerClip.PunchRight;
                case WhistleblowerAnimationAction.Evade: return WhistleblowerClip.Evade;
                case WhistleblowerAnimationAction.KnockdownFront:
                case WhistleblowerAnimationAction.KnockdownBack:
                case WhistleblowerAnimationAction.Stumble: return WhistleblowerClip.Stumble;
                case WhistleblowerAnimationAction.StepBack: return WhistleblowerClip.CrawlBackward;
                case WhistleblowerAnimationAction.Death: return WhistleblowerClip.Die;
                case WhistleblowerAnimationAction.WindUp: return WhistleblowerClip.CombatIdle;
                default: return WhistleblowerClip.Hurt;
            }
        }

        private bool Play(WhistleblowerClip clip, bool force = false)
        {
            // Asking again for the clip already playing returns without restarting it, which keeps
            // the per-frame locomotion calls cheap.
            if (_playing && _current == clip && !force)
            {
                return true;
            }

            AnimationClip source = WhistleblowerVisualAssets.Clip(clip);
            if (_animator == null || source == null)
            {
                return false;
            }

            // The old graph is destroyed before PlayClip creates a new one.
            StopGraph();
            AnimationPlayableUtilities.PlayClip(_animator, source, out _graph);
            _playing = true;
            _current = clip;
            return true;
        }

        private void StopGraph()
        {
            // The validity check guards against a graph that was already destroyed.
            if (_playing && _graph.IsValid())
            {
                _graph.Destroy();
            }

            _playing = false;
        }

        private void OnDestroy()
        {
            // Frees the graph along with the component.
            StopGraph();
        }
    }
}
