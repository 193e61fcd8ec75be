using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// Marks an item the incinerator must not take, such as the slag ingot a burn produces.
/// </summary>
internal sealed class WasteDisposalItemProtection : MonoBehaviour
{
}
