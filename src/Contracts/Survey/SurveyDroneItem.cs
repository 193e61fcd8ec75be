/*
 * Runs a carriable survey beacon: while carried it points a screen arrow and beeps toward a survey
 * site or the facility entrance, and once it comes to rest on a site it claims that site, locks in
 * place and plays a staged deploy animation. Each frame, Update reads the grab state, settles the
 * inside-facility flag for a late-joining client, decides whether to place the beacon and advances
 * the deploy phases. It then asks SurveyGuidanceRule which guide to show and passes the result to
 * UpdateSignal and UpdateScanNode. Site ownership is shared by all instances through the static
 * Claims map, and the static Live list lets RemoveAll despawn beacons at round end. Named child
 * pivots are bound lazily by EnsureVisuals; the deploy and signal animation run only once that
 * binding succeeds.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Assets;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.Contracts.Survey;

/// <summary>
/// Reads its GrabbableObject from the same GameObject; most paths null-check it, so a beacon
/// without one only loses grab-related behavior.
/// </summary>
internal class SurveyDroneItem : MonoBehaviour
{
    /// <summary>
    /// Index of the claimed survey site, or -1 while unplaced. It is the key into Claims and is
    /// reset by ReleaseForBlacksiteCarry.
    /// </summary>
    private int _targetIndex = -1;
    /// <summary>
    /// True until the first hold or let-go. While it is set, the first settled rest counts as a
    /// spawn or join placement: it snaps without animation and no holder is credited.
    /// </summary>
    private bool _spawnRestPending = true;
    /// <summary>
    /// Set in Awake only for a client joining a live round. It is cleared once survey targets are
    /// ready and isInFactory has been computed.
    /// </summary>
    private bool _joinedInsidePending;
    /// <summary>
    /// Marks that hasHitGround was forced true on a joined copy. NoteLetGo clears it on the first
    /// let-go and re-arms the landing.
    /// </summary>
    private bool _joinedLandingMuted;
    /// <summary>
    /// ulong.MaxValue means no holder has been seen yet. This id is passed to MarkSurveyDronePlaced
    /// when a player placement is credited.
    /// </summary>
    private ulong _lastHolderClientId = ulong.MaxValue;
    private readonly SurveyBeaconCarryPose _carryPose = new();
    /// <summary>
    /// Set when a beep changed the body audio pitch, so the pitch can be put back to 1 on let-go or
    /// once the local player stops holding.
    /// </summary>
    private bool _beepPitchBent;
    /// <summary>
    /// Once true, it stays true until ReleaseForBlacksiteCarry; SetPlacedLocal does nothing on a
    /// second call.
    /// </summary>
    private bool _placed;
    /// <summary>
    /// Time.time before which no new guidance beep may play; UpdateSignal sets it from the cadence.
    /// </summary>
    private float _nextBeepTime;
    private GrabbableObject _grabbable;
    private AudioSource _audio;
    private AudioSource _screenAudio;
    private Light _signalLight;
    private ScanNodeProperties _scanNode;

    /// <summary>
    /// Procedurally built clips, created on first use and shared by every instance.
    /// </summary>
    private static AudioClip _beepClip;
    private static AudioClip _confirmClip;

    // Bundled deploy cues, loaded once and shared by every beacon.
    private const string LiftClipAddress = "contracts/survey/survey_deploy_lift.wav";
    private const string ClicksClipAddress = "contracts/survey/survey_deploy_clicks.wav";
    private static AudioClip _liftClip;
    private static AudioClip _clicksClip;
    /// <summary>
    /// Set before the loads run, so a failed load is not retried by later beacons.
    /// </summary>
    private static bool _deployClipsLoaded;
    // The lift cue starts this long before the upright rotation ends, so its hit
    // lands on the rotation's endpoint.
    private const float LiftHitSeconds = 0.173f;
    // Screen flashes per click: lit for 25 ms, then a linear decay over 60 ms.
    private const float ClickPulseHoldSeconds = 0.025f;
    private const float ClickPulseDecaySeconds = 0.060f;
    /// <summary>
    /// Volume scales for PlayOneShot on the lift and clicks cues.
    /// </summary>
    private const float LiftVolume = 0.32f;
    private const float ClicksVolume = 0.25f;
    /// <summary>
    /// While placed, the ring intensity is StandbyBreathSeconds plus RingPulseBoost times the click
    /// pulse level, so it goes from 2.2 at rest to 5.5 at a full pulse. The screen adds PlacedGreen
    /// times 1.4 times the pulse over its resting emission.
    /// </summary>
    private const float RingPulseBoost = 3.3f;
    private const float ScreenPulseBoost = 1.4f;

    // Deploy timing: the body uprights first, the legs unfold, the masts extend last.
    private const float UprightSeconds = 0.4f;
    /// <summary>
    /// Leg and mast phase durations in seconds; with the upright phase the full deploy takes 0.4 +
    /// 0.9 + 1.6 = 2.9 s.
    /// </summary>
    private const float LegSeconds = 0.9f;
    private const float MastSeconds = 1.6f;
    /// <summary>
    /// Legs rotate about their local X axis by this angle times the phase progress, with a sign
    /// chosen per leg.
    /// </summary>
    private const float LegDeployDegrees = 126f;
    private const float LegLiftMeters = 0.152f;
    /// <summary>
    /// Strokes used only by the two-stage mast layout (Mast_1 and Mast_2); the four-stage layout
    /// uses 0.24 m per stage instead.
    /// </summary>
    private const float Mast1DeployMeters = 0.41f;
    private const float Mast2DeployMeters = 0.4f;
    // The deployed tip light blinks once per period, lit for the first part of it.
    private const float TipBlinkPeriodSeconds = 2.0f;
    /// <summary>
    /// Example: Mathf.Repeat(Time.time, 2.0) &lt; 0.35 keeps the tip lit for 0.35 s at the start of
    /// every 2 s period.
    /// </summary>
    private const float TipBlinkOnSeconds = 0.35f;
    /// <summary>
    /// Also the period of the ring's sine breath when no arrow is shown.
    /// </summary>
    private const float StandbyBreathSeconds = 2.2f;

    // The in-facility guide: the arrow points at the exterior entrance, labeled in the
    // beacon's scan card.
    private const float EntranceGuideRadius = 3.0f;
    private const string EntranceGuideLabel = "Main entrance";

    // Animation phases: 0 idle, 1 upright, 2 legs, 3 masts, 4 deployed.
    private int _deployPhase;
    /// <summary>
    /// Time.time at which the current phase began; it is reset at each phase change, so elapsed
    /// time is counted per phase.
    /// </summary>
    private float _deployStart;
    // Guards the single play of the lift cue during the upright phase.
    private bool _liftCuePlayed;
    /// <summary>
    /// Captured by ComputeSettleTargets at placement. The upright phase slerps from the start
    /// rotation to the settle rotation while holding the start position; the leg phase then lerps
    /// the position to the settle position.
    /// </summary>
    private Quaternion _settleFromRotation;
    private Vector3 _settleFromPosition;
    private Quaternion _settleToRotation;
    private Vector3 _settleToPosition;
    // Scan-node patches track what was last written, so the node is only written on a change.
    private bool _scanNodeWritten;
    /// <summary>
    /// Placed state and label of the last scan-node write, compared by UpdateScanNode.
    /// </summary>
    private bool _scanNodePlaced;
    private string _scanNodeLabel;

    private void Awake()
    {
        // Registers with the static Live list so RemoveAll can find this beacon; OnDestroy removes
        // it again.
        Live.Add(this);
        _grabbable = GetComponent<GrabbableObject>();

        // A client that joins into a live round gets its inside-facility state
        // resolved later, once the survey targets are ready.
        NetworkManager network = NetworkManager.Singleton;
        // True only when networking runs, this is not the server, and the client is not yet
        // connected, which is when a client creates the object while it is still joining.
        if (_grabbable != null && network != null && network.IsListening && !network.IsServer && !network.IsConnectedClient)
        {
            _joinedInsidePending = true;
            _joinedLandingMuted = true;
            // Marks the item as already landed on this client; NoteLetGo undoes this on the first
            // let-go.
            _grabbable.hasHitGround = true;
        }
    }

    private void Start()
    {
        // May be null; UpdateScanNode then does nothing.
        _scanNode = GetComponentInChildren<ScanNodeProperties>();
        LoadDeployClips();
        SurveyBeaconItemRegistry.EnsureDropSound();
        EnsureVisuals();
        // First write with no label, which gives the "Company survey equipment" subtitle while the
        // beacon is unplaced.
        UpdateScanNode();

        // A client copy spawned inside the ship skips the landing.
        StartOfRound round = StartOfRound.Instance;
        // Only on a non-server client, and only when the spawn position lies inside the ship's
        // bounds box.
        if (_grabbable != null && !NetworkRole.IsServerOrNotListening() &&
            round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(transform.position))
        {
            _grabbable.hasHitGround = true;
        }
    }

    private void Update()
    {
        if (_grabbable != null && _grabbable.isHeld && _grabbable.playerHeldBy != null)
        {
            // Recorded every held frame; the id persists after let-go so the later placement can
            // credit the player who carried it.
            _lastHolderClientId = _grabbable.playerHeldBy.actualClientId;
            // The delivery loop's pickup-presence witness.
            MoonContractState.NoteSurveyBeaconGrabbed();
        }

        // Held, held by an enemy and parented to another object all count as carried.
        bool heldByAnyone = _grabbable != null && (_grabbable.isHeld || _grabbable.isHeldByEnemy || _grabbable.parentObject != null);
        // Settled means not carried and either at the floor target or without a physics body to
        // wait for.
        bool settled = _grabbable != null && !heldByAnyone &&
                       (_grabbable.reachedFloorTarget || _grabbable.propBody == null);

        // Joined mid-round: this client never learned whether the beacon sat inside the facility.
        if (_joinedInsidePending && MoonContractState.SurveyTargetsReady)
        {
            _joinedInsidePending = false;
            Transform parent = _grabbable.parentObject;
            // Three flags are passed: whether the beacon is parented, whether that parent is
            // inside the facility, and whether an unparented beacon is itself inside.
            _grabbable.isInFactory = SurveyGuidanceRule.JoinedCopyInFactory(
                parent != null,
                parent != null && MoonContractState.IsInsideFacilityAt(parent.position),
                parent == null && MoonContractState.IsInsideFacilityAt(transform.position));
        }

        // Any hold cancels spawn-pending, so the next rest becomes an animated player placement.
        // While pending, placement waits for both a settled rest and ready targets.
        if (heldByAnyone)
        {
            _spawnRestPending = false;
        }
        else if (_spawnRestPending)
        {
            if (settled && MoonContractState.SurveyTargetsReady)
            {
                _spawnRestPending = false;
                // The joined path snaps to the deployed pose and only marks the site, without
                // crediting a holder.
                PlaceInRestingSite(true);
            }
        }
        else if (!_placed && settled)
        {
            PlaceInRestingSite(false);
        }

        if (_placed)
        {
            // UpdateDeploySequence returns by itself once phase 4 is reached, so calling it every
            // placed frame is cheap.
            UpdateDeploySequence();
        }

        // The guidance choice lives in SurveyGuidanceRule.
        bool inFacility = _grabbable != null && _grabbable.isInFactory;
        bool hasEntrance = MoonContractState.TryGetSurveyExteriorEntrance(out Vector3 entrance);
        bool hasNearest = MoonContractState.TryGetNearestOpenSurveyTarget(transform.position, out int nearest);
        // The entrance and nearest-target queries run every frame before the choice, whatever
        // guide is picked.
        SurveyGuide guide = SurveyGuidanceRule.Choose(_placed, inFacility, hasEntrance, hasNearest);
        if (guide == SurveyGuide.Entrance)
        {
            // The entrance's own height is used as the floor height, so the floor color and beep
            // pitch compare against it.
            UpdateSignal(guide, entrance, EntranceGuideRadius, entrance.y);
            UpdateScanNode(EntranceGuideLabel);
        }
        else
        {
            if (guide == SurveyGuide.Site &&
                MoonContractState.TryGetSurveyTarget(_placed ? _targetIndex : nearest,
                    out Vector3 target, out float targetRadius, out float targetFloor, out string targetLabel, out _))
            {
                UpdateSignal(guide, target, targetRadius, targetFloor);
                UpdateScanNode(targetLabel);
            }
            else
            {
                // A None guide with the beacon's own position and zero radius: no new beep can
                // start, and the scan node loses its target label.
                UpdateSignal(SurveyGuide.None, transform.position, 0f, transform.position.y);
                UpdateScanNode();
            }
        }
    }

    // The assigned site wins; otherwise any companion site not claimed by another beacon.
    private void PlaceInRestingSite(bool joined)
    {
        // The false flag searches assigned sites. A hit is marked placed, then claimed even when
        // another beacon holds the same index in Claims, since ClaimAndPlace overwrites the entry.
        if (MoonContractState.TryFindSurveyTargetAt(transform.position, false, out int assigned))
        {
            if (joined)
            {
                // A joined or spawn rest only marks the site; a player placement credits the last
                // holder id instead.
                MoonContractState.TryMarkSurveyTargetPlaced(assigned);
            }
            else
            {
                MoonContractState.MarkSurveyDronePlaced(assigned, _lastHolderClientId);
            }
            // Animates only for a player placement; a joined rest snaps.
            ClaimAndPlace(assigned, !joined);
            return;
        }

        // A companion site is claimed locally only if no other live beacon holds it in Claims, and
        // no site-state marking call is made.
        if (MoonContractState.TryFindSurveyTargetAt(transform.position, true, out int companion) &&
            !IsClaimedByOther(companion))
        {
            ClaimAndPlace(companion, !joined);
        }
    }

    /// <summary>
    /// Runs after the game's own held-item positioning and overrides it with the carry pose, but
    /// only once pivots are bound and this component is active.
    /// </summary>
    internal void ApplyHeldPoseAfterVanilla(GrabbableObject item)
    {
        if (_authored && isActiveAndEnabled)
        {
            _carryPose.Apply(item);
        }
    }

    internal static void NoteLetGo(GrabbableObject item)
    {
        // Ignores null items, items still held, and items without this component.
        if (item == null || item.isHeld || !item.TryGetComponent(out SurveyDroneItem drone))
        {
            return;
        }

        // Any let-go ends spawn-pending, so the next settle is treated as a normal animated
        // placement.
        drone._spawnRestPending = false;
        // A joined client's muted landing is re-armed on the first let-go.
        if (drone._joinedLandingMuted)
        {
            drone._joinedLandingMuted = false;
            // Clearing hasHitGround re-enables the item's landing handling for this drop.
            item.hasHitGround = false;
        }
        if (drone._beepPitchBent)
        {
            if (drone._audio != null)
            {
                drone._audio.pitch = 1f;
            }
            drone._beepPitchBent = false;
        }
    }

    // Forwarded from the grab patch: a remote grab of a parented beacon gets its
    // isInFactory taken from where its parent is.
    internal static void NoteGrabbedBy(PlayerControllerB grabber)
    {
        // The rule decides from the network role, whether the grabber is locally owned, and
        // whether targets are ready.
        if (!SurveyGuidanceRule.RemoteGrabTakesWhereItIs(
                NetworkRole.IsServerOrNotListening(),
                grabber.IsOwner,
                MoonContractState.SurveyTargetsReady))
        {
            return;
        }
        // Only parented beacons are updated, and their isInFactory is taken from the parent's
        // position.
        GrabbableObject item = grabber.currentlyHeldObjectServer;
        if (item == null || item.parentObject == null || !item.TryGetComponent(out SurveyDroneItem _))
        {
            return;
        }
        item.isInFactory = MoonContractState.IsInsideFacilityAt(item.parentObject.position);
    }

    private bool IsClaimedByOther(int siteIndex)
    {
        // A destroyed claimant compares equal to null in Unity, so its stale entry counts as
        // unclaimed.
        return Claims.TryGetValue(siteIndex, out SurveyDroneItem claimant) && claimant != null && claimant != this;
    }

    private void ClaimAndPlace(int siteIndex, bool animate)
    {
        // Index and claim are written before SetPlacedLocal; if the beacon is already placed, they
        // are still overwritten while the placement call returns early.
        _targetIndex = siteIndex;
        Claims[siteIndex] = this;
        SetPlacedLocal(animate);
    }

    /// <summary>
    /// Idempotent: called from Start and from every UpdateSignal, so a failed pivot bind is retried
    /// each frame.
    /// </summary>
    private void EnsureVisuals()
    {
        if (_audio == null)
        {
            _audio = gameObject.GetComponent<AudioSource>();
            if (_audio == null)
            {
                _audio = gameObject.AddComponent<AudioSource>();
            }
            // Fully 3D sound heard up to 14 m; it reuses an existing AudioSource when one is
            // present.
            _audio.spatialBlend = 1f;
            _audio.volume = 0.35f;
            _audio.maxDistance = 14f;
            _audio.playOnAwake = false;
        }

        if (_signalLight == null)
        {
            // Point light 0.18 m above the root; TryBindAuthoredPivots moves it onto the tip when
            // the tip exists.
            GameObject lightHost = new("SurveySignalLight");
            lightHost.transform.SetParent(transform, false);
            lightHost.transform.localPosition = new Vector3(0f, 0.18f, 0f);
            _signalLight = lightHost.AddComponent<Light>();
            _signalLight.type = LightType.Point;
            _signalLight.range = 1.35f;
            _signalLight.intensity = 1.1f;
        }

        // _authored becomes true only when binding succeeds, which requires Screen_Arrow.
        if (!_authored && TryBindAuthoredPivots())
        {
            _authored = true;
        }
    }

    // The authored-part pivots ride along as named bones under the item root.
    private bool TryBindAuthoredPivots()
    {
        // The arrow is required: without it the method returns before binding anything else, and
        // the whole bind is tried again later.
        _arrow = SurveyBeaconItemRegistry.FindChildByName(transform, "Screen_Arrow");
        if (_arrow == null)
        {
            return false;
        }

        Transform screenSurface = SurveyBeaconItemRegistry.FindChildByName(transform, "Screen_Surface");
        // Created once under the screen surface. When the body source exists, its spatial and
        // mixer settings are copied so the clicks attenuate like the body sounds.
        if (screenSurface != null && _screenAudio == null)
        {
            GameObject screenAudio = new("SurveyScreenAudio");
            screenAudio.transform.SetParent(screenSurface, false);
            screenAudio.transform.localPosition = Vector3.zero;
            _screenAudio = screenAudio.AddComponent<AudioSource>();
            if (_audio != null)
            {
                _screenAudio.spatialBlend = _audio.spatialBlend;
                _screenAudio.volume = _audio.volume;
                _screenAudio.minDistance = _audio.minDistance;
                _screenAudio.maxDistance = _audio.maxDistance;
                _screenAudio.rolloffMode = _audio.rolloffMode;
                // The custom rolloff curve is copied only when that mode is in use.
                if (_audio.rolloffMode == AudioRolloffMode.Custom)
                {
                    _screenAudio.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                        _audio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
                _screenAudio.dopplerLevel = _audio.dopplerLevel;
                _screenAudio.spread = _audio.spread;
                _screenAudio.priority = _audio.priority;
                _screenAudio.outputAudioMixerGroup = _audio.outputAudioMixerGroup;
            }
            _screenAudio.playOnAwake = false;
            _screenAudio.loop = false;
            _screenAudio.pitch = 1f;
        }
        _ring = SurveyBeaconItemRegistry.FindChildByName(transform, "Screen_Ring");
        _deployedScreen = SurveyBeaconItemRegistry.FindChildByName(transform, "Screen_Deployed");
        if (_deployedScreen != null)
        {
            // Hidden at bind; UpdateAuthoredSignal shows it only once the deploy reaches phase 4.
            _deployedScreen.gameObject.SetActive(false);
        }
        _masts = new Transform[4];
        _mastRestLocal = new Vector3[4];
        _mastAxisLocal = new Vector3[4];
        for (int mi = 0; mi < _masts.Length; mi++)
        {
            _masts[mi] = SurveyBeaconItemRegistry.FindChildByName(transform, "Mast_" + (mi + 1));
        }

        // All four masts present gives 0.24 m per stage (0.96 m in total). Otherwise Mast_1 moves
        // 0.41 m, Mast_2 moves 0.4 m, and the other entries stay at zero.
        bool fourStageMast = _masts[0] != null && _masts[1] != null && _masts[2] != null && _masts[3] != null;
        _mastStrokes = fourStageMast
            ? new[] { 0.24f, 0.24f, 0.24f, 0.24f }
            : new[] { Mast1DeployMeters, Mast2DeployMeters, 0f, 0f };

        _tip = SurveyBeaconItemRegistry.FindChildByName(transform, "Tip_Light");

        Transform leg1 = SurveyBeaconItemRegistry.FindChildByName(transform, "Leg_1");
        Transform leg2 = SurveyBeaconItemRegistry.FindChildByName(transform, "Leg_2");
        Transform leg3 = SurveyBeaconItemRegistry.FindChildByName(transform, "Leg_3");
        // The arrays are sized to the legs actually found, so they hold no null entries. Example:
        // with Leg_1 and Leg_3 only, the length is 2 and the signs are -1 and +1.
        int legCount = (leg1 != null ? 1 : 0) + (leg2 != null ? 1 : 0) + (leg3 != null ? 1 : 0);
        _legs = new Transform[legCount];
        _legSigns = new float[legCount];
        _legRestLocal = new Quaternion[legCount];
        int li = 0;
        foreach (Transform leg in new[] { leg1, leg2, leg3 })
        {
            if (leg == null)
            {
                continue;
            }
            _legs[li] = leg;
            // Leg_3 swings with the positive sign; every other leg swings with the negative sign.
            _legSigns[li] = leg == leg3 ? 1f : -1f;
            _legRestLocal[li] = leg.localRotation;
            li++;
        }

        _arrowRestLocal = _arrow.localRotation;
        for (int mi = 0; mi < _masts.Length; mi++)
        {
            Transform mast = _masts[mi];
            if (mast == null)
            {
                continue;
            }
            _mastRestLocal[mi] = mast.localPosition;
            // Each mast slides along the body's up direction as it was at bind time, expressed in
            // the mast parent's local space; a mast with no parent uses local up.
            _mastAxisLocal[mi] = mast.parent != null
                ? mast.parent.InverseTransformDirection(transform.up).normalized
                : Vector3.up;
        }

        // Arrow and ring base colors are tinted only on a body without the deployed screen.
        _arrowEmissive = SurveyDroneItem.EmissiveSlot.From(_arrow.GetComponent<Renderer>(), tintBase: _deployedScreen == null);
        _ringEmissive = SurveyDroneItem.EmissiveSlot.From(_ring != null ? _ring.GetComponent<Renderer>() : null, tintBase: _deployedScreen == null);
        _screenEmissive = SurveyDroneItem.EmissiveSlot.From(screenSurface != null ? screenSurface.GetComponent<Renderer>() : null, tintBase: false);
        _tipEmissive = SurveyDroneItem.EmissiveSlot.From(_tip != null ? _tip.GetComponent<Renderer>() : null, tintBase: true);
        // The tip starts dark and lights only during the deployed blink.
        _tipEmissive.Apply(Color.black, 0f);
        _deployedEmissive = SurveyDroneItem.EmissiveSlot.From(_deployedScreen != null ? _deployedScreen.GetComponent<Renderer>() : null, tintBase: false);
        // Written once here; the deployed screen keeps this tint afterwards.
        _deployedEmissive.Apply(PlacedGreen, 1.15f);

        if (_tip != null && _signalLight != null)
        {
            // The light follows the tip from now on, so the blink light sits at the mast top.
            _signalLight.transform.SetParent(_tip, false);
            _signalLight.transform.localPosition = Vector3.zero;
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Survey] {name}: bound authored pivots (legs={legCount}, fourStageMast={fourStageMast}, " +
            $"deployedScreen={_deployedScreen != null}, tip={_tip != null}).");
        return true;
    }

    /// <summary>
    /// Computes a distance color and a floor color for the authored parts. It beeps only when the
    /// local player holds an unplaced beacon with a guide and the cadence has elapsed.
    /// </summary>
    private void UpdateSignal(SurveyGuide guide, Vector3 target, float radius, float floorY)
    {
        EnsureVisuals();

        // The arrow direction is measured from a point 0.35 m above the root.
        Vector3 eye = transform.position + Vector3.up * 0.35f;
        Vector3 toTarget = target - eye;
        float horizontalDistance = Vector2.Distance(
            new Vector2(transform.position.x, transform.position.z),
            new Vector2(target.x, target.z));
        float floorDelta = floorY - transform.position.y;
        // Targets within 7 m vertically count as the same floor.
        bool sameFloor = Mathf.Abs(floorDelta) <= 7f;
        bool held = IsHeldByLocalPlayer();
        // carried covers any holder; held means the local player holds it and it is not pocketed.
        bool carried = _grabbable != null && _grabbable.isHeld;
        // Color is distance (far red, near green); the floor relation gets its own color.
        float proximity = Mathf.Clamp01(1f - (horizontalDistance / 55f));
        // Example: 22 m away with a 3 m radius gives proximity 0.6. That is above 0.55, so the
        // color is lerped from mid to near by 0.05/0.45 ≈ 0.11. At 55 m or more the color is
        // DistanceFar.
        Color distanceColor = horizontalDistance <= radius
            ? DistanceNear
            : proximity > 0.55f
                ? Color.Lerp(DistanceMid, DistanceNear, (proximity - 0.55f) / 0.45f)
                : Color.Lerp(DistanceFar, DistanceMid, proximity / 0.55f);
        Color floorColor = !sameFloor ? (floorDelta > 0f ? FloorAbove : FloorBelow) : FloorSame;

        if (_authored)
        {
            UpdateAuthoredSignal(toTarget, SurveyGuidanceRule.ShowArrow(guide, carried, horizontalDistance, radius), distanceColor, floorColor);
        }

        if (guide != SurveyGuide.None && held && !_placed && Time.time >= _nextBeepTime)
        {
            // Example: proximity 0.6 outside the radius gives Lerp(1.15, 0.16, 0.6) ≈ 0.556 s
            // between beeps. Inside the radius the input gains 0.3, clamped to 1, for 0.16 s.
            float cadence = Mathf.Lerp(1.15f, 0.16f, Mathf.Clamp01(proximity + (horizontalDistance <= radius ? 0.3f : 0f)));
            // Same floor: pitch rises with proximity; another floor: high above, low below.
            _audio.pitch = sameFloor ? Mathf.Lerp(0.85f, 1.25f, proximity)
                : floorDelta > 0f ? 1.35f : 0.72f;
            // Beeps for targets on another floor are quieter.
            _audio.PlayOneShot(GetBeepClip(), sameFloor ? 0.42f : 0.28f);
            _nextBeepTime = Time.time + cadence;
            _beepPitchBent = true;
        }
        else if (_beepPitchBent && !held)
        {
            _audio.pitch = 1f;
            _beepPitchBent = false;
        }
    }

    // Authored-part signal: the arrow rotates onto the planar bearing from the drone's
    // own facing, its lamp takes the distance color, and the screen ring carries the
    // floor relation; without an arrow the ring breathes.
    private void UpdateAuthoredSignal(Vector3 toTarget, bool showArrow, Color distanceColor, Color floorColor)
    {
        // The deployed readout shows only once the deploy sequence has finished.
        bool deployedReadout = _placed && _deployPhase >= 4;
        if (_deployedScreen != null && _deployedScreen.gameObject.activeSelf != deployedReadout)
        {
            _deployedScreen.gameObject.SetActive(deployedReadout);
        }

        // The placed branch hides the arrow, pulses ring and screen with the clicks, blinks the
        // tip, and returns before any arrow logic.
        if (_placed)
        {
            if (_arrow.gameObject.activeSelf)
            {
                _arrow.gameObject.SetActive(false);
            }
            float pulse = ClickPulseLevel();
            _ringEmissive.Apply(PlacedGreen, StandbyBreathSeconds + RingPulseBoost * pulse);
            _screenEmissive.ApplyOverRest(PlacedGreen * (ScreenPulseBoost * pulse));
            // The tip blinks only when fully deployed. Material and light writes happen only when
            // the lit state flips.
            bool tipLit = _deployPhase >= 4 &&
                          Mathf.Repeat(Time.time, TipBlinkPeriodSeconds) < TipBlinkOnSeconds;
            if (tipLit != _tipLit)
            {
                _tipLit = tipLit;
                _tipEmissive.Apply(tipLit ? PlacedGreen : Color.black, tipLit ? 4f : 0f);
                if (_signalLight != null)
                {
                    _signalLight.color = PlacedGreen;
                    _signalLight.intensity = tipLit ? 2.2f : 0f;
                    _signalLight.range = 4f;
                }
            }
            return;
        }

        if (_arrow.gameObject.activeSelf != showArrow)
        {
            _arrow.gameObject.SetActive(showArrow);
        }
        if (showArrow)
        {
            // Planar target bearing in the drone's own frame.
            Vector3 flatTarget = new(toTarget.x, 0f, toTarget.z);
            // A target within 0.1 m horizontally leaves the arrow at its previous rotation.
            if (flatTarget.sqrMagnitude > 0.01f)
            {
                // The screen's up is the flattened reverse of the body's forward. When the forward
                // is nearly vertical, the flattened body up is used instead.
                Vector3 screenUp = -Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                if (screenUp.sqrMagnitude < 0.001f)
                {
                    screenUp = Vector3.ProjectOnPlane(transform.up, Vector3.up).normalized;
                }
                Vector3 screenRight = Vector3.Cross(Vector3.up, screenUp);
                // Zero degrees when the target lies along screenUp, +90 when it lies along
                // screenRight.
                float bearingDeg = Mathf.Atan2(Vector3.Dot(flatTarget, screenRight), Vector3.Dot(flatTarget, screenUp)) * Mathf.Rad2Deg;
                // The arrow's facing relative to the body decides the rotation's sign.
                float arrowSign = Vector3.Dot(_arrow.forward, transform.forward) >= 0f ? 1f : -1f;
                _arrow.localRotation = _arrowRestLocal * Quaternion.AngleAxis(arrowSign * bearingDeg, Vector3.forward);
            }
            _arrowEmissive.Apply(distanceColor,
                _deployedScreen != null ? 1.15f : 2.6f);
            _ringEmissive.Apply(floorColor, 1.6f);
            if (_signalLight != null)
            {
                _signalLight.color = distanceColor;
                _signalLight.intensity = 1.1f;
            }
        }
        else
        {
            // Breath runs from 0 to 1 over a 2.2 s period. Example: breath 0.5 gives a ring
            // intensity of Lerp(0.15, 0.7, 0.5) = 0.425.
            float breath = 0.5f + (0.5f * Mathf.Sin(Time.time * (Mathf.PI * 2f / StandbyBreathSeconds)));
            _ringEmissive.Apply(FloorSame, Mathf.Lerp(0.15f, 0.7f, breath));
            if (_signalLight != null)
            {
                _signalLight.color = FloorSame;
                _signalLight.intensity = Mathf.Lerp(0.1f, 0.45f, breath);
            }
        }
    }

    // Envelope of the click onsets: a hold, then a linear decay; cleared after the last one.
    private float ClickPulseLevel()
    {
        // -1 means no clicks cue is active, so no pulse.
        if (_clickPulseStart < 0f)
        {
            return 0f;
        }

        float elapsed = Time.time - _clickPulseStart;
        float level = 0f;
        for (int i = 0; i < ClickOnsetSeconds.Length; i++)
        {
            float sinceOnset = elapsed - ClickOnsetSeconds[i];
            if (sinceOnset < 0f)
            {
                continue;
            }
            // Example: at 0.06 s elapsed, the first onset is 0.0579 s old, which is 0.0329 s past
            // the hold, giving 1 − 0.0329/0.06 ≈ 0.45. The result is the maximum over all onsets.
            float pulse = sinceOnset <= ClickPulseHoldSeconds
                ? 1f
                : Mathf.Clamp01(1f - (sinceOnset - ClickPulseHoldSeconds) / ClickPulseDecaySeconds);
            level = Mathf.Max(level, pulse);
        }

        // With these onsets the clock clears after 0.1331 + 0.025 + 0.06 ≈ 0.218 s.
        if (elapsed > ClickOnsetSeconds[ClickOnsetSeconds.Length - 1] + ClickPulseHoldSeconds + ClickPulseDecaySeconds)
        {
            _clickPulseStart = -1f;
        }
        return level;
    }

    private bool IsHeldByLocalPlayer()
    {
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        return _grabbable != null && localPlayer != null && _grabbable.isHeld && !_grabbable.isPocketed &&
               _grabbable.playerHeldBy == localPlayer;
    }

    // Click onsets within the clicks cue.
    private static readonly float[] ClickOnsetSeconds = { 0.0021f, 0.1331f };

    private static readonly Color DistanceFar = new(1f, 0.15f, 0.05f, 1f);
    private static readonly Color DistanceMid = new(1f, 0.75f, 0.1f, 1f);
    private static readonly Color DistanceNear = new(0.10f, 1f, 0.25f, 1f);
    private static readonly Color PlacedGreen = new(0.15f, 1f, 0.45f, 1f);
    private static readonly Color FloorSame = new(0.85f, 0.9f, 1f, 1f);
    private static readonly Color FloorAbove = new(0.15f, 0.55f, 1f, 1f);
    private static readonly Color FloorBelow = new(0.85f, 0.25f, 1f, 1f);

    /// <summary>
    /// Shared by all instances: site index to the beacon that claimed it. OnDestroy and
    /// ReleaseForBlacksiteCarry remove an entry only while this beacon owns it.
    /// </summary>
    private static readonly Dictionary<int, SurveyDroneItem> Claims = new();
    /// <summary>
    /// Every instance registered in Awake; pruned by OnDestroy and by RemoveAll.
    /// </summary>
    private static readonly List<SurveyDroneItem> Live = new();

    /// <summary>
    /// True once TryBindAuthoredPivots has succeeded; gates the authored signal, the deploy
    /// animation and the carry pose.
    /// </summary>
    private bool _authored;
    private Transform _arrow;
    private Transform _ring;
    private Transform _deployedScreen;
    private Transform[] _masts;
    private Vector3[] _mastRestLocal;
    private Vector3[] _mastAxisLocal;
    private float[] _mastStrokes;
    private Transform _tip;
    private Transform[] _legs;
    private float[] _legSigns;
    private Quaternion _arrowRestLocal;
    private Quaternion[] _legRestLocal;
    private EmissiveSlot _arrowEmissive;
    private EmissiveSlot _ringEmissive;
    private EmissiveSlot _screenEmissive;
    private EmissiveSlot _tipEmissive;
    private EmissiveSlot _deployedEmissive;

    /// <summary>
    /// Time.time when the clicks cue started, or -1 when no click pulse is running.
    /// </summary>
    private float _clickPulseStart = -1f;

    /// <summary>
    /// Shader property ids looked up once and shared by every EmissiveSlot.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Wraps one renderer's material for tinting. The methods are called on the fields themselves,
    /// so the cached Set, Color and Intensity persist between frames.
    /// </summary>
    private struct EmissiveSlot
    {
        public Material Material;
        public bool HasBaseColor;
        public bool HasEmissive;
        public bool HasEmission;
        public bool HasColor;
        /// <summary>
        /// Cache of the last write. Apply compares color and intensity; ApplyOverRest compares only
        /// the added color.
        /// </summary>
        public bool Set;
        public Color Color;
        public float Intensity;
        // The material's resting emission, sampled at bind; pulses add over this rest.
        public Color RestEmissive;
        public Color RestEmission;

        public static EmissiveSlot From(Renderer renderer, bool tintBase = true)
        {
            EmissiveSlot slot = default;
            if (renderer == null)
            {
                return slot;
            }

            // renderer.material gives this renderer its own material instance, which Release
            // destroys.
            slot.Material = renderer.material;
            if (slot.Material == null)
            {
                return slot;
            }

            // Base-color properties count only when tintBase is set; emission properties count
            // whenever the shader has them.
            slot.HasBaseColor = tintBase && slot.Material.HasProperty(BaseColorId);
            slot.HasEmissive = slot.Material.HasProperty(EmissiveColorId);
            slot.HasEmission = slot.Material.HasProperty(EmissionColorId);
            slot.HasColor = tintBase && slot.Material.HasProperty(ColorId);
            // The resting emission is sampled once at bind; ApplyOverRest adds on top of these
            // values.
            slot.RestEmissive = slot.HasEmissive ? slot.Material.GetColor(EmissiveColorId) : Color.clear;
            slot.RestEmission = slot.HasEmission ? slot.Material.GetColor(EmissionColorId) : Color.clear;
            return slot;
        }

        public void Apply(Color color, float intensity)
        {
            if (Material == null)
            {
                return;
            }

            // Unchanged values skip all material writes.
            if (Set && Color == color && Mathf.Approximately(Intensity, intensity))
            {
                return;
            }
            Set = true;
            Color = color;
            Intensity = intensity;

            // Keep the authored off-state: fully unlit cells stay dark.
            Color baseColor = color * Mathf.Clamp01(intensity * 0.5f);
            if (HasBaseColor)
            {
                Material.SetColor(BaseColorId, baseColor);
            }
            if (HasColor)
            {
                Material.SetColor(ColorId, baseColor);
            }
            if (HasEmissive)
            {
                // The emission is color times intensity, unclamped, so it can go above 1 for a
                // glow.
                Material.SetColor(EmissiveColorId, color * intensity);
            }
            if (HasEmission)
            {
                Material.SetColor(EmissionColorId, color * intensity);
            }
        }

        // Emission over the resting value: only the increment is applied, and a
        // repeated value is not rewritten.
        public void ApplyOverRest(Color add)
        {
            if (Material == null)
            {
                return;
            }
            // Passing Color.clear writes the resting emission back.
            if (Set && Color == add)
            {
                return;
            }
            Set = true;
            Color = add;
            if (HasEmissive)
            {
                Material.SetColor(EmissiveColorId, RestEmissive + add);
            }
            if (HasEmission)
            {
                Material.SetColor(EmissionColorId, RestEmission + add);
            }
        }

        /// <summary>
        /// Destroys the instance material. Material is then null, so later calls do nothing.
        /// </summary>
        public void Release()
        {
            if (Material != null)
            {
                Destroy(Material);
            }
            Material = null;
        }
    }

    private bool _tipLit;

    private void OnDestroy()
    {
        Live.Remove(this);

        // The claim is removed only if this beacon still owns it; a beacon that later overwrote
        // the entry keeps it.
        if (_targetIndex >= 0 && Claims.TryGetValue(_targetIndex, out SurveyDroneItem claimant) && claimant == this)
        {
            Claims.Remove(_targetIndex);
        }
        _arrowEmissive.Release();
        _ringEmissive.Release();
        _screenEmissive.Release();
        _tipEmissive.Release();
        _deployedEmissive.Release();
    }

    // Releases the site claim and folds the beacon back into a carriable state.
    internal void ReleaseForBlacksiteCarry()
    {
        if (_targetIndex >= 0 && Claims.TryGetValue(_targetIndex, out SurveyDroneItem claimant) && claimant == this)
        {
            Claims.Remove(_targetIndex);
        }

        // Returns to the unplaced state. Clearing _scanNodeWritten forces the next UpdateScanNode
        // call to write.
        _placed = false;
        _targetIndex = -1;
        _deployPhase = 0;
        _scanNodeWritten = false;
        _clickPulseStart = -1f;
        _liftCuePlayed = false;

        // Puts the screen emission back to its resting value.
        _screenEmissive.ApplyOverRest(Color.clear);
        if (_authored)
        {
            // Folds the legs and masts to their rest poses; the body rotation and position are
            // left as they are.
            ApplyLegPose(0f);
            ApplyMastPose(0f);
        }
        if (_grabbable != null)
        {
            _grabbable.grabbable = true;
        }
    }

    // Removes every Survey beacon in the local player's inventory slots.
    internal static void DestroyLocalPlayerBeacons()
    {
        // A beacon is matched by the same Item reference as the registry's item properties.
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        Item beaconItem = SurveyBeaconItemRegistry.ItemProperties;
        if (player == null || player.ItemSlots == null || beaconItem == null)
        {
            return;
        }

        for (int slot = 0; slot < player.ItemSlots.Length; slot++)
        {
            GrabbableObject item = player.ItemSlots[slot];
            if (item == null || item.itemProperties != beaconItem)
            {
                continue;
            }

            // Each slot has its own try, so one failure does not stop the rest. The warning is
            // logged only once per process.
            try
            {
                player.DestroyItemInSlotAndSync(slot);
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Survey] Removed the Survey beacon in the local player's slot {slot} at round end.");
            }
            catch (System.Exception ex)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Survey.carriedBeaconRemoveFailed", ZENRIRIXCore.Diagnostics.LogScope.Process))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Survey] Failed removing the Survey beacon in the local player's slot {slot} at round end: {ex.GetType().Name}: {ex.Message}; the beacon stays after the round; check the log for the despawn error.");
                }
            }
        }
    }

    internal static void RemoveAll(string reason)
    {
        // Only the server (or an offline session) despawns beacons; held beacons are left alone.
        if (!NetworkRole.IsServerOrNoManager())
        {
            return;
        }

        int removed = 0;
        // Iterates backwards so RemoveAt does not shift entries still to be visited.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            SurveyDroneItem drone = Live[i];
            // Destroyed beacons and beacons without a valid scene are pruned without counting as
            // removed.
            if (drone == null || !drone.gameObject.scene.IsValid())
            {
                Live.RemoveAt(i);
                continue;
            }

            GrabbableObject grabbable = drone._grabbable != null ? drone._grabbable : drone.GetComponent<GrabbableObject>();
            // Held beacons stay in Live and are left in place.
            if (grabbable != null && grabbable.isHeld)
            {
                continue;
            }

            try
            {
                NetworkObject netObject = drone.GetComponent<NetworkObject>();
                // A spawned network object is despawned with destroy set; anything else is
                // destroyed locally.
                if (netObject != null && netObject.IsSpawned)
                {
                    netObject.Despawn(true);
                }
                else
                {
                    Object.Destroy(drone.gameObject);
                }

                // An entry leaves Live only on success; a beacon whose removal threw stays listed
                // for a later call.
                Live.RemoveAt(i);
                removed++;
            }
            catch (System.Exception ex)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Survey.beaconRemoveFailed", ZENRIRIXCore.Diagnostics.LogScope.Process))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Survey] Failed removing Survey beacon '{drone.name}' via {reason}: {ex.GetType().Name}: {ex.Message}; the beacon stays after the round; check the log for the despawn error.");
                }
            }
        }

        if (removed > 0)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Survey] Removed {removed} Survey beacon(s) via {reason}.");
        }
    }

    // Locks the beacon in place and either starts the deploy sequence or snaps to the deployed pose.
    private void SetPlacedLocal(bool animate)
    {
        // Idempotent: a second placement is ignored.
        if (_placed)
        {
            return;
        }

        _placed = true;
        if (_grabbable != null)
        {
            // Stops grabbing by players and enemies and makes the body kinematic, so physics
            // cannot move the beacon during or after the deploy.
            _grabbable.grabbable = false;
            _grabbable.grabbableToEnemies = false;
            _grabbable.EnablePhysics(false);
            if (_grabbable.propBody != null)
            {
                _grabbable.propBody.isKinematic = true;
            }
        }

        // Computed before either branch, since both the animated and the snap path use the settle
        // targets.
        ComputeSettleTargets();

        if (animate)
        {
            _deployPhase = 1;
            _liftCuePlayed = false;
            _deployStart = Time.time;
            LogDeployPhase("upright");
        }
        else
        {
            // The snap writes the final pose directly; phase 4 makes UpdateDeploySequence return
            // at once.
            ApplyLegPose(1f);
            ApplyMastPose(1f);
            transform.rotation = _settleToRotation;
            WriteRestPosition(_settleToPosition);
            _deployPhase = 4;
            LogDeployPhase("snap");
        }
    }

    // Settle-time facing: the carry yaw continues horizontally. The floor ray puts the
    // deployed body at its standing height above the surface below.
    private void ComputeSettleTargets()
    {
        _settleFromRotation = transform.rotation;
        _settleFromPosition = transform.position;

        // Keeps the carry yaw. When the forward is vertical, the flattened reverse of body up is
        // used, and world forward is the last fallback.
        Vector3 flatForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (flatForward.sqrMagnitude < 0.001f)
        {
            flatForward = Vector3.ProjectOnPlane(-transform.up, Vector3.up);
        }
        if (flatForward.sqrMagnitude < 0.001f)
        {
            flatForward = Vector3.forward;
        }

        _settleToRotation = Quaternion.LookRotation(flatForward.normalized, Vector3.up);
        _settleToPosition = _settleFromPosition;

        int layerMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        // The ray starts 5 cm above the beacon and reaches 1.5 m down. With no hit, the settle
        // position keeps the current height.
        if (Physics.Raycast(_settleFromPosition + Vector3.up * 0.05f, Vector3.down, out RaycastHit hit, 1.5f, layerMask, QueryTriggerInteraction.Ignore))
        {
            // The ground sits this far under the deployed body's origin.
            const float StandingHeightMeters = 0.302f;
            // Example: ground hit at y = 10.0 puts the settle position at y = 10.302.
            _settleToPosition = new Vector3(_settleFromPosition.x, hit.point.y + StandingHeightMeters, _settleFromPosition.z);
        }
    }

    private void WriteRestPosition(Vector3 world)
    {
        transform.position = world;
        if (_grabbable == null)
        {
            return;
        }
        // Written in parent space when the beacon is parented, so the grabbable's floor target and
        // fall start match the pose just written.
        _grabbable.targetFloorPosition = transform.parent != null
            ? transform.parent.InverseTransformPoint(world)
            : world;
        _grabbable.startFallingPosition = _grabbable.targetFloorPosition;
    }

    private void UpdateDeploySequence()
    {
        // Needs bound pivots and a phase from 1 to 3; idle and deployed beacons are skipped.
        if (!_authored || _deployPhase == 0 || _deployPhase >= 4)
        {
            return;
        }

        float elapsed = Time.time - _deployStart;
        if (_deployPhase == 1)
        {
            // Example: 0.2 s into upright gives 0.2/0.4 = 0.5, and SmoothStep of 0.5 is 0.5, half
            // the rotation.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / UprightSeconds));
            transform.rotation = Quaternion.Slerp(_settleFromRotation, _settleToRotation, t);
            WriteRestPosition(_settleFromPosition);
            // Fires once at 0.4 − 0.173 = 0.227 s into the upright phase.
            if (!_liftCuePlayed && elapsed >= UprightSeconds - LiftHitSeconds)
            {
                _liftCuePlayed = true;
                PlayLiftCue();
            }
            if (elapsed >= UprightSeconds)
            {
                _deployPhase = 2;
                _deployStart = Time.time;
                LogDeployPhase("legs");
            }
            return;
        }

        if (_deployPhase == 2)
        {
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / LegSeconds));
            ApplyLegPose(t);
            // The legs unfold while the body moves from its drop position to the ray-derived
            // standing height.
            WriteRestPosition(Vector3.Lerp(_settleFromPosition, _settleToPosition, t));
            if (elapsed >= LegSeconds)
            {
                _deployPhase = 3;
                _deployStart = Time.time;
                // The clicks cue starts with the mast phase and starts the click pulse clock.
                PlayClicksCue();
                LogDeployPhase("mast");
            }
            return;
        }

        float mastT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / MastSeconds));
        ApplyMastPose(mastT);
        WriteRestPosition(_settleToPosition);
        if (elapsed >= MastSeconds)
        {
            _deployPhase = 4;
            // Finishing plays the confirm chime at normal pitch, then starts the deployment scan
            // effect.
            if (_audio != null)
            {
                _audio.pitch = 1f;
                _audio.PlayOneShot(GetConfirmClip(), 0.6f);
            }
            LogDeployPhase("deployed");
            SurveyDeploymentScan.Play(transform);
        }
    }

    private void ApplyLegPose(float t)
    {
        if (_legs == null)
        {
            return;
        }
        for (int i = 0; i < _legs.Length; i++)
        {
            if (_legs[i] == null)
            {
                continue;
            }
            // Example: t = 0.5 turns a negative-sign leg −63 degrees about its local X axis from
            // its rest rotation.
            _legs[i].localRotation = _legRestLocal[i]
                * Quaternion.AngleAxis(_legSigns[i] * LegDeployDegrees * t, Vector3.right);
        }
    }

    private void ApplyMastPose(float t)
    {
        if (_masts == null)
        {
            return;
        }
        for (int i = 0; i < _masts.Length; i++)
        {
            if (_masts[i] != null)
            {
                // Example: a four-stage mast at t = 0.5 sits 0.12 m along its axis from rest.
                _masts[i].localPosition = _mastRestLocal[i] + (_mastAxisLocal[i] * (_mastStrokes[i] * t));
            }
        }
    }

    private void LogDeployPhase(string phase)
    {
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Survey] {name} deploy {phase}: pos={transform.position:F3} rot={transform.eulerAngles:F1} " +
            $"targetFloor={(_grabbable != null ? _grabbable.targetFloorPosition.ToString("F3") : "n/a")} " +
            $"reachedFloor={_grabbable != null && _grabbable.reachedFloorTarget}");
    }

    private void UpdateScanNode(string label = null)
    {
        if (_scanNode == null)
        {
            return;
        }
        // The write is skipped when both the placed state and the label match the last write.
        if (_scanNodeWritten && _scanNodePlaced == _placed && string.Equals(_scanNodeLabel, label, System.StringComparison.Ordinal))
        {
            return;
        }
        _scanNodeWritten = true;
        _scanNodePlaced = _placed;
        _scanNodeLabel = label;
        _scanNode.headerText = "Survey Beacon";
        // While placed, "Survey locked" overrides any target label.
        _scanNode.subText = _placed
            ? "Survey locked"
            : string.IsNullOrWhiteSpace(label)
                ? "Company survey equipment"
                : "Target: " + label;
        _scanNode.scrapValue = 0;
    }

    private void PlayLiftCue()
    {
        if (_audio != null && _liftClip != null)
        {
            _audio.pitch = 1f;
            _audio.PlayOneShot(_liftClip, LiftVolume);
        }
    }

    // Clicks ride the screen's own source; the body source is the fallback.
    private void PlayClicksCue()
    {
        // The clicks play on the screen source when it is active; otherwise on the body source.
        AudioSource target = _screenAudio != null && _screenAudio.isActiveAndEnabled ? _screenAudio : _audio;
        if (target != null && _clicksClip != null)
        {
            target.pitch = 1f;
            target.PlayOneShot(_clicksClip, ClicksVolume);
            // The pulse clock starts only when the cue actually plays, so a missing clip also
            // leaves the screen unpulsed.
            _clickPulseStart = Time.time;
        }
    }

    // Loads the bundled deploy cues once; a missing clip only silences its cue.
    private static void LoadDeployClips()
    {
        if (_deployClipsLoaded)
        {
            return;
        }
        // Marked loaded before the loads run, so a missing clip is warned about once and never
        // retried.
        _deployClipsLoaded = true;
        _liftClip = CompressedContractAudio.Load(LiftClipAddress);
        _clicksClip = CompressedContractAudio.Load(ClicksClipAddress);
        if (_liftClip == null || _clicksClip == null)
        {
            // Names whichever clip addresses failed, both when both are missing.
            string missing = _liftClip == null
                ? _clicksClip == null ? LiftClipAddress + ", " + ClicksClipAddress : LiftClipAddress
                : ClicksClipAddress;
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Survey] Missing deploy audio in zenririx-contracted-audio.bundle: {missing}.");
        }
    }

    private static AudioClip GetBeepClip()
    {
        if (_beepClip != null)
        {
            return _beepClip;
        }
        // Built once: a mono sine burst at 22050 Hz with amplitude 0.45 under a linear fade to
        // silence.
        const int Rate = 22050;
        const int n = 1764; // 80 ms
        float[] data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float env = Mathf.Clamp01(1f - i / (float)n); // linear decay
            data[i] = Mathf.Sin(6157.522f * t) * env * 0.45f;
        }
        _beepClip = AudioClip.Create("LGU Survey Beacon Beep", n, 1, Rate, false);
        _beepClip.SetData(data, 0);
        return _beepClip;
    }

    private static AudioClip GetConfirmClip()
    {
        if (_confirmClip != null)
        {
            return _confirmClip;
        }
        const int Rate = 22050;
        // Two-note chime, 110 ms per note with a 30 ms gap.
        const int n1 = 2426, n2 = 2426;
        // The gap samples stay zero, which is the silence between the notes; 5514 samples last
        // 0.25 s.
        const int gap = 662, total = n1 + gap + n2;
        float[] data = new float[total];
        for (int i = 0; i < n1; i++)
        {
            float t = i / (float)Rate;
            // The envelope rises from 0 to 1 at mid-note and falls back to 0, so each note starts
            // and ends silent.
            float env = Mathf.Sin(Mathf.PI * i / n1); // bell-shaped
            data[i] = Mathf.Sin(4649.557f * t) * env * 0.42f;
        }
        for (int i = 0; i < n2; i++)
        {
            float t = i / (float)Rate;
            float env = Mathf.Sin(Mathf.PI * i / n2);
            data[n1 + gap + i] = Mathf.Sin(6961.7695f * t) * env * 0.42f;
        }
        _confirmClip = AudioClip.Create("LGU Survey Beacon Confirm", total, 1, Rate, false);
        _confirmClip.SetData(data, 0);
        return _confirmClip;
    }
}
