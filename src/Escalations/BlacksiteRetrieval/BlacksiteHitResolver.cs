using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Resolves what a struck collider belongs to, and which collider stands for a monster's or a
/// player's body. A monster's body is the hit collider the game wires to it through
/// EnemyAICollisionDetect; a player's body is its character controller.
/// </summary>
internal static class BlacksiteHitResolver
{
    private static readonly Dictionary<int, Collider> Bodies = new Dictionary<int, Collider>();

    /// <summary>
    /// Monsters already reported as having no hittable body, so each is logged once per round.
    /// </summary>
    private static readonly HashSet<int> ReportedNotHittable = new HashSet<int>();

    /// <summary>
    /// The collider that stands for the owner's body, or null when it has none enabled and active.
    /// </summary>
    internal static Collider ResolveBody(Component owner)
    {
        if (owner == null) return null;
        int id = owner.GetInstanceID();
        if (Bodies.TryGetValue(id, out Collider cached) && Usable(cached)) return cached;
        Collider body = null;
        if (owner is PlayerControllerB player)
        {
            if (Usable(player.thisController)) body = player.thisController;
        }
        else if (owner is EnemyAI enemy)
        {
            foreach (EnemyAICollisionDetect detect in enemy.GetComponentsInChildren<EnemyAICollisionDetect>())
            {
                if (detect == null || detect.mainScript != enemy) continue;
                Collider collider = detect.GetComponent<Collider>();
                if (!Usable(collider)) continue;
                // The largest wired collider is the body; smaller ones are limbs or sensors.
                if (body == null || collider.bounds.size.sqrMagnitude > body.bounds.size.sqrMagnitude)
                    body = collider;
            }
        }

        if (body != null) Bodies[id] = body;
        else Bodies.Remove(id);
        return body;
    }

    /// <summary>
    /// Resolves a struck collider to the monster or the player it belongs to; false when it is
    /// neither.
    /// </summary>
    internal static bool TryResolve(Collider collider, out EnemyAI enemy, out PlayerControllerB player)
    {
        enemy = null;
        player = null;
        if (collider == null) return false;
        EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
        if (detect != null && detect.mainScript != null)
        {
            enemy = detect.mainScript;
            return true;
        }

        player = collider.GetComponentInParent<PlayerControllerB>();
        if (player != null) return true;
        enemy = collider.GetComponentInParent<EnemyAI>();
        return enemy != null;
    }

    internal static void ReportNotHittable(EnemyAI enemy, int memberIndex)
    {
        if (enemy == null || !ReportedNotHittable.Add(enemy.GetInstanceID()) || !BlacksiteDiagnostics.Enabled) return;
        BlacksiteDiagnostics.Log("Baton",
            $"member={memberIndex}, target={BlacksiteDiagnosticFormat.Target(enemy)}, event=notHittable, cause=noBodyCollider.");
    }

    internal static void Reset()
    {
        Bodies.Clear();
        ReportedNotHittable.Clear();
    }

    private static bool Usable(Collider collider)
        => collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
}
