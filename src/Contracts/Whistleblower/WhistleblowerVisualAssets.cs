/*
 * Loads a bundle once from a given path and validates it: a humanoid prefab with an Animator, an
 * avatar with the exact expected name, and twelve clips looked up through Address. Only when every
 * check passes does Ready become true and Clip start returning clips. Any rejection unloads the
 * bundle and clears the prefab and clips. Because _attempted is set first, neither a rejection nor
 * a missing file is retried.
 */
using System;
using System.IO;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Whistleblower
{
    // The Unity bundle holds a humanoid prefab, its avatar, and the twelve clips.
    internal static class WhistleblowerVisualAssets
    {
        internal const string FileName = "zenririx-whistleblower.bundle";
        /// <summary>
        /// Must equal the number of WhistleblowerClip values that Address maps, because Accept
        /// casts each index 0 to 11 to the enum.
        /// </summary>
        internal const int ClipCount = 12;

        private const string PrefabName = "WhistleblowerVanillaRig";
        private const string AvatarName = "WhistleblowerVanillaAvatar";

        private static bool _attempted;
        private static AssetBundle _bundle;

        internal static GameObject Prefab { get; private set; }

        internal static bool Ready { get; private set; }

        internal static bool LoadAttempted => _attempted;

        /// <summary>
        /// Any enum value outside the twelve cases throws ArgumentOutOfRangeException.
        /// </summary>
        internal static string Address(WhistleblowerClip clip)
        {
            switch (clip)
            {
                case WhistleblowerClip.Idle: return "WhistleblowerVanilla_Idle1";
                case WhistleblowerClip.CombatIdle: return "WhistleblowerVanilla_CombatIdle";
                case WhistleblowerClip.Walk: return "WhistleblowerVanilla_Walk";
                case WhistleblowerClip.Sprint: return "WhistleblowerVanilla_Sprint";
                case WhistleblowerClip.PunchLeft: return "WhistleblowerVanilla_PunchLeft";
                case WhistleblowerClip.PunchRight: return "WhistleblowerVanilla_PunchRight";
                case WhistleblowerClip.Evade: return "WhistleblowerVanilla_Evade";
                case WhistleblowerClip.Hurt: return "WhistleblowerVanilla_Hurt1";
                case WhistleblowerClip.Stumble: return "WhistleblowerVanilla_Stumble";
                case WhistleblowerClip.CrawlBackward: return "WhistleblowerVanilla_CrawlBackward";
                case WhistleblowerClip.GetUp: return "WhistleblowerVanilla_GetUp";
                case WhistleblowerClip.Die: return "WhistleblowerVanilla_Die";
            }

            throw new ArgumentOutOfRangeException(nameof(clip), clip, null);
        }

        /// <summary>
        /// Returns null before Ready is set or when the index is out of range.
        /// </summary>
        internal static AnimationClip Clip(WhistleblowerClip clip)
        {
            int index = (int)clip;
            return Ready && index >= 0 && index < ClipCount ? Clips[index] : null;
        }

        internal static void Load(string bundlePath)
        {
            if (_attempted)
            {
                return;
            }

            _attempted = true;
            if (string.IsNullOrEmpty(bundlePath) || !File.Exists(bundlePath))
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] {FileName} not found at '{bundlePath}'; the Whistleblower will not register.");
                return;
            }

            AssetBundle bundle = null;
            string rejection;
            try
            {
                bundle = AssetBundle.LoadFromFile(bundlePath);
                // A bundle that fails to open and an Accept rejection share one path; Accept
                // returns null on success and a reason string otherwise.
                rejection = bundle == null ? "the bundle could not be opened" : Accept(bundle);
            }
            catch (Exception error)
            {
                rejection = error.GetType().Name + ": " + error.Message;
            }

            if (rejection != null)
            {
                if (bundle != null)
                {
                    // Unload(true) also destroys assets already loaded from the bundle, including
                    // clips Accept may have stored, which is why the array is cleared next.
                    bundle.Unload(true);
                }

                Prefab = null;
                Array.Clear(Clips, 0, ClipCount);
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Whistleblower vanilla rig rejected from {FileName}: {rejection}; the Whistleblower will not register.");
                return;
            }

            _bundle = bundle;
            Ready = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Whistleblower vanilla rig loaded from {FileName}: prefab '{PrefabName}', {ClipCount} clips.");
        }

        private static string Accept(AssetBundle bundle)
        {
            var prefab = bundle.LoadAsset<GameObject>(PrefabName);
            if (prefab == null)
            {
                return $"prefab '{PrefabName}' is missing";
            }

            // The Animator is looked for on the root first, then in children, including inactive
            // ones.
            Animator animator = prefab.GetComponent<Animator>();
            if (animator == null)
            {
                animator = prefab.GetComponentInChildren<Animator>(true);
            }

            if (animator == null)
            {
                return $"prefab '{PrefabName}' has no Animator";
            }

            Avatar avatar = animator.avatar;
            // The avatar must be valid, humanoid and named exactly (ordinal comparison) as
            // expected.
            if (avatar == null || !avatar.isValid || !avatar.isHuman || !string.Equals(avatar.name, AvatarName, StringComparison.Ordinal))
            {
                return $"prefab '{PrefabName}' needs the valid humanoid avatar '{AvatarName}' (found '{(avatar != null ? avatar.name : "none")}')";
            }

            for (int index = 0; index < ClipCount; index++)
            {
                string address = Address((WhistleblowerClip)index);
                var clip = bundle.LoadAsset<AnimationClip>(address);
                if (clip == null)
                {
                    return $"clip '{address}' is missing";
                }

                if (clip.legacy)
                {
                    return $"clip '{address}' is a legacy clip";
                }

                if (!clip.humanMotion)
                {
                    return $"clip '{address}' is not humanoid";
                }

                // A clip must be longer than 0.05 s, so a clip of exactly 0.050 s is rejected.
                if (clip.length <= 0.05f)
                {
                    return $"clip '{address}' is {clip.length:0.000} s long";
                }

                // Clips are stored as each one passes, so a later failure leaves earlier entries
                // set until Load clears them.
                Clips[index] = clip;
            }

            // Prefab is set only after every clip has passed.
            Prefab = prefab;
            return null;
        }

        private static readonly AnimationClip[] Clips = new AnimationClip[ClipCount];
    }
}
