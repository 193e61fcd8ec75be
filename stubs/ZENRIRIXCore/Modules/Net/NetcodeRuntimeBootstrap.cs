// Stands in for the ZENRIRIXCore shared library: runs a plug-in assembly's netcode RPC initialisers, as the netcode patcher's output expects at load.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace ZENRIRIXCore.Modules.Net
{
    public static class NetcodeRuntimeBootstrap
    {
        private const string InitializerAttributeName = "RuntimeInitializeOnLoadMethodAttribute";
        private static readonly HashSet<Assembly> Initialized = new HashSet<Assembly>();

        /// <summary>
        /// Invokes every parameterless static method of the assembly that carries the engine's
        /// run-on-load attribute (the RPC table registrations the netcode patcher emits), once
        /// per assembly. A type that fails to load is skipped; a throwing initialiser is logged.
        /// With <paramref name="logSummary"/> the number of initialisers run is logged.
        /// </summary>
        public static int Initialize(ManualLogSource log, Assembly assembly, bool logSummary)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (!Initialized.Add(assembly)) return 0;

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
                log?.LogWarning("Netcode bootstrap: " + assembly.GetName().Name + " has types that could not be loaded; they are skipped.");
            }

            int run = 0;
            foreach (Type type in types)
            {
                if (type == null) continue;
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (MethodInfo method in methods)
                {
                    if (method.GetParameters().Length != 0 || method.ContainsGenericParameters || !HasInitializerAttribute(method)) continue;
                    try
                    {
                        method.Invoke(null, null);
                        run++;
                    }
                    catch (Exception ex)
                    {
                        Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        log?.LogError("Netcode bootstrap: " + type.FullName + "." + method.Name + " failed: " + cause);
                    }
                }
            }
            if (logSummary) log?.LogInfo("Netcode bootstrap: ran " + run + " RPC initialiser(s) in " + assembly.GetName().Name + ".");
            return run;
        }

        private static bool HasInitializerAttribute(MethodInfo method)
        {
            foreach (object attribute in method.GetCustomAttributes(false))
            {
                if (attribute.GetType().Name == InitializerAttributeName) return true;
            }
            return false;
        }
    }
}
