/*
 * Drives a raid soldier's startup pose, its withdraw-and-regroup choices, the presentation of its
 * gunfire, the damage it deals to players and its handling of lost transport. UpdateRaidWithdrawal
 * sets a withdrawal or regroup state once per second, and TryExecuteRaidWithdrawal turns that
 * state into movement. Shots, muzzle flashes and magazine visibility are applied on the host first
 * and then sent through client RPCs; the receiving side skips the local replay when it is the
 * authority. Player damage is decided only by the authority and carries an increasing serial, and
 * only the client that owns the victim applies it. DetachFromTransportServer and
 * RefreshTransportLifecycleServer move a soldier into the stranded state when its mission is gone
 * or terminal.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using ZENRIRIXCore.Diagnostics;
namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    /// <summary>
    /// Runs at most once per soldier. It is skipped for converted soldiers and when there is no
    /// animator or controller. It rebinds the animator, writes the per-soldier seed, phase and
    /// death variant, and forces the idle state at an offset so soldiers do not animate in
    /// lockstep.
    /// </summary>
    private void KickstartAnimator()
    {
        if (IsConverted || _animatorKickstarted || _animator == null ||
            _animator.runtimeAnimatorController == null) return;
        using var kickstart = new MoonContractTimingScope("Soldier.Animator.Kickstart");
        // The flag is set before the try block, so a kickstart that throws is marked done and is
        // not retried.
        _animatorKickstarted = true;
        try
        {
            using (var rebind = new MoonContractTimingScope("Soldier.Animator.Rebind"))
            {
                // Rebind discards every parameter, so the parameter cache is invalidated
                // right after it
                _animator.Rebind();
            }
            InvalidateAnimatorParameterCache();
            _animator.speed = GetAnimationSpeedMultiplier();
            // Clearing the sign bit keeps the seed parameter non-negative; for example, a seed of
            // -5 becomes 2147483643.
            TrySetInteger(IdentitySeedHash, _animationSeed & int.MaxValue);
            TrySetFloat(AnimationPhaseHash, _animationPhaseOffset);
            // the death variant is derived from the seed, not rolled
            TrySetInteger(DeathVariantHash, (int)((uint)_animationSeed % 4u));
            using (var update = new MoonContractTimingScope("Soldier.Animator.Update"))
            {
                // Steps the animator by a negligible 0.001 s so the parameters just written take
                // effect before the state is forced.
                _animator.Update(0.001f);
            }
            // authored idle entry at a chosen phase offset
            _animator.Play(StandingPatrolStateHash, 0, GetAnimationStartOffset());
            // The check comes after Play and only produces a warning, so a controller without the
            // state still finishes the kickstart.
            if (!_animator.HasState(0, StandingPatrolStateHash))
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Soldier {_index} animator controller has no 'StandingPatrol' state on layer 0; the authored idle entry is missing.");
            }
            // A second tiny step evaluates the forced idle state, so the first rendered frame
            // already shows that pose.
            using (var update = new MoonContractTimingScope("Soldier.Animator.Update"))
            {
                _animator.Update(0.001f);
            }
        }
        catch (Exception exception)
        {
            // Gated once per round, so only the first failure in a round is written to the log.
            if (LogGate.Once("Contracted.Blacksite.animatorKickstart", LogScope.Round))
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Soldier {_index} animator kickstart threw {exception.GetType().Name}: {exception.Message}; the soldier may start without its identity seed or idle pose; check its controller and avatar; later failures this round are not logged.");
            }
        }
    }

    /// <summary>
    /// Always false once transport is lost. Otherwise it is true when this member is extracting on
    /// its own or when the mission has committed the whole raid to withdrawal.
    /// </summary>
    internal bool IsRaidWithdrawing => !_transportLost && (_raidExtracting || (TryGetMission(out var mission) &&
        mission.Objectives.WithdrawalCommitted));

    internal void AnnounceRaidAction()
    {
        RequestSquadVoice(BlacksiteVoiceEvent.TacticalAction, false, false, 0, HitReactionCooldownSeconds);
    }

    internal void BindNavigationInPlace(string reason)
    {
        Navigator.BindInPlace(reason);
    }

    private void LateUpdate()
    {
        using (var hitch = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.SoldierNavigator))
            _navigator?.LateTick();
        using (var hitch = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.SoldierLateUpdate))
        {
            AlignRopeHands();
            TickBatonSweep();
        }
    }

    /// <summary>
    /// Assesses at most once per second. First it checks whether this member alone must withdraw
    /// because of its health or spent ammunition. If not, it checks whether the squad nearby is
    /// outnumbered and, if so, picks a regroup point. Ship guards, stranded soldiers and soldiers
    /// already withdrawing are skipped.
    /// </summary>
    private void UpdateRaidWithdrawal()
    {
        if (_transportLost || IsShipGuard || !_initialized || Time.time < _nextRaidAssessment ||
            IsRaidWithdrawing) return;
        _nextRaidAssessment = Time.time + 1f;
        if (BlacksiteRaidPolicy.WithdrawMember(ReplicatedHealth,
            _combatController != null && _combatController.AmmunitionExhausted, IsShipGuard))
        {
            // Once this is set, IsRaidWithdrawing stays true, so later calls return early at the
            // first guard.
            _raidExtracting = true;
            BlacksiteDiagnostics.Log("Raid", $"member={MemberIndex} withdrawing: hp={ReplicatedHealth}, ammunitionExhausted={_combatController?.AmmunitionExhausted}.");
            RequestDecision(BlacksiteDecisionCause.Outcome);
            AnnounceRaidAction();
            return;
        }
        // A regroup is considered only while in combat and after the reconsider time set by the
        // last regroup has passed.
        if (Time.time < _raidReconsiderAt || !IsCombatEngaged) return;
        if (!TryGetWorld(out var world)) return;
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies == null) return;
        int threats = 0;
        int players = 0;
        // Support starts at 1 so that the soldier counts itself alongside nearby squadmates.
        int support = 1;
        var nearest = Vector3.zero;
        float nearestDistance = float.PositiveInfinity;
        foreach (var spawned in enemies)
        {
            if (spawned == null || spawned.isEnemyDead || spawned == this ||
                !BlacksiteWorld.Same(spawned, this)) continue;
            // Only squadmates within 14 m count as support, and only when they are not withdrawing
            // themselves.
            if (spawned is BlacksiteSoldierAI comrade && comrade.SquadId == SquadId &&
                !comrade.IsRaidWithdrawing &&
                Vector3.Distance(transform.position, comrade.transform.position) < 14f) support++;
        }
        // The perception slot chooses which member's sightings in the shared world table this
        // soldier uses.
        int index = PerceptionSlot;
        var worldRows = world.Rows;
        for (int i = 0; i < worldRows.Count; i++)
        {
            var entry = worldRows[i];
            if (!entry.SeenByMember(index)) continue;
            // A monster counts as a threat only when this member has seen it, it is alive, it is
            // in the same world, it is within 18 m and it is not excluded from rifle targeting.
            if (entry.Class == BlacksiteWorldClass.Monster && entry.Subject is EnemyAI monster &&
                monster != null && !monster.isEnemyDead && BlacksiteWorld.Same(monster, this) &&
                Vector3.Distance(transform.position, monster.transform.position) < 18f &&
                !BlacksiteHazardAwareness.ExcludeFromRifleTargets(monster))
            {
                threats++;
                // The nearest point favours players: a monster only sets it while no player has
                // been counted, and the first player always overwrites it; within each kind the
                // closest one wins.
                float distance = Vector3.Distance(transform.position, monster.transform.position);
                if (players == 0 && distance < nearestDistance)
                {
                    nearest = monster.transform.position;
                    nearestDistance = distance;
                }
                continue;
            }
            // Players are counted apart from monsters. Both counts go to RegroupThreats, which
            // turns them into the pressure value.
            if (entry.Class == BlacksiteWorldClass.Player && entry.Subject is PlayerControllerB player &&
                CanConsiderPlayer(player) &&
                Vector3.Distance(transform.position, player.transform.position) < 18f)
            {
                float distance = Vector3.Distance(transform.position, player.transform.position);
                // Example: a monster is counted at 5 m, then a player at 15 m. Because players is
                // still 0, the player's position replaces the monster's, even though the monster
                // is closer.
                if (players == 0 || distance < nearestDistance)
                {
                    nearest = player.transform.position;
                    nearestDistance = distance;
                }
                players++;
            }
        }
        int pressure = BlacksiteRaidPolicy.RegroupThreats(threats, players);
        if (!BlacksiteRaidPolicy.RegroupOutnumbered(pressure, support, true)) return;
        // When no retreat point is found, no regroup window opens and the reconsider time is
        // unchanged, so the check runs again on the next one-second assessment.
        if (!TryFindRetreatPoint(nearest, out var retreat)) return;
        _raidRegroupPoint = retreat;
        // The regroup window lasts 8 s. During that window TryExecuteRaidWithdrawal defends and
        // steers toward this point.
        _raidRegroupUntil = Time.time + 8f;
        _raidReconsiderAt = Time.time + MaxStimulusOffset;
        BlacksiteDiagnostics.Log("Raid", $"member={MemberIndex} breaking contact for regroup: threats={pressure}, support={support}, point={retreat}, enemies={threats}, players={players}.");
        RequestDecision(BlacksiteDecisionCause.Outcome);
        AnnounceRaidAction();
    }

    /// <summary>
    /// Tries five candidates 7 m out, fanned at -70, -35, 0, 35 and 70 degrees around the flat
    /// direction away from the threat. Each one is snapped to the navmesh within 1 m and must be
    /// reachable and hazard-clear. The score is the distance from the threat, plus 12 when geometry
    /// blocks the threat's line to the point. Example: a clear point 10 m away scores 10, and a
    /// blocked point 8 m away scores 20 and wins. If the threat is straight above or below, the
    /// away direction is zero and every candidate collapses onto the soldier's own position.
    /// </summary>
    private bool TryFindRetreatPoint(Vector3 threat, out Vector3 destination)
    {
        destination = transform.position;
        // Starting the best score at negative infinity lets the first valid candidate win. The
        // result is true only when some candidate was accepted; otherwise destination stays at the
        // soldier's position.
        float best = float.NegativeInfinity;
        var away = Vector3.ProjectOnPlane(transform.position - threat, Vector3.up).normalized;
        for (int step = -2; step <= 2; step++)
        {
            if (!NavMesh.SamplePosition(transform.position +
                Quaternion.Euler(0f, step * 35f, 0f) * away * 7f, out var sampled, 1f, NavMesh.AllAreas)) continue;
            // The path buffer is shared, so it is cleared before each reachability walk to stop
            // corners from the previous candidate from leaking into it.
            _navPath.ClearCorners();
            var traveller = BlacksiteTraveller.Soldier(this);
            if (!BlacksiteReachability.Walk(traveller, transform.position, sampled.position, _navPath).Reachable ||
                !Navigator.HazardRouteClear(sampled.position)) continue;
            // Without a round instance the line-of-sight test uses every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            bool obstructed = Physics.Linecast(threat + Vector3.up * VanillaDoorOpenSpeedMultiplier,
                sampled.position + Vector3.up * CrouchEnterSpeedThreshold, mask, QueryTriggerInteraction.Ignore);
            float score = Vector3.Distance(threat, sampled.position) + (obstructed ? 12f : 0f);
            // On a tie the earlier candidate is kept, which favours the lower fan step.
            if (score <= best) continue;
            destination = sampled.position;
            best = score;
        }
        return best > float.NegativeInfinity;
    }

    /// <summary>
    /// Returns true when withdrawal logic took over this tick's movement. The priority order is:
    /// stranded handling, defending while withdrawing or regrouping, the mission's squad order, and
    /// finally the regroup point.
    /// </summary>
    private bool TryExecuteRaidWithdrawal()
    {
        // strand rule before everything that pursues the live leader: a committed
        // withdrawal, a leader regroup, and a convoy order would otherwise steer a
        // transport-lost soldier back inside the base through its own sanctioned goal
        if (_transportLost) return TickStrandedServer();
        // The defending flag is cleared only once the soldier is neither withdrawing nor inside a
        // regroup window.
        if (!IsRaidWithdrawing && Time.time >= _raidRegroupUntil && _combatController != null)
            _combatController.DefendingDuringWithdrawal = false;
        if (IsRaidWithdrawing || Time.time < _raidRegroupUntil)
        {
            if (TryDefendDuringWithdrawal()) return true;
        }
        if (IsRaidWithdrawing && TryGetSquadDirector(out var director) &&
            TryGetMission(out var mission))
        {
            // A withdrawing soldier with no order returns false here and does not fall through to
            // its regroup point.
            if (!mission.Objectives.TryGetOrder(this, out var order)) return false;
            ExecuteSquadOrder(director, order);
            return true;
        }
        if (Time.time < _raidRegroupUntil)
        {
            SetDestinationThrottled(_raidRegroupPoint, true, "order:Regroup");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies the change locally first. When the host is the spawned authority, it then broadcasts
    /// the change; clients apply it in the RPC while the authority skips its own copy.
    /// </summary>
    internal void PresentMagazineStateNetworked(bool visible)
    {
        SetMagazinePresentation(visible);
        if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
            SetMagazinePresentationClientRpc(visible);
    }

    /// <summary>
    /// Same pattern as the other client RPCs in this class. On the server or host the first entry
    /// serializes and sends the call. The execute stage then runs on clients and the host, resets
    /// the stage and skips the apply on the authority, which already applied it locally.
    /// </summary>
    [ClientRpc]
    private void SetMagazinePresentationClientRpc(bool visible)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (manager.IsServer || manager.IsHost))
        {
            var writer = __beginSendClientRpc(2974831460u, new ClientRpcParams(), RpcDelivery.Reliable);
            writer.WriteValueSafe(in visible);
            __endSendClientRpc(ref writer, 2974831460u, new ClientRpcParams(), RpcDelivery.Reliable);
        }
        // Stops when this pass is not the execute stage or when the manager is a dedicated server
        // with no client role.
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (IsServerAuthority()) return;
        SetMagazinePresentation(visible);
    }

    /// <summary>
    /// Anchors are resolved first so the magazine visual exists. The object is toggled only when
    /// its state actually changes.
    /// </summary>
    private void SetMagazinePresentation(bool visible)
    {
        ResolveAttachmentAnchors();
        if (_magazineVisual != null && _magazineVisual.gameObject.activeSelf != visible)
            _magazineVisual.gameObject.SetActive(visible);
    }

    /// <summary>
    /// The sound, the muzzle flash and the tracer are each replicated by their own RPC. Callers
    /// therefore invoke this once, on the authority, per shot.
    /// </summary>
    internal void PresentAuthoritativeShot(Vector3 origin, Vector3 endPoint, bool burst, bool firstInBurst, BlacksiteShotImpactKind impactKind)
    {
        PlayShot(burst, firstInBurst);
        PlayShotTracerLocal(origin, endPoint, impactKind);
        if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
            PlayShotTracerClientRpc(origin, endPoint, (byte)impactKind);
    }

    private void PlayShot(bool burst, bool firstInBurst)
    {
        // Bursts always use clip 0. Single shots pick a random clip index, and fall back to 0 when
        // the single-shot clip list is empty.
        int clip = 0;
        if (!burst && ContractAssetLoader.BlacksiteGunshotSingleClips.Length > 0)
            clip = UnityEngine.Random.Range(0, ContractAssetLoader.BlacksiteGunshotSingleClips.Length);
        // Within a burst only the first shot plays the audio cue, while every shot still flashes.
        if (!burst || firstInBurst)
            PlayAudioCueNetworked(burst ? BlacksiteAudioCue.BurstShot : BlacksiteAudioCue.SingleShot, clip,
                burst ? 0.95f : 0.9f, UnityEngine.Random.Range(0.96f, 1.04f));
        PlayMuzzleFlashLocal(burst);
        if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
            PlayMuzzleFlashClientRpc(burst);
    }

    /// <summary>
    /// The impact kind travels as a byte and is cast back to the enum on receipt.
    /// </summary>
    [ClientRpc]
    private void PlayShotTracerClientRpc(Vector3 origin, Vector3 endPoint, byte impactKind)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (manager.IsServer || manager.IsHost))
        {
            var writer = __beginSendClientRpc(3676935234u, new ClientRpcParams(), RpcDelivery.Reliable);
            writer.WriteValueSafe(in origin);
            writer.WriteValueSafe(in endPoint);
            writer.WriteValueSafe(in impactKind);
            __endSendClientRpc(ref writer, 3676935234u, new ClientRpcParams(), RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (IsServerAuthority()) return;
        PlayShotTracerLocal(origin, endPoint, (BlacksiteShotImpactKind)impactKind);
    }

    private void PlayShotTracerLocal(Vector3 origin, Vector3 endPoint, BlacksiteShotImpactKind impactKind)
    {
        _aimPose?.PresentShot();
        // the cosmetic line is bounded and local; physical truth remains the host ray
        var tracer = new GameObject("BlacksiteAuthoritativeTracer");
        var line = tracer.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, origin);
        line.SetPosition(1, endPoint);
        line.startWidth = 0.018f;
        line.endWidth = 0.006f;
        // Impacts on the world get an orange tint and every other kind a paler yellow. The end of
        // the line keeps the same hue but fades to 0.12 alpha.
        Color color = impactKind == BlacksiteShotImpactKind.World
            ? new Color(1f, 0.62f, 0.22f, 0.92f) : new Color(1f, 0.92f, 0.62f, 0.95f);
        line.startColor = color;
        line.endColor = new Color(color.r, color.g, color.b, 0.12f);
        var shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            var material = new Material(shader) { color = color };
            line.sharedMaterial = material;
            // The material is destroyed 0.2 s later and the tracer 0.075 s later. If the shader is
            // not found, the line keeps its default material and nothing extra is created.
            UnityEngine.Object.Destroy(material, 0.2f);
        }
        UnityEngine.Object.Destroy(tracer, 0.075f);
        PlayHostedImpactLocal(origin, endPoint, impactKind);
    }

    /// <summary>
    /// Needs a weapon model. For world and enemy hits it casts a short ray along the shot direction
    /// through the end point to find the surface normal and collider for the impact effect.
    /// Zero-length shots and other impact kinds produce no effect.
    /// </summary>
    private void PlayHostedImpactLocal(Vector3 origin, Vector3 endPoint, BlacksiteShotImpactKind impactKind)
    {
        if (_weaponVisual == null || !_weaponVisual.HasModel) return;
        switch (impactKind)
        {
            case BlacksiteShotImpactKind.World:
            case BlacksiteShotImpactKind.Enemy:
                var direction = endPoint - origin;
                if (direction.sqrMagnitude < 1e-6f) break;
                direction.Normalize();
                // The ray starts HostedImpactProbeBack before the end point so that it crosses the
                // surface the shot ended on.
                var start = endPoint - direction * HostedImpactProbeBack;
                BlacksiteHitchTracer.CountPhysicsQuery();
                if (!Physics.Raycast(start, direction, out var hit, CrouchFastMoveExitDelaySeconds,
                    GetHostedImpactProbeMask(), QueryTriggerInteraction.Ignore)) break;
                BlacksiteUpgradesWeaponBridge.PlayImpact(endPoint, hit.normal, hit.collider);
                break;
        }
    }

    /// <summary>
    /// The result is cached in a static field, where 0 means not yet computed. The mask is fixed by
    /// the first call, including the fallback to default layers when no round instance exists at
    /// that moment.
    /// </summary>
    private static int GetHostedImpactProbeMask()
    {
        if (_hostedImpactProbeMask != 0) return _hostedImpactProbeMask;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        int enemies = LayerMask.NameToLayer("Enemies");
        if (enemies >= 0) mask |= 1 << enemies;
        _hostedImpactProbeMask = mask;
        return mask;
    }

    [ClientRpc]
    private void PlayMuzzleFlashClientRpc(bool burst)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (manager.IsServer || manager.IsHost))
        {
            var writer = __beginSendClientRpc(3620782058u, new ClientRpcParams(), RpcDelivery.Reliable);
            writer.WriteValueSafe(in burst);
            __endSendClientRpc(ref writer, 3620782058u, new ClientRpcParams(), RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (IsServerAuthority()) return;
        PlayMuzzleFlashLocal(burst);
    }

    /// <summary>
    /// Bursts get a wider and brighter light than single shots, and each kind records its own
    /// light-off time. The plain flash sprite is used only when the weapon model's own effect did
    /// not handle the flash.
    /// </summary>
    private void PlayMuzzleFlashLocal(bool burst)
    {
        AttachMuzzleEffects();
        bool hostedEffects = PlayHostedShotEffectsLocal();
        if (_muzzleLight != null)
        {
            _muzzleLight.range = burst ? 4.2f : 3.2f;
            _muzzleLight.intensity = burst ? 4.2f : 3.1f;
            _muzzleLightOffTime = Time.time + (burst ? FootstepAudioMinInterval : 0.055f);
        }
        if (!hostedEffects && _muzzleFlashRenderer != null)
        {
            SetWorldScale(_muzzleFlashRenderer.transform, Vector3.one * (burst ? 0.090f : 0.060f));
            _muzzleFlashRenderer.enabled = true;
            _muzzleVisualOffTime = Time.time + (burst ? 0.12f : AimPointSyncDistance);
        }
    }

    /// <summary>
    /// The model's fire clip plays whether or not the flash was consumed. Pitch is reset to 1 so a
    /// varied pitch from an earlier cue does not carry over.
    /// </summary>
    private bool PlayHostedShotEffectsLocal()
    {
        if (_weaponVisual == null || !_weaponVisual.HasModel) return false;
        Vector3 firingDirection = _muzzleAnchor != null ? _muzzleAnchor.forward : transform.forward;
        bool consumed = _weaponVisual.PlayMuzzleFlash(firingDirection);
        var fireClip = _weaponVisual.NextFireClip();
        if (fireClip != null && _audioSource != null)
        {
            _audioSource.pitch = 1f;
            _audioSource.PlayOneShot(fireClip, 1f);
        }
        return consumed;
    }

    /// <summary>
    /// Divides the desired world scale by the parent's lossy scale; for example, a parent at 0.5
    /// and a desired 0.06 give a local scale of 0.12.
    /// </summary>
    private static void SetWorldScale(Transform transform, Vector3 worldScale)
    {
        if (transform == null) return;
        var parent = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
        transform.localScale = new Vector3(
            SafeScale(worldScale.x, parent.x),
            SafeScale(worldScale.y, parent.y),
            SafeScale(worldScale.z, parent.z));
    }

    /// <summary>
    /// The absolute value keeps a mirrored parent from flipping the sign. A parent scale near zero
    /// leaves the desired value unchanged so it is never divided by zero.
    /// </summary>
    private static float SafeScale(float desired, float parentScale)
    {
        float absolute = Mathf.Abs(parentScale);
        return absolute > 0.0001f ? desired / absolute : desired;
    }

    /// <summary>
    /// Only the authority decides damage. When the soldier is not spawned on the network, damage is
    /// applied directly, and only if the local machine owns the victim. Otherwise it is sent by RPC
    /// with a new serial, and each machine applies it only for a victim it owns.
    /// </summary>
    internal void ApplyAuthoritativePlayerDamage(PlayerControllerB victim, int damage, CauseOfDeath causeOfDeath)
    {
        if (damage <= 0 ||
            !IsPlayerCombatEligible(victim)) return;
        // the hit ray, damage and replicated serial belong solely to the active
        // authority; clients present derived effects and never vote or guess a victim
        if (!IsServerAuthority()) return;
        int playerIndex = GetPlayerIndex(victim);
        if (playerIndex < 0) return;
        if (NetworkObject == null || !NetworkObject.IsSpawned)
        {
            if (victim.IsOwner) DamageOwnedVictim(victim, damage, causeOfDeath);
            return;
        }
        // The pre-increment makes the first serial 1, which is above the initial last-applied
        // value when that value starts at zero.
        ApplyAuthoritativePlayerDamageClientRpc(playerIndex, damage, (int)causeOfDeath, ++_playerDamageSerial);
    }

    [ClientRpc]
    private void ApplyAuthoritativePlayerDamageClientRpc(int playerIndex, int damage, int causeOfDeath, int serial)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (manager.IsServer || manager.IsHost))
        {
            var writer = __beginSendClientRpc(3563390994u, new ClientRpcParams(), RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(writer, playerIndex);
            BytePacker.WriteValueBitPacked(writer, damage);
            BytePacker.WriteValueBitPacked(writer, causeOfDeath);
            BytePacker.WriteValueBitPacked(writer, serial);
            __endSendClientRpc(ref writer, 3563390994u, new ClientRpcParams(), RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!manager.IsClient && !manager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        // Unlike the presentation RPCs, this one has no authority skip, so a host that owns the
        // victim is damaged here too. A serial that is not newer than the last one applied by this
        // soldier is ignored, so a repeated delivery never deals damage twice.
        if (serial <= _lastAppliedPlayerDamageSerial) return;
        _lastAppliedPlayerDamageSerial = serial;
        var victim = ResolvePlayerByIndex(playerIndex);
        // Eligibility is checked again on the receiver, and only the owning machine calls
        // DamagePlayer.
        if (victim == null || !IsPlayerCombatEligible(victim) || !victim.IsOwner) return;
        DamageOwnedVictim(victim, damage, (CauseOfDeath)causeOfDeath);
    }

    /// <summary>
    /// Incoming firearm resistance is looked up only for gunshots. The policy returns the final
    /// amount, and a result of zero or less deals no damage.
    /// </summary>
    private static void DamageOwnedVictim(PlayerControllerB victim, int damage, CauseOfDeath causeOfDeath)
    {
        bool firearm = causeOfDeath == CauseOfDeath.Gunshots;
        int authoritative = BlacksiteCombatPolicy.VictimOwnedPlayerDamage(damage, firearm,
            firearm ? BlacksiteUpgradesWeaponBridge.IncomingFirearmResistanceOrNull() : null);
        if (authoritative > 0)
            victim.DamagePlayer(authoritative, true, true, causeOfDeath);
    }

    /// <summary>
    /// Matches by reference in allPlayerScripts. It returns -1 for a null player, a missing round
    /// or an unknown player, and the caller then drops the hit.
    /// </summary>
    private static int GetPlayerIndex(PlayerControllerB player)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || player == null) return -1;
        for (int i = 0; i < players.Length; i++)
            if (ReferenceEquals(players[i], player)) return i;
        return -1;
    }

    private static PlayerControllerB ResolvePlayerByIndex(int playerIndex)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        return players != null && playerIndex >= 0 && playerIndex < players.Length ? players[playerIndex] : null;
    }
    /// <summary>
    /// No hit pose is shown during a guard traversal or while the soldier is held still. The policy
    /// gate also considers hard stuns, whether the soldier is aiming or has combat intent, and the
    /// time of the previous hit pose.
    /// </summary>
    private void PresentRifleHit(bool hardStun, float now)
    {
        if (_guardTraversalActive || HeldStill) return;
        if (!BlacksiteCombatPolicy.AllowHitPose(hardStun,
            (_poseFlags.Value & AimingPoseFlag) != 0 || (_combatController?.HasCombatIntent ?? false),
            now, _lastCombatHitPoseAt)) return;
        _lastCombatHitPoseAt = now;
        TryTrigger(HitHash);
    }

    /// <summary>
    /// The stranded-exit spacing is static, so it is shared by every soldier and is reset for all
    /// of them together.
    /// </summary>
    internal static void ResetStrandedExitSpacing()
    {
        _nextStrandedExitAt = 0f;
    }

    internal bool HasLostTransport => _transportLost;
    internal bool HasCommittedJobTraversal => _interactionCoordinator != null &&
        _interactionCoordinator.IsCommittedTraversal;
    internal bool IsCrossingEntrance => _interactionCoordinator != null &&
        _interactionCoordinator.HasActiveTask &&
        _interactionCoordinator.ActiveKind == BlacksiteInteractionKind.Entrance &&
        BlacksiteEntranceInteraction.RequiresDoorway(_interactionCoordinator.ActivePhase);

    /// <summary>
    /// Interrupts only an active entrance traversal whose phase needs the doorway. Other tasks are
    /// left running.
    /// </summary>
    internal void WithdrawEntranceCrossing(string reason)
    {
        if (_interactionCoordinator != null && _interactionCoordinator.IsEntranceTraversalActive &&
            BlacksiteEntranceInteraction.RequiresDoorway(_interactionCoordinator.ActivePhase))
            _interactionCoordinator.Interrupt(reason);
    }

    internal bool IsWaitingForTraversal =>
        (_interactionCoordinator != null && _interactionCoordinator.HasActiveTask) ||
        (_navigator != null && (_navigator.HasCommittedMotion || _navigator.IsQueuedAtShipLink));
    internal int TraversalMilestoneCount { get; private set; }
    /// <summary>
    /// A null or empty milestone is recorded as "none", while the counter still increments.
    /// </summary>
    internal void NoteTraversalMilestone(string milestone)
    {
        TraversalMilestoneCount++;
        LastTraversalMilestone = string.IsNullOrEmpty(milestone) ? "none" : milestone;
    }

    /// <summary>
    /// Runs only on the authority and only once, because the transport-lost flag guards any repeat.
    /// Dead or boarded soldiers are skipped. It drops every extraction state, releases the squad
    /// director's claim and formation slot, and picks a ground rally point near the entrance.
    /// </summary>
    internal void DetachFromTransportServer(Vector3 groundRally)
    {
        if (!IsServerAuthority() || _transportLost || isEnemyDead || _boardedShip) return;
        _transportLost = true;
        _strandedSince = Time.time;
        _groundRally = ResolveGroundRally(groundRally);
        _hasStrandedGoal = false;
        _strandedHoldLogged = false;
        _raidExtracting = false;
        _extractingToShip = false;
        _squadDirector?.ReleaseDestinationClaim(this);
        _squadDirector = null;
        _combatController?.ClearFormationSlot();
        // A committed job traversal is left to finish instead of being cut off midway.
        if (!HasCommittedJobTraversal)
            _interactionCoordinator?.Interrupt("transport lost: exit and regroup");
        Navigator.InvalidateDestination(false);
        BlacksiteDiagnostics.Log("Survivor", $"member={MemberIndex}, transport lost, outside={isOutside}, groundRally={_groundRally}; defensive combat remains active.");
        RequestDecision(BlacksiteDecisionCause.Outcome);
    }

    /// <summary>
    /// Places the rally point GroundRallySetback from the entrance, back toward the ship (or toward
    /// the soldier when there is no ship). It returns the entrance itself when both directions are
    /// shorter than 1 m or no navmesh lies within 4 m.
    /// </summary>
    private Vector3 ResolveGroundRally(Vector3 entrance)
    {
        var anchor = TryGetMission(out var mission) && mission.Objectives.Ship != null
            ? mission.Objectives.Ship.transform.position
            : transform.position;
        var outward = Vector3.ProjectOnPlane(entrance - anchor, Vector3.up);
        if (outward.sqrMagnitude < 1f) outward = Vector3.ProjectOnPlane(entrance - transform.position, Vector3.up);
        if (outward.sqrMagnitude < 1f) return entrance;
        if (!NavMesh.SamplePosition(entrance - outward.normalized * GroundRallySetback, out var sample, 4f, NavMesh.AllAreas))
            return entrance;
        return sample.position;
    }

    /// <summary>
    /// A stranded soldier keeps running perception and keeps trying to reattach. A soldier that is
    /// not stranded is detached at the main entrance outside as soon as its mission is missing or
    /// terminal.
    /// </summary>
    private void RefreshTransportLifecycleServer()
    {
        if (!_initialized || _boardedShip || isEnemyDead) return;
        if (_transportLost)
        {
            _perceptionDirector?.UpdatePerceptionServer();
            TryReattachTransportServer();
            return;
        }
        if (!TryGetMission(out var mission) || mission.IsTerminal) DetachFromTransportServer(_outsideMainEntrance);
    }
}
