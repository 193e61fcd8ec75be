/*
 * Builds the dotted string IDs for contract progression events and answers two questions about
 * player attribution. Each builder joins a fixed prefix with a round ID, indices or network IDs,
 * and usually a player client ID. Crew-wide variants add a "crew." marker before the player. Clamp
 * raises each index to a floor that depends on the event kind. Three side-objective builders share
 * Player, and TryParseSideObjective reads the source, entry and crew marker back out of those IDs.
 */
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    internal static class ContractProgressionEventIds
    {
        /// <summary>
        /// Equals ulong.MaxValue and is used as the "no player" client ID.
        /// </summary>
        internal const ulong UnknownPlayerClientId = 18446744073709551615UL;
        /// <summary>
        /// These source labels contain no dots, which TryParseSideObjective relies on when it
        /// splits an ID on '.'.
        /// </summary>
        internal const string SideObjectiveSourceInterior = "wesley";
        internal const string SideObjectiveSourceTrial = "trial";
        internal const string SideObjectiveSourceCrashedShip = "crashedship";

        internal static bool IsAttributable(ulong actorClientId)
        {
            return actorClientId != UnknownPlayerClientId;
        }

        /// <summary>
        /// Returns true only when at least two players are credited, both collections have the same
        /// count, and every participant appears in credited. For example, credited {1,2} with
        /// participants {2,1} gives true, while a single credited player always gives false.
        /// </summary>
        internal static bool IsCrewWide(
            ICollection<ulong> credited,
            ICollection<ulong> participants)
        {
            if (credited == null || participants == null || credited.Count < 2
                || credited.Count != participants.Count)
            {
                return false;
            }

            foreach (ulong participant in participants)
            {
                if (!credited.Contains(participant))
                    return false;
            }
            return true;
        }

        internal static string BlackoutAuditRestored(string roundId, ulong playerClientId)
        {
            return $"blackout.restored.{roundId}.{playerClientId}";
        }

        internal static string BlackoutBreakerRestored(
            string roundId,
            int zoneIndex,
            ulong playerClientId)
        {
            // Negative zone indices are raised to 0, so -3 gives "blackout.breaker.R.0.7" for
            // round R and player 7.
            return $"blackout.breaker.{roundId}.{Clamp(zoneIndex, 0)}.{playerClientId}";
        }

        internal static string PestControlCompleted(string roundId, ulong playerClientId)
        {
            return $"pestcontrol.completed.{roundId}.{playerClientId}";
        }

        internal static string WasteDisposalCompleted(string roundId, ulong playerClientId)
        {
            return $"wastedisposal.completed.{roundId}.{playerClientId}";
        }

        internal static string SurveyDronePlaced(
            string roundId,
            int targetIndex,
            ulong playerClientId)
        {
            return $"survey.drone.{roundId}.{Clamp(targetIndex, 0)}.{playerClientId}";
        }

        internal static string SurveyDronePlacedCrewWide(
            string roundId,
            int targetIndex,
            ulong playerClientId)
        {
            // The ".crew." infix keeps the crew-wide ID for a drone distinct from the ID of the
            // single player who placed it.
            return $"survey.drone.{roundId}.{Clamp(targetIndex, 0)}.crew.{playerClientId}";
        }

        internal static string ContractResolved(
            string roundId,
            string contractName,
            bool succeeded,
            ulong playerClientId)
        {
            string outcome = succeeded ? "completed" : "failed";
            // Example: round "r7", contract "pest", a success and player 3 give
            // "contract.completed.r7.pest.3".
            return $"contract.{outcome}.{roundId}.{contractName}.{playerClientId}";
        }

        internal static string WhistleblowerSighted(
            string roundId,
            ulong enemyNetworkId,
            int sightingIndex)
        {
            // No player appears here, so each sighting index yields one ID per enemy per round;
            // indices below 1 become 1.
            return $"whistleblower.sighting.{roundId}.{enemyNetworkId}.{Clamp(sightingIndex, 1)}";
        }

        internal static string WhistleblowerSightedCrewWide(
            string roundId,
            ulong enemyNetworkId,
            int sightingIndex,
            ulong playerClientId)
        {
            return $"whistleblower.sighting.{roundId}.{enemyNetworkId}.{Clamp(sightingIndex, 1)}.crew.{playerClientId}";
        }

        internal static string WhistleblowerNeutralized(string roundId, ulong enemyNetworkId)
        {
            return $"whistleblower.neutralized.{roundId}.{enemyNetworkId}";
        }

        internal static string WhistleblowerNeutralizedCrewWide(
            string roundId,
            ulong enemyNetworkId,
            ulong playerClientId)
        {
            return $"whistleblower.neutralized.{roundId}.{enemyNetworkId}.crew.{playerClientId}";
        }

        internal static string ShadowRaidDrillAttached(string roundId, ulong containerNetworkId)
        {
            return $"shadowraid.drill.attached.{roundId}.{containerNetworkId}";
        }

        internal static string ShadowRaidDrillAttachedCrewWide(
            string roundId,
            ulong containerNetworkId,
            ulong playerClientId)
        {
            return $"shadowraid.drill.attached.{roundId}.{containerNetworkId}.crew.{playerClientId}";
        }

        internal static string ShadowRaidDrillCompleted(string roundId, ulong containerNetworkId)
        {
            return $"shadowraid.drill.completed.{roundId}.{containerNetworkId}";
        }

        internal static string ShadowRaidDrillCompletedCrewWide(
            string roundId,
            ulong containerNetworkId,
            ulong playerClientId)
        {
            return $"shadowraid.drill.completed.{roundId}.{containerNetworkId}.crew.{playerClientId}";
        }

        internal static string ContainmentBreachWaveSurvived(
            string roundId,
            int waveNumber,
            ulong playerClientId)
        {
            return $"containment.wave.{roundId}.{Clamp(waveNumber, 1)}.{playerClientId}";
        }

        internal static string ShadowRaidHardDriveRecovered(
            string roundId,
            ulong driveNetworkId,
            ulong playerClientId)
        {
            return $"shadowraid.harddrive.{roundId}.{driveNetworkId}.{playerClientId}";
        }

        internal static string WasteDisposalRepaired(
            string roundId,
            int repairIndex,
            ulong playerClientId)
        {
            return $"wastedisposal.repaired.{roundId}.{Clamp(repairIndex, 1)}.{playerClientId}";
        }

        internal static string PestControlCapture(
            string roundId,
            int captureIndex,
            ulong playerClientId)
        {
            // Capture indices have a floor of 2, not 1, so 0 and 1 both produce ".2.".
            return $"pestcontrol.capture.{roundId}.{Clamp(captureIndex, 2)}.{playerClientId}";
        }

        internal static string LguLaptopLogin(string roundId, ulong playerClientId)
        {
            // Every LGU builder puts "crew." before the player ID, whether or not it takes an
            // index.
            return $"lgu.data.login.{roundId}.crew.{playerClientId}";
        }

        internal static string LguDataRecovered(string roundId, ulong playerClientId)
        {
            return $"lgu.data.recovered.{roundId}.crew.{playerClientId}";
        }

        internal static string LguHoardingBugExterminated(
            string roundId,
            int killIndex,
            ulong playerClientId)
        {
            return $"lgu.extermination.bug.{roundId}.{Clamp(killIndex, 1)}.{playerClientId}";
        }

        internal static string LguHoardingBugExterminatedCrewWide(
            string roundId,
            int killIndex,
            ulong playerClientId)
        {
            return $"lgu.extermination.bug.{roundId}.{Clamp(killIndex, 1)}.crew.{playerClientId}";
        }

        internal static string LguNestDestroyed(string roundId, ulong playerClientId)
        {
            return $"lgu.extermination.nest.{roundId}.crew.{playerClientId}";
        }

        internal static string LguScavengerTreated(string roundId, ulong playerClientId)
        {
            return $"lgu.extraction.treated.{roundId}.crew.{playerClientId}";
        }

        internal static string LguScavengerRecovered(string roundId, ulong playerClientId)
        {
            return $"lgu.extraction.recovered.{roundId}.crew.{playerClientId}";
        }

        internal static string LguRitualItemPlaced(
            string roundId,
            int itemIndex,
            ulong playerClientId)
        {
            return $"lgu.exorcism.item.{roundId}.{Clamp(itemIndex, 1)}.crew.{playerClientId}";
        }

        internal static string LguDemonIdentified(string roundId, ulong playerClientId)
        {
            return $"lgu.exorcism.demon.{roundId}.crew.{playerClientId}";
        }

        internal static string LguWireCut(
            string roundId,
            int wireIndex,
            ulong playerClientId)
        {
            return $"lgu.defusal.wire.{roundId}.{Clamp(wireIndex, 1)}.crew.{playerClientId}";
        }

        internal static string LguDeviceDefused(string roundId, ulong playerClientId)
        {
            return $"lgu.defusal.defused.{roundId}.crew.{playerClientId}";
        }

        internal static string SideObjectiveStepCompleted(
            string roundId,
            string source,
            string entry,
            int step,
            ulong playerClientId,
            bool crewWide)
        {
            // Example: round R, source "wesley", entry E, step 0, player 5 and crewWide true give
            // "side.step.R.wesley.E.1.crew.5".
            return $"side.step.{roundId}.{source}.{entry}.{Clamp(step, 1)}.{Player(playerClientId, crewWide)}";
        }

        internal static string SideObjectiveCompleted(
            string roundId,
            string source,
            string entry,
            ulong playerClientId,
            bool crewWide)
        {
            // Plain concatenation turns a null piece into an empty token, which
            // TryParseSideObjective later rejects.
            return "side.completed." + roundId + "." + source + "." + entry + "."
                   + Player(playerClientId, crewWide);
        }

        internal static string SideObjectiveRewardClaimed(
            string roundId,
            string source,
            string entry,
            ulong playerClientId,
            bool crewWide)
        {
            return "side.claimed." + roundId + "." + source + "." + entry + "."
                   + Player(playerClientId, crewWide);
        }

        /// <summary>
        /// Walks the tokens from the end: a player ID, an optional "crew", a step number for step
        /// events, then the entry and the source. Parsing from the right means dots inside the
        /// round ID leave the result intact, but a dot inside the source or entry moves the split.
        /// </summary>
        internal static bool TryParseSideObjective(
            string eventId,
            out string source,
            out string entry,
            out bool crewFanOut)
        {
            source = null;
            entry = null;
            crewFanOut = false;
            // When the method returns false, source and entry stay null, but crewFanOut may
            // already have been set true.
            if (string.IsNullOrEmpty(eventId))
                return false;

            bool stepEvent = eventId.StartsWith("side.step.", System.StringComparison.Ordinal);
            if (!stepEvent
                && !eventId.StartsWith("side.completed.", System.StringComparison.Ordinal)
                && !eventId.StartsWith("side.claimed.", System.StringComparison.Ordinal))
            {
                return false;
            }

            string[] tokens = eventId.Split('.');
            int index = tokens.Length - 1;
            // The last token must parse as a ulong player ID, so IDs from other builders that end
            // in text fail here.
            if (!ulong.TryParse(tokens[index], out _))
                return false;
            --index;

            if (index >= 0 && tokens[index] == "crew")
            {
                crewFanOut = true;
                --index;
            }

            if (stepEvent)
            {
                if (index < 0 || !int.TryParse(tokens[index], out _))
                    return false;
                --index;
            }

            // The source must sit at index 3 or later, which leaves at least the prefix and one
            // round-ID token before it. Trace "side.completed.r1.trial.box.42": the parser stops
            // at index 4, giving entry "box" and source "trial".
            if (index - 1 < 3 || tokens[index].Length == 0 || tokens[index - 1].Length == 0)
                return false;

            entry = tokens[index];
            source = tokens[index - 1];
            return true;
        }

        internal static string ContractRewardXp(
            string roundId,
            string actionId,
            ulong playerClientId)
        {
            // The reward ID always carries the crew marker, with the action ID inserted verbatim.
            return $"contract.reward.xp.{roundId}.{actionId}.crew.{playerClientId}";
        }

        private static string Player(ulong playerClientId, bool crewWide)
        {
            // Gives "crew.5" for a crew-wide player 5 and "5" otherwise.
            return crewWide
                ? "crew." + playerClientId
                : playerClientId.ToString();
        }

        private static int Clamp(int value, int minimum)
        {
            // Only a lower bound applies: values at or above the minimum pass through unchanged,
            // and anything below becomes the minimum.
            return value >= minimum ? value : minimum;
        }
    }
}
