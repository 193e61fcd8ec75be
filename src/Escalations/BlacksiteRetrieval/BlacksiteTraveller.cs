/*
 * An immutable record of a traveller's kind, navigation area mask, world (inside or outside) and
 * whether it may ride; it is built only through the factory methods.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteTraveller
    {
        internal readonly BlacksiteTravellerKind Kind;
        internal readonly int AreaMask;
        internal readonly bool Outside;
        internal readonly bool MayRide;
        internal readonly BlacksiteSoldierAI Member;

        private BlacksiteTraveller(BlacksiteTravellerKind kind, int areaMask, bool outside,
            bool mayRide, BlacksiteSoldierAI member)
        {
            Kind = kind;
            AreaMask = areaMask;
            Outside = outside;
            MayRide = mayRide;
            Member = member;
        }

        /// <summary>
        /// Uses the agent's own area mask only when the agent exists and is enabled; otherwise it
        /// uses the default mask with bit 25 cleared. A null member counts as inside.
        /// </summary>
        internal static BlacksiteTraveller Soldier(BlacksiteSoldierAI member) =>
            new BlacksiteTraveller(BlacksiteTravellerKind.Soldier,
                member != null && member.agent != null && member.agent.enabled ? member.agent.areaMask : ~(1 << 25),
                member != null && member.isOutside, true, member);

        internal static BlacksiteTraveller Soldier(bool outside, int areaMask = ~(1 << 25)) =>
            new BlacksiteTraveller(BlacksiteTravellerKind.Soldier, areaMask, outside, true, null);

        /// <summary>
        /// A cart is always recorded as inside.
        /// </summary>
        internal static BlacksiteTraveller Cart(int areaMask, bool mayRide) =>
            new BlacksiteTraveller(BlacksiteTravellerKind.Cart, areaMask, false, mayRide, null);
    }
}
