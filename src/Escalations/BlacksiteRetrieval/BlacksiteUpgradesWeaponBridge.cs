/*
 * Binds by reflection to an optional weapon-hosting API type found in either of two candidate
 * assemblies, and wraps each of its static methods so failures come back as return values instead
 * of exceptions. Every entry point first calls Resolve. Once the shared
 * BlacksiteSoftBridgeResolver is inert, every call returns false or does nothing. Before binding,
 * lookups follow the resolver's retry schedule, and after the eight required methods bind, Resolve
 * returns at once on _apiType. A host missing a required method makes the resolver inert for good,
 * and its onInert callback clears all bindings; the optional damage resolver is bound separately
 * and exposed only through an exception-catching wrapper.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using static TelviVia.Bootstrap.ContractsBootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>Optional host for the MX16A4 world model, effects, sounds and dropped item.</summary>
    internal static class BlacksiteUpgradesWeaponBridge
    {
        /// <summary>
        /// Full name the resolver searches for in the candidate assemblies; ConfigId is the weapon
        /// key passed to every host call that takes one.
        /// </summary>
        private const string ApiTypeFullName = "ZENRIRIXUpgrades.Weapons.WeaponHostingApi";
        internal const string ConfigId = "mx16a4";
        private const int SupportedProtocolVersion = 1;

        private static readonly string[] CandidateAssemblyNames =
        {
            "BetterArmory", "ZENRIRIXUpgrades"
        };

        /// <summary>
        /// Passed to the resolver as the wait between lookups and the cap on attempts; budgetSpent
        /// is the text it is given for when the cap runs out with no host found.
        /// </summary>
        private const float ResolveRetryIntervalSeconds = 2f;
        private const int MaximumResolveAttempts = 15;
        private static readonly BlacksiteSoftBridgeResolver Resolver =
            new BlacksiteSoftBridgeResolver(ApiTypeFullName,
                CandidateAssemblyNames, nameEveryMatch: true,
                loadedVerb: "loaded", protocol: SupportedProtocolVersion,
                retrySeconds: ResolveRetryIntervalSeconds,
                maximumAttempts: MaximumResolveAttempts, feature: "Weapon hosting",
                absent: "neither BetterArmory nor ZENRIRIXUpgrades is loaded",
                budgetSpent: "neither BetterArmory nor ZENRIRIXUpgrades loaded; soldiers keep their built-in weapon presentation",
                info: message => Log?.LogInfo(message), warning: message => Log?.LogWarning(message),
                onInert: ClearBindings);

        private static Type _apiType;
        private static MethodInfo _isWeaponAvailable;
        private static MethodInfo _getItemPrefab;
        private static MethodInfo _instantiateWorldModel;
        private static MethodInfo _tryGetMuzzle;
        private static MethodInfo _playMuzzleFlash;
        private static MethodInfo _getFireClips;
        private static MethodInfo _playImpact;
        private static MethodInfo _initializeDroppedWeapon;
        /// <summary>
        /// Argument arrays are reused to avoid an allocation per Invoke. Each method fills its
        /// slots and nulls them in finally, so no GameObject, Collider or boxed value stays
        /// referenced. Because they are shared static state, two of these calls must not run at the
        /// same time.
        /// </summary>
        private static readonly object[] OneStringArg = { null };
        private static readonly object[] InstantiateArgs = { null, null };
        private static readonly object[] MuzzleArgs = { null, null, null };
        private static readonly object[] FlashArgs = { null, null, null, null };
        private static readonly object[] ImpactArgs = { null, null, null, null };
        private static readonly object[] DropArgs = { null, null, null };
        private static bool _callFailureLogged;

        internal static bool IsPermanentlyInert => Resolver.IsInert;

        /// <summary>
        /// True only when the host returns a boxed true for ConfigId; a non-bool result, an
        /// exception or an unresolved host all give false.
        /// </summary>
        internal static bool IsAvailable()
        {
            if (!Resolve()) return false;
            try
            {
                OneStringArg[0] = ConfigId;
                return _isWeaponAvailable.Invoke(null, OneStringArg) is bool available && available;
            }
            catch (Exception e) { ReportCallFailure("IsWeaponAvailable", e); return false; }
            finally { OneStringArg[0] = null; }
        }

        /// <summary>
        /// A null parent returns false without calling Resolve; success needs the host to return a
        /// non-null GameObject.
        /// </summary>
        internal static bool TryInstantiateWorldModel(Transform parent, out GameObject model)
        {
            model = null;
            if (parent == null || !Resolve()) return false;
            try
            {
                InstantiateArgs[0] = ConfigId;
                InstantiateArgs[1] = parent;
                model = _instantiateWorldModel.Invoke(null, InstantiateArgs) as GameObject;
                return model != null;
            }
            catch (Exception e) { ReportCallFailure("InstantiateWorldModel", e); return false; }
            finally { InstantiateArgs[0] = null; InstantiateArgs[1] = null; }
        }

        /// <summary>
        /// On any failure the outs keep their defaults, zero and Vector3.forward, so callers can
        /// use them without checking.
        /// </summary>
        internal static bool TryGetMuzzle(out Vector3 localPosition, out Vector3 localForward)
        {
            localPosition = Vector3.zero;
            localForward = Vector3.forward;
            if (!Resolve()) return false;
            try
            {
                MuzzleArgs[0] = ConfigId;
                MuzzleArgs[1] = null;
                MuzzleArgs[2] = null;
                // Reflection writes the host's out arguments back into MuzzleArgs[1] and [2],
                // which is why both are cleared before the call; "is true" also treats a non-bool
                // return as failure.
                if (!(_tryGetMuzzle.Invoke(null, MuzzleArgs) is true)) return false;
                if (MuzzleArgs[1] is Vector3 position) localPosition = position;
                // A forward is normalized only if its squared length exceeds 1e-6 (length above
                // 0.001). (0, 0, 2) becomes (0, 0, 1), while (0, 0, 0.0005) has squared length
                // 2.5e-7 and leaves Vector3.forward in place even though the call succeeded.
                if (MuzzleArgs[2] is Vector3 forward && forward.sqrMagnitude > 0.000001f)
                {
                    localForward = forward.normalized;
                }
                return true;
            }
            catch (Exception e) { ReportCallFailure("TryGetMuzzle", e); return false; }
            finally { MuzzleArgs[0] = null; MuzzleArgs[1] = null; MuzzleArgs[2] = null; }
        }

        /// <summary>
        /// Returns true once the host call comes back without throwing; whatever it returns is
        /// ignored.
        /// </summary>
        internal static bool PlayMuzzleFlash(GameObject modelRoot, Vector3 worldForward, float scale)
        {
            if (modelRoot == null || !Resolve()) return false;
            try
            {
                FlashArgs[0] = modelRoot;
                FlashArgs[1] = ConfigId;
                FlashArgs[2] = worldForward;
                FlashArgs[3] = scale;
                _playMuzzleFlash.Invoke(null, FlashArgs);
                return true;
            }
            catch (Exception e) { ReportCallFailure("PlayMuzzleFlash", e); return false; }
            finally { FlashArgs[0] = null; FlashArgs[1] = null; FlashArgs[2] = null; FlashArgs[3] = null; }
        }

        /// <summary>
        /// An empty array counts as failure, but clips then still holds that empty array; only an
        /// exception resets it to null, so callers should go by the return value.
        /// </summary>
        internal static bool TryGetFireClips(out AudioClip[] clips)
        {
            clips = null;
            if (!Resolve()) return false;
            try
            {
                OneStringArg[0] = ConfigId;
                clips = _getFireClips.Invoke(null, OneStringArg) as AudioClip[];
                return clips != null && clips.Length > 0;
            }
            catch (Exception e) { ReportCallFailure("GetFireClips", e); clips = null; return false; }
            finally { OneStringArg[0] = null; }
        }

        /// <summary>
        /// Nothing is reported back; a null collider or an unresolved host makes this a no-op.
        /// </summary>
        internal static void PlayImpact(Vector3 point, Vector3 normal, Collider hitCollider)
        {
            if (hitCollider == null || !Resolve()) return;
            try
            {
                ImpactArgs[0] = point;
                ImpactArgs[1] = normal;
                ImpactArgs[2] = hitCollider;
                ImpactArgs[3] = ConfigId;
                _playImpact.Invoke(null, ImpactArgs);
            }
            catch (Exception e) { ReportCallFailure("PlayImpact", e); }
            finally { ImpactArgs[0] = null; ImpactArgs[1] = null; ImpactArgs[2] = null; ImpactArgs[3] = null; }
        }

        internal static bool TryGetItemPrefab(out GameObject prefab)
        {
            prefab = null;
            if (!Resolve()) return false;
            try
            {
                OneStringArg[0] = ConfigId;
                prefab = _getItemPrefab.Invoke(null, OneStringArg) as GameObject;
                return prefab != null;
            }
            catch (Exception e) { ReportCallFailure("GetItemPrefab", e); return false; }
            finally { OneStringArg[0] = null; }
        }

        /// <summary>
        /// magazine and safetyOn are boxed into DropArgs; the result is true only for a boxed true
        /// from the host.
        /// </summary>
        internal static bool InitializeDroppedWeapon(GameObject spawnedInstance, int magazine, bool safetyOn)
        {
            if (spawnedInstance == null || !Resolve()) return false;
            try
            {
                DropArgs[0] = spawnedInstance;
                DropArgs[1] = magazine;
                DropArgs[2] = safetyOn;
                return _initializeDroppedWeapon.Invoke(null, DropArgs) is bool applied && applied;
            }
            catch (Exception e) { ReportCallFailure("InitializeDroppedWeapon", e); return false; }
            finally { DropArgs[0] = null; DropArgs[1] = null; DropArgs[2] = null; }
        }

        /// <summary>
        /// Bound host delegate, possibly null. SafeIncomingFirearmResistance is created once, so
        /// IncomingFirearmResistanceOrNull hands out the same wrapper instance every time.
        /// </summary>
        private static Func<int, int> _resolveIncomingFirearmDamage;
        private static bool _incomingFirearmCallFailureLogged;
        private static readonly Func<int, int> SafeIncomingFirearmResistance = ResolveIncomingFirearmDamageSafely;

        /// <summary>
        /// The host's damage-only resistance resolver, or null to apply firearm damage unchanged. A host
        /// resolver that throws simply leaves the unresisted damage in place.
        /// </summary>
        internal static Func<int, int> IncomingFirearmResistanceOrNull()
        {
            // Handing out the wrapper rather than the raw host delegate keeps host exceptions from
            // reaching the damage code.
            return Resolve() && _resolveIncomingFirearmDamage != null ? SafeIncomingFirearmResistance : null;
        }

        private static int ResolveIncomingFirearmDamageSafely(int damage)
        {
            // The field is read on every call, so a wrapper obtained earlier returns damage
            // unchanged once ClearBindings has nulled the binding.
            Func<int, int> resolver = _resolveIncomingFirearmDamage;
            if (resolver == null) return damage;

            try { return resolver(damage); }
            catch (Exception e)
            {
                // This flag is separate from _callFailureLogged, so a damage failure is logged
                // once even if another host call already logged one.
                if (!_incomingFirearmCallFailureLogged)
                {
                    _incomingFirearmCallFailureLogged = true;
                    Log?.LogWarning("[MoonContracts.Blacksite] WeaponHostingApi.ResolveIncomingFirearmDamage threw: "
                                    + e + ". Gunshots apply unresisted. Logged once.");
                }
                return damage;
            }
        }

        /// <summary>
        /// Order matters here. The inert check comes first so a spent resolver never searches
        /// again, and the bound check comes before Due so a bound host needs no timer check.
        /// </summary>
        private static bool Resolve()
        {
            if (Resolver.IsInert) return false;
            if (_apiType != null) return true;
            if (!Resolver.Due(Time.realtimeSinceStartup)) return false;

            Type type = Resolver.Find(() => AppDomain.CurrentDomain.GetAssemblies());
            // With no matching type yet this returns false, and the next lookup waits for
            // Resolver.Due to allow it.
            if (type == null) return false;
            if (!TryBindMethods(type, out string missing))
            {
                // A host that exists but lacks a required method is not retried: GoInert stops all
                // later resolution, with the missing name as the reason.
                Resolver.GoInert($"WeaponHostingApi is missing '{missing}'");
                return false;
            }

            // Set only after all eight methods bound, so the fast path above can rely on every
            // required MethodInfo being non-null.
            _apiType = type;

            // Re-derived on every fresh resolution, so a stale binding is never kept.
            BindIncomingFirearmResistance(type);
            Log?.LogInfo($"[MoonContracts.Blacksite] ZENRIRIXUpgrades weapon hosting bound ({type.Assembly.GetName().Name}); "
                         + "soldiers will carry the MX16A4."
                         + (_resolveIncomingFirearmDamage != null
                             ? " Soldier gunshots pass through the victim's own Bullet Resistance where that "
                               + "pack supports it."
                             : " This pack has no ResolveIncomingFirearmDamage, so soldier gunshots apply unresisted."));
            return true;
        }

        /// <summary>
        /// Type.GetMethod throws AmbiguousMatchException when a name has several matching
        /// overloads; the catch then reports the exception's type name as missing.
        /// </summary>
        private static bool TryBindMethods(Type apiType, out string missing)
        {
            missing = string.Empty;

            try
            {
                _isWeaponAvailable = apiType.GetMethod("IsWeaponAvailable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _getItemPrefab = apiType.GetMethod("GetItemPrefab", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _instantiateWorldModel = apiType.GetMethod("InstantiateWorldModel", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _tryGetMuzzle = apiType.GetMethod("TryGetMuzzle", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _playMuzzleFlash = apiType.GetMethod("PlayMuzzleFlash", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _getFireClips = apiType.GetMethod("GetFireClips", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _playImpact = apiType.GetMethod("PlayImpact", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                _initializeDroppedWeapon = apiType.GetMethod("InitializeDroppedWeapon", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            }
            catch (Exception e) { missing = e.GetType().Name; return false; }

            // Checks run in a fixed order, so only the first unbound method is named; an empty
            // missing means all eight were found.
            if (_isWeaponAvailable == null) missing = "IsWeaponAvailable";
            else if (_getItemPrefab == null) missing = "GetItemPrefab";
            else if (_instantiateWorldModel == null) missing = "InstantiateWorldModel";
            else if (_tryGetMuzzle == null) missing = "TryGetMuzzle";
            else if (_playMuzzleFlash == null) missing = "PlayMuzzleFlash";
            else if (_getFireClips == null) missing = "GetFireClips";
            else if (_playImpact == null) missing = "PlayImpact";
            else if (_initializeDroppedWeapon == null) missing = "InitializeDroppedWeapon";
            return missing.Length == 0;
        }

        /// <summary>
        /// Cleared first, so every failure path leaves the resistance unbound and damage applies
        /// unresisted.
        /// </summary>
        private static void BindIncomingFirearmResistance(Type apiType)
        {
            _resolveIncomingFirearmDamage = null;
            try
            {
                // Only a public static ResolveIncomingFirearmDamage(int) that returns int
                // qualifies. CreateDelegate with throwOnBindFailure false returns null instead of
                // throwing when it cannot bind.
                MethodInfo method = apiType.GetMethod("ResolveIncomingFirearmDamage",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);

                // Strict match so any deviation safely leaves the forward unbound, and damage applies unresisted.
                if (method != null && method.ReturnType == typeof(int))
                {
                    _resolveIncomingFirearmDamage = Delegate.CreateDelegate(
                        typeof(Func<int, int>), method, throwOnBindFailure: false) as Func<int, int>;
                }
            }
            catch (Exception e)
            {
                _resolveIncomingFirearmDamage = null;
                Log?.LogWarning("[MoonContracts.Blacksite] WeaponHostingApi.ResolveIncomingFirearmDamage could "
                                + "not be bound: " + e.Message + ". Gunshots apply unresisted.");
            }
        }

        /// <summary>
        /// Given to the resolver as onInert. It nulls _apiType too, so Resolve's bound fast path
        /// can no longer succeed.
        /// </summary>
        private static void ClearBindings()
        {
            _apiType = null;
            _isWeaponAvailable = null;
            _getItemPrefab = null;
            _instantiateWorldModel = null;
            _tryGetMuzzle = null;
            _playMuzzleFlash = null;
            _getFireClips = null;
            _playImpact = null;
            _initializeDroppedWeapon = null;
            _resolveIncomingFirearmDamage = null;
        }

        /// <summary>
        /// Logs only the first failure of any wrapped member, with the full exception; callers
        /// still get their false or no-op result every time.
        /// </summary>
        private static void ReportCallFailure(string member, Exception e)
        {
            if (_callFailureLogged) return;
            _callFailureLogged = true;
            Log?.LogWarning($"[MoonContracts.Blacksite] WeaponHostingApi.{member} threw: {e}. Logged once.");
        }
    }
}
