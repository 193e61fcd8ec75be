/*
 * Drives the victim half of the chainsaw finisher through an optional interactions library that is
 * found and called only by reflection. TryInitialize resolves the library's types and methods.
 * TryRegisterVictimPack then builds a pack of up to three variant definitions from manifests
 * beside the bundle and registers it, and TryPreloadVictimInteractions probes each variant once.
 * TryStartVictimFinisher sends a request and keeps the returned handle in Locks under the victim;
 * the stop, release, death and per-Bundy cleanup methods remove those entries and stop their
 * handles as needed. Static flags make resolution, registration and disabling process-wide, and a
 * disabled pack stays disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;
using UnityEngine;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Plays the chainsaw finisher's victim side through the interactions library, reached by
    /// reflection so the mod still loads without it (the finisher then lands as a plain attack).
    /// One interaction per finisher variant (body index 0 to 2) is registered in the Bundy victim
    /// pack; each variant's manifest is authored next to the pack bundle as
    /// "&lt;interaction id&gt;.manifest.json". Every started victim is held in a lock owned by the Bundy
    /// that started it, until it is stopped, released or cleared.
    /// </summary>
    internal static class BundyVictimInteractionsBridge
    {
        /// <summary>
        /// Every library entry point used here is a public static method.
        /// </summary>
        private static readonly BindingFlags ApiFlags = BindingFlags.Public | BindingFlags.Static;
        private const string PackId = "zenririx.bundy.victim";
        private const string BundleFileName = "zenririx-bundyvictim.animationbundle";
        /// <summary>
        /// A variant's position in this array is its body index. Availability flags and lock checks
        /// use the same 0 to 2 range.
        /// </summary>
        private static readonly string[] InteractionIds =
        {
            "zenririx.bundy.victim.neckslash",
            "zenririx.bundy.victim.sawmiddle",
            "zenririx.bundy.victim.stablift"
        };

        /// <summary>
        /// Set only after every required method is found. Stop and IsActive do nothing until then.
        /// </summary>
        private static bool _typesResolved;
        private static bool _resolutionFailureLogged;
        private static bool _packRegistered;
        /// <summary>
        /// Nothing here clears this flag once it is set, so registration is not tried again while
        /// the process runs.
        /// </summary>
        private static bool _packDisabled;
        private static bool _preloadAttempted;
        /// <summary>
        /// The earliest realtimeSinceStartup for another registration try after the library
        /// reported it was not initialised.
        /// </summary>
        private static float _nextRegistrationRetryAt;
        /// <summary>
        /// Per variant: null means unverified, true means the preload probe succeeded, and false
        /// means the manifest is missing or the probe failed with a reason.
        /// </summary>
        private static readonly bool?[] VariantAvailable = new bool?[3];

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
        private static MethodInfo _isInteractionActive;
        private static MethodInfo _tryPreloadInteractionAssets;

        /// <summary>
        /// One lock per victim player. A new start for the same victim replaces the entry.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, VictimLock> Locks = new Dictionary<PlayerControllerB, VictimLock>();

        private sealed class VictimLock
        {
            /// <summary>
            /// The Bundy that started the interaction. EndForBundy and ClearLocksHeldBy match locks
            /// on this field.
            /// </summary>
            internal BundyAIBase Holder;
            /// <summary>
            /// Clamped to 0..2 at start and compared after the same clamp in the stop and tracking
            /// checks.
            /// </summary>
            internal int BodyIndex;
            /// <summary>
            /// The library's handle from the start call, passed back unchanged to the stop and
            /// active checks.
            /// </summary>
            internal object Handle;
        }

        /// <summary>The stop-reason enum of the resolved library, or null before resolution.</summary>
        internal static Type ResolvedStopReasonType => _stopReasonType;

        /// <summary>
        /// The victim interactions play their clips in place, so the attacker's paired alignment
        /// keeps moving the victim's pin.
        /// </summary>
        internal static bool PreservesAuthoredPelvisMotion => false;

        internal static bool IsAvailable
        {
            get
            {
                // Reading this property can itself attempt registration, subject to the retry
                // delay and the disabled flag.
                if (!_packRegistered && !_packDisabled)
                {
                    TryRegisterVictimPack();
                }

                return _typesResolved && _packRegistered && !_packDisabled;
            }
        }

        /// <summary>
        /// Out-of-range indices are clamped: -1 names the first variant and 5 names the last.
        /// </summary>
        internal static string DescribeInteractionId(int bodyIndex) => InteractionIds[Mathf.Clamp(bodyIndex, 0, InteractionIds.Length - 1)];

        /// <summary>An unverified variant (no preload probe, or no reason given) stays selectable.</summary>
        internal static bool IsVariantAvailable(int bodyIndex)
        {
            // Unlike DescribeInteractionId, this rejects out-of-range indices instead of clamping
            // them.
            return bodyIndex >= 0 && bodyIndex < InteractionIds.Length && VariantAvailable[bodyIndex].GetValueOrDefault(true);
        }

        internal static bool IsAnyVariantAvailable()
        {
            for (int i = 0; i < InteractionIds.Length; i++)
            {
                if (IsVariantAvailable(i))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Only success is cached; a failure warns once.</summary>
        internal static bool TryInitialize()
        {
            if (_typesResolved)
            {
                return true;
            }

            try
            {
                // Type lookup is handed to the core interop helper. Its failure text goes into the
                // one-time warning.
                if (!ZENRIRIXCore.Interop.InteractionsBridge.TryResolveApiTypes(null, null, null, out ZENRIRIXCore.Interop.InteractionsBridge.ApiTypes resolved, out string failure))
                {
                    LogResolutionFailureOnce("required ZENRIRIXInteractions API types were not found (" + failure + ")");
                    return false;
                }

                _apiType = resolved.Api;
                _packDefinitionType = resolved.PackDefinition;
                _interactionDefinitionType = resolved.InteractionDefinition;
                _presentationKindType = resolved.PresentationKind;
                _requestType = resolved.Request;
                _handleType = resolved.Handle;
                _stopReasonType = resolved.StopReason;
                // Overloads are chosen by exact parameter lists, with out parameters matched as
                // by-ref types. If the library's signatures differ, these lookups return null.
                _tryRegisterInteractionPack = _apiType.GetMethod("TryRegisterInteractionPack", ApiFlags, null,
                    new[] { _packDefinitionType, typeof(string).MakeByRefType() }, null);
                _tryStartInteraction = _apiType.GetMethod("TryStartInteraction", ApiFlags, null,
                    new[] { _requestType, _handleType.MakeByRefType(), typeof(string).MakeByRefType() }, null);
                _tryStopInteraction = _apiType.GetMethod("TryStopInteraction", ApiFlags, null,
                    new[] { _handleType, _stopReasonType }, null);
                _isInteractionActive = _apiType.GetMethod("IsInteractionActive", ApiFlags, null,
                    new[] { _handleType }, null);
                // The preload probe is optional; without it every variant stays unverified.
                _tryPreloadInteractionAssets = _apiType.GetMethod("TryPreloadInteractionAssets", ApiFlags, null,
                    new[] { typeof(string), typeof(string), typeof(string).MakeByRefType() }, null);
                // The preload method is not part of this check, so the bridge still works without
                // it.
                if (_tryRegisterInteractionPack == null || _tryStartInteraction == null ||
                    _tryStopInteraction == null || _isInteractionActive == null)
                {
                    LogResolutionFailureOnce("required ZENRIRIXInteractions API methods were not found");
                    return false;
                }

                // Set last, so a partial lookup is redone in full on the next call.
                _typesResolved = true;
                Log($"Victim Interactions bridge resolved: api='{_apiType.Assembly.GetName().Name}'.");
                return true;
            }
            catch (Exception e)
            {
                LogResolutionFailureOnce(Unwrap(e));
                return false;
            }
        }

        /// <summary>
        /// Registers the victim pack: the bundle must exist; variants without their manifest are
        /// left out and marked unavailable. An uninitialised library is retried every 5 s.
        /// </summary>
        internal static bool TryRegisterVictimPack()
        {
            if (_packRegistered)
            {
                return true;
            }

            // The disabled flag and retry time are checked before TryInitialize, so blocked calls
            // skip its reflection work.
            if (_packDisabled || Time.realtimeSinceStartup < _nextRegistrationRetryAt || !TryInitialize())
            {
                return false;
            }

            // A missing bundle disables the pack for good. The manifests are read from the
            // bundle's folder.
            string bundlePath = ResolvePackageFile(BundleFileName);
            if (string.IsNullOrEmpty(bundlePath))
            {
                DisablePack($"victim animation pack missing (file='{BundleFileName}')");
                return false;
            }

            try
            {
                string root = Path.GetDirectoryName(bundlePath) ?? string.Empty;
                var definitions = new List<object>();
                for (int i = 0; i < InteractionIds.Length; i++)
                {
                    // The manifest file name is the interaction id plus ".manifest.json". Its text
                    // is handed to the library as ManifestJson without being parsed here.
                    string manifestPath = Path.Combine(root, InteractionIds[i] + ".manifest.json");
                    if (!File.Exists(manifestPath))
                    {
                        VariantAvailable[i] = false;
                        Warn($"Victim interaction manifest missing for '{InteractionIds[i]}'; that finisher variant is unavailable.");
                        continue;
                    }

                    object interaction = Activator.CreateInstance(_interactionDefinitionType);
                    SetProperty(interaction, "InteractionId", InteractionIds[i]);
                    // The presentation kind is parsed by name because its enum type is only known
                    // at run time.
                    SetProperty(interaction, "PresentationKind", Enum.Parse(_presentationKindType, "BodyWorld"));
                    SetProperty(interaction, "ManifestJson", File.ReadAllText(manifestPath));
                    definitions.Add(interaction);
                }

                if (definitions.Count == 0)
                {
                    DisablePack("no victim interaction manifest found");
                    return false;
                }

                object pack = Activator.CreateInstance(_packDefinitionType);
                SetProperty(pack, "PackId", PackId);
                SetProperty(pack, "Version", BundyPluginInfo.PLUGIN_VERSION);
                SetProperty(pack, "AssetRootPath", root);
                // A typed array of the resolved definition type is built because an object[]
                // cannot be assigned to a property of that array type.
                Array interactions = Array.CreateInstance(_interactionDefinitionType, definitions.Count);
                for (int i = 0; i < definitions.Count; i++)
                {
                    interactions.SetValue(definitions[i], i);
                }

                SetProperty(pack, "Interactions", interactions);
                // After Invoke, args[1] holds the library's out failure string.
                object[] args = { pack, null };
                bool registered = (bool)_tryRegisterInteractionPack.Invoke(null, args);
                string failure = args[1] as string ?? string.Empty;
                // A pack that an earlier call already registered counts as success.
                if (!registered && string.Equals(failure, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
                {
                    registered = true;
                }

                if (!registered)
                {
                    // If the library is not yet initialised, registration is retried after 5 s
                    // instead of disabling the pack. Any other failure disables it.
                    if (failure.IndexOf("not_initialized", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _nextRegistrationRetryAt = Time.realtimeSinceStartup + 5f;
                        return false;
                    }

                    DisablePack("victim pack registration failed: " + failure);
                    return false;
                }

                _packRegistered = true;
                Log($"Registered victim Interactions pack '{PackId}' with {definitions.Count} variant(s) from '{bundlePath}'.");
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from reading a manifest, disables the pack.
                DisablePack("victim pack registration exception: " + Unwrap(e));
                return false;
            }
        }

        /// <summary>Probes each registered variant once after the pack registers.</summary>
        internal static void TryPreloadVictimInteractions()
        {
            if (_preloadAttempted || !TryRegisterVictimPack())
            {
                return;
            }

            // Set before the null check, so a library without the probe is not asked again.
            _preloadAttempted = true;
            if (_tryPreloadInteractionAssets == null)
            {
                return;
            }

            for (int i = 0; i < InteractionIds.Length; i++)
            {
                if (VariantAvailable[i] == false)
                {
                    continue;
                }

                try
                {
                    object[] args = { PackId, InteractionIds[i], null };
                    bool ok = (bool)_tryPreloadInteractionAssets.Invoke(null, args);
                    string reason = args[2] as string;
                    // A failure without a reason counts as unverified (null), so the variant stays
                    // selectable. A failure with a reason marks it false. An exception leaves the
                    // earlier value unchanged.
                    VariantAvailable[i] = ok ? true : string.IsNullOrEmpty(reason) ? (bool?)null : false;
                    if (!ok && !string.IsNullOrEmpty(reason))
                    {
                        Warn($"Victim interaction '{InteractionIds[i]}' unavailable: {reason}.");
                    }
                }
                catch (Exception e)
                {
                    Warn($"Victim interaction preload threw for '{InteractionIds[i]}': {Unwrap(e)}");
                }
            }
        }

        /// <summary>
        /// Starts the variant's victim interaction and locks the victim to this Bundy. The victim's
        /// own machine places the body on the paired origin first.
        /// </summary>
        internal static bool TryStartVictimFinisher(
            PlayerControllerB victim,
            BundyAIBase bundy,
            int bodyIndex,
            Vector3 pairedOrigin,
            Quaternion pairedRotation,
            double networkStartTime,
            out object handle)
        {
            handle = null;
            // Refused early for a dead victim, an unavailable pack or a variant marked
            // unavailable. The IsAvailable read here may itself trigger registration.
            if (victim == null || bundy == null || victim.isPlayerDead || !IsAvailable || !IsVariantAvailable(bodyIndex))
            {
                return false;
            }

            string interactionId = DescribeInteractionId(bodyIndex);
            try
            {
                // Only the machine that owns the victim moves its transform; other peers leave it
                // unchanged.
                if (victim.IsOwner)
                {
                    victim.transform.SetPositionAndRotation(pairedOrigin, pairedRotation);
                }

                object request = Activator.CreateInstance(_requestType);
                SetProperty(request, "Player", victim);
                SetProperty(request, "PackId", PackId);
                SetProperty(request, "InteractionId", interactionId);
                object[] args = { request, null, null };
                // After Invoke, args[1] holds the handle and args[2] the rejection reason.
                bool started = (bool)_tryStartInteraction.Invoke(null, args);
                if (!started)
                {
                    Warn($"Victim interaction '{interactionId}' start rejected for {PlayerLabel(victim)}: {args[2] as string}.");
                    return false;
                }

                handle = args[1];
                // The index is stored clamped so later stop and tracking calls can compare it.
                Locks[victim] = new VictimLock { Holder = bundy, BodyIndex = Mathf.Clamp(bodyIndex, 0, 2), Handle = handle };
                return true;
            }
            catch (Exception e)
            {
                Warn($"Victim interaction '{interactionId}' start threw for {PlayerLabel(victim)}: {Unwrap(e)}");
                handle = null;
                return false;
            }
        }

        /// <summary>Stops the victim's interaction of that variant and drops its lock.</summary>
        internal static bool TryStopVictimFinisher(PlayerControllerB victim, int bodyIndex, bool interrupted)
        {
            // A lock held for a different variant is left in place, and nothing is stopped.
            if (victim == null || !Locks.TryGetValue(victim, out VictimLock held) ||
                held.BodyIndex != Mathf.Clamp(bodyIndex, 0, 2))
            {
                return false;
            }

            // The lock is removed before stopping, so it is gone even if the stop call fails.
            Locks.Remove(victim);
            return Stop(held.Handle, interrupted);
        }

        internal static bool IsVictimFinisherTracked(PlayerControllerB victim, int bodyIndex)
        {
            return victim != null && Locks.TryGetValue(victim, out VictimLock held) &&
                   held.BodyIndex == Mathf.Clamp(bodyIndex, 0, 2);
        }

        internal static bool IsVictimFinisherActive(PlayerControllerB victim, int bodyIndex)
        {
            // The indexer cannot miss, because IsVictimFinisherTracked has just found the key.
            return IsVictimFinisherTracked(victim, bodyIndex) && IsActive(Locks[victim].Handle);
        }

        internal static bool IsVictimPresentationLive(PlayerControllerB victim)
        {
            // Unlike IsVictimFinisherActive, a running interaction of any variant counts.
            return victim != null && Locks.TryGetValue(victim, out VictimLock held) && IsActive(held.Handle);
        }

        /// <summary>
        /// Moves the locked victim's body onto the alignment pin on the victim's own machine.
        /// False once the victim is no longer locked.
        /// </summary>
        internal static bool TryUpdateVictimPairedPose(PlayerControllerB victim, Vector3 pin)
        {
            if (victim == null || !Locks.ContainsKey(victim))
            {
                return false;
            }

            // Only the position is set; the rotation stays as placed at start. Non-owners get true
            // without anything being moved.
            if (victim.IsOwner)
            {
                victim.transform.position = pin;
            }

            return true;
        }

        /// <summary>Drops a lock whose interaction is no longer running.</summary>
        internal static void ReleaseStaleVictimLock(PlayerControllerB victim, string reason)
        {
            // A lock with a live handle is kept. IsActive also reports false when its check
            // throws, so such a lock is dropped as well.
            if (victim != null && Locks.TryGetValue(victim, out VictimLock held) && !IsActive(held.Handle))
            {
                Locks.Remove(victim);
                Log($"Released stale victim lock on {PlayerLabel(victim)}: {reason}.");
            }
        }

        /// <summary>
        /// A dying victim leaves the interaction at once and is freed from the special animation,
        /// so the death runs on a normal body.
        /// </summary>
        internal static void ClearVictimSpecialAnimationForDeath(PlayerControllerB victim, string reason)
        {
            if (victim == null)
            {
                return;
            }

            if (Locks.TryGetValue(victim, out VictimLock held))
            {
                Locks.Remove(victim);
                Stop(held.Handle, interrupted: true);
            }

            // These flags are cleared even when no lock was held.
            victim.inSpecialInteractAnimation = false;
            victim.inAnimationWithEnemy = null;
            Log($"Cleared victim special animation on {PlayerLabel(victim)}: {reason}.");
        }

        /// <summary>Interrupts every victim interaction this Bundy started.</summary>
        internal static void EndForBundy(BundyAIBase bundy, string reason)
        {
            // Iterates over a copy so that entries can be removed from Locks inside the loop.
            foreach (KeyValuePair<PlayerControllerB, VictimLock> entry in new List<KeyValuePair<PlayerControllerB, VictimLock>>(Locks))
            {
                if (entry.Value.Holder == bundy)
                {
                    Locks.Remove(entry.Key);
                    // The lock is dropped whether or not the stop succeeds; only a successful stop
                    // is logged.
                    if (Stop(entry.Value.Handle, interrupted: true))
                    {
                        Log($"Ended victim interaction on {PlayerLabel(entry.Key)}: {reason}.");
                    }
                }
            }
        }

        /// <summary>Forgets every lock this Bundy holds, including ones of missing players.</summary>
        internal static void ClearLocksHeldBy(BundyAIBase bundy)
        {
            // Removes entries without stopping their handles. Entries whose player compares equal
            // to null, as a destroyed Unity object does, are removed too.
            var released = new List<PlayerControllerB>();
            foreach (KeyValuePair<PlayerControllerB, VictimLock> entry in Locks)
            {
                if (entry.Value.Holder == bundy || entry.Key == null)
                {
                    released.Add(entry.Key);
                }
            }

            foreach (PlayerControllerB player in released)
            {
                Locks.Remove(player);
            }
        }

        private static bool Stop(object handle, bool interrupted)
        {
            if (handle == null || !_typesResolved)
            {
                return false;
            }

            try
            {
                // The reason value is parsed by name from the stop-reason enum resolved at run
                // time.
                object reason = Enum.Parse(_stopReasonType, interrupted ? "Interrupted" : "Requested");
                return (bool)_tryStopInteraction.Invoke(null, new[] { handle, reason });
            }
            catch (Exception e)
            {
                Warn($"Victim interaction stop failed for handle={handle}: {Unwrap(e)}");
                return false;
            }
        }

        private static bool IsActive(object handle)
        {
            if (handle == null || !_typesResolved)
            {
                return false;
            }

            try
            {
                // Any failure here reads as inactive.
                return (bool)_isInteractionActive.Invoke(null, new[] { handle });
            }
            catch (Exception e)
            {
                Warn($"Victim interaction active check failed for handle={handle}: {Unwrap(e)}");
                return false;
            }
        }

        private static string ResolvePackageFile(string fileName)
        {
            // Candidate folders in this order: a TelviVia package folder under the plugins path,
            // the folder of this assembly, the library's package folder, then the plugins root
            // itself.
            return ZENRIRIXCore.Interop.InteractionsBridge.ResolvePackageFile(new[]
            {
                Path.Combine(Paths.PluginPath, "zenririx-TelviVia"),
                Path.GetDirectoryName(typeof(BundyVictimInteractionsBridge).Assembly.Location),
                Path.Combine(Paths.PluginPath, "zenririx-ZENRIRIXInteractions"),
                Paths.PluginPath
            }, fileName);
        }

        private static void SetProperty(object target, string propertyName, object value)
        {
            // Missing or read-only properties are skipped silently, so a renamed property leaves
            // its value unset.
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value, null);
            }
        }

        private static void DisablePack(string reason)
        {
            // Only the first disable logs a warning; reasons from later calls are dropped.
            bool first = !_packDisabled;
            _packRegistered = false;
            _packDisabled = true;
            if (first)
            {
                Warn($"Victim Interactions bridge unavailable; {reason}. Chainsaw finishers land as plain attacks.");
            }
        }

        private static void LogResolutionFailureOnce(string reason)
        {
            // Uses the same wording as DisablePack's warning but its own flag, so each warning can
            // appear once.
            if (_resolutionFailureLogged)
            {
                return;
            }

            _resolutionFailureLogged = true;
            Warn($"Victim Interactions bridge unavailable; {reason}. Chainsaw finishers land as plain attacks.");
        }

        private static string PlayerLabel(PlayerControllerB player)
        {
            return player == null ? "<null>" : $"{player.playerUsername} (clientId={player.actualClientId})";
        }

        private static string Unwrap(Exception e)
        {
            // Reflection's Invoke wraps exceptions thrown by the target in
            // TargetInvocationException; the inner exception carries the useful type and message.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return $"{inner.GetType().Name}: {inner.Message}";
        }

        private static void Log(string message) => BundyPlugin.Log?.LogInfo("[Bundy] " + message);

        private static void Warn(string message) => BundyPlugin.Log?.LogWarning("[Bundy] " + message);
    }
}
