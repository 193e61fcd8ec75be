/*
 * Plays a HUD sound for a cue kind. Play checks the settings, HUD visibility and the audio source,
 * asks the alternation for a clip slot, resolves the slot to a loaded file or the HUD's own clip,
 * scales the volume per kind, and then lets the cooldown decide. ContractHudAudioPolicy holds the
 * pure tables (kind to clip, gains, file names, fallbacks, search paths) and maps belt edges and
 * step cues to kinds. The cooldown and the alternation are single static instances, so every cue
 * shares their state.
 */
using System;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts._Shared;

// Plays contract HUD cues through HUDManager.UIAudio, gated by the audio settings and HUD visibility.
internal static class ContractHudAudio
{
    /// <summary>
    /// Static, so one cooldown record serves every call to Play.
    /// </summary>
    private static readonly ContractHudAudioCooldown Cooldown = new();
    private static readonly ContractHudClipAlternation Alternation = new();

    internal static void Play(ContractHudAudioKind kind)
    {
        if (ContractsBootstrap.ContractHudAudioEnabled == null
                || !ContractsBootstrap.ContractHudAudioEnabled.Value
                || ContractsBootstrap.ContractHudAudioVolume == null
                || !ContractHUDManager.HudAudioVisible())
        {
            return;
        }
        HUDManager hud = HUDManager.Instance;
        if (hud == null || hud.UIAudio == null || !hud.UIAudio.isActiveAndEnabled)
        {
            return;
        }

        // The alternation only picks the slot here; it flips in Played, after the cooldown has
        // passed, so a blocked cue leaves the next choice unchanged.
        AudioClip clip = Resolve(hud, Alternation.Next(kind), out bool fallback);
        float volume = ContractHudAudioPolicy.EffectiveVolume(kind, ContractsBootstrap.ContractHudAudioVolume.Value, fallback);
        // The cooldown is tested last, so a missing clip or zero volume never records a play time;
        // audible is always true from here.
        if (clip == null || volume <= 0f || !Cooldown.TryBegin(kind, Time.realtimeSinceStartupAsDouble, true))
        {
            return;
        }
        Alternation.Played(kind);
        hud.UIAudio.PlayOneShot(clip, volume);
    }

    private static AudioClip Resolve(HUDManager hud, ContractHudAudioClip slot, out bool fallback)
    {
        AudioClip loaded = ContractHudClipLibrary.Get(slot);
        // Only slots that have a file name can be flagged, meaning loaded-file slots whose file
        // was not found; vanilla slots such as Scan keep the normal Gain.
        fallback = loaded == null && ContractHudAudioPolicy.FileName(slot) != null;
        if (loaded != null)
        {
            return loaded;
        }

        // Fall back to the vanilla clips the HUD itself holds.
        return ContractHudAudioPolicy.Fallback(slot) switch
        {
            ContractHudAudioClip.Scan => hud.scanSFX,
            ContractHudAudioClip.ScrapTally => hud.addToScrapTotalSFX,
            ContractHudAudioClip.ScrapFinish => hud.finishAddingToTotalSFX,
            ContractHudAudioClip.TipFirst => FirstClip(hud.tipsSFX),
            ContractHudAudioClip.WarningFirst => FirstClip(hud.warningSFX),
            ContractHudAudioClip.CollectedScrapSmall => hud.displayCollectedScrapSFXSmall,
            ContractHudAudioClip.DecreaseXp => hud.decreaseXPSFX,
            _ => null,
        };
    }

    // A bank can be missing or empty.
    private static AudioClip FirstClip(AudioClip[] clips)
            => clips == null || clips.Length == 0 ? null : clips[0];
}

internal static class ContractHudAudioPolicy
{
    /// <summary>
    /// Per-kind gap of 0.5 s; the shared 0.15 s gap below applies on top of it.
    /// </summary>
    internal const double PerKindCooldownSeconds = 0.50;

    // One shared floor across all kinds, on top of each kind's own cooldown.
    internal const double GlobalCooldownSeconds = 0.15;
    /// <summary>
    /// TryBegin refuses any kind whose integer value is not below this count, since it sizes the
    /// per-kind array.
    /// </summary>
    internal const int KindCount = 12;
    internal const int ClipCount = 13;

    /// <summary>
    /// Only ObjectiveComplete has two clips here, Submit4 normally and Submit5 when alternate is
    /// set. EscalationFailed maps to None, which resolves to no clip and so stays silent.
    /// </summary>
    internal static ContractHudAudioClip Clip(ContractHudAudioKind kind, bool alternate = false) => kind switch
    {
        ContractHudAudioKind.Arrival => ContractHudAudioClip.Scan,
        ContractHudAudioKind.ObjectiveAdvance => ContractHudAudioClip.ScrapTally,
        ContractHudAudioKind.ObjectiveComplete => alternate ? ContractHudAudioClip.Submit5 : ContractHudAudioClip.Submit4,
        ContractHudAudioKind.OptionalReveal => ContractHudAudioClip.NewObjective,
        ContractHudAudioKind.PityBlink => ContractHudAudioClip.TipFirst,
        ContractHudAudioKind.FaultReveal => ContractHudAudioClip.WarningFirst,
        ContractHudAudioKind.SideComplete => ContractHudAudioClip.CollectedScrapSmall,
        ContractHudAudioKind.EscalationArrived => ContractHudAudioClip.WarningFirst,
        ContractHudAudioKind.EscalationAdvanced => ContractHudAudioClip.ScrapTally,
        ContractHudAudioKind.EscalationFailed => ContractHudAudioClip.None,
        ContractHudAudioKind.ObjectiveFailed => ContractHudAudioClip.Submit5,
        ContractHudAudioKind.ObjectiveFinalComplete => ContractHudAudioClip.Submit4,
        _ => ContractHudAudioClip.None,
    };

    /// <summary>
    /// True when the two lookups differ, which in this table is only ObjectiveComplete.
    /// </summary>
    internal static bool Alternates(ContractHudAudioKind kind) => Clip(kind) != Clip(kind, true);

    internal static float Gain(ContractHudAudioKind kind) => kind switch
    {
        ContractHudAudioKind.Arrival => 0.30f,
        ContractHudAudioKind.ObjectiveAdvance => 0.25f,
        ContractHudAudioKind.ObjectiveComplete => 1.0f,
        ContractHudAudioKind.OptionalReveal => 1.0f,
        ContractHudAudioKind.PityBlink => 0.18f,
        ContractHudAudioKind.FaultReveal => 0.22f,
        ContractHudAudioKind.SideComplete => 0.30f,
        ContractHudAudioKind.EscalationArrived => 0.30f,
        ContractHudAudioKind.EscalationAdvanced => 0.25f,
        ContractHudAudioKind.EscalationFailed => 0.0f,
        ContractHudAudioKind.ObjectiveFailed => 1.0f,
        ContractHudAudioKind.ObjectiveFinalComplete => 1.0f,
        _ => 0f,
    };

    // The vanilla fallbacks arrive far louder than the loaded files, so some kinds get
    // their own level on that path.
    internal static float FallbackGain(ContractHudAudioKind kind) => kind switch
    {
        ContractHudAudioKind.OptionalReveal => 0.20f,
        ContractHudAudioKind.ObjectiveComplete => 0.40f,
        ContractHudAudioKind.ObjectiveFinalComplete => 0.40f,
        ContractHudAudioKind.ObjectiveFailed => 0.20f,
        _ => Gain(kind),
    };

    // Missing → fallback.
    internal static string FileName(ContractHudAudioClip clip) => clip switch
    {
        ContractHudAudioClip.NewObjective => "new_objective_ufx_1.ogg",
        ContractHudAudioClip.Click2 => "ui_click_mx_2.ogg",
        ContractHudAudioClip.Click3 => "ui_click_mx_3.ogg",
        ContractHudAudioClip.Submit4 => "ui_submit_mx_4.ogg",
        ContractHudAudioClip.Submit5 => "ui_submit_mx_5.ogg",
        _ => null,
    };

    // The vanilla clip each loaded clip falls back on when its file is missing.
    internal static ContractHudAudioClip Fallback(ContractHudAudioClip clip) => clip switch
    {
        ContractHudAudioClip.NewObjective => ContractHudAudioClip.ScrapTally,
        ContractHudAudioClip.Click2 or ContractHudAudioClip.Click3
            or ContractHudAudioClip.Submit4 => ContractHudAudioClip.ScrapFinish,
        ContractHudAudioClip.Submit5 => ContractHudAudioClip.DecreaseXp,
        _ => clip,
    };

    // Search order for a clip file.
    internal static string[] CandidatePaths(
            string assemblyDir, string pluginPath, string baseDirectory, string fileName) => new[]
    {
        System.IO.Path.Combine(assemblyDir, "ContractAudio", "UI", fileName),
        System.IO.Path.Combine(pluginPath, "zenririx-TelviVia", "ContractAudio", "UI", fileName),
        System.IO.Path.Combine(pluginPath, "zenririx-ZENRIRIXUpgrades", "ContractAudio", "UI", fileName),
        System.IO.Path.Combine(pluginPath, "ContractAudio", "UI", fileName),
        System.IO.Path.Combine(baseDirectory, "ContractAudio", "UI", fileName),
    };
    // A fault gets its own reveal cue.
    internal static ContractHudAudioKind SideReveal(ContractHudSideKind kind) =>
            kind == ContractHudSideKind.Fault ? ContractHudAudioKind.FaultReveal : ContractHudAudioKind.OptionalReveal;

    /// <summary>
    /// Master volume is capped at 1 and zero or below mutes. For example, ObjectiveComplete at
    /// master 0.5 gives 0.5 from a loaded file and 0.2 from a fallback; a master of 1.5 counts as
    /// 1.
    /// </summary>
    internal static float EffectiveVolume(
            ContractHudAudioKind kind, float master, bool fallback = false)
            => master <= 0f ? 0f : (fallback ? FallbackGain(kind) : Gain(kind)) * Math.Min(master, 1f);

    // A transition sounds only when visible on the poll and not hidden since the last one.
    internal static bool TransitionAudible(bool visibleOnPoll, bool hiddenSinceLastPoll)
            => visibleOnPoll && !hiddenSinceLastPoll;
    // Arrived outranks Failed, which outranks Advanced.
    // The escalation band's cue: a calm notice ticks like an advance, a sharper one warns.
    internal static ContractHudAudioKind ForEscalation(EscalationAnnouncementTone tone) =>
        tone == EscalationAnnouncementTone.Calm
            ? ContractHudAudioKind.EscalationAdvanced
            : ContractHudAudioKind.EscalationArrived;

    /// <summary>
    /// The flags are tested in priority order, so when several bits are set Arrived wins. With none
    /// set, it returns false and Arrival is only a placeholder.
    /// </summary>
    internal static bool TryBeltCue(ContractHudBeltEdges edges, out ContractHudAudioKind kind)
    {
        if ((edges & ContractHudBeltEdges.Arrived) != 0)
        {
            kind = ContractHudAudioKind.EscalationArrived;
            return true;
        }
        if ((edges & ContractHudBeltEdges.Failed) != 0)
        {
            kind = ContractHudAudioKind.EscalationFailed;
            return true;
        }
        if ((edges & ContractHudBeltEdges.Advanced) != 0)
        {
            kind = ContractHudAudioKind.EscalationAdvanced;
            return true;
        }
        kind = ContractHudAudioKind.Arrival;
        return false;
    }

    /// <summary>
    /// For any other cue it returns false, and the Arrival kind is only a placeholder.
    /// </summary>
    internal static bool TryStepCue(ContractHudStepCue cue, out ContractHudAudioKind kind)
    {
        switch (cue)
        {
            case ContractHudStepCue.Failed:
                kind = ContractHudAudioKind.ObjectiveFailed;
                return true;
            case ContractHudStepCue.Final:
                kind = ContractHudAudioKind.ObjectiveFinalComplete;
                return true;
            case ContractHudStepCue.Intermediate:
                kind = ContractHudAudioKind.ObjectiveComplete;
                return true;
            default:
                kind = ContractHudAudioKind.Arrival;
                return false;
        }
    }

    // Return rows play no advance tick.
    internal static bool PlaysAdvanceTick(in MoonContractObjective completed)
            => !ContractHudRowFeedback.IsReturnRow(completed);
}

/// <summary>
/// Tracks last play times so that cues respect both a per-kind gap and a shared gap.
/// </summary>
internal sealed class ContractHudAudioCooldown
{
    private readonly double[] _lastByKind = new double[ContractHudAudioPolicy.KindCount];
    private double _lastGlobal = double.NegativeInfinity;

    internal ContractHudAudioCooldown()
    {
        for (int i = 0; i < _lastByKind.Length; i++)
        {
            // Starting at negative infinity lets the first cue of each kind pass.
            _lastByKind[i] = double.NegativeInfinity;
        }
    }

    internal bool TryBegin(ContractHudAudioKind kind, double now, bool audible)
    {
        int index = (int)kind;
        // !(now >= 0) also rejects NaN. For example, after a play at 10.0 s, any kind at 10.1 s is
        // blocked by the shared gap, the same kind at 10.4 s by its own gap, and a different kind
        // at 10.2 s passes.
        if (!audible || index < 0 || index >= _lastByKind.Length || !(now >= 0)
                || now - _lastGlobal < ContractHudAudioPolicy.GlobalCooldownSeconds
                || now - _lastByKind[index] < ContractHudAudioPolicy.PerKindCooldownSeconds)
        {
            return false;
        }
        // Times are recorded only on success, so blocked attempts do not extend either gap.
        _lastGlobal = now;
        _lastByKind[index] = now;
        return true;
    }
}

/// <summary>Flips a shared flag whenever a kind with two clips plays.</summary>
internal sealed class ContractHudClipAlternation
{
    /// <summary>
    /// One flag for all kinds; any alternating kind that plays flips it for every kind.
    /// </summary>
    private bool _alternate;

    internal ContractHudAudioClip Next(ContractHudAudioKind kind)
        => ContractHudAudioPolicy.Clip(kind, _alternate);

    internal void Played(ContractHudAudioKind kind)
    {
        if (ContractHudAudioPolicy.Alternates(kind))
        {
            _alternate = !_alternate;
        }
    }
}
