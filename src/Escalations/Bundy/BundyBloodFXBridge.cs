/*
 * Lets the Bundy code use the optional BloodFX plugin while still running when it is absent. When
 * the plugin is missing, each member returns a neutral default: false, 0, Blocked, or Unity's own
 * vector string. Finisher gib requests take one of two paths. Which one is decided by a one-time
 * reflection probe of the loaded BloodFX assembly, which looks for a kind-mask API. CompilesAhead
 * answers per method using the same plugin check and probe result.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using BloodFXBootstrap = TelviVia.Experience.BloodFX.BloodFXBootstrap;
using BloodFXAssets = TelviVia.Experience.BloodFX.BloodFXAssets;
using BloodFXDecalRegistry = TelviVia.Experience.BloodFX.BloodFXDecalRegistry;
using BloodFXBodyDecals = TelviVia.Experience.BloodFX.BloodFXBodyDecals;
using BloodFXDecalSurfaces = TelviVia.Experience.BloodFX.BloodFXDecalSurfaces;
using BloodFXDirector = TelviVia.Experience.BloodFX.BloodFXDirector;
using BloodFXFinisherTargets = TelviVia.Experience.BloodFX.BloodFXFinisherTargets;
using BloodFXGibApi = TelviVia.Experience.BloodFX.BloodFXGibApi;
using BloodFXWoundPose = TelviVia.Experience.BloodFX.BloodFXWoundPose;

namespace TelviVia.Escalations.Bundy
{
    // BloodFX is an optional plugin: every call checks Available first and reaches the
    // BloodFX types only through a non-inlined Impl method.
    internal static class BundyBloodFXBridge
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos both for Available and for finding the plugin
        /// instance in FindAuthorizedKindMask.
        /// </summary>
        private const string BloodFXPluginGuid = "com.zenririx.bloodfx";

        /// <summary>
        /// Null until Available is first read; after that the plugin table is not consulted again,
        /// and nothing in this class resets the cached answer.
        /// </summary>
        private static bool? _available;
        internal static bool Available
        {
            get
            {
                if (!_available.HasValue)
                {
                    _available = Chainloader.PluginInfos.ContainsKey(BloodFXPluginGuid);
                }
                return _available.Value;
            }
        }

        internal const float DuplicateSuppressionSeconds = 0.12f;

        /// <summary>
        /// Source key sent with every gib request and to AuthorizedKindMask, and quoted in the
        /// failure message.
        /// </summary>
        private const string FinisherGibSourceKey = "Bundy.Chainsaw";

        [MethodImpl(MethodImplOptions.NoInlining)] private static bool DamageBloodEnabledImpl() { return BloodFXBootstrap.BloodFXEnabled && BloodFXBootstrap.BundyDamageBloodEnabled; }
        /// <summary>
        /// Without the plugin this is false and no BloodFX type is touched; with it, both the
        /// global and the Bundy damage-blood switches must be on.
        /// </summary>
        internal static bool DamageBloodEnabled { get { return Available && DamageBloodEnabledImpl(); } }

        [MethodImpl(MethodImplOptions.NoInlining)] private static bool BodyDecalsReadyImpl() { return BloodFXBootstrap.BloodFXEnabled && BloodFXAssets.IsAvailable && BloodFXAssets.HasBodyPrefabs; }
        /// <summary>
        /// Unlike BodyPrefabsAvailable below, this also requires BloodFX to be enabled.
        /// </summary>
        internal static bool BodyDecalsReady { get { return Available && BodyDecalsReadyImpl(); } }
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool BodyPrefabsAvailableImpl() { return BloodFXAssets.IsAvailable && BloodFXAssets.HasBodyPrefabs; }
        internal static bool BodyPrefabsAvailable { get { return Available && BodyPrefabsAvailableImpl(); } }
        [MethodImpl(MethodImplOptions.NoInlining)] private static int CreatureBodyDecalCapImpl() { return BloodFXBootstrap.CreatureBodyDecalCapValue; }
        /// <summary>
        /// 0 when the plugin is absent.
        /// </summary>
        internal static int CreatureBodyDecalCap { get { return Available ? CreatureBodyDecalCapImpl() : 0; } }

        [MethodImpl(MethodImplOptions.NoInlining)] private static bool FinisherGoreReadyImpl() { return BloodFXDirector.FinisherGoreReady; }
        internal static bool FinisherGoreReady { get { return Available && FinisherGoreReadyImpl(); } }

        [MethodImpl(MethodImplOptions.NoInlining)] private static bool VerboseImpl() { return BloodFXBootstrap.Verbose; }
        internal static bool Verbose { get { return Available && VerboseImpl(); } }
        [MethodImpl(MethodImplOptions.NoInlining)] private static void TraceImpl(string message) { BloodFXBootstrap.Trace(message); }
        internal static void Trace(string message) { if (Available) TraceImpl(message); }

        [MethodImpl(MethodImplOptions.NoInlining)] private static string FormatImpl(Vector3 value) { return BloodFXDirector.Format(value); }
        /// <summary>
        /// Without the plugin, falls back to Unity formatting with up to three decimals.
        /// </summary>
        internal static string Format(Vector3 value) { return Available ? FormatImpl(value) : value.ToString("0.###"); }

        [MethodImpl(MethodImplOptions.NoInlining)] private static long CreatureChannelForImpl(int ownerKey) { return BloodFXDecalRegistry.ChannelFor(ownerKey, TelviVia.Experience.BloodFX.BodyChannel.Creature); }
        /// <summary>
        /// 0 stands in as the channel when the plugin is absent; BodyCount and ClearBodyChannel
        /// then return 0 or do nothing, because they check Available themselves.
        /// </summary>
        internal static long CreatureChannelFor(int ownerKey) { return Available ? CreatureChannelForImpl(ownerKey) : 0L; }

        [MethodImpl(MethodImplOptions.NoInlining)] private static int BodyCountImpl(long channelKey) { return BloodFXDecalRegistry.BodyCount(channelKey); }
        internal static int BodyCount(long channelKey) { return Available ? BodyCountImpl(channelKey) : 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] private static void ClearBodyChannelImpl(long channelKey) { BloodFXDecalRegistry.ClearBodyChannel(channelKey); }
        internal static void ClearBodyChannel(long channelKey) { if (Available) ClearBodyChannelImpl(channelKey); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PlaceBodyDecalAtImpl(
            long channelKey, Transform anchor, Vector3 surface, Vector3 direction,
            in BundyBloodProfile profile, bool final, int cap, string label)
        {
            // Copies the six profile fields in matching order into BloodFX's own Profile type,
            // which is passed by ref with no victim root.
            var v = new BloodFXBodyDecals.Profile(
                profile.Radius,
                profile.MinWidth,
                profile.MaxWidth,
                profile.Depth,
                profile.FrontMargin,
                profile.HeavyScale);
            BloodFXBodyDecals.PlaceAt(
                channelKey, anchor, surface, direction, ref v, final: final, cap: cap,
                label: label, victimRoot: null);
        }
        internal static void PlaceBodyDecalAt(
            long channelKey, Transform anchor, Vector3 surface, Vector3 direction,
            in BundyBloodProfile profile, bool final, int cap, string label)
        {
            if (Available)
            {
                PlaceBodyDecalAtImpl(channelKey, anchor, surface, direction, in profile, final, cap, label);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PlaceGateProbeDecalImpl(
            int ownerKey, Transform anchor, Vector3 outward,
            float size, float standoff, float depth, string label)
        {
            // Reports only success: a null result from BloodFX becomes false.
            return BloodFXDirector.PlaceGateProbeDecal(ownerKey, anchor, outward, size, standoff, depth, label) != null;
        }
        internal static bool PlaceGateProbeDecal(
            int ownerKey, Transform anchor, Vector3 outward,
            float size, float standoff, float depth, string label)
        {
            return Available && PlaceGateProbeDecalImpl(ownerKey, anchor, outward, size, standoff, depth, label);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BundyDecalReception MakeInstanceMaterialReceiveDecalsImpl(Material material, StringBuilder verbose)
        {
            // Any reception other than the two mapped values becomes Blocked, the same answer
            // given when the plugin is absent.
            switch (BloodFXDecalSurfaces.MakeInstanceMaterialReceiveDecals(material, verbose))
            {
                case BloodFXDecalSurfaces.DecalReception.OpaqueDecalBand:
                    return BundyDecalReception.OpaqueDecalBand;
                case BloodFXDecalSurfaces.DecalReception.Transparent:
                    return BundyDecalReception.Transparent;
                default:
                    return BundyDecalReception.Blocked;
            }
        }
        internal static BundyDecalReception MakeInstanceMaterialReceiveDecals(Material material, StringBuilder verbose)
        {
            return Available ? MakeInstanceMaterialReceiveDecalsImpl(material, verbose) : BundyDecalReception.Blocked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool BeginFinisherGoreImpl(int key, Transform sourceRoot, BundyWoundPose pose, PlayerControllerB victim, Transform bodyAnchor, int bodyIndex, float scale, string label)
        {
            // Wraps the victim, anchor and body index into BloodFX's target type, and adapts the
            // Bundy pose delegate through its Invoke method into a BloodFXWoundPose.
            var targets = new BloodFXFinisherTargets(victim, bodyAnchor, bodyIndex);
            return BloodFXDirector.BeginFinisherGore(key, sourceRoot, new BloodFXWoundPose(pose.Invoke), ref targets, scale, label);
        }
        internal static bool BeginFinisherGore(int key, Transform sourceRoot, BundyWoundPose pose, PlayerControllerB victim, Transform bodyAnchor, int bodyIndex, float scale, string label)
        {
            return Available && BeginFinisherGoreImpl(key, sourceRoot, pose, victim, bodyAnchor, bodyIndex, scale, label);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] private static void EndFinisherGoreImpl(int key, string reason) { BloodFXDirector.EndFinisherGore(key, reason); }
        internal static void EndFinisherGore(int key, string reason) { if (Available) EndFinisherGoreImpl(key, reason); }

        /// <summary>
        /// Null until first probed; afterwards it holds whether the loaded BloodFX exposes
        /// AuthorizedKindMask.
        /// </summary>
        private static bool? _hasAuthorizedKindMask;

        internal static bool RequestFinisherGib(PlayerControllerB victim, int bodyIndex, out int kind, out string failure)
        {
            kind = 0;
            failure = null;
            // Both outs are set before any return, so a failure always yields kind 0 and a
            // message.
            if (!Available) { failure = "BloodFX absent"; return false; }
            try
            {
                // The path follows the cached probe result. Any exception thrown by BloodFX is
                // turned into a "Type: message" failure instead of propagating.
                return HasAuthorizedKindMask()
                    ? RequestFinisherGibImpl(victim, bodyIndex, out kind, out failure)
                    : RequestLegacyFinisherGibImpl(victim, out kind, out failure);
            }
            catch (System.Exception exception)
            {
                kind = 0;
                failure = exception.GetType().Name + ": " + exception.Message;
                return false;
            }
        }

        private static bool HasAuthorizedKindMask()
        {
            if (!_hasAuthorizedKindMask.HasValue)
            {
                _hasAuthorizedKindMask = FindAuthorizedKindMask();
            }
            return _hasAuthorizedKindMask.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool FindAuthorizedKindMask()
        {
            try
            {
                // With no plugin entry or no instance there is no assembly to inspect, so the mask
                // API counts as absent.
                if (!Chainloader.PluginInfos.TryGetValue(BloodFXPluginGuid, out BepInEx.PluginInfo info)
                    || info.Instance == null)
                {
                    return false;
                }
                // Looks the API type up by name without throwing, then requires a public static
                // AuthorizedKindMask(string) that returns int; a missing type or a different
                // signature selects the legacy path.
                System.Type api = info.Instance.GetType().Assembly.GetType(GibApiTypeName, false);
                MethodInfo target = api?.GetMethod(
                    "AuthorizedKindMask",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new System.Type[] { typeof(string) },
                    null);
                return target != null && target.ReturnType == typeof(int);
            }
            catch (System.Exception)
            {
                // Reflection errors also count as no mask API.
                return false;
            }
        }

        /// <summary>
        /// Must equal the full name of the gib API type in the plugin assembly, or the probe always
        /// chooses the legacy path.
        /// </summary>
        private const string GibApiTypeName = "TelviVia.Experience.BloodFX.BloodFXGibApi";

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RequestFinisherGibImpl(
            PlayerControllerB victim, int bodyIndex, out int kind, out string failure)
        {
            // Asks which kinds the plugin allows for this source; BundyFinisherGibKind.Select
            // picks one for the body index, with 0 meaning none fits.
            int mask = BloodFXGibApi.AuthorizedKindMask(FinisherGibSourceKey);
            int selected = BundyFinisherGibKind.Select(bodyIndex, mask);
            if (selected == 0)
            {
                // With no authorized kind, the preferred kind is still requested, but its result
                // is ignored and the call reports failure.
                BloodFXGibApi.RequestGib(victim, FinisherGibSourceKey, BundyFinisherGibKind.Preferred(bodyIndex));
                kind = 0;
                failure = "no kind authorized for " + FinisherGibSourceKey +
                    " (the host's source is Off, or gib deaths are unavailable)";
                return false;
            }
            if (BloodFXGibApi.RequestGib(victim, FinisherGibSourceKey, selected))
            {
                kind = selected;
                failure = null;
                return true;
            }
            kind = 0;
            // An authorized kind can still be refused at request time; the kind stays 0.
            failure = "BloodFX refused authorized kind " + selected;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RequestLegacyFinisherGibImpl(
            PlayerControllerB victim, out int kind, out string failure)
        {
            // Without the mask API, kind 1 is requested directly and reported as the chosen kind
            // on success.
            if (BloodFXGibApi.RequestGib(victim, FinisherGibSourceKey, 1))
            {
                kind = 1;
                failure = null;
                return true;
            }
            kind = 0;
            failure = "BloodVFX before 1.1.2 refused the Creature Mod Full request";
            return false;
        }

        internal static void PrepareFinisherGib()
        {
            if (!Available) return;
            // Runs and caches the reflection probe ahead of the first gib request; the return
            // value is not needed here.
            HasAuthorizedKindMask();
        }

        internal static bool CompilesAhead(MethodBase method)
        {
            // Methods of other types are judged only by whether the plugin is present.
            if (method.DeclaringType != typeof(BundyBloodFXBridge)) return Available;
            string name = method.Name;
            // Members of this class without the Impl suffix are allowed unconditionally.
            if (!name.EndsWith("Impl", System.StringComparison.Ordinal)) return true;
            if (!Available) return false;
            // Of the two gib Impls, only the one the probe selected is true. For example, with the
            // mask API present, RequestFinisherGibImpl is true and RequestLegacyFinisherGibImpl is
            // false. Every other Impl is true whenever the plugin is present.
            if (name == "RequestFinisherGibImpl") return HasAuthorizedKindMask();
            return name != "RequestLegacyFinisherGibImpl" || !HasAuthorizedKindMask();
        }
    }
}
