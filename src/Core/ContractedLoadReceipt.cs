/*
 * Reports a per-bundle load state for every asset bundle the contracts use, and recomputes it on
 * each call without storing anything. Bundles() reads the static ready and attempted flags that
 * the asset loader classes expose. It turns each one into a BundleState through InDir for files in
 * the plugin folder, or through AnimationBundle for animation bundles that may sit in several
 * folders. IsHeldByUnity answers "already loaded" by matching Unity's loaded bundles by internal
 * name instead of by file name. Rows come out in a fixed order of sixteen entries, which matches
 * the list's initial capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TelviVia.Assets;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations.Bundy;
using TelviVia.Escalations.BlacksiteRetrieval;
using ZENRIRIXCore.Diagnostics;
using UnityEngine;

namespace TelviVia.Core
{
    internal static class ContractedLoadReceipt
    {
        internal const string Tag = "MoonContracts.Receipt";

        /// <summary>
        /// Plugin subfolder that AnimationBundle searches as its third candidate location.
        /// </summary>
        private const string InteractionsAnimationFolder =
            "zenririx-ZENRIRIXInteractions";

        private const string PestLeverAnimationBundle =
            "zenririx-pestlever.animationbundle";

        private const string BundyVictimAnimationBundle =
            "zenririx-bundyvictim.animationbundle";

        private const string LguContractsBundle = "lgucontracts.bundle";
        private const string BlacksiteShipBundle = "blacksite-ship.bundle";
        private const string CongregantsBundle = "zenririx-congregants.bundle";
        private const string SeraphimBundle = "zenririx-seraphim.bundle";
        /// <summary>
        /// This name serves both as the file name checked on disk and as the internal bundle name
        /// matched against Unity's loaded bundles.
        /// </summary>
        private const string CongregationPropsInternalName =
            "zenririx-congregation-props.bundle";

        /// <summary>
        /// Internal bundle names are compared with AssetBundle.name, ignoring case, and differ from
        /// the file names on disk.
        /// </summary>
        private const string PestLeverInternalName =
            "y4ngzpestleveranimations";

        private const string BundyVictimInternalName =
            "zenririx-bundy-victim-finishers";

        internal static readonly string[] BridgedGuids =
        {
            "com.zenririx.upgrades",
            "com.zenririx.betterarmory",
            "com.zenririx.interactions",
            "com.zenririx.company.lethalcctv",
            "com.elitemastereric.coroner",
        };

        /// Per-bundle state.
        internal static IEnumerable<KeyValuePair<string, BundleState>>
            Bundles()
        {
            // The folder of the plugin assembly. A null directory becomes empty, so Path.Combine
            // then yields the bare file name, which resolves against the process's current
            // directory.
            string dir = Path.GetDirectoryName(
                typeof(ContractedLoadReceipt).Assembly.Location)
                ?? string.Empty;
            var rows = new List<KeyValuePair<string, BundleState>>(
                capacity: 16);

            // Whether the shared contract bundle is held in memory. The blacksite ship and
            // congregants rows also use it as their "attempted" flag, because their assets come
            // from the same loader.
            bool lgucHeld =
                TelviVia.Contracts._Shared
                .ContractAssetLoader.Bundle != null;
            // This row skips InDir: file presence comes from the loader's own BundleFileExists, so
            // this row never reports Pending.
            rows.Add(Row(LguContractsBundle,
                lgucHeld
                    ? BundleState.Loaded
                    : TelviVia.Contracts._Shared
                        .ContractAssetLoader.BundleFileExists
                        ? BundleState.LoadRefused
                        : BundleState.NotFound));

            rows.Add(Row("zenririx-whistleblower.bundle",
                InDir(dir, "zenririx-whistleblower.bundle",
                    WhistleblowerVisualAssets.Ready,
                    WhistleblowerVisualAssets.LoadAttempted)));

            rows.Add(Row(BlacksiteShipBundle,
                InDir(dir, BlacksiteShipBundle,
                    ContractAssetLoader.BlacksiteShipPrefab != null,
                    lgucHeld)));

            rows.Add(Row(CongregantsBundle,
                InDir(dir, CongregantsBundle,
                    ContractAssetLoader.CultistAssetsReady,
                    lgucHeld)));

            rows.Add(Row(SeraphimBundle,
                InDir(dir, SeraphimBundle,
                    ContractAssetLoader.SeraphimAssetsReady,
                    ContractAssetLoader.SeraphimSidecarAttempted)));

            rows.Add(Row("zenririx-shadow-raid-surfaces.bundle",
                InDir(dir, "zenririx-shadow-raid-surfaces.bundle",
                    ShadowRaidSurfaceAssets.BundleLoaded,
                    ShadowRaidSurfaceAssets.LoadAttempted)));

            rows.Add(Row("blacksite-equipment.bundle",
                InDir(dir, "blacksite-equipment.bundle",
                    BlacksiteEquipmentAssets.BundleLoaded,
                    BlacksiteEquipmentAssets.LoadAttempted)));

            rows.Add(Row("zenririx-slag-ingot.bundle",
                InDir(dir, "zenririx-slag-ingot.bundle",
                    ContractSlagIngotAssets.BundleLoaded,
                    ContractSlagIngotAssets.LoadAttempted)));

            rows.Add(Row("zenririx-contracted-audio.bundle",
                InDir(dir, "zenririx-contracted-audio.bundle",
                    CompressedContractAudio.BundleLoaded,
                    CompressedContractAudio.LoadAttempted)));

            // attempted is fixed at false, so this row can read Loaded, NotFound or Pending, never
            // LoadRefused.
            rows.Add(Row(CongregationPropsInternalName,
                InDir(dir, CongregationPropsInternalName,
                    IsHeldByUnity(CongregationPropsInternalName),
                    attempted: false)));

            // The Bundy set counts as attempted only once a positive load time has been recorded.
            bool bundyLoaded =
                BundyAssetSet.LoadMilliseconds > 0;

            // The three Bundy files share one ready flag and one attempted flag, so they differ
            // only when one of the files is missing on disk.
            rows.Add(Row("bundy.bundle",
                InDir(dir, "bundy.bundle",
                    BundyAssetSet.Ready, bundyLoaded)));

            rows.Add(Row("zenririx-stranger-employee.bundle",
                InDir(dir, "zenririx-stranger-employee.bundle",
                    BundyAssetSet.Ready, bundyLoaded)));

            rows.Add(Row("zenririx-bundy-sack.bundle",
                InDir(dir, "zenririx-bundy-sack.bundle",
                    BundyAssetSet.Ready, bundyLoaded)));

            // The saw effects count as attempted once the main Bundy set is ready.
            rows.Add(Row("zenririx-stranger-saw-fx.bundle",
                InDir(dir, "zenririx-stranger-saw-fx.bundle",
                    BundySawFxAssets.Ready, BundyAssetSet.Ready)));

            // PackDisabled acts as the refusal flag, so a disabled pack whose file exists reads
            // LoadRefused instead of Pending.
            rows.Add(Row(PestLeverAnimationBundle,
                AnimationBundle(dir, PestLeverAnimationBundle,
                    PestLeverInternalName,
                    PestControlLeverInteractionsBridge.PackDisabled)));

            rows.Add(Row(BundyVictimAnimationBundle,
                AnimationBundle(dir, BundyVictimAnimationBundle,
                    BundyVictimInternalName, refused: false)));

            return rows;
        }

        private static KeyValuePair<string, BundleState> Row(
            string file, BundleState state)
            => new KeyValuePair<string, BundleState>(file, state);

        /// <summary>
        /// Checks run in priority order: loaded wins even if the file is gone, a missing file gives
        /// NotFound, and a present file gives LoadRefused or Pending depending on attempted. For
        /// example, loaded=false with the file present and attempted=true gives LoadRefused.
        /// </summary>
        private static BundleState InDir(
            string dir, string file, bool loaded, bool attempted)
        {
            if (loaded) return BundleState.Loaded;
            if (!File.Exists(Path.Combine(dir, file)))
                return BundleState.NotFound;
            return attempted
                ? BundleState.LoadRefused
                : BundleState.Pending;
        }

        /// <summary>
        /// A bundle already held by Unity counts as Loaded without any disk check. Otherwise the
        /// first candidate folder that contains the file decides the state, and NotFound is
        /// returned only when no candidate folder has it.
        /// </summary>
        private static BundleState AnimationBundle(
            string dir, string file, string internalName, bool refused)
        {
            if (IsHeldByUnity(internalName))
                return BundleState.Loaded;

            // Search order: the TelviVia plugin folder, the assembly's folder, the interactions
            // folder, the plugins root, then the application base directory.
            string[] candidates =
            {
                Path.Combine(Paths.PluginPath, "zenririx-TelviVia"),
                dir,
                Path.Combine(Paths.PluginPath, InteractionsAnimationFolder),
                Paths.PluginPath,
                AppDomain.CurrentDomain.BaseDirectory,
            };

            foreach (string candidate in candidates)
            {
                if (!File.Exists(Path.Combine(candidate, file)))
                    continue;

                return refused
                    ? BundleState.LoadRefused
                    : BundleState.Pending;
            }

            return BundleState.NotFound;
        }

        /// <summary>
        /// Enumerates every bundle Unity currently has loaded on each call. Null entries are
        /// skipped, and the first case-insensitive name match returns true.
        /// </summary>
        private static bool IsHeldByUnity(string internalName)
        {
            foreach (AssetBundle bundle
                     in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle != null &&
                    string.Equals(
                        bundle.name,
                        internalName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
