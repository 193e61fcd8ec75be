/*
 * Tracks one optional objective per round: once the crashing ship hits the ground, a player must
 * reach the spot where it landed. UpdateRuntime does nothing outside a landed, in-progress round.
 * Inside one, it resolves the ship type by reflection on a throttled retry schedule, installs a
 * Harmony postfix on the type's impact method, and polls player distances while the objective is
 * open. The postfix records the crash point and the ship transform, activates the objective and
 * checks completion at once. All state is static. ResetRunState clears only the per-run part and
 * keeps the cached type, field and patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Interop;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// Additive contract objective for CodeRebirth's crashing-ship event.
    ///
    /// The visual ship drops out of the sky; the searchable wreckage point is the spot it crashes.
    /// Probe both OxydeCrashingShip._target and ship.transform.position then search within 14m.
    ///
    /// The climax hook is a Harmony postfix on OnImpact, looked up through the OxydeCrashingShip
    /// type hierarchy.
    /// </summary>
    internal static class CodeRebirthCrashedShipObjectiveState
    {
        private const string CrashShipTypeName = "CodeRebirth.src.Content.Maps.OxydeCrashingShip";
        /// <summary>
        /// Backing-field name of the ship's _target auto-property, read by reflection in
        /// TryReadTargetPosition to get the crash target point.
        /// </summary>
        private const string TargetBackingFieldName = "<_target>k__BackingField";
        /// <summary>
        /// Inclusive world-unit distance from the recorded crash point within which a living,
        /// controlled player completes the search.
        /// </summary>
        private const float SearchRadius = 14.0f;
        /// <summary>
        /// With three allowed attempts, probes run at t, t+10 and t+20; the call at t+30 abandons
        /// the lookup.
        /// </summary>
        private const float TypeLookupRetrySeconds = 10.0f;
        /// <summary>
        /// Max number of failed type-lookup attempts before we stop probing until the next run reset. CodeRebirth ships
        /// OxydeCrashingShip on every install (the optional object toggles whether it actually spawns), so a miss is definitive
        /// after 3 tries.
        /// </summary>
        private const int MaxTypeLookupAttempts = 3;

        /// <summary>
        /// Kept across ResetRunState, so later runs reuse the resolved type and field instead of
        /// probing again.
        /// </summary>
        private static Type _crashShipType;
        private static FieldInfo _targetField;
        private static float _nextTypeLookupTime;
        private static int _typeLookupAttempts;
        private static bool _typeLookupAbandoned;
        /// <summary>
        /// The two patch flags also survive run resets, so the patch is installed or given up on
        /// only once.
        /// </summary>
        private static bool _impactPatchInstalled;
        private static bool _impactPatchFailed;
        private static Harmony _impactHarmony;

        /// <summary>
        /// _active turns true on the first accepted impact; _searched turns true when a player
        /// reaches the point, and polling stops after that.
        /// </summary>
        private static bool _active;
        private static bool _searched;
        private static bool _hasKnownPosition;
        private static Vector3 _lastKnownPosition;
        private static Transform _shipRoot;

        internal static bool IsActive => _active;
        internal static bool IsSearched => _searched;
        internal static string ActiveTitle => "CRASHED SHIP";

        /// <summary>
        /// Restarting the attempt count and setting the lookup time to zero lets the next run probe
        /// immediately with a fresh budget of three tries.
        /// </summary>
        internal static void ResetRunState()
        {
            _typeLookupAttempts = 0;
            _typeLookupAbandoned = false;
            _nextTypeLookupTime = 0.0f;
            _active = false;
            _searched = false;
            _hasKnownPosition = false;
            _lastKnownPosition = Vector3.zero;
            _shipRoot = null;
        }

        /// <summary>
        /// Gated on the round check so that reflection probes, patching and distance polling happen
        /// only while a round is in play.
        /// </summary>
        internal static void UpdateRuntime()
        {
            if (!IsRoundRuntimeActive())
            {
                return;
            }

            EnsureImpactPatch();

            if (_active && !_searched)
            {
                UpdateSearchState();
            }
        }

        /// <summary>
        /// A type that is not found yet is not a failure and is retried on the lookup schedule. A
        /// missing OnImpact or postfix method, or an exception from Harmony, sets
        /// _impactPatchFailed and stops all further attempts.
        /// </summary>
        private static void EnsureImpactPatch()
        {
            if (_impactPatchInstalled || _impactPatchFailed)
            {
                return;
            }

            Type crashShipType = GetCrashShipType();
            if (crashShipType == null)
            {
                return;
            }

            // Walking base types also finds an OnImpact declared private on an ancestor, which
            // GetMethod on the derived type alone would not return.
            MethodInfo onImpact = FindMethodInHierarchy(crashShipType, "OnImpact");
            MethodInfo postfix = AccessTools.Method(
                typeof(CodeRebirthCrashedShipObjectiveState),
                nameof(OxydeCrashingShipOnImpactPostfix));
            if (onImpact == null || postfix == null)
            {
                _impactPatchFailed = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.CodeRebirth] Could not patch OxydeCrashingShip.OnImpact; crashed ship objective disabled.");
                return;
            }

            try
            {
                _impactHarmony = new Harmony("com.zenririx.company.coderebirth.crashedship");
                _impactHarmony.Patch(onImpact, postfix: new HarmonyMethod(postfix));
                _impactPatchInstalled = true;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.CodeRebirth] Patched OxydeCrashingShip.OnImpact for crashed ship objectives.");
            }
            catch (Exception exception)
            {
                _impactPatchFailed = true;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.CodeRebirth] Failed to patch OxydeCrashingShip.OnImpact; crashed ship objective disabled: {exception.Message}");
            }
        }

        internal static List<MoonContractObjective> GetActiveObjectives()
        {
            List<MoonContractObjective> objectives = new List<MoonContractObjective>(1);
            ReadObjectives(objectives);
            return objectives;
        }

        /// <summary>
        /// Both outputs are always written. The result is true only after an impact has supplied
        /// both a transform and a point. The root can later compare as null if the ship object is
        /// destroyed, because Unity's == treats destroyed objects as null.
        /// </summary>
        internal static bool TryGetPinSubject(out Transform root, out Vector3 point)
        {
            root = _shipRoot;
            point = _lastKnownPosition;
            return root != null && _hasKnownPosition;
        }

        /// <summary>
        /// Replaces the list contents with exactly one objective, at 1 of 1 once searched and 0 of
        /// 1 otherwise. It does not check _active.
        /// </summary>
        internal static void ReadObjectives(List<MoonContractObjective> objectives)
        {
            objectives.Clear();
            objectives.Add(new MoonContractObjective(
                "Search the wreckage",
                _searched ? 1 : 0,
                1,
                false,
                MoonContractObjectiveKind.Action,
                "crashship.search"));
        }

        /// <summary>
        /// Harmony fills __instance with the ship whose OnImpact just ran; the parameter is typed
        /// object because the ship type is known only through reflection.
        /// </summary>
        private static void OxydeCrashingShipOnImpactPostfix(object __instance)
        {
            NotifyCrashShipImpacted(__instance as UnityEngine.Object);
        }

        /// <summary>
        /// Each accepted impact overwrites the stored point and root, so a later impact moves the
        /// objective. A rejected impact changes nothing. The search check runs right away, so a
        /// player already inside the radius completes the objective at impact.
        /// </summary>
        private static void NotifyCrashShipImpacted(UnityEngine.Object crashShip)
        {
            if (crashShip == null || !TryGetSearchPosition(crashShip, out Vector3 position))
            {
                return;
            }

            _lastKnownPosition = position;
            _hasKnownPosition = true;

            if (crashShip is UnityEngine.Component crashComponent)
            {
                _shipRoot = crashComponent.transform;
            }

            if (!_active)
            {
                _active = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.CodeRebirth] Crashed ship impact confirmed at {FormatVector(position)}; appended contract objective.");
            }

            UpdateSearchState();
        }

        /// <summary>
        /// Returns the cached type, or null while the lookup is abandoned or the wait has not
        /// passed. Each probe after the wait uses one attempt even when nothing is found. A found
        /// type is cached together with its target field.
        /// </summary>
        private static Type GetCrashShipType()
        {
            if (_crashShipType != null)
            {
                return _crashShipType;
            }

            if (_typeLookupAbandoned)
            {
                return null;
            }

            if (Time.time < _nextTypeLookupTime)
            {
                return null;
            }

            // Cap the total probes: CodeRebirth always loads and ships the OxydeCrashingShip type, so if it isn't here after a few tries
            // it isn't coming and further probes would only repeat the reflection lookup every 10s.
            if (++_typeLookupAttempts > MaxTypeLookupAttempts)
            {
                _typeLookupAbandoned = true;
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.CodeRebirth] OxydeCrashingShip not present after {MaxTypeLookupAttempts} probes; crashed ship objective stays off for this round.");
                return null;
            }

            // The next probe time is set before the lookup, so a miss waits the full retry
            // interval.
            _nextTypeLookupTime = Time.time + TypeLookupRetrySeconds;

            Type crashShipType = TypeLookup.Find(CrashShipTypeName);
            if (crashShipType == null)
            {
                return null;
            }

            _crashShipType = crashShipType;
            _targetField = FindFieldInHierarchy(crashShipType, TargetBackingFieldName);
            return _crashShipType;
        }

        private static MethodInfo FindMethodInHierarchy(Type type, string methodName)
        {
            while (type != null)
            {
                MethodInfo method = type.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    return method;
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Searches NonPublic instance fields only. It walks base types because GetField on a
        /// derived type does not return private fields of an ancestor.
        /// </summary>
        private static FieldInfo FindFieldInHierarchy(Type type, string fieldName)
        {
            while (type != null)
            {
                FieldInfo field = type.GetField(
                    fieldName,
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field;
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Rejects non-components and far-off positions, and otherwise prefers the target point.
        /// Example: a ship at (10, 40, 20) with target (10, 0, 20) yields (10, 0, 20). A ship at
        /// (8000, 0, 0) returns false, so that impact is ignored.
        /// </summary>
        private static bool TryGetSearchPosition(UnityEngine.Object crashShip, out Vector3 position)
        {
            position = Vector3.zero;
            if (!(crashShip is UnityEngine.Component crashComponent) || crashComponent.transform == null)
            {
                return false;
            }

            Vector3 shipPosition = crashComponent.transform.position;
            if (IsCodeRebirthHiddenParkingPosition(shipPosition))
            {
                return false;
            }

            position = shipPosition;
            // A target equal to Vector3.zero, under Unity's approximate comparison, counts as
            // unset and the ship's own position is kept.
            if (TryReadTargetPosition(crashComponent, out Vector3 targetPosition)
                && targetPosition != Vector3.zero)
            {
                position = targetPosition;
            }

            return true;
        }

        /// <summary>
        /// Returns false when the field is unresolved, holds something other than a Vector3, or
        /// throws on read. A throwing read is logged only when LogGate.Once allows it.
        /// </summary>
        private static bool TryReadTargetPosition(UnityEngine.Object crashShip, out Vector3 targetPosition)
        {
            targetPosition = Vector3.zero;
            if (_targetField == null)
            {
                return false;
            }

            try
            {
                object value = _targetField.GetValue(crashShip);
                if (value is Vector3 vector)
                {
                    targetPosition = vector;
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (LogGate.Once("Contracted.CodeRebirth.targetRead"))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.CodeRebirth] Could not read the crashed ship's target position; the ship's own position is used: " + exception.Message);
                }

                return false;
            }

            return false;
        }

        private static string FormatVector(Vector3 vector)
        {
            return $"({vector.x:0.##}, {vector.y:0.##}, {vector.z:0.##})";
        }

        /// <summary>
        /// Any axis beyond 5000 units from the origin counts as a parking spot, not a crash site:
        /// (0, -6000, 0) is rejected, while (4999, 0, 0) is accepted.
        /// </summary>
        private static bool IsCodeRebirthHiddenParkingPosition(Vector3 position)
        {
            return Mathf.Abs(position.x) > 5000.0f
                || Mathf.Abs(position.y) > 5000.0f
                || Mathf.Abs(position.z) > 5000.0f;
        }

        /// <summary>
        /// Completes on the first player in allPlayerScripts order who is controlled, alive and
        /// within SearchRadius, and credits that player's client id. Every peer sets _searched
        /// locally, but only the server publishes the completion event.
        /// </summary>
        private static void UpdateSearchState()
        {
            if (_searched || !_active || !_hasKnownPosition || !IsRoundRuntimeActive())
            {
                return;
            }

            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return;
            }

            foreach (PlayerControllerB player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                if (Vector3.Distance(player.transform.position, _lastKnownPosition) <= SearchRadius)
                {
                    _searched = true;
                    ContractsBootstrap.Log?.LogInfo(
                        "[MoonContracts.CodeRebirth] Crashed ship search objective completed.");
                    if (SideObjectiveNetwork.IsServer)
                    {
                        ContractProgressionEvents.PublishSideObjectiveCompleted(
                            "crashedship", "crashship", "Crashed Ship", 1,
                            ContractProgressionEvents.ResolveClientId(player));
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// True only while the ship has landed, the round is not in the ship phase and no level
        /// change is under way.
        /// </summary>
        private static bool IsRoundRuntimeActive()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            return startOfRound != null
                && startOfRound.shipHasLanded
                && !startOfRound.inShipPhase
                && !startOfRound.travellingToNewLevel;
        }
    }
}
