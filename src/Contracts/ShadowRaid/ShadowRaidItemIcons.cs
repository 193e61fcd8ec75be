/*
 * Lazily loads two embedded PNG sprites with bilinear filtering and caches each in a static field.
 * A sprite is reloaded on every access until its load returns a non-null sprite.
 */
using TelviVia.Contracts._Shared;
using UnityEngine;

namespace TelviVia.Contracts.ShadowRaid
{
    internal static class ShadowRaidItemIcons
    {
        private static Sprite _drill;
        private static Sprite _drive;

        internal static Sprite Drill => _drill != null ? _drill : (_drill = Load("ShadowRaidDrill"));
        internal static Sprite HardDrive => _drive != null ? _drive : (_drive = Load("BlacksiteHardDrive"));

        private static Sprite Load(string name)
        {
            return EmbeddedSprites.Load(
                "ShadowRaidIcons." + name + ".png",
                name + "Icon",
                FilterMode.Bilinear);
        }
    }
}
