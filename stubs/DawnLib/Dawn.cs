// Stands in for the DawnLib content mod (DawnLib): its registry of moon route and purchase info, read back per SelectableLevel.
using System;
using System.Collections.Generic;

namespace Dawn
{
    public abstract class TerminalPurchaseResult
    {
        public sealed class SuccessPurchaseResult : TerminalPurchaseResult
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

        /// <summary>The info registered for this moon, or null when it was never registered.</summary>
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level)
            => level != null && Moons.TryGetValue(level, out DawnMoonInfo info) ? info : null;
    }
}
