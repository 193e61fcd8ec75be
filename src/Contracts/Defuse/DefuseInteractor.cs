/*
 * Builds, once per bomb, a trigger box over each intact wire mesh whose name carries a slot
 * number, and links each trigger to a server request to cut that slot. EnsureBuilt must run after
 * Bomb is assigned. After that, Update sets every trigger's availability and tips each frame from
 * the bomb's state and the local player's distance. Slot parsing and trigger creation are static
 * helpers that run only during the build.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TelviVia.Contracts.ContractList;
using UnityEngine;

namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// Turns the bomb's intact wire meshes (DD_WireSlot_NN_..._Intact) into interact triggers that
    /// ask the server to cut that slot. Tips and availability follow the bomb every frame, and a
    /// wire is only usable from within InteractRadius of the bomb.
    /// </summary>
    internal sealed class DefuseInteractor : MonoBehaviour
    {
        private const string WireSlotPrefix = "DD_WireSlot_";

        internal DefuseBombController Bomb;
        /// <summary>
        /// Compared against the straight 3D distance from the local player's root to the bomb's
        /// root.
        /// </summary>
        internal float InteractRadius = 2.8f;

        /// <summary>
        /// Pairs of 0-based slot and trigger, in child traversal order. Two meshes that parse to
        /// the same slot each get their own entry.
        /// </summary>
        private readonly List<KeyValuePair<int, InteractTrigger>> _wires = new List<KeyValuePair<int, InteractTrigger>>();
        private bool _built;

        internal void EnsureBuilt()
        {
            // A null Bomb returns without setting _built, so a later call made after Bomb is
            // assigned still builds.
            if (_built || Bomb == null)
                return;

            _built = true;
            foreach (Transform child in Bomb.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child.name.IndexOf("Intact", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (!TryParseSlot(child.name, out int wireSlot))
                    continue;

                InteractTrigger trigger = CreateWireTrigger(child);
                InteractTriggerSetup.ConfigureCommonTrigger(trigger, holdInteraction: false, InteractTriggerSetup.VanillaHoldSeconds);
                // Each listener captures its own parsed slot. Bomb? skips the request if the bomb
                // is gone by the time of the click.
                trigger.onInteract.AddListener(_ => Bomb?.RequestCutWireServerRpc(wireSlot));
                _wires.Add(new KeyValuePair<int, InteractTrigger>(wireSlot, trigger));
            }
        }

        private void Update()
        {
            if (Bomb == null)
                return;

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // With no local player, every wire counts as out of reach.
            bool inReach = local != null
                && Vector3.Distance(local.transform.position, Bomb.transform.position) <= InteractRadius;
            for (int i = 0; i < _wires.Count; i++)
            {
                InteractTrigger trigger = _wires[i].Value;
                if (trigger == null)
                    continue;

                int wireSlot = _wires[i].Key;
                trigger.interactable = inReach && Bomb.IsWireSlotInteractable(wireSlot);
                trigger.hoverTip = Bomb.GetWireInteractionTip(wireSlot);
                // Out of reach, the disabled tip is blank, so the bomb's reasons for refusing a
                // wire show only up close.
                trigger.disabledHoverTip = inReach ? Bomb.GetWireDisabledTip(wireSlot) : string.Empty;
            }
        }

        /// <summary>
        /// A trigger box of its own over the wire, so the wire mesh itself stays as it is.
        /// </summary>
        private static InteractTrigger CreateWireTrigger(Transform wire)
        {
            var host = new GameObject("WireTrigger");
            host.transform.SetParent(wire, false);
            host.layer = LayerMask.NameToLayer("InteractableObject");
            host.tag = "InteractTrigger";
            BoxCollider box = host.AddComponent<BoxCollider>();
            box.isTrigger = true;
            Renderer renderer = wire.GetComponentInChildren<Renderer>(true);
            if (renderer != null)
            {
                Bounds bounds = renderer.bounds;
                // Renderer bounds are world-axis aligned, so they are moved into the wire's local
                // space. Abs undoes axes flipped by rotation or negative scale, and the 0.03 floor
                // keeps thin wires hittable: a size of (0.2, -0.01, 0.005) becomes (0.2, 0.03,
                // 0.03).
                box.center = wire.InverseTransformPoint(bounds.center);
                Vector3 size = wire.InverseTransformVector(bounds.size);
                box.size = Vector3.Max(new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)), Vector3.one * 0.03f);
            }
            else
            {
                box.size = Vector3.one * 0.05f;
            }

            return host.AddComponent<InteractTrigger>();
        }

        /// <summary>
        /// Slot numbers in names are 1-based and two-digit ("DD_WireSlot_03_"); the result is
        /// 0-based.
        /// </summary>
        private static bool TryParseSlot(string name, out int wireSlot)
        {
            wireSlot = -1;
            if (string.IsNullOrEmpty(name)
                || !name.StartsWith(WireSlotPrefix, StringComparison.OrdinalIgnoreCase)
                || name.Length < WireSlotPrefix.Length + 2)
                return false;
            // Reads exactly two characters after the prefix: "DD_WireSlot_03_x" gives 3, stored as
            // slot 2, while "00" or non-digits fail.
            if (!int.TryParse(name.Substring(WireSlotPrefix.Length, 2), out int number) || number < 1)
                return false;
            wireSlot = number - 1;
            return true;
        }
    }
}
