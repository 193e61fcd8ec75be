/*
 * Declares a three-value phase enum and two single-method interfaces that each return a bool.
 */
using UnityEngine;
namespace TelviVia.Escalations._Shared;
internal enum EscalationForcePhase { Orbit, Round, Leaving }
internal interface IRouteGateReader { bool TryRead(Collider collider, int interactableLayer, Vector3 probePoint); }
internal interface ISwitchOperator
{
    bool HoldsSwitchClaim(object token);
}
