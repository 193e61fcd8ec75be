/*
 * Two readonly value carriers. ContractHudCardStep holds the goal text, context line, mark counts
 * and timer computed by ContractHudCardRows. ContractHudStackInks bundles the color strings the
 * composer writes into color tags.
 */
namespace TelviVia.Contracts._Shared
{
    internal readonly struct ContractHudCardStep
    {
        internal ContractHudCardStep(
            string goal,
            string goalContext,
            int marksDone,
            int marksTotal,
            string timer)
        {
            Goal = goal;
            GoalContext = goalContext;
            MarksDone = marksDone;
            MarksTotal = marksTotal;
            Timer = timer;
        }

        internal string Goal { get; }
        internal string GoalContext { get; }
        /// <summary>
        /// MarksDone and MarksTotal are both 0 when no counter should show. Timer is null when
        /// there is no clock.
        /// </summary>
        internal int MarksDone { get; }
        internal int MarksTotal { get; }
        internal string Timer { get; }
    }

    internal readonly struct ContractHudStackInks
    {
        internal readonly string Accent, White, Dim, DimWhite, Danger;
        internal ContractHudStackInks(
            string accent, string white, string dim,
            string dimWhite, string danger)
        {
            Accent = accent; White = white; Dim = dim;
            DimWhite = dimWhite; Danger = danger;
        }
    }
}
