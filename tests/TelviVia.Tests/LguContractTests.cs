using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.BombDefusal;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.DataRetrieval;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exterminator;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Extraction;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The contract types that Lategame Upgrades' contract objects carry: the plug-in hands the routed moon's contract to
  /// Lategame Upgrades' contract manager, which places its object in the facility; a player finds the object and works
  /// it through its own methods, and the card follows each step to the end of the round.
  /// </summary>
  [Collection("Host")]
  public class LguContractTests
  {
    public LguContractTests(HostFixture fixture) { }

    [Fact]
    public void PullingTheDataOffTheLaptopCompletesDataRetrieval()
    {
      using var round = new ContractRound("LguDataRetrieval");
      DataPCScript laptop = Placed<DataPCScript>();
      Find(round, laptop);
      round.AssertCard("Recover the survey database");

      // Leaving the laptop without the data is no progress; the player sits down again and pulls it.
      laptop.Interact();
      laptop.Leave(false);
      round.Game.Run(5f);
      round.AssertCard("Recover the survey database");

      laptop.Interact();
      laptop.Leave(true);
      round.AssertCard("Return to orbit");
      Assert.Equal("DATA RETRIEVAL · SUCCESSFUL", round.LeaveAndReadReport());
    }

    [Fact]
    public void DestroyingTheNestCompletesExtermination()
    {
      using var round = new ContractRound("LguExtermination", game => ContractRound.AddEnemy<HoarderBugAI>(game.Start.levels[2], "Hoarding bug"));
      BugNestScript nest = Placed<BugNestScript>();
      Find(round, nest);
      round.AssertCard("Exterminate the hoarding bugs 0/20");

      // A player beats one of the nest's bugs to death; the cull row counts it.
      HoarderBugAI bug = round.Game.Round.SpawnedEnemies.OfType<HoarderBugAI>().First();
      bug.HitEnemyOnLocalClient(bug.enemyHP, Vector3.forward, round.Player, false, 1);
      Assert.True(bug.isEnemyDead);
      round.AssertCard("Exterminate the hoarding bugs 1/20");

      nest.DestroyNest();
      round.AssertCard("Return to orbit");
      Assert.Equal("EXTERMINATION · SUCCESSFUL", round.LeaveAndReadReport());
    }

    [Fact]
    public void CarryingTheTreatedScavengerAboardCompletesExtraction()
    {
      using var round = new ContractRound("LguExtraction");
      ExtractPlayerScript scavenger = Placed<ExtractPlayerScript>();
      Find(round, scavenger);
      round.AssertCard("Treat the scavenger with a medkit");

      scavenger.Treat();
      round.AssertCard("Carry the scavenger aboard");

      // The player takes it up with the interact key, carries it out through the main entrance and sets it down in
      // the ship's room.
      Transform eye = round.Player.gameplayCamera.transform;
      eye.rotation = Quaternion.LookRotation(scavenger.transform.position - eye.position);
      typeof(PlayerControllerB).GetMethod("BeginGrabObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(round.Player, null);
      Assert.Same(scavenger, round.Player.currentlyHeldObjectServer);
      ContractRound.Entrance(0, false).TeleportPlayer();
      round.WalkTo(round.Game.Start.elevatorTransform.position);
      round.Player.DiscardHeldObject();
      round.AssertCard("Return to orbit");
      Assert.Equal("EXTRACTION · SUCCESSFUL", round.LeaveAndReadReport());
    }

    [Fact]
    public void PlacingTheDemonsRitualItemsCompletesExorcism()
    {
      using var round = new ContractRound("LguExorcism");
      PentagramScript altar = Placed<PentagramScript>();
      Find(round, altar);
      string[] ritual = altar.currentRitual.ToArray();
      string demon = "DEMON · " + altar.demonName.ToUpperInvariant();
      round.AssertCard($"Place the ritual items 0/{ritual.Length}", demon);

      for (int i = 0; i < ritual.Length; i++)
      {
        altar.PlaceItem(ritual[i]);
        if (i + 1 < ritual.Length) round.AssertCard($"Place the ritual items {i + 1}/{ritual.Length}", demon);
      }
      round.AssertCard("Return to orbit");
      Assert.Equal("EXORCISM · SUCCESSFUL", round.LeaveAndReadReport());
    }

    [Fact]
    public void CuttingTheWiresInOrderCompletesDefusal()
    {
      using var round = new ContractRound("LguDefusal");
      BombDefusalScript device = Placed<BombDefusalScript>();
      Find(round, device);
      string serial = ContractManager.Instance.SerialNumber;
      Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().FirstOrDefault() == "Cut the wires 0/3", 10f));
      Assert.Contains("SERIAL · " + serial, ContractRound.CardRows());
      Assert.Contains(ContractRound.CardRows(), r => r.StartsWith("DETONATION · 04:"));

      for (int cut = 1; cut <= 3; cut++)
      {
        device.CutWire(ContractManager.Instance.bombOrder[0]);
        if (cut < 3) Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().FirstOrDefault() == $"Cut the wires {cut}/3", 10f));
      }
      Assert.True(device.defused);
      round.AssertCard("Return to orbit");
      Assert.Equal("DEFUSAL · SUCCESSFUL", round.LeaveAndReadReport());
    }

    /// <summary>
    /// A step the contract object takes as wrong loses the contract for the round: a ritual item the demon does not
    /// take, a wire cut out of order, or the device's countdown running out.
    /// </summary>
    [Theory]
    [InlineData("LguExorcism", "a wrong ritual item")]
    [InlineData("LguDefusal", "a wire out of order")]
    [InlineData("LguDefusal", "the countdown")]
    public void AWrongStepLosesTheContract(string contract, string step)
    {
      using var round = new ContractRound(contract);
      switch (step)
      {
        case "a wrong ritual item":
          PentagramScript altar = Placed<PentagramScript>();
          Find(round, altar);
          altar.PlaceItem(altar.currentRitual[0]);
          altar.PlaceItem("Rubber ducky");
          break;
        case "a wire out of order":
          BombDefusalScript device = Placed<BombDefusalScript>();
          Find(round, device);
          device.CutWire(ContractManager.Instance.bombOrder[1]);
          break;
        default:
          BombDefusalScript ticking = Placed<BombDefusalScript>();
          Find(round, ticking);
          Assert.True(round.Game.RunUntil(() => !ticking.gameObject.activeSelf, ticking.BombTimer + 1f));
          break;
      }
      Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().LastOrDefault() == "Contract voided.", 10f));
      if (contract == "LguDefusal") Assert.Contains("DETONATION · DEVICE LOST", ContractRound.CardRows());
      Assert.Equal(contract == "LguExorcism" ? "EXORCISM · FAILURE" : "DEFUSAL · FAILURE", round.LeaveAndReadReport());
    }

    /// <summary>
    /// Lategame Upgrades' own contract shop sells a contract only while the host's setting lets it; a client's
    /// purchase is always refused, and while the shop is closed its word shows the plug-in's contract list.
    /// </summary>
    [Theory]
    [InlineData(true, false, false)]
    [InlineData(false, false, true)]
    [InlineData(false, true, false)]
    public void LategameUpgradesContractShopSellsOnlyWhenTheHostLetsIt(bool suppress, bool client, bool sold)
    {
      bool saved = TelviVia.Bootstrap.ContractsBootstrap.SuppressLguContractShop.Value;
      TelviVia.Bootstrap.ContractsBootstrap.SuppressLguContractShop.Value = suppress;
      try
      {
        using var game = new TelviVia.Example.HostGame("71 Gordion", "41 Experimentation", ContractRound.Moon);
        string page = game.Type("contracts");
        Assert.Equal(!suppress, page.Contains("Contract on the routed moon"));

        var shop = Object.FindObjectOfType<MoreShipUpgrades.UI.Application.ContractApplication>();
        if (client) OnAJoinedPlayersGame(() => shop.Select(1));
        else shop.Select(1);
        Assert.Equal(sold ? "71 Gordion" : "None", ContractManager.Instance.contractLevel);
        Assert.Equal(sold, ContractManager.Instance.contractType != "None");
      }
      finally
      {
        TelviVia.Bootstrap.ContractsBootstrap.SuppressLguContractShop.Value = saved;
      }
    }

    /// <summary>A player joins the host's game; <paramref name="act"/> runs on that player's game.</summary>
    private static void OnAJoinedPlayersGame(System.Action act)
    {
      NetworkManager host = NetworkManager.Singleton, client = host.ConnectClient();
      try
      {
        client.SetSingleton();
        act();
      }
      finally
      {
        host.SetSingleton();
        host.DisconnectClient(client.LocalClientId);
      }
    }

    /// <summary>The contract's object that Lategame Upgrades placed in the generated facility.</summary>
    private static T Placed<T>() where T : Component
    {
      T placed = Assert.Single(Object.FindObjectsOfType<T>());
      Assert.True(placed.transform.position.y < -150f);
      return placed;
    }

    /// <summary>The player goes into the facility and walks up to the object: the locate row is done.</summary>
    private static void Find(ContractRound round, Component target)
    {
      round.EnterFacility();
      round.WalkTo(target.transform.position + new Vector3(1.5f, 0f, 0f));
    }
  }
}
