/*
 * Animates a lockdown gate closed and later open, then removes it, in one of two modes set by
 * whichever prepare call ran last. In sliding mode, registered leaf halves slide between their own
 * open and closed local positions, their clippers are reapplied after every move, and their
 * renderers and colliders are switched on only while the gate is shown. In single-gate mode the
 * whole object moves between two world positions. In both modes an optional NavMeshObstacle is
 * armed only when closing completes and disarmed when opening begins.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIX.Compatibility;

namespace TelviVia.Contracts.ContainmentBreach;

internal sealed class ContainmentLockdownPanel : MonoBehaviour
{
    private const float GateCloseDuration = 0.28f;
    private const float GateOpenDuration = 0.42f;

    /// <summary>
    /// Optional; while null, arming and disarming do nothing.
    /// </summary>
    private NavMeshObstacle _obstacle;
    /// <summary>
    /// Kept so Restart can stop the running animation before starting another, so two animations
    /// never fight over the same transforms.
    /// </summary>
    private Coroutine _routine;
    private readonly List<SlidingHalf> _halves = [];
    private bool _slidingMode;
    private Vector3 _openPosition, _closedPosition;

    /// <summary>Registers the animating leaf halves and places them open.</summary>
    internal void PrepareSlidingHalves(
        List<SlidingHalf> halves,
        NavMeshObstacle obstacle)
    {
        _slidingMode = true;
        _obstacle = obstacle;
        _halves.Clear();
        if (halves != null)
            _halves.AddRange(halves);
        // In sliding mode the root does not move, so both root positions are just the current
        // position.
        _closedPosition = transform.position;
        _openPosition = transform.position;
        // Start open.
        foreach (SlidingHalf half in _halves)
        {
            if (half.Transform != null)
                half.Transform.localPosition = half.OpenLocalPosition;
        }
        ApplyJambClips();
        // Starting open means no obstacle and hidden, non-colliding leaves until Close shows them.
        SetObstacleArmed(false);
        SetGateVisible(false);
    }

    private void OnDestroy()
    {
        foreach (SlidingHalf half in _halves)
            half.Clipper?.Dispose();
    }

    private void ApplyJambClips()
    {
        foreach (SlidingHalf half in _halves)
            half.Clipper?.Apply();
    }

    // Single-gate mode: the root moves between the open and closed positions.
    internal void Prepare(Vector3 openPosition, Vector3 closedPosition, NavMeshObstacle obstacle = null)
    {
        _slidingMode = false;
        _obstacle = obstacle;
        _openPosition = openPosition;
        _closedPosition = closedPosition;
        transform.position = _openPosition;
        SetObstacleArmed(false);
    }

    internal void Close()
    {
        if (_slidingMode)
        {
            // Clippers run at the leaves' current positions before they become visible, ahead of
            // the first animation frame.
            ApplyJambClips();
            SetGateVisible(true);
            Restart(AnimateHalves(closing: true, GateCloseDuration, destroyWhenDone: false));
        }
        else
        {
            Restart(AnimateRoot(transform.position, _closedPosition, GateCloseDuration, destroyWhenDone: false, armObstacle: true));
        }
    }

    internal void OpenAndDestroy()
    {
        // Disarmed before the animation starts, so agents can path through while the gate is still
        // opening; Close, by contrast, arms it only at the end.
        SetObstacleArmed(false);
        if (_slidingMode)
            Restart(AnimateHalves(closing: false, GateOpenDuration, destroyWhenDone: true));
        else
            Restart(AnimateRoot(transform.position, _openPosition, GateOpenDuration, destroyWhenDone: true, armObstacle: false));
    }

    private void Restart(IEnumerator routine)
    {
        if (_routine != null)
            StopCoroutine(_routine);
        _routine = StartCoroutine(routine);
    }

    private IEnumerator AnimateHalves(bool closing, float duration, bool destroyWhenDone)
    {
        // Start positions are read now, so a call that interrupts a running animation continues
        // from where the leaves stopped instead of jumping.
        var from = new Vector3[_halves.Count];
        var to = new Vector3[_halves.Count];
        for (int i = 0; i < _halves.Count; i++)
        {
            SlidingHalf half = _halves[i];
            from[i] = half.Transform != null ? half.Transform.localPosition : Vector3.zero;
            to[i] = closing ? half.ClosedLocalPosition : half.OpenLocalPosition;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // With the 0.28 s close, after 0.14 s the ratio is 0.5 and the eased value 0.875.
            // Clamp01 holds the last frame at 1 even when elapsed overshoots the duration.
            float eased = Ease(Mathf.Clamp01(elapsed / duration));
            for (int i = 0; i < _halves.Count; i++)
            {
                Transform t = _halves[i].Transform;
                if (t != null)
                    t.localPosition = Vector3.Lerp(from[i], to[i], eased);
            }
            ApplyJambClips();
            yield return null;
        }

        // The loop never runs when duration is zero or less, so this step alone places the halves
        // at their targets in that case.
        for (int i = 0; i < _halves.Count; i++)
        {
            Transform t = _halves[i].Transform;
            if (t != null)
                t.localPosition = to[i];
        }
        ApplyJambClips();

        // Closing ends with the obstacle armed and the leaves still shown; opening ends with
        // leaves hidden and their colliders off.
        if (closing)
            SetObstacleArmed(true);
        else
            SetGateVisible(false);

        if (destroyWhenDone)
            Object.Destroy(gameObject);
    }

    private IEnumerator AnimateRoot(Vector3 from, Vector3 to, float duration, bool destroyWhenDone, bool armObstacle)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            transform.position = Vector3.Lerp(from, to, Ease(Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }

        transform.position = to;
        if (armObstacle)
            SetObstacleArmed(true);
        if (destroyWhenDone)
            Object.Destroy(gameObject);
    }

    /// <summary>
    /// Cubic ease-out: 0 maps to 0, 0.5 to 0.875 and 1 to 1, so motion is fast at first and slows
    /// into the end position.
    /// </summary>
    private static float Ease(float t) => 1f - Mathf.Pow(1f - t, 3f);

    // Leaf renderers and colliders are enabled only while the gate is shown.
    private void SetGateVisible(bool visible)
    {
        foreach (SlidingHalf half in _halves)
        {
            if (half.Transform == null)
                continue;
            // includeInactive also toggles components on inactive children, so they hold the right
            // state if those children are activated later.
            foreach (Renderer renderer in half.Transform.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                if (renderer != null)
                    renderer.enabled = visible;
            }
            foreach (Collider c in half.Transform.GetComponentsInChildren<Collider>(includeInactive: true))
            {
                if (c != null)
                    c.enabled = visible;
            }
        }
    }

    private void SetObstacleArmed(bool armed)
    {
        if (_obstacle == null)
            return;
        _obstacle.enabled = armed;
    }

    internal readonly struct SlidingHalf(
        Transform transform,
        Vector3 closedLocalPosition,
        Vector3 openLocalPosition,
        SlidingLeafJambClipper clipper = null)
    {
        internal readonly Transform Transform = transform;
        internal readonly Vector3 ClosedLocalPosition = closedLocalPosition;
        internal readonly Vector3 OpenLocalPosition = openLocalPosition;
        internal readonly SlidingLeafJambClipper Clipper = clipper;
    }
}
