using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using TelviVia.Contracts._Shared;
using TelviVia.Bootstrap;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// Each contract type's objective played to its end in a round: the contract forced on the routed moon, the
  /// landing through the game, the crew doing what a player does through the game's own calls (grab, carry, drop,
  /// interact, hit, walk), until the card says the objectives are done; the ship leaves and the report shows the
  /// success.
  /// </summary>
  [Collection("Host")]
  public class ContractTypeTests
  {
    public ContractTypeTests(HostFixture fixture) { }

    [Fact]
    public void SurveyBeaconsCarriedFromTheDropShipAndDroppedAtTheirSitesCompleteTheContract()
    {
      using (var round = new Round("Survey"))
      {
        var game = round.Game;
        Assert.True(game.RunUntil(() => Beacons().Count() >= 1 && MoonContractState.SurveyTargetsReady, 60f));
        int sites = Enumerable.Range(0, 8).Count(i => MoonContractState.TryGetSurveyTarget(i, out _, out _, out _, out _, out _));
        Assert.True(sites >= 1);
        Assert.Contains(round.CardRows(), row => row.Contains("Collect the survey drones"));

        for (int site = 0; site < sites; site++)
        {
          GrabbableObject beacon = Beacons().First(b => !b.isHeld && b.transform.position.y > -100f);
          round.Grab(beacon);
          Assert.Same(beacon, round.Player.currentlyHeldObjectServer);
          round.EnterFacility();
          MoonContractState.TryGetSurveyTarget(site, out Vector3 target, out _, out _, out _, out _);
          round.WalkTo(new Vector3(target.x, -200f, target.z));
          round.Player.DiscardHeldObject();
          game.Run(1f);
          round.LeaveFacility();
        }

        Assert.True(game.RunUntil(() => round.Objectives().All(o => o.IsComplete || o.Key == MoonContractObjective.ReturnObjectiveKey), 5f));
        Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
        round.LeaveAndExpectSuccess("SURVEY");
      }
    }

    [Fact]
    public void WasteDisposalScrapLoadedThroughTheDoorAndBurnedCompletesTheContract()
    {
      float rate = ContractsBootstrap.WasteDisposalBalance.BurnSecondsPerScrapValue.Value;
      ContractsBootstrap.WasteDisposalBalance.BurnSecondsPerScrapValue.Value = 0.02f;
      try
      {
        using (var round = new Round("WasteDisposal"))
        {
          var game = round.Game;
          Assert.True(game.RunUntil(() => WasteDisposalContract.ActiveIncinerator != null, 10f));
          WasteDisposalIncineratorController incinerator = WasteDisposalContract.ActiveIncinerator;
          Assert.False(round.Objective("waste.load").IsComplete);

          round.EnterFacility();
          round.WalkTo(incinerator.transform.position + incinerator.transform.forward * 2f);
          Assert.True(round.Objective(WasteDisposalContract.LocateKey).IsComplete);
          Trigger(incinerator, "DoorTrigger").Interact(round.Player.transform);
          game.Run(1f);

          // Scrap from the facility floor, one piece at a time, until the chamber holds the value on its screen.
          while (incinerator.StagedValue < incinerator.RequiredValue)
          {
            GrabbableObject scrap = Object.FindObjectsOfType<GrabbableObject>()
              .Where(item => WasteDisposalIncineratorController.IsEligibleHeldScrap(item) && !item.isHeld && item.transform.position.y < -150f)
              .OrderByDescending(item => item.scrapValue).First();
            round.Grab(scrap);
            Assert.Same(scrap, round.Player.currentlyHeldObjectServer);
            round.WalkTo(incinerator.transform.position + incinerator.transform.forward * 1.5f);
            Trigger(incinerator, "PlaceTrigger").Interact(round.Player.transform);
            game.Frames(2);
            Assert.True(scrap == null);
          }
          Assert.True(round.Objective("waste.load").IsComplete);
          Assert.False(round.Objective("waste.burn").IsComplete);

          Trigger(incinerator, "DoorTrigger").Interact(round.Player.transform);
          game.Run(1f);
          Trigger(incinerator, "StartTrigger").Interact(round.Player.transform);
          Assert.Equal(WasteDisposalIncineratorController.IncineratorState.Burning, incinerator.State);
          Assert.True(game.RunUntil(() => incinerator.IsComplete, 30f));
          Assert.True(round.Objective("waste.burn").IsComplete);
          Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
          round.LeaveAndExpectSuccess("WASTE DISPOSAL");
        }
      }
      finally
      {
        ContractsBootstrap.WasteDisposalBalance.BurnSecondsPerScrapValue.Value = rate;
      }
    }

    [Fact]
    public void ShadowRaidDrillDroppedAtTheLockOpensTheContainerAndTheDriveInItsCrateCompletesTheContract()
    {
      using (Setting("Shadow Raid", "Drill Duration Seconds By Risk", "C=5, B=5, A=5, S=5"))
      using (var round = new Round("ShadowRaid"))
      {
        var game = round.Game;
        // The drill comes down with the drop ship.
        Assert.True(game.RunUntil(() => BreachDrillItem.FindActive() != null, 60f));
        GrabbableObject drill = BreachDrillItem.FindActive().GetComponent<GrabbableObject>();
        Assert.True(game.RunUntil(() => drill.grabbable, 5f));
        round.Grab(drill);
        Assert.Same(drill, round.Player.currentlyHeldObjectServer);
        Assert.True(round.Objective("shadow.drill.collect").IsComplete);

        // The container with the hard drive in its crate.
        BreachContainerController container = Object.FindObjectsOfType<BreachContainerController>()
          .Single(c => c.TryGetEmbeddedHardDriveTarget(out _, out BreachHardDriveItem d) && d != null);
        container.TryGetEmbeddedHardDriveTarget(out ShadowRaidCargoCrate crate, out BreachHardDriveItem drive);
        Assert.False(container.IsOpen);
        round.EnterFacility();
        Transform lockAnchor = container.LockAnchor;
        round.WalkTo(new Vector3(lockAnchor.position.x, container.transform.position.y, lockAnchor.position.z) + Flat(lockAnchor.forward) * 0.8f);
        round.LookAt(lockAnchor.position);
        round.Player.DiscardHeldObject();
        game.Frames(2);
        Assert.True(round.Objective("shadow.drill.mount").IsComplete);
        Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("DRILL ·")), 2f));

        Assert.True(game.RunUntil(() => container.IsOpen, 15f));
        Assert.True(round.Objective("shadow.drill.hold").IsComplete);
        GrabbableObject driveItem = drive.GetComponent<GrabbableObject>();
        Assert.False(driveItem.grabbable);
        Trigger(crate, "CrateOpenTrigger").Interact(round.Player.transform);
        game.Frames(2);
        Assert.True(driveItem.grabbable);
        round.Grab(driveItem);
        Assert.Same(driveItem, round.Player.currentlyHeldObjectServer);
        game.Frames(2);
        Assert.True(round.Objective("shadow.drive").IsComplete);

        round.LeaveFacility();
        Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
        round.LeaveAndExpectSuccess("SHADOW RAID");
      }
    }

    [Fact]
    public void PestControlMonstersLuredOntoThePlatformAndCagedWithTheLeverCompleteTheContract()
    {
      using (var round = new Round("PestControl"))
      {
        var game = round.Game;
        Assert.True(game.RunUntil(() => PestControlTrapController.Instance != null
          && PestControlTrapController.Instance.State == PestControlTrapController.TrapState.Armed, 10f));
        PestControlTrapController trap = PestControlTrapController.Instance;
        int required = trap.CapturesRequired;
        Assert.True(required >= 1);
        Assert.False(round.Objective(PestControlObjectiveLines.LocateKey).IsComplete);

        round.EnterFacility();
        InteractTrigger lever = Trigger(trap.Preview, "InteractionTrigger");
        round.WalkTo(lever.transform.position + Flat(lever.transform.position - trap.transform.position) * 0.8f);
        Assert.True(round.Objective(PestControlObjectiveLines.LocateKey).IsComplete);

        EnemyType bug = Monster();
        try
        {
          for (int capture = 1; capture <= required; capture++)
          {
            // A monster follows the crew onto the platform.
            GameObject node = game.Round.insideAINodes[0];
            Assert.True(((NetworkObjectReference)game.Round.SpawnEnemyGameObject(node.transform.position, 0f, -1, bug)).TryGet(out NetworkObject monster));
            game.Frames(2);
            monster.transform.position = trap.transform.position;
            Assert.True(game.RunUntil(() => trap.SpecimenLured, 1f));

            lever.Interact(round.Player.transform);
            Assert.True(game.RunUntil(() => trap.CapturedTotal == capture, 15f));
            if (capture == required) break;

            // The cage goes up again and the winch re-arms for the next one.
            lever.Interact(round.Player.transform);
            Assert.True(game.RunUntil(() => trap.State == PestControlTrapController.TrapState.Armed, 30f));
            Assert.False(round.Objective(PestControlObjectiveLines.TrapKey).IsComplete);
          }
          Assert.True(round.Objective(PestControlObjectiveLines.TrapKey).IsComplete);
          round.LeaveFacility();
          Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
          round.LeaveAndExpectSuccess("PEST CONTROL");
        }
        finally
        {
          Object.Destroy(bug.enemyPrefab.transform.parent.gameObject);
          Object.Destroy(bug);
        }
      }
    }

    /// <summary>A monster the game can spawn: its type and prefab, as the game's content holds them.</summary>
    private static EnemyType Monster()
    {
      var prefabs = new GameObject("EnemyPrefabs");
      prefabs.SetActive(false);
      var prefab = new GameObject("HoarderBug");
      prefab.transform.SetParent(prefabs.transform, false);
      prefab.AddComponent<NetworkObject>();
      var type = ScriptableObject.CreateInstance<EnemyType>();
      type.name = type.enemyName = "Hoarding bug";
      type.enemyPrefab = prefab;
      prefab.AddComponent<HoarderBugAI>().enemyType = type;
      return type;
    }

    private static Vector3 Flat(Vector3 direction) => Vector3.ProjectOnPlane(direction, Vector3.up).normalized;

    /// <summary>Sets one of the plug-in's config values for a test; disposing puts the old value back.</summary>
    private static IDisposable Setting(string section, string key, string value)
    {
      Assert.True(Chainloader.PluginInfos[Plugin.Guid].Instance.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<string> entry));
      string old = entry.Value;
      entry.Value = value;
      return new Restore(() => entry.Value = old);
    }

    private sealed class Restore : IDisposable
    {
      private readonly Action _undo;
      internal Restore(Action undo) => _undo = undo;
      public void Dispose() => _undo();
    }

    private static InteractTrigger Trigger(Component owner, string name) =>
      owner.GetComponentsInChildren<InteractTrigger>(true).Single(t => t.name == name);

    private static IEnumerable<GrabbableObject> Beacons() => Object.FindObjectsOfType<SurveyDroneItem>()
      .Select(b => b.GetComponent<GrabbableObject>()).Where(b => b != null && b.IsSpawned);

    /// <summary>A day on Assurance with the contract forced there: routed through the terminal and landed.</summary>
    private sealed class Round : IDisposable
    {
      internal readonly HostGame Game;

      internal Round(string contract)
      {
        Game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance");
        Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Assurance", contract, false));
        Game.Type("route assurance");
        Game.Type("confirm");
        Game.Start.StartGame();
        Assert.True(Game.RunUntil(() => Game.Start.shipHasLanded, 60f));
        Game.Run(3f);
      }

      internal PlayerControllerB Player => Game.Players[0];

      internal List<MoonContractObjective> Objectives() => MoonContractState.GetCurrentObjectives();

      internal MoonContractObjective Objective(string key) => Objectives().Single(o => o.Key == key);

      /// <summary>The rows of the contract card as the screen shows them.</summary>
      internal List<string> CardRows() => HostGame.ScreenTexts().Where(t => t.Canvas == "Systems").Select(t => t.Text).ToList();

      /// <summary>The player walks up to the item, looks at it and presses interact.</summary>
      internal void Grab(GrabbableObject item)
      {
        Vector3 at = item.transform.position;
        WalkTo(new Vector3(at.x, at.y, at.z - 1f));
        LookAt(at);
        typeof(PlayerControllerB).GetMethod("BeginGrabObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, null);
        Game.Frames(1);
      }

      internal void LookAt(Vector3 point)
      {
        Transform eye = Player.gameplayCamera.transform;
        eye.rotation = Quaternion.LookRotation(point - eye.position);
        Game.Frames(1);
      }

      internal void WalkTo(Vector3 position)
      {
        Player.transform.position = position;
        Game.Frames(2);
      }

      internal void EnterFacility() => Entrance(true).TeleportPlayer();

      internal void LeaveFacility() => Entrance(false).TeleportPlayer();

      private static EntranceTeleport Entrance(bool outside) => Object.FindObjectsOfType<EntranceTeleport>()
        .First(e => e.entranceId == 0 && e.isEntranceToBuilding == outside);

      /// <summary>Ship leave; the end-of-round report names the contract as successful.</summary>
      internal void LeaveAndExpectSuccess(string title)
      {
        Game.Start.ShipLeave();
        Assert.True(Game.RunUntil(() => HostGame.ScreenTexts().Any(t => t.Text.StartsWith(title + " ·")), 40f));
        Assert.Contains(HostGame.ScreenTexts(), t => t.Text == title + " · SUCCESSFUL");
        Assert.True(Game.RunUntil(() => HostGame.ScreenTexts().Any(t => t.Text == "SUCCESS"), 15f));
      }

      public void Dispose()
      {
        RoundSetupContractDebugApi.ClearForcedContract("all");
        if (!Game.Start.inShipPhase)
        {
          if (!Game.Start.shipIsLeaving) Game.Start.ShipLeave();
          Game.RunUntil(() => Game.Start.inShipPhase, 60f);
        }
        Game.Dispose();
      }
    }
  }
}
