/*
 * Routes a named body-part hit to the matching BodyPartReactor. React picks the first non-null
 * reactor whose name equals the part name, ignoring case, and calls its React. FollowObject pairs
 * a transform with rotation and position weights limited to 0-1 in the inspector.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.HitReactions
{
    // Exposed state for the inspector and other systems
    [Serializable]
    public class FollowObject
    {
        public Transform transform;
        [Range(0f, 1f)] public float rotWeight = 0.2f;
        [Range(0f, 1f)] public float posWeight = 0.1f;
    }
    public class HitReactionController : MonoBehaviour
    {
        [Header("Animator Settings")]
        public Animator animator;

        public int reactionLayer = 1;

        [Header("Body Part Reactors")]
        public List<BodyPartReactor> reactors = new();

        void Awake()
        {
            // Falls back to the Animator on the same GameObject when none was assigned in the
            // inspector.
            if (animator == null)
            {
                animator = GetComponent<Animator>();
            }
        }

        public void React(string partName, Vector3 hitDirection, Vector3 hitPoint)
        {
            foreach (BodyPartReactor reactor in reactors)
            {
                if (reactor == null) continue;
                if (!reactor.name.Equals(partName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                reactor.React();
                // Stops after the first match, so later reactors sharing the same name are not
                // triggered.
                return;
            }
        }
    }
}
