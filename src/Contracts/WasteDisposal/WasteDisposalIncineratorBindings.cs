/*
 * Holds the scene references to the incinerator model's moving parts, effect and audio sockets,
 * renderers and collision boxes, plus the angles, offsets and travel time for its motion.
 */
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// Named serialisation contract for the native incinerator model. Renaming or
/// removing a slot is a compatibility change and requires a version artifact.
/// </summary>
public sealed class WasteDisposalIncineratorBindings : MonoBehaviour
{
    public Transform FeedDoor;
    public Transform BurnLever;
    public Transform StartButton;
    public Transform StopButton;
    public Transform GaugeNeedle;
    public Transform FanRotor;
    public Transform StackDamper;
    public Transform AshDoor;
    public Transform FireFxSocket;
    public Transform SmokeFxSocket;
    public Transform PassiveLightSocket;
    public Transform BurnLightSocket;
    public Transform AudioSocket;
    public Transform CctvMarkerSocket;
    public Renderer ScreenRenderer;
    public Renderer EmberRenderer;
    /// <summary>
    /// Per-box bindings; the array may be empty or null if none were set.
    /// </summary>
    public WasteDisposalCollisionBoxBinding[] CollisionBoxes;

    [Header("Semantic motion offsets")]
    public Vector3 FeedDoorOpenEuler = new(0f, 68f, 0f);
    /// <summary>
    /// The inspector keeps the door travel time at 0.1 s or more.
    /// </summary>
    [Min(0.1f)] public float FeedDoorTravelSeconds = 0.65f;
    public Vector3 ButtonPressedLocalOffset = new(0f, 0f, -0.006f);
    public Vector3 BurnLeverActivatedEuler = new(0f, 0f, -58f);
    public Vector3 GaugeColdEuler = new(0f, 0f, -55f);
    /// <summary>
    /// The cold and hot gauge angles are symmetric, ±55° about Z.
    /// </summary>
    public Vector3 GaugeHotEuler = new(0f, 0f, 55f);
    public Vector3 StackDamperOpenEuler = new(0f, 70f, 0f);
    public Vector3 AshDoorCompleteEuler = new(-8f, 0f, 0f);
}
