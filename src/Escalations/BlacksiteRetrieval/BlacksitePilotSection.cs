/*
 * Publishes a read-only debugging snapshot of the active blacksite mission and of each soldier
 * among the round's spawned enemies, under the "blacksite" pilot state section. TryRegister calls
 * RegisterCore inside a filtered catch, so that a runtime without the pilot types only logs at
 * debug level. Snapshot is the callback handed to PilotState.Register and builds fresh anonymous
 * objects on each call. Fields only the host computes are left null on clients.
 */
using Unity.Netcode;
using UnityEngine;
using TelviVia.Core.Pilot;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksitePilotSection
{
    private const string SectionName = "blacksite";

    /// <summary>Registers the read-only live-world snapshot with the shared pilot seam. Fail-soft against a ZENRIRIXCore that predates PilotState.</summary>
    internal static void TryRegister(BepInEx.Logging.ManualLogSource log)
    {
        try
        {
            RegisterCore();
        }
        catch (System.Exception exception) when (exception is System.TypeLoadException or System.MissingMethodException
                                                 or System.MissingMemberException or System.IO.FileNotFoundException)
        {
            log.LogDebug("PilotState unavailable (older ZENRIRIXCore): " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// NoInlining keeps the reference to PilotState inside this method. A type or member that
    /// cannot be resolved then throws on entering RegisterCore, where TryRegister's catch handles
    /// it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterCore()
    {
        PilotState.Register(SectionName, Snapshot);
    }

    private static object Snapshot()
    {
        var manager = NetworkManager.Singleton;
        // With no network manager, isHost is false, so host-only fields come out null.
        var isHost = manager != null && manager.IsServer;
        var mission = BlacksiteHardDriveObjectiveService.ActiveMission;
        var hasMission = mission != null;

        object missionState = null;
        object selectedOrder = null;
        BlacksiteObjectiveManifestController.BlacksiteSquadPlanner objectivePlanner = null;
        if (hasMission)
        {
            missionState = new { mission.MissionState, mission.DriveState, mission.Outcome, mission.ActivityStatus,
                mission.TargetPosition, mission.CarrierNetworkId, mission.MemberCount, mission.IsInitialized };
            var director = mission.SquadDirector;
            if (director != null)
            {
                var order = director.CurrentOrder;
                // Copies the director's current order along with the chosen entrance and progress
                // token.
                selectedOrder = new { order.Kind, order.Formation, order.Anchor, order.Forward,
                    order.Confidence, order.UncertaintyRadius, order.ExactContact, order.Sequence,
                    entranceId = director.ChosenEntranceId, progress = director.ProgressToken };
            }
            // The planner is read only on the host, so clients report no assignments.
            objectivePlanner = isHost ? mission.Objectives.Planner : null;
        }

        var members = new System.Collections.Generic.List<object>();
        var round = RoundManager.Instance;
        var enemies = round != null ? round.SpawnedEnemies : null;
        if (enemies != null)
        {
            for (var index = 0; index < enemies.Count; index++)
            {
                // Skips enemies that are not soldiers and soldiers Unity reports as destroyed; the
                // type pattern alone would not catch a destroyed object.
                if (enemies[index] is not BlacksiteSoldierAI soldier || soldier == null) continue;
                members.Add(DescribeSoldier(soldier, isHost, objectivePlanner));
            }
        }

        return new
        {
            isHost,
            active = TelviVia.Escalations._Shared.MoonEscalationState.IsBlacksiteActive,
            mission = missionState,
            selectedOrder,
            members
        };
    }

    private static object DescribeSoldier(BlacksiteSoldierAI soldier, bool isHost,
        BlacksiteObjectiveManifestController.BlacksiteSquadPlanner planner)
    {
        var networkObjectId = soldier.NetworkObjectId;
        object assignment = null;
        // Looked up by network object id; stays null when there is no planner or no entry.
        if (planner != null && planner.TryGetAssignment(networkObjectId, out var value))
            assignment = new { value.OrderKind, value.Formation, value.GoalKind, value.Destination,
                value.ObjectId, value.Kind, value.Source, value.Blocked, response = value.IsPlayerResponse };
        return new
        {
            networkObjectId,
            memberIndex = soldier.MemberIndex,
            squadId = soldier.SquadId,
            role = soldier.TacticalRole,
            lifecycle = soldier.EffectiveLifecycle,
            dead = soldier.ReplicatedDead,
            position = soldier.transform.position,
            inCombat = soldier.InCombat,
            engaged = isHost ? soldier.IsCombatEngaged : (bool?)null,
            guard = soldier.IsShipGuard,
            carrier = soldier.IsObjectiveCarrier,
            // Host-authoritative fields are null on the pilot's client, not stale.
            behaviour = isHost ? soldier.SelectedBehaviour : (object)null,
            goal = isHost && soldier.BehaviourGoal is { } goal ? (object)goal : null,
            reason = isHost ? soldier.Intent.Reason : (object)null,
            assignment,
            contact = isHost ? DescribeContact(soldier.CombatContact) : (object)null
        };
    }

    private static object DescribeContact(Component contact)
    {
        // Players and enemies are reported by name and id, and the courier drone hitbox, matched
        // by reference, with its target and pilots. Anything else is reported as "other" with its
        // object name.
        if (contact == null) return null;
        switch (contact)
        {
            case GameNetcodeStuff.PlayerControllerB player:
                return new { kind = "player", name = player.playerUsername, clientId = player.playerClientId };
            case EnemyAI enemy:
                // Falls back to the object name when the enemy has no type asset.
                var type = enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.name;
                return new { kind = "enemy", name = type, networkObjectId = enemy.NetworkObjectId };
        }
        if (ReferenceEquals(contact, BlacksiteCourierDroneBridge.HitboxOrNull()))
        {
            BlacksiteCourierDroneBridge.TryGetDrone(out _, out _, out var target, out var pilots);
            return new { kind = "drone", name = contact.name, target, pilots };
        }
        return new { kind = "other", name = contact.name };
    }
}
