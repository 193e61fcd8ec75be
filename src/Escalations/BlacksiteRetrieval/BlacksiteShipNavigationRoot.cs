using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Marks the root of the ship's own navigation geometry (the ship and its search-deck copy), so
/// colliders and carvers under it are recognised as ship floor rather than world.
/// </summary>
internal sealed class BlacksiteShipNavigationRoot : MonoBehaviour
{
}
