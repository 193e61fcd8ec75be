using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Whistleblower;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// A contract's own objective as the game drives it (the Whistleblower witness), and the host's
  /// contract assignment snapshot as a client receives it through the plug-in's named message.
  /// </summary>
  [Collection("Host")]
  public class ContractObjectiveTests : IDisposable
  {
    private const string AssignmentMessage = "TelviVia.ContractAssignments.v3";

    public ContractObjectiveTests(HostFixture fixture) { }

    [Fact]
    public void KillingTheWitnessCompletesTheWhistleblowerObjectiveAndTheReturnWaitsForTheShipToLeave()
    {
      // The host's settings for the witness: 9 hit points on a moon of risk B (Assurance), and no roaming while hidden.
      using var health = ContractTypeTests.Setting("Whistleblower", "Health By Risk", "C=20, B=9, A=36, S=45");
      using var roam = ContractTypeTests.Setting("Whistleblower", "Roam While Hiding", false);
      using var round = new ContractRound("Whistleblower");
      Assert.Equal(MoonContractType.Whistleblower, MoonContractState.GetCurrentContract());

      // The plug-in spawned the witness in the facility as the round began.
      WhistleblowerEnemyAI ai = Assert.Single(round.Game.Round.SpawnedEnemies.OfType<WhistleblowerEnemyAI>());
      Assert.True(ai.transform.position.y < -150f);
      List<MoonContractObjective> before = MoonContractState.GetCurrentObjectives();
      Assert.Equal(new[] { WhistleblowerObjectiveLines.LocateKey, MoonContractObjective.ReturnObjectiveKey },
        before.Select(o => o.Key));
      Assert.All(before, o => Assert.False(o.IsComplete));

      // Unseen, he stands where he spawned; let roam, he walks off through the facility.
      Vector3 spawned = ai.transform.position;
      round.Game.Run(5f);
      Assert.Equal(spawned, ai.transform.position);
      ContractsBootstrap.WhistleblowerBalance.RoamWhileHiding.Value = true;
      Assert.True(round.Game.RunUntil(() => Vector3.Distance(spawned, ai.transform.position) > 5f, 15f));

      // A player finds him; he takes eight blows of force 1, and the ninth kills him and reports to the contract.
      round.EnterFacility();
      round.WalkTo(ai.transform.position + new Vector3(1.5f, 0f, 0f));
      for (int blow = 1; blow <= 9; blow++)
      {
        Assert.False(ai.isEnemyDead);
        ai.HitEnemyOnLocalClient(1, Vector3.forward, round.Player, false, blow);
      }
      Assert.True(ai.isEnemyDead);

      List<MoonContractObjective> landed = MoonContractState.GetCurrentObjectives();
      MoonContractObjective neutralize = landed.Single(o => o.Key == WhistleblowerObjectiveLines.LocateKey);
      Assert.Equal(WhistleblowerObjectiveLines.NeutralizeText, neutralize.Text);
      Assert.True(neutralize.IsComplete);
      Assert.False(landed.Single(o => o.Key == MoonContractObjective.ReturnObjectiveKey).IsComplete);

      // The ship leaving completes the return: the round ends with the contract fulfilled.
      Assert.Equal("WHISTLEBLOWER · SUCCESSFUL", round.LeaveAndReadReport());
    }

    /// <summary>
    /// The witness belongs to its contract: on a round under another contract a spawn of it, by its type or by its
    /// place in the moon's enemy list, is refused and it leaves the moon's spawn list.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheWitnessIsRefusedOnARoundUnderAnotherContract(bool byLevelIndex)
    {
      using var round = new ContractRound("LguDataRetrieval");
      SelectableLevel level = round.Game.Start.currentLevel;
      EnemyType witness = WhistleblowerEnemyRegistry.EnemyType;
      level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = witness, rarity = 100 });
      Vector3 spot = round.Game.Round.insideAINodes[0].transform.position;

      if (byLevelIndex) round.Game.Round.SpawnEnemyGameObject(spot, 0f, level.Enemies.Count - 1);
      else round.Game.Round.SpawnEnemyGameObject(spot, 0f, -1, witness);

      Assert.Empty(UnityEngine.Object.FindObjectsOfType<WhistleblowerEnemyAI>());
      Assert.DoesNotContain(level.Enemies, e => e.enemyType == witness);
    }

    /// <summary>
    /// A player's game joined to the host takes the host's contract table from the assignment snapshot that the host
    /// sends it on its cadence: each moon's contract and the landed moon's route lock.
    /// </summary>
    [Fact]
    public void AClientAppliesTheHostsAssignmentSnapshotAsSent()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      round.Force("experimentation", "Whistleblower");
      round.Land("assurance");
      var expected = Table(round.Game.Start);
      Assert.Equal(MoonContractType.Whistleblower, expected[1].Item1);
      Assert.True(expected[2].Item2);

      NetworkManager client = ConnectClient();
      try
      {
        string printed = Printed(() => round.Game.Run(5.5f));
        Assert.Contains("[MoonContracts] Applied host assignment snapshot (3 level entries", printed);
        Assert.Equal(expected, Table(round.Game.Start));
      }
      finally
      {
        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }
    }

    /// <summary>
    /// A snapshot too short for what it declares is refused whole: the client keeps its previous
    /// assignments instead of a half-cleared table.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 0, "short read")]           // no room for the entry count
    [InlineData(new[] { 1025 }, 1025, "bad count")]     // one row beyond the 1024-row limit
    [InlineData(new[] { 3 }, 2, "short buffer")]        // three rows declared, two sent
    public void AClientRefusesAMalformedSnapshotAndKeepsItsAssignments(int[] header, int rows, string reason)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      round.Force("assurance", "Survey");
      var kept = Table(round.Game.Start);
      Assert.Equal(MoonContractType.Survey, kept[2].Item1);

      var bytes = new List<byte>();
      foreach (int value in header) bytes.AddRange(BitConverter.GetBytes(value));
      for (int i = 0; i < rows; i++)
      {
        bytes.AddRange(BitConverter.GetBytes(i));
        bytes.AddRange(BitConverter.GetBytes((int)MoonContractType.WasteDisposal));
        bytes.Add(0);
      }

      NetworkManager client = ConnectClient();
      try
      {
        using var writer = new FastBufferWriter(bytes.Count, Allocator.Temp);
        writer.WriteBytesSafe(bytes.ToArray());
        string printed = Printed(() => NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(AssignmentMessage, client.LocalClientId, writer));
        Assert.Contains($"Assignment message dropped ({reason})", printed);
        Assert.Equal(kept, Table(round.Game.Start));
      }
      finally
      {
        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }
    }

    public void Dispose()
    {
      RoundSetupContractDebugApi.ClearForcedContract("all");
      MoonContractState.ResetLobbyState();
      MoonContractState.ResetRunState();
    }

    /// <summary>Each moon's contract and route lock, as the plug-in's table holds them.</summary>
    private static (MoonContractType, bool)[] Table(StartOfRound start) =>
      start.levels.Select(l => (MoonContractState.GetContractForLevel(l), MoonContractState.IsContractLocked(l))).ToArray();

    /// <summary>
    /// A player's game joins the host; the plug-in on it listens for the host's assignment snapshot. One process holds
    /// one plug-in, whose registration follows the host's manager, so its handler is registered on the client's here.
    /// </summary>
    private static NetworkManager ConnectClient()
    {
      NetworkManager client = NetworkManager.Singleton.ConnectClient();
      MethodInfo handler = typeof(MoonContractState).GetMethod("OnAssignmentSnapshot", BindingFlags.NonPublic | BindingFlags.Static);
      client.CustomMessagingManager.RegisterNamedMessageHandler(AssignmentMessage, (CustomMessagingManager.HandleNamedMessageDelegate)
        Delegate.CreateDelegate(typeof(CustomMessagingManager.HandleNamedMessageDelegate), handler));
      return client;
    }

    /// <summary>What the plug-in prints while <paramref name="run"/> runs.</summary>
    private static string Printed(Action run)
    {
      TextWriter console = Console.Out;
      var printed = new StringWriter();
      Console.SetOut(printed);
      try
      {
        run();
      }
      finally
      {
        Console.SetOut(console);
      }
      return printed.ToString();
    }
  }
}
