/*
 * Loads optional Unity asset bundles that sit beside the plug-in assembly, caches their prefabs,
 * enemy types and audio clips in static properties, and offers helpers for preparing runtime
 * network prefabs. Load opens the main bundle first, and only when that succeeds does it go on to
 * the blacksite ship, congregant and seraphim bundles, each through OpenBundle, with audio sets
 * filtered by name prefix in ClipsStartingWith. Readers use the static properties, or the lookups
 * for breach containers, blacksite voice events and cultist roles, all of which return null or an
 * empty array when nothing was loaded. CreateHiddenPrefabRoot and AssignStableNetworkHash are
 * meant to be used together so that every peer builds a prefab hidden in the same way and under
 * the same network id. PrepareRuntimeInteriorSupportPrefab combines hashing with registration, and
 * TryActivateAgentOnNavMesh places a spawned object's NavMeshAgent onto the mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Congregation;
using Object = UnityEngine.Object;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Loads the contracts' asset bundles from the plug-in folder once, at start: the main
    /// lgucontracts.bundle, then, only when that one is held, the blacksite ship, congregant and
    /// seraphim side bundles, and the Whistleblower rig. Every asset is optional: a missing one
    /// reads null (clip sets read empty) and its user falls back or stays off.
    /// Also builds the hidden roots and stable hashes of the runtime network prefabs.
    /// </summary>
    internal static class ContractAssetLoader
    {
        /// <summary>
        /// The file names are resolved against the assembly's own folder in Load, not against the
        /// working directory, unless that folder cannot be found.
        /// </summary>
        private const string BundleFileName = "lgucontracts.bundle";
        private const string BlacksiteShipBundleFileName = "blacksite-ship.bundle";
        private const string CongregantsBundleFileName = "zenririx-congregants.bundle";
        private const string SeraphimBundleFileName = "zenririx-seraphim.bundle";
        /// <summary>
        /// The prefix leads every string hashed in AssignStableNetworkHash, followed by the module,
        /// a dot and the key, so one module's keys cannot collide with another's.
        /// </summary>
        private const string HashPrefix = "com.zenririx.company.";

        /// <summary>
        /// Set at the start of Load rather than at the end, so a failed or partial load is never
        /// retried by a later call.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Created lazily by CreateHiddenPrefabRoot and shared by every hidden prefab root; a
        /// Unity-null check lets it be recreated if it was destroyed.
        /// </summary>
        private static GameObject _prefabContainer;
        /// <summary>
        /// Each BlacksiteVoiceEvent value gets a sorted clip array here, but only once the ship
        /// bundle has loaded; before that every lookup falls through to an empty array.
        /// </summary>
        private static readonly Dictionary<BlacksiteVoiceEvent, AudioClip[]> BlacksiteVoiceClips =
            new Dictionary<BlacksiteVoiceEvent, AudioClip[]>();
        /// <summary>
        /// Filled with one entry per CultistRole, which can be null, when the congregant bundle
        /// opens; stays empty otherwise.
        /// </summary>
        private static readonly Dictionary<CultistRole, GameObject> CultistPrefabs =
            new Dictionary<CultistRole, GameObject>();

        internal static AssetBundle Bundle { get; private set; }
        /// <summary>
        /// Separates a missing main bundle from one that exists but failed to open, because Bundle
        /// is null in both cases.
        /// </summary>
        internal static bool BundleFileExists { get; private set; }

        // Hex SHA-256 of blacksite-ship.bundle; null when the file is missing or unreadable.
        internal static string BlacksiteShipBundleSha256 { get; private set; }

        internal static GameObject PayloadCartPrefab { get; private set; }
        internal static GameObject BreachContainerVisualPrefab { get; private set; }
        internal static AudioClip BreachContainerDoorOpenClip { get; private set; }
        internal static GameObject PestControlTrapArtKitPrefab { get; private set; }
        internal static GameObject PestControlZapKitPrefab { get; private set; }
        internal static GameObject WhistleblowerVisualPrefab => WhistleblowerVisualAssets.Prefab;

        internal static GameObject BlacksiteShipPrefab { get; private set; }
        internal static GameObject BlacksiteCratePrefab { get; private set; }
        internal static GameObject BlacksiteSoldierPrefab { get; private set; }
        internal static EnemyType BlacksiteSoldierEnemyType { get; private set; }
        internal static AudioClip[] BlacksiteFootstepClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip[] BlacksiteGearFoleyClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip[] BlacksiteHitReactionClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip[] BlacksiteDeathReactionClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip[] BlacksiteGunshotSingleClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip BlacksiteGunshotBurstClip { get; private set; }
        internal static AudioClip BlacksiteBatonEquipClip { get; private set; }
        internal static AudioClip BlacksiteBatonStowClip { get; private set; }

        internal static bool CultistAssetsReady { get; private set; }
        internal static AudioClip[] CultistFootstepClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip CultistDetectionSuspenseClip { get; private set; }

        /// <summary>
        /// True once LoadSeraphim has run, even if the file was absent; it stays false when the
        /// main bundle was missing, since LoadSeraphim is then never reached.
        /// </summary>
        internal static bool SeraphimSidecarAttempted { get; private set; }
        internal static bool SeraphimAssetsReady => SeraphimPrefab != null && SeraphimEnemyType != null;
        internal static GameObject SeraphimPrefab { get; private set; }
        internal static EnemyType SeraphimEnemyType { get; private set; }
        internal static RuntimeAnimatorController SeraphimController { get; private set; }
        internal static GameObject SeraphimHolyEffectPrefab { get; private set; }
        internal static GameObject SeraphimExecutionEffectPrefab { get; private set; }
        internal static GameObject SeraphimBloodEffectPrefab { get; private set; }
        internal static AudioClip[] SeraphimVoiceClips { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip SeraphimHolyChantClip { get; private set; }
        internal static AudioClip SeraphimBeamCueClip { get; private set; }
        internal static AudioClip SeraphimExecutionImpactClip { get; private set; }

        /// <summary>
        /// Runs once per process. The side bundles are only tried while the main bundle is held.
        /// </summary>
        internal static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;

            // If the assembly location gives no directory, the empty string makes each
            // Path.Combine below yield a bare file name, which then resolves against the working
            // directory.
            string directory = Path.GetDirectoryName(typeof(ContractAssetLoader).Assembly.Location) ?? string.Empty;
            // The Whistleblower rig is loaded before, and apart from, the main bundle, so a
            // missing main bundle does not stop it.
            WhistleblowerVisualAssets.Load(Path.Combine(directory, WhistleblowerVisualAssets.FileName));

            string path = Path.Combine(directory, BundleFileName);
            // Checked on its own because OpenBundle folds a missing file and a failed open into
            // the same null.
            BundleFileExists = File.Exists(path);
            Bundle = OpenBundle(path);
            if (Bundle == null)
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] {BundleFileName} could not be loaded from '{directory}'; contract props fall back to generated visuals.");
                return;
            }

            PayloadCartPrefab = Bundle.LoadAsset<GameObject>("PayloadCart");
            // The container asset name comes from configuration, so changing that setting chooses
            // a different prefab in the same bundle.
            BreachContainerVisualPrefab = Bundle.LoadAsset<GameObject>(ContractsBootstrap.ShadowRaidContainerPrefabName.Value);
            BreachContainerDoorOpenClip = Bundle.LoadAsset<AudioClip>("BreachContainerDoorOpen");
            PestControlTrapArtKitPrefab = Bundle.LoadAsset<GameObject>("PestControlTrapArtKit");
            PestControlZapKitPrefab = Bundle.LoadAsset<GameObject>("PestControlZapKit");
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Loaded {BundleFileName}.");

            // Each side bundle opens and fails on its own, so one that is missing does not block
            // the others.
            LoadBlacksiteShip(Path.Combine(directory, BlacksiteShipBundleFileName));
            LoadCongregants(Path.Combine(directory, CongregantsBundleFileName));
            LoadSeraphim(Path.Combine(directory, SeraphimBundleFileName));
        }

        // The prefab of a container size ("small", "medium", "large"); null when the bundle has none.
        internal static GameObject GetBreachContainerVisualPrefab(string sizeName)
        {
            // No caching here: each call looks the asset up again, for example "large" loads
            // "BreachContainer_large", and a missing main bundle or empty size gives null.
            return Bundle != null && !string.IsNullOrEmpty(sizeName)
                ? Bundle.LoadAsset<GameObject>("BreachContainer_" + sizeName)
                : null;
        }

        internal static AudioClip[] GetBlacksiteVoiceClips(BlacksiteVoiceEvent voiceEvent)
        {
            return BlacksiteVoiceClips.TryGetValue(voiceEvent, out AudioClip[] clips) ? clips : Array.Empty<AudioClip>();
        }

        internal static GameObject GetCultistPrefab(CultistRole role)
        {
            return CultistPrefabs.TryGetValue(role, out GameObject prefab) ? prefab : null;
        }

        /// <summary>
        /// A prefab root that is active itself but sits under one inactive, never-destroyed
        /// container, so it neither runs nor shows, while its instances spawn active.
        /// </summary>
        internal static GameObject CreateHiddenPrefabRoot(string name)
        {
            // Unity's overloaded null check also catches a container that was destroyed, so it is
            // rebuilt rather than reused.
            if (_prefabContainer == null)
            {
                _prefabContainer = new GameObject("ContractedPrefabRoots");
                _prefabContainer.SetActive(false);
                // HideAndDontSave keeps the container out of the hierarchy and out of scene saves,
                // and DontDestroyOnLoad keeps it alive across scene changes.
                _prefabContainer.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_prefabContainer);
            }

            var root = new GameObject(name);
            root.hideFlags = HideFlags.HideAndDontSave;
            // Passing false for worldPositionStays keeps the root's local transform at identity
            // beneath the container.
            root.transform.SetParent(_prefabContainer.transform, false);
            return root;
        }

        /// <summary>
        /// Sets the NetworkObject's GlobalObjectIdHash from the first four bytes of the MD5 of a
        /// fixed key, so every peer computes the same id for the prefab.
        /// </summary>
        internal static void AssignStableNetworkHash(NetworkObject network, string module, string key)
        {
            // A prefab with no NetworkObject is skipped silently, so callers should not assume a
            // hash was set.
            if (network == null)
            {
                return;
            }

            byte[] digest;
            using (MD5 md5 = MD5.Create())
            {
                // For module "Interior" and key "Cart", the hashed text is HashPrefix followed by
                // "Interior.Cart"; identical input always yields an identical digest, which lets
                // peers agree on the id with no messages exchanged.
                digest = md5.ComputeHash(Encoding.UTF8.GetBytes(HashPrefix + module + "." + key));
            }
            // Only the first four of MD5's sixteen bytes are used, since the id is a 32-bit
            // unsigned value.
            uint hash = BitConverter.ToUInt32(digest, 0);

            // A writable property first, then a field of that name, then the compiler backing field.
            Type type = typeof(NetworkObject);
            // The member is located by reflection because it is not written through public API;
            // NonPublic lets the search find private setters and fields as well.
            PropertyInfo property = type.GetProperty("GlobalObjectIdHash",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(network, hash);
                return;
            }

            // The backing field name follows the compiler's pattern for auto-properties and is
            // tried only when no field with the plain name is found.
            FieldInfo field = type.GetField("GlobalObjectIdHash",
                                  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? type.GetField("<GlobalObjectIdHash>k__BackingField",
                                  BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(network, hash);
                return;
            }

            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Could not locate NetworkObject.GlobalObjectIdHash; the {module}.{key} prefab keeps its own hash.");
        }

        /// <summary>
        /// Gives a runtime interior prop its stable hash and registers it as a network prefab.
        /// </summary>
        internal static bool PrepareRuntimeInteriorSupportPrefab(GameObject prefab, string key)
        {
            if (prefab == null)
            {
                return false;
            }

            // Exceptions from either hashing or registration are caught and logged, and the method
            // returns false instead of throwing, so callers only need to check the result.
            try
            {
                // The module is fixed as "Interior", so any key given here hashes within the same
                // namespace as other interior props.
                AssignStableNetworkHash(prefab.GetComponent<NetworkObject>(), "Interior", key);
                TelviVia.Core.Compat.DawnLibCompat.RegisterNetworkPrefab(prefab);
                return true;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Registering the {key} network prefab failed: {ex.Message}");
                return false;
            }
        }

        internal static void LogRegisteredPrefab(string tag, GameObject prefab, bool logComponentDetails)
        {
            if (prefab == null)
            {
                ContractsBootstrap.Log?.LogWarning($"{tag} No network prefab is registered.");
                return;
            }

            ContractsBootstrap.Log?.LogDebug($"{tag} Network prefab '{prefab.name}' ready (networked={prefab.GetComponent<NetworkObject>() != null}).");
            if (!logComponentDetails)
            {
                return;
            }

            var names = new List<string>();
            // Passing true includes components on inactive children, and null entries are skipped,
            // which is how Unity reports components whose script is missing.
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component != null)
                {
                    names.Add(component.GetType().Name);
                }
            }
            ContractsBootstrap.Log?.LogDebug($"{tag} '{prefab.name}' components: {string.Join(", ", names)}.");
        }

        /// <summary>
        /// Warps the object's NavMeshAgent onto the nearest mesh point within maxDistance and enables
        /// it. False when there is no agent or no mesh close enough; the agent then stays off.
        /// </summary>
        internal static bool TryActivateAgentOnNavMesh(GameObject obj, float maxDistance)
        {
            // The search covers inactive children too, so an agent on a child that has been
            // switched off is still found.
            NavMeshAgent agent = obj != null ? obj.GetComponentInChildren<NavMeshAgent>(true) : null;
            if (agent == null)
            {
                return false;
            }

            // SamplePosition looks for the closest point on any area within a sphere of radius
            // maxDistance around the object's current position.
            if (!NavMesh.SamplePosition(obj.transform.position, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
            {
                // The agent is disabled outright on failure, even if it was enabled before, so it
                // never runs while off the mesh.
                agent.enabled = false;
                return false;
            }

            // The root is moved before the agent is enabled and warped, so that the object and its
            // agent end up at the sampled point.
            obj.transform.position = hit.position;
            agent.enabled = true;
            agent.Warp(hit.position);
            return true;
        }

        private static void LoadBlacksiteShip(string path)
        {
            // The hash is computed before the bundle is opened, so it is set even when the file is
            // present but fails to load as a bundle.
            BlacksiteShipBundleSha256 = Sha256Of(path);
            AssetBundle bundle = OpenBundle(path);
            if (bundle == null)
            {
                return;
            }

            BlacksiteShipPrefab = bundle.LoadAsset<GameObject>("BlacksiteShip");
            // The landing checks measure the ship by this prefab's feet, ladders and hull samples.
            if (!BlacksiteLandingGeometry.ConfigureShip(BlacksiteShipPrefab != null ? BlacksiteShipPrefab.transform : null, out string shipGeometryRefusal))
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] {BlacksiteShipBundleFileName} ship geometry refused: {shipGeometryRefusal}; the Blacksite ship cannot take a ground landing.");
            }
            // The crate asset name comes from configuration, in the same way as the breach
            // container in Load.
            BlacksiteCratePrefab = bundle.LoadAsset<GameObject>(ContractsBootstrap.ShadowRaidRewardPrefabName.Value);
            BlacksiteSoldierPrefab = bundle.LoadAsset<GameObject>("BlacksiteSoldier");
            BlacksiteSoldierEnemyType = bundle.LoadAsset<EnemyType>("BlacksiteSoldierEnemyType");
            // Every clip is loaded once here and then filtered repeatedly by prefix, rather than
            // each group being read from the bundle separately.
            AudioClip[] clips = bundle.LoadAllAssets<AudioClip>();
            BlacksiteFootstepClips = ClipsStartingWith(clips, "BlacksiteFootstep");
            BlacksiteGearFoleyClips = ClipsStartingWith(clips, "BlacksiteGearFoley");
            BlacksiteHitReactionClips = ClipsStartingWith(clips, "BlacksiteHitReaction");
            BlacksiteDeathReactionClips = ClipsStartingWith(clips, "BlacksiteDeathReaction");
            BlacksiteGunshotSingleClips = ClipsStartingWith(clips, "BlacksiteGunshotSingle");
            BlacksiteGunshotBurstClip = bundle.LoadAsset<AudioClip>("BlacksiteGunshotBurst");
            BlacksiteBatonEquipClip = bundle.LoadAsset<AudioClip>("BlacksiteBatonEquip");
            BlacksiteBatonStowClip = bundle.LoadAsset<AudioClip>("BlacksiteBatonStow");
            foreach (BlacksiteVoiceEvent voiceEvent in Enum.GetValues(typeof(BlacksiteVoiceEvent)))
            {
                // The trailing underscore keeps events apart: an event named Alert collects
                // "BlacksiteVoice_Alert_1" but not clips for an event named AlertHigh.
                BlacksiteVoiceClips[voiceEvent] = ClipsStartingWith(clips, "BlacksiteVoice_" + voiceEvent + "_");
            }
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Loaded {BlacksiteShipBundleFileName} (ship={BlacksiteShipPrefab != null}, soldier={BlacksiteSoldierPrefab != null}).");
        }

        private static void LoadCongregants(string path)
        {
            AssetBundle bundle = OpenBundle(path);
            if (bundle == null)
            {
                return;
            }

            // All of the role prefabs must load for the flag to be true; the footstep and suspense
            // clips have no effect on it.
            bool all = true;
            foreach (CultistRole role in Enum.GetValues(typeof(CultistRole)))
            {
                GameObject prefab = bundle.LoadAsset<GameObject>("Cultist_" + role);
                CultistPrefabs[role] = prefab;
                // A missing role is still stored as a null entry, so GetCultistPrefab returns null
                // for it whether the bundle opened or not.
                all &= prefab != null;
            }
            AudioClip[] clips = bundle.LoadAllAssets<AudioClip>();
            CultistFootstepClips = ClipsStartingWith(clips, "CultistFootstep");
            CultistDetectionSuspenseClip = bundle.LoadAsset<AudioClip>("CultistDetectionSuspense");
            CultistAssetsReady = all;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Loaded {CongregantsBundleFileName} (all roles={all}).");
        }

        private static void LoadSeraphim(string path)
        {
            // The flag is set ahead of the open attempt, so a missing seraphim file still counts
            // as attempted.
            SeraphimSidecarAttempted = true;
            AssetBundle bundle = OpenBundle(path);
            if (bundle == null)
            {
                return;
            }

            SeraphimPrefab = bundle.LoadAsset<GameObject>("Seraphim");
            SeraphimEnemyType = bundle.LoadAsset<EnemyType>("SeraphimEnemyType");
            SeraphimController = bundle.LoadAsset<RuntimeAnimatorController>("SeraphimAnimator");
            SeraphimHolyEffectPrefab = bundle.LoadAsset<GameObject>("SeraphimRisingHolyEffect");
            SeraphimExecutionEffectPrefab = bundle.LoadAsset<GameObject>("SeraphimExecutionEffect");
            SeraphimBloodEffectPrefab = bundle.LoadAsset<GameObject>("SeraphimBloodEffect");
            SeraphimVoiceClips = ClipsStartingWith(bundle.LoadAllAssets<AudioClip>(), "SeraphimVoice");
            SeraphimHolyChantClip = bundle.LoadAsset<AudioClip>("SeraphimHolyChant");
            SeraphimBeamCueClip = bundle.LoadAsset<AudioClip>("SeraphimBeamCue");
            SeraphimExecutionImpactClip = bundle.LoadAsset<AudioClip>("SeraphimExecutionImpact");
            // Readiness depends only on the prefab and the enemy type; the controller, effects and
            // clips may be missing.
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Loaded {SeraphimBundleFileName} (ready={SeraphimAssetsReady}).");
        }

        // A missing file, a failed open or an exception all give null.
        private static AssetBundle OpenBundle(string path)
        {
            // Checking first means an optional file that is simply absent produces no warning, and
            // only a file that fails to open is logged.
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                return AssetBundle.LoadFromFile(path);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] {Path.GetFileName(path)} could not be opened: {ex.Message}");
                return null;
            }
        }

        private static string Sha256Of(string path)
        {
            // A missing file returns null quietly, like OpenBundle, so the hash is null exactly
            // when there was nothing to read or reading failed.
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] digest = sha.ComputeHash(stream);
                    // A SHA-256 digest is 32 bytes, so the string is 64 characters long, which is
                    // why the capacity is twice the byte count.
                    var text = new StringBuilder(digest.Length * 2);
                    foreach (byte value in digest)
                    {
                        // "x2" writes each byte as two lowercase hex digits with a leading zero,
                        // so byte 10 becomes "0a" and every digest has the same length.
                        text.Append(value.ToString("x2"));
                    }
                    return text.ToString();
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        // The clips whose names start with the prefix, in name order so an index means the same
        // clip on every peer.
        private static AudioClip[] ClipsStartingWith(AudioClip[] clips, string prefix)
        {
            // A null clip array gives an empty result rather than null, which matches the empty
            // defaults on the clip properties.
            if (clips == null)
            {
                return Array.Empty<AudioClip>();
            }

            var matched = new List<AudioClip>();
            foreach (AudioClip clip in clips)
            {
                // The prefix check is ordinal and so case-sensitive: "blacksitefootstep1" does not
                // match "BlacksiteFootstep".
                if (clip != null && clip.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    matched.Add(clip);
                }
            }
            // The sort is ordinal, not numeric, so "Step10" comes before "Step2"; what matters is
            // that the order is the same on every peer.
            matched.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return matched.ToArray();
        }
    }
}
