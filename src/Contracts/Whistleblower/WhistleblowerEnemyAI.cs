/*
 * Server-side AI for the fugitive, driven by DoAIInterval through three behaviour states whose
 * indices match the order in CreateBehaviourStates. While Hiding it roams AI nodes until it sees a
 * player. While Fleeing it runs for nodes away from the nearest pursuer, punches at close range,
 * and after a spell unseen records an escape and runs a set tile distance before hiding again.
 * Custody is entered through TryBeginCustodyServer and makes it trail its escort until the escort
 * is gone, while the ship-hold calls switch its agent off and on. Replicated flags expose the
 * escape count, neutralization, custody and hold to the contract code on every peer.
 */
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.Whistleblower
{
    /// <summary>
    /// The witness: a fugitive that hides in the facility, runs from the crew once it sees them
    /// and throws punches when cornered. Each time it shakes off its pursuers counts as an
    /// escape. Killing it neutralizes it for the contract. A Blacksite soldier can take it into
    /// custody; it then follows that escort, and is held aboard the Blacksite ship when loaded.
    /// </summary>
    internal sealed class WhistleblowerEnemyAI : EnemyAI
    {
        /// <summary>
        /// These index the array from CreateBehaviourStates, so the order there must match.
        /// </summary>
        private const int StateHiding = 0;
        private const int StateFleeing = 1;
        private const int StateCustody = 2;
        /// <summary>
        /// The sentinel for "no custodian". Any other value is the soldier's NetworkObjectId.
        /// </summary>
        private const ulong NoCustodian = ulong.MaxValue;

        /// <summary>
        /// In metres, used both for the distance cut and as the line-of-sight range.
        /// </summary>
        private const int SightRange = 24;
        private const float ObservedSeconds = 6f;
        /// <summary>Seconds out of every player's sight before a chase counts as an escape.</summary>
        private const float EscapeSeconds = 8f;
        private const int MaxEscapes = 4;
        private const float HideSpeed = 3.35f;
        private const float FleeSpeed = 6.2f;
        private const float PunchRange = 1.4f;
        private const float PunchCooldownSeconds = 2.2f;
        private const int PunchDamage = 12;
        private const float EscortFollowMeters = 1.6f;

        /// <summary>
        /// Clients read custody through IsInCustody.
        /// </summary>
        private readonly NetworkVariable<ulong> _custodianId = new NetworkVariable<ulong>(NoCustodian);
        private readonly NetworkVariable<int> _escapeCount = new NetworkVariable<int>(0);
        private readonly NetworkVariable<bool> _neutralized = new NetworkVariable<bool>(false);
        private readonly NetworkVariable<bool> _heldAboard = new NetworkVariable<bool>(false);
        /// <summary>
        /// Replicated so every peer can evaluate IsObservedRecently. It starts at negative
        /// infinity, so the witness reads as unobserved until first seen.
        /// </summary>
        private readonly NetworkVariable<float> _lastObservedAt = new NetworkVariable<float>(float.NegativeInfinity);

        private WhistleblowerAnimationDriver _animation;
        private float _nextAssessmentAt;
        /// <summary>
        /// Server-side time of the last sighting. Flee measures the unseen spell from it.
        /// </summary>
        private float _lastSeenPlayerAt = float.NegativeInfinity;
        private float _nextPunchAt;
        private bool _punchLeft;
        /// <summary>
        /// Used on every peer to derive a speed from frame-to-frame movement.
        /// </summary>
        private Vector3 _lastPosition;
        /// <summary>
        /// The pursuer's last known position, kept for RunToHidingPlace's tie-break after the
        /// pursuer is lost.
        /// </summary>
        private Vector3 _lastThreat;
        /// <summary>
        /// True while heading to a hiding place after an escape has been recorded, so the same
        /// escape is not counted again on later ticks.
        /// </summary>
        private bool _runningToHide;

        /// <summary>The client whose hit last landed; ulong.MaxValue when no player hit it.</summary>
        internal ulong LastAttackerClientId { get; private set; } = ulong.MaxValue;

        internal int EscapeCount => _escapeCount.Value;
        internal bool Neutralized => _neutralized.Value;
        internal bool IsInCustody => _custodianId.Value != NoCustodian;
        internal bool IsHeldAboard => _heldAboard.Value;
        internal bool IsInsideFacility => !isOutside;

        /// <summary>A player has had it in sight within the last few seconds.</summary>
        internal bool IsObservedRecently => Time.time - _lastObservedAt.Value <= ObservedSeconds;

        /// <summary>Its navigation agent is off or not standing on the NavMesh.</summary>
        internal bool IsAgentUnbound => agent == null || !agent.enabled || !agent.isOnNavMesh;

        /// <summary>It has come within reach of where it was going.</summary>
        private bool Arrived => !agent.pathPending && agent.remainingDistance <= agent.stoppingDistance + 0.5f;

        internal Vector3 MarkerPosition => eye != null ? eye.position : transform.position + Vector3.up * 1.6f;

        /// <summary>The behaviour states the registry gives the prefab: hiding, fleeing, custody.</summary>
        internal static EnemyBehaviourState[] CreateBehaviourStates()
        {
            return new[]
            {
                new EnemyBehaviourState { name = "Hiding" },
                new EnemyBehaviourState { name = "Fleeing" },
                new EnemyBehaviourState { name = "Custody" },
            };
        }

        internal bool IsEscortedBy(BlacksiteSoldierAI soldier)
        {
            // Matches by NetworkObjectId and also requires the soldier to be spawned.
            return soldier != null && soldier.IsSpawned && _custodianId.Value == soldier.NetworkObjectId;
        }

        /// <summary>Server: the soldier takes the living witness into custody unless another holds it.</summary>
        internal bool TryBeginCustodyServer(BlacksiteSoldierAI carrier)
        {
            if (!IsServer || carrier == null || isEnemyDead || Neutralized)
            {
                return false;
            }

            // The same soldier calling again succeeds and simply re-enters custody.
            if (IsInCustody && !IsEscortedBy(carrier))
            {
                return false;
            }

            _custodianId.Value = carrier.NetworkObjectId;
            SwitchToBehaviourState(StateCustody);
            return true;
        }

        /// <summary>Server: seated aboard the Blacksite ship, its agent is switched off.</summary>
        internal void EnterShipHoldServer()
        {
            if (!IsServer)
            {
                return;
            }

            _heldAboard.Value = true;
            if (agent != null)
            {
                // With the agent off, IsAgentUnbound is true, so DoAIInterval skips all behaviour
                // while aboard.
                agent.enabled = false;
            }
        }

        /// <summary>Server: released from the ship's seat, it walks again.</summary>
        internal void LeaveShipHoldServer()
        {
            if (!IsServer || !_heldAboard.Value)
            {
                return;
            }

            _heldAboard.Value = false;
            // Release also ends custody, so the witness goes back to hiding instead of following.
            _custodianId.Value = NoCustodian;
            if (agent != null)
            {
                agent.enabled = true;
            }

            SwitchToBehaviourState(StateHiding);
        }

        public override void Start()
        {
            base.Start();
            _animation = GetComponentInChildren<WhistleblowerAnimationDriver>();
            // Seeds the speed estimate so the first frame does not read a jump from the origin.
            _lastPosition = transform.position;
            // Until he is told otherwise he stands where he spawned.
            destination = transform.position;
            if (IsServer)
            {
                // On the host his agent, off in the prefab, comes on, and his hit points follow the moon's risk tier.
                agent.enabled = true;
                // Throws if WhistleblowerBalance is not loaded, since no null check guards it.
                enemyHP = ContractsBootstrap.WhistleblowerBalance.ForRisk(MoonContractState.GetCurrentRiskTier()).Health.Value;
            }
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead)
            {
                return;
            }

            // Example: moving 0.1 m in a 0.02 s frame gives 5 m/s, which plays Sprint. The floor
            // on deltaTime avoids dividing by zero.
            float speed = (transform.position - _lastPosition).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            _lastPosition = transform.position;
            // It looks scared only while Fleeing.
            _animation?.SetLocomotion(speed, currentBehaviourStateIndex == StateFleeing);
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Clients, the dead, the held and anyone off the NavMesh skip behaviour. This also
            // makes the later Arrived checks safe.
            if (!IsServer || isEnemyDead || IsHeldAboard || IsAgentUnbound)
            {
                return;
            }

            PlayerControllerB nearest = FindNearestSeenPlayer(out float nearestDistance);
            if (nearest != null)
            {
                _lastSeenPlayerAt = Time.time;
                // The local time feeds the escape timer, and the replicated copy feeds
                // IsObservedRecently on every peer.
                _lastObservedAt.Value = Time.time;
            }

            switch (currentBehaviourStateIndex)
            {
                case StateCustody:
                    FollowCustodian();
                    break;
                case StateFleeing:
                    Flee(nearest, nearestDistance);
                    break;
                default:
                    // A sighting while Hiding switches to Fleeing and starts running on the same
                    // tick.
                    if (nearest != null)
                    {
                        SwitchToBehaviourState(StateFleeing);
                        Flee(nearest, nearestDistance);
                    }
                    else
                    {
                        agent.speed = HideSpeed;
                        // Roaming, he walks on to another AI node whenever he has reached the last one.
                        if (ContractsBootstrap.WhistleblowerBalance.RoamWhileHiding.Value && Arrived
                            && allAINodes != null && allAINodes.Length > 0)
                        {
                            // Picks a random node, which may be the one it is already standing at.
                            SetDestinationToPosition(allAINodes[Random.Range(0, allAINodes.Length)].transform.position, checkForPath: true);
                        }
                    }

                    break;
            }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The base call runs first, so an enemy already dead, or one that dies in it, stops at
            // the next check.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }

            // A hit with no player leaves the earlier attacker recorded.
            if (playerWhoHit != null)
            {
                LastAttackerClientId = playerWhoHit.actualClientId;
            }

            _animation?.PlayAction(WhistleblowerAnimationAction.BodyHit);
            creatureSFX?.PlayOneShot(WhistleblowerSoundLibrary.DeterministicBluntHit(hitID));
            enemyHP -= force;
            // Only the owner finishes the kill. Other peers just play the hit.
            if (IsOwner && enemyHP <= 0)
            {
                KillEnemyOnOwnerClient();
                return;
            }

            // A hit while Hiding starts a flight. Fleeing and Custody are left as they are.
            if (IsServer && currentBehaviourStateIndex == StateHiding)
            {
                SwitchToBehaviourState(StateFleeing);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            _animation?.PlayAction(WhistleblowerAnimationAction.Death);
            // Clients only play the death clip. The server clears custody and reports the kill.
            if (!IsServer)
            {
                return;
            }

            _custodianId.Value = NoCustodian;
            _neutralized.Value = true;
            MoonContractState.NotifyWhistleblowerNeutralized(this);
        }

        private PlayerControllerB FindNearestSeenPlayer(out float distance)
        {
            // Starting at MaxValue means the first visible player within range is taken.
            distance = float.MaxValue;
            PlayerControllerB nearest = null;
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return null;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || !PlayerIsTargetable(player))
                {
                    continue;
                }

                float d = Vector3.Distance(transform.position, player.transform.position);
                // Skips anyone beyond the current best or out of range. Example: players at 10, 30
                // and 5 m; 30 is out of range, and 5 replaces 10 if it is visible.
                if (d >= distance || d > SightRange)
                {
                    continue;
                }

                // Sight is tested to the player's camera when there is one, which is roughly the
                // eyes.
                Vector3 look = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position;
                if (CheckLineOfSightForPosition(look, 120f, SightRange, 3f))
                {
                    distance = d;
                    nearest = player;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Runs for the AI node farthest from its nearest pursuer, throws a punch when cornered,
        /// and counts an escape once it has been out of every player's sight for a while; then it
        /// runs on through the set number of tiles and hides again where that run ends.
        /// </summary>
        private void Flee(PlayerControllerB nearest, float nearestDistance)
        {
            agent.speed = FleeSpeed;
            if (nearest == null)
            {
                // Nobody was seen this tick. Until EscapeSeconds have passed it keeps its current
                // destination.
                if (Time.time - _lastSeenPlayerAt >= EscapeSeconds)
                {
                    // On the first qualifying tick the escape is recorded and the run begins. If
                    // no hiding place is reachable, it falls through and hides where it stands.
                    if (!_runningToHide)
                    {
                        RecordEscapeServer();
                        _runningToHide = RunToHidingPlace();
                        if (_runningToHide)
                        {
                            return;
                        }
                    }
                    else if (!Arrived)
                    {
                        // On later ticks it keeps running until it arrives, then switches to
                        // Hiding.
                        return;
                    }

                    _runningToHide = false;
                    SwitchToBehaviourState(StateHiding);
                }

                return;
            }

            // A fresh sighting cancels the run, so another escape needs another full spell unseen.
            _runningToHide = false;
            _lastThreat = nearest.transform.position;

            if (nearestDistance <= PunchRange && Time.time >= _nextPunchAt)
            {
                _nextPunchAt = Time.time + PunchCooldownSeconds;
                // Alternates between left and right punches, each 2.2 s apart at the soonest.
                _punchLeft = !_punchLeft;
                PunchClientRpc(nearest.actualClientId, _punchLeft);
            }

            // Re-picking the flight target is throttled to one pick per assessment period.
            if (Time.time < _nextAssessmentAt)
            {
                return;
            }

            _nextAssessmentAt = Time.time + WhistleblowerFugitivePolicy.AssessmentSeconds;
            Vector3 threat = nearest.transform.position;
            Vector3 best = transform.position;
            // Starting at -1 lets any clear node win. If none qualifies, the destination is left
            // unchanged.
            float bestDistance = -1f;
            GameObject[] nodes = allAINodes;
            for (int i = 0; nodes != null && i < nodes.Length; i++)
            {
                if (nodes[i] == null)
                {
                    continue;
                }

                Vector3 node = nodes[i].transform.position;
                float fromThreat = Vector3.Distance(node, threat);
                // A route that runs through the pursuer is no escape.
                if (fromThreat <= bestDistance
                    || !WhistleblowerFugitivePolicy.SegmentClearsPlayer(
                        transform.position.x, transform.position.y, transform.position.z,
                        node.x, node.y, node.z,
                        threat.x, threat.y, threat.z))
                {
                    continue;
                }

                bestDistance = fromThreat;
                best = node;
            }

            if (bestDistance >= 0f)
            {
                SetDestinationToPosition(best, checkForPath: true);
            }
        }

        /// <summary>
        /// Heads for the AI node whose run from here comes nearest the "Flee Distance Tiles"
        /// setting, in tiles over the facility's tile graph; of equal runs, the one farthest from
        /// the last pursuer. False without a tile graph or a reachable node.
        /// </summary>
        private bool RunToHidingPlace()
        {
            int tiles = ContractsBootstrap.WhistleblowerBalance.FleeDistanceTiles.Value;
            FacilityTileGraph graph = FacilityTileGraph.TryBuild();
            if (graph == null)
            {
                return false;
            }

            // The hop counts from the witness's current tile, which HopsTo reads for each node.
            int[] hops = graph.HopsFrom(graph.FindTile(transform.position));
            Vector3 best = transform.position;
            int bestMiss = int.MaxValue;
            float bestAway = -1f;
            GameObject[] nodes = allAINodes;
            for (int i = 0; nodes != null && i < nodes.Length; i++)
            {
                if (nodes[i] == null)
                {
                    continue;
                }

                Vector3 node = nodes[i].transform.position;
                int run = graph.HopsTo(hops, node);
                // Example: with 5 tiles set, runs of 3 and 7 both miss by 2, and the node farther
                // from the last pursuer wins.
                int miss = Mathf.Abs(run - tiles);
                float away = Vector3.Distance(node, _lastThreat);
                // Negative runs are skipped. A node wins if it misses by less, or by the same
                // amount but lies strictly farther from the last pursuer.
                if (run < 0 || miss > bestMiss || (miss == bestMiss && away <= bestAway))
                {
                    continue;
                }

                bestMiss = miss;
                bestAway = away;
                best = node;
            }

            // bestMiss is still MaxValue only when no node was kept. Otherwise the result is
            // whether the path could be set.
            return bestMiss < int.MaxValue && SetDestinationToPosition(best, checkForPath: true);
        }

        private void RecordEscapeServer()
        {
            // At the cap nothing more is counted or reported, but Flee still goes on to the run
            // and the hide.
            if (_escapeCount.Value >= MaxEscapes)
            {
                return;
            }

            _escapeCount.Value++;
            MoonContractState.NotifyWhistleblowerEscaped(this, _escapeCount.Value);
        }

        private void FollowCustodian()
        {
            BlacksiteSoldierAI custodian = null;
            NetworkManager manager = NetworkManager.Singleton;
            // Finds the escort by its NetworkObjectId among the spawned objects.
            if (manager?.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(_custodianId.Value, out NetworkObject custodianObject)
                && custodianObject != null)
            {
                custodian = custodianObject.GetComponent<BlacksiteSoldierAI>();
            }

            // A missing or dead escort ends custody and sends the witness back to hiding.
            if (custodian == null || custodian.isEnemyDead)
            {
                ContractsBootstrap.Log?.LogInfo("[MoonContracts] Whistleblower custody ended: the escort is gone.");
                _custodianId.Value = NoCustodian;
                SwitchToBehaviourState(StateHiding);
                return;
            }

            agent.speed = FleeSpeed;
            Transform escort = custodian.transform;
            // Aims 1.6 m behind the escort, along its facing.
            SetDestinationToPosition(escort.position - escort.forward * EscortFollowMeters);
        }

        /// <summary>
        /// Runs on every client, and each one decides only for its own local player whether the
        /// punch lands.
        /// </summary>
        [ClientRpc]
        private void PunchClientRpc(ulong targetClientId, bool left)
        {
            _animation?.PlayAction(left ? WhistleblowerAnimationAction.PunchLeft : WhistleblowerAnimationAction.PunchRight);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Landing allows 0.4 m more than PunchRange, measured on the target's own client. The
            // other clients play the miss sound.
            bool lands = local != null
                && local.actualClientId == targetClientId
                && !local.isPlayerDead
                && Vector3.Distance(local.transform.position, transform.position) <= PunchRange + 0.4f;
            creatureSFX?.PlayOneShot(lands ? WhistleblowerSoundLibrary.RandomPunchImpact() : WhistleblowerSoundLibrary.RandomSwingMiss());
            if (lands)
            {
                // The targeted client applies the damage to itself.
                local.DamagePlayer(PunchDamage, true, true, CauseOfDeath.Bludgeoning);
            }
        }
    }
}
