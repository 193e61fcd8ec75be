using System;

namespace TelviVia.Escalations._Shared;

/// <summary>Which announcement the band shows; None shows nothing.</summary>
internal enum EscalationAnnouncementKind
{
    None,
}

/// <summary>
/// Calm leads with the HUD accent and ticks like an advance; Lethal leads with danger, tints the body
/// and warns.
/// </summary>
internal enum EscalationAnnouncementTone
{
    Calm,
    Lethal,
}

/// <summary>The text and tone one announcement plays with.</summary>
internal readonly struct EscalationAnnouncementCopy
{
    internal readonly string Header;
    internal readonly string Body;
    internal readonly EscalationAnnouncementTone Tone;
}

internal static class EscalationAnnouncementCopyTable
{
    /// <summary>
    /// A kind without copy throws; EscalationAnnouncements.Show catches it and logs the band as
    /// skipped.
    /// </summary>
    internal static EscalationAnnouncementCopy For(EscalationAnnouncementKind kind) =>
        throw new ArgumentOutOfRangeException(nameof(kind), kind, "no announcement copy");
}
