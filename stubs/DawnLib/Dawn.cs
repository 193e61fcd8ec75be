// Stands in for the DawnLib content mod (DawnLib): its registry of moon route and purchase info, read back per SelectableLevel, filled with the game's moons when the terminal starts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dawn
{
    public abstract class TerminalPurchaseResult
    {
        public sealed class SuccessPurchaseResult : TerminalPurchaseResult
        {
        }

        public sealed class FailedPurchaseResult : TerminalPurchaseResult
        {
        }
    }

    public interface ITerminalPurchasePredicate
    {
        TerminalPurchaseResult CanPurchase();
    }

    public sealed class DawnPurchaseInfo
    {
        public DawnPurchaseInfo(ITerminalPurchasePredicate purchasePredicate)
        {
            PurchasePredicate = purchasePredicate;
        }

        public ITerminalPurchasePredicate PurchasePredicate { get; }
    }

    public sealed class DawnMoonInfo
    {
        public DawnMoonInfo(SelectableLevel level, TerminalNode routeNode, DawnPurchaseInfo dawnPurchaseInfo)
        {
            Level = level ?? throw new ArgumentNullException(nameof(level));
            RouteNode = routeNode;
            DawnPurchaseInfo = dawnPurchaseInfo;
        }

        public SelectableLevel Level { get; }

        public TerminalNode RouteNode { get; }

        public DawnPurchaseInfo DawnPurchaseInfo { get; }
    }

    public static class DawnMoonRegistry
    {
        private static readonly Dictionary<SelectableLevel, DawnMoonInfo> Moons = new Dictionary<SelectableLevel, DawnMoonInfo>();

        /// <summary>The moons registered so far.</summary>
        public static IReadOnlyCollection<DawnMoonInfo> RegisteredMoons => Moons.Values;

        /// <summary>Registers (or replaces) the info of the moon it names.</summary>
        public static void Register(DawnMoonInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            Moons[info.Level] = info;
        }

        /// <summary>
        /// Registers each moon of the game's level list not registered yet: its route node is the result of the
        /// terminal's route noun that leads to it, and it can be bought while the terminal offers that route.
        /// </summary>
        internal static void RegisterGameMoons(Terminal terminal)
        {
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (levels == null || terminal == null) return;
            TerminalKeyword route = terminal.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.isVerb && string.Equals(k.word, "route", StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i] == null || Moons.ContainsKey(levels[i])) continue;
                int index = i;
                CompatibleNoun noun = route?.compatibleNouns?.FirstOrDefault(n => n?.result != null && LeadsTo(n.result, index));
                Register(new DawnMoonInfo(levels[i], noun?.result, new DawnPurchaseInfo(new RouteOfferedPredicate(route, noun))));
            }
        }

        private static bool LeadsTo(TerminalNode node, int levelIndex)
            => node.displayPlanetInfo == levelIndex || node.buyRerouteToMoon == levelIndex
                || node.terminalOptions.Any(option => option?.result != null && option.result.buyRerouteToMoon == levelIndex);

        private sealed class RouteOfferedPredicate : ITerminalPurchasePredicate
        {
            private readonly TerminalKeyword _route;
            private readonly CompatibleNoun _noun;

            internal RouteOfferedPredicate(TerminalKeyword route, CompatibleNoun noun)
            {
                _route = route;
                _noun = noun;
            }

            public TerminalPurchaseResult CanPurchase()
                => _noun != null && _route != null && _route.compatibleNouns != null && _route.compatibleNouns.Contains(_noun)
                    ? new TerminalPurchaseResult.SuccessPurchaseResult()
                    : (TerminalPurchaseResult)new TerminalPurchaseResult.FailedPurchaseResult();
        }

        /// <summary>The info registered for this moon, or null when it was never registered.</summary>
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level)
            => level != null && Moons.TryGetValue(level, out DawnMoonInfo info) ? info : null;
    }
}
