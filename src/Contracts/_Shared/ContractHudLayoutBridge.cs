/*
 * Holds one prompt top offset, clamped to zero or more, which this assembly sets and which both
 * public getters return unchanged.
 */
namespace TelviVia.Contracts._Shared;

using UnityEngine;

public static class ContractHudLayoutBridge
{
    private static float _contractReservedTop;

    public static float GetReservedPromptTop() => _contractReservedTop;

    public static float GetStackedPromptTop() => _contractReservedTop;

    internal static void SetReservedPromptTop(float value) =>
        _contractReservedTop = Mathf.Max(0f, value);
}
