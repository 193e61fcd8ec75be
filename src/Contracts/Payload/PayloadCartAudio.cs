/*
 * Plays the payload cart's sound: a looping rolling sound on each cart, plus static helpers that
 * play one-shot sounds from temporary emitters placed at a given position. The loop starts, stops
 * and changes pitch with the cart's horizontal speed, which is measured from how its position
 * changes between frames. All clips are static and shared. A coroutine started through
 * EnsureAudioLoads fills them once, clip by clip: it tries the compressed bundle first, then a
 * loose file searched for across several root folders, and waits one frame between clips. Until a
 * slot is filled, each play helper logs one warning and skips playback, and clang sounds fall back
 * to the game's clips or the placeholder clang.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TelviVia.Assets;
using TelviVia.Bootstrap;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// Procedural audio for the yard payload cart: a rolling loop gated at 0.08 m/s
/// (hysteresis to 0.04 m/s) with speed-driven pitch, a periodic audible noise while rolling,
/// and one-shot magnet, shovel, jolt and runaway clangs.
/// <para>
/// The rolling source is attached to the cart's own game object and therefore moves with the
/// cart; this component never writes transforms. One-shots are spawned as short-lived emitters
/// at the requested position and play locally only.
/// </para>
/// <para>
/// Loading first tries the compressed contract audio bundle, then <see cref="ResolveAudioPath"/>
/// tries the plugin dll directory → packaged plugin folders → <c>BepInEx/plugins</c> →
/// <c>AppDomain.CurrentDomain.BaseDirectory</c> and returns the first existing
/// <c>ContractAudio/&lt;folder&gt;/&lt;file&gt;</c> candidate. Cart and magnet clips live in the
/// <c>Payload/</c> folder, while the placeholder metallic clang fallback lives in
/// <c>Containment Breach/</c>. Clang sounds prefer the game's <c>shutDoorMetal</c> clip when a
/// round is loaded, with the placeholder as fallback.
/// </para>
/// </summary>
internal sealed class PayloadCartAudio : MonoBehaviour
{
    private const string PayloadAudioFolder = "Payload";
    private const string ContainmentAudioFolder = "Containment Breach";
    private const string RollingClip01FileName = "CartRolling_01.wav";
    private const string RollingClip02FileName = "CartRolling_02.wav";
    private const string MagnetClangFileName = "MagnetClang_01.mp3";
    private const string MagnetEngageFileName = "MagnetEngage_01.mp3";
    private const string CartJolt01FileName = "CartJolt_01.mp3";
    private const string CartJolt02FileName = "CartJolt_02.mp3";
    private const string ShovelClangFileName = "ShovelClang_01.mp3";
    private const string CartRunawayFileName = "CartRunaway_01.mp3";
    private const string FallbackClangFileName = "freesound_community-metallic-door-shut-98740.mp3";
    // Name of the vanilla Cruiser collision clip shipped with the game.
    private const string MagnetConnectVanillaClipName = "Cruiser_HitObstacle";

    /// <summary>
    /// Set on the loop source on every rolling frame, so a stop fade always begins from this level.
    /// </summary>
    internal const float RollingVolume = 1.0f;
    private const float RollingMinDistance = 4f;
    private const float RollingMaxDistance = 30f;
    /// <summary>
    /// Start and stop use separate thresholds. Playback begins above 0.08 m/s and continues until
    /// speed falls to 0.04 m/s or below, so a speed near one threshold does not toggle the loop
    /// every frame.
    /// </summary>
    private const float RollingStartSpeed = 0.08f;
    private const float RollingStopSpeed = 0.04f;
    /// <summary>
    /// Speed at which pitch and noise loudness reach their maximum. For example, 2 m/s gives 0.5
    /// after normalizing, which means pitch 0.99 and noise loudness 0.45.
    /// </summary>
    private const float RollingSpeedReference = 4f;
    private const float RollingFadeStopSeconds = 0.05f;
    /// <summary>
    /// Minimum gap in seconds between audible-noise events while rolling.
    /// </summary>
    private const float RollingNoiseInterval = 0.45f;

    private const float OneShotMinDistance = 4f;
    private const float OneShotMaxDistance = 30f;

    /// <summary>
    /// The slot indices match the load lambdas in LoadAllClipsStaged. A slot stays null until its
    /// clip loads, and remains null if neither the bundle nor a loose file supplies it.
    /// </summary>
    private static readonly AudioClip[] RollingClips = new AudioClip[2];
    private static readonly AudioClip[] JoltClips = new AudioClip[2];
    /// <summary>
    /// _loadsStarted is set before the coroutine begins, so repeated EnsureAudioLoads calls start
    /// only one load. _loadsComplete is set once every request has been tried, even if some clips
    /// are missing.
    /// </summary>
    private static bool _loadsStarted;
    private static bool _loadsComplete;
    /// <summary>
    /// Root folder of the first successful file lookup. Later lookups check it first.
    /// </summary>
    private static string _resolvedAudioRoot;
    private static AudioClip _magnetClangClip;
    private static AudioClip _magnetEngageClip;
    /// <summary>
    /// Filled lazily by ResolveMagnetConnectClip rather than by the loader, and only once the
    /// game's clip has been found.
    /// </summary>
    private static AudioClip _magnetConnectClip;
    private static AudioClip _shovelClangClip;
    private static AudioClip _runawayClip;
    private static AudioClip _fallbackClangClip;
    /// <summary>
    /// Static, so successive loop starts rotate across carts as well as within one cart.
    /// </summary>
    private static int _nextLoopIndex;
    /// <summary>
    /// Holds both play labels and the vanilla clip name. Add returns false for a duplicate, which
    /// limits each warning to one per process.
    /// </summary>
    private static readonly HashSet<string> MissingClipWarnings = new();
    private static bool _vanillaClangLogged;
    /// <summary>
    /// Rotation counter for jolt samples. It advances on every jolt request.
    /// </summary>
    private static int _nextJoltIndex;

    /// <summary>
    /// Created on the cart's own object, so the loop follows the cart.
    /// </summary>
    private AudioSource _rollingSource;
    private Vector3 _lastPosition;
    /// <summary>
    /// False until the first speed sample, so the first frame reads zero speed instead of a jump
    /// from the origin.
    /// </summary>
    private bool _lastPositionValid;
    private float _observedSpeed;
    private bool _rolling;
    /// <summary>
    /// Remembers the clip chosen when rolling started, so the loop does not switch samples
    /// mid-roll.
    /// </summary>
    private int _rollingClipIndex;
    /// <summary>
    /// Handle to a running stop fade, which a restart must cancel.
    /// </summary>
    private Coroutine _fadeCoroutine;
    /// <summary>
    /// Starts at zero, so the first rolling frame emits a noise right away if a RoundManager
    /// exists.
    /// </summary>
    private float _nextNoiseAt;
    /// <summary>
    /// Each flag limits its log line to the first occurrence on this component.
    /// </summary>
    private bool _rollingStartLogged;
    private bool _rollingStopLogged;

    private void Awake()
    {
        // Gives the loop source a chance to exist before the first Update.
        EnsureRollingSource();
    }

    private void Update()
    {
        // The order matters: the source must exist, then speed is measured, then the loop logic
        // reads that speed from the same frame.
        EnsureRollingSource();
        UpdateObservedSpeed();
        UpdateRollingLoop();
    }

    /// <summary>
    /// Starts the shared clip load on the given host. A null host returns without setting
    /// _loadsStarted, so a later call with a valid host can still begin the load.
    /// </summary>
    internal static void EnsureAudioLoads(MonoBehaviour host)
    {
        if (host == null || _loadsStarted || _loadsComplete)
        {
            return;
        }

        _loadsStarted = true;
        // The coroutine runs on the host, so its lifetime follows the host's.
        host.StartCoroutine(LoadAllClipsStaged());
    }

    /// <summary>
    /// Handles one request per step: bundle hit, loose-file load, or miss. Every path yields at
    /// least one frame before the next clip, and the running totals feed the final timing log.
    /// </summary>
    private static IEnumerator LoadAllClipsStaged()
    {
        // Let the current frame finish before touching asset bundles and audio decoding.
        yield return null;

        // Each request's lambda writes its clip into the matching static slot, so the order of
        // this list decides only the load order.
        List<ClipRequest> requests =
        [
            new(PayloadAudioFolder, RollingClip01FileName, AudioType.WAV, clip => RollingClips[0] = clip),
            new(PayloadAudioFolder, RollingClip02FileName, AudioType.WAV, clip => RollingClips[1] = clip),
            new(PayloadAudioFolder, MagnetClangFileName, AudioType.MPEG, clip => _magnetClangClip = clip),
            new(PayloadAudioFolder, MagnetEngageFileName, AudioType.MPEG, clip => _magnetEngageClip = clip),
            new(PayloadAudioFolder, CartJolt01FileName, AudioType.MPEG, clip => JoltClips[0] = clip),
            new(PayloadAudioFolder, CartJolt02FileName, AudioType.MPEG, clip => JoltClips[1] = clip),
            new(PayloadAudioFolder, ShovelClangFileName, AudioType.MPEG, clip => _shovelClangClip = clip),
            new(PayloadAudioFolder, CartRunawayFileName, AudioType.MPEG, clip => _runawayClip = clip),
            new(ContainmentAudioFolder, FallbackClangFileName, AudioType.MPEG, clip => _fallbackClangClip = clip)
        ];

        // Per-step accounting: main-thread CPU = bundle open + the load call that actually
        // decodes (bundle or file). The wall time of a file request is not counted as CPU.
        double cpuMilliseconds = 0;
        // Largest single step and its label, reported in the summary log.
        double maxStepMilliseconds = 0;
        string maxStepLabel = "none";
        // Only the first lookup pays the bundle open cost, so only the first step's label mentions
        // it, whether that lookup hits or misses.
        bool bundleOpened = false;

        // Each later yield adds one. A file load adds one for every step it yields.
        int frames = 1; // counts the initial wait above as the first frame
        int resolved = 0;
        for (int index = 0; index < requests.Count; index++)
        {
            ClipRequest request = requests[index];
            long stepStart = Stopwatch.GetTimestamp();
            // The key is built from the request, for example
            // "contracts/Payload/CartRolling_01.wav".
            AudioClip bundled = CompressedContractAudio.Load(
                "contracts/" + request.Subfolder + "/" + request.FileName);
            string bundleLabel = bundleOpened ? string.Empty : "bundle open + ";
            bundleOpened = true;
            // On a bundle hit the clip is assigned and counted, the step is timed, and one frame
            // is yielded. The file path is then skipped.
            if (bundled != null)
            {
                request.Assign?.Invoke(bundled);
                resolved++;
                double bundleMs = ToMilliseconds(Stopwatch.GetTimestamp() - stepStart);
                cpuMilliseconds += bundleMs;
                if (bundleMs > maxStepMilliseconds)
                {
                    maxStepMilliseconds = bundleMs;
                    maxStepLabel = bundleLabel + "bundle decode " + request.FileName;
                }
                yield return null;
                frames++;
                continue;
            }

            // On a bundle miss, the timed span covers the failed bundle lookup plus the
            // File.Exists checks in ResolveAudioPath.
            string path = ResolveAudioPath(request.Subfolder, request.FileName);
            double resolveMilliseconds = ToMilliseconds(Stopwatch.GetTimestamp() - stepStart);
            cpuMilliseconds += resolveMilliseconds;
            if (resolveMilliseconds > maxStepMilliseconds)
            {
                maxStepMilliseconds = resolveMilliseconds;
                maxStepLabel = bundleLabel + "bundle miss + resolve " + request.FileName;
            }
            // A null path leaves the slot unset, and the request is not counted as resolved.
            if (!string.IsNullOrEmpty(path))
            {
                // Clips missing from the bundle load from the loose file, with a frame drawn
                // after each step.
                IEnumerator load = LoadClip(path, request.FileName, request.AudioType, request.Assign,
                    ms =>
                    {
                        cpuMilliseconds += ms;
                        if (ms > maxStepMilliseconds)
                        {
                            maxStepMilliseconds = ms;
                            maxStepLabel = "file decode " + request.FileName;
                        }
                    });
                // Driving the nested enumerator by hand passes its web request operation up to
                // Unity and counts each of its steps as a frame.
                while (load.MoveNext())
                {
                    yield return load.Current;
                    frames++;
                }
                // This count covers any request whose file was found, whether or not LoadClip then
                // produced a clip.
                resolved++;
            }

            // Also reached after a total miss, because file checks still touched the disk.
            yield return null; // paint between clips too (file misses still hit disk)
            frames++;
        }

        // Marks loading as finished no matter how many slots were filled. The log then reports,
        // for example, "9/9 clip(s)".
        _loadsComplete = true;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Timing] Payload audio staged: {resolved}/{requests.Count} clip(s) over {frames} frame(s), " +
            $"mainThreadCpu={cpuMilliseconds:0.00}ms, maxStep={maxStepMilliseconds:0.00}ms ({maxStepLabel}).");
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, with a frequency of 10,000,000,
    /// 25,000 ticks give 2.5 ms.
    /// </summary>
    private static double ToMilliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    internal static void PlayMagnetClangAt(Vector3 position, float volume = 1f, float pitch = 1f)
    {
        // Uses the loaded magnet clang, otherwise the game's door clang, otherwise the placeholder
        // clang.
        AudioClip clip = ResolveMagnetClangClip();
        if (clip == null)
        {
            LogMissingClipOnce("magnet clang");
            return;
        }

        PlayOneShotAt(clip, position, volume, pitch, OneShotMaxDistance, "MagnetClang");
    }

    // Magnet attach: vanilla Cruiser clang when the game's clip is reachable, magnet clang otherwise.
    internal static void PlayMagnetConnectAt(Vector3 position)
    {
        // The only helper that logs every call, including the chosen clip's name.
        AudioClip clip = ResolveMagnetConnectClip();
        if (clip == null)
        {
            LogMissingClipOnce("magnet connect");
            return;
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Payload.Audio] Magnet connect one-shot '{clip.name}' at {position}.");
        PlayOneShotAt(clip, position, 1f, 1f, OneShotMaxDistance, "MagnetConnect");
    }

    internal static void PlayShovelClangAt(Vector3 position, float volume = 0.9f, float pitch = 1f)
    {
        // Uses the shovel clip if loaded, otherwise the same clang fallback chain as the magnet
        // clang.
        AudioClip clip = ResolveShovelClangClip();
        if (clip == null)
        {
            LogMissingClipOnce("shovel clang");
            return;
        }

        PlayOneShotAt(clip, position, volume, pitch, OneShotMaxDistance, "ShovelClang");
    }

    internal static void PlayMagnetEngageAt(Vector3 position, float volume = 1f, float pitch = 1f)
    {
        // This clip has no fallback, so nothing plays until it loads.
        if (_magnetEngageClip == null)
        {
            LogMissingClipOnce("magnet engage");
            return;
        }

        PlayOneShotAt(_magnetEngageClip, position, volume, pitch, OneShotMaxDistance, "MagnetEngage");
    }

    // Metallic jolt for cart collisions: intensity scales the volume, pitch is randomized slightly.
    internal static void PlayJoltAt(Vector3 position, float intensity)
    {
        // Alternates between the two jolt samples and skips a missing one.
        AudioClip clip = SelectJoltClip();
        if (clip == null)
        {
            LogMissingClipOnce("cart jolt");
            return;
        }

        // Intensity is clamped to 0–1 before mapping. For example, 0.5 gives volume 0.575, and 2
        // clamps to 1, which gives 0.85.
        float normalized = Mathf.Clamp01(intensity);
        float volume = Mathf.Lerp(0.30f, 0.85f, normalized);
        // Random pitch in 0.92–1.08, which stays inside PlayOneShotAt's 0.65–1.35 clamp.
        float pitch = UnityEngine.Random.Range(0.92f, 1.08f);
        PlayOneShotAt(clip, position, volume, pitch, OneShotMaxDistance, "CartJolt");
    }

    internal static void PlayRunawayAt(Vector3 position, float volume = 0.95f, float pitch = 1f)
    {
        // This clip has no fallback either.
        if (_runawayClip == null)
        {
            LogMissingClipOnce("cart runaway");
            return;
        }

        PlayOneShotAt(_runawayClip, position, volume, pitch, OneShotMaxDistance, "CartRunaway");
    }

    /// <summary>
    /// Prefers the loaded magnet clang and falls back to the door clang chain.
    /// </summary>
    private static AudioClip ResolveMagnetClangClip() =>
        _magnetClangClip != null ? _magnetClangClip : ResolveLegacyClangClip();

    // Fallback order: cached clip → game's Cruiser_HitObstacle clip from vehicle collision
    // sounds or item drop sounds → magnet clang.
    private static AudioClip ResolveMagnetConnectClip()
    {
        // Only a found game clip is cached. When the fallback is used, nothing is cached, so later
        // calls search the scene again.
        if (_magnetConnectClip != null)
        {
            return _magnetConnectClip;
        }

        _magnetConnectClip = FindVanillaClip(MagnetConnectVanillaClipName);
        if (_magnetConnectClip != null)
        {
            return _magnetConnectClip;
        }

        // The key is the clip name, which cannot collide with the play labels, so this warning
        // appears once on its own.
        if (MissingClipWarnings.Add(MagnetConnectVanillaClipName))
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Payload.Audio] Vanilla clip '{MagnetConnectVanillaClipName}' " +
                "not found; the magnet connect plays the magnet clang.");
        }

        // May still return null if no clang source is available at all.
        return ResolveMagnetClangClip();
    }

    // Searches the collision clip lists of the terminal's buyable vehicle prefabs, then the
    // drop sounds of all items.
    private static AudioClip FindVanillaClip(string clipName)
    {
        // Returns null when no terminal exists in the loaded scenes. The vehicle search is then
        // skipped.
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        BuyableVehicle[] buyables = terminal != null ? terminal.buyableVehicles : null;
        if (buyables != null)
        {
            for (int i = 0; i < buyables.Length; i++)
            {
                // Null-conditional access tolerates empty entries in the vehicle array.
                GameObject prefab = buyables[i]?.vehiclePrefab;
                // Inactive children are included, because prefab components can sit on inactive
                // objects.
                VehicleController controller = prefab != null
                    ? prefab.GetComponentInChildren<VehicleController>(true)
                    : null;
                if (controller == null)
                {
                    continue;
                }

                // The first match wins. Obstacle collisions are checked first, then medium,
                // minimum and maximum collisions, across vehicles in array order.
                AudioClip clip = FindClipByName(controller.obstacleCollisions, clipName)
                    ?? FindClipByName(controller.medCollisions, clipName)
                    ?? FindClipByName(controller.minCollisions, clipName)
                    ?? FindClipByName(controller.maxCollisions, clipName);
                if (clip != null)
                {
                    return clip;
                }
            }
        }

        // Checks item drop sounds only when a round instance and its item list exist.
        AllItemsList items = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        List<Item> itemList = items != null ? items.itemsList : null;
        if (itemList != null)
        {
            for (int i = 0; i < itemList.Count; i++)
            {
                // Only each item's dropSFX is compared, by exact name.
                AudioClip clip = itemList[i] != null ? itemList[i].dropSFX : null;
                if (clip != null && clip.name == clipName)
                {
                    return clip;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-null clip whose name matches exactly, or null for a null array or no
    /// match.
    /// </summary>
    private static AudioClip FindClipByName(AudioClip[] clips, string clipName)
    {
        if (clips == null)
        {
            return null;
        }

        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null && clips[i].name == clipName)
            {
                return clips[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Falls back the same way as the magnet clang.
    /// </summary>
    private static AudioClip ResolveShovelClangClip() =>
        _shovelClangClip != null ? _shovelClangClip : ResolveLegacyClangClip();

    // The game's shut-door clang (StartOfRound.shutDoorMetal) when a round is loaded; falls back
    // to the placeholder clang asset otherwise.
    private static AudioClip ResolveLegacyClangClip()
    {
        // Takes the first non-null entry of shutDoorMetal. The result is null when there is no
        // round instance, the array is null, or every entry is null.
        AudioClip clip = (StartOfRound.Instance != null
            ? StartOfRound.Instance.shutDoorMetal
            : null)?
            .FirstOrDefault(sound => sound != null);
        if (clip != null)
        {
            // Logs the first use of the vanilla clip only once per process.
            if (!_vanillaClangLogged)
            {
                _vanillaClangLogged = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Audio] Using vanilla shutDoorMetal clang clip '{clip.name}'.");
            }

            return clip;
        }

        // Can return null if the placeholder clip has not loaded.
        return _fallbackClangClip;
    }

    /// <summary>
    /// Picks a jolt clip from the shared rotation. For example, the counter at 0 starts at slot 0.
    /// If slot 0 is null, slot 1 is returned. If both are null, the result is null.
    /// </summary>
    private static AudioClip SelectJoltClip()
    {
        // Round-robin so consecutive impacts alternate samples. A missing clip is skipped.
        int start = _nextJoltIndex++ % JoltClips.Length;
        for (int offset = 0; offset < JoltClips.Length; offset++)
        {
            int index = (start + offset) % JoltClips.Length;
            if (JoltClips[index] != null)
            {
                return JoltClips[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Creates a throwaway 3D emitter at the position, plays the clip once, and schedules the
    /// emitter's destruction after playback.
    /// </summary>
    private static void PlayOneShotAt(AudioClip clip, Vector3 position, float volume, float pitch,
        float maxDistance, string label)
    {
        if (clip == null)
        {
            LogMissingClipOnce(label);
            return;
        }

        GameObject emitter = null;
        try
        {
            // The label becomes part of the object name, for example "PayloadCart_CartJoltSfx".
            emitter = new GameObject("PayloadCart_" + label + "Sfx");
            emitter.transform.position = position;
            AudioSource source = emitter.AddComponent<AudioSource>();
            ConfigureSpatialSource(source, maxDistance, minDistance: OneShotMinDistance, AudioRolloffMode.Logarithmic);
            // Pitch is clamped to 0.65–1.35. The same value also sets the destroy delay.
            source.pitch = Mathf.Clamp(pitch, 0.65f, 1.35f);
            source.volume = 1f;
            // The source volume stays at 1, so the clamped scale passed to PlayOneShot alone sets
            // the loudness.
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
            // The delay stretches with lower pitch. For example, a 1.2 s clip at pitch 0.8 gives
            // 1.5 + 0.25 = 1.75 s. The shortest possible delay is 0.5 s.
            UnityEngine.Object.Destroy(emitter, Mathf.Max(0.25f, clip.length / Mathf.Max(0.1f, source.pitch)) + 0.25f);
        }
        catch (Exception ex)
        {
            // Any failure while building the emitter is logged, and a partially created emitter is
            // destroyed.
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Payload.Audio] Failed playing {label} at {position}: {ex.GetType().Name}: {ex.Message}");
            if (emitter != null)
            {
                UnityEngine.Object.Destroy(emitter);
            }
        }
    }

    private static void LogMissingClipOnce(string label)
    {
        // A null label is recorded as "unknown".
        if (!MissingClipWarnings.Add(label ?? "unknown"))
        {
            return;
        }

        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Payload.Audio] {label} clip unavailable; playback skipped.");
    }

    private void EnsureRollingSource()
    {
        // Only creates a source when none is held, so a destroyed source is replaced on the next
        // frame.
        if (_rollingSource == null)
        {
            _rollingSource = CreateLoopSource();
        }
    }

    private AudioSource CreateLoopSource()
    {
        // Added to the cart's own object. It starts silent and not playing until rolling begins.
        AudioSource source = gameObject.AddComponent<AudioSource>();
        ConfigureSpatialSource(source, RollingMaxDistance, RollingMinDistance, AudioRolloffMode.Logarithmic);
        source.loop = true;
        source.playOnAwake = false;
        source.volume = 0f;
        source.dopplerLevel = 0f;
        return source;
    }

    /// <summary>
    /// Makes the source fully 3D with the given falloff. Priority 96 ranks above Unity's default of
    /// 128.
    /// </summary>
    private static void ConfigureSpatialSource(AudioSource source, float maxDistance,
        float minDistance = RollingMinDistance, AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic)
    {
        if (source == null)
        {
            return;
        }

        source.spatialBlend = 1f;
        source.rolloffMode = rolloffMode;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.priority = 96;
        source.dopplerLevel = 0f;
    }

    private void UpdateObservedSpeed()
    {
        // The floor on dt prevents division by zero when deltaTime is 0.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 current = transform.position;
        float instantaneous = 0f;
        if (_lastPositionValid)
        {
            Vector3 delta = current - _lastPosition;
            // Vertical movement is ignored, so only horizontal speed counts.
            delta.y = 0f;
            instantaneous = delta.magnitude / dt;
        }

        // Stored after use, so the next frame measures against this frame's position.
        _lastPosition = current;
        _lastPosition = current;
        _lastPositionValid = true;
        // The position may only move on network-update frames, so the raw difference / dt
        // spikes between updates; an exponential smoother keeps the pitch and state settled.
        const float SpeedSmoothingRate = 18f;
        // The blend is frame-rate independent. At 60 fps, dt 0.0167 gives 1 − e^−0.3 ≈ 0.26, so
        // the smoothed speed moves about 26% of the way toward the raw value each frame.
        float smoothing = 1f - Mathf.Exp(-SpeedSmoothingRate * dt);
        _observedSpeed = Mathf.Lerp(_observedSpeed, instantaneous, smoothing);
    }

    private void UpdateRollingLoop()
    {
        if (_rollingSource == null)
        {
            return;
        }

        // The threshold depends on the current state. For example, at 0.06 m/s a stopped cart
        // stays silent while a rolling cart keeps playing.
        bool shouldPlay = _rolling
            ? _observedSpeed > RollingStopSpeed
            : _observedSpeed > RollingStartSpeed;

        if (shouldPlay)
        {
            StartOrUpdateRollingLoop();
            return;
        }

        // StopRollingLoop runs only on the transition from rolling to stopped.
        if (_rolling)
        {
            StopRollingLoop();
        }
    }

    /// <summary>
    /// Runs every frame while the speed calls for playback. It restarts the loop only on a fresh
    /// start or a clip change, then updates pitch and the noise timer.
    /// </summary>
    private void StartOrUpdateRollingLoop()
    {
        AudioClip clip = SelectRollingClip();
        if (clip == null)
        {
            // With no clip, _rolling stays false, so the next frame tries again once the clips
            // have loaded.
            return;
        }

        // Speed can rise again during a stop fade. Cancelling the fade here stops it from
        // silencing the restarted loop.
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = null;
        }

        if (!_rolling || _rollingSource.clip != clip)
        {
            _rollingSource.Stop();
            _rollingSource.clip = clip;
            // Each start begins at a random point in the clip. The 0.01 floor keeps the range
            // valid for a zero-length clip.
            _rollingSource.time = UnityEngine.Random.Range(0f, Mathf.Max(0.01f, clip.length));
            _rollingSource.Play();
            _rolling = true;
            if (!_rollingStartLogged)
            {
                _rollingStartLogged = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Audio] Rolling loop started: clip='{clip.name}', observedSpeed={_observedSpeed:0.##}m/s.");
            }
        }

        // Observed speed maps to the loop's pitch and to the loudness of the periodic noise;
        // the loop volume stays fixed.
        float normalized = Mathf.Clamp01(_observedSpeed / RollingSpeedReference);
        _rollingSource.volume = RollingVolume;
        _rollingSource.pitch = Mathf.Lerp(0.82f, 1.16f, normalized);
        // Noise events need a RoundManager and fire at most once per interval.
        if (RoundManager.Instance != null && Time.time >= _nextNoiseAt)
        {
            _nextNoiseAt = Time.time + RollingNoiseInterval;
            // Range 16 and loudness from 0.25 to 0.65, scaled with the same normalized speed as
            // the pitch.
            RoundManager.Instance.PlayAudibleNoise(
                transform.position,
                16f,
                Mathf.Lerp(0.25f, 0.65f, normalized),
                0,
                false,
                0);
        }
    }

    private AudioClip SelectRollingClip()
    {
        // While rolling, the clip chosen at start is kept as long as its slot is still filled.
        if (_rolling && _rollingClipIndex >= 0 && _rollingClipIndex < RollingClips.Length
            && RollingClips[_rollingClipIndex] != null)
        {
            return RollingClips[_rollingClipIndex];
        }

        // On a new start, the starting slot rotates through the static counter, and an empty slot
        // moves on to the next one.
        int start = _nextLoopIndex++ % RollingClips.Length;
        for (int offset = 0; offset < RollingClips.Length; offset++)
        {
            int index = (start + offset) % RollingClips.Length;
            if (RollingClips[index] != null)
            {
                _rollingClipIndex = index;
                return RollingClips[index];
            }
        }

        return null;
    }

    private void StopRollingLoop()
    {
        // Cleared first, so the next frame's check uses the higher start threshold.
        _rolling = false;
        if (!_rollingStopLogged)
        {
            _rollingStopLogged = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Audio] Rolling loop stopping abruptly: observedSpeed={_observedSpeed:0.##}m/s.");
        }
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
        }

        // Any earlier fade is cancelled before the new one starts.
        _fadeCoroutine = StartCoroutine(FadeStopRolling());
    }

    private IEnumerator FadeStopRolling()
    {
        // Fades linearly from the current volume. At 60 fps this takes about three frames, at
        // roughly 0.67, then 0.33, then 0.
        float startVolume = _rollingSource != null ? _rollingSource.volume : 0f;
        float elapsed = 0f;
        // The loop ends early if the source is destroyed during the fade.
        while (_rollingSource != null && elapsed < RollingFadeStopSeconds)
        {
            elapsed += Time.deltaTime;
            _rollingSource.volume = Mathf.Lerp(startVolume, 0f, Mathf.Clamp01(elapsed / RollingFadeStopSeconds));
            yield return null;
        }

        // Stops the source and pins its volume to 0 for the next start.
        if (_rollingSource != null)
        {
            _rollingSource.Stop();
            _rollingSource.volume = 0f;
        }

        _fadeCoroutine = null;
    }

    // UnityWebRequest loader, used for clips that are missing from the content bundle and are
    // loaded from a loose audio folder.
    private static IEnumerator LoadClip(string path, string fileName, AudioType audioType,
        Action<AudioClip> assign, Action<double> reportCpu)
    {
        // Only creating and sending the request is reported as CPU time. The wait for the request
        // to finish is excluded.
        long requestStart = Stopwatch.GetTimestamp();
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
            new Uri(path).AbsoluteUri, audioType);
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();
        reportCpu?.Invoke(ToMilliseconds(Stopwatch.GetTimestamp() - requestStart));
        // Yielding the operation lets Unity resume this coroutine once the request finishes.
        yield return operation;

        long decodeStart = Stopwatch.GetTimestamp();
        // On failure the assign action is not called, so the slot stays null.
        if (request.result != UnityWebRequest.Result.Success)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Payload.Audio] Failed loading audio '{path}': {request.error}");
            reportCpu?.Invoke(ToMilliseconds(Stopwatch.GetTimestamp() - decodeStart));
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip != null)
        {
            // Renamed from the file name, for example "Payload_CartRolling_01".
            clip.name = "Payload_" + Path.GetFileNameWithoutExtension(fileName);
            assign?.Invoke(clip);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Audio] Loaded audio '{clip.name}' from '{path}'.");
        }
        else
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Payload.Audio] Loaded audio '{path}' returned a null AudioClip.");
        }

        // The decode time is reported whether or not a clip was produced.
        reportCpu?.Invoke(ToMilliseconds(Stopwatch.GetTimestamp() - decodeStart));
    }

    // dll dir → packaged plugin folders → BepInEx/plugins → AppDomain base directory.
    // The first existing candidate wins; its root is cached for later lookups.
    private static string ResolveAudioPath(string subfolder, string fileName)
    {
        // Checks the cached root first. If the file is missing there, all roots are searched
        // again.
        if (!string.IsNullOrEmpty(_resolvedAudioRoot))
        {
            string cachedCandidate = Path.Combine(_resolvedAudioRoot, subfolder, fileName);
            if (File.Exists(cachedCandidate))
            {
                return cachedCandidate;
            }
        }

        string[] roots = AudioRoots();
        for (int i = 0; i < roots.Length; i++)
        {
            string candidate = Path.Combine(roots[i], subfolder, fileName);
            if (File.Exists(candidate))
            {
                // Logs only when the winning root changes.
                if (_resolvedAudioRoot != roots[i])
                {
                    _resolvedAudioRoot = roots[i];
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload.Audio] ContractAudio root resolved to '{_resolvedAudioRoot}'.");
                }

                return candidate;
            }
        }

        // On a total miss, logs every candidate path before the warning.
        for (int i = 0; i < roots.Length; i++)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload.Audio] Audio candidate for '{fileName}': '{Path.Combine(roots[i], subfolder, fileName)}' exists=False.");
        }

        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Payload.Audio] Audio missing: ContractAudio/{subfolder}/{fileName}");
        return null;
    }

    /// <summary>
    /// Rebuilt on every call and returned in priority order. Paths.PluginPath is BepInEx's plugins
    /// folder.
    /// </summary>
    private static string[] AudioRoots()
    {
        string dllDirectory = Path.GetDirectoryName(typeof(ContractsBootstrap).Assembly.Location) ?? string.Empty;
        return
        [
            Path.Combine(dllDirectory, "ContractAudio"),
            Path.Combine(Paths.PluginPath, "zenririx-TelviVia", "ContractAudio"),
            Path.Combine(Paths.PluginPath, "zenririx-ZENRIRIXUpgrades", "ContractAudio"),
            Path.Combine(Paths.PluginPath, "ContractAudio"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContractAudio")
        ];
    }

    /// <summary>
    /// Holds one load request: where the clip lives, how to decode it, and which static slot
    /// receives it.
    /// </summary>
    private readonly struct ClipRequest
    {
        internal ClipRequest(string subfolder, string fileName, AudioType audioType, Action<AudioClip> assign)
        {
            Subfolder = subfolder;
            FileName = fileName;
            AudioType = audioType;
            Assign = assign;
        }

        internal string Subfolder { get; }
        internal string FileName { get; }
        internal AudioType AudioType { get; }
        internal Action<AudioClip> Assign { get; }
    }
}
