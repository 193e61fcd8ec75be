using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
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

    private readonly List<UnityEngine.Object> _created = new List<UnityEngine.Object>();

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

    [Fact]
    public void AClientAppliesTheHostsAssignmentSnapshotAsSent()
    {
      StartOfRound start = NewRound("Alpha", "Beta", "Gamma", "Delta");
      Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Beta", "Whistleblower", false));
      Assert.True(MoonContractState.LockContractForLevel(0, "test landing"));

      // The next force overlays the table and broadcasts it; the bytes are taken off the wire.
      byte[] sent = CaptureAssignmentSnapshot(() =>
        Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Delta", "PestControl", false)));
      var expected = start.levels.Select(l => (MoonContractState.GetContractForLevel(l), MoonContractState.IsContractLocked(l))).ToArray();
      Assert.Equal(MoonContractType.Whistleblower, expected[1].Item1);
      Assert.Equal(MoonContractType.PestControl, expected[3].Item1);
      Assert.True(expected[0].Item2);

      // The client starts with no table of its own and takes the host's.
      MoonContractState.ResetLobbyState();
      using (new ClientRole())
      {
        Deliver(sent);
        var received = start.levels.Select(l => (MoonContractState.GetContractForLevel(l), MoonContractState.IsContractLocked(l))).ToArray();
        Assert.Equal(expected, received);
      }
    }

    /// <summary>
    /// A snapshot too short for what it declares is refused whole: the client keeps its previous
    /// assignments instead of a half-cleared table.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 0)]           // no room for the entry count
    [InlineData(new[] { 1025 }, 1025)]    // one row beyond the 1024-row limit
    [InlineData(new[] { 3 }, 2)]          // three rows declared, two sent
    public void AClientRefusesAMalformedSnapshotAndKeepsItsAssignments(int[] header, int rows)
    {
      StartOfRound start = NewRound("Alpha", "Beta", "Gamma");
      Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Gamma", "Survey", false));
      var kept = start.levels.Select(MoonContractState.GetContractForLevel).ToArray();
      Assert.Equal(MoonContractType.Survey, kept[2]);

      var bytes = new List<byte>();
      foreach (int value in header) bytes.AddRange(BitConverter.GetBytes(value));
      for (int i = 0; i < rows; i++)
      {
        bytes.AddRange(BitConverter.GetBytes(i));
        bytes.AddRange(BitConverter.GetBytes((int)MoonContractType.WasteDisposal));
        bytes.Add(0);
      }

      using (new ClientRole())
      {
        Deliver(bytes.ToArray());
        Assert.Equal(kept, start.levels.Select(MoonContractState.GetContractForLevel).ToArray());
      }
    }

    public void Dispose()
    {
      RoundSetupContractDebugApi.ClearForcedContract("all");
      MoonContractState.ResetLobbyState();
      MoonContractState.ResetRunState();
      foreach (UnityEngine.Object created in _created)
      {
        if (created != null) UnityEngine.Object.Destroy(created);
      }
    }

    private StartOfRound NewRound(params string[] planets)
    {
      MoonContractState.ResetLobbyState();
      var start = Track(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
      start.levels = planets.Select((name, i) =>
      {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = name;
        level.levelID = i;
        level.riskLevel = "B";
        _created.Add(level);
        return level;
      }).ToArray();
      start.currentLevel = start.levels[0];
      start.randomMapSeed = 4711;
      return start;
    }

    private T Track<T>(T created) where T : UnityEngine.Object
    {
      _created.Add(created);
      return created;
    }

    /// <summary>The payload of the assignment snapshot the host sends while <paramref name="send"/> runs.</summary>
    private static byte[] CaptureAssignmentSnapshot(Action send)
    {
      CustomMessagingManager messaging = NetworkManager.Singleton.CustomMessagingManager;
      byte[] captured = null;
      messaging.RegisterNamedMessageHandler(AssignmentMessage, (sender, reader) =>
      {
        byte[] bytes = new byte[reader.Length - reader.Position];
        reader.ReadBytesSafe(ref bytes, bytes.Length);
        captured = bytes;
      });
      try
      {
        send();
      }
      finally
      {
        messaging.RegisterNamedMessageHandler(AssignmentMessage, PluginHandler());
      }

      Assert.NotNull(captured);
      return captured;
    }

    private static CustomMessagingManager.HandleNamedMessageDelegate PluginHandler()
    {
      MethodInfo handler = typeof(MoonContractState).GetMethod("OnAssignmentSnapshot", BindingFlags.NonPublic | BindingFlags.Static);
      return (CustomMessagingManager.HandleNamedMessageDelegate)Delegate.CreateDelegate(
        typeof(CustomMessagingManager.HandleNamedMessageDelegate), handler);
    }

    /// <summary>Sends the payload from the host to this machine; the stand-in hands it to the registered handler.</summary>
    private static void Deliver(byte[] payload)
    {
      using var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
      writer.WriteBytesSafe(payload);
      NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
        AssignmentMessage, NetworkManager.Singleton.LocalClientId, writer);
    }

    /// <summary>
    /// While alive, the local netcode peer answers as a connected client rather than the host, so
    /// the plug-in's client-side handlers apply what the host sent.
    /// </summary>
    internal sealed class ClientRole : IDisposable
    {
      private readonly Harmony _harmony = new Harmony("telvivia.tests.contract-objective.client-role");

      public ClientRole()
      {
        _harmony.Patch(
          AccessTools.PropertyGetter(typeof(NetworkManager), nameof(NetworkManager.IsServer)),
          prefix: new HarmonyMethod(typeof(ClientRole), nameof(NotServer)));
        if (NetworkManager.Singleton.IsServer)
        {
          Dispose();
          throw new InvalidOperationException("the netcode peer still answers as the host");
        }
      }

      private static bool NotServer(ref bool __result)
      {
        __result = false;
        return false;
      }

      public void Dispose() => _harmony.UnpatchAll(_harmony.Id);
    }
  }
}
