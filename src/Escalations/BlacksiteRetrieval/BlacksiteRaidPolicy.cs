/*
 * Stateless decision rules for raid withdrawal and regrouping, together with the timing and range
 * constants they share.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteRaidPolicy
    {
        internal const float WithdrawSquadArmSeconds = 5f;
        internal const float RaidDeadlineSeconds = 8f * 60f;
        internal const float RegroupThreatRange = 18f;
        internal const float RegroupAllyRange = 14f;

        /// <summary>
        /// The 480 s deadline always triggers withdrawal. Before that, once 5 s have passed, a
        /// squad of four or more withdraws when at most half are fit, using integer halving (5
        /// deployed needs 2 or fewer fit).
        /// </summary>
        internal static bool WithdrawSquad(int deployedRaiders,
            int fitRaiders, float elapsed) =>
            elapsed >= RaidDeadlineSeconds
            || (elapsed >= WithdrawSquadArmSeconds && deployedRaiders >= 4
                && fitRaiders <= deployedRaiders / 2);

        /// <summary>
        /// While a deployment is pending this never withdraws, even past the deadline.
        /// </summary>
        internal static bool WithdrawSquad(int deployedRaiders,
            int fitRaiders, float elapsed, bool deploymentPending) =>
            !deploymentPending && WithdrawSquad(deployedRaiders, fitRaiders, elapsed);

        internal static bool DeferWithdrawalForObjective(float elapsed,
            bool holdsPrimary, bool inside, bool leaving) =>
            elapsed < RaidDeadlineSeconds && holdsPrimary && inside && !leaving;

        internal static bool WithdrawMember(int health, bool ammunitionExhausted,
            bool guard) => !guard && (health <= 1 || ammunitionExhausted);

        /// <summary>
        /// Regroup only in contact, facing at least two threats that strictly outnumber the nearby
        /// allies.
        /// </summary>
        internal static bool RegroupOutnumbered(int threats, int nearbyAllies, bool contact) =>
            contact && threats >= 2 && threats > nearbyAllies;

        internal static int RegroupThreats(int seenEnemies, int seenPlayers) =>
            seenEnemies + seenPlayers;
    }
}
