/*
 * Publishes contract state to the PilotState registry under the "contracts" section, through a
 * callback that builds a snapshot on demand. While the ship is landed, the snapshot reports the
 * current contract, each objective's progress and the active objective markers. It always adds
 * summary flags, overall progress and the ship's round phase. If the PilotState API cannot be
 * loaded, registration only logs a debug message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using TelviVia.Core.Pilot;

namespace TelviVia.Contracts._Shared;

/// Pilot section that reports the active contract, its objectives and its
/// objective markers.
internal static class ContractsPilotSection
{
    private const string SectionName = "contracts";

    internal static void TryRegister(BepInEx.Logging.ManualLogSource log)
    {
        // Only the listed load failures are caught and logged; any other exception from
        // registration propagates.
        try { RegisterCore(); }
        catch (Exception e) when (e is TypeLoadException || e is MissingMethodException ||
                                  e is MissingMemberException || e is System.IO.FileNotFoundException)
        {
            log.LogDebug($"PilotState unavailable (older ZENRIRIXCore): {e.GetType().Name}");
        }
    }

    /// <summary>
    /// NoInlining keeps the PilotState reference in its own method, so a missing type fails at this
    /// call inside the try rather than while TryRegister is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterCore() =>
        PilotState.Register(SectionName, Snapshot);

    private static object Snapshot()
    {
        MoonContractType contractType = MoonContractState.GetCurrentContract();
        // With no contract, currentContract is null rather than an object.
        object currentContract = contractType == MoonContractType.None
            ? null
            : new
            {
                type = (int)contractType,
                key = contractType.ToString(),
                displayName = MoonContractCatalog.Get(contractType).DisplayName
            };
        var ship = StartOfRound.Instance;
        bool shipLanded = ship != null && ship.shipHasLanded && !ship.inShipPhase;
        // Before landing or while in the ship phase, objectives and markers are reported as empty.
        IReadOnlyList<MoonContractObjective> toDo = shipLanded
            ? MoonContractState.GetCurrentObjectives()
            : Array.Empty<MoonContractObjective>();
        var objectives = new List<object>(toDo.Count);
        // Starts as shipLanded, so it is false before landing and true when the ship has landed
        // with no objectives.
        bool allCurrentComplete = shipLanded;
        bool anyFailed = false;
        int completed = 0;
        int total = 0;
        for (int i = 0; i < toDo.Count; i++)
        {
            MoonContractObjective objective = toDo[i];
            allCurrentComplete &= objective.IsComplete;
            anyFailed |= objective.IsFailed;
            // Each objective counts for at least 1, and completion is capped at that weight: Total
            // 0 counts 0 of 1, and Complete 5 of Total 3 counts 3 of 3.
            int required = Mathf.Max(1, objective.Total);
            total += required;
            completed += Mathf.Clamp(objective.Complete, 0, required);
            objectives.Add(new
            {
                key = objective.Key,
                text = objective.Text,
                kind = objective.Kind,
                complete = objective.Complete,
                total = objective.Total,
                isComplete = objective.IsComplete,
                isFailed = objective.IsFailed
            });
        }

        IReadOnlyList<MoonContractObjectiveMarker> activeMarkers = shipLanded
            ? MoonContractObjectiveMarkerApi.GetActiveMarkers()
            : Array.Empty<MoonContractObjectiveMarker>();
        var markers = new List<object>(activeMarkers.Count);
        for (int i = 0; i < activeMarkers.Count; i++)
        {
            MoonContractObjectiveMarker marker = activeMarkers[i];
            // Null markers are skipped.
            if (marker != null)
                markers.Add(new
                {
                    key = marker.Key,
                    label = marker.Label,
                    position = marker.Position,
                    radius = marker.Radius,
                    isArea = marker.IsArea,
                    isComplete = marker.IsComplete
                });
        }

        // round is null when no StartOfRound instance exists.
        object round = ship != null
            ? new
            {
                inShipPhase = ship.inShipPhase,
                shipHasLanded = ship.shipHasLanded,
                shipIsLeaving = ship.shipIsLeaving
            }
            : null;
        return new
        {
            isOwner = NetRole.IsServerOrHost(),
            isResolved = MoonContractState.IsCurrentContractResolved(),
            shipLanded,
            currentContract,
            allCurrentComplete,
            anyFailed,
            progress = new { completed, total },
            objectives,
            markers,
            round
        };
    }
}
