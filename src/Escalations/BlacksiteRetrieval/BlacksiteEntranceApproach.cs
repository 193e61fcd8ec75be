/*
 * Holds one entrance approach as immutable fields: entrance point, door, nav point, floor label, a
 * resolved flag and a verdict. It derives an arrival distance and the text used for refusals and
 * logging from them.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // A validated dungeon entrance and its outside approach.
    internal sealed class BlacksiteEntranceApproach
    {
        internal readonly Vector3 Entrance;
        internal readonly Vector3 Door;
        internal readonly Vector3 Nav;
        internal readonly string Floor;
        internal readonly bool Resolved;
        internal readonly bool PhysicalTail;
        internal readonly string Verdict;

        internal BlacksiteEntranceApproach(
            Vector3 entrance,
            Vector3 door,
            Vector3 nav,
            string floor,
            bool resolved,
            bool physicalTail,
            string verdict)
        {
            Entrance = entrance;
            Door = door;
            Nav = nav;
            Floor = floor;
            Resolved = resolved;
            PhysicalTail = physicalTail;
            Verdict = verdict;
        }

        internal float ArrivalMetres
        {
            // The arrival distance is the nav-to-entrance distance, but never under 1.9. A nav
            // point 0.5 from the entrance gives 1.9, and one 3.0 away gives 3.0.
            get { return Mathf.Max(1.9f, Vector3.Distance(Nav, Entrance)); }
        }

        internal string Refusal
        {
            get { return "entrance approach unresolved: " + Verdict; }
        }

        public override string ToString()
        {
            // An unresolved approach prints only its verdict and leaves out nav, door and floor.
            if (!Resolved)
            {
                return "unresolved, verdict=" + Verdict;
            }
            // navDelta is the offset from the door to the nav point, printed like nav with two
            // decimals.
            return "nav=" + Nav.ToString("F2")
                + ", navDelta=" + (Nav - Door).ToString("F2")
                + ", floor=" + Floor
                + ", verdict=" + Verdict;
        }
    }
}
