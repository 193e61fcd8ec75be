/*
 * Lets this mod read, assign and clear the MoreShipUpgrades moon contract through reflection, with
 * no compile-time reference to that plugin. The contract members first call EnsureResolved,
 * directly or through IsUsable. Once per process, and only when the plugin's GUID is registered,
 * it finds types, fields and methods in the plugin's assembly and caches them in static fields.
 * Reads and writes reach the live contract manager through GetSpawnedManager. Writes run only on a
 * listening server: they set the manager's fields, then invoke its client RPC so peers receive the
 * planet and index. Failures are logged as warnings and reported as false or null rather than
 * thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using TelviVia.Bootstrap;

namespace TelviVia.Core.Compatibility
{
    // Lategame Upgrades (MoreShipUpgrades)
    internal static class LategameUpgradesCompat
    {
        /// <summary>
        /// Used as the chainloader key twice: for the load check and to fetch the plugin instance
        /// whose assembly is searched.
        /// </summary>
        internal const string PluginGuid = "com.malco.lethalcompany.moreshipupgrades";
        // The MoreShipUpgrades build this bridge was verified against.
        private const string VerifiedFor = "3.14.1";
        /// <summary>
        /// Prefixes every log line this bridge writes, so its messages can be told apart in a
        /// shared log.
        /// </summary>
        private const string LogPrefix = "[MoonContracts.LGU]";

        // Evaluated once; every member is a no-op while this is false.
        private static readonly bool _loaded = Chainloader.PluginInfos.ContainsKey(PluginGuid);

        // ---- Resolved metadata --------
        // Bound on first use, and only when the plugin is loaded.
        private static bool _resolved;
        /// <summary>
        /// True only when the six members needed to read and write a contract resolved. The
        /// defusal, TryGetContract and purchase handles may still be null while this is true.
        /// </summary>
        private static bool _usable;

        /// <summary>
        /// Filled by EnsureResolved from the plugin's assembly. Each field stays null if its member
        /// was not found or the plugin is absent.
        /// </summary>
        private static Type _contractManagerType;
        private static PropertyInfo _instanceProperty;
        private static FieldInfo _contractLevelField;
        private static FieldInfo _contractTypeField;
        private static FieldInfo _lastContractIndexField;
        private static MethodInfo _syncContractDetailsClientRpc;
        private static FieldInfo _contractsField;
        private static FieldInfo _bombOrderField;
        private static FieldInfo _serialNumberField;
        private static Type _commandParserType;
        private static Type _contractApplicationType;
        private static MethodInfo _tryGetContractMethod;
        private static MethodInfo _purchaseRandomMoonContractMethod;
        private static MethodInfo _purchaseSpecifiedMoonContractMethod;

        internal static bool IsLoaded => _loaded;

        /// <summary>
        /// Reading this property performs resolution on first use, so callers need no separate
        /// initialisation step.
        /// </summary>
        internal static bool IsUsable
        {
            get { EnsureResolved(); return _usable; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetActiveContract(out string planetName, out string typeString)
        {
            // The outs are cleared up front so that every early false return leaves both of them
            // null.
            planetName = null;
            typeString = null;
            if (!IsUsable)
            {
                return false;
            }

            try
            {
                // The manager can be missing or not yet network-spawned, for example before a
                // session starts. In that case there is nothing to read.
                object manager = GetSpawnedManager();
                if (manager == null)
                {
                    return false;
                }

                planetName = _contractLevelField.GetValue(manager) as string;
                typeString = _contractTypeField.GetValue(manager) as string;
                // "None" is the no-contract marker. planetName stays filled even on a false
                // return; for example, type "None" with a planet name returns false with that name
                // still set.
                return !string.IsNullOrEmpty(typeString) && !string.Equals(typeString, "None", StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not read the active contract: {ex.Message}");
                // A field read may have succeeded before the failure, so both outs are reset to
                // keep false results consistent.
                planetName = null;
                typeString = null;
                return false;
            }
        }
        // ---- Reads: the Terminal panel ----------------------------------------------------------
        //
        // Display only. The defusal device's bombOrder holds the wires still pending, and SerialNumber is the
        // value the device displays. Either read may be missing; the other is still reported.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetBombProgress(out int wiresRemaining, out string serial)
        {
            // -1 means the wire count is unknown, which is distinct from 0 wires remaining.
            wiresRemaining = -1;
            serial = null;
            EnsureResolved();
            // Only the two defusal handles are checked, not IsUsable, so this works even when
            // contract assignment stands down. When the plugin is absent, both handles are null
            // and this returns false.
            if (_bombOrderField == null && _serialNumberField == null)
            {
                return false;
            }

            try
            {
                object manager = GetSpawnedManager();
                if (manager == null)
                {
                    return false;
                }

                if (_bombOrderField != null)
                {
                    // Only a value that implements IList is counted. A null list or any other type
                    // leaves the count at -1.
                    if (_bombOrderField.GetValue(manager) is IList order)
                    {
                        wiresRemaining = order.Count;
                    }
                }

                if (_serialNumberField != null)
                {
                    serial = _serialNumberField.GetValue(manager) as string;
                }

                // Succeeds if either value was read. For example, 3 wires with no serial returns
                // true.
                return wiresRemaining >= 0 || !string.IsNullOrEmpty(serial);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not read the defusal device's progress: {ex.Message}");
                return false;
            }
        }

        // ---- Contract registry ----------------------------------------------------------------

        // Handles LGU exposes for guidance features. Their absence is a version mismatch, not an error.
        internal static MethodInfo TryGetContractMethod
        {
            // Any of these handles may be null when the plugin's layout differs, so callers must
            // check before invoking.
            get { EnsureResolved(); return _tryGetContractMethod; }
        }

        internal static MethodInfo PurchaseRandomMoonContractMethod
        {
            get { EnsureResolved(); return _purchaseRandomMoonContractMethod; }
        }

        internal static MethodInfo PurchaseSpecifiedMoonContractMethod
        {
            get { EnsureResolved(); return _purchaseSpecifiedMoonContractMethod; }
        }

        /// <summary>
        /// Evaluated on each access, because the network state changes over a session.
        /// </summary>
        internal static bool IsServerPeer => IsServer();

        internal static bool IsInSession
        {
            // True on the host and on clients once the NetworkManager is listening. Unlike
            // IsServerPeer, it does not require server rights.
            get { NetworkManager manager = NetworkManager.Singleton; return manager != null && manager.IsListening; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsContractTypeAvailable(string typeString)
        {
            // Matches against LGU's contract type table without regard to case.
            return IndexOfContractType(typeString) >= 0;
        }

        // Assigns the level's contract type on the server and syncs it to clients. Returns false on any miss.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryApplyContract(string planetName, string typeString, string reason)
        {
            if (!IsUsable)
            {
                return false;
            }

            // Only the server writes. On a client this logs at debug level and returns false.
            if (!IsServer())
            {
                ContractsBootstrap.Log?.LogDebug($"{LogPrefix} Not applying '{typeString}' on {planetName}: this peer is not the server ({reason}).");
                return false;
            }

            if (string.IsNullOrEmpty(planetName))
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Not applying '{typeString}': no destination moon ({reason}).");
                return false;
            }

            // The index comes from a case-insensitive match, but the type string is stored exactly
            // as the caller spelled it.
            int index = IndexOfContractType(typeString);
            if (index < 0)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Not applying '{typeString}' on {planetName}: LGU " +
                    $"does not offer that contract type ({reason}).");
                return false;
            }

            return WriteContract(planetName, typeString, index, reason);
        }

        // Clears any active contract to the no-contract state (planet "None", type "None"), so a level without
        // a contract does not inherit the previous level's leftover type.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryClearContract(string reason)
        {
            if (!IsUsable)
            {
                return false;
            }

            if (!IsServer())
            {
                ContractsBootstrap.Log?.LogDebug($"{LogPrefix} Not clearing the contract: this peer is not the server ({reason}).");
                return false;
            }

            // An index of -1 tells WriteContract this is a clear. It then skips the index field
            // and logs the cleared message.
            return WriteContract("None", "None", -1, reason);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool WriteContract(string planetName, string typeString, int index, string reason)
        {
            try
            {
                // A write that arrives before the manager spawns fails here, and the caller
                // receives false.
                object manager = GetSpawnedManager();
                if (manager == null)
                {
                    ContractsBootstrap.Log?.LogDebug($"{LogPrefix} LGU's contract manager is not spawned yet ({reason}).");
                    return false;
                }

                // The server-side fields are set before the RPC, which carries only the planet and
                // index to clients.
                _contractLevelField.SetValue(manager, planetName);
                _contractTypeField.SetValue(manager, typeString);
                // On a clear, lastContractIndex keeps whatever value it held before.
                if (index != -1)
                {
                    // "None" is LGU's own absent marker and has no index to report.
                    _lastContractIndexField.SetValue(manager, index);
                }

                // The argument order and types match the (string, int) overload bound in
                // EnsureResolved. A clear sends "None" and -1.
                _syncContractDetailsClientRpc.Invoke(manager, new object[] { planetName, index });
                ContractsBootstrap.Log?.LogInfo(index == -1
                    ? $"{LogPrefix} Cleared LGU's contract ({reason})."
                    : $"{LogPrefix} Assigned LGU contract '{typeString}' (index {index}) on {planetName} ({reason}).");
                return true;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Contract write failed ({reason}): {ex.Message}");
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int IndexOfContractType(string typeString)
        {
            // IsUsable guarantees _contractsField is non-null. An empty type can never match, so
            // it returns -1 at once.
            if (!IsUsable || string.IsNullOrEmpty(typeString))
            {
                return -1;
            }

            try
            {
                // The table is a static field, hence the null target. A value that is not an IList
                // yields -1 without a warning.
                if (_contractsField.GetValue(null) is IList contracts)
                {
                    for (int i = 0; i < contracts.Count; i++)
                    {
                        // The first match wins. Entries that are not strings compare as null, so
                        // they never match a non-empty type.
                        if (string.Equals(contracts[i] as string, typeString, StringComparison.OrdinalIgnoreCase))
                        {
                            return i;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not read LGU's contract type table: {ex.Message}");
            }

            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object GetSpawnedManager()
        {
            try
            {
                // Instance is read as a static property. Anything other than a NetworkBehaviour,
                // including null, counts as no manager.
                if (!(_instanceProperty.GetValue(null) is NetworkBehaviour manager))
                {
                    return null;
                }

                // The != null test uses Unity's object equality, so a destroyed manager also
                // counts as absent. An unspawned one is rejected as well.
                return manager != null && manager.IsSpawned ? manager : null;
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not reach LGU's contract manager: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// NetworkManager.IsServer is also true on a host, so the host may write contracts.
        /// </summary>
        private static bool IsServer()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnsureResolved()
        {
            // The flag is set before any lookup, so a missing plugin or a failed resolution is
            // never retried.
            if (_resolved)
            {
                return;
            }
            _resolved = true;
            if (!_loaded)
            {
                return;
            }

            var missing = new List<string>();
            try
            {
                // A plugin that is registered but has no instance leaves _usable false, and the
                // assembly cannot be reached.
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo pluginInfo) || pluginInfo?.Instance == null)
                {
                    ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Lategame Upgrades is registered but has no plugin instance; " +
                        "the contract bridge stands down.");
                    return;
                }

                // Types are looked up by full name in the plugin's own assembly. Passing false
                // makes GetType return null instead of throwing.
                Assembly assembly = pluginInfo.Instance.GetType().Assembly;
                _contractManagerType = assembly.GetType("MoreShipUpgrades.Managers.ContractManager", false);
                _commandParserType = assembly.GetType("MoreShipUpgrades.Misc.CommandParser", false);
                _contractApplicationType = assembly.GetType("MoreShipUpgrades.UI.Application.ContractApplication", false);
                if (_contractManagerType == null)
                {
                    missing.Add("MoreShipUpgrades.Managers.ContractManager");
                }
                else
                {
                    _instanceProperty = _contractManagerType.GetProperty("Instance",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    _contractLevelField = _contractManagerType.GetField("contractLevel",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _contractTypeField = _contractManagerType.GetField("contractType",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _lastContractIndexField = _contractManagerType.GetField("lastContractIndex",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // The exact parameter types select the (string, int) overload that
                    // WriteContract invokes.
                    _syncContractDetailsClientRpc = _contractManagerType.GetMethod("SyncContractDetailsClientRpc",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(string), typeof(int) }, null);
                    // Names are gathered into one list so that a single warning reports every
                    // unresolved member.
                    AddIfNull(missing, _instanceProperty, "MoreShipUpgrades.Managers.ContractManager.Instance");
                    AddIfNull(missing, _contractLevelField, "MoreShipUpgrades.Managers.ContractManager.contractLevel");
                    AddIfNull(missing, _contractTypeField, "MoreShipUpgrades.Managers.ContractManager.contractType");
                    AddIfNull(missing, _lastContractIndexField, "MoreShipUpgrades.Managers.ContractManager.lastContractIndex");
                    AddIfNull(missing, _syncContractDetailsClientRpc, "MoreShipUpgrades.Managers.ContractManager.SyncContractDetailsClientRpc");

                    // The defusal device's state, read for display only.
                    _bombOrderField = _contractManagerType.GetField("bombOrder",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _serialNumberField = _contractManagerType.GetField("SerialNumber",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    AddIfNull(missing, _bombOrderField, "MoreShipUpgrades.Managers.ContractManager.bombOrder");
                    AddIfNull(missing, _serialNumberField, "MoreShipUpgrades.Managers.ContractManager.SerialNumber");
                }

                if (_commandParserType == null)
                {
                    missing.Add("MoreShipUpgrades.Misc.CommandParser");
                }
                else
                {
                    // Both members are static on the parser type, which is why Static binding is
                    // used here instead of Instance.
                    _contractsField = _commandParserType.GetField("contracts",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _tryGetContractMethod = _commandParserType.GetMethod("TryGetContract",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    AddIfNull(missing, _contractsField, "MoreShipUpgrades.Misc.CommandParser.contracts");
                    AddIfNull(missing, _tryGetContractMethod, "MoreShipUpgrades.Misc.CommandParser.TryGetContract");
                }

                if (_contractApplicationType == null)
                {
                    missing.Add("MoreShipUpgrades.UI.Application.ContractApplication");
                }
                else
                {
                    _purchaseRandomMoonContractMethod = _contractApplicationType.GetMethod("PurchaseRandomMoonContract",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _purchaseSpecifiedMoonContractMethod = _contractApplicationType.GetMethod("PurchaseSpecifiedMoonContract",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    AddIfNull(missing, _purchaseRandomMoonContractMethod,
                        "MoreShipUpgrades.UI.Application.ContractApplication.PurchaseRandomMoonContract");
                    AddIfNull(missing, _purchaseSpecifiedMoonContractMethod,
                        "MoreShipUpgrades.UI.Application.ContractApplication.PurchaseSpecifiedMoonContract");
                }

                // The defusal, TryGetContract and purchase handles are left out of this test. For
                // example, a missing PurchaseRandomMoonContract alone still leaves _usable true.
                _usable = _instanceProperty != null && _contractLevelField != null && _contractTypeField != null
                          && _lastContractIndexField != null && _syncContractDetailsClientRpc != null
                          && _contractsField != null;
            }
            catch (Exception ex)
            {
                // Any exception here disables the bridge. Handles found before the exception stay
                // cached, but the contract members gated by _usable will not use them.
                _usable = false;
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Resolving Lategame Upgrades failed; the contract bridge stands down: {ex.Message}");
                return;
            }

            // Produces, for example, "2 members did not resolve (contract assignment still works):
            // ..." followed by the verified version.
            if (missing.Count > 0)
            {
                var warning = new StringBuilder();
                warning.Append(LogPrefix).Append(" Lategame Upgrades is present but ")
                       .Append(missing.Count).Append(missing.Count == 1 ? " member did not resolve" : " members did not resolve")
                       .Append(_usable ? " (contract assignment still works): " : " (contract assignment stands down): ");
                warning.Append(string.Join(", ", missing.ToArray()));
                warning.Append(". Verified against MoreShipUpgrades ").Append(VerifiedFor).Append('.');
                ContractsBootstrap.Log?.LogWarning(warning.ToString());
            }
            else
            {
                ContractsBootstrap.Log?.LogInfo($"{LogPrefix} Lategame Upgrades detected; contract bridge active.");
            }
        }

        /// <summary>
        /// Takes a plain object so that one helper covers types, properties, fields and methods.
        /// </summary>
        private static void AddIfNull(List<string> missing, object handle, string name)
        {
            if (handle == null)
            {
                missing.Add(name);
            }
        }
    }
}
