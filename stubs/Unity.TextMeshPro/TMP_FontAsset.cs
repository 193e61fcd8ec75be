// Stands in for the engine's text package (TMPro): TMP_FontAsset and TMP_Settings.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset => null;
    }
}
