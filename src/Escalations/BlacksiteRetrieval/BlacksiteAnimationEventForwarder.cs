/*
 * Receives named animation events from clips on this object and relays each one to a
 * BlacksiteSoldierAI. The soldier is either given through Init or found on this object or one of
 * its parents. The grenade-release receiver forwards nothing.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteAnimationEventForwarder : MonoBehaviour
{
    /// <summary>
    /// Cached target; it stays null until Init sets it or a parent lookup finds one.
    /// </summary>
    private BlacksiteSoldierAI _soldier;

    private void Awake()
    {
        ResolveSoldier();
    }

    private void OnEnable()
    {
        ResolveSoldier();
    }

    internal void Init(BlacksiteSoldierAI soldier)
    {
        _soldier = soldier;
    }

    /// <summary>
    /// Each handler resolves again before forwarding, so an event still arrives if the earlier
    /// lookups found nothing. If still no soldier is found, the call is skipped.
    /// </summary>
    public void OnBlacksiteFootstep()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteFootstep();
    }

    public void OnBlacksiteLeftStep()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteLeftStep();
    }

    public void OnBlacksiteRightStep()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteRightStep();
    }

    public void OnBlacksiteFire()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteFireEvent();
    }

    // Kept as a receiver for clips that still carry this event; it does nothing.
    public void OnBlacksiteGrenadeRelease()
    {
    }

    public void OnBlacksiteMagazineRelease()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteMagazineRelease();
    }

    public void OnBlacksiteMagazineInsert()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteMagazineInsert();
    }

    public void OnBlacksiteActionComplete()
    {
        ResolveSoldier();
        _soldier?.OnBlacksiteActionComplete();
    }

    /// <summary>
    /// Searches only when the cache is empty, so a soldier passed to Init is never replaced by the
    /// lookup.
    /// </summary>
    private void ResolveSoldier()
    {
        if (_soldier == null)
            _soldier = GetComponentInParent<BlacksiteSoldierAI>();
    }
}
