/*
 * Appends a player's held-item stow state and a grenade-throw flag to a diagnostic string. Append
 * first calls Resolve, which looks up a static IsStowed(PlayerControllerB) method and a static
 * _localThrowActive field once and caches them. The two Describe methods then read through those
 * cached members. Each value prints as True or False, as ? for a non-bool result, or as err after
 * an exception; after an exception that member is dropped, and later calls print n/a.
 */
using System;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;

namespace TelviVia.Experience.Diagnostics
{
    /// <summary>
    /// Reads state from the ZENRIRIXUpgrades add-on through reflection, so that no compile-time
    /// reference is needed. When the add-on is absent, each value reports "n/a".
    /// </summary>
    internal static class ZENRIRIXUpgradesInputProbe
    {
        private const string StowServiceTypeName = "ZENRIRIXUpgrades.Interactive.HeldItemStowService";
        private const string GrenadeThrowTypeName = "ZENRIRIXUpgrades.Weapons.Patches.GrenadeThrowPatches";

        private static bool _resolved;
        private static MethodInfo _isStowed;
        private static FieldInfo _localThrowActive;
        /// <summary>
        /// One argument array is reused for every IsStowed call instead of allocating one per call.
        /// </summary>
        private static readonly object[] _isStowedArgs = new object[1];

        internal static void Append(StringBuilder builder, PlayerControllerB player)
        {
            Resolve();
            builder.Append("stow=");
            builder.Append(DescribeStow(player));
            builder.Append(" grenadeThrow=");
            builder.Append(DescribeGrenadeThrow());
        }

        private static string DescribeStow(PlayerControllerB player)
        {
            if (_isStowed == null)
            {
                return "n/a";
            }

            try
            {
                _isStowedArgs[0] = player;
                object result = _isStowed.Invoke(null, _isStowedArgs);
                // Clears the slot so the shared array does not keep the player referenced between
                // calls.
                _isStowedArgs[0] = null;
                return result is bool value ? (value ? "True" : "False") : "?";
            }
            catch
            {
                _isStowed = null;
                return "err";
            }
        }

        private static string DescribeGrenadeThrow()
        {
            if (_localThrowActive == null)
            {
                return "n/a";
            }

            try
            {
                object value = _localThrowActive.GetValue(null);
                return value is bool active ? (active ? "True" : "False") : "?";
            }
            catch
            {
                _localThrowActive = null;
                return "err";
            }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            // The flag is set before the lookups, so a failed or partial lookup is never retried.
            _resolved = true;

            try
            {
                Type stowType = FindType(StowServiceTypeName);
                if (stowType != null)
                {
                    _isStowed = stowType.GetMethod(
                        "IsStowed",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null,
                        new[] { typeof(PlayerControllerB) },
                        null);
                }

                Type grenadeThrowType = FindType(GrenadeThrowTypeName);
                if (grenadeThrowType != null)
                {
                    _localThrowActive = grenadeThrowType.GetField(
                        "_localThrowActive",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
            }
            catch
            {
                _isStowed = null;
                _localThrowActive = null;
            }
        }

        private static Type FindType(string fullName)
        {
            // Tries the assembly-qualified name first; if that finds nothing, the loaded
            // assemblies are scanned by simple name, ignoring case.
            Type direct = Type.GetType(fullName + ", ZENRIRIXUpgrades");
            if (direct != null)
            {
                return direct;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // An assembly that throws while being inspected is skipped.
                try
                {
                    Assembly assembly = assemblies[i];
                    if (!string.Equals(assembly.GetName().Name, "ZENRIRIXUpgrades", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Returns on the first assembly whose name matches, even when that assembly
                    // lacks the type and GetType yields null.
                    return assembly.GetType(fullName);
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
