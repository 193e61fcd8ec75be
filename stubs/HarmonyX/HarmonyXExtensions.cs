// Stands in for HarmonyX (BepInEx's Harmony): the members src/ calls that Lib.Harmony lacks, handing on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by the attributes of one patch class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch this Harmony instance applied, and only those.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
