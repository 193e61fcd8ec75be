/*
 * Drives the visible and interactive side of an incinerator from state handed in by a caller, and
 * turns player interactions back into events without acting on them. ApplyState is the call for
 * state changes: it sets the door target, lever, gauge, damper, ash door, effects and audio, and
 * its first call also snaps the feed door into place. Tick runs every frame with the same inputs
 * plus timing. It animates the feed door, vibration, fan, buttons and screen, and re-derives which
 * triggers are usable. Both paths share the feed-door progress, so start and place wait for the
 * door animation to finish, not just for the requested door state. Dispose puts the body back at
 * rest and hands disposal on to the screen, effects and buttons.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// Rest poses are captured at construction, so the lever, gauge, damper, ash door, feed door and
/// body are always written as rest times an offset and never accumulate drift. The transforms,
/// triggers, screen renderer, effects and audio may each be null, and every use checks for that.
/// </summary>
internal sealed class WasteDisposalIncineratorRig
{
    /// <summary>
    /// Vibration amplitudes: position in local units, rotation in degrees, each scaled further per
    /// axis in TickVibration.
    /// </summary>
    private const float VibrationPositionAmplitude = 0.018f;
    private const float VibrationRotationAmplitude = 0.55f;
    /// <summary>
    /// While the inputs stay the same, the screen is rebuilt at most this often, so the countdown
    /// advances in quarter-second steps.
    /// </summary>
    private const float ScreenUpdateIntervalSeconds = 0.25f;

    private readonly Transform _visualRoot;
    private readonly Transform _burnLever;
    private readonly Transform _gaugeNeedle;
    private readonly Transform _fanRotor;
    private readonly Transform _stackDamper;
    private readonly Transform _ashDoor;
    private readonly Quaternion _feedDoorRest;
    private readonly Vector3 _visualRootRestPosition;
    private readonly Quaternion _visualRootRestRotation;
    private readonly Quaternion _burnLeverRest;
    private readonly Quaternion _gaugeNeedleRest;
    private readonly Quaternion _stackDamperRest;
    private readonly Quaternion _ashDoorRest;
    private readonly WasteDisposalIncineratorMotionProfile _motion;
    private readonly ButtonVisual _startButton;
    private readonly ButtonVisual _stopButton;
    private readonly WasteDisposalIncineratorEffects _effects;
    private readonly WasteDisposalIncineratorAudio _audio;
    private readonly WasteDisposalIncineratorScreenDisplay? _screen;
    private readonly float _feedDoorTravelSeconds;
    /// <summary>
    /// _feedDoorProgress runs from 0 (closed) to 1 (open); the initialized flag makes the first
    /// SetFeedDoorTarget snap the door instead of animating it.
    /// </summary>
    private bool _feedDoorInitialized;
    private bool _feedDoorTargetOpen;
    private float _feedDoorProgress;
    /// <summary>
    /// These are the last inputs ConfigureTriggers acted on. The int.MinValue and NaN starting
    /// values are never compared, because _tipsInitialized gates the check.
    /// </summary>
    private bool _tipsInitialized;
    private WasteDisposalIncineratorController.IncineratorState _tipState;
    private bool _tipDoorOpen;
    private bool _tipDoorVisuallyClosed;
    private int _tipStagedValue = int.MinValue;
    private int _tipRequiredValue = int.MinValue;
    private float _tipRepairHoldSeconds = float.NaN;
    /// <summary>
    /// This is the same kind of cache for UpdateScreen, plus the unscaled time after which the
    /// screen redraws anyway.
    /// </summary>
    private bool _screenStateInitialized;
    private WasteDisposalIncineratorController.IncineratorState _screenState;
    private bool _screenDoorOpen;
    private int _screenStagedValue = int.MinValue;
    private int _screenRequiredValue = int.MinValue;
    private float _nextScreenUpdateTime;

    internal event Action? StartRequested;
    internal event Action? StopRequested;
    internal event Action? DoorRequested;
    internal event Action? RepairRequested;
    internal event Action<PlayerControllerB>? PlaceRequested;
    internal readonly Transform? FeedDoor;
    internal readonly Transform? CctvMarker;
    internal readonly InteractTrigger? StartTrigger;
    internal readonly InteractTrigger? StopTrigger;
    internal readonly InteractTrigger? DoorTrigger;
    internal readonly InteractTrigger? RepairTrigger;
    internal readonly InteractTrigger? PlaceTrigger;

    internal WasteDisposalIncineratorRig(
        Transform? visualRoot,
        Transform? feedDoor,
        Transform? burnLever,
        Transform? startButton,
        Transform? stopButton,
        Transform? gaugeNeedle,
        Transform? fanRotor,
        Transform? stackDamper,
        Transform? ashDoor,
        Transform? cctvMarker,
        InteractTrigger? startTrigger,
        InteractTrigger? stopTrigger,
        InteractTrigger? doorTrigger,
        InteractTrigger? repairTrigger,
        InteractTrigger? placeTrigger,
        Renderer? screenRenderer,
        Renderer? emberRenderer,
        WasteDisposalIncineratorEffects? effects,
        WasteDisposalIncineratorAudio? audio,
        WasteDisposalIncineratorMotionProfile motion)
    {
        _visualRoot = visualRoot;
        FeedDoor = feedDoor;
        CctvMarker = cctvMarker;
        StartTrigger = startTrigger;
        StopTrigger = stopTrigger;
        DoorTrigger = doorTrigger;
        RepairTrigger = repairTrigger;
        PlaceTrigger = placeTrigger;
        _burnLever = burnLever;
        _gaugeNeedle = gaugeNeedle;
        _fanRotor = fanRotor;
        _stackDamper = stackDamper;
        _ashDoor = ashDoor;
        _motion = motion;
        // Rest poses are read once here, so the transforms must be in their resting pose when the
        // rig is built; a null transform gets a zero or identity rest.
        _visualRootRestPosition = visualRoot != null ? visualRoot.localPosition : Vector3.zero;
        _visualRootRestRotation = RestRotation(visualRoot);
        _feedDoorRest = RestRotation(feedDoor);
        _burnLeverRest = RestRotation(burnLever);
        _gaugeNeedleRest = RestRotation(gaugeNeedle);
        _stackDamperRest = RestRotation(stackDamper);
        _ashDoorRest = RestRotation(ashDoor);
        _feedDoorTravelSeconds = motion.FeedDoorTravelSeconds;
        // The start button glows green and the stop button red; both use the pressed offset from
        // the motion profile.
        _startButton = new ButtonVisual(startButton, new Color(0.12f, 1.0f, 0.22f), motion.ButtonPressedLocalOffset);
        _stopButton = new ButtonVisual(stopButton, new Color(1.0f, 0.08f, 0.035f), motion.ButtonPressedLocalOffset);
        _effects = effects;
        _audio = audio;
        // With no screen renderer there is no display object, and UpdateScreen then does nothing.
        _screen = screenRenderer != null ? new WasteDisposalIncineratorScreenDisplay(screenRenderer) : null;
    }

    /// <summary>
    /// Adds a listener to each trigger that is present; a second call would add them again and
    /// raise each event twice per interaction.
    /// </summary>
    internal void WireInteraction()
    {
        StartTrigger?.onInteract.AddListener(OnStartInteract);
        StopTrigger?.onInteract.AddListener(OnStopInteract);
        DoorTrigger?.onInteract.AddListener(OnDoorInteract);
        RepairTrigger?.onInteract.AddListener(OnRepairInteract);
        PlaceTrigger?.onInteract.AddListener(OnPlaceInteract);
    }

    /// <summary>
    /// Sets every pose that depends only on state and starts the feed door moving toward doorOpen.
    /// The gauge reads loading progress while loading and cycle progress once the cycle has
    /// started.
    /// </summary>
    internal void ApplyState(
        WasteDisposalIncineratorController.IncineratorState state,
        bool doorOpen,
        int stagedValue,
        int requiredValue,
        float cycleDuration,
        float remainingSeconds,
        float repairHoldSeconds)
    {
        var loading = state == WasteDisposalIncineratorController.IncineratorState.Loading;
        var burning = state == WasteDisposalIncineratorController.IncineratorState.Burning;
        var paused = state == WasteDisposalIncineratorController.IncineratorState.Paused;
        var malfunctioned = state == WasteDisposalIncineratorController.IncineratorState.Malfunctioned;
        var complete = state == WasteDisposalIncineratorController.IncineratorState.Complete;
        // For example, 30 staged of 40 required gives 0.75; a required value of 0 gives 0 instead
        // of dividing by zero.
        var stagedProgress = requiredValue > 0 ? Mathf.Clamp01(stagedValue / (float)requiredValue) : 0;
        // For example, a 60 s cycle with 15 s left gives 1 − 0.25 = 0.75; durations at or under
        // 0.01 s read as 0.
        var cycleProgress = cycleDuration > 0.01f ? 1 - Mathf.Clamp01(remainingSeconds / cycleDuration) : 0;
        // Complete pins the gauge at 1; burning, paused and malfunctioned show cycle progress; any
        // other state shows staged progress.
        var progress = burning || paused || malfunctioned || complete ? complete ? 1 : cycleProgress : stagedProgress;

        SetFeedDoorTarget(doorOpen);
        // The lever sits at rest only while loading and is thrown in every other state.
        SetRelativeRotation(_burnLever, _burnLeverRest, Quaternion.Euler(loading ? Vector3.zero : _motion.BurnLeverActivatedEuler));
        SetRelativeRotation(_gaugeNeedle, _gaugeNeedleRest, Quaternion.Euler(Vector3.Lerp(_motion.GaugeColdEuler, _motion.GaugeHotEuler, progress)));
        // The damper opens only while burning, not while paused or malfunctioned.
        SetRelativeRotation(_stackDamper, _stackDamperRest, Quaternion.Euler(burning ? _motion.StackDamperOpenEuler : Vector3.zero));
        SetRelativeRotation(_ashDoor, _ashDoorRest, Quaternion.Euler(complete ? _motion.AshDoorCompleteEuler : Vector3.zero));
        _effects?.SetBurning(burning);
        _audio?.SetDoorOpen(doorOpen);
        _audio?.SetAshDoorOpen(complete);
        _audio?.SetState(state);
        // Lights and triggers are refreshed here as well, so a state change shows at once rather
        // than on the next Tick.
        UpdateControlLights(state, doorOpen, stagedValue, requiredValue);
        ConfigureTriggers(state, doorOpen, stagedValue, requiredValue, repairHoldSeconds);
    }

    /// <summary>
    /// Per-frame update. The feed door advances first, so the lights, trigger prompts and place
    /// trigger below all see this frame's door progress.
    /// </summary>
    internal void Tick(
        WasteDisposalIncineratorController.IncineratorState state,
        bool doorOpen,
        int stagedValue,
        int requiredValue,
        float targetPercent,
        float cycleDuration,
        float remainingSeconds,
        float repairHoldSeconds)
    {
        TickFeedDoor();
        var burning = state == WasteDisposalIncineratorController.IncineratorState.Burning;
        TickVibration(burning);

        if (burning && _fanRotor != null)
        {
            // Turns 420 degrees per second about local Z and accumulates, so the rotor keeps its
            // angle when burning stops.
            _fanRotor.Rotate(0, 0, 420 * Time.deltaTime, Space.Self);
        }

        _effects?.Tick();
        UpdateControlLights(state, doorOpen, stagedValue, requiredValue);
        _startButton.Tick();
        _stopButton.Tick();
        ConfigureTriggers(state, doorOpen, stagedValue, requiredValue, repairHoldSeconds);
        // Runs after ConfigureTriggers and, unlike it, every frame. Placing also depends on the
        // feed door finishing and on what the local player holds, and the trigger cache does not
        // track either.
        ConfigureLocalPlaceTrigger(state, doorOpen);
        UpdateScreen(state, doorOpen, stagedValue, requiredValue, targetPercent, cycleDuration, remainingSeconds);
    }

    /// <summary>
    /// Gives visual and audio feedback only; it raises no event.
    /// </summary>
    internal void PulseStartButton()
    {
        _startButton.Pulse();
        _audio?.PlayStartButton();
    }

    internal void PulseStopButton()
    {
        _stopButton.Pulse();
        _audio?.PlayStopButton();
    }

    internal void PlayItemPlaced(int index)
    {
        _audio?.PlayItemPlaced(index);
    }

    internal void PlayEmberBurst(int index, float intensity)
    {
        _audio?.PlayEmber(index);
        _effects?.Burst(intensity);
    }

    /// <summary>
    /// Puts the body back at its rest pose before releasing the screen, the effects and the
    /// buttons' copied materials.
    /// </summary>
    internal void Dispose()
    {
        ResetVibration();
        _screen?.Dispose();
        _effects?.Dispose();
        _startButton.Dispose();
        _stopButton.Dispose();
    }

    /// <summary>
    /// Sets interactable flags and prompts from state, and skips all writes when nothing it depends
    /// on has changed since the last call. The check includes whether the feed door has visually
    /// closed, so start unlocks on the frame the door finishes closing.
    /// </summary>
    private void ConfigureTriggers(
        WasteDisposalIncineratorController.IncineratorState state,
        bool doorOpen,
        int stagedValue,
        int requiredValue,
        float repairHoldSeconds)
    {
        var loading = state == WasteDisposalIncineratorController.IncineratorState.Loading;
        var burning = state == WasteDisposalIncineratorController.IncineratorState.Burning;
        var paused = state == WasteDisposalIncineratorController.IncineratorState.Paused;
        var malfunctioned = state == WasteDisposalIncineratorController.IncineratorState.Malfunctioned;
        // The door counts as closed only when its target is closed and its animation is within
        // 0.01 of shut, so start stays locked while the door swings.
        var feedDoorClosed = !_feedDoorTargetOpen && _feedDoorProgress <= 0.01f;
        // For example, loading with the door closed and settled and 40 of 40 staged makes start
        // available; 39 of 40, or a required value of 0, does not.
        var startAvailable = loading && !doorOpen && feedDoorClosed && requiredValue > 0 && stagedValue >= requiredValue;
        // Uses Equals rather than ==, so a NaN hold time still matches itself and does not force a
        // rewrite every frame.
        if (_tipsInitialized &&
            state == _tipState &&
            doorOpen == _tipDoorOpen &&
            feedDoorClosed == _tipDoorVisuallyClosed &&
            stagedValue == _tipStagedValue &&
            requiredValue == _tipRequiredValue &&
            repairHoldSeconds.Equals(_tipRepairHoldSeconds))
        {
            return;
        }
        _tipsInitialized = true;
        _tipState = state;
        _tipDoorOpen = doorOpen;
        _tipDoorVisuallyClosed = feedDoorClosed;
        _tipStagedValue = stagedValue;
        _tipRequiredValue = requiredValue;
        _tipRepairHoldSeconds = repairHoldSeconds;

        if (StartTrigger != null)
        {
            // The start trigger also serves as resume while paused.
            StartTrigger.interactable = startAvailable || paused;
            StartTrigger.hoverTip = paused ? "Resume incinerator" : "Start incinerator";
            // Disabled tips are checked in priority order: malfunction, not loading, door open,
            // door still closing, then shortfall. For example, loading with the door shut and 12
            // of 40 staged shows "[ Load more scrap ($12/$40) ]".
            StartTrigger.disabledHoverTip = malfunctioned
                ? "[ Repair incinerator first ]"
                : !loading
                    ? "[ Incinerator unavailable ]"
                    : doorOpen
                        ? "[ Close door before starting ]"
                        : !feedDoorClosed
                            ? "[ Feed door closing ]"
                            : stagedValue < requiredValue
                                ? $"[ Load more scrap (${stagedValue}/${requiredValue}) ]"
                                : "[ Incinerator unavailable ]";
        }

        if (StopTrigger != null)
        {
            StopTrigger.interactable = burning;
            StopTrigger.hoverTip = "Pause incinerator";
            StopTrigger.disabledHoverTip = malfunctioned
                ? "[ Repair incinerator first ]"
                : paused
                    ? "[ Incinerator paused ]"
                    : "[ Stop unavailable ]";
        }

        if (DoorTrigger != null)
        {
            DoorTrigger.interactable = loading;
            DoorTrigger.hoverTip = doorOpen ? "Close feed door" : "Open feed door";
            DoorTrigger.disabledHoverTip = "[ Feed door locked ]";
        }

        if (RepairTrigger != null)
        {
            // The repair trigger is shown only while malfunctioned, and its hold time never drops
            // below 0.5 s.
            RepairTrigger.gameObject.SetActive(malfunctioned);
            RepairTrigger.interactable = malfunctioned;
            RepairTrigger.holdInteraction = true;
            RepairTrigger.timeToHold = Mathf.Max(0.5f, repairHoldSeconds);
            RepairTrigger.timeToHoldSpeedMultiplier = 1f;
            InteractPrompt.Set(RepairTrigger, "Repair incinerator", true);
            RepairTrigger.holdTip = "Repairing incinerator";
            RepairTrigger.disabledHoverTip = "[ Incinerator operational ]";
        }

        // Only the locked cases are handled here; the open-door case is left to
        // ConfigureLocalPlaceTrigger, which runs each Tick.
        if (PlaceTrigger != null && (!loading || !doorOpen))
        {
            PlaceTrigger.interactable = false;
            PlaceTrigger.disabledHoverTip = loading ? "[ Open feed door to place scrap ]" : "[ Chamber locked ]";
        }
    }

    /// <summary>
    /// Uses the same start-availability rule as ConfigureTriggers, so the lit start button and the
    /// usable start trigger always agree; ButtonVisual ignores repeated values.
    /// </summary>
    private void UpdateControlLights(
        WasteDisposalIncineratorController.IncineratorState state,
        bool doorOpen,
        int stagedValue,
        int requiredValue)
    {
        var loading = state == WasteDisposalIncineratorController.IncineratorState.Loading;
        var paused = state == WasteDisposalIncineratorController.IncineratorState.Paused;
        var burning = state == WasteDisposalIncineratorController.IncineratorState.Burning;
        var feedDoorClosed = !_feedDoorTargetOpen && _feedDoorProgress <= 0.01f;
        var startAvailable = loading && !doorOpen && feedDoorClosed && requiredValue > 0 && stagedValue >= requiredValue;

        _startButton.SetLit(startAvailable || paused);
        _stopButton.SetLit(burning);
    }

    /// <summary>
    /// Placing needs the loading state, the door requested open and the animation at least 0.99
    /// open. Even then the trigger is usable only while the local player holds scrap that
    /// IsEligibleHeldScrap accepts.
    /// </summary>
    private void ConfigureLocalPlaceTrigger(WasteDisposalIncineratorController.IncineratorState state, bool doorOpen)
    {
        if (PlaceTrigger == null)
        {
            return;
        }

        if (state != WasteDisposalIncineratorController.IncineratorState.Loading ||
            !doorOpen ||
            !(_feedDoorTargetOpen && _feedDoorProgress >= 0.99f))
        {
            PlaceTrigger.interactable = false;
            // While loading, a door that is requested open but still swinging shows "Wait for feed
            // door"; a closed door asks the player to open it.
            PlaceTrigger.disabledHoverTip = state != WasteDisposalIncineratorController.IncineratorState.Loading
                ? "[ Chamber locked ]"
                : doorOpen
                    ? "[ Wait for feed door ]"
                    : "[ Open feed door to place scrap ]";
            return;
        }

        // If no local player is found, held is null and IsEligibleHeldScrap receives null.
        var player = GameNetworkManager.Instance?.localPlayerController;
        var held = player != null ? player.currentlyHeldObjectServer : null;
        var eligibleHeld = WasteDisposalIncineratorController.IsEligibleHeldScrap(held);
        PlaceTrigger.interactable = eligibleHeld;
        PlaceTrigger.hoverTip = "Place item";
        PlaceTrigger.disabledHoverTip = "[ Hold scrap to place ]";
    }

    /// <summary>
    /// Shakes the body around its rest pose while burning and restores it otherwise.
    /// </summary>
    private void TickVibration(bool burning)
    {
        if (_visualRoot == null)
        {
            return;
        }

        if (!burning)
        {
            ResetVibration();
            return;
        }

        // Sines at different rates and phases on each axis keep the shake from tracing one
        // straight line; Time.time × 35 gives about 5.6 cycles per second on X.
        var time = Time.time * 35.0f;
        var x = Mathf.Sin(time);
        var y = Mathf.Sin((time * 1.37f) + 1.1f);
        var z = Mathf.Cos((time * 0.83f) + 0.4f);
        // Position offsets peak at 0.018 on X, 0.0117 on Y and 0.0144 on Z.
        _visualRoot.localPosition = _visualRootRestPosition + new Vector3(x, y * 0.65f, z * 0.8f) * VibrationPositionAmplitude;
        // Rotation peaks at about 0.25° on X, 0.14° on Y and 0.55° on Z.
        _visualRoot.localRotation = _visualRootRestRotation * Quaternion.Euler(
            y * VibrationRotationAmplitude * 0.45f,
            x * VibrationRotationAmplitude * 0.25f,
            z * VibrationRotationAmplitude);
    }

    private void ResetVibration()
    {
        if (_visualRoot == null)
        {
            return;
        }

        _visualRoot.localPosition = _visualRootRestPosition;
        _visualRoot.localRotation = _visualRootRestRotation;
    }

    /// <summary>
    /// Only the first call moves the door directly, snapping progress to fully open or closed so a
    /// door that is already open does not animate from shut. Later calls only set the target that
    /// TickFeedDoor moves toward.
    /// </summary>
    private void SetFeedDoorTarget(bool open)
    {
        _feedDoorTargetOpen = open;
        if (_feedDoorInitialized)
        {
            return;
        }

        _feedDoorInitialized = true;
        _feedDoorProgress = open ? 1.0f : 0.0f;
        ApplyFeedDoorPose();
    }

    private void TickFeedDoor()
    {
        // The plain chamber has no door to swing, but its door still takes its travel time, so
        // placing and starting open up as they do on the model.
        if (!_feedDoorInitialized)
        {
            return;
        }

        // Progress steps by deltaTime divided by travel seconds, so a full swing takes the
        // profile's travel time; for example, a 0.5 s travel at 60 fps moves about 0.033 per
        // frame.
        var targetProgress = _feedDoorTargetOpen ? 1.0f : 0.0f;
        _feedDoorProgress = Mathf.MoveTowards(
            _feedDoorProgress,
            targetProgress,
            Time.deltaTime / _feedDoorTravelSeconds);
        ApplyFeedDoorPose();
    }

    private void ApplyFeedDoorPose()
    {
        // SmoothStep eases both ends of the swing; SlerpUnclamped then turns from the rest pose
        // toward FeedDoorOpenEuler by that eased amount.
        var progress = Mathf.SmoothStep(0.0f, 1.0f, _feedDoorProgress);
        var offset = Quaternion.SlerpUnclamped(
            Quaternion.identity,
            Quaternion.Euler(_motion.FeedDoorOpenEuler),
            progress);
        SetRelativeRotation(FeedDoor, _feedDoorRest, offset);
    }

    /// <summary>
    /// Redraws when the state, door, staged value or required value changes, or once the interval
    /// has passed, so the remaining time keeps counting down while those stay the same.
    /// Time.unscaledTime makes the interval ignore Time.timeScale.
    /// </summary>
    private void UpdateScreen(
        WasteDisposalIncineratorController.IncineratorState state,
        bool doorOpen,
        int stagedValue,
        int requiredValue,
        float targetPercent,
        float cycleDuration,
        float remainingSeconds)
    {
        if (_screen == null)
        {
            return;
        }

        if (_screenStateInitialized &&
            state == _screenState &&
            doorOpen == _screenDoorOpen &&
            stagedValue == _screenStagedValue &&
            requiredValue == _screenRequiredValue &&
            Time.unscaledTime < _nextScreenUpdateTime)
        {
            return;
        }

        _screenStateInitialized = true;
        _screenState = state;
        _screenDoorOpen = doorOpen;
        _screenStagedValue = stagedValue;
        _screenRequiredValue = requiredValue;
        _nextScreenUpdateTime = Time.unscaledTime + ScreenUpdateIntervalSeconds;

        string status;
        string detail;
        float progress;

        switch (state)
        {
            case WasteDisposalIncineratorController.IncineratorState.Burning:
                status = "BURNING";
                detail = $"LOCKED  |  {FormatTime(remainingSeconds)}";
                progress = cycleDuration > 0.01f ? 1 - Mathf.Clamp01(remainingSeconds / cycleDuration) : 0;
                break;
            case WasteDisposalIncineratorController.IncineratorState.Paused:
                status = "PAUSED";
                detail = $"LOCKED  |  {FormatTime(remainingSeconds)}  |  START TO RESUME";
                progress = cycleDuration > 0.01f ? 1 - Mathf.Clamp01(remainingSeconds / cycleDuration) : 0;
                break;
            case WasteDisposalIncineratorController.IncineratorState.Malfunctioned:
                status = "MALFUNCTION";
                detail = $"HOLD INTERACT TO REPAIR  |  {FormatTime(remainingSeconds)}";
                progress = cycleDuration > 0.01f ? 1 - Mathf.Clamp01(remainingSeconds / cycleDuration) : 0;
                break;
            case WasteDisposalIncineratorController.IncineratorState.Complete:
                status = "COMPLETE";
                detail = "CYCLE COMPLETE  |  DOOR LOCKED";
                progress = 1;
                break;
            default:
                // READY checks only the requested door state, unlike the start trigger, which also
                // waits for the feed door to finish closing.
                status = requiredValue > 0 && stagedValue >= requiredValue && !doorOpen
                    ? "READY"
                    : doorOpen
                        ? "LOAD SCRAP"
                        : "OPEN / LOAD MORE";
                detail = $"TARGET {targetPercent:0.#}%  |  DOOR {(doorOpen ? "OPEN" : "CLOSED")}  |  EST {FormatTime(cycleDuration)}";
                // This value is not clamped here; the clamp in the call below keeps overloading
                // from pushing it past 1.
                progress = requiredValue > 0 ? stagedValue / (float)requiredValue : 0;
                break;
        }

        // Negative staged or required values show as $0.
        _screen.Tick(
            status,
            $"${Mathf.Max(0, stagedValue)} / ${Mathf.Max(0, requiredValue)}",
            detail,
            Mathf.Clamp01(progress));
    }

    /// <summary>
    /// Rounds up and clamps at zero: 75.2 s becomes 76 and shows "01:16", and −3 s shows "00:00".
    /// Minutes do not wrap, so 3600 s shows "60:00".
    /// </summary>
    private static string FormatTime(float seconds)
    {
        var rounded = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return $"{rounded / 60:00}:{rounded % 60:00}";
    }

    /// <summary>
    /// The interacting player is ignored for start, stop, door and repair; only placing passes it
    /// on.
    /// </summary>
    private void OnStartInteract(PlayerControllerB player)
    {
        StartRequested?.Invoke();
    }

    private void OnStopInteract(PlayerControllerB player)
    {
        StopRequested?.Invoke();
    }

    private void OnDoorInteract(PlayerControllerB player)
    {
        DoorRequested?.Invoke();
    }

    private void OnRepairInteract(PlayerControllerB player)
    {
        RepairRequested?.Invoke();
    }

    private void OnPlaceInteract(PlayerControllerB player)
    {
        PlaceRequested?.Invoke(player);
    }

    private static Quaternion RestRotation(Transform? value)
    {
        return value != null ? value.localRotation : Quaternion.identity;
    }

    /// <summary>
    /// Writes rest × offset, so an identity offset restores the captured rest rotation.
    /// </summary>
    private static void SetRelativeRotation(Transform? target, Quaternion rest, Quaternion offset)
    {
        if (target != null)
        {
            target.localRotation = rest * offset;
        }
    }

    /// <summary>
    /// Drives one button's press travel and glow. It works on its own copy of the renderer's first
    /// material, so the glow does not change other objects that share the original material.
    /// </summary>
    private sealed class ButtonVisual
    {
        private readonly Transform? _transform;
        private readonly Vector3 _restPosition;
        private readonly Vector3 _pressedOffset;
        private readonly Color _color;
        private readonly Material? _material;
        /// <summary>
        /// These are property names from different shader conventions; only those the copied
        /// material has get written.
        /// </summary>
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissiveColorLdrId = Shader.PropertyToID("_EmissiveColorLDR");
        private static readonly int EmissiveIntensityId = Shader.PropertyToID("_EmissiveIntensity");
        private readonly bool _hasEmissiveColor;
        private readonly bool _hasEmissionColor;
        private readonly bool _hasEmissiveColorLdr;
        private readonly bool _hasEmissiveIntensity;
        private float _pressedUntil;
        private bool _lit;

        internal ButtonVisual(Transform? transform, Color color, Vector3 pressedOffset)
        {
            _transform = transform;
            _restPosition = transform != null ? transform.localPosition : Vector3.zero;
            _pressedOffset = pressedOffset;
            _color = color;

            // Uses a renderer on the button itself or, failing that, the first one found among its
            // children, including inactive ones.
            var renderer = transform != null
                ? transform.GetComponent<Renderer>() ?? transform.GetComponentInChildren<Renderer>(true)
                : null;
            if (renderer == null)
            {
                return;
            }

            Material[] originalMaterials;
            // If the renderer's materials cannot be read, the button still moves but never glows.
            try
            {
                originalMaterials = renderer.sharedMaterials;
            }
            catch
            {
                return;
            }

            if (originalMaterials.Length == 0 || originalMaterials[0] == null)
            {
                return;
            }

            // Only slot 0 is replaced; the other slots keep their original shared materials.
            _material = new Material(originalMaterials[0]) { name = originalMaterials[0].name + "_LGURuntime" };
            var replacement = new Material[originalMaterials.Length];
            System.Array.Copy(originalMaterials, replacement, originalMaterials.Length);
            replacement[0] = _material;
            // A failed assignment is ignored; the copy is still kept and destroyed on Dispose.
            try
            {
                renderer.materials = replacement;
            }
            catch
            {
            }

            // The copy starts dim, because _lit is false when ApplyEmission first runs.
            _material.EnableKeyword("_EMISSION");
            _hasEmissiveColor = _material.HasProperty(EmissiveColorId);
            _hasEmissionColor = _material.HasProperty(EmissionColorId);
            _hasEmissiveColorLdr = _material.HasProperty(EmissiveColorLdrId);
            _hasEmissiveIntensity = _material.HasProperty(EmissiveIntensityId);
            ApplyEmission();
        }

        internal void SetLit(bool lit)
        {
            if (_lit == lit)
            {
                return;
            }

            _lit = lit;
            ApplyEmission();
        }

        internal void Pulse()
        {
            // Holds the pressed offset for 0.13 s; Tick eases toward it and then back.
            _pressedUntil = Time.time + 0.13f;
        }

        internal void Tick()
        {
            if (_transform == null)
            {
                return;
            }

            var target = _restPosition + (Time.time < _pressedUntil ? _pressedOffset : Vector3.zero);
            // Moves a fraction of deltaTime × 28 (clamped to 1) of the remaining distance each
            // frame, about 47% at 60 fps.
            _transform.localPosition = Vector3.Lerp(
                _transform.localPosition,
                target,
                Mathf.Clamp01(Time.deltaTime * 28));
        }

        internal void Dispose()
        {
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }

        private void ApplyEmission()
        {
            if (_material == null)
            {
                return;
            }

            // For example, the start button's green (0.12, 1, 0.22) becomes (0.336, 2.8, 0.616)
            // when lit and (0.0216, 0.18, 0.0396) when dim; the LDR colour always gets the base
            // colour.
            var multiplier = _lit ? 2.8f : 0.18f;
            var emission = _color * multiplier;
            if (_hasEmissiveColor)
            {
                _material.SetColor(EmissiveColorId, emission);
            }
            if (_hasEmissionColor)
            {
                _material.SetColor(EmissionColorId, emission);
            }
            if (_hasEmissiveColorLdr)
            {
                _material.SetColor(EmissiveColorLdrId, _color);
            }
            if (_hasEmissiveIntensity)
            {
                _material.SetFloat(EmissiveIntensityId, multiplier);
            }
        }
    }
}
