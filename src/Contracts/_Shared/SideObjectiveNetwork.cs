/*
 * Keeps one side objective snapshot per peer in static fields and moves it between host and
 * clients as three named messages. Only the host changes the snapshot, through PublishHost or an
 * accepted sighting; Commit applies it locally and then broadcasts it, while clients only Apply
 * what the host sends. A client with no state for the current round polls the host with replay
 * requests until a state lands or its attempts run out. EnsureNetworkHandlers must run before
 * messages can be received, and ResetRunState clears all of it between runs.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.Contracts._Shared;

// One side objective's visible truth per run. The host merges its own sensor readings and
// client sightings into a snapshot and mirrors it to the clients; a client asks the host
// to replay the snapshot when it has none for the current round.
internal static class SideObjectiveNetwork
{
    internal const string StateMessage = "TelviVia.SideObjective.State.v1";
    internal const string ReplayMessage = "TelviVia.SideObjective.Replay.v1";
    internal const string SightingMessage = "TelviVia.SideObjective.Sighting.v1";

    /// <summary>
    /// Sent first in every message; a receiver whose value differs drops the message through
    /// ContractMessageDrops.SchemaMatches.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Texts are capped at 64 chars and each is sent as an int length plus one ushort per char, so
    /// one text takes at most 4 + 128 = 132 bytes.
    /// </summary>
    private const int MaxTextLength = 64;
    /// <summary>
    /// A state message is at most 4 + 132 + 1 + 132 + 132 + 4 + 4 + 1 = 410 bytes and a sighting
    /// 401, both under this capacity.
    /// </summary>
    private const int WriterCapacity = 512;
    /// <summary>
    /// Bit flags packed into one byte by WriteState and unpacked in OnStateMessage; both sides must
    /// use the same bits.
    /// </summary>
    private const byte FlagCompleted = 1 << 0;
    private const byte FlagRewardClaimed = 1 << 1;
    private const byte FlagRevealed = 1 << 2;
    private const int MaxReplayRequests = 6;
    private const float ReplayRequestRetrySeconds = 3f;

    /// <summary>
    /// Created at type load so the handler table exists before EnsureNetworkHandlers asks it to
    /// register.
    /// </summary>
    private static readonly NamedMessageRegistration Messages = BuildMessages();
    private static readonly SideObjectivePublication Published = new();

    private static SideObjectiveSnapshot _current;
    /// <summary>
    /// Client-side replay bookkeeping, tracked per round id in _clientRoundId and reset when that
    /// id changes.
    /// </summary>
    private static bool _stateAppliedThisRound;
    private static int _replayRequests;
    private static float _nextReplayRequestAt;
    private static bool _replayGaveUpLogged;
    private static string _clientRoundId = string.Empty;
    private static float _nextSightingSendAt;

    internal static SideObjectiveSnapshot Current => _current;
    internal static SideObjectivePublication Publication => Published;
    /// <summary>
    /// True only for a listening host or server, so every host-only path stays off before
    /// networking starts.
    /// </summary>
    internal static bool IsServer
    {
        get
        {
            var manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }
    }

    internal static void ResetRunState()
    {
        // _clientRoundId goes back to empty, so the next TickClientReplay sees a new round and
        // restarts its replay schedule.
        _current = SideObjectiveSnapshot.None;
        Published.Reset();
        _clientRoundId = string.Empty;
        _stateAppliedThisRound = false;
        _replayRequests = 0;
        _replayGaveUpLogged = false;
        _nextReplayRequestAt = 0f;
        _nextSightingSendAt = 0f;
    }

    private static NamedMessageRegistration BuildMessages()
    {
        var messages = new NamedMessageRegistration("side objectives",
            new NamedMessageHandler(StateMessage, OnStateMessage),
            new NamedMessageHandler(ReplayMessage, OnReplayMessage),
            new NamedMessageHandler(SightingMessage, OnSightingMessage));
        messages.Registered += _ =>
        {
            SideObjectiveState.ResetRunState();
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Side] Side objective message handlers registered.");
        };
        return messages;
    }

    internal static void EnsureNetworkHandlers()
    {
        Messages.EnsureRegistered();
    }

    // Host-side at the sensors' own cadence: a shape with no sighting change re-derives the
    // same snapshot and the merge returns it untouched, so nothing mirrors.
    internal static void PublishHost(in SideObjectiveSnapshot reading)
    {
        if (!IsServer)
        {
            return;
        }

        var merged = SideObjectivePolicy.MergeHostReading(in _current, in reading);
        Commit(in merged);
    }

    // A local sighting of the objective: the host reveals it directly, a client tells the
    // host at most once every two seconds.
    internal static void ReportLocalSighting(float now)
    {
        var current = _current;
        if (!SideObjectivePolicy.NeedsLocalSighting(in current))
        {
            return;
        }

        if (IsServer)
        {
            // The host reporting its own sight needs no message it would deliver to itself.
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Side] Host sighted '" + current.Entry + "' (" + current.Scope + "); revealing for the crew.");
            var self = current.WithRevealed(true);
            Commit(in self);
            return;
        }

        // The throttle applies only to clients; the host path above commits at once.
        if (now < _nextSightingSendAt)
        {
            return;
        }

        var manager = NetworkManager.Singleton;
        var custom = manager != null && manager.IsListening && manager.IsConnectedClient
            ? manager.CustomMessagingManager
            : null;
        if (custom == null)
        {
            return;
        }

        // The next allowed send is set before writing, so a send that throws still waits out the
        // resend interval.
        _nextSightingSendAt = now + SideObjectivePolicy.SightingResendSeconds;

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(SchemaVersion);
            // Field order here must match the reads in OnSightingMessage: schema, round id, source
            // byte, scope, entry.
            WriteText(ref writer, ContractProgressionEvents.CurrentRoundId());
            writer.WriteValueSafe((byte)current.Source);
            WriteText(ref writer, current.Scope);
            WriteText(ref writer, current.Entry);
            custom.SendNamedMessage(SightingMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Side] Sighted '" + current.Entry + "' (" + current.Scope + "); told the host.");
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Sighting send deferred: {ex.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    internal static void TickClientReplay(float now)
    {
        var manager = NetworkManager.Singleton;
        // The host owns the snapshot and so never asks for a replay.
        if (manager == null || manager.IsServer || !manager.IsListening || !manager.IsConnectedClient)
        {
            return;
        }

        // Without registered handlers no reply could be received, so nothing is requested until
        // EnsureNetworkHandlers has run.
        if (!Messages.IsRegistered)
        {
            return;
        }

        var custom = manager.CustomMessagingManager;

        var roundId = ContractProgressionEvents.CurrentRoundId();
        if (!string.Equals(roundId, _clientRoundId, StringComparison.Ordinal))
        {
            // A new round clears the applied flag and the attempt count and holds the first
            // request back by one second.
            _clientRoundId = roundId;
            _stateAppliedThisRound = false;
            _replayRequests = 0;
            _replayGaveUpLogged = false;
            _nextReplayRequestAt = now + 1f;
        }

        // Worked schedule, with a tick every frame and a new round seen at T: requests go out at
        // T+1, T+4, T+7, T+10, T+13 and T+16, and if no state has landed the give-up line is
        // logged once at T+19.
        if (!_replayGaveUpLogged && !_stateAppliedThisRound && _replayRequests >= MaxReplayRequests && now >= _nextReplayRequestAt)
        {
            _replayGaveUpLogged = true;
            ContractMessageDrops.ReplayGaveUp(ContractsBootstrap.Log, "Side", "the side objective state", _replayRequests, roundId);
        }

        if (_stateAppliedThisRound || _replayRequests >= MaxReplayRequests || now < _nextReplayRequestAt)
        {
            return;
        }

        // The attempt is counted before sending, so a send that throws still uses up one of the
        // six.
        _replayRequests++;
        _nextReplayRequestAt = now + ReplayRequestRetrySeconds;

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(SchemaVersion);
            WriteText(ref writer, roundId);
            custom.SendNamedMessage(ReplayMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Requested round '{roundId}' side objective state from the host (attempt {_replayRequests}/{MaxReplayRequests}).");
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Replay request deferred: {ex.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void Commit(in SideObjectiveSnapshot snapshot)
    {
        // Snapshot equality stops here, so repeated identical host readings neither re-apply nor
        // send anything.
        if (snapshot.Equals(_current))
        {
            return;
        }

        Apply(in snapshot);

        var manager = NetworkManager.Singleton;
        var custom = manager != null ? manager.CustomMessagingManager : null;
        // The host counts as one connected id, so with no remote client the state is applied
        // locally only; a client that joins later gets it through a replay request.
        if (custom == null || manager.ConnectedClientsIds == null || manager.ConnectedClientsIds.Count <= 1)
        {
            return;
        }

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            WriteState(ref writer, in snapshot);
            custom.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Side] Failed to mirror the side objective state: {ex.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void Apply(in SideObjectiveSnapshot snapshot)
    {
        // Compared before _current is overwritten, so it tells whether the objective itself
        // changed, not just its progress.
        var changed = !snapshot.SameObjective(in _current);
        _current = snapshot;
        // moon is null when there is no round instance or level yet, and is passed on to
        // Published.Apply as is.
        var moon = StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null
            ? StartOfRound.Instance.currentLevel.PlanetName
            : null;
        var phaseChanged = Published.Apply(in snapshot, moon);

        // Only phase or objective changes are logged, so count updates that leave the phase alone
        // do not add to the debug log.
        if (phaseChanged || changed)
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Side] {snapshot.Source} '{snapshot.Entry}' ({snapshot.Scope}) {snapshot.Count}/{snapshot.Required}"
                + $" completed={snapshot.Completed} claimed={snapshot.RewardClaimed} revealed={snapshot.Revealed}"
                + $" -> {Published.Phase} r{Published.Revision}.");
        }
    }

    private static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
    {
        // State is accepted only from the host's client id, and the host itself ignores any copy
        // it receives.
        if (senderClientId != NetworkManager.ServerClientId)
        {
            return;
        }

        if (IsServer)
        {
            return;
        }

        SideObjectiveSnapshot snapshot;
        string roundId;
        try
        {
            reader.ReadValueSafe(out int schemaVersion);
            if (!ContractMessageDrops.SchemaMatches(ContractsBootstrap.Log, "Side", schemaVersion, SchemaVersion, senderClientId))
            {
                return;
            }

            // Reads must follow WriteState's order exactly; a short buffer or a bad text length
            // throws and is caught below.
            ReadText(ref reader, out roundId);
            reader.ReadValueSafe(out byte sourceRaw);
            ReadText(ref reader, out var scope);
            ReadText(ref reader, out var entry);
            reader.ReadValueSafe(out int count);
            reader.ReadValueSafe(out int required);
            reader.ReadValueSafe(out byte flags);
            // A source byte outside the enum falls back to None instead of becoming an undefined
            // enum value.
            var source = Enum.IsDefined(typeof(SideObjectiveSource), sourceRaw) ? (SideObjectiveSource)sourceRaw : SideObjectiveSource.None;
            snapshot = new SideObjectiveSnapshot(
                source, scope, entry, count, required,
                (flags & FlagCompleted) != 0,
                (flags & FlagRewardClaimed) != 0,
                (flags & FlagRevealed) != 0);
        }
        catch (Exception ex)
        {
            ContractMessageDrops.ReadFailed(ContractsBootstrap.Log, "Side", "State message unreadable", senderClientId, ex);
            return;
        }

        // A state stamped for another round is dropped, as is any state SideObjectiveRuntime does
        // not accept at this moment.
        if (!string.Equals(roundId, ContractProgressionEvents.CurrentRoundId(), StringComparison.Ordinal)
            || !SideObjectiveRuntime.AcceptsState())
        {
            return;
        }

        // The message may arrive before TickClientReplay has seen the new round, so the round id
        // and counters are brought up to date here too.
        if (!string.Equals(_clientRoundId, roundId, StringComparison.Ordinal))
        {
            _clientRoundId = roundId;
            _replayRequests = 0;
            _replayGaveUpLogged = false;
        }

        // Marking the round applied stops further replay requests from TickClientReplay.
        _stateAppliedThisRound = true;
        Apply(in snapshot);
    }

    private static void OnReplayMessage(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer || senderClientId == NetworkManager.ServerClientId)
        {
            return;
        }

        try
        {
            reader.ReadValueSafe(out int schemaVersion);
            if (!ContractMessageDrops.SchemaMatches(ContractsBootstrap.Log, "Side", schemaVersion, SchemaVersion, senderClientId))
            {
                return;
            }

            // The requested round id is read only to consume it; the reply carries the host's
            // current snapshot stamped with the host's round, and a client on another round drops
            // it.
            ReadText(ref reader, out _);
        }
        catch (Exception ex)
        {
            ContractMessageDrops.ReadFailed(ContractsBootstrap.Log, "Side", "Replay message unreadable", senderClientId, ex);
            return;
        }

        var custom = NetworkManager.Singleton.CustomMessagingManager;
        if (custom == null)
        {
            return;
        }

        var writer = new FastBufferWriter(WriterCapacity, Allocator.Temp);
        try
        {
            WriteState(ref writer, in _current);
            custom.SendNamedMessage(StateMessage, senderClientId, writer, NetworkDelivery.ReliableSequenced);
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Replayed side objective state to client {senderClientId}.");
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Replay to client {senderClientId} failed: {ex.Message}");
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void OnSightingMessage(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer || senderClientId == NetworkManager.ServerClientId)
        {
            return;
        }

        string roundId;
        byte source;
        string scope;
        string entry;
        try
        {
            reader.ReadValueSafe(out int schemaVersion);
            if (!ContractMessageDrops.SchemaMatches(ContractsBootstrap.Log, "Side", schemaVersion, SchemaVersion, senderClientId))
            {
                return;
            }

            ReadText(ref reader, out roundId);
            reader.ReadValueSafe(out source);
            ReadText(ref reader, out scope);
            ReadText(ref reader, out entry);
        }
        catch (Exception ex)
        {
            ContractMessageDrops.ReadFailed(ContractsBootstrap.Log, "Side", "Sighting message unreadable", senderClientId, ex);
            return;
        }

        // A sighting counts only for the current round, when the policy accepts its source, scope
        // and entry against the host's snapshot, and while the objective is not yet revealed, so
        // repeated sightings cause a single reveal.
        if (!string.Equals(roundId, ContractProgressionEvents.CurrentRoundId(), StringComparison.Ordinal)
            || !SideObjectivePolicy.AcceptSighting(in _current, (SideObjectiveSource)source, scope, entry)
            || _current.Revealed)
        {
            return;
        }

        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Client {senderClientId} sighted '{entry}' ({scope}); revealing for the crew.");
        // Committing broadcasts the reveal to every client, the reporting one included.
        var reported = _current.WithRevealed(true);
        Commit(in reported);
    }

    private static void WriteState(ref FastBufferWriter writer, in SideObjectiveSnapshot snapshot)
    {
        byte flags = 0;
        if (snapshot.Completed)
        {
            flags |= FlagCompleted;
        }

        if (snapshot.RewardClaimed)
        {
            flags |= FlagRewardClaimed;
        }

        if (snapshot.Revealed)
        {
            flags |= FlagRevealed;
        }

        writer.WriteValueSafe(SchemaVersion);
        WriteText(ref writer, ContractProgressionEvents.CurrentRoundId());
        writer.WriteValueSafe((byte)snapshot.Source);
        WriteText(ref writer, snapshot.Scope);
        WriteText(ref writer, snapshot.Entry);
        writer.WriteValueSafe(snapshot.Count);
        writer.WriteValueSafe(snapshot.Required);
        writer.WriteValueSafe(flags);
    }

    private static void WriteText(ref FastBufferWriter writer, string value)
    {
        var safe = value ?? string.Empty;
        // Truncation counts UTF-16 chars, so only the first 64 are sent and a longer string
        // arrives shortened.
        if (safe.Length > MaxTextLength)
        {
            safe = safe.Substring(0, MaxTextLength);
        }

        writer.WriteValueSafe(safe.Length);
        for (var i = 0; i < safe.Length; i++)
        {
            // Each char goes out as its raw 16-bit code unit; "Security" takes 4 + 8 × 2 = 20
            // bytes.
            writer.WriteValueSafe((ushort)safe[i]);
        }
    }

    private static void ReadText(ref FastBufferReader reader, out string value)
    {
        reader.ReadValueSafe(out int length);
        // Lengths outside 0..64 throw FormatException, which each handler catches and reports
        // through ContractMessageDrops.ReadFailed.
        if (length < 0 || length > MaxTextLength)
        {
            throw new FormatException($"text length {length} out of range");
        }

        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            reader.ReadValueSafe(out ushort ch);
            chars[i] = (char)ch;
        }

        value = new string(chars);
    }
}
