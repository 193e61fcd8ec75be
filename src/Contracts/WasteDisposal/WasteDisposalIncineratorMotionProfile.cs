using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>Ordered rotations mirror the Figma handle and lever; no part translates into clipping geometry.</summary>
internal readonly struct WasteDisposalIncineratorMotionProfile
{
    internal readonly Vector3 FeedDoorOpenEuler;
    internal readonly float FeedDoorTravelSeconds;
    internal readonly Vector3 ButtonPressedLocalOffset;
    internal readonly Vector3 BurnLeverActivatedEuler;
    internal readonly Vector3 GaugeColdEuler;
    internal readonly Vector3 GaugeHotEuler;
    internal readonly Vector3 StackDamperOpenEuler;
    internal readonly Vector3 AshDoorCompleteEuler;

    internal WasteDisposalIncineratorMotionProfile(
        Vector3 feedDoorOpenEuler,
        float feedDoorTravelSeconds,
        Vector3 buttonPressedLocalOffset,
        Vector3 burnLeverActivatedEuler,
        Vector3 gaugeColdEuler,
        Vector3 gaugeHotEuler,
        Vector3 stackDamperOpenEuler,
        Vector3 ashDoorCompleteEuler)
    {
        FeedDoorOpenEuler = feedDoorOpenEuler;
        // Door travel time is kept within 0.1..3 s whatever the caller passes.
        FeedDoorTravelSeconds = Mathf.Clamp(feedDoorTravelSeconds, 0.1f, 3f);
        ButtonPressedLocalOffset = buttonPressedLocalOffset;
        BurnLeverActivatedEuler = burnLeverActivatedEuler;
        GaugeColdEuler = gaugeColdEuler;
        GaugeHotEuler = gaugeHotEuler;
        StackDamperOpenEuler = stackDamperOpenEuler;
        AshDoorCompleteEuler = ashDoorCompleteEuler;
    }

    internal static WasteDisposalIncineratorMotionProfile Default => new(
        // The Figma hero drew the handle resting rotated +68 degrees about the folded hinge, clear of the access opening.
        new Vector3(0f, 68f, 0f),
        0.65f,
        new Vector3(0f, 0f, -0.006f),
        // Local X/Z is the side-lever tilt in the authored mesh; local Y stays vertical and clear of the short detent.
        new Vector3(0f, 0f, -58f),
        // The authored idle position is also the fully cold gauge position.
        new Vector3(0f, 0f, -55f),
        // The authored needle tip needs a 110 degree clockwise rotation to reach the hot scale mark.
        new Vector3(0f, 0f, 55f),
        // Local Y is the blower damper's plate-hinge axis; local X minimizes the small off-axis hinge sweep.
        new Vector3(0f, 70f, 0f),
        // The fold-down hatch swings outward from its hinge and leaves the valve chamber inside the casing.
        new Vector3(-8f, 0f, 0f));
}
