/*
 * Lets the host spawn a Chainsaw Bundy enemy in front of the local player with Ctrl+Alt+F7 while
 * EnableLiveSpawnHotkeys is true. Update polls the keyboard each frame. SpawnLiveChainsawEnemy
 * checks for server authority and a registered enemy type, then gets a ground-snapped position and
 * yaw from TryResolveSpawnPose. It spawns the enemy through RoundManager and logs where the
 * chainsaw AI component sits within the spawned object. Each failed check logs a warning and
 * spawns nothing.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy;

internal sealed class BundyChainsawPackProofDebug : MonoBehaviour
{
    /// <summary>
    /// Static, so it applies to every instance; when false, the hotkey does nothing.
    /// </summary>
    internal static bool EnableLiveSpawnHotkeys { get; set; } = true;
    /// <summary>
    /// Horizontal distance ahead of the camera at which the enemy is placed.
    /// </summary>
    private const float SpawnDistance = 4.5f;


    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // With no keyboard device there is nothing to check this frame.
        if (keyboard == null) return;

        // Manual playtest spawn only. No automatic spawning and no animator MotionState
        // override: the real Bundy AI must drive MotionState.
        if (EnableLiveSpawnHotkeys && LiveSpawnModifierPressed(keyboard) && keyboard.f7Key.wasPressedThisFrame)
        {
            SpawnLiveChainsawEnemy();
            return;
        }

    }

    private static bool LiveSpawnModifierPressed(Keyboard keyboard)
    {
        // Either Ctrl key held together with either Alt key.
        return keyboard != null
            && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)
            && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
    }

    private static void SpawnLiveChainsawEnemy()
    {
        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer)
        {
            LogWarning("BundyChainsawPackProof live spawn skipped; this key only works on the host/server.");
            return;
        }

        if (TelviVia.Bootstrap.BundyPlugin.ChainsawEnemyType == null)
        {
            LogWarning("BundyChainsawPackProof live spawn skipped; BundyPlugin.ChainsawEnemyType is not registered.");
            return;
        }

        if (!TryResolveSpawnPose(out Vector3 position, out Quaternion rotation))
        {
            LogWarning("BundyChainsawPackProof live spawn skipped; local player/camera is not available yet.");
            return;
        }

        // Yaw comes from the flattened camera direction, so the enemy faces the same way as the
        // player, away from them.
        NetworkObjectReference spawned = roundManager.SpawnEnemyGameObject(
            position,
            rotation.eulerAngles.y,
            -1,
            TelviVia.Bootstrap.BundyPlugin.ChainsawEnemyType);

        string resolvedAi = "<unresolved>";
        // The reference may not resolve to an object, in which case the log reports <unresolved>.
        if (spawned.TryGet(out NetworkObject networkObject) && networkObject != null)
        {
            // Resolve the component once; GetComponentInChildren allocates.
            BundyAIChainsaw ai = networkObject.GetComponent<BundyAIChainsaw>()
                ?? networkObject.GetComponentInChildren<BundyAIChainsaw>(true);
            resolvedAi = ai != null
                ? GetRelativePath(networkObject.transform, ai.transform)
                : "<missing BundyAIChainsaw>";
        }

        LogInfo(
            $"BundyChainsawPackProof spawned live Chainsaw Bundy enemy: " +
            $"position={FormatVector(position)}, yaw={rotation.eulerAngles.y:F1}, ai={resolvedAi}. " +
            "Approach/chase should drive MotionState=1 -> Chainsaw_WalkForward, then MotionState=2 -> Chainsaw_RunForward only in escalated pursuit.");
    }


    private static bool TryResolveSpawnPose(out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        // Prefers the network manager's local player and falls back to StartOfRound's.
        PlayerControllerB local = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (local == null && StartOfRound.Instance != null)
        {
            local = StartOfRound.Instance.localPlayerController;
        }

        if (local == null) return false;

        Transform camera = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
        Vector3 forward = camera.forward;
        // Flattening measures the distance horizontally; looking straight up or down leaves almost
        // no horizontal part, so the player body's forward is used instead.
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = local.transform.forward;
        }
        forward.Normalize();

        // Example: a camera at (0, 1.6, 0) looking along +z gives (0, 1.6, 4.5). The ray then
        // starts at y 7.6, and if it meets ground within 20 units the spawn drops to that point.
        // Without a hit, the spawn stays at camera height.
        position = camera.position + forward * SpawnDistance;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~LayerMask.GetMask("Ignore Raycast");
        if (Physics.Raycast(position + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f, mask, QueryTriggerInteraction.Ignore))
        {
            position = hit.point;
        }

        rotation = Quaternion.LookRotation(forward, Vector3.up);
        return true;
    }

    private static string GetRelativePath(Transform root, Transform transform)
    {
        if (root == null || transform == null) return "<null>";
        if (transform == root) return root.name;

        // Walks up the parents, prepending each name, until it reaches root. Example: root Bundy
        // with the AI at Model/AI gives Bundy/Model/AI; a transform outside root returns only its
        // own name.
        string path = transform.name;
        Transform current = transform.parent;
        while (current != null && current != root)
        {
            path = current.name + "/" + path;
            current = current.parent;
        }

        return current == root ? root.name + "/" + path : transform.name;
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:F3}, {value.y:F3}, {value.z:F3})";
    }

    private static void LogInfo(string message)
    {
        BundyPlugin.Log?.LogInfo("[Bundy] " + message);
    }

    private static void LogWarning(string message)
    {
        BundyPlugin.Log?.LogWarning("[Bundy] " + message);
    }
}
