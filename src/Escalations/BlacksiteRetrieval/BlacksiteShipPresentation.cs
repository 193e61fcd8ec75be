using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteShipPresentation
    {
        // Turns a flame toward the viewer, keeping its up along the sibling "flameAxis"
        // when there is one.
        internal static void FaceFlame(Transform flame, Vector3 viewer, Vector3 fallbackUp)
        {
            // flame.parent must not be null here.
            Transform axis = flame.parent.Find("flameAxis");
            flame.LookAt(viewer, axis != null ? axis.up : fallbackUp);
        }

        // A trigger box under the target that players can interact with.
        internal static BoxCollider CreateControlVolume(Transform target, Vector3 size)
        {
            GameObject control = new GameObject("BlacksiteDoorControl");
            control.transform.SetParent(target, false);
            int layer = LayerMask.NameToLayer("InteractableObject");
            // Falls back to layer 9 when no "InteractableObject" layer is defined.
            control.layer = layer < 0 ? 9 : layer;
            control.tag = "InteractTrigger";
            BoxCollider volume = control.AddComponent<BoxCollider>();
            volume.isTrigger = true;
            volume.size = size;
            return volume;
        }
    }
}
