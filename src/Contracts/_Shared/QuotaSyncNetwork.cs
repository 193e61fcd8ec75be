/*
 * Mirrors host quota state to clients over two Netcode named messages: one carries a full
 * round-end report encoded by QuotaRoundEndReportCodec, the other a bare quota value with a reason
 * string. Both handlers belong to one static registration built when the class is first used, and
 * EnsureNetworkHandlers asks that registration to register them. Sending happens only on a
 * listening server with at least one other connected client. Receivers ignore anything not sent by
 * the server and do nothing when they are the server themselves.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Host-authoritative mirroring of round-end quota reports and quota
    /// values to connected clients.
    /// </summary>
    internal static class QuotaSyncNetwork
    {
        /// <summary>
        /// Message names must match exactly on sender and receivers.
        /// </summary>
        private const string RoundEndMessage = "TelviVia.QuotaRoundEnd.v1";
        private const string QuotaValueMessage = "TelviVia.QuotaValue.v1";
        /// <summary>
        /// Fixed writer size for both messages; a write past it throws and lands in the catch of
        /// the sending method.
        /// </summary>
        private const int WriterCapacity = 512;

        /// <summary>
        /// Built once when the class initializes, so both handlers share one registration.
        /// </summary>
        private static readonly global::ZENRIRIXCore.Modules.Net.NamedMessageRegistration Messages =
            BuildMessages();

        private static global::ZENRIRIXCore.Modules.Net.NamedMessageRegistration BuildMessages()
        {
            var registration = new global::ZENRIRIXCore.Modules.Net.NamedMessageRegistration(
                "quota sync",
                new global::ZENRIRIXCore.Modules.Net.NamedMessageHandler(
                    RoundEndMessage,
                    OnRoundEndMessage),
                new global::ZENRIRIXCore.Modules.Net.NamedMessageHandler(
                    QuotaValueMessage,
                    OnQuotaValueMessage));
            registration.Registered += _ => ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.Quota] Quota sync message handlers registered.");
            return registration;
        }

        internal static void EnsureNetworkHandlers()
        {
            Messages.EnsureRegistered();
        }

        /// <summary>
        /// Returns true when the report was sent and also when there is nobody to send to (not a
        /// listening server, or no client besides the host). Returns false when clients are
        /// connected but no messaging manager is available, or when writing or sending throws.
        /// </summary>
        internal static bool BroadcastRoundEndReport(QuotaRoundEndReport report)
        {
            CustomMessagingManager manager;
            if (!TryGetSendManager(out manager, out bool noAudience))
                return noAudience;

            // Temp-allocated native buffer, disposed in finally on both the success and the
            // exception path.
            var writer = new global::Unity.Netcode.FastBufferWriter(
                WriterCapacity,
                Unity.Collections.Allocator.Temp);
            try
            {
                QuotaRoundEndReportCodec.Write(ref writer, in report);
                // Reliable sequenced delivery keeps these messages in send order on each client.
                manager.SendNamedMessageToAll(
                    RoundEndMessage,
                    writer,
                    global::Unity.Netcode.NetworkDelivery.ReliableSequenced);

                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Quota] Broadcast host round-end quota report: " +
                    $"revisedQuota={report.RevisedQuota}, before={report.QuotaBeforeModifiers}, " +
                    $"completed={report.Completed}, reward={report.RewardAmount}, penalty={report.PenaltyAmount}, " +
                    $"hazard={report.HazardPayAmount}, crew={report.CrewLossPenaltyAmount}, " +
                    $"grade={report.Grade ?? "<none>"}, sideObjectives={report.SideObjectivesCompleted}/" +
                    $"{report.SideObjectivesAvailable}, receipts=" +
                    $"{ContractEffectDisplay.Describe(report.Receipts)}.");
                return true;
            }
            catch (Exception ex)
            {
                // The warning goes through LogGate.Once with a fixed key instead of being logged
                // on every failure.
                if (LogGate.Once("Contracted.Quota.roundEndMirrorFailed"))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.Quota] Failed to mirror round-end quota report: " +
                        ex.GetType().Name + ": " + ex.Message +
                        "; the host retries; if no retry lands, clients keep their last synced quota.");
                }
                return false;
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Nothing is returned and each failure is only logged. The payload is an Int32 quota
        /// followed by the reason in WriteText format.
        /// </summary>
        internal static void BroadcastQuotaValue(int quota, string reason)
        {
            CustomMessagingManager manager;
            if (!TryGetSendManager(out manager)) return;

            var writer = new global::Unity.Netcode.FastBufferWriter(
                WriterCapacity,
                Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteValueSafe(quota);
                QuotaRoundEndReportCodec.WriteText(ref writer, reason);
                manager.SendNamedMessageToAll(
                    QuotaValueMessage,
                    writer,
                    global::Unity.Netcode.NetworkDelivery.ReliableSequenced);
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Quota] Broadcast host quota ${quota} ({reason}).");
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Quota] Failed to mirror quota value: " + ex.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static bool TryGetSendManager(out CustomMessagingManager manager)
        {
            return TryGetSendManager(out manager, out bool _);
        }

        /// <summary>
        /// noAudience starts true, so every exit before the client check reports nothing to send;
        /// it turns false only once other clients exist, so a missing messaging manager then counts
        /// as a real failure.
        /// </summary>
        private static bool TryGetSendManager(
            out CustomMessagingManager manager,
            out bool noAudience)
        {
            manager = null;
            noAudience = true;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || !net.IsServer) return false;
            // With no client besides the host there is no audience; solo
            // frame-ticks stay quiet without logging or retrying.
            if (net.ConnectedClientsIds == null || net.ConnectedClientsIds.Count <= 1) return false;
            noAudience = false;
            manager = net.CustomMessagingManager;
            return manager != null;
        }

        /// <summary>
        /// Only packets from the server id are decoded, and the host skips its own broadcast.
        /// </summary>
        private static void OnRoundEndMessage(
            ulong senderClientId,
            global::Unity.Netcode.FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            if (NetworkManager.Singleton?.IsServer == true) return;
            try
            {
                // Read throws if the packet is shorter than the fixed fields; the catch turns that
                // into a warning, and no report is applied.
                MoonContractRoundEndState.ApplyServerRoundEndReport(
                    QuotaRoundEndReportCodec.Read(ref reader));
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Quota] Malformed round-end quota report: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Int32 and reason text in the order BroadcastQuotaValue wrote them.
        /// </summary>
        private static void OnQuotaValueMessage(
            ulong senderClientId,
            global::Unity.Netcode.FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            if (NetworkManager.Singleton?.IsServer == true) return;
            try
            {
                reader.ReadValueSafe(out int quota);
                QuotaRoundEndReportCodec.ReadText(ref reader, out string reason);
                QuotaOverhaulRules.ApplyReplicatedQuota(quota, reason);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Quota] Malformed quota value message: " + ex.Message);
            }
        }
    }
}
