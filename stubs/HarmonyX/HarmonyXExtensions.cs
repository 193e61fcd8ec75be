// Stands in for HarmonyX (BepInEx's Harmony): the members src/ calls that Lib.Harmony lacks, handing on to Lib.Harmony.
namespace HarmonyLib
{
}
