/*
 * Immutable data for a trial-style side objective. Probes name targets, steps group probes under a
 * tick weight, and the definition sums ticks and probes over its steps. Probe, step and target
 * constructors turn null strings and arrays into empty ones, while the definition keeps key, scene
 * name, anchor, ticket name and completion exactly as given. Progress pairs a count with a
 * required total.
 */
using System;

namespace TelviVia.Contracts._Shared {
    // Names identify a probe target; the display label lives on the step.
    internal sealed class SideObjectiveTrialProbe {
        internal SideObjectiveTrialProbe(
            SideObjectiveTrialProbeKind kind,
            string anchor,
            string path,
            params string[] names) {
            Kind = kind;
            Anchor = anchor ?? string.Empty;
            Path = path ?? string.Empty;
            Names = names ?? Array.Empty<string>();
        }

        internal SideObjectiveTrialProbeKind Kind { get; }

        internal string Anchor { get; }

        internal string Path { get; }

        internal string[] Names { get; }
    }

    // Every step lists its probes.
    internal sealed class SideObjectiveTrialStep {
        internal SideObjectiveTrialStep(string label, int ticks, params SideObjectiveTrialProbe[] probes) {
            Label = label ?? string.Empty;
            // Ticks are clamped to at least 1, so 0 or a negative value becomes 1 and every step
            // adds at least one to Required.
            Ticks = Math.Max(ticks, 1);
            Probes = probes ?? Array.Empty<SideObjectiveTrialProbe>();
        }

        internal string Label { get; }

        internal int Ticks { get; }

        internal SideObjectiveTrialProbe[] Probes { get; }

        // A step with a single counter probe is a counter step.
        internal bool IsCounter {
            // False for a step with no probes or with more than one, even if one of them is a
            // counter.
            get { return Probes.Length == 1 && Probes[0].Kind == SideObjectiveTrialProbeKind.Counter; }
        }
    }

    internal readonly struct SideObjectiveTrialTarget {
        internal SideObjectiveTrialTarget(string anchor, string path) {
            Anchor = anchor ?? string.Empty;
            Path = path ?? string.Empty;
        }

        internal string Anchor { get; }

        internal string Path { get; }
    }

    internal sealed class SideObjectiveTrialDefinition {
        internal SideObjectiveTrialDefinition(
            string key,
            string title,
            string claimVerb,
            string recoveredText,
            string ticketItemName,
            string sceneName,
            string identityAnchor,
            SideObjectiveTrialStep[] steps,
            SideObjectiveTrialStep completion,
            SideObjectiveTrialTarget[] sightTargets) {
            Key = key;
            SceneName = sceneName;
            IdentityAnchor = identityAnchor;
            TicketItemName = ticketItemName;
            Steps = steps ?? Array.Empty<SideObjectiveTrialStep>();
            Completion = completion;
            SightTargets = sightTargets ?? Array.Empty<SideObjectiveTrialTarget>();
            // The key is passed in both of the first two positions, and the sight kind is always
            // Prop.
            Copy = new SideObjectiveCopy(key, key, title, claimVerb, SideObjectiveSightKind.Prop, recoveredText);

            // Required sums the ticks of Steps only, not Completion. For example, steps given 3
            // and 0 ticks yield 3 + 1 = 4.
            int required = 0;
            int probes = 0;
            for (int i = 0; i < Steps.Length; i++) {
                required += Steps[i].Ticks;
                probes += Steps[i].Probes.Length;
            }

            Required = required;
            // Completion's probes are not included in this count.
            StepProbeCount = probes;
        }

        internal string Key { get; }

        internal string SceneName { get; }

        // Scene anchor that names the site.
        internal string IdentityAnchor { get; }

        internal string TicketItemName { get; }

        internal SideObjectiveTrialStep[] Steps { get; }

        internal SideObjectiveTrialStep Completion { get; }

        internal SideObjectiveTrialTarget[] SightTargets { get; }

        internal SideObjectiveCopy Copy { get; }

        internal int Required { get; }

        internal int StepProbeCount { get; }
    }

    internal readonly struct SideObjectiveTrialProgress {
        /// <summary>
        /// Nothing here limits count to the range 0 to required.
        /// </summary>
        internal SideObjectiveTrialProgress(int count, int required) {
            Count = count;
            Required = required;
        }

        internal int Count { get; }

        internal int Required { get; }
    }
}
