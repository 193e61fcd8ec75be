using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.Contracts._Shared;

internal static class ContractProgressionNetwork
{
    /// <summary>
    /// Versioned message names: a peer whose name differs never reaches these handlers.
    /// </summary>
    private const string ProgressionMessage = "TelviVia.ContractProgression.v1";
    private const string ReplayRequestMessage = "TelviVia.ContractProgression.Replay.v1";
    // The cap keeps a malformed packet from forcing a giant allocation.
    private const int MaxTextLength = 96;
    /// <summary>
    /// Fits one event at the text cap: eleven fixed bytes plus five strings of 4 + 96*2 bytes,
    /// about 1000 bytes.
    /// </summary>
    private const int WriterCapacity = 1024;
    // Late joiners are replayed at most this many of the round's events.
    private const int MaxReplayEvents = 256;
    // Once the cap is hit, newly-arriving events are only mirrored live
    // instead of recorded.
    private static readonly List<ContractProgressionEvent> ReplayLedger = new(MaxReplayEvents);
    // Round the ledger was recorded under, so a new round (or a ledger that
    // outlived a host restart) is never replayed to late joiners as if it
    // were the current round's history.
    private static string _ledgerRoundId = string.Empty;
    /// <summary>
    /// Set once the cap is reached this round, so the overflow is logged only once and reported
    /// with each replay.
    /// </summary>
    private static bool _replayLedgerOverflowed;
    // Client side retry cap for the replay request after (re)registration.
    private const int MaxReplayRequests = 4;
    /// <summary>
    /// With four requests four seconds apart, a silent host is given up on after about sixteen
    /// seconds.
    /// </summary>
    private const float ReplayRequestRetrySeconds = 4f;
    // Event ids already applied on this client, so a replayed event that
    // races the live one (or is replayed twice) is applied exactly once.
    private static readonly HashSet<string> ReceivedEventIds = new HashSet<string>(StringComparer.Ordinal);
    private static string _clientRoundId = string.Empty;
    private static int _replayRequests;
    private static float _nextReplayRequestAt;
    // The host answers every replay request, including empty ones, with a
    // tiny acknowledgement: once a client has heard it, it stops retrying.
    private static bool _replaySatisfied;
    private static bool _replayGaveUpLogged;

    // Handlers for both named messages; every registration starts the replay
    // state over.
    private static NamedMessageRegistration BuildMessages()
    {
        // The replay request and its acknowledgement share one message name; OnReplayMessage tells
        // them apart by whether this peer is the server.
        var registration = new NamedMessageRegistration(
            "contract progression",
            new NamedMessageHandler(ProgressionMessage, OnProgressionMessage),
            new NamedMessageHandler(ReplayRequestMessage, OnReplayMessage));

        registration.Registered += _ =>
        {
            // A registration is a fresh client-side session, and the host's
            // ledger/round identity is volatile for other reasons too (host
            // restart), so both replay capabilities start over for the round
            // this client is now in.
            ResetLedger();
            ResetClientReplayState(ContractProgressionEvents.CurrentRoundId());
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Progression] Progression message handlers registered.");
        };

        return registration;
    }

    private static readonly NamedMessageRegistration Messages = BuildMessages();

    // Registers the message handlers and, on a connected client, asks the
    // host to replay the round's progression so far.
    internal static void EnsureNetworkHandlers()
    {
        // Registration raises Registered, which resets replay state, so the request below always
        // starts from a clean retry budget.
        Messages.EnsureRegistered();
        var network = Messages.RegisteredNetworkManager;
        // Only a registered manager can send; before registration there is no session to request a
        // replay from.
        if (network != null) RequestReplay(network, network.CustomMessagingManager);
    }

    // Host-side ledger bookkeeping: a new round, or a ledger that outlived a
    // host restart (nothing else clears it), must not replay last round's
    // events as if they were this round's history.
    private static void ResetLedger()
    {
        ReplayLedger.Clear();
        _replayLedgerOverflowed = false;
        _ledgerRoundId = string.Empty;
    }

    // Client-side replay capability: dedup set + capped retry state, both
    // keyed to the round the client is currently in so an old round's ids are
    // never compared against (or retried for) the new one.
    private static void ResetClientReplayState(string roundId)
    {
        _clientRoundId = roundId ?? string.Empty;
        ReceivedEventIds.Clear();
        _replayRequests = 0;
        _nextReplayRequestAt = 0f;
        _replaySatisfied = false;
        _replayGaveUpLogged = false;
    }

    // Client side: once per round this client's id is established, ask the
    // host to replay the round's progression so far. Capped and retry-limited
    // so a host that never answers costs a handful of tiny packets, not an
    // indefinite send loop.
    private static void RequestReplay(NetworkManager network, CustomMessagingManager messaging)
    {
        // The host already holds the ledger, and a client that is not yet connected cannot reach
        // it; both return without using up an attempt.
        if (network.IsServer || messaging is null || !network.IsConnectedClient) return;

        var roundId = ContractProgressionEvents.CurrentRoundId();
        // A round change drops the previous round's dedup ids and retry count before anything is
        // counted against the new round.
        if (!string.Equals(roundId, _clientRoundId, StringComparison.Ordinal)) ResetClientReplayState(roundId);

        // A one-time log so stalled contract progress after a join leaves a
        // trace: a host that never answers is otherwise indistinguishable
        // from an empty replay.
        if (!_replayGaveUpLogged && !_replaySatisfied && _replayRequests >= MaxReplayRequests && Time.realtimeSinceStartup >= _nextReplayRequestAt)
        {
            _replayGaveUpLogged = true;
            ContractMessageDrops.ReplayGaveUp(
                ContractsBootstrap.Log,
                "Progression",
                "this round's progression events",
                _replayRequests,
                roundId);
        }

        // Any acknowledgement stops the loop, and so does the attempt cap; sends are also spaced
        // at least ReplayRequestRetrySeconds apart.
        if (_replaySatisfied || _replayRequests >= MaxReplayRequests || Time.realtimeSinceStartup < _nextReplayRequestAt) return;

        _replayRequests++;
        // The next attempt is scheduled before the send, so a throwing send still waits out the
        // full delay.
        _nextReplayRequestAt = Time.realtimeSinceStartup + ReplayRequestRetrySeconds;

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            const int replayRequestSchemaVersion = 1;
            // The schema int comes first so the host can reject a layout it does not know before
            // it reads the round id.
            writer.WriteValueSafe(replayRequestSchemaVersion);
            WriteText(ref writer, roundId);
            messaging.SendNamedMessage(ReplayRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Progression] Requested round '{roundId}' progression replay from the host (attempt {_replayRequests}/{MaxReplayRequests}).");
        }
        catch (Exception exception)
        {
            // Transport best-effort: a failed send is retried on the bounded
            // schedule.
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Progression] Replay request deferred: {exception.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    // Host side: replay the ledger to the requester. An empty ledger (or one
    // holding a different round) is still answered with an acknowledgement
    // so the client's request loop terminates instead of retrying.
    private static void OnReplayMessage(ulong senderClientId, FastBufferReader reader)
    {
        var network = NetworkManager.Singleton;
        if (network == null) return;

        string roundId;
        CustomMessagingManager messaging;
        bool roundMatches;
        int sent;

        try
        {
            const int expectedSchemaVersion = 1;
            reader.ReadValueSafe(out int replaySchemaVersion);
            // A schema mismatch is dropped without an acknowledgement, so that client keeps
            // retrying until its attempt cap runs out.
            if (!ContractMessageDrops.SchemaMatches(ContractsBootstrap.Log, "Progression", replaySchemaVersion, expectedSchemaVersion, senderClientId)) return;

            ReadText(ref reader, out roundId);
        }
        catch (Exception exception)
        {
            ContractMessageDrops.ReadFailed(ContractsBootstrap.Log, "Progression", "Replay message unreadable", senderClientId, exception);
            return;
        }

        if (!network.IsServer)
        {
            // On a client this is the host's acknowledgement of a replay
            // request. Only a frame from the server's client id counts, so a
            // peer cannot claim "the host acknowledged".
            if (senderClientId != NetworkManager.ServerClientId) return;
            // Any acknowledgement counts, even one naming another round, so an empty or mismatched
            // ledger still ends the client's retries.
            _replaySatisfied = true;
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Progression] Host acknowledged the replay for round '{roundId}'; no further requests.");
            return;
        }

        // The host does not answer its own id.
        if (senderClientId == NetworkManager.ServerClientId) return;

        messaging = network.CustomMessagingManager;
        if (messaging is null) return;

        // The ledger is replayed only when the client's round id matches exactly; otherwise only
        // the acknowledgement is sent.
        roundMatches = string.Equals(roundId, _ledgerRoundId, StringComparison.Ordinal);
        sent = 0;
        if (roundMatches)
        {
            for (var i = 0; i < ReplayLedger.Count; i++)
            {
                if (SendToClient(messaging, senderClientId, ReplayLedger[i])) sent++;
            }
        }

        // The acknowledgement goes out after the replayed events on the same ReliableSequenced
        // channel, so the client receives the events before it stops asking.
        SendReplayAcknowledgement(messaging, senderClientId, _ledgerRoundId);

        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.Progression] Replayed {sent}/{ReplayLedger.Count} progression event(s) to client {senderClientId} " +
            (roundMatches ? "for the current round" : $"(client asked for round '{roundId}', ledger holds '{_ledgerRoundId}')") +
            (_replayLedgerOverflowed ? "; ledger overflowed this round, the newest events were not retained." : "."));
    }

    private static void SendReplayAcknowledgement(CustomMessagingManager manager, ulong clientId, string roundId)
    {
        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            const int replayRequestSchemaVersion = 1;
            writer.WriteValueSafe(replayRequestSchemaVersion);
            WriteText(ref writer, roundId);
            manager.SendNamedMessage(ReplayRequestMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception exception)
        {
            // Transport best-effort.
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Progression] Replay acknowledgement failed: {exception.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    // Server side: called by contract-type bridges when an event happens on
    // the server. The server publishes the event directly (it does not
    // receive its own named messages). Offline/solo there is nothing to
    // mirror: the event is only published.
    internal static void BroadcastServer(ContractProgressionEvent progressionEvent)
    {
        if (progressionEvent is null) return;

        var network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            // No network session built: nothing can be replayed to late
            // joiners, so offline events match every other publish path.
            ContractProgressionEvents.Publish(progressionEvent);
            return;
        }

        // Connected clients never broadcast: only the server publishes and mirrors, so each event
        // enters the ledger once.
        if (!network.IsServer) return;

        ContractProgressionEvents.Publish(progressionEvent);
        // The event is recorded before the live mirror, so a client that joins in between still
        // gets it through a replay.
        RecordForReplay(progressionEvent);
        SendToClients(network, progressionEvent);
    }

    // Server-only: remember this round's events so a client joining (or
    // reconnecting) after a progression event was published can have them
    // replayed. The bounded list guards against a pathological round.
    private static void RecordForReplay(ContractProgressionEvent progressionEvent)
    {
        var roundId = ContractProgressionEvents.CurrentRoundId();
        // The first event of a new round replaces the old round's ledger.
        if (!string.Equals(roundId, _ledgerRoundId, StringComparison.Ordinal))
        {
            ReplayLedger.Clear();
            _replayLedgerOverflowed = false;
            _ledgerRoundId = roundId;
        }

        if (ReplayLedger.Count >= MaxReplayEvents)
        {
            // Logged once per round, not per event, so a busy round cannot
            // spam the host log.
            if (!_replayLedgerOverflowed)
            {
                _replayLedgerOverflowed = true;
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Progression] Replay ledger hit its {MaxReplayEvents}-event cap; later events are mirrored live but not replayed.");
            }

            // Once full, newly-arriving events are only mirrored live.
            return;
        }

        ReplayLedger.Add(progressionEvent);
    }

    private static void SendToClients(NetworkManager network, ContractProgressionEvent progressionEvent)
    {
        var messaging = network.CustomMessagingManager;
        // Two or fewer entries here means only the host is connected, so there is no one to mirror
        // to.
        if (messaging is null || network.ConnectedClientsIds is null || network.ConnectedClientsIds.Count <= 1) return;

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);

        try
        {
            Write(ref writer, progressionEvent);
            messaging.SendNamedMessageToAll(ProgressionMessage, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Progression] Failed to mirror event '{progressionEvent.EventId}': {exception.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static bool SendToClient(CustomMessagingManager manager, ulong clientId, ContractProgressionEvent progressionEvent)
    {
        if (manager is null || progressionEvent is null) return false;

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);

        try
        {
            Write(ref writer, progressionEvent);
            manager.SendNamedMessage(ProgressionMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
            return true;
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Progression] Failed to replay event '{progressionEvent.EventId}': {exception.Message}");
            return false;
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// The field order must match OnProgressionMessage exactly; CrewWide stays last because readers
    /// treat it as optional.
    /// </summary>
    private static void Write(ref FastBufferWriter writer, ContractProgressionEvent progressionEvent)
    {
        writer.WriteValueSafe((int)progressionEvent.Kind);
        writer.WriteValueSafe(progressionEvent.PlayerClientId);
        writer.WriteValueSafe(progressionEvent.Count);
        writer.WriteValueSafe(progressionEvent.Seconds);
        writer.WriteValueSafe((byte)(progressionEvent.ContractSucceeded ? 1 : 0));
        WriteText(ref writer, progressionEvent.EventId);
        WriteText(ref writer, progressionEvent.ContractId);
        WriteText(ref writer, progressionEvent.ContractType);
        WriteText(ref writer, progressionEvent.SourceLabel);
        WriteText(ref writer, progressionEvent.RiskLevel);
        writer.WriteValueSafe((byte)(progressionEvent.CrewWide ? 1 : 0));
    }

    private static void OnProgressionMessage(ulong senderClientId, FastBufferReader reader)
    {
        // Server-authoritative event: only frames sent by the host are
        // applied, so a client cannot forge progress for another player. The
        // host itself already published the event when it broadcast it.
        if (senderClientId != NetworkManager.ServerClientId) return;
        // On the host this returns, so the host never publishes the same event a second time.
        if (NetworkManager.Singleton?.IsServer ?? false) return;

        try
        {
            reader.ReadValueSafe(out int kind);
            reader.ReadValueSafe(out ulong playerClientId);
            reader.ReadValueSafe(out int count);
            reader.ReadValueSafe(out float seconds);
            reader.ReadValueSafe(out byte succeeded);
            ReadText(ref reader, out var eventId);
            ReadText(ref reader, out var contractId);
            ReadText(ref reader, out var contractType);
            ReadText(ref reader, out var sourceLabel);
            ReadText(ref reader, out var riskLevel);

            // CrewWide rides at the end of the original layout so a peer that
            // predates it still yields a fully valid event rather than losing
            // everything after the risk label.
            var crewWide = false;
            // A frame without the trailing byte leaves crewWide at false.
            if (reader.TryBeginRead(sizeof(byte)))
            {
                reader.ReadByte(out var crewWideByte);
                crewWide = crewWideByte != 0;
            }

            // A kind outside the enum (an unknown / newer producer) is an
            // event this build cannot interpret: it is dropped and reported
            // once per drop, without the payload.
            if (!Enum.IsDefined(typeof(ContractProgressionEventKind), kind))
            {
                ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Progression", "undefined event kind", $"kind={kind} from client {senderClientId} (event '{eventId}'); this build does not define that kind, so the event is not applied");
                return;
            }

            // The host replays its per-round ledger to late joiners, and the
            // live mirror can race such a replay: an event id seen here
            // before is the same event, already applied, so applying it again
            // would double progress the late joiner just caught up on.
            if (!string.IsNullOrEmpty(eventId) && !ReceivedEventIds.Add(eventId)) return;

            ContractProgressionEvents.Publish(new ContractProgressionEvent
            {
                SchemaVersion = 1,
                EventId = eventId,
                Kind = (ContractProgressionEventKind)kind,
                PlayerClientId = playerClientId,
                ContractId = contractId,
                ContractType = contractType,
                SourceLabel = sourceLabel,
                RiskLevel = riskLevel,
                Count = count,
                Seconds = seconds,
                ContractSucceeded = succeeded != 0,
                CrewWide = crewWide,
            });
        }
        catch (Exception exception)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Progression] Malformed progression message: {exception.Message}");
        }
    }

    private static void WriteText(ref FastBufferWriter writer, string value)
    {
        var text = value ?? string.Empty;
        // Longer text is cut to MaxTextLength characters, so ids above 96 characters arrive
        // shortened and can collide.
        if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength);

        writer.WriteValueSafe(text.Length);
        // Each UTF-16 code unit is sent raw as a ushort, two bytes per character, with no encoding
        // step.
        for (var i = 0; i < text.Length; i++) writer.WriteValueSafe((ushort)text[i]);
    }

    private static void ReadText(ref FastBufferReader reader, out string value)
    {
        reader.ReadValueSafe(out int length);
        // A length outside the cap marks a malformed frame.
        if (length < 0 || length > MaxTextLength)
        {
            value = string.Empty;
            return;
        }

        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            reader.ReadValueSafe(out ushort code);
            chars[i] = (char)code;
        }

        value = new string(chars);
    }
}
