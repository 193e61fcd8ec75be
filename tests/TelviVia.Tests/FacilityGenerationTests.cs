using System;
using System.IO;
using System.Text;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using Unity.Netcode;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The facility's generation as the plug-in watches it: the host's wait on every player's floor acknowledgement,
  /// and the dungeon size cap applied before the game generates.
  /// </summary>
  [Collection("Host")]
  public class FacilityGenerationTests
  {
    public FacilityGenerationTests(HostFixture fixture) { }

    [Fact]
    public void HostWaitingOnASecondPlayersFloorNamesThePlayerUntilItsAckArrives()
    {
      using (var log = new LogCapture())
      using (var game = new HostGame("71 Gordion", "220 Assurance"))
      {
        NetworkManager client = NetworkManager.Singleton.ConnectClient();
        try
        {
          GenerateFloor(game);
          game.Run(5.5f);

          Assert.False(game.Round.dungeonFinishedGeneratingForAllPlayers);
          Assert.Contains($"1/2 acked, outstanding=[Employee 2 (clientId={client.LocalClientId})]", log.Text);

          // The second player's game reports its floor generated.
          game.Round.FinishedGeneratingLevelServerRpc(client.LocalClientId);
          Assert.True(game.RunUntil(() => game.Start.shipHasLanded, 10f));
          Assert.Contains("Ack watchdog stopped: all 2/2 acks received after", log.Text);
        }
        finally
        {
          NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
        }
      }
    }

    [Fact]
    public void APlayerLeavingWhileTheHostWaitsOnItsFloorIsReportedAndTheLandingGoesOn()
    {
      using (var log = new LogCapture())
      using (var game = new HostGame("71 Gordion", "220 Assurance"))
      {
        NetworkManager client = NetworkManager.Singleton.ConnectClient();
        GenerateFloor(game);
        game.Frames(2);

        NetworkManager.Singleton.DisconnectClient(client.LocalClientId);

        Assert.True(game.RunUntil(() => game.Start.shipHasLanded, 10f));
        Assert.Contains("A player disconnected while the host was waiting on floor-generation acks", log.Text);
        Assert.Contains("Ack watchdog stopped: all 1/1 acks received after", log.Text);
      }
    }

    [Theory]
    [InlineData(1.5f, 2.5f, 1.5f)]  // a larger moon size is lowered to the cap
    [InlineData(3f, 2.5f, 2.5f)]    // the cap never raises a smaller size
    [InlineData(0f, 2.5f, 2.5f)]    // a cap of 0 is off
    public void DungeonSizeCapLimitsTheSizeTheGameIsAskedToGenerate(float cap, float moonSize, float generated)
    {
      float before = ContractsBootstrap.DungeonSizeSoftCap.Value;
      ContractsBootstrap.DungeonSizeSoftCap.Value = cap;
      try
      {
        using (var log = new LogCapture())
        using (var game = new HostGame("71 Gordion", "220 Assurance"))
        {
          game.Start.levels[1].factorySizeMultiplier = moonSize;
          GenerateFloor(game);

          Assert.Equal(generated, game.Round.dungeonGenerator.Generator.LengthMultiplier, 3);
          Assert.Contains($"dungeonSize={generated:0.###} (factorySizeMultiplier={moonSize:0.###}", log.Text);
          Assert.Equal(generated < moonSize, log.Text.Contains("DungeonSize soft cap engaged"));
        }
      }
      finally
      {
        ContractsBootstrap.DungeonSizeSoftCap.Value = before;
      }
    }

    // Routes to the moon through the terminal (a day without a contract) and pulls the lever; returns once the
    // host's floor has generated.
    private static void GenerateFloor(HostGame game)
    {
      try
      {
        Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Assurance", "None", false));
        game.Type("route assurance");
        game.Type("confirm");
        game.Start.StartGame();
        Assert.True(game.RunUntil(() => game.Round.dungeonCompletedGenerating, 10f));
      }
      finally
      {
        RoundSetupContractDebugApi.ClearForcedContract("all");
      }
    }

    /// <summary>What the loader's log sources print while it is open (they write to the console), still printed as before.</summary>
    private sealed class LogCapture : TextWriter
    {
      private readonly TextWriter _console = Console.Out;
      private readonly StringBuilder _text = new StringBuilder();

      public LogCapture()
      {
        Console.SetOut(this);
      }

      public string Text => _text.ToString();

      public override Encoding Encoding => _console.Encoding;

      public override void Write(char value)
      {
        _text.Append(value);
        _console.Write(value);
      }

      public override void Write(string value)
      {
        _text.Append(value);
        _console.Write(value);
      }

      protected override void Dispose(bool disposing)
      {
        Console.SetOut(_console);
        base.Dispose(disposing);
      }
    }
  }
}
