/*
 * Plays a brief arc-and-light flash on a struck target, drawn from a lazily built pool of eight
 * clones of a bundled prefab. Play picks or steals a slot, bends each authored arc line over the
 * victim's body, and records the contact relative to the victim. The driver's LateUpdate calls
 * Tick, which re-anchors following slots and fades the arcs and the light; Stop then frees the
 * slot. Host, slots, active count and authored nodes are static state shared by every call, and
 * the pool is rebuilt whenever its host object has been destroyed.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Contracts._Shared;
using Object = UnityEngine.Object;
namespace TelviVia.Escalations.BlacksiteRetrieval;
/// <summary>A brief arc wrapped around the struck target from the contact point.</summary>
internal sealed class BlacksiteBatonVictimFlashDriver : MonoBehaviour
{
    /// <summary>
    /// Ticking in LateUpdate means placement reads victim transforms after this frame's Update
    /// movement.
    /// </summary>
    private void LateUpdate() => BlacksiteBatonVictimFlash.Tick();
}

internal static class BlacksiteBatonVictimFlash
{
    internal const string HostName = "BlacksiteBatonVictimFlash";
    internal const int SlotCount = 8;
    internal const float ArcSeconds = 0.08f;
    internal const float ArcHoldSeconds = 0.02f;
    internal const float LightSeconds = 0.065f;
    internal const float LightHoldSeconds = 0.01f;
    internal const float OffSeconds = 0.1f;
    internal const float WrapRadians = 2.8f;
    internal const float ShellLift = 0.04f;
    internal const int Subdivide = 3;
    private const string PrefabPath = "assets/zenririx/contracts/blacksiteretrieval/generated/" +
        "s9/blacksitebatonvictimimpact.prefab";
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
    /// <summary>
    /// One pooled flash. While Following is set, Shell holds each line's node positions in
    /// victim-local space; otherwise it holds them in world space. LocalPoint and LocalFrame are
    /// the contact point and orientation relative to the victim.
    /// </summary>
    private sealed class Slot
    {
        internal GameObject Root;
        internal LineRenderer[] Core;
        internal Vector3[][] Shell;
        internal Light Light;
        internal HDAdditionalLightData HdrpLight;
        internal Color Emission;
        internal Transform Victim;
        internal ulong NetworkId;
        internal bool Active, Following, ArcsLit;
        internal Vector3 LocalPoint, WorldPoint;
        internal Quaternion LocalFrame, WorldFrame;
        internal float Started;
    }

    private static GameObject _host;
    private static Slot[] _slots;
    /// <summary>
    /// Counts slots whose Active flag is set, so Tick can return at once when nothing is playing.
    /// Only Play and Stop change it.
    /// </summary>
    private static int _active;
    /// <summary>
    /// Node positions of each template line, read once from the prefab. Wrap reshapes them for
    /// every hit.
    /// </summary>
    private static Vector3[][] _authored;

    internal static void Play(Transform victimRoot, Vector3 worldPoint,
        Vector3 worldNormal, ulong networkId = 0UL)
    {
        if (!EnsurePool())
        {
            return;
        }
        worldNormal.Normalize();
        // LookRotation needs an up hint that is not parallel to the forward axis. A near-vertical
        // normal (absolute dot above 0.95) therefore uses world forward instead of world up.
        Quaternion baseFrame = Quaternion.LookRotation(
            worldNormal,
            Mathf.Abs(Vector3.Dot(worldNormal, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
        Slot slot = SlotFor(victimRoot, networkId);
        // A slot reused for the same victim, or stolen as the oldest, is already Active. The
        // counter grows only when a free slot is taken.
        if (!slot.Active)
        {
            _active++;
        }
        slot.Active = true;
        slot.Victim = victimRoot;
        slot.NetworkId = networkId;
        slot.Following = victimRoot != null;
        slot.WorldPoint = worldPoint;
        slot.WorldFrame = baseFrame;
        if (slot.Following)
        {
            slot.LocalPoint = victimRoot.InverseTransformPoint(worldPoint);
            slot.LocalFrame = Quaternion.Inverse(victimRoot.rotation) * baseFrame;
        }
        slot.Started = Time.time;
        // Arcs stay dark when the victim is the local player's own transform. Apply still runs the
        // light fade for that slot.
        slot.ArcsLit = !IsLocalPlayer(victimRoot);
        // An enemy's body is resolved from its EnemyAI and a player's from its PlayerControllerB.
        // With no victim, Wrap gets null and lays the arcs flat in front of the contact.
        Wrap(slot, victimRoot != null
                ? BlacksiteHitResolver.ResolveBody(
                    victimRoot.TryGetComponent(out EnemyAI enemy)
                        ? (Component)enemy
                        : victimRoot.GetComponent<PlayerControllerB>())
                : null,
            worldPoint, baseFrame);
        slot.Root.SetActive(true);
        Place(slot);
        Apply(slot, 0f);
    }

    internal static void Tick()
    {
        if (_active == 0 || _slots == null)
        {
            return;
        }
        float now = Time.time;
        for (int i = 0; i < _slots.Length; i++)
        {
            Slot slot = _slots[i];
            if (!slot.Active)
            {
                continue;
            }
            float age = now - slot.Started;
            // Both fades end by 0.08 s, which is before OffSeconds. In practice the second clause
            // stops a slot at the first tick where age is 0.08 s or more.
            if (age >= OffSeconds || (age >= ArcSeconds && age >= LightSeconds))
            {
                Stop(slot);
                continue;
            }
            // A destroyed victim compares equal to null. The slot then stops following, and its
            // lines keep their last world positions until Stop.
            if (slot.Following && slot.Victim == null)
            {
                slot.Following = false;
            }
            Place(slot);
            Apply(slot, age);
        }
    }

    private static void Place(Slot slot)
    {
        if (slot.Following)
        {
            slot.WorldPoint = slot.Victim.TransformPoint(slot.LocalPoint);
            slot.WorldFrame = slot.Victim.rotation * slot.LocalFrame;
            // Re-anchor the wrapped points to the moving victim.
            for (int line = 0; line < slot.Core.Length; line++)
            {
                for (int node = 0; node < slot.Shell[line].Length; node++)
                {
                    slot.Core[line].SetPosition(
                        node, slot.Victim.TransformPoint(slot.Shell[line][node]));
                }
            }
        }
        slot.Root.transform.SetPositionAndRotation(slot.WorldPoint, slot.WorldFrame);
    }

    /// <summary>
    /// Maps each authored line onto an ellipsoid fitted to the body's bounds, with the contact
    /// direction as its pole. A node's planar distance from the line origin, relative to the tip's
    /// distance, sets how far it travels from the pole, so the tip lands WrapRadians (2.8 rad)
    /// round the surface. The node's authored angle plus a per-line spin sets its bearing, so N
    /// lines fan out 2π/N apart.
    /// </summary>
    private static void Wrap(Slot slot, Collider body, Vector3 contact, Quaternion frame)
    {
        Bounds bounds = body != null ? body.bounds : default(Bounds);
        // A 5 cm floor on each semi-axis keeps the reciprocal scaling finite when the bounds are
        // flat or absent.
        Vector3 semi = Vector3.Max(bounds.extents, Vector3.one * 0.05f);
        Vector3 pole = Vector3.Scale(
            contact - bounds.center,
            new Vector3(1f / semi.x, 1f / semi.y, 1f / semi.z)).normalized;
        Vector3 tangent = Vector3.Cross(
            pole,
            Mathf.Abs(pole.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
        Vector3 bitangent = Vector3.Cross(pole, tangent);
        for (int line = 0; line < slot.Core.Length; line++)
        {
            Vector3[] nodes = _authored[line];
            Vector3 tip = nodes[nodes.Length - 1];
            float spin = line * 2f * Mathf.PI / slot.Core.Length -
                Mathf.Atan2(tip.y, tip.x);
            float scale = Mathf.Max(0.001f, new Vector2(tip.x, tip.y).magnitude);
            for (int n = 0; n < slot.Shell[line].Length; n++)
            {
                // Each authored segment is split into Subdivide steps. With 5 authored nodes the
                // shell has 13; node 12 gives seg min(4,3) = 3 and t = 1, so it lands on the last
                // authored node.
                int seg = Mathf.Min(n / Subdivide, nodes.Length - 2);
                Vector3 local = Vector3.Lerp(
                    nodes[seg], nodes[seg + 1], (n - seg * Subdivide) / (float)Subdivide);
                Vector3 deck = contact + frame * local;
                float round = new Vector2(local.x, local.y).magnitude / scale * WrapRadians;
                float bearing = Mathf.Atan2(local.y, local.x) + spin;
                Vector3 ideal = bounds.center + Vector3.Scale(
                    pole * Mathf.Cos(round) +
                        (tangent * Mathf.Cos(bearing) + bitangent * Mathf.Sin(bearing)) *
                            Mathf.Sin(round),
                    semi);
                // The flat placement in front of the contact is used when there is no body or when
                // Surface finds no hit.
                Vector3 world = deck;
                if (body != null && Surface(body, ideal,
                     out Vector3 point, out Vector3 normal))
                {
                    world = point + normal * ShellLift;
                }
                slot.Core[line].SetPosition(n, world);
                // Stored victim-local while following, so Place can re-project the node every
                // frame.
                slot.Shell[line][n] = slot.Following
                    ? slot.Victim.InverseTransformPoint(world)
                    : world;
            }
        }
    }

    /// <summary>
    /// Projects a point on the ideal shell onto the real collider. A CharacterController uses its
    /// capsule worked out from centre, radius and height; any other collider is raycast from
    /// outside toward its centre.
    /// </summary>
    internal static bool Surface(Collider body, Vector3 toward,
        out Vector3 point, out Vector3 normal)
    {
        if (body is CharacterController pawn)
        {
            // Project onto the scaled capsule of the character controller.
            Vector3 scale = pawn.transform.lossyScale;
            Vector3 point0 = pawn.transform.TransformPoint(pawn.center);
            float radial = pawn.radius * Mathf.Max(
                Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Length of the capsule's straight middle: half the scaled height minus the radius,
            // floored at zero.
            float halfSegment = Mathf.Max(
                0f, pawn.height * Mathf.Abs(scale.y) * 0.5f - radial);
            point0.y += Mathf.Clamp(
                toward.y - point0.y, -halfSegment, halfSegment);
            // A toward point that lies on the clamped axis point gives a zero normal, and the
            // method returns false.
            normal = (toward - point0).normalized;
            point = point0 + normal * radial;
            return normal != Vector3.zero;
        }
        // The ray starts twice the bounds' extent length away along the toward direction and
        // points back, with a length equal to that distance, so it reaches the centre.
        // Collider.Raycast tests only this collider, so other geometry cannot intercept it.
        Vector3 probe = (toward - body.bounds.center).normalized *
            body.bounds.extents.magnitude * 2f;
        bool hit = body.Raycast(new Ray(body.bounds.center + probe, -probe),
            out RaycastHit surface, probe.magnitude);
        point = surface.point;
        normal = surface.normal;
        return hit;
    }

    private static void Apply(Slot slot, float t)
    {
        // Arc strength is 1 for the first 0.02 s, then falls linearly to 0 at 0.08 s. At t = 0.05
        // it is 1 - 0.03/0.06 = 0.5.
        float arcs = !slot.ArcsLit || t >= ArcSeconds ? 0f
            : t < ArcHoldSeconds ? 1f
            : 1f - (t - ArcHoldSeconds) / (ArcSeconds - ArcHoldSeconds);
        bool on = arcs > 0f;
        if (on)
        {
            // The shared static block is cleared, so each renderer receives only the scaled
            // emissive colour.
            Block.Clear();
            Block.SetColor(EmissiveColorId, slot.Emission * arcs);
            for (int line = 0; line < slot.Core.Length; line++)
            {
                slot.Core[line].SetPropertyBlock(Block);
            }
        }
        for (int line = 0; line < slot.Core.Length; line++)
        {
            slot.Core[line].enabled = on;
        }
        if (slot.Light == null)
        {
            return;
        }
        // The light holds full strength for 0.01 s, then eases to 0 by 0.065 s along a smoothstep
        // curve.
        float lux = t >= LightSeconds ? 0f
            : t < LightHoldSeconds ? 1f
            : 1f - Mathf.SmoothStep(0f, 1f, (t - LightHoldSeconds) / (LightSeconds - LightHoldSeconds));
        slot.Light.enabled = lux > 0f;
        slot.HdrpLight.lightDimmer = lux;
    }

    private static void Stop(Slot slot)
    {
        for (int line = 0; line < slot.Core.Length; line++)
        {
            slot.Core[line].enabled = false;
        }
        if (slot.Light != null)
        {
            slot.Light.enabled = false;
        }
        slot.Root.SetActive(false);
        slot.Victim = null;
        slot.NetworkId = 0UL;
        slot.Following = false;
        // Checking Active first keeps _active from going negative if Stop runs twice on the same
        // slot.
        if (slot.Active)
        {
            slot.Active = false;
            _active--;
        }
    }

    private static Slot SlotFor(Transform victimRoot, ulong networkId)
    {
        // Reuse the victim's active slot, else a free one, else the oldest.
        Slot free = null;
        Slot oldest = null;
        for (int i = 0; i < _slots.Length; i++)
        {
            Slot slot = _slots[i];
            // A nonzero network id is the match key. The transform is compared only when the id is
            // zero.
            if (slot.Active &&
                (networkId != 0UL ? slot.NetworkId == networkId :
                 victimRoot != null && slot.Victim == victimRoot))
            {
                return slot;
            }
            if (!slot.Active)
            {
                free ??= slot;
            }
            else if (oldest == null || slot.Started < oldest.Started)
            {
                oldest = slot;
            }
        }
        // A stolen oldest slot is restarted for the new hit, so a ninth concurrent flash replaces
        // the one that started earliest.
        return free ?? oldest;
    }

    private static bool IsLocalPlayer(Transform victimRoot)
    {
        return victimRoot != null && GameNetworkManager.Instance != null &&
            GameNetworkManager.Instance.localPlayerController != null &&
            GameNetworkManager.Instance.localPlayerController.transform ==
                victimRoot;
    }

    /// <summary>
    /// A destroyed host compares null, so the slots and the count are dropped and the pool is
    /// rebuilt. If the bundle or prefab is missing, Play returns without effect and the next Play
    /// tries again.
    /// </summary>
    private static bool EnsurePool()
    {
        if (_host != null)
        {
            return true;
        }
        _slots = null;
        _active = 0;
        return BuildPool();
    }

    private static bool BuildPool()
    {
        AssetBundle bundle = ContractAssetLoader.Bundle;
        GameObject template = bundle != null
            ? bundle.LoadAsset<GameObject>(PrefabPath)
            : null;
        if (template == null)
        {
            return false;
        }
        LineRenderer[] authored = template.GetComponentsInChildren<LineRenderer>(true);
        _authored = new Vector3[authored.Length][];
        for (int line = 0; line < authored.Length; line++)
        {
            _authored[line] = new Vector3[authored[line].positionCount];
            authored[line].GetPositions(_authored[line]);
        }
        _host = new GameObject(HostName);
        Object.DontDestroyOnLoad(_host);
        _host.AddComponent<BlacksiteBatonVictimFlashDriver>();
        // The host stays inactive while slots are cloned under it, and is activated once the pool
        // is complete.
        _host.SetActive(false);
        _slots = new Slot[SlotCount];
        for (int i = 0; i < SlotCount; i++)
        {
            Slot slot = new Slot();
            slot.Root = Object.Instantiate(template, _host.transform, false);
            slot.Root.name = "Flash" + i;
            slot.Root.SetActive(false);
            slot.Core = slot.Root.GetComponentsInChildren<LineRenderer>(true);
            slot.Shell = new Vector3[slot.Core.Length][];
            for (int line = 0; line < slot.Core.Length; line++)
            {
                // Clones share the template's hierarchy, so line index N here matches
                // _authored[N]. Each line gets (authored nodes - 1) * Subdivide + 1 positions.
                slot.Shell[line] = new Vector3[(_authored[line].Length - 1) * Subdivide + 1];
                slot.Core[line].positionCount = slot.Shell[line].Length;
                // World-space positions let Wrap and Place write world coordinates straight into
                // the renderer.
                slot.Core[line].useWorldSpace = true;
            }
            slot.Light = slot.Root.GetComponentInChildren<Light>(true);
            slot.HdrpLight = slot.Root.GetComponentInChildren<HDAdditionalLightData>(true);
            // Base emissive colour, taken from the first line's material. Apply scales it by arc
            // strength.
            slot.Emission = slot.Core[0].sharedMaterial.GetColor(EmissiveColorId);
            _slots[i] = slot;
        }
        _host.SetActive(true);
        return true;
    }
}
