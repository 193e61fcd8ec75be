// Stands in for the ZENRIRIXCore shared library: the shared rule for moons that take no contract or escalation.
namespace ZENRIRIXCore.Moons
{
    public static class MoonExclusionRule
    {
        /// <summary>
        /// A missing level is excluded. Under the company policy a level that spawns neither
        /// enemies nor scrap (the company building) is excluded as well.
        /// </summary>
        public static bool IsExcluded(SelectableLevel level, bool companyPolicy = false)
        {
            if (level == null) return true;
            return companyPolicy && !level.spawnEnemiesAndScrap;
        }
    }
}
