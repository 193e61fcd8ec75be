// Stands in for the engine's text package (TMPro): TMP_FontAsset and TMP_Settings.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;

        /// No glyph table is loaded in the stand-in, so no character is found.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => false;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset => null;
    }
}
