// Stands in for the optional BloodFX plug-in (ZENRIRIXBloodFX, GUID com.zenririx.bloodfx): the members the Bundy bridge calls.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    [BepInPlugin("com.zenririx.bloodfx", "BloodFX", "1.1.2")]
    public sealed class BloodFXPlugin : BaseUnityPlugin
    {
    }

    /// <summary>The plug-in's switches, as its config would set them.</summary>
    public static class BloodFXBootstrap
    {
        public static bool BloodFXEnabled = true;
        public static bool BundyDamageBloodEnabled = true;
        public static int CreatureBodyDecalCapValue = 24;
        public static bool Verbose;
        public static readonly List<string> TraceLines = new List<string>();

        public static void Trace(string message)
        {
            if (Verbose) TraceLines.Add(message);
        }
    }

    /// <summary>Whether the decal and body prefabs were loaded.</summary>
    public static class BloodFXAssets
    {
        public static bool IsAvailable = true;
        public static bool HasBodyPrefabs = true;
    }

    public enum BodyChannel { Player = 1, Creature = 2 }

    /// <summary>Body decals, counted per channel (an owner and its kind of body).</summary>
    public static class BloodFXDecalRegistry
    {
        private static readonly Dictionary<long, List<GameObject>> Bodies = new Dictionary<long, List<GameObject>>();

        public static long ChannelFor(int ownerKey, BodyChannel channel)
        {
            return ((long)channel << 32) | (uint)ownerKey;
        }

        public static int BodyCount(long channelKey)
        {
            return Bodies.TryGetValue(channelKey, out var list) ? list.Count : 0;
        }

        public static void ClearBodyChannel(long channelKey)
        {
            if (!Bodies.TryGetValue(channelKey, out var list)) return;
            foreach (var decal in list)
            {
                if (decal != null) Object.Destroy(decal);
            }
            Bodies.Remove(channelKey);
        }

        internal static void Add(long channelKey, GameObject decal, int cap)
        {
            if (!Bodies.TryGetValue(channelKey, out var list)) Bodies[channelKey] = list = new List<GameObject>();
            list.Add(decal);
            // Past the cap the oldest decal gives way.
            while (cap > 0 && list.Count > cap)
            {
                if (list[0] != null) Object.Destroy(list[0]);
                list.RemoveAt(0);
            }
        }
    }

    public static class BloodFXBodyDecals
    {
        public struct Profile
        {
            public float Radius, MinWidth, MaxWidth, Depth, FrontMargin, HeavyScale;

            public Profile(float radius, float minWidth, float maxWidth, float depth, float frontMargin, float heavyScale)
            {
                Radius = radius; MinWidth = minWidth; MaxWidth = maxWidth; Depth = depth; FrontMargin = frontMargin; HeavyScale = heavyScale;
            }
        }

        /// <summary>Places one decal on the body at the surface point, facing along the direction.</summary>
        public static void PlaceAt(long channelKey, Transform anchor, Vector3 surface, Vector3 direction, ref Profile profile,
            bool final = false, int cap = 0, string label = null, Transform victimRoot = null)
        {
            if (anchor == null || !BloodFXBootstrap.BloodFXEnabled || !BloodFXAssets.HasBodyPrefabs) return;
            var width = Mathf.Clamp(profile.Radius * 2f, profile.MinWidth, profile.MaxWidth) * (final ? profile.HeavyScale : 1f);
            var decal = new GameObject(label ?? "BloodFX.BodyDecal");
            decal.transform.SetParent(anchor, false);
            decal.transform.position = surface - direction.normalized * profile.FrontMargin;
            decal.transform.rotation = direction.sqrMagnitude > 0f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            decal.transform.localScale = new Vector3(width, width, profile.Depth);
            BloodFXDecalRegistry.Add(channelKey, decal, cap);
            BloodFXBootstrap.Trace("body decal " + label + " at " + BloodFXDirector.Format(surface));
        }
    }

    public static class BloodFXDecalSurfaces
    {
        public enum DecalReception { Blocked, OpaqueDecalBand, Transparent }

        /// <summary>Opaque materials take decals in the opaque band; transparent ones (queue 3000 and up) can't.</summary>
        public static DecalReception MakeInstanceMaterialReceiveDecals(Material material, StringBuilder verbose)
        {
            if (material == null) return DecalReception.Blocked;
            var reception = material.renderQueue >= 3000 ? DecalReception.Transparent : DecalReception.OpaqueDecalBand;
            verbose?.Append(material.name).Append(": ").Append(reception).Append('\n');
            return reception;
        }
    }

    public delegate bool BloodFXWoundPose(out Vector3 origin, out Vector3 direction);

    public struct BloodFXFinisherTargets
    {
        public PlayerControllerB Victim;
        public Transform BodyAnchor;
        public int BodyIndex;

        public BloodFXFinisherTargets(PlayerControllerB victim, Transform bodyAnchor, int bodyIndex)
        {
            Victim = victim; BodyAnchor = bodyAnchor; BodyIndex = bodyIndex;
        }
    }

    public static class BloodFXDirector
    {
        private static readonly Dictionary<int, BloodFXFinisherTargets> ActiveGore = new Dictionary<int, BloodFXFinisherTargets>();

        public static bool FinisherGoreReady => BloodFXBootstrap.BloodFXEnabled && BloodFXAssets.IsAvailable;

        public static int ActiveGoreCount => ActiveGore.Count;

        public static string Format(Vector3 value)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", value.x, value.y, value.z);
        }

        /// <summary>A probe decal standing off the anchor along the outward direction; null when BloodFX is off.</summary>
        public static GameObject PlaceGateProbeDecal(int ownerKey, Transform anchor, Vector3 outward, float size, float standoff, float depth, string label)
        {
            if (anchor == null || !FinisherGoreReady) return null;
            var decal = new GameObject(label ?? "BloodFX.GateProbe");
            decal.transform.position = anchor.position + outward.normalized * standoff;
            decal.transform.localScale = new Vector3(size, size, depth);
            return decal;
        }

        /// <summary>Starts the finisher's gore under the key, if the wound pose resolves.</summary>
        public static bool BeginFinisherGore(int key, Transform sourceRoot, BloodFXWoundPose pose, ref BloodFXFinisherTargets targets, float scale, string label)
        {
            if (!FinisherGoreReady || sourceRoot == null || pose == null || !pose(out _, out var direction) || direction.sqrMagnitude <= 0f)
            {
                return false;
            }
            ActiveGore[key] = targets;
            BloodFXBootstrap.Trace("finisher gore " + label + " began");
            return true;
        }

        public static void EndFinisherGore(int key, string reason)
        {
            if (ActiveGore.Remove(key)) BloodFXBootstrap.Trace("finisher gore " + key + " ended: " + reason);
        }
    }

    /// <summary>Gib deaths: each source is authorized for a set of kinds (bit 1 &lt;&lt; kind).</summary>
    public static class BloodFXGibApi
    {
        public static readonly Dictionary<string, int> SourceKindMasks = new Dictionary<string, int>();
        public static readonly List<KeyValuePair<PlayerControllerB, int>> Requests = new List<KeyValuePair<PlayerControllerB, int>>();

        public static int AuthorizedKindMask(string source)
        {
            if (!BloodFXBootstrap.BloodFXEnabled || source == null) return 0;
            return SourceKindMasks.TryGetValue(source, out var mask) ? mask : 0;
        }

        public static bool RequestGib(PlayerControllerB victim, string source, int kind)
        {
            if (victim == null || kind <= 0 || (AuthorizedKindMask(source) & (1 << kind)) == 0) return false;
            Requests.Add(new KeyValuePair<PlayerControllerB, int>(victim, kind));
            return true;
        }
    }
}
