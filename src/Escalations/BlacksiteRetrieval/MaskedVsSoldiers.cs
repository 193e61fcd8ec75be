using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// A Masked may grab a soldier of the rifle squad and hold it still in its
    /// kill pose. The mask glows early, then floods with the kill sound, and once the
    /// kill delay has passed the soldier is turned into a new Masked spawned where it
    /// died. Each soldier converts at most once per round, and never past the
    /// creature type's MaxCount.
    /// </summary>
    internal static class MaskedVsSoldiers
    {
        /// <summary>
        /// Field refs into the game's private fields; a rename of any of these names fails when the
        /// class is first touched, not at the call.
        /// </summary>
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> InKillAnimation =
            AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("inKillAnimation");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> EnemyEnabled =
            AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("enemyEnabled");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> TimeAtLastUsingEntrance =
            AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("timeAtLastUsingEntrance");

        // The grab in progress: Masked -> record. Either side can end without the
        // other noticing, so every frame step checks both again.
        private sealed class GrabRecord
        {
            internal BlacksiteSoldierAI Soldier;
            internal ulong CaptorId;
            internal float StartedAt;
        }

        /// <summary>
        /// Keyed by the Masked itself, so a Masked holds at most one soldier at a time; Grab
        /// overwrites any earlier record for the same Masked.
        /// </summary>
        private static readonly Dictionary<MaskedPlayerEnemy, GrabRecord> Grabs
            = new Dictionary<MaskedPlayerEnemy, GrabRecord>();

        // One conversion per soldier per round.
        private static readonly HashSet<BlacksiteSoldierAI> SpawnedFor = new HashSet<BlacksiteSoldierAI>();

        // Per Masked: when its last AI interval was short-circuited by another prefix.
        // `MayHunt` reads it so the hunt decision agrees with the route.
        private static readonly Dictionary<MaskedPlayerEnemy, float> RouteSuppressedAt
            = new Dictionary<MaskedPlayerEnemy, float>();

        // Which soldier each Masked is presenting, since when, and how far the cues got.
        private struct Presentation
        {
            internal BlacksiteSoldierAI Soldier;
            internal float StartedAt;
            internal int Stage;
        }

        private static readonly Dictionary<MaskedPlayerEnemy, Presentation> Presenting
            = new Dictionary<MaskedPlayerEnemy, Presentation>();

        // The predator-held soldiers, collected once per frame rather than once per Masked.
        private static readonly List<BlacksiteSoldierAI> HeldThisFrame
            = new List<BlacksiteSoldierAI>();
        /// <summary>
        /// Frame stamps start at -1 so the first call in any frame refills the caches; Reset sets
        /// them back to -1 for the same reason.
        /// </summary>
        private static int _heldFrame = -1;
        private static int _livingFrame = -1;
        private static bool _anyLiving;
        /// <summary>
        /// Limits the cap message to one per round; Reset clears it.
        /// </summary>
        private static bool _capLogged;

        internal static bool IsHolding(MaskedPlayerEnemy masked) =>
            masked != null && Grabs.ContainsKey(masked);
        internal static bool IsPresenting(MaskedPlayerEnemy masked) =>
            masked != null && Presenting.ContainsKey(masked);
        internal static bool SpawnedForSoldier(BlacksiteSoldierAI soldier) =>
            soldier != null && SpawnedFor.Contains(soldier);

        /// <summary>True while some other prefix short-circuited this Masked's own
        /// interval recently.</summary>
        internal static bool RouteSuppressed(MaskedPlayerEnemy masked) =>
            RouteSuppressedAt.TryGetValue(masked, out float at)
            && MaskedVsSoldiersPolicy.RouteSuppressed(Time.time - at);

        // --- hunt target mask ---

        /// <summary>May this Masked start hunting the squad right now?</summary>
        internal static bool MayHunt(MaskedPlayerEnemy masked) =>
            masked != null && MaskedVsSoldiersPolicy.MayHunt(
                MaskedVsSoldiersPolicy.ChasingPlayer(
                    masked.currentBehaviourStateIndex, masked.targetPlayer != null),
                InKillAnimation(masked),
                IsHolding(masked),
                RouteSuppressed(masked));

        /// <summary>
        /// The Masked's own line-of-sight test aimed at the soldier's body.
        /// </summary>
        internal static bool Sees(MaskedPlayerEnemy masked, BlacksiteSoldierAI soldier)
        {
            if (masked == null || soldier == null)
            {
                return false;
            }
            Transform look = soldier.GetThreatLookTransform();
            return look != null
                && masked.CheckLineOfSightForPosition(look.position,
                    MaskedVsSoldiersPolicy.SightWidth, MaskedVsSoldiersPolicy.SightRange,
                    MaskedVsSoldiersPolicy.SightProximity, null);
        }

        /// <summary>Gates adoption of a hunt: the Masked may hunt and its eyes reach
        /// the soldier's body.</summary>
        internal static bool MayAcquire(MaskedPlayerEnemy masked, BlacksiteSoldierAI soldier)
            => MayHunt(masked) && Sees(masked, soldier);

        // --- interval guard (patch) ---

        internal static void AfterInterval(MaskedPlayerEnemy masked, bool ranOriginal)
        {
            // When the original interval ran, the Masked decided with fresh data, so its
            // suppression mark is dropped without the authority check.
            if (ranOriginal)
            {
                // Fresh data: the hunt decision and the route agree again.
                if (RouteSuppressedAt.Count > 0)
                {
                    RouteSuppressedAt.Remove(masked);
                }
                return;
            }
            // Only the authority records suppression and releases leases, so clients never change
            // lease state.
            if (masked == null || !BlacksiteVanillaMonsters.Authority())
            {
                return;
            }
            // Entries of Maskeds that died while suppressed are reaped when a new one
            // is added.
            if (!RouteSuppressedAt.ContainsKey(masked))
            {
                ForgetEndedRoutes();
            }
            // Refreshed on every suppressed interval; MayHunt stays false until
            // RouteSuppressionHoldSeconds after the last one.
            RouteSuppressedAt[masked] = Time.time;
            // A lease must not pin the prey across another prefix's short-circuit.
            if (BlacksiteVanillaMonsters.ReleaseLease(masked)
                && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Monster",
                    $"masked lease released id={masked.NetworkObjectId}: its interval was "
                    + "suppressed by another prefix (route precedence).");
            }
        }

        private static readonly List<MaskedPlayerEnemy> EndingRoutes
            = new List<MaskedPlayerEnemy>();

        private static void ForgetEndedRoutes()
        {
            if (RouteSuppressedAt.Count == 0)
            {
                return;
            }
            EndingRoutes.Clear();
            // Removal is deferred to a second pass because a Dictionary cannot change while its
            // keys are enumerated.
            foreach (MaskedPlayerEnemy route in RouteSuppressedAt.Keys)
            {
                // A destroyed Unity object compares equal to null, so this also catches Maskeds
                // despawned without dying.
                if (route == null || route.isEnemyDead)
                {
                    EndingRoutes.Add(route);
                }
            }
            foreach (MaskedPlayerEnemy route in EndingRoutes)
            {
                RouteSuppressedAt.Remove(route);
            }
            EndingRoutes.Clear();
        }

        // --- kill: begin (prefix) ---

        /// <summary>
        /// May this Masked start a grab right now? Not while it already holds, kills,
        /// plays a special animation or is disabled, and not within the entrance grace.
        /// </summary>
        internal static bool MayGrab(MaskedPlayerEnemy masked)
        {
            return masked != null && MaskedVsSoldiersPolicy.MayGrab(
                IsHolding(masked),
                // Covers the frame before `inKillAnimation` is set by a native player grab.
                InKillAnimation(masked) || masked.startingKillAnimationLocalClient,
                masked.inSpecialAnimation,
                EnemyEnabled(masked),
                Time.realtimeSinceStartup - TimeAtLastUsingEntrance(masked));
        }

        /// <summary>
        /// Latches this Masked to hold one soldier still and starts the presentation.
        /// </summary>
        internal static bool Grab(MaskedPlayerEnemy masked, BlacksiteSoldierAI soldier)
        {
            // If the capture cannot start, nothing is recorded and no pose begins, so a failed
            // grab leaves no state behind.
            if (!BlacksiteMonsterPrey.TryBeginCapture(masked, soldier))
            {
                return false;
            }
            // The grab now owns the hold: a stale lease must go first.
            BlacksiteVanillaMonsters.ReleaseLease(masked);
            // CaptorId is stored apart from the Masked so the hold can still be checked by id
            // after the Masked object is gone.
            Grabs[masked] = new GrabRecord
            {
                Soldier = soldier,
                CaptorId = masked.NetworkObjectId,
                StartedAt = Time.time,
            };
            Present(masked, soldier);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Monster",
                    $"masked grab id={masked.NetworkObjectId}, member={soldier.MemberIndex}, "
                    + $"turn in {MaskedVsSoldiersPolicy.KillDelaySeconds:0.0}s.");
            }
            return true;
        }

        // --- kill: tick ---

        internal static void TickServer()
        {
            if (Grabs.Count == 0)
            {
                return;
            }
            // Step can remove entries from Grabs, so the keys are copied into Ending first and
            // iterated from the copy.
            Ending.Clear();
            Ending.AddRange(Grabs.Keys);
            foreach (MaskedPlayerEnemy masked in Ending)
            {
                Step(masked);
            }
            Ending.Clear();
        }

        private static readonly List<MaskedPlayerEnemy> Ending = new List<MaskedPlayerEnemy>();

        private static void Step(MaskedPlayerEnemy masked)
        {
            if (!Grabs.TryGetValue(masked, out GrabRecord record))
            {
                return;
            }
            BlacksiteSoldierAI soldier = record.Soldier;
            // A soldier that is destroyed or despawned ends the grab through the Forget branch,
            // with no release call on it.
            bool gone = soldier == null || !soldier.IsSpawned;
            bool captorAlive = masked != null && !masked.isEnemyDead
                               && masked.NetworkObject != null
                               && masked.NetworkObject.IsSpawned;
            // Distance is not a release signal; only the predator hold itself is.
            bool nativeHolding = !gone && soldier.PredatorHeldBy(record.CaptorId);
            // Stun is read only while the captor is alive; a dead captor already goes to Release
            // as captor-lost.
            bool stunned = captorAlive
                           && masked.stunNormalizedTimer >= 0f;
            // A soldier that died while held is released, not converted.
            bool soldierDead = !gone
                               && (soldier.isEnemyDead || soldier.ReplicatedDead);
            switch (MaskedVsSoldiersPolicy.NextStep(gone, nativeHolding, captorAlive,
                                                    stunned, soldierDead,
                                                    Time.time - record.StartedAt))
            {
                case MaskedGrabStep.Hold:
                    return;
                case MaskedGrabStep.Convert:
                    TryConvert(masked, soldier);
                    return;
                case MaskedGrabStep.Release:
                    // Reasons are checked in the same order as NextStep's Release test, so the
                    // logged reason matches the cause.
                    End(masked, soldier, !captorAlive ? "captor-lost"
                                        : stunned ? "stunned"
                                                  : "member-dead");
                    return;
                // Forget: the hold is already gone, so only the record is dropped and no prey
                // release or contact rearm runs.
                default:
                    Grabs.Remove(masked);
                    return;
            }
        }

        private static void End(MaskedPlayerEnemy masked, BlacksiteSoldierAI soldier, string reason)
        {
            Grabs.Remove(masked);
            BlacksiteMonsterPrey.Release(masked, soldier);
            BlacksiteVanillaMonsters.RearmContact(masked);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Monster",
                    $"masked release member="
                    + $"{(soldier != null ? soldier.MemberIndex : -1)}, reason={reason}.");
            }
        }

        // --- presentation ---

        /// <summary>
        /// Runs right after `MaskedPlayerEnemy.Update`: keeps this Masked in the still
        /// pose while it holds a soldier — glow at 0.3 s, flood plus kill sound at
        /// 1.5 s — and ends the pose when the hold ends, the Masked dies or is stunned,
        /// or a native player kill takes over.
        /// </summary>
        internal static void AfterUpdate(MaskedPlayerEnemy masked)
        {
            // && binds tighter than ||: this skips all work when nothing is presented and no
            // soldier is alive, or when the Masked is null.
            if (Presenting.Count == 0 && !AnyLivingSoldier() || masked == null)
            {
                return;
            }

            // Runs before the pose check so a player left over from an ended kill does not count
            // as a native player kill below.
            ClearStalePlayerGrab(masked);
            BlacksiteSoldierAI held = null;
            Presentation pose;
            bool posing = Presenting.TryGetValue(masked, out pose);
            // The presented soldier counts only while this Masked still holds it;
            // otherwise look up whichever soldier it holds now.
            if (posing && BlacksiteMonsterPrey.IsHeldBy(masked, pose.Soldier))
            {
                held = pose.Soldier;
            }
            else
            {
                held = FindHeld(masked);
            }
            // The first argument is fixed true because held being non-null already proves this
            // Masked holds the soldier.
            if (held == null || !MaskedVsSoldiersPolicy.Presents(
                    true, masked.isEnemyDead,
                    masked.stunNormalizedTimer >= 0f,
                    masked.inSpecialAnimationWithPlayer != null))
            {
                if (posing)
                {
                    EndPresentation(masked, pose);
                }
                return;
            }
            // A different held soldier restarts the presentation, which resets its timer and
            // stages.
            if (!posing || pose.Soldier != held)
            {
                Present(masked, held);
                // Present already ran one presentation tick, so returning avoids a second tick
                // this frame.
                return;
            }
            TickPresentation(masked, pose);
        }

        /// <summary>The soldier this Masked holds as a predator, if any.</summary>
        private static BlacksiteSoldierAI FindHeld(MaskedPlayerEnemy masked)
        {
            // One collection per frame serves every Masked; the first Masked updated in a frame
            // also reaps destroyed presentations.
            if (_heldFrame != Time.frameCount)
            {
                _heldFrame = Time.frameCount;
                BlacksiteVanillaMonsters.CollectPredatorHeld(HeldThisFrame);
                ForgetDestroyedPresentations();
            }
            if (HeldThisFrame.Count == 0)
            {
                return null;
            }
            ulong id = masked.NetworkObjectId;
            foreach (BlacksiteSoldierAI soldier in HeldThisFrame)
            {
                if (soldier != null && soldier.PredatorHeldBy(id))
                {
                    return soldier;
                }
            }
            return null;
        }

        private static readonly List<MaskedPlayerEnemy> EndingPoses = new List<MaskedPlayerEnemy>();

        // Drops presentations whose Masked was destroyed.
        private static void ForgetDestroyedPresentations()
        {
            if (Presenting.Count == 0)
            {
                return;
            }
            EndingPoses.Clear();
            foreach (MaskedPlayerEnemy masked in Presenting.Keys)
            {
                if (masked == null)
                {
                    EndingPoses.Add(masked);
                }
            }
            foreach (MaskedPlayerEnemy masked in EndingPoses)
            {
                Presenting.Remove(masked);
            }
            EndingPoses.Clear();
        }

        /// <summary>
        /// Stops the search and the chase, turns this Masked toward the soldier, puts it
        /// into the kill pose with its grab clip and starts presenting the soldier.
        /// </summary>
        private static void Present(MaskedPlayerEnemy masked, BlacksiteSoldierAI soldier)
        {
            // Ending the old presentation first releases the previous soldier's still hold before
            // the new one is taken.
            if (Presenting.TryGetValue(masked, out Presentation previous)
                && previous.Soldier != soldier)
            {
                EndPresentation(masked, previous);
            }
            if (masked.searchForPlayers != null && masked.searchForPlayers.inProgress)
            {
                masked.StopSearch(masked.searchForPlayers);
            }
            masked.movingTowardsTargetPlayer = false;
            Vector3 dir = soldier.transform.position - masked.transform.position;
            dir.y = 0f;
            // Facing is set only when the soldier is more than 1 cm away on the ground plane
            // (0.0001 = 0.01²); at a shorter distance LookRotation has no usable direction.
            if (dir.sqrMagnitude > 0.0001f)
            {
                masked.transform.rotation = Quaternion.LookRotation(dir);
            }
            HoldKillPose(masked);
            PlayClip(masked, 0);

            var pose = new Presentation { Soldier = soldier, StartedAt = Time.time };
            Presenting[masked] = pose;
            // The first tick runs at once, so the soldier is posed in the same frame the grab
            // starts.
            TickPresentation(masked, pose);
            soldier.PresentHeldStill();
        }

        /// <summary>
        /// Keeps the kill pose, poses the held soldier in front of the Masked and plays
        /// the cues as their stages come due.
        /// </summary>
        private static void TickPresentation(MaskedPlayerEnemy masked, Presentation pose)
        {
            // The pose is re-asserted each frame because game code can clear these flags while the
            // hold lasts.
            if (!masked.inSpecialAnimation || !InKillAnimation(masked))
            {
                HoldKillPose(masked);
            }

            // The soldier is held 0.7 m in front of the Masked, facing it.
            Vector3 forward = masked.transform.forward;
            forward.y = 0f;
            // A Masked pitched straight up or down has no ground-plane forward, so world forward
            // stands in for it.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            BlacksiteMonsterPrey.PoseHeld(
                masked, pose.Soldier,
                masked.transform.position + forward * 0.7f,
                Quaternion.LookRotation(-forward));
            if (pose.Soldier != null)
            {
                pose.Soldier.PresentHeldStill();
            }

            // Stage 1 lights the mask; stage 2 adds the head flood and the kill clip.
            int stage = MaskedVsSoldiersPolicy.PresentationStage(Time.time - pose.StartedAt);
            // Stages only advance, so each cue plays once per presentation even though this runs
            // every frame.
            if (stage <= pose.Stage)
            {
                return;
            }
            // Stage 2 can be reached without ever seeing stage 1 (a tick that comes after 1.5 s),
            // so the glow is still lit then.
            if (pose.Stage < 1)
            {
                masked.SetMaskGlow(true);
            }
            if (stage >= 2)
            {
                if (masked.maskFloodParticle != null)
                {
                    masked.maskFloodParticle.Play();
                }
                PlayClip(masked, 2);
            }
            // Presentation is a struct passed by value; it must be written back, or the stage is
            // lost and the cues repeat.
            pose.Stage = stage;
            Presenting[masked] = pose;
        }

        /// <summary>
        /// The native kill pose: `inSpecialAnimation` and `inKillAnimation` set, the
        /// animator in its killing state, and the NavMesh agent stopped.
        /// </summary>
        private static void HoldKillPose(MaskedPlayerEnemy masked)
        {
            InKillAnimation(masked) = true;
            masked.inSpecialAnimation = true;
            if (masked.creatureAnimator != null)
            {
                masked.creatureAnimator.SetBool("killing", true);
            }
            if (masked.agent != null)
            {
                // The agent is turned off, not just stopped, so the Masked cannot drift while
                // posing.
                masked.agent.enabled = false;
            }
        }

        private static void PlayClip(MaskedPlayerEnemy masked, int index)
        {
            var clips = masked.enemyType != null ? masked.enemyType.audioClips : null;
            // Index checks keep a creature type with fewer clips from throwing; such a Masked
            // plays no sound.
            if (masked.creatureSFX != null && clips != null && clips.Length > index && clips[index] != null)
            {
                masked.creatureSFX.PlayOneShot(clips[index]);
                // Also carried over walkie-talkies near the Masked.
                WalkieTalkie.TransmitOneShotAudio(masked.creatureSFX, clips[index]);
            }
        }

        private static void EndPresentation(MaskedPlayerEnemy masked, Presentation pose)
        {
            // The still hold is released only when this Masked no longer holds the soldier, so a
            // captor that still holds it keeps the soldier still.
            if (pose.Soldier != null
                && (masked == null
                    || !pose.Soldier.PredatorHeldBy(masked.NetworkObjectId)))
            {
                pose.Soldier.ReleaseHeldStill("presentation-end");
            }
            // Removed before FinishKillAnimation, so game code called from there finds no
            // presentation for this Masked.
            Presenting.Remove(masked);
            // The pose must not outlive the presentation: finish the kill window unless
            // a native player kill owns it or it is already closed.
            if (masked == null || masked.inSpecialAnimationWithPlayer != null
                || (!masked.inSpecialAnimation && !InKillAnimation(masked)))
            {
                return;
            }
            // FinishKillAnimation touches round and network state, so it is skipped for a
            // despawned Masked or without a RoundManager.
            if (RoundManager.Instance == null || masked.NetworkObject == null || !masked.NetworkObject.IsSpawned)
            {
                return;
            }
            bool soldierDead = pose.Soldier != null
                && (pose.Soldier.isEnemyDead || pose.Soldier.ReplicatedDead);
            masked.FinishKillAnimation(soldierDead);
        }

        /// <summary>
        /// Server only: spawns a new Masked where the soldier stands, hands the soldier
        /// over to it and ends the grab. Any failure ends the grab without a spawn.
        /// </summary>
        internal static bool TryConvert(MaskedPlayerEnemy killer, BlacksiteSoldierAI soldier)
        {
            if (soldier == null)
            {
                return false;
            }
            RoundManager round = RoundManager.Instance;
            EnemyType masked = killer != null ? killer.enemyType : null;
            NetworkManager network = NetworkManager.Singleton;
            // Conversion needs a server that is listening and a prefab that spawns as a networked
            // Masked; anything else aborts and releases the soldier.
            if (round == null || masked == null || masked.enemyPrefab == null
                || masked.enemyPrefab.GetComponent<NetworkObject>() == null
                || masked.enemyPrefab.GetComponent<MaskedPlayerEnemy>() == null
                || network == null || !network.IsServer || !network.IsListening)
            {
                return Abort(killer, soldier, "network", "abort-network");
            }
            // The cap counts the killer itself, so with MaxCount 4 and 4 live Maskeds no
            // conversion happens.
            bool alreadySpawned = SpawnedFor.Contains(soldier);
            int liveMasked = CountLive(round, masked);
            if (!MaskedVsSoldiersPolicy.SpawnAllowed(alreadySpawned, liveMasked,
                                                     masked.MaxCount))
            {
                if (!alreadySpawned && !_capLogged)
                {
                    _capLogged = true;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Blacksite] #1702 Masked conversion skipped "
                        + $"for member {soldier.MemberIndex}: "
                        + $"{liveMasked} live {masked.enemyName} at MaxCount "
                        + $"{masked.MaxCount}. Further skips this round are not logged.");
                }
                return Abort(killer, soldier, "cap", "abort-cap");
            }

            Vector3 corpse = soldier.transform.position;
            float yaw = soldier.transform.eulerAngles.y;
            // Spawn on the corpse itself unless it is off the NavMesh.
            Vector3 spawn = corpse;

            // A 0.5 m probe only tests whether the corpse is on the NavMesh; its returned position
            // is discarded and the spawn stays on the corpse.
            round.GetNavMeshPosition(corpse, default, 0.5f);
            bool projected = !round.GotNavMeshPositionResult;
            if (projected)
            {
                if (!TryProjectCorpse(round, corpse, out spawn))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Blacksite] #1702 Masked conversion skipped for "
                        + $"member {soldier.MemberIndex}: no NavMesh under the soldier at "
                        + $"{corpse}.");
                    return Abort(killer, soldier, "navmesh", "abort-navmesh");
                }
                if (BlacksiteDiagnostics.AllowLine())
                {
                    BlacksiteDiagnostics.Log("Masked",
                        $"event=project member={soldier.MemberIndex} from={corpse} to={spawn} "
                        + $"distance={Vector3.Distance(corpse, spawn):0.00}");
                }
            }

            // Passing -1 as the index together with the type spawns that enemy type directly.
            NetworkObjectReference reference = round.SpawnEnemyGameObject(spawn, yaw, -1, masked);
            MaskedPlayerEnemy newMasked = null;
            if (reference.TryGet(out NetworkObject spawned) && spawned != null && spawned.IsSpawned)
            {
                newMasked = spawned.GetComponent<MaskedPlayerEnemy>();
            }
            if (newMasked == null)
            {
                // Never leave a spawned body behind a reported failure.
                if (spawned != null && spawned.IsSpawned)
                {
                    spawned.Despawn();
                }
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] #1702 Masked conversion for member "
                    + $"{soldier.MemberIndex} did not resolve to a spawned Masked.");
                return Abort(killer, soldier, "network", "abort-network");
            }
            // Kept out of the power level budget and tracked for cleanup.
            newMasked.removedPowerLevel = true;
            MoonEscalationState.RegisterSpawnedObject(spawned.gameObject);
            // Marked before the handover, so even a failed ConvertToMaskedServer still counts as
            // this soldier's one conversion and the spawned Masked stays.
            SpawnedFor.Add(soldier);

            bool converted = soldier.ConvertToMaskedServer(newMasked.NetworkObjectId);
            if (converted && BlacksiteDiagnostics.AllowLine())
            {
                BlacksiteDiagnostics.Log("Masked",
                    $"event=convert member={soldier.MemberIndex} "
                    + $"id={newMasked.NetworkObjectId} position={spawn} "
                    + $"yaw={yaw:0.0} projected={projected} live={liveMasked + 1}/"
                    + $"{masked.MaxCount}");
            }
            // Ends the grab whether or not the handover succeeded; the return value alone reports
            // it.
            End(killer, soldier, "converted");
            return converted;
        }

        private static bool Abort(MaskedPlayerEnemy killer, BlacksiteSoldierAI soldier,
                                  string reason, string endReason)
        {
            if (BlacksiteDiagnostics.AllowLine())
            {
                BlacksiteDiagnostics.Log("Masked",
                    $"event=abort reason={reason} member={soldier.MemberIndex}");
            }
            // Releases the soldier and lets the killer hunt again.
            End(killer, soldier, endReason);
            return false;
        }

        private static bool TryProjectCorpse(
            RoundManager round, Vector3 corpse, out Vector3 position)
        {
            const float spawnSampleDistance = 3f;

            // A wider 3 m sample is tried first for a corpse slightly off the mesh.
            position = round.GetNavMeshPosition(corpse, default, spawnSampleDistance);
            if (round.GotNavMeshPositionResult)
            {
                return true;
            }
            // Nothing on the mesh near the soldier: drop the point straight down to the
            // floor, from 0.15 m above the corpse down 50 m, and sample again there.
            if (StartOfRound.Instance == null
                || !Physics.Raycast(corpse + Vector3.up * 0.15f, Vector3.down, out RaycastHit above,
                                    50f, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The floor point gets a 10 m sample, wider than the first, because the hit may land
            // away from the walkable mesh.
            position = round.GetNavMeshPosition(above.point, default, 10f);
            return round.GotNavMeshPositionResult;
        }

        /// <summary>Live count of one creature type.</summary>
        private static int CountLive(RoundManager round, EnemyType type)
        {
            int live = 0;
            // A missing enemy list counts as zero live, which lets a conversion through the cap.
            if (round.SpawnedEnemies == null)
            {
                return 0;
            }
            foreach (EnemyAI enemy in round.SpawnedEnemies)
            {
                if (enemy != null && !enemy.isEnemyDead && enemy.enemyType == type)
                {
                    live++;
                }
            }
            return live;
        }

        internal static void Reset()
        {
            // Presentations are ended one by one before clearing so held soldiers are released and
            // kill windows closed, not just forgotten.
            if (Presenting.Count > 0)
            {
                EndingPoses.Clear();
                EndingPoses.AddRange(Presenting.Keys);
                foreach (MaskedPlayerEnemy masked in EndingPoses)
                {
                    if (Presenting.TryGetValue(masked, out Presentation pose))
                    {
                        EndPresentation(masked, pose);
                    }
                }
                EndingPoses.Clear();
            }
            Presenting.Clear();
            HeldThisFrame.Clear();
            _heldFrame = -1;
            _livingFrame = -1;
            Grabs.Clear();
            SpawnedFor.Clear();
            RouteSuppressedAt.Clear();
            _capLogged = false;
            MaskedSoldierLook.Reset();
        }

        private static bool AnyLivingSoldier()
        {
            // Cached per frame because every Masked's Update asks, and the answer cannot change
            // within a frame.
            if (_livingFrame != Time.frameCount)
            {
                _livingFrame = Time.frameCount;
                _anyLiving = BlacksiteVanillaMonsters.HasLivingParticipant();
            }
            return _anyLiving;
        }

        /// <summary>
        /// Clears a special-animation player left behind after the kill window closed,
        /// when that player is dead or no longer in an animation with this Masked.
        /// </summary>
        internal static void ClearStalePlayerGrab(MaskedPlayerEnemy masked)
        {
            GameNetcodeStuff.PlayerControllerB special = masked.inSpecialAnimationWithPlayer;
            // Only acts once the kill window is closed; while the pose is on, the player link may
            // still be live.
            if (special == null || masked.inSpecialAnimation || InKillAnimation(masked))
            {
                return;
            }
            if (special.isPlayerDead || special.inAnimationWithEnemy != masked)
            {
                masked.inSpecialAnimationWithPlayer = null;
            }
        }
    }

    /// <summary>
    /// The interval guard and the per-frame presentation after each Masked update.
    /// </summary>
    [HarmonyPatch]
    internal static class MaskedVsSoldiersPatches
    {
        /// <summary>`__runOriginal` is false when another prefix short-circuited the
        /// interval.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.DoAIInterval))]
        private static void AfterInterval(MaskedPlayerEnemy __instance, bool __runOriginal)
            => MaskedVsSoldiers.AfterInterval(__instance, __runOriginal);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MaskedPlayerEnemy), "Update")]
        private static void AfterUpdate(MaskedPlayerEnemy __instance)
        {
            // The look update runs before the presentation, so the presentation's facing and pose
            // win in this frame.
            MaskedSoldierLook.AfterMaskedUpdate(__instance);
            MaskedVsSoldiers.AfterUpdate(__instance);
        }
    }
}
