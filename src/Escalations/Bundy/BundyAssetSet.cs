/*
 * Finds three asset bundles beside the plugin assembly, hashes and opens each one, and pulls the
 * chainsaw prefab, the alt-blood material and the employee and sack prefabs out of them. The
 * gathered facts go to BundyAssetValidation.Evaluate, which returns a verdict. On acceptance the
 * loaded objects are published through the static properties and Ready becomes true. On rejection
 * or any exception every property is cleared, all opened bundles are unloaded and one error line
 * is logged. Only Load writes this shared state, so callers should check Ready or Load's return
 * value before using the prefabs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy;

// Asset-set validation. Primary: bundy.bundle (chainsaw, alt-blood material).
// Sibling bundles supply the employee and sack prefabs when bundy.bundle lacks
// them; a missing bundle or prefab rejects the whole set. Expected SHA-256
// values come from <AssemblyMetadata> and guard against stale bundles.
internal static class BundyAssetSet
{
    /// <summary>
    /// Keys looked up in the assembly's AssemblyMetadata attributes; if the build lacks a key, the
    /// expected hash is empty, and validation reports that as a failure.
    /// </summary>
    internal const string MainBundleShaKey = "BundyBundleSha256";
    internal const string EmployeeBundleShaKey = "BundyEmployeeBundleSha256";
    internal const string SackBundleShaKey = "BundySackBundleSha256";
    /// <summary>
    /// FileStream buffer used while hashing, 64 KiB.
    /// </summary>
    private const int HashReadBufferBytes = 65536;

    /// <summary>
    /// True only after a fully accepted Load; a rejected or failed Load resets it to false and sets
    /// the four object properties to null.
    /// </summary>
    internal static bool Ready { get; private set; }
    internal static AssetBundle? MainBundle { get; private set; }
    internal static GameObject? ChainsawPrefab { get; private set; }
    internal static GameObject? EmployeePrefab { get; private set; }
    internal static GameObject? SackPrefab { get; private set; }
    /// <summary>
    /// Measured from the start of Load up to the verdict or exception, so it excludes the time
    /// spent logging.
    /// </summary>
    internal static double LoadMilliseconds { get; private set; }

    internal static bool Load()
    {
        Stopwatch loadTimer = Stopwatch.StartNew();
        string? folder = Path.GetDirectoryName(typeof(BundyAssetSet).Assembly.Location);
        IEnumerable<AssemblyMetadataAttribute> metadata = typeof(BundyAssetSet).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
        // Declared outside the try so that the cleanup after the catch can still unload any
        // bundles opened before an exception.
        AssetBundle? mainBundle = null;
        AssetBundle? employeeBundle = null;
        AssetBundle? sackBundle = null;
        string? employeeSource = null;
        string? sackSource = null;
        string? rejection = null;
        string diagnostics;
        try
        {
            BundyAssetFacts facts = new BundyAssetFacts();
            facts.MainBundle = Inspect(folder, BundyAssetValidation.MainBundleFileName, ExpectedSha256(metadata, MainBundleShaKey), out mainBundle);
            facts.EmployeeBundle = Inspect(folder, BundyAssetValidation.EmployeeBundleFileName, ExpectedSha256(metadata, EmployeeBundleShaKey), out employeeBundle);
            facts.SackBundle = Inspect(folder, BundyAssetValidation.SackBundleFileName, ExpectedSha256(metadata, SackBundleShaKey), out sackBundle);
            // A bundle that failed to open leaves every fact about its contents false; Evaluate
            // reads these facts only for an opened bundle, so the open failure is not reported
            // twice.
            GameObject? chainsawPrefab = mainBundle == null ? null : mainBundle.LoadAsset<GameObject>(BundyAssetValidation.ChainsawPrefabName);
            facts.ChainsawPrefabFound = chainsawPrefab != null;
            facts.ChainsawHasNetworkObject = chainsawPrefab != null && chainsawPrefab.GetComponent<Unity.Netcode.NetworkObject>() != null;
            facts.ChainsawHasAI = chainsawPrefab != null && chainsawPrefab.GetComponent<BundyAIChainsaw>() != null;
            facts.AltBloodMaterialFound = mainBundle != null && mainBundle.LoadAsset<Material>(BundyAssetValidation.AltBloodMaterialName) != null;
            // Each prefab is tried in bundy.bundle first and then in its own sibling bundle; the
            // out value names the source bundle, for the success log.
            GameObject? employeePrefab = LoadByName(mainBundle, employeeBundle, BundyAssetValidation.EmployeePrefabName,
                BundyAssetValidation.EmployeeBundleFileName, out employeeSource);
            GameObject? sackPrefab = LoadByName(mainBundle, sackBundle, BundyAssetValidation.SackPrefabName,
                BundyAssetValidation.SackBundleFileName, out sackSource);
            // If the sack prefab is not found by its asset name, the sack bundle's asset paths are
            // scanned instead; sackSource already names the sack bundle, so the log stays
            // accurate.
            if (sackPrefab == null && sackBundle != null)
            {
                sackPrefab = LoadByAssetPath(sackBundle, BundyAssetValidation.SackPrefabAssetPathSuffix);
            }
            facts.EmployeePrefabFound = employeePrefab != null;
            facts.SackPrefabFound = sackPrefab != null;

            // Evaluate throws if any bundle facts are null, which cannot happen here because all
            // three Inspect calls assign them.
            BundyAssetVerdict verdict = BundyAssetValidation.Evaluate(facts);
            LoadMilliseconds = loadTimer.Elapsed.TotalMilliseconds;
            if (!verdict.Accepted)
            {
                rejection = verdict.ErrorMessage;
            }
            else
            {
                // Properties are assigned only on acceptance, so a rejected set never exposes
                // partly valid objects.
                MainBundle = mainBundle;
                ChainsawPrefab = chainsawPrefab;
                EmployeePrefab = employeePrefab;
                SackPrefab = sackPrefab;
                Ready = true;
                // Each actual digest is cut by Short, so a 64-digit hash is logged as its first 12
                // digits.
                BundyPlugin.Log.LogInfo(string.Format(
                    "[Bundy] Asset set validated in {0:F0} ms: {1} {2}, {3} {4}, {5} {6}; employee prefab from {7}, sack prefab from {8}.",
                    LoadMilliseconds, facts.MainBundle.FileName, Short(facts.MainBundle.ActualSha256),
                    facts.EmployeeBundle.FileName, Short(facts.EmployeeBundle.ActualSha256),
                    facts.SackBundle.FileName, Short(facts.SackBundle.ActualSha256), employeeSource, sackSource));
                return true;
            }
        }
        catch (Exception ex)
        {
            LoadMilliseconds = loadTimer.Elapsed.TotalMilliseconds;
            // Worded like a BundyAssetVerdict message with a single failure, so both rejection
            // paths read alike in the log.
            rejection = "Bundy asset set rejected (1 failure(s)); the Stranger is not registered: loading threw " + ex.GetType().Name + ": " + ex.Message + ".";
        }

        Ready = false;
        MainBundle = null;
        ChainsawPrefab = null;
        EmployeePrefab = null;
        SackPrefab = null;
        // Unload(true) also destroys assets already loaded from the bundles, including the prefabs
        // fetched above; unload errors are appended to the log line instead of being thrown.
        diagnostics = Unload(mainBundle) + Unload(employeeBundle) + Unload(sackBundle);
        BundyPlugin.Log.LogError(string.Format(
            "[Bundy] {0} Plugin directory: '{1}'; checked in {2:F0} ms.{3}",
            rejection, folder, LoadMilliseconds, diagnostics));
        return false;
    }


    /// <summary>
    /// An empty or null plugin directory counts as an absent file. The file is hashed before it is
    /// opened, and an unreadable file yields an empty actual hash, which CheckBundle reports.
    /// </summary>
    private static BundyBundleFacts Inspect(string? directory, string fileName, string? expectedSha256, out AssetBundle? bundle)
    {
        bundle = null;
        string? path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory!, fileName);
        BundyBundleFacts facts = new BundyBundleFacts { FileName = fileName, FilePresent = path != null && File.Exists(path), ExpectedSha256 = expectedSha256 ?? string.Empty, ActualSha256 = string.Empty };
        if (!facts.FilePresent)
        {
            return facts;
        }

        facts.ActualSha256 = ComputeSha256(path!);
        bundle = AssetBundle.LoadFromFile(path!);
        facts.Opened = bundle != null;
        return facts;
    }

    /// <summary>
    /// When the main bundle lacks the prefab, source is set to the sibling file name even if the
    /// sibling is null or also lacks it; only the success log reads it.
    /// </summary>
    private static GameObject? LoadByName(AssetBundle? main, AssetBundle? sidecar, string prefabName, string sidecarFileName, out string source)
    {
        GameObject? found = main == null ? null : main.LoadAsset<GameObject>(prefabName);
        if (found != null)
        {
            source = BundyAssetValidation.MainBundleFileName;
            return found;
        }
        source = sidecarFileName;
        if (sidecar == null)
        {
            return null;
        }
        return sidecar.LoadAsset<GameObject>(prefabName);
    }

    private static GameObject? LoadByAssetPath(AssetBundle bundle, string assetPathSuffix)
    {
        // Unity returns full asset paths here; the suffix starts with a slash, so it matches a
        // whole file name, case-insensitively, and the first match wins.
        string[] names = bundle.GetAllAssetNames();
        foreach (string name in names)
        {
            if (name.EndsWith(assetPathSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return bundle.LoadAsset<GameObject>(name);
            }
        }
        return null;
    }

    /// <summary>
    /// The first entry whose key matches ordinally wins; a missing key or a null value gives an
    /// empty string.
    /// </summary>
    private static string ExpectedSha256(IEnumerable<AssemblyMetadataAttribute> metadata, string key)
    {
        foreach (AssemblyMetadataAttribute entry in metadata)
        {
            if (string.Equals(entry.Key, key, StringComparison.Ordinal))
            {
                return entry.Value ?? string.Empty;
            }
        }
        return string.Empty;
    }

    private static string ComputeSha256(string path)
    {
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HashReadBufferBytes))
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(stream);
                // BitConverter writes uppercase hex pairs joined by dashes; removing the dashes
                // leaves 64 characters, which validation compares case-insensitively.
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only I/O and access errors become an empty hash; any other exception propagates to
            // Load's catch.
            return string.Empty;
        }
    }

    private static string Short(string sha256)
    {
        return sha256.Length <= 12 ? sha256 : sha256.Substring(0, 12);
    }

    /// <summary>
    /// Returns an error fragment instead of throwing, so one failing unload does not stop the
    /// remaining bundles from being unloaded.
    /// </summary>
    private static string Unload(AssetBundle? bundle)
    {
        if (bundle == null)
        {
            return string.Empty;
        }
        try
        {
            bundle.Unload(true);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return " Unloading a bundle threw " + ex.GetType().Name + ": " + ex.Message + ".";
        }
    }
}
