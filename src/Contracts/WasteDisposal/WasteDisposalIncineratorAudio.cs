/*
 * Plays the incinerator's sounds through four 3D audio sources parented under this object: an idle
 * loop, a burn loop, a cue source for one-shots, and a lower-pitched fault source. Initialize
 * places the object at the socket, builds the sources and starts LoadAll, which loads each clip in
 * turn, taking the bundled copy first and then loose files on disk. SetState can arrive before
 * loading ends, so it records the last state, and LoadAll restarts the matching loop once every
 * clip is in. Loops stop through a short fade coroutine, and restarting a loop cancels that fade
 * and restores its base volume. Door cues and failed loads log a warning, and a shared static set
 * limits that to one warning per file name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using TelviVia.Assets;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// Local incinerator audio. Burn start is a one-shot; the continuous flame is a
/// looping bed that starts only after the sample has let the attack transient pass.
/// </summary>
internal sealed class WasteDisposalIncineratorAudio : MonoBehaviour
{
    /// <summary>
    /// Subfolder that ResolveAudioPath appends to every ContractAudio root it searches.
    /// </summary>
    private const string AudioFolder = "WasteDisposal";

    // Shared by every incinerator instance so each missing clip warns only once.
    private static readonly HashSet<string> MissingClips = new();

    /// <summary>
    /// Gap on the DSP clock between the burn_start one-shot and the scheduled start of the burn
    /// loop.
    /// </summary>
    private const double BurnLoopStartAfterSeconds = 0.6;
    /// <summary>
    /// Fade-out length, counted in unscaled time so time scale does not stretch or freeze it.
    /// </summary>
    private const float LoopFadeSeconds = 0.22f;

    /// <summary>
    /// Created in Initialize and null before then, which is why the play and stop paths check them.
    /// </summary>
    private AudioSource _idle;
    private AudioSource _burn;
    private AudioSource _oneShot;
    private AudioSource _fault;

    /// <summary>
    /// Base levels that a loop returns to whenever a fade is cancelled or finishes.
    /// </summary>
    private float _idleVolume;
    private float _burnVolume;

    /// <summary>
    /// Handles of running fade-out coroutines, null when no fade is active.
    /// </summary>
    private Coroutine _idleFade;
    private Coroutine _burnFade;

    /// <summary>
    /// Assigned by LoadAll as each load finishes; a clip stays null while loading or if its file is
    /// not found, and most play methods then skip it.
    /// </summary>
    private AudioClip _idleLoop;
    private AudioClip _burnStart;
    private AudioClip _burnLoop;
    private AudioClip _complete;
    private AudioClip _buttonStart;
    private AudioClip _buttonStop;
    private AudioClip _doorOpenClip;
    private AudioClip _doorClose;
    private AudioClip _itemPlace1;
    private AudioClip _itemPlace2;
    private AudioClip _ember1;
    private AudioClip _ember2;

    /// <summary>
    /// _hasState separates the first SetState call from a real change, so a freshly spawned
    /// incinerator plays no transition cue.
    /// </summary>
    private WasteDisposalIncineratorController.IncineratorState _state;
    private bool _hasState;
    private IncineratorDoorTransition _feedDoor;
    private IncineratorDoorTransition _ashDoor;

    /// <summary>
    /// Must run before the other methods, which use the sources it creates; a null socket keeps the
    /// current position.
    /// </summary>
    internal void Initialize(Transform socket)
    {
        transform.position = socket != null ? socket.position : transform.position;
        _idleVolume = 0.2f;
        _burnVolume = 0.58f;

        _idle = CreateSource("IdleLoop", true, _idleVolume, 26f);
        _burn = CreateSource("BurnLoop", true, _burnVolume, 42f);
        _oneShot = CreateSource("IncineratorCues", false, 0.78f, 40f);
        _fault = CreateSource("IncineratorFault", false, 0.95f, 46f);
        // The fault source reuses the stop-button clip, so this pitch makes it play lower than the
        // normal button cue.
        _fault.pitch = 0.68f;

        // Loading is asynchronous, so any cue requested before its clip arrives plays nothing.
        StartCoroutine(LoadAll());
    }

    internal void SetState(WasteDisposalIncineratorController.IncineratorState state)
    {
        // Going from Loading to Burning gives changed = true and the start transition; a second
        // Burning call gives false and PlayBurnLoopNow, which leaves a running loop alone.
        var changed = _hasState && _state != state;
        _state = state;
        _hasState = true;
        switch (state)
        {
            case WasteDisposalIncineratorController.IncineratorState.Loading:
            case WasteDisposalIncineratorController.IncineratorState.Paused:
                StopBurn();
                PlayIdle();
                break;
            case WasteDisposalIncineratorController.IncineratorState.Burning:
                StopIdle();
                if (changed) StartBurnTransition();
                else PlayBurnLoopNow();
                break;
            case WasteDisposalIncineratorController.IncineratorState.Complete:
                StopIdle(); StopBurn();
                // Complete silences both loops and gets only this cue, so no loop follows it.
                if (changed && _complete != null) _oneShot.PlayOneShot(_complete, 0.9f);
                break;
            case WasteDisposalIncineratorController.IncineratorState.Malfunctioned:
                StopBurn(); PlayIdle();
                if (changed) PlayMalfunctionCue();
                break;
        }
    }

    internal void SetDoorOpen(bool open)
    {
        // The cue plays only when ChangeTo returns true.
        if (_feedDoor.ChangeTo(open)) PlayDoorCue(open);
    }

    internal void SetAshDoorOpen(bool open)
    {
        if (_ashDoor.ChangeTo(open)) PlayDoorCue(open);
    }

    // A missing file must not silently leave doors silent; say which asset failed.
    private void PlayDoorCue(bool open)
    {
        var clip = open ? _doorOpenClip : _doorClose;
        if (clip != null && _oneShot != null) _oneShot.PlayOneShot(clip, 0.72f);
        else WarnMissingClip(open ? "door_open.wav" : "door_close.wav");
    }

    // Warn once per missing asset; doors open often and would otherwise flood logs.
    private static void WarnMissingClip(string fileName)
    {
        if (!MissingClips.Add(fileName)) return;
        ContractsBootstrap.Log?.LogWarning("[MoonContracts.WasteDisposal] Required audio unavailable: " + fileName);
    }

    internal void PlayStartButton()
    {
        if (_buttonStart != null) _oneShot.PlayOneShot(_buttonStart, 0.85f);
    }

    internal void PlayStopButton()
    {
        if (_buttonStop != null) _oneShot.PlayOneShot(_buttonStop, 0.85f);
    }

    internal void PlayItemPlaced(int index)
    {
        // Even indices take the first clip and odd ones the second; a negative odd index has
        // remainder -1, which also takes the second.
        var clip = index % 2 == 0 ? _itemPlace1 : _itemPlace2;
        if (clip != null) _oneShot.PlayOneShot(clip, 0.82f);
    }

    internal void PlayEmber(int index)
    {
        var clip = index % 2 == 0 ? _ember1 : _ember2;
        if (clip != null) _oneShot.PlayOneShot(clip, 0.68f);
    }

    /// <summary>
    /// Full volume within 2 m, falling linearly to silence at maxDistance.
    /// </summary>
    private AudioSource CreateSource(string name, bool loop, float volume, float maxDistance)
    {
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        var source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = maxDistance;
        source.volume = volume;
        return source;
    }

    private void PlayMalfunctionCue()
    {
        // A lockout has no authored fault clip; the stop button is the closest
        // mechanical cue, played once on the transition so it cannot repeat.
        if (_fault != null && _buttonStop != null) _fault.PlayOneShot(_buttonStop, 0.95f);
    }

    private void PlayIdle()
    {
        // Returns before touching any fade while the clip is still loading; LoadAll calls this
        // again later.
        if (_idle == null || _idleLoop == null) return;
        CancelFade(ref _idleFade, _idle, _idleVolume);
        // A loop that is already playing, even one that was fading, keeps its position rather than
        // restarting from the top.
        if (_idle.isPlaying) return;
        _idle.clip = _idleLoop;
        _idle.Play();
    }

    private void StopIdle()
    {
        FadeOutAndStop(_idle, ref _idleFade, _idleVolume);
    }

    private void StartBurnTransition()
    {
        CancelFade(ref _burnFade, _burn, _burnVolume);
        // Stops whatever is playing so the scheduled start below begins from the top of the loop.
        if (_burn != null) _burn.Stop();
        if (_burnStart != null) _oneShot.PlayOneShot(_burnStart, 0.92f);
        if (_burnLoop == null) return;

        _burn.clip = _burnLoop;
        // With a start clip the loop begins 0.6 s later on the DSP clock; without one it is
        // scheduled 0.01 s ahead, so it starts almost at once.
        _burn.PlayScheduled(AudioSettings.dspTime + (_burnStart != null ? BurnLoopStartAfterSeconds : 0.01));
    }

    private void PlayBurnLoopNow()
    {
        if (_burn == null || _burnLoop == null) return;
        CancelFade(ref _burnFade, _burn, _burnVolume);
        if (_burn.isPlaying) return;
        _burn.clip = _burnLoop;
        _burn.Play();
    }

    private void StopBurn()
    {
        FadeOutAndStop(_burn, ref _burnFade, _burnVolume);
    }

    // State changes arrive in bursts (door open+close then burning in one tick).
    // Abandoning a coroutine mid-flight would leave its source at volume 0 with a
    // clip still playing, inaudible but forever. Always restore the level.
    private void CancelFade(ref Coroutine handle, AudioSource source, float restoreVolume)
    {
        if (handle is not null) { StopCoroutine(handle); handle = null; }
        if (source != null) source.volume = restoreVolume;
    }

    private void FadeOutAndStop(AudioSource source, ref Coroutine handle, float restoreVolume)
    {
        // Coroutines cannot start on an inactive behaviour, and a silent source needs no fade, so
        // both cases stop at once and restore the volume.
        if (source == null) return;
        if (handle is not null) { StopCoroutine(handle); handle = null; }
        if (!source.isPlaying || !isActiveAndEnabled)
        {
            source.Stop();
            source.volume = restoreVolume;
            return;
        }

        handle = StartCoroutine(FadeOutRoutine(source, restoreVolume));
    }

    private IEnumerator FadeOutRoutine(AudioSource source, float restoreVolume)
    {
        // Fades from the current level, not the base level. With start 0.58, after 0.11 s the
        // volume is 0.29 and at 0.22 s it reaches 0.
        var start = source.volume;
        var elapsed = 0f;
        while (elapsed < LoopFadeSeconds && source != null)
        {
            elapsed += Time.unscaledDeltaTime;
            source.volume = Mathf.Lerp(start, 0f, Mathf.Clamp01(elapsed / LoopFadeSeconds));
            yield return null;
        }
        // The source was destroyed mid-fade, so there is nothing left to stop.
        if (source == null) yield break;
        source.Stop();
        source.volume = restoreVolume;
    }

    private IEnumerator LoadAll()
    {
        // Each load waits for the previous one, so clips arrive in this order.
        yield return LoadClip("idle_loop.wav", value => _idleLoop = value);
        yield return LoadClip("burn_start.wav", value => _burnStart = value);
        yield return LoadClip("burn_loop.wav", value => _burnLoop = value);
        yield return LoadClip("bake_complete.ogg", value => _complete = value);
        yield return LoadClip("button_start.ogg", value => _buttonStart = value);
        yield return LoadClip("button_stop.ogg", value => _buttonStop = value);
        // The .ogg name is tried only among loose files, after door_open.wav is not found there.
        yield return LoadClip("door_open.wav", value => _doorOpenClip = value, "door_open.ogg");
        yield return LoadClip("door_close.wav", value => _doorClose = value);
        yield return LoadClip("item_place_01.ogg", value => _itemPlace1 = value);
        yield return LoadClip("item_place_02.wav", value => _itemPlace2 = value);
        yield return LoadClip("ember_01.wav", value => _ember1 = value);
        yield return LoadClip("ember_02.wav", value => _ember2 = value);

        // Restarts the loop for a state recorded during loading; Complete has no loop, and with no
        // recorded state nothing plays.
        if (!_hasState) yield break;
        if (_state == WasteDisposalIncineratorController.IncineratorState.Burning)
        {
            PlayBurnLoopNow();
        }
        else if (_state is WasteDisposalIncineratorController.IncineratorState.Loading
            or WasteDisposalIncineratorController.IncineratorState.Paused
            or WasteDisposalIncineratorController.IncineratorState.Malfunctioned)
        {
            PlayIdle();
        }
    }

    private IEnumerator LoadClip(string fileName, Action<AudioClip> assign, string looseFallback = null)
    {
        // The bundled copy is preferred; loose files remain for quick audition/tests.
        var bundled = CompressedContractAudio.Load("contracts/WasteDisposal/" + fileName);
        if (bundled != null)
        {
            assign?.Invoke(bundled);
            yield break;
        }

        // The fallback name is tried only when the primary file is not found on disk.
        var path = ResolveAudioPath(fileName) ?? (looseFallback != null ? ResolveAudioPath(looseFallback) : null);
        if (string.IsNullOrEmpty(path))
        {
            WarnMissingClip(fileName);
            yield break;
        }

        // AbsoluteUri turns the disk path into a file URI for the web request.
        using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, GetAudioType(path));
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            WarnMissingClip(fileName);
            yield break;
        }

        var clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip == null) { WarnMissingClip(fileName); yield break; }
        // The name gets a fixed prefix plus the file name without its extension, so loaded clips
        // are easy to identify.
        clip.name = "LGU_Incinerator_" + Path.GetFileNameWithoutExtension(fileName);
        assign?.Invoke(clip);
    }

    private static AudioType GetAudioType(string path)
    {
        var extension = Path.GetExtension(path)?.ToLowerInvariant();
        // .ogg maps to OGGVORBIS and .mp3 to MPEG; any other extension, or none, is decoded as
        // WAV.
        return extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".mp3" ? AudioType.MPEG : AudioType.WAV;
    }

    private static string ResolveAudioPath(string fileName)
    {
        var dll = typeof(ContractsBootstrap).Assembly.Location;
        // An empty directory here makes the first candidate a path relative to the working
        // directory.
        var dir = Path.GetDirectoryName(dll) ?? string.Empty;
        var candidates = new[]
        {
            Path.Combine(dir, "ContractAudio", AudioFolder, fileName),
            Path.Combine(BepInEx.Paths.PluginPath, "TelviVia", "ContractAudio", AudioFolder, fileName),
            Path.Combine(BepInEx.Paths.PluginPath, "zenririx-TelviVia", "ContractAudio", AudioFolder, fileName),
            Path.Combine(BepInEx.Paths.PluginPath, "ContractAudio", AudioFolder, fileName),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContractAudio", AudioFolder, fileName)
        };
        // Candidates are checked in order, and the first file that exists wins.
        for (var i = 0; i < candidates.Length; i++)
            if (File.Exists(candidates[i])) return candidates[i];
        return null;
    }
}
