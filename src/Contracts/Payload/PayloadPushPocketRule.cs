namespace TelviVia.Contracts.Payload;

/*
 * Pocket rules for pushing with two-handed items, kept free of game types
 * so the decisions can be tested on their own.
 */
internal static class PayloadPushPocketRule
{
    // -1 = no pocket slot.
    internal const int NoSlot = -1;

    // Picks the first empty slot for pocketing, or NoSlot when the pocket is
    // open, the hands are busy, or no other slot is free.
    internal static int PocketSlot(bool pocketOpen, bool handsBusy,
        int heldSlot, int firstEmptySlot)
    {
        // A first empty slot equal to the held slot is not a separate pocket, so it is treated as
        // none.
        if (pocketOpen || handsBusy || firstEmptySlot < 0 || firstEmptySlot == heldSlot)
        {
            return NoSlot;
        }

        return firstEmptySlot;
    }

    // Item grab is blocked while pushing or while a two-handed item sits in
    // a pocket.
    internal static bool BlocksItemGrab(bool pushing, bool pocketHoldsTwoHanded)
    {
        return pushing || pocketHoldsTwoHanded;
    }

    // A trigger is refused while a two-handed item is pocketed, unless a
    // ladder is in use, when two-handed items are not allowed or the player
    // is in a special animation or on a ladder.
    internal static bool RefusesTrigger(bool pocketHoldsTwoHanded,
        bool twoHandedItemAllowed, bool specialCharacterAnimation,
        bool isLadder, bool usingLadder)
    {
        // Using a ladder always overrides the refusal; otherwise a pocketed two-handed item blocks
        // triggers that disallow two-handed items, need a special animation, or are ladders.
        return pocketHoldsTwoHanded
            && !usingLadder
            && (!twoHandedItemAllowed || specialCharacterAnimation || isLadder);
    }

    /// <summary>
    /// Interacting releases the pocket when nothing is hovered or when the hovered trigger is
    /// refused.
    /// </summary>
    internal static bool ReleasesOnInteract(bool hoveringInteractable,
        bool triggerRefused)
    {
        return !hoveringInteractable || triggerRefused;
    }

    internal enum Outcome
    {
        Drop,
        Wait,
        Restore,
    }

    /// <summary>
    /// Drop whenever the pocket is unusable, the player is gone, or the original slot is empty.
    /// Otherwise a two-handed item waits until nothing two-handed is held, and a one-handed one
    /// needs the pocket slot selected and empty. Then busy hands give Wait and free hands give
    /// Restore.
    /// </summary>
    internal static Outcome Resolve(
        int pocketSlot, bool twoHanded, bool aliveAndControlled, bool handsBusy,
        int currentSlot, bool pocketSlotEmpty, bool originalSlotHoldsItem,
        bool holdingTwoHanded)
    {
        if (pocketSlot == NoSlot || !aliveAndControlled || !originalSlotHoldsItem)
        {
            return Outcome.Drop;
        }

        bool gateResolved = twoHanded
            ? !holdingTwoHanded
            : currentSlot == pocketSlot && pocketSlotEmpty;
        if (!gateResolved)
        {
            return Outcome.Drop;
        }

        return handsBusy ? Outcome.Wait : Outcome.Restore;
    }
}
