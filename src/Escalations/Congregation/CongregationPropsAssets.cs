using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// Ceremony-only assets (audio clips, props) from the OPTIONAL sidecar
    /// <c>zenririx-congregation-props.bundle</c>. The props are a ceremonial knife, a
    /// drumstick, a drum and a ritual fire pit.
    ///
    /// A missing or unreadable bundle is a valid state: it is reported once, and every
    /// ceremony sound or prop is then skipped instead of breaking anything.
    /// </summary>
    internal static class CongregationPropsAssets
    {
        /// <summary>
        /// The bundle is looked up next to the mod assembly under this exact file name, so renaming
        /// the file disables every ceremony sound and prop.
        /// </summary>
        internal const string FileName = "zenririx-congregation-props.bundle";
        internal const string KnifeName = "CongregationKnife";
        internal const string DrumstickName = "CongregationDrumstick";
        internal const string DrumName = "CongregationDrum";
        internal const string RitualFirePitName = "CongregationRitualFirePit";

        /// <summary>
        /// Keyed by name only and case-insensitive, so one name maps to one cached entry whatever
        /// type is asked for; a misses-included cache, null is stored too.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Assets =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Missing = new(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] HitNames =
        {
            "CongregationHit1",
            "CongregationHit2",
            "CongregationHit3",
        };
        private static readonly string[] OptionalPropNames =
        {
            KnifeName,
            DrumstickName,
            DrumName,
            RitualFirePitName,
        };

        private static AssetBundle _bundle;
        private static bool _attempted;
        private static bool _optionalReported;
        /// <summary>
        /// -1 matches no index, so the first hit may be any clip.
        /// </summary>
        private static int _lastHit = -1;

        internal static AudioClip Blows => Load<AudioClip>("CongregationBlows");
        internal static AudioClip DrumLoop => Load<AudioClip>("CongregationDrumLoop");
        internal static AudioClip TribalLoop => Load<AudioClip>("CongregationTribalLoop");
        internal static GameObject Knife => TryLoadOptional<GameObject>(KnifeName);
        internal static GameObject Drumstick => TryLoadOptional<GameObject>(DrumstickName);
        internal static GameObject Drum => TryLoadOptional<GameObject>(DrumName);
        internal static GameObject RitualFirePit => TryLoadOptional<GameObject>(RitualFirePitName);

        /// <summary>One random ritual hit; tries the other candidates when one is missing,
        /// never repeats back to back, and returns null (silence, not a crash) when the
        /// bundle is absent.</summary>
        internal static AudioClip RandomHit()
        {
            // Load caches results, so after the first call this count reads the cache instead of
            // the bundle.
            int available = HitNames.Count(n => Load<AudioClip>(n) != null);
            if (available == 0)
            {
                return null;
            }

            // Ends only because at least one clip exists; with a single clip available the repeat
            // rule is dropped so the loop cannot spin forever.
            int i;
            do
            {
                i = UnityEngine.Random.Range(0, HitNames.Length);
            }
            while (Load<AudioClip>(HitNames[i]) == null || (i == _lastHit && available > 1));

            _lastHit = i;
            return Load<AudioClip>(HitNames[i]);
        }

        internal static T Load<T>(string name) where T : UnityEngine.Object
        {
            // Fresh is true only on the first lookup of a name, since misses are cached as null.
            T asset = LoadCached<T>(name, out bool fresh);
            // One warning per name the loaded bundle lacks, so a partial bundle from an
            // older build does not spam the log while still saying why audio is silent.
            if (fresh && asset == null && _bundle != null && Missing.Add(name))
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[Congregation.Props] {FileName} has no {typeof(T).Name} named '{name}'; " +
                    "every use of it is silently skipped until the bundle is rebuilt.");
            }

            return asset;
        }

        /// <summary>
        /// Older or partial prop bundles may lack newer ceremony props. Do not warn and retry
        /// every cleanup/prewarm pass; report the whole absence set once per client.
        /// </summary>
        internal static T TryLoadOptional<T>(string name) where T : UnityEngine.Object
        {
            // Runs once per process: the first optional request checks all four props and logs the
            // absent ones together.
            if (!_optionalReported)
            {
                _optionalReported = true;
                var absent = OptionalPropNames
                    .Where(candidate => LoadCached<GameObject>(candidate, out _) == null)
                    .ToArray();
                if (absent.Length > 0)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[Congregation.Props] Optional props not in {FileName} " +
                        "(older or partial bundle): " +
                        $"{string.Join(", ", absent)}; they are skipped.");
                }
            }

            // The report pass already filled the cache, so this is a dictionary read.
            return LoadCached<T>(name, out _);
        }

        private static T LoadCached<T>(string name, out bool fresh) where T : UnityEngine.Object
        {
            // Only one load attempt ever; a missing file is not retried until restart.
            if (!_attempted)
            {
                _attempted = true;
                string dir = Path.GetDirectoryName(typeof(CongregationPropsAssets).Assembly.Location);
                string path = Path.Combine(dir, FileName);
                if (File.Exists(path))
                {
                    _bundle = AssetBundle.LoadFromFile(path);
                }

                if (_bundle == null)
                {
                    // An absent sidecar is a valid state; ceremony audio and props are skipped.
                    ContractsBootstrap.Log?.LogWarning(
                        $"[Congregation.Props] Optional sidecar {FileName} missing or unreadable; " +
                        "ceremony audio and props are skipped.");
                }
            }

            fresh = !Assets.TryGetValue(name, out UnityEngine.Object cached);
            if (!fresh)
            {
                // An entry cached under another type comes back as null here.
                return cached as T;
            }

            // With no bundle every name caches as null, which is what turns all ceremony assets
            // into quiet skips.
            T asset = _bundle == null ? null : _bundle.LoadAsset<T>(name);
            Assets[name] = asset;
            return asset;
        }
    }
}
