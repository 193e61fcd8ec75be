/*
 * Sets up how this enemy sounds and how its body is prepared for hits and cosmetics. Audio routing
 * gives each AudioSource a mixer group, a fully 3D custom rolloff curve chosen by
 * BundyAudioProfile, and an optional OccludeAudio. Per-frame helpers then retune the voice reverb
 * from listener distance and set the OccludeAudio low-pass cutoff from distance, occlusion and
 * muffling. The Ensure methods look for an existing child or component before creating one, so
 * repeated calls reuse what is already there. Skin tinting instances renderer materials, prepares
 * skin materials for decals and stores a pass/fail verdict, and ForceSkinDecalProbe places test
 * decals on named bones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Core;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Turns listener distance into distT between 0 and 1 and lerps each reverb parameter from
        /// it, using one set of values inside the factory and another outside. For example, with a
        /// dry distance of 5 m, a wet distance of 25 m and a listener 15 m away, distT is 0.5 and
        /// the inside room level is Lerp(-4500, -1400, 0.5) = -2950 mB.
        /// </summary>
        private void UpdateVoiceDistanceReverb()
        {
            // Returns before touching the filter, so a disabled or dead voice keeps whatever
            // reverb settings it last received.
            if (!VoiceDistanceReverbEnabled || creatureVoice == null || isEnemyDead)
            {
                return;
            }
            // The filter is looked up once and cached in _voiceReverb. If the voice object has
            // none, every call returns here, because this method never adds a filter.
            if (_voiceReverb == null)
            {
                _voiceReverb = creatureVoice.GetComponent<AudioReverbFilter>();
                if (_voiceReverb == null) return;
            }
            // If StartOfRound or its audio listener is missing, nothing changes this frame.
            Transform listener = StartOfRound.Instance?.audioListener != null
                ? StartOfRound.Instance.audioListener.transform : null;
            if (listener == null)
            {
                return;
            }
            float dist = Vector3.Distance(listener.position, creatureVoice.transform.position);
            // distT is 0 at or inside VoiceReverbDryMeters and 1 at or beyond
            // VoiceReverbWetMeters.
            float distT = Mathf.Clamp01(Mathf.InverseLerp(VoiceReverbDryMeters, VoiceReverbWetMeters, dist));
            bool insideFactory = IsLocalListenerInsideFactory();
            // These are set on every call, so the filter is re-enabled and the User preset makes
            // the custom values below define the reverb. A dryLevel of 0 mB leaves the direct
            // signal unattenuated.
            _voiceReverb.enabled = true;
            _voiceReverb.reverbPreset = AudioReverbPreset.User;
            _voiceReverb.dryLevel = 0f;
            if (insideFactory)
            {
                // Inside the factory, room level rises from -4500 to -1400 mB and reverb level
                // from -2000 to +200 mB as distT goes from 0 to 1, so a distant voice sounds
                // wetter. roomHF falls from -900 to -2200, so far tails also lose more treble.
                _voiceReverb.room = Mathf.Lerp(-4500f, -1400f, distT);
                _voiceReverb.roomHF = Mathf.Lerp(-900f, -2200f, distT);
                _voiceReverb.decayTime = Mathf.Lerp(0.55f, 1.5f, distT);
                _voiceReverb.decayHFRatio = 0.55f;
                _voiceReverb.reflectionsLevel = Mathf.Lerp(-1500f, -600f, distT);
                _voiceReverb.reflectionsDelay = 0.012f;
                _voiceReverb.reverbLevel = Mathf.Lerp(-2000f, 200f, distT);
                _voiceReverb.reverbDelay = 0.022f;
                _voiceReverb.diffusion = 100f;
                _voiceReverb.density = 100f;
            }
            else
            {
                // Outside, the levels are lower, decay is shorter (0.35 to 0.9 s) and roomHF is
                // fixed. Lower diffusion and density give a sparser tail than the factory
                // settings.
                _voiceReverb.room = Mathf.Lerp(-6000f, -2400f, distT);
                _voiceReverb.roomHF = -600f;
                _voiceReverb.decayTime = Mathf.Lerp(0.35f, 0.9f, distT);
                _voiceReverb.decayHFRatio = 0.85f;
                _voiceReverb.reflectionsLevel = Mathf.Lerp(-2000f, -900f, distT);
                _voiceReverb.reflectionsDelay = 0.03f;
                _voiceReverb.reverbLevel = Mathf.Lerp(-3000f, -300f, distT);
                _voiceReverb.reverbDelay = 0.045f;
                _voiceReverb.diffusion = 60f;
                _voiceReverb.density = 40f;
            }
        }


        /// <summary>
        /// Works out a low-pass cutoff t in Hz and hands it to OccludeAudio as an override.
        /// Open-path example: with staticCeiling 20000, restHeadroomKhzPerMeter 0.5 and
        /// maxRelaxationHz 8000, a distance of 12 m lowers the cutoff by 0.5*1000*10 = 5000, giving
        /// 15000 Hz. At 30 m the raw drop of 14000 is capped at 8000, giving 12000 Hz.
        /// </summary>
        private void ApplyAirAbsorption(OccludeAudio occlude, float distance, float staticCeiling, float restHeadroomKhzPerMeter, float maxRelaxationHz, float inverseDistanceMax, float occludedStaticCeiling = 4000f, float engineMuffle01 = 0f)
        {
            if (occlude == null)
            {
                return;
            }
            float t;
            // _audioPathOccluded is instance state that this method reads but never writes.
            if (_audioPathOccluded)
            {
                // Occluded path ignores the normal halving: cutoff is 2500 Hz scaled by
                // inverseDistanceMax / distance, held between 900 Hz and the ceiling. With a
                // half-max distance of 10 m, at 5 m this gives 5000 clamped to 4000, and at 25 m
                // it gives 1000. The 0.1 floor on the ratio keeps a zero distance from dividing by
                // zero.
                t = Mathf.Clamp(2500f / Mathf.Max(0.1f, distance / inverseDistanceMax), 900f, Mathf.Max(900f, occludedStaticCeiling));
            }
            else
            {
                // Open path lowers the cutoff from the static ceiling by restHeadroomKhzPerMeter for
                // every metre beyond the first 2 m, by at most maxRelaxationHz.
                t = staticCeiling - Mathf.Min(Mathf.Max(0f, maxRelaxationHz), restHeadroomKhzPerMeter * 1000f * Mathf.Max(0f, distance - 2f));
            }
            // Values at or below 0.001 skip muffling, so a tiny muffle amount leaves the cutoff
            // exactly unchanged.
            if (engineMuffle01 > 0.001f)
            {
                // Muffling can only lower the cutoff. Min keeps a gore cutoff higher than the
                // current value from brightening the sound, and engineMuffle01 is clamped so values
                // above 1 do not overshoot.
                t = Mathf.Min(t, Mathf.Lerp(t, FinisherGoreMuffleCutoffHz, Mathf.Clamp01(engineMuffle01)));
            }
            // Setting overridingLowPass makes OccludeAudio use lowPassOverride. Both are written
            // on every call, so the last call in a frame decides the cutoff.
            occlude.overridingLowPass = true;
            occlude.lowPassOverride = t;
        }


        /// <summary>
        /// Writes one log line describing how an AudioSource is routed and spatialised, or
        /// "&lt;null&gt;" if there is no source.
        /// </summary>
        private void LogAudioSourceForensics(string label, AudioSource source)
        {
            if (source == null)
            {
                LogInfo($"AudioForensics {label}: <null>");
                return;
            }
            string curveSummary = "n/a";
            // The rolloff curve is sampled at five normalized distances only for Custom rolloff.
            // Any other mode is logged as "n/a".
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                if (curve != null)
                {
                    curveSummary = $"{curve.Evaluate(0f):F2}/{curve.Evaluate(0.25f):F2}/{curve.Evaluate(0.5f):F2}/{curve.Evaluate(0.75f):F2}/{curve.Evaluate(1f):F2}";
                }
            }
            // The OccludeAudio check also reports its useReverb flag. heightAboveRoot below is the
            // source's world y minus this enemy's root y.
            OccludeAudio occlude = source.GetComponent<OccludeAudio>();
            LogInfo(
                $"AudioForensics {label}: obj={source.gameObject.name}, mixer={(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "<none>")}, " +
                $"spatialBlend={source.spatialBlend:F2}, vol={source.volume:F2}, prio={source.priority}, " +
                $"min={source.minDistance:F1}, max={source.maxDistance:F1}, rolloff={source.rolloffMode}, " +
                $"curve@0/.25/.5/.75/1={curveSummary}, spread={source.spread:F0}, doppler={source.dopplerLevel:F2}, " +
                $"occlude={(occlude != null ? $"yes(reverb={occlude.useReverb})" : "no")}, " +
                $"lowpass={(source.GetComponent<AudioLowPassFilter>() != null)}, reverbFilter={(source.GetComponent<AudioReverbFilter>() != null)}, " +
                $"parent={(source.transform.parent != null ? source.transform.parent.name : "<root>")}, " +
                $"worldPos={FormatVector(source.transform.position)}, heightAboveRoot={(source.transform.position.y - transform.position.y):F2}");
        }


        /// <summary>
        /// Returns false only when source is null. If _resolvedAudioMixerGroup is unset, the source
        /// keeps its current mixer group.
        /// </summary>
        private bool ApplyMixerRoutingToSource(AudioSource source, BundyAudioProfile profile, bool addOcclude)
        {
            if (source == null)
            {
                return false;
            }
            if (_resolvedAudioMixerGroup != null)
            {
                source.outputAudioMixerGroup = _resolvedAudioMixerGroup;
            }
            ApplyBundySpatialProfile(source, profile);
            // An OccludeAudio is added only when requested and none is present, so repeated
            // routing never stacks components.
            if (addOcclude && source.GetComponent<OccludeAudio>() == null)
            {
                OccludeAudio occlude = source.gameObject.AddComponent<OccludeAudio>();
                occlude.useReverb = true;
            }
            return true;
        }

        /// <summary>
        /// Every profile starts fully 3D with no doppler and the fast falloff curve. The switch
        /// then sets distances, spread and priority. Saw keeps the fast curve when range extension
        /// is off, and the other three profiles replace it. Unity maps the custom rolloff curve
        /// over 0 to maxDistance, so for Voice with a 20 m maximum the 0.25 key sits at 5 m. A
        /// profile value not listed keeps the fast curve and the source's existing distances.
        /// </summary>
        private static void ApplyBundySpatialProfile(AudioSource source, BundyAudioProfile profile)
        {
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildFastFalloffCurve());
            switch (profile)
            {
                case BundyAudioProfile.Voice:
                    source.minDistance = 1f;
                    // With range extension off, the voice fades to silence at 20 m on
                    // BuildVoiceFalloffCurve. With it on, it uses the cached voice distance and
                    // the carry curve.
                    source.maxDistance = RangeExtensionEnabled ? GetConfiguredVoiceMaxDistance() : 20f;
                    source.spread = 25f;
                    source.priority = 100;
                    source.SetCustomCurve(
                        AudioSourceCurveType.CustomRolloff,
                        RangeExtensionEnabled ? BuildVoiceCarryFalloffCurve() : BuildVoiceFalloffCurve());
                    break;
                case BundyAudioProfile.Saw:
                    source.minDistance = 2f;
                    // Saw gets a 2 m minimum distance and priority 110. Its range comes from the
                    // live loop setting only when range extension is on.
                    source.maxDistance = RangeExtensionEnabled ? GetConfiguredSawBaseMaxDistance() : 30f;
                    source.spread = 25f;
                    source.priority = 110;
                    if (RangeExtensionEnabled)
                    {
                        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildSawCarryFalloffCurve());
                    }
                    break;
                // SawNear ignores RangeExtensionEnabled. It always uses the cached near-field
                // distance, its own curve and a wider 45-degree spread.
                case BundyAudioProfile.SawNear:
                    source.minDistance = 0.5f;
                    source.maxDistance = GetConfiguredNearFieldMaxDistance();
                    source.spread = 45f;
                    source.priority = 110;
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildSawNearFalloffCurve());
                    break;
                // SawContact also ignores range extension and has priority 105, between Voice
                // (100) and the saw profiles (110).
                case BundyAudioProfile.SawContact:
                    source.minDistance = 0.5f;
                    source.maxDistance = GetConfiguredContactMaxDistance();
                    source.spread = 35f;
                    source.priority = 105;
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildSawContactFalloffCurve());
                    break;
            }
        }

        /// <summary>
        /// Keyframe arguments are time, value, inTangent and outTangent. Gain is 1 at the source,
        /// 0.15 at half range, 0.055 at three quarters and 0 at maxDistance. The slopes ease from
        /// -4.2 toward 0 as the curve flattens.
        /// </summary>
        private static AnimationCurve BuildFastFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -4.2f),
                new Keyframe(0.1f, ChainsawWallImpactMaxVerticalNormal, -2.4f, -2.4f),
                new Keyframe(0.25f, KnockbackGuardSphereRadius, -1.05f, -1.05f),
                new Keyframe(0.5f, 0.15f, -0.42f, -0.42f),
                new Keyframe(0.75f, 0.055f, -0.2f, -0.2f),
                new Keyframe(1f, 0f, -0.08f, 0f));
        }

        /// <summary>
        /// Drops to 0.5 by 10% of range, then holds a long, shallow tail from 0.15 to 0.13 before
        /// falling to 0 with a steeper -0.65 in-tangent at the end. With a 60 m maximum, gain is
        /// 0.5 at 6 m, 0.3 at 15 m and 0.13 at 45 m.
        /// </summary>
        private static AnimationCurve BuildSawCarryFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -5f),
                new Keyframe(0.1f, 0.5f, -2.6f, -2.6f),
                new Keyframe(0.25f, 0.3f, -0.9f, -0.9f),
                new Keyframe(TauntLoopStompBlipSeconds, 0.15f, -0.35f, -0.35f),
                new Keyframe(0.75f, 0.13f, -0.03f, -0.03f),
                new Keyframe(1f, 0f, -0.65f, 0f));
        }

        /// <summary>
        /// Starts flatter than the other curves, keeping 0.82 at 20% of range, and reaches 0.08 at
        /// three quarters of range.
        /// </summary>
        private static AnimationCurve BuildSawNearFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -0.8f),
                new Keyframe(0.2f, 0.82f, -1.4f, -1.4f),
                new Keyframe(0.45f, ChainsawWallImpactProbeRadius, -1.5f, -1.5f),
                new Keyframe(0.75f, 0.08f, -0.5f, -0.5f),
                new Keyframe(1f, 0f, -0.15f, 0f));
        }

        /// <summary>
        /// Keys sit at roughly 1/15, 1/6, 1/3 and 2/3 of range. With a 3 m contact maximum, they
        /// fall at about 0.2, 0.5, 1 and 2 m.
        /// </summary>
        private static AnimationCurve BuildSawContactFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -3f),
                new Keyframe(0.067f, SawStallDwellSeconds, -4f, -4f),
                new Keyframe(0.167f, 0.36f, -2.4f, -2.4f),
                new Keyframe(0.333f, 0.16f, -0.6f, -0.6f),
                new Keyframe(0.667f, 0.05f, -0.15f, -0.15f),
                new Keyframe(1f, 0f, -0.12f, 0f));
        }

        /// <summary>
        /// Reads the live config on each access and returns true when the config or its entry is
        /// missing.
        /// </summary>
        private static bool ContactBladeEmitterEnabled =>
            BundyPlugin.ModConfig?.ChainsawContactBladeEmitter?.Value ?? true;

        /// <summary>
        /// This getter and the range-extension, voice and near-field getters return values from the
        /// _cachedConfig snapshot, with no clamping here.
        /// </summary>
        private static float GetConfiguredContactMaxDistance()
        {
            return _cachedConfig.ContactMaxDistance;
        }

        private static bool RangeExtensionEnabled => _cachedConfig.RangeExtensionEnabled;

        /// <summary>
        /// Reads the live loop distance, defaults to 60 when unset, and never returns less than 30.
        /// A configured 25 gives 30, and 80 gives 80.
        /// </summary>
        private static float GetConfiguredSawBaseMaxDistance()
        {
            float clampFloor = 30f;
            float configured = BundyPlugin.ModConfig?.ChainsawLoopMaxDistance?.Value ?? 60f;
            return Mathf.Max(clampFloor, configured);
        }

        private static float GetConfiguredVoiceMaxDistance()
        {
            return _cachedConfig.VoiceMaxDistance;
        }

        private static float GetConfiguredNearFieldMaxDistance()
        {
            return _cachedConfig.NearFieldMaxDistance;
        }

        /// <summary>
        /// This curve is used only when range extension is off, where the 20 m maximum puts the
        /// 0.13 key at 10 m.
        /// </summary>
        private static AnimationCurve BuildVoiceFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -2f),
                new Keyframe(0.125f, SawStallDwellSeconds, -2.6f, -2.6f),
                new Keyframe(0.25f, ChainsawWallImpactProbeRadius, -1.9f, -1.9f),
                new Keyframe(0.5f, 0.13f, -0.55f, -0.55f),
                new Keyframe(0.75f, MovementWallClampMinDistance, -0.16f, -0.16f),
                new Keyframe(1f, 0f, -0.06f, 0f));
        }

        /// <summary>
        /// An extra key at 0.0625 gives a steep early drop to 0.82. The curve then passes 0.3 at a
        /// quarter of range and 0.17 at 0.45 before a long low tail to 0.
        /// </summary>
        private static AnimationCurve BuildVoiceCarryFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, -2.6f),
                new Keyframe(0.0625f, 0.82f, -3.4f, -3.4f),
                new Keyframe(0.125f, 0.55f, -2.6f, -2.6f),
                new Keyframe(0.25f, 0.3f, -1.15f, -1.15f),
                new Keyframe(0.45f, 0.17f, -0.4f, -0.4f),
                new Keyframe(SawStallDwellSeconds, 0.1f, -0.12f, -0.12f),
                new Keyframe(1f, 0f, -0.5f, 0f));
        }


        /// <summary>
        /// Scans SpawnedEnemies in list order and returns the voice of the first non-Bundy enemy
        /// whose voice already has a mixer group. It returns null if RoundManager or the list is
        /// missing, or if nothing qualifies.
        /// </summary>
        private AudioSource FindVanillaEnemyVoiceTemplate()
        {
            List<EnemyAI> spawned = RoundManager.Instance?.SpawnedEnemies;
            if (spawned == null)
            {
                return null;
            }
            for (int i = 0; i < spawned.Count; i++)
            {
                EnemyAI candidate = spawned[i];
                if (candidate == null || candidate == this || candidate is BundyAIBase)
                {
                    continue;
                }
                if (candidate.creatureVoice != null && candidate.creatureVoice.outputAudioMixerGroup != null)
                {
                    return candidate.creatureVoice;
                }
            }
            return null;
        }

        /// <summary>
        /// FindMatchingGroups matches by group path. This takes the first "SFX" match, falls back
        /// to the first "Master" match, and returns null if neither exists or the diagetic mixer is
        /// missing.
        /// </summary>
        private static UnityEngine.Audio.AudioMixerGroup FindDiageticSfxMixerGroup()
        {
            var mixer = SoundManager.Instance?.diageticMixer;
            if (mixer == null)
            {
                return null;
            }
            var groups = mixer.FindMatchingGroups("SFX");
            if (groups != null && groups.Length > 0)
            {
                return groups[0];
            }
            groups = mixer.FindMatchingGroups("Master");
            return groups != null && groups.Length > 0 ? groups[0] : null;
        }


        /// <summary>
        /// Reuses the cached opener if there is one, otherwise a child named BundyDoorOpener,
        /// otherwise a new object. Init(this) runs whenever the opener is rebound here, but not
        /// when _doorOpener was already cached.
        /// </summary>
        private void EnsureDoorOpener()
        {
            if (_doorOpener != null)
            {
                return;
            }
            Transform existing = transform.Find("BundyDoorOpener");
            GameObject opener = existing != null ? existing.gameObject : new GameObject("BundyDoorOpener");
            if (existing == null)
            {
                // Passing false keeps the new object's local pose at zero, so it sits on the enemy
                // root.
                opener.transform.SetParent(transform, false);
            }
            _doorOpener = opener.GetComponent<BundyDoorOpener>();
            if (_doorOpener == null)
            {
                _doorOpener = opener.AddComponent<BundyDoorOpener>();
            }
            _doorOpener.Init(this);
        }

        


        /// <summary>
        /// Attaches the flinch at most once. After one attempt, a null result is not retried and
        /// the warning is not logged again.
        /// </summary>
        private TelviVia.Escalations.Bundy.HitReactions.BundyProceduralFlinch EnsureProceduralFlinch()
        {
            if (_proceduralFlinch != null)
            {
                return _proceduralFlinch;
            }
            // A missing creatureAnimator returns without setting _proceduralFlinchAttempted, so a
            // later call can still attach once the animator exists.
            if (_proceduralFlinchAttempted || creatureAnimator == null)
            {
                return null;
            }
            _proceduralFlinchAttempted = true;

            _proceduralFlinch = TelviVia.Escalations.Bundy.HitReactions.BundyProceduralFlinch.EnsureOn(transform, creatureAnimator);
            LogWarning("[BundyFlinch] procedural hit reactions " +
                       (_proceduralFlinch != null ? "attached" : "unavailable (no spine/head bones resolved)") + ".");
            return _proceduralFlinch;
        }

        /// <summary>
        /// Build one stable, tagged body-wide prop-hit target under the rig root.
        /// </summary>
        private void EnsureRuntimeBodyHitbox()
        {
            // Once cached, later calls do nothing, so changes to the size constants afterwards do
            // not reach an existing hitbox.
            if (_runtimeBodyHitbox != null)
            {
                return;
            }
            // Reusing a child with RuntimeBodyHitboxName and resetting its local transform keeps
            // repeated setup from creating a second capsule.
            Transform existing = transform.Find(RuntimeBodyHitboxName);
            bool isNew = existing == null;
            GameObject hitboxObject = isNew ? new GameObject(RuntimeBodyHitboxName) : existing.gameObject;
            if (isNew)
            {
                hitboxObject.transform.SetParent(transform, false);
            }
            hitboxObject.transform.localPosition = Vector3.zero;
            hitboxObject.transform.localRotation = Quaternion.identity;
            hitboxObject.transform.localScale = Vector3.one;
            hitboxObject.layer = EnemyHitboxLayer;
            // Assigning a tag the project does not define throws a UnityException. The empty catch
            // then leaves the tag as it was.
            try { hitboxObject.tag = "Enemy"; } catch { }

            CapsuleCollider body = hitboxObject.GetComponent<CapsuleCollider>();
            if (body == null)
            {
                body = hitboxObject.AddComponent<CapsuleCollider>();
            }
            // The capsule is solid rather than a trigger and is sized in the rig root's local
            // space.
            body.isTrigger = false;
            body.direction = 1; // Y
            body.center = RuntimeBodyHitboxCenter;
            body.radius = RuntimeBodyHitboxRadius;
            body.height = RuntimeBodyHitboxHeight;

            _runtimeBodyHitbox = hitboxObject.GetComponent<EnemyAICollisionDetect>();
            if (_runtimeBodyHitbox == null)
            {
                _runtimeBodyHitbox = hitboxObject.AddComponent<EnemyAICollisionDetect>();
            }
            // mainScript links hits on the capsule back to this enemy. Enemy-to-enemy collisions
            // and the grounded-only check are turned off.
            _runtimeBodyHitbox.mainScript = this;
            _runtimeBodyHitbox.onlyCollideWhenGrounded = false;
            _runtimeBodyHitbox.canCollideWithEnemies = false;

            // The search includes inactive children and the new capsule itself, which is skipped.
            // Ignoring collisions between the solid capsule and every other collider in the
            // hierarchy stops it from pushing against the enemy's own colliders.
            Collider[] existingColliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < existingColliders.Length; i++)
            {
                Collider physicalCollider = existingColliders[i];
                if (physicalCollider != null && physicalCollider != body)
                {
                    Physics.IgnoreCollision(body, physicalCollider, true);
                }
            }

            // The root always gets a detector. Then every non-trigger collider on EnemyHitboxLayer
            // gets one, including the capsule's own object, which already has one and is simply
            // re-wired with the same settings.
            System.Text.StringBuilder detectObjects = new System.Text.StringBuilder();
            EnsureCollisionDetectOn(gameObject, detectObjects);
            for (int i = 0; i < existingColliders.Length; i++)
            {
                Collider c = existingColliders[i];
                if (c == null || c.isTrigger || c.gameObject.layer != EnemyHitboxLayer)
                {
                    continue;
                }
                EnsureCollisionDetectOn(c.gameObject, detectObjects);
            }
            // The creation log is written only when a new hitbox object was made and DebugLogs is
            // on.
            if (isNew && DebugLogs)
            {
                LogInfo("[BundyHitbox] created bone=" + transform.name
                        + " layer=" + hitboxObject.layer + " "
                        + "capsuleCenter=" + FormatVector(body.center) + " radius="
                        + body.radius.ToString("F2") + " height=" + body.height.ToString("F2") + " "
                        + "isTrigger=" + body.isTrigger + " mainScriptWired=" + (_runtimeBodyHitbox.mainScript == this)
                        + " detectObjects=[" + detectObjects + "]");
            }
        }

        /// <summary>
        /// Ensures a collider's owning object has an EnemyAICollisionDetect
        /// wired back to this Bundy. The physical collider is unchanged; this
        /// gives vanilla hit rays an unambiguous per-object entry point.
        /// </summary>
        private void EnsureCollisionDetectOn(GameObject target, System.Text.StringBuilder detectObjects)
        {
            // Existing detectors are reused and overwritten with the same three settings. Each
            // target adds "name:layer" to the comma-separated summary.
            EnemyAICollisionDetect script = target.GetComponent<EnemyAICollisionDetect>();
            if (script == null)
            {
                script = target.AddComponent<EnemyAICollisionDetect>();
            }
            script.mainScript = this;
            script.onlyCollideWhenGrounded = false;
            script.canCollideWithEnemies = false;
            if (detectObjects.Length > 0)
            {
                detectObjects.Append(", ");
            }
            detectObjects.Append(target.name).Append(':').Append(target.layer);
        }


        /// <summary>
        /// Returns false only for the EmployeeBody presentation.
        /// </summary>
        private bool OriginalBodyVisible =>
            _presentation != BundyStrangerPresentation.EmployeeBody;

        /// <summary>
        /// Holds the text last written by a successful ApplyBodySkinTintForInstance. It is not
        /// updated if that method throws.
        /// </summary>
        public string SkinDecalVerdict => _skinDecalVerdict;

        /// <summary>
        /// Tints are skipped while the EmployeeBody presentation hides the original body.
        /// </summary>
        public void ReapplyCosmeticTints()
        {
            if (OriginalBodyVisible)
            {
                ApplyBodySkinTintForInstance();
            }
        }

        /// <summary>
        /// Returns the number of probe decals placed, from 0 to 3. It returns 0 when BloodFX body
        /// prefabs are unavailable, when there is no animator, or on any exception.
        /// </summary>
        public int ForceSkinDecalProbe()
        {
            try
            {
                if (!BundyBloodFXBridge.BodyPrefabsAvailable)
                {
                    LogWarning("[BundyDecalGate] probe skipped: BloodFX body decal prefabs are unavailable.");
                    return 0;
                }
                if (creatureAnimator == null)
                {
                    LogWarning("[BundyDecalGate] probe skipped: no creatureAnimator, so the rig cannot be resolved.");
                    return 0;
                }

                // Bones are searched under an "Armature" child when one exists, otherwise under
                // the whole animator root.
                Transform armature = FindChildRecursive(creatureAnimator.transform, "Armature");
                Transform searchRoot = armature != null ? armature : creatureAnimator.transform;

                // The local camera comes from GameNetworkManager first, then StartOfRound. If
                // neither has one, probeEye stays null.
                PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                if (localPlayer == null && StartOfRound.Instance != null)
                {
                    localPlayer = StartOfRound.Instance.localPlayerController;
                }
                Transform probeEye = localPlayer != null && localPlayer.gameplayCamera != null
                    ? localPlayer.gameplayCamera.transform : null;

                int placed = 0;
                // Each probe names a primary bone and a fallback, followed by size, standoff and
                // depth values.
                placed += PlaceGateProbeOnBone(searchRoot, probeEye, "spine_03", "spine_02", 0.55f, 0.55f, 1.1f);
                placed += PlaceGateProbeOnBone(searchRoot, probeEye, "lowerarm_l", "upperarm_l", 0.28f, 0.3f, 0.6f);
                placed += PlaceGateProbeOnBone(searchRoot, probeEye, "head", "neck_01", 0.3f, 0.32f, 0.64f);

                LogWarning($"[BundyDecalGate] probe placed {placed} decal(s) on '{name}' " +
                           $"(armature={(armature != null ? armature.name : "<fallback: animator root>")}, " +
                           $"camera={(probeEye != null ? "local" : "<none, using Bundy forward>")}). " +
                           "Look at his chest, left forearm and head.");
                return placed;
            }
            catch (Exception ex)
            {
                LogWarning($"[BundyDecalGate] probe exception: {ex}");
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 if the bridge reports a decal was placed and 0 otherwise, including when
        /// neither bone name resolves.
        /// </summary>
        private int PlaceGateProbeOnBone(Transform searchRoot, Transform eye, string boneName, string fallbackBoneName, float size, float standoff, float depth)
        {
            Transform bone = FindChildRecursive(searchRoot, boneName);
            if (bone == null && !string.IsNullOrEmpty(fallbackBoneName))
            {
                bone = FindChildRecursive(searchRoot, fallbackBoneName);
            }
            if (bone == null)
            {
                LogWarning($"[BundyDecalGate] bone '{boneName}' (fallback '{fallbackBoneName}') not found on the rig.");
                return 0;
            }
            // The decal faces from the bone toward the camera, or along this enemy's forward
            // direction when there is no camera.
            Vector3 towardEye = eye != null ? eye.position - bone.position : transform.forward;
            bool ok = BundyBloodFXBridge.PlaceGateProbeDecal(GetInstanceID(), bone, towardEye, size, standoff, depth, boneName);
            return ok ? 1 : 0;
        }

        /// <summary>
        /// Checks sharedMaterials first and reads renderer.materials only for renderers with a skin
        /// or hair slot. Because reading materials creates per-renderer instances, renderers
        /// without those slots keep their shared materials, and the tint affects this enemy only.
        /// </summary>
        private void ApplyBodySkinTintForInstance()
        {
            try
            {
                // Each channel falls back to its default when the config or entry is missing.
                float skinR = BundyPlugin.ModConfig?.ChainsawBodySkinTintR?.Value ?? 0.72f;
                float skinG = BundyPlugin.ModConfig?.ChainsawBodySkinTintG?.Value ?? 0.81f;
                float skinB = BundyPlugin.ModConfig?.ChainsawBodySkinTintB?.Value ?? 0.91f;
                float hairR = BundyPlugin.ModConfig?.ChainsawHairTintR?.Value ?? 0.70f;
                float hairG = BundyPlugin.ModConfig?.ChainsawHairTintG?.Value ?? 0.85f;
                float hairB = BundyPlugin.ModConfig?.ChainsawHairTintB?.Value ?? 1.00f;
                var skinColor = new Color(skinR, skinG, skinB, 1f);
                var hairColor = new Color(hairR, hairG, hairB, 1f);

                Transform root = transform;
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                int skinMatCount = 0;
                int hairMatCount = 0;
                int receptiveCount = 0;
                int transparentCount = 0;
                int blockedCount = 0;
                System.Text.StringBuilder receptiveNames = new System.Text.StringBuilder(384);

                foreach (Renderer renderer in renderers)
                {
                    bool hasSkinSlot = false;
                    bool hasHairSlot = false;
                    foreach (Material slotMat in renderer.sharedMaterials)
                    {
                        if (slotMat == null)
                        {
                            continue;
                        }
                        if (BundySkinMaterialDiagnostics.IsBundyBodySkinMaterial(renderer, slotMat))
                        {
                            hasSkinSlot = true;
                        }
                        // Hair and scalp are found by a case-insensitive search for the substrings
                        // Hair_Transparency and Scalp_Transparency in the material name.
                        if (slotMat.name.IndexOf("Hair_Transparency", StringComparison.OrdinalIgnoreCase) >= 0
                            || slotMat.name.IndexOf("Scalp_Transparency", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasHairSlot = true;
                        }
                    }
                    if (!hasSkinSlot && !hasHairSlot)
                    {
                        continue;
                    }
                    Material[] instancedMaterials = renderer.materials;
                    foreach (Material instancedMat in instancedMaterials)
                    {
                        if (instancedMat == null)
                        {
                            continue;
                        }
                        bool isSkin = BundySkinMaterialDiagnostics.IsBundyBodySkinMaterial(renderer, instancedMat);
                        bool isHair = instancedMat.name.IndexOf("Hair_Transparency", StringComparison.OrdinalIgnoreCase) >= 0
                                   || instancedMat.name.IndexOf("Scalp_Transparency", StringComparison.OrdinalIgnoreCase) >= 0;
                        // Decal reception is counted for every skin material before the _BaseColor
                        // check, so a skin material without that property still counts toward the
                        // verdict. The bridge call also appends to receptiveNames.
                        if (isSkin)
                        {
                            receptiveNames.Append(" [").Append(renderer.name).Append(']');
                            switch (BundyBloodFXBridge.MakeInstanceMaterialReceiveDecals(instancedMat, receptiveNames))
                            {
                                case BundyDecalReception.OpaqueDecalBand:
                                    receptiveCount++;
                                    break;
                                case BundyDecalReception.Transparent:
                                    transparentCount++;
                                    break;
                                default:
                                    blockedCount++;
                                    break;
                            }
                        }
                        if (!instancedMat.HasProperty("_BaseColor"))
                        {
                            continue;
                        }
                        if (isSkin)
                        {
                            instancedMat.SetColor("_BaseColor", skinColor);
                            skinMatCount++;
                        }
                        else if (isHair)
                        {
                            // Hair keeps the material's current alpha, so only its hue changes.
                            // Skin uses alpha 1.
                            Color prev = instancedMat.GetColor("_BaseColor");
                            instancedMat.SetColor("_BaseColor", new Color(hairColor.r, hairColor.g, hairColor.b, prev.a));
                            hairMatCount++;
                        }
                    }
                }
                LogDiagnostic($"Body skin tint applied: skin=({skinR:F2},{skinG:F2},{skinB:F2}) x{skinMatCount}, " +
                               $"hair=({hairR:F2},{hairG:F2},{hairB:F2}) x{hairMatCount}");

                // PASS needs at least one opaque-band material and no transparent or blocked ones.
                // For example, 3 receptive and 1 transparent is FAIL, and a rig with no skin
                // materials is FAIL because receptive is 0.
                bool pass = receptiveCount > 0 && transparentCount == 0 && blockedCount == 0;
                _skinDecalVerdict = $"{(pass ? "PASS" : "FAIL")} receptive={receptiveCount} " +
                                    $"transparent={transparentCount} blocked={blockedCount}";
                LogWarning($"[BundyDecalGate] {_skinDecalVerdict} root='{root.name}' " +
                           $"renderers={renderers.Length}.{receptiveNames}");
            }
            catch (Exception ex)
            {
                // Materials changed before the exception stay changed, and _skinDecalVerdict keeps
                // its previous value.
                LogDiagnostic($"Body skin tint exception: {ex}");
            }
        }
    }
}
