/*
 * Finds or creates a named child under an enemy root and configures it as a solid, upright capsule
 * collider on a fixed layer, with an optional kinematic, gravity-free Rigidbody. Repeated calls
 * reuse the same child and components and re-apply every value.
 */
using UnityEngine;

namespace TelviVia.Escalations._Shared
{
    internal static class EnemyBodyCollision
    {
        private const string LayerName = "EnemiesNotRendered";
        private const int LayerFallback = 23;

        internal static CapsuleCollider Ensure(
            GameObject root,
            string name,
            float radius,
            float height,
            float centerY,
            bool kinematic)
        {
            if (root == null)
            {
                return null;
            }

            Transform child = root.transform.Find(name);
            if (child == null)
            {
                child = new GameObject(name).transform;
                child.SetParent(root.transform, false);
            }

            child.localPosition = Vector3.zero;
            child.localRotation = Quaternion.identity;
            child.localScale = Vector3.one;
            // NameToLayer returns -1 when the layer name is undefined, so the fallback index is
            // used instead.
            int layer = LayerMask.NameToLayer(LayerName);
            child.gameObject.layer = layer >= 0 ? layer : LayerFallback;
            child.gameObject.tag = "Untagged";

            CapsuleCollider collider = child.GetComponent<CapsuleCollider>();
            if (collider == null)
            {
                collider = child.gameObject.AddComponent<CapsuleCollider>();
            }

            collider.isTrigger = false;
            // Direction 1 aligns the capsule with the local Y axis. Example: radius 0.5, height 2
            // and centerY 1 span y 0 to 2 above the root.
            collider.direction = 1;
            collider.radius = radius;
            collider.height = height;
            collider.center = new Vector3(0.0f, centerY, 0.0f);

            // With kinematic false, an existing Rigidbody on the child is left untouched.
            if (kinematic)
            {
                Rigidbody body = child.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = child.gameObject.AddComponent<Rigidbody>();
                }

                body.isKinematic = true;
                body.useGravity = false;
            }

            return collider;
        }
    }
}
