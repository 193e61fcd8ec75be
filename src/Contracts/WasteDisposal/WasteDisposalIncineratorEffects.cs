/*
 * Drives the incinerator's flame, burst, smoke, two point lights and glowing ember material. The
 * constructor borrows particle setups from a landmine explosion and from a scored thruster effect
 * in the loaded scene, or builds particle systems in code when those are missing. Its materials
 * come from the shared facility smoke builder, with textures copied from those sources. After
 * construction the owner switches burning with SetBurning, fires Burst for short flare-ups, calls
 * Tick every frame to animate light and ember intensity, and calls Dispose to destroy the
 * materials this instance created. Both found source systems are cached in static fields shared by
 * every instance.
 */
using System;
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

internal sealed class WasteDisposalIncineratorEffects
{
    /// <summary>
    /// Shared by all instances and set only on a successful find; a failed search leaves it null,
    /// so the next construction scans again.
    /// </summary>
    private static ParticleSystem _cachedLandmineParticle;
    private static ParticleSystem _cachedThrusterParticle;

    /// <summary>
    /// Each is either the root system of a clone or a system built in code. Flame and smoke are
    /// active only while burning, and Burst switches the burst object on when it fires.
    /// </summary>
    private readonly ParticleSystem _flame;
    private readonly ParticleSystem _burst;
    private readonly ParticleSystem _smoke;
    private readonly Light _passiveLight;
    private readonly Light _burnLight;
    private readonly Renderer _emberRenderer;
    /// <summary>
    /// Created by this instance and destroyed in Dispose.
    /// </summary>
    private readonly Material _flameMaterial;
    private readonly Material _burstMaterial;
    private readonly Material _smokeMaterial;
    /// <summary>
    /// A private copy of the ember renderer's material. It stays null when there is no renderer or
    /// no usable slot, and then every ember update does nothing.
    /// </summary>
    private Material _emberMaterial;
    /// <summary>
    /// These record which emission properties the ember shader has. They are read once in
    /// BindEmberMaterial, so ApplyEmberEmission writes only properties that exist.
    /// </summary>
    private bool _emberHasEmissiveColor;
    private bool _emberHasEmissionColor;
    private bool _emberHasEmissiveColorLdr;
    private bool _emberHasEmissiveIntensity;
    /// <summary>
    /// Time.time until which Tick adds the burst boost to the lights and the ember.
    /// </summary>
    private float _burstUntil;
    /// <summary>
    /// NaN means nothing has been written yet, so the change threshold never skips the first
    /// ApplyEmberEmission.
    /// </summary>
    private float _emberIntensity = float.NaN;
    /// <summary>
    /// Starts true so that the constructor's SetBurning(false) gets past the no-change guard and
    /// really stops the effects, disables the burn light and dims the ember.
    /// </summary>
    private bool _burning = true;

    /// <summary>
    /// Builds every effect under the given sockets. A null socket leaves its clone or light null,
    /// but the code-built particle objects are still created.
    /// </summary>
    internal WasteDisposalIncineratorEffects(
        Transform fireSocket,
        Transform smokeSocket,
        Transform passiveLightSocket,
        Transform burnLightSocket,
        Renderer emberRenderer)
    {
        // Both searches return the static cache once a find has succeeded.
        var thrusterParticle = FindVanillaThrusterParticle();
        var mineParticle = FindLandmineParticle();
        // The two finds are swapped as texture sources. Flame and smoke prefer the thruster, the
        // burst prefers the landmine, and each falls back to the other.
        _flameMaterial = CreateSafeParticleMaterial(
            "ZENRIRIX_IncineratorFlame",
            new Color(1.00f, 0.18f, 0.025f, 0.92f),
            additive: true,
            thrusterParticle ?? mineParticle);
        _burstMaterial = CreateSafeParticleMaterial(
            "ZENRIRIX_IncineratorBurst",
            new Color(1.00f, 0.48f, 0.045f, 0.95f),
            additive: true,
            mineParticle ?? thrusterParticle);
        _smokeMaterial = CreateSafeParticleMaterial(
            "ZENRIRIX_IncineratorSmoke",
            new Color(0.34f, 0.34f, 0.36f, 0.42f),
            additive: false,
            thrusterParticle ?? mineParticle);
        // Keep native lifetime, rotation and shape curves, but cross into standard HDRP particle shaders.
        _flame = CloneParticle(
                     thrusterParticle,
                     fireSocket,
                     "IncineratorVanillaThrusterFlame",
                     loop: true,
                     scale: Vector3.one * 0.52f,
                     safeMaterial: _flameMaterial)
                 ?? CreateFallbackFlame(fireSocket, _flameMaterial);
        // The burst clone does not loop and only fires through Emit in Burst.
        _burst = CloneParticle(
                     mineParticle,
                     fireSocket,
                     "IncineratorVanillaLandmineBurst",
                     loop: false,
                     scale: Vector3.one * 0.34f,
                     safeMaterial: _burstMaterial)
                 ?? CreateFallbackBurst(fireSocket, _burstMaterial);
        // Smoke is always built in code, whatever the searches found.
        _smoke = CreateSmoke(smokeSocket, _smokeMaterial);
        // The passive light stays enabled in both states; only the burn light is switched by
        // SetBurning.
        _passiveLight = CreateLight(passiveLightSocket, "IncineratorPassiveLight", new Color(1f, 0.22f, 0.035f), 0.42f, 3.3f);
        _burnLight = CreateLight(burnLightSocket, "IncineratorBurnLight", new Color(1f, 0.29f, 0.045f), 2.35f, 6.5f);
        _emberRenderer = emberRenderer;
        // Must run after _emberRenderer is assigned, because binding reads it.
        BindEmberMaterial();
        SetBurning(false);
    }

    /// <summary>
    /// Switches flame and smoke playback, the burn light and the ember brightness together. A call
    /// with the current state returns at once.
    /// </summary>
    internal void SetBurning(bool burning)
    {
        if (_burning == burning)
        {
            return;
        }

        _burning = burning;
        SetLooping(_flame, burning);
        SetLooping(_smoke, burning);
        if (_burnLight != null)
        {
            _burnLight.enabled = burning;
        }

        // 2.6 while burning and 0.32 when idle; Tick then keeps moving the burning value every
        // frame.
        ApplyEmberEmission(burning ? 2.6f : 0.32f);
    }

    /// <summary>
    /// Ignored while idle, so bursts only appear over a running fire, whose flame and smoke objects
    /// are already active and can accept Emit.
    /// </summary>
    internal void Burst(float intensity)
    {
        if (!_burning)
        {
            return;
        }

        // With intensity 1 the pulse lasts 0.55 s and emits 9 burst, 7 flame and 5 smoke
        // particles. An input of 2 is clamped to 1.6, giving 0.88 s and 14, 11 and 8 particles
        // after rounding.
        intensity = Mathf.Clamp(intensity, 0.6f, 1.6f);
        // Max keeps an earlier, longer pulse from being cut short by a weaker later one.
        _burstUntil = Mathf.Max(_burstUntil, Time.time + 0.55f * intensity);
        if (_burst != null)
        {
            // Clone roots and code-built objects start inactive, so the object is switched on
            // before Emit; it then stays active.
            _burst.gameObject.SetActive(true);
            _burst.Emit(Mathf.RoundToInt(9f * intensity));
        }

        if (_flame != null)
        {
            _flame.Emit(Mathf.RoundToInt(7f * intensity));
        }

        if (_smoke != null)
        {
            _smoke.Emit(Mathf.RoundToInt(5f * intensity));
        }
    }

    /// <summary>
    /// Only sets intensities, so a skipped frame just holds the last values.
    /// </summary>
    internal void Tick()
    {
        // The burst boost is either fully on or fully off; it does not fade.
        var burstPulse = Time.time < _burstUntil ? 1f : 0f;
        if (_passiveLight != null)
        {
            // The sine keeps it between 0.30 and 0.42, and a burst lifts it by 0.32, up to 0.74.
            _passiveLight.intensity = 0.36f + Mathf.Sin(Time.time * 4.2f) * 0.06f + (burstPulse * 0.32f);
        }

        // While idle the burn light is disabled, so its intensity is left alone.
        if (_burnLight != null && _burning)
        {
            // 1.83 to 2.47 normally, rising to 3.28 to 3.92 during a burst.
            _burnLight.intensity = 2.15f + Mathf.Sin(Time.time * 13f) * 0.32f + (burstPulse * 1.45f);
        }

        // The burning glow runs from 2.0 to 2.7, or 3.25 to 3.95 during a burst. The idle value of
        // 0.32 repeats every frame and is skipped by the change threshold after its first write.
        ApplyEmberEmission(_burning
            ? 2.35f + Mathf.Sin(Time.time * 8f) * 0.35f + (burstPulse * 1.25f)
            : 0.32f);
    }

    /// <summary>
    /// Destroys only the materials this instance may own, checking each for null first.
    /// </summary>
    internal void Dispose()
    {
        if (_emberMaterial != null)
        {
            UnityEngine.Object.Destroy(_emberMaterial);
        }

        if (_flameMaterial != null)
        {
            UnityEngine.Object.Destroy(_flameMaterial);
        }

        if (_burstMaterial != null)
        {
            UnityEngine.Object.Destroy(_burstMaterial);
        }

        if (_smokeMaterial != null)
        {
            UnityEngine.Object.Destroy(_smokeMaterial);
        }
    }

    /// <summary>
    /// Puts a private copy into one material slot of the ember renderer, so emission changes affect
    /// only this incinerator.
    /// </summary>
    private void BindEmberMaterial()
    {
        if (_emberRenderer == null)
        {
            return;
        }

        Material[] materials;
        // Works on a copy of the shared array. Any exception while reading it ends binding and
        // leaves _emberMaterial null.
        try
        {
            var shared = _emberRenderer.sharedMaterials;
            materials = new Material[shared.Length];
            Array.Copy(shared, materials, shared.Length);
        }
        catch
        {
            return;
        }

        // The first material whose name contains "ember", ignoring case, wins. Otherwise slot 0 is
        // used, and an empty array or a null slot ends binding.
        var emberSlot = -1;
        for (var i = 0; i < materials.Length; i++)
        {
            if (materials[i] != null && materials[i].name.IndexOf("ember", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                emberSlot = i;
                break;
            }
        }

        if (emberSlot < 0 && materials.Length > 0)
        {
            emberSlot = 0;
        }

        if (emberSlot < 0 || materials[emberSlot] == null)
        {
            return;
        }

        // Copying keeps the shared material asset unchanged.
        _emberMaterial = new Material(materials[emberSlot]) { name = materials[emberSlot].name + "_LGURuntime" };
        materials[emberSlot] = _emberMaterial;
        // A failure while assigning the array is swallowed. The copy is still set up below and is
        // destroyed in Dispose even if it never reached the renderer.
        try
        {
            _emberRenderer.materials = materials;
        }
        catch
        {
        }

        // Enables both emission keywords, whichever one the shader reads.
        _emberMaterial.EnableKeyword("_EMISSION");
        _emberMaterial.EnableKeyword("_MATERIAL_FEATURE_EMISSION");
        _emberHasEmissiveColor = _emberMaterial.HasProperty(EmissiveColorId);
        _emberHasEmissionColor = _emberMaterial.HasProperty(EmissionColorId);
        _emberHasEmissiveColorLdr = _emberMaterial.HasProperty(EmissiveColorLdrId);
        _emberHasEmissiveIntensity = _emberMaterial.HasProperty(EmissiveIntensityId);
    }

    /// <summary>
    /// Negative input is raised to zero. A change of less than 0.01 from the last written value is
    /// skipped, so material properties are not rewritten every frame.
    /// </summary>
    private void ApplyEmberEmission(float intensity)
    {
        if (_emberMaterial == null)
        {
            return;
        }

        intensity = Mathf.Max(0f, intensity);
        if (!float.IsNaN(_emberIntensity) && Mathf.Abs(_emberIntensity - intensity) < 0.01f)
        {
            return;
        }

        _emberIntensity = intensity;
        // Multiplying a Color by a float scales all four channels, so intensity 2.6 gives (2.6,
        // 0.338, 0.039, 2.6). The LDR colour below stays unscaled, and the separate float carries
        // the strength.
        var color = EmberColor * intensity;
        if (_emberHasEmissiveColor)
        {
            _emberMaterial.SetColor(EmissiveColorId, color);
        }

        if (_emberHasEmissionColor)
        {
            _emberMaterial.SetColor(EmissionColorId, color);
        }

        if (_emberHasEmissiveColorLdr)
        {
            _emberMaterial.SetColor(EmissiveColorLdrId, EmberColorLdr);
        }

        if (_emberHasEmissiveIntensity)
        {
            _emberMaterial.SetFloat(EmissiveIntensityId, intensity);
        }
    }

    /// <summary>
    /// Takes the explosionParticle of the first Landmine found among all loaded objects, inactive
    /// objects and assets included.
    /// </summary>
    private static ParticleSystem FindLandmineParticle()
    {
        if (_cachedLandmineParticle != null)
        {
            return _cachedLandmineParticle;
        }

        var mines = Resources.FindObjectsOfTypeAll<Landmine>();
        for (var i = 0; i < mines.Length; i++)
        {
            if (mines[i] != null && mines[i].explosionParticle != null)
            {
                _cachedLandmineParticle = mines[i].explosionParticle;
                return _cachedLandmineParticle;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the particle systems under StartOfRound.Instance, inactive ones included, and falls
    /// back to every loaded particle system when that instance is absent.
    /// </summary>
    private static ParticleSystem FindVanillaThrusterParticle()
    {
        if (_cachedThrusterParticle != null)
        {
            return _cachedThrusterParticle;
        }

        // The ship thruster is a compound vanilla effect; scoring path components avoids binding to unrelated fire or steam.
        ParticleSystem best = null;
        var bestScore = int.MinValue;
        var candidates = StartOfRound.Instance != null
            ? StartOfRound.Instance.GetComponentsInChildren<ParticleSystem>(true)
            : Resources.FindObjectsOfTypeAll<ParticleSystem>();
        foreach (var candidate in candidates)
        {
            // Skips this class's own clones and code-built systems, which all start with
            // "Incinerator", so a later search cannot pick one of them.
            if (candidate == null || candidate.name.StartsWith("Incinerator", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var score = ScoreHierarchy(candidate.transform);
            // The strict comparison keeps the first candidate when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // A score of at least 24 is needed. A path naming only flame or fire scores exactly 24 and
        // passes, while fire plus smoke scores 9 and fails. For example, Ship/Thrusters/Smoke
        // scores 100 + 35 - 15 = 120.
        _cachedThrusterParticle = bestScore >= 24 ? best : null;
        return _cachedThrusterParticle;
    }

    /// <summary>
    /// Walks from the transform up to the scene root. Each keyword counts once, however many names
    /// along the path contain it.
    /// </summary>
    private static int ScoreHierarchy(Transform value)
    {
        var thruster = false;
        var ship = false;
        var engine = false;
        var flameOrFire = false;
        var smoke = false;
        for (var current = value; current != null; current = current.parent)
        {
            var name = current.name;
            if (!thruster && name.IndexOf("thruster", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                thruster = true;
            }

            if (!ship && name.IndexOf("ship", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ship = true;
            }

            if (!engine && name.IndexOf("engine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                engine = true;
            }

            if (!flameOrFire && (name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0
                                 || name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                flameOrFire = true;
            }

            if (!smoke && name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                smoke = true;
            }
        }

        var score = 0;
        if (thruster) score += 100;
        if (ship) score += 35;
        if (engine) score += 30;
        if (flameOrFire) score += 24;
        if (smoke) score -= 15;
        return score;
    }

    /// <summary>
    /// Returns the clone's root particle system, stopped and inactive. It returns null when the
    /// source or parent is missing, when Instantiate throws, or when the copy has no particle
    /// system.
    /// </summary>
    private static ParticleSystem CloneParticle(
        ParticleSystem source,
        Transform parent,
        string name,
        bool loop,
        Vector3 scale,
        Material safeMaterial)
    {
        if (source == null || parent == null)
        {
            return null;
        }

        GameObject clone;
        try
        {
            // Created under the parent without keeping its world position, then reset to the
            // socket origin with the given scale.
            clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        }
        catch
        {
            return null;
        }

        clone.name = name;
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = scale;
        // Scripts, colliders and audio sources on the copy are disabled so that it only renders
        // particles.
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour != null)
            {
                behaviour.enabled = false;
            }
        }

        foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null)
            {
                collider.enabled = false;
            }
        }

        foreach (var audioSource in clone.GetComponentsInChildren<AudioSource>(true))
        {
            if (audioSource != null)
            {
                audioSource.enabled = false;
            }
        }

        var particles = clone.GetComponentsInChildren<ParticleSystem>(true);
        var root = clone.GetComponent<ParticleSystem>() ?? clone.GetComponentInChildren<ParticleSystem>(true);
        if (root == null)
        {
            UnityEngine.Object.Destroy(clone);
            return null;
        }

        // playOnAwake is cleared before activation so nothing starts on its own; playback comes
        // only from SetLooping or Emit.
        foreach (var particle in particles)
        {
            var main = particle.main;
            main.playOnAwake = false;
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // Only the root's loop flag is set; child systems keep their copied loop settings.
        var rootMain = root.main;
        rootMain.loop = loop;
        var renderers = clone.GetComponentsInChildren<ParticleSystemRenderer>(true);
        for (var i = 0; i < renderers.Length; i++)
        {
            // Every renderer's main and trail material is replaced with the passed material.
            renderers[i].sharedMaterial = safeMaterial;
            renderers[i].trailMaterial = safeMaterial;
            renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderers[i].receiveShadows = false;
        }

        // When the root is the clone itself, the whole copy ends up inactive; when it is a child,
        // the clone stays active with only that child switched off.
        clone.SetActive(true);
        root.gameObject.SetActive(false);
        return root;
    }

    /// <summary>
    /// Used when no thruster particle was found or cloning failed: a looping cone emitting 28
    /// particles per second.
    /// </summary>
    private static ParticleSystem CreateFallbackFlame(Transform parent, Material material)
    {
        var system = CreateParticleObject(parent, "IncineratorFallbackFlame", material);
        var main = system.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.22f, 0.48f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.10f, 0.01f, 0.9f), new Color(1f, 0.65f, 0.06f, 0.8f));
        var emission = system.emission;
        emission.rateOverTime = 28f;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 18f;
        shape.radius = 0.28f;
        return system;
    }

    /// <summary>
    /// No emission rate is set here; Burst supplies the particles through Emit.
    /// </summary>
    private static ParticleSystem CreateFallbackBurst(Transform parent, Material material)
    {
        var system = CreateParticleObject(parent, "IncineratorFallbackBurst", material);
        var main = system.main;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 1.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.18f, 0.01f), new Color(1f, 0.8f, 0.12f));
        return system;
    }

    /// <summary>
    /// Rotated -90 degrees about X so the cone, which emits along its local +Z, points along the
    /// socket's +Y. Local simulation keeps the plume attached to the socket.
    /// </summary>
    private static ParticleSystem CreateSmoke(Transform parent, Material material)
    {
        var system = CreateParticleObject(parent, "IncineratorSmoke", material);
        system.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var main = system.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.65f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.42f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.20f, 0.20f, 0.20f, 0.34f), new Color(0.42f, 0.42f, 0.42f, 0.18f));
        var emission = system.emission;
        emission.rateOverTime = 7f;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 10f;
        shape.radius = 0.08f;
        return system;
    }

    /// <summary>
    /// Common base for systems built in code: capped at 180 particles, casting and receiving no
    /// shadows, and left stopped and inactive until SetLooping or Burst switches it on.
    /// </summary>
    private static ParticleSystem CreateParticleObject(Transform parent, string name, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var system = go.AddComponent<ParticleSystem>();
        var main = system.main;
        main.playOnAwake = false;
        main.maxParticles = 180;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = material;
            renderer.trailMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        go.SetActive(false);
        return system;
    }

    /// <summary>
    /// Gets the material from the facility smoke builder, then copies the source's particle texture
    /// into whichever of the three texture slots the new material has.
    /// </summary>
    private static Material CreateSafeParticleMaterial(
        string name,
        Color color,
        bool additive,
        ParticleSystem visualSource)
    {
        var material = Facility.Shared.FacilitySmokeEffectBuilder.CreateParticleMaterial(name, color, additive);
        var texture = FindParticleTexture(visualSource);
        if (texture != null)
        {
            SetTextureIfPresent(material, "_BaseColorMap", texture);
            SetTextureIfPresent(material, "_MainTex", texture);
            SetTextureIfPresent(material, "_UnlitColorMap", texture);
        }

        return material;
    }

    /// <summary>
    /// Reads the source's own renderer, or else the first one among its children, and returns the
    /// first non-null texture in the listed property order.
    /// </summary>
    private static Texture FindParticleTexture(ParticleSystem source)
    {
        if (source == null)
        {
            return null;
        }

        var renderer = source.GetComponent<ParticleSystemRenderer>() ?? source.GetComponentInChildren<ParticleSystemRenderer>(true);
        var material = renderer != null ? renderer.sharedMaterial : null;
        if (material == null)
        {
            return null;
        }

        string[] properties = { "_BaseColorMap", "_MainTex", "_UnlitColorMap", "_EmissiveColorMap" };
        for (var i = 0; i < properties.Length; i++)
        {
            if (!material.HasProperty(properties[i]))
            {
                continue;
            }

            var texture = material.GetTexture(properties[i]);
            if (texture != null)
            {
                return texture;
            }
        }

        return null;
    }

    private static void SetTextureIfPresent(Material material, string property, Texture texture)
    {
        if (material != null && texture != null && material.HasProperty(property))
        {
            material.SetTexture(property, texture);
        }
    }

    /// <summary>
    /// Returns null for a missing socket. The point light is created enabled and without shadows,
    /// and Tick later sets its intensity.
    /// </summary>
    private static Light CreateLight(Transform parent, string name, Color color, float intensity, float range)
    {
        if (parent == null)
        {
            return null;
        }

        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.intensity = intensity;
        light.range = range;
        light.shadows = LightShadows.None;
        light.enabled = true;
        return light;
    }

    /// <summary>
    /// The object is activated before Play because a particle system on an inactive object does not
    /// play. Stopping also clears particles that are still alive.
    /// </summary>
    private static void SetLooping(ParticleSystem system, bool enabled)
    {
        if (system == null)
        {
            return;
        }

        system.gameObject.SetActive(enabled);
        if (enabled)
        {
            system.Play(true);
        }
        else
        {
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// The property IDs are computed once and shared by all instances.
    /// </summary>
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissiveColorLdrId = Shader.PropertyToID("_EmissiveColorLDR");
    private static readonly int EmissiveIntensityId = Shader.PropertyToID("_EmissiveIntensity");
    private static readonly Color EmberColor = new(1f, 0.13f, 0.015f, 1f);
    private static readonly Color EmberColorLdr = new(1f, 0.13f, 0.015f);
}
