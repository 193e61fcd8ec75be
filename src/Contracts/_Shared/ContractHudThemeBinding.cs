using System;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

// The contract card and its alert belt, presented through HUD themes.
//
// The card and the belt are separate surfaces; each is themed only while a theme package
// attaches a renderer to it, and otherwise the stock card draws itself.
internal sealed class ContractHudThemeBinding
{
    private readonly HudSurfaceSlot _card = new HudSurfaceSlot(HudSurface.ContractCard);
    private readonly HudSurfaceSlot _belt = new HudSurfaceSlot(HudSurface.ContractBelt);
    private bool _warned;

    internal HudSurfaceSlot Card => _card;
    internal HudSurfaceSlot Belt => _belt;

    // Raised after a theme change has been followed, so the card can re-measure.
    internal Action Restyled;

    // Raised when the card crosses between its stock and themed face.
    internal Action ThemeSwitched;

    // The belt cues that hold while the belt stays as it is, replayed to a newly attached belt.
    internal Func<ContractHudBeltCues> BeltSteadyCues;

    internal void Subscribe()
    {
        HudThemePackages.Changed += Sync;
    }

    internal void Unsubscribe()
    {
        HudThemePackages.Changed -= Sync;
        Unbind();
    }

    internal void BindCard(Transform root)
    {
        _card.Bind(root);
        _card.Sync();
    }

    internal void BindBelt(Transform root)
    {
        _belt.Bind(root);
        _belt.Sync();
        ReplayBeltCues();
    }

    internal void Unbind()
    {
        _belt.Unbind();
        _card.Unbind();
    }

    internal void RefreshStyle()
    {
        _card.Refresh();
        _belt.Refresh();
    }

    internal void RefreshBelt()
    {
        _belt.Refresh();
    }

    internal void RefreshLayout()
    {
        _card.Refresh();
    }

    // Seconds the themed card's cue runs; 0 when the card is stock.
    internal float PlayCard(HudMotionCue cue)
    {
        return Play(_card, cue);
    }

    internal void PlayBeltCues(ContractHudBeltCues cues)
    {
        if ((cues & ContractHudBeltCues.Show) != 0)
        {
            Play(_belt, HudMotionCue.Appear);
        }
        if ((cues & ContractHudBeltCues.Escalate) != 0)
        {
            Play(_belt, HudMotionCue.Escalate);
        }
        if ((cues & ContractHudBeltCues.Warning) != 0)
        {
            Play(_belt, HudMotionCue.Warning);
        }
        if ((cues & ContractHudBeltCues.Hide) != 0)
        {
            Play(_belt, HudMotionCue.Dismiss);
        }
    }

    private void ReplayBeltCues()
    {
        if (BeltSteadyCues != null && _belt.Attachment != null)
        {
            PlayBeltCues(BeltSteadyCues());
        }
    }

    private void Sync()
    {
        bool wasThemed = _card.IsThemed;
        try
        {
            _card.Sync();
            _belt.Sync();
        }
        catch (Exception ex)
        {
            Warn("follow a theme change", ex);
        }
        if (_card.IsThemed != wasThemed)
        {
            ThemeSwitched?.Invoke();
        }
        Restyled?.Invoke();
        ReplayBeltCues();
    }

    private float Play(HudSurfaceSlot slot, HudMotionCue cue)
    {
        HudSurfaceAttachment attachment = slot.Attachment;
        if (attachment == null)
        {
            return 0f;
        }
        try
        {
            return attachment.Play(cue);
        }
        catch (Exception ex)
        {
            Warn("play " + cue.ToString(), ex);
            return 0f;
        }
    }

    // One warning per card, so an attachment that keeps throwing reports once.
    private void Warn(string action, Exception ex)
    {
        if (_warned)
        {
            return;
        }
        _warned = true;
        ContractsBootstrap.Log?.LogWarning(
            "[MoonContracts] HUD theme attachment for the contract card failed to " + action
            + "; keeping the stock card: " + ex.Message);
    }
}
