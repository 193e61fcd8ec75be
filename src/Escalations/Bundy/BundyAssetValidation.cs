/*
 * Turns plain facts about the three bundles and their contents into a verdict that lists every
 * failure found, so one load reports all of its problems at once. BundyAssetSet fills
 * BundyAssetFacts. Evaluate checks each bundle's presence, digest and openability, then checks
 * contents only for bundles that opened. BundyAssetVerdict formats the collected failures into one
 * message, and an empty list means accepted.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Escalations.Bundy;

// Pure managed facts: UnityEngine.AssetBundle remains confined to BundyAssetSet,
// so the rejection policy can be evaluated without a Unity native runtime.
internal sealed class BundyBundleFacts
{
    internal string? FileName;
    internal bool FilePresent;
    internal string? ExpectedSha256;
    internal string? ActualSha256;
    /// <summary>
    /// Stays false for an absent file, because Inspect opens only a present one.
    /// </summary>
    internal bool Opened;
}

/// <summary>
/// Evaluate throws unless all three bundle facts are non-null.
/// </summary>
internal sealed class BundyAssetFacts
{
    internal BundyBundleFacts? MainBundle;
    internal BundyBundleFacts? EmployeeBundle;
    internal BundyBundleFacts? SackBundle;
    internal bool ChainsawPrefabFound;
    internal bool ChainsawHasNetworkObject;
    internal bool ChainsawHasAI;
    internal bool AltBloodMaterialFound;
    /// <summary>
    /// Set whether the prefab came from bundy.bundle or from its sibling bundle; validation does
    /// not distinguish the source.
    /// </summary>
    internal bool EmployeePrefabFound;
    internal bool SackPrefabFound;
}

internal sealed class BundyAssetVerdict
{
    /// <summary>
    /// Failures appear in the order Evaluate added them; for example, two failures a and b give
    /// "Bundy asset set rejected (2 failure(s)); the Stranger is not registered: a; b.".
    /// </summary>
    internal BundyAssetVerdict(IReadOnlyList<string> failures)
    {
        Failures = failures;
        ErrorMessage = failures.Count == 0
            ? string.Empty
            : string.Format("Bundy asset set rejected ({0} failure(s)); the Stranger is not registered: ", failures.Count)
                + string.Join("; ", failures) + ".";
    }

    /// <summary>
    /// Derived from the list, so it always agrees with ErrorMessage being empty.
    /// </summary>
    internal bool Accepted => Failures.Count == 0;
    internal IReadOnlyList<string> Failures { get; }
    internal string ErrorMessage { get; }
}

internal static class BundyAssetValidation
{
    internal const string MainBundleFileName = "bundy.bundle";
    internal const string EmployeeBundleFileName = "zenririx-stranger-employee.bundle";
    internal const string SackBundleFileName = "zenririx-bundy-sack.bundle";
    internal const string ChainsawPrefabName = "BundyChainsaw";
    internal const string AltBloodMaterialName = "ChainsawMatAltBlood";
    internal const string EmployeePrefabName = "ZENRIRIX_StrangerEmployee";
    internal const string SackPrefabName = "ZENRIRIX_StrangerSack";
    /// <summary>
    /// The leading slash makes the suffix match a whole asset file name at the end of a bundle
    /// path.
    /// </summary>
    internal const string SackPrefabAssetPathSuffix = "/zenririx_strangersack.prefab";

    internal static BundyAssetVerdict Evaluate(BundyAssetFacts facts)
    {
        if (facts == null)
        {
            throw new ArgumentNullException(nameof(facts));
        }
        if (facts.MainBundle == null || facts.EmployeeBundle == null || facts.SackBundle == null)
        {
            throw new ArgumentException("Facts for all three Bundy bundles are required.", nameof(facts));
        }

        // Bundle-level checks run first for all three files, so missing, stale or unopenable files
        // appear before content failures in the message.
        List<string> failures = new List<string>();
        CheckBundle(facts.MainBundle, failures);
        CheckBundle(facts.EmployeeBundle, failures);
        CheckBundle(facts.SackBundle, failures);

        // Content checks are skipped for an unopened bundle because its open failure is already
        // listed and its contents could not be seen.
        if (facts.MainBundle.Opened)
        {
            if (!facts.ChainsawPrefabFound)
            {
                failures.Add("prefab '" + ChainsawPrefabName + "' is not in " + MainBundleFileName);
            }
            else
            {
                // Both component checks run, so a prefab that lacks both gets two entries.
                if (!facts.ChainsawHasNetworkObject)
                {
                    failures.Add("prefab '" + ChainsawPrefabName + "' is missing NetworkObject");
                }
                if (!facts.ChainsawHasAI)
                {
                    failures.Add("prefab '" + ChainsawPrefabName + "' is missing BundyAIChainsaw; " + MainBundleFileName + " must author it");
                }
            }
            if (!facts.AltBloodMaterialFound)
            {
                failures.Add("material '" + AltBloodMaterialName + "' is not in " + MainBundleFileName);
            }
        }
        // Keyed to the employee bundle having opened, even when the prefab itself came from
        // bundy.bundle.
        if (facts.EmployeeBundle.Opened && !facts.EmployeePrefabFound)
        {
            failures.Add("prefab '" + EmployeePrefabName + "' is in neither " + MainBundleFileName + " nor " + EmployeeBundleFileName);
        }
        if (facts.SackBundle.Opened && !facts.SackPrefabFound)
        {
            failures.Add("prefab '" + SackPrefabName + "' is in neither " + MainBundleFileName + " nor " + SackBundleFileName);
        }
        return new BundyAssetVerdict(failures);
    }

    private static void CheckBundle(BundyBundleFacts bundle, List<string> failures)
    {
        if (!bundle.FilePresent)
        {
            // Digest and open failures imply presence; one missing file is the diagnosis.
            failures.Add(bundle.FileName + " is missing beside the plugin");
            return;
        }
        // The digest checks form one chain, so each file gets at most one digest failure, while
        // the open check is separate; a present file that is stale and unopenable gets two
        // entries.
        if (string.IsNullOrEmpty(bundle.ExpectedSha256))
        {
            failures.Add(bundle.FileName + ": this build carries no expected SHA-256");
        }
        else if (string.IsNullOrEmpty(bundle.ActualSha256))
        {
            failures.Add(bundle.FileName + " could not be read to verify its SHA-256");
        }
        else if (!string.Equals(bundle.ActualSha256, bundle.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison above ignores case, so the expected value may be written in either
            // hex case.
            failures.Add("stale bundle " + bundle.FileName + ": SHA-256 " + bundle.ActualSha256 + ", this build expects " + bundle.ExpectedSha256);
        }
        if (!bundle.Opened)
        {
            failures.Add(bundle.FileName + " could not be opened as an AssetBundle");
        }
    }
}
