/*
 * Outcomes for a pest-control zap: the action to take on a target, including Gone for one already
 * absent, and the removal kind, which has only Kill and Despawn.
 */
using System;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ObjectiveHints;
using Random = System.Random;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Contracts.PestControl
{
    internal enum PestControlZapAction
    {
        Kill,
        Despawn,
        Gone
    }

    internal enum PestControlZapRemoval
    {
        Kill,
        Despawn
    }
}
