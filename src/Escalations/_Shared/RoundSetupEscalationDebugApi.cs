/*
 * Gives the debug console string replies for forcing escalations, with MoonEscalationState holding
 * the shared state. Arm either stores a pending force in ArmedDebugForce or, when the phase does
 * not store one, applies the force straight to the current round. FireNow applies only to the
 * current round, with zero delay. Clear drops the pending force and resolves this round's forced
 * kind. GetStateJson reports the state, with host-only fields left null on clients. Every public
 * method turns any exception into an internal-error reply rather than throwing.
 */
using System;
using System.Globalization;
using TelviVia.Contracts._Shared;
using TelviVia.Core;
using TelviVia.RoundSetup;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// The escalations' entry into the round-setup debug commands: list, arm,
    /// fire, clear and read back forced escalations.
    /// </summary>
    public static class RoundSetupEscalationDebugApi
    {
        /// <summary>
        /// One row per forceable kind: its name, whether it can be forced now,
        /// and the refusal if not.
        /// </summary>
        public static string[] ListKinds()
        {
            // An exception becomes a one-row array holding the error reply.
            try
            {
                RuntimeEscalationKind[] kinds = EscalationForceRule.ForceableKinds;
                string[] rows = new string[kinds.Length];
                for (int i = 0; i < kinds.Length; i++)
                {
                    string? refusal = MoonEscalationState.GetDebugForceRefusal(kinds[i]);
                    // A forceable kind gives a row like "Stranger|true|" with an empty last field,
                    // because a null refusal concatenates as empty.
                    rows[i] = kinds[i] + "|" + (refusal == null ? "true" : "false") + "|" + refusal;
                }
                return rows;
            }
            catch (Exception ex)
            {
                return new[] { RoundSetupDebugReply.InternalError(nameof(ListKinds), ex) };
            }
        }

        /// <summary>
        /// Forces <paramref name="kind"/> onto the next escalation decision.
        /// <paramref name="sticky"/> keeps the force across every later landing
        /// until cleared. Pass a negative <paramref name="delaySeconds"/> to keep
        /// the kind's own delay range.
        /// </summary>
        public static string Arm(string kind, float delaySeconds, bool sticky)
        {
            try
            {
                StartOfRound? authority = StartOfRound.Instance;
                // A non-null value is already a complete reply and is returned as is.
                string? authorityError = RoundSetupDebugReply.AuthorityRefusal(authority);
                if (authorityError != null) return authorityError;

                if (!EscalationForceRule.TryParseKind(kind, out RuntimeEscalationKind parsedKind))
                    return RoundSetupDebugReply.Refused(UnknownKind(kind));

                // ArmStores decides from the current phase whether the force waits for a later
                // landing or applies to this round.
                if (EscalationForceRule.ArmStores(MoonEscalationState.DebugForcePhase(authority!)))
                {
                    MoonEscalationState.ArmedDebugForce.Set(
                        new ValueTuple<RuntimeEscalationKind, float>(parsedKind, delaySeconds),
                        sticky);
                    // While in the ship with a new level already loading, the stored force skips
                    // that landing and targets the one after.
                    string landing = authority!.inShipPhase && authority.beganLoadingNewLevel
                        ? "the landing after this one"
                        : "the next landing";
                    // Example: 2.54 prints as "2.5" and 10 as "10". A negative value is stored
                    // unchanged and means the kind's own range.
                    string delay = delaySeconds >= 0
                        ? "starts " + delaySeconds.ToString("0.#", CultureInfo.InvariantCulture)
                            + " s after the escalation roll"
                        : "starts after a delay from its own range";
                    return RoundSetupDebugReply.Ok(
                        EscalationForceRule.Title(parsedKind) + " is armed for "
                        + (sticky ? "every landing from " + landing + " until cleared" : landing)
                        + " and " + delay + ".");
                }

                // This path runs when the phase does not store the force. A refusal from the
                // current round is returned, and nothing is armed.
                authorityError = MoonEscalationState.ApplyDebugForce(parsedKind, delaySeconds);
                if (authorityError != null)
                    return RoundSetupDebugReply.Refused(authorityError);

                // Stored only after the current round accepted the force. A non-sticky force on
                // this path is not stored at all.
                if (sticky)
                    MoonEscalationState.ArmedDebugForce.Set(
                        new ValueTuple<RuntimeEscalationKind, float>(parsedKind, delaySeconds),
                        true);
                return RoundSetupDebugReply.Ok(ForcedThisRound(parsedKind)
                    + (sticky ? "; it stays armed for every later landing until cleared." : "."));
            }
            catch (Exception ex)
            {
                return RoundSetupDebugReply.InternalError(nameof(Arm), ex);
            }
        }

        /// <summary>
        /// Forces <paramref name="kind"/> onto the landing already underway, if
        /// that landing's decision can still be changed.
        /// </summary>
        public static string FireNow(string kind)
        {
            try
            {
                StartOfRound? authority = StartOfRound.Instance;
                string? authorityError = RoundSetupDebugReply.AuthorityRefusal(authority);
                if (authorityError != null) return authorityError;

                if (!EscalationForceRule.TryParseKind(kind, out RuntimeEscalationKind parsedKind))
                    return RoundSetupDebugReply.Refused(UnknownKind(kind));

                // Because of ??, ApplyDebugForce runs only when the phase gives no refusal, and it
                // always uses a zero delay.
                authorityError = EscalationForceRule.FireNowRefusal(MoonEscalationState.DebugForcePhase(authority!))
                    ?? MoonEscalationState.ApplyDebugForce(parsedKind, 0f);
                return authorityError != null
                    ? RoundSetupDebugReply.Refused(authorityError)
                    : RoundSetupDebugReply.Ok(ForcedThisRound(parsedKind) + ".");
            }
            catch (Exception ex)
            {
                return RoundSetupDebugReply.InternalError(nameof(FireNow), ex);
            }
        }

        /// <summary>
        /// Drops a pending force, sticky or not, and resolves one this round
        /// already caused.
        /// </summary>
        public static string Clear()
        {
            try
            {
                string? authorityError = RoundSetupDebugReply.AuthorityRefusal(StartOfRound.Instance);
                if (authorityError != null) return authorityError;

                // Read before clearing, so the reply can still say whether something was armed.
                bool wasArmed = MoonEscalationState.ArmedDebugForce.IsSet;
                MoonEscalationState.ArmedDebugForce.Clear();
                // Returns the kind forced this round, or null when none was forced; stage and
                // neverStarted then pick the message.
                RuntimeEscalationKind? resolved = MoonEscalationState.ClearDebugForcedRound(
                    out EscalationKindStatus stage,
                    out bool neverStarted);

                if (resolved == null)
                    return RoundSetupDebugReply.Ok(wasArmed
                        ? "Cleared the armed escalation."
                        : "No escalation was armed or forced.");

                string prefix = wasArmed ? "Cleared the armed escalation; " : string.Empty;
                string forcedTitle = EscalationForceRule.Title(resolved.Value);
                // Checks run in order: finished, then running, then failed to start, otherwise
                // unscheduled.
                string outcome = stage.Finished
                    ? forcedTitle + " already finished this round."
                    : stage.Running
                        ? forcedTitle + " already started this round and keeps running."
                        : neverStarted
                            ? forcedTitle + " failed to start this round and its force is cleared."
                            : forcedTitle + " had not started and is unscheduled, so this round runs no escalation.";
                return RoundSetupDebugReply.Ok(prefix + outcome);
            }
            catch (Exception ex)
            {
                return RoundSetupDebugReply.InternalError(nameof(Clear), ex);
            }
        }

        /// <summary>
        /// Pending arm plus current decision state. The armed force, forced kind
        /// and last refusal are only reported on the authority.
        /// </summary>
        public static string GetStateJson()
        {
            try
            {
                StartOfRound? authority = StartOfRound.Instance;
                // Clients get null for armed, forcedThisRound and lastRefusal. The current block
                // is still built for them, with the host flag false.
                bool isAuthority = NetRole.IsServerOrHost(authority);
                string? lastRefusal = MoonEscalationState.DebugForceLastRefusal;

                ZENRIRIXJsonObject root = new ZENRIRIXJsonObject();
                root.SetString("authority", isAuthority ? "host" : "client");
                root.Set("armed", isAuthority ? BuildArmedJson() : null);
                root.Set("forcedThisRound", isAuthority
                    ? new ZENRIRIXJsonString(MoonEscalationState.DebugForcedKind?.ToString() ?? "none")
                    : null);
                root.Set("lastRefusal", isAuthority && lastRefusal != null
                    ? new ZENRIRIXJsonString(lastRefusal) : null);
                root.Set("current", authority != null ? BuildCurrentJson(isAuthority) : null);
                return ZENRIRIXJson.Write(root, false);
            }
            catch (Exception ex)
            {
                return RoundSetupDebugReply.InternalError(nameof(GetStateJson), ex);
            }
        }

        private static ZENRIRIXJsonObject? BuildArmedJson()
        {
            RoundSetupForce<ValueTuple<RuntimeEscalationKind, float>> armed =
                MoonEscalationState.ArmedDebugForce;
            // With nothing armed, the "armed" key is written as null.
            if (!armed.IsSet) return null;
            ZENRIRIXJsonObject entry = new ZENRIRIXJsonObject();
            entry.SetString("kind", armed.Value.Item1.ToString());
            entry.SetFloat("delaySeconds", armed.Value.Item2);
            entry.SetBool("sticky", armed.Sticky);
            entry.SetString("landing", armed.BoundToLanding ? "this" : "next");
            return entry;
        }

        private static ZENRIRIXJsonObject BuildCurrentJson(bool host)
        {
            // Gives the stage text plus the kind to show and an optional countdown.
            string stage = MoonEscalationState.DescribeDebugStage(host, out RuntimeEscalationKind displayKind, out float? remainingSeconds);

            ZENRIRIXJsonObject entry = new ZENRIRIXJsonObject();
            entry.SetString("kind", displayKind.ToString());
            entry.SetString("stage", stage);
            // Example: 12.34 becomes 123.4, rounds to 123, and is written as 12.3. With no
            // countdown, the key is still written, as null.
            if (remainingSeconds.HasValue)
            {
                // One decimal is enough for a console reading.
                entry.SetFloat("startsInSeconds", UnityEngine.Mathf.Round(remainingSeconds.Value * 10f) / 10f);
            }
            else
                entry.Set("startsInSeconds", null);
            return entry;
        }

        private static string ForcedThisRound(RuntimeEscalationKind kind)
        {
            string text = EscalationForceRule.Title(kind) + " is forced this round";
            // Always asks as host. The "0" format rounds, so 7.6 s prints as "8".
            MoonEscalationState.DescribeDebugStage(true, out RuntimeEscalationKind displayKind, out float? remainingSeconds);
            if (remainingSeconds.HasValue)
                return text + " and starts in " + remainingSeconds.Value.ToString("0", CultureInfo.InvariantCulture) + " s";
            // Blacksite with no countdown gets a hint about when it starts instead.
            if (kind == RuntimeEscalationKind.BlacksiteRetrieval)
                return text + " and starts once the payload cart spawns";
            return text;
        }

        private static string UnknownKind(string? kind)
        {
            // A null kind shows as empty quotes.
            return "No escalation kind is named '" + kind?.Trim()
                + "'; use Stranger, Congregation or BlacksiteRetrieval.";
        }
    }
}
