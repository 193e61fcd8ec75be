namespace TelviVia.Contracts.PestControl
{
    using System.Globalization;
    using UnityEngine;
    using TelviVia.Bootstrap;
    using TelviVia.Contracts._Shared;

    /// <summary>
    /// The Pest Control lever + cage audio: spatial switch clacks, the cage slam at the fence
    /// landing, and the winch loop over the whole raise.
    ///
    /// Driven by the trap's signals only (the lever contact, the fence landing, the winch
    /// start/finish, the zap); nothing here touches the trap's usable geometry.
    /// The fence and winch emitters move around the cage perimeter every frame toward the listener,
    /// so the heavy sounds fade as the player walks away.
    /// </summary>
    internal sealed class PestControlTrapSoundRig : MonoBehaviour
    {
        internal const float LeverGain = 0.56f;
        internal const float SlamGain = 0.61f;
        internal const float WinchRunVolume = 0.24f;
        internal const float WinchStopGain = 0.32f;
        internal const float ZapGain = 0.55f;

        // Gain of the vanilla metal door slam played when the cage slam clip is missing.
        private const float SlamFallbackGain = 0.95f;

        // Volume of the vanilla start-game whir looped when the winch clip is missing.
        private const float WinchFallbackVolume = 0.45f;

        internal const string LeverEmitterName = "PestLeverAudio";
        internal const string FenceEmitterName = "PestFenceAudio";
        internal const string WinchEmitterName = "PestWinchAudio";
        internal const string ZapEmitterName = "PestZapAudio";

        // Height of the fence emitter above its parent.
        internal const float FenceEmitterHeight = 0.3f;
        // How far outside the footprint the fence and winch emitters sit (these numbers only
        // position the emitters; they never touch the trap's usable geometry).
        internal const float PerimeterOutsetMeters = 0.15f;

        // Near-field carry profile shared by the emitters.
        private const float EmitterMinDistance = 2f;
        private const float NearFieldPlateauMeters = 2f;
        private const float LeverSpread = 25f;
        private const float FenceSpread = 60f;
        private const float WinchSpread = 60f;
        private const float ZapSpread = 60f;
        // Height above the lever position used when the preview has no lever arm.
        private const float LeverFallbackPivotHeight = 0.95f;

        // The fallback listener is a scene-wide FindObjectOfType and emitters run every frame, so the
        // search throttles to once a second while there is no StartOfRound to read.
        private const float ListenerSearchIntervalSeconds = 1f;

        private PestControlTrapPreview _preview;
        private Transform _fenceEmitter;
        private Transform _winchEmitter;
        private ContractAudioPropagation _leverPropagation;
        private ContractAudioPropagation _fencePropagation;
        private ContractAudioPropagation _winchPropagation;
        private ContractAudioPropagation _zapPropagation;
        private float _fenceHalf;
        private float _winchHalf;
        private float _winchY;
        private bool _winchRunning;
        private AudioListener _fallbackListener;
        private float _nextListenerSearchAt;
        private int _zapFrame = -1;
        private int _zapBodies;
        private Vector3 _zapBodySum;
        private float _zapAudibleUntil = float.NegativeInfinity;

        internal AudioSource LeverSource { get; private set; }
        internal AudioSource FenceSource { get; private set; }
        internal AudioSource WinchSource { get; private set; }
        internal AudioSource ZapSource { get; private set; }

        /// <summary>
        /// Builds (once) and returns the trap's sound rig on the preview root — every instantiated
        /// trap carries its own sources.
        /// </summary>
        internal static PestControlTrapSoundRig Attach(PestControlTrapPreview preview, float carryMeters)
        {
            if (preview == null)
            {
                return null;
            }

            // Clips load before the duplicate check, so every call ensures audio is loaded even
            // when the rig already exists.
            PestControlTrapAudio.EnsureLoaded();

            // Repeated calls return the first rig. The carryMeters of later calls are ignored.
            var existing = preview.GetComponent<PestControlTrapSoundRig>();
            if (existing != null)
            {
                return existing;
            }

            var rig = preview.gameObject.AddComponent<PestControlTrapSoundRig>();
            rig.Build(preview, carryMeters);
            return rig;
        }

        /// <summary>
        /// The point on the footprint outline nearest the listener, in the parent's local space,
        /// pushed outset past the edge and placed at localY. Outside the footprint each coordinate
        /// beyond the edge snaps to the outset edge; inside it the coordinate nearer its edge snaps
        /// out. Pure, for the proof tests.
        /// </summary>
        internal static Vector3 NearestPerimeterPoint(Vector3 listenerLocal, float halfExtent, float localY, float outset)
        {
            float localX = listenerLocal.x;
            float localZ = listenerLocal.z;
            float outer = halfExtent + outset;

            bool outsideX = Mathf.Abs(localX) > halfExtent;
            bool outsideZ = Mathf.Abs(localZ) > halfExtent;
            if (outsideX || outsideZ)
            {
                return new Vector3(
                    outsideX ? SideOf(localX) * outer : localX,
                    localY,
                    outsideZ ? SideOf(localZ) * outer : localZ);
            }

            // Here the listener stands inside the footprint. For (0.2, _, 0.9), clearanceX is 0.8
            // and clearanceZ is 0.1, so Z snaps out to 1.15. On a tie the X side wins.
            float clearanceX = halfExtent - Mathf.Abs(localX);
            float clearanceZ = halfExtent - Mathf.Abs(localZ);
            return clearanceX <= clearanceZ
                ? new Vector3(SideOf(localX) * outer, localY, localZ)
                : new Vector3(localX, localY, SideOf(localZ) * outer);
        }

        private static float SideOf(float coordinate)
        {
            // Zero counts as the positive side, so a listener exactly on an axis still gets a
            // definite edge.
            return coordinate >= 0f ? 1f : -1f;
        }

        private void Build(PestControlTrapPreview preview, float carryMeters)
        {
            _preview = preview;
            Transform root = preview.transform;
            _fenceHalf = preview.FootprintMeters * 0.5f;

            ResolveWinchRing(preview, out _winchHalf, out _winchY);

            // The lever emitter rides the lever arm; without one it hangs on the root and is
            // moved above the lever position.
            Transform leverArm = preview.LeverArm;
            LeverSource = CreateEmitter(LeverEmitterName, leverArm != null ? leverArm : root, carryMeters, LeverSpread, out _leverPropagation);
            if (leverArm == null)
            {
                // The position is set in world space after parenting to the root, so the emitter
                // then moves with the root at this offset.
                LeverSource.transform.position = preview.LeverPosition + Vector3.up * LeverFallbackPivotHeight;
            }

            Transform fence = preview.Fence;
            FenceSource = CreateEmitter(FenceEmitterName, fence != null ? fence : root, carryMeters, FenceSpread, out _fencePropagation);
            _fenceEmitter = FenceSource.transform;
            // This is the starting height only. UpdateEmitterPositions overwrites X and Z each
            // frame and keeps this height.
            _fenceEmitter.localPosition = new Vector3(0f, FenceEmitterHeight, 0f);

            WinchSource = CreateEmitter(WinchEmitterName, root, carryMeters, WinchSpread, out _winchPropagation);
            _winchEmitter = WinchSource.transform;
            // The winch emitter hangs on the root, not the fence, so it stays at the winch ring
            // height while the cage moves.
            _winchEmitter.localPosition = new Vector3(0f, _winchY, 0f);

            ZapSource = CreateEmitter(ZapEmitterName, root, carryMeters, ZapSpread, out _zapPropagation);

            // Emitters are placed immediately so a signal arriving before the first LateUpdate
            // plays from the right spot.
            UpdateEmitterPositions();

            // Subscriptions are removed in OnDestroy, which also drops the rig's reference to the
            // preview.
            preview.LeverContact += OnLeverContact;
            preview.FenceLanded += OnFenceLanded;
            preview.FenceRaiseBegan += OnFenceRaiseBegan;
            preview.FenceRaised += OnFenceRaised;
            preview.ZapStarted += OnZapStarted;
        }

        private static AudioSource CreateEmitter(
            string name,
            Transform parent,
            float carryMeters,
            float spread,
            out ContractAudioPropagation propagation)
        {
            var emitterObject = new GameObject(name);
            // Passing false keeps the new emitter's local transform at identity under the parent.
            emitterObject.transform.SetParent(parent, false);
            var emitter = emitterObject.AddComponent<AudioSource>();
            emitter.playOnAwake = false;
            emitter.loop = false;
            emitter.volume = 1f;
            propagation = ContractSpatialAudio.ApplyNearFieldCarryProfile(
                emitter,
                carryMeters,
                EmitterMinDistance,
                NearFieldPlateauMeters,
                null,
                spread,
                110);
            return emitter;
        }

        /// <summary>
        /// Averages the local positions of the winch heads (named Winch0.. Winch3) for both the
        /// ring half-extent and the emitter height; a bundle with no heads falls back to half the
        /// footprint and the top of the resting cage.
        /// </summary>
        private static void ResolveWinchRing(PestControlTrapPreview preview, out float half, out float y)
        {
            Transform rootTransform = preview.transform;
            // Inactive children are included, so hidden winch heads still shape the ring.
            Transform[] children = rootTransform.GetComponentsInChildren<Transform>(true);
            float extent = 0f;
            float height = 0f;
            int heads = 0;
            for (int i = 0; i < children.Length; i++)
            {
                if (!IsWinchHeadName(children[i].name))
                {
                    continue;
                }

                Vector3 local = rootTransform.InverseTransformPoint(children[i].position);
                // The larger of |x| and |z| gives the distance to a square outline, matching
                // NearestPerimeterPoint. A head at (1, _, 1.2) contributes 1.2.
                extent += Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.z));
                height += local.y;
                heads++;
            }

            if (heads > 0)
            {
                half = extent / heads;
                y = height / heads;
                return;
            }

            // With no heads, the ring is the cage footprint, and the emitter sits at the top of
            // the resting cage.
            half = preview.FootprintMeters * 0.5f;
            y = preview.RestBottomMeters + preview.CageHeightMeters;
        }

        private static bool IsWinchHeadName(string name)
        {
            return name == "Winch0" || name == "Winch1" || name == "Winch2" || name == "Winch3";
        }

        private void Update()
        {
            _leverPropagation?.Tick();
            _fencePropagation?.Tick();
            _winchPropagation?.Tick();
            // The zap propagation is ticked only while a zap is audible, to avoid per-frame work
            // for an idle emitter.
            if ((Time.unscaledTime < _zapAudibleUntil))
            {
                _zapPropagation?.Tick();
            }

            // If the preview vanished or stopped raising without the completion signal landing,
            // the looping winch must not run forever.
            if (_winchRunning)
            {
                if (_preview == null || _preview.State != PestControlTrapPreview.TrapMotionState.Raising)
                {
                    _winchRunning = false;
                    if (WinchSource != null)
                    {
                        WinchSource.Stop();
                    }
                }
            }
        }

        private void LateUpdate()
        {
            // Placement runs after Update so listener and cage movement from the same frame are
            // already applied.
            UpdateEmitterPositions();
        }

        private void OnDestroy()
        {
            // ReferenceEquals bypasses Unity's overloaded null. That way the handlers are still
            // removed when the preview object has already been destroyed but the field still holds
            // it.
            if (ReferenceEquals(_preview, null))
            {
                return;
            }

            _preview.LeverContact -= OnLeverContact;
            _preview.FenceLanded -= OnFenceLanded;
            _preview.FenceRaiseBegan -= OnFenceRaiseBegan;
            _preview.FenceRaised -= OnFenceRaised;
            _preview.ZapStarted -= OnZapStarted;
            _preview = null;
        }

        /// <summary>
        /// Moves the fence and winch emitters to the point on the outset footprint outline nearest
        /// the listener, so the heavy sounds walk around the cage as the player walks around it.
        /// With no AudioListener in the scene the emitters hold their last position.
        /// </summary>
        private void UpdateEmitterPositions()
        {
            Transform listener = ResolveListener();
            if (listener == null)
            {
                return;
            }

            Vector3 listenerPosition = listener.position;
            if (_fenceEmitter != null)
            {
                Transform parent = _fenceEmitter.parent;
                if (parent != null)
                {
                    _fenceEmitter.localPosition = NearestPerimeterPoint(
                        parent.InverseTransformPoint(listenerPosition),
                        _fenceHalf,
                        FenceEmitterHeight,
                        PerimeterOutsetMeters);
                }
            }

            if (_winchEmitter != null)
            {
                Transform parent = _winchEmitter.parent;
                if (parent != null)
                {
                    _winchEmitter.localPosition = NearestPerimeterPoint(
                        parent.InverseTransformPoint(listenerPosition),
                        _winchHalf,
                        _winchY,
                        PerimeterOutsetMeters);
                }
            }
        }

        private Transform ResolveListener()
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound != null)
            {
                // While StartOfRound exists, only its listener is used. A missing one yields null
                // rather than the scene-wide search, and the emitters hold still.
                return startOfRound.audioListener != null ? startOfRound.audioListener.transform : null;
            }

            // The scene-wide search is throttled: emitters read this every frame, so a missing
            // listener costs one scan a second.
            if (_fallbackListener == null && Time.unscaledTime >= _nextListenerSearchAt)
            {
                _nextListenerSearchAt = Time.unscaledTime + ListenerSearchIntervalSeconds;
                _fallbackListener = Object.FindObjectOfType<AudioListener>();
            }

            return _fallbackListener != null ? _fallbackListener.transform : null;
        }

        private void OnLeverContact(bool pushingDown)
        {
            if (LeverSource == null)
            {
                return;
            }

            var clip = PestControlTrapAudio.PickLeverClip();
            if (clip == null)
            {
                PestControlTrapAudio.LogOnce("lever", "Lever clack clips are missing; the lever is silent.");
                return;
            }

            // A ±5% pitch spread keeps repeated clacks from sounding identical.
            LeverSource.pitch = Random.Range(0.95f, 1.05f);
            LeverSource.PlayOneShot(clip, LeverGain);
        }

        private void OnFenceLanded()
        {
            if (FenceSource == null)
            {
                return;
            }

            // The emitter is moved to the listener-nearest edge before playing, so the slam starts
            // from the current side rather than last frame's.
            UpdateEmitterPositions();

            // Without the cage slam clip, the vanilla metal door slam plays instead.
            var slam = PestControlTrapAudio.SlamClip;
            if (slam != null)
            {
                FenceSource.pitch = Random.Range(0.97f, 1.03f);
                FenceSource.PlayOneShot(slam, SlamGain);
                return;
            }

            PestControlTrapAudio.LogOnce("slam", "Cage slam clip is missing; using the vanilla metal door slam.");
            slam = PestControlTrapAudio.ResolveSlamFallback();
            if (slam == null)
            {
                return;
            }

            // The vanilla slam plays lower and louder than the cage clip, with pitch in 0.86–0.96
            // and gain 0.95.
            FenceSource.pitch = Random.Range(0.86f, 0.96f);
            FenceSource.PlayOneShot(slam, SlamFallbackGain);
        }

        private void OnFenceRaiseBegan()
        {
            if (WinchSource == null)
            {
                return;
            }

            UpdateEmitterPositions();

            // One stop/start cycle per raise, never a second overlapping loop on the same source.
            WinchSource.Stop();
            _winchRunning = false;

            // Without the winch loop clip, the vanilla start-game whir loops instead at a lower pitch.
            float volume = WinchRunVolume;
            // The pitch is drawn before the fallback check. The fallback replaces it with 0.7–0.8
            // and raises the volume to 0.45.
            float pitch = Random.Range(0.97f, 1.03f);
            var clip = PestControlTrapAudio.WinchRunClip;
            if (clip == null)
            {
                PestControlTrapAudio.LogOnce("winch-run", "Winch loop clip is missing; using the vanilla start-game whir.");
                clip = PestControlTrapAudio.ResolveWinchFallback();
                volume = WinchFallbackVolume;
                pitch = Random.Range(0.7f, 0.8f);
                // When both the winch clip and the fallback are missing, nothing plays and the
                // watchdog stays idle.
                if (clip == null)
                {
                    return;
                }
            }

            WinchSource.clip = clip;
            WinchSource.loop = true;
            WinchSource.volume = volume;
            WinchSource.pitch = pitch;
            WinchSource.Play();
            _winchRunning = true;
        }

        private void OnFenceRaised()
        {
            if (!_winchRunning)
            {
                return;
            }

            // The flag is cleared before the source check, so a later watchdog pass or a repeat
            // signal will not try to stop the winch again.
            _winchRunning = false;
            if (WinchSource == null)
            {
                return;
            }

            UpdateEmitterPositions();
            WinchSource.Stop();
            // Loop and volume are reset so the stop clip is a one-shot at WinchStopGain relative
            // to full volume. Otherwise it would inherit the lowered run volume.
            WinchSource.loop = false;
            WinchSource.volume = 1f;

            var stop = PestControlTrapAudio.WinchStopClip;
            if (stop == null)
            {
                PestControlTrapAudio.LogOnce("winch-stop", "Winch stop clip is missing; the winch just stops.");
                return;
            }

            WinchSource.PlayOneShot(stop, WinchStopGain);
        }

        /// <summary>
        /// The zap plays once per frame: further zaps in the same frame only move the emitter to
        /// the centroid of that frame's bodies.
        /// </summary>
        private void OnZapStarted(Vector3 bodyCentre)
        {
            if (ZapSource == null)
            {
                return;
            }

            var clip = PestControlTrapAudio.ZapClip;
            if (clip == null)
            {
                PestControlTrapAudio.LogOnce("zap", "Zap clip is missing; the pest zap is silent.");
                return;
            }

            // Only the first zap in a frame starts the clip. Later bodies in the same frame add to
            // a running average, so two bodies at a and b put the emitter at (a + b) / 2 while the
            // clip already plays.
            int frame = Time.frameCount;
            if (frame == _zapFrame)
            {
                _zapBodies++;
                _zapBodySum += bodyCentre;
                ZapSource.transform.position = _zapBodySum / _zapBodies;
                return;
            }

            _zapFrame = frame;
            _zapBodies = 1;
            _zapBodySum = bodyCentre;
            ZapSource.transform.position = bodyCentre;
            ZapSource.pitch = Random.Range(0.95f, 1.05f);
            ZapSource.PlayOneShot(clip, ZapGain);

            // Logs the clip and the gain it was played at.
            float zapGain = ZapSource.volume * ZapGain;
            ContractsBootstrap.Log?.LogInfo(string.Format(
                CultureInfo.InvariantCulture,
                "[MoonContracts.PestControl] PEST_ZAP_FX audio clip='{0}' emitter={1} volume={2:0.00}",
                clip.name,
                ZapSource.gameObject.name,
                zapGain));
            // The clip plays for its length divided by pitch. For example, a 1 s clip at pitch
            // 0.95 lasts about 1.05 s. Max keeps a later, longer zap from being cut short by an
            // earlier deadline. Update ticks the zap propagation only until this time.
            _zapAudibleUntil = Mathf.Max(_zapAudibleUntil, Time.unscaledTime + (clip.length / ZapSource.pitch));
        }
    }
}
