using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    // The six side objectives as data: everything else reads this table.
    internal static class SideObjectiveTrialTable
    {
        internal const string Release = "Release";
        internal const string Crowed = "Crowed";
        internal const string Descent = "Descent";
        internal const string Extort = "Extort";
        internal const string Narcotic = "Narcotic";
        internal const string Roart = "Roart";
        /// <summary>
        /// Roart is the only entry found by its scene rather than by object names.
        /// </summary>
        internal const string RoartSceneName = "RoartScene";

        /// <summary>
        /// The shared claim label of every ticketed trial.
        /// </summary>
        internal const string ClaimTicket = "Collect the ticket";

        internal const string TrialCompleteText = "Trial complete";

        /// <summary>
        /// Short aliases keep each probe row in the table on one line.
        /// </summary>
        private const SideObjectiveTrialProbeKind Counter = SideObjectiveTrialProbeKind.Counter;
        private const SideObjectiveTrialProbeKind Active = SideObjectiveTrialProbeKind.Active;
        private const SideObjectiveTrialProbeKind Inactive = SideObjectiveTrialProbeKind.Inactive;
        private const SideObjectiveTrialProbeKind ColliderOff = SideObjectiveTrialProbeKind.ColliderOff;
        private const SideObjectiveTrialProbeKind Bool = SideObjectiveTrialProbeKind.AnimatorBool;
        private const SideObjectiveTrialProbeKind State = SideObjectiveTrialProbeKind.AnimatorState;

        private static SideObjectiveTrialProbe P(
            SideObjectiveTrialProbeKind kind, string anchor, string path, params string[] names)
        {
            return new SideObjectiveTrialProbe(kind, anchor, path, names);
        }

        private static SideObjectiveTrialStep S(string label, int ticks,
            params SideObjectiveTrialProbe[] probes)
        {
            return new SideObjectiveTrialStep(label, ticks, probes);
        }

        /// <summary>
        /// An empty path targets the anchor object itself.
        /// </summary>
        private static SideObjectiveTrialTarget T(string anchor, string path = "")
        {
            return new SideObjectiveTrialTarget(anchor, path);
        }

        // The copy for a trial whose identity is not in the table.
        internal static readonly SideObjectiveCopy Fallback = new SideObjectiveCopy(
            string.Empty, string.Empty, "Complete the trial", "Collect the reward",
            SideObjectiveSightKind.Prop, null);

        /// <summary>
        /// Order matters here. Identify returns the first entry that matches, and a probe's
        /// position across Steps fixes its slot in the resolved values. Completion sits outside
        /// Steps, so its ticks never add to the step walk. Targets such as "RadioContainer 1" are
        /// listed on their own because a bare number suffix without brackets does not match an
        /// anchor. Each step's ticks may be fewer than its probes, as with six gas tanks for 3
        /// ticks.
        /// </summary>
        private static readonly SideObjectiveTrialDefinition[] Definitions = new[]
        {
            // Release - machine parts, the gas tank, the button, then the revelation door.
            new SideObjectiveTrialDefinition(
                Release, "Reshape the incapable", ClaimTicket, null, "Reshape the incapable ticket",
                null, "TrialVictimThing", new[]
                {
                    S("Insert the machine parts", 3,
                        P(Counter, "TrialVictimThing", "InsertTrigger")),
                    S("Use the gas tank", 1,
                        P(Active, "GeneratorContainer", "GasTank")),
                    S("Press the button", 1,
                        P(State, "TrialVictimThing", "", "VictimStageF")),
                },
                S("Revelation door open", 1,
                    P(Inactive, "RevelationDoorContainer", "RevelationDoor")),
                new[]
                {
                    T("TrialVictimThing"),
                    T("GeneratorContainer"),
                    T("RevelationDoorContainer"),
                }),

            // Crowed - three channel presses, the button, the gas tank, the button again.
            // The state probes list every later stage too, so reaching a later stage counts.
            new SideObjectiveTrialDefinition(
                Crowed, "Teach the disloyal", ClaimTicket, null, "Teach the disloyal ticket",
                null, "HangingCross", new[]
                {
                    S("Switch the channel", 3,
                        P(Bool, "HangingCross", "BigButton", "PressA"),
                        P(Bool, "HangingCross", "BigButton", "PressB"),
                        P(Bool, "HangingCross", "BigButton", "PressC")),
                    S("Press the button", 1,
                        P(State, "HangingCross", "",
                            "HangingCrossStageB", "HangingCrossStageC", "HangingCrossStageD")),
                    S("Use the gas tank", 1,
                        P(Active, "GeneratorContainer", "GasTank")),
                    S("Press the button", 1,
                        P(State, "HangingCross", "", "HangingCrossStageD")),
                },
                S("Liver spawned", 1,
                    P(Active, "HangingCross", "Liverspawner")),
                new[]
                {
                    T("HangingCross"),
                    T("GeneratorContainer"),
                    T("RadioContainer"),
                    T("RadioContainer 1"),
                    T("RadioContainer 2"),
                }),

            // Descent - an article inserter, valves, then the charred diamond.
            new SideObjectiveTrialDefinition(
                Descent, "Incinerate the lies", ClaimTicket, null, "Incinerate the lies ticket",
                null, "RackAnimContainer", new[]
                {
                    S("Insert the false article", 8,
                        P(Counter, "RackAnimContainer", "ArticleInserter")),
                    S("Press the button", 1,
                        P(State, "RackAnimContainer", "",
                            "RackAnimStateR", "RackAnimStateS", "RackAnimStateS 0",
                            "RackAnimStateS 0 0", "RackAnimStateT", "RackAnimStateU",
                            "RackAnimStateV", "RackAnimStateW")),
                    S("Turn the valve", 3,
                        P(Bool, "RackAnimContainer", "", "StateS1"),
                        P(Bool, "RackAnimContainer", "", "StateS2"),
                        P(Bool, "RackAnimContainer", "", "StateS3")),
                    S("Press the button", 1,
                        P(State, "RackAnimContainer", "", "RackAnimStateV", "RackAnimStateW")),
                    S("Turn the valve", 1,
                        P(State, "RackAnimContainer", "", "RackAnimStateW")),
                },
                S("Charred diamond spawned", 1,
                    P(Active, "RackAnimContainer", "CharredDiamond")),
                new[]
                {
                    T("RackAnimContainer"),
                    T("ValveSetA"),
                    T("ValveSetB"),
                    T("ValveSetC"),
                }),

            // Extort - grinder gas tanks, the stuffer, then the key.
            new SideObjectiveTrialDefinition(
                Extort, "Grind the deluded", ClaimTicket, null, "Grind the deluded ticket",
                null, "GrinderMachineContainer", new[]
                {
                    S("Use the gas tank", 3,
                        P(Active, "Trial", "GrinderMachineContainer/GasTank"),
                        P(Active, "Trial", "GrinderMachineContainer (1)/GasTank"),
                        P(Active, "Trial", "GrinderMachineContainer (2)/GasTank"),
                        P(Active, "Trial", "GrinderMachineContainer (3)/GasTank"),
                        P(Active, "Trial", "GrinderMachineContainer (4)/GasTank"),
                        P(Active, "Trial", "GrinderMachineContainer (5)/GasTank")),
                    S("Insert the gore", 3,
                        P(Counter, "Trial", "StufferContainer/GoreInsert1")),
                    S("Press the button", 1,
                        P(State, "Trial", "StufferContainer",
                            "StufferSend", "StufferSendPost", "StufferGrind")),
                    S("Insert the blue key", 1,
                        P(State, "Trial", "StufferContainer", "StufferGrind")),
                },
                S("Diamonds spawned", 1,
                    P(Active, "Trial", "StufferContainer/diamondSpawner")),
                new[]
                {
                    T("Trial", "StufferContainer"),
                    T("Trial", "GrinderMachineContainer"),
                    T("Trial", "GrinderMachineContainer (1)"),
                    T("Trial", "GrinderMachineContainer (2)"),
                    T("Trial", "GrinderMachineContainer (3)"),
                    T("Trial", "GrinderMachineContainer (4)"),
                    T("Trial", "GrinderMachineContainer (5)"),
                }),

            // Narcotic - any of the fuel triggers is the one gas tank step.
            new SideObjectiveTrialDefinition(
                Narcotic, "Medicate the unwell", ClaimTicket, null, "Medicate the unwell ticket",
                null, "AcidTrapContainer", new[]
                {
                    S("Use the gas tank", 1,
                        P(Active, "AcidTrapContainer", "FuelTrigger/GasTank"),
                        P(Active, "AcidTrapContainer", "FuelTrigger (1)/GasTank"),
                        P(Active, "AcidTrapContainer", "FuelTrigger (2)/GasTank"),
                        P(Active, "AcidTrapContainer", "FuelTrigger (3)/GasTank")),
                    S("Use the acid canister", 2,
                        P(Counter, "AcidTrapContainer", "Poison")),
                },
                S("Reward spawned", 1,
                    P(Active, "AcidTrapContainer", "RewardSpawner")),
                new[]
                {
                    T("AcidTrapContainer"),
                }),

            // Roart - four nooses, a table, a blade, then the head in the ground.
            // Identified by its scene name.
            new SideObjectiveTrialDefinition(
                Roart, "Bury the child", "Collect the reward", TrialCompleteText,
                null, RoartSceneName, "Environment/RitualStuff", new[]
                {
                    S("Remove the body", 1,
                        P(ColliderOff, "Environment/RitualStuff", "GhostGirlNooseSpot/InteractTrigger"),
                        P(ColliderOff, "Environment/RitualStuff", "GhostGirlNooseSpot (1)/InteractTrigger"),
                        P(ColliderOff, "Environment/RitualStuff", "GhostGirlNooseSpot (2)/InteractTrigger"),
                        P(ColliderOff, "Environment/RitualStuff", "GhostGirlNooseSpot (3)/InteractTrigger")),
                    S("Place the body", 1,
                        P(State, "Environment/RitualStuff", "Table",
                            "TableAnimA2", "TableAnimA", "TableAnimB", "TableAnimC", "TableAnimD")),
                    S("Use the blade", 3,
                        P(State, "Environment/RitualStuff", "Table",
                            "TableAnimB", "TableAnimC", "TableAnimD"),
                        P(State, "Environment/RitualStuff", "Table",
                            "TableAnimC", "TableAnimD"),
                        P(State, "Environment/RitualStuff", "Table", "TableAnimD")),
                    S("Collect the head", 1,
                        P(Inactive, "Environment/RitualStuff", "Table/InteractTrigger (4)")),
                },
                S("Bury head", 1,
                    P(Active, "Environment/RitualStuff", "DirtPile/DirtPileTop"),
                    P(Active, "Environment/RitualStuff", "DirtPile (1)/DirtPileTop"),
                    P(Active, "Environment/RitualStuff", "DirtPile (2)/DirtPileTop"),
                    P(Active, "Environment/RitualStuff", "DirtPile (3)/DirtPileTop")),
                new[]
                {
                    T("Environment/RitualStuff", "Table"),
                    T("Environment/RitualStuff", "GhostGirlNooseSpot"),
                    T("Environment/RitualStuff", "GhostGirlNooseSpot (1)"),
                    T("Environment/RitualStuff", "GhostGirlNooseSpot (2)"),
                    T("Environment/RitualStuff", "GhostGirlNooseSpot (3)"),
                    T("Environment/RitualStuff", "DirtPile"),
                    T("Environment/RitualStuff", "DirtPile (1)"),
                    T("Environment/RitualStuff", "DirtPile (2)"),
                    T("Environment/RitualStuff", "DirtPile (3)"),
                }),
        };

        internal static int Count { get { return Definitions.Length; } }
        /// <summary>
        /// Nothing checks the index here: anything outside 0 to Count - 1 throws.
        /// </summary>
        internal static SideObjectiveTrialDefinition At(int index) { return Definitions[index]; }

        internal static SideObjectiveTrialDefinition Find(string key)
        {
            // Keys compare ordinally, so the case must match exactly.
            if (string.IsNullOrEmpty(key)) return null;
            for (var selected = 0; selected < Definitions.Length; selected++)
                if (string.Equals(Definitions[selected].Key, key, StringComparison.Ordinal))
                    return Definitions[selected];
            return null;
        }

        // The label of the first undone step, or the fallback title when there is none.
        internal static string ProgressLabel(SideObjectiveTrialDefinition definition, int count, int required)
        {
            int selected = CurrentStep(definition, count, required);
            // A negative index also covers a null definition, so Steps is only read when a
            // definition was given.
            return selected < 0 ? Fallback.Title : definition.Steps[selected].Label;
        }

        // Index of the first undone step for a full {count, required}, or -1 when nothing is
        // undone or the requirement is not that objective's.
        internal static int CurrentStep(SideObjectiveTrialDefinition definition, int count, int required)
        {
            // Tally gives {0, 1} for a degraded read. Unless the objective needs exactly 1, that
            // mismatch yields no step instead of the first one.
            if (definition == null || required != definition.Required || count >= required) return -1;
            // A negative count is read as nothing done.
            int remaining = Math.Max(count, 0);
            for (var selected = 0; selected < definition.Steps.Length; selected++)
            {
                int ticks = definition.Steps[selected].Ticks;
                // Ticks are spent step by step. Release has 3, 1, 1, so a count of 4 clears the
                // parts and the gas tank and lands on index 2, the button.
                if (remaining < ticks) return selected;
                remaining -= ticks;
            }
            // A count that covers every step but is still below the requirement has no step to
            // show.
            return -1;
        }

        // A definition with a scene name is identified by the scene; the others by their
        // identity anchor among the trial's object names. The table is walked in order.
        internal static SideObjectiveTrialDefinition Identify(
            IList<string> trialObjectNames, string sceneName)
        {
            for (var selected = 0; selected < Definitions.Length; selected++)
            {
                SideObjectiveTrialDefinition definition = Definitions[selected];
                // A scene-named entry never falls back to anchors, even when the scene differs.
                if (definition.SceneName != null)
                {
                    if (string.Equals(definition.SceneName, sceneName, StringComparison.Ordinal))
                        return definition;
                    continue;
                }
                // Null names still allow the scene match above.
                if (trialObjectNames == null) continue;
                // Entries before Roart are tried first, so an identity object present in its scene
                // takes precedence over the scene name. Through the numbered suffix rule,
                // "GrinderMachineContainer (3)" also identifies Extort.
                for (var inner = 0; inner < trialObjectNames.Count; inner++)
                    if (SideObjectiveTrialRules.MatchesAnchor(
                            trialObjectNames[inner], definition.IdentityAnchor))
                        return definition;
            }
            return null;
        }

        // True when any definition names the object as its identity, a probe anchor or a
        // sight target.
        internal static bool IsKnownAnchor(string objectName)
        {
            for (var def = 0; def < Definitions.Length; def++)
            {
                SideObjectiveTrialDefinition definition = Definitions[def];
                // Paths are never compared; only the anchor name of each probe and target counts.
                if (SideObjectiveTrialRules.MatchesAnchor(objectName, definition.IdentityAnchor)) return true;
                for (var test = 0; test < definition.Steps.Length; test++)
                    if (UsesAnchor(definition.Steps[test], objectName)) return true;
                // Completion probes count as known too, and a null completion step is skipped.
                if (UsesAnchor(definition.Completion, objectName)) return true;
                for (var look = 0; look < definition.SightTargets.Length; look++)
                    if (SideObjectiveTrialRules.MatchesAnchor(
                            objectName, definition.SightTargets[look].Anchor)) return true;
            }
            return false;
        }

        internal static bool HasUnknown(IList<string> trialObjectNames)
        {
            // A null list means nothing to check, unlike IsDegraded, where null counts as
            // degraded.
            if (trialObjectNames == null) return false;
            // One unrecognised name is enough, and an empty list has none.
            for (var selected = 0; selected < trialObjectNames.Count; selected++)
                if (!IsKnownAnchor(trialObjectNames[selected])) return true;
            return false;
        }

        private static bool UsesAnchor(SideObjectiveTrialStep step, string objectName)
        {
            if (step == null) return false;
            for (var selected = 0; selected < step.Probes.Length; selected++)
                if (SideObjectiveTrialRules.MatchesAnchor(objectName, step.Probes[selected].Anchor))
                    return true;
            return false;
        }
    }
}
