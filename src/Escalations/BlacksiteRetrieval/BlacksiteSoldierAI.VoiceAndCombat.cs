/*
 * Plays the soldier's squad voice lines, reaction clips and weapon or footstep cues, and picks and
 * engages combat targets. Server-side callers play sounds locally and then send a ClientRpc. Each
 * ClientRpc handler returns early on the server authority, so the host does not play a sound
 * twice. Combat runs from TryExecuteSelectedCombat: TryFindCombatTarget scans the live rows of the
 * world model, TryFindDroneTarget can take over the fire slot, and the combat controller does the
 * engaging. Each target scan caches the chosen player or enemy with the world change count.
 * TickCargoThreatServer reuses that cache and rescans only after the world has changed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using TelviVia.Core.Compat;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>
        /// Voices monster contact for the squad when an ally has been taken by a captor. A null
        /// captor says nothing.
        /// </summary>
        internal void ReportAllyAttachedToSquad(EnemyAI captor)
        {
            if (captor == null)
            {
                return;
            }

            // The token is built from the captor's network id and is always negative, so it never
            // equals the 0 token used by RequestAcquisitionVoice. Example: id 5 gives 5 %
            // int.MaxValue = 5, then -(5 + 1) = -6.
            int contactToken = -((int)(captor.NetworkObjectId % int.MaxValue) + 1);
            RequestSquadVoice(BlacksiteVoiceEvent.MonsterContact, true, true, contactToken, 0.84f);
        }

        /// <summary>
        /// Only the server authority with a reachable squad director forwards the kill-clear
        /// report. Everywhere else the call does nothing.
        /// </summary>
        internal void ReportKillClearToSquad()
        {
            if (IsServerAuthority() && TryGetSquadDirector(out BlacksiteSquadDirector director))
            {
                director.ReportKillClear(this);
            }
        }

        /// <summary>
        /// Requests a tactical-action voice line at volume 0.66 with token 0 and both flags false.
        /// </summary>
        internal void RequestAcquisitionVoice()
        {
            RequestSquadVoice(BlacksiteVoiceEvent.TacticalAction, false, false, 0, 0.66f);
        }

        /// <summary>
        /// Server entry point for squad voice. It plays the line locally first and broadcasts only
        /// once the network object is spawned. An unspawned soldier is therefore heard only on the
        /// server, and a non-server caller hears nothing.
        /// </summary>
        internal void PresentSquadVoiceServer(
            BlacksiteVoiceEvent voiceEvent, int clipIndex, float volume, float pitch)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            PlaySquadVoiceLocal(voiceEvent, clipIndex, volume, pitch);
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                PlaySquadVoiceClientRpc((int)voiceEvent, clipIndex, volume, pitch);
            }
        }

        /// <summary>
        /// Runs on every client, including the host. The host returns early because
        /// PresentSquadVoiceServer has already played the line there.
        /// </summary>
        [ClientRpc]
        private void PlaySquadVoiceClientRpc(int voiceEvent, int clipIndex, float volume, float pitch)
        {
            if (IsServerAuthority())
            {
                return;
            }

            PlaySquadVoiceLocal((BlacksiteVoiceEvent)voiceEvent, clipIndex, volume, pitch);
        }

        /// <summary>
        /// Looks up the clips for the event and plays one through the voice source. If the event
        /// has no clips or there is no voice source, nothing plays.
        /// </summary>
        private void PlaySquadVoiceLocal(
            BlacksiteVoiceEvent voiceEvent, int clipIndex, float volume, float pitch)
        {
            AudioClip[] clips = ContractAssetLoader.GetBlacksiteVoiceClips(voiceEvent);
            if (clips == null || clips.Length == 0 || _voiceSource == null)
            {
                return;
            }

            // An out-of-range index is clamped instead of rejected. With 3 clips, index 7 plays
            // clip 2 and index -1 plays clip 0.
            AudioClip clip = clips[Mathf.Clamp(clipIndex, 0, clips.Length - 1)];
            if (clip == null)
            {
                return;
            }

            // Voice pitch is held to 0.85–1.15 and volume to 0–1, whatever the caller asked for.
            _voiceSource.pitch = Mathf.Clamp(pitch, 0.85f, 1.15f);
            _voiceSource.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// Picks the death sound from the loaded reaction clips using the animation seed, so the
        /// same seed always maps to the same clip. If no clips are loaded, dieSFX keeps its current
        /// value.
        /// </summary>
        private void RefreshDeathSfx()
        {
            AudioClip[] clips = ContractAssetLoader.BlacksiteDeathReactionClips;
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            // The uint casts keep negative seeds in range. Seed -1 becomes 4294967295, and
            // 4294967295 % 3 = 0, so it picks clip 0.
            dieSFX = clips[(int)((uint)_animationSeed % (uint)clips.Length)];
        }

        /// <summary>
        /// Plays a given reaction clip on this peer only, with no network send. It uses the same
        /// pitch and volume limits as voice lines.
        /// </summary>
        private void PlayReactionClipLocal(AudioClip clip, float volume, float pitch)
        {
            if (clip == null || _voiceSource == null)
            {
                return;
            }

            _voiceSource.pitch = Mathf.Clamp(pitch, 0.85f, 1.15f);
            _voiceSource.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// Plays the cue on whichever peer calls it. Only the spawned server authority also
        /// broadcasts it, so a call made on a client is heard only on that client.
        /// </summary>
        private void PlayAudioCueNetworked(
            BlacksiteAudioCue cue, int clipIndex, float volume, float pitch)
        {
            PlayAudioCueLocal(cue, clipIndex, volume, pitch);
            if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
            {
                PlayAudioCueClientRpc((int)cue, clipIndex, volume, pitch);
            }
        }

        /// <summary>
        /// The server authority already played the cue in PlayAudioCueNetworked, so it returns
        /// here.
        /// </summary>
        [ClientRpc]
        private void PlayAudioCueClientRpc(int cue, int clipIndex, float volume, float pitch)
        {
            if (IsServerAuthority())
            {
                return;
            }

            PlayAudioCueLocal((BlacksiteAudioCue)cue, clipIndex, volume, pitch);
        }

        /// <summary>
        /// Resolves a clip for the cue and plays it on the weapon audio source.
        /// </summary>
        private void PlayAudioCueLocal(
            BlacksiteAudioCue cue, int clipIndex, float volume, float pitch)
        {
            // Shot cues are left to the weapon visual when it has its own fire audio, so the
            // gunshot is not played by both.
            if (cue == BlacksiteAudioCue.SingleShot || cue == BlacksiteAudioCue.BurstShot)
            {
                if (_weaponVisual != null && _weaponVisual.HasFireAudio)
                {
                    return;
                }
            }

            AudioClip[] clips = GetCueClips(cue);
            AudioClip clip = null;
            if (clips != null && clips.Length > 0)
            {
                clip = clips[Mathf.Clamp(clipIndex, 0, clips.Length - 1)];
            }

            // Only SingleShot falls back to the synthesized shot. A BurstShot with no loaded clips
            // stays silent.
            if (clip == null && cue == BlacksiteAudioCue.SingleShot)
            {
                clip = GetShotClip();
            }

            AudioSource source = _audioSource;
            if (clip == null || source == null)
            {
                return;
            }

            // Shot clips go through the audio policy's normalizer, keeping the original clip if
            // that returns null. Volume is forced to 1, so the caller's volume is ignored for
            // shots.
            if (cue == BlacksiteAudioCue.SingleShot || cue == BlacksiteAudioCue.BurstShot)
            {
                clip = BlacksiteAudioPolicy.NormalizedShot(clip) ?? clip;
                volume = 1f;
            }

            // The weapon source allows a wider pitch range, 0.75–1.25, than the voice source.
            source.pitch = Mathf.Clamp(pitch, 0.75f, 1.25f);
            source.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Configures the weapon audio source once per AudioSource instance. _weaponAudioRouted
        /// remembers which source was last set up, so repeated calls do nothing until _audioSource
        /// changes. The propagation result is then kept in _weaponPropagation.
        /// </summary>
        private void ConfigureWeaponAudio()
        {
            if (_audioSource == null || _weaponAudioRouted == _audioSource)
            {
                return;
            }

            _weaponAudioRouted = _audioSource;
            _weaponPropagation = BlacksiteAudioPolicy.ConfigureWeaponSource(_audioSource, MemberIndex);
        }

        /// <summary>
        /// Maps a cue to its clip set. Cues with no mapping get an empty array, which makes
        /// PlayAudioCueLocal play nothing.
        /// </summary>
        private static AudioClip[] GetCueClips(BlacksiteAudioCue cue)
        {
            switch (cue)
            {
                case BlacksiteAudioCue.SingleShot:
                    AudioClip[] singleClips =
                        ContractAssetLoader.BlacksiteGunshotSingleClips;
                    // With no loaded single-shot clips, this returns a one-element array holding
                    // the synthesized shot.
                    return singleClips.Length > 0
                        ? singleClips
                        : new AudioClip[] { GetShotClip() };
                case BlacksiteAudioCue.BurstShot:
                    // A dedicated burst clip is preferred. Without one, bursts reuse the
                    // single-shot clips, which may be empty.
                    return ContractAssetLoader.BlacksiteGunshotBurstClip != null
                        ? new AudioClip[] { ContractAssetLoader.BlacksiteGunshotBurstClip }
                        : ContractAssetLoader.BlacksiteGunshotSingleClips;
                case BlacksiteAudioCue.Footstep:
                    return ContractAssetLoader.BlacksiteFootstepClips;
                default:
                    return Array.Empty<AudioClip>();
            }
        }

        /// <summary>
        /// Builds the fallback gunshot once and stores it in the static _shotClip, so every soldier
        /// shares one clip.
        /// </summary>
        private static AudioClip GetShotClip()
        {
            if (_shotClip != null)
            {
                return _shotClip;
            }

            const int sampleRate = 24000;
            // 24000 Hz for 0.18 s gives about 4320 mono samples.
            int sampleCount = Mathf.CeilToInt(sampleRate * 0.18f);
            float[] samples = new float[sampleCount];
            // A fixed seed makes the noise burst the same every time the clip is built.
            System.Random random = new(7139);
            for (int i = 0; i < sampleCount; i++)
            {
                float time = i / (float)sampleRate;
                // The exponential decay drops the sound from 1 at the start to about exp(-4.68) ≈
                // 0.009 by the last sample.
                float envelope = Mathf.Exp(-time * 26f);
                float noise = (float)(random.NextDouble() * 2 - 1);
                float crack = Mathf.Sin(2f * Mathf.PI * 96f * time) * 0.45f;
                // Noise scaled by 0.82 plus a 96 Hz sine at 0.45 can reach 1.27 before the
                // envelope. The final clamp keeps every sample within -1..1.
                samples[i] = Mathf.Clamp((noise * 0.82f + crack) * envelope, -1f, 1f);
            }

            _shotClip = AudioClip.Create("Blacksite rifle shot", sampleCount, 1, sampleRate, false);
            _shotClip.SetData(samples, 0);
            return _shotClip;
        }

        internal BlacksiteBehaviour SelectedBehaviour => _behaviourSelector.Current;
        internal Vector3? BehaviourGoal => _behaviourGoal;

        /// <summary>
        /// Exclusive selection goes straight to the brain, without the frame, goal and intent
        /// bookkeeping done by CommitBehaviour.
        /// </summary>
        private void SelectExclusiveBehaviour(BlacksiteBehaviour behavior, string reason)
        {
            Brain.CommitExclusive(behavior, reason);
        }

        /// <summary>
        /// Records the chosen behaviour and its goal, then publishes the intent. PublishIntent runs
        /// on every call, even when the behaviour is unchanged.
        /// </summary>
        private void CommitBehaviour(
            BlacksiteBehaviour behavior, string reason, Vector3? goal = null)
        {
            if (_approachOrderFrame != Time.frameCount)
            {
                // No approach owner ran this frame, so a stale approach profile is released.
                Navigator.ReleaseApproachProfile();
            }

            // The change is read before Commit overwrites Current. Perception diagnostics and
            // behaviour logging therefore fire only when the selection actually changes.
            bool selectionChanged = _behaviourSelector.Current != behavior;
            _behaviourSelector.Commit(behavior);
            if (selectionChanged)
            {
                BlacksitePerceptionDiagnostics.NoteResponse(
                    MemberIndex, NetworkObjectId, behavior);
            }
            // With no explicit goal, the navigator's intended goal is stored as the behaviour
            // goal.
            _behaviourGoal = goal ?? Navigator.IntendedGoal;

            if (selectionChanged && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Behaviour",
                    string.Format(
                        "member={0}, selected={1}, goal={2}, reason={3}.",
                        MemberIndex,
                        behavior,
                        _behaviourGoal?.ToString() ?? "none",
                        reason));
            }
            PublishIntent(behavior, reason);
        }

        /// <summary>
        /// Returns false if there is no squad director or it has no order for this soldier, and
        /// order then stays default. The director can still be set out when only the order lookup
        /// fails.
        /// </summary>
        private bool TryResolveBehaviourOrder(
            out BlacksiteSquadDirector director,
            out BlacksiteMemberOrder order)
        {
            order = default;
            return TryGetSquadDirector(out director) &&
                director.TryGetMemberOrder(this, out order);
        }

        /// <summary>
        /// A protected carrier, or an order that makes this soldier the interaction operator, is
        /// treated as an objective job. Every other order is a plain squad order.
        /// </summary>
        private static BlacksiteBehaviour ClassifyOrder(
            BlacksiteMemberOrder order, bool protectedCarrier)
        {
            return protectedCarrier || order.IsInteractionOperator ?
                BlacksiteBehaviour.ObjectiveJob :
                BlacksiteBehaviour.SquadOrder;
        }

        /// <summary>
        /// Returns true when the soldier should stay in combat this tick, with reason naming why.
        /// It tries three tiers in order: live contact, then an ordered alert contact for baton
        /// users, then the combat controller's contact memory.
        /// </summary>
        private bool TryExecuteSelectedCombat(out string reason)
        {
            reason = "combat-contact";
            // True only when the previous behaviour was not Combat. InterruptJobInteraction uses
            // it to break off a job just once, at the start of a combat stretch.
            bool combatStarted =
                _behaviourSelector.Current != BlacksiteBehaviour.Combat;
            // playerContact is true when either a player or a monster target was found, not only a
            // player.
            bool playerContact = TryFindCombatTarget(
                out GameNetcodeStuff.PlayerControllerB playerTarget,
                out EnemyAI enemyTarget);
            // A drone counts only if there is no other contact, or the controller ranks it above
            // the player and enemy that were found.
            bool droneContact = TryFindDroneTarget(out Vector3 dronePoint) &&
                (!playerContact || DroneOutranks(playerTarget, enemyTarget));

            if (playerContact || droneContact)
            {
                // Engaging the monster whose alert order was yielded earlier clears that yield
                // record.
                if (enemyTarget == _yieldedMonsterOrder)
                {
                    _yieldedMonsterOrder = null;
                }

                PublishCombatFormationSlot();

                // A drone that outranks the other contact takes the fire slot.
                if (droneContact)
                {
                    EngageDroneTarget();
                }
                else if (playerTarget != null)
                {
                    EngagePlayerTarget(playerTarget);
                }
                else if (enemyTarget != null)
                {
                    EngageEnemyTarget(enemyTarget);
                }

                if (UsesBaton)
                {
                    // For baton users, Holding keeps combat but reports the lane hold. OutOfBand
                    // drops the formation slot, lets the controller continue from memory, and
                    // returns false.
                    switch (BlacksiteCombatPolicy.Outcome(LastBatonReadiness))
                    {
                        case BlacksiteEngagementOutcome.Holding:
                            reason = "combat-holding-lane";
                            break;
                        case BlacksiteEngagementOutcome.OutOfBand:
                            reason = "combat-blocked-approach";
                            _combatController.ClearFormationSlot();
                            _combatController.ContinueWithoutContact();
                            return false;
                    }
                }
                else if (_combatController.LastFireReadiness ==
                    BlacksiteFireReadiness.ApproachBlocked)
                {
                    reason = "combat-blocked-approach";
                    _combatController.ClearFormationSlot();
                    return false;
                }

                InterruptJobInteraction(combatStarted);
                return true;
            }

            // With no live contact, baton users may still close on a monster they were ordered
            // toward or were struck by.
            if (TryConvergeOnOrderedContact(out reason))
            {
                PublishCombatFormationSlot();
                InterruptJobInteraction(combatStarted);
                return true;
            }

            // Contact memory has gone. Stop holding a formation lane computed from
            // it so the member guards or falls in rather than walking a stale slot.
            _combatController.ClearFormationSlot();

            reason = "combat-memory";
            // The controller decides whether remembered contact is enough to stay in combat. If
            // not, the tick returns false with reason combat-memory.
            if (!_combatController.ContinueWithoutContact())
            {
                return false;
            }

            InterruptJobInteraction(combatStarted);
            return true;
        }

        /// <summary>
        /// Interrupts the current job only when a combat stretch begins and a coordinator exists.
        /// It then gives the navigator a fresh destination at once.
        /// </summary>
        private void InterruptJobInteraction(bool stretchBegins)
        {
            if (!stretchBegins || _interactionCoordinator == null)
            {
                return;
            }

            _interactionCoordinator.Interrupt("combat contact");
            Navigator.RequestImmediateDestinationRefresh();
            // Destination precedence: the baton approach goal first, then the controller's
            // committed move. If neither applies, the path is cleared; a null controller also
            // leads to a cleared path.
            if (_hasBatonApproachGoal)
            {
                Navigator.SetMeleeApproachDestination(_batonApproachGoal);
            }
            else if (_combatController?.ReissueCommittedMove() != true)
            {
                Navigator.ClearPath();
            }
        }

        /// <summary>
        /// A zero aim point is treated as having no goal, so an aim exactly at the world origin
        /// reads as null.
        /// </summary>
        private Vector3? CombatGoal
        {
            get
            {
                if (_combatController == null)
                {
                    return null;
                }

                Vector3 point = _combatController.GetCurrentAimPoint();
                return point == Vector3.zero ? null : point;
            }
        }

        /// <summary>
        /// Each check that fails returns false with reason combat-alert-order. Only baton users
        /// with the combat lifecycle allowed, an alert order or recent damage, and an engageable
        /// live monster within 18 m go on to converge.
        /// </summary>
        private bool TryConvergeOnOrderedContact(out string reason)
        {
            reason = "combat-alert-order";
            if (!UsesBaton || !AllowsCombatLifecycle)
            {
                return false;
            }

            if (!HasMonsterAlertOrder && !HasRecentDamage)
            {
                return false;
            }

            if (!TryGetLiveMonsterContact(out EnemyAI monster, out float distance))
            {
                return false;
            }

            if (distance > 18f)
            {
                return false;
            }

            if (!ContactEngageable(monster))
            {
                return false;
            }

            BlacksiteFireReadiness readiness = ConvergeOnOrderedContact(monster);
            // The readiness is stored so TryExecuteSelectedCombat can judge the baton outcome on
            // later ticks.
            LastBatonReadiness = readiness;
            bool arrived = _hasBatonApproachGoal && Navigator.HasArrived(_batonApproachGoal);

            // The ordered alert yields; struck contact does not.
            if (!HasRecentDamage && HasMonsterAlertOrderFor(monster) &&
                BlacksiteCombatPolicy.MonsterAlertOrderYields(readiness, arrived))
            {
                YieldMonsterAlertOrder(readiness, arrived);
                return false;
            }

            // Closing and Holding keep combat. Any other outcome releases the baton approach and
            // returns false.
            switch (BlacksiteCombatPolicy.Outcome(readiness))
            {
                case BlacksiteEngagementOutcome.Closing:
                    return true;
                case BlacksiteEngagementOutcome.Holding:
                    reason = "combat-order-holding-lane";
                    return true;
                default:
                    ReleaseBatonApproach();
                    return false;
            }
        }

        /// <summary>
        /// Combat is disabled if any one of these holds: not initialized, lifecycle not allowed, an
        /// entrance transition, a committed traversal, stunned by spawn state or timer, or anything
        /// other than the weapon in hand.
        /// </summary>
        private bool ResolveCombatDisabledServer()
        {
            BlacksiteHandOwner owner = CurrentHandOwner;
            return !_initialized ||
                !AllowsCombatLifecycle ||
                IsEntranceTransitionActive() ||
                (_interactionCoordinator != null && _interactionCoordinator.IsCommittedTraversal) ||
                _spawnState.Value.IsStunned ||
                stunNormalizedTimer > 0f ||
                owner != BlacksiteHandOwner.Weapon;
        }

        /// <summary>
        /// Dead or uncontrolled players are skipped. The combat controller is created on demand
        /// before engaging.
        /// </summary>
        private void EngagePlayerTarget(GameNetcodeStuff.PlayerControllerB target)
        {
            if (target == null || target.isPlayerDead || !target.isPlayerControlled)
            {
                return;
            }

            EnsureCombatController();
            _combatController.EngagePlayer(target);
        }

        private void EngageEnemyTarget(EnemyAI target)
        {
            if (target == null || target.isEnemyDead)
            {
                return;
            }

            EnsureCombatController();
            _combatController.EngageEnemy(target);
        }

        private void EngageDroneTarget()
        {
            EnsureCombatController();
            _combatController.EngageDrone();
        }

        /// <summary>
        /// Ensures the controller exists because this runs during target selection, possibly before
        /// any engage call.
        /// </summary>
        private bool DroneOutranks(GameNetcodeStuff.PlayerControllerB playerTarget, EnemyAI enemyTarget)
        {
            EnsureCombatController();
            return _combatController.DroneOutranks(playerTarget, enemyTarget);
        }

        internal void HoldForCombatAction(float seconds)
        {
            Navigator.HoldForCombatAction(seconds);
        }

        internal void SetCombatDestination(Vector3 destination)
        {
            Navigator.SetCombatDestination(destination);
        }

        /// <summary>
        /// These two go through the _navigator field with ?., so they do nothing when it is null.
        /// The wrappers above use the Navigator property instead.
        /// </summary>
        internal void ReleaseCombatApproach()
        {
            _navigator?.ReleaseCombatApproachProfile();
        }

        internal void RefreshAgentMoveSpeed()
        {
            _navigator?.ApplyAgentMoveSpeed();
        }

        internal float CombatPlanarSpeed => GetServerPlanarSpeed();

        /// <summary>
        /// Takes a formation slot from the squad order only while the order is Contact or
        /// SearchLastKnown. Any other order, or no order, clears the slot.
        /// </summary>
        private void PublishCombatFormationSlot()
        {
            if (TryGetSquadDirector(out BlacksiteSquadDirector director) &&
                director.TryGetMemberOrder(this, out BlacksiteMemberOrder order) &&
                (order.SquadOrder.Kind == BlacksiteSquadOrderKind.Contact ||
                 order.SquadOrder.Kind ==
                    BlacksiteSquadOrderKind.SearchLastKnown))
            {
                _combatController.SetFormationSlot(order.Destination);
            }
            else
            {
                _combatController.ClearFormationSlot();
            }
        }

        /// <summary>
        /// Chooses at most one of a player or a monster, and caches the choice with the world
        /// change count for TickCargoThreatServer.
        /// </summary>
        private bool TryFindCombatTarget(
            out GameNetcodeStuff.PlayerControllerB playerTarget,
            out EnemyAI enemyTarget)
        {
            playerTarget = null;
            enemyTarget = null;

            // A noticed rescue outranks every other contact: the soldier goes for
            // the captor of the captured member first.
            if (TryGetRescueContact(out BlacksiteSoldierAI captured, out EnemyAI captor))
            {
                // A rescue returns before the world scan. If the captor is null, the result is
                // false with an empty cache.
                enemyTarget = captor;
                _acquiredChangeCount = WorldChangeCount;
                _acquiredPlayer = null;
                _acquiredEnemy = enemyTarget;
                return enemyTarget != null;
            }

            // With no world model, the cache is cleared and no target is found.
            if (!TryGetWorld(out BlacksiteWorldModel world))
            {
                _acquiredChangeCount = WorldChangeCount;
                _acquiredPlayer = null;
                _acquiredEnemy = null;
                return false;
            }

            Vector3 here = transform.position;
            int slot = PerceptionSlot;
            // Ship guards search only 16 m; others use MaxAggroRange. Rows that are not Live or
            // are beyond range are ignored.
            float range = IsShipGuard ? 16f : MaxAggroRange;
            GameNetcodeStuff.PlayerControllerB bestDirectPlayer = null;
            EnemyAI directMonster = null;
            EnemyAI indirectMonster = null;
            float bestDirect = range;
            float bestIndirect = range;
            float bestRefused = range;
            bool bestDirectOwn = false;
            bool bestIndirectOwn = false;
            bool bestRefusedOwn = false;
            IReadOnlyList<BlacksiteWorldRow> rows = world.Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                BlacksiteWorldRow row = rows[i];
                if (row.Source != BlacksiteWorldSource.Live)
                {
                    continue;
                }
                float distance = Vector3.Distance(here, row.Position);
                if (distance > range)
                {
                    continue;
                }
                bool own = row.SeenByMember(slot);
                if (row.Class == BlacksiteWorldClass.Player &&
                    row.Subject is GameNetcodeStuff.PlayerControllerB player &&
                    Nearer(distance, own, bestDirect, bestDirectOwn) &&
                    CanConsiderPlayer(player))
                {
                    bestDirectPlayer = player;
                    bestDirect = distance;
                    bestDirectOwn = own;
                }
                else if (row.Class == BlacksiteWorldClass.Monster &&
                    row.Subject is EnemyAI monster && CanConsiderEnemy(monster))
                {
                    // Monsters whose engagement is refused are tracked apart and used only when no
                    // engageable monster was found.
                    if (BlacksiteThreatAdapterRegistry.EngagementRefusedFor(monster))
                    {
                        if (Nearer(distance, own, bestRefused, bestRefusedOwn))
                        {
                            indirectMonster = monster;
                            bestRefused = distance;
                            bestRefusedOwn = own;
                        }
                    }
                    else if (Nearer(distance, own, bestIndirect, bestIndirectOwn) &&
                        ContactEngageable(monster))
                    {
                        directMonster = monster;
                        bestIndirect = distance;
                        bestIndirectOwn = own;
                    }
                }
            }

            // A confirmed drive carrier keeps priority; otherwise an engageable
            // monster close enough to interfere outranks the nearest player.
            if (directMonster == null)
            {
                directMonster = indirectMonster;
            }
            // Example: a player at 10 m and an engageable monster at 5 m gives the monster. With
            // the monster at 7 m, the player is chosen. A confirmed drive carrier is chosen
            // regardless, and a refused monster never displaces a player.
            bool driveCarrierSelected = bestDirectPlayer != null &&
                IsConfirmedDriveCarrier(bestDirectPlayer);
            bool deterrentOutranks = directMonster != null &&
                !BlacksiteThreatAdapterRegistry.EngagementRefusedFor(directMonster) &&
                Vector3.Distance(here, directMonster.transform.position) <= 6f;
            if (driveCarrierSelected || (bestDirectPlayer != null && !deterrentOutranks))
            {
                playerTarget = bestDirectPlayer;
            }
            else
            {
                enemyTarget = directMonster;
            }

            _acquiredChangeCount = WorldChangeCount;
            _acquiredPlayer = playerTarget;
            _acquiredEnemy = enemyTarget;
            return playerTarget != null || enemyTarget != null;
        }

        /// <summary>
        /// A strictly closer row wins. At equal distance, a row this soldier saw itself replaces
        /// one it did not. Example: two rows at 8 m, where the current best was not seen by this
        /// soldier and the new one was, so the new row wins.
        /// </summary>
        private static bool Nearer(float distance, bool own, float best, bool bestOwn)
        {
            return distance < best || (distance == best && own && !bestOwn);
        }

        /// <summary>
        /// Baton users never target the drone. The drone row is looked up by its fixed key and must
        /// be a Live Drone row within range that the courier bridge reports as targetable and
        /// reachable.
        /// </summary>
        private bool TryFindDroneTarget(out Vector3 aimPoint)
        {
            aimPoint = Vector3.zero;

            if (UsesBaton ||
                !TryGetWorld(out BlacksiteWorldModel world) ||
                !world.TryGet(ulong.MaxValue - 1, out BlacksiteWorldRow drone) ||
                drone.Class != BlacksiteWorldClass.Drone ||
                drone.Source != BlacksiteWorldSource.Live)
            {
                return false;
            }

            float range = IsShipGuard ? 16f : MaxAggroRange;
            if (Vector3.Distance(transform.position, drone.Position) > range ||
                !BlacksiteCourierDroneBridge.IsTargetable() ||
                !BlacksiteCourierDroneBridge.TryGetDrone(
                    out Vector3 dronePosition, out bool deviceSelfPowered,
                    out _, out _) ||
                !DronePassesReachGates(dronePosition, deviceSelfPowered))
            {
                return false;
            }

            return BlacksiteCourierDroneBridge.TryGetAimPoint(out aimPoint);
        }

        /// <summary>
        /// Returns -1 when there is no world model.
        /// </summary>
        private int WorldChangeCount
        {
            get
            {
                return TryGetWorld(out BlacksiteWorldModel world) ? world.ChangeCount : -1;
            }
        }

        /// <summary>
        /// Only objective carriers run this. The target scan is redone only when the world changed
        /// since the last one; otherwise the cached targets are checked.
        /// </summary>
        private void TickCargoThreatServer()
        {
            if (!IsObjectiveCarrier)
            {
                return;
            }

            float now = Time.time;
            if (WorldChangeCount != _acquiredChangeCount)
            {
                TryFindCombatTarget(out _, out _);
            }

            if (!HasRetainedCargoThreat(now))
            {
                return;
            }

            ArmCargoThreatServer(now, "immediate threat; free hands before combat");
        }

        /// <summary>
        /// Marks the cargo threat for 2 s; for example, now = 100 gives 102. The carried drive is
        /// dropped unless the soldier is escorting a witness.
        /// </summary>
        private void ArmCargoThreatServer(float now, string reason)
        {
            _cargoThreatUntil = now + 2f;
            if (!IsEscortingWitness) DropCarriedDriveServer(
                BlacksiteReleaseCause.Threat, reason);
        }

        /// <summary>
        /// Passes now as both the retained-until time and the current time. It checks the cached
        /// player, the cached enemy, and the controller's current enemy.
        /// </summary>
        private bool HasRetainedCargoThreat(float now)
        {
            Vector3 here = transform.position;
            return RetainedPlayerArmsCargo(_acquiredPlayer, here, now, now) ||
                RetainedEnemyArmsCargo(_acquiredEnemy, here, now, now) ||
                RetainedEnemyArmsCargo(_combatController?.CurrentEnemyTarget, here, now, now);
        }

        private static bool RetainedPlayerArmsCargo(
            GameNetcodeStuff.PlayerControllerB player,
            Vector3 here,
            float retainedUntil,
            float now)
        {
            // A null ineligibility reason implies the player is non-null, and the && stops the
            // distance read otherwise.
            return PlayerKnowledgeIneligibility(player) == null &&
                BlacksiteObjectivePolicy.RetainedThreatArmsCargo(
                    Vector3.Distance(here, player.transform.position), retainedUntil, now);
        }

        private bool RetainedEnemyArmsCargo(EnemyAI enemy, Vector3 here, float retainedUntil, float now)
        {
            return ContactEngageable(enemy) &&
                BlacksiteObjectivePolicy.RetainedThreatArmsCargo(
                    Vector3.Distance(here, enemy.transform.position), retainedUntil, now);
        }

        internal bool IsPlayerKnowledgeEligible(GameNetcodeStuff.PlayerControllerB player)
        {
            return PlayerKnowledgeIneligibility(player) == null;
        }

        /// <summary>
        /// Returns the first reason the player cannot be known about, or null when eligible. The
        /// despawn check applies only while a NetworkManager is listening.
        /// </summary>
        internal static string PlayerKnowledgeIneligibility(
            GameNetcodeStuff.PlayerControllerB player)
        {
            if (player == null)
            {
                return "destroyed or disconnected";
            }

            if (player.isPlayerDead)
            {
                return "dead";
            }

            if (!player.isPlayerControlled)
            {
                return "not controlled/disconnected";
            }

            if (!player.isActiveAndEnabled)
            {
                return "inactive";
            }

            if (MobIgnoreBridge.IsIgnored(player))
            {
                return "debug ignore enabled";
            }

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening &&
                !player.IsSpawned)
            {
                return "network despawned";
            }

            return null;
        }

        internal bool IsPlayerCombatEligible(GameNetcodeStuff.PlayerControllerB player)
        {
            // Combat eligibility adds a targetability check on top of knowledge eligibility.
            return IsPlayerKnowledgeEligible(player) &&
                PlayerIsTargetable(player, false, false, true);
        }

        /// <summary>
        /// Non-guards always respond. Ship guards respond only when a mission exists and the
        /// deployment policy allows pursuit, given whether the position is outside and its distance
        /// from the ship rendezvous.
        /// </summary>
        internal bool AllowsPlayerResponse(Vector3 observedPosition, bool outside)
        {
            return !IsShipGuard ||
                (TryGetMission(out BlacksiteRetrievalMissionController mission) &&
                BlacksiteDeploymentPolicy.CanGuardPursue(
                    outside,
                    Vector3.Distance(observedPosition,
                        mission.Objectives.Ship.RendezvousPosition)));
        }

        /// <summary>
        /// Only the server authority acts, and only for a configured, living soldier. It
        /// invalidates the brain first, then marks the planner.
        /// </summary>
        internal void RequestDecision(BlacksiteDecisionCause cause)
        {
            if (!IsServerAuthority() || isEnemyDead || !_spawnState.Value.IsConfigured ||
                _spawnState.Value.IsDead)
            {
                return;
            }

            Brain.Invalidate(cause);
            MarkPlannerFor(cause);
        }

        /// <summary>
        /// None, Wake and Exclusive never mark the planner, and Order also skips it. Other causes
        /// mark this soldier's entry dirty when a mission with objectives exists.
        /// </summary>
        internal void MarkPlannerFor(BlacksiteDecisionCause cause)
        {
            switch (cause)
            {
                case BlacksiteDecisionCause.None:
                case BlacksiteDecisionCause.Wake:
                case BlacksiteDecisionCause.Exclusive:
                    return;
            }

            if (cause != BlacksiteDecisionCause.Order &&
                TryGetMission(out BlacksiteRetrievalMissionController mission) &&
                mission.Objectives != null)
            {
                mission.Objectives.Planner.MarkDirty(NetworkObjectId);
            }
        }

        /// <summary>
        /// Handles a monster reported by an adapter. Self, other soldiers and dead monsters are
        /// ignored, as are calls off the server or before configuration.
        /// </summary>
        internal void NoteAdapterAcquireServer(EnemyAI enemy, float distance)
        {
            if (!IsServerAuthority() || enemy == null || enemy == this ||
                enemy is BlacksiteSoldierAI || enemy.isEnemyDead || isEnemyDead ||
                !_spawnState.Value.IsConfigured)
            {
                return;
            }

            Vector3 estimatedPosition = enemy.transform.position;
            if (TryGetWorld(out BlacksiteWorldModel detectionWorld))
            {
                // The monster's current position is written to the world as told by this soldier
                // at the current time.
                NoteWorldChange(
                    detectionWorld,
                    enemy.NetworkObjectId,
                    detectionWorld.Told(
                        enemy.NetworkObjectId,
                        enemy,
                        BlacksiteWorldClass.Monster,
                        estimatedPosition,
                        enemy.isOutside,
                        NetworkObjectId,
                        Time.time));
            }
            if (_interactionCoordinator == null || !_interactionCoordinator.IsCommittedTraversal)
            {
                FacePoint(estimatedPosition);
            }
            // The baton is readied only when the hands are free and the registry says this soldier
            // can attack the monster.
            if (UsesBaton && !HandsUnavailable &&
                BlacksiteThreatAdapterRegistry.IsAttackableBy(enemy, this))
            {
                ReadyBaton();
            }
            RequestDecision(BlacksiteDecisionCause.Stimulus);
        }

        /// <summary>
        /// Under 5.5 m a burst is never fired, and the cadence window is left untouched.
        /// </summary>
        internal bool ShouldFireBurst(float distance)
        {
            if (distance < 5.5f)
            {
                return false;
            }

            // The burst choice is rolled once per cadence window and then held. For example, a
            // rifleman rolling 0.4 against 0.53 fires bursts until the window ends.
            if (Time.time >= _burstCadenceCommittedUntil)
            {
                float chance = _tacticalRole == BlacksiteSoldierTacticalRole.Support ?
                    SupportBurstFireChance :
                    _tacticalRole == BlacksiteSoldierTacticalRole.Rifleman ? 0.53f : BurstFireChance;
                _burstCadenceCommitment = UnityEngine.Random.value < chance;
                _burstCadenceCommittedUntil = Time.time +
                    BlacksiteRetrievalTuning.GetBurstCadenceWindowSeconds(_animationSeed);
            }
            return _burstCadenceCommitment;
        }

        /// <summary>
        /// Writes the weapon state only on the initialized, spawned server authority. Calls made
        /// anywhere else are dropped.
        /// </summary>
        internal void SetWeaponSnapshotServer(
            BlacksiteWeaponSnapshot snapshot)
        {
            if (!IsServerAuthority() || !_initialized ||
                NetworkObject == null || !NetworkObject.IsSpawned)
            {
                return;
            }

            _weaponState.Value = snapshot;
        }

        internal Vector3 GetCombatAimPoint(
            GameNetcodeStuff.PlayerControllerB player)
        {
            return GetPlayerAimPoint(player);
        }
    }
}
