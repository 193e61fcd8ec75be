// Stands in for the ZENRIRIXCore shared library: resolves the interactions pack's API types by reflection and finds its package files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace ZENRIRIXCore.Interop
{
    public static class InteractionsBridge
    {
        public struct ApiTypes
        {
            public Type Api;
            public Type PackDefinition;
            public Type InteractionDefinition;
            public Type PresentationKind;
            public Type Request;
            public Type Handle;
            public Type StopReason;
        }

        private const string StartMethod = "TryStartInteraction";
        private const string RegisterMethod = "TryRegisterInteractionPack";
        private const string StopMethod = "TryStopInteraction";

        /// <summary>
        /// Looks in <paramref name="assembly"/>, or in every loaded assembly when it is null, for
        /// the static API type that declares the interaction entry points, limited to
        /// <paramref name="apiNamespace"/> when one is given. The pack definition, request, handle
        /// and stop reason types are read from the entry points' parameters; the interaction
        /// definition and presentation kind types are the API namespace's types of those names.
        /// </summary>
        public static bool TryResolveApiTypes(Assembly assembly, string apiNamespace, ManualLogSource log, out ApiTypes types, out string failure)
        {
            types = default;
            failure = null;
            IEnumerable<Assembly> candidates = assembly != null ? new[] { assembly } : (IEnumerable<Assembly>)AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly candidate in candidates)
            {
                Type[] defined;
                try
                {
                    defined = candidate.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    defined = ex.Types;
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in defined)
                {
                    if (type == null || !(type.IsAbstract && type.IsSealed)) continue;
                    if (apiNamespace != null && !string.Equals(type.Namespace, apiNamespace, StringComparison.Ordinal)) continue;
                    MethodInfo start = FindStatic(type, StartMethod);
                    MethodInfo register = FindStatic(type, RegisterMethod);
                    MethodInfo stop = FindStatic(type, StopMethod);
                    if (start == null || register == null || stop == null) continue;

                    ParameterInfo[] startParameters = start.GetParameters();
                    ParameterInfo[] registerParameters = register.GetParameters();
                    ParameterInfo[] stopParameters = stop.GetParameters();
                    if (startParameters.Length < 2 || registerParameters.Length < 1 || stopParameters.Length < 2)
                    {
                        failure = type.FullName + " has interaction entry points of an unexpected shape";
                        continue;
                    }
                    types.Api = type;
                    types.PackDefinition = registerParameters[0].ParameterType;
                    types.Request = startParameters[0].ParameterType;
                    Type handle = startParameters[1].ParameterType;
                    types.Handle = handle.IsByRef ? handle.GetElementType() : handle;
                    types.StopReason = stopParameters[1].ParameterType;
                    types.InteractionDefinition = Sibling(defined, type.Namespace, "InteractionDefinition");
                    types.PresentationKind = Sibling(defined, type.Namespace, "PresentationKind");
                    if (types.InteractionDefinition == null || types.PresentationKind == null)
                    {
                        failure = type.FullName + " was found without its InteractionDefinition and PresentationKind types";
                        types = default;
                        continue;
                    }
                    log?.LogDebug("Interactions API resolved: " + type.FullName + " in " + candidate.GetName().Name + ".");
                    return true;
                }
            }
            failure = failure ?? "no loaded assembly declares " + StartMethod + ", " + RegisterMethod + " and " + StopMethod;
            return false;
        }

        /// <summary>The first folder, in the order given, that holds the file; empty when none does.</summary>
        public static string ResolvePackageFile(IEnumerable<string> folders, string fileName)
        {
            if (folders == null || string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            foreach (string folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                string path = Path.Combine(folder, fileName);
                if (File.Exists(path)) return path;
            }
            return string.Empty;
        }

        private static MethodInfo FindStatic(Type type, string name)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name == name) return method;
            }
            return null;
        }

        private static Type Sibling(Type[] defined, string ns, string name)
        {
            foreach (Type type in defined)
            {
                if (type != null && type.Name == name && string.Equals(type.Namespace, ns, StringComparison.Ordinal)) return type;
            }
            return null;
        }
    }
}
