/*
 * Plays the chainsaw enemy's sounds on each client and keeps the sound state that later calls
 * read. A server-side call to PlayBundyAudio broadcasts a cue by RPC. PlayBundyAudioLocal then
 * picks an AudioSource for the cue, throttles repeats of each cue, and runs voice lines through
 * one priority channel that fades out a lower-priority line before playing. It also records when a
 * pull-start clip reaches its loop entry point and extends the swell window on contact.
 * SetMovementLoopAudioLocal starts and stops the far and near engine loops and their layered
 * extras, and it holds the running loop back until that entry point. The update helpers take a
 * time step and advance smoothed throttle, bog load, whoosh and stomp state, shared through fields
 * such as _loopSwellUntil and _sawBogCurrent.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase
{
    /// <summary>
    /// The cue travels as an int and is cast back to BundyAudioCue on each client.
    /// </summary>
    [ClientRpc]
    public void SetMovementLoopAudioClientRpc(bool shouldPlay, int cue, float volume, bool forceUpdate)
    {
        SetMovementLoopAudioLocal(shouldPlay, (BundyAudioCue)cue, volume, forceUpdate);
    }

    /// <summary>
    /// Starts, retargets or stops the far loop source, the near-field copy and the layered extras.
    /// Both direct calls and the deferred pull-start coroutine go through here.
    /// </summary>
    private void SetMovementLoopAudioLocal(
        bool shouldPlay,
        BundyAudioCue cue,
        float volume,
        bool forceUpdate = false)
    {
        // Any deferred start still waiting is cancelled first, so the newest request wins,
        // including a stop.
        if (_pendingLoopStartRoutine != null)
        {
            StopCoroutine(_pendingLoopStartRoutine);
            _pendingLoopStartRoutine = null;
        }

        // Example: a pull-start played at t=10 whose loop entry is 1.2s in sets
        // _pullStartLoopEntryAt to 11.2. A running-loop request at t=10.5 is then deferred for
        // 0.7s and replayed with forceUpdate.
        if (shouldPlay
            && cue == BundyAudioCue.ChainsawRunningLoop
            && Time.time < _pullStartLoopEntryAt)
        {
            _pendingLoopStartRoutine = StartCoroutine(StartLoopAtPullStartEntry(cue, volume));
            return;
        }

        // A stop request returns before any source is resolved when no far source exists yet.
        if (!shouldPlay && _movementLoopAudioSource == null)
        {
            return;
        }

        var source = ResolveMovementLoopAudioSource();
        if (source == null)
        {
            return;
        }

        var near = _movementLoopNearAudioSource;

        // Stopping clears the clips on the far, near and layer sources, so a later start never
        // matches the "already playing" shortcut.
        if (!shouldPlay)
        {
            if (source.isPlaying) source.Stop();
            source.clip = null;
            if (near != null)
            {
                if (near.isPlaying) near.Stop();
                near.clip = null;
            }
            StopLoopLayerExtras();
            _loopLayeredActive = false;
            return;
        }

        // When layering is on, the base source plays the low layer clip and SyncLoopLayerExtras
        // adds the chain and high layers. Otherwise the cue's first catalog clip plays alone.
        bool layerSwing = cue == BundyAudioCue.ChainsawRunningLoop
                          && UsesMovementLoopSwingModulation
                          && LayeredEngineLoopEnabled
                          && BundyAudioCatalog.HasChainsawLayerSet;

        AudioClip targetClip = layerSwing
            ? BundyAudioCatalog.ChainsawLayerLowClip
            : BundyAudioCatalog.GetClip(cue, 0);
        if (targetClip == null) return;

        // The source loops when the clip loops or when no finite loop window is used; otherwise it
        // plays once.
        bool loopSource = MovementLoopAudioClipLoops || !UsesFiniteMovementLoopAudioWindow;
        // When the same clip is already playing with the same loop flag, the far source is left
        // alone so it does not restart. The near source and the layers still get a non-restarting
        // check, which starts only those whose state differs.
        if (!forceUpdate
            && source.clip == targetClip
            && source.isPlaying
            && source.loop == loopSource)
        {
            StartNearFieldLoopPlayback(near, targetClip, loopSource, volume, restart: false);
            SyncLoopLayerExtras(layerSwing, loopSource, restart: false);
            return;
        }

        // The pull-start ramp is used when this call comes from the deferred coroutine, or when it
        // falls within PullStartTailGraceSeconds after a recorded entry time.
        bool usePullStartChainRamp =
            cue == BundyAudioCue.ChainsawRunningLoop
            && (_loopEntryUnderPullStartTail
                || (!float.IsNegativeInfinity(_pullStartLoopEntryAt)
                    && Time.time < _pullStartLoopEntryAt + PullStartTailGraceSeconds));

        // Three ramp cases follow. A low-pitch start stamps the ramp start now. A cue other than
        // the running loop clears the ramp. A pull-start entry clears the pitch ramp and starts
        // the entry fade only with swing modulation. A running loop without swing modulation and
        // outside the pull-start window leaves both timestamps unchanged.
        bool startAtLowPitch = UsesMovementLoopSwingModulation
                               && cue == BundyAudioCue.ChainsawRunningLoop
                               && !usePullStartChainRamp;
        if (startAtLowPitch)
        {
            _loopStartRampBeginAt = Time.time;
        }
        else if (cue != BundyAudioCue.ChainsawRunningLoop)
        {
            _loopStartRampBeginAt = float.NegativeInfinity;
        }
        else if (usePullStartChainRamp)
        {
            _loopStartRampBeginAt = float.NegativeInfinity;
            _loopEntryFadeBeginAt = UsesMovementLoopSwingModulation
                ? Time.time
                : float.NegativeInfinity;
        }

        // With forceUpdate, the source is stopped first so Play restarts the clip from its
        // beginning.
        if (forceUpdate && source.isPlaying) source.Stop();
        source.loop = loopSource;
        source.clip = targetClip;
        // The start gain is LoopStartRampVolumeStart for a low-pitch start, and
        // LoopEntryFadeVolumeStart for a pull-start entry with an active fade; otherwise it is 1.
        // The requested volume is clamped first, so 1.3 becomes 1 before this multiplier.
        float startMul = startAtLowPitch ? LoopStartRampVolumeStart : (!float.IsNegativeInfinity(_loopEntryFadeBeginAt) && usePullStartChainRamp ? LoopEntryFadeVolumeStart : 1f);
        source.volume = Mathf.Clamp01(volume) * startMul;
        source.pitch = startAtLowPitch ? LoopStartRampPitchStart : 1f;
        source.Play();
        // The near source starts after the far source's Play so it can copy the far sample
        // position.
        StartNearFieldLoopPlayback(near, targetClip, loopSource, volume, restart: true);
        SyncLoopLayerExtras(layerSwing, loopSource, restart: true);
        // The near copy takes the same low starting pitch and reduced gain so the two stay matched
        // during the ramp.
        if (startAtLowPitch && near != null && near.isPlaying)
        {
            near.pitch = source.pitch;
            near.volume *= LoopStartRampVolumeStart;
        }
    }

    /// <summary>
    /// Plays the same clip on a close-range source at baseVolume times NearFieldLoopVolume, for
    /// example 0.8 × 0.6 = 0.48. It returns early when the source is missing or already matches and
    /// no restart is asked for.
    /// </summary>
    private void StartNearFieldLoopPlayback(
        AudioSource near,
        AudioClip clip,
        bool loopSource,
        float baseVolume,
        bool restart)
    {
        if (near == null) return;
        if (!restart && near.clip == clip && near.isPlaying && near.loop == loopSource) return;

        if (near.isPlaying) near.Stop();
        near.loop = loopSource;
        near.clip = clip;
        near.volume = Mathf.Clamp01(baseVolume * NearFieldLoopVolume);
        near.pitch = 1f;
        near.Play();

        // When the far source plays the same clip, the near source jumps to its sample position so
        // both play in phase.
        var far = _movementLoopAudioSource;
        if (far != null && far.isPlaying && far.clip == clip)
        {
            near.timeSamples = far.timeSamples;
        }
    }


    /// <summary>
    /// Reads the near-field gain from config, clamped to 0–1; 0.6 is used when the config or the
    /// entry is absent.
    /// </summary>
    private static float NearFieldLoopVolume
    {
        get
        {
            float? cfg = TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawNearFieldVolume?.Value;
            return Mathf.Clamp01(cfg ?? 0.6f);
        }
    }

    /// <summary>
    /// Waits until the recorded loop entry time, then starts the running loop through the
    /// pull-start ramp path.
    /// </summary>
    private IEnumerator StartLoopAtPullStartEntry(BundyAudioCue cue, float volume)
    {
        float wait = _pullStartLoopEntryAt - Time.time;
        if (wait > 0f)
        {
            yield return new WaitForSeconds(wait);
        }
        // The handle is cleared before the call, because SetMovementLoopAudioLocal stops any
        // non-null pending routine and would otherwise stop this one.
        _pendingLoopStartRoutine = null;
        // The flag makes the call choose the pull-start ramp. The finally block resets it even if
        // playback throws.
        _loopEntryUnderPullStartTail = true;
        try
        {
            SetMovementLoopAudioLocal(shouldPlay: true, cue: cue, volume: volume, forceUpdate: true);
        }
        finally
        {
            _loopEntryUnderPullStartTail = false;
        }
    }

    /// <summary>
    /// Layered engine loop defaults to on when config is missing.
    /// </summary>
    private static bool LayeredEngineLoopEnabled
    {
        get
        {
            bool? cfg = TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawLayeredEngineLoop?.Value;
            return cfg ?? true;
        }
    }

    /// <summary>
    /// Example: throttle 0.5 gives LayerChainMixFloor + 0.275.
    /// </summary>
    private float ChainLayerMix()
    {
        return LayerChainMixFloor + 0.55f * _loopThrottleSmoothed;
    }

    /// <summary>
    /// The high layer's slope is 0.90 against 0.55 for the chain layer, so it rises more with
    /// throttle; throttle 0.5 gives LayerHighMixFloor + 0.45.
    /// </summary>
    private float HighLayerMix()
    {
        return LayerHighMixFloor + 0.90f * _loopThrottleSmoothed;
    }

    /// <summary>
    /// The drive is the largest of normalized speed, swell level and scaled blade proximity.
    /// Example: speed term 0.5, swell 0 and proximity term 0.2 give a drive of 0.5 and a target of
    /// LoopThrottleFloor + 0.35. A stall forces the target to 0.
    /// </summary>
    private void UpdateLoopThrottle(float dt, float bladeProximity)
    {
        float speedNorm = Mathf.Clamp01(_loopModSmoothedSpeed / LoopThrottleSpeedFullMetersPerSecond);
        float driver = Mathf.Max(speedNorm, _loopSwellCurrent);
        driver = Mathf.Max(driver, bladeProximity * LoopThrottleProximityDrive);

        float target = _sawStalled ? 0f : (LoopThrottleFloor + 0.7f * driver);
        // Full bog load caps the target at CuttingThrottleCeiling, and partial load blends toward
        // that cap.
        target = Mathf.Lerp(target, Mathf.Min(target, CuttingThrottleCeiling), _sawBogCurrent);

        // Exponential smoothing that does not depend on frame rate: a step of dt equal to
        // LoopThrottleSmoothingSeconds covers about 63% of the gap.
        _loopThrottleSmoothed = Mathf.Lerp(_loopThrottleSmoothed, target,
            1f - Mathf.Exp(-dt / LoopThrottleSmoothingSeconds));
    }

    /// <summary>
    /// Creates the layer sources on first need and starts them at volume zero. The near chain layer
    /// exists only when a near loop source does.
    /// </summary>
    private void SyncLoopLayerExtras(bool layered, bool loopSource, bool restart)
    {
        if (!layered)
        {
            StopLoopLayerExtras();
            _loopLayeredActive = false;
            return;
        }

        _loopLayeredActive = true;

        EnsureLoopLayerSource(ref _loopChainLayerSource, _movementLoopAudioSource, BundyAudioProfile.Saw);
        EnsureLoopLayerSource(ref _loopHighLayerSource, _movementLoopAudioSource, BundyAudioProfile.Saw);
        if (_movementLoopNearAudioSource != null)
        {
            EnsureLoopLayerSource(ref _nearChainLayerSource, _movementLoopNearAudioSource, BundyAudioProfile.SawNear);
        }

        StartLoopLayer(_loopChainLayerSource, BundyAudioCatalog.ChainsawLayerChainClip, loopSource, restart);
        StartLoopLayer(_loopHighLayerSource, BundyAudioCatalog.ChainsawLayerHighClip, loopSource, restart);
        StartLoopLayer(_nearChainLayerSource, BundyAudioCatalog.ChainsawLayerChainClip, loopSource, restart);

        // The near chain layer is set to the far chain layer's sample position so both stay in
        // phase.
        if (_loopChainLayerSource != null && _nearChainLayerSource != null
            && _loopChainLayerSource.isPlaying && _nearChainLayerSource.isPlaying)
        {
            _nearChainLayerSource.timeSamples = _loopChainLayerSource.timeSamples;
        }
    }

    /// <summary>
    /// Does nothing if the slot is already filled or there is no host. A new source goes on the
    /// host's GameObject so it plays from the same position, with doppler off and profile mixer
    /// routing applied without occlusion.
    /// </summary>
    private void EnsureLoopLayerSource(ref AudioSource slot, AudioSource host, BundyAudioProfile profile)
    {
        if (slot != null || host == null) return;
        slot = host.gameObject.AddComponent<AudioSource>();
        slot.playOnAwake = false;
        slot.loop = true;
        slot.dopplerLevel = 0f;
        ApplyMixerRoutingToSource(slot, profile, addOcclude: false);
    }

    /// <summary>
    /// A missing layer or a catalog clip that is absent skips the layer. It restarts only when
    /// asked or when the clip, loop flag or playing state differ, and it always starts silent at
    /// pitch 1.
    /// </summary>
    private static void StartLoopLayer(
        AudioSource? layer,
        AudioClip? clip,
        bool loopSource,
        bool restart)
    {
        if (layer == null || clip == null) return;
        if (!restart && layer.clip == clip && layer.isPlaying && layer.loop == loopSource) return;

        if (layer.isPlaying) layer.Stop();
        layer.loop = loopSource;
        layer.clip = clip;
        layer.volume = 0f;
        layer.pitch = 1f;
        layer.Play();
    }

    /// <summary>
    /// Covers only the three engine layers; the cut-resistance source is stopped on its own.
    /// </summary>
    private void StopLoopLayerExtras()
    {
        StopLoopLayer(_loopChainLayerSource);
        StopLoopLayer(_loopHighLayerSource);
        StopLoopLayer(_nearChainLayerSource);
    }

    // ── Finisher cut bog (sound only) ────────────────────────────────

    private static bool FinisherCuttingAudioEnabled
    {
        get
        {
            // Cutting audio defaults to on.
            bool? cfg = TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawFinisherCuttingAudio?.Value;
            return cfg ?? true;
        }
    }

    private bool IsSawCuttingActive
    {
        // Compares on the finisher clock. EndSawCuttingLocal sets the deadline to negative
        // infinity, which makes this false at once.
        get { return FinisherCuttingAudioEnabled && FinisherClockNow() < _sawCuttingUntil; }
    }

    /// <summary>
    /// Both deadlines count from timeline.Start, not from the moment of the call. Example:
    /// Start=100 and a 4s maximum give a deadline of 104, so a call at 101 leaves 3s of cutting.
    /// </summary>
    private void BeginSawCuttingLocal(in BundyFinisherTimeline timeline, int bodyIndex, string pairedActionId, PlayerControllerB? victim)
    {
        _sawCuttingUntil = timeline.Start + SawCuttingMaxSeconds;

        _sawBogPulseUntil = timeline.Start + SawBogPulseSeconds;

        BeginFinisherGoreAudioLocal(in timeline, bodyIndex, pairedActionId, victim);
    }

    private void EndSawCuttingLocal(string reason = "saw cutting end", bool interrupted = false)
    {
        // Once cutting ends, the bog load is not reset; it decays through UpdateSawBog's release.
        _sawCuttingUntil = double.NegativeInfinity;
        EndFinisherGoreAudioLocal(reason, interrupted);
        EndPairedFinisherAlignment(reason);
    }

    // Saw-bog load: pulse → cutting → 0, rising faster than it falls.
    private void UpdateSawBog(float dt)
    {
        // The target is 1 during the pulse, SawBogBaseline for the rest of the cut, and 0 when not
        // cutting.
        float sawBogTarget = 0f;
        if (IsSawCuttingActive)
        {
            sawBogTarget = FinisherClockNow() < _sawBogPulseUntil ? 1f : SawBogBaseline;
        }

        // The attack constant applies when the load rises and the release constant when it falls,
        // so onset and decay can differ in speed.
        float tau = sawBogTarget > _sawBogCurrent ? SawBogAttackSeconds : SawBogReleaseSeconds;
        _sawBogCurrent = Mathf.Lerp(_sawBogCurrent, sawBogTarget,
            1f - Mathf.Exp(-dt / tau));
    }

    // Resistance layer under the loop while cutting; its volume follows the bog load.
    private void UpdateCutResistanceLayer()
    {
        // The layer keeps playing after cutting ends until the bog load decays to the dead-zone
        // value.
        bool idle = !IsSawCuttingActive
                    && _sawBogCurrent <= PairedFinisherAlignmentDeadZone;
        if (idle)
        {
            StopLoopLayer(_cutResistanceSource);
            return;
        }

        var clip = BundyAudioCatalog.CutResistanceClip;
        if (clip == null) return;

        if (_cutResistanceSource == null)
        {
            // The source is created on first use on the chainsaw contact host; without a host
            // nothing plays.
            var host = ResolveChainsawContactAudioSource();
            if (host == null) return;
            EnsureLoopLayerSource(ref _cutResistanceSource, host, BundyAudioProfile.SawContact);
        }

        StartLoopLayer(_cutResistanceSource, clip, loopSource: true, restart: false);
        if (_cutResistanceSource != null && _cutResistanceSource.isPlaying)
        {
            // Example: CutResistanceVolume 0.8, bog 0.5 and duck gain 1 give a volume of 0.4.
            _cutResistanceSource.volume = Mathf.Clamp01(CutResistanceVolume * _sawBogCurrent) * _loopDuckGainCurrent;
        }
    }

    // ── Swing whoosh ─────────────────────────────────────────────────

    private static bool SwingWhooshEnabled
    {
        get
        {
            // Whoosh defaults to on.
            bool? cfg = TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawSwingWhoosh?.Value;
            return cfg ?? true;
        }
    }


    private static float SwingWhooshVolume
    {
        get
        {
            float? cfg = TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawSwingWhooshVolume?.Value;
            // Whoosh volume defaults to 0.7 and is clamped to 0–1.
            return Mathf.Clamp01(cfg ?? 0.7f);
        }
    }

    private void UpdateSwingWhoosh(float rawSpeed)
    {
        // The speed is stored before any early return, so edge detection always compares against
        // the previous call.
        float previousRawSpeed = _lastLoopRawSpeed;
        _lastLoopRawSpeed = rawSpeed;

        if (!SwingWhooshEnabled || isEnemyDead)
        {
            return;
        }

        // Only during a chainsaw swell, and not while on cooldown.
        if (Time.time >= _loopSwellUntil || Time.time < _nextSwingWhooshAllowedAt)
        {
            return;
        }

        // Rising edge across the motion threshold.
        if (previousRawSpeed >= SwingWhooshSpeedThreshold || rawSpeed < SwingWhooshSpeedThreshold)
        {
            return;
        }

        int index = BundyAudioCatalog.PickIndex(BundyAudioCue.SawWhoosh);
        if (index < 0)
        {
            return;
        }

        // The cooldown is set before the delay, so edges that arrive while a whoosh waits do not
        // queue another.
        _nextSwingWhooshAllowedAt = Time.time + SwingWhooshDedupSeconds;

        // Delays the whoosh so that its peak lands SwingWhooshApexLeadSeconds after the edge.
        // Example: a lead of 0.25 and a peak at 0.1 give a 0.15s delay; a peak at 0.3 clamps the
        // delay to 0.
        float delay = Mathf.Max(0f, SwingWhooshApexLeadSeconds - BundyAudioCatalog.GetSawWhooshPeakSeconds(index));
        StartCoroutine(PlaySwingWhooshAfter(delay, index));
    }

    private IEnumerator PlaySwingWhooshAfter(float delay, int index)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        // Death is checked again after the delay.
        if (isEnemyDead)
        {
            yield break;
        }

        AudioClip? clip = BundyAudioCatalog.GetClip(BundyAudioCue.SawWhoosh, index);
        AudioSource? source = ResolveChainsawContactAudioSource() ?? _movementLoopAudioSource;
        if (clip == null || source == null)
        {
            yield break;
        }

        // Volume rises with blade proximity: the default 0.7 at proximity 0 gives 0.7 ×
        // SwingWhooshProximityFloor, and at proximity 1 gives 0.7.
        float volume = SwingWhooshVolume * Mathf.Lerp(SwingWhooshProximityFloor, 1f, _bladeProximity01);
        source.pitch = UnityEngine.Random.Range(PullStartClipCompleteNormalizedTime, 1.04f);
        source.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    private static void StopLoopLayer(AudioSource? layer)
    {
        if (layer == null) return;
        if (layer.isPlaying) layer.Stop();
        layer.clip = null;
    }

    private void PlayBundyAudio(
        BundyAudioCue cue,
        int clipIndex,
        float volume,
        float pitch)
    {
        // On a non-server peer the call returns and plays nothing; the RPC plays the cue on every
        // client.
        if (!IsServer) return;

        PlayBundyAudioClientRpc((int)cue, clipIndex, volume, pitch);
    }

    [ClientRpc]
    public void PulseChainsawSwellClientRpc(float seconds)
    {
        // The swell window can only grow. Example: a window ending at now+1 and a pulse of 0.2
        // clamp to 0.4, so the window still ends at now+1.
        _loopSwellUntil = Mathf.Max(_loopSwellUntil,
            Time.time + Mathf.Clamp(seconds, 0.4f, 3.67f));
    }

    [ClientRpc]
    public void PlayBundyAudioClientRpc(int cue, int clipIndex, float volume, float pitch)
    {
        PlayBundyAudioLocal((BundyAudioCue)cue, clipIndex, volume, pitch);
    }

    private void PlayBundyAudioLocal(
        BundyAudioCue cue,
        int clipIndex,
        float volume,
        float pitch)
    {
        // Muted voice lines return before the dedup reservation, so muting uses up no cooldown.
        if (IsVocalCue(cue) && BundyStrangerSack.VoicelinesMuted) return;

        var clip = BundyAudioCatalog.GetClip(cue, clipIndex);
        if (clip == null) return;

        ResolveRuntimeReferences();
        var source = ResolveAudioSourceForCue(cue);
        if (source == null) return;

        // Pitch is kept in 0.5–1.5; it also scales the wall-clock length of the clip below.
        float finalPitch = Mathf.Clamp(pitch, 0.5f, 1.5f);

        if (IsVocalCue(cue))
        {
            int priority = GetVocalPriority(cue);
            // A lower-priority line cannot cut in while the current line's window runs; equal or
            // higher priority interrupts it. Example: with Hurt (3) playing, Spot (2) is dropped
            // and AttackVocal (4) fades Hurt out.
            if (source.isPlaying && Time.time < _vocalChannelEndsAt && priority < _vocalChannelPriority)
            {
                return;
            }
            if (!TryReserveAudioCue(cue))
            {
                return;
            }

            bool interrupting = source.isPlaying;
            _vocalChannelPriority = priority;
            // Example: a 2s clip at pitch 1.25 holds the channel for 1.6s, plus the fade time when
            // it interrupts another line.
            _vocalChannelEndsAt =
                Time.time + clip.length / finalPitch + (interrupting ? VocalInterruptFadeSeconds : 0f);

            _movementLoopSpeechDuckUntil = Time.time + clip.length / finalPitch;

            if (interrupting)
            {
                // Only one fade-and-play routine runs at a time; a newer interruption replaces the
                // pending one.
                if (_vocalInterruptFadeRoutine != null) StopCoroutine(_vocalInterruptFadeRoutine);
                _vocalInterruptFadeRoutine = StartCoroutine(
                    FadeOutThenPlayVocal(source, clip, finalPitch, Mathf.Clamp01(volume)));
            }
            else
            {
                StartVocalPlayback(source, clip, finalPitch, Mathf.Clamp01(volume));
            }
        }
        else
        {
            if (!TryReserveAudioCue(cue))
            {
                return;
            }

            // PlayOneShot lets effects overlap on the shared source, but the pitch set here stays
            // on that source.
            source.pitch = finalPitch;
            source.PlayOneShot(clip, Mathf.Clamp01(volume));

            if (cue == BundyAudioCue.ChainsawPullStart)
            {
                // The entry offset is converted to wall time at this pitch. Example: 1.5s at pitch
                // 1.25 gives 1.2s. Under 0.05s, negative infinity is stored, which turns off
                // deferral and the tail-grace ramp.
                float entry = BundyAudioCatalog.GetPullStartLoopEntrySeconds(clipIndex);
                float entryWallRemaining = entry / finalPitch;
                _pullStartLoopEntryAt = entryWallRemaining > 0.05f
                    ? Time.time + entryWallRemaining
                    : float.NegativeInfinity;
            }

            if (cue == BundyAudioCue.PlayerHit
                || cue == BundyAudioCue.ChainsawWallImpact
                || cue == BundyAudioCue.ChainsawBasicAttack
                || cue == BundyAudioCue.ChainsawFinisherDamage)
            {
                // Contact sounds extend the swell window without shortening it.
                _loopSwellUntil = Mathf.Max(_loopSwellUntil, Time.time + ContactSwellSeconds);
            }

            if (cue == BundyAudioCue.ChainsawFinisherDamage && IsSawCuttingActive)
            {
                // Finisher damage during a cut restarts the full bog pulse from now.
                _sawBogPulseUntil = FinisherClockNow() + SawBogPulseSeconds;
            }
        }

        if (RoundManager.Instance != null)
        {
            // Reports an audible noise at the source position when the cue's rules give a positive
            // range.
            float range = BundyAudioNoiseRules.NoiseRange(cue, IsVocalCue(cue));
            if (range > 0f)
            {
                RoundManager.Instance.PlayAudibleNoise(source.transform.position, range, 0.65f, 0, false, 0);
            }
        }
    }

    /// <summary>
    /// Keeps one next-allowed time per cue, indexed by the enum value. Cues outside the array are
    /// never throttled. Example: a reservation at t=5 with a 0.3s window blocks the same cue until
    /// t=5.3.
    /// </summary>
    private bool TryReserveAudioCue(BundyAudioCue cue)
    {
        var index = (int)cue;
        if (index < 0 || index >= _nextAudioCueAllowedAt.Length)
        {
            return true;
        }

        var now = Time.time;
        if (now < _nextAudioCueAllowedAt[index])
        {
            return false;
        }

        _nextAudioCueAllowedAt[index] = now + GetAudioCueDedupSeconds(cue);
        return true;
    }

    /// <summary>
    /// KnockdownScream and KnockdownRecover are voice cues but fall to ShortAudioDedupSeconds here.
    /// </summary>
    private static float GetAudioCueDedupSeconds(BundyAudioCue cue)
    {
        switch (cue)
        {
            case BundyAudioCue.Grunt:
            case BundyAudioCue.Throw:
            case BundyAudioCue.Dialogue:
            case BundyAudioCue.Reaction:
            case BundyAudioCue.Search:
            case BundyAudioCue.Spot:
            case BundyAudioCue.FinisherVocal:
            case BundyAudioCue.Rant:
                return VoiceAudioDedupSeconds;
            case BundyAudioCue.Hurt:
                return HurtVocalDedupSeconds;
            case BundyAudioCue.AttackVocal:
                return AttackVocalDedupSeconds;
            case BundyAudioCue.ChainsawRev:
            case BundyAudioCue.ChainsawPullStart:
                return ChainsawRevDedupSeconds;
            case BundyAudioCue.ChainsawWallImpact:
                return ChainsawWallImpactCooldownSeconds;
            default:
                return ShortAudioDedupSeconds;
        }
    }

    /// <summary>
    /// Voice cues not listed (Grunt, Dialogue, Search, Rant) get priority 0, so any playing line
    /// with higher priority blocks them.
    /// </summary>
    private static int GetVocalPriority(BundyAudioCue cue)
    {
        switch (cue)
        {
            case BundyAudioCue.KnockdownScream:
            case BundyAudioCue.KnockdownRecover:
                return 6;
            case BundyAudioCue.FinisherVocal:
                return 5;
            case BundyAudioCue.AttackVocal:
                return 4;
            case BundyAudioCue.Hurt:
                return 3;
            case BundyAudioCue.Spot:
                return 2;
            case BundyAudioCue.Reaction:
                return 1;
            default:
                return 0;
        }
    }

    // ── Taunt stomp footsteps ────────────────────────────────────────
    // The taunt has no footstep animation event, so a foot-bone dip
    // triggers the stomp footstep instead.
    private void UpdateTauntStompFootsteps()
    {
        // Leaving the taunt clears the sample, so the first frame after it resumes only records
        // heights.
        if (!TauntStompFootstepsEnabled || !IsTauntClipPlaying())
        {
            _hasFootHeightSample = false;
            return;
        }
        EnsureFootBones();
        if (_leftFootBone == null && _rightFootBone == null)
        {
            _hasFootHeightSample = false;
            return;
        }

        float dt = Time.deltaTime;
        // A zero step would divide by zero in DetectFootPlant.
        if (dt <= 0f) return;

        float ownerY = transform.position.y;
        // Heights are measured from the body's root, so moving the whole body does not count as a
        // step; a missing foot reads 0.
        float left = _leftFootBone != null ? _leftFootBone.position.y - ownerY : 0f;
        float right = _rightFootBone != null ? _rightFootBone.position.y - ownerY : 0f;

        if (!_hasFootHeightSample)
        {
            _hasFootHeightSample = true;
            _leftFootLastHeight = left;
            _rightFootLastHeight = right;
            _leftFootDescending = false;
            _rightFootDescending = false;
            return;
        }

        bool leftPlant = DetectFootPlant(_leftFootBone, left, dt, ref _leftFootLastHeight, ref _leftFootDescending);
        bool rightPlant = DetectFootPlant(_rightFootBone, right, dt, ref _rightFootLastHeight, ref _rightFootDescending);
        if (!(leftPlant || rightPlant)) return;

        // One stomp plays per frame even when both feet plant together.
        _tauntLoopStompBlipAt = Time.time;
        PlayVanillaFootstepLocal(tauntStomp: true);
    }

    /// <summary>
    /// A plant is the frame where a foot stops descending faster than TauntFootDescendSpeed while
    /// low enough. Example: a threshold of 0.5, a previous speed of −1.0 and now −0.1 at a height
    /// within TauntFootPlantMaxHeight give a plant.
    /// </summary>
    private bool DetectFootPlant(Transform foot, float height, float dt, ref float lastHeight, ref bool descending)
    {
        if (foot == null) return false;
        float yVelocity = (height - lastHeight) / dt;
        lastHeight = height;

        bool nowDescending = yVelocity < -TauntFootDescendSpeed;
        bool plant = descending && !nowDescending && height <= TauntFootPlantMaxHeight;
        descending = nowDescending;
        return plant;
    }

    // Re-resolved whenever the animator instance changes.
    private void EnsureFootBones()
    {
        if (_leftFootBone != null && _rightFootBone != null) return;
        if (creatureAnimator == null) return;
        // The search runs once per animator instance, so a failed lookup is not repeated every
        // frame.
        if (_footBoneSearchAnimator == creatureAnimator) return;
        _footBoneSearchAnimator = creatureAnimator;

        if (creatureAnimator.isHuman)
        {
            if (_leftFootBone == null) _leftFootBone = creatureAnimator.GetBoneTransform(HumanBodyBones.LeftFoot);
            if (_rightFootBone == null) _rightFootBone = creatureAnimator.GetBoneTransform(HumanBodyBones.RightFoot);
        }

        // Falls back to a name search when the rig is not humanoid or the bone mapping returned
        // nothing.
        if (_leftFootBone == null) _leftFootBone = FindChildRecursive(creatureAnimator.transform, "foot_l");
        if (_rightFootBone == null) _rightFootBone = FindChildRecursive(creatureAnimator.transform, "foot_r");
    }

    private void StartVocalPlayback(AudioSource source, AudioClip clip, float pitch, float volume)
    {
        source.pitch = pitch;
        source.clip = clip;
        // The local source is scaled for indoor or outdoor listening, while the walkie-talkie copy
        // gets the unscaled volume.
        source.volume = Mathf.Clamp01(volume * CurrentVoiceEnvironmentVolumeScale());
        source.loop = false;
        source.Play();
        // Transmit a copy so the player overhears them through their radio too
        WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        NotifyLipsyncVocal(clip);
    }

    /// <summary>
    /// Listeners outside the factory hear voices at VoiceOutdoorVolumeScale; inside they are left
    /// unscaled.
    /// </summary>
    private static float CurrentVoiceEnvironmentVolumeScale()
    {
        if (!IsLocalListenerInsideFactory())
        {
            return VoiceOutdoorVolumeScale;
        }
        return 1f;
    }

    private System.Collections.IEnumerator FadeOutThenPlayVocal(AudioSource source, AudioClip clip, float pitch, float volume)
    {
        float startVolume = source.volume;
        float elapsed = 0f;
        // A linear 0.07s fade, cut short if the old line ends first; the new line then starts and
        // the routine handle is released.
        while (elapsed < 0.07f && source.isPlaying)
        {
            elapsed += Time.deltaTime;
            source.volume = Mathf.Lerp(startVolume, 0f, elapsed / 0.07f);
            yield return null;
        }
        source.Stop();
        StartVocalPlayback(source, clip, pitch, volume);
        _vocalInterruptFadeRoutine = null;
    }

    /// <summary>
    /// The priority channel and voice muting apply only to these cues; every other cue plays as a
    /// one-shot.
    /// </summary>
    private static bool IsVocalCue(BundyAudioCue cue)
    {
        switch (cue)
        {
            case BundyAudioCue.Grunt:
            case BundyAudioCue.Dialogue:
            case BundyAudioCue.Hurt:
            case BundyAudioCue.Reaction:
            case BundyAudioCue.Search:
            case BundyAudioCue.Spot:
            case BundyAudioCue.FinisherVocal:
            case BundyAudioCue.AttackVocal:
            case BundyAudioCue.Rant:
            case BundyAudioCue.KnockdownScream:
            case BundyAudioCue.KnockdownRecover:
                return true;
            default:
                return false;
        }
    }

    private void NotifyLipsyncVocal(AudioClip clip)
    {
        // The search includes inactive children. If none is found, the search runs again on the
        // next voice line.
        if (_lipsyncForVocals == null)
        {
            _lipsyncForVocals = GetComponentInChildren<BundyLipsync>(true);
        }
        if (_lipsyncForVocals != null)
        {
            _lipsyncForVocals.NotifyVocal(clip);
        }
    }

    /// <summary>
    /// Each group falls back through the other sources in order, and the result is null only when
    /// every source is missing, which makes the caller return.
    /// </summary>
    private AudioSource ResolveAudioSourceForCue(BundyAudioCue cue)
    {
        switch (cue)
        {
            case BundyAudioCue.DoorKick:
            case BundyAudioCue.DoorBreakaway:
                return ResolveDoorAudioSource(cue == BundyAudioCue.DoorKick);
            case BundyAudioCue.DoorLand:
                return ResolveDoorLandAudioSource();
            case BundyAudioCue.ChainsawBasicAttack:
            case BundyAudioCue.ChainsawFinisherDamage:
            case BundyAudioCue.PlayerHit:
            case BundyAudioCue.FinisherGoreImpact:
            case BundyAudioCue.FinisherGoreDuration:
            case BundyAudioCue.FinisherGoreRemove:
                return ResolveChainsawContactAudioSource() ?? creatureSFX ?? creatureVoice ?? _footstepAudioSource;
            case BundyAudioCue.Punch:
            case BundyAudioCue.ChainsawRev:
            case BundyAudioCue.ChainsawWallImpact:
            case BundyAudioCue.ChainsawPullStart:
                return creatureSFX ?? creatureVoice ?? _footstepAudioSource;
            default:
                return creatureVoice ?? creatureSFX ?? _footstepAudioSource;
        }
    }
}
