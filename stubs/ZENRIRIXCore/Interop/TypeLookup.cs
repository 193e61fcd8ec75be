// Stands in for the ZENRIRIXCore shared library: finds a type by its full name across the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZENRIRIXCore.Interop
{
    public static class TypeLookup
    {
        private static readonly Dictionary<string, Type> Found = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// The first loaded assembly that defines the full name wins; a found type is cached, a
        /// missing one is looked up again next time (its assembly may load later).
        /// </summary>
        public static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            if (Found.TryGetValue(fullName, out Type cached)) return cached;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType(fullName, false);
                }
                catch (Exception)
                {
                    continue;
                }
                if (type != null)
                {
                    Found[fullName] = type;
                    return type;
                }
            }
            return null;
        }
    }
}
