/*
 * Defines the key and header values the landing placement cache matches on. The key's Text is
 * built once from scene, level, member count, and the ship position and foot-to-deck value rounded
 * to quarter units, so nearby inputs share one entry.
 */
using System;
using System.Globalization;
using TelviVia.Core;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteLandingCacheKey
    {
        internal BlacksiteLandingCacheKey(
            string sceneName,
            int levelId,
            int members,
            Vector3 crewShip,
            float footToDeck)
        {
            // A null scene is stored as empty, so SceneName is never null.
            SceneName = sceneName ?? string.Empty;
            LevelId = levelId;
            Members = members;
            // Scene "A", level 3, 2 members, ship (1.1, 0, -0.3) and footToDeck 0.5 give
            // "A|3|m2|ship=4,0,-1|ftd=2".
            Text = SceneName + "|"
                + levelId.ToString(CultureInfo.InvariantCulture)
                + "|m" + members.ToString(CultureInfo.InvariantCulture)
                + "|ship=" + Bucket(crewShip.x) + "," + Bucket(crewShip.y) + "," + Bucket(crewShip.z)
                + "|ftd=" + Bucket(footToDeck);
        }

        internal string SceneName { get; }
        internal int LevelId { get; }
        internal int Members { get; }
        internal string Text { get; }

        /// <summary>
        /// Divides by 0.25 and rounds with Math.Round's default to-even rule, so 0.125 (0.5 steps)
        /// gives 0 and 0.375 (1.5 steps) gives 2. NaN is written as "nan".
        /// </summary>
        private static string Bucket(float value)
        {
            return float.IsNaN(value)
                ? "nan"
                : ((int)Math.Round(value / 0.25)).ToString(CultureInfo.InvariantCulture);
        }
    }

    internal readonly struct BlacksiteLandingCacheHeader
    {
        /// <summary>
        /// Written into the file header and compared on load; a file with any other schema value
        /// contributes no entries.
        /// </summary>
        internal const int SchemaVersion = 1;

        internal BlacksiteLandingCacheHeader(
            string pluginVersion,
            string shipBundleHash,
            int landingPolicyVersion)
        {
            PluginVersion = pluginVersion;
            ShipBundleHash = shipBundleHash;
            LandingPolicyVersion = landingPolicyVersion;
        }

        internal string PluginVersion { get; }
        internal string ShipBundleHash { get; }
        internal int LandingPolicyVersion { get; }
    }
}
