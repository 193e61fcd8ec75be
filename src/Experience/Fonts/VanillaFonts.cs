using System;
using TMPro;
using UnityEngine;

namespace TelviVia.Experience.Fonts
{
    /// <summary>
    /// The game's own HUD fonts, found among the loaded font assets.
    /// </summary>
    internal static class VanillaFonts
    {
        private const string Hud3270Name = "3270";
        private const string UnderlayKeyword = "UNDERLAY_ON";
        private static readonly string[] UnderlayProperties =
        {
            "_UnderlayColor",
            "_UnderlayOffsetX",
            "_UnderlayOffsetY",
            "_UnderlayDilate",
            "_UnderlaySoftness"
        };

        private static TMP_FontAsset _hud3270;

        /// <summary>
        /// The HUD's 3270 SDF font; searched for until found, then kept while it stays loaded.
        /// </summary>
        internal static bool TryGetHud3270Sdf(out TMP_FontAsset font)
        {
            if (_hud3270 == null)
            {
                foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (candidate != null && candidate.name.IndexOf(Hud3270Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _hud3270 = candidate;
                        break;
                    }
                }
            }

            font = _hud3270;
            return font != null;
        }

        /// <summary>
        /// Copies the underlay (the dark halo behind HUD text) from source onto target, switching
        /// the underlay keyword to match.
        /// </summary>
        internal static void CarryHudUnderlay(Material target, Material source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (string property in UnderlayProperties)
            {
                if (!source.HasProperty(property) || !target.HasProperty(property))
                {
                    continue;
                }

                if (property == "_UnderlayColor")
                {
                    target.SetColor(property, source.GetColor(property));
                }
                else
                {
                    target.SetFloat(property, source.GetFloat(property));
                }
            }

            if (source.IsKeywordEnabled(UnderlayKeyword))
            {
                target.EnableKeyword(UnderlayKeyword);
            }
            else
            {
                target.DisableKeyword(UnderlayKeyword);
            }
        }
    }
}
