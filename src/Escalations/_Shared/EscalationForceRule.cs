using System;

namespace TelviVia.Escalations._Shared;

/// <summary>
/// The pure decision rule behind the shared <c>SetNextOutcome</c> command path of both the
/// Directive Conductor and the Hostile Crew: which wire names name a forceable escalation, whether
/// the named escalation may start the round it was forced for, and what a client's permission
/// snapshot should say.
///
/// Deliberately free of everything a live session needs — no <c>NetworkManager.Singleton</c>, no
/// <c>StartOfRound</c>, no log sink — so every branch works on explicit values.
///
/// Everything the hosts know about the session — the blacksite contract gate, the asset check,
/// the escalation statuses — arrives as a precomputed fact.
/// </summary>
internal static class EscalationForceRule
{
    /// <summary>
    /// The escalations a director may force, in a stable order.
    /// </summary>
    internal static readonly RuntimeEscalationKind[] ForceableKinds =
    {
        RuntimeEscalationKind.Stranger,
        RuntimeEscalationKind.Congregation,
        RuntimeEscalationKind.BlacksiteRetrieval,
    };

    /// <summary>The exact title a director sees in a force notification for <paramref name="kind"/>.</summary>
    internal static string Title(RuntimeEscalationKind kind) =>
        kind switch
        {
            RuntimeEscalationKind.Stranger => "The Stranger",
            RuntimeEscalationKind.Congregation => "The Congregation",
            RuntimeEscalationKind.BlacksiteRetrieval => "Blacksite Retrieval",
            _ => "No escalation",
        };

    /// <summary>
    /// Resolves a chat-wire name (exact, case-insensitive) to a forceable kind. Accepts only a
    /// full, exact name — never a prefix or substring — and never resolves to a kind outside
    /// <see cref="ForceableKinds"/>.
    /// </summary>
    internal static bool TryParseKind(string? text, out RuntimeEscalationKind kind)
    {
        // A null or empty-after-trim input matches no kind name, so it falls through to None and
        // false.
        string? trimmed = text?.Trim();
        for (int index = 0; index < ForceableKinds.Length; index++)
        {
            // Compares against the enum's own name, so renaming a member changes the accepted wire
            // name.
            if (string.Equals(ForceableKinds[index].ToString(), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                kind = ForceableKinds[index];
                return true;
            }
        }

        // The out value is None on every failure path, never a stale forceable kind.
        kind = RuntimeEscalationKind.None;
        return false;
    }

    /// <summary>Names the phase of the ship's life cycle a fact read was made in.</summary>
    internal static EscalationForcePhase PhaseOf(bool inShipPhase, bool shipIsLeaving, bool roundEnded) =>
        inShipPhase
            ? EscalationForcePhase.Orbit
            : shipIsLeaving || roundEnded
                ? EscalationForcePhase.Leaving
                : EscalationForcePhase.Round;

    /// <summary>Whether arming a force there can still reach the next round's escalation store.</summary>
    internal static bool ArmStores(EscalationForcePhase phase) => phase != EscalationForcePhase.Round;

    /// <summary>
    /// The refusal for "Fire now" in <paramref name="phase"/>, or <c>null</c> when firing there is
    /// permitted. In orbit and on a departing ship the director is pointed to Arm instead.
    /// </summary>
    internal static string? FireNowRefusal(EscalationForcePhase phase) =>
        phase switch
        {
            EscalationForcePhase.Orbit => "The ship is in orbit; use Arm to force an escalation for the next landing.",
            EscalationForcePhase.Leaving => "The round is over; use Arm to force an escalation for the next landing.",
            _ => null,
        };

    /// <summary>
    /// The writer-side refusal for forcing <paramref name="kind"/> against <paramref name="facts"/>,
    /// or <c>null</c> when the force is allowed. Order matters: the level and asset checks hold for
    /// every kind, the blacksite contract checks only for retrieval, the status checks last.
    /// </summary>
    internal static string? ApplyRefusal(RuntimeEscalationKind kind, in EscalationForceFacts facts)
    {
        // Computed up front because several refusals below embed the same title.
        string title = Title(kind);
        if (!facts.HasLevel)
        {
            return "There is no current moon.";
        }

        if (!facts.LevelSpawnsEnemies)
        {
            return "The current moon spawns no enemies or scrap.";
        }

        // Any non-null text, even empty, refuses; the text is shown to the director as the reason.
        if (facts.MissingAssets is not null)
        {
            return $"{title} cannot run: {facts.MissingAssets}.";
        }

        // Contract checks apply only to retrieval; other kinds skip straight to the status checks.
        if (kind == RuntimeEscalationKind.BlacksiteRetrieval)
        {
            if (facts.ContractExcluded)
            {
                return $"{title} cannot run on a {facts.ContractName} round.";
            }

            // A cart already placed with no raid attached means another contract owns this round.
            if (facts.CartPlacedWithoutRaid)
            {
                return $"{title} cannot run: the payload cart was already placed for a round without a raid.";
            }
        }

        // Checked before the running scan so a finished kind reports "finished" rather than
        // another kind's run.
        if (facts.StatusOf(kind).Finished)
        {
            return $"{title} already finished this round.";
        }

        // Any forceable escalation already running blocks the force, including the requested kind
        // itself.
        foreach (RuntimeEscalationKind forceable in ForceableKinds)
        {
            if (facts.StatusOf(forceable).Running)
            {
                return $"{Title(forceable)} is already running this round.";
            }
        }

        // Null means allowed; callers treat any non-null string as the refusal text.
        return null;
    }

    /// <summary>
    /// Gives the director the last word over the engine's round-start roll: true when <paramref name="other"/>
    /// is a different escalation that is pending and not already running, so <paramref name="kind"/>
    /// may cancel its roll and run instead.
    /// </summary>
    internal static bool Replaces(RuntimeEscalationKind kind, RuntimeEscalationKind other, in EscalationForceFacts facts)
    {
        EscalationKindStatus status = facts.StatusOf(other);
        // A kind never replaces itself, and a running escalation is never cancelled by this rule.
        return other != kind && status.Pending && !status.Running;
    }

    /// <summary>
    /// Resolves a force request's requested delay against the allowed window:
    /// <c>Any</c> (a negative request) picks an instant inside the window from
    /// <paramref name="random01"/> — itself clamped to [0,1] — while an explicit request is used
    /// exactly, clamp-free.
    /// </summary>
    internal static float ResolveDelay(float requested, float minDelay, float maxDelay, float random01)
    {
        // Zero is an explicit request and fires immediately; only negatives mean Any.
        if (requested >= 0f)
        {
            return requested;
        }

        // Clamping keeps an out-of-range random source inside the window; with min 2 and max 10,
        // 0.25 gives 4 and 1.7 gives 10.
        float clamped = random01 < 0f ? 0f : random01 > 1f ? 1f : random01;
        return minDelay + ((maxDelay - minDelay) * clamped);
    }
}
