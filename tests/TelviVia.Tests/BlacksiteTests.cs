using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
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
      // On Vow the vault stands in one of the rooms whose authored container faces into the room.
      using var game = LandWithTheTeamArmed("vow");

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
    public void AFallenRaidersBatonInAPlayersHandStunsASoldierForASecondAndRearmsAfterTwoAndAHalf()
    {
      using var game = LandWithTheTeamArmed("assurance");
      Assert.True(game.RunUntil(() => Object.FindObjectOfType<BlacksiteShipController>() is { IsGrounded: true }, 120f));
      Assert.True(game.RunUntil(() => Soldiers().Length == 2 && Soldiers().All(s => s.UsesBaton && !s.HasBoardedShip), 30f));
      var player = game.Players[0];
      BlacksiteSoldierAI fallen = Soldiers()[0], soldier = Soldiers()[1];

      // A player beats a raider to death; it drops its baton, which the player takes up with the interact key.
      WalkUpTo(game, fallen.transform.position);
      while (!fallen.isEnemyDead) fallen.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Shovel baton = Resources.FindObjectsOfTypeAll<Shovel>().Single(b => b.IsSpawned);
      Assert.Equal("Blacksite stun baton", baton.itemProperties.itemName);
      WalkUpTo(game, baton.transform.position);
      typeof(PlayerControllerB).GetMethod("BeginGrabObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
      Assert.Same(baton, player.currentlyHeldObjectServer);

      // Hits that are not a baton swing stun nothing; a swing stuns the other soldier for a second.
      WalkUpTo(game, soldier.transform.position);
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 2);
      soldier.HitEnemyOnLocalClient(0, Vector3.forward, player, false, 1);
      Assert.Equal(0f, soldier.stunNormalizedTimer);
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.Equal(1f, soldier.stunNormalizedTimer);

      // A second blow neither restacks the stun nor lands in the rearm window after it ends.
      game.Run(0.5f);
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.InRange(soldier.stunNormalizedTimer, 0.4f, 0.6f);
      game.Run(1f);
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.True(soldier.stunNormalizedTimer <= 0f);
      game.Run(1.1f);
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.Equal(1f, soldier.stunNormalizedTimer);

      // Once the player lets the baton go, the same swing does nothing.
      game.Run(3f);
      player.DiscardHeldObject();
      soldier.HitEnemyOnLocalClient(1, Vector3.forward, player, false, 1);
      Assert.True(soldier.stunNormalizedTimer <= 0f);

      game.Start.ShipLeave();
      Assert.True(game.RunUntil(() => game.Start.inShipPhase, 60f));
    }

    [Fact]
    public void ASquadsThreatReadingTakesAKiwisBoundAndAButlersPatrolForNoStun()
    {
      // A kiwi that attacked a soldier is hostile, though its bound holds its stun timer at zero.
      var kiwi = new GameObject("GiantKiwi").AddComponent<GiantKiwiAI>();
      // A butler on patrol holds its special animation, and no stun runs.
      var butler = new GameObject("Butler").AddComponent<ButlerEnemyAI>();
      try
      {
        BlacksiteKiwiThreatState.NotifyAttacked(kiwi);
        Assert.Equal(BlacksiteThreatState.Hostile, BlacksiteThreatAdapterRegistry.ObserveState(kiwi));

        butler.stunNormalizedTimer = -1f;
        butler.inSpecialAnimation = true;
        butler.currentBehaviourStateIndex = 1;
        Assert.NotEqual(BlacksiteThreatState.Stunned, BlacksiteThreatAdapterRegistry.ObserveState(butler));
      }
      finally
      {
        BlacksiteKiwiThreatState.Reset();
        Object.Destroy(kiwi.gameObject);
        Object.Destroy(butler.gameObject);
      }
    }

    /// <summary>
    /// A day on the moon under a forced Shadow Raid, with the Blacksite team (two soldiers) armed to come at once: routed
    /// through the terminal and the lever pulled.
    /// </summary>
    private static HostGame LandWithTheTeamArmed(string moon)
    {
      ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value = 2;
      var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract(moon, "ShadowRaid", false));
      game.Type("route " + moon);
      game.Type("confirm");
      Assert.StartsWith("ok", RoundSetupEscalationDebugApi.Arm("BlacksiteRetrieval", 0f, false));
      game.Start.StartGame();
      return game;
    }

    /// <summary>The player stands a step from the spot, facing it.</summary>
    private static void WalkUpTo(HostGame game, Vector3 at)
    {
      PlayerControllerB player = game.Players[0];
      player.transform.position = new Vector3(at.x, at.y, at.z - 1f);
      Transform eye = player.gameplayCamera.transform;
      eye.rotation = Quaternion.LookRotation(at - eye.position);
      game.Frames(1);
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
