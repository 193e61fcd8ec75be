/*
 * Loads foley OGG clips from a directory near the plugin into four pools, using a coroutine run on
 * a caller-supplied MonoBehaviour. It serves random or seeded picks from those pools. Loading is
 * asynchronous, so every picker returns null until its pool has clips. If no directory is found,
 * or if every pool ends up empty, the started flag is reset so a later EnsureLoaded call tries
 * again. Separately, it finds and caches a pin-pull stun grenade from the game's item catalog for
 * its sounds.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Whistleblower
{
    // Foley clips loaded at runtime: swing misses, blunt hits, body impacts
    // and concrete footsteps, plus the vanilla stun grenade for pin and bang.
    internal static class WhistleblowerSoundLibrary
    {
        internal static void EnsureLoaded(MonoBehaviour host)
        {
            // A null host cannot run the coroutine, so the call does nothing and does not mark the
            // load as started, which leaves a later call free to start it.
            if (_loadStarted || host == null)
            {
                return;
            }

            _loadStarted = true;
            host.StartCoroutine(LoadAll());
        }

        internal static AudioClip RandomSwingMiss() => RandomFrom(SwingMiss);
        internal static AudioClip RandomFootstep() => RandomFrom(Footsteps);
        internal static AudioClip RandomPunchImpact() => RandomFrom(PunchImpacts);

        /// <summary>
        /// The same seed always gives the same clip; for example, seed -7 with four clips gives 7 %
        /// 4 = 3.
        /// </summary>
        internal static AudioClip DeterministicBluntHit(int seed)
        {
            if (BluntHits.Count == 0)
            {
                return null;
            }

            return BluntHits[Mathf.Abs(seed) % BluntHits.Count];
        }

        /// <summary>
        /// Returns the first catalog item whose prefab has a StunGrenadeItem that needs its pin
        /// pulled and has no damaging shockwave. The cache is set only on a match, so a failed
        /// search rescans the catalog on every call, while each warning is logged once per process.
        /// </summary>
        internal static StunGrenadeItem VanillaStunGrenade()
        {
            if (_stunGrenade != null)
            {
                return _stunGrenade;
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
            {
                return null;
            }

            foreach (Item item in round.allItemsList.itemsList)
            {
                // Catalog entries with a null item or prefab count as non-matching instead of
                // throwing.
                StunGrenadeItem grenade = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<StunGrenadeItem>() : null;
                if (grenade != null && !grenade.dontRequirePullingPin && !grenade.spawnDamagingShockwave)
                {
                    if (grenade.pullPinSFX == null && ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Whistleblower.pullPinMissing", ZENRIRIXCore.Diagnostics.LogScope.Process))
                    {
                        ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower: the vanilla stun grenade has no pullPinSFX; his wind-up plays no pin.");
                    }

                    if (grenade.explodeSFX == null && ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Whistleblower.explodeMissing", ZENRIRIXCore.Diagnostics.LogScope.Process))
                    {
                        ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower: the vanilla stun grenade has no explodeSFX; his grenade plays no bang.");
                    }

                    _stunGrenade = grenade;
                    return grenade;
                }
            }

            if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Whistleblower.stunGrenadeMissing", ZENRIRIXCore.Diagnostics.LogScope.Process))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower: no vanilla stun grenade in the item catalog; his grenade plays no pin or bang.");
            }

            return null;
        }

        private static readonly string[] SwingMissFiles = { "universal_swing_miss_light_ufx_1.ogg", "universal_swing_miss_light_ufx_2.ogg" };
        private static readonly string[] BluntHitFiles = { "blunt_hit_body_ufx_1.ogg", "blunt_hit_body_ufx_2.ogg", "blunt_hit_body_ufx_3.ogg", "blunt_hit_body_ufx_4.ogg" };
        private static readonly string[] PunchImpactFiles = { "impact_body_ufx_2.ogg" };
        private static readonly string[] FootstepFiles = { "footstep_concrete_ufx_1.ogg", "footstep_concrete_ufx_2.ogg", "footstep_concrete_ufx_3.ogg", "footstep_concrete_ufx_4.ogg" };
        private static readonly List<AudioClip> SwingMiss = new List<AudioClip>();
        private static readonly List<AudioClip> BluntHits = new List<AudioClip>();
        private static readonly List<AudioClip> PunchImpacts = new List<AudioClip>();
        private static readonly List<AudioClip> Footsteps = new List<AudioClip>();

        private static bool _loadStarted;
        private static StunGrenadeItem _stunGrenade;

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so the index runs from 0 to
        /// Count-1.
        /// </summary>
        private static AudioClip RandomFrom(List<AudioClip> pool) =>
            pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];

        private static IEnumerator LoadAll()
        {
            string directory = ResolveAudioDirectory();
            if (directory == null)
            {
                _loadStarted = false; // allow retry on a later spawn
                ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower sound directory not found; retrying on first spawn.");
                yield break;
            }

            // The pools load one after another; each yield waits for the nested LoadPool coroutine
            // to finish.
            yield return LoadPool(directory, SwingMissFiles, SwingMiss);
            yield return LoadPool(directory, BluntHitFiles, BluntHits);
            yield return LoadPool(directory, PunchImpactFiles, PunchImpacts);
            yield return LoadPool(directory, FootstepFiles, Footsteps);

            // A retry is allowed only when nothing at all loaded. A partial load stays as it is,
            // and the summary line below is still logged.
            if (SwingMiss.Count == 0 && BluntHits.Count == 0 && PunchImpacts.Count == 0 && Footsteps.Count == 0)
            {
                _loadStarted = false;
            }

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Whistleblower foley loaded: {SwingMiss.Count} swing, {BluntHits.Count} blunt, {PunchImpacts.Count} punch impact, {Footsteps.Count} footstep clips.");
        }

        private static IEnumerator LoadPool(string directory, string[] files, List<AudioClip> target)
        {
            // A missing file or a failed request is logged and skipped, so a pool can end up with
            // fewer clips than file names, or none.
            foreach (string fileName in files)
            {
                // The local path is later turned into an absolute file URI, because
                // UnityWebRequest needs a URI even for files on disk.
                string path = Path.Combine(directory, fileName);
                if (!File.Exists(path))
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts] Whistleblower sound missing: " + path);
                    continue;
                }

                using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts] Failed loading Whistleblower sound '" + fileName + "': " + request.error);
                    continue;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    // Each clip is named after its file without the extension.
                    clip.name = Path.GetFileNameWithoutExtension(fileName);
                    target.Add(clip);
                }
            }
        }

        // Pack sounds ship under the Company plugin's own folder; other plugin
        // folders are checked as a fallback in case the Company DLL was
        // dropped into an existing bundle directory.
        private static string ResolveAudioDirectory()
        {
            // If the assembly directory cannot be determined, the first candidate becomes a
            // relative path.
            string assemblyDirectory = Path.GetDirectoryName(typeof(ContractsBootstrap).Assembly.Location) ?? string.Empty;
            string[] candidates =
            {
                Path.Combine(assemblyDirectory, "ContractAudio", "Whistleblower"),
                Path.Combine(BepInEx.Paths.PluginPath, "zenririx-TelviVia", "ContractAudio", "Whistleblower"),
                Path.Combine(BepInEx.Paths.PluginPath, "zenririx-ZENRIRIXUpgrades", "ContractAudio", "Whistleblower"),
                Path.Combine(BepInEx.Paths.PluginPath, "ContractAudio", "Whistleblower"),
                Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ContractAudio", "Whistleblower")
            };
            // The first pass prefers a directory that actually holds the first footstep file. The
            // second pass accepts any existing candidate, so the order of the array sets the
            // priority in both passes.
            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, FootstepFiles[0])))
                {
                    return candidate;
                }
            }

            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
