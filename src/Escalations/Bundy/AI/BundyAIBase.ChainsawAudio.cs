/*
 * Builds and drives the chainsaw's audio emitters, the blood layer that follows a player hit, and
 * the combo attacks (chains and spin loops). The loop emitter, its near-field layer and the blade
 * contact emitter are created lazily on first use and cached in fields; each is placed at a blade
 * tip offset taken from the blade hitbox or from renderer bounds. Every frame,
 * UpdateMovementLoopAudioModulation turns emitter speed, proximity to the listener, swell, speech
 * duck, taunt, wobble, start ramps and bog into one pitch and one volume. The same values are
 * copied onto every playing layer. The blood layer is chosen on the server, sent to clients by RPC
 * and played after a computed delay. RollComboAttack picks a combo, ArmComboAttack seeds the
 * shared _chainAttack* state, and UpdateChainAttack then starts or cancels each later rep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Returns the cached loop emitter if one exists; otherwise it creates one. The new emitter
        /// goes on the first child transform named RuntimeChainsawPropName, searching inactive
        /// children too, and falls back to the enemy's own transform. Parenting it to the prop
        /// makes the loop move with the saw, which the speed-based modulation relies on.
        /// </summary>
        private AudioSource ResolveMovementLoopAudioSource()
        {
            if (_movementLoopAudioSource != null)
            {
                return _movementLoopAudioSource;
            }

            // Called before the reference sources creatureSFX and creatureVoice are read below.
            ResolveRuntimeReferences();
            var loopObject = new GameObject("BundyMovementLoopAudio");
            var loopParent = transform;
            foreach (var child in GetComponentsInChildren<Transform>(includeInactive: true))
            {
                if (child.name == RuntimeChainsawPropName)
                {
                    loopParent = child;
                    break;
                }
            }
            loopObject.transform.SetParent(loopParent, false);
            _movementLoopAudioSource = loopObject.AddComponent<AudioSource>();
            _movementLoopAudioSource.playOnAwake = false;
            _movementLoopAudioSource.loop = true;
            // The first non-null of the three sources lends its 3D settings, so the loop falls off
            // like the creature's other sounds. If there is none, fixed values apply: fully 3D,
            // linear falloff from 2 m to 24 m.
            AudioSource reference = creatureSFX ?? creatureVoice ?? _footstepAudioSource;
            if (reference != null)
            {
                _movementLoopAudioSource.spatialBlend = reference.spatialBlend;
                _movementLoopAudioSource.minDistance = reference.minDistance;
                _movementLoopAudioSource.maxDistance = reference.maxDistance;
                _movementLoopAudioSource.rolloffMode = reference.rolloffMode;
                _movementLoopAudioSource.dopplerLevel = reference.dopplerLevel;
            }
            else
            {
                _movementLoopAudioSource.spatialBlend = 1f;
                _movementLoopAudioSource.minDistance = 2f;
                _movementLoopAudioSource.maxDistance = 24f;
                _movementLoopAudioSource.rolloffMode = AudioRolloffMode.Linear;
            }
            // Always zero, whatever the reference source used.
            _movementLoopAudioSource.dopplerLevel = 0f;
            ApplyMixerRoutingToSource(_movementLoopAudioSource, BundyAudioProfile.Saw, true);
            // The near-field layer is only made when the loop actually sits on the saw prop,
            // because its tip offset is measured in that prop's local space.
            if (loopParent != null && loopParent.name == RuntimeChainsawPropName)
            {
                EnsureNearFieldLoopSource(loopParent);
            }
            // Runs only on the creation path; the early return above skips it.
            InvalidateAudioSourceAnchors();
            return _movementLoopAudioSource;
        }

        /// <summary>
        /// Adds a second looping emitter at the blade tip, at most once. It is skipped when the
        /// layer already exists, when there is no prop, or when ChainsawNearFieldLayer is
        /// explicitly false. A missing config or setting yields null, which is not false, so the
        /// layer counts as enabled.
        /// </summary>
        private void EnsureNearFieldLoopSource(Transform chainsawProp)
        {
            if (_movementLoopNearAudioSource != null || chainsawProp == null
                || BundyPlugin.ModConfig?.ChainsawNearFieldLayer?.Value == false)
            {
                return;
            }

            _nearLoopLocalOffset = ComputeChainsawTipLocalOffset(chainsawProp);
            var nearObject = new GameObject("BundyChainsawNearAudio");
            nearObject.transform.SetParent(chainsawProp, false);
            nearObject.transform.localPosition = _nearLoopLocalOffset;
            _movementLoopNearAudioSource = nearObject.AddComponent<AudioSource>();
            _movementLoopNearAudioSource.playOnAwake = false;
            _movementLoopNearAudioSource.loop = true;
            _movementLoopNearAudioSource.dopplerLevel = 0f;
            ApplyMixerRoutingToSource(_movementLoopNearAudioSource, BundyAudioProfile.SawNear, true);
            LogInfo(BundyLogCategory.Audio, 1, "Near-field saw layer created: tipOffset=" + FormatVector(_nearLoopLocalOffset)
                + $" ({_nearLoopLocalOffset.magnitude:F2}m)" + $", max={_movementLoopNearAudioSource.maxDistance:F1}m.");
            // If the far loop is already playing when this layer is made mid-loop, the near layer
            // starts at once with the same clip and loop flag, so the pair never plays apart.
            var far = _movementLoopAudioSource;
            if (far != null && far.isPlaying && far.clip != null)
            {
                StartNearFieldLoopPlayback(_movementLoopNearAudioSource, far.clip, far.loop,
                    MovementLoopAudioVolume, true);
            }
        }

        /// <summary>
        /// Place an emitter at the chainsaw prop's blade tip for the saw contact one-shots,
        /// when the blade contact emitter is enabled.
        /// </summary>
        private AudioSource ResolveChainsawContactAudioSource()
        {
            // Callers must handle null: it is returned while the emitter is disabled, and also
            // when no prop is found. Nothing is cached in the no-prop case, so a later call tries
            // again.
            if (!ContactBladeEmitterEnabled)
            {
                return null;
            }
            if (_chainsawContactAudioSource != null)
            {
                return _chainsawContactAudioSource;
            }

            var propTransform = FindChildRecursive(transform, RuntimeChainsawPropName);
            if (propTransform == null)
            {
                return null;
            }
            // The offset is stored below so later code can read where the contact emitter was
            // placed.
            var localOffset = ComputeChainsawTipLocalOffset(propTransform);
            var contactObject = new GameObject("BundyChainsawContactAudio");
            contactObject.transform.SetParent(propTransform, false);
            contactObject.transform.localPosition = localOffset;
            _chainsawContactAudioSource = contactObject.AddComponent<AudioSource>();
            _chainsawContactAudioSource.playOnAwake = false;
            _chainsawContactAudioSource.loop = false;
            _chainsawContactAudioSource.dopplerLevel = 0f;
            _chainsawContactLocalOffset = localOffset;
            ApplyMixerRoutingToSource(_chainsawContactAudioSource, BundyAudioProfile.SawContact, true);
            LogInfo(BundyLogCategory.Audio, 1, $"Blade contact emitter created: offset={FormatVector(localOffset)} ({localOffset.magnitude:F2}m), "
                + $"max={_chainsawContactAudioSource.maxDistance:F1}m, mixer="
                + (_chainsawContactAudioSource.outputAudioMixerGroup != null
                    ? _chainsawContactAudioSource.outputAudioMixerGroup.name : "<pending>") + ".");
            return _chainsawContactAudioSource;
        }

        /// <summary>
        /// Prefers the blade hitbox's bladeRoot when it is a strict descendant of the prop and sits
        /// more than 5 cm from the prop's origin. That offset keeps its direction but is capped at
        /// 1.2 m: a 2 m offset is scaled by 0.6. Otherwise the renderer-bounds estimate is used.
        /// </summary>
        private Vector3 ComputeChainsawTipLocalOffset(Transform prop)
        {
            if (_chainsawBladeHitbox != null && _chainsawBladeHitbox.bladeRoot != null
                && _chainsawBladeHitbox.bladeRoot != prop
                && _chainsawBladeHitbox.bladeRoot.IsChildOf(prop))
            {
                var offset = prop.InverseTransformPoint(_chainsawBladeHitbox.bladeRoot.position);
                if (offset.magnitude > 0.05f)
                {
                    return offset.magnitude <= 1.2f
                        ? offset
                        : offset * (1.2f / offset.magnitude);
                }
            }
            return ComputeChainsawTipLocalOffsetFromRenderers(prop);
        }

        /// <summary>
        /// Fallback: the renderer bounds corner farthest from the prop's root, in prop-local
        /// space, clamped to 1.2m.
        /// </summary>
        private static Vector3 ComputeChainsawTipLocalOffsetFromRenderers(Transform prop)
        {
            // Renderer.bounds is a world-space box, so its corners are built in world space and
            // then converted to prop-local space.
            const float maxTipMagnitude = 1.2f;
            var renderers = prop.GetComponentsInChildren<Renderer>(includeInactive: true);
            var bestLocal = Vector3.zero;
            var bestSqr = 0f;
            for (var i = 0; i < renderers.Length; i++)
            {
                // Particle renderers are skipped, since their bounds follow emitted particles
                // rather than the saw's mesh.
                if (renderers[i] == null || renderers[i] is ParticleSystemRenderer) continue;
                var b = renderers[i].bounds;
                var center = b.center;
                var ext = b.extents;
                for (var c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose the x, y and z sign. For example, c = 5 (binary
                    // 101) gives +x, -y and +z, so the eight values of c cover all eight corners.
                    var corner = new Vector3(
                        center.x + ((c & 1) == 0 ? -ext.x : ext.x),
                        center.y + ((c & 2) == 0 ? -ext.y : ext.y),
                        center.z + ((c & 4) == 0 ? -ext.z : ext.z));
                    var local = prop.InverseTransformPoint(corner);
                    var sqr = local.sqrMagnitude;
                    if (sqr > bestSqr)
                    {
                        bestSqr = sqr;
                        bestLocal = local;
                    }
                }
            }
            // If the farthest corner is within 0.5 m of the prop origin (0.25 squared), or there
            // are no usable renderers, the result is zero and the emitter sits at the prop origin.
            if (bestSqr < 0.25f)
            {
                return Vector3.zero;
            }
            // The same 1.2 m cap as the hitbox path: a best squared distance of 4 gives a 2 m
            // magnitude, scaled by 0.6.
            var magnitude = Mathf.Sqrt(bestSqr);
            return magnitude <= maxTipMagnitude
                ? bestLocal
                : bestLocal * (maxTipMagnitude / magnitude);
        }

        /// <summary>
        /// Runs per frame and writes pitch and volume to the far loop and to every playing layer.
        /// Pitch starts at 1 and gains, in order, the speed, swell, proximity, taunt and wobble
        /// terms; it is then scaled by the start ramp and the bog dip. Volume is the base volume
        /// times one plus the summed boosts, clamped to 0..1, then multiplied by the duck gain and
        /// the start/entry fade.
        /// </summary>
        private void UpdateMovementLoopAudioModulation()
        {
            if (!UsesMovementLoopSwingModulation)
            {
                return;
            }
            var source = _movementLoopAudioSource;
            // When the loop is not playing, speed tracking is reset, so the next start does not
            // compute a speed from a stale position.
            if (source == null || !source.isPlaying || source.clip == null)
            {
                _loopModHasLastPosition = false;
                _loopModSmoothedSpeed = 0f;
                // The cut layer rides the loop's lifetime.
                StopLoopLayer(_cutResistanceSource);
                return;
            }
            var dt = Time.deltaTime;
            // A zero or negative frame time, such as while paused, would divide by zero in the
            // speed calculation, so the frame is skipped.
            if (dt <= 0f)
            {
                return;
            }

            var position = source.transform.position;
            // Speed needs two samples, so the first playing frame only records the position.
            if (!_loopModHasLastPosition)
            {
                _loopModHasLastPosition = true;
                _loopModLastPosition = position;
                return;
            }
            // This is the speed in metres per second of the emitter's world position. Because the
            // emitter rides the prop, blade swings count as well as walking.
            var speed = (position - _loopModLastPosition).magnitude / dt;
            _loopModLastPosition = position;
            // For example, a 1 m jump in a 0.02 s frame reads as 50 m/s and is treated as zero.
            if (speed > 30f)
            {
                // Spawn snap / gross discontinuity: assume the loop was re-parented, not moved.
                speed = 0f;
            }

            // The whoosh is fed the raw speed; the smoothed value below only feeds pitch and
            // volume.
            UpdateSwingWhoosh(speed);
            // Pitch is read from a smoothed speed.
            _loopModSmoothedSpeed = Mathf.Lerp(_loopModSmoothedSpeed, speed,
                1f - Mathf.Exp(-dt / LoopModulationSmoothingSeconds));
            // Proximity and bog are updated every playing frame, even when the layered pair is
            // inactive.
            var proximity = UpdateBladeProximity(dt);
            UpdateSawBog(dt);
            if (_loopLayeredActive)
            {
                UpdateLoopThrottle(dt, proximity);
            }

            // Held blade contact bites harder the closer you are: the swell scales with proximity.
            var swellTarget = Time.time < _loopSwellUntil ? 1f : 0f;
            // With proximity modulation on, a full swell target is scaled between
            // SwingSwellProximityFloor (far away) and 1 (at the blade).
            var effectiveSwell = BladeProximityModulationEnabled
                ? swellTarget * Mathf.Lerp(SwingSwellProximityFloor, 1f, proximity)
                : swellTarget;
            _loopSwellCurrent = Mathf.Lerp(_loopSwellCurrent, effectiveSwell,
                1f - Mathf.Exp(-dt / LoopSwellLerpSeconds));

            // Speech ducking, smoothed so transitions stay click-free.
            var duckTarget = Time.time < _movementLoopSpeechDuckUntil ? LoopSpeechDuckGain : 1f;
            if (ContactSwellOverridesSpeechDuck)
            {
                // At full swell the duck target becomes 1, so held contact cuts through speech
                // ducking.
                duckTarget = Mathf.Lerp(duckTarget, 1f, _loopSwellCurrent);
            }
            _loopDuckGainCurrent = Mathf.Lerp(_loopDuckGainCurrent, duckTarget,
                1f - Mathf.Exp(-dt / LoopDuckLerpSeconds));

            var effectivePitch = 1f;
            var pitchWithToneBoost = 0f;
            // A missing config or setting counts as enabled.
            var swingModulationEnabled = BundyPlugin.ModConfig?.ChainsawSwingAudioModulation?.Value ?? true;
            // A stalled saw gets no speed, swell, proximity pitch or taunt terms: pitch stays at 1
            // before wobble and ramps.
            if (swingModulationEnabled && !_sawStalled)
            {
                effectivePitch = Mathf.Min(LoopModulationMaxPitch, 1f + _loopModSmoothedSpeed * LoopModulationPitchPerSpeed);
                pitchWithToneBoost = Mathf.Min(LoopModulationMaxVolumeBoost, _loopModSmoothedSpeed * LoopModulationVolumePerSpeed);
                // The held-contact strain climb: upward only, capped.
                effectivePitch = Mathf.Min(LoopModulationAbsoluteMaxPitch, effectivePitch + LoopSwellPitchBoost * _loopSwellCurrent);
                pitchWithToneBoost += LoopSwellVolumeBoost * _loopSwellCurrent;
                // An adjacent blade gets a slightly higher idle.
                if (BladeProximityModulationEnabled)
                {
                    effectivePitch = Mathf.Min(LoopModulationAbsoluteMaxPitch, effectivePitch + BladeProximityPitchBoost * proximity);
                }

                // Taunt throttle-play: a slow throb over the taunt plus a sharper kick on each stomp.
                if (TauntLoopOscillationEnabled && IsTauntClipPlaying())
                {
                    // The sine is remapped from -1..1 to 0..1, so the taunt only ever raises pitch
                    // and volume, at TauntLoopIdleOscillationHz cycles per second.
                    var pump = Mathf.Sin(Time.time * TauntLoopIdleOscillationHz * Mathf.PI * 2f) * 0.5f + 0.5f;
                    effectivePitch = Mathf.Min(LoopModulationAbsoluteMaxPitch, effectivePitch + TauntLoopIdleOscillationPitch * pump);
                    pitchWithToneBoost += TauntLoopIdleOscillationVolume * pump;
                    // A stomp time in the future gives a negative value, and the kick is ignored.
                    var sinceStomp = Time.time - _tauntLoopStompBlipAt;
                    if (sinceStomp >= 0f && sinceStomp < TauntLoopStompBlipSeconds)
                    {
                        // The kick falls from 1 to 0 over the blip window and is squared: halfway
                        // through it is 0.25, so it drops off fast.
                        var stompKick = 1f - sinceStomp / TauntLoopStompBlipSeconds;
                        stompKick *= stompKick;
                        effectivePitch = Mathf.Min(LoopModulationAbsoluteMaxPitch, effectivePitch + TauntLoopStompBlipPitch * stompKick);
                        pitchWithToneBoost += TauntLoopStompBlipVolume * stompKick;
                    }
                }
            }

            if (BladeProximityModulationEnabled)
            {
                // Unlike the terms above, this carry boost still applies while the saw is stalled.
                pitchWithToneBoost += BladeProximityCarryVolumeBoost * proximity;
            }

            if (swingModulationEnabled)
            {
                // Pitch wobble: a deterministic per-instance slow wander.
                if (_loopWobbleSeed == 0f)
                {
                    // Computed once, from the low 10 bits of the instance ID. The value is at
                    // least 0.313, so it never falls back to the zero sentinel. Instance ID 5
                    // gives 0.898, so each enemy follows its own repeatable wander.
                    _loopWobbleSeed = (GetInstanceID() & 1023) * 0.117f + 0.313f;
                }
                // PerlinNoise returns roughly 0..1. Subtracting 0.5 and doubling centres it on
                // zero, so the wobble swings both up and down by up to LoopWobbleDepth.
                var wobble = (Mathf.PerlinNoise(Time.time * LoopWobbleRate, _loopWobbleSeed) - 0.5f) * 2f * LoopWobbleDepth;
                effectivePitch = Mathf.Clamp(effectivePitch + wobble, FinisherGoreBedVolume, LoopModulationAbsoluteMaxPitch);
            }

            // Start ramp: on loop start the pitch and the gain ease in (0.6->1.0 pitch,
            // 0.4->1.0 gain over 600 ms); after the entry clip the gain eases back in too.
            float startGainScale = 1f;
            float awayGainScale = 1f;
            // NegativeInfinity marks "no ramp running". Resetting to it once t reaches 1 ends the
            // ramp for good until another start sets the timestamp.
            if (!float.IsNegativeInfinity(_loopStartRampBeginAt))
            {
                var t = (Time.time - _loopStartRampBeginAt) / LoopStartRampSeconds;
                if (t >= 1f)
                {
                    _loopStartRampBeginAt = float.NegativeInfinity;
                }
                else
                {
                    t = Mathf.Clamp01(t);
                    // startGainScale is applied to pitch below, and awayGainScale to volume.
                    startGainScale = Mathf.Lerp(LoopStartRampPitchStart, 1f, t);
                    awayGainScale = Mathf.Lerp(LoopStartRampVolumeStart, 1f, t);
                }
            }
            if (!float.IsNegativeInfinity(_loopEntryFadeBeginAt))
            {
                var t = (Time.time - _loopEntryFadeBeginAt) / LoopEntryFadeSeconds;
                if (t >= 1f)
                {
                    _loopEntryFadeBeginAt = float.NegativeInfinity;
                }
                else
                {
                    // The entry fade multiplies into the start ramp's gain, so the two stack when
                    // both are running.
                    awayGainScale *= Mathf.Lerp(LoopEntryFadeVolumeStart, 1f, Mathf.Clamp01(t));
                }
            }
            effectivePitch *= startGainScale;

            // Bog dip is the final pitch factor.
            effectivePitch *= 1f - SawBogPitchDrop * _sawBogCurrent;
            source.pitch = effectivePitch;
            // The clamp comes before duck and fade, so those two can only lower the volume. For
            // example, a base of 0.6 with a 0.5 boost gives 0.9, and a duck gain of 0.5 then makes
            // it 0.45.
            var modulatedVolume = Mathf.Clamp01(MovementLoopAudioVolume * (1f + pitchWithToneBoost)) * _loopDuckGainCurrent * awayGainScale;
            source.volume = modulatedVolume;

            // Layered pair rides the loop's exact pitch/volume.
            if (_loopLayeredActive)
            {
                // Each layer takes the exact loop pitch so they stay in tune. Volume is the loop's
                // modulated volume times that layer's mix.
                var chainSource = _loopChainLayerSource;
                if (chainSource != null && chainSource.isPlaying)
                {
                    chainSource.pitch = effectivePitch;
                    chainSource.volume = modulatedVolume * ChainLayerMix();
                }
                var highSource = _loopHighLayerSource;
                if (highSource != null && highSource.isPlaying)
                {
                    highSource.pitch = effectivePitch;
                    highSource.volume = modulatedVolume * HighLayerMix();
                }
            }

            // The near-field layer rides the same engine, and with
            // BladeProximityModulationEnabled it rises as a player closes on the blade.
            var nearSource = _movementLoopNearAudioSource;
            if (nearSource != null && nearSource.isPlaying)
            {
                // With proximity, the gain is first raised by BladeProximityNearGain and then
                // pulled toward 1 as proximity grows. At proximity 1 it is exactly 1 before
                // clamping, so the near layer is at full level when the listener is at the blade.
                var nearGain = MovementLoopAudioVolume * NearFieldLoopVolume
                    * (1f + pitchWithToneBoost);
                if (BladeProximityModulationEnabled)
                {
                    nearGain = Mathf.Lerp(nearGain * (1f + BladeProximityNearGain * proximity), 1f, proximity);
                }
                nearSource.pitch = effectivePitch;
                // Mirror the far bed's start/away fade so the pair reads as one body.
                var nearVolume = Mathf.Clamp01(nearGain) * _loopDuckGainCurrent * awayGainScale;
                nearSource.volume = nearVolume;
                if (_loopLayeredActive)
                {
                    // The near chain partner is created lazily, aligned to the far chain layer.
                    if (_nearChainLayerSource == null)
                    {
                        // The near chain partner is created only once, on the first frame it is
                        // missing. Its playback position is copied from the far chain layer at
                        // that moment, so both start in phase. If the far chain is not playing,
                        // the copy is skipped.
                        EnsureLoopLayerSource(ref _nearChainLayerSource, nearSource, BundyAudioProfile.SawNear);
                        StartLoopLayer(_nearChainLayerSource, BundyAudioCatalog.ChainsawLayerChainClip, nearSource.loop,
                            true);
                        if (_nearChainLayerSource != null && _loopChainLayerSource != null
                            && _loopChainLayerSource.isPlaying)
                        {
                            _nearChainLayerSource.timeSamples = _loopChainLayerSource.timeSamples;
                        }
                    }
                    var nearChainSource = _nearChainLayerSource;
                    if (nearChainSource != null && nearChainSource.isPlaying)
                    {
                        nearChainSource.pitch = effectivePitch;
                        nearChainSource.volume = nearVolume * ChainLayerMix();
                    }
                }
            }

            // Runs last, after this frame's pitch has been applied. When the loop is not playing,
            // the cut layer is stopped instead, at the top of the method.
            UpdateCutResistanceLayer();
        }

        /// <summary>
        /// Raw 0..1 blade proximity and the smoothed curve the modulation reads.
        /// </summary>
        private float UpdateBladeProximity(float dt)
        {
            // Disabling also resets the smoothed value, so re-enabling ramps up from zero.
            if (!BladeProximityModulationEnabled)
            {
                _bladeProximity01 = 0f;
                return 0f;
            }
            var listener = StartOfRound.Instance?.audioListener != null
                ? StartOfRound.Instance.audioListener.transform
                : null;
            // The measuring point prefers the near-field emitter, then the contact emitter, then
            // the far loop; all of them sit on or near the prop.
            var anchor = _movementLoopNearAudioSource ?? _chainsawContactAudioSource ?? _movementLoopAudioSource;
            var raw = 0f;
            if (listener != null && anchor != null)
            {
                var distance = Vector3.Distance(listener.position, anchor.transform.position);
                // Raw is 1 within BladeProximityFullMeters, 0 beyond BladeProximityZeroMeters, and
                // linear in between, then squared. Halfway gives 0.5, then 0.25. With no listener
                // or anchor, raw is 0 and the smoothed value decays.
                raw = 1f - Mathf.InverseLerp(BladeProximityFullMeters, BladeProximityZeroMeters, distance);
                raw *= raw;
            }
            _bladeProximity01 = Mathf.Lerp(_bladeProximity01, raw,
                1f - Mathf.Exp(-dt / BladeProximitySmoothingSeconds));
            return _bladeProximity01;
        }

        /// <summary>
        /// Current clip name of the animator's base layer, cached per frame.
        /// Empty when no animator, no controller, or before the clips initialise.
        /// </summary>
        private string GetBaseLayerClip()
        {
            // The animator is queried at most once per frame. Later calls in the same frame reuse
            // the name, and the empty-string default keeps IndexOf callers free of null checks.
            if (_baseLayerClipFrame == Time.frameCount)
            {
                return _baseLayerClipName;
            }
            _baseLayerClipFrame = Time.frameCount;
            _baseLayerClipName = string.Empty;
            if (creatureAnimator != null && creatureAnimator.runtimeAnimatorController != null
                && creatureAnimator.layerCount > 0)
            {
                // Only the first clip info of layer 0 is read, so during a blend only that entry's
                // name counts.
                var clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);
                if (clips != null && clips.Length > 0 && clips[0].clip != null)
                {
                    _baseLayerClipName = clips[0].clip.name;
                }
            }
            return _baseLayerClipName;
        }

        private bool IsTauntClipPlaying()
        {
            // A case-insensitive substring match, so any base-layer clip whose name contains
            // "Taunt" counts.
            return GetBaseLayerClip().IndexOf("Taunt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsHeavyGaitFootstep()
        {
            var clip = GetBaseLayerClip();
            // Overhead sprint clips and taunt clips both count as heavy steps, scaling the noise
            // by HeavyGaitFootstepNoiseScale.
            return clip.IndexOf("Sprint_Overhead", StringComparison.OrdinalIgnoreCase) >= 0
                || clip.IndexOf("Taunt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void EmitFootstepNoise(Vector3 position)
        {
            if (RoundManager.Instance == null)
            {
                return;
            }
            var heavy = IsHeavyGaitFootstep();
            var noiseScale = heavy ? HeavyGaitFootstepNoiseScale : 1f;
            // Range and loudness share the same scale, but only loudness is clamped to 0..1.
            RoundManager.Instance.PlayAudibleNoise(
                position,
                FootstepNoiseRange * noiseScale,
                Mathf.Clamp01(FootstepNoiseLoudness * noiseScale),
                0,
                false,
                0);
        }

        /// <summary>
        /// Server: the blood layer pairs with the player-hit cue only, on its own roll,
        /// and rides the hit it answers.
        /// </summary>
        private void PlayBloodLayerForImpact(BundyAudioCue impactCue, int impactClipIndex)
        {
            // The blood layer is only sent from the server, and only for the PlayerHit cue with a
            // valid clip index.
            if (!IsServer || !BloodLayerEnabled
                || impactCue != BundyAudioCue.PlayerHit || impactClipIndex < 0)
            {
                return;
            }

            if (!BundyAudioCatalog.HasAny(BundyAudioCue.Blood))
            {
                return;
            }
            var bloodIndex = BundyAudioCatalog.PickIndex(BundyAudioCue.Blood, -1);
            if (bloodIndex < 0)
            {
                return;
            }
            // Both indices are sent, so every client plays the same blood clip with the same
            // computed delay.
            PlayBundyBloodLayerClientRpc(impactClipIndex, bloodIndex);
        }

        /// <summary>
        /// Delay the blood onset so it lands after the hit's slash has mostly played - the hit's
        /// LAST peak (its impact/slice transient) is what the blood should follow.
        /// </summary>
        [ClientRpc]
        public void PlayBundyBloodLayerClientRpc(int impactClipIndex, int bloodClipIndex)
        {
            // The delay is the hit clip's peak time, plus the gap, minus the blood clip's onset
            // time, so the blood's onset lands one gap after the hit's peak. For example, a 0.4 s
            // peak, 0.05 s gap and 0.1 s onset give 0.35 s. A negative result plays at once.
            var delay = BundyAudioCatalog.GetPlayerHitPeakSeconds(impactClipIndex) + BloodLayerGapSeconds
                - BundyAudioCatalog.GetBloodOnsetSeconds(bloodClipIndex);
            StartCoroutine(PlayBloodLayerAfter(Mathf.Max(0f, delay), bloodClipIndex));
        }

        private IEnumerator PlayBloodLayerAfter(float delay, int bloodClipIndex)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            // Checked after the wait, so a kill during the delay cancels the layer.
            if (isEnemyDead)
            {
                yield break;
            }
            var clip = BundyAudioCatalog.GetClip(BundyAudioCue.Blood, bloodClipIndex);
            if (clip == null)
            {
                yield break;
            }
            ResolveRuntimeReferences();
            // Uses the same source as the PlayerHit cue, so the blood comes from where the hit
            // sounded.
            var source = ResolveAudioSourceForCue(BundyAudioCue.PlayerHit);
            if (source == null)
            {
                yield break;
            }
            var volume = Mathf.Clamp01(BasicAttackDamageAudioVolume * BloodLayerVolumeScale);
            source.PlayOneShot(clip, volume);
            // The same clip and volume also go to walkie-talkie transmission.
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        /// <summary>
        /// Does nothing unless a paired finisher is active. An explicit victim takes priority over
        /// the stored one. The paired flag and victim are cleared even when neither victim exists.
        /// </summary>
        private void ReleaseActivePairedFinisher(GameNetcodeStuff.PlayerControllerB victim, string reason)
        {
            if (!_activeFinisherVictimPaired)
            {
                return;
            }

            var releaseVictim = victim ?? _activeFinisherVictim;
            if (releaseVictim != null)
            {
                ReleasePairedFinisher(releaseVictim, _activeFinisherEntryIndex, _activeFinisherBodyIndex, reason);
            }

            _activeFinisherVictimPaired = false;
            _activeFinisherVictim = null;
        }

        /// <summary>
        /// A positive per-rep override wins. Otherwise the active attack's own impact delay is
        /// used, or -1 when no attack is active.
        /// </summary>
        private float EffectiveBasicAttackImpactDelay
            => _chainAttackRepImpactDelayOverride > 0f
                ? _chainAttackRepImpactDelayOverride
                : (_activeAttackIndex < 0 ? -1f : GetBasicAttackImpactDelay(_activeAttackIndex));

        /// <summary>
        /// For chained reps, the base hold is scaled by the rep's override lead divided by the
        /// clip's normal impact delay, clamped to at most 1. A 0.4 s hold with a 0.15 s override
        /// and a 0.3 s clip delay gives 0.2 s.
        /// </summary>
        private float EffectiveAttackLungeWindupHoldSeconds
        {
            get
            {
                var hold = Mathf.Max(0f, AttackLungeWindupHoldSeconds);
                if (hold <= 0f || _chainAttackRepImpactDelayOverride <= 0f || _activeAttackIndex < 0)
                {
                    return hold;
                }
                // Chained reps ride the shorter leads; the hold tracks the rep's lead.
                var clip = GetBasicAttackImpactDelay(_activeAttackIndex);
                return clip <= 0f ? hold : hold * Mathf.Clamp01(_chainAttackRepImpactDelayOverride / clip);
            }
        }

        /// <summary>
        /// Default combo tuning for subclasses to override. With these defaults, the handoff comes
        /// at 70% of a 2-second clip.
        /// </summary>
        protected virtual float ChainAttackHandoffClipFraction => 0.7f;

        protected virtual float ChainAttackEntryOffsetClipFraction => 0.15f;

        protected virtual float ChainAttackCrossFadeSeconds => 0.3f;

        protected virtual float GetBasicAttackClipLengthSeconds(int attackIndex)
        {
            return 2f;
        }

        /// <summary>
        /// A null pattern, zero chances and a spin index of -1 keep both combo kinds off until a
        /// subclass opts in.
        /// </summary>
        protected virtual int[] ChainAttackPattern => null;

        protected virtual float ChainAttackChance => 0f;

        protected virtual int ChainAttackMinReps => 3;

        protected virtual int ChainAttackMaxReps => 4;

        protected virtual int SpinLoopAttackIndex => -1;

        protected virtual float SpinLoopChance => 0f;

        protected virtual int SpinLoopMinRevolutions => 3;

        protected virtual int SpinLoopMaxRevolutions => 4;

        /// <summary>
        /// Needs physical-contact attacks and enabled basic actions. Spin is tried first, for two
        /// or more nearby living players or a path within BasicAttackRange plus 0.5 m. Chain needs
        /// a pattern of at least two entries and the lunge. Each uses its own random draw, so a
        /// failed spin roll still lets the chain roll. Both chances are clamped to 0..1.
        /// </summary>
        private ComboAttackKind RollComboAttack(int nearbyLivingPlayerCount, float pathDistance)
        {
            if (!RequiresPhysicalBasicAttackContact || !BasicActionsEnabled)
            {
                return ComboAttackKind.None;
            }
            // Spin gets first dibs: a crowd or an already-close target, under its own roll.
            if (SpinLoopAttackIndex >= 0 && Mathf.Clamp01(SpinLoopChance) > 0f
                && (nearbyLivingPlayerCount >= 2 || pathDistance <= BasicAttackRange + 0.5f)
                && UnityEngine.Random.value <= Mathf.Clamp01(SpinLoopChance))
            {
                return ComboAttackKind.SpinLoop;
            }
            var pattern = ChainAttackPattern;
            if (pattern != null && pattern.Length >= 2 && UsesAttackLunge
                && Mathf.Clamp01(ChainAttackChance) > 0f
                && UnityEngine.Random.value <= Mathf.Clamp01(ChainAttackChance))
            {
                return ComboAttackKind.Chain;
            }
            return ComboAttackKind.None;
        }

        private int GetComboOpenerAttackIndex(ComboAttackKind combo)
        {
            if (combo == ComboAttackKind.Chain)
            {
                var pattern = ChainAttackPattern;
                // A chain opens with the first pattern entry and a spin with its own attack index;
                // anything else gives -1.
                return pattern != null && pattern.Length > 0 ? pattern[0] : -1;
            }
            if (combo == ComboAttackKind.SpinLoop)
            {
                return SpinLoopAttackIndex;
            }
            return -1;
        }

        private void ArmComboAttack(ComboAttackKind combo, int openerAttackIndex)
        {
            if (combo == ComboAttackKind.Chain)
            {
                _chainAttackActivePattern = ChainAttackPattern;
                // Random.Range with ints excludes its upper bound, so the +1 makes the maximum
                // inclusive: the defaults give 3 or 4 reps.
                _chainAttackTotalReps = UnityEngine.Random.Range(ChainAttackMinReps, ChainAttackMaxReps + 1);
                _chainAttackRepsLunge = true;
                _chainAttackLabel = "BundyChainAttack";
                // The next rep is due at the handoff fraction of the opener's clip length, but
                // never sooner than ChainAttackMinHandoffSeconds. The default is 0.7 × 2 s = 1.4
                // s.
                _chainAttackNextRepAt = Time.time
                    + Mathf.Max(ChainAttackMinHandoffSeconds, ResolvedChainAttackHandoffFraction
                        * GetBasicAttackClipLengthSeconds(openerAttackIndex));
            }
            else
            {
                // Any combo other than Chain is armed as a spin. A one-entry scratch array repeats
                // the same attack every revolution; it is shared and overwritten on each arm.
                _spinLoopPatternScratch[0] = openerAttackIndex;
                _chainAttackActivePattern = _spinLoopPatternScratch;
                _chainAttackTotalReps = UnityEngine.Random.Range(
                    SpinLoopMinRevolutions, SpinLoopMaxRevolutions + 1);
                _chainAttackRepsLunge = false;
                _chainAttackLabel = "BundySpinLoop";
                // The second revolution is due when revolution 1 ends on the spin schedule, using
                // the attack's active lead and trail.
                _chainAttackNextRepAt = Time.time
                    + BundySpinSchedule.Revolution(1, _chainAttackTotalReps,
                        AttackActiveLeadSeconds, AttackActiveTrailSeconds).EndSeconds;
            }
            // The opener counts as rep 1, so four total reps leave three remaining.
            _chainAttackRepsRemaining = _chainAttackTotalReps - 1;
            _chainAttackRepNumber = 1;
            _chainAttackPatternCursor = 0;
            var swingNote = combo == ComboAttackKind.SpinLoop
                ? $", length={BundySpinSchedule.ActionSeconds(_chainAttackTotalReps):F2}s"
                : string.Empty;
            LogInfo(BundyLogCategory.Combat, 0, $"{_chainAttackLabel} begin: reps={_chainAttackTotalReps}, " +
                $"opener={openerAttackIndex}, " +
                $"target={PlayerLabel(_activeBasicVictim)}{swingNote}.");
        }

        /// <summary>
        /// Fraction of an attack clip after which the next rep is due, clamped.
        /// </summary>
        private float ResolvedChainAttackHandoffFraction
            => Mathf.Clamp(ChainAttackHandoffClipFraction, 0.1f, KnockdownGetUpCompleteNormalizedTime);

        /// <summary>
        /// Capped 0.05 below the handoff fraction, so a rep's entry point always falls before the
        /// point where the next rep is due.
        /// </summary>
        private float ResolvedChainAttackEntryOffsetFraction
            => Mathf.Clamp(ChainAttackEntryOffsetClipFraction, 0f, ResolvedChainAttackHandoffFraction - 0.05f);

        /// <summary>
        /// The glide applies only to lunging chains with reps still to come, and not during the
        /// lunge itself, a stall or a wall hit.
        /// </summary>
        private bool IsChainAttackGlideActive()
        {
            return _chainAttackRepsRemaining > 0
                && _chainAttackRepsLunge
                && _actionKind == ActionKind.Attack
                && !_lungeActive
                && !_sawStalled
                && !_chainsawWallImpactResolved;
        }

        /// <summary>
        /// Whether a spin revolution is currently advancing the body.
        /// </summary>
        private bool IsSpinAdvanceActive()
        {
            // Only spins qualify: more than one revolution and non-lunging reps. Whether the
            // current revolution moves the body is then left to the spin schedule, given the rep
            // number and impact state.
            return _actionKind == ActionKind.Attack
                && _chainAttackTotalReps > 1
                && !_chainAttackRepsLunge
                && !_lungeActive
                && !_sawStalled
                && !_chainsawWallImpactResolved
                && BundySpinSchedule.AdvancesDuring(_chainAttackRepNumber, _chainAttackTotalReps, _actionImpactResolved);
        }

        /// <summary>
        /// Resetting the override to -1 makes EffectiveBasicAttackImpactDelay fall back to the
        /// clip's own delay.
        /// </summary>
        private void ClearChainAttack()
        {
            _chainAttackRepsRemaining = 0;
            _chainAttackPatternCursor = 0;
            _chainAttackRepNumber = 0;
            _chainAttackTotalReps = 0;
            _chainAttackNextRepAt = 0f;
            _chainAttackActivePattern = null;
            _chainAttackRepsLunge = false;
            _chainAttackLabel = "BundyChainAttack";
            _chainAttackRepImpactDelayOverride = -1f;
        }

        /// <summary>
        /// Logs and clears only while reps remain; otherwise this does nothing.
        /// </summary>
        private void CancelChainAttack(string reason)
        {
            if (_chainAttackRepsRemaining <= 0)
            {
                return;
            }
            LogInfo(BundyLogCategory.Combat, 0, $"{_chainAttackLabel} cancelled at rep {_chainAttackRepNumber}/{_chainAttackTotalReps}: {reason}.");
            ClearChainAttack();
        }

        /// <summary>
        /// Chain heartbeat: starts the next rep once it is due, or cancels the chain.
        /// </summary>
        private void UpdateChainAttack()
        {
            // The checks run in order. With no chain there is nothing to do. Leaving the attack
            // action clears silently. A wall hit or a stall cancels with a log. Before the due
            // time the method waits. A lost victim cancels, and so does the server seeing the
            // animator leave the spin. Only then does the next rep start.
            if (_chainAttackRepsRemaining <= 0)
            {
                return;
            }
            if (_actionKind != ActionKind.Attack)
            {
                ClearChainAttack();
                return;
            }
            if (_chainsawWallImpactResolved || _sawStalled)
            {
                CancelChainAttack(_sawStalled ? "saw stalled" : "chainsaw wall impact");
                return;
            }
            if (Time.time < _chainAttackNextRepAt)
            {
                return;
            }
            // The active basic victim is preferred over the action target.
            var target = _activeBasicVictim ?? _actionTarget;
            if (!IsLivingPlayer(target))
            {
                CancelChainAttack("victim lost");
                return;
            }
            // Spins only, and only on the server.
            if (IsServer && !_chainAttackRepsLunge && GetSpinRevolutionBlendBlocker() != null)
            {
                CancelChainAttack("the animator left the spin");
                return;
            }
            BeginNextChainAttackRep(target);
        }
    }
}
