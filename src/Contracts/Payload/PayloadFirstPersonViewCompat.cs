/*
 * Install runs at most once per process. It looks for First Person View among the loaded BepInEx
 * plugins and resolves methods in that plugin's assembly by name and exact signature. It then
 * attaches Harmony patches that each defer to PayloadCartController.TryGetLocalPushView. The couch
 * and arms patches are all or nothing: if either method is missing, nothing is patched and one
 * warning is logged. The camera hold patch comes last and catches its own errors, so losing it
 * leaves the other two in place. An exception while patching the required pair removes every patch
 * this Harmony instance applied.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Payload
{
    // When First Person View is loaded, its couch check reports the local pusher as seated, its first-person arms
    // follow the push view's holding state, and its camera shift reset is skipped while the local player pushes a cart.
    internal static class PayloadFirstPersonViewCompat
    {
        internal const string PluginGuid = "com.seeya.firstpersonview";

        private const string ControllerTypeName = "FirstPersonView.LocalBodyViewController";
        private const string CouchMethodName = "IsCouch";
        private const string BodyTypeName = "FirstPersonView.FirstPersonBody";
        private const string ArmsMethodName = "SetFpArmsEnabled";
        private const string ShiftTypeName = "FirstPersonView.ShiftState";
        private const string ShiftResetMethodName = "Reset";

        /// <summary>
        /// Set before any check, so a missing plugin or a failed patch is never retried on later
        /// calls.
        /// </summary>
        private static bool _installAttempted;
        /// <summary>
        /// Stays null until both required methods are found; the catch block uses it to remove
        /// partial patches.
        /// </summary>
        private static Harmony _harmony;

        internal static void Install()
        {
            if (_installAttempted)
            {
                return;
            }
            _installAttempted = true;

            // Plugin absent: returns without logging anything.
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info))
            {
                return;
            }

            try
            {
                // The assembly is taken from the live plugin instance, so a plugin that is
                // registered but has no instance yet leads to the warning below.
                Assembly assembly = info.Instance != null ? info.Instance.GetType().Assembly : null;
                if (assembly == null)
                {
                    LogUnavailable("the plugin instance is not loaded yet");
                    return;
                }

                // ResolveStatic also compares the return type, so an overload or a changed
                // signature counts as not found.
                MethodInfo isCouch = ResolveStatic(assembly, ControllerTypeName, CouchMethodName, typeof(bool), typeof(PlayerControllerB));
                MethodInfo setArms = ResolveStatic(assembly, BodyTypeName, ArmsMethodName, typeof(void), typeof(PlayerControllerB), typeof(bool));
                if (isCouch == null || setArms == null)
                {
                    LogUnavailable(isCouch == null
                        ? "FirstPersonView.LocalBodyViewController.IsCouch(PlayerControllerB) was not found"
                        : "FirstPersonView.FirstPersonBody.SetFpArmsEnabled(PlayerControllerB, bool) was not found");
                    return;
                }

                _harmony = new Harmony("com.zenririx.company.payloadpush.firstpersonview");
                _harmony.Patch(isCouch,
                    postfix: new HarmonyMethod(PatchMethod(nameof(CouchPostfix))));
                _harmony.Patch(setArms,
                    prefix: new HarmonyMethod(PatchMethod(nameof(ArmsPrefix))));
                // Called only after the required pair is patched; its own catch keeps a failure
                // here from reaching the catch below.
                PatchCameraHold(assembly);

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.FirstPersonView] First Person View {info.Metadata.Version} cart stand-down patched.");
            }
            catch (Exception exception)
            {
                // Unpatching may itself throw; that is swallowed so the warning below is still
                // logged.
                try { _harmony?.UnpatchSelf(); } catch { }
                _harmony = null;
                LogUnavailable("patch failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void PatchCameraHold(Assembly assembly)
        {
            try
            {
                Type shiftType = assembly.GetType(ShiftTypeName, throwOnError: false);
                // Reset is matched as a parameterless instance method, public or not; unlike
                // ResolveStatic, its return type is not checked.
                MethodInfo reset = shiftType?.GetMethod(
                    ShiftResetMethodName,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                if (reset == null)
                {
                    LogCameraHoldUnavailable($"{ShiftTypeName}.{ShiftResetMethodName}() was not found");
                    return;
                }
                _harmony.Patch(reset,
                    prefix: new HarmonyMethod(PatchMethod(nameof(ShiftResetPrefix))));
            }
            catch (Exception exception)
            {
                LogCameraHoldUnavailable("patch failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Handlers are found by nameof, so renaming one keeps the lookup in step; all three
        /// handlers are private static.
        /// </summary>
        private static MethodInfo PatchMethod(string name)
        {
            return typeof(PayloadFirstPersonViewCompat).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        private static MethodInfo ResolveStatic(Assembly assembly, string typeName, string methodName,
                                               Type returnType, params Type[] parameterTypes)
        {
            Type type = assembly.GetType(typeName, throwOnError: false);
            MethodInfo method = type?.GetMethod(
                methodName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, parameterTypes, null);
            // Example: an IsCouch taking PlayerControllerB but returning int resolves to null
            // here.
            return method != null && method.ReturnType == returnType ? method : null;
        }

        private static void LogUnavailable(string reason)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Payload.FirstPersonView] First Person View cart stand-down unavailable: " + reason +
                ". While you push a cart First Person View keeps shifting the camera and hiding the cart's hands.");
        }

        private static void LogCameraHoldUnavailable(string reason)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Payload.FirstPersonView] First Person View camera hold unavailable: " + reason +
                ". The camera shifts slightly when you let go of a cart.");
        }

        /// <summary>
        /// __0 is the patched method's first argument under Harmony's positional naming; the result
        /// is forced true only when a local push view exists for that player, and otherwise First
        /// Person View's own value stands.
        /// </summary>
        private static void CouchPostfix(PlayerControllerB __0, ref bool __result)
        {
            if (PayloadCartController.TryGetLocalPushView(__0, out _))
            {
                __result = true;
            }
        }

        /// <summary>
        /// __1 is the bool argument; rewriting it before SetFpArmsEnabled runs makes the arms
        /// follow the push view's holding flag instead of the caller's value.
        /// </summary>
        private static void ArmsPrefix(PlayerControllerB __0, ref bool __1)
        {
            if (PayloadCartController.TryGetLocalPushView(__0, out bool holding))
            {
                __1 = holding;
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original Reset, so the camera shift is
        /// kept while the local player has a push view; with no network manager, a null player is
        /// passed to TryGetLocalPushView.
        /// </summary>
        private static bool ShiftResetPrefix()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            return !PayloadCartController.TryGetLocalPushView(manager != null ? manager.localPlayerController : null, out _);
        }
    }
}
