/*
 * Loads the saw effect prefabs from an asset bundle beside the plugin assembly. The bundle is
 * loaded only if its SHA-256 matches the value stored in the assembly's metadata. Loading runs at
 * most once and is all-or-nothing. A missing file, a hash mismatch, an open failure, a missing
 * address or an exception leaves Ready false, clears the prefab table and unloads the bundle, so
 * every accessor returns null. The same file also holds a name-based test for the body-skin
 * material and a Harmony prefix that sends spike-trap slams on Bundy to the owning AI.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using TelviVia.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundySawFxAssets
    {
        internal const string BundleFileName = "zenririx-stranger-saw-fx.bundle";
        internal const string BundleShaKey = "BundySawFxBundleSha256";
        const int HashReadBufferBytes = 64 * 1024;
        const int ContactCount = 3;
        /// <summary>
        /// Chop-mark prefabs start right after the contact prefabs in AddressNames.
        /// </summary>
        const int ChopMarkFirst = ContactCount;
        const int ExhaustIndex = 9;
        const int GlowIndex = 10;
        /// <summary>
        /// Order matters. Entries 0–2 are read by Contact using the enum value minus one. Entries
        /// 3–8 are read by ChopMark as one pair per material. Entries 9 and 10 are read through
        /// ExhaustIndex and GlowIndex.
        /// </summary>
        static readonly string[] AddressNames =
        {
            "StrangerSaw_Contact_Metal",
            "StrangerSaw_Contact_Concrete",
            "StrangerSaw_Contact_Wood",
            "StrangerSaw_ChopMark_Default_01",
            "StrangerSaw_ChopMark_Default_02",
            "StrangerSaw_ChopMark_Metal_01",
            "StrangerSaw_ChopMark_Metal_02",
            "StrangerSaw_ChopMark_Wood_01",
            "StrangerSaw_ChopMark_Wood_02",
            "StrangerSaw_Exhaust",
            "StrangerSaw_EngineGlow"
        };
        static readonly GameObject[] Prefabs = new GameObject[AddressNames.Length];
        static bool _attempted;

        internal static bool Ready { get; private set; }

        internal static GameObject Exhaust => Ready ? Prefabs[ExhaustIndex] : null;
        internal static GameObject EngineGlow => Ready ? Prefabs[GlowIndex] : null;

        internal static GameObject Contact(BundySawContactMaterial material)
        {
            // Enum value 1 maps to index 0. Any value outside 1..3 falls outside the range and
            // gives null.
            int material_n = (byte)material - 1;
            return Ready && material_n >= 0 && material_n < ContactCount ? Prefabs[material_n] : null;
        }

        /// <summary>
        /// Concrete uses the pair at 3–4, Metal 5–6 and Wood 7–8; variant &amp; 1 picks within the
        /// pair. For example, Wood with variant 5 gives 3 + 2*2 + 1 = 8. Any other material gives
        /// null even when the bundle is loaded.
        /// </summary>
        internal static GameObject ChopMark(BundySawContactMaterial material, int variant)
        {
            int material_index;
            switch (material)
            {
                case BundySawContactMaterial.Concrete: material_index = 0; break;
                case BundySawContactMaterial.Metal: material_index = 1; break;
                case BundySawContactMaterial.Wood: material_index = 2; break;
                default: return null;
            }
            return Ready ? Prefabs[ChopMarkFirst + (material_index * 2) + (variant & 1)] : null;
        }

        internal static void Load()
        {
            if (_attempted)
            {
                return;
            }
            // Set before any work, so a failed load is not retried on later calls.
            _attempted = true;
            AssetBundle bundle = null;
            string actual = string.Empty;
            string problem;
            try
            {
                string directory = Path.GetDirectoryName(typeof(BundySawFxAssets).Assembly.Location);
                string path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, BundleFileName);
                if (path == null || !File.Exists(path))
                {
                    BundyPlugin.Log.LogWarning("[Bundy] " + BundleFileName + " not found; the Stranger runs without saw contact particles, chop marks, exhaust or engine glow.");
                    return;
                }
                // Open can assign bundle before it fails, so the rejection path below can still
                // unload it.
                problem = Open(path, ref bundle, out actual);
            }
            catch (Exception error)
            {
                // An exception thrown partway through Open may leave some prefabs filled; the
                // clear below drops them.
                problem = error.GetType().Name + ": " + error.Message;
            }
            if (problem == null)
            {
                Ready = true;
                BundyPlugin.Log.LogInfo("[Bundy] " + BundleFileName + " loaded: " + AddressNames.Length + " addresses, SHA-256 " + actual + ".");
                return;
            }
            // Prefabs is cleared even though Ready is false, so no partly loaded prefab reference
            // stays alive.
            Array.Clear(Prefabs, 0, Prefabs.Length);
            BundyPlugin.Log.LogWarning("[Bundy] " + BundleFileName + " rejected (" + problem + ")" + Unload(bundle) + "; the Stranger runs without saw contact particles, chop marks, exhaust or engine glow.");
        }

        /// <summary>
        /// The hash is checked before AssetBundle.LoadFromFile, so a wrong file is never opened. A
        /// null return means success; any string describes the reason for rejection.
        /// </summary>
        static string Open(string path, ref AssetBundle bundle, out string actual)
        {
            actual = string.Empty;
            string expected = ExpectedSha256();
            // Without a stored hash in the build, every bundle is rejected.
            if (expected.Length == 0)
            {
                return "this build carries no expected SHA-256";
            }
            actual = ComputeSha256(path);
            // ComputeSha256 returns uppercase hex, so the comparison ignores case to accept a
            // lowercase stored value.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return "stale bundle: SHA-256 " + actual + ", this build expects " + expected;
            }
            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                return "could not be opened as an AssetBundle";
            }
            for (int index = 0; index < AddressNames.Length; index++)
            {
                Prefabs[index] = bundle.LoadAsset<GameObject>(AddressNames[index]);
            }
            // Lists every address that did not resolve to a GameObject, not only the first one.
            string missing = string.Join(", ", AddressNames.Where((_, i) => Prefabs[i] == null));
            return missing.Length > 0 ? "missing addresses: " + missing : null;
        }

        static string Unload(AssetBundle bundle)
        {
            if (bundle == null)
            {
                return string.Empty;
            }
            try
            {
                // Passing true also destroys objects already loaded from the bundle, so the
                // cleared prefab entries cannot point at live assets.
                bundle.Unload(true);
                return string.Empty;
            }
            catch (Exception error)
            {
                // A failure to unload is added to the rejection warning instead of being thrown.
                return " (unloading it threw " + error.GetType().Name + ": " + error.Message + ")";
            }
        }

        static string ExpectedSha256()
        {
            // The first metadata entry whose key matches exactly wins; a null value counts as
            // absent.
            foreach (AssemblyMetadataAttribute metadata in typeof(BundySawFxAssets).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (string.Equals(metadata.Key, BundleShaKey, StringComparison.Ordinal))
                {
                    return metadata.Value ?? string.Empty;
                }
            }
            return string.Empty;
        }

        static string ComputeSha256(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HashReadBufferBytes))
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter writes "AB-CD-…" style hex; removing the dashes gives the
                // 64-character uppercase form.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }

    public static class BundySkinMaterialDiagnostics
    {
        /// <summary>
        /// Returns true when the renderer or material name contains any of the listed fragments,
        /// ignoring case. Null inputs and null names never match.
        /// </summary>
        internal static bool IsBundyBodySkinMaterial(Renderer renderer, Material material)
        {
            if (renderer == null || material == null)
            {
                return false;
            }
            string rendererName = renderer.name ?? string.Empty;
            string materialName = material.name ?? string.Empty;
            return rendererName.IndexOf("Bundy_WorkingMesh_REWEIGHT_ME", StringComparison.OrdinalIgnoreCase) >= 0
                   || rendererName.IndexOf("Bundy_WorkingMesh", StringComparison.OrdinalIgnoreCase) >= 0
                   || rendererName.IndexOf("_R33_Bundy_Body", StringComparison.OrdinalIgnoreCase) >= 0
                   || rendererName.IndexOf("_R27_Bundy_Body", StringComparison.OrdinalIgnoreCase) >= 0
                   || materialName.IndexOf("Bundy_Mat", StringComparison.OrdinalIgnoreCase) >= 0
                   || materialName.IndexOf("Bundy_AccuRig", StringComparison.OrdinalIgnoreCase) >= 0
                   || materialName.IndexOf("Bundy_R27_Skin", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    [HarmonyPatch]
    internal static class BundySpikeTrapPatch
    {
        /// <summary>
        /// Always returns true, so the patch is applied; the log line confirms it at startup.
        /// </summary>
        static bool Prepare()
        {
            BundyPlugin.Log?.LogInfo("[Bundy] BundySpikeTrapPatch applied: SpikeRoofTrap.OnTriggerStay prefix is live (#318 spike trap knockdown).");
            return true;
        }

        [HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.OnTriggerStay))]
        [HarmonyPrefix]
        static bool PreOnTriggerStay(SpikeRoofTrap __instance, Collider other)
        {
            if (__instance == null || other == null)
            {
                return true;
            }
            // Only a trap that is armed and slamming down counts. The trap must also be at least
            // 0.75 s of real time past its timeSinceMovingUp mark. Anything else falls through to
            // the original logic.
            if (!__instance.trapActive || !__instance.slammingDown || Time.realtimeSinceStartup - __instance.timeSinceMovingUp < 0.75f)
            {
                return true;
            }
            EnemyAICollisionDetect collider = other.gameObject.GetComponent<EnemyAICollisionDetect>();
            // Colliders that do not belong to a Bundy AI keep the trap's normal behaviour.
            if (collider == null || !(collider.mainScript is Escalations.Bundy.AI.BundyAIBase bundy))
            {
                return true;
            }
            // On non-owners, or when Bundy is dead, the trap is still blocked from acting on
            // Bundy, so only the owner applies the knockdown.
            if (!bundy.IsOwner || bundy.isEnemyDead)
            {
                return false;
            }
            bundy.OnSpikeTrapSlam(__instance);
            return false;
        }
    }
}
