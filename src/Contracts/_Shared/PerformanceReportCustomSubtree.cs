/*
 * Decides by name whether a transform belongs to the added report objects. IsCustomName matches
 * the exact row name or the prefix, and Contains applies it from a transform up through its
 * parents.
 */
using UnityEngine;

namespace TelviVia.Contracts._Shared;

// Recognizes the report objects the mod added, by their names.
internal static class PerformanceReportCustomSubtree
{
    internal const string RowName = "LGU_ContractPerformanceQuotaSummaryRow";
    internal const string ModObjectPrefix = "ZENRIRIX_";

    internal static bool IsCustomName(string name)
    {
        // A null name never matches, and both comparisons are ordinal, so case must match exactly.
        return name != null
            && (string.Equals(name, RowName, System.StringComparison.Ordinal)
                || name.StartsWith(ModObjectPrefix, System.StringComparison.Ordinal));
    }

    internal static bool Contains(Transform transform)
    {
        // Walks upward so any descendant of a matching object also counts; the loop stops at the
        // root, whose parent is null.
        for (Transform current = transform; current != null; current = current.parent)
        {
            if (IsCustomName(current.name)) return true;
        }

        return false;
    }
}
