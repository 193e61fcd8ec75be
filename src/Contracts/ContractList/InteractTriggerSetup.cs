using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Contracts.ContractList;

/// <summary>
/// Shared InteractTrigger tuning for mod-spawned trigger consoles: usable with one- or
/// two-handed items, a short interact cooldown, no trigger mesh and hidden visuals.
/// </summary>
internal static class InteractTriggerSetup
{
    /// <summary>
    /// Default hold duration for a contract console's hold interaction.
    /// </summary>
    internal const float VanillaHoldSeconds = 0.5f;

    /// <summary>
    /// Applies the shared trigger settings. The hold time is clamped to at least 0.05 s.
    /// Hover icons are applied unless <paramref name="applyHoverIcons"/> is false.
    /// </summary>
    internal static void ConfigureCommonTrigger(
        InteractTrigger trigger,
        bool holdInteraction,
        float holdSeconds,
        bool applyHoverIcons = true)
    {
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = holdInteraction;
        // A hold of 0 or less becomes 0.05 s, so hold triggers always require some hold.
        trigger.timeToHold = Mathf.Max(0.05f, holdSeconds);
        trigger.timeToHoldSpeedMultiplier = 1f;
        trigger.interactCooldown = true;
        // Short cooldown that stops one press from firing twice.
        trigger.cooldownTime = 0.18f;
        trigger.disableTriggerMesh = true;
        // Null tips become empty strings, so code reading them never meets null.
        trigger.hoverTip ??= string.Empty;
        trigger.disabledHoverTip ??= string.Empty;
        HideTriggerVisuals(trigger.gameObject);
        if (applyHoverIcons)
        {
            ApplyInteractionIcons(trigger);
        }
        // Ensures every event exists, so listeners can be added without null checks.
        EnsureInteractTriggerEvents(trigger);
    }

    /// <summary>
    /// Gives a trigger without a hover icon the local player's grab icon, for both the
    /// enabled and disabled hover states.
    /// </summary>
    internal static void ApplyInteractionIcons(InteractTrigger trigger)
    {
        // An icon already set is kept; only empty triggers get the default.
        if (trigger == null || trigger.hoverIcon != null)
        {
            return;
        }

        // Tries the network manager's local player first, then the round's.
        GameNetcodeStuff.PlayerControllerB? player = GameNetworkManager.Instance?.localPlayerController
            ?? StartOfRound.Instance?.localPlayerController;
        if (player?.grabItemIcon == null)
        {
            return;
        }

        // The same icon is used for the disabled state, so disabling doesn't remove the hover
        // icon.
        trigger.hoverIcon = player.grabItemIcon;
        trigger.disabledHoverIcon = player.grabItemIcon;
    }

    private static void EnsureInteractTriggerEvents(InteractTrigger trigger)
    {
        trigger.onInteract ??= new InteractEvent();
        trigger.onInteractEarly ??= new InteractEvent();
        trigger.onInteractEarlyOtherClients ??= new InteractEvent();
        trigger.onStopInteract ??= new InteractEvent();
        trigger.onCancelAnimation ??= new InteractEvent();
        trigger.holdingInteractEvent ??= new InteractEventFloat();
    }

    /// <summary>
    /// Hides every renderer, mesh filter and UI image under the trigger while keeping
    /// its collider.
    /// </summary>
    private static void HideTriggerVisuals(GameObject? triggerObject)
    {
        if (triggerObject == null)
        {
            return;
        }

        // Inactive children are included, so they stay hidden once enabled.
        foreach (Renderer renderer in triggerObject.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        foreach (MeshFilter meshFilter in triggerObject.GetComponentsInChildren<MeshFilter>(true))
        {
            if (meshFilter != null)
            {
                // Clearing the mesh removes geometry; the collider remains, so interaction still
                // works.
                meshFilter.sharedMesh = null;
            }
        }

        foreach (Image image in triggerObject.GetComponentsInChildren<Image>(true))
        {
            if (image != null)
            {
                image.enabled = false;
            }
        }
    }
}
