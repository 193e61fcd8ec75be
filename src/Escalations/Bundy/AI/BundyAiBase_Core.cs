/*
 * Shared helpers for the Bundy enemy: blood effects for basic hits and finishers, animator
 * parameter writes that tolerate a missing animator or parameter, gated logging, and the
 * owner-side drop-down follow jump. The jump starts in TryBeginDropDownFollow, which finds a
 * landing through TryResolveDropLanding and TryResolveDropLandingAlong and then calls
 * BeginDropJump. UpdateActiveDropJump advances the jump from elapsed time until FinishDropJump
 * hands movement back to the NavMeshAgent. The _dropJump fields are the state shared across those
 * calls: BeginDropJump fills them, and FinishDropJump clears the active flag and starts the
 * cooldown. Most blood steps sit in their own try blocks, so one failing effect does not stop the
 * next.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Basic-attack strike consequence: body blood, a downward drip and a
        /// single blood particle burst on the victim.
        /// </summary>
        private static void ApplyBasicAttackBlood(PlayerControllerB victim)
        {
            // Null or dead victims get no blood. Each of the three effects below has its own empty
            // catch, so a throw in one still lets the later ones run.
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }

            try
            {
                victim.AddBloodToBody();
            }
            catch
            {
            }

            // Downward drip line on the struck player.
            try
            {
                victim.DropBlood(Vector3.down, true, false);
            }
            catch
            {
            }

            // Small splatter at the impact point — one bloodParticle burst.
            try
            {
                if (victim.bloodParticle != null)
                {
                    victim.bloodParticle.Play(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finisher consequence, local-victim half: one downward drop of blood.
        /// </summary>
        private static void ApplyFinisherBlood(PlayerControllerB victim)
        {
            // Only the drip is applied here; the body blood, heavy bleeding and stream come from
            // ApplyFinisherBloodVisuals.
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }

            try
            {
                victim.DropBlood(Vector3.down, true, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finisher visuals: body blood, heavy bleeding, then the blood stream
        /// effect with its fallbacks.
        /// </summary>
        private static void ApplyFinisherBloodVisuals(PlayerControllerB victim, BundyAIBase bundy, int bodyIndex, bool bursts)
        {
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }

            // Body blood is added in two separately guarded calls before bleedingHeavily is set,
            // so a throw in the first still lets the second call and the flag write run.
            try
            {
                victim.AddBloodToBody();
            }
            catch
            {
            }

            try
            {
                victim.AddBloodToBody();
            }
            catch
            {
            }

            try
            {
                victim.bleedingHeavily = true;
            }
            catch
            {
            }

            // The stream is reached only for a living victim, while PlayBloodStreamEffect itself
            // checks only for null.
            PlayBloodStreamEffect(victim, bundy, bodyIndex, bursts);
        }

        /// <summary>
        /// Tries effects in order until one succeeds: the bundy's gore FX, then
        /// BundyFinisherBloodVfx.Spawn, then (only when bursts is true) a copy of the Masked
        /// stream, and last the victim's own bloodParticle. Without a bundy, the first two are
        /// skipped.
        /// </summary>
        private static void PlayBloodStreamEffect(PlayerControllerB victim, BundyAIBase bundy, int bodyIndex, bool bursts)
        {
            if (victim == null)
            {
                return;
            }

            if (bundy != null)
            {
                try
                {
                    // A true result ends the chain. A false result or a caught exception moves on
                    // to the runtime VFX below.
                    if (bundy.TryStartFinisherGoreBloodFX(victim, bodyIndex))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // The logger may be null, in which case the failure is silent and the chain
                    // still continues.
                    if (BundyPlugin.Log != null)
                    {
                        BundyPlugin.Log.LogWarning("[Bundy] BloodFX finisher gore chute failed; using fallback. " + ex.Message);
                    }
                }

                try
                {
                    // Any non-null spawned object counts as success.
                    if (BundyFinisherBloodVfx.Spawn(bundy, victim) != null)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (BundyPlugin.Log != null)
                    {
                        BundyPlugin.Log.LogWarning("[Bundy] Runtime directional finisher blood VFX failed; using fallback. " + ex.Message);
                    }
                }
            }

            // With bursts false, a failed or missing primary effect leaves no blood stream at all.
            if (!bursts)
            {
                return;
            }

            // Fallback: a short-lived copy of the Masked blood stream on the victim.
            ParticleSystem maskedBloodStream = TryGetMaskedBloodStream();
            if (maskedBloodStream != null)
            {
                try
                {
                    // The copy is parented to the victim so it follows them, raised 1.2 m, and
                    // destroyed after 4 seconds. A successful instantiate returns before the
                    // bloodParticle fallback is reached.
                    ParticleSystem stream = Instantiate(maskedBloodStream, victim.transform);
                    stream.transform.localPosition = Vector3.up * 1.2f;
                    stream.Play(true);
                    Destroy(stream.gameObject, 4f);
                    return;
                }
                catch
                {
                }
            }

            try
            {
                if (victim.bloodParticle != null)
                {
                    victim.bloodParticle.Play(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the Masked enemy's mask flood particle in the current level's enemy list. The
        /// result is cached in static fields, so every Bundy instance shares it.
        /// </summary>
        private static ParticleSystem TryGetMaskedBloodStream()
        {
            if (_cachedMaskedBloodStream != null)
            {
                return _cachedMaskedBloodStream;
            }

            if (_searchedMaskedBloodStream)
            {
                return null;
            }

            // The flag is set before the scan, so any kind of miss is remembered: no current
            // level, no Masked entry, no particle on the prefab, or a thrown exception. After a
            // miss, every later call returns null without scanning, even on a level that has a
            // Masked enemy.
            _searchedMaskedBloodStream = true;

            try
            {
                EnemyType maskedType = null;

                if (RoundManager.Instance != null && RoundManager.Instance.currentLevel != null)
                {
                    System.Collections.Generic.List<SpawnableEnemyWithRarity> enemies =
                        RoundManager.Instance.currentLevel.Enemies;

                    foreach (SpawnableEnemyWithRarity entry in enemies)
                    {
                        // Takes the first enemy whose name contains "Masked" in any letter case; a
                        // name that only differs in case still matches.
                        if (entry != null && entry.enemyType != null &&
                            entry.enemyType.enemyName.IndexOf(
                                "Masked", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            maskedType = entry.enemyType;
                            break;
                        }
                    }
                }

                if (maskedType == null)
                {
                    return null;
                }

                // The null-conditional avoids a throw when the enemy type has no prefab. A prefab
                // without MaskedPlayerEnemy yields null and falls through to the final return.
                MaskedPlayerEnemy maskedPrefab =
                    maskedType.enemyPrefab?.GetComponent<MaskedPlayerEnemy>();

                if (maskedPrefab != null && maskedPrefab.maskFloodParticle != null)
                {
                    _cachedMaskedBloodStream = maskedPrefab.maskFloodParticle;
                    return _cachedMaskedBloodStream;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Produces text such as "&lt;username&gt; (clientId=3)" for log lines, or "&lt;null&gt;"
        /// for a missing player.
        /// </summary>
        private static string PlayerLabel(PlayerControllerB player)
        {
            if (player == null)
            {
                return "<null>";
            }

            return player.playerUsername + " (clientId=" + player.actualClientId + ")";
        }

        /// <summary>
        /// Depth-first search that tests each child and then searches inside it before moving on to
        /// the next sibling, so the first match in that order wins. The parent itself is never
        /// compared, and a null parent gives null.
        /// </summary>
        protected static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);

                if (child.name == childName)
                {
                    return child;
                }

                Transform foundChild = FindChildRecursive(child, childName);

                if (foundChild != null)
                {
                    return foundChild;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null both when no descendant has that name and when the found child has no
        /// AudioSource.
        /// </summary>
        private AudioSource FindAudioSource(string childName)
        {
            Transform child = FindChildRecursive(transform, childName);

            return child != null ? child.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// Formats three decimals per axis; for example (1, -2.5, 0) prints as "(1.000, -2.500,
        /// 0.000)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return "(" +
                   value.x.ToString("F3") + ", " +
                   value.y.ToString("F3") + ", " +
                   value.z.ToString("F3") + ")";
        }

        /// <summary>
        /// NaN or either infinity on any axis makes the vector non-finite.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Category and verbosity filtering is delegated to BundyLogGate; the master switch is
        /// checked again in WriteInfoLine.
        /// </summary>
        private static bool ShouldLog(BundyLogCategory category, int verbosity)
        {
            return BundyLogGate.Allows(category, verbosity);
        }

        /// <summary>
        /// Diagnostic and info calls behave alike: both pass this category gate and then the master
        /// gate in WriteInfoLine.
        /// </summary>
        private void LogDiagnostic(BundyLogCategory category, int verbosity, string message)
        {
            if (!ShouldLog(category, verbosity))
            {
                return;
            }

            WriteInfoLine(message);
        }

        /// <summary>
        /// Defaults to the Core category at verbosity 1.
        /// </summary>
        private void LogDiagnostic(string message)
        {
            LogDiagnostic(BundyLogCategory.Core, 1, message);
        }

        private void LogInfo(BundyLogCategory category, int verbosity, string message)
        {
            if (!ShouldLog(category, verbosity))
            {
                return;
            }

            WriteInfoLine(message);
        }

        private void LogInfo(string message)
        {
            LogInfo(BundyLogCategory.Core, 1, message);
        }

        /// <summary>
        /// Every gated info path ends here, and with the master switch off nothing is written
        /// whatever the category. When the plugin logger is missing, the line goes to Unity's
        /// console with this object as context.
        /// </summary>
        private void WriteInfoLine(string message)
        {
            if (!BundyLogGate.MasterEnabled)
            {
                return;
            }

            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogInfo("[" + VariantName + "] " + message);
            }
            else
            {
                Debug.Log("[" + VariantName + "] " + message, this);
            }
        }

        /// <summary>
        /// Errors and warnings skip both log gates, so they are written even when info logging is
        /// switched off.
        /// </summary>
        private void LogError(string message)
        {
            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogError("[" + VariantName + "] " + message);
            }
            else
            {
                Debug.LogError("[" + VariantName + "] " + message, this);
            }
        }

        private void LogWarning(string message)
        {
            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogWarning("[" + VariantName + "] " + message);
            }
            else
            {
                Debug.LogWarning("[" + VariantName + "] " + message, this);
            }
        }

        /// <summary>
        /// The caller owns the flag. Passing the same field from several call sites makes them
        /// share one warning, as the animator setters do with _warnedMissingAnimator.
        /// </summary>
        private void WarnOnce(ref bool warned, string message)
        {
            if (warned)
            {
                return;
            }

            warned = true;

            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogWarning("[" + VariantName + "] " + message);
            }
            else
            {
                Debug.LogWarning("[" + VariantName + "] " + message, this);
            }
        }

        /// <summary>
        /// A missing animator is warned about once for all animator setters together. The int write
        /// is echoed only when the Anim category allows verbosity 2.
        /// </summary>
        private void SetAnimatorInteger(string parameterName, int value)
        {
            if (creatureAnimator == null)
            {
                WarnOnce(ref _warnedMissingAnimator, "Missing creatureAnimator; cannot set int '" + parameterName + "' to " + value + ".");
                return;
            }

            creatureAnimator.SetInteger(parameterName, value);

            if (ShouldLog(BundyLogCategory.Anim, 2))
            {
                WriteInfoLine("Animator int " + parameterName + "=" + value + ".");
            }
        }

        private void SetAnimatorFloat(string parameterName, float value)
        {
            if (creatureAnimator == null)
            {
                WarnOnce(ref _warnedMissingAnimator, "Missing creatureAnimator; cannot set float '" + parameterName + "' to " + value + ".");
                return;
            }

            creatureAnimator.SetFloat(parameterName, value);
        }

        /// <summary>
        /// The hashed id is used for the write; the name only feeds the warning text.
        /// </summary>
        private void SetAnimatorFloat(int parameterId, string parameterName, float value)
        {
            if (creatureAnimator == null)
            {
                WarnOnce(ref _warnedMissingAnimator, "Missing creatureAnimator; cannot set float '" + parameterName + "' to " + value + ".");
                return;
            }

            creatureAnimator.SetFloat(parameterId, value);
        }

        /// <summary>
        /// cached is a tri-state the caller keeps: negative means not yet probed, 0 means absent
        /// and 1 means present. It is set to 0 before the scan, so a throwing probe also caches
        /// "absent" and the warning below fires at most once per cache field. A null animator
        /// returns false without touching the cache, so an animator assigned later is still probed.
        /// </summary>
        private bool HasAnimatorFloatParameter(string parameterName, ref int cached)
        {
            if (creatureAnimator == null)
            {
                return false;
            }
            if (cached >= 0)
            {
                return cached == 1;
            }

            cached = 0;
            try
            {
                AnimatorControllerParameter[] parameters = creatureAnimator.parameters;
                if (parameters == null)
                {
                    return false;
                }

                for (int i = 0; i < parameters.Length; i++)
                {
                    AnimatorControllerParameter parameter = parameters[i];
                    // Only a Float parameter with an exact, case-sensitive name match counts; a
                    // Bool or Int of the same name does not.
                    if (parameter != null &&
                        parameter.type == AnimatorControllerParameterType.Float &&
                        string.Equals(parameter.name, parameterName, StringComparison.Ordinal))
                    {
                        cached = 1;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLogs) LogWarning("Animator parameter probe failed for float '" + parameterName + "': " + ex.GetType().Name + ": " + ex.Message);
            }

            if (DebugLogs) LogWarning("Animator is missing float parameter '" + parameterName + "'; skipping that locomotion channel.");
            return false;
        }

        /// <summary>
        /// Uses the same tri-state caching as the float probe, but a missing bool is not logged
        /// here; SetFallingAnimatorFlag issues its own warning.
        /// </summary>
        private bool HasAnimatorBoolParameter(string parameterName, ref int cached)
        {
            if (creatureAnimator == null)
            {
                return false;
            }
            if (cached >= 0)
            {
                return cached == 1;
            }

            cached = 0;
            try
            {
                AnimatorControllerParameter[] parameters = creatureAnimator.parameters;
                if (parameters != null)
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        AnimatorControllerParameter parameter = parameters[i];
                        if (parameter != null &&
                            parameter.type == AnimatorControllerParameterType.Bool &&
                            string.Equals(parameter.name, parameterName, StringComparison.Ordinal))
                        {
                            cached = 1;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLogs) LogWarning("Animator parameter probe failed for bool '" + parameterName + "': " + ex.GetType().Name + ": " + ex.Message);
            }

            return false;
        }

        private void SetAnimatorTrigger(string parameterName)
        {
            if (creatureAnimator == null)
            {
                WarnOnce(ref _warnedMissingAnimator, "Missing creatureAnimator; cannot trigger '" + parameterName + "'.");
                return;
            }

            creatureAnimator.SetTrigger(parameterName);

            if (ShouldLog(BundyLogCategory.Anim, 2))
            {
                WriteInfoLine("Animator trigger " + parameterName + ".");
            }
        }

        private bool IsDropJumpActive()
        {
            return _dropJumpActive;
        }

        /// <summary>
        /// Owner-only gate for starting a drop jump toward the hunt target. It refuses while a
        /// jump, lunge, finisher lunge, action lock or root-motion lock is active, during the
        /// cooldown set by FinishDropJump, or when the agent or target is not ready. It returns
        /// true only after BeginDropJump has started the arc.
        /// </summary>
        private bool TryBeginDropDownFollow(PlayerControllerB huntTarget)
        {
            if (_dropJumpActive || isEnemyDead || !IsOwner)
            {
                return false;
            }
            if (Time.time < _nextDropJumpAllowedAt)
            {
                return false;
            }
            if (IsActionLocked() || _lungeActive || _finisherLungeActive ||
                _pairedActionRootLockActive || _turnClipRootLockActive)
            {
                return false;
            }
            if (!AgentReadyForMovement() || !IsReachableHuntTarget(huntTarget))
            {
                return false;
            }

            // The config force flag skips the height and detour checks here and relaxes the
            // landing checks. It is a one-shot request, cleared below once a jump starts.
            bool forced = BundyPlugin.ModConfig?.DropDownFollowForceTrigger?.Value == true;
            Vector3 destination = GetPursuitDestination(huntTarget);
            Vector3 position = transform.position;
            // Positive when Bundy stands above the pursuit destination; for example, standing at
            // 5.0 m with the destination at 1.0 m gives 4.0 m.
            float verticalDelta = position.y - destination.y;

            if (!forced && verticalDelta < DropDownFollowMinHeightMeters)
            {
                return false;
            }
            // Detour probe: a path at least ratio × longer than the straight
            // line, or with at least minimum-meters of detour, allows the drop.
            if (!forced && TryGetCompleteNavigationPathDistanceCached(destination, out float detourPathDistance))
            {
                // Example with a 10 m straight line, ratio 1.25 and a 6 m minimum: a 13 m path
                // passes the relative test (13 > 12.5), while an 11 m path fails both tests. When
                // no complete path distance is available, the detour test is skipped entirely.
                float straight = Vector3.Distance(position, destination);
                float detourRatio = Mathf.Max(1f, BundyPlugin.ModConfig?.DropDownFollowDetourRatio?.Value ?? 1.25f);
                float minDetourMeters = Mathf.Max(0f, BundyPlugin.ModConfig?.DropDownFollowMinDetourMeters?.Value ?? 6f);
                bool relativeDetour = detourPathDistance > straight * detourRatio;
                // A minimum of 0 switches the absolute test off, leaving only the ratio.
                bool wrapDetour = minDetourMeters > 0f && detourPathDistance - straight >= minDetourMeters;
                if (!relativeDetour && !wrapDetour)
                {
                    return false;
                }
            }

            // Landing resolution still runs when forced; forcing only relaxes its checks, so a
            // missing floor or NavMesh still rejects the jump.
            if (!TryResolveDropLanding(destination, forced,
                    out Vector3 landing, out string rejection))
            {
                LogDiagnostic(BundyLogCategory.Movement, 1,
                    "BundyDropJump rejected: reason=" + rejection + ", target=" + PlayerLabel(huntTarget) + ", " +
                    "drop=" + verticalDelta.ToString("F1") + "m.");
                return false;
            }

            BeginDropJump(landing, huntTarget);
            // Clearing the config value makes the force a one-time request. A rejected attempt
            // returns before this point and leaves the flag set, so it is tried again.
            if (forced && BundyPlugin.ModConfig?.DropDownFollowForceTrigger != null)
            {
                BundyPlugin.ModConfig.DropDownFollowForceTrigger.Value = false;
                LogInfo(BundyLogCategory.Movement, 0,
                    "BundyDropJump forced trigger accepted; request consumed.");
            }
            return true;
        }

        // Probes straight toward the target and 25 degrees to either side, each
        // at a near and a far distance; the first rejection reason is reported.
        private bool TryResolveDropLanding(Vector3 targetPosition, bool forced,
            out Vector3 landing, out string rejection)
        {
            landing = Vector3.zero;
            rejection = "none";

            // Only the planar bearing is used here; the target's height matters later through the
            // drop band in each probe.
            Vector3 origin = transform.position;
            Vector3 toTarget = targetPosition - origin;
            toTarget.y = 0f;

            if (toTarget.sqrMagnitude >= DropJumpMinHorizontalMeters * DropJumpMinHorizontalMeters)
            {
                toTarget.Normalize();
            }
            else
            {
                // Target almost straight below: probe along his own facing.
                toTarget = transform.forward;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude < 0.001f)
                {
                    rejection = "no horizontal bearing to probe along";
                    // With no bearing at all, no landing probe is cast.
                    return false;
                }
                toTarget.Normalize();
            }

            int mask = GetWorldCollisionMask();
            bool tableTopRejected = false;

            // Probe order is straight near, straight far, then the positive fan near and far, then
            // the negative fan near and far. The first landing found returns at once, so at most
            // six raycasts are made.
            for (int lateralIndex = 0; lateralIndex < 3; lateralIndex++)
            {
                float lateralDegrees = lateralIndex == 0 ? 0f : (lateralIndex == 1 ? DropJumpLedgeProbeFanDegrees : -DropJumpLedgeProbeFanDegrees);

                Vector3 direction = lateralDegrees == 0f
                    ? toTarget
                    : Quaternion.Euler(0f, lateralDegrees, 0f) * toTarget;

                for (int probeIndex = 0; probeIndex < 2; probeIndex++)
                {
                    float forwardMeters = probeIndex == 0 ? DropJumpLedgeProbeForwardMeters : DropJumpLedgeProbeFarMeters;

                    if (TryResolveDropLandingAlong(
                            origin, targetPosition, direction, forwardMeters, forced, mask,
                            out landing, out string attemptRejection))
                    {
                        return true;
                    }

                    // The flag only marks that a rejection has already been stored, so the
                    // reported reason comes from the first failed probe, straight ahead and near.
                    if (!tableTopRejected)
                    {
                        rejection = attemptRejection;
                        tableTopRejected = true;
                    }
                }
            }

            return false;
        }

        private bool TryResolveDropLandingAlong(
            Vector3 origin, Vector3 targetPosition,
            Vector3 direction, float forwardMeters, bool forced, int mask,
            out Vector3 landing, out string rejection)
        {
            landing = Vector3.zero;
            rejection = "none";

            // The ray starts DropJumpGroundProbeUpOffset above his feet and forwardMeters out.
            // castDistance covers that lift plus the deepest allowed drop, the floor tolerance and
            // one extra meter, so a floor right at the band limit is still hit.
            Vector3 edgeProbe = origin + Vector3.up * DropJumpGroundProbeUpOffset + direction * forwardMeters;
            float castDistance = (forced ? DropJumpForcedProbeMaxHeightMeters : DropDownFollowMaxHeightMeters) + DropJumpGroundProbeUpOffset + DropJumpLedgeProbeFloorTolerance + 1f;

            if (!Physics.Raycast(edgeProbe, Vector3.down, out RaycastHit ledgeHit, castDistance, mask, QueryTriggerInteraction.Ignore))
            {
                rejection = "no floor found below the ledge probe";
                return false;
            }
            Vector3 landingPoint = ledgeHit.point;

            // The drop is measured from his feet: a floor level with him gives about zero, and a
            // floor below him gives a positive value.
            float verticalDelta = origin.y - landingPoint.y;

            if (!forced && verticalDelta < DropDownFollowMinHeightMeters)
            {
                // A drop no deeper than the floor tolerance means the probe hit his own floor
                // level; anything between that and the minimum is a real step that is too shallow.
                rejection = verticalDelta <= DropJumpLedgeProbeFloorTolerance
                    ? "no ledge in front of him"
                    : "drop below the minimum band";
                return false;
            }
            // Forced probes already reach deeper through castDistance and skip this upper bound.
            if (!forced && verticalDelta > DropDownFollowMaxHeightMeters)
            {
                rejection = "drop " + verticalDelta.ToString("F1") + "m exceeds the configured band";
                return false;
            }

            // The NavMesh is sampled on all areas within DropJumpLandingSampleRadius, and the
            // snapped NavMesh point, not the raw hit, becomes the landing.
            if (!NavMesh.SamplePosition(landingPoint, out NavMeshHit navHit, DropJumpLandingSampleRadius, -1))
            {
                rejection = "no NavMesh below the ledge";
                return false;
            }

            // Example: 10 m of planar distance to the target before and 9.5 m after is a 0.5 m
            // gain. If that is under DropJumpMinHorizontalGainMeters the landing is refused,
            // unless it ends within 1 m of the target, which always passes.
            float horizontalBefore = PlanarDistance(origin, targetPosition);
            float horizontalAfter = PlanarDistance(navHit.position, targetPosition);

            // A landing that barely closes the horizontal gap to the target
            // is not worth the drop.
            if (!forced && horizontalBefore - horizontalAfter < DropJumpMinHorizontalGainMeters && horizontalAfter > 1f)
            {
                rejection = "landing does not close on the target";
                return false;
            }

            landing = navHit.position;
            return true;
        }

        /// <summary>
        /// Plans a ballistic arc from the current position to the landing and stores it in the
        /// _dropJump fields. It then takes movement from the agent by clearing its path, detaching
        /// its position and rotation updates, and turning off root motion.
        /// </summary>
        private void BeginDropJump(Vector3 landing, PlayerControllerB huntTarget)
        {
            Vector3 start = transform.position;
            Vector3 horizontal = landing - start;
            horizontal.y = 0f;

            float horizontalDistance = horizontal.magnitude;
            // Clamped so that a landing level with or above the start still gives a positive drop
            // and a real root in the duration formula.
            float dropDistance = Mathf.Max(0.01f, start.y - landing.y);
            float gravity = Mathf.Max(1f, DropDownFollowGravity);
            float upSpeed = Mathf.Max(0f, DropDownFollowLaunchUpSpeed);

            // Land where this gravity and launch lift naturally fall. When the
            // horizontal speed would exceed the cap, the arc is shortened by
            // raising gravity instead.
            float duration = (upSpeed + Mathf.Sqrt(
                upSpeed * upSpeed + 2f * gravity * dropDistance)) / gravity;
            // Duration solves upSpeed·t − ½·gravity·t² = −drop. Example: upSpeed 2, gravity 20 and
            // drop 3 give t = (2 + √124) / 20 ≈ 0.66 s, and a 6 m horizontal gap then needs about
            // 9.1 m/s.
            float horizontalSpeed = duration > 0.01f ? horizontalDistance / duration : 0f;
            float maxHorizontalSpeed = Mathf.Max(
                0.5f,
                DropDownFollowMaxHorizontalSpeed);

            // Same example with a 6 m/s cap: duration = 6 / 6 = 1 s and gravity = 2·(2·1 + 3) / 1²
            // = 10. That still lands 3 m lower at t = 1 s, since 2 − 5 = −3.
            if (horizontalSpeed > maxHorizontalSpeed)
            {
                horizontalSpeed = maxHorizontalSpeed;
                duration = horizontalDistance / horizontalSpeed;
                gravity = 2f * (upSpeed * duration + dropDistance) / (duration * duration);
            }

            // The active flag is raised before the agent is stopped, so IsDropJumpActive reports
            // the jump from this point on.
            _dropJumpActive = true;
            _dropJumpStartedAt = Time.time;
            // The 0.05 s floor sets the shortest time the arc runs before UpdateActiveDropJump
            // finishes it. A landing straight below gives zero horizontal velocity.
            _dropJumpDuration = Mathf.Max(0.05f, duration);
            _dropJumpGravity = gravity;
            _dropJumpUpSpeed = upSpeed;
            _dropJumpStart = start;
            _dropJumpPreviousPosition = start;
            _dropJumpLanding = landing;
            _dropJumpHorizontalVelocity = horizontalDistance > 0.001f
                ? horizontal / horizontalDistance * horizontalSpeed
                : Vector3.zero;

            StopPursuitSearchIfActive();

            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            _locomotionIntentHoldUntil = 0f;

            if (creatureAnimator != null)
            {
                creatureAnimator.applyRootMotion = false;
            }

            // The agent is only changed when it is enabled and on a NavMesh. FinishDropJump still
            // re-enables updatePosition and warps any enabled agent.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
                agent.updatePosition = false;
                agent.updateRotation = false;
            }

            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            // Falling is set true here and set back to false in FinishDropJump.
            SetFallingAnimatorFlag(true);

            LogInfo(BundyLogCategory.Movement, 0,
                "BundyDropJump start: target=" + PlayerLabel(huntTarget) + ", from=" + FormatVector(start) + ", " +
                "landing=" + FormatVector(landing) + ", drop=" + dropDistance.ToString("F1") + "m, " +
                "horizontal=" + horizontalDistance.ToString("F1") + "m, " +
                "duration=" + _dropJumpDuration.ToString("F2") + "s, " +
                "gravity=" + gravity.ToString("F1") +
                ", horizontalSpeed=" + horizontalSpeed.ToString("F1") + "m/s.");
        }

        /// <summary>
        /// Advances the active arc from elapsed time and returns true while it continues. It
        /// returns false when no jump was active or when the jump ended during this call after
        /// FinishDropJump ran. The jump ends on loss of ownership or death (not landed), on the
        /// watchdog, on a swept ground hit while descending, or when the planned duration is
        /// reached.
        /// </summary>
        private bool UpdateActiveDropJump()
        {
            if (!_dropJumpActive)
            {
                return false;
            }

            if (isEnemyDead || !IsOwner)
            {
                FinishDropJump(transform.position, "interrupted", false);
                return false;
            }

            float elapsed = Time.time - _dropJumpStartedAt;

            // The watchdog treats the jump as landed and snaps to the planned landing.
            if (elapsed > DropDownFollowMaxTraversalSeconds)
            {
                FinishDropJump(_dropJumpLanding, "traversal watchdog timeout", true);
                return false;
            }

            // Clamping makes the final frame place him exactly at the end of the planned arc
            // instead of past it.
            float clampedElapsed = Mathf.Min(elapsed, _dropJumpDuration);
            Vector3 position =
                _dropJumpStart +
                _dropJumpHorizontalVelocity * clampedElapsed +
                Vector3.up * (
                    _dropJumpUpSpeed * clampedElapsed -
                    0.5f * _dropJumpGravity * clampedElapsed * clampedElapsed);
            // Descent starts after the apex time upSpeed / gravity; for example, 2 / 10 = 0.2 s.
            bool descending = _dropJumpGravity > 0.01f &&
                clampedElapsed > _dropJumpUpSpeed / _dropJumpGravity;
            // The sweep covers the segment from last frame's position to this frame's, so a fast
            // fall cannot pass through a floor between frames.
            Vector3 step = position - _dropJumpPreviousPosition;
            float stepDistance = step.magnitude;

            // Sweep the full swept segment only while actually falling. Checking
            // while still rising at the ledge can instantly "land" on its own face.
            if (descending && stepDistance > 0.01f && Physics.SphereCast(
                    _dropJumpPreviousPosition + Vector3.up * DropJumpSweepRadius,
                    DropJumpSweepRadius,
                    step / stepDistance,
                    out RaycastHit hit,
                    stepDistance,
                    GetWorldCollisionMask(),
                    QueryTriggerInteraction.Ignore))
            {
                // Lands at the sphere's hit point; FinishDropJump then snaps that point to the
                // NavMesh.
                FinishDropJump(hit.point, "ground contact", true);
                return false;
            }

            // The position is written directly while agent.updatePosition is off, and the previous
            // position is kept for the next frame's sweep.
            transform.position = position;
            _dropJumpPreviousPosition = position;

            Vector3 facing = _dropJumpHorizontalVelocity;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.001f)
            {
                // Facing turns toward the planar travel direction at a capped rate. A
                // straight-down jump has no horizontal velocity and keeps its facing.
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    Quaternion.LookRotation(facing.normalized, Vector3.up),
                    DropJumpFacingTurnDegreesPerSecond * Time.deltaTime);
            }

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // The agent is stopped again each frame so it stays still while the transform is
                // driven.
                agent.isStopped = true;
            }

            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            // The motion state and directional locomotion are held at idle and zero velocity for
            // the whole arc.
            UpdateDirectionalLocomotionFromWorldVelocity(
                Vector3.zero,
                false);

            // Uses the unclamped elapsed time, so this fires on the frame the position reaches the
            // planned end.
            if (elapsed >= _dropJumpDuration)
            {
                FinishDropJump(_dropJumpLanding, "arc complete", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ends a jump only once: a second call returns early because the active flag is cleared
        /// first. The cooldown counts from the end of the jump, not its start.
        /// </summary>
        private void FinishDropJump(Vector3 position, string reason, bool landed)
        {
            if (!_dropJumpActive)
            {
                return;
            }

            _dropJumpActive = false;
            // Example: a 3 s cooldown ending at time 40 allows the next jump from time 43.
            _nextDropJumpAllowedAt = Time.time + DropDownFollowCooldownSeconds;
            SetFallingAnimatorFlag(false);

            bool reacquired = false;

            // The landing snap tries the NavMesh near the given point, then near the planned
            // landing, and otherwise keeps the raw point. An end that did not land leaves the
            // transform where it is.
            if (landed)
            {
                if (NavMesh.SamplePosition(position, out NavMeshHit hit, DropJumpLandingSampleRadius, -1))
                {
                    transform.position = hit.position;
                    reacquired = true;
                }
                else if (NavMesh.SamplePosition(_dropJumpLanding, out NavMeshHit landingHit, DropJumpLandingSampleRadius, -1))
                {
                    transform.position = landingHit.position;
                    reacquired = true;
                }
                else
                {
                    transform.position = position;
                }
            }

            // Re-enables agent position sync and warps the agent to the transform, because the
            // transform moved while the agent was detached.
            if (agent != null && agent.enabled)
            {
                agent.updatePosition = true;

                try
                {
                    agent.Warp(transform.position);
                }
                catch (Exception ex)
                {
                    LogWarning("Drop-down follow landing warp failed (" + reason + "): " + ex.Message);
                }
            }

            UnlockAgentForMovement("drop-down follow " + reason);
            ResetMovementProgressTracker();

            if (!reacquired && landed)
            {
                LogWarning("Drop-down follow could not re-acquire the NavMesh at " + FormatVector(position) + " (" + reason + "); released to normal pursuit and NavMesh recovery.");
            }

            LogInfo(BundyLogCategory.Movement, 0,
                "BundyDropJump end: reason=" + reason + ", landed=" + landed + ", reacquired=" + reacquired + ", " +
                "position=" + FormatVector(transform.position) + ", cooldown=" + DropDownFollowCooldownSeconds.ToString("F1") + "s.");

            // A destination at his own position gives the agent a short, trivial path before the
            // pursuit update below.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                IssueRawAgentDestination(transform.position);
            }

            // Only a living owner re-targets; an interrupted jump stops here after releasing the
            // agent.
            if (!IsOwner || isEnemyDead)
            {
                return;
            }

            PlayerControllerB currentTarget = GetCurrentHuntTarget();

            if (IsReachableHuntTarget(currentTarget) && AgentReadyForMovement())
            {
                UpdateMovementDestination(currentTarget);
            }
        }

        // A missing bool 'Falling' parameter is warned about once; the jump
        // then runs without its fall pose.
        private void SetFallingAnimatorFlag(bool falling)
        {
            // A null animator returns silently, so this method never raises the shared
            // missing-animator warning.
            if (creatureAnimator == null)
            {
                return;
            }
            if (!HasAnimatorBoolParameter("Falling", ref _hasFallingParameter))
            {
                WarnOnce(
                    ref _warnedFallingParameterMissing,
                    "Animator bool parameter 'Falling' missing; drop-down follow runs " +
                    "without its fall pose (rebuild the Bundy bundle to pick up " +
                    "BundyJumpStatePatch).");
                return;
            }
            creatureAnimator.SetBool("Falling", falling);
            // The first successful write also logs, once, the base layer state at that moment.
            if (!_loggedFallingParameterPresent)
            {
                _loggedFallingParameterPresent = true;
                LogInfo(
                    BundyLogCategory.Anim,
                    0,
                    "Animator bool parameter '" + "Falling" + "' present; first write=" + falling + ", " +
                    "baseLayerState=" + GetCurrentAnimatorStateName() + ".");
            }
        }

        /// <summary>
        /// Local-only finisher consequences: blood decals on Bundy's own body, then the one-time
        /// bloody chainsaw material.
        /// </summary>
        private void ApplyFinisherBloodConsequencesLocal(PlayerControllerB victim, int bodyIndex)
        {
            ApplyFinisherSelfBloodLocal(victim, bodyIndex);
            ApplyBloodyChainsawMaterialLocal();
        }

        private void ApplyFinisherSelfBloodLocal(PlayerControllerB victim, int bodyIndex)
        {
            // Needs the decal bridge ready and a positive per-creature cap. The skeleton resolver
            // is created on first use and reused after that.
            if (!BundyBloodFXBridge.BodyDecalsReady) return;
            int cap = Mathf.Max(0, BundyBloodFXBridge.CreatureBodyDecalCap);
            if (cap <= 0) return;

            if (_damageBloodSkeleton == null)
            {
                _damageBloodSkeleton = new BundyBloodSkeleton();
            }

            // The hit direction is the planar line from Bundy to the victim. For a null or
            // overlapping victim it falls back to his forward, then to world forward, so Normalize
            // never gets a zero vector.
            Vector3 hitDir = victim != null
                ? victim.transform.position - transform.position : transform.forward;
            hitDir.y = 0f;
            if (hitDir.sqrMagnitude <= 0.0001f) hitDir = transform.forward;
            if (hitDir.sqrMagnitude <= 0.0001f) hitDir = Vector3.forward;
            hitDir.Normalize();

            // Decals are counted per channel, and the channel is keyed by this object's instance
            // id.
            long channel = BundyBloodFXBridge.CreatureChannelFor(GetInstanceID());

            for (int i = 0; i < FinisherSelfBloodBones.Length; i++)
            {
                string boneName = FinisherSelfBloodBones[i];
                BundyBloodSkeleton.Match match;
                if (!_damageBloodSkeleton.TryResolveNamed(creatureAnimator, boneName, out match))
                {
                    BundyBloodFXBridge.Trace(
                        "creature finisher self decal SKIPPED owner='" + name +
                        "' bone='" + boneName + "' reason=unresolved.");
                    continue;
                }

                // dropCapped turns true one decal before the cap; with a cap of 8, it is true once
                // 7 or more decals are on the channel.
                bool dropCapped = BundyBloodFXBridge.BodyCount(channel) >= cap - 1;
                // Each decal sits on the bone's anchor, pushed out by the profile radius toward
                // the victim, with -hitDir passed as its direction.
                Vector3 point = match.Anchor.position + hitDir * match.Profile.Radius;
                BundyBloodFXBridge.PlaceBodyDecalAt(
                    channel,
                    match.Anchor,
                    point,
                    -hitDir,
                    match.Profile,
                    dropCapped,
                    cap,
                    "creature='" + name + "' source=finisher-self" +
                    " bodyIndex=" + bodyIndex +
                    " segment='" + match.BoneName + "'");
            }
        }

        // Swaps the bloody material onto the runtime chainsaw's contact renderers, once.
        private void ApplyBloodyChainsawMaterialLocal()
        {
            // The applied flag is set only when at least one renderer was swapped, so a failed
            // attempt is tried again on the next finisher.
            if (_bloodyChainsawApplied) return;

            Material bloodyMaterial = ResolveBloodyChainsawMaterial();
            if (bloodyMaterial == null) return;

            Transform prop = GetRuntimeChainsawProp();
            Renderer[] renderers = GetRuntimeChainsawRenderers(prop);
            // A missing prop or missing renderers log a warning and leave the applied flag clear.
            if (prop == null || renderers == null || renderers.Length == 0)
            {
                LogWarning("Bloody chainsaw material not applied: runtime chainsaw renderers were unavailable.");
                return;
            }

            int applied = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                // Only renderers that IsRuntimeChainsawContactRenderer accepts are swapped; the
                // others keep their materials.
                if (!IsRuntimeChainsawContactRenderer(renderer))
                {
                    continue;
                }

                // Every material slot is replaced so the slot count stays the same, and a renderer
                // with no slots gets the material as its single shared material. Writing
                // sharedMaterials sets the array without creating per-renderer material instances.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) { renderer.sharedMaterial = bloodyMaterial; applied++; continue; }
                for (int m = 0; m < materials.Length; m++) materials[m] = bloodyMaterial;
                renderer.sharedMaterials = materials;
                applied++;
            }

            _bloodyChainsawApplied = applied > 0;
            if (_bloodyChainsawApplied)
            {
                LogInfo("Finisher chainsaw blood material applied: material='" + bloodyMaterial.name + "', " +
                        "renderers=" + applied + ", prop='" + prop.name + "'.");
            }
            else
            {
                LogWarning("Bloody chainsaw material not applied: no mesh renderer accepted the swap.");
            }
        }
    }
}
