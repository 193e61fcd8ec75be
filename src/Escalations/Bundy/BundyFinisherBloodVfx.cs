/*
 * Shows a directional blood spray at the finisher contact point between a Bundy and its victim.
 * Spawn places a new object using the Bundy's contact resolvers, then Initialize builds a core
 * spray on the root plus jet and mist children that share one runtime material. LateUpdate tracks
 * the contact point for 3.15 s, then stops and clears emission once, and destroys the object at
 * 6.4 s. If the Bundy or victim disappears first, the object stops and is destroyed 1.5 s later.
 * OnDestroy frees the runtime material.
 */
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy
{
    internal sealed class BundyFinisherBloodVfx : MonoBehaviour
    {
        /// <summary>
        /// Serves both as the contact-tracking window and as the duration of each looping particle
        /// system.
        /// </summary>
        private const float DefaultFollowSeconds = 3.15f;
        /// <summary>
        /// Measured from Initialize, not from the moment emission stops. Initializing at t=10 gives
        /// tracking until 13.15 and destruction at 16.4.
        /// </summary>
        private const float DefaultDestroySeconds = 6.4f;

        private BundyAIBase _bundy;
        private PlayerControllerB _victim;
        private ParticleSystem[] _particles;
        private Material _runtimeMaterial;
        private float _followUntil;
        private float _destroyAt;
        /// <summary>
        /// Makes sure StopEmitting runs only once after the tracking window ends.
        /// </summary>
        private bool _stoppedEmitting;

        internal static BundyFinisherBloodVfx Spawn(
            BundyAIBase bundy,
            PlayerControllerB victim)
        {
            if (bundy == null || victim == null)
            {
                return null;
            }

            BundyAIBase.InvalidatePlayerBloodRendererCache();
            Vector3 position = bundy.ResolveFinisherBloodContactPoint(victim);
            Quaternion rotation = bundy.ResolveFinisherBloodRotation(position, victim);
            GameObject vfx = new GameObject("Bundy_Finisher_DirectionalBlood");
            vfx.transform.SetPositionAndRotation(position, rotation);
            BundyFinisherBloodVfx component = vfx.AddComponent<BundyFinisherBloodVfx>();
            // Must run straight after AddComponent. Without it the references stay null, and the
            // first LateUpdate stops and destroys the object.
            component.Initialize(bundy, victim);
            return component;
        }

        internal void Initialize(BundyAIBase bundy, PlayerControllerB victim)
        {
            _bundy = bundy;
            _victim = victim;
            _followUntil = Time.time + DefaultFollowSeconds;
            _destroyAt = Time.time + DefaultDestroySeconds;

            // An object created by Spawn never has a ParticleSystem, so the runtime spray is
            // always built there. If an object already has one, its existing systems are used
            // instead.
            if (GetComponent<ParticleSystem>() == null)
            {
                CreateRuntimeSpray(victim);
            }

            // The search includes inactive children. The array is kept so StopEmitting can reach
            // every system.
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < _particles.Length; i++)
            {
                ParticleSystem particle = _particles[i];
                if (particle == null)
                {
                    continue;
                }

                // World simulation lets emitted blood leave the emitter
                // instead of moving along with it.
                var main = particle.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                particle.Play(true);
            }

            // Snaps to the current contact point right away instead of waiting for the first
            // LateUpdate.
            UpdateContactPose();
        }

        private void CreateRuntimeSpray(PlayerControllerB victim)
        {
            // Must come before ConfigureBloodRenderer, which assigns _runtimeMaterial to each
            // renderer.
            _runtimeMaterial = CreateBloodMaterial(victim);

            // High-pressure axial core: long narrow cone along local +Z.
            ParticleSystem spray = gameObject.AddComponent<ParticleSystem>();
            ConfigureSpray(
                spray,
                rate: 210f,
                minSpeed: 6.5f,
                maxSpeed: 13.5f,
                minSize: 0.045f,
                maxSize: 0.15f,
                gravity: 1.05f,
                minLifetime: 0.24f,
                maxLifetime: 0.92f,
                coneAngle: 9f,
                radius: 0.07f,
                length: 0.3f,
                maxParticles: 760,
                new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, 70, 105),
                    new ParticleSystem.Burst(0.16f, 38, 62),
                    new ParticleSystem.Burst(0.42f, 26, 48),
                    new ParticleSystem.Burst(0.78f, 20, 36)
                });
            // The sorting orders are 22 for the core, 23 for the jet and 20 for the mist, so the
            // jet draws above the core and the mist below both.
            ConfigureBloodRenderer(spray, 22);

            // Jet: faster, shorter-lived and narrower than the core.
            GameObject jetObject = new GameObject("Bundy_Finisher_BloodJet");
            // Passing false keeps the child's local pose at identity, so it shares the root's
            // position and +Z aim and follows it as the root moves.
            jetObject.transform.SetParent(transform, false);
            ParticleSystem jet = jetObject.AddComponent<ParticleSystem>();
            ConfigureSpray(
                jet,
                rate: 145f,
                minSpeed: 10f,
                maxSpeed: 18f,
                minSize: 0.035f,
                maxSize: 0.105f,
                gravity: 0.85f,
                minLifetime: 0.18f,
                maxLifetime: 0.58f,
                coneAngle: 5f,
                radius: 0.035f,
                length: 0.38f,
                maxParticles: 520,
                new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, 55, 85),
                    new ParticleSystem.Burst(0.24f, 28, 52),
                    new ParticleSystem.Burst(0.55f, 22, 42),
                });
            ConfigureBloodRenderer(jet, 23);

            // Slow, wide mist near the contact with little travel.
            GameObject mistObject = new GameObject("Bundy_Finisher_BloodMist");
            mistObject.transform.SetParent(transform, false);
            ParticleSystem mist = mistObject.AddComponent<ParticleSystem>();
            ConfigureSpray(
                mist,
                rate: 95f,
                minSpeed: 1.8f,
                maxSpeed: 5.2f,
                minSize: 0.12f,
                maxSize: 0.32f,
                gravity: 0.28f,
                minLifetime: 0.38f,
                maxLifetime: 1.15f,
                coneAngle: 22f,
                radius: 0.12f,
                length: 0.16f,
                maxParticles: 430,
                new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, 28, 48),
                    new ParticleSystem.Burst(0.3f, 18, 34),
                    new ParticleSystem.Burst(0.7f, 14, 28)
                });
            ConfigureBloodRenderer(mist, 20);
        }

        /// <summary>
        /// Sets up a looping, world-space cone emitter whose rate, speed, size, lifetime and bursts
        /// come from the caller. Looping keeps it emitting until StopEmitting. Particles fade from
        /// dark red at 0.95 alpha to fully transparent and shrink to 18% of their start size; a 0.1
        /// particle is 0.072 at 65% of its life and 0.018 at the end.
        /// </summary>
        private static void ConfigureSpray(
            ParticleSystem particle,
            float rate,
            float minSpeed,
            float maxSpeed,
            float minSize,
            float maxSize,
            float gravity,
            float minLifetime,
            float maxLifetime,
            float coneAngle,
            float radius,
            float length,
            int maxParticles,
            ParticleSystem.Burst[] bursts)
        {
            var main = particle.main;
            main.duration = DefaultFollowSeconds;
            main.loop = true;
            main.maxParticles = maxParticles;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLifetime, maxLifetime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.0f, 0.0f, 0.95f),
                new Color(0.16f, 0.0f, 0.0f, 0.7f));
            main.gravityModifier = gravity;

            var emission = particle.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            // Passing null bursts sets an empty array, which clears any existing bursts.
            emission.SetBursts(bursts ?? new ParticleSystem.Burst[0]);

            var shape = particle.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = coneAngle;
            shape.radius = radius;
            shape.length = length;

            var colorOverLifetime = particle.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.55f, 0.0f, 0.0f), 0f),
                    new GradientColorKey(new Color(0.30f, 0.0f, 0.0f), 0.6f),
                    new GradientColorKey(new Color(0.08f, 0.0f, 0.0f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.75f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            var sizeOverLifetime = particle.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            AnimationCurve sizeCurve = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.65f, 0.72f),
                new Keyframe(1f, 0.18f));
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
        }

        private void ConfigureBloodRenderer(ParticleSystem particle, int sortingOrder)
        {
            ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sortingOrder = sortingOrder;
            // All three systems share this one material, so a single Destroy in OnDestroy releases
            // it.
            renderer.sharedMaterial = _runtimeMaterial;
        }

        private static Material CreateBloodMaterial(PlayerControllerB victim)
        {
            Material source = null;
            try
            {
                // Tries to copy the victim's own blood particle material. Any exception here is
                // swallowed, and the shader fallback chain is used instead.
                ParticleSystemRenderer renderer = victim != null && victim.bloodParticle != null
                    ? victim.bloodParticle.GetComponent<ParticleSystemRenderer>()
                    : null;
                source = renderer != null ? renderer.sharedMaterial : null;
            }
            catch
            {
            }

            // The copy keeps the recolor below off the victim's shared material. When there is no
            // source, the first shader that Shader.Find locates in the listed order is used.
            Material material = source != null
                ? new Material(source)
                : new Material(Shader.Find("Sprites/Default") ??
                               Shader.Find("Unlit/Color") ??
                               Shader.Find("Hidden/Internal-Colored"));
            material.name = "Bundy_Finisher_Blood_Material";
            material.color = new Color(0.45f, 0.0f, 0.0f, 0.85f);
            return material;
        }

        private void LateUpdate()
        {
            // Unity's null check is also true for destroyed objects, so the spray shuts down if
            // either side is destroyed mid-finisher.
            if (_bundy == null || _victim == null)
            {
                StopAndDestroy();
                return;
            }

            // For example, at t=13.2 with tracking until 13.15, this branch calls StopEmitting and
            // then never runs again.
            if (Time.time <= _followUntil)
            {
                UpdateContactPose();
            }
            else if (!_stoppedEmitting)
            {
                StopEmitting();
            }

            if (Time.time >= _destroyAt)
            {
                Destroy(gameObject);
            }
        }

        private void UpdateContactPose()
        {
            Vector3 position = _bundy.ResolveFinisherBloodContactPoint(_victim);
            Quaternion rotation = _bundy.ResolveFinisherBloodRotation(position, _victim);
            // Keep the last finite pose when the contact point is not finite.
            if (IsFinite(position))
            {
                transform.SetPositionAndRotation(position, rotation);
            }
        }

        private void StopAndDestroy()
        {
            StopEmitting();
            Destroy(gameObject, 1.5f);
            // Disabling the component stops LateUpdate, so StopAndDestroy is not repeated every
            // frame during the 1.5 s delay.
            enabled = false;
        }

        private void StopEmitting()
        {
            _stoppedEmitting = true;
            if (_particles == null)
            {
                return;
            }

            for (int i = 0; i < _particles.Length; i++)
            {
                ParticleSystem particle = _particles[i];
                if (particle != null)
                {
                    // StopEmittingAndClear also removes particles already in flight, so the blood
                    // disappears at once instead of finishing its lifetime.
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        private void OnDestroy()
        {
            // The material was created with new Material and belongs to no object, so it has to be
            // destroyed here. It is null when the runtime spray was not built.
            if (_runtimeMaterial != null)
            {
                Destroy(_runtimeMaterial);
            }
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
