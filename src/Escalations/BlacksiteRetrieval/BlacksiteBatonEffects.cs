/*
 * Runs the effects of an electric baton: arcs, light and sparks taken from its child hierarchy,
 * plus a looping hum and a one-shot cue source that it creates. The power state switches these
 * together. While powered, Update redraws the arcs about 24 times a second and flares the light
 * briefly after an impact. When a parent Shovel exists, its held-and-not-pocketed state drives
 * power every frame.
 */
using TelviVia.Contracts._Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed class BlacksiteBatonEffects : MonoBehaviour
    {
        private LineRenderer[] _arcs;
        private Light _light;
        private ParticleSystem _sparks;
        private AudioSource _loop;
        private AudioSource _cues;
        private bool _powered;
        private float _nextArc;
        private float _impactUntil;
        private Shovel _item;
        private ContractAudioPropagation _loopPropagation;
        private ContractAudioPropagation _cuePropagation;

        /// <summary>
        /// Inherited sources are silenced before the two new sources are added, so only the hum and
        /// the cues play. The loop sits on this object and the cues on a child, each with its own
        /// propagation profile.
        /// </summary>
        private void Awake()
        {
            // Reuse the shipped child graph instead of inventing an effect
            // hierarchy: line renderers, one light and a particle system.
            _arcs = GetComponentsInChildren<LineRenderer>(true);
            _light = GetComponentInChildren<Light>(true);
            _sparks = GetComponentInChildren<ParticleSystem>(true);
            _item = GetComponentInParent<Shovel>();
            // The powered lane emits the single complete-circuit hum.
            foreach (AudioSource inherited in GetComponentsInChildren<AudioSource>(true))
            {
                inherited.Stop();
                inherited.playOnAwake = false;
            }
            _loop = gameObject.AddComponent<AudioSource>();
            _loop.playOnAwake = false;
            _loop.loop = true;
            _loop.volume = BlacksiteAudioPolicy.BatonLoopVolume;
            _loop.clip = BlacksiteEquipmentAssets.Load<AudioClip>("ElectricLoop");
            _loopPropagation = ContractSpatialAudio.ApplyFacilityCarryProfile(
                _loop, BlacksiteAudioPolicy.BatonLoopMaxDistance,
                BlacksiteAudioPolicy.BatonLoopMinDistance, 25f, 110);
            var cues = new GameObject("BlacksiteBatonCues");
            cues.transform.SetParent(transform, false);
            _cues = cues.AddComponent<AudioSource>();
            _cues.playOnAwake = false;
            _cues.volume = BlacksiteAudioPolicy.BatonCueVolume;
            _cuePropagation = ContractSpatialAudio.ApplyNearFieldCarryProfile(
                _cues, BlacksiteAudioPolicy.BatonCueMaxDistance,
                BlacksiteAudioPolicy.BatonCueMinDistance,
                BlacksiteAudioPolicy.BatonCueNearFieldPlateau, null, 25f, 110);
            Apply(false);
        }

        // The active real electric phase alone owns the hum and impact sparks.
        internal void Power(bool enabled, bool cue = true)
        {
            // A repeat with the same state does nothing, so the per-frame call in Update acts only
            // on changes; PowerOff plays only when switching off with cue set.
            if (_powered == enabled) return;
            _powered = enabled;
            Apply(enabled);
            if (cue && !enabled) Cue("PowerOff");
        }

        /// <summary>
        /// Switching on leaves the sparks alone, since they play only on Impact.
        /// </summary>
        private void Apply(bool enabled)
        {
            if (_arcs != null)
                foreach (LineRenderer arc in _arcs)
                    if (arc != null) arc.enabled = enabled;
            if (_light != null) _light.enabled = enabled;
            if (_loop != null)
            {
                if (enabled && _loop.clip != null) _loop.Play();
                else _loop.Stop();
            }
            if (!enabled && _sparks != null) _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Loads the clip by name on every call, and a missing clip plays nothing.
        /// </summary>
        internal void Cue(string name) { Cue(BlacksiteEquipmentAssets.Load<AudioClip>(name)); }

        internal void Cue(AudioClip clip)
        {
            if (clip != null && _cues != null) _cues.PlayOneShot(clip);
        }

        internal void Impact()
        {
            // The light holds intensity 3 for 0.1 s, after which Update returns it to 1.1.
            _impactUntil = Time.time + 0.100f;
            if (_sparks != null) _sparks.Play();
            Cue("Impact");
        }

        private void Update()
        {
            _loopPropagation?.Tick();
            _cuePropagation?.Tick();
            if (_item != null) Power(_item.isHeld && !_item.isPocketed, false);
            if (!_powered || Time.time < _nextArc) return;
            // Each arc gets 9 points rising from 0.531 to 0.607 in local space on a 0.027 radius.
            // Arcs are rotated a quarter turn per index and wobble by up to 0.35 radians.
            _nextArc = Time.time + 1f / 24f;
            const int segments = 9;
            for (int arcIndex = 0; arcIndex < _arcs.Length; arcIndex++)
            {
                LineRenderer arc = _arcs[arcIndex];
                if (arc == null) continue;
                arc.positionCount = segments;
                arc.useWorldSpace = false;
                for (int s = 0; s < segments; s++)
                {
                    float angle = arcIndex * Mathf.PI * 0.5f +
                        Mathf.Sin(s * 2.7f + Time.time * 23f) * 0.35f;
                    arc.SetPosition(s, new Vector3(
                        Mathf.Cos(angle) * 0.027f,
                        Mathf.Lerp(0.531f, 0.607f, s / (float)(segments - 1)),
                        Mathf.Sin(angle) * 0.027f));
                }
            }
            if (_light != null)
                _light.intensity = Time.time < _impactUntil ? 3f : 1.100f;
        }

        /// <summary>
        /// Sets the flag directly and calls Apply, so no PowerOff cue plays; after re-enable,
        /// Update powers the baton back on while it is held.
        /// </summary>
        private void OnDisable()
        {
            _powered = false;
            Apply(false);
        }
    }
}
