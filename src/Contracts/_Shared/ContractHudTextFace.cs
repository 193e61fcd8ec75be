using TMPro;
using UnityEngine;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// The font and shared material one vanilla HUD text draws with. The default face is empty.
/// </summary>
internal readonly struct VanillaHudFace
{
    internal readonly TMP_FontAsset Font;
    internal readonly Material Material;

    internal VanillaHudFace(TMP_FontAsset font, Material material)
    {
        Font = font;
        Material = material;
    }

    internal bool IsValid => Font != null && Material != null;
}

/// <summary>
/// Reads the stock face the stacked card styles draw with: the weight counter's.
/// </summary>
internal static class VanillaHudText
{
    internal static VanillaHudFace StockFace(HUDManager hud)
    {
        TextMeshProUGUI counter = hud != null ? hud.weightCounter : null;
        return counter != null
            ? new VanillaHudFace(counter.font, counter.fontSharedMaterial)
            : default(VanillaHudFace);
    }
}

/// <summary>
/// Puts the stock face on the card's texts. Only stacked styles take it, and the belt only while
/// no theme draws it; otherwise the caller assigns the HUD font itself.
/// </summary>
internal static class ContractHudTextFace
{
    internal static bool TryApplyStock(TextMeshProUGUI tmp, bool stackStyled, in VanillaHudFace face)
    {
        if (tmp == null || !stackStyled || !face.IsValid)
        {
            return false;
        }

        tmp.font = face.Font;
        tmp.fontSharedMaterial = face.Material;
        tmp.UpdateMeshPadding();
        return true;
    }

    internal static bool TryApplyBeltStock(
        TextMeshProUGUI tmp, bool stackStyled, bool beltThemed, in VanillaHudFace face)
    {
        return !beltThemed && TryApplyStock(tmp, stackStyled, in face);
    }
}
