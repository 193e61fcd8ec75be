/*
 * Rebuilds a cultist's collision set-up each time it is called. Contact relays and capsules on the
 * root are removed, then a trigger child is found or created at a fixed height. The child is put
 * on the enemy layer, tagged, and given a trigger capsule, a kinematic rigidbody and a relay wired
 * back to the AI. The solid body capsule on the root is then left to EnemyBodyCollision.Ensure,
 * whose collider is the value returned.
 */
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using UnityEngine;

namespace TelviVia.Escalations.Congregation
{
    internal static class CongregantCollision
    {
        internal const string BodyName = "CongregantBodyCollider";
        internal const float BodyRadius = 0.437f;
        internal const float BodyHeight = 2.39f;
        internal const float BodyCenterY = 1.31f;

        /// <summary>
        /// The trigger is wider and taller than the body capsule (radius 0.598 against 0.437,
        /// height 2.7 against 2.39), so contacts register a little outside the solid body.
        /// </summary>
        private const string HitName = "CultistCollision";
        private const float HitRadius = 0.598f;
        private const float HitHeight = 2.7f;
        private const float HitChildY = 1.34f;

        internal static CapsuleCollider Ensure(CongregantAI ai)
        {
            // A null AI returns null before anything is destroyed or created.
            if (ai == null) return null;

            // Contact relays on the root are replaced by the trigger child below.
            foreach (EnemyAICollisionDetect stale in ai.GetComponents<EnemyAICollisionDetect>())
                Object.DestroyImmediate(stale, true);

            // Capsules on the root are dropped; the body collider is rebuilt below.
            foreach (CapsuleCollider stale in ai.GetComponents<CapsuleCollider>())
                Object.DestroyImmediate(stale, true);

            // An existing child is reused, and its transform is reset below, so repeated calls do
            // not stack duplicate children.
            Transform hit = ai.transform.Find(HitName);
            if (hit == null)
            {
                hit = new GameObject(HitName).transform;
                hit.SetParent(ai.transform, false);
            }

            hit.localPosition = new Vector3(0f, HitChildY, 0f);
            hit.localRotation = Quaternion.identity;
            hit.localScale = Vector3.one;

            int layer = LayerMask.NameToLayer("Enemies");
            // When NameToLayer finds no "Enemies" layer it returns -1, and the fixed index 19 is
            // used instead.
            hit.gameObject.layer = layer >= 0 ? layer : 19;
            try
            {
                hit.gameObject.tag = "Enemy";
            }
            catch (UnityException)
            {
                // An undefined tag leaves the object untagged; the layer still applies.
            }

            CapsuleCollider capsule = hit.GetComponent<CapsuleCollider>();
            if (capsule == null)
            {
                capsule = hit.gameObject.AddComponent<CapsuleCollider>();
            }

            capsule.enabled = true;
            capsule.isTrigger = true;
            // Direction 1 runs the capsule along local Y. The centre stays zero because the child
            // object itself already sits at HitChildY.
            capsule.direction = 1;
            capsule.radius = HitRadius;
            capsule.height = HitHeight;
            capsule.center = Vector3.zero;

            // A kinematic body so the trigger child reports its contacts.
            Rigidbody body = hit.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = hit.gameObject.AddComponent<Rigidbody>();
            }

            body.isKinematic = true;
            body.useGravity = false;

            EnemyAICollisionDetect relay = hit.GetComponent<EnemyAICollisionDetect>();
            if (relay == null)
            {
                relay = hit.gameObject.AddComponent<EnemyAICollisionDetect>();
            }

            // The relay reports to this AI, and its grounded-only flag is cleared.
            relay.mainScript = ai;
            relay.onlyCollideWhenGrounded = false;

            // The solid body collider on the root; the trigger child above
            // carries the contact.
            return EnemyBodyCollision.Ensure(ai.gameObject, CongregantCollision.BodyName, CongregantCollision.BodyRadius, CongregantCollision.BodyHeight, CongregantCollision.BodyCenterY, true);
        }
    }
}
