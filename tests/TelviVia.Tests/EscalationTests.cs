using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The round's escalation: the roll the host makes on the first landed server frame
  /// (RoundManager.Update, patched), the forces that override it, and the state message the host sends its clients.
  /// </summary>
  [Collection("Host")]
  public sealed class EscalationTests : IDisposable
  {
    private const string StateMessage = "lgu.contracts.escalation.blacksite.state";

    private readonly float[] _savedWeights;
    private readonly string _savedBannedWeathers;
    private readonly BepInEx.Configuration.ConfigEntry<bool> _congregationEnabled;
    private readonly bool _savedCongregationEnabled;
    private HostGame _game;

    public EscalationTests(HostFixture fixture)
    {
      _savedWeights = new[]
      {
        ContractsBootstrap.EscalationNoneChance.Value,
        ContractsBootstrap.StrangerEscalationChance.Value,
        ContractsBootstrap.CultEscalationChance.Value,
        ContractsBootstrap.BlacksiteRetrievalChance.Value,
      };
      _savedBannedWeathers = ContractsBootstrap.CultEscalationBannedWeathers.Value;
      _congregationEnabled = Plugin.Instance.Config.Bind("Escalations", "Congregation Enabled", false);
      _savedCongregationEnabled = _congregationEnabled.Value;
    }

    public void Dispose()
    {
      Weights(_savedWeights[0], _savedWeights[1], _savedWeights[2], _savedWeights[3]);
      ContractsBootstrap.CultEscalationBannedWeathers.Value = _savedBannedWeathers;
      _congregationEnabled.Value = _savedCongregationEnabled;
      Played.End(_game);
    }

    [Fact]
    public void LandingRollsOneEscalationThatHoldsForTheRound()
    {
      Weights(none: 0f, stranger: 1f, congregation: 0f, blacksite: 0f);
      _game = Played.Routed("assurance");
      _game.Run(1f);
      Assert.Equal(RuntimeEscalationKind.Unrolled, Staged()); // no roll while the ship is in orbit
      _game.Start.StartGame();
      _game.Frames(1);
      Assert.False(_game.Start.shipHasLanded);
      Assert.Equal(RuntimeEscalationKind.Unrolled, Staged()); // nor while it is still descending

      Assert.True(_game.RunUntil(() => _game.Start.shipHasLanded, 60f));
      _game.Frames(1);
      Assert.Equal(RuntimeEscalationKind.Stranger, Staged());

      // One roll per landing: later frames keep the staged escalation whatever the weights say.
      Weights(none: 1f, stranger: 0f, congregation: 0f, blacksite: 0f);
      _game.Run(1f);
      Assert.Equal(RuntimeEscalationKind.Stranger, Staged());

      // The next landing rolls afresh.
      Played.BackToOrbit(_game);
      Assert.Equal(RuntimeEscalationKind.Unrolled, Staged());
      Played.Land(_game);
      Assert.Equal(RuntimeEscalationKind.None, Staged());
    }

    [Theory]
    [InlineData(LevelWeatherType.None, "Congregation")]
    [InlineData(LevelWeatherType.Flooded, "None")]
    public void CongregationIsNotRolledInABannedWeather(LevelWeatherType weather, string expected)
    {
      Weights(none: 0f, stranger: 0f, congregation: 1f, blacksite: 0f);
      _congregationEnabled.Value = true; // off by default
      ContractsBootstrap.CultEscalationBannedWeathers.Value = "Flooded";
      _game = Played.Routed("assurance");
      _game.Start.currentLevel.currentWeather = weather;

      Played.Land(_game);

      Assert.Equal(expected, Staged().ToString());
    }

    [Fact]
    public void InvalidForcesAreRefusedAndTheRollStillDecides()
    {
      Weights(none: 1f, stranger: 0f, congregation: 0f, blacksite: 0f);
      _game = Played.Routed("assurance");

      Assert.StartsWith("refused: No escalation kind is named 'Strange'", RoundSetupEscalationDebugApi.Arm("Strange", -1f, false));
      Assert.StartsWith("refused: No escalation kind is named 'None'", RoundSetupEscalationDebugApi.Arm("None", -1f, false));
      Assert.False(MoonEscalationState.ArmedDebugForce.IsSet);
      Assert.Equal(
        "refused: The ship is in orbit; use Arm to force an escalation for the next landing.",
        RoundSetupEscalationDebugApi.FireNow("Stranger"));

      // Nothing was forced: the landing's roll decides.
      Played.Land(_game);
      Assert.Null(MoonEscalationState.DebugForcedKind);
      Assert.Equal(RuntimeEscalationKind.None, Staged());
    }

    [Theory]
    [InlineData(true, true, "S", true, false, "ArmedForce", "Unrolled")]
    [InlineData(false, false, "S", true, false, "MoonGate", "None")]
    [InlineData(false, true, "SCB", true, true, "Forced", "Stranger")]
    [InlineData(false, true, "SC", false, false, "Forced", "Congregation")]
    [InlineData(false, true, "B", true, false, "Roll", "Unrolled")]
    [InlineData(false, true, "B", true, true, "Forced", "BlacksiteRetrieval")]
    [InlineData(false, true, "", true, true, "Roll", "Unrolled")]
    public void ForcesDecideBeforeTheRollInPriorityOrder(
      bool armed, bool moonEligible, string forced, bool strangerEnabled, bool contractEligible,
      string expectedStep, string expectedKind)
    {
      var switches = new RuntimeEscalationSwitches
      {
        StrangerEnabled = strangerEnabled,
        StrangerForce = forced.Contains('S'),
        CongregationEnabled = true,
        CongregationForce = forced.Contains('C'),
        BlacksiteEnabled = true,
        BlacksiteForce = forced.Contains('B'),
        BlacksiteContractEligible = contractEligible,
      };

      var step = RuntimeEscalationDraw.Forces(armed, moonEligible, in switches, out RuntimeEscalationKind kind, out _);

      Assert.Equal(expectedStep, step.ToString());
      Assert.Equal(expectedKind, kind.ToString());
    }

    [Theory]
    // None 2, Stranger 1, Congregation 1, Blacksite 1 (0 without an eligible contract), laid end to end.
    [InlineData(true, false, 0.25f, "None")]
    [InlineData(true, false, 0.6f, "Stranger")]
    [InlineData(true, false, 0.8f, "Congregation")]
    [InlineData(true, false, 1f, "None")]
    [InlineData(true, true, 1f, "BlacksiteRetrieval")]
    [InlineData(false, false, 0.7f, "Congregation")]
    public void RollDrawsByWeightWithDisabledKindsAtZero(
      bool strangerEnabled, bool contractEligible, float random01, string expected)
    {
      var switches = new RuntimeEscalationSwitches
      {
        StrangerEnabled = strangerEnabled,
        CongregationEnabled = true,
        BlacksiteEnabled = true,
        BlacksiteContractEligible = contractEligible,
      };
      var weights = new RuntimeEscalationWeights { None = 2f, Stranger = 1f, Congregation = 1f, Blacksite = 1f };
      int draws = 0;

      var kind = RuntimeEscalationDraw.Roll(in switches, in weights, () => { draws++; return random01; }, out _);

      Assert.Equal(expected, kind.ToString());
      Assert.Equal(1, draws);
    }

    [Theory]
    [InlineData("Stranger", "nolevel", "There is no current moon.")]
    [InlineData("Stranger", "noenemies", "The current moon spawns no enemies or scrap.")]
    [InlineData("Congregation", "assets", "The Congregation cannot run: no cultists are configured.")]
    [InlineData("BlacksiteRetrieval", "contract", "Blacksite Retrieval cannot run on a Payload round.")]
    [InlineData("Stranger", "contract", null)]
    [InlineData("Stranger", "finished,congregationRunning", "The Stranger already finished this round.")]
    [InlineData("Stranger", "congregationRunning", "The Congregation is already running this round.")]
    public void ForceIsRefusedByTheFirstFailingCheck(string kind, string failing, string expected)
    {
      var facts = new EscalationForceFacts
      {
        HasLevel = !failing.Contains("nolevel"),
        LevelSpawnsEnemies = !failing.Contains("noenemies"),
        MissingAssets = failing.Contains("assets") ? "no cultists are configured" : null,
        ContractExcluded = failing.Contains("contract"),
        ContractName = "Payload",
        Stranger = new EscalationKindStatus { Finished = failing.Contains("finished") },
        Congregation = new EscalationKindStatus { Running = failing.Contains("congregationRunning") },
      };

      Assert.Equal(expected, EscalationForceRule.ApplyRefusal(Enum.Parse<RuntimeEscalationKind>(kind), in facts));
    }

    // The host sends the escalation it stages at the landing to every connected client; state that a client
    // sends is dropped by the host, which keeps its own.
    [Fact]
    public void TheHostSendsTheStagedEscalationToItsClientsAndDropsStateAClientSends()
    {
      Weights(none: 0f, stranger: 1f, congregation: 0f, blacksite: 0f);
      _game = Played.Routed("assurance");
      NetworkManager client = NetworkManager.Singleton.ConnectClient();
      try
      {
        var kinds = new List<(ulong Sender, RuntimeEscalationKind Kind)>();
        byte[] received = null;
        client.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, (sender, reader) =>
        {
          received = new byte[reader.Length];
          reader.ReadBytesSafe(ref received, reader.Length);
          reader.Seek(0);
          reader.ReadValueSafe(out int kind);
          kinds.Add((sender, (RuntimeEscalationKind)kind));
        });

        // The lever is pulled; the client's game reports its floor generated, as each player's does; the ship lands.
        _game.Start.StartGame();
        Assert.True(_game.RunUntil(() => _game.Round.playersFinishedGeneratingFloor.Contains(NetworkManager.ServerClientId), 60f));
        _game.Round.FinishedGeneratingLevelServerRpc(client.LocalClientId);
        Assert.True(_game.RunUntil(() => _game.Start.shipHasLanded, 60f));
        _game.Frames(1);
        Assert.Equal((NetworkManager.ServerClientId, RuntimeEscalationKind.Stranger), kinds[kinds.Count - 1]);
        byte[] staged = received;

        // Back in orbit the host has nothing staged; the client sends it the Stranger's state, which it drops.
        Played.BackToOrbit(_game);
        Assert.Equal(RuntimeEscalationKind.Unrolled, Staged());
        using var writer = new FastBufferWriter(staged.Length, Allocator.Temp);
        writer.WriteBytesSafe(staged);
        client.CustomMessagingManager.SendNamedMessage(StateMessage, NetworkManager.ServerClientId, writer);
        Assert.Equal(RuntimeEscalationKind.Unrolled, Staged());
      }
      finally
      {
        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }
    }

    private static void Weights(float none, float stranger, float congregation, float blacksite)
    {
      ContractsBootstrap.EscalationNoneChance.Value = none;
      ContractsBootstrap.StrangerEscalationChance.Value = stranger;
      ContractsBootstrap.CultEscalationChance.Value = congregation;
      ContractsBootstrap.BlacksiteRetrievalChance.Value = blacksite;
    }

    private static RuntimeEscalationKind Staged()
    {
      MoonEscalationState.DescribeDebugStage(true, out RuntimeEscalationKind kind, out _);
      return kind;
    }
  }

  /// <summary>A played day for the escalations' tests: the game built, routed, landed and left as the crew does it.</summary>
  internal static class Played
  {
    /// <summary>The game built and the ship routed to the moon through the terminal.</summary>
    internal static HostGame Routed(string moon)
    {
      var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance");
      game.Type("route " + moon);
      game.Type("confirm");
      return game;
    }

    /// <summary>The lever is pulled; the ship lands and the first landed frame runs.</summary>
    internal static void Land(HostGame game)
    {
      game.Start.StartGame();
      Assert.True(game.RunUntil(() => game.Start.shipHasLanded, 60f));
      game.Frames(1);
    }

    /// <summary>The ship leaves and the round ends until it is ready to land again.</summary>
    internal static void BackToOrbit(HostGame game)
    {
      game.Start.ShipLeave();
      Assert.True(game.RunUntil(() => game.Start.inShipPhase && !game.Start.shipIsLeaving, 60f));
      game.Frames(1);
    }

    /// <summary>Whether a text on the screen contains the words.</summary>
    internal static bool OnScreen(string words) => HostGame.ScreenTexts().Any(t => t.Text.Contains(words));

    /// <summary>The game is taken down and the escalations' round state is left as a fresh start has it.</summary>
    internal static void End(HostGame game)
    {
      game?.Dispose();
      MoonEscalationState.ArmedDebugForce.Clear();
      MoonEscalationState.ResetRunState();
    }
  }
}
