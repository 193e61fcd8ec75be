/*
 * Builds a simple figure from primitive shapes as children of this object and animates it
 * procedurally whenever ApplyPose is called. Build creates the parts once and keeps the transforms
 * that ApplyPose later rotates; a second call to Build does nothing. ApplyPose adds a walking sway
 * from the clamped speed, a tremble when scared, and a tipped-over lying pose when dead. All of
 * this is driven by Time.time plus a random per-instance offset, so separate figures do not move
 * in step.
 */
using UnityEngine;

namespace TelviVia.Contracts.Whistleblower;

internal sealed class WhistleblowerFallbackVisual : MonoBehaviour
{
    private Transform _body;
    private Transform _head;
    private Transform _leftUpperArm;
    private Transform _leftForearm;
    private Transform _rightUpperArm;
    private Transform _rightForearm;
    private Transform _leftLeg;
    private Transform _rightLeg;
    private float _phaseOffset;

    internal void Build(Material suit, Material trim, Material skin)
    {
        // An existing body marks the figure as already built, which stops Build from creating
        // duplicate parts.
        if (_body != null)
        {
            return;
        }
        // The offset shifts every sine wave in ApplyPose by up to 10 seconds' worth of phase.
        _phaseOffset = Random.Range(0f, 10f);
        _body = CreatePart("Body", PrimitiveType.Capsule, suit, new Vector3(0f, 1.22f, 0f), new Vector3(0.46f, 0.62f, 0.32f)).transform;
        _head = CreatePart("Head", PrimitiveType.Sphere, skin, new Vector3(0f, 2.22f, 0f), new Vector3(0.33f, 0.36f, 0.33f)).transform;
        CreatePart("Neck", PrimitiveType.Cube, skin, new Vector3(0f, 1.93f, 0f), new Vector3(0.18f, 0.18f, 0.16f));
        CreatePart("LeftBoot", PrimitiveType.Cube, trim, new Vector3(-0.16f, 0.12f, 0f), new Vector3(0.17f, 0.24f, 0.24f));
        CreatePart("RightBoot", PrimitiveType.Cube, trim, new Vector3(0.16f, 0.12f, 0f), new Vector3(0.17f, 0.24f, 0.24f));
        _leftLeg = CreatePart("LeftLeg", PrimitiveType.Capsule, suit, new Vector3(-0.16f, 0.55f, 0f), new Vector3(0.18f, 0.42f, 0.18f)).transform;
        _rightLeg = CreatePart("RightLeg", PrimitiveType.Capsule, suit, new Vector3(0.16f, 0.55f, 0f), new Vector3(0.18f, 0.42f, 0.18f)).transform;
        _leftUpperArm = CreatePart("LeftUpperArm", PrimitiveType.Cube, suit, new Vector3(-0.52f, 1.64f, 0f), new Vector3(0.13f, 0.56f, 0.13f)).transform;
        _leftForearm = CreatePart("LeftForearm", PrimitiveType.Cube, suit, new Vector3(-0.78f, 2.03f, 0f), new Vector3(0.12f, 0.48f, 0.12f)).transform;
        _rightUpperArm = CreatePart("RightUpperArm", PrimitiveType.Cube, suit, new Vector3(0.52f, 1.64f, 0f), new Vector3(0.13f, 0.56f, 0.13f)).transform;
        _rightForearm = CreatePart("RightForearm", PrimitiveType.Cube, suit, new Vector3(0.78f, 2.03f, 0f), new Vector3(0.12f, 0.48f, 0.12f)).transform;
        // The figure starts scared, alive and standing still.
        ApplyPose(true, false, 0f);
    }

    internal void ApplyPose(bool scared, bool dead, float speed)
    {
        // Does nothing before Build, since the part transforms are still null.
        if (_body == null)
        {
            return;
        }
        // At speed 0 the gait, body bob and leg swing all drop to zero; speeds above 1 act as 1.
        float motion = Mathf.Clamp01(speed);
        float phase = Time.time + _phaseOffset;
        // When scared, panic swings between -4 and 4 degrees and feeds into the head and arms.
        float panic = scared ? Mathf.Sin(phase * 13f) * 4f : 0f;
        float gait = Mathf.Sin(phase * 6f) * motion * 5f;
        // Dead tips the whole figure 86 degrees forward and sets it low and back; the limbs still
        // receive the gait and panic terms.
        transform.localRotation = dead ? Quaternion.Euler(86f, 0f, 0f) : Quaternion.Euler(0f, gait * 0.2f, 0f);
        transform.localPosition = dead
            ? new Vector3(0f, 0.08f, -0.25f)
            : new Vector3(0f, Mathf.Sin(phase * 4f) * motion * 0.025f, 0f);
        _head.localRotation = Quaternion.Euler(scared ? 5f + panic : 0f, scared ? panic * 0.5f : 0f, 0f);
        // The arm angles are mirrored: the left arm takes negative z and the right positive, so
        // both arms hold about 64 degrees out and sway together.
        _leftUpperArm.localRotation = Quaternion.Euler(0f, 0f, -64f - gait - panic);
        _leftForearm.localRotation = Quaternion.Euler(0f, 0f, -18f - panic * 0.6f);
        _rightUpperArm.localRotation = Quaternion.Euler(0f, 0f, 64f + gait + panic);
        _rightForearm.localRotation = Quaternion.Euler(0f, 0f, 18f + panic * 0.6f);
        // The legs swing in opposite directions, up to 5 degrees each at full speed.
        _leftLeg.localRotation = Quaternion.Euler(Mathf.Sin(phase * 7f) * motion * 5f, 0f, 0f);
        _rightLeg.localRotation = Quaternion.Euler(-Mathf.Sin(phase * 7f) * motion * 5f, 0f, 0f);
    }

    private GameObject CreatePart(string partName, PrimitiveType primitive, Material material, Vector3 localPosition, Vector3 localScale)
    {
        GameObject part = GameObject.CreatePrimitive(primitive);
        part.name = partName;
        part.transform.SetParent(transform, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        // Each part goes on the default layer whatever layer the parent is on.
        part.layer = 0;
        Collider collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            // The primitive's own collider is removed so the figure has renderers only.
            Destroy(collider);
        }
        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            // Assigning sharedMaterial avoids creating a per-renderer material copy.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.forceRenderingOff = false;
        }
        return part;
    }
}
