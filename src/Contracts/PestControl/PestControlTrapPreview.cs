using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// One trap's presentation and motion: the fence, its ropes, the seal colliders and obstacles,
/// the lever arm and its hover prompt.
/// </summary>
internal sealed class PestControlTrapPreview : MonoBehaviour
{
    internal const float DropSeconds = 0.35f;
    internal const float RaiseSeconds = 2f;

    // The lever throw is 0.5 s, and its contact is scheduled at two thirds of the swing.
    internal const float LeverAnimationSeconds = 0.5f;
    internal const float LeverContactNormalized = 0.667f;
    /// <summary>
    /// At 0.5 s and 0.667 the contact lands at about 0.33 s into the throw.
    /// </summary>
    internal const float LeverContactSeconds = LeverAnimationSeconds * LeverContactNormalized;

    /// <summary>
    /// The bounce peak is 0.05 + 0.14 = 0.19, which is the start height used for the fall back in
    /// DropRoutine.
    /// </summary>
    private const float BounceHeight = 0.14f;
    private const float BounceUpSeconds = 0.1f;
    private const float BounceDownSeconds = 0.09f;

    // Sway is rest-only decoration.
    private const float SwayDegrees = 0.45f;

    private Transform _fence;
    private LineRenderer[] _ropes;
    private Transform[] _ropeAnchors;
    private List<Collider> _sealColliders;
    private List<UnityEngine.AI.NavMeshObstacle> _sealObstacles;
    private InteractTrigger _trigger;
    private Transform _externalFixtureRoot;
    private Transform _leverArm;
    private Coroutine _motion;
    private Coroutine _leverMotion;
    private LeverThrow _localThrow;
    private float _swaySeed;
    private PestControlZapEffects _zapEffects;

    // The winch heads are the arc origins.
    private Transform[] _winchHeads;
    private bool _winchHeadsResolved;

    internal System.Action<PlayerControllerB> LeverPulled;

    internal enum TrapMotionState { Rest, Dropping, Dropped, Raising }

    /// <summary>
    /// How a throw's contact was supplied. A remote throw arrives with no request; the crew's own
    /// throw starts as a local prediction; the server's broadcast then settles that same throw
    /// (local echo).
    /// </summary>
    internal enum LeverThrowOrigin
    {
        Remote,
        LocalPrediction,
        LocalEcho,
    }

    internal TrapMotionState State { get; private set; }
    internal bool IsSealed { get; private set; }

    internal float FootprintMeters { get; set; }
    internal float CageHeightMeters { get; set; }
    internal float RestBottomMeters { get; set; }
    internal int PanelsPerSide { get; set; }
    internal Vector3 LeverPosition { get; set; }

    /// <summary>Whether this trap was built with a lever interact trigger.</summary>
    internal bool HasLeverTrigger => _trigger != null;

    internal Transform Fence => _fence;
    internal Transform LeverArm => _leverArm;

    /// <summary>Fires once when a lowering has landed flush and the fence is sealed.</summary>
    internal event System.Action FenceLanded;

    /// <summary>Fires once when a raise has put the fence back at its rest height.</summary>
    internal event System.Action FenceRaised;

    /// <summary>Fires when a raise begins moving, before the seal is released.</summary>
    internal event System.Action FenceRaiseBegan;

    internal event System.Action<bool> LeverContact;

    internal event System.Action<Vector3> ZapStarted;

    // The hover while the crew assembles the rig: one line where the crew will read it.
    private const string AssemblingTip = "[ Assembling rig... ]";

    /// <summary>While set, the assembling line replaces the requested hover text.</summary>
    private bool _assemblyPending;

    // The controller's hover lines, remembered so assembling can swap in and back without the
    // controller repeating itself — the same pair that SetLeverHoverTip receives live.
    private string _requestedTip = "Drop cage";
    private bool _requestedInteractable = true;

    internal void Initialize(
        Transform fence,
        LineRenderer[] ropes,
        Transform[] ropeAnchors,
        List<Collider> sealColliders,
        List<UnityEngine.AI.NavMeshObstacle> sealObstacles,
        InteractTrigger trigger,
        float restBottom,
        Transform leverArm = null)
    {
        _restBottom = restBottom;
        _fence = fence;
        _ropes = ropes;
        _ropeAnchors = ropeAnchors;
        _sealColliders = sealColliders;
        _sealObstacles = sealObstacles;
        _trigger = trigger;
        _leverArm = leverArm;
        // Gives each trap its own phase in the 0..10 range so neighbouring cages do not sway in
        // step.
        _swaySeed = Random.value * 10f;
        State = TrapMotionState.Rest;
        SetLeverPull(0f);
        if (_trigger != null)
        {
            _trigger.onInteract.AddListener(OnLeverInteract);
        }
    }

    // The registered fixture root is destroyed together with this trap.
    internal void RegisterLighting(Transform externalFixtureRoot)
    {
        _externalFixtureRoot = externalFixtureRoot;
    }

    private void OnDestroy()
    {
        if (_trigger != null)
        {
            _trigger.onInteract.RemoveListener(OnLeverInteract);
        }
        if (_externalFixtureRoot != null)
        {
            Destroy(_externalFixtureRoot.gameObject);
        }
        _externalFixtureRoot = null;
        if (_zapEffects != null)
        {
            _zapEffects.StopAll();
        }
        _zapEffects = null;
    }

    internal void SetLeverPull(float pull)
    {
        LeverPull = Mathf.Clamp01(pull);
        if (_leverArm != null)
        {
            _leverArm.localRotation = Quaternion.Euler(LeverMaximumRotationDegrees * LeverPull, 0f, 0f);
        }
    }

    internal float LeverPull { get; private set; }

    /// <summary>World rest point of the lever grip: just above the hand plate's soft top edge.</summary>
    internal Vector3 LeverGripPosition => _leverArm != null
        ? _leverArm.position + (_leverArm.up * 0.28f)
        : LeverPosition + (Vector3.up * 1.2f);

    /// <summary>The trigger's player position node, or null without a trigger.</summary>
    internal Transform LeverStandNode => _trigger != null ? _trigger.playerPositionNode : null;

    internal void BeginLeverVisual(bool pushingDown, float elapsedSeconds, LeverThrowOrigin origin = LeverThrowOrigin.Remote)
    {
        // A newer authority wins the visual direction without duplicating the already-scheduled
        // contact event.
        if (_leverMotion != null)
        {
            StopCoroutine(_leverMotion);
        }
        // A local prediction records its throw so the later echo reuses it; because the contact
        // flag lives on that shared object, the echo cannot deliver contact a second time.
        var leverThrow = origin switch
        {
            LeverThrowOrigin.LocalPrediction => _localThrow = new LeverThrow(),
            LeverThrowOrigin.LocalEcho => _localThrow ?? new LeverThrow(),
            _ => new LeverThrow(),
        };
        // The echo settles the prediction, so the next local throw starts with a fresh record.
        if (origin == LeverThrowOrigin.LocalEcho)
        {
            _localThrow = null;
        }
        // A negative elapsed time from clock skew is treated as the start of the throw.
        elapsedSeconds = Mathf.Max(0f, elapsedSeconds);
        // With elapsed at or past 0.5 s no contact is delivered here; the arm only jumps to its
        // end pose.
        if (elapsedSeconds >= LeverAnimationSeconds)
        {
            // The throw is already over: show the terminal arm, but leave its contact to the
            // already-authoritative state.
            SetLeverPull(pushingDown ? 1f : 0f);
            _leverMotion = null;
            return;
        }

        _leverMotion = StartCoroutine(LeverVisualRoutine(pushingDown, elapsedSeconds, leverThrow));
    }

    private IEnumerator LeverVisualRoutine(bool pushingDown, float elapsedSeconds, LeverThrow leverThrow)
    {
        var from = pushingDown ? 0f : 1f;
        var to = pushingDown ? 1f : 0f;

        while (elapsedSeconds < LeverAnimationSeconds)
        {
            // The ease is normalised to the contact time, not the whole throw, so the arm reaches
            // full travel at about 0.33 s and holds there for the rest of the 0.5 s.
            var linear = Mathf.Clamp01(elapsedSeconds / Mathf.Max(0.001f, LeverContactSeconds));
            // Smoothstep: at linear 0.5 the eased value is 0.5 * 0.5 * 2 = 0.5, with zero slope at
            // both ends.
            var eased = linear * linear * (3f - (2f * linear));
            SetLeverPull(Mathf.Lerp(from, to, eased));
            // Contact may be requested on many frames after 0.33 s; the throw's flag lets only the
            // first one through.
            if (elapsedSeconds >= LeverContactSeconds)
            {
                DeliverLeverContact(leverThrow, pushingDown);
            }
            elapsedSeconds += Time.deltaTime;
            yield return null;
        }
        SetLeverPull(to);
        _leverMotion = null;
        // Covers a throw whose frames skipped past the contact window, so contact is still
        // delivered once at the end.
        DeliverLeverContact(leverThrow, pushingDown);
    }

    private void DeliverLeverContact(LeverThrow leverThrow, bool pushingDown)
    {
        if (leverThrow.ContactDelivered)
        {
            return;
        }
        leverThrow.ContactDelivered = true;
        LeverContact?.Invoke(pushingDown);
    }

    private sealed class LeverThrow
    {
        internal bool ContactDelivered;
    }

    private void OnLeverInteract(PlayerControllerB player)
    {
        LeverPulled?.Invoke(player);
    }

    /// <summary>
    /// Swaps this trap's hover text for the assembling line and disables the trigger until
    /// <see cref="CompleteDeferredAssembly"/> is called.
    /// </summary>
    internal void BeginDeferredAssembly()
    {
        _assemblyPending = true;
        ApplyLeverTrigger(AssemblingTip, interactable: false);
    }

    /// <summary>
    /// Restores the last requested hover line. No-op when nothing was swapped, so the ordinary
    /// spawn path may call it unconditionally.
    /// </summary>
    internal void CompleteDeferredAssembly()
    {
        // Without this guard a call on the ordinary spawn path would reapply the remembered line
        // over whatever is already shown.
        if (!_assemblyPending)
        {
            return;
        }
        _assemblyPending = false;
        ApplyLeverTrigger(_requestedTip, _requestedInteractable);
    }

    /// <summary>Records the requested hover line and applies it unless assembly is pending.</summary>
    internal void SetLeverHoverTip(string tip, bool available = true)
    {
        _requestedTip = tip;
        _requestedInteractable = available;
        // The request is still stored so that completing assembly restores the newest line, not
        // the one from before assembly.
        if (_assemblyPending)
        {
            return;
        }
        ApplyLeverTrigger(tip, available);
    }

    private void ApplyLeverTrigger(string tip, bool interactable)
    {
        if (_trigger == null)
        {
            return;
        }

        _trigger.interactable = interactable;
        if (interactable)
        {
            // Interactable prompts go through InteractPrompt without resetting hover time;
            // disabled ones set both tips so the same text shows either way.
            InteractPrompt.Set(_trigger, tip);
        }
        else
        {
            _trigger.hoverTip = _trigger.disabledHoverTip = tip;
        }
        InteractTriggerSetup.ApplyInteractionIcons(_trigger);
    }

    /// <summary>Requests a drop; ignored unless the trap is at rest. Caller guards spawn authority.</summary>
    internal bool TryDrop(out string reason)
    {
        if (_fence == null)
        {
            reason = "fence assembly missing";
            return false;
        }
        // Rest and Raising both pass this check, so a drop can interrupt a raise and start from
        // the fence's current height.
        if (State is TrapMotionState.Dropped or TrapMotionState.Dropping)
        {
            reason = "already dropped";
            return false;
        }

        StartMotion(DropRoutine());
        reason = string.Empty;
        return true;
    }

    internal bool TryRaise(out string reason)
    {
        if (_fence == null)
        {
            reason = "fence assembly missing";
            return false;
        }
        // Dropping passes this check, so a raise can cancel a drop before it lands; the seal is
        // then released only after the contact delay.
        if (State is TrapMotionState.Rest or TrapMotionState.Raising)
        {
            reason = "already raised";
            return false;
        }

        StartMotion(RaiseRoutine());
        reason = string.Empty;
        return true;
    }

    /// <summary>Late-joiner entry: move with no time and no sound.</summary>
    internal void SnapTo(TrapMotionState state)
    {
        if (_fence == null)
        {
            return;
        }

        if (_motion != null)
        {
            StopCoroutine(_motion);
            _motion = null;
        }
        if (_leverMotion != null)
        {
            StopCoroutine(_leverMotion);
            _leverMotion = null;
        }

        // A mid-motion state snaps to its destination, so a late joiner never replays a lowering
        // or raising.
        var dropping = state is TrapMotionState.Dropped or TrapMotionState.Dropping;
        // Both 0.05 and the rest height are heights on the fence's local Y axis.
        SetFenceHeight(dropping ? PestControlTrapAssembler.FenceDroppedBottom : _restBottom);
        _fence.localRotation = Quaternion.identity;
        State = dropping ? TrapMotionState.Dropped : TrapMotionState.Rest;
        SetSealed(dropping);
        SetLeverPull(dropping ? 1f : 0f);
    }

    /// <summary>
    /// The seal colliders and obstacles are enabled only while the fence holds the body confined.
    /// </summary>
    internal void SetSealed(bool value)
    {
        IsSealed = value;
        if (_sealColliders != null)
        {
            for (var index = 0; index < _sealColliders.Count; index++)
            {
                if (_sealColliders[index] != null)
                {
                    _sealColliders[index].enabled = value;
                }
            }
        }
        if (_sealObstacles != null)
        {
            for (var index = 0; index < _sealObstacles.Count; index++)
            {
                if (_sealObstacles[index] != null)
                {
                    _sealObstacles[index].enabled = value;
                }
            }
        }
    }

    private void StartMotion(IEnumerator routine)
    {
        if (_motion != null)
        {
            // Stopping the old routine stops its later events; for example a cancelled drop never
            // fires FenceLanded.
            StopCoroutine(_motion);
        }
        _motion = StartCoroutine(routine);
    }

    private IEnumerator DropRoutine()
    {
        State = TrapMotionState.Dropping;
        // The fence waits for the lever's contact point so the cage starts moving as the lever
        // reaches full travel.
        yield return new WaitForSeconds(LeverContactSeconds);
        var from = _fence.localPosition.y;
        var elapsed = 0f;
        while (elapsed < DropSeconds)
        {
            elapsed += Time.deltaTime;
            var t = Mathf.Clamp01(elapsed / DropSeconds);
            // The squared curve starts slowly and speeds up, so the fence accelerates as it falls.
            SetFenceHeight(Mathf.Lerp(from, PestControlTrapAssembler.FenceDroppedBottom, t * t));
            yield return null;
        }
        SetFenceHeight(PestControlTrapAssembler.FenceDroppedBottom);
        _fence.localRotation = Quaternion.identity;
        State = TrapMotionState.Dropped;
        // The seal comes on only after the fence is flush, so a body is never blocked while the
        // cage is still falling.
        SetSealed(true);
        FenceLanded?.Invoke();

        elapsed = 0f;
        while (elapsed < BounceUpSeconds)
        {
            elapsed += Time.deltaTime;
            var t = Mathf.Clamp01(elapsed / BounceUpSeconds);
            SetFenceHeight(PestControlTrapAssembler.FenceDroppedBottom + BounceHeight * Mathf.Sin(t * Mathf.PI * 0.5f));
            yield return null;
        }

        elapsed = 0f;
        while (elapsed < BounceDownSeconds)
        {
            elapsed += Time.deltaTime;
            var t = Mathf.Clamp01(elapsed / BounceDownSeconds);
            SetFenceHeight(Mathf.Lerp(0.19f, PestControlTrapAssembler.FenceDroppedBottom, t * t));
            yield return null;
        }

        SetFenceHeight(PestControlTrapAssembler.FenceDroppedBottom);
        _motion = null;
    }

    private IEnumerator RaiseRoutine()
    {
        State = TrapMotionState.Raising;
        yield return new WaitForSeconds(LeverContactSeconds);
        // Listeners hear this while the seal is still on, before the body is let go.
        FenceRaiseBegan?.Invoke();
        // The seal releases the body the instant the cage starts rising.
        SetSealed(false);
        var from = _fence.localPosition.y;
        var elapsed = 0f;
        while (elapsed < RaiseSeconds)
        {
            elapsed += Time.deltaTime;
            var t = Mathf.Clamp01(elapsed / RaiseSeconds);
            // For example, with a 2 s raise the fence covers half of the distance at t = 1 s,
            // easing in and out at the ends.
            SetFenceHeight(Mathf.Lerp(from, _restBottom, Mathf.SmoothStep(0f, 1f, t)));
            yield return null;
        }
        SetFenceHeight(_restBottom);
        // State returns to Rest only at the top, so sway in Update resumes only once the raise has
        // finished.
        State = TrapMotionState.Rest;
        _motion = null;
        FenceRaised?.Invoke();
    }

    private void SetFenceHeight(float height)
    {
        var localPosition = _fence.localPosition;
        localPosition.y = height;
        _fence.localPosition = localPosition;
        UpdateRopes();
    }

    private void UpdateRopes()
    {
        if (_ropes == null || _ropeAnchors == null)
        {
            return;
        }
        for (var index = 0; index < _ropes.Length; index++)
        {
            var rope = _ropes[index];
            // A rope without a matching anchor is skipped, so the rope and anchor arrays may
            // differ in length.
            if (rope == null || index >= _ropeAnchors.Length || _ropeAnchors[index] == null)
            {
                continue;
            }
            // Only the fence end moves; the start sits on the winches.
            rope.SetPosition(1, _ropeAnchors[index].position);
        }
    }

    /// <summary>
    /// Plays the zap effect on the given body for the given duration and raises
    /// <see cref="ZapStarted"/> with its origin when it starts.
    /// </summary>
    internal void PlayZap(Transform body, float durationSeconds)
    {
        if (body == null)
        {
            return;
        }
        if (_zapEffects == null)
        {
            // The effect component is added on the first zap only, then reused for later zaps.
            _zapEffects = gameObject.AddComponent<PestControlZapEffects>();
            _zapEffects.Initialize(this);
        }
        if (_zapEffects.Play(body, durationSeconds, out var origin))
        {
            ZapStarted?.Invoke(origin);
        }
    }

    /// <summary>The four winch-head positions in world space, head order 0..3, with corner
    /// fallbacks when the heads cannot be found.</summary>
    internal void GetZapBeamOrigins(Vector3[] origins)
    {
        ResolveWinchHeads();
        var edge = FootprintMeters * 0.5f;
        var railHeight = RestBottomMeters + CageHeightMeters;
        // At most four origins are written, and any extra slots in the array are left as they
        // were.
        var count = Mathf.Min(origins.Length, 4);
        for (var index = 0; index < count; index++)
        {
            var head = _winchHeads != null ? _winchHeads[index] : null;
            origins[index] = head != null
                ? head.position
                : transform.TransformPoint(new Vector3(
                    index < 2 ? edge : -edge,
                    railHeight,
                    index % 2 == 0 ? edge : -edge));
        }
    }

    private void ResolveWinchHeads()
    {
        if (_winchHeadsResolved)
        {
            return;
        }
        // The search runs once even when it fails, so a missing head keeps the corner fallback for
        // this trap's lifetime.
        _winchHeadsResolved = true;
        var heads = new Transform[4];
        var found = 0;
        var transforms = GetComponentsInChildren<Transform>(includeInactive: true);
        for (var index = 0; index < transforms.Length; index++)
        {
            var target = WinchHeadIndex(transforms[index].name);
            // The first transform with a given name wins, and later duplicates are ignored.
            if (target < 0 || heads[target] != null)
            {
                continue;
            }
            heads[target] = transforms[index];
            found++;
        }
        // Either all four heads are used or none are; a partial set falls back to corners for
        // every index.
        _winchHeads = found == heads.Length ? heads : null;
    }

    // Digit token, never a culture-dependent numeric parse of a hierarchy name.
    private static int WinchHeadIndex(string name) => name switch
    {
        "Winch0" => 0,
        "Winch1" => 1,
        "Winch2" => 2,
        "Winch3" => 3,
        _ => -1,
    };

    private void Update()
    {
        // Sway runs only at rest so it never fights the drop, bounce, or raise motion.
        if (_fence == null || State != TrapMotionState.Rest)
        {
            return;
        }
        var time = Time.time + _swaySeed;
        _fence.localRotation = Quaternion.Euler(
            Mathf.Sin(time * 0.9f) * SwayDegrees,
            0f,
            Mathf.Cos(time * 0.7f) * SwayDegrees * 0.7f);
        UpdateRopes();
    }

    private const float LeverMaximumRotationDegrees = 78f;

    private float _restBottom = 1.7f;
}
