// Stands in for the ZENRIRIXCore shared library: whether the upgrades pack's assembly is loaded.
using System;
using System.Reflection;

namespace ZENRIRIXCore.Interop
{
    public static class ZENRIRIXUpgradesCompat
    {
        private const string AssemblyName = "ZENRIRIXUpgrades";

        public static bool IsLoaded
        {
            get
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(assembly.GetName().Name, AssemblyName, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }
    }
}
