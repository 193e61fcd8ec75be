/*
 * Builds a sound bank from the bundle's audio clips and answers lookups by cue and index. Register
 * must run first: it empties every map and named-clip slot, sorts all clips by ordinal name,
 * routes exact-name clips into the layer, resistance and saw-cut slots, and groups the rest under
 * their longest matching cue. Lookups then read ClipsByCue, and an unknown cue or a bad index
 * yields an empty array, null or -1 rather than an exception. The timing getters measure a clip on
 * first request and keep the result in Timings until the next Register.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// The Stranger's sound bank, filled from the main bundle. A clip belongs to the cue whose name
    /// is the longest prefix of the clip name (case-insensitive, followed by the end, '_', ' ' or a
    /// digit), e.g. "PlayerHit_03". Clips of one cue are ordered by name, so an index means the same
    /// clip on every peer. The layered engine loop, the cut-resistance bed and the saw-cut loops
    /// are single named clips. Timing points are measured once from each clip's samples.
    /// </summary>
    internal static class BundyAudioCatalog
    {
        private const string LayerLowClipName = "ChainsawLayerLow";
        private const string LayerHighClipName = "ChainsawLayerHigh";
        private const string LayerChainClipName = "ChainsawLayerChain";
        private const string CutResistanceClipName = "CutResistance";
        private const string SawCutClipPrefix = "SawCut_";

        /// <summary>Envelope window for the timing measurements.</summary>
        private const float EnvelopeWindowSeconds = 0.01f;

        /// <summary>
        /// Each array keeps the ordinal name order from Register, so index n picks the same clip
        /// for every peer that loads the same bundle.
        /// </summary>
        private static readonly Dictionary<BundyAudioCue, AudioClip[]> ClipsByCue = new Dictionary<BundyAudioCue, AudioClip[]>();
        /// <summary>
        /// One clip per material. A later clip whose suffix parses to the same material replaces
        /// the earlier one, so after the sort the alphabetically last one is kept.
        /// </summary>
        private static readonly Dictionary<BundySawContactMaterial, AudioClip> SawCutClips = new Dictionary<BundySawContactMaterial, AudioClip>();
        /// <summary>
        /// Keyed by clip instance. TimingOf fills it on demand and Register empties it.
        /// </summary>
        private static readonly Dictionary<AudioClip, ClipTiming> Timings = new Dictionary<AudioClip, ClipTiming>();

        internal static AudioClip ChainsawLayerLowClip { get; private set; }
        internal static AudioClip ChainsawLayerHighClip { get; private set; }
        internal static AudioClip ChainsawLayerChainClip { get; private set; }
        internal static AudioClip CutResistanceClip { get; private set; }

        /// <summary>
        /// All three layer clips are needed; if any one is missing, this is false.
        /// </summary>
        internal static bool HasChainsawLayerSet =>
            ChainsawLayerLowClip != null && ChainsawLayerHighClip != null && ChainsawLayerChainClip != null;

        /// <summary>
        /// True only when each of the three finisher gore cues has at least one clip.
        /// </summary>
        internal static bool HasFinisherGoreSet =>
            HasAny(BundyAudioCue.FinisherGoreImpact) &&
            HasAny(BundyAudioCue.FinisherGoreDuration) &&
            HasAny(BundyAudioCue.FinisherGoreRemove);

        internal static AudioClip[] FinisherGoreDurationClips => Clips(BundyAudioCue.FinisherGoreDuration);

        /// <summary>
        /// Rebuilds the bank from the bundle. A null bundle leaves the bank empty, so every cue
        /// reports no clips.
        /// </summary>
        internal static void Register(AssetBundle bundle)
        {
            // Everything is reset before loading, so a second call never mixes clips from two
            // bundles.
            ClipsByCue.Clear();
            SawCutClips.Clear();
            Timings.Clear();
            ChainsawLayerLowClip = null;
            ChainsawLayerHighClip = null;
            ChainsawLayerChainClip = null;
            CutResistanceClip = null;
            if (bundle == null)
            {
                return;
            }

            AudioClip[] all = bundle.LoadAllAssets<AudioClip>();
            if (all == null || all.Length == 0)
            {
                BundyPlugin.Log?.LogWarning("[Bundy] Audio catalog: the bundle holds no audio clips; the Stranger is silent.");
                return;
            }

            // Ordinal, culture-independent order gives every peer the same clip order. Null
            // entries compare as empty names, sort first and are skipped below.
            Array.Sort(all, (a, b) => string.CompareOrdinal(a != null ? a.name : string.Empty, b != null ? b.name : string.Empty));
            var grouped = new Dictionary<BundyAudioCue, List<AudioClip>>();
            var cues = (BundyAudioCue[])Enum.GetValues(typeof(BundyAudioCue));
            int sorted = 0;
            foreach (AudioClip clip in all)
            {
                if (clip == null)
                {
                    continue;
                }

                // A clip taken by a named slot skips cue matching. SawCut_ clips whose suffix is
                // not a usable material fall through to cue matching.
                if (TryRegisterNamedClip(clip))
                {
                    sorted++;
                    continue;
                }

                // Clips that match no cue are left out of the bank. They only show as the gap
                // between the sorted count and the total in the log.
                if (!TryMatchCue(clip.name, cues, out BundyAudioCue cue))
                {
                    continue;
                }

                if (!grouped.TryGetValue(cue, out List<AudioClip> list))
                {
                    list = new List<AudioClip>();
                    grouped[cue] = list;
                }

                list.Add(clip);
                sorted++;
            }

            foreach (KeyValuePair<BundyAudioCue, List<AudioClip>> entry in grouped)
            {
                // The lists were filled in sorted order, so each cue's array is already ordered by
                // name.
                ClipsByCue[entry.Key] = entry.Value.ToArray();
            }

            BundyPlugin.Log?.LogInfo($"[Bundy] Audio catalog: {sorted}/{all.Length} clips sorted into {ClipsByCue.Count} cues.");
        }

        internal static bool HasAny(BundyAudioCue cue) => Clips(cue).Length > 0;

        internal static AudioClip GetClip(BundyAudioCue cue, int index)
        {
            AudioClip[] clips = Clips(cue);
            // A negative or out-of-range index gives null instead of throwing. TimingOf relies on
            // this to return a default timing.
            return index >= 0 && index < clips.Length ? clips[index] : null;
        }

        /// <summary>
        /// A random clip index of the cue, never the previous one when the cue has more than one
        /// clip; -1 when the cue has none.
        /// </summary>
        internal static int PickIndex(BundyAudioCue cue, int previousIndex = -1)
        {
            int count = Clips(cue).Length;
            if (count == 0)
            {
                return -1;
            }

            if (count == 1)
            {
                return 0;
            }

            // An unknown or out-of-range previous index excludes nothing.
            if (previousIndex < 0 || previousIndex >= count)
            {
                return UnityEngine.Random.Range(0, count);
            }

            // Draws from count-1 slots and shifts any pick at or above the previous index up by
            // one, which skips that index. Example: count 4, previous 2: Range(0,3) gives 0, 1 or
            // 2, and 2 becomes 3, so the result is 0, 1 or 3.
            int pick = UnityEngine.Random.Range(0, count - 1);
            return pick >= previousIndex ? pick + 1 : pick;
        }

        internal static AudioClip GetSawCutClip(BundySawContactMaterial material)
        {
            return SawCutClips.TryGetValue(material, out AudioClip clip) ? clip : null;
        }

        /// <summary>Time of the hit's last strong peak, its impact transient.</summary>
        internal static float GetPlayerHitPeakSeconds(int index) => TimingOf(BundyAudioCue.PlayerHit, index).LastPeak;

        /// <summary>Time at which the blood clip becomes audible.</summary>
        internal static float GetBloodOnsetSeconds(int index) => TimingOf(BundyAudioCue.Blood, index).Onset;

        internal static float GetSawWhooshPeakSeconds(int index) => TimingOf(BundyAudioCue.SawWhoosh, index).Peak;

        internal static float GetFinisherGoreRemovePeakSeconds(int index) => TimingOf(BundyAudioCue.FinisherGoreRemove, index).Peak;

        /// <summary>How long the bed clip stays audible from its start.</summary>
        internal static float GetFinisherGoreDurationTailSeconds(int index) => TimingOf(BundyAudioCue.FinisherGoreDuration, index).AudibleEnd;

        /// <summary>
        /// Point in the pull-start clip where the running engine takes over: its last strong
        /// peak, the catch of the engine.
        /// </summary>
        internal static float GetPullStartLoopEntrySeconds(int index) => TimingOf(BundyAudioCue.ChainsawPullStart, index).LastPeak;

        private static AudioClip[] Clips(BundyAudioCue cue)
        {
            // The shared empty array means callers need no null checks for cues without clips.
            return ClipsByCue.TryGetValue(cue, out AudioClip[] clips) ? clips : Array.Empty<AudioClip>();
        }

        private static bool TryRegisterNamedClip(AudioClip clip)
        {
            string name = clip.name;
            if (string.Equals(name, LayerLowClipName, StringComparison.OrdinalIgnoreCase))
            {
                ChainsawLayerLowClip = clip;
                return true;
            }

            if (string.Equals(name, LayerHighClipName, StringComparison.OrdinalIgnoreCase))
            {
                ChainsawLayerHighClip = clip;
                return true;
            }

            if (string.Equals(name, LayerChainClipName, StringComparison.OrdinalIgnoreCase))
            {
                ChainsawLayerChainClip = clip;
                return true;
            }

            if (string.Equals(name, CutResistanceClipName, StringComparison.OrdinalIgnoreCase))
            {
                CutResistanceClip = clip;
                return true;
            }

            // The text after SawCut_ is parsed case-insensitively as a material name;
            // Enum.TryParse also accepts numeric text. None is refused, so no clip is ever stored
            // under it.
            if (name.StartsWith(SawCutClipPrefix, StringComparison.OrdinalIgnoreCase) &&
                Enum.TryParse(name.Substring(SawCutClipPrefix.Length), true, out BundySawContactMaterial material) &&
                material != BundySawContactMaterial.None)
            {
                SawCutClips[material] = clip;
                return true;
            }

            return false;
        }

        private static bool TryMatchCue(string clipName, BundyAudioCue[] cues, out BundyAudioCue match)
        {
            match = default;
            int bestLength = 0;
            foreach (BundyAudioCue cue in cues)
            {
                string cueName = cue.ToString();
                // Cue names no longer than the best match so far are skipped, so the longest
                // matching cue name wins. Among equal lengths, the earlier enum value keeps the
                // match.
                if (cueName.Length <= bestLength ||
                    !clipName.StartsWith(cueName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The character after the cue name must be '_', ' ' or a digit. So "PlayerHit_03"
                // and "PlayerHit2" match PlayerHit, but "PlayerHitch" does not; an exact name also
                // matches.
                if (clipName.Length > cueName.Length)
                {
                    char next = clipName[cueName.Length];
                    if (next != '_' && next != ' ' && !char.IsDigit(next))
                    {
                        continue;
                    }
                }

                match = cue;
                bestLength = cueName.Length;
            }

            // bestLength stays 0 only when no cue matched, because enum names are never empty.
            return bestLength > 0;
        }

        private static ClipTiming TimingOf(BundyAudioCue cue, int index)
        {
            AudioClip clip = GetClip(cue, index);
            if (clip == null)
            {
                // A missing clip gives all-zero timings rather than an error.
                return default;
            }

            // Reading and scanning every sample happens at most once per clip between Register
            // calls.
            if (!Timings.TryGetValue(clip, out ClipTiming timing))
            {
                timing = Measure(clip);
                Timings[clip] = timing;
            }

            return timing;
        }

        /// <summary>
        /// Measures the clip's 10 ms peak envelope: the loudest window, the last window at 70% of
        /// it, the first at 10% and the last at 5%. A clip whose samples cannot be read (streamed
        /// or compressed in memory) counts as sounding from 0 to its full length.
        /// </summary>
        private static ClipTiming Measure(AudioClip clip)
        {
            var fallback = new ClipTiming { Peak = 0f, LastPeak = 0f, Onset = 0f, AudibleEnd = clip.length };
            // Channels are clamped to at least 1 so that the buffer size and window stride stay
            // positive.
            int channels = Mathf.Max(1, clip.channels);
            int frames = clip.samples;
            int frequency = clip.frequency;
            if (frames <= 0 || frequency <= 0)
            {
                return fallback;
            }

            // GetData fills interleaved samples, frames times channels floats in all.
            var data = new float[frames * channels];
            // A failed or throwing read, as with streamed or compressed clips, returns the
            // full-length fallback instead of passing the error on.
            try
            {
                if (!clip.GetData(data, 0))
                {
                    return fallback;
                }
            }
            catch (Exception)
            {
                return fallback;
            }

            // Window length in frames, at least one. Example: at 44100 Hz a window is 441 frames;
            // a 1 s clip of 44100 frames gives ceil(44100/441) = 100 windows, and the last window
            // may be partial.
            int windowFrames = Mathf.Max(1, Mathf.RoundToInt(frequency * EnvelopeWindowSeconds));
            int windows = (frames + windowFrames - 1) / windowFrames;
            var envelope = new float[windows];
            float max = 0f;
            int maxWindow = 0;
            for (int w = 0; w < windows; w++)
            {
                // Offsets are multiplied by channels because samples are interleaved. The window's
                // level is the largest absolute sample across all channels.
                int start = w * windowFrames * channels;
                int end = Mathf.Min(data.Length, start + windowFrames * channels);
                float level = 0f;
                for (int i = start; i < end; i++)
                {
                    float value = Mathf.Abs(data[i]);
                    if (value > level)
                    {
                        level = value;
                    }
                }

                envelope[w] = level;
                // Strict greater-than keeps the first window when several share the maximum.
                if (level > max)
                {
                    max = level;
                    maxWindow = w;
                }
            }

            // An all-silent clip uses the fallback, which also avoids zero thresholds below.
            if (max <= 0f)
            {
                return fallback;
            }

            int onset = 0;
            // Scans forward for the first window reaching 10% of the peak. The scan stops at the
            // loudest window at the latest.
            while (onset < windows && envelope[onset] < max * 0.1f)
            {
                onset++;
            }

            // The two backward scans stop at the last window reaching 70% or 5% of the peak. Both
            // end no earlier than the loudest window.
            int lastPeak = windows - 1;
            while (lastPeak > 0 && envelope[lastPeak] < max * 0.7f)
            {
                lastPeak--;
            }

            int audibleEnd = windows - 1;
            while (audibleEnd > 0 && envelope[audibleEnd] < max * 0.05f)
            {
                audibleEnd--;
            }

            // Times are window start times, so they are accurate to one window. Example: with
            // 441-frame windows at 44100 Hz, lastPeak window 37 gives 0.37 s. AudibleEnd adds one
            // window to cover the last audible window and is capped at clip.length, since the
            // final window may be partial.
            float secondsPerWindow = windowFrames / (float)frequency;
            return new ClipTiming
            {
                Peak = maxWindow * secondsPerWindow,
                LastPeak = lastPeak * secondsPerWindow,
                Onset = onset * secondsPerWindow,
                AudibleEnd = Mathf.Min(clip.length, (audibleEnd + 1) * secondsPerWindow)
            };
        }

        /// <summary>
        /// Values are seconds from the clip start. default(ClipTiming) is all zero and is what
        /// missing clips report.
        /// </summary>
        private struct ClipTiming
        {
            public float Peak;
            public float LastPeak;
            public float Onset;
            public float AudibleEnd;
        }
    }
}
