using System.Collections.Generic;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Facility.Interior;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Facility.Lockdown
{
    /// <summary>
    /// What a lockdown gate is made of: the gate model (a plain slab is built when it is missing)
    /// and the sound of the gates slamming shut.
    /// </summary>
    internal sealed class LockdownGateAssets
    {
        internal GameObject GatePrefab;
        internal AudioClip SlamClip;
    }

    /// <summary>
    /// Gates that seal the facility's interior entrances during a lockdown. Prepare places one
    /// open gate above every interior entrance, Begin drops them shut, End raises and removes
    /// them. Gates belong to one dungeon; a new facility needs a new Prepare.
    /// </summary>
    internal static class LockdownGates
    {
        private const float GateWidth = 2.6f;
        private const float GateHeight = 3.2f;
        private const float GateThickness = 0.2f;
        /// <summary>
        /// Gates stand this far into the building from the entrance point, across the doorway.
        /// </summary>
        private const float GateInset = 1.2f;

        private static readonly List<ContainmentLockdownPanel> Gates = new List<ContainmentLockdownPanel>();
        private static LockdownGateAssets _assets;
        private static GameObject _template;

        internal static void UseAssets(LockdownGateAssets assets)
        {
            _assets = assets;
            if (_template != null)
            {
                Object.Destroy(_template);
                _template = null;
            }
        }

        /// <summary>
        /// Builds the inactive gate template from the assets once; cheap after that.
        /// </summary>
        internal static void EnsurePrepared()
        {
            if (_template != null)
            {
                return;
            }

            GameObject source = _assets?.GatePrefab;
            _template = source != null ? Object.Instantiate(source) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            _template.name = "ContainmentLockdownBars";
            _template.SetActive(false);
            Object.DontDestroyOnLoad(_template);
            if (source == null)
            {
                _template.transform.localScale = new Vector3(GateWidth, GateHeight, GateThickness);
            }
        }

        /// <summary>
        /// Places an open gate at each interior entrance, replacing gates left from before.
        /// </summary>
        internal static void Prepare()
        {
            EnsurePrepared();
            RemoveAll();
            foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (entrance == null || entrance.isEntranceToBuilding)
                {
                    continue;
                }

                Transform door = entrance.transform;
                Vector3 inward = door.forward;
                inward.y = 0f;
                inward = inward.sqrMagnitude > 1e-4f ? inward.normalized : Vector3.forward;
                Vector3 closed = InteriorAnchorService.ResolveFloorPosition(door.position) + inward * GateInset + Vector3.up * (GateHeight * 0.5f);

                GameObject gate = Object.Instantiate(_template, closed, Quaternion.LookRotation(inward, Vector3.up));
                gate.name = _template.name;
                gate.SetActive(true);
                NavMeshObstacle obstacle = gate.AddComponent<NavMeshObstacle>();
                obstacle.carving = true;
                obstacle.enabled = false;
                ContainmentLockdownPanel panel = gate.AddComponent<ContainmentLockdownPanel>();
                panel.Prepare(closed + Vector3.up * GateHeight, closed, obstacle);
                Gates.Add(panel);
            }
        }

        internal static void Begin()
        {
            foreach (ContainmentLockdownPanel gate in Gates)
            {
                if (gate != null)
                {
                    gate.Close();
                }
            }
        }

        internal static void PlaySlam()
        {
            AudioClip clip = _assets?.SlamClip;
            if (clip == null)
            {
                return;
            }

            foreach (ContainmentLockdownPanel gate in Gates)
            {
                if (gate != null)
                {
                    AudioSource.PlayClipAtPoint(clip, gate.transform.position);
                }
            }
        }

        /// <summary>
        /// Raises every gate; each removes itself when it is fully open.
        /// </summary>
        internal static void End()
        {
            foreach (ContainmentLockdownPanel gate in Gates)
            {
                if (gate != null)
                {
                    gate.OpenAndDestroy();
                }
            }

            Gates.Clear();
        }

        private static void RemoveAll()
        {
            foreach (ContainmentLockdownPanel gate in Gates)
            {
                if (gate != null)
                {
                    Object.Destroy(gate.gameObject);
                }
            }

            Gates.Clear();
        }
    }
}
