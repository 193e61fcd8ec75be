/*
 * Sets the audio tuning for the blacksite escalation and normalizes hosted weapon fire clips
 * toward a -1 dBFS peak. Hosted clips come from the upgrades bridge and are snapshotted into a
 * pending set. The shared preparation lane then works that set one clip at a time in load, measure
 * and scale units, and the finished copies are published as the hosted set. Scaled copies, and
 * clips not worth scaling, are cached per source clip so later sets reuse them.
 * NormalizedHostedShots finishes any leftover work synchronously, and the vanilla shotgun's audio
 * range is cached to size weapon sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteAudioPolicy
    {
        internal const float ReferenceDistance = 2f;
        internal const float BatonCueMaxDistance = 15f;
        internal const float BatonLoopMaxDistance = 8f;
        internal const float BatonCueMinDistance = 2f;
        internal const float BatonLoopMinDistance = 1.5f;
        internal const float BatonCueNearFieldPlateau = 3f;
        internal const float BatonCueCarryAtReference = 0.4275170f;
        internal const float BatonLoopCarryAtReference = 0.3f;
        internal const float BatonCueVolume = 1f;
        internal const float BatonLoopVolume = 0.457f;
        internal const float WeaponVoiceCarryFloor = 36f;
        internal const float WeaponSourceMinDistance = 2f;
        internal const float WeaponSourceSpread = 25f;
        internal const int WeaponSourcePriority = 96;
        internal const float ShotPeakCeilingDb = -1f;
        // Normalize copies once; never mutate clips.
        internal static readonly float ShotPeakCeiling = Mathf.Pow(10f, -1f / 20f);
        /// <summary>
        /// A gain between 0.98 and 1.02 is not worth a copy, so the clip is marked unscalable and
        /// used as is.
        /// </summary>
        private const float ShotGainDeadband = 0.02f;
        /// <summary>
        /// Maps each source clip to its normalized copy; TryCachedShot drops any entry whose copy
        /// has been destroyed.
        /// </summary>
        private static readonly Dictionary<AudioClip, AudioClip> ScaledShots =
            new Dictionary<AudioClip, AudioClip>();
        private static readonly HashSet<AudioClip> Unscalable = new HashSet<AudioClip>();
        /// <summary>
        /// Published snapshot of source clips with its index-aligned normalized shots, matched by
        /// reference in TryGetPreparedHostedShots.
        /// </summary>
        private static AudioClip[] _hostedShotSources;
        private static AudioClip[] _hostedShots;
        /// <summary>
        /// In-progress snapshot and its partly filled output, with _nextShot as the cursor into
        /// both; the next three fields are per-clip state that StartPendingShot clears.
        /// </summary>
        private static AudioClip[] _pendingShotSources;
        private static AudioClip[] _pendingShots;
        private static int _nextShot;
        private static bool _pendingLoadIssued;
        /// <summary>
        /// Samples measured for the clip at the cursor, kept between the measure and scale units; a
        /// non-null value means an AudioScale unit is due.
        /// </summary>
        private static float[] _pendingSamples;
        private static float _pendingGain;
        /// <summary>
        /// Unscaled time before which no new bridge probe is made; zero allows an immediate probe.
        /// </summary>
        private static float _nextHostedProbeAt;
        private static int _vanillaGunCatalogId;
        private static string _vanillaGunName = "none";
        private static bool _vanillaGunResolved;
        private static float _vanillaGunRange;
        /// <summary>
        /// Unit chosen by the last NextUnit call, which RunNextUnit then executes, so the lane must
        /// call the two in that order.
        /// </summary>
        private static BlacksitePreparationUnit _hostedUnit = BlacksitePreparationUnit.None;

        private sealed class HostedShotWork : IBlacksitePreparationWork
        {
            public BlacksitePreparationUnit NextUnit()
            {
                return _hostedUnit = NextHostedUnit();
            }

            public double RunNextUnit()
            {
                return RunHostedUnit(_hostedUnit);
            }
        }

        private static readonly HostedShotWork HostedShotUnits = new HostedShotWork();

        /// <summary>
        /// Weapon sources carry at least WeaponVoiceCarryFloor: a vanilla range of 20 gives 36, 50
        /// gives 50, and an unresolved 0 gives 36.
        /// </summary>
        internal static float ResolveWeaponMaxDistance(float vanillaGunMaxDistance)
        {
            return vanillaGunMaxDistance > 0f ?
                Mathf.Max(WeaponVoiceCarryFloor, vanillaGunMaxDistance) :
                WeaponVoiceCarryFloor;
        }

        /// <summary>
        /// Clears all caches and every pending or published shot, rewinds the clip cursor, allows
        /// an immediate probe and resets the lane's round; the vanilla gun range stays cached.
        /// </summary>
        internal static void ResetRunState()
        {
            ScaledShots.Clear();
            Unscalable.Clear();
            _hostedShotSources = null;
            _hostedShots = null;
            _pendingShotSources = null;
            _pendingShots = null;
            StartPendingShot(0);
            _nextHostedProbeAt = 0f;
            BlacksitePreparationLane.Shared.ResetRound();
        }

        /// <summary>
        /// Meant to be called repeatedly. Pending work is continued before any new probe, so a set
        /// that is already snapshotted finishes before the bridge is asked again.
        /// </summary>
        internal static void PrepareRuntimeAudio(bool prepareHostedShots)
        {
            PrepareVanillaGunRange();
            if (!prepareHostedShots) return;
            // One hosted AudioClip is a continuation boundary. Preserve
            // multi-variant cache/publish state, but let its PCM work cross frames.
            int frame = Time.frameCount;
            if (_pendingShotSources != null)
            {
                if (PrepareHostedShotsStep(_pendingShotSources, frame))
                    _nextHostedProbeAt = Time.unscaledTime + BatonLoopMinDistance;
                return;
            }
            if (Time.unscaledTime < _nextHostedProbeAt) return;

            BlacksitePreparationLane lane = BlacksitePreparationLane.Shared;
            // The probe is admitted and charged through the lane like any other unit, so it can be
            // refused for this frame and retried on a later call.
            if (!lane.TryAdmit(BlacksitePreparationOwner.Audio,
                    BlacksitePreparationUnit.AudioProbe, frame)) return;
            // Time the probe only; PCM preparation is timed per clip.
            long probeStarted = Stopwatch.GetTimestamp();
            AudioClip[] hostedSources;
            bool hosted;
            using (new MoonContractTimingScope("Soldier.Audio.Prepare.HostedBridge"))
                hosted = BlacksiteUpgradesWeaponBridge.TryGetFireClips(out hostedSources);
            lane.Charge(BlacksitePreparationUnit.AudioProbe, frame,
                ContractRuntimeFrameBudget.ElapsedMilliseconds(probeStarted));
            if (!hosted)
            {
                _nextHostedProbeAt = Time.unscaledTime + BatonLoopMinDistance;
                return;
            }
            // Empty Fire Variations remain vanilla; a successful empty prep is stored.
            _nextHostedProbeAt = PrepareHostedShotsStep(hostedSources, frame) ?
                Time.unscaledTime + BatonLoopMinDistance : 0f;
        }

        /// <summary>
        /// Null never matches, and an empty set matches without any caching. Otherwise only a
        /// same-order, reference-equal match with the published snapshot succeeds, and it returns
        /// the published array itself.
        /// </summary>
        internal static bool TryGetPreparedHostedShots(
            AudioClip[] sources, out AudioClip[] shots)
        {
            shots = null;
            if (sources == null) return false;
            if (sources.Length == 0)
            {
                shots = Array.Empty<AudioClip>();
                return true;
            }
            if (!SameShotSources(_hostedShotSources, sources)) return false;
            shots = _hostedShots;
            return true;
        }

        /// <summary>
        /// Returns true once the sources are published, whether now or earlier, and false while
        /// work remains or for null. A different pending set is replaced, the lane runs units for
        /// this frame, and then clips the caches can resolve are skipped.
        /// </summary>
        internal static bool PrepareHostedShotsStep(AudioClip[] sources, int frame)
        {
            AudioClip[] prepared;
            if (TryGetPreparedHostedShots(sources, out prepared)) return true;
            if (sources == null) return false;
            EnsurePendingShots(sources);
            BlacksitePreparationLane.Shared.Advance(BlacksitePreparationOwner.Audio,
                HostedShotUnits, frame);
            SettlePendingShots();
            if (_nextShot < _pendingShots.Length) return false;
            PublishPendingShots();
            return true;
        }

        /// <summary>
        /// Resumes the pending set when it matches, otherwise replaces it, and then runs every
        /// remaining clip in this one call.
        /// </summary>
        internal static AudioClip[] NormalizedHostedShots(AudioClip[] sources)
        {
            AudioClip[] prepared;
            if (TryGetPreparedHostedShots(sources, out prepared)) return prepared;
            if (sources == null) return null;

            // Never trust a clip already attached to a hosted component; clone
            // the original component/field inputs, honor the lane's completed
            // indices, then publish normalized copies. No task state is saved.
            long start = Stopwatch.GetTimestamp();
            // Read before EnsurePendingShots can replace the pending set, so the log counts only
            // the clips normalized here.
            bool resumedPending = SameShotSources(_pendingShotSources, sources);
            int resumedCount = resumedPending ? _nextShot : 0;
            using (new MoonContractTimingScope("Soldier.Audio.HostedShots.SynchronousFallback"))
            {
                EnsurePendingShots(sources);
                SettlePendingShots();
                // Each pass advances _nextShot by at least one, so the loop ends; samples already
                // measured by a staged unit are scaled, not measured again.
                while (_nextShot < _pendingShots.Length)
                {
                    if (_pendingSamples != null) ScalePendingShot();
                    else CompletePendingShot(NormalizedShot(_pendingShotSources[_nextShot]));
                    SettlePendingShots();
                }
                PublishPendingShots();
            }
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Blacksite] Hosted MX16A4 shots normalised synchronously (" +
                (resumedPending ? "attached before staged preparation finished" :
                    "attached before staged preparation started") +
                $"): {sources.Length - resumedCount} of {sources.Length} variation(s) in {ContractRuntimeFrameBudget.ElapsedMilliseconds(start):0.00}ms.");
            return _hostedShots;
        }

        private static bool SameShotSources(AudioClip[] snapshot, AudioClip[] sources)
        {
            if (snapshot == null || snapshot.Length != sources.Length) return false;
            for (int i = 0; i < sources.Length; i++)
                if (!ReferenceEquals(snapshot[i], sources[i])) return false;
            return true;
        }

        /// <summary>
        /// The same sources keep their pending progress. A different set discards it, but copies
        /// already made stay in ScaledShots and SettlePendingShots picks them up.
        /// </summary>
        private static void EnsurePendingShots(AudioClip[] sources)
        {
            if (SameShotSources(_pendingShotSources, sources)) return;
            // Snapshot field inputs before normalization, even for empty
            // Fire Variations, so staged work can never overwrite caller state.
            _pendingShotSources = (AudioClip[])sources.Clone();
            _pendingShots = new AudioClip[sources.Length];
            StartPendingShot(0);
        }

        private static void PublishPendingShots()
        {
            _hostedShotSources = _pendingShotSources;
            _hostedShots = _pendingShots;
            _pendingShotSources = null;
            _pendingShots = null;
            StartPendingShot(0);
        }

        /// <summary>
        /// Per-clip state is cleared whenever the cursor moves, so neither a load flag nor measured
        /// samples carries over to the next clip.
        /// </summary>
        private static void StartPendingShot(int index)
        {
            _nextShot = index;
            _pendingLoadIssued = false;
            _pendingSamples = null;
        }

        private static void CompletePendingShot(AudioClip shot)
        {
            _pendingShots[_nextShot] = shot;
            StartPendingShot(_nextShot + 1);
        }

        /// <summary>
        /// Moves past null sources and clips the caches already resolve. It stops at the first clip
        /// that needs work, or while measured samples wait to be scaled.
        /// </summary>
        private static void SettlePendingShots()
        {
            if (_pendingShots == null) return;
            while (_nextShot < _pendingShots.Length && _pendingSamples == null)
            {
                AudioClip clip = _pendingShotSources[_nextShot];
                if (clip == null) { CompletePendingShot(null); continue; }
                AudioClip normalized;
                if (!TryCachedShot(clip, out normalized)) return;
                CompletePendingShot(normalized);
            }
        }

        /// <summary>
        /// Scale is chosen when samples are waiting, and load is chosen once if data is unloaded.
        /// None is returned while the clip is loading, so the lane waits; otherwise the unit is
        /// measure. A clip still unloaded after its load was issued goes to measure, where
        /// ReadSamples tries the load again and marks the clip unscalable if that fails.
        /// </summary>
        private static BlacksitePreparationUnit NextHostedUnit()
        {
            SettlePendingShots();
            if (_pendingShots == null || _nextShot >= _pendingShots.Length)
                return BlacksitePreparationUnit.None;
            if (_pendingSamples != null) return BlacksitePreparationUnit.AudioScale;

            AudioClip clip = _pendingShotSources[_nextShot];
            if (!_pendingLoadIssued &&
                clip.loadState == AudioDataLoadState.Unloaded)
                return BlacksitePreparationUnit.AudioLoad;
            return clip.loadState != AudioDataLoadState.Loading ?
                BlacksitePreparationUnit.AudioMeasure : BlacksitePreparationUnit.None;
        }

        /// <summary>
        /// Returns the elapsed milliseconds for the lane to charge; None matches no case and
        /// reports only the switch time.
        /// </summary>
        private static double RunHostedUnit(BlacksitePreparationUnit unit)
        {
            long start = Stopwatch.GetTimestamp();
            switch (unit)
            {
                case BlacksitePreparationUnit.AudioLoad:
                    using (new MoonContractTimingScope("Soldier.Audio.Prepare.HostedClip.Load"))
                        _pendingShotSources[_nextShot].LoadAudioData();
                    _pendingLoadIssued = true;
                    break;
                case BlacksitePreparationUnit.AudioMeasure:
                    using (new MoonContractTimingScope("Soldier.Audio.Prepare.HostedClip.Measure"))
                        MeasurePendingShot();
                    break;
                case BlacksitePreparationUnit.AudioScale:
                    using (new MoonContractTimingScope("Soldier.Audio.Prepare.HostedClip.Scale"))
                        ScalePendingShot();
                    break;
            }
            return ContractRuntimeFrameBudget.ElapsedMilliseconds(start);
        }

        /// <summary>
        /// A clip not worth scaling completes as itself. Otherwise the samples and gain wait for a
        /// separate AudioScale unit, which splits the two passes across lane slices.
        /// </summary>
        private static void MeasurePendingShot()
        {
            AudioClip clip = _pendingShotSources[_nextShot];
            float[] samples;
            float gain;
            if (!MeasureShot(clip, out samples, out gain)) CompletePendingShot(clip);
            else { _pendingSamples = samples; _pendingGain = gain; }
        }

        private static void ScalePendingShot()
        {
            AudioClip clip = _pendingShotSources[_nextShot];
            float[] samples = _pendingSamples;
            _pendingSamples = null;
            CompletePendingShot(clip == null ? null : ScaledCopy(clip, samples, _pendingGain));
        }

        /// <summary>
        /// True when the clip needs no work: either a live cached copy exists, or the clip itself
        /// is returned because it is marked unscalable. A destroyed copy compares equal to null in
        /// Unity, so its entry is removed and the clip is measured again.
        /// </summary>
        private static bool TryCachedShot(AudioClip clip, out AudioClip shot)
        {
            if (ScaledShots.TryGetValue(clip, out shot))
            {
                if (shot != null) return true;
                ScaledShots.Remove(clip);
            }
            shot = clip;
            return Unscalable.Contains(clip);
        }

        /// <summary>
        /// Returns true, with samples and gain, only when a copy is worth making. A peak of 0.5
        /// gives 0.8913/0.5 ≈ 1.78 (+5.0 dB) and is scaled. A peak of 0.9 gives 0.990, inside the
        /// deadband, so the clip is marked unscalable. Peaks at or below 0.0001 count as silent,
        /// and the RMS only feeds the log.
        /// </summary>
        private static bool MeasureShot(AudioClip clip, out float[] samples, out float gain)
        {
            gain = 1f;
            samples = ReadSamples(clip);
            if (samples == null) { Unscalable.Add(clip); return false; }

            float peak = 0f;
            // RMS accumulates in double for a stable full-clip pass over all channels.
            double squares = 0d;
            for (int i = 0; i < samples.Length; i++)
            {
                float value = samples[i];
                float magnitude = value < 0f ? -value : value;
                if (magnitude > peak) peak = magnitude;
                squares += (double)value * value;
            }
            float rms = samples.Length != 0 ? (float)Math.Sqrt(squares / samples.Length) : 0f;
            if (peak <= 0.0001f) { Unscalable.Add(clip); samples = null; return false; }
            gain = ShotPeakCeiling / peak;
            LogShotMeasurement(clip, peak, rms, gain);
            if (Mathf.Abs(gain - 1f) <= ShotGainDeadband)
            { Unscalable.Add(clip); samples = null; return false; }
            return true;
        }

        /// <summary>
        /// Returns interleaved data sized samples × channels, so 48000 stereo frames give 96000
        /// floats, or null when the clip is empty, fails to load or cannot be read.
        /// </summary>
        private static float[] ReadSamples(AudioClip clip)
        {
            if (clip == null || clip.samples <= 0 || clip.channels <= 0) return null;
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData()) return null;
            float[] samples = new float[clip.samples * clip.channels];
            return clip.GetData(samples, 0) ? samples : null;
        }

        /// <summary>
        /// Scales the measured buffer in place; since the gain maps the peak onto the ceiling, the
        /// clamp only trims rounding overshoot. The copy keeps the length, channels and frequency,
        /// is not streamed, and is cached against its source.
        /// </summary>
        private static AudioClip ScaledCopy(AudioClip clip, float[] data, float gain)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = Mathf.Clamp(data[i] * gain, -ShotPeakCeiling, ShotPeakCeiling);
            AudioClip normalized = AudioClip.Create(clip.name + " (#929 -1dBFS)",
                clip.samples, clip.channels, clip.frequency, false);
            normalized.SetData(data, 0);
            ScaledShots[clip] = normalized;
            return normalized;
        }

        // Runtime resolution of a source clip to its normalized copy; returns the
        // clip itself whenever no safe scaled copy exists or can be created.
        internal static AudioClip NormalizedShot(AudioClip clip)
        {
            if (clip == null) return null;
            AudioClip shot;
            // Takes the same cache and measure path as the staged units, in one call; measuring
            // also records unscalable clips, so repeat calls stay cheap.
            if (TryCachedShot(clip, out shot)) return shot;
            float[] samples;
            float gain;
            return MeasureShot(clip, out samples, out gain) ?
                ScaledCopy(clip, samples, gain) : clip;
        }

        private static void LogShotMeasurement(
            AudioClip clip, float peak, float rms, float gain)
        {
            if (!BlacksiteDiagnostics.Enabled) return;
            BlacksiteDiagnostics.Log("Audio",
                $"event=shotClip, clip={clip.name}, channels={clip.channels}, frequency={clip.frequency}, " +
                $"samples={clip.samples}, peak={Db(peak):0.00}, rms={Db(rms):0.00}, gain={Db(gain):+0.00;-0.00}, " +
                $"scaledPeak={Db(peak * gain):0.00}, ceiling={ShotPeakCeilingDb:0.00}");
        }

        /// <summary>
        /// Converts amplitude to decibels relative to full scale, so 0.5 gives about -6.02;
        /// non-positive amplitudes log as -999.
        /// </summary>
        private static float Db(float amplitude)
        {
            return amplitude > 0f ? 20f * Mathf.Log10(amplitude) : -999f;
        }

        /// <summary>
        /// Returns null for a null source and otherwise applies the facility carry profile at the
        /// resolved max distance. The settings before and after are read only for the diagnostic
        /// log.
        /// </summary>
        internal static ContractAudioPropagation ConfigureWeaponSource(
            AudioSource source, int memberIndex)
        {
            if (source == null) return null;
            using (new MoonContractTimingScope("Soldier.Audio.ConfigureWeaponSource"))
            {
            float vanillaGunMaxDistance = _vanillaGunRange;
            string vanillaGunName = _vanillaGunName;
            float maxDistance = ResolveWeaponMaxDistance(vanillaGunMaxDistance);
            string mixerBefore = source.outputAudioMixerGroup != null ?
                source.outputAudioMixerGroup.name : "none";
            AudioRolloffMode rolloffBefore = source.rolloffMode;
            float minBefore = source.minDistance;
            float maxBefore = source.maxDistance;
            float volumeBefore = source.volume;
            bool reverbBefore = source.GetComponent<OccludeAudio>() != null;
            ContractAudioPropagation propagation = ContractSpatialAudio.ApplyFacilityCarryProfile(
                source, maxDistance, WeaponSourceMinDistance, WeaponSourceSpread,
                WeaponSourcePriority);
            if (!BlacksiteDiagnostics.Enabled) return propagation;
            OccludeAudio occlude = source.GetComponent<OccludeAudio>();
            BlacksiteDiagnostics.Log("Audio",
                $"event=weaponSource, member={memberIndex}, " +
                $"mixerBefore={mixerBefore}, rolloffBefore={rolloffBefore}, " +
                $"minBefore={minBefore:0.00}, maxBefore={maxBefore:0.00}, volumeBefore={volumeBefore:0.00}, " +
                $"occludeBefore={reverbBefore}, " +
                $"mixerAfter={(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none")}, " +
                $"rolloffAfter={source.rolloffMode}, " +
                $"minAfter={source.minDistance:0.00}, maxAfter={source.maxDistance:0.00}, volumeAfter={source.volume:0.00}, " +
                $"reverb={(occlude != null ? occlude.useReverb : false)}, vanillaGun={vanillaGunName}, " +
                $"vanillaGunMax={vanillaGunMaxDistance:0.00}, floor={WeaponVoiceCarryFloor:0.00}");
            return propagation;
            }
        }

        /// <summary>
        /// Resolves once per item catalog instance. It takes the first catalog item whose prefab
        /// has a ShotgunItem with a shoot AudioSource, or failing that, the first such gun among
        /// loaded objects. The catalog is marked resolved even when none is found; the range then
        /// stays 0, and the weapon floor applies without a rescan.
        /// </summary>
        internal static void PrepareVanillaGunRange()
        {
            AllItemsList items = StartOfRound.Instance?.allItemsList;
            // Nothing is cached without a populated catalog, so the lookup runs again on the next
            // call.
            if (items == null || items.itemsList == null || items.itemsList.Count == 0) return;
            int catalogId = items.GetInstanceID();
            if (_vanillaGunResolved && _vanillaGunCatalogId == catalogId) return;
            using (new MoonContractTimingScope("Soldier.Audio.Prepare.VanillaGunLookup"))
            {
            _vanillaGunName = "none";
            _vanillaGunRange = 0f;
            using (new MoonContractTimingScope("Soldier.Audio.Prepare.VanillaGunCatalog"))
                for (int i = 0; i < items.itemsList.Count; i++)
                {
                    Item item = items.itemsList[i];
                    if (item == null || item.spawnPrefab == null) continue;
                    ShotgunItem gun = item.spawnPrefab.GetComponent<ShotgunItem>();
                    if (gun == null || gun.gunShootAudio == null) continue;
                    _vanillaGunName = gun.name;
                    _vanillaGunRange = gun.gunShootAudio.maxDistance;
                    break;
                }
            if (_vanillaGunName == "none")
            {
                ShotgunItem[] cachedGuns;
                using (new MoonContractTimingScope("Soldier.Audio.Prepare.VanillaGunFallbackScan"))
                    cachedGuns = Resources.FindObjectsOfTypeAll<ShotgunItem>();
                if (cachedGuns != null)
                    for (int i = 0; i < cachedGuns.Length; i++)
                    {
                        ShotgunItem gun = cachedGuns[i];
                        if (gun == null || gun.gunShootAudio == null) continue;
                        _vanillaGunName = gun.name;
                        _vanillaGunRange = gun.gunShootAudio.maxDistance;
                        break;
                    }
            }
            _vanillaGunCatalogId = catalogId;
            _vanillaGunResolved = true;
            }
        }
    }
}
