/*
 * Finds LGU's contract objects among spawned network objects, reads their state by reflection, and
 * patches their client RPCs so that each event notifies LguContractRuntime. EnsureResolved fills
 * the type, field and property handles that the scanners, readers and patches all share. A handle
 * left null makes its reader return -1, false, null or a fallback, or makes its patch get skipped.
 * Found objects sit in a per-kind cache that events can seed and ResetRunState clears, and rescans
 * are limited to one per second per kind. Resolution is attempted only once, so the first call
 * into a reader or into ApplyProgressPatches must come after LGU is loaded for the handles to
 * fill.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Lgu;
namespace TelviVia.Core.Compatibility
{
    // A laptop, a nest, a scavenger, a demon altar (together with its ritual table) and a device each
    // answer with networked events, so reporting becomes an instance latch and progress an exact tally.
    // A missing hook degrades only the objective's detail, never the run.

    internal static class LategameUpgradesContractObjects
    {
        private const string LogPrefix = "[MoonContracts.LGU]";
        private const float RescanIntervalSeconds = 1f;
        /// <summary>
        /// One slot per LguContractObject value, indexed by casting the enum, so the kinds must map
        /// to 0 through 4; NextScanAt holds the earliest next-scan time for the same kinds.
        /// </summary>
        private static readonly Component[] Cached = new Component[5];
        private static readonly float[] NextScanAt = new float[5];
        /// <summary>
        /// -1 until a positive configured count is read; once set, it is returned for the rest of
        /// the process because ResetRunState leaves it alone.
        /// </summary>
        private static int _exterminationSpawnCount = -1;
        /// <summary>
        /// _resolved marks that EnsureResolved has run, and _applied marks that patching has been
        /// attempted.
        /// </summary>
        private static bool _resolved;
        private static bool _applied;
        private static Type _dataPcType;
        private static Type _nestType;
        private static Type _scavengerType;
        private static Type _pentagramType;
        private static Type _deviceType;
        private static FieldInfo _currentRitualField;
        private static FieldInfo _demonInstructionsField;
        private static FieldInfo _bombTimerField;
        private static PropertyInfo _upgradeBusInstance;
        private static PropertyInfo _pluginConfiguration;
        private static PropertyInfo _contractsConfiguration;
        private static PropertyInfo _exterminationConfiguration;
        private static PropertyInfo _amountSpawns;
        private static float _nextExterminationScanAt;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Component FindActiveObject(LguContractObject kind)
        {
            int index = (int)kind;
            Component cached = Cached[index];
            if (cached != null)
            {
                return cached;
            }
            float now = Time.realtimeSinceStartup;
            // Throttle: a miss at time 10.2 sets the next allowed scan to 11.2, and every call
            // before then returns null without searching.
            if (now < NextScanAt[index])
            {
                return null;
            }
            // The stamp is written before the type is resolved, so an unresolved type is also
            // retried at most once a second, and a scan that throws waits a full interval too.
            NextScanAt[index] = now + RescanIntervalSeconds;
            Type type = ResolveObjectType(kind);
            if (type == null)
            {
                return null;
            }
            try
            {
                Component found = SpawnedNetworkSearch.FindFirst(type);
                if (found != null)
                {
                    // Only a hit is cached; a miss leaves the slot empty so that the next allowed
                    // call scans again.
                    Cached[index] = found;
                    return found;
                }
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Could not scan for LGU's " + kind + ": " + exception.Message);
            }
            return null;
        }

        internal static Component GetCachedObject(LguContractObject kind)
        {
            Component cached = Cached[(int)kind];
            // Unity's overloaded != treats a destroyed component as null, so a destroyed instance
            // yields a true null reference rather than the stale object.
            return cached != null ? cached : null;
        }

        // Latches the instance an event just stored; a cached but since-destroyed instance falls back
        // to the periodic scan.
        internal static void Seed(LguContractObject kind, Component instance)
        {
            // A null instance leaves any existing cache entry in place.
            if (instance != null)
            {
                Cached[(int)kind] = instance;
            }
        }

        /// <summary>
        /// Clears the object caches and scan throttles between runs; resolved handles, applied
        /// patches and the cached spawn count survive.
        /// </summary>
        internal static void ResetRunState()
        {
            for (int index = 0; index < Cached.Length; index++)
            {
                Cached[index] = null;
                NextScanAt[index] = 0f;
            }
            _nextExterminationScanAt = 0f;
        }

        // Items still outstanding on the altar.
        // -1 means the altar or the field could not be read (resolution or reflection drifted).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetRitualRemaining(Component pentagram)
        {
            EnsureResolved();
            if (pentagram == null || _currentRitualField == null)
            {
                return -1;
            }
            try
            {
                // Anything other than an IList, including a null field value, reads as -1, while
                // an empty list reads as 0.
                return _currentRitualField.GetValue(pentagram) is IList remaining ? remaining.Count : -1;
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Could not read the outstanding ritual items: " + exception.Message);
                return -1;
            }
        }

        // One demon by roll order from the static table; 3 items unless the table lists its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetDemon(int index, out string name, out int itemCount)
        {
            name = null;
            itemCount = 3;
            EnsureResolved();
            if (index < 0 || _demonInstructionsField == null)
            {
                return false;
            }
            try
            {
                if (!(_demonInstructionsField.GetValue(null) is IDictionary table))
                {
                    return false;
                }
                // The table is walked in its enumeration order, counting entries until index is
                // reached: index 2 skips the first two entries and reads the third. An index past
                // the end finishes the loop and returns false.
                int current = 0;
                foreach (DictionaryEntry entry in table)
                {
                    if (current++ != index)
                    {
                        continue;
                    }
                    name = entry.Key as string;
                    // A value that isn't a collection, or is an empty one, keeps the default count
                    // of 3.
                    if (entry.Value is ICollection demonItems && demonItems.Count > 0)
                    {
                        itemCount = demonItems.Count;
                    }
                    // A matching entry whose key is null, not a string, or empty reports failure,
                    // even though itemCount may already be set.
                    return !string.IsNullOrEmpty(name);
                }
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Could not read LGU's demon table: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the device's countdown field; -1 signals that the device is null, the field did
        /// not resolve, the value isn't a float, or the read threw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static float GetBombTimerSeconds(Component device)
        {
            EnsureResolved();
            if (device == null || _bombTimerField == null)
            {
                return -1f;
            }
            try
            {
                return _bombTimerField.GetValue(device) is float seconds ? seconds : -1f;
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Could not read the device countdown: " + exception.Message);
                return -1f;
            }
        }

        // LGU's configured hoarding-bug count, read at most once a second until a positive value is cached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetExterminationSpawnCount()
        {
            if (_exterminationSpawnCount > 0)
            {
                return _exterminationSpawnCount;
            }
            float now = Time.realtimeSinceStartup;
            // Between scans the fallback of 20 is returned without touching reflection.
            if (now < _nextExterminationScanAt)
            {
                return 20;
            }
            _nextExterminationScanAt = now + RescanIntervalSeconds;
            EnsureResolved();
            int configured = -1;
            try
            {
                // Every link of the chain is needed: bus instance, plugin configuration, contracts
                // configuration, extermination configuration and spawn amount. A null at any step
                // leaves configured at -1.
                if (_upgradeBusInstance != null && _pluginConfiguration != null && _contractsConfiguration != null
                    && _exterminationConfiguration != null && _amountSpawns != null)
                {
                    object bus = _upgradeBusInstance.GetValue(null);
                    object pluginConfig = bus == null ? null : _pluginConfiguration.GetValue(bus);
                    object contractsConfig = pluginConfig == null ? null : _contractsConfiguration.GetValue(pluginConfig);
                    object extermination = contractsConfig == null ? null : _exterminationConfiguration.GetValue(contractsConfig);
                    object amount = extermination == null ? null : _amountSpawns.GetValue(extermination);
                    // The spawn amount is read through its public Value property by name, and only
                    // an int above zero counts: a Value of 15 is cached and returned from then on.
                    PropertyInfo amountValue = amount?.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                    if (amountValue?.GetValue(amount) is int value && value > 0)
                    {
                        configured = value;
                    }
                }
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"{LogPrefix} Could not read LGU's hoarding-bug spawn count; using {20}: {exception.Message}");
            }
            // A non-positive read isn't a count and is retried next scan instead of being cached.
            if (configured <= 0)
            {
                return 20;
            }
            _exterminationSpawnCount = configured;
            return configured;
        }
        /// <summary>
        /// Patching happens at most once. _applied is set before resolution, so a later call does
        /// nothing even if every patch failed, while an early return for a null harmony or an
        /// unloaded LGU leaves it free to retry.
        /// </summary>
        internal static void ApplyProgressPatches(Harmony harmony)
        {
            if (_applied || harmony == null || !LategameUpgradesCompat.IsLoaded)
            {
                return;
            }
            _applied = true;
            EnsureResolved();
            // Each hook is independent: a null type skips its patches silently and a missing
            // method only logs, so the other objectives still update.
            Patch(harmony, _dataPcType, "InitiateGameClientRpc", nameof(InitiateGame_Postfix));
            Patch(harmony, _dataPcType, "ExitGameClientRpc", nameof(ExitGame_Postfix));
            Patch(harmony, _nestType, "DisableNestClientRpc", nameof(DisableNest_Postfix));
            Patch(harmony, _scavengerType, "HealScavClientRpc", nameof(HealScav_Postfix));
            Patch(harmony, _pentagramType, "SyncAltarClientRpc", nameof(SyncAltar_Postfix));
            Patch(harmony, _pentagramType, "SyncCurrentRitualClientRpc", nameof(SyncCurrentRitual_Postfix));
            Patch(harmony, _pentagramType, "FailRitualClientRpc", nameof(FailRitual_Postfix));
            Patch(harmony, _deviceType, "SyncBombDetailsClientRpc", nameof(SyncBombDetails_Postfix));
            Patch(harmony, _deviceType, "BombStateChangeClientRpc", nameof(BombStateChange_Postfix));
        }
        /// <summary>
        /// Looks up the target by name on the resolved type and attaches the named private static
        /// postfix from this class.
        /// </summary>
        private static void Patch(Harmony harmony, Type declaring, string method, string postfixName)
        {
            if (declaring == null)
            {
                return;
            }
            MethodInfo target = AccessTools.Method(declaring, method);
            if (target == null)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " " + declaring.Name + "." + method + " did not resolve; that objective will not update.");
                return;
            }
            try
            {
                // Harmony binds postfix parameters by name, so __instance receives the patched
                // component, and succeeded, index and serial must match parameter names of the
                // original RPCs.
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(LategameUpgradesContractObjects), postfixName)));
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Could not patch " + declaring.Name + "." + method + ": " + exception.Message);
            }
        }
        /// <summary>
        /// Each postfix runs after its RPC completes and forwards the instance and arguments to
        /// LguContractRuntime inside Guard.
        /// </summary>
        private static void InitiateGame_Postfix(Component __instance) => Guard(() => LguContractRuntime.NotifyLaptopOpened(__instance), "data-retrieval login screen");
        private static void ExitGame_Postfix(Component __instance, bool succeeded) => Guard(() => LguContractRuntime.NotifyLaptopExited(__instance, succeeded), "data-retrieval exit");
        private static void DisableNest_Postfix() => Guard(LguContractRuntime.NotifyNestDestroyed, "nest destroyed");
        private static void HealScav_Postfix(Component __instance) => Guard(() => LguContractRuntime.NotifyScavengerHealed(__instance), "scavenger treated");
        private static void SyncAltar_Postfix(Component __instance, int index) => Guard(() => LguContractRuntime.NotifyDemonChosen(__instance, index), "altar demon");
        private static void SyncCurrentRitual_Postfix(Component __instance) => Guard(() => LguContractRuntime.NotifyRitualItemPlaced(__instance), "ritual item placed");
        private static void FailRitual_Postfix() => Guard(LguContractRuntime.NotifyRitualFailed, "ritual failed");
        private static void SyncBombDetails_Postfix(Component __instance, string serial) => Guard(() => LguContractRuntime.NotifyDeviceDetails(__instance, serial), "device details");
        private static void BombStateChange_Postfix(Component __instance) => Guard(() => LguContractRuntime.NotifyDeviceWireCut(__instance), "device wire cut");

        // A fault in ours must not cost the host's run its own reward.
        private static void Guard(Action action, string what)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Objective latch failed (" + what + "): " + exception.Message);
            }
        }
        /// <summary>
        /// Maps a kind to its resolved type, or to null when the type didn't resolve or the kind is
        /// outside the five listed.
        /// </summary>
        private static Type ResolveObjectType(LguContractObject kind)
        {
            EnsureResolved();
            switch (kind)
            {
                case LguContractObject.Laptop: return _dataPcType;
                case LguContractObject.Nest: return _nestType;
                case LguContractObject.Scavenger: return _scavengerType;
                case LguContractObject.Pentagram: return _pentagramType;
                case LguContractObject.Device: return _deviceType;
                default: return null;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnsureResolved()
        {
            if (_resolved)
            {
                return;
            }
            // Set before any work, so resolution is attempted once per process. If LGU isn't
            // loaded at the first call, the plugin instance is absent, or the lookup throws, the
            // handles that are still null stay null for good.
            _resolved = true;
            if (!LategameUpgradesCompat.IsLoaded)
            {
                return;
            }
            // Missing names are collected whether or not a logger exists yet; one line says which
            // objective members did not resolve.
            var missing = new System.Collections.Generic.List<string>();
            try
            {
                // The plugin's own assembly is taken from its loaded instance; without an instance
                // nothing is resolved and nothing is logged.
                if (!Chainloader.PluginInfos.TryGetValue("com.malco.lethalcompany.moreshipupgrades", out PluginInfo info) || info?.Instance == null)
                {
                    return;
                }
                Assembly assembly = info.Instance.GetType().Assembly;
                _dataPcType = Resolve(assembly, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.DataRetrieval.DataPCScript", missing);
                _nestType = Resolve(assembly, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exterminator.BugNestScript", missing);
                _scavengerType = Resolve(assembly, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.Extraction.ExtractPlayerScript", missing);
                _pentagramType = Resolve(assembly, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism.PentagramScript", missing);
                _deviceType = Resolve(assembly, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.BombDefusal.BombDefusalScript", missing);
                // Member lookups run only under a resolved type; an unresolved type is already
                // listed, so its members aren't listed again.
                if (_pentagramType != null)
                {
                    _currentRitualField = _pentagramType.GetField("currentRitual", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _demonInstructionsField = _pentagramType.GetField("DemonInstructions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    Require(missing, _currentRitualField, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism.PentagramScript", "currentRitual");
                    Require(missing, _demonInstructionsField, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism.PentagramScript", "DemonInstructions");
                }
                if (_deviceType != null)
                {
                    _bombTimerField = _deviceType.GetField("BombTimer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Require(missing, _bombTimerField, "MoreShipUpgrades.UpgradeComponents.Items.Contracts.BombDefusal.BombDefusalScript", "BombTimer");
                }
                // The spawn-count chain crosses four types: the contracts property is looked up on
                // the lategame configuration type, and the extermination property on the contracts
                // configuration type.
                Type upgradeBusType = Resolve(assembly, "MoreShipUpgrades.Managers.UpgradeBus", missing);
                Type contractsConfigurationType = Resolve(assembly, "MoreShipUpgrades.Configuration.Contracts.ContractsConfiguration", missing);
                Type exterminationConfigurationType = Resolve(assembly, "MoreShipUpgrades.Configuration.Contracts.ExterminationContractConfiguration", missing);
                Type lategameConfigurationType = Resolve(assembly, "MoreShipUpgrades.Configuration.LategameConfiguration", missing);
                if (upgradeBusType != null)
                {
                    _upgradeBusInstance = upgradeBusType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    _pluginConfiguration = upgradeBusType.GetProperty("PluginConfiguration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Require(missing, _upgradeBusInstance, "MoreShipUpgrades.Managers.UpgradeBus", "Instance");
                    Require(missing, _pluginConfiguration, "MoreShipUpgrades.Managers.UpgradeBus", "PluginConfiguration");
                }
                if (lategameConfigurationType != null)
                {
                    _contractsConfiguration = lategameConfigurationType.GetProperty("ContractsConfiguration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Require(missing, _contractsConfiguration, "MoreShipUpgrades.Configuration.LategameConfiguration", "ContractsConfiguration");
                }
                if (contractsConfigurationType != null)
                {
                    _exterminationConfiguration = contractsConfigurationType.GetProperty("ExterminationConfiguration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Require(missing, _exterminationConfiguration, "MoreShipUpgrades.Configuration.Contracts.ContractsConfiguration", "ExterminationConfiguration");
                }
                if (exterminationConfigurationType != null)
                {
                    _amountSpawns = exterminationConfigurationType.GetProperty("AmountSpawns", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Require(missing, _amountSpawns, "MoreShipUpgrades.Configuration.Contracts.ExterminationContractConfiguration", "AmountSpawns");
                }
            }
            catch (Exception exception)
            {
                // A throw keeps the handles set so far and skips the missing-member report.
                ContractsBootstrap.Log?.LogWarning(LogPrefix + " Resolving LGU's contract objects failed; their objectives will stay blank: " + exception.Message);
                return;
            }
            // Nothing is logged when everything resolved.
            if (missing.Count == 0)
            {
                return;
            }
            var report = new StringBuilder();
            // The count picks singular or plural wording, so a single missing member reads
            // "objective member did not resolve".
            report.Append(LogPrefix).Append(" Lategame Upgrades is present but ").Append(missing.Count).Append(missing.Count == 1 ? " objective member did not resolve" : " objective members did not resolve")
                .Append(" (the contract still plays; its card loses that detail): ");
            report.Append(string.Join(", ", missing.ToArray()));
            report.Append(". Verified against MoreShipUpgrades ").Append("3.14.1").Append('.');
            ContractsBootstrap.Log?.LogWarning(report.ToString());
        }
        /// <summary>
        /// Returns the type, or null without throwing, and records the full name of each type not
        /// found.
        /// </summary>
        private static Type Resolve(Assembly assembly, string fullName, System.Collections.Generic.List<string> missing)
        {
            Type type = assembly.GetType(fullName, throwOnError: false);
            if (type == null)
            {
                missing.Add(fullName);
            }
            return type;
        }
        /// <summary>
        /// Records "declaringType.member" for a null handle, which may be a FieldInfo or a
        /// PropertyInfo.
        /// </summary>
        private static void Require(System.Collections.Generic.List<string> missing, object handle, string declaringType, string member)
        {
            if (handle == null)
            {
                missing.Add(declaringType + "." + member);
            }
        }
    }
}
