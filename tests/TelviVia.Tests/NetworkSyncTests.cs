using System.Collections.Generic;
using System.Linq;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// What the host sends a player who joins in the middle of a round, as that player's netcode receives it: the live
  /// state replayed on joining and the round's progression replayed on request.
  /// </summary>
  [Collection("Host")]
  public class NetworkSyncTests
  {
    private const string AssignmentMessage = "TelviVia.ContractAssignments.v3";
    private const string EscalationStateMessage = "lgu.contracts.escalation.blacksite.state";
    private const string ProgressionMessage = "TelviVia.ContractProgression.v1";
    private const string ReplayMessage = "TelviVia.ContractProgression.Replay.v1";

    public NetworkSyncTests(HostFixture fixture) { }

    // Job: a player joins a landed round and the game seats it. The host replays its live state to the joiner: the
    // escalation running (the Stranger), resent in a burst because the joiner's listeners may not exist yet when it
    // connects, and the contract assignment snapshot on its 5-second cadence, whose rows are the host's table (each
    // moon's contract, its route lock and no-contract verdict).
    [Fact]
    public void ALateJoinerReceivesTheRunningEscalationAndTheContractAssignments()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      var game = round.Game;
      Assert.StartsWith("ok", RoundSetupEscalationDebugApi.Arm("Stranger", 1f, false));
      round.Land("assurance");
      Assert.True(game.RunUntil(() => CoreRound.Screen().Contains("THE STRANGER · IT IS HUNTING YOU"), 10f));

      var states = new List<int>();
      var snapshots = new List<(int Index, int Contract, byte Flags)[]>();
      NetworkManager client = NetworkManager.Singleton.ConnectClient();
      try
      {
        client.CustomMessagingManager.RegisterNamedMessageHandler(EscalationStateMessage, (sender, reader) =>
        {
          reader.ReadValueSafe(out int kind);
          states.Add(kind);
        });
        client.CustomMessagingManager.RegisterNamedMessageHandler(AssignmentMessage, (sender, reader) => snapshots.Add(Rows(reader)));
        Assert.Equal(1, game.Start.connectedPlayersAmount);
        Assert.True(game.Players[1].isPlayerControlled);

        game.Run(5.5f);
      }
      finally
      {
        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }

      Assert.True(states.Count >= 3);
      Assert.All(states, kind => Assert.Equal((int)RuntimeEscalationKind.Stranger, kind));
      var expected = game.Start.levels.Select((level, i) => (i, (int)MoonContractState.GetContractForLevel(level),
        MoonContractNoContractRule.EncodeRowFlags(MoonContractState.IsContractLocked(level), MoonContractState.PresentsNoContract(level))));
      Assert.NotEmpty(snapshots);
      Assert.Equal(expected, snapshots[snapshots.Count - 1]);
      Assert.True(MoonContractState.IsContractLocked(game.Start.levels[2]));
    }

    // Rule: a joiner asks the host to replay the round's progression so far (schema 1 and its round id). The host
    // answers a request for the current round with the round's events (here the witness neutralized), then an
    // acknowledgement; a request for another round with the acknowledgement alone; one of an unknown schema not at all.
    [Theory]
    [InlineData(1, true, true, 1)]
    [InlineData(1, false, false, 1)]
    [InlineData(2, true, false, 0)]
    public void TheHostReplaysTheRoundsProgressionToAJoinerThatAsks(int schema, bool currentRound, bool replayed, int acknowledgements)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      round.Force("experimentation", "Whistleblower");
      round.Land("experimentation");
      round.KillTheWitness();

      var kinds = new List<int>();
      int acknowledged = 0;
      NetworkManager client = NetworkManager.Singleton.ConnectClient();
      try
      {
        client.CustomMessagingManager.RegisterNamedMessageHandler(ProgressionMessage, (sender, reader) =>
        {
          reader.ReadValueSafe(out int kind);
          kinds.Add(kind);
        });
        client.CustomMessagingManager.RegisterNamedMessageHandler(ReplayMessage, (sender, reader) => acknowledged++);
        string roundId = currentRound ? ContractProgressionEvents.CurrentRoundId() : "another round";
        using var request = new FastBufferWriter(256, Allocator.Temp);
        request.WriteValueSafe(schema);
        request.WriteValueSafe(roundId.Length);
        foreach (char c in roundId) request.WriteValueSafe((ushort)c);

        client.CustomMessagingManager.SendNamedMessage(ReplayMessage, NetworkManager.ServerClientId, request);
      }
      finally
      {
        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }

      Assert.Equal(replayed, kinds.Contains((int)ContractProgressionEventKind.WhistleblowerNeutralized));
      Assert.Equal(replayed, kinds.Count > 0);
      Assert.Equal(acknowledgements, acknowledged);
    }

    // The snapshot's rows: the count, then per moon its index, contract and flags.
    private static (int, int, byte)[] Rows(FastBufferReader reader)
    {
      reader.ReadValueSafe(out int count);
      var rows = new (int, int, byte)[count];
      for (int i = 0; i < count; i++)
      {
        reader.ReadValueSafe(out int index);
        reader.ReadValueSafe(out int contract);
        reader.ReadByte(out byte flags);
        rows[i] = (index, contract, flags);
      }
      return rows;
    }
  }
}
