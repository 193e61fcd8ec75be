using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload
{
    // Payload contract. The cart is seeded once per round, on the server only, after the generated
    // level is live; the objectives then track locating it, returning it to the Company Ship and
    // magnetizing it.
    internal static class PayloadContract
    {
        // Small lift above the resolved placement so the cart does not start inside the floor.
        internal const float SpawnVerticalOffset = 0.05f;
        internal const string LocateKey = "payload.locate";

        private static bool _spawnAttempted;
        private static PayloadCartPlacement _placement;

        // ---- Runtime outcome ----
        // One contract per run, so plain session statics (cleared in ResetRunState) are sufficient.
        internal static PayloadCartController ActiveCart { get; private set; }
        internal static bool CartSpawned { get; private set; }
        /// <summary>
        /// Only placements resolved in the "free" mode count as placed without a raid.
        /// </summary>
        internal static bool CartPlacedWithoutRaid => _placement is { Mode: "free" };

        // Resolves the active cart's pose as the blacksite retrieval target.
        internal static bool TryGetBlacksiteRetrievalTarget(
            out BlacksiteRetrievalTargetPose target)
        {
            target = default;
            var cart = ActiveCart;
            if (cart == null)
            {
                return false;
            }

            var network = cart.GetComponent<NetworkObject>();
            return BlacksiteHardDriveObjectiveService.TryResolveContractTarget(
                cart.transform,
                network,
                "payload",
                out target);
        }
        private static bool _delivered;
        private static bool _failed;
        private static string _failureReason;
        private static bool _located;
        private static bool _outside;

        // Set once the blacksite team has left with the cart.
        private static bool _blacksiteDeparted;

        private static bool IsRuntimeActive()
        {
            return MoonContractState.GetCurrentContract() == MoonContractType.Payload;
        }

        private static bool IsServerRuntime()
        { 
            // The server check tries three sources in turn, and any one of them answering server
            // is enough.
            var network = NetworkManager.Singleton;
            if (network != null && network.IsServer)
            {
                return true;
            }

            // Fall back to RoundManager's and the shared role checks so the host is never missed.
            var roundManager = RoundManager.Instance;
            if (roundManager != null && roundManager.IsServer)
            {
                return true;
            }
            return NetRole.IsServerOrHost();
        }

        internal static void NotifyDelivered(PayloadCartController cart)
        {
            // A delivery or failure report can register the cart when none is active yet.
            if (cart != null && ActiveCart == null)
            {
                ActiveCart = cart;
            }
            // Delivery and failure exclude each other, so whichever is reported first decides the
            // outcome.
            if (_delivered || _failed)
            {
                return;
            }
            _delivered = true;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload] Payload delivered.");
        }
        internal static bool IsFailed => _failed;

        // Returns true only the first time the blacksite team leaves with the cart.
        internal static bool NoteBlacksiteDeparted()
        {
            if (_blacksiteDeparted)
            {
                return false;
            }
            _blacksiteDeparted = true;
            return true;
        }

        // Marks the contract failed once; a delivered contract stays delivered.
        internal static void NotifyFailed(PayloadCartController cart, string reason)
        {
            if (cart != null && ActiveCart == null)
            {
                ActiveCart = cart;
            }
            if (_failed || _delivered)
            {
                return;
            }
            _failed = true;
            // A blank reason is replaced with a default so the log always names a cause.
            _failureReason = string.IsNullOrWhiteSpace(reason) ? "payload lost" : reason;
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Payload] Payload failed ({_failureReason}).");
        }

        // Seeds the cart once per round on the server after the ship has landed.
        internal static void UpdateRuntime()
        {
            if (!IsRuntimeActive())
            {
                return;
            }
            // A failed contract is terminal until the next ResetRunState; never seed a cart late.
            if (_failed)
            {
                return;
            }
            // Spawn ONCE, late enough for the generated level to be live — NEVER on StartOfRound.Awake.
            if (_spawnAttempted || ActiveCart != null)
            {
                return;
            }
            var roundManager = RoundManager.Instance;
            var startOfRound = StartOfRound.Instance;
            // Seeding waits until the host has landed on the moon and the ship is neither in orbit
            // nor leaving.
            if (roundManager == null || startOfRound == null || !IsServerRuntime() ||
                !startOfRound.shipHasLanded || startOfRound.inShipPhase || startOfRound.shipIsLeaving)
            {
                return;
            }
            var prefab = _Shared.ContractAssetLoader.PayloadCartPrefab;
            if (prefab == null)
            {
                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.Payload] PayloadCart prefab unavailable on " +
                    $"{MoonContractState.GetLevelDebugName(startOfRound.currentLevel)}; " +
                    "the Payload contract stays assigned and cannot be completed this round; check that " +
                    "lgucontracts.bundle matches this Contracted version.");
                // A missing prefab counts as an attempt so the error is logged once per round, not
                // every frame.
                _spawnAttempted = true;
                return;
            }

            var started = Stopwatch.GetTimestamp();
            using var cartActivationHitch = BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.PayloadCartActivation);
            // A failed budgeted resolve leaves the attempt flag clear, so the scan continues on a
            // later frame.
            if (!PayloadCartPlacer.TryResolveBudgeted(out var placement))
            {
                return; // Thin pass left the scan paused; retry next frame (or timed out).
            }

            // The attempt is recorded before spawning so an exception during the spawn cannot
            // cause a second cart this round.
            _spawnAttempted = true;
            _placement = placement;

            var position = placement.Position + (Vector3.up * SpawnVerticalOffset);
            var rotation = placement.Rotation;
            var source = $"{placement.Source}:{placement.TileName}:{placement.TierName}";

            // Any failure to spawn returns the placement reservation; a spawned cart keeps it.
            var committed = false;
            try
            {
                committed = TrySpawnCart(placement, position, rotation, source);
            }
            finally
            {
                // This check reads CartSpawned rather than the return value, so an exception
                // thrown after the network spawn still keeps the reservation for the live cart.
                if (!CartSpawned)
                {
                    PayloadCartPlacer.ReleaseReservation(_placement);
                    _placement = null;
                }
            }
            if (!committed)
            {
                return;
            }

            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Timing] Payload cart activation frame took " +
                $"{(Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency:0.00}ms.");
        }

        internal static void ResetRunState()
        {
            // always clear the attempt flag, whether or not a cart was actually seeded
            // or the contract is currently active. Otherwise a moon that reaches the spawn gate but
            // fails its early-outs would poison the seed-once gate for every following run in the same session.
            _spawnAttempted = false;
            CartSpawned = false;
            _delivered = false;
            _failed = false;
            _failureReason = null;
            _located = false;
            _outside = false;
            _blacksiteDeparted = false;
            // The cart does not outlive its round. Clear ActiveCart, then despawn the previous cart.
            var cart = ActiveCart;
            // ActiveCart is cleared before despawning so callbacks during the despawn cannot see
            // the old cart as active.
            ActiveCart = null;
            DespawnCartServer(cart);
            // The reservation is released even when no cart was spawned; _placement may already be
            // null here.
            PayloadCartPlacer.ReleaseReservation(_placement);
            _placement = null;
            // The placement scan re-arms per round. A previous round's exhausted
            // (or capped) scan must not make the next round end without the contract's own cart.
            PayloadCartPlacer.ResetScanState();
            // The controls tip fires once per round.
            PayloadCartController.ResetControlsTipForNewRound();
            // Clear the ground sampler's session caches so a later round starts clean.
            PayloadCartGroundSampler.ResetSessionCaches();
        }

        // Despawn the round boundary's cart through the network path. Idempotent - a
        // second call finds IsSpawned=false and does nothing.
        private static void DespawnCartServer(PayloadCartController cart)
        {
            if (cart == null || !IsServerRuntime())
            {
                return;
            }
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return;
            }
            var network = cart.GetComponent<NetworkObject>();
            if (network == null || !network.IsSpawned)
            {
                return;
            }
            try
            {
                network.Despawn(true);
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Payload] Payload cart despawned at the round boundary; the cart does not outlive its moon.");
            }
            catch (System.Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Payload] Payload cart despawn failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal static bool IsActiveContractCart(PayloadCartController cart)
        {
            return cart != null &&
                   ActiveCart == cart &&
                   MoonContractState.GetCurrentContract() == MoonContractType.Payload;
        }

        internal static void RegisterCart(PayloadCartController cart)
        {
            if (cart != null)
            {
                ActiveCart = cart;
            }
        }

        internal static void UnregisterCart(PayloadCartController cart)
        {
            // Only the registered cart can clear itself, so a stale cart cannot unregister a newer
            // one.
            if (ActiveCart == cart)
            {
                ActiveCart = null;
            }
        }

        internal static List<MoonContractObjective> GetObjectives()
        {
            var cartSpawned = ActiveCart != null;
            // Progress is latched with |= so the objectives stay complete after the cart is
            // despawned or unregistered.
            _located |= cartSpawned && (ActiveCart.IsLocated || ActiveCart.IsOutside || ActiveCart.IsDelivered);
            _outside |= cartSpawned && (ActiveCart.IsOutside || ActiveCart.IsDelivered);
            var locationReported = _located;
            var outsideReported = _outside;
            var deliveryReported = _delivered || (cartSpawned && ActiveCart.IsDelivered);
            var departedCollection = _blacksiteDeparted;
            // Once the team has departed, possession is no longer read and the default reading
            // reports nothing held.
            var recoveryReading = !departedCollection
                ? BlacksitePossessionReader.Read(BlacksiteObjectiveKind.Payload)
                : default;
            var assignedFailure = _failed || departedCollection || (cartSpawned && ActiveCart.IsFailed);
            // The recover step appears only while the blacksite side holds an undelivered cart.
            var collectThenRecover = !departedCollection && !deliveryReported && recoveryReading.IsHeld;
            var objectives = new List<MoonContractObjective>();
            if (departedCollection)
            {
                objectives.Add(new MoonContractObjective("BLACKSITE TEAM LEFT WITH THE CART", 0, 1, true, MoonContractObjectiveKind.Status, "payload.blacksite", false, true));
            }
            else if (assignedFailure)
            {
                objectives.Add(new MoonContractObjective(
                    "PAYLOAD · WRITTEN OFF",
                    0,
                    1,
                    true,
                    MoonContractObjectiveKind.Status,
                    "payload.status"));
            }
            if (collectThenRecover)
            {
                objectives.Add(new MoonContractObjective(
                    "Recover the payload cart",
                    0,
                    1,
                    false,
                    MoonContractObjectiveKind.Action,
                    "payload.blacksite.recover",
                    recoveryReading.IsAboard));
            }
            // Each step counts as done when any later step is done, so a delivered cart shows all
            // three complete.
            objectives.Add(new MoonContractObjective(
                "Locate the payload cart",
                locationReported || outsideReported || deliveryReported ? 1 : 0,
                1,
                assignedFailure,
                MoonContractObjectiveKind.Action,
                LocateKey,
                false,
                false));
            objectives.Add(new MoonContractObjective(
                "Return the cart to the Company Ship",
                outsideReported || deliveryReported ? 1 : 0,
                1,
                assignedFailure,
                MoonContractObjectiveKind.Action,
                "payload.move"));
            objectives.Add(new MoonContractObjective(
                "Magnetize the payload cart",
                deliveryReported ? 1 : 0,
                1,
                assignedFailure,
                MoonContractObjectiveKind.Action,
                "payload.secure"));
            return objectives;
        }

        private static bool TrySpawnCart(
            PayloadCartPlacement placement,
            Vector3 position,
            Quaternion rotation,
            string source)
        {
            var instance = Object.Instantiate(_Shared.ContractAssetLoader.PayloadCartPrefab, position, rotation);
            if (instance == null)
            {
                ContractsBootstrap.Log?.LogError("[MoonContracts.Payload] PayloadCart failed to instantiate. Aborting spawn.");
                return false;
            }

            instance.name = "PayloadCart";
            // A prefab saved inactive would spawn an inert cart; force it active.
            if (!instance.activeSelf)
            {
                instance.SetActive(true);
            }

            var network = instance.GetComponent<NetworkObject>();
            if (network == null)
            {
                ContractsBootstrap.Log?.LogError("[MoonContracts.Payload] PayloadCart prefab has no NetworkObject; the cart would exist on the host only. Aborting spawn.");
                Object.Destroy(instance);
                return false;
            }

            if (!network.IsSpawned)
            {
                try
                {
                    // Generated dungeons spawn late in the round lifecycle. Let Netcode's active authority
                    // perform this final live spawn; never spawn under StartOfRound.Awake.
                    network.Spawn();
                }
                catch (System.Exception exception)
                {
                    // the exact failing pose makes a live-host abort diagnosable.
                    ContractsBootstrap.Log?.LogError(
                        $"[MoonContracts.Payload] PAYLOAD_SPAWN failed: network spawn threw source={source} " +
                        $"pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) yaw={rotation.eulerAngles.y:0.0} {exception}");
                    // If the spawn threw but the object still ended up spawned, it is kept and
                    // treated as a success.
                    if (!network.IsSpawned)
                    {
                        Object.Destroy(instance);
                        return false;
                    }
                }
            }

            // Parent only after Spawn; TrySetParent on an unspawned object throws.
            CartSpawned = true;
            var shipProps = StartOfRound.Instance?.propsContainer;
            if (shipProps != null)
            {
                // worldPositionStays keeps the placed pose when the cart is reparented under the
                // ship's props container.
                network.TrySetParent(shipProps, worldPositionStays: true);
            }

            var cart = instance.GetComponent<PayloadCartController>();
            ActiveCart = cart;
            if (cart != null)
            {
                cart.ConfigureServer(ContractsBootstrap.PayloadBalance.ForRisk(MoonContractState.GetCurrentRiskTier()).CargoValue.Value);
            }
            var pusherClear = PayloadCartController.IsPusherStandClear(instance.transform.position, instance.transform.rotation, out var pusherBlocker, instance.transform);
            var spawnInfo =
                $"[MoonContracts.Payload] PAYLOAD_SPAWN source={source} pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) " +
                $"yaw={rotation.eulerAngles.y:0.0} pusherClear={pusherClear}" +
                $"{(pusherClear ? string.Empty : $" pusherBlocker='{pusherBlocker}'")} " +
                $"score={placement.Score:0.0} runway={placement.RunwayCells} " +
                $"entrancePath={placement.EntrancePathDistance:0.0}m band={PayloadCartPlacer.SpawnBandName(placement.EntrancePathDistance)} " +
                $"proved={(placement.RouteProved ? 1 : 0)}/{placement.RouteProofs} " +
                $"route={(placement.RouteProved ? "proved" : "unproved:lastResort refusal=" + placement.RouteRefusal)} " +
                $"mode={placement.Mode} entrances={placement.EntrancesConsidered} tiles={placement.TilesConsidered}/{placement.TilesScanned} " +
                $"refused[pusher={placement.RefusedPusher} route={placement.RefusedRoute} claim={placement.RefusedClaim} chassis={placement.RefusedChassis}] " +
                $"nearestClaim={FormatNearestClaim(placement.NearestClaimMeters)}";
            if (placement.RouteProved)
            {
                ContractsBootstrap.Log?.LogInfo(spawnInfo);
            }
            else
            {
                ContractsBootstrap.Log?.LogWarning(spawnInfo);
            }
            if (!pusherClear)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Payload] Payload cart spawned with no standing room behind the handle ('{pusherBlocker}').");
            }
            // The check uses a fresh sample state so it does not disturb any cached state of a
            // per-cart sampler.
            if (!PayloadCartGroundSampler.TrySampleCartGround(instance.transform, new PayloadCartGroundSampler.SampleState(), out var spawnGround) ||
                !spawnGround.HasStableSupport)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Payload] PAYLOAD_SPAWN unsupported: no stable wheel support under the spawn pose (freshMask={spawnGround.FreshMask}).");
            }
            return true;
        }

        private static string FormatNearestClaim(float meters)
        {
            // NaN, infinite or negative distances all mean that no claim was measured.
            return float.IsNaN(meters) || float.IsInfinity(meters) || meters < 0f
                ? "none"
                : $"{meters:0.0}m";
        }
    }
}
