/*
 * Sets up Unity AudioSources as 3D sounds with a custom distance falloff, then filters them by
 * occlusion and air absorption. ContractSpatialAudio finds a mixer group in live game audio and
 * caches it. It then sets each source's spatial settings and rolloff curve, attaches an
 * OccludeAudio component, and returns a ContractAudioPropagation for that source. The caller must
 * call Tick on that object regularly. Tick raycasts between source and listener at most four times
 * a second and writes a low-pass cutoff into the OccludeAudio override, using an absorption
 * profile for the distance constants when the path is clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace TelviVia.Contracts._Shared;

internal static class ContractSpatialAudio
{
    /// <summary>
    /// Shared by every configured source until ResetRunState clears it.
    /// </summary>
    private static AudioMixerGroup _mixerGroup;

    internal static AudioMixerGroup ResolveMixerGroup()
    {
        // Only a non-null result is cached, so a failed lookup is tried again on the next call.
        if (_mixerGroup != null) return _mixerGroup;

        // Lazy: resolve only after a match has gone live.
        List<EnemyAI> enemies = RoundManager.Instance?.SpawnedEnemies;
        // Takes the mixer group of the first spawned enemy voice that has one, so these sounds
        // share the routing of creature voices.
        if (enemies != null)
        {
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (enemy != null && enemy.creatureVoice != null &&
                    enemy.creatureVoice.outputAudioMixerGroup != null)
                {
                    _mixerGroup = enemy.creatureVoice.outputAudioMixerGroup;
                    return _mixerGroup;
                }
            }
        }
        SoundManager sound = SoundManager.Instance;
        // Returns null before anything is cached; ApplyCarryProfileCore then leaves the source's
        // group unchanged, and Tick tries again later.
        if (sound == null) return null;
        if (sound.diageticMixer != null)
        {
            // Groups are tried in order, "SFX", then "Master", then the ambience source's group,
            // and the first match wins.
            AudioMixerGroup[] groups = sound.diageticMixer.FindMatchingGroups("SFX");
            if (groups != null && groups.Length > 0) { _mixerGroup = groups[0]; return _mixerGroup; }
            groups = sound.diageticMixer.FindMatchingGroups("Master");
            if (groups != null && groups.Length > 0) { _mixerGroup = groups[0]; return _mixerGroup; }
        }
        if (sound.ambienceAudio != null && sound.ambienceAudio.outputAudioMixerGroup != null)
            _mixerGroup = sound.ambienceAudio.outputAudioMixerGroup;
        return _mixerGroup;
    }

    /// <summary>
    /// Clears the cached group so the next ResolveMixerGroup call searches again.
    /// </summary>
    internal static void ResetRunState() => _mixerGroup = null;

    internal static ContractAudioPropagation ApplyFacilityCarryProfile(
        AudioSource source,
        float maxDistance,
        float minDistance = 2f,
        float spread = 25f,
        int priority = 110)
    {
        // No near-field plateau, and a null absorption makes ContractAudioPropagation fall back to
        // Broadband.
        return ApplyCarryProfileCore(
            source, maxDistance, minDistance, spread, priority,
            nearFieldPlateauMeters: 0f, absorption: null);
    }

    internal static ContractAudioPropagation ApplyNearFieldCarryProfile(
        AudioSource source,
        float maxDistance,
        float minDistance,
        float nearFieldPlateauMeters,
        ContractAudioAbsorptionProfile absorption = null,
        float spread = 25f,
        int priority = 110)
    {
        return ApplyCarryProfileCore(
            source, maxDistance, minDistance, spread, priority,
            nearFieldPlateauMeters, absorption);
    }

    private static ContractAudioPropagation ApplyCarryProfileCore(
        AudioSource source,
        float maxDistance,
        float minDistance,
        float spread,
        int priority,
        float nearFieldPlateauMeters,
        ContractAudioAbsorptionProfile absorption)
    {
        // A null source gives a null propagation, so callers must check the result before ticking
        // it.
        if (source == null) return null;
        AudioMixerGroup group = ResolveMixerGroup();
        if (group != null) source.outputAudioMixerGroup = group;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.spread = spread;
        source.priority = priority;
        // Custom rolloff makes Unity use the curve set below, whose time axis is distance as a
        // fraction of maxDistance.
        source.rolloffMode = AudioRolloffMode.Custom;

        // The plateau is turned into a fraction of the range: 6 m with maxDistance 30 gives 0.2. A
        // maxDistance of 0.01 or less gives no plateau.
        float plateauFraction = maxDistance > 0.01f
            ? nearFieldPlateauMeters / maxDistance
            : 0f;
        source.SetCustomCurve(
            AudioSourceCurveType.CustomRolloff,
            plateauFraction > 0.001f
                ? BuildNearFieldCarryFalloffCurve(plateauFraction)
                : BuildCarryFalloffCurve());

        // Reuses an existing OccludeAudio or adds one, and Tick later writes its low-pass
        // override.
        OccludeAudio occlude = source.GetComponent<OccludeAudio>();
        if (occlude == null) occlude = source.gameObject.AddComponent<OccludeAudio>();
        if (occlude != null) occlude.useReverb = true;
        return new ContractAudioPropagation(source, occlude, absorption);
    }

    internal static AnimationCurve BuildCarryFalloffCurve()
    {
        return new AnimationCurve(CarryFalloffKeys());
    }

    /// <summary>
    /// Time is the fraction of maxDistance and value is volume: half volume at 10% of the range, a
    /// quiet shelf near 0.13–0.15 between 42% and 75%, then silence at full range.
    /// </summary>
    private static Keyframe[] CarryFalloffKeys()
    {
        return new[]
        {
            new Keyframe(0.00f, 1.00f, 0f,      -5f),
            new Keyframe(0.10f, 0.50f, -2.6f,   -2.6f),
            new Keyframe(0.25f, 0.30f, -0.9f,   -0.9f),
            new Keyframe(0.42f, 0.15f, -0.35f,  -0.35f),
            new Keyframe(0.75f, 0.13f, -0.03f,  -0.03f),
            new Keyframe(1.00f, 0.00f, -0.65f,  0f),
        };
    }

    internal static AnimationCurve BuildNearFieldCarryFalloffCurve(float nearFieldPlateau)
    {
        Keyframe[] source = CarryFalloffKeys();
        // Plateaus above 60% of the range are clamped to 0.6, which keeps at least 40% of the
        // range for the falloff.
        float plateau = Mathf.Clamp(nearFieldPlateau, 0f, 0.60f);
        if (plateau <= 0.001f)
            return new AnimationCurve(source);

        // An extra flat key at time 0 holds full volume, and the base curve is squeezed into the
        // range after the plateau. With plateau 0.2, remaining is 0.8: the key at 0.10 moves to
        // 0.28, and its tangents of -2.6 become -3.25, because compressing time by 0.8 steepens
        // slopes by 1/0.8.
        float remaining = 1f - plateau;
        Keyframe[] keys = new Keyframe[source.Length + 1];
        keys[0] = new Keyframe(0f, 1f, 0f, 0f);
        for (int i = 0; i < source.Length; i++)
        {
            Keyframe key = source[i];
            // The first base key's in-tangent is set to zero, so the join with the flat plateau
            // has no slope.
            keys[i + 1] = new Keyframe(
                plateau + key.time * remaining,
                key.value,
                i == 0 ? 0f : key.inTangent / remaining,
                key.outTangent / remaining);
        }
        return new AnimationCurve(keys);
    }
}

internal sealed class ContractAudioAbsorptionProfile
{
    /// <summary>
    /// Broadband starts lowering the cutoff 2 m out, halves it every 8 m and stops at 4.5 kHz;
    /// NearFieldTransient keeps highs longer, with onset 3.5 m, halving every 14 m and a 7 kHz
    /// floor.
    /// </summary>
    internal static readonly ContractAudioAbsorptionProfile Broadband =
        new ContractAudioAbsorptionProfile(
            baseCutoffHz: 20000f,
            halvingMeters: 8f,
            minCutoffHz: 4500f,
            onsetMeters: 2f);

    internal static readonly ContractAudioAbsorptionProfile NearFieldTransient =
        new ContractAudioAbsorptionProfile(
            baseCutoffHz: 20000f,
            halvingMeters: 14f,
            minCutoffHz: 7000f,
            onsetMeters: 3.5f);

    internal readonly float BaseCutoffHz;
    internal readonly float HalvingMeters;
    internal readonly float MinCutoffHz;
    internal readonly float OnsetMeters;

    internal ContractAudioAbsorptionProfile(
        float baseCutoffHz,
        float halvingMeters,
        float minCutoffHz,
        float onsetMeters)
    {
        BaseCutoffHz = baseCutoffHz;
        HalvingMeters = halvingMeters;
        MinCutoffHz = minCutoffHz;
        OnsetMeters = onsetMeters;
    }
}

internal sealed class ContractAudioPropagation
{
    /// <summary>
    /// Range the cutoff is clamped to while the path is occluded, in Hz.
    /// </summary>
    private const float OccludedFloorHz = 900f;
    private const float OccludedCeilingHz = 4000f;
    private const float OcclusionRecheckSeconds = 0.25f;
    /// <summary>
    /// Layer mask passed to Linecast: only colliders on its layers block the path, and trigger
    /// colliders are ignored.
    /// </summary>
    private const int OcclusionMask = 256;

    private readonly AudioSource _source;
    private readonly OccludeAudio _occlude;
    private readonly ContractAudioAbsorptionProfile _absorption;

    /// <summary>
    /// The Linecast result is cached between checks, while the cutoff still follows distance on
    /// every tick.
    /// </summary>
    private float _nextOcclusionCheckAt;
    private bool _pathOccluded;

    internal ContractAudioPropagation(
        AudioSource source,
        OccludeAudio occlude,
        ContractAudioAbsorptionProfile absorption = null)
    {
        _source = source;
        _occlude = occlude;
        _absorption = absorption ?? ContractAudioAbsorptionProfile.Broadband;
    }

    internal void Tick()
    {
        // Does nothing once the source or its OccludeAudio has been destroyed.
        if (_source == null || _occlude == null) return;
        // Sources set up before a mixer group was found get one here once the lookup succeeds.
        if (_source.outputAudioMixerGroup == null)
        {
            AudioMixerGroup group = ContractSpatialAudio.ResolveMixerGroup();
            if (group != null) _source.outputAudioMixerGroup = group;
        }
        Transform listener = StartOfRound.Instance?.audioListener != null
            ? StartOfRound.Instance.audioListener.transform
            : null;
        // Without a listener the previous override stays in place.
        if (listener == null) return;

        Vector3 sourcePos = _source.transform.position;
        float distance = Vector3.Distance(listener.position, sourcePos);

        if (Time.time >= _nextOcclusionCheckAt)
        {
            _nextOcclusionCheckAt = Time.time + OcclusionRecheckSeconds;
            _pathOccluded = Physics.Linecast(
                sourcePos, listener.position, OcclusionMask, QueryTriggerInteraction.Ignore);
        }

        float targetCutoff;
        if (_pathOccluded)
        {
            // A wall between source and listener is the room geometry swallowing
            // it — scaled against the contract's own range so the muffle keeps
            // its shape on every curve shape and distance profile.
            float softAt = Mathf.Max(1f, _source.maxDistance * 0.5f);
            targetCutoff = Mathf.Clamp(
                2500f / Mathf.Max(0.1f, distance / softAt),
                OccludedFloorHz, OccludedCeilingHz);
        }
        else
        {
            // Clear path: the open air still absorbs. Past this contract's
            // onset distance the cutoff decays — halving per contract step —
            // from a fully open 20 kHz, so a cue that leaves the plateau
            // sheds its crisp highs instead of playing dry while it fades.
            targetCutoff = Mathf.Clamp(
                _absorption.BaseCutoffHz *
                    Mathf.Pow(0.5f, Mathf.Max(0f, distance - _absorption.OnsetMeters) /
                        _absorption.HalvingMeters),
                _absorption.MinCutoffHz, _absorption.BaseCutoffHz);
        }

        // The override flag and value are written on every tick, so the cutoff follows the latest
        // distance and occlusion result.
        _occlude.overridingLowPass = true;
        _occlude.lowPassOverride = targetCutoff;

    }
}
