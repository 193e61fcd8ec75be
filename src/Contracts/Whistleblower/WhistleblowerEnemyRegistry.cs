/*
 * Builds the Whistleblower enemy from a bundled visual prefab and registers it with LethalLib as
 * an interior enemy that has a terminal entry. Register creates the EnemyType before
 * ConfigurePrefab runs, so that the AI component can reference it. ConfigurePrefab then adds or
 * reuses the network, navigation, AI, animation, audio, collider and scan components. Network
 * prefab registration comes before enemy registration. Most helpers look for an existing child or
 * component first and add one only when none is found, so a rig that already carries these parts
 * is not duplicated. RepairVisualInstance reuses the animator and material steps for spawned
 * instances, and two static flags keep two of the warnings to their first occurrence.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using LethalLib.Modules;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Experience.Scan;

namespace TelviVia.Contracts.Whistleblower;

/// <summary>
/// Whistleblower is registered as an interior enemy so natural Company monster
/// rarity owns when it exists.
/// </summary>
internal static class WhistleblowerEnemyRegistry
{
    /// <summary>
    /// Used both as the EnemyType name and as the terminal node's creature name.
    /// </summary>
    internal const string EnemyName = "Whistleblower";
    /// <summary>
    /// Applied uniformly to the prefab root. The collider and footstep helpers divide by its y
    /// component so that their world sizes stay fixed.
    /// </summary>
    private const float VanillaVisualScale = 1.576f;
    /// <summary>
    /// Child object names are looked up recursively and case-insensitively, so a rig that already
    /// has a child with one of these names gets that child reused rather than a second one.
    /// </summary>
    internal const string VoiceSourceName = "WhistleblowerVoice";
    internal const string SfxSourceName = "WhistleblowerSFX";
    internal const string FootstepSourceName = "WhistleblowerFootsteps";
    /// <summary>
    /// Local to the scaled root, so the voice and SFX emitters sit about 2.0 × 1.576 ≈ 3.15 m up in
    /// world space.
    /// </summary>
    private const float EmitterLocalHeight = 2.0f;
    /// <summary>
    /// World height for the footstep emitter; converted to local space by dividing by the root
    /// scale when the source is created.
    /// </summary>
    private const float FootstepWorldHeight = 0.05f;

    /// <summary>
    /// Set after the first shader re-point is logged; later re-points happen silently.
    /// </summary>
    private static bool _loggedBundledShaderRepair;
    /// <summary>
    /// The first empty renderer search warns; every later one logs only at Debug.
    /// </summary>
    private static bool _visualRepairFailureLogged;

    /// <summary>
    /// These hold null until Register succeeds, so they are only meaningful when Registered is
    /// true.
    /// </summary>
    internal static EnemyType EnemyType { get; private set; } = null!;
    internal static GameObject EnemyPrefab { get; private set; } = null!;
    internal static bool Registered { get; private set; }

    internal static void Register()
    {
        // Makes Register idempotent: a second call returns without creating another EnemyType or
        // registering again.
        if (Registered) return;

        var visual = ContractAssetLoader.WhistleblowerVisualPrefab!;
        // On a missing visual, Registered stays false, so a later call to Register tries again.
        if (visual == null)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts] Whistleblower enemy was not registered: zenririx-whistleblower.bundle's WhistleblowerVanillaRig is missing or invalid.");
            return;
        }

        EnemyPrefab = visual;
        EnemyPrefab.name = "LGU_WhistleblowerEnemy";
        // The EnemyType must exist before ConfigurePrefab because the AI component stores it.
        EnemyType = CreateEnemyType(EnemyPrefab);
        ConfigurePrefab(EnemyPrefab, EnemyType);

        // A natural interior enemy must have a network prefab before
        // LethalLib registers its EnemyType for spawning. Registering it here
        // prevents Whistleblower from becoming a second hardcoded spawn path.
        NetworkPrefabs.RegisterNetworkPrefab(EnemyPrefab);

        // The node is built first because the keyword's result points at it.
        var terminalNode = CreateTerminalNode();
        var terminalKeyword = CreateTerminalKeyword(terminalNode);

        // Zero means natural weighted selection can pick it only if a moon's
        // Company monster table contains it. This never starts a contract.
        Enemies.RegisterEnemy(EnemyType, 0, Levels.LevelTypes.All,
            Enemies.SpawnType.Default, terminalNode, terminalKeyword);
        // Set only after both the network prefab and the enemy registration calls have returned.
        Registered = true;

        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts] Whistleblower registered as a real interior EnemyType with natural rarity 0.");
    }

    private static EnemyType CreateEnemyType(GameObject prefab)
    {
        var enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = EnemyName;
        enemyType.enemyPrefab = prefab;
        enemyType.PowerLevel = 0.0f;
        enemyType.MaxCount = 1;
        enemyType.canDie = true;
        enemyType.canBeStunned = false;
        enemyType.canBeDestroyed = false;
        enemyType.destroyOnDeath = false;
        enemyType.spawningDisabled = true;
        enemyType.stunTimeMultiplier = 1.0f;
        enemyType.doorSpeedMultiplier = 1.0f;
        enemyType.stunGameDifficultyMultiplier = 1.0f;
        enemyType.pushPlayerForce = 0.0f;
        enemyType.pushPlayerDistance = 0.0f;
        enemyType.disableAnimatorWhenFar = false;
        enemyType.isOutsideEnemy = false;
        enemyType.isDaytimeEnemy = false;
        // A constant weight of 1 across the whole 0–1 range. The falloff curve below is filled in
        // but left inactive by the flag that follows it.
        enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        enemyType.useNumberSpawnedFalloff = false;
        return enemyType;
    }

    private static void ConfigurePrefab(GameObject prefab, EnemyType enemyType)
    {
        // Goes through SetTagSafe so that an undefined tag logs a warning instead of aborting
        // configuration.
        SetTagSafe(prefab, "Enemy");
        // Resolves the layer by name and uses 19 only when no layer of that name exists.
        prefab.layer = ResolveLayer("Enemies", 19);
        // Must happen before the audio and collider helpers, which read localScale.y to convert
        // world sizes into local ones.
        prefab.transform.localScale = Vector3.one * VanillaVisualScale;

        var networkObject = prefab.GetComponent<Unity.Netcode.NetworkObject>();
        if (networkObject == null) networkObject = prefab.AddComponent<Unity.Netcode.NetworkObject>();
        // A fixed key gives every client the same GlobalObjectIdHash for this prefab.
        AssignStableNetworkHash(networkObject, "WhistleblowerEnemy");

        var agent = prefab.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent == null) agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        agent.speed = 3.35f;
        agent.angularSpeed = 460f;
        agent.acceleration = 14f;
        agent.stoppingDistance = 1.65f;
        agent.radius = 0.44f;
        agent.height = 2.55f;
        agent.baseOffset = 0f;
        agent.autoBraking = true;
        agent.updateRotation = true;
        agent.enabled = false;

        var ai = prefab.GetComponent<WhistleblowerEnemyAI>();
        if (ai == null) ai = prefab.AddComponent<WhistleblowerEnemyAI>();
        ai.enemyType = enemyType;
        ai.agent = agent;
        // includeInactive is true, so the animator is found even on a child that is currently
        // inactive.
        ai.creatureAnimator = prefab.GetComponentInChildren<Animator>(true);
        ConfigureAnimator(ai.creatureAnimator);
        ConfigureAnimationDriver(prefab, ai.creatureAnimator);
        NormalizeVisualMaterials(prefab);
        ai.creatureVoice = EnsureAudioSource(prefab, VoiceSourceName, 0.9f, 2f, 32f, EmitterLocalHeight);
        ai.creatureSFX = EnsureAudioSource(prefab, SfxSourceName, 1f, 1.5f, 20f, EmitterLocalHeight);
        // Example: 0.05 / 1.576 ≈ 0.032 local units, which puts the footstep source 0.05 m above
        // the root in world space. Mathf.Max guards against a zero or near-zero scale.
        EnsureAudioSource(prefab, FootstepSourceName, 1f, 1.5f, 20f,
            FootstepWorldHeight / Mathf.Max(0.01f, prefab.transform.localScale.y));
        // Falls back to the root transform when the rig has no child named Head.
        ai.eye = FindChildRecursive(prefab.transform, "Head")
                 ?? FindChildRecursive(prefab.transform, "head")
                 ?? prefab.transform;
        ai.enemyBehaviourStates = WhistleblowerEnemyAI.CreateBehaviourStates();

        // Adds a solid body capsule on the root and a trigger capsule on a child, turns off any
        // interaction trigger, and adds a scan node.
        EnsureBodyCollider(prefab, ai);
        EnsureCollisionChild(prefab, ai);
        DisableInteractionTrigger(prefab);
        EnsureScanNode(prefab);
    }

    /// <summary>
    /// Uses the same visual repair for prefab registration and every spawned
    /// Whistleblower. A bundle-root instance must not depend on BindPrefabAssets
    /// having already processed the prefab path.
    /// </summary>
    internal static int RepairVisualInstance(GameObject root)
    {
        // Returns the number of renderers processed, or 0 for a null root.
        if (root == null) return 0;
        var animator = root.GetComponentInChildren<Animator>(true);
        ConfigureAnimator(animator);
        ConfigureAnimationDriver(root, animator);
        return NormalizeVisualMaterials(root);
    }

    private static void ConfigureAnimator(Animator? animator)
    {
        if (animator == null)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower visual has no Animator.");
            return;
        }
        // Root motion is off so that animation clips cannot move the transform. AlwaysAnimate
        // keeps the rig animating even when it is off screen.
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.enabled = true;

        // Without a valid humanoid avatar the clips cannot move the bones,
        // so warn with an explicit diagnostic.
        if (animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts] Whistleblower animator has no valid humanoid Avatar; animations will not retarget.");
        }
    }

    /// <summary>
    /// Attaches the animation driver to the rig (reusing an existing one)
    /// and hands it the animator it drives.
    /// </summary>
    private static void ConfigureAnimationDriver(GameObject root, Animator? animator)
    {
        // Returns quietly when there is no animator, because ConfigureAnimator has already warned
        // about it.
        if (root == null || animator == null) return;

        // Reuses an existing driver, so repeated repairs on the same instance do not stack
        // drivers.
        var driver = root.GetComponent<WhistleblowerAnimationDriver>();
        if (driver == null) driver = root.AddComponent<WhistleblowerAnimationDriver>();
        driver.Configure(animator);
    }

    /// <summary>
    /// Makes every visual renderer visible: activates its hierarchy, clears any
    /// property block, keeps skinned bounds large and re-points bundled
    /// materials whose shader binding was lost.
    /// </summary>
    private static int NormalizeVisualMaterials(GameObject prefab)
    {
        if (prefab == null) return 0;

        int repaired = 0;
        // Includes inactive renderers, so that renderers on disabled branches are found and
        // reactivated.
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (renderer == null) continue;
            // Renderers under a ScanNodeProperties object are left as they are and are not
            // counted.
            if (renderer.GetComponentInParent<ScanNodeProperties>() != null) continue;

            // Lethal Company can activate the spawned enemy object before
            // assigning its type/figurine colors, but an unregistered bundle
            // prefab (or a component wired to its own visual) can still be
            // inactive. A disabled object is invisible before renderer state
            // is examined, so activate the real visual branch here too.
            EnsureHierarchyActive(renderer.transform, prefab.transform);

            // Put renderers on the default layer and use an 8m local bounds
            // cube so the model is never culled while on screen.
            renderer.gameObject.layer = 0;
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // Passing null removes any per-renderer property overrides, so the shared material
            // values apply.
            renderer.SetPropertyBlock(null);

            if (renderer is SkinnedMeshRenderer skinned)
            {
                skinned.updateWhenOffscreen = true;
                // An 8 m cube centred 1.35 units up. Together with updateWhenOffscreen, this keeps
                // culling from using the bounds computed from the skinned pose.
                skinned.localBounds = new Bounds(new Vector3(0f, 1.35f, 0f), new Vector3(8f, 8f, 8f));
            }

            RepairBundledMaterialShaders(renderer);
            // Counts every renderer visited, whether or not its shader was re-pointed.
            repaired++;
        }

        if (repaired > 0)
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Repaired Whistleblower visual renderers on {prefab.name}: {repaired} renderer(s).");
        else if (!_visualRepairFailureLogged)
        {
            _visualRepairFailureLogged = true;
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Whistleblower visual repair found no renderers on {prefab.name}; further attempts log at Debug.");
        }
        else
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts] Whistleblower visual repair found no renderers on {prefab.name}.");

        return repaired;
    }

    private static void EnsureHierarchyActive(Transform child, Transform stopAt)
    {
        // Activates each object from the renderer up to and including stopAt; the break comes
        // after SetActive, so the root itself is activated too.
        for (Transform current = child; current != null; current = current.parent)
        {
            current.gameObject.SetActive(true);
            if (current == stopAt) break;
        }
    }

    private static void RepairBundledMaterialShaders(Renderer renderer)
    {
        foreach (var source in renderer.sharedMaterials)
        {
            if (source == null) continue;
            // Only materials with no shader or with Unity's error shader are touched; working
            // materials keep their shader.
            bool needsShader = source.shader == null ||
                               source.shader.name == "Hidden/InternalErrorShader";
            if (!needsShader) continue;

            var shader = ResolveVisualShader();
            // If no fallback shader can be found, the remaining materials on this renderer are
            // skipped.
            if (shader == null) return;
            // This edits the shared material asset, so every renderer that uses it picks up the
            // new shader.
            source.shader = shader;
            if (!_loggedBundledShaderRepair)
            {
                _loggedBundledShaderRepair = true;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts] Whistleblower bundled material '{source.name}' lost its shader binding; re-pointed it at '{shader.name}'.");
            }
        }
    }

    private static Shader? ResolveVisualShader()
        => Shader.Find("HDRP/Lit") ?? Shader.Find("High Definition Render Pipeline/Lit") ??
           Shader.Find("HDRenderPipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

    private static void AssignStableNetworkHash(Unity.Netcode.NetworkObject networkObject, string hashKey)
    {
        if (networkObject == null) return;
        try
        {
            // A namespaced key keeps the hash deterministic across clients.
            uint hash;
            using var md5 = MD5.Create();
            // The first four bytes of the MD5 digest of the namespaced key are read as a uint in
            // the machine's byte order.
            byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes("com.zenririx.company." + hashKey));
            hash = BitConverter.ToUInt32(digest, 0);

            var type = typeof(Unity.Netcode.NetworkObject);
            // Tries a writable property first, then a field with the same name, then the
            // auto-property backing field. It warns if none of these exists.
            var property = type.GetProperty("GlobalObjectIdHash",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(networkObject, hash);
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Whistleblower NetworkObject hash set to {hash}.");
                return;
            }

            var field = type.GetField("GlobalObjectIdHash",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        ?? type.GetField("<GlobalObjectIdHash>k__BackingField",
                            BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(networkObject, hash);
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Whistleblower NetworkObject hash set to {hash}.");
                return;
            }

            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts] Could not locate NetworkObject.GlobalObjectIdHash; Whistleblower network prefab hash was not overridden.");
        }
        catch (Exception ex)
        {
            // Any reflection failure is logged, and the object keeps whatever hash it already had.
            ContractsBootstrap.Log?.LogError(
                $"[MoonContracts] Failed assigning Whistleblower NetworkObject hash: {ex}");
        }
    }
    private static AudioSource EnsureAudioSource(
        GameObject prefab,
        string childName,
        float volume,
        float minDistance,
        float maxDistance,
        float localHeight)
    {
        // The search covers the whole hierarchy, so a matching child at any depth is reused.
        var existing = FindChildRecursive(prefab.transform, childName);
        GameObject probe;
        if (existing == null)
        {
            probe = new GameObject(childName);
            probe.transform.SetParent(prefab.transform, false);
        }
        else
        {
            probe = existing.gameObject;
        }

        // The position is reset even on a reused child, so an existing emitter is moved to the
        // requested height.
        probe.transform.localPosition = new Vector3(0f, localHeight, 0f);

        var source = probe.GetComponent<AudioSource>();
        if (source == null) source = probe.AddComponent<AudioSource>();
        // Fully 3D sound, attenuated between minDistance and maxDistance.
        source.spatialBlend = 1f;
        source.volume = volume;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.playOnAwake = false;
        return source;
    }

    internal static void EnsureBodyCollider(GameObject prefab, EnemyAI ai)
    {
        // Sizes are divided by the root scale so that world sizes stay fixed. Example: 2.4 / 1.576
        // ≈ 1.52 local height gives a 2.4 m capsule, with its centre at 1.2 m.
        float scaleY = Mathf.Max(0.01f, prefab.transform.localScale.y);
        var capsule = prefab.GetComponent<CapsuleCollider>();
        if (capsule == null) capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.direction = 1;
        capsule.height = 2.4f / scaleY;
        capsule.radius = 0.42f / scaleY;
        capsule.center = new Vector3(0f, 1.2f / scaleY, 0f);
        capsule.isTrigger = false;

        var detect = prefab.GetComponent<EnemyAICollisionDetect>();
        if (detect == null) detect = prefab.AddComponent<EnemyAICollisionDetect>();
        detect.mainScript = ai;
        detect.onlyCollideWhenGrounded = false;
        // Only this root detector turns off enemy collisions; the one on the Collision child
        // leaves that setting unchanged.
        detect.canCollideWithEnemies = false;
    }

    private static void EnsureCollisionChild(GameObject prefab, EnemyAI ai)
    {
        const float colliderLocalY = 1.31f; // 2.55m body center at the vanilla model's 1.576x transform scale
        // Transform.Find checks only direct children. An existing Collision child keeps its own
        // position, because localPosition is set only when the child is created.
        var existing = prefab.transform.Find("Collision");
        if (existing == null)
        {
            var collisionObject = new GameObject("Collision");
            existing = collisionObject.transform;
            existing.SetParent(prefab.transform, false);
            existing.localPosition = new Vector3(0f, colliderLocalY, 0f);
        }

        SetTagSafe(existing.gameObject, "Enemy");
        existing.gameObject.layer = ResolveLayer("Enemies", 19);
        var collider = existing.GetComponent<CapsuleCollider>();
        if (collider == null) collider = existing.gameObject.AddComponent<CapsuleCollider>();
        collider.enabled = true;
        // A trigger paired with a kinematic, gravity-free Rigidbody, so trigger events are
        // reported without physics moving the child.
        collider.isTrigger = true;
        collider.center = Vector3.zero;
        collider.radius = 0.58f;
        // These sizes are in the child's local units and are scaled by the root's 1.576 scale.
        collider.height = 2.62f;

        var body = existing.GetComponent<Rigidbody>();
        if (body == null) body = existing.gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        var detect = existing.GetComponent<EnemyAICollisionDetect>();
        if (detect == null) detect = existing.gameObject.AddComponent<EnemyAICollisionDetect>();
        detect.mainScript = ai;
        detect.onlyCollideWhenGrounded = false;
    }

    private static void DisableInteractionTrigger(GameObject prefab)
    {
        var TriggerTransform = prefab.transform.Find("InteractionTrigger");
        // Rigs without an InteractionTrigger child are left unchanged.
        if (TriggerTransform == null) return;

        TriggerTransform.localPosition = new Vector3(0f, 1.31f, 0f);
        var sphere = TriggerTransform.GetComponent<SphereCollider>();
        // The sphere collider and the interact trigger are disabled separately, each only if
        // present.
        if (sphere != null) sphere.enabled = false;
        var interactTrigger = TriggerTransform.GetComponent<InteractTrigger>();
        if (interactTrigger != null)
        {
            interactTrigger.interactable = false;
            interactTrigger.hoverTip = string.Empty;
            interactTrigger.disabledHoverTip = string.Empty;
            interactTrigger.disableTriggerMesh = true;
        }
    }

    private static void EnsureScanNode(GameObject prefab)
    {
        // Looks only at direct children, unlike the recursive search used for the audio emitters.
        var existing = prefab.transform.Find("WhistleblowerScanNode");
        if (existing == null)
        {
            var scanObject = new GameObject("WhistleblowerScanNode");
            existing = scanObject.transform;
            existing.SetParent(prefab.transform, false);
        }
        // 1.86 local units, or about 2.93 m up after the root scale.
        existing.localPosition = new Vector3(0f, 1.86f, 0f);

        var collider = existing.GetComponent<SphereCollider>();
        if (collider == null) collider = existing.gameObject.AddComponent<SphereCollider>();
        collider.radius = 0.76f;
        collider.isTrigger = true;

        var properties = existing.GetComponent<ScanNodeProperties>();
        if (properties == null) properties = existing.gameObject.AddComponent<ScanNodeProperties>();
        // The scan node settings are delegated to ScanNodePolicy, so this file does not set the
        // node's fields directly.
        ScanNodePolicy.Apply(properties, ScanNodeRole.LowPriorityInformation, 0, "Witness", string.Empty, -1);
    }

    private static TerminalNode CreateTerminalNode()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        // Text shown when the terminal keyword below is entered.
        node.displayText =
            "Whistleblower\n\n" +
            "Danger level: 55%\n\n" +
            "A Company witness marked for termination. The witness is uncooperative and will defend himself. Sustained damage will drive him to break contact behind a stun grenade; he can only run so many times.\n\n";
        node.creatureName = EnemyName;
        node.maxCharactersToType = 35;
        node.clearPreviousText = true;
        return node;
    }

    private static TerminalKeyword CreateTerminalKeyword(TerminalNode node)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        // The word the terminal matches, which points straight to the node above.
        keyword.word = "whistleblower";
        keyword.isVerb = false;
        keyword.specialKeywordResult = node;
        return keyword;
    }

    /// <summary>
    /// Depth-first and case-insensitive, starting with the root itself; returns the first match, or
    /// null for a null root or a blank name.
    /// </summary>
    private static Transform? FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrWhiteSpace(childName)) return null;
        if (string.Equals(root.name, childName, StringComparison.OrdinalIgnoreCase)) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null) return found;
        }
        return null;
    }

    private static int ResolveLayer(string name, int fallback)
    {
        // NameToLayer returns -1 for names that are not defined, and that case triggers the
        // fallback.
        int layer = LayerMask.NameToLayer(name);
        return layer < 0 ? fallback : layer;
    }

    private static void SetTagSafe(GameObject obj, string tag)
    {
        // Unity throws when a tag is not defined; the catch turns that into a warning and leaves
        // the object's tag unchanged.
        try { obj.tag = tag; }
        catch { ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Tag '{tag}' was not available for {obj.name}."); }
    }
}
