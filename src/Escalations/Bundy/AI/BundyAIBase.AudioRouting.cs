/*
 * Places and tunes the creature's audio sources and their sound processing.
 * EnsureAudioSourceAnchors parents the voice onto a head-height anchor and the saw, loop,
 * near-loop and blade-contact sources onto the chainsaw prop. It latches that layout once a pass
 * finds nothing left to move, and AudioAnchorLatchStillValid drops the latch when the live
 * hierarchy or config no longer matches. EnsureAudioMixerRouting resolves a mixer group once,
 * retrying every 2 s, and AdoptResolvedMixerGroup hands it to sources created later.
 * UpdateAudioAirAbsorption runs per tick: it drives saw range escalation and the voice
 * indoor/outdoor profile, then sets occlusion cutoffs from listener distance and a throttled
 * linecast.
 */
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI;
public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Reuses a BundyAudioLateTick already on the object or adds one, then points its Owner back
    /// here; once the field is set, later calls return at once.
    /// </summary>
    private void EnsureAudioLateTick()
    {
        if (_audioLateTick != null)
        {
            return;
        }
        _audioLateTick = GetComponent<BundyAudioLateTick>() ?? gameObject.AddComponent<BundyAudioLateTick>();
        _audioLateTick.Owner = this;
    }

    /// <summary>
    /// Prop replacement runs after the vanilla AI's Awake chain; the next EnsureAudioSourceAnchors
    /// call re-reads creatureVoice.transform.parent and relatches both source and parent.
    /// </summary>
    internal void InvalidateAudioSourceAnchors()
    {
        // Clearing the flag alone is enough to make the next EnsureAudioSourceAnchors skip its
        // fast path and redo the full attach pass.
        _audioAnchorsLatched = false;
        InvalidateRuntimeReferences();
    }

    /// <summary>
    /// Verifies the latch still mirrors the live hierarchy; a disabled prop may re-parent sources
    /// between frames, so equality of latched references alone is not proof. Any mismatch forces
    /// a full EnsureAudioSourceAnchors recovery path on the next call.
    /// </summary>
    private bool AudioAnchorLatchStillValid()
    {
        // Both latched transforms must still exist. A destroyed Unity object compares equal to
        // null, so a destroyed prop or anchor also fails here.
        if (_latchedVoiceAnchor == null || _latchedChainsawProp == null)
        {
            return false;
        }
        // A missing voice invalidates the latch. The saw-side checks below fail only when their
        // source exists but sits under some other parent.
        if (creatureVoice == null || creatureVoice.transform.parent != _latchedVoiceAnchor)
        {
            return false;
        }
        if (creatureSFX != null && creatureSFX.transform.parent != _latchedChainsawProp)
        {
            return false;
        }
        if (_movementLoopAudioSource != null && _movementLoopAudioSource.transform.parent != _latchedChainsawProp)
        {
            return false;
        }
        if (_movementLoopNearAudioSource != null && _movementLoopNearAudioSource.transform.parent != _latchedChainsawProp)
        {
            return false;
        }
        if (_chainsawContactAudioSource != null && _chainsawContactAudioSource.transform.parent != _latchedChainsawProp)
        {
            return false;
        }
        // Uses the same default and clamp as EnsureAudioSourceAnchors, so a config change such as
        // 1.7 to 2.0 breaks the latch and the anchor is moved. A configured 5 clamps to 3.6.
        var expectedHeight = Mathf.Clamp(BundyPlugin.ModConfig?.BundyVoiceAnchorHeight?.Value ?? 1.7f, 0.5f, 3.6f);
        if (!Mathf.Approximately(expectedHeight, _latchedVoiceAnchorHeight))
        {
            return false;
        }
        // The far loop exists but its near-field partner does not, while the near-field layer is
        // enabled (the default is true). Returning false lets the full pass try
        // EnsureNearFieldLoopSource again.
        if (_movementLoopAudioSource != null
            && _movementLoopNearAudioSource == null
            && (BundyPlugin.ModConfig?.ChainsawNearFieldLayer?.Value ?? true))
        {
            return false;
        }
        // A missing contact emitter must not stick while the toggle is on.
        if (_chainsawContactAudioSource == null && ContactBladeEmitterEnabled)
        {
            return false;
        }
        // Mixer routing adopted after a latch (source spawned later in init) — re-read routing.
        if (_resolvedAudioMixerGroup != null
            && ((_movementLoopNearAudioSource != null && _movementLoopNearAudioSource.outputAudioMixerGroup == null)
                || (_chainsawContactAudioSource != null && _chainsawContactAudioSource.outputAudioMixerGroup == null)))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Does the full attach pass. Every reparent, reposition or Doppler change sets
    /// audioSourceMoved. Because latching needs a pass with no moves, a fresh creature needs at
    /// least two calls: the first attaches everything and the second confirms it and latches.
    /// </summary>
    private void EnsureAudioSourceAnchors()
    {
        // Fast path: while the latch holds, nothing below runs.
        if (_audioAnchorsLatched)
        {
            if (AudioAnchorLatchStillValid())
            {
                return;
            }
            // A stale latch is dropped before the rebuild, so an early return further down leaves
            // it unlatched.
            _audioAnchorsLatched = false;
        }
        // Unset voice and SFX references are looked up by name through FindAudioSource.
        if (creatureVoice == null)
        {
            creatureVoice = FindAudioSource("CreatureVoice");
        }
        if (creatureSFX == null)
        {
            creatureSFX = FindAudioSource("CreatureSFX");
        }
        // No loop fallback: if CreatureVoice/CreatureSFX are still missing the creature scene is
        // not ready, and latching an anchor here would permanently cache a wrong parent (loop
        // source is re-parented onto the anchor) that the latch fast-path never revisits.
        if (creatureVoice == null && creatureSFX == null)
        {
            return;
        }
        bool audioSourceMoved = false;

        // Dedicated voice anchor (carrier transform) for the head-height vocals.
        Transform? voiceAnchor = transform.Find("BundyVoiceAnchor");
        if (voiceAnchor == null)
        {
            var anchorGo = new GameObject("BundyVoiceAnchor");
            voiceAnchor = anchorGo.transform;
            voiceAnchor.SetParent(transform, worldPositionStays: false);
            audioSourceMoved = true;
        }
        // Default 1.7 m, clamped to 0.5–3.6 m. This value is stored at latch time and compared in
        // AudioAnchorLatchStillValid.
        var voiceAnchorHeight = Mathf.Clamp(BundyPlugin.ModConfig?.BundyVoiceAnchorHeight?.Value ?? 1.7f, 0.5f, 3.6f);
        var voiceAnchorLocalPosition = new Vector3(0f, voiceAnchorHeight, 0f);
        // A squared threshold of 0.000001 is a 1 mm distance tolerance. It keeps float noise from
        // counting as a move and blocking the latch.
        if ((voiceAnchor.localPosition - voiceAnchorLocalPosition).sqrMagnitude > 0.000001f)
        {
            voiceAnchor.localPosition = voiceAnchorLocalPosition;
            audioSourceMoved = true;
        }

        // The prop is resolved in this order: the parent of the SFX source if it has the runtime
        // prop name, then the parent of the loop source, then a recursive search by name below
        // this transform.
        Transform? chainsawProp = null;
        if (creatureSFX != null && creatureSFX.transform.parent != null
            && creatureSFX.transform.parent.name == RuntimeChainsawPropName)
        {
            chainsawProp = creatureSFX.transform.parent;
        }
        else if (_movementLoopAudioSource != null && _movementLoopAudioSource.transform.parent != null
            && _movementLoopAudioSource.transform.parent.name == RuntimeChainsawPropName)
        {
            chainsawProp = _movementLoopAudioSource.transform.parent;
        }
        else
        {
            chainsawProp = FindChildRecursive(transform, RuntimeChainsawPropName);
        }

        // The voice is attached even when no prop is found, so the vocals still follow the head
        // anchor.
        if (creatureVoice != null)
        {
            if (creatureVoice.transform.parent != voiceAnchor)
            {
                creatureVoice.transform.SetParent(voiceAnchor, worldPositionStays: false);
                audioSourceMoved = true;
            }
            // A nonzero Doppler level or an offset position counts as a move, even though both are
            // corrected right below. That pass therefore does not latch; the next one confirms the
            // settled values.
            if (creatureVoice.transform.localPosition.sqrMagnitude > 0.000001f
                || !Mathf.Approximately(creatureVoice.dopplerLevel, 0f))
            {
                audioSourceMoved = true;
            }
            creatureVoice.transform.localPosition = Vector3.zero;
            // Source Doppler would pitch-shift the vocals as the player sprints toward/away from
            // the creature's slow position-chasing root; the chainsaw layer keeps its own level.
            creatureVoice.dopplerLevel = 0f;
        }

        // Without a prop, the SFX source stays wherever it already is, and the log reports
        // sfx/loop as unchanged.
        if (creatureSFX != null && chainsawProp != null)
        {
            if (creatureSFX.transform.parent != chainsawProp)
            {
                creatureSFX.transform.SetParent(chainsawProp, worldPositionStays: false);
                audioSourceMoved = true;
            }
            if (creatureSFX.transform.localPosition.sqrMagnitude > 0.000001f
                || !Mathf.Approximately(creatureSFX.dopplerLevel, 0f))
            {
                audioSourceMoved = true;
            }
            creatureSFX.transform.localPosition = Vector3.zero;
            creatureSFX.dopplerLevel = 0f;
        }

        // The far loop follows the same rule as SFX: it sits at the prop origin with Doppler off.
        if (_movementLoopAudioSource != null && chainsawProp != null)
        {
            if (_movementLoopAudioSource.transform.parent != chainsawProp)
            {
                _movementLoopAudioSource.transform.SetParent(chainsawProp, worldPositionStays: false);
                audioSourceMoved = true;
            }
            if (_movementLoopAudioSource.transform.localPosition.sqrMagnitude > 0.000001f
                || !Mathf.Approximately(_movementLoopAudioSource.dopplerLevel, 0f))
            {
                audioSourceMoved = true;
            }
            _movementLoopAudioSource.transform.localPosition = Vector3.zero;
            _movementLoopAudioSource.dopplerLevel = 0f;
        }

        // The near-field loop is only created once both the far loop and the prop exist. It is
        // then attached in the block below during the same pass.
        if (_movementLoopNearAudioSource == null && chainsawProp != null && _movementLoopAudioSource != null)
        {
            EnsureNearFieldLoopSource(chainsawProp);
        }
        if (_movementLoopNearAudioSource != null && chainsawProp != null)
        {
            if (_movementLoopNearAudioSource.transform.parent != chainsawProp)
            {
                _movementLoopNearAudioSource.transform.SetParent(chainsawProp, worldPositionStays: false);
                audioSourceMoved = true;
            }
            // The near loop is held at _nearLoopLocalOffset rather than at the prop origin, so its
            // tolerance check compares against that offset.
            if ((_movementLoopNearAudioSource.transform.localPosition - _nearLoopLocalOffset).sqrMagnitude > 0.000001f
                || !Mathf.Approximately(_movementLoopNearAudioSource.dopplerLevel, 0f))
            {
                audioSourceMoved = true;
            }
            _movementLoopNearAudioSource.transform.localPosition = _nearLoopLocalOffset;
            _movementLoopNearAudioSource.dopplerLevel = 0f;
        }

        // The contact emitter is resolved lazily once a prop exists. If it stays null while
        // ContactBladeEmitterEnabled is on, AudioAnchorLatchStillValid keeps forcing this pass.
        if (_chainsawContactAudioSource == null && chainsawProp != null)
        {
            ResolveChainsawContactAudioSource();
        }
        if (_chainsawContactAudioSource != null && chainsawProp != null)
        {
            // The blade-tip offset is recomputed from the prop on every full pass and cached in
            // _chainsawContactLocalOffset alongside the applied position.
            var contactOffset = ComputeChainsawTipLocalOffset(chainsawProp);
            if (_chainsawContactAudioSource.transform.parent != chainsawProp)
            {
                _chainsawContactAudioSource.transform.SetParent(chainsawProp, worldPositionStays: false);
                audioSourceMoved = true;
            }
            if ((_chainsawContactAudioSource.transform.localPosition - contactOffset).sqrMagnitude > 0.000001f
                || !Mathf.Approximately(_chainsawContactAudioSource.dopplerLevel, 0f))
            {
                audioSourceMoved = true;
            }
            _chainsawContactLocalOffset = contactOffset;
            _chainsawContactAudioSource.transform.localPosition = contactOffset;
            _chainsawContactAudioSource.dopplerLevel = 0f;
        }

        // Runs on every full pass so the near and contact sources pick up a mixer group resolved
        // after they were created. Sources that already have a group are left alone.
        AdoptResolvedMixerGroup(_movementLoopNearAudioSource);
        AdoptResolvedMixerGroup(_chainsawContactAudioSource);

        // Logs the first application and every later pass that changed something, not every call.
        if (!_audioAnchorsApplied || audioSourceMoved)
        {
            _audioAnchorsApplied = true;
            var voiceHeightLabel = creatureVoice != null
                ? $"BundyVoiceAnchor@{voiceAnchorHeight:F2}m"
                : "unchanged";
            LogInfo(
                $"Audio anchors applied: voice->{voiceHeightLabel} (worldY={voiceAnchor.position.y:F2}), " +
                $"sfx/loop->{(chainsawProp != null ? "chainsaw" : "unchanged")}.");
        }

        // Latch only once the source->parent mapping is final (no attach logged this pass).
        // With a contact source present, latch only once the blade hitbox exists.
        if (!audioSourceMoved && chainsawProp != null && creatureVoice != null)
        {
            if (_chainsawContactAudioSource == null || _chainsawBladeHitbox != null)
            {
                _audioAnchorsLatched = true;
                _latchedVoiceAnchor = voiceAnchor;
                _latchedChainsawProp = chainsawProp;
                _latchedVoiceAnchorHeight = voiceAnchorHeight;
            }
        }
    }

    /// <summary>
    /// Resolves the mixer group once per instance. Until then it retries at most every 2 s,
    /// counting attempts.
    /// </summary>
    private void EnsureAudioMixerRouting()
    {
        if (_audioMixerRoutingApplied
            || Time.time < _nextAudioMixerRoutingAttemptAt)
        {
            return;
        }
        _nextAudioMixerRoutingAttemptAt = Time.time + 2f;
        _audioMixerRoutingAttempts++;

        var template = FindVanillaEnemyVoiceTemplate();
        var group = template != null ? template.outputAudioMixerGroup : null;
        // Diagetic fallback only after repeated template absence.
        if (group == null && _audioMixerRoutingAttempts >= 5)
        {
            group = FindDiageticSfxMixerGroup();
        }
        if (group == null)
        {
            return;
        }

        // Stored before routing so that AdoptResolvedMixerGroup and the latch check can hand it to
        // near and contact sources spawned later.
        _resolvedAudioMixerGroup = group;
        // routed counts only sources for which ApplyMixerRoutingToSource reported true; null
        // sources are passed in as they stand.
        var routed = 0;
        if (ApplyMixerRoutingToSource(creatureVoice, BundyAudioProfile.Voice, addOcclude: true))
        {
            routed++;
        }
        if (ApplyMixerRoutingToSource(creatureSFX, BundyAudioProfile.Saw, addOcclude: true))
        {
            routed++;
        }
        if (ApplyMixerRoutingToSource(_movementLoopAudioSource, BundyAudioProfile.Saw, addOcclude: true))
        {
            routed++;
        }
        if (ApplyMixerRoutingToSource(_movementLoopNearAudioSource, BundyAudioProfile.SawNear, addOcclude: true))
        {
            routed++;
        }
        if (ApplyMixerRoutingToSource(_chainsawContactAudioSource, BundyAudioProfile.SawContact, addOcclude: true))
        {
            routed++;
        }

        // Marked applied whatever routed is. Later-created near and contact sources get the group
        // only through AdoptResolvedMixerGroup.
        _audioMixerRoutingApplied = true;
        // -1 matches neither 0 nor 1, so the next UpdateVoiceEnvironmentProfile call re-applies
        // the voice maxDistance whichever side the listener is on.
        _voiceEnvironmentIsInside = -1; // force base-distance seed for voice
        LogInfo(
            $"Audio mixer routing applied: group='{group.name}', " +
            $"template={(template != null ? template.gameObject.name : "<diagetic-mixer-fallback>")}, sources={routed}, " +
            $"rangeExtension={RangeExtensionEnabled}, sawMax={(creatureSFX != null ? creatureSFX.maxDistance : 0f):F0}m.");
        LogAudioSourceForensics("vanilla-template", template);
        LogAudioSourceForensics("bundy-voice", creatureVoice);
        LogAudioSourceForensics("bundy-sfx", creatureSFX);
        LogAudioSourceForensics("bundy-loop", _movementLoopAudioSource);
        LogAudioSourceForensics("bundy-loop-near", _movementLoopNearAudioSource);
        LogAudioSourceForensics("bundy-blade-contact", _chainsawContactAudioSource);
    }

    /// <summary>
    /// Reuses a source found by the footstep name, unless that lookup returned the voice or SFX
    /// source itself. Otherwise it creates a dedicated child source. Either way it clears the
    /// profile flag so the vanilla profile is copied onto this source.
    /// </summary>
    private void EnsureFootstepAudioSource()
    {
        if (_footstepAudioSource != null)
        {
            return;
        }

        var source = FindAudioSource(FootstepSourceName);
        // ReferenceEquals compares identity, so footsteps never play through, or overwrite the
        // settings of, the voice or SFX source.
        if (source == null || ReferenceEquals(source, creatureVoice) || ReferenceEquals(source, creatureSFX))
        {
            var footstepSourceObject = new GameObject(FootstepSourceName);
            footstepSourceObject.transform.SetParent(transform, worldPositionStays: false);
            source = footstepSourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
        }

        _footstepAudioSource = source;
        _footstepVanillaProfileApplied = false;
    }

    /// <summary>
    /// Copies vanilla <c>PlayerControllerB.movementAudio</c> into the dedicated footstep source so it
    /// shares mixer, rolloff, spread, priority, occlusion, and effect-bypass flags.
    /// </summary>
    private bool TryApplyVanillaMovementAudioProfile()
    {
        // Returns false while no player movementAudio exists yet, so callers can retry. After one
        // success it returns true without copying again.
        if (_footstepVanillaProfileApplied)
        {
            return true;
        }
        var footstepSource = _footstepAudioSource;
        var template = FindVanillaMovementAudioTemplate();
        if (footstepSource == null || template == null)
        {
            return false;
        }

        footstepSource.outputAudioMixerGroup = template.outputAudioMixerGroup;
        footstepSource.volume = template.volume;
        footstepSource.priority = template.priority;
        footstepSource.dopplerLevel = template.dopplerLevel;
        footstepSource.minDistance = template.minDistance;
        footstepSource.maxDistance = template.maxDistance;
        footstepSource.rolloffMode = template.rolloffMode;
        // The custom rolloff curve is only copied in Custom mode; other modes use Unity's built-in
        // curves.
        if (template.rolloffMode == AudioRolloffMode.Custom)
        {
            var rolloffCurve = template.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            if (rolloffCurve != null)
            {
                footstepSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloffCurve);
            }
        }
        footstepSource.spatialBlend = template.spatialBlend;
        footstepSource.spread = template.spread;
        footstepSource.reverbZoneMix = template.reverbZoneMix;
        footstepSource.panStereo = template.panStereo;
        footstepSource.bypassEffects = template.bypassEffects;
        footstepSource.bypassListenerEffects = template.bypassListenerEffects;
        footstepSource.bypassReverbZones = template.bypassReverbZones;
        footstepSource.spatialize = template.spatialize;
        footstepSource.spatializePostEffects = template.spatializePostEffects;

        // Keeps the footstep source's OccludeAudio in step with the template: it is added, updated
        // or removed.
        var occludePresent = MirrorVanillaOccludeAudio(footstepSource, template.GetComponent<OccludeAudio>());
        _footstepVanillaProfileApplied = true;

        // The profile line is written at most once per instance, even if the source is later
        // recreated and the profile copied again.
        if (!_loggedFootstepProfileMatch)
        {
            _loggedFootstepProfileMatch = true;
            var group = footstepSource.outputAudioMixerGroup;
            WriteFootstepLine(
                $"Footsteps matched vanilla movementAudio: mixer='{(group != null ? group.name : "<none>")}' " +
                $"({(group != null && group.audioMixer != null ? group.audioMixer.name : "<none>")}), volume={footstepSource.volume:F3}, " +
                $"priority={footstepSource.priority}, min={footstepSource.minDistance:F1}, max={footstepSource.maxDistance:F1}, " +
                $"rolloff={footstepSource.rolloffMode}, spatial={footstepSource.spatialBlend:F2}, spread={footstepSource.spread:F0}, " +
                $"doppler={footstepSource.dopplerLevel:F2}, occlude={( occludePresent ? "yes" : "no")}");
        }

        return true;
    }

    /// <summary>
    /// Takes the movementAudio of the first non-null player script that has one. That is not
    /// necessarily the local player.
    /// </summary>
    private static AudioSource? FindVanillaMovementAudioTemplate()
    {
        var allPlayerScripts = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (allPlayerScripts == null)
        {
            return null;
        }

        for (var i = 0; i < allPlayerScripts.Length; i++)
        {
            if (allPlayerScripts[i] != null && allPlayerScripts[i].movementAudio != null)
            {
                return allPlayerScripts[i].movementAudio;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns whether the template carries an OccludeAudio. If it does not, any occluder on the
    /// target is destroyed. useReverb is copied only when the component is first added, while the
    /// low-pass override fields are refreshed on every call.
    /// </summary>
    private static bool MirrorVanillaOccludeAudio(AudioSource target, OccludeAudio? template)
    {
        var component = target.GetComponent<OccludeAudio>();
        if (template == null)
        {
            if (component != null)
            {
                UnityEngine.Object.Destroy(component);
            }
            return false;
        }

        if (component == null)
        {
            component = target.gameObject.AddComponent<OccludeAudio>();
            component.useReverb = template.useReverb;
        }
        component.overridingLowPass = template.overridingLowPass;
        component.lowPassOverride = template.lowPassOverride;
        return true;
    }

    /// <summary>
    /// Runtime-added on-prop sources are constructed with a null group; adopt the resolved mixer when
    /// it arrives later (routed flags are idempotent across calls).
    /// </summary>
    private void AdoptResolvedMixerGroup(AudioSource? source)
    {
        // Fills only a null group and never overrides a group already assigned. Repeat calls are
        // therefore harmless.
        if (source == null || _resolvedAudioMixerGroup == null || source.outputAudioMixerGroup != null)
        {
            return;
        }
        source.outputAudioMixerGroup = _resolvedAudioMixerGroup;
    }

    private static float VoiceOccludedCutoffCeiling
    {
        get
        {
            // Default 2600 Hz, clamped between FinisherGoreMuffleCutoffHz and 4000 Hz; a
            // configured 5000 becomes 4000.
            var configured = BundyPlugin.ModConfig?.BundyVoiceOccludedCutoff?.Value;
            return Mathf.Clamp(configured ?? 2600f, FinisherGoreMuffleCutoffHz, 4000f);
        }
    }

    /// <summary>
    /// Per-tick cutoff update. It needs the air-absorption config and a listener, and it returns
    /// before any work when none of the five occluders exists.
    /// </summary>
    private void UpdateAudioAirAbsorption()
    {
        if (!_cachedConfig.DistanceAirAbsorptionEnabled)
        {
            return;
        }
        var audioListener = StartOfRound.Instance?.audioListener != null
            ? StartOfRound.Instance.audioListener.transform
            : null;
        if (audioListener == null)
        {
            return;
        }

        // Missing OccludeAudio components are looked up again at most every 2 s; once found, they
        // stay cached.
        if (Time.time >= _nextAirAbsorptionResolveAt)
        {
            _nextAirAbsorptionResolveAt = Time.time + 2f;
            if (_voiceOcclude == null && creatureVoice != null)
            {
                _voiceOcclude = creatureVoice.GetComponent<OccludeAudio>();
            }
            if (_sfxOcclude == null && creatureSFX != null)
            {
                _sfxOcclude = creatureSFX.GetComponent<OccludeAudio>();
            }
            if (_loopOcclude == null && _movementLoopAudioSource != null)
            {
                _loopOcclude = _movementLoopAudioSource.GetComponent<OccludeAudio>();
            }
            if (_nearLoopOcclude == null && _movementLoopNearAudioSource != null)
            {
                _nearLoopOcclude = _movementLoopNearAudioSource.GetComponent<OccludeAudio>();
            }
            if (_contactOcclude == null && _chainsawContactAudioSource != null)
            {
                _contactOcclude = _chainsawContactAudioSource.GetComponent<OccludeAudio>();
            }
        }
        // With no occluder, saw range escalation and the voice environment profile are skipped as
        // well, because both are called only past this check.
        if (_voiceOcclude == null && _sfxOcclude == null && _loopOcclude == null
            && _nearLoopOcclude == null && _contactOcclude == null)
        {
            return;
        }

        UpdateSawAudioRangeEscalation();
        UpdateVoiceEnvironmentProfile();

        var listenerPosition = audioListener.position;
        // Distance and occlusion are measured from a fixed 2.2 m above the root, not from the
        // configurable voice anchor.
        var sourcePosition = transform.position + Vector3.up * 2.2f;
        float distance = Vector3.Distance(listenerPosition, sourcePosition);

        // The room-occlusion linecast runs at most four times a second. Between casts the last
        // result in _audioPathOccluded is reused.
        if (Time.time >= _nextAudioOcclusionCheckAt)
        {
            _nextAudioOcclusionCheckAt = Time.time + 0.25f;
            _audioPathOccluded = Physics.Linecast(
                sourcePosition,
                listenerPosition,
                AudioOcclusionRoomMask,
                QueryTriggerInteraction.Ignore);
        }

        // Each source's inverse-distance limit is half of its max distance. Before escalation has
        // set a saw distance, AttackVocalDedupSeconds is passed instead.
        var sawInverseHalf = _currentSawAudioMaxDistance > 0f ? _currentSawAudioMaxDistance * 0.5f : AttackVocalDedupSeconds;
        var voiceInverseHalf = RangeExtensionEnabled ? CurrentVoiceMaxDistance() * 0.5f : AttackVocalDedupSeconds;
        // The unresolved value -1 counts as inside, so the indoor absorption settings apply until
        // the first environment check.
        var voiceInside = _voiceEnvironmentIsInside != 0;
        // The voice gets a lower static ceiling (16 kHz against 20 kHz for the saw sources) and
        // inside/outside-dependent relaxation, with no engine muffle.
        ApplyAirAbsorption(
            _voiceOcclude, distance, staticCeiling: 16000f,
            restHeadroomKhzPerMeter: voiceInside ? 4.5f : 14f, maxRelaxationHz: voiceInside ? 2600f : 4200f,
            inverseDistanceMax: voiceInverseHalf, occludedStaticCeiling: VoiceOccludedCutoffCeiling,
            engineMuffle01: 0f);
        UpdateVoiceDistanceSpread(distance, voiceInside);
        var sawMuffle01 = SawEngineMuffle01;
        ApplyAirAbsorption(
            _sfxOcclude, distance, staticCeiling: 20000f,
            restHeadroomKhzPerMeter: 8f, maxRelaxationHz: 4500f,
            inverseDistanceMax: sawInverseHalf, occludedStaticCeiling: 4000f, engineMuffle01: sawMuffle01);
        ApplyAirAbsorption(
            _loopOcclude, distance, staticCeiling: 20000f,
            restHeadroomKhzPerMeter: 8f, maxRelaxationHz: 4500f,
            inverseDistanceMax: sawInverseHalf, occludedStaticCeiling: 4000f, engineMuffle01: sawMuffle01);
        ApplyAirAbsorption(
            _nearLoopOcclude, distance, staticCeiling: 20000f,
            restHeadroomKhzPerMeter: 8f, maxRelaxationHz: 4500f,
            inverseDistanceMax: GetConfiguredNearFieldMaxDistance() * 0.5f, occludedStaticCeiling: 4000f,
            engineMuffle01: sawMuffle01);
        // The contact emitter uses the saw settings but never takes the engine muffle.
        ApplyAirAbsorption(
            _contactOcclude, distance, staticCeiling: 20000f,
            restHeadroomKhzPerMeter: 8f, maxRelaxationHz: 4500f,
            inverseDistanceMax: GetConfiguredContactMaxDistance() * 0.5f, occludedStaticCeiling: 4000f,
            engineMuffle01: 0f);
    }

    /// <summary>
    /// Widens the saw sources' maxDistance from the configured base toward the escalated reach as the
    /// stranger escalation progresses; re-evaluated every 2 s once mixer routing is applied.
    /// </summary>
    private void UpdateSawAudioRangeEscalation()
    {
        // Does nothing until mixer routing is applied, and then re-evaluates at most every 2 s.
        if (!_audioMixerRoutingApplied || !RangeExtensionEnabled)
        {
            return;
        }
        if (Time.time < _nextAudioRangeEscalationUpdateAt)
        {
            return;
        }
        _nextAudioRangeEscalationUpdateAt = Time.time + 2f;

        var baseReach = GetConfiguredSawBaseMaxDistance();
        // Max keeps the escalated reach from falling below the base. Example: base 40 m, escalated
        // 100 m, progress 0.5 gives a reach of 70 m.
        var escalatedReach = Mathf.Max(baseReach, BundyPlugin.ModConfig?.ChainsawLoopEscalatedMaxDistance?.Value ?? OutsideStateAINodeMaxDistance);
        var outdoorReach = Mathf.Lerp(baseReach, escalatedReach, GetStrangerEscalationProgress());
        // Changes under 0.5 m are skipped, which avoids rewriting maxDistance for tiny progress
        // steps.
        if (Mathf.Abs(outdoorReach - _currentSawAudioMaxDistance) < 0.5f)
        {
            return;
        }

        _currentSawAudioMaxDistance = outdoorReach;
        // The near-field and contact sources keep their own configured distances and are not
        // widened here.
        if (creatureSFX != null)
        {
            creatureSFX.maxDistance = outdoorReach;
        }
        if (_movementLoopAudioSource != null)
        {
            _movementLoopAudioSource.maxDistance = outdoorReach;
        }
        if (_loopChainLayerSource != null)
        {
            _loopChainLayerSource.maxDistance = outdoorReach;
        }
        if (_loopHighLayerSource != null)
        {
            _loopHighLayerSource.maxDistance = outdoorReach;
        }
    }

    private static float VoiceOutdoorRangeScale
    {
        get
        {
            var configured = BundyPlugin.ModConfig?.BundyVoiceOutdoorRangeScale?.Value;
            // The default is LoopModulationAbsoluteMaxPitch, and the result is clamped to 1–2.5.
            return Mathf.Clamp(configured ?? LoopModulationAbsoluteMaxPitch, 1f, 2.5f);
        }
    }

    private float CurrentVoiceMaxDistance()
    {
        var baseDistance = GetConfiguredVoiceMaxDistance();
        // Inside (1) or unresolved (-1) returns the base distance; only outside (0) scales it, so
        // a 30 m base with scale 1.5 gives 45 m.
        if (_voiceEnvironmentIsInside != 0)
        {
            return baseDistance;
        }
        return baseDistance * VoiceOutdoorRangeScale;
    }

    private static bool IsLocalListenerInsideFactory()
    {
        // A dead local player follows the spectated player's inside/outside state.
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null)
        {
            return true; // no local player (menu/spectator edge) — keep indoor profile
        }
        if (local.isInsideFactory)
        {
            return true;
        }
        return local.isPlayerDead
            && local.spectatedPlayerScript != null
            && local.spectatedPlayerScript.isInsideFactory;
    }

    private void UpdateVoiceEnvironmentProfile()
    {
        if (!RangeExtensionEnabled || creatureVoice == null)
        {
            return;
        }
        // maxDistance is written only when the inside/outside state changes, or after routing
        // reset the cache to -1.
        var insideFactory = IsLocalListenerInsideFactory() ? 1 : 0;
        if (insideFactory == _voiceEnvironmentIsInside)
        {
            return;
        }
        _voiceEnvironmentIsInside = insideFactory;
        var voiceMax = CurrentVoiceMaxDistance();
        creatureVoice.maxDistance = voiceMax;
        LogInfo(BundyLogCategory.Audio, 1,
            $"Voice environment profile: listener={(insideFactory == 1 ? "inside" : "outside")}, " +
            $"voiceMax={voiceMax:F1}m (base {GetConfiguredVoiceMaxDistance():F1}m), " +
            $"reverbSendAvailable={insideFactory == 1}.");
    }

    /// <summary>
    /// Source-size spread for close 3-D voice: narrow near the listener, widening with distance up to
    /// a larger cap indoors.
    /// </summary>
    private void UpdateVoiceDistanceSpread(float distance, bool inside)
    {
        if (!VoiceDistanceSpreadEnabled || creatureVoice == null)
        {
            return;
        }
        const float closeSpread = 45f;
        // Outdoors the far target equals closeSpread (45), so the spread runs from VoiceSpreadNear
        // to 45. Indoors it widens toward VoiceSpreadFarInside.
        var insideCap = inside ? VoiceSpreadFarInside : closeSpread;
        // InverseLerp clamps t to 0–1, so distances outside the near/far range hold the end
        // values.
        var t = Mathf.InverseLerp(VoiceSpreadNearMeters, VoiceSpreadFarMeters, distance);
        creatureVoice.spread = Mathf.Lerp(VoiceSpreadNear, insideCap, t);
    }

    /// <summary>
    /// Late audio tick driven by BundyAudioLateTick.
    /// </summary>
    internal void UpdateAudioLate()
    {
        // The late tick only refreshes the distance-based voice reverb.
        UpdateVoiceDistanceReverb();
    }
}
