/*
 * Asset name strings for the whistleblower's vanilla rig: the prefab, its avatar and twelve
 * animation clips. The clip constants share their member names with the twelve WhistleblowerClip
 * values. Idle and Hurt name the assets ending in "1", not unsuffixed ones. Renaming an asset
 * means updating the matching string here.
 */
using UnityEngine;

namespace TelviVia.Contracts.Whistleblower
{
    internal static class WhistleblowerVanillaRigAssets
    {
        internal const string Prefab = "WhistleblowerVanillaRig";
        internal const string AvatarName = "WhistleblowerVanillaAvatar";
        internal const string PunchLeft = "WhistleblowerVanilla_PunchLeft";
        internal const string PunchRight = "WhistleblowerVanilla_PunchRight";
        internal const string Evade = "WhistleblowerVanilla_Evade";
        internal const string Stumble = "WhistleblowerVanilla_Stumble";
        internal const string CrawlBackward = "WhistleblowerVanilla_CrawlBackward";
        internal const string GetUp = "WhistleblowerVanilla_GetUp";
        internal const string CombatIdle = "WhistleblowerVanilla_CombatIdle";
        internal const string Idle = "WhistleblowerVanilla_Idle1";
        internal const string Walk = "WhistleblowerVanilla_Walk";
        internal const string Sprint = "WhistleblowerVanilla_Sprint";
        internal const string Hurt = "WhistleblowerVanilla_Hurt1";
        internal const string Die = "WhistleblowerVanilla_Die";
    }
}
