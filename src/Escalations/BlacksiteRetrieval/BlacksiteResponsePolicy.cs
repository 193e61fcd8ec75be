using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Pure decisions for backup responding to a committed report: floor
    /// checks, arrival distances and the backup phase ladder.
    /// </summary>
    internal static class BlacksiteResponsePolicy
    {
        /// <summary>Floor-height error under which a candidate position is
        /// on the reported floor.</summary>
        internal const float FloorTolerance = 1.25f;

        /// <summary>Widened floor read for a member already at the response
        /// anchor's floor.</summary>
        internal const float FloorAnchorTolerance = 2.5f;

        /// <summary>Horizontal gap below which two Y reads are the same spot.</summary>
        internal const float ReportSampleRadius = 3f;

        /// <summary>Descent that reads as a gap in the floor rather than
        /// relief.</summary>
        internal const float ReportDropMetres = 1.96f;

        /// <summary>Vertical change past which a point has changed floor
        /// rather than followed a slope.</summary>
        internal const float FloorChangeMetres = 3f;

        /// <summary>Horizontal distance at which backup is on site and stops
        /// driving into the last metre.</summary>
        internal const float ArrivalMetres = 8f;

        /// <summary>Nearer arrival at the reported point while the lead is
        /// mid-search.</summary>
        internal const float SupportArrivalMetres = 2.5f;

        /// <summary>Quiet time which completes a local check.</summary>
        internal const float PostQuietSeconds = 35f;

        /// <summary>Vertical split past which a point reads as another
        /// storey.</summary>
        internal const float OffStoreyMetres = 4f;

        /// <summary>Is this point off the anchor's storey?
        /// <paramref name="actorY"/> is the searching body's own reading.</summary>
        internal static bool OffStorey(float actorY, float anchorY)
        {
            return Math.Abs(anchorY - actorY) > OffStoreyMetres;
        }

        /// <summary>Is a navigable point's ordinate on the anchor's floor?</summary>
        internal static bool OnFloor(float candidateY, float floorY)
        {
            return Math.Abs(candidateY - floorY) <= FloorTolerance;
        }

        /// <summary>Has a committed point moved materially in height relative
        /// to the reported point? Horizontal chords over sloped ground do not
        /// read as floor changes.</summary>
        internal static bool MaterialFloorChange(float wasY, float nowY)
        {
            return Math.Abs(nowY - wasY) > FloorChangeMetres;
        }

        /// <summary>Advance one finder's checkpoint phase. Released is
        /// terminal; otherwise the phase only ever moves forward.</summary>
        internal static BlacksiteBackupPhase NextPhase(BlacksiteBackupPhase phase, bool sameWorld,
            bool onReportedFloor, bool atSupportPoint, bool combat, bool areaChecked)
        {
            // Released is checked first, so later combat cannot bring a released finder back.
            if (phase == BlacksiteBackupPhase.Released)
            {
                return phase;
            }

            // The command cleared: release in any phase.
            if (areaChecked && !combat)
            {
                return BlacksiteBackupPhase.Released;
            }

            BlacksiteBackupPhase target;
            if (combat)
            {
                target = BlacksiteBackupPhase.CombatOrSearch;
            }
            else if (!sameWorld)
            {
                target = BlacksiteBackupPhase.EntranceTransition;
            }
            else if (!onReportedFloor)
            {
                target = BlacksiteBackupPhase.TravelToReportedFloor;
            }
            else if (!atSupportPoint)
            {
                target = BlacksiteBackupPhase.LocalSupportArrival;
            }
            else
            {
                target = BlacksiteBackupPhase.CombatOrSearch;
            }

            // monotonic: evidence gathered earlier in the climb stays credited
            return target > phase ? target : phase;
        }
    }
}
