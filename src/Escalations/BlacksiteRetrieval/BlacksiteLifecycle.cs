/*
 * Folds an actor's separate status flags into a single lifecycle state, then answers from that
 * state alone whether the actor is hidden, restored, hittable, lit, bodily present, able to fight
 * or armed.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteLifecycle
{
    /// <summary>
    /// Flags are checked in a fixed priority order and the first true one wins, so consumed and
    /// dead both true yields Consumed, and all false yields Active.
    /// </summary>
    internal static BlacksiteLifecycleState Resolve(
        bool consumed,
        bool converted,
        bool dead,
        bool captured,
        bool boarded,
        bool traversing)
    {
        if (consumed) return BlacksiteLifecycleState.Consumed;
        if (converted) return BlacksiteLifecycleState.Converted;
        if (dead) return BlacksiteLifecycleState.Dead;
        if (captured) return BlacksiteLifecycleState.Captured;
        if (boarded) return BlacksiteLifecycleState.Boarded;
        if (traversing) return BlacksiteLifecycleState.Traversing;
        return BlacksiteLifecycleState.Active;
    }

    internal static bool Hides(BlacksiteLifecycleState state) =>
        state is BlacksiteLifecycleState.Consumed or BlacksiteLifecycleState.Converted;

    /// <summary>
    /// True for every state except Consumed, Converted and Dead; HasHitPresence and HasLight give
    /// the same answer.
    /// </summary>
    internal static bool Restores(BlacksiteLifecycleState state) => !Hides(state) &&
        state is not BlacksiteLifecycleState.Dead;

    internal static bool HasBodyPresence(BlacksiteLifecycleState state) =>
        state is BlacksiteLifecycleState.Active or BlacksiteLifecycleState.Traversing;

    internal static bool HasHitPresence(BlacksiteLifecycleState state) => !Hides(state) &&
        state is not BlacksiteLifecycleState.Dead;

    internal static bool HasLight(BlacksiteLifecycleState state) => HasHitPresence(state);

    internal static bool AllowsCombat(BlacksiteLifecycleState state) =>
        state is BlacksiteLifecycleState.Active or BlacksiteLifecycleState.Traversing;

    internal static bool HoldsWeapon(BlacksiteLifecycleState state) => AllowsCombat(state);
}
