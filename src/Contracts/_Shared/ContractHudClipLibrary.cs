/*
 * Loads custom OGG card UI sounds into a static per-slot cache through a coroutine run on a
 * caller-supplied MonoBehaviour. EnsureLoaded starts a single LoadAll pass, which walks the slots
 * in order and awaits Load for each slot that has a file name and is neither cached nor marked
 * failed. Load resolves the file against several candidate folders, requests it with
 * UnityWebRequestMultimedia and stores the decoded clip. Every failure instead marks the slot
 * Unavailable and logs why. Get returns null for empty, failed or out-of-range slots, so callers
 * must handle a missing clip.
 */
using System;
using System.IO;
using System.Collections;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    internal static class ContractHudClipLibrary
    {
        internal static AudioClip Get(ContractHudAudioClip slot)
        {
            // A cast that falls outside the array, such as a negative or unknown enum value,
            // returns null instead of throwing.
            int i = (int)slot;
            return i >= 0 && i < Clips.Length ? Clips[i] : null;
        }

        internal static void EnsureLoaded(MonoBehaviour host)
        {
            // Starts nothing once a pass has finished, while one is in flight (_loadHost set), or
            // without a host to run the coroutine.
            if (_loaded || host == null || _loadHost != null) return;
            _loadHost = host;
            host.StartCoroutine(LoadAll());
        }

        internal static string ResolvePath(string fileName, out string[] candidates)
        {
            // When GetDirectoryName returns null, the assembly folder is replaced by an empty
            // string. The candidates are returned through the out parameter so a miss can log
            // every path that was tried.
            candidates = ContractHudAudioPolicy.CandidatePaths(
                Path.GetDirectoryName(typeof(ContractsBootstrap).Assembly.Location) ??
                    string.Empty,
                Paths.PluginPath,
                AppDomain.CurrentDomain.BaseDirectory,
                fileName);
            // The first existing file in candidate order wins.
            for (int i = 0; i < candidates.Length; i++)
                if (File.Exists(candidates[i])) return candidates[i];
            return null;
        }

        private static IEnumerator LoadAll()
        {
            // total counts slots that name a file. loaded counts those holding a clip after the
            // pass, including clips cached earlier.
            int loaded = 0, total = 0;
            for (int i = 0; i < Clips.Length; i++)
            {
                var slot = (ContractHudAudioClip)i;
                string file = ContractHudAudioPolicy.FileName(slot);
                if (file == null) continue;
                total++;
                // Slots already cached or already marked Unavailable are not requested again. Each
                // load is awaited before the next starts.
                if (Clips[i] == null && !Unavailable[i])
                    yield return Load(slot, file);
                if (Clips[i] != null) loaded++;
            }

            // Setting _loaded makes every later EnsureLoaded return at once, and the host
            // reference is dropped.
            _loaded = true;
            _loadHost = null;
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts] Contract card UI clips loaded: " +
                loaded + " of " + total + " (ContractAudio/UI).");
        }

        /// One fallback decision point. Missing, unreadable, partial-copy, or
        /// codec failures all leave the call site on its vanilla HUDManager
        /// clip; they never create silence or recover every second.
        private static IEnumerator Load(
            ContractHudAudioClip slot, string fileName)
        {
            string[] paths = null;
            string path;
            UnityWebRequest request;
            // C# forbids yield inside a try that has a catch, so only the synchronous lookup and
            // request creation sit here. Waiting happens outside. new Uri may throw on a malformed
            // path.
            try
            {
                path = ResolvePath(fileName, out paths);
                // Uri.AbsoluteUri turns the local file path into a file: URI that UnityWebRequest
                // can open.
                request = path == null
                    ? null
                    : UnityWebRequestMultimedia.GetAudioClip(
                        new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            }
            catch (Exception e)
            {
                MarkUnavailable(slot, "'" + fileName +
                    "' could not be looked up or requested: " +
                    e.GetType().Name + ": " + e.Message);
                yield break;
            }

            if (path == null)
            {
                MarkUnavailable(slot, "'" + fileName + "' is missing; tried " +
                    String.Join(", ", paths));
                yield break;
            }
            if (request == null)
            {
                MarkUnavailable(slot,
                    "Unity returned no request for '" + path + "'");
                yield break;
            }

            // The using disposes the request on every exit path, including each yield break.
            using (request)
            {
                UnityWebRequestAsyncOperation operation;
                try { operation = request.SendWebRequest(); }
                catch (Exception e)
                {
                    MarkUnavailable(slot, "request for '" + path +
                        "' could not start: " + e.GetType().Name +
                        ": " + e.Message);
                    yield break;
                }

                // Suspends the coroutine until the request completes.
                yield return operation;
                if (request.result != UnityWebRequest.Result.Success)
                {
                    MarkUnavailable(slot, "loading '" + path + "' failed: " +
                        request.error);
                    yield break;
                }

                AudioClip clip;
                // GetContent can throw or return null on a codec failure. Both cases are marked
                // unavailable.
                try { clip = DownloadHandlerAudioClip.GetContent(request); }
                catch (Exception e)
                {
                    MarkUnavailable(slot, "decoding '" + path +
                        "' threw " + e.GetType().Name + ": " + e.Message);
                    yield break;
                }
                if (clip == null)
                {
                    MarkUnavailable(slot,
                        "decoding '" + path + "' returned no audio clip");
                    yield break;
                }

                // The name carries the file stem, so "click.ogg" ends in "_click".
                clip.name = "ZENRIRIX_ContractHud_" +
                    Path.GetFileNameWithoutExtension(fileName);
                // Keeps Unity's unused-asset sweep from unloading a clip that only this static
                // array references.
                clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                Clips[(int)slot] = clip;
            }
        }

        /// <summary>
        /// The flag stops this slot from being requested again for the rest of the process.
        /// </summary>
        private static void MarkUnavailable(
            ContractHudAudioClip slot, string reason)
        {
            Unavailable[(int)slot] = true;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts] Contract card UI clip unavailable (" +
                reason + "); playing its vanilla HUDManager fallback.");
        }

        // One client cache for shared card UI. Slot order is the API contract.
        // The host exists only during an async load and is never a retained
        // owner: once its single local load operation has finished, it is cleared;
        // destroyed loaders no longer wedge the cache with a stale reference.
        private static readonly AudioClip[] Clips = new AudioClip[ContractHudAudioPolicy.ClipCount];
        /// <summary>
        /// Runs parallel to Clips with the same length, indexed by slot.
        /// </summary>
        private static readonly bool[] Unavailable = new bool[ContractHudAudioPolicy.ClipCount];
        private static MonoBehaviour _loadHost;
        private static bool _loaded;
    }
}
