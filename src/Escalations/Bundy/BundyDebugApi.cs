/*
 * Exposes debug controls for the Bundy. It reads and writes the config entries held by
 * BundyPlugin.ModConfig and acts on every BundyAIBase that the scene search finds. Getters fall
 * back to fixed defaults when the config or an entry is missing. Setters return quietly in that
 * case, and clamp numbers before storing them. The tint setters and ReapplySkinMaterials push new
 * values onto live instances through ReapplyTints. The decal methods query each instance and
 * return one summary string; on an exception they log a warning and return the message instead of
 * throwing.
 */
using BepInEx.Configuration;
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy
{
    public static class BundyDebugApi
    {
        /// <summary>
        /// Builds a single status line in a fixed order: instance count, grip solver state, head
        /// aim, then sprint. The head aim part is added only when the config exists, and the sprint
        /// part only when sprint is forced. A missing grip-solver entry is not "== true", so it
        /// reads as enabled. A missing head-aim entry is not "!= false", so it also reads as
        /// enabled.
        /// </summary>
        public static string GetStatus()
        {
            StringBuilder status = new StringBuilder();
            // The scene is searched on every call, so the count reflects the instances Unity finds
            // at that moment.
            BundyAIBase[] instances = UnityEngine.Object.FindObjectsOfType<BundyAIBase>();
            status.Append("live Bundy instances: ").Append(instances.Length);
            if (BundyPlugin.ModConfig == null)
            {
                status.Append("  (config unavailable)");
            }
            else if (BundyPlugin.ModConfig.ChainsawDisableGenericGripSolver?.Value == true)
            {
                status.Append("  grip solver: DISABLED (isolation)");
            }
            else
            {
                status.Append("  grip solver: enabled");
            }

            if (BundyPlugin.ModConfig != null)
            {
                status.Append(BundyPlugin.ModConfig.ChainsawHeadAimEnabled?.Value != false
                    ? "  head aim: enabled"
                    : "  head aim: DISABLED");
            }

            if (BundyPlugin.ModConfig?.ChainsawForceSprint?.Value == true)
            {
                status.Append("  sprint: FORCED");
            }

            return status.ToString();
        }

        /// <summary>
        /// Returns false when either the config or the entry is null.
        /// </summary>
        public static bool GetForceSprint()
            => BundyPlugin.ModConfig?.ChainsawForceSprint?.Value == true;

        public static void SetForceSprint(bool enabled)
        {
            // Calls made while the config or entry is missing are dropped rather than stored for
            // later.
            if (BundyPlugin.ModConfig?.ChainsawForceSprint == null)
            {
                return;
            }

            BundyPlugin.ModConfig.ChainsawForceSprint.Value = enabled;
        }

        public static string ForceDropJump()
        {
            if (BundyPlugin.ModConfig?.DropDownFollowForceTrigger == null)
            {
                return "drop jump: config unavailable.";
            }

            // The count is only reported back to the caller and does not gate the arming. With
            // live=0 the flag is still set, and this method never resets it.
            int liveBundyCount = UnityEngine.Object.FindObjectsOfType<BundyAIBase>().Length;
            BundyPlugin.ModConfig.DropDownFollowForceTrigger.Value = true;
            return $"drop jump: armed for the next eligible owner-authoritative Bundy; live={liveBundyCount}.";
        }

        /// <summary>
        /// Falls back to 7.65 when the entry is unavailable.
        /// </summary>
        public static float GetSprintSpeed()
            => BundyPlugin.ModConfig?.ChainsawSprintSpeed?.Value ?? 7.65f;

        public static void SetSprintSpeed(float metresPerSecond)
        {
            if (BundyPlugin.ModConfig?.ChainsawSprintSpeed == null)
            {
                return;
            }

            // Clamps the value into 4.25..12 before storing it. For example, 15 is stored as 12
            // and 2 is stored as 4.25.
            BundyPlugin.ModConfig.ChainsawSprintSpeed.Value =
                Mathf.Clamp(metresPerSecond, 4.25f, 12.0f);
        }

        public static float GetElbowsOutDegrees()
            => BundyPlugin.ModConfig?.ChainsawArmElbowsOutDegrees?.Value ?? 0f;

        public static void SetElbowsOutDegrees(float degrees)
        {
            if (BundyPlugin.ModConfig?.ChainsawArmElbowsOutDegrees == null)
            {
                return;
            }

            // Clamps into -30..30, so an input of -45 is stored as -30.
            BundyPlugin.ModConfig.ChainsawArmElbowsOutDegrees.Value =
                Mathf.Clamp(degrees, -30.0f, 30.0f);
        }

        /// <summary>
        /// Defaults to true, which matches how GetStatus reports a missing entry.
        /// </summary>
        public static bool GetHeadAimEnabled()
            => BundyPlugin.ModConfig?.ChainsawHeadAimEnabled?.Value ?? true;

        public static void SetHeadAimEnabled(bool enabled)
        {
            if (BundyPlugin.ModConfig?.ChainsawHeadAimEnabled == null)
            {
                return;
            }

            BundyPlugin.ModConfig.ChainsawHeadAimEnabled.Value = enabled;
        }

        public static float GetHeadAimYawClampDegrees()
            => BundyPlugin.ModConfig?.ChainsawHeadAimYawClampDegrees?.Value ?? 60.0f;

        public static void SetHeadAimYawClampDegrees(float degrees)
        {
            if (BundyPlugin.ModConfig?.ChainsawHeadAimYawClampDegrees == null)
            {
                return;
            }

            // Clamps into 0..120, so an input of 150 is stored as 120.
            BundyPlugin.ModConfig.ChainsawHeadAimYawClampDegrees.Value =
                Mathf.Clamp(degrees, 0.0f, 120.0f);
        }

        public static float GetHeadAimPitchClampDegrees()
            => BundyPlugin.ModConfig?.ChainsawHeadAimPitchClampDegrees?.Value ?? 25.0f;

        public static void SetHeadAimPitchClampDegrees(float degrees)
        {
            if (BundyPlugin.ModConfig?.ChainsawHeadAimPitchClampDegrees == null)
            {
                return;
            }

            // Clamps into 0..60, so an input of 75 is stored as 60.
            BundyPlugin.ModConfig.ChainsawHeadAimPitchClampDegrees.Value =
                Mathf.Clamp(degrees, 0.0f, 60.0f);
        }

        /// <summary>
        /// Returns a new RGB array on each call. Each channel falls back to its own default
        /// independently of the others.
        /// </summary>
        public static float[] GetSkinTint()
        {
            var tint = new float[3];
            tint[0] = BundyPlugin.ModConfig?.ChainsawBodySkinTintR?.Value ?? 0.72f;
            tint[1] = BundyPlugin.ModConfig?.ChainsawBodySkinTintG?.Value ?? 0.81f;
            tint[2] = BundyPlugin.ModConfig?.ChainsawBodySkinTintB?.Value ?? 0.91f;
            return tint;
        }

        public static void SetSkinTint(float r, float g, float b)
        {
            if (BundyPlugin.ModConfig?.ChainsawBodySkinTintR == null)
            {
                return;
            }

            // Each channel is clamped into 0..3 on its own. For example, (4, 0.5, -1) is stored as
            // (3, 0.5, 0).
            BundyPlugin.ModConfig.ChainsawBodySkinTintR.Value = Mathf.Clamp(r, 0f, 3f);
            BundyPlugin.ModConfig.ChainsawBodySkinTintG.Value = Mathf.Clamp(g, 0f, 3f);
            BundyPlugin.ModConfig.ChainsawBodySkinTintB.Value = Mathf.Clamp(b, 0f, 3f);
            // The new values reach live instances right away. Any failure there is logged inside
            // ReapplyTints and not passed back to the caller.
            ReapplyTints();
        }

        public static float[] GetHairTint()
        {
            var tint = new float[3];
            tint[0] = BundyPlugin.ModConfig?.ChainsawHairTintR?.Value ?? 0.7f;
            tint[1] = BundyPlugin.ModConfig?.ChainsawHairTintG?.Value ?? 0.85f;
            tint[2] = BundyPlugin.ModConfig?.ChainsawHairTintB?.Value ?? 1.0f;
            return tint;
        }

        public static void SetHairTint(float r, float g, float b)
        {
            if (BundyPlugin.ModConfig?.ChainsawHairTintR == null)
            {
                return;
            }

            BundyPlugin.ModConfig.ChainsawHairTintR.Value = Mathf.Clamp(r, 0f, 3f);
            BundyPlugin.ModConfig.ChainsawHairTintG.Value = Mathf.Clamp(g, 0f, 3f);
            BundyPlugin.ModConfig.ChainsawHairTintB.Value = Mathf.Clamp(b, 0f, 3f);
            ReapplyTints();
        }

        public static string ForceSkinDecalProbe()
        {
            try
            {
                BundyAIBase[] instances = UnityEngine.Object.FindObjectsOfType<BundyAIBase>();
                if (instances.Length == 0)
                {
                    return "decal probe: no live Bundy instances.";
                }

                int cropped = 0;
                // Sums the integer each instance returns, giving one total across all instances.
                foreach (BundyAIBase instance in instances)
                {
                    cropped += instance.ForceSkinDecalProbe();
                }

                return $"decal probe: {cropped} decal(s) across {instances.Length} Bundy instance(s); " +
                       "check the log for the per-material verdict.";
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BundyDebugApi] Decal probe failed: " + ex.Message);
                return "decal probe failed: " + ex.Message;
            }
        }

        public static string GetSkinDecalStatus()
        {
            try
            {
                BundyAIBase[] instances = UnityEngine.Object.FindObjectsOfType<BundyAIBase>();
                if (instances.Length == 0)
                {
                    return "decal gate: no live Bundy instances.";
                }

                StringBuilder status = new StringBuilder("decal gate: ");
                // Joins the verdicts with "  |  ". For example, two instances with verdicts A and
                // B give "decal gate: A  |  B".
                for (int i = 0; i < instances.Length; i++)
                {
                    if (i > 0)
                    {
                        status.Append("  |  ");
                    }

                    status.Append(instances[i].SkinDecalVerdict);
                }

                return status.ToString();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BundyDebugApi] Decal status failed: " + ex.Message);
                return "decal gate: status failed - " + ex.Message;
            }
        }

        public static string ReapplySkinMaterials()
        {
            try
            {
                BundyAIBase[] instances = UnityEngine.Object.FindObjectsOfType<BundyAIBase>();
                if (instances.Length == 0)
                {
                    return "skin materials: no live Bundy instances.";
                }

                // ReapplyTints and GetSkinDecalStatus each run their own scene search. The
                // reported count comes from the search made just above.
                ReapplyTints();
                return $"skin materials re-applied on {instances.Length} instance(s). " + GetSkinDecalStatus();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BundyDebugApi] Skin material re-apply failed: " + ex.Message);
                return "skin materials: re-apply failed - " + ex.Message;
            }
        }

        public static string CopyValuesSummary()
        {
            float[] skin = GetSkinTint();
            float[] hair = GetHairTint();
            // Uses the invariant culture so decimals always print with a dot. Values come through
            // the getters, so defaults appear when the config is missing; for example, a yaw clamp
            // of 60 prints as "YawClamp=60.0".
            return string.Format(
                CultureInfo.InvariantCulture,
                "HeadAim={0}  YawClamp={1:F1}  PitchClamp={2:F1}  ElbowsOut={3:F1}  Skin=({4:F2},{5:F2},{6:F2})  Hair=({7:F2},{8:F2},{9:F2})",
                GetHeadAimEnabled(),
                GetHeadAimYawClampDegrees(),
                GetHeadAimPitchClampDegrees(),
                GetElbowsOutDegrees(),
                skin[0], skin[1], skin[2],
                hair[0], hair[1], hair[2]);
        }

        /// <summary>
        /// The try block wraps the whole loop. If one instance throws, later instances are left
        /// untouched and only a warning is logged.
        /// </summary>
        private static void ReapplyTints()
        {
            try
            {
                BundyAIBase[] instances = UnityEngine.Object.FindObjectsOfType<BundyAIBase>();
                foreach (BundyAIBase instance in instances)
                {
                    instance.ReapplyCosmeticTints();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[BundyDebugApi] Tint re-apply failed: " + ex.Message);
            }
        }
    }
}
