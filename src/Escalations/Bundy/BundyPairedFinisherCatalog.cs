/*
 * Loads a JSON list of paired action definitions on each Register call and indexes them by id for
 * TryGet lookups. Register looks in the given asset bundle first, by exact asset name and then by
 * path suffix. It then falls back to a JSON file in the assembly's directory, parses the text with
 * Unity's JsonUtility and fills a shared dictionary. Each failure is logged as a warning and
 * leaves the catalog empty, since the dictionary is cleared before loading starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Catalog of authored paired combat actions, loaded from the asset bundle or
    /// from a loose JSON file beside the mod assembly. It only records which
    /// authored action ids may be used.
    /// </summary>
    internal static class BundyPairedActionCatalog
    {
        // Asset name of the catalog; a full asset path ending in this name plus
        // ".json" is accepted as a fallback.
        const string MetadataAssetName = "bundy_paired_actions";
        /// <summary>
        /// The ordinal comparer makes ids case-sensitive and culture-independent. The dictionary is
        /// static, so its contents persist until the next Register.
        /// </summary>
        static readonly Dictionary<string, BundyPairedActionDefinition> ActionsById =
            new Dictionary<string, BundyPairedActionDefinition>(StringComparer.Ordinal);

        internal static void Register(AssetBundle bundle)
        {
            // Clearing first means a failed or empty load leaves no actions from an earlier call
            // behind.
            ActionsById.Clear();
            string metadataJson = null;
            if (bundle != null)
            {
                TextAsset metadata = bundle.LoadAsset<TextAsset>(MetadataAssetName);
                if (metadata == null)
                {
                    // The scan takes the first asset whose path ends in
                    // /bundy_paired_actions.json, ignoring case.
                    foreach (string assetName in bundle.GetAllAssetNames())
                    {
                        if (assetName.EndsWith($"/{MetadataAssetName}.json", StringComparison.OrdinalIgnoreCase))
                        {
                            metadata = bundle.LoadAsset<TextAsset>(assetName);
                            break;
                        }
                    }
                }
                if (metadata != null)
                    metadataJson = metadata.text;
            }

            // Without metadata in the bundle, fall back to the loose JSON file
            // next to the mod assembly.
            if (string.IsNullOrEmpty(metadataJson))
                metadataJson = TryLoadLooseMetadataJson();

            if (string.IsNullOrEmpty(metadataJson))
            {
                LogWarning("Paired action catalog missing from bundle and loose file: bundy_paired_actions.");
                return;
            }

            BundyPairedActionCatalogData data;
            try { data = JsonUtility.FromJson<BundyPairedActionCatalogData>(metadataJson); }
            catch (Exception ex)
            {
                LogWarning("Paired action catalog parse failed: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            // Text with no actions array, or an empty one, counts as a failed load and only logs a
            // warning.
            if (data == null || data.actions == null || data.actions.Length == 0)
            {
                LogWarning("Paired action catalog is empty.");
                return;
            }

            int warningCount = 0;
            for (int i = 0; i < data.actions.Length; i++)
            {
                BundyPairedActionDefinition action = data.actions[i];
                // Entries with no id are skipped. A repeated id replaces the earlier entry, though
                // the warnings of every processed entry still add to the total.
                if (action == null ||
                    string.IsNullOrEmpty(action.id)) { continue; }
                ActionsById[action.id] = action;
                warningCount += action.warnings != null ? action.warnings.Length : 0;
            }

            LogInfo($"Paired action catalog loaded: actions={ActionsById.Count}, " +
                    $"schema={data.schemaVersion}, generatedAtUtc={data.generatedAtUtc}, warnings={warningCount}.");
        }

        internal static bool TryGet(string actionId,
                                    out BundyPairedActionDefinition action)
        {
            // Null or empty ids return false before the lookup, since Dictionary throws on a null
            // key.
            if (string.IsNullOrEmpty(actionId))
            {
                action = null;
                return false;
            }
            return ActionsById.TryGetValue(actionId, out action);
        }

        // Reads the catalog JSON placed next to the mod assembly, without a second
        // AssetBundle load.
        static string TryLoadLooseMetadataJson()
        {
            try
            {
                // Any path or IO error below is caught and reported. A bad loose file only yields
                // null, and Register then logs the catalog as missing.
                string modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(modDir))
                    return null;

                string metadataPath = Path.Combine(modDir, "bundy_paired_actions.json");
                if (!File.Exists(metadataPath))
                    return null;

                string json = File.ReadAllText(metadataPath);
                LogInfo($"Paired action catalog loaded from loose file: {metadataPath}");
                return json;
            }
            catch (Exception ex)
            {
                LogWarning("Paired action catalog loose file load failed: " +
                           ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        static void LogInfo(string message)
        {
            // Messages are dropped while the plugin logger is unset, and each one gets a [Bundy]
            // prefix.
            if (BundyPlugin.Log != null)
                BundyPlugin.Log.LogInfo("[Bundy] " + message);
        }

        static void LogWarning(string message)
        {
            if (BundyPlugin.Log != null)
                BundyPlugin.Log.LogWarning("[Bundy] " + message);
        }
    }

    /// <summary>
    /// JsonUtility fills only public fields whose names match the JSON keys exactly, so renaming a
    /// field stops it loading.
    /// </summary>
    [Serializable]
    internal sealed class BundyPairedActionCatalogData
    {
        public int schemaVersion;
        public string generatedAtUtc;
        public BundyPairedActionDefinition[] actions;
    }

    [Serializable]
    internal sealed class BundyPairedActionDefinition
    {
        public string id;
        public float duration;
        public string[] attackerSequence;
        public string[] warnings;
    }
}
