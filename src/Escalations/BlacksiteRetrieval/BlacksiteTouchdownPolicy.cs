namespace TelviVia.Escalations.BlacksiteRetrieval;

// The baked-deck gate in front of touchdown. A dirty ceiling bake cannot ray-land the squad —
// ray-placing onto an untrusted deck produced the v3.7 intermittent-floating field reports — so a
// baking region HOLDS the squad on its FLOWN arrival waypoint (the dropship has already arrived at
// it) until the VALID-deck publish lands; a clean region, and the degraded path on the contract
// clock, ride straight to Land. Load-bearing: the deploy/recall sync slices now run many frames on
// a congested host, and the region's behaviour controller can flip a freshly stowed body on
// mid-drain — an unconditional Land would ray-place a squad on a deck that is about to be
// regenerated.
internal static class BlacksiteTouchdownPolicy
{
    internal static BlacksiteTouchdownStep Arrival(bool arrived, BlacksiteDeckBake bake)
    {
        // Until arrival the dropship keeps flying, whatever the bake state.
        if (!arrived)
            return BlacksiteTouchdownStep.Fly;
        // With no bake started it begins one; Baking holds; every other bake value lands.
        return bake switch
        {
            BlacksiteDeckBake.None => BlacksiteTouchdownStep.BeginBake,
            BlacksiteDeckBake.Baking => BlacksiteTouchdownStep.HoldForBake,
            _ => BlacksiteTouchdownStep.Land,
        };
    }

    internal static bool Grounds(BlacksiteTouchdownStep step)
        => step == BlacksiteTouchdownStep.Land;
}
