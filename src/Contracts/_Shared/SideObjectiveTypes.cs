/*
 * Side-objective enums: the source, byte-sized and None by default; the display phase from hidden
 * to recovered; and whether a sighting is a prop or a spawned enemy.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Core;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared
{
    internal enum SideObjectiveSource : byte { None, WesleyInterior, WesleyTrial }
    internal enum SideObjectivePhase { Hidden, Progress, ClaimReward, Recovered }

    internal enum SideObjectiveSightKind
    {
        Prop,
        SpawnedEnemy
    }
}
