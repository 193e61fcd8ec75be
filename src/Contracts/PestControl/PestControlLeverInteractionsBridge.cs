/*
 * Connects a lever throw to an external body-animation API that is reached only through
 * reflection, so the game keeps working when that API is absent. TryInitialize resolves the API
 * types and method handles once; TryRegisterLeverPack then builds a pack with a push and a pull
 * interaction, whose manifest JSON merges an optional on-disk manifest with compiled defaults,
 * registers it and probes each direction once. Callers start a throw with TryStartLeverThrow and
 * get back an opaque handle, which TryEndLeverThrow and IsActive take later. All state lives in
 * static fields. A not-initialized API is retried every five seconds, while failures that show the
 * pack can't work latch it off so callers use the legacy path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using BepInEx;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.PestControl
{
    /// <summary>
    /// All fields are static and shared across the process. _disabledByPackFailure is cleared only
    /// on a successful registration, which it already blocks, so once latched it stays latched for
    /// the session.
    /// </summary>
    internal static class PestControlLeverInteractionsBridge
    {
        /// <summary>
        /// The API methods are matched as public static only; an instance or non-public method of
        /// the same name resolves to null.
        /// </summary>
        private static readonly BindingFlags ApiFlags = BindingFlags.Public | BindingFlags.Static;
        internal const string FirstPersonArmsLayer = "PestLeverFirstPersonArms";
        internal const string PushState = "Push";
        internal const string PullState = "Pull";
        internal const string NeutralState = "Neutral";
        /// <summary>
        /// The same pack id is sent at registration, at preload and on every start request, so all
        /// three must agree for the API to find the pack.
        /// </summary>
        private const string PackId = "zenririx.pestcontrol";

        /// <summary>
        /// The push and pull ids are the ones actually registered and requested; pushingDown picks
        /// between them everywhere.
        /// </summary>
        private const string PushInteractionId = "zenririx.pestcontrol.lever.push";
        private const string PullInteractionId = "zenririx.pestcontrol.lever.pull";
        /// <summary>
        /// If this file can't be resolved to an existing path, registration latches the pack off
        /// instead of retrying.
        /// </summary>
        private const string BundleFileName = "zenririx-pestlever.animationbundle";
        private const string ManifestFileName = "zenririx-pestlever.manifest.json";

        // The contract values below are also authored in the pack manifests; code
        // defaults only apply when a JSON field is absent.
        private const string AuthoredInteractionId = "zenririx.pestcontrol.lever";
        private const string BundleInternalName = "y4ngzpestleveranimations";
        private const string ControllerAssetName = "ZENRIRIX_PestLever_PlayerMetarig";
        private const string EnterTrigger = "ZENRIRIX_PestLever_Enter";
        private const string ExitTrigger = "ZENRIRIX_PestLever_Exit";
        private const string PushingBool = "ZENRIRIX_PestLever_Pushing";
        private const string FullBodyLayer = "PestLeverFullBody";
        /// <summary>
        /// Fallback for exit time when the manifest lacks a positive value; it is also what
        /// ExitSeconds reports before any manifest is read.
        /// </summary>
        private const float DefaultExitSeconds = 0.1f;

        private static bool _typesResolved;
        private static bool _resolutionFailureLogged;
        private static bool _packRegistered;
        private static bool _packFailureLogged;
        private static bool _disabledByPackFailure;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup. It starts at zero, so the first registration
        /// attempt always runs.
        /// </summary>
        private static float _nextRegistrationRetryAt;
        private static float _exitSeconds = DefaultExitSeconds;
        /// <summary>
        /// Keeps the "not initialized" deferral message to a single log line even though the
        /// retries continue.
        /// </summary>
        private static bool _transientFailureLogged;
        private static bool _preloadAttempted;
        /// <summary>
        /// Three states: true means preloaded, false means the API named a reason it is
        /// unavailable, and null means unknown (no preload method, false without a reason, or a
        /// throw). Null counts as available.
        /// </summary>
        private static bool? _pushAvailable;
        private static bool? _pullAvailable;

        private static Type _apiType;
        private static Type _packDefinitionType;
        private static Type _interactionDefinitionType;
        private static Type _presentationKindType;
        private static Type _requestType;
        private static Type _handleType;
        private static Type _stopReasonType;
        private static MethodInfo _tryRegisterInteractionPack;
        private static MethodInfo _tryStartInteraction;
        private static MethodInfo _tryStopInteraction;
        private static MethodInfo _tryBeginInteractionExit;
        private static MethodInfo _isInteractionActive;
        private static MethodInfo _tryPreloadInteractionAssets;

        /// <summary>
        /// Lets callers tell a latched pack failure apart from registration that simply hasn't
        /// happened yet.
        /// </summary>
        internal static bool PackDisabled { get { return _disabledByPackFailure; } }

        /// <summary>
        /// The pack's configured exit duration.
        /// </summary>
        internal static float ExitSeconds { get { return _exitSeconds; } }

        /// <summary>
        /// Reading this property has a side effect: when the pack is neither registered nor
        /// disabled, it attempts registration, which the retry throttle may skip.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                if (!_packRegistered && !_disabledByPackFailure)
                {
                    TryRegisterLeverPack();
                }

                return _typesResolved && _packRegistered && !_disabledByPackFailure;
            }
        }

        /// <summary>
        /// A success is cached, but a failure is not. Every later call tries the resolution again
        /// and only the first failure is logged.
        /// </summary>
        internal static bool TryInitialize()
        {
            if (_typesResolved)
            {
                return true;
            }

            try
            {
                ZENRIRIXCore.Interop.InteractionsBridge.ApiTypes resolved;
                string failure;
                if (!ZENRIRIXCore.Interop.InteractionsBridge.TryResolveApiTypes(null, null, null, out resolved, out failure))
                {
                    LogResolutionFailureOnce("required ZENRIRIXInteractions API types were not found");
                    return false;
                }

                _apiType = resolved.Api;
                _packDefinitionType = resolved.PackDefinition;
                _interactionDefinitionType = resolved.InteractionDefinition;
                _presentationKindType = resolved.PresentationKind;
                _requestType = resolved.Request;
                _handleType = resolved.Handle;
                _stopReasonType = resolved.StopReason;

                // Each lookup must match the exact parameter list, including by-ref string out
                // parameters. Any change to a signature leaves the handle null.
                _tryRegisterInteractionPack = _apiType.GetMethod(
                    "TryRegisterInteractionPack",
                    ApiFlags,
                    null,
                    new[] { _packDefinitionType, typeof(string).MakeByRefType() },
                    null);
                _tryStartInteraction = _apiType.GetMethod(
                    "TryStartInteraction",
                    ApiFlags,
                    null,
                    new[] { _requestType, _handleType.MakeByRefType(), typeof(string).MakeByRefType() },
                    null);
                _tryStopInteraction = _apiType.GetMethod(
                    "TryStopInteraction",
                    ApiFlags,
                    null,
                    new[] { _handleType, _stopReasonType },
                    null);
                _isInteractionActive = _apiType.GetMethod(
                    "IsInteractionActive",
                    ApiFlags,
                    null,
                    new[] { _handleType },
                    null);
                // Graceful exit is a later Interactions API; its absence just means
                // the lever keeps the hard-stop behavior.
                _tryBeginInteractionExit = _apiType.GetMethod(
                    "TryBeginInteractionExit",
                    ApiFlags,
                    null,
                    new[] { _handleType, typeof(string).MakeByRefType() },
                    null);
                // Per-direction preload probe; also later than the original API.
                _tryPreloadInteractionAssets = _apiType.GetMethod(
                    "TryPreloadInteractionAssets",
                    ApiFlags,
                    null,
                    new[] { typeof(string), typeof(string), typeof(string).MakeByRefType() },
                    null);

                // Only these four handles are required. The graceful-exit and preload handles may
                // be null and are checked where they are used.
                if (_tryRegisterInteractionPack == null
                    || _tryStartInteraction == null
                    || _tryStopInteraction == null
                    || _isInteractionActive == null)
                {
                    LogResolutionFailureOnce("required ZENRIRIXInteractions API methods were not found");
                    return false;
                }

                // Set only after all four required handles exist, so any code that checks
                // _typesResolved can invoke them without further null checks.
                _typesResolved = true;
                Log("Pest lever Interactions bridge resolved LCInteractionAnimationAPI: "
                    + $"api='{_apiType.Assembly.GetName().Name}', "
                    + $"gracefulExit={(_tryBeginInteractionExit != null ? "available" : "absent")}.");
                return true;
            }
            catch (Exception e)
            {
                LogResolutionFailureOnce($"{e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Registers the Pest Control lever pack with ZENRIRIXInteractions.
        /// </summary>
        internal static bool TryRegisterLeverPack()
        {
            if (_packRegistered)
            {
                return true;
            }

            // This returns before TryInitialize is called, so a deferred retry costs nothing until
            // five seconds have passed.
            if (_disabledByPackFailure || Time.realtimeSinceStartup < _nextRegistrationRetryAt)
            {
                return false;
            }

            if (!TryInitialize())
            {
                return false;
            }

            string resolvedBundlePath = ResolveRuntimeAssetPath(BundleFileName);
            // A missing bundle latches the pack off, unlike a not-initialized API, which is
            // retried.
            if (string.IsNullOrWhiteSpace(resolvedBundlePath) || !File.Exists(resolvedBundlePath))
            {
                MarkPackUnavailableOnce(
                    "lever animation pack missing",
                    $"file='{BundleFileName}' resolvedPath='{resolvedBundlePath}'");
                return false;
            }

            try
            {
                LeverManifest authored = LoadAuthoredManifest();
                _exitSeconds = Value(authored?.body?.exitSeconds, DefaultExitSeconds);
                object packDefinition = CreatePackDefinition(authored, resolvedBundlePath);
                // The second slot holds the out failure string. Reflection writes it back into
                // this array after Invoke returns.
                object[] args = { packDefinition, null };
                bool registered = (bool)_tryRegisterInteractionPack.Invoke(null, args);
                string failure = args.Length > 1 ? args[1] as string : string.Empty;

                // A second registration of the same pack is treated as success, so the bridge
                // still marks itself registered.
                if (!registered && string.Equals(
                        failure,
                        "pack_already_registered",
                        StringComparison.OrdinalIgnoreCase))
                {
                    registered = true;
                }

                if (!registered)
                {
                    // A not-initialized Interactions API is retried later rather
                    // than treated as a pack problem.
                    if (!string.IsNullOrEmpty(failure) && failure.IndexOf("not_initialized", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Example: a failure at 12.0 seconds of realtime blocks further attempts
                        // until 17.0 seconds.
                        _nextRegistrationRetryAt = Time.realtimeSinceStartup + 5f;
                        if (!_transientFailureLogged)
                        {
                            _transientFailureLogged = true;
                            Log("Pest lever Interactions pack registration deferred; the Interactions API is not "
                                + $"initialized yet (reason={failure}). Will retry until it comes up.");
                        }
                        return false;
                    }

                    // Any other failure reason latches the pack off for good.
                    MarkPackUnavailableOnce("lever interaction pack registration failed", failure);
                    return false;
                }

                _packRegistered = true;
                _disabledByPackFailure = false;
                Log("Registered pest lever Interactions pack: "
                    + $"pack='{PackId}', bundle='{resolvedBundlePath}', interactions=[{PushInteractionId}, {PullInteractionId}].");
                // The probe runs only after the first successful registration, because
                // TryPreloadLeverInteractions checks both _preloadAttempted and _packRegistered.
                TryPreloadLeverInteractions();
                return true;
            }
            catch (Exception e)
            {
                MarkPackUnavailableOnce("lever interaction pack registration exception", Unwrap(e));
                return false;
            }
        }

        /// <summary>
        /// Runs at most once. The flag is set before the method check, so a missing preload API is
        /// logged only once, and both directions stay null, which means they remain selectable.
        /// </summary>
        private static void TryPreloadLeverInteractions()
        {
            if (_preloadAttempted || !_packRegistered)
            {
                return;
            }

            _preloadAttempted = true;
            if (_tryPreloadInteractionAssets == null)
            {
                Log("Pest lever Interactions preload skipped; the resolved ZENRIRIXInteractions build has no "
                    + "TryPreloadInteractionAssets. Per-direction availability stays unverified.");
                return;
            }

            _pushAvailable = Preload(PushInteractionId);
            _pullAvailable = Preload(PullInteractionId);
        }

        /// <summary>
        /// Returns true when loaded, false only when the API gives a reason, and null when the
        /// result is unknown. The result feeds IsDirectionAvailable.
        /// </summary>
        private static bool? Preload(string interactionId)
        {
            try
            {
                object[] args = { PackId, interactionId, null };
                bool ok = (bool)_tryPreloadInteractionAssets.Invoke(null, args);
                string reason = args.Length > 2 ? args[2] as string : string.Empty;

                if (ok)
                {
                    Log($"Preloaded pest lever interaction '{interactionId}'.");
                    return true;
                }

                // Without a reason the direction's availability is unknown; keep it
                // selectable rather than silently disabling it. The real start gate
                // still falls back to the vanilla path.
                if (string.IsNullOrEmpty(reason))
                {
                    Warn("Pest lever interaction preload returned false without a reason: "
                         + $"'{interactionId}'. Leaving the direction selectable.");
                    return null;
                }

                Warn("Pest lever interaction unavailable: "
                     + $"'{interactionId}', reason={reason}. "
                     + "That direction will use the legacy SA_PullLever path.");
                return false;
            }
            catch (Exception e)
            {
                Warn($"Pest lever interaction preload threw for '{interactionId}': {Unwrap(e)}");
                return null;
            }
        }

        /// <summary>
        /// Whether a direction may be picked in the selector and used.
        /// Unknown stays pickable so the start gate still gets the final say.
        /// </summary>
        internal static bool IsDirectionAvailable(bool pushingDown)
        {
            // Example: a null result from Preload gives true, so the start is still attempted; a
            // false result from Preload gives false, and that throw takes the legacy path without
            // calling the API.
            return (pushingDown ? _pushAvailable : _pullAvailable).GetValueOrDefault(true);
        }

        /// <summary>
        /// Starts an Interactions session for a pest-control lever throw.
        /// </summary>
        /// <param name="player">The player throwing the lever.</param>
        /// <param name="pushingDown">Selects the contracted push or pull interaction id.</param>
        /// <param name="handle">
        /// The opaque interaction handle returned by a successful start,
        /// or <see langword="null"/> when the bridge is unavailable, the start was rejected,
        /// or the call threw. Every caller must treat a <see langword="null"/> or inactive handle
        /// as "fall back to the existing behavior".
        /// </param>
        internal static bool TryStartLeverThrow(PlayerControllerB player, bool pushingDown, out object handle)
        {
            // The handle is cleared first so that every false return leaves it null, including the
            // early returns.
            handle = null;
            if (player == null || player.isPlayerDead)
            {
                return false;
            }

            if (!TryRegisterLeverPack() || !IsDirectionAvailable(pushingDown))
            {
                return false;
            }

            string interactionId = pushingDown ? PushInteractionId : PullInteractionId;
            try
            {
                // The request is filled through SetProperty, which skips any property the request
                // type lacks, so a renamed API property leaves its default value without raising
                // an error.
                object request = Activator.CreateInstance(_requestType);
                SetProperty(request, "Player", player);
                SetProperty(request, "PackId", PackId);
                SetProperty(request, "InteractionId", interactionId);

                object[] args = { request, null, null };
                bool started = (bool)_tryStartInteraction.Invoke(null, args);
                // The second slot is the out handle and the third is the out failure reason.
                handle = args.Length > 1 ? args[1] : null;
                string failure = args.Length > 2 ? args[2] as string : string.Empty;

                if (!started)
                {
                    Warn(
                        "Pest lever Interactions start rejected for " +
                        PlayerLabel(player) +
                        $"; interaction='{interactionId}', reason={failure}. Using the legacy path.");
                    // Only bundle or controller failures latch the pack off. Any other rejection
                    // affects this throw alone, and the next throw tries again.
                    if (ShouldDisableAfterStartFailure(failure))
                    {
                        MarkPackUnavailableOnce("lever interaction start proved the pack unavailable", failure);
                    }

                    handle = null;
                    return false;
                }

                Log(
                    "Started pest lever throw for " +
                    PlayerLabel(player) +
                    $"; interaction='{interactionId}', handle={handle}.");
                return true;
            }
            catch (Exception e)
            {
                Warn(
                    "Pest lever Interactions start exception for " +
                    PlayerLabel(player) +
                    $"; interaction='{interactionId}': {Unwrap(e)}");
                handle = null;
                return false;
            }
        }

        /// <summary>
        /// Ends a session previously returned by <see cref="TryStartLeverThrow"/> by handle alone.
        /// </summary>
        internal static bool TryEndLeverThrow(object handle, bool interrupted)
        {
            // The handle alone is enough; player and direction aren't needed. Calls before the
            // types resolve return false.
            if (handle == null || !_typesResolved)
            {
                return false;
            }

            // A graceful finish rides the authored exit clip back to neutral;
            // an interrupt stops immediately.
            if (!interrupted && _tryBeginInteractionExit != null)
            {
                try
                {
                    object[] exitArgs = { handle, null };
                    if ((bool)_tryBeginInteractionExit.Invoke(null, exitArgs))
                    {
                        return true;
                    }

                    string failure = exitArgs.Length > 1 ? exitArgs[1] as string : string.Empty;
                    Warn($"Pest lever graceful exit refused (reason={failure}); stopping the session instead.");
                }
                catch (Exception e)
                {
                    Warn($"Pest lever graceful exit threw: {Unwrap(e)}. Stopping the session instead.");
                }
            }

            try
            {
                // Both names must exist in the resolved stop-reason enum. If one doesn't,
                // Enum.Parse throws, this method logs a warning and returns false.
                object reasonValue = Enum.Parse(_stopReasonType, interrupted ? "Interrupted" : "Requested");
                return (bool)_tryStopInteraction.Invoke(null, new[] { handle, reasonValue });
            }
            catch (Exception e)
            {
                Warn($"Pest lever Interactions stop failed for handle={handle}: {Unwrap(e)}");
                return false;
            }
        }

        /// <summary>
        /// Any missing piece or a throw reports the session as inactive, which callers treat as a
        /// reason to fall back.
        /// </summary>
        internal static bool IsActive(object handle)
        {
            if (handle == null || !_typesResolved || _isInteractionActive == null)
            {
                return false;
            }

            try
            {
                return (bool)_isInteractionActive.Invoke(null, new[] { handle });
            }
            catch (Exception e)
            {
                Warn($"Pest lever Interactions active check failed for handle={handle}: {Unwrap(e)}");
                return false;
            }
        }

        /// <summary>
        /// The asset root is the folder holding the resolved bundle. The array always has two
        /// entries, with push at index 0 and pull at index 1.
        /// </summary>
        private static object CreatePackDefinition(LeverManifest authored, string resolvedBundlePath)
        {
            object pack = Activator.CreateInstance(_packDefinitionType);
            SetProperty(pack, "PackId", PackId);
            SetProperty(pack, "Version", "1.0.7");
            SetProperty(pack, "AssetRootPath", Path.GetDirectoryName(resolvedBundlePath) ?? string.Empty);

            Array interactions = Array.CreateInstance(_interactionDefinitionType, 2);
            interactions.SetValue(CreateInteractionDefinition(PushInteractionId, true, authored, resolvedBundlePath), 0);
            interactions.SetValue(CreateInteractionDefinition(PullInteractionId, false, authored, resolvedBundlePath), 1);
            SetProperty(pack, "Interactions", interactions);
            return pack;
        }

        private static object CreateInteractionDefinition(
            string interactionId,
            bool pushingDown,
            LeverManifest authored,
            string resolvedBundlePath)
        {
            object interaction = Activator.CreateInstance(_interactionDefinitionType);
            SetProperty(interaction, "InteractionId", interactionId);
            // The enum member name is parsed at runtime. If the API's enum lacks it, the throw
            // reaches the catch in TryRegisterLeverPack and latches the pack off.
            SetProperty(interaction, "PresentationKind", Enum.Parse(_presentationKindType, "BodyWorld"));
            SetProperty(interaction, "ManifestJson", BuildManifestJson(interactionId, pushingDown, authored, resolvedBundlePath));
            return interaction;
        }

        /// <summary>
        /// Cross-versioned systems can link against different Interactions API snapshots,
        /// so the pack manifest is the only stable place for body animation parameters.
        /// Values come from the resolved pack file (<see cref="LoadAuthoredManifest"/>),
        /// falling back to the compiled contract defaults.
        /// </summary>
        private static string BuildManifestJson(
            string interactionId, 
            bool pushingDown, 
            LeverManifest authored,
            string resolvedBundlePath)
        {
            // The JSON is built by hand. Every string value goes through JsonString and every
            // number through JsonFloat. The manifest's body.enabled and body.bundleFileName are
            // ignored: enabled is always written as true, and the file name always comes from the
            // bundle path that was resolved.
            LeverBodyManifest a = authored?.body;
            string bundleFileName = !string.IsNullOrWhiteSpace(resolvedBundlePath) 
                ? Path.GetFileName(resolvedBundlePath) 
                : BundleFileName;

            // Push and pull get the same JSON except for interactionId and activeBool. Push sets
            // activeBool to ZENRIRIX_PestLever_Pushing; pull sends an empty string. schemaVersion
            // is always written as 2, whatever the file says.
            return
                  "{\"schemaVersion\":2,"
                + "\"interactionId\":\"" + JsonString(interactionId) + "\","
                + "\"durationSeconds\":" + JsonFloat(Value(authored?.durationSeconds, 0.5f)) + ","
                + "\"bundleInternalName\":\"" + JsonString(Value(authored?.bundleInternalName, BundleInternalName)) + "\","
                + "\"body\":{\"enabled\":true,"
                + "\"bundleFileName\":\"" + JsonString(bundleFileName) + "\","
                + "\"controllerAssetName\":\"" + JsonString(Value(a?.controllerAssetName, ControllerAssetName)) + "\","
                + "\"activeBool\":\"" + JsonString(pushingDown ? PushingBool : string.Empty) + "\","
                + "\"enterTrigger\":\"" + JsonString(Value(a?.enterTrigger, EnterTrigger)) + "\","
                + "\"exitTrigger\":\"" + JsonString(Value(a?.exitTrigger, ExitTrigger)) + "\","
                + "\"fullBodyLayer\":\"" + JsonString(Value(a?.fullBodyLayer, FullBodyLayer)) + "\","
                + "\"firstPersonArmsLayer\":\"" + JsonString(Value(a?.firstPersonArmsLayer, FirstPersonArmsLayer)) + "\","
                + "\"startLayerWeight\":" + JsonFloat(Value(a?.startLayerWeight, 1f)) + ","
                + "\"exitSeconds\":" + JsonFloat(Value(a?.exitSeconds, DefaultExitSeconds)) + ","
                + "\"rebuildRigBuilders\":true,\"preserveGameplayCamera\":true,\"stopOnVanillaSpecialAnimation\":false}}";
        }

        /// <summary>
        /// Reads the pestcontrol pack manifest when the resolver can see it. A missing
        /// or unreadable manifest is not fatal: the compiled runtime-manifest contract defaults
        /// are registered instead.
        /// </summary>
        private static LeverManifest LoadAuthoredManifest()
        {
            // Every problem here returns null rather than throwing. Callers read the result
            // through ?., so null means every value falls back to its compiled default.
            try
            {
                string path = ResolveRuntimeAssetPath(ManifestFileName);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    Warn($"Pest lever manifest not found (file='{ManifestFileName}', resolvedPath='{path}'); "
                         + "registering from compiled defaults.");
                    return null;
                }

                var manifest = JsonUtility.FromJson<LeverManifest>(File.ReadAllText(path));
                if (manifest == null)
                {
                    Warn($"Pest lever manifest '{ManifestFileName}' parsed to null; registering from compiled defaults.");
                    return null;
                }

                // A mismatched id only produces a warning; the manifest is still returned and
                // used.
                if (!string.IsNullOrWhiteSpace(manifest.interactionId)
                    && !string.Equals(manifest.interactionId, AuthoredInteractionId, StringComparison.OrdinalIgnoreCase))
                {
                    Warn($"Pest lever manifest declares interactionId='{manifest.interactionId}', expected "
                         + $"'{AuthoredInteractionId}'. The pack may have been rebuilt against a different contract.");
                }

                Log("Parsed pest lever manifest: "
                    + $"file='{ManifestFileName}', controller='{manifest.body?.controllerAssetName}', "
                    + $"duration={manifest.durationSeconds:0.###}s.");
                return manifest;
            }
            catch (Exception e)
            {
                Warn($"Pest lever manifest read failed: {Unwrap(e)}. Registering from compiled defaults.");
                return null;
            }
        }

        /// <summary>
        /// Serialized with <see cref="JsonUtility"/>; missing fields keep the defaults.
        /// </summary>
        [Serializable]
        private sealed class LeverManifest
        {
            public int schemaVersion = 2;
            public string interactionId = AuthoredInteractionId;
            public float durationSeconds = 0.5f;
            public string bundleInternalName = BundleInternalName;
            public LeverBodyManifest body = new LeverBodyManifest();
        }

        [Serializable]
        private sealed class LeverBodyManifest
        {
            public bool enabled = true;
            public string bundleFileName = BundleFileName;
            public string controllerAssetName = ControllerAssetName;
            public string enterTrigger = EnterTrigger;
            public string exitTrigger = ExitTrigger;
            public string fullBodyLayer = FullBodyLayer;
            public string firstPersonArmsLayer = FirstPersonArmsLayer;
            public float startLayerWeight = 1f;
            public float exitSeconds = DefaultExitSeconds;
        }

        /// <summary>
        /// An empty or whitespace-only authored string counts as absent.
        /// </summary>
        private static string Value(string authored, string fallback)
        {
            return string.IsNullOrWhiteSpace(authored) ? fallback : authored;
        }

        private static float Value(float? authored, float fallback)
        {
            // A value of zero or less counts as absent. Example: exitSeconds 0 gives 0.1, and
            // exitSeconds 0.25 is kept.
            return authored.HasValue && authored.Value > 0f ? authored.Value : fallback;
        }

        /// <summary>
        /// Start failures that can only mean Interactions holds no usable copy of the
        /// pack. Those will fail the same way on every throw, so mark the pack
        /// unavailable once.
        /// </summary>
        private static bool ShouldDisableAfterStartFailure(string reason)
        {
            // An empty reason never latches the pack off.
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }

            return reason.IndexOf("bundle_missing", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("bundle_load_failed", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("controller_missing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SetProperty(object target, string propertyName, object value)
        {
            // This method does nothing when the target is null or the property is missing or
            // read-only. Callers get no sign that a value was dropped.
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value, null);
            }
        }

        /// <summary>
        /// A rooted name is returned as is, even when the file doesn't exist, so callers still
        /// check File.Exists.
        /// </summary>
        private static string ResolveRuntimeAssetPath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }

            // The candidate folders are passed in the order RuntimeAssetFolders yields them,
            // together with the bare file name.
            return ZENRIRIXCore.Interop.InteractionsBridge.ResolvePackageFile(RuntimeAssetFolders(), fileName);
        }

        /// <summary>
        /// Candidate folders probed for the runtime assets, in order.
        /// </summary>
        private static IEnumerable<string> RuntimeAssetFolders()
        {
            // The folders are the plugin subfolders, the folder of this assembly, the plugin root
            // and the application base directory.
            yield return Path.Combine(Paths.PluginPath, "zenririx-TelviVia");
            yield return Path.GetDirectoryName(typeof(PestControlLeverInteractionsBridge).Assembly.Location);
            yield return Path.Combine(Paths.PluginPath, "zenririx-ZENRIRIXInteractions");
            yield return Paths.PluginPath;
            yield return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string JsonFloat(float value)
        {
            // The invariant culture keeps "." as the decimal mark whatever the system locale.
            // "0.###" rounds to three decimals and drops trailing zeros, so 0.1f is written as
            // "0.1" and 1f as "1".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string JsonString(string value)
        {
            // Null and empty both become an empty string, which is how the pull interaction's
            // activeBool ends up as "".
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Backslashes are escaped first so that the backslashes added by the later
            // replacements aren't doubled.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        private static string PlayerLabel(PlayerControllerB player)
        {
            return player == null
                ? "<null>"
                : $"{player.playerUsername} (clientId={player.actualClientId})";
        }

        private static string Unwrap(Exception e)
        {
            // Reflection's Invoke wraps the called method's exception in
            // TargetInvocationException, so the inner exception is reported instead.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return $"{inner.GetType().Name}: {inner.Message}";
        }

        /// <summary>
        /// This only limits logging. The failing calls still return false on every attempt.
        /// </summary>
        private static void LogResolutionFailureOnce(string reason)
        {
            if (_resolutionFailureLogged)
            {
                return;
            }

            _resolutionFailureLogged = true;
            Warn($"Pest lever Interactions bridge unavailable; {reason}. The legacy SA_PullLever path will be used.");
        }

        /// <summary>
        /// The disabled state is latched on every call, even after the warning has already been
        /// logged once.
        /// </summary>
        private static void MarkPackUnavailableOnce(string summary, string detail)
        {
            _packRegistered = false;
            _disabledByPackFailure = true;

            if (_packFailureLogged)
            {
                return;
            }

            _packFailureLogged = true;
            Warn($"Pest lever Interactions bridge unavailable; {summary}. {detail}. The legacy SA_PullLever path will be used.");
        }

        private static void Log(string message)
        {
            // If the bootstrap logger isn't set, the message is dropped without error.
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.PestControl] " + message);
        }

        private static void Warn(string message)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.PestControl] " + message);
        }
    }
}
