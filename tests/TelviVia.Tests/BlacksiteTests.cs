using System;
using System.Linq;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// The Blacksite retrieval escalation: the team's ship lands by the facility, its soldiers break into the Shadow
  /// Raid vault and take the hard drive, and the ship leaves with it; and the rules it rests on.
  /// </summary>
  [Collection("Host")]
  public sealed class BlacksiteTests : IDisposable
  {
    private static readonly Vector3 MainEntrance = new Vector3(0f, 0f, 60f);

    private readonly int _savedSoldierCount;

    public BlacksiteTests(HostFixture fixture)
    {
      _savedSoldierCount = ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value;
    }

    public void Dispose()
    {
      ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value = _savedSoldierCount;
      MoonEscalationState.ArmedDebugForce.Clear();
      MoonEscalationState.ResetRunState();
      RoundSetupContractDebugApi.ClearForcedContract("all");
    }

    [Fact]
    public void ForcedRetrievalLandsDeploysTakesTheDriveFromTheVaultAndLeavesWithIt()
    {
      ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value = 2;
      using var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance");
      Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Assurance", "ShadowRaid", false));
      game.Type("route assurance");
      game.Type("confirm");
      Assert.StartsWith("ok", RoundSetupEscalationDebugApi.Arm("BlacksiteRetrieval", 0f, false));
      game.Start.StartGame();

      // The HUD warns of the team as its ship comes in; it sets down on the ground by the main entrance and lets
      // its soldiers out.
      Assert.True(game.RunUntil(() => BlacksiteLine() == "PROTECT THE CONTRACT OBJECTIVE FROM THE BLACKSITE TEAM", 120f));
      Assert.True(game.RunUntil(() => Object.FindObjectOfType<BlacksiteShipController>() is { IsGrounded: true }, 60f));
      var ship = Object.FindObjectOfType<BlacksiteShipController>();
      Assert.InRange(Vector3.Distance(Flat(ship.transform.position), MainEntrance), 0f, 25f);
      Assert.InRange(ship.transform.position.y, 0f, 6f);
      Assert.True(game.RunUntil(() => Soldiers().Length == 2 && Soldiers().All(s => !s.HasBoardedShip), 30f));

      // The soldiers go in through the main entrance, override the vault and its cache, and one carries the
      // drive off: the board tells the crew to take it back.
      var vault = Object.FindObjectsOfType<BreachContainerController>().Single(c => c.TryGetEmbeddedHardDriveTarget(out _, out var d) && d != null);
      vault.TryGetEmbeddedHardDriveTarget(out ShadowRaidCargoCrate cache, out BreachHardDriveItem drive);
      Vector3 inVault = drive.transform.position;
      Assert.True(game.RunUntil(() => Soldiers().Any(s => !s.isOutside), 60f));
      Assert.True(game.RunUntil(() => BlacksiteLine() == "RECOVER THE HARD DRIVE FROM THE BLACKSITE TEAM", 120f));
      Assert.True(vault.IsOpen);
      Assert.True(cache.Opened);
      Assert.True(game.RunUntil(() => Vector3.Distance(drive.transform.position, inVault) > 5f
        && Soldiers().Any(s => Vector3.Distance(s.transform.position, drive.transform.position) < 1.5f), 30f));

      // The drive is hauled out to the team's ship; the soldiers board and the ship flies off with it.
      Assert.True(game.RunUntil(() => Object.FindObjectOfType<BlacksiteShipController>() == null && BlacksiteLine() == null, 120f));
      Assert.Empty(Soldiers());
      Assert.True(drive.transform.position.y > 20f);
      Assert.True(game.RunUntil(() => HostGame.ScreenTexts().Any(t => t.Text.Contains("DRIVE LOST")), 5f));

      game.Start.ShipLeave();
      Assert.True(game.RunUntil(() => game.Start.inShipPhase, 60f));
    }

    [Theory]
    // The board's one directive: terminal first, then the team's busy states, then where the drive is.
    [InlineData(true, "EscortingCarrier", "SoldierHeld", true, null, 1)]
    [InlineData(false, "Infiltrating", "SoldierHeld", true, null, 0)]
    [InlineData(false, "EscortingCarrier", "AtExpectedTarget", true, "Recover the hard drive from the Blacksite team", 0)]
    [InlineData(false, "Scheduled", "SoldierHeld", true, "Recover the hard drive from the Blacksite team", 0)]
    [InlineData(false, "Scheduled", "PlayerHeld", true, "Keep the hard drive away from the Blacksite team", 0)]
    [InlineData(false, "Scheduled", "InShip", true, "Hold the hard drive aboard against the Blacksite team", 1)]
    [InlineData(false, "Extracting", "Loose", true, "Recover the displaced hard drive", 0)]
    [InlineData(false, "Extracting", "AtExpectedTarget", true, null, 0)]
    [InlineData(false, "Scheduled", "Missing", true, "Locate the hard drive", 0)]
    [InlineData(false, "Scheduled", "Missing", false, null, 0)]
    [InlineData(false, "RecoveringDrive", "AtExpectedTarget", true, "Keep the hard drive away from the Blacksite team", 0)]
    [InlineData(false, "Scheduled", "AtExpectedTarget", false, "Protect the contract objective from the Blacksite team", 0)]
    public void TheBoardShowsOneDirectiveByMissionAndDriveState(
      bool terminal, string mission, string drive, bool shadowRaid, string directive, int progress)
    {
      var row = BlacksiteObjectiveRows.Select(terminal,
        (int)Enum.Parse<BlacksiteRetrievalMissionState>(mission), (int)Enum.Parse<BlacksiteHardDriveState>(drive), shadowRaid);

      Assert.Equal(directive == null, row.Activity);
      Assert.Equal(directive, row.Label);
      Assert.Equal(progress, row.Progress);
    }

    [Theory]
    [InlineData("ShadowRaid", true, true, "None")]
    [InlineData("Payload", true, true, "None")]
    [InlineData("Whistleblower", true, false, "Apparatus")]
    [InlineData("Survey", true, false, "Apparatus")]
    [InlineData("ContainmentBreach", false, false, "Apparatus")]
    public void TheRoundsContractDecidesWhetherTheTeamComesAndWhatItTakes(
      string contract, bool eligible, bool primary, string fallbackWithApparatus)
    {
      var type = Enum.Parse<MoonContractType>(contract);
      var mode = BlacksiteContractModes.Mode(type);

      Assert.Equal(eligible, BlacksiteRetrievalRules.IsContractEligible(type));
      Assert.Equal(primary, BlacksiteContractModes.HasPrimaryObjective(mode, witnessEscortEnabled: false));
      Assert.Equal(fallbackWithApparatus, BlacksiteContractModes.Fallback(primary, apparatusAvailable: true).ToString());
      Assert.Equal(primary ? "None" : "Salvage", BlacksiteContractModes.Fallback(primary, apparatusAvailable: false).ToString());
    }

    [Fact]
    public void ABatonBlowStunsForASecondAndRearmsAfterTwoAndAHalf()
    {
      using var game = new HostGame("71 Gordion", "41 Experimentation");
      var player = game.Players[0];
      var baton = new GameObject("baton").AddComponent<PhysicsProp>();
      baton.itemProperties = ScriptableObject.CreateInstance<Item>();
      baton.itemProperties.name = "Blacksite Stun Baton Item";
      player.currentlyHeldObjectServer = baton;
      var body = new GameObject("enemy");
      body.AddComponent<Unity.Netcode.NetworkObject>().Spawn();
      var enemy = body.AddComponent<EnemyAI>();
      enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
      enemy.enemyType.canBeStunned = true;
      enemy.enemyType.stunTimeMultiplier = 1f;
      game.Frames(1);

      // Hits that are not a baton swing stun nothing.
      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 2);
      enemy.HitEnemyOnLocalClient(0, Vector3.forward, player, false, 1);
      Assert.Equal(0f, enemy.stunNormalizedTimer);

      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.Equal(1f, enemy.stunNormalizedTimer);

      // A second blow neither restacks the stun nor lands in the rearm window after it ends.
      game.Run(0.5f);
      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.InRange(enemy.stunNormalizedTimer, 0.4f, 0.6f);
      game.Run(1f);
      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.True(enemy.stunNormalizedTimer <= 0f);

      game.Run(1.1f);
      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.Equal(1f, enemy.stunNormalizedTimer);

      // Without the baton in hand the same swing does nothing.
      game.Run(3f);
      player.currentlyHeldObjectServer = null;
      enemy.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.True(enemy.stunNormalizedTimer <= 0f);
    }

    private static BlacksiteSoldierAI[] Soldiers() => Object.FindObjectsOfType<BlacksiteSoldierAI>();

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>The Blacksite line the HUD shows (without its markup), or null when there is none.</summary>
    private static string BlacksiteLine()
    {
      const string Prefix = "BLACKSITE · ";
      foreach (var (_, text) in HostGame.ScreenTexts())
      {
        int at = text.IndexOf(Prefix, StringComparison.Ordinal);
        if (at < 0) continue;
        int end = text.IndexOf('<', at);
        return text.Substring(at + Prefix.Length, (end < 0 ? text.Length : end) - at - Prefix.Length);
      }
      return null;
    }
  }
}
