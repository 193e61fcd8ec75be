using System;
using System.Collections.Generic;
using ContractsBootstrap = TelviVia.Bootstrap.ContractsBootstrap;

namespace TelviVia.Escalations._Shared;

/// <summary>
/// Re-sends one partition's connected-client state for a few seconds after a remote client first
/// joins the host's round, because the state rides a one-shot client RPC whose target listener
/// may not exist yet when the client connects. Shared by directive-conductor and hostile-crew.
/// The host owns the send; this class owns when and for whom.
/// </summary>
internal sealed class EscalationLateJoinResync(string logTag, Action<ulong> sendStateToClient)
{
    /// <summary>
    /// With these values a client gets sends at about 0.75, 2.25 and 3.75 seconds after connecting.
    /// </summary>
    private const int ResendAttempts = 3;
    private const float FirstResendDelaySeconds = 0.75f;
    private const float ResendIntervalSeconds = 1.5f;

    private Unity.Netcode.NetworkManager? _subscribed;
    private readonly List<PendingResend> _pending = new();

    /// <summary>
    /// Attaches while the hosting session is live — subscribes once — and flushes due resends.
    /// Any other state (idle, client, disposed) detaches.
    /// </summary>
    internal void Sync(Unity.Netcode.NetworkManager? manager)
    {
        // Leaving the host role or stopping the session drops subscriptions and all pending
        // resends.
        if (manager == null || !manager.IsListening || !manager.IsServer)
        {
            Detach();
            return;
        }

        // Subscribes only when the manager instance changes, so repeated Sync calls never add
        // duplicate handlers.
        if (!ReferenceEquals(_subscribed, manager))
        {
            Detach();
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
            _subscribed = manager;
        }

        Flush(manager);
    }

    internal void Detach()
    {
        // Cleared before unsubscribing so a throwing unsubscribe still leaves this object
        // detached.
        Unity.Netcode.NetworkManager? manager = _subscribed;
        _subscribed = null;
        _pending.Clear();
        // The second test catches a destroyed Unity object whose managed reference is still
        // non-null.
        if (manager is null || manager == null)
        {
            return;
        }

        try
        {
            manager.OnClientConnectedCallback -= OnClientConnected;
            manager.OnClientDisconnectCallback -= OnClientDisconnected;
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogDebug($"{logTag} Late-join resync detach skipped: {exception.Message}");
        }
    }

    private void OnClientConnected(ulong clientId)
    {
        // Client id 0 is the host; there is no remote client to race a listener registration.
        if (clientId == Unity.Netcode.NetworkManager.ServerClientId)
        {
            return;
        }

        // At most one pending entry exists per client id.
        for (int index = 0; index < _pending.Count; index++)
        {
            if (_pending[index].ClientId == clientId)
            {
                // A reconnect under the same id restarts the burst.
                _pending[index] = new PendingResend(clientId);
                return;
            }
        }

        _pending.Add(new PendingResend(clientId));
    }

    private void OnClientDisconnected(ulong clientId)
    {
        // Walks backwards so removals do not skip the following entry.
        for (int index = _pending.Count - 1; index >= 0; index--)
        {
            if (_pending[index].ClientId == clientId)
            {
                _pending.RemoveAt(index);
            }
        }

        Unity.Netcode.NetworkManager? manager = _subscribed;
        if (manager is not null && manager != null && clientId == manager.LocalClientId)
        {
            // The host's own client dropping ends the session context; release the lifetime.
            Detach();
        }
    }

    /// <summary>
    /// Called from Sync, so resends only go out at the pace Sync is invoked.
    /// </summary>
    private void Flush(Unity.Netcode.NetworkManager manager)
    {
        if (_pending.Count == 0)
        {
            return;
        }

        float now = UnityEngine.Time.realtimeSinceStartup;
        for (int index = _pending.Count - 1; index >= 0; index--)
        {
            PendingResend resend = _pending[index];
            // Clients that left without a disconnect callback reaching here are pruned on the next
            // flush.
            if (!manager.ConnectedClients.ContainsKey(resend.ClientId))
            {
                _pending.RemoveAt(index);
                continue;
            }

            if (now < resend.NextAttemptAt)
            {
                continue;
            }

            // A failing send still consumes an attempt, so a persistently failing client stops
            // after three tries.
            try
            {
                sendStateToClient(resend.ClientId);
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"{logTag} Late-join state resend to client {resend.ClientId} failed: {exception.Message}");
            }

            resend.AttemptsRemaining--;
            if (resend.AttemptsRemaining <= 0)
            {
                _pending.RemoveAt(index);
                continue;
            }

            // Spacing is measured from this flush, not the scheduled time, so late flushes push
            // later attempts back.
            resend.NextAttemptAt = now + ResendIntervalSeconds;
            // PendingResend is a struct; the modified copy must be written back into the list.
            _pending[index] = resend;
        }
    }

    private struct PendingResend
    {
        internal readonly ulong ClientId;
        internal float NextAttemptAt;
        internal int AttemptsRemaining;

        internal PendingResend(ulong clientId)
        {
            ClientId = clientId;
            NextAttemptAt = UnityEngine.Time.realtimeSinceStartup + FirstResendDelaySeconds;
            AttemptsRemaining = ResendAttempts;
        }
    }
}
