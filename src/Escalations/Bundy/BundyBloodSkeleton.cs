/*
 * Maps a hit on a humanoid rig to the nearest listed bone and that bone's blood profile. A fixed
 * table gives each bone name, an optional bone its segment runs to, and its sizing values.
 * EnsureResolved finds these bones by name under the animator's Armature child and caches them for
 * that animator, so repeat calls skip the search. TryResolve picks the bone whose segment or point
 * lies closest to a contact point, and TryResolveNamed looks a bone up by name. Both fail when no
 * listed bone exists on the rig.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy
{
    internal sealed class BundyBloodSkeleton
    {
        /// <summary>
        /// One table row: the bone, the bone its segment runs to (null for a single point), and its
        /// profile.
        /// </summary>
        private readonly struct Definition
        {
            internal readonly string BoneName;
            internal readonly string SegmentEndName;
            internal readonly BundyBloodProfile Profile;

            internal Definition(
                string boneName,
                string segmentEndName,
                in BundyBloodProfile profile)
            {
                BoneName = boneName;
                SegmentEndName = segmentEndName;
                Profile = profile;
            }
        }

        /// <summary>
        /// Result given to callers: the transform to anchor to, its profile, its table name, and
        /// the nearest point on its segment, or the bone position for named lookups.
        /// </summary>
        internal readonly struct Match
        {
            internal readonly Transform Anchor;
            internal readonly BundyBloodProfile Profile;
            internal readonly string BoneName;
            internal readonly Vector3 SegmentPoint;

            internal Match(
                Transform anchor,
                in BundyBloodProfile profile,
                string boneName,
                Vector3 segmentPoint)
            {
                Anchor = anchor;
                Profile = profile;
                BoneName = boneName;
                SegmentPoint = segmentPoint;
            }
        }

        /// <summary>
        /// Row order matters. _bones and _segmentEnds are indexed in parallel with this array. On
        /// equal distances the earlier row wins, except that a later single-point row replaces a
        /// segment row.
        /// </summary>
        private static readonly Definition[] Definitions = new[]
        {
            Define("head", null, 0.30f, 0.26f, 0.34f, 0.64f),
            Define("neck_01", "head", 0.28f, 0.22f, 0.30f, 0.56f),
            Define("spine_01", "spine_02", 0.50f, 0.42f, 0.58f, 1.00f),
            Define("spine_02", "spine_03", 0.52f, 0.44f, 0.60f, 1.04f),
            Define("spine_03", "neck_01", 0.55f, 0.46f, 0.62f, 1.10f),
            Define("pelvis", "spine_01", 0.50f, 0.42f, 0.58f, 1.00f),
            Define("clavicle_l", "upperarm_l", 0.34f, 0.24f, 0.34f, 0.68f),
            Define("clavicle_r", "upperarm_r", 0.34f, 0.24f, 0.34f, 0.68f),
            Define("upperarm_l", "lowerarm_l", 0.34f, 0.25f, 0.36f, 0.68f),
            Define("upperarm_r", "lowerarm_r", 0.34f, 0.25f, 0.36f, 0.68f),
            Define("lowerarm_l", "hand_l", 0.30f, 0.22f, 0.30f, 0.60f),
            Define("lowerarm_r", "hand_r", 0.30f, 0.22f, 0.30f, 0.60f),
            Define("hand_l", null, 0.22f, 0.18f, 0.24f, 0.44f),
            Define("hand_r", null, 0.22f, 0.18f, 0.24f, 0.44f),
            Define("thigh_l", "calf_l", 0.42f, 0.32f, 0.44f, 0.84f),
            Define("thigh_r", "calf_r", 0.42f, 0.32f, 0.44f, 0.84f),
            Define("calf_l", "foot_l", 0.34f, 0.25f, 0.34f, 0.68f),
            Define("calf_r", "foot_r", 0.34f, 0.25f, 0.34f, 0.68f),
            Define("foot_l", null, 0.28f, 0.22f, 0.30f, 0.56f),
            Define("foot_r", null, 0.28f, 0.22f, 0.30f, 0.56f)
        };

        /// <summary>
        /// Animator the caches were built for; passing a different animator forces a full
        /// re-resolve.
        /// </summary>
        private Animator _animator;
        private Transform _armature;
        private Transform[] _bones;
        private Transform[] _segmentEnds;
        /// <summary>
        /// Count of table bones actually found; while it is zero both lookups fail, even on a cache
        /// hit.
        /// </summary>
        private int _resolvedCount;

        internal bool TryResolve(
            Animator animator,
            Vector3 contactPoint,
            out Match match)
        {
            match = default(Match);
            if (!EnsureResolved(animator))
            {
                return false;
            }

            int bestIndex = -1;
            float bestDistance = float.PositiveInfinity;
            Vector3 bestPoint = Vector3.zero;
            bool bestSinglePoint = false;
            for (int boneIndex = 0; boneIndex < _bones.Length; boneIndex++)
            {
                Transform start = _bones[boneIndex];
                // Bones absent from this rig, or destroyed since caching, are skipped.
                if (start == null)
                {
                    continue;
                }
                Transform end = _segmentEnds[boneIndex];
                // Rows with no segment end, or whose end bone was not found, are measured to the
                // bone position alone.
                bool singlePoint = end == null;
                Vector3 point = singlePoint
                    ? start.position
                    : ClosestPointOnSegment(contactPoint, start.position, end.position);
                // Squared distances keep the ordering without a square root.
                float distance = (contactPoint - point).sqrMagnitude;
                // Distances within 1e-6 count as ties, and a tie lets a single-point bone replace
                // a segment bone. For example, a contact at hand_l's position is at distance 0
                // from the end of lowerarm_l's segment and from hand_l itself. The match therefore
                // goes to hand_l.
                bool closer = distance < bestDistance - 0.000001f;
                bool preferSinglePoint =
                    Mathf.Abs(distance - bestDistance) <= 0.000001f &&
                    singlePoint &&
                    !bestSinglePoint;
                if (closer || preferSinglePoint)
                {
                    bestIndex = boneIndex;
                    bestDistance = distance;
                    bestPoint = point;
                    bestSinglePoint = singlePoint;
                }
            }

            // Reached when every cached bone now compares equal to null, such as after the rig's
            // transforms are destroyed.
            if (bestIndex < 0)
            {
                return false;
            }

            // The table and _bones share indices, so the winning index also gives the profile and
            // name.
            Definition definition = Definitions[bestIndex];
            match = new Match(
                _bones[bestIndex],
                in definition.Profile,
                definition.BoneName,
                bestPoint);
            return true;
        }

        internal bool TryResolveNamed(Animator animator, string boneName, out Match match)
        {
            match = default(Match);
            if (string.IsNullOrEmpty(boneName) || !EnsureResolved(animator))
            {
                return false;
            }

            for (int index = 0; index < Definitions.Length; index++)
            {
                Definition definition = Definitions[index];
                // Table names are distinct, so at most one row can match.
                if (definition.BoneName != boneName)
                {
                    continue;
                }
                Transform anchor = _bones[index];
                if (anchor == null)
                {
                    // A listed name whose bone is missing on this rig fails at once; an unknown
                    // name falls through to false.
                    return false;
                }
                match = new Match(
                    anchor,
                    in definition.Profile,
                    definition.BoneName,
                    anchor.position);
                return true;
            }
            return false;
        }

        internal void Invalidate()
        {
            _animator = null;
            _armature = null;
            _bones = null;
            _segmentEnds = null;
            _resolvedCount = 0;
        }

        private bool EnsureResolved(Animator animator)
        {
            if (animator == null)
            {
                return false;
            }
            // Cache hit when the animator matches and the armature and arrays are still set; the
            // stored count decides success without searching.
            if (_animator == animator && _armature != null && _bones != null)
            {
                return _resolvedCount > 0;
            }

            // Clears old results first, so a failed search below leaves no stale bones.
            Invalidate();
            Transform armature = FindChildRecursive(animator.transform, "Armature");
            if (armature == null)
            {
                return false;
            }

            // Stored only once the armature is found; otherwise _animator stays null and the next
            // call searches again.
            _animator = animator;
            _armature = armature;
            _bones = new Transform[Definitions.Length];
            _segmentEnds = new Transform[Definitions.Length];
            for (int index = 0; index < Definitions.Length; index++)
            {
                Definition definition = Definitions[index];
                Transform bone = FindChildRecursive(armature, definition.BoneName);
                _bones[index] = bone;
                if (bone != null)
                {
                    _resolvedCount++;
                }
                if (!string.IsNullOrEmpty(definition.SegmentEndName))
                {
                    // End bones are searched under the armature as well; a missing one leaves the
                    // slot null, which TryResolve treats as a single point.
                    _segmentEnds[index] = FindChildRecursive(armature, definition.SegmentEndName);
                }
            }
            return _resolvedCount > 0;
        }

        private static Definition Define(
            string boneName,
            string segmentEndName,
            float radius,
            float minWidth,
            float maxWidth,
            float depth)
        {
            // Every row shares FrontMargin 0.04 and HeavyScale 1.15; the table supplies only
            // radius, widths and depth.
            var profile = new BundyBloodProfile(
                radius, minWidth, maxWidth, depth, 0.04f, 1.15f);
            return new Definition(boneName, segmentEndName, in profile);
        }

        private static Vector3 ClosestPointOnSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float length2 = segment.sqrMagnitude;
            // A near-zero-length segment collapses to its start, avoiding a division by almost
            // zero.
            if (length2 <= 0.000001f)
            {
                return start;
            }
            // Projects onto the segment and clamps to its ends. Example: start (0,0,0), end
            // (0,2,0) and point (1,3,0) give a dot of 6 over a squared length of 4, which is 1.5.
            // That clamps to 1, so the result is (0,2,0).
            float amount = Mathf.Clamp01(Vector3.Dot(point - start, segment) / length2);
            return start + segment * amount;
        }

        private static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }
            // The node itself is checked before its children, so the starting transform can match;
            // the search is depth-first and returns the first match in child order.
            if (parent.name == childName)
            {
                return parent;
            }
            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
