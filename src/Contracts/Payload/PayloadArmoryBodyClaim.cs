/*
 * Looks up, on first use, a claim method and a release method on a type in a loaded assembly named
 * "BetterArmory", binds them as typed delegates, and calls them with a fixed owner id to claim or
 * release a player's body. TryClaim triggers the lookup, while Release only acts once a lookup has
 * bound the delegates. The lookup runs only once. An absent or mismatched API is logged as info,
 * and only the first exception from the lookup, a claim or a release is logged as a warning.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts.Payload
{
    // One optional consumer contract with Better Armory. Resolution happens at
    // call time because assembly order is not a dependency, and its one owner
    // calls the upgrade's real presentation claim rather than private baseline
    // internals. Absence means ordinary live rendering; failure is latched and
    // logged once.
    internal static class PayloadArmoryBodyClaim
    {
        /// <summary>
        /// The same string goes to both claim and release, so both calls identify this caller
        /// identically.
        /// </summary>
        private const string OwnerId = "Contracted.PayloadCart";
        private const string ApiTypeFullName = "ZENRIRIXUpgrades.Weapons.ArmoryPresentationApi";

        /// <summary>
        /// Set before the lookup runs, so a failed or absent lookup is never retried; later calls
        /// only report whether _claim was bound.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Shared by every operation, so a release failure is silenced if a claim or lookup failure
        /// was already warned about.
        /// </summary>
        private static bool _failureLogged;
        /// <summary>
        /// Both delegates stay null until the lookup fully succeeds, then are set together.
        /// </summary>
        private static Action<PlayerControllerB, string> _claim;
        private static Action<PlayerControllerB, string> _release;

        internal static bool TryClaim(PlayerControllerB player)
        {
            if (player == null || !Resolve())
            {
                return false;
            }
            try
            {
                _claim(player, OwnerId);
                return true;
            }
            catch (Exception error)
            {
                // A throwing claim is reported to the caller as not claimed.
                WarnOnce("ClaimPlayerBody", error);
                return false;
            }
        }

        internal static void Release(PlayerControllerB player)
        {
            // Release is idempotent and owner-checked on the other side; calling
            // when unresolved is safe.
            if (player is null || _release == null)
            {
                // Release never triggers the lookup: before a successful TryClaim lookup, _release
                // is null and nothing happens.
                return;
            }
            try
            {
                _release(player, OwnerId);
            }
            catch (Exception error)
            {
                WarnOnce("ReleasePlayerBody", error);
            }
        }

        private static bool Resolve()
        {
            if (_resolved)
            {
                return _claim != null;
            }
            _resolved = true;

            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    // The first assembly with this name decides the outcome; a missing type or
                    // wrong shape breaks out of the loop rather than trying later assemblies.
                    if (assemblies[i].GetName().Name != "BetterArmory")
                    {
                        continue;
                    }
                    Type type = assemblies[i].GetType(ApiTypeFullName, throwOnError: false);
                    Type[] parameters = { typeof(PlayerControllerB), typeof(string) };
                    // ExactBinding with this parameter array requires parameters of exactly
                    // PlayerControllerB and string, not convertible types.
                    MethodInfo claim = type?.GetMethod(
                        "ClaimPlayerBody",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
                        null,
                        parameters,
                        null);
                    MethodInfo release = type?.GetMethod(
                        "ReleasePlayerBody",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
                        null,
                        parameters,
                        null);
                    // Exactly a typed void claim and a typed void release; any
                    // other shape counts as the API being absent.
                    if (claim == null || release == null
                        || claim.ReturnType != typeof(void)
                        || release.ReturnType != typeof(void))
                    {
                        break;
                    }
                    // If a delegate cannot be built, the catch below logs once and Resolve returns
                    // false.
                    Action<PlayerControllerB, string> claimDelegate = (Action<PlayerControllerB, string>)Delegate.CreateDelegate(
                        typeof(Action<PlayerControllerB, string>), claim);
                    Action<PlayerControllerB, string> releaseDelegate = (Action<PlayerControllerB, string>)Delegate.CreateDelegate(
                        typeof(Action<PlayerControllerB, string>), release);
                    // Assigned only after both delegates exist, so a throw while building the
                    // second leaves both fields null.
                    _claim = claimDelegate;
                    _release = releaseDelegate;
                    return true;
                }
                // Reached when no assembly matched or when the break above fired.
                ModuleLog.Contracts.LogInfo("[MoonContracts.Payload] Better Armory body ownership is unavailable (absent or older"
                    + " version); payload body claims are disabled.");
            }
            catch (Exception error)
            {
                WarnOnce("resolve body ownership", error);
            }
            return false;
        }

        private static void WarnOnce(string operation, Exception error)
        {
            if (_failureLogged)
            {
                return;
            }
            // Set before logging so the warning is emitted once.
            _failureLogged = true;
            ModuleLog.Contracts.LogWarning("[MoonContracts.Payload] Better Armory "
                + operation + " failed: " + error + ". Logged once.");
        }
    }
}
