// Stands in for the ZENRIRIXCore shared library: the per-module log slots each module fills with its own log source.
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    public static class ModuleLog
    {
        public static ManualLogSource Contracts;
        public static ManualLogSource Bundy;
    }
}
