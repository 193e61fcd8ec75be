using UnityEngine;

namespace TelviVia.Facility.Shared
{
    /// <summary>
    /// Particle effects built in code for facility fixtures, so they need no asset bundle.
    /// </summary>
    internal static class FacilitySmokeEffectBuilder
    {
        /// <summary>
        /// A stopped, looping plume of grey smoke rising from parent; scale multiplies its size
        /// and speed. Call Play to start it.
        /// </summary>
        internal static ParticleSystem BuildSmoke(Transform parent, string name, float scale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The -90 degree X turn points the default cone upward.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f * scale, 0.55f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * scale, 0.48f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.18f, 0.18f, 0.18f, 0.38f), new Color(0.4f, 0.4f, 0.4f, 0.16f));
            var emission = system.emission;
            emission.rateOverTime = 8f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.1f * scale;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = CreateParticleMaterial(name + "_Material", new Color(0.3f, 0.3f, 0.3f, 0.5f), false);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return system;
        }

        /// <summary>
        /// An unlit transparent particle material, blended additively or by alpha. Shaders are
        /// tried in order until one exists, and every known colour property is set.
        /// </summary>
        internal static Material CreateParticleMaterial(string name, Color color, bool additive)
        {
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Unlit/Color");
            var material = new Material(shader)
            {
                name = name,
                color = color,
                renderQueue = 3000
            };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 1f);
            // HDRP blend modes: 0 alpha, 1 additive.
            if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", additive ? 1f : 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword(additive ? "_BLENDMODE_ADD" : "_BLENDMODE_ALPHA");
            return material;
        }
    }
}
