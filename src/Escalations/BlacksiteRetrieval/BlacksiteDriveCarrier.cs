/*
 * Moves a retrieval hard drive's grabbable prop between three states: carried by a soldier, lying
 * loose on the floor, and parked at an extraction anchor. DropServer is the server-side path. It
 * checks squad authority, looks up the drive this soldier carries, and passes the drive a floor
 * point from ResolveReachableDropPoint. The static Apply methods only write fields and physics
 * state on the prop and make no authority check of their own.
 */
using UnityEngine;
using TelviVia.Contracts.ShadowRaid;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteDriveCarrier
    {
        internal const float QualifyingHeavyStunSeconds = 2.5f;

        private readonly BlacksiteSoldierAI _soldier;

        internal BlacksiteDriveCarrier(BlacksiteSoldierAI soldier)
        {
            _soldier = soldier;
        }

        internal void DropServer(string reason)
        {
            // Only the squad's server authority may drop the drive; every other peer returns
            // without touching it.
            if (_soldier == null || !_soldier.IsServerAuthorityForSquad)
            {
                return;
            }

            // A soldier carrying no drive is a no-op, so calling this on an empty-handed soldier
            // is allowed.
            if (!BlacksiteHardDriveObjectiveService.TryGetDriveForCarrier(_soldier, out var drive))
            {
                return;
            }

            drive.DropFromSoldierServer(ResolveReachableDropPoint(_soldier.transform.position), reason);
        }

        internal static void ApplyHeldVisual(BreachHardDriveItem drive, BlacksiteSoldierAI carrier)
        {
            if (drive == null || carrier == null || drive.PhysicsProp == null)
            {
                return;
            }

            // An explicit reference cast, so a PhysicsProp that is not a GrabbableObject throws
            // InvalidCastException.
            var grabbable = (GrabbableObject)drive.PhysicsProp;
            grabbable.playerHeldBy = null;
            grabbable.heldByPlayerOnServer = false;
            grabbable.isPocketed = false;
            grabbable.isHeld = false;
            // Marks the prop as enemy-held and ungrabbable. Parenting it to the carrier's
            // ItemCarryHolder is what keeps it moving with the soldier.
            grabbable.isHeldByEnemy = true;
            grabbable.grabbable = false;
            grabbable.hasHitGround = false;
            grabbable.isInShipRoom = false;
            grabbable.isInElevator = false;
            // The interior flag follows the carrier: it is set only when BlacksiteWorld.Outside
            // reports the soldier is not outside.
            grabbable.isInFactory = !BlacksiteWorld.Outside(carrier);
            grabbable.parentObject = carrier.ItemCarryHolder;
            // Physics is off while the prop is parented, so it does not fall away from the holder.
            grabbable.EnablePhysics(false);
            grabbable.EnableItemMeshes(true);
        }

        internal static void ApplyLooseVisual(BreachHardDriveItem drive, Vector3 worldPosition)
        {
            if (drive == null || drive.PhysicsProp == null)
            {
                return;
            }

            var propsContainer = StartOfRound.Instance?.propsContainer;
            var prop = drive.PhysicsProp;
            var grabbable = (GrabbableObject)prop;
            grabbable.parentObject = null;
            // worldPositionStays keeps the current world placement through the reparent, and the
            // position is then set explicitly. With no StartOfRound the container is null and the
            // prop goes to the scene root.
            prop.transform.SetParent(propsContainer, worldPositionStays: true);
            prop.transform.position = worldPosition;
            grabbable.playerHeldBy = null;
            grabbable.heldByPlayerOnServer = false;
            grabbable.isPocketed = false;
            grabbable.isHeld = false;
            grabbable.isHeldByEnemy = false;
            grabbable.grabbable = true;
            grabbable.hasHitGround = false;
            // The point counts as inside the ship only when ClosestPoint returns it unchanged,
            // meaning it lies in or on the bounds. This uses exact vector equality.
            var shipInside = StartOfRound.Instance?.shipInnerRoomBounds != null
                             && StartOfRound.Instance.shipInnerRoomBounds.bounds.ClosestPoint(worldPosition) == worldPosition;
            grabbable.isInShipRoom = shipInside;
            grabbable.isInElevator = shipInside;
            grabbable.fallTime = 0f;
            grabbable.EnablePhysics(true);
            grabbable.EnableItemMeshes(true);
            // The fall start is stored in propsContainer-local space. Setting the target floor to
            // the same value makes the drop begin and end at the chosen point with no travel.
            grabbable.startFallingPosition = propsContainer != null
                ? propsContainer.InverseTransformPoint(worldPosition)
                : prop.transform.localPosition;
            grabbable.targetFloorPosition = grabbable.startFallingPosition;
            // Called after all flags are reset, so the enemy-release step sees the prop already
            // loose.
            grabbable.DiscardItemFromEnemy();
        }

        internal static void ApplyExtractedVisual(BreachHardDriveItem drive, Transform extractionAnchor)
        {
            if (drive == null || drive.PhysicsProp == null || extractionAnchor == null)
            {
                return;
            }

            var grabbable = (GrabbableObject)drive.PhysicsProp;
            grabbable.playerHeldBy = null;
            grabbable.heldByPlayerOnServer = false;
            grabbable.isHeld = false;
            grabbable.isHeldByEnemy = true;
            grabbable.grabbable = false;
            // The extracted drive stays enemy-held and ungrabbable, but it is parented to the
            // anchor instead of a soldier.
            grabbable.parentObject = extractionAnchor;
            grabbable.EnablePhysics(false);
            grabbable.EnableItemMeshes(true);
        }

        internal static Vector3 ResolveReachableDropPoint(Vector3 origin)
        {
            // Tries the origin itself first, then four points 1.1 m away along the world axes. The
            // first accepted hit wins.
            var ring = new[]
            {
                Vector3.zero, Vector3.forward * 1.1f, Vector3.right * 1.1f,
                Vector3.left * 1.1f, Vector3.back * 1.1f,
            };
            for (int i = 0; i < ring.Length; i++)
            {
                // A mask of -1 selects every layer when StartOfRound is absent.
                if (BlacksiteLandingGeometry.TryFloorNav(
                        origin + ring[i],
                        StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1,
                        out var drop,
                        0.6f)
                    && Mathf.Abs(drop.y - origin.y) < 0.6f)
                {
                    // Lifts the drive 0.12 m above the sampled floor.
                    return drop + Vector3.up * 0.12f;
                }
            }

            // If no candidate qualifies, the fallback is the raw origin with the same lift,
            // unchecked against any floor.
            return origin + Vector3.up * 0.12f;
        }
    }
}
