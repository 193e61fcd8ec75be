/*
 * Loads one audio asset bundle from the folder of the containing assembly on first use and serves
 * clips from it by address. The bundle load runs at most once per process. The Bundle getter marks
 * the attempt before trying, so a missing file or an exception leaves the bundle null for good and
 * only logs a warning. Load normalizes an address and returns any cached result; otherwise it
 * pulls the clip, forces its audio data in and caches the outcome, null included. LoadBundyClips
 * walks the bundle's asset names under the "bundy/" prefix and routes each one through Load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Assets
{
    internal static class CompressedContractAudio
    {
        internal const string BundleFileName = "zenririx-contracted-audio.bundle";

        private static AssetBundle _bundle;
        private static bool _attempted;
        /// <summary>
        /// Cache of every address already looked up, hits and misses alike; a stored null stops a
        /// missing clip from being queried again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        internal static bool BundleLoaded => _bundle != null;
        internal static bool LoadAttempted => _attempted;

        /// <summary>
        /// Triggers the one-time bundle load without needing a clip.
        /// </summary>
        internal static void EnsureBundle()
        {
            _ = Bundle;
        }

        private static AssetBundle Bundle
        {
            get
            {
                if (_attempted)
                {
                    return _bundle;
                }
                // Set before the try, so a load that throws is not retried on later calls.
                _attempted = true;
                try
                {
                    // The bundle ships next to the assembly.
                    string directory = System.IO.Path.GetDirectoryName(typeof(CompressedContractAudio).Assembly.Location);
                    string path = System.IO.Path.Combine(directory, BundleFileName);
                    if (System.IO.File.Exists(path))
                    {
                        _bundle = AssetBundle.LoadFromFile(path);
                    }
                    if (_bundle == null)
                    {
                        ContractsBootstrap.Log?.LogWarning(
                            "[ContractAudio] Compressed bundle unavailable; trying loose audio fallback.");
                    }
                }
                catch (Exception ex)
                {
                    ContractsBootstrap.Log?.LogWarning("[ContractAudio] Bundle load failed: " + ex.Message);
                }
                return _bundle;
            }
        }

        // The clip shipped at `address`, or null if the bundle lacks it.
        internal static AudioClip Load(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            // Example: "Bundy\Intro.OGG" becomes "bundy/intro.ogg", so differences in separator or
            // case share one cache entry.
            address = address.Replace('\\', '/').ToLowerInvariant();
            if (Clips.TryGetValue(address, out AudioClip cached))
            {
                return cached;
            }
            AudioClip clip = null;
            try
            {
                if (Bundle != null)
                {
                    clip = Bundle.LoadAsset<AudioClip>(address);
                }
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                {
                    clip.LoadAudioData();
                }
                // A clip whose data is not Loaded right after the request is treated as missing,
                // and that null is cached below.
                if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
                {
                    ContractsBootstrap.Log?.LogWarning("[ContractAudio] Audio data unavailable: " + address);
                    clip = null;
                }
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning("[ContractAudio] Clip load failed: " + address + ": " + ex.Message);
            }
            Clips[address] = clip;
            return clip;
        }

        // Every Bundy clip in the bundle.
        internal static IEnumerable<AudioClip> LoadBundyClips()
        {
            if (Bundle == null)
            {
                yield break;
            }
            foreach (string name in Bundle.GetAllAssetNames())
            {
                if (name.StartsWith("bundy/", StringComparison.OrdinalIgnoreCase))
                {
                    AudioClip clip = Load(name);
                    if (clip != null)
                    {
                        yield return clip;
                    }
                }
            }
        }
    }
}
