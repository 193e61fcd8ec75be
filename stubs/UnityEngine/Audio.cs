// Stands in for the Unity engine (UnityEngine, UnityEngine.Audio): audio clips and sources that keep the state set on them.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        CompressedInMemory = 1,
        Streaming = 2,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3,
    }

    public enum AudioReverbPreset
    {
        Off = 0,
        User = 27,
    }

    public sealed class AudioSettings
    {
        private static readonly System.Diagnostics.Stopwatch s_dsp = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Unity counts this from the samples the audio system has processed. This stub uses
        /// wall-clock time since the class was first used.
        /// </summary>
        public static double dspTime => s_dsp.Elapsed.TotalSeconds;
    }

    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public AudioClipLoadType loadType { get; internal set; }

        // The sample data already sits in memory, so loading finishes at once.
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        private float[] m_data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length
        {
            get => frequency > 0 ? (float)samples / frequency : 0f;
            internal set
            {
                samples = (int)Math.Round(value * frequency);
                m_data = new float[samples * channels];
            }
        }

        /// <summary>
        /// The stream argument is ignored here, whereas Unity uses it to make a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = 0.5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = 0.04f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        private readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out AnimationCurve c) ? c : new AnimationCurve();

        // No audio is mixed, so the output is silence.
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);

        /// <summary>
        /// The scheduled time is ignored and playback starts at once, whereas Unity waits until
        /// dspTime reaches it.
        /// </summary>
        public void PlayScheduled(double time) => Play();

        /// <summary>
        /// Unlike Unity, time never advances here, and isPlaying stays true until Stop, even for a
        /// clip that does not loop.
        /// </summary>
        public void Play() { time = 0f; isPlaying = true; }
        public void Stop() { isPlaying = false; }
        /// <summary>
        /// These bodies are empty, so nothing plays and no state changes, whereas Unity plays the
        /// clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.List<AudioMixerGroup> m_groups = new System.Collections.Generic.List<AudioMixerGroup>();

        /// <summary>
        /// No group is ever added in this stub, so the result is always empty.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => m_groups.FindAll(g => g.name.StartsWith(subPath, System.StringComparison.Ordinal)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
