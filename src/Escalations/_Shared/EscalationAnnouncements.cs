/*
 * Show looks up the copy for a kind, plays it on the band from Ensure, then plays HUD audio for
 * its tone, while Clear hides the current band; any exception in either is logged at debug level
 * and swallowed.
 */
using System;
using TelviVia.Contracts._Shared;

namespace TelviVia.Escalations._Shared;

internal static class EscalationAnnouncements
{
    internal static void Show(EscalationAnnouncementKind kind)
    {
        // None means nothing to announce.
        if (kind == EscalationAnnouncementKind.None)
            return;

        try
        {
            var band = EscalationAnnouncementBand.Ensure();
            // A null band ends the call with no copy lookup or sound.
            if (band == null)
                return;
            var copy = EscalationAnnouncementCopyTable.For(kind);
            band.Play(copy);
            // If Play throws, the sound is skipped too.
            OnAnnouncementShown(copy.Tone);
        }
        catch (Exception ex)
        {
            Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Escalation] Escalation band {kind} skipped: {ex.Message}");
        }
    }

    internal static void Clear()
    {
        try
        {
            EscalationAnnouncementBand.HideCurrent();
        }
        catch (Exception ex)
        {
            Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Escalation] Escalation band clear skipped: {ex.Message}");
        }
    }

    private static void OnAnnouncementShown(EscalationAnnouncementTone tone)
    {
        ContractHudAudio.Play(ContractHudAudioPolicy.ForEscalation(tone));
    }
}
