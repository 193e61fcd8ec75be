/*
 * Builds and drives a smoke, spark, flash and sound overlay that is parented to a breaker box.
 * Attach first removes any earlier overlay of the same name under that breaker. It then places a
 * new root at the anchor, facing the flattened forward direction, and Build creates the particles,
 * a flash light and audio sources that reuse the breaker's own clips and mixer. SetDistressed
 * switches the state. Turning it on silences the breaker hum, starts the smoke, sparks and drone,
 * and schedules the first burst. Turning it off stops emission, hides the flash, fades the drone
 * and may restart the hum. While distressed, Update wobbles the drone pitch, decays the flash and
 * fires random spark bursts with crackles.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;
using TelviVia.Bootstrap;
using TelviVia.Facility.Shared;

namespace TelviVia.Contracts.BlackoutAudit;

/// <summary>
/// Distress overlay for a cut blackout breaker box: smoke, spark bursts with a short flash, a looping drone, and
/// sporadic spatial crackles. The vanilla <see cref="BreakerBox.breakerBoxHum"/> is stopped while distressed and
/// resumed afterwards once the breaker has power. Audible only in range. Effect-only: no collider.
/// </summary>
internal sealed class BlackoutBreakerDistressEffect : MonoBehaviour
{
    /// <summary>
    /// With linear rolloff the drone falls to silence at this distance, so past 24 m it cannot be
    /// heard; the start log also reports this figure.
    /// </summary>
    private const float LoopMaxDistance = 24f;
    private const float CrackleMaxDistance = 18f;
    private const string RootObjectName = "BlackoutBreakerDistress";
    private const float SparkConePitchDegrees = 35f;
    /// <summary>
    /// Shared by every instance; it is created on the first BuildSparks call and reused by all
    /// later overlays.
    /// </summary>
    private static Material _sparkMaterial;

    private ParticleSystem _smoke;
    private ParticleSystem _sparks;
    /// <summary>
    /// Each burst sets the flash to this value times a random 0.8–1.15 factor, giving 2.72–3.91.
    /// </summary>
    private const float FlashPeakIntensity = 3.4f;
    /// <summary>
    /// At 26 per second, a 3.4 flash falls below the 0.02 cut-off in about 0.13 s, so each flash is
    /// a brief blink.
    /// </summary>
    private const float FlashDecayPerSecond = 26f;
    private Light _flash;
    private AudioSource _loop;
    private AudioSource _crackle;
    private AudioClip _crackleClip;
    private BreakerBox _breaker;
    /// <summary>
    /// Lets SetDistressed ignore repeated calls with the same value, so effects and sounds are not
    /// restarted.
    /// </summary>
    private bool _distressed;
    /// <summary>
    /// Time.time of the next spark burst; it is only read while distressed.
    /// </summary>
    private float _nextBurstTime;
    private const float LoopFadeOutSeconds = 0.2f;
    /// <summary>
    /// The running fade coroutine, or null. It is kept so that a reactivation, or a second fade,
    /// can stop it before it stops the drone.
    /// </summary>
    private Coroutine _loopFade;

    /// <summary>
    /// Returns null when the breaker or its transform is missing. faceForward is flattened to the
    /// horizontal plane so the root only turns about the vertical axis; a near-zero or vertical
    /// vector (squared length ≤ 0.0001) gives the identity rotation. The effect starts inactive, so
    /// the caller must call SetDistressed(true).
    /// </summary>
    internal static BlackoutBreakerDistressEffect Attach(BreakerBox breaker, Vector3 anchor, Vector3 faceForward)
    {
        if (breaker == null || breaker.transform == null)
        {
            return null;
        }

        // Clearing older overlays first means a breaker never carries two drones or two spark
        // emitters when Attach is called again.
        DestroyOrphans(breaker.transform);
        GameObject root = new GameObject(RootObjectName);
        // The root is parented without keeping its world pose, then given the anchor as its world
        // position.
        root.transform.SetParent(breaker.transform, false);
        root.transform.position = anchor;
        Vector3 forward = faceForward;
        forward.y = 0f;
        root.transform.rotation = forward.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(forward.normalized, Vector3.up)
            : Quaternion.identity;
        BlackoutBreakerDistressEffect effect = root.AddComponent<BlackoutBreakerDistressEffect>();
        effect.Build(breaker);
        return effect;
    }

    private static void DestroyOrphans(Transform breakerTransform)
    {
        for (int i = breakerTransform.childCount - 1; i >= 0; i--)
        {
            Transform child = breakerTransform.GetChild(i);
            // Children are matched by name only; any child called RootObjectName is removed,
            // whether or not it has the component.
            if (child == null || child.name != RootObjectName)
            {
                continue;
            }

            // Destroy only takes effect at the end of the frame, so the drone is stopped right away.
            BlackoutBreakerDistressEffect effect = child.GetComponent<BlackoutBreakerDistressEffect>();
            if (effect != null && effect._loop != null)
            {
                effect._loop.Stop();
            }

            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Owns the distress loops: the custom drone swaps against the vanilla breaker hum so the two never layer.
    /// </summary>
    internal void SetDistressed(bool distressed)
    {
        // Repeated calls with the current state return at once, so running particles and audio are
        // not restarted.
        if (_distressed == distressed)
        {
            return;
        }

        _distressed = distressed;
        if (distressed)
        {
            if (_smoke != null)
            {
                _smoke.Play();
            }

            if (_sparks != null)
            {
                _sparks.Play();
            }

            // Silence the vanilla hum before the drone starts. The first burst arrives 0.4-1.5s in, never on activation.
            if (_breaker != null && _breaker.breakerBoxHum != null && _breaker.breakerBoxHum.isPlaying)
            {
                _breaker.breakerBoxHum.Stop();
            }

            CancelLoopFade();
            // The drone is only started when it has a clip and is not already playing. A drone
            // whose fade was just cancelled therefore carries on at full volume without
            // restarting.
            if (_loop != null && _loop.clip != null && !_loop.isPlaying)
            {
                _loop.Play();
            }

            // Example: if Time.time is 10, the first burst falls between 10.4 and 11.5.
            _nextBurstTime = Time.time + Random.Range(0.4f, 1.5f);
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts] Blackout breaker distress started at {transform.position:F1} " +
                $"(drone={(_loop != null ? "on" : "no clip")}, range={LoopMaxDistance:0}m).");
            return;
        }

        if (_smoke != null)
        {
            // StopEmitting lets live particles finish their lifetime instead of vanishing; true
            // also applies the stop to child systems.
            _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (_sparks != null)
        {
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (_flash != null)
        {
            _flash.intensity = 0f;
            _flash.enabled = false;
        }

        FadeOutLoop();
        // Resume the vanilla hum only when the breaker has power again.
        if (_breaker != null && _breaker.breakerBoxHum != null
                             && (_breaker.isPowerOn || _breaker.leversSwitchedOff <= 0)
                             && !_breaker.breakerBoxHum.isPlaying)
        {
            _breaker.breakerBoxHum.Play();
        }
    }

    /// <summary>
    /// Stops a pending fade, which would otherwise stop the drone just after it restarts, and
    /// resets the volume to full.
    /// </summary>
    private void CancelLoopFade()
    {
        if (_loopFade != null)
        {
            StopCoroutine(_loopFade);
            _loopFade = null;
        }

        if (_loop != null)
        {
            _loop.volume = 1f;
        }
    }

    private void FadeOutLoop()
    {
        if (_loop == null)
        {
            return;
        }

        if (_loopFade != null)
        {
            StopCoroutine(_loopFade);
            _loopFade = null;
        }

        // A coroutine cannot start on an inactive or disabled behaviour, so in that case the drone
        // is stopped at once.
        if (!_loop.isPlaying || !isActiveAndEnabled)
        {
            // Nothing audible to fade, or no coroutine can run: stop at once and restore the volume.
            _loop.Stop();
            _loop.volume = 1f;
            return;
        }

        _loopFade = StartCoroutine(FadeOutLoopRoutine());
    }

    /// <summary>
    /// Fades with unscaled time, so the fade takes 0.2 real seconds whatever the time scale.
    /// Example: starting from volume 1, after 0.1 s the volume is 0.5. The volume is restored to 1
    /// after the stop so the next Play starts at full. The loop also ends early if the source is
    /// destroyed.
    /// </summary>
    private IEnumerator FadeOutLoopRoutine()
    {
        float from = _loop.volume;
        float elapsed = 0f;
        while (elapsed < LoopFadeOutSeconds && _loop != null)
        {
            elapsed += Time.unscaledDeltaTime;
            _loop.volume = Mathf.Lerp(from, 0f, Mathf.Clamp01(elapsed / LoopFadeOutSeconds));
            yield return null;
        }

        if (_loop != null)
        {
            _loop.Stop();
            _loop.volume = 1f;
        }

        _loopFade = null;
        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts] Blackout breaker distress drone stopped at {transform.position:F1}; vanilla hum " +
            (_breaker != null && _breaker.breakerBoxHum != null && _breaker.breakerBoxHum.isPlaying ? "playing" : "silent") + ".");
    }

    private void Update()
    {
        if (!_distressed)
        {
            return;
        }

        // Slow pitch wobble around the lowered drone pitch.
        if (_loop != null && _loop.isPlaying)
        {
            // The pitch ranges from 0.505 to 0.595 and repeats about every 3.7 s (2π / 1.7).
            _loop.pitch = 0.55f + (Mathf.Sin(Time.time * 1.7f) * 0.045f);
        }

        if (_flash != null && _flash.enabled)
        {
            // Decay uses scaled deltaTime, unlike the drone fade, so the flash follows the game's
            // time scale.
            float remaining = _flash.intensity - (FlashDecayPerSecond * Time.deltaTime);
            if (remaining <= 0.02f)
            {
                _flash.intensity = 0f;
                _flash.enabled = false;
            }
            else
            {
                _flash.intensity = remaining;
            }
        }

        if (_sparks == null)
        {
            return;
        }

        float now = Time.time;
        if (now < _nextBurstTime)
        {
            return;
        }

        // Bursts come every 0.5–2.4 s, and each emits 18–39 particles because the integer
        // Random.Range excludes its upper bound.
        _nextBurstTime = now + Random.Range(0.5f, 2.4f);
        _sparks.Emit(Random.Range(18, 40));
        if (_flash != null)
        {
            _flash.intensity = FlashPeakIntensity * Random.Range(0.8f, 1.15f);
            _flash.enabled = true;
        }

        if (_crackle != null && _crackleClip != null)
        {
            // Crackles are pitched up to 1.25–1.6 at volume scale 0.35–0.5. PlayOneShot lets a new
            // crackle overlap one still sounding.
            _crackle.pitch = Random.Range(1.25f, 1.6f);
            _crackle.PlayOneShot(_crackleClip, Random.Range(0.35f, 0.5f));
        }
    }

    /// <summary>
    /// The breaker is stored first because BuildAudio and SetDistressed read its hum, clips and
    /// power state.
    /// </summary>
    private void Build(BreakerBox breaker)
    {
        _breaker = breaker;
        BuildSmoke();
        BuildSparks();
        BuildAudio(breaker);
    }

    private void BuildSmoke()
    {
        _smoke = FacilitySmokeEffectBuilder.BuildSmoke(transform, "Smoke", 1f);
    }

    private void BuildSparks()
    {
        GameObject sparksObject = new GameObject("Sparks");
        sparksObject.transform.SetParent(transform, false);
        // Tilt the spark cone upward.
        sparksObject.transform.localRotation = Quaternion.Euler(-SparkConePitchDegrees, 0f, 0f);
        _sparks = sparksObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = _sparks.main;
        main.playOnAwake = false;
        // The system loops but its emission rate is zero, so particles appear only through the
        // Emit calls in Update.
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.14f, 0.42f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.12f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.98f, 0.72f, 1f),
            new Color(1f, 0.54f, 0.08f, 1f));
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.9f);
        // Each burst emits at most 39 particles, each living at most 0.42 s, which stays well
        // under this cap.
        main.maxParticles = 320;
        // World simulation lets emitted sparks keep falling on their own path if the breaker or
        // root moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        ParticleSystem.EmissionModule emission = _sparks.emission;
        emission.rateOverTime = 0f;

        ParticleSystem.ShapeModule shape = _sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 42f;
        shape.radius = 0.05f;

        // Shrink the sparks over their lifetime.
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = _sparks.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // The multiplier of 1 scales a curve that eases from full size to 15% at the end of each
        // particle's life.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));

        // Hot white at birth, cooling to orange, then dark red with a fade tail.
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _sparks.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient spark = new Gradient();
        spark.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.6f, 0.15f), 0.35f),
                new GradientColorKey(new Color(0.9f, 0.25f, 0.05f), 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(spark);

        // Velocity-stretched streaks keep the sparks distinct from the smoke.
        ParticleSystemRenderer sparkRenderer = sparksObject.GetComponent<ParticleSystemRenderer>();
        sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        sparkRenderer.lengthScale = 2.6f;
        // Stretched length grows with both particle size and speed, so faster sparks draw longer
        // streaks.
        sparkRenderer.velocityScale = 0.08f;
        sparkRenderer.minParticleSize = 0.006f;
        sparkRenderer.maxParticleSize = 0.3f;
        sparkRenderer.sharedMaterial = GetOrCreateSparkMaterial();
        // Playing here emits nothing because the rate is zero; bursts still need _distressed to be
        // set.
        _sparks.Play();

        // A brief shadowless point light that flashes with each burst.
        GameObject flashObject = new GameObject("SparkFlash");
        flashObject.transform.SetParent(transform, false);
        flashObject.transform.localPosition = Vector3.up * 0.15f;
        _flash = flashObject.AddComponent<Light>();
        _flash.type = LightType.Point;
        _flash.color = new Color(1f, 0.78f, 0.4f, 1f);
        _flash.range = 5.5f;
        _flash.intensity = 0f;
        _flash.shadows = LightShadows.None;
        _flash.enabled = false;
    }

    /// <summary>
    /// The mixer is taken from the hum source, or else from the breaker's general audio source. If
    /// the hum clip or the switch clip is missing, the matching source is not created and its field
    /// stays null; SetDistressed and Update check for that.
    /// </summary>
    private void BuildAudio(BreakerBox breaker)
    {
        AudioClip loopClip = breaker != null && breaker.breakerBoxHum != null ? breaker.breakerBoxHum.clip : null;
        _crackleClip = breaker != null ? breaker.switchPowerSFX : null;
        AudioMixerGroup mixer = null;
        if (breaker != null)
        {
            if (breaker.breakerBoxHum != null)
            {
                mixer = breaker.breakerBoxHum.outputAudioMixerGroup;
            }
            if (mixer == null && breaker.thisAudioSource != null)
            {
                mixer = breaker.thisAudioSource.outputAudioMixerGroup;
            }
        }

        // Reusing the vanilla hum clip keeps the drone recognizable as the breaker.
        if (loopClip != null)
        {
            GameObject loopObject = new GameObject("DistressLoop");
            loopObject.transform.SetParent(transform, false);
            _loop = loopObject.AddComponent<AudioSource>();
            _loop.clip = loopClip;
            _loop.outputAudioMixerGroup = mixer;
            _loop.loop = true;
            _loop.playOnAwake = false;
            _loop.volume = 1f;
            // Lower than the vanilla hum.
            _loop.pitch = 0.55f;
            _loop.spatialBlend = 1f;
            _loop.rolloffMode = AudioRolloffMode.Linear;
            _loop.minDistance = 2f;
            _loop.maxDistance = LoopMaxDistance;
            _loop.dopplerLevel = 0f;
        }

        if (_crackleClip != null)
        {
            GameObject crackleObject = new GameObject("DistressCrackle");
            crackleObject.transform.SetParent(transform, false);
            _crackle = crackleObject.AddComponent<AudioSource>();
            _crackle.outputAudioMixerGroup = mixer;
            _crackle.playOnAwake = false;
            _crackle.spatialBlend = 1f;
            _crackle.rolloffMode = AudioRolloffMode.Linear;
            _crackle.minDistance = 1f;
            _crackle.maxDistance = CrackleMaxDistance;
            _crackle.dopplerLevel = 0f;
        }
    }

    /// <summary>
    /// The material is created lazily and cached in the static field, so every overlay shares one
    /// material.
    /// </summary>
    private static Material GetOrCreateSparkMaterial()
    {
        if (_sparkMaterial != null)
        {
            return _sparkMaterial;
        }

        _sparkMaterial = FacilitySmokeEffectBuilder.CreateParticleMaterial(
            "ZENRIRIX_BlackoutBreakerSpark", new Color(1f, 0.74f, 0.22f, 1f), true);
        return _sparkMaterial;
    }
}
