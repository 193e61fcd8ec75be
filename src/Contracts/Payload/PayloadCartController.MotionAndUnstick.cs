/*
 * Moves the networked payload cart one physics step at a time and frees it when a player's drive
 * stalls or the hull ends up inside geometry. StepCartMotion samples the ground, picks one
 * velocity model (held drive, magnet pull, free roll or airborne), predicts a step, stops it at
 * ledges, and box-sweeps the hull to the result. The sweep records the collider it met in
 * _motionBlocker and whether it landed in _motionLandingContact; the pose checks, rotation
 * resolver and unstick logic read these back. The unstick steps run only for a grounded,
 * player-held cart outside a hop, and try rotations and short moves that must keep wheel support.
 */
using System.Text;
using DunGen;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload
{
    public partial class PayloadCartController : NetworkBehaviour
    {
        private void StepCartMotion(float dt)
        {
            // The pose at the start of the step; every prediction, sweep and measured velocity
            // below is taken relative to it.
            Vector3 preRoot = transform.position;
            bool hasGround = PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState, out PayloadCartGroundSampler.GroundSample ground);
            bool hopping = StepCartHopPhase(
                dt,
                preRoot.y,
                hasGround,
                ground.SupportY + 0.1f,
                out float hopRise,
                out bool graceJustLapsed);

            // Grounded needs a sample, a hop phase that accepts this support, and CanGround's
            // check; the first step after initialisation is treated as if the cart were already
            // grounded.
            bool grounded = hasGround && HopAllowsSupport(hopRise, ground.SupportY + 0.1f)
                && PayloadCartMotionMath.CanGround(ground.FreshMask, preRoot.y, ground.SupportY + 0.1f, _motionGrounded || !_motionInitialized);
            _motionInitialized = true;
            bool wasGrounded = _motionGrounded;
            _motionGrounded = grounded;
            if (!grounded && !hopping)
            {
                // A held cart that has lost support and is not hopping drops both a player holder
                // and an NPC pusher, and the pending drive is cleared.
                if (IsAttached || IsNpcAttached)
                {
                    if (graceJustLapsed)
                    {
                        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: grace expired after {1.5f}s without a landing; the airborne release now applies.");
                    }
                    DetachServer("unsupported");
                    ReleaseNpcPusherServer(BlacksiteReleaseCause.Defeated, default(PayloadCartBlocker));
                    _driveRequested = false;
                }
            }
            if (graceJustLapsed && grounded)
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: grace expired after {1.5f}s with the cart back on its wheels; the hop ends (client={AttachedClientId}).");
            }
            if (wasGrounded && !grounded && !hopping)
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Airborne: contacts={(hasGround ? ground.FreshHitCount : 0)}, velocity={_motionVelocity}.");
            }

            Vector3 tangentialVelocity = Vector3.ProjectOnPlane(_motionVelocity, Vector3.up);
            Quaternion yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            Quaternion currentRotation = transform.rotation;
            float drivePosed = 0f;
            float appliedDrive = 0f;
            if (grounded)
            {
                // The cart drives along its local -Z, so this grade is positive when the nose
                // points uphill.
                float uphillDrive = ground.VerticalGradeAlong(-(yaw * Vector3.forward));
                bool held = IsAttached || IsNpcAttached;

                // A held cart on a steep slope whose drive points downhill and which is already moving breaks
                // away from its holder.
                if (held && _driveRequested && ContractsBootstrap.PayloadBalance.RunawayEnabled.Value &&
                    ground.SlopeAngleDegrees >= RunawaySlopeAngle &&
                    uphillDrive * Mathf.Sign(_driveTargetSpeed) < -0.12f &&
                    tangentialVelocity.magnitude > 0.5f)
                {
                    DetachServer("runaway");
                    ReleaseNpcPusherServer(BlacksiteReleaseCause.Defeated, default(PayloadCartBlocker));
                    _driveRequested = false;
                    held = false;
                    PlayPayloadRunawayClientRpc(preRoot);
                }

                if (held)
                {
                    // With no drive request the target yaw is the current one, so the rotation
                    // only re-fits the hull to the ground.
                    float targetYaw = _driveRequested ? _driveTargetYaw : yaw.eulerAngles.y;
                    Quaternion targetRotation = GroundRotation(Quaternion.RotateTowards(yaw, Quaternion.Euler(0f, targetYaw, 0f), _driveTurnRate * dt), ground);
                    if (IsNpcAttached)
                    {
                        currentRotation = ResolveNpcPivotRotation(ref preRoot, currentRotation, targetRotation, 2f);
                    }
                    else
                    {
                        currentRotation = ResolveMotionRotation(preRoot, currentRotation, targetRotation);
                    }
                    // Yaw is re-read from the rotation actually reached, because the clearance
                    // checks may stop the turn short of its target.
                    yaw = Quaternion.Euler(0f, currentRotation.eulerAngles.y, 0f);

                    Vector3 forward = -(yaw * Vector3.forward);
                    float driveTargetSpeed = _driveRequested ? _driveTargetSpeed : 0f;

                    // Driving uphill slows the drive toward a minimum multiplier, scaled by the grade.
                    float appliedDriveTargetSpeed = driveTargetSpeed;
                    float uphillGrade = ground.VerticalGradeAlong(forward * Mathf.Sign(driveTargetSpeed));
                    if (uphillGrade > 0f)
                    {
                        float uphillSpeedScale = IsNpcAttached
                            ? NpcUphillMinimumSpeedMultiplier
                            : RiskSettings.UphillMinimumSpeedMultiplier.Value;
                        // The scale rises linearly with grade up to 0.7: a grade of 0.35 gives t =
                        // 0.5, halfway between full speed and the minimum multiplier, and grades
                        // of 0.7 or more apply the minimum in full.
                        appliedDriveTargetSpeed *= Mathf.Lerp(
                            1f,
                            uphillSpeedScale,
                            Mathf.Clamp01(uphillGrade / 0.7f));
                    }
                    appliedDrive = appliedDriveTargetSpeed;

                    if (IsNpcAttached)
                    {
                        tangentialVelocity = forward * PayloadCartMotionMath.DriveSpeed(
                            Vector3.Dot(tangentialVelocity, forward), appliedDriveTargetSpeed, dt);
                    }
                    else
                    {
                        // Signed speed along the drive and sideways off it, so a drive that the sweep could not
                        // apply last step is carried over in the same direction.
                        float carriedSpeed;
                        float lateralSpeed;
                        // The lateral axis used here and below is forward turned a quarter turn
                        // about up, so (0,0,1) maps to (1,0,0); the sideways component is kept,
                        // not damped by the drive.
                        PayloadCartMotionMath.CarryAlongAxis(
                            tangentialVelocity.x, tangentialVelocity.z,
                            forward.x, forward.z,
                            dt, out carriedSpeed, out lateralSpeed);
                        // The carried speed only replaces the measured one when it has the same
                        // sign as the target and is larger, so a stalled step does not reset the
                        // drive to zero.
                        if (_driveCarrySpeed * appliedDriveTargetSpeed > 0f &&
                            Mathf.Abs(carriedSpeed) < Mathf.Abs(_driveCarrySpeed))
                        {
                            carriedSpeed = _driveCarrySpeed;
                        }
                        drivePosed = PayloadCartMotionMath.PlayerDriveSpeed(carriedSpeed, appliedDriveTargetSpeed, dt);
                        tangentialVelocity = forward * drivePosed + new Vector3(forward.z, 0f, -forward.x) * lateralSpeed;
                    }
                }
                else if (_magnetPull.sqrMagnitude > 0f)
                {
                    float carriedPull = Vector3.Dot(tangentialVelocity, _magnetPull);
                    // When the last pull speed would cover no more than the sweep minimum this
                    // step, the speed is kept as a floor so the pull can start from rest instead
                    // of stalling.
                    if (_magnetPullSpeed * dt <= SweepMinimumMetres)
                    {
                        carriedPull = Mathf.Max(carriedPull, _magnetPullSpeed);
                    }
                    _magnetPullSpeed = PayloadCartMotionMath.EasedSpeed(
                        carriedPull, _magnetPullRemaining, 3f, 1.5f, PusherCapsuleRadius, dt);
                    tangentialVelocity = _magnetPull * _magnetPullSpeed;
                    currentRotation = ResolveMotionRotation(preRoot, currentRotation, GroundRotation(yaw, ground));
                }
                else
                {
                    // Slope acceleration scales with the sine of the slope angle; it is only
                    // applied when runaway is enabled.
                    Vector3 slopeAcceleration = ground.DownhillDirection * (KillFallBelowLowestKnownY * Mathf.Sin(ground.SlopeAngleDegrees * Mathf.Deg2Rad));
                    if (ContractsBootstrap.PayloadBalance.RunawayEnabled.Value)
                    {
                        tangentialVelocity += slopeAcceleration * dt;
                    }
                    // On flat, level ground decelerate to a stop rather than holding speed forever.
                    tangentialVelocity = Vector3.MoveTowards(tangentialVelocity, Vector3.zero, 1.2f * dt);
                    tangentialVelocity = Vector3.ClampMagnitude(tangentialVelocity, 7f);
                    currentRotation = ResolveMotionRotation(preRoot, currentRotation, GroundRotation(yaw, ground));
                }
                _motionVelocity = tangentialVelocity;
            }
            else
            {
                // Only a horizontal nudge driven by how the fresh wheel contacts differ.
                if (hasGround && !ground.HasStableSupport)
                {
                    int mask = ground.FreshMask;
                    // Bits 0x01 and 0x04 are the left wheels, 0x02 and 0x08 the right, 0x01 and
                    // 0x02 the back, 0x04 and 0x08 the front. With only the back wheels touching
                    // (mask 0x03) back is 2, front 0, left and right 1 each, so the nudge is along
                    // -Forward, toward the supported side.
                    float leftDown = ((mask & 0x01) != 0 ? 1f : 0f) + ((mask & 0x04) != 0 ? 1f : 0f);
                    float rightDown = ((mask & 0x02) != 0 ? 1f : 0f) + ((mask & 0x08) != 0 ? 1f : 0f);
                    float backDown = ((mask & 0x01) != 0 ? 1f : 0f) + ((mask & 0x02) != 0 ? 1f : 0f);
                    float frontDown = ((mask & 0x04) != 0 ? 1f : 0f) + ((mask & 0x08) != 0 ? 1f : 0f);
                    Vector3 edgeNudge = ground.Forward * (frontDown - backDown) + ground.Right * (leftDown - rightDown);
                    // A zero nudge, from no wheels or all four touching, normalizes to zero and
                    // adds nothing.
                    tangentialVelocity += edgeNudge.normalized * (3f * dt);
                    tangentialVelocity = Vector3.ClampMagnitude(tangentialVelocity, 7f);
                }

                float fallSpeed = PayloadCartMotionMath.FallSpeed(_motionVelocity.y, dt);
                if (_hopPhase == CartHopPhase.Following)
                {
                    // While following a hop the cart rises just fast enough to stand at the height the pusher
                    // climbs to.
                    float followSupport = ground.SupportY + 0.1f;
                    // The vertical speed is whatever reaches the follow height in one step,
                    // clamped to 25 m/s either way; stable support up to 0.28 m above the root is
                    // passed in, otherwise negative infinity.
                    fallSpeed = Mathf.Clamp(
                        (PayloadCartMotionMath.HopFollowRootY(
                            _hopRootTakeoffY,
                            _hopPusherTakeoffY,
                            _hopPusherY,
                            hasGround && ground.HasStableSupport && followSupport <= preRoot.y + 0.28f
                                ? followSupport
                                : float.NegativeInfinity)
                         - preRoot.y) / Mathf.Max(SweepMinimumMetres, dt), -25f, 25f);
                }
                _motionVelocity = new Vector3(tangentialVelocity.x, fallSpeed, tangentialVelocity.z);
            }

            // The predicted pose if nothing blocks the step; it is checked for ledges and ground
            // before any sweep runs.
            Vector3 stepRoot = preRoot + _motionVelocity * dt;
            bool stepHasGround = PayloadCartGroundSampler.TrySampleCartGround(transform, stepRoot, currentRotation, _groundSampleState, out PayloadCartGroundSampler.GroundSample stepGround);
            bool stepGrounded = stepHasGround && HopAllowsSupport(hopRise, stepGround.SupportY + 0.1f)
                && PayloadCartMotionMath.CanGround(stepGround.FreshMask, stepRoot.y, stepGround.SupportY + 0.1f, grounded);
            bool magnetPulling = _magnetPull.sqrMagnitude > 0f;

            // A held or pulled cart that would roll off a drop stops at the ledge.
            if (grounded && (IsAttached || IsNpcAttached || magnetPulling) &&
                Vector3.ProjectOnPlane(_motionVelocity, Vector3.up).sqrMagnitude > 0f &&
                PayloadCartMotionMath.IsLedgeAhead(
                    ground.Wheels, stepHasGround, stepGround.Wheels,
                    Vector3.ProjectOnPlane(stepRoot - preRoot, Vector3.up).magnitude))
            {
                // The mask is captured before the resample below overwrites stepGround, so the log
                // reports the contacts at the drop.
                int freshMask = stepHasGround ? stepGround.FreshMask : 0;
                _motionVelocity.x = 0f;
                _motionVelocity.z = 0f;
                tangentialVelocity = Vector3.zero;
                // Cancelling the horizontal step keeps the cart at its current pose; the resample
                // then decides whether it still stands grounded there.
                stepRoot = preRoot;
                stepHasGround = PayloadCartGroundSampler.TrySampleCartGround(transform, stepRoot, currentRotation, _groundSampleState, out stepGround);
                stepGrounded = stepHasGround && PayloadCartMotionMath.CanGround(stepGround.FreshMask, stepRoot.y, stepGround.SupportY + 0.1f, grounded);
                // Magnet pulls hold silently, and the player and NPC holds log at most once every
                // two seconds.
                if (!magnetPulling && Time.unscaledTime >= _nextLedgeHoldLogAt)
                {
                    _nextLedgeHoldLogAt = Time.unscaledTime + 2f;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload.Motion] Ledge hold: wheels locked at a drop (nextMask={freshMask}, held={(IsAttached ? "player" : "npc")}).");
                }
            }

            // Snapping to the support height only while not rising keeps a cart lifted by a hop
            // from being pinned back to the ground.
            if (stepGrounded && _motionVelocity.y <= 0f)
            {
                stepRoot.y = stepGround.SupportY + 0.1f;
                currentRotation = ResolveMotionRotation(preRoot, currentRotation, GroundRotation(yaw, stepGround));
            }

            // Reset before the sweeps because SweepMotion only ever sets it, and the settle check
            // below must see this step's contacts alone.
            _motionLandingContact = false;

            // Climb with the terrain: lift the hull up the rise first, so only the drive translation is left to
            // sweep and redirect.
            Vector3 climbedRoot = preRoot;
            // A rise larger than MotionSkin is swept straight up first, so the following
            // horizontal sweep does not slide along the slope it is climbing.
            if (grounded && stepGrounded && stepRoot.y > preRoot.y + MotionSkin)
            {
                climbedRoot = SweepMotion(preRoot, Vector3.up * (stepRoot.y - preRoot.y), currentRotation);
            }

            Vector3 newRoot = SweepMotion(climbedRoot, stepRoot - climbedRoot, currentRotation);

            // After a downward sweep landed on a face, the cart is placed exactly on the sampled
            // support, but only if the hull fits there.
            if (_motionLandingContact && PayloadCartGroundSampler.TrySampleCartGround(transform, newRoot, currentRotation, _groundSampleState, out PayloadCartGroundSampler.GroundSample settleGround) &&
                PayloadCartMotionMath.CanGround(settleGround.FreshMask, newRoot.y, settleGround.SupportY + 0.1f, true))
            {
                Vector3 settleSupport = new Vector3(newRoot.x, settleGround.SupportY + 0.1f, newRoot.z);
                if (MotionPoseClear(settleSupport, currentRotation))
                {
                    newRoot = settleSupport;
                    stepRoot = settleSupport;
                    stepGrounded = true;
                }
            }

            transform.SetPositionAndRotation(newRoot, currentRotation);

            // The horizontal velocity becomes what the sweep actually achieved, so a blocked cart
            // does not keep its intended speed; the divisor is floored to avoid dividing by a zero
            // step.
            Vector3 actual = (newRoot - preRoot) / Mathf.Max(SweepMinimumMetres, dt);
            _motionVelocity.x = actual.x;
            _motionVelocity.z = actual.z;
            // The drive speed the sweep could not apply this step, carried into the next one.
            _driveCarrySpeed = drivePosed != 0f && Vector3.ProjectOnPlane(newRoot - preRoot, Vector3.up).sqrMagnitude < 1.0000001e-06f
                ? Mathf.Clamp(drivePosed, -0.15f, DriveCarrySpeed)
                : 0f;
            // If the sweep lifted an airborne cart more than 0.05 above its falling speed,
            // something caught it, so the accumulated fall is dropped.
            if (!grounded && actual.y > _motionVelocity.y + 0.05f)
            {
                _motionVelocity.y = 0f;
            }

            if (_hopPhase == CartHopPhase.Following || _hopPhase == CartHopPhase.Falling)
            {
                // A rising follow that ended more than MotionSkin below its target was stopped
                // from above, so the climb is cancelled and the blocker is logged once per hop.
                if (_hopPhase == CartHopPhase.Following && _motionVelocity.y > 0f && newRoot.y < stepRoot.y - MotionSkin)
                {
                    _motionVelocity.y = 0f;
                    if (!_hopOverheadLogged)
                    {
                        _hopOverheadLogged = true;
                        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: the follow is held under '{(_motionBlocker != null ? _motionBlocker.name : "unknown")}' at a rise of {(newRoot.y - _hopRootTakeoffY):0.##}m (client={AttachedClientId}).");
                    }
                }
                _hopPeakRise = Mathf.Max(_hopPeakRise, newRoot.y - _hopRootTakeoffY);
            }

            // The cart counts as landed only when the final root is within 0.04 m of the stepped
            // support height.
            if (stepGrounded && Mathf.Abs(newRoot.y - stepRoot.y) < 0.04f)
            {
                if (!wasGrounded && !grounded)
                {
                    // The jolt plays only when the cart was airborne both before and at the start
                    // of this step, at a volume of vertical speed over 12: a 6 m/s fall plays at
                    // 0.5.
                    PayloadCartAudio.PlayJoltAt(newRoot, Mathf.Clamp01(Mathf.Abs(_motionVelocity.y) / 12f));
                }
                _motionVelocity.y = 0f;
                _motionGrounded = true;
                if (_hopPhase == CartHopPhase.Following || _hopPhase == CartHopPhase.Falling)
                {
                    ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload.Motion] Hop: landed after {_hopSeconds:0.##}s in the air, peak rise {_hopPeakRise:0.##}m (client={AttachedClientId}, from={_hopPhase}).");
                    _hopPhase = CartHopPhase.Idle;
                }
            }
            else
            {
                _motionGrounded = false;
            }

            // A free-rolling cart makes throttled audible noise.
            if (_motionGrounded && _motionVelocity.magnitude > 1.5f && !IsAttached && !IsNpcAttached &&
                Time.time >= _nextRollingNoiseAt && RoundManager.Instance != null)
            {
                _nextRollingNoiseAt = Time.time + 0.35f;
                RoundManager.Instance.PlayAudibleNoise(newRoot, KillFallBelowLowestKnownY, 0.65f, 0, false, 0);
            }

            if (IsAttached && grounded && _hopPhase == CartHopPhase.Idle)
            {
                // The horizontal distance actually covered this step lets the unstick logic tell a
                // stall from a slow push.
                TickUnstickServer(appliedDrive, Vector3.ProjectOnPlane(newRoot - preRoot, Vector3.up).magnitude, dt);
            }
        }

        /// <summary>
        /// Pitch is negated to match the hull's axes; pitch is capped at 40 degrees and roll at 30
        /// degrees.
        /// </summary>
        internal static Quaternion GroundRotation(Quaternion yaw, PayloadCartGroundSampler.GroundSample ground)
        {
            // Bound both axes, not just roll, so a wild wheel probe cannot tip the cart too far.
            return yaw * Quaternion.Euler(
                -Mathf.Clamp(ground.SignedPitchDegrees, -40f, 40f),
                0f,
                Mathf.Clamp(ground.SignedRollDegrees, -30f, 30f));
        }

        /// <summary>
        /// Null, the cart's own colliders and any player or enemy body never block cart motion or
        /// make a pose invalid.
        /// </summary>
        private bool IgnoreMotionCollider(Collider hit)
        {
            if (hit == null || hit.transform == this.transform || hit.transform.IsChildOf(this.transform))
            {
                return true;
            }
            if (hit.GetComponentInParent<PlayerControllerB>() != null || hit.GetComponentInParent<EnemyAI>() != null)
            {
                return true;
            }
            return false;
        }

        private int MotionMask => PayloadCartGroundSampler.SurfaceMask;

        /// <summary>
        /// The hull box a pose must be able to fill, padded by the 0.05 m clearance skin used for spawn checks.
        /// </summary>
        internal static Vector3 SpawnClearanceSize => (MotionHalfExtents + Vector3.one * 0.05f) * 2f;

        /// <summary>
        /// Whether a pose leaves the cart's padded hull clear of everything but the players and enemies that may
        /// touch it and the optionally ignored transform. <paramref name="blocker"/> names the first collider in
        /// the way, for the spawn log line that explains a rejection.
        /// </summary>
        internal static bool IsSpawnPoseClear(Vector3 position, Quaternion rotation, out string blocker, Transform ignore = null, float margin = 0f)
        {
            // The shared buffer is cleared slot by slot as it is read, so stale colliders are not
            // held from one call to the next.
            blocker = null;
            int mask = PayloadCartGroundSampler.SurfaceMask;
            // `margin` widens the probed hull a little in every direction.
            Vector3 halfClearance = MotionHalfExtents + Vector3.one * 0.05f + new Vector3(margin, margin * 0.5f, margin);
            Vector3 clearanceCenter = MotionCenter + Vector3.up * (margin * 0.5f);
            int count = Physics.OverlapBoxNonAlloc(
                position + rotation * clearanceCenter,
                halfClearance,
                SpawnOverlaps,
                rotation,
                mask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so the pose is refused rather than judged
            // on a partial list.
            if (count == SpawnOverlaps.Length)
            {
                blocker = "<too many colliders>";
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                Collider hit = SpawnOverlaps[i];
                SpawnOverlaps[i] = null;
                if (hit == null)
                {
                    continue;
                }
                if (ignore != null && (hit.transform == ignore || hit.transform.IsChildOf(ignore)) ||
                    hit.GetComponentInParent<PlayerControllerB>() != null ||
                    hit.GetComponentInParent<EnemyAI>() != null)
                {
                    continue;
                }
                // Only the first blocker's name is kept, but the loop runs on so every slot is
                // still cleared.
                blocker ??= hit.name;
            }
            return blocker == null;
        }

        /// <summary>
        /// Whether the hull is clear at a candidate pose. Records which collider claimed the pose, so the steps
        /// that find the pose invalid can log what they are stuck against.
        /// </summary>
        private bool MotionPoseClear(Vector3 position, Quaternion rotation)
        {
            int count = Physics.OverlapBoxNonAlloc(
                position + rotation * MotionCenter,
                MotionHalfExtents,
                _motionOverlaps,
                rotation,
                MotionMask,
                QueryTriggerInteraction.Ignore);
            // A full buffer rejects the pose with a null blocker, because an unseen collider
            // cannot be ruled out.
            if (count == _motionOverlaps.Length)
            {
                _motionBlocker = null;
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!IgnoreMotionCollider(_motionOverlaps[i]))
                {
                    _motionBlocker = _motionOverlaps[i];
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The largest orientation step from the current one that still leaves the hull clear at `position`, so a
        /// pitch that would drive the hull into a surface is never taken.
        /// </summary>
        private Quaternion ResolveMotionRotation(Vector3 position, Quaternion from, Quaternion to)
        {
            // The turn is split into steps of at most 2 degrees: a 9-degree turn becomes 5 steps
            // of 1.8 degrees. The first blocked step ends the walk, and the last clear step is
            // kept, which may be the start rotation itself.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Quaternion.Angle(from, to) / 2f));
            Quaternion resolved = from;
            for (int i = 1; i <= steps; i++)
            {
                Quaternion candidate = Quaternion.Slerp(from, to, i / (float)steps);
                if (!MotionPoseClear(position, candidate))
                {
                    break;
                }
                resolved = candidate;
            }
            return resolved;
        }

        /// <summary>
        /// Translate the cart by `movement`, sliding along any collider hit. The sweep is repeated a few times so
        /// the remaining movement is redirected along the surface it met.
        /// </summary>
        private Vector3 SweepMotion(Vector3 position, Vector3 movement, Quaternion rotation)
        {
            // At most three slides are made, and movement under 1 mm is dropped.
            for (int iteration = 0; iteration < 3 && movement.sqrMagnitude > 1.0000001e-06f; iteration++)
            {
                float distance = movement.magnitude;
                Vector3 direction = movement / distance;
                // The cast reaches MotionSkin past the target, so a surface just beyond the end of
                // the move is still found and kept at skin distance.
                int count = Physics.BoxCastNonAlloc(
                    position + rotation * MotionCenter,
                    MotionHalfExtents,
                    direction,
                    _motionHits,
                    rotation,
                    distance + MotionSkin,
                    MotionMask,
                    QueryTriggerInteraction.Ignore);
                // A full hit buffer may hide the nearest hit, so the hull stays where it is rather
                // than moving through it.
                if (count == _motionHits.Length)
                {
                    break;
                }

                // Stop `MotionSkin` short of the nearest blocker that is not ignored.
                float reachableDistance = distance + MotionSkin;
                Vector3 blockingNormal = Vector3.zero;
                Collider blockingCollider = null;
                bool collided = false;
                for (int i = 0; i < count; i++)
                {
                    if (IgnoreMotionCollider(_motionHits[i].collider))
                    {
                        continue;
                    }
                    if (_motionHits[i].distance < reachableDistance)
                    {
                        reachableDistance = _motionHits[i].distance;
                        blockingNormal = _motionHits[i].normal;
                        blockingCollider = _motionHits[i].collider;
                        collided = true;
                    }
                }
                if (!collided)
                {
                    return position + movement;
                }

                _motionBlocker = blockingCollider;
                // Moving down into a face steeper than 60 degrees from vertical (normal y above
                // 0.5) counts as a landing for the settle step.
                if (direction.y < 0f && blockingNormal.y > 0.5f)
                {
                    _motionLandingContact = true;
                }
                // For a 1 m move blocked at 0.4 m, the hull advances 0.4 m less the skin, and the
                // remaining distance is projected onto the blocking plane for the next slide.
                float travel = Mathf.Clamp(reachableDistance - MotionSkin, 0f, distance);
                position += direction * travel;
                movement = Vector3.ProjectOnPlane(direction * (distance - travel), blockingNormal);
                // A hit with a near-zero normal gives no plane to slide along, so the remaining
                // movement is abandoned.
                if (blockingNormal.sqrMagnitude < 0.1f)
                {
                    break;
                }
            }
            return position;
        }

        private void TickUnstickServer(float driveTarget, float travelled, float dt)
        {
            // The stall timer still advances on cooldown ticks; only the pose checks and recovery
            // wait for the cooldown.
            _unstickCooldown -= dt;
            bool driving = _driveRequested && Mathf.Abs(driveTarget) >= 0.25f;
            // Movement counts as progress at 0.05 m per second of step, and any stall below a
            // drive target of 0.25 is not timed.
            bool moved = travelled >= 0.05f * dt;
            _unstickStalledFor = driving && !moved ? _unstickStalledFor + dt : 0f;
            if (moved)
            {
                _unstickRefusalLogged = false;
            }
            if (_unstickCooldown > 0f)
            {
                return;
            }
            _unstickCooldown = 0.25f;

            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            bool overlapping = !MotionPoseClear(position, rotation);
            Collider lockedAgainst = _motionBlocker;
            // Recovery runs at once when the hull overlaps something, and otherwise only after a
            // stall of at least 0.25 s; both also need a ground sample to check candidate poses
            // against.
            if (!overlapping && _unstickStalledFor < 0.25f ||
                !PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState, out PayloadCartGroundSampler.GroundSample here))
            {
                return;
            }

            Vector3 freedPosition = position;
            Quaternion freedRotation = rotation;
            // An overlapping hull is pushed out first; a clear but stalled hull tries moves that
            // let the drive, in its own sign, reach further.
            string applied = overlapping
                ? TryLeaveOverlap(in here, position, rotation, out freedPosition)
                : TryFreeDrive(in here, position, rotation, Mathf.Sign(driveTarget), out freedPosition, out freedRotation);
            if (applied == null)
            {
                if (BlacksiteDiagnostics.Enabled && !_unstickRefusalLogged)
                {
                    LogUnstickRefusal(position, rotation, overlapping, lockedAgainst);
                }
                return;
            }
            transform.SetPositionAndRotation(freedPosition, freedRotation);
            _unstickStalledFor = 0f;
            _unstickRefusalLogged = false;
            if (BlacksiteDiagnostics.Enabled)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Payload.Motion] Unstick: {applied} by {Vector3.Distance(position, freedPosition):0.000}m and {Quaternion.Angle(rotation, freedRotation):0.0}deg against '{(lockedAgainst != null ? lockedAgainst.name : "unknown")}' (client={AttachedClientId}).");
            }
        }

        /// <summary>
        /// Logs why an unstick attempt was refused: whether the cart is inside something, and either what the
        /// overlap recovery measured or how far the free-drive candidates reached.
        /// </summary>
        private void LogUnstickRefusal(Vector3 position, Quaternion rotation, bool overlapping, Collider blocker)
        {
            // Set first so each stall logs its refusal once; movement or a successful unstick
            // clears it.
            _unstickRefusalLogged = true;
            StringBuilder detail = new StringBuilder("[MoonContracts.Payload.Motion] Unstick: refused, overlap=").Append(overlapping ? "yes" : "no");
            if (overlapping)
            {
                int contacts = CollectUnstickContacts(position, rotation);
                detail.Append(", contacts=").Append(contacts < 0 ? "more than the buffer holds" : string.Empty);
                for (int i = 0; i < contacts; i++)
                {
                    detail.Append(i > 0 ? "; " : string.Empty).Append(UnstickColliderLabel(_unstickContacts[i]));
                }
                // A negative contact count is passed as zero, so the depth is measured without
                // reading past the collected contacts.
                float depth = ContactPenetration(position, rotation, Mathf.Max(contacts, 0), out Vector3 push);
                detail.Append($", depth={depth:0.000}m, push={push.ToString("0.000")}, depenetrate: {_unstickPushRefusal}, back-out: {_unstickBackOutRefusal ?? "not tried"}");
            }
            else
            {
                float needed = _unstickStalledReach + 0.05f;
                detail.Append($", blocker={UnstickColliderLabel(blocker)}, drive reach {_unstickStalledReach:0.000}m, best candidate {_unstickBestReach:0.000}m of {needed:0.000}m needed")
                    .Append(_unstickBestReach > needed ? ", the further-reaching candidate loses wheel support" : string.Empty);
            }
            ContractsBootstrap.Log?.LogInfo(detail.Append($" (client={AttachedClientId}).").ToString());
        }

        private static string UnstickColliderLabel(Collider collider)
        {
            return collider == null
                ? "unknown"
                : $"'{collider.name}' layer {collider.gameObject.layer} {BlacksiteDiagnosticFormat.Path(collider.transform)}";
        }

        /// <summary>
        /// Free a stalled drive: a small yaw toward the steering direction, a short shift to either side, or a
        /// back-off followed by that yaw. A candidate is kept only when the drive reaches further from it than
        /// from the stalled pose and it keeps wheel support; the first kind that succeeds wins.
        /// </summary>
        private string TryFreeDrive(in PayloadCartGroundSampler.GroundSample here, Vector3 position, Quaternion rotation, float direction, out Vector3 freed, out Quaternion turned)
        {
            freed = position;
            turned = rotation;

            // The drive axis is the cart's local -Z on the horizontal plane, and the travel points
            // the way the drive is pushing.
            Vector3 forward = -(Quaternion.Euler(0f, rotation.eulerAngles.y, 0f) * Vector3.forward);
            Vector3 travel = forward * direction;
            _unstickStalledReach = DriveReach(position, position, rotation, travel);
            _unstickBestReach = _unstickStalledReach;
            // A candidate must let the drive reach at least 0.05 m further than the stalled pose;
            // each accepted candidate raises this bar.
            float needed = _unstickStalledReach + 0.05f;

            // The probe yaw is 4 degrees toward the steering side, reduced by the rotation
            // resolver if the hull would hit something.
            Quaternion probed = Quaternion.Euler(0f, Mathf.Sign(_driveSteer) * 4f, 0f) * rotation;
            if (_driveSteer != 0f &&
                TakeIfFreer(in here, position, position, ResolveMotionRotation(position, rotation, probed), travel, ref needed, ref freed, ref turned))
            {
                return "yaw";
            }

            Vector3 lateral = new Vector3(forward.z, 0f, -forward.x) * 0.12f;
            // The non-short-circuit | tries both 0.12 m sides; since each success raises the bar,
            // the second side is only kept if it reaches further than the first.
            if (TakeIfFreer(in here, position, SweepMotion(position, lateral, rotation), rotation, travel, ref needed, ref freed, ref turned) |
                TakeIfFreer(in here, position, SweepMotion(position, -lateral, rotation), rotation, travel, ref needed, ref freed, ref turned))
            {
                return "shift";
            }
            if (_driveSteer == 0f)
            {
                return null;
            }

            // The back-off runs 0.12 m against the drive before the yaw; its reach is still
            // measured from the stalled pose, so the retreat counts against it.
            Vector3 backedOff = SweepMotion(position, -travel * 0.12f, rotation);
            return TakeIfFreer(in here, position, backedOff, ResolveMotionRotation(backedOff, rotation, probed), travel, ref needed, ref freed, ref turned)
                ? "back-off and yaw"
                : null;
        }

        private bool TakeIfFreer(in PayloadCartGroundSampler.GroundSample here, Vector3 origin, Vector3 candidate, Quaternion candidateRotation, Vector3 travel, ref float best, ref Vector3 freed, ref Quaternion turned)
        {
            float reach = DriveReach(origin, candidate, candidateRotation, travel);
            _unstickBestReach = Mathf.Max(_unstickBestReach, reach);
            // Wheel support is checked last because it samples the ground, and only for candidates
            // that already beat the current best.
            if (reach <= best || !UnstickPoseSupported(in here, candidate, candidateRotation))
            {
                return false;
            }
            best = reach;
            freed = candidate;
            turned = candidateRotation;
            return true;
        }

        /// <summary>
        /// How far along the drive a pose lets the step travel before a surface stops it, measured from
        /// `origin` with the drive's own motion sweep.
        /// </summary>
        private float DriveReach(Vector3 origin, Vector3 position, Quaternion rotation, Vector3 travel)
        {
            // The probe sweep starts at the candidate but is measured from origin along travel, so
            // a candidate placed behind the stalled pose must make up that distance.
            return Vector3.Dot(SweepMotion(position, travel * UnstickProbeMetres, rotation) - origin, travel);
        }

        private bool UnstickPoseSupported(in PayloadCartGroundSampler.GroundSample here, Vector3 position, Quaternion rotation)
        {
            // A candidate is supported when the ground under it can hold the cart and moving there
            // from the current pose does not cross a ledge.
            return PayloadCartGroundSampler.TrySampleCartGround(transform, position, rotation, _groundSampleState, out PayloadCartGroundSampler.GroundSample at)
                && PayloadCartMotionMath.CanGround(at.FreshMask, position.y, at.SupportY + 0.1f, true)
                && !PayloadCartMotionMath.IsLedgeAhead(
                    here.Wheels, true, at.Wheels,
                    Vector3.ProjectOnPlane(position - transform.position, Vector3.up).magnitude);
        }

        /// <summary>
        /// Drive a cart that is lodged inside geometry back out: first push along the contacts' combined
        /// penetration, then back out a short way behind the cart onto the ground found there. Each candidate
        /// is kept only if it keeps wheel support and ends clearer than it started.
        /// </summary>
        private string TryLeaveOverlap(in PayloadCartGroundSampler.GroundSample here, Vector3 position, Quaternion rotation, out Vector3 freed)
        {
            freed = position;
            _unstickBackOutRefusal = null;
            // A negative count means the contact buffer overflowed and zero means nothing was
            // overlapped; both end recovery.
            int contacts = CollectUnstickContacts(position, rotation);
            if (contacts <= 0)
            {
                _unstickPushRefusal = contacts == 0 ? "no overlapped collider" : "too many colliders";
                return null;
            }
            float penetration = ContactPenetration(position, rotation, contacts, out Vector3 contactPush);
            // The push is never allowed downward, so recovery cannot drive the hull into the
            // floor.
            contactPush.y = Mathf.Max(0f, contactPush.y);
            // Written as a negated comparison so a NaN depth is treated as no depth.
            if (!(penetration > 0f))
            {
                _unstickPushRefusal = "no penetration depth";
            }
            else if (contactPush.sqrMagnitude < 1e-08f)
            {
                _unstickPushRefusal = "the push points down";
            }
            else
            {
                // The push covers the measured depth plus MotionSkin but never more than 0.12 m in
                // one attempt.
                freed = SweepOutOfContacts(position, contactPush.normalized * Mathf.Min(contactPush.magnitude + MotionSkin, 0.12f), rotation, contacts);
                _unstickPushRefusal = OverlapMoveRefusal(in here, position, freed, rotation, contacts, penetration);
                if (_unstickPushRefusal == null)
                {
                    return "depenetrate";
                }
            }

            // Local +Z is behind the cart because the drive runs along -Z; the back-out target is
            // 0.12 m that way, lifted to the support found there.
            Vector3 behind = position + Quaternion.Euler(0f, rotation.eulerAngles.y, 0f) * Vector3.forward * 0.12f;
            if (!PayloadCartGroundSampler.TrySampleCartGround(transform, behind, rotation, _groundSampleState, out PayloadCartGroundSampler.GroundSample behindGround))
            {
                _unstickBackOutRefusal = "no ground behind";
            }
            else
            {
                behind.y = behindGround.SupportY + 0.1f;
                freed = SweepOutOfContacts(position, behind - position, rotation, contacts);
                _unstickBackOutRefusal = OverlapMoveRefusal(in here, position, freed, rotation, contacts, penetration);
                if (_unstickBackOutRefusal == null)
                {
                    return "back-out";
                }
            }

            // Both attempts failed, so the pose is reset to the start and the cart is left
            // unmoved.
            freed = position;
            return null;
        }

        private string OverlapMoveRefusal(in PayloadCartGroundSampler.GroundSample here, Vector3 position, Vector3 candidate, Quaternion rotation, int contacts, float depth)
        {
            Vector3 travel = candidate - position;
            // A candidate that moved less than 0.1 mm is treated as having no room to move.
            if (travel.sqrMagnitude < 1e-08f)
            {
                return "no room";
            }
            if (!UnstickPoseSupported(in here, candidate, rotation))
            {
                return "it loses wheel support";
            }
            if (!MotionPoseClear(candidate, rotation))
            {
                // A pose still inside something is only accepted when it touches nothing but the
                // original contacts and their penetration has fallen by more than
                // SweepMinimumMetres; the push vector from that measure is discarded.
                if (!OverlapsOnlyContacts(candidate, rotation, contacts) ||
                    !(ContactPenetration(candidate, rotation, contacts, out travel) < depth - SweepMinimumMetres))
                {
                    return "it ends no clearer";
                }
            }
            return null;
        }
    }
}
