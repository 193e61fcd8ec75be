/*
 * Loads six trap-chamber cues from the compressed contract audio bundle one step per call and
 * keeps them in static slots for the trap code to read. LoadNext first triggers the bundle load,
 * then on each later call loads the next address and hands it to Store, which routes it into the
 * lever list or one of four clip properties. The counter _loadedCues drives both load order and
 * IsLoaded. Slam and winch cues have fallbacks read from StartOfRound, and LogOnce drops repeated
 * warnings by key.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TelviVia.Assets;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// Runtime cues for the Pest Control trap chamber, loaded from the compressed contract audio bundle.
/// </summary>
internal static class PestControlTrapAudio
{
    internal const string LeverClackAAddress = "contracts/pestcontrol/pest_lever_clack_a.wav";
    internal const string LeverClackBAddress = "contracts/pestcontrol/pest_lever_clack_b.wav";
    internal const string SlamAddress = "contracts/pestcontrol/pest_cage_slam.wav";
    internal const string WinchRunLoopAddress = "contracts/pestcontrol/pest_winch_run_loop.wav";
    internal const string WinchStopAddress = "contracts/pestcontrol/pest_winch_stop.wav";
    internal const string ZapAddress = "contracts/pestcontrol/pest_zap.wav";

    /// <summary>
    /// Array order sets load order, and its length is what IsLoaded compares against, so a new cue
    /// needs an entry here and a branch in Store.
    /// </summary>
    private static readonly string[] CueAddresses =
    {
        LeverClackAAddress,
        LeverClackBAddress,
        SlamAddress,
        WinchRunLoopAddress,
        WinchStopAddress,
        ZapAddress,
    };

    /// <summary>
    /// Holds only lever clips that loaded non-null, so it ends with zero to two entries.
    /// </summary>
    private static readonly List<AudioClip> LeverClipList = new(2);
    private static int _loadedCues;

    /// <summary>
    /// True once every address has been attempted, not once every clip exists, because failed loads
    /// still advance the counter.
    /// </summary>
    internal static bool IsLoaded => _loadedCues >= CueAddresses.Length;
    internal static IReadOnlyList<AudioClip> LeverClips => LeverClipList;
    internal static AudioClip? SlamClip { get; private set; }
    internal static AudioClip? WinchRunClip { get; private set; }
    internal static AudioClip? WinchStopClip { get; private set; }
    internal static AudioClip? ZapClip { get; private set; }

    private static readonly HashSet<string> LoggedOnce = new(System.StringComparer.Ordinal);
    private const string LogPrefix = "[MoonContracts.PestControl]";

    /// <summary>One-file-per-call bundle load; caller loops until <see cref="IsLoaded"/>.</summary>
    internal static bool LoadNext()
    {
        if (IsLoaded)
        {
            return false;
        }

        // The bundle step takes a call of its own and returns true without loading any cue.
        if (!CompressedContractAudio.LoadAttempted)
        {
            using (new MoonContractTimingScope("PestControl.Audio.Bundle"))
            {
                CompressedContractAudio.EnsureBundle();
            }

            return true;
        }

        // The counter advances before the load, so a null result is stored as is and that address
        // is not tried again.
        string address = CueAddresses[_loadedCues++];
        AudioClip? clip;
        using (new MoonContractTimingScope("PestControl.Audio.Load"))
        {
            clip = CompressedContractAudio.Load(address);
        }

        Store(address, clip);
        // If the bundle step sets LoadAttempted, a fresh run takes seven calls: one for the
        // bundle, five cues that return true, and the sixth cue falling through to the summary and
        // false.
        if (!IsLoaded)
        {
            return true;
        }

        // "fallback" marks cues that have a Resolve method below; winch stop and zap have none, so
        // they report "missing".
        ContractsBootstrap.Log?.LogInfo(
            $"{LogPrefix} Trap audio loaded: lever={LeverClipList.Count}/2 " +
            $"slam={(SlamClip != null ? "ok" : "fallback")} " +
            $"winchRun={(WinchRunClip != null ? "ok" : "fallback")} " +
            $"winchStop={(WinchStopClip != null ? "ok" : "missing")} " +
            $"zap={(ZapClip != null ? "ok" : "missing")}");
        return false;
    }

    /// <summary>
    /// Runs the whole step sequence within this one call.
    /// </summary>
    internal static void EnsureLoaded()
    {
        while (LoadNext())
        {
            // loop until all cues load
        }
    }

    private static void Store(string address, AudioClip? clip)
    {
        if (address is LeverClackAAddress or LeverClackBAddress)
        {
            // Null lever loads are skipped, unlike the single-clip slots below, which are assigned
            // null as is.
            if (clip != null)
            {
                LeverClipList.Add(clip);
            }

            return;
        }

        if (address == SlamAddress)
        {
            SlamClip = clip;
            return;
        }

        if (address == WinchRunLoopAddress)
        {
            WinchRunClip = clip;
            return;
        }

        if (address == WinchStopAddress)
        {
            WinchStopClip = clip;
            return;
        }

        if (address == ZapAddress)
        {
            ZapClip = clip;
        }
    }

    /// <summary>Lever clack at the console. Returns null when unavailable.</summary>
    internal static AudioClip? PickLeverClip()
    {
        if (LeverClipList.Count == 0)
        {
            return null;
        }

        // Unity's int Random.Range excludes the upper bound, so with two clips the index is 0 or
        // 1.
        return LeverClipList[Random.Range(0, LeverClipList.Count)];
    }

    /// <summary>Metal shutter slam when the slam clip is missing.</summary>
    internal static AudioClip? ResolveSlamFallback()
    {
        StartOfRound? sor = StartOfRound.Instance;
        AudioClip[]? doors = sor != null ? sor.shutDoorMetal : null;
        if (doors == null)
        {
            return null;
        }

        // Returns the first non-null entry, so an array holding only nulls yields null.
        for (int i = 0; i < doors.Length; i++)
        {
            if (doors[i] != null)
            {
                return doors[i];
            }
        }

        return null;
    }

    /// <summary>Ship start-game whir used as the winch fallback.</summary>
    internal static AudioClip? ResolveWinchFallback()
    {
        StartOfRound? sor = StartOfRound.Instance;
        if (sor == null)
        {
            return null;
        }

        // Finds the field by name through reflection, public or not; a missing field or a value
        // that is not an AudioSource gives null.
        AudioSource? whir = typeof(StartOfRound)
            .GetField("startGameWhir", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            ?.GetValue(sor) as AudioSource;
        return whir != null ? whir.clip : null;
    }

    internal static void LogOnce(string key, string message)
    {
        // HashSet.Add returns false for a key already present, so each key, compared ordinally,
        // logs at most once.
        if (LoggedOnce.Add(key))
        {
            ContractsBootstrap.Log?.LogWarning($"{LogPrefix} {message}");
        }
    }
}
