using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using TelviVia.Contracts._Shared;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// Each contract type's objective played to its end in a round: the contract forced on the routed moon, the
  /// landing through the game, the crew doing what a player does through the game's own calls (grab, carry, drop,
  /// interact, push with the stick, walk), until the card shows only the return to orbit; the ship leaves and the
  /// report shows the success. Then the rules these rest on: what counts, and what is refused out of turn.
  /// </summary>
  [Collection("Host")]
  public class ContractTypeTests
  {
    public ContractTypeTests(HostFixture fixture) { }

    // ---- Survey -----------------------------------------------------------------------------------------------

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
          MoonContractState.TryGetSurveyTarget(site, out Vector3 target, out _, out _, out _, out _);
          PlantAt(round, new Vector3(target.x, -200f, target.z), inside: true);
        }

        Assert.True(game.RunUntil(() => round.Objectives().All(o => o.IsComplete || o.Key == MoonContractObjective.ReturnObjectiveKey), 5f));
        Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
        round.LeaveAndExpectSuccess("SURVEY");
        // The planted beacons do not outlive the round.
        Assert.Empty(Beacons());
      }
    }

    /// <summary>A beacon counts only where it rests on an open site: not in a room without one, not outside, not twice on one site.</summary>
    [Theory]
    [InlineData("in the entrance room, away from every site")]
    [InlineData("outside on the moon")]
    [InlineData("on a site that already has its beacon")]
    public void SurveyBeaconCountsOnlyAtAnOpenSite(string where)
    {
      using (var round = new Round("Survey"))
      {
        var game = round.Game;
        Assert.True(game.RunUntil(() => Beacons().Count() >= 2 && MoonContractState.SurveyTargetsReady, 60f));
        MoonContractState.TryGetSurveyTarget(0, out Vector3 site, out _, out _, out _, out _);
        int expected = 0;
        if (where == "on a site that already has its beacon")
        {
          PlantAt(round, new Vector3(site.x, -200f, site.z), inside: true);
          expected = 1;
        }
        Assert.Equal(expected, round.Objective("survey.plant").Complete);

        Vector3 spot = where == "outside on the moon" ? new Vector3(0f, 0f, 40f)
          : where == "in the entrance room, away from every site" ? new Vector3(-4f, -200f, 4f)
          : new Vector3(site.x + 1f, -200f, site.z + 1f);
        GrabbableObject beacon = PlantAt(round, spot, inside: where != "outside on the moon");
        Assert.Equal(expected, round.Objective("survey.plant").Complete);
        Assert.False(round.Objective("survey.plant").IsComplete);
        Assert.False(beacon.isHeld);
      }
    }

    /// <summary>A beacon from the drop ship, carried to the spot (through the main entrance when inside) and let go.</summary>
    private static GrabbableObject PlantAt(Round round, Vector3 spot, bool inside)
    {
      GrabbableObject beacon = Beacons().First(b => !b.isHeld && b.transform.position.y > -100f && Vector3.Distance(b.transform.position, spot) > 3f);
      round.Grab(beacon);
      Assert.Same(beacon, round.Player.currentlyHeldObjectServer);
      if (inside) round.EnterFacility();
      round.WalkTo(spot);
      round.Player.DiscardHeldObject();
      round.Game.Run(1f);
      if (inside) round.LeaveFacility();
      return beacon;
    }

    // ---- Payload ----------------------------------------------------------------------------------------------

    [Fact]
    public void PayloadCartPushedOutOfTheFacilityAndIntoTheShipMagnetCompletesTheContract()
    {
      var gamepad = InputSystem.AddDevice<Gamepad>();
      try
      {
        using (var round = new Round("Payload"))
        {
          var game = round.Game;
          // The cart is placed once the plug-in's budgeted scan of the facility is done.
          Assert.True(game.RunUntil(() => PayloadContract.ActiveCart != null, 150f));
          PayloadCartController cart = PayloadContract.ActiveCart;
          InteractTrigger handle = cart.GetComponentsInChildren<InteractTrigger>(true).Single();
          Assert.False(round.Objective(PayloadContract.LocateKey).IsComplete);

          round.EnterFacility();
          round.WalkTo(handle.transform.position + Vector3.down);
          handle.Interact(round.Player.transform);
          game.Run(1f);
          // The cart holds its pusher where the handle stands.
          Assert.True(cart.IsAttachedToLocalPlayer);
          Assert.True(Vector3.ProjectOnPlane(handle.transform.position - round.Player.transform.position, Vector3.up).magnitude < 0.1f);
          Assert.True(round.Objective(PayloadContract.LocateKey).IsComplete);

          // Pushed to the main entrance and through it; outside, on to the ship's magnet.
          EntranceTeleport inside = Entrance(false);
          Push(game, gamepad, cart, inside.transform.position, () => Vector3.Distance(round.Player.transform.position, inside.transform.position) < 2.5f);
          inside.TeleportPlayer();
          game.Frames(2);
          Assert.True(cart.IsOutside);
          Assert.True(round.Objective("payload.move").IsComplete);
          Transform magnet = game.Start.magnetPoint;
          Push(game, gamepad, cart, magnet.position, () => Vector3.ProjectOnPlane(cart.transform.position - magnet.position, Vector3.up).magnitude < 1f);

          // Let go at the magnet with the magnet off, the cart rolls on up to the ship's hull and stays there; the
          // magnet lever on, it is pulled in.
          handle.Interact(round.Player.transform);
          game.Run(3f);
          Assert.False(cart.IsAttached);
          Assert.False(round.Objective("payload.secure").IsComplete);
          game.Start.magnetOn = true;
          Assert.True(game.RunUntil(() => cart.IsDelivered, 20f));
          Assert.True(round.Objective("payload.secure").IsComplete);
          Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
          round.LeaveAndExpectSuccess("PAYLOAD HAUL");
        }
      }
      finally
      {
        InputSystem.RemoveDevice(gamepad);
      }
    }

    /// <summary>
    /// The pusher holds the stick forward, steering the cart's heading toward the target, until done. The cart holds
    /// its driver: the game's move input, read from the stick, goes to the steer and is zeroed before it walks them.
    /// </summary>
    private static void Push(HostGame game, Gamepad gamepad, PayloadCartController cart, Vector3 target, Func<bool> done)
    {
      for (float waited = 0f; !done(); waited += HostGame.FrameSeconds)
      {
        Assert.True(waited < 60f && cart.IsAttached);
        Vector3 heading = -Flat(cart.transform.forward);
        float turn = Vector3.SignedAngle(heading, Vector3.ProjectOnPlane(target - cart.transform.position, Vector3.up), Vector3.up);
        var stick = new Vector2(Mathf.Clamp(turn / 30f, -1f, 1f), 1f);
        InputState.Change(gamepad.leftStick, stick);
        game.Frames(1);
        Assert.Equal(Vector2.zero, game.Players[0].moveInputVector);
        Assert.Equal(Mathf.Abs(stick.x) > 0.001f ? stick.x : 0f, PayloadPushPatches.LastPayloadSteerInput, 4);
      }
      InputState.Change(gamepad.leftStick, Vector2.zero);
    }

    // ---- Waste Disposal -------------------------------------------------------------------------------------

    [Fact]
    public void WasteDisposalScrapLoadedThroughTheDoorAndBurnedCompletesTheContract()
    {
      using (Setting("Waste Disposal", "Burn Seconds Per Scrap Value", 0.02f))
      using (var round = new Round("WasteDisposal"))
      {
        var game = round.Game;
        var incinerator = new Incinerator(round);
        Assert.False(round.Objective("waste.load").IsComplete);
        incinerator.Approach();
        Assert.True(round.Objective(WasteDisposalContract.LocateKey).IsComplete);

        // Scrap from the facility floor, one piece at a time, until the chamber holds the value on its screen.
        incinerator.Use("DoorTrigger");
        while (incinerator.Controller.StagedValue < incinerator.Controller.RequiredValue)
        {
          GrabbableObject scrap = incinerator.Feed(highest: true);
          Assert.True(scrap == null);
        }
        Assert.True(round.Objective("waste.load").IsComplete);
        Assert.False(round.Objective("waste.burn").IsComplete);

        incinerator.Use("DoorTrigger");
        incinerator.Use("StartTrigger");
        Assert.Equal(WasteDisposalIncineratorController.IncineratorState.Burning, incinerator.Controller.State);
        Assert.True(game.RunUntil(() => incinerator.Controller.IsComplete, 30f));
        Assert.True(round.Objective("waste.burn").IsComplete);
        Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
        round.LeaveAndExpectSuccess("WASTE DISPOSAL");
      }
    }

    /// <summary>The incinerator takes scrap only through its open door and burns only a full load behind a shut one.</summary>
    [Theory]
    [InlineData("scrap offered with the door shut")]
    [InlineData("start with the door open")]
    [InlineData("start short of the value")]
    public void WasteDisposalRefusesScrapAndStartsOutOfTurn(string attempt)
    {
      using (var round = new Round("WasteDisposal"))
      {
        var incinerator = new Incinerator(round);
        var controller = incinerator.Controller;
        incinerator.Approach();
        switch (attempt)
        {
          case "scrap offered with the door shut":
            GrabbableObject scrap = incinerator.Feed(highest: true);
            Assert.Equal(0, controller.StagedValue);
            Assert.Same(scrap, round.Player.currentlyHeldObjectServer);
            break;
          case "start with the door open":
            incinerator.Use("DoorTrigger");
            while (controller.StagedValue < controller.RequiredValue) incinerator.Feed(highest: true);
            incinerator.Use("StartTrigger");
            break;
          case "start short of the value":
            incinerator.Use("DoorTrigger");
            incinerator.Feed(highest: false);
            Assert.InRange(controller.StagedValue, 1, controller.RequiredValue - 1);
            incinerator.Use("DoorTrigger");
            incinerator.Use("StartTrigger");
            break;
        }
        Assert.Equal(WasteDisposalIncineratorController.IncineratorState.Loading, controller.State);
        if (attempt != "start with the door open") Assert.False(round.Objective("waste.load").IsComplete);
        Assert.False(round.Objective("waste.burn").IsComplete);
      }
    }

    [Fact]
    public void WasteDisposalMalfunctionHaltsTheBurnUntilAPlayerRepairsIt()
    {
      using (Setting("Waste Disposal", "Burn Seconds Per Scrap Value", 0.05f))
      using (Setting("Waste Disposal", "Malfunction Interval Min Seconds", 5f))
      using (Setting("Waste Disposal", "Malfunction Interval Max Seconds", 5f))
      using (var round = new Round("WasteDisposal"))
      {
        var game = round.Game;
        var incinerator = new Incinerator(round);
        var controller = incinerator.Controller;
        incinerator.Approach();
        incinerator.Use("DoorTrigger");
        while (controller.StagedValue < controller.RequiredValue) incinerator.Feed(highest: true);
        incinerator.Use("DoorTrigger");
        incinerator.Use("StartTrigger");

        Assert.True(game.RunUntil(() => controller.State == WasteDisposalIncineratorController.IncineratorState.Malfunctioned, 6f));
        Assert.Equal("Repair the incinerator and restart the burn", round.Objective("waste.burn").Text);
        game.Run(5f);
        Assert.Equal(WasteDisposalIncineratorController.IncineratorState.Malfunctioned, controller.State);

        incinerator.Use("RepairTrigger");
        Assert.Equal(WasteDisposalIncineratorController.IncineratorState.Burning, controller.State);
        Assert.True(game.RunUntil(() => controller.IsComplete, 10f));
        Assert.True(round.Objective("waste.burn").IsComplete);
      }
    }

    // ---- Shadow Raid ----------------------------------------------------------------------------------------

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

        // Every container's crate holds its item; one of them the hard drive.
        Assert.All(Object.FindObjectsOfType<BreachContainerController>(), c => Assert.NotEqual(0UL, c.EmbeddedCache.ContainedItemNetworkId));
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

    /// <summary>The drill takes hold only when let go by a closed container's lock; dropped a few steps off, it lies there.</summary>
    [Fact]
    public void ShadowRaidDrillDroppedAwayFromTheLockDoesNotTakeHold()
    {
      using (var round = new Round("ShadowRaid"))
      {
        var game = round.Game;
        Assert.True(game.RunUntil(() => BreachDrillItem.FindActive() != null, 60f));
        BreachDrillItem drill = BreachDrillItem.FindActive();
        Assert.True(game.RunUntil(() => drill.GetComponent<GrabbableObject>().grabbable, 5f));
        round.Grab(drill.GetComponent<GrabbableObject>());
        BreachContainerController container = Object.FindObjectsOfType<BreachContainerController>().First();
        Transform lockAnchor = container.LockAnchor;
        round.EnterFacility();
        round.WalkTo(new Vector3(lockAnchor.position.x, container.transform.position.y, lockAnchor.position.z) + Flat(lockAnchor.forward) * 3.5f);
        round.LookAt(lockAnchor.position);
        round.Player.DiscardHeldObject();
        game.Run(1f);

        Assert.False(drill.Attached);
        Assert.False(round.Objective("shadow.drill.mount").IsComplete);
        Assert.True(drill.GetComponent<GrabbableObject>().grabbable);
        Assert.False(container.IsOpen);
      }
    }

    // ---- Pest Control ---------------------------------------------------------------------------------------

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

        using (var bugs = new Monsters())
        {
          int caught = 0;
          for (int drop = 1; drop <= required; drop++)
          {
            // A monster follows the crew onto the platform; two come together to the last drop.
            int lured = drop == required ? 2 : 1;
            for (int i = 0; i < lured; i++) bugs.Spawn(game).transform.position = trap.transform.position;
            Assert.True(game.RunUntil(() => trap.SpecimenLured, 1f));

            // The pull holds the player in the lever throw for a moment.
            lever.Interact(round.Player.transform);
            game.Frames(1);
            Assert.True(round.Player.inSpecialInteractAnimation);
            caught += lured;
            Assert.True(game.RunUntil(() => trap.CapturedTotal == caught, 15f));
            Assert.False(round.Player.inSpecialInteractAnimation);
            if (drop == required) break;

            // The cage goes up again and the winch re-arms for the next one.
            lever.Interact(round.Player.transform);
            Assert.True(game.RunUntil(() => trap.State == PestControlTrapController.TrapState.Armed, 30f));
            Assert.False(round.Objective(PestControlObjectiveLines.TrapKey).IsComplete);
          }
          Assert.True(round.Objective(PestControlObjectiveLines.TrapKey).IsComplete);
          round.LeaveFacility();
          Assert.True(game.RunUntil(() => round.CardRows().Any(row => row.Contains("[ ]") && row.Contains("Return to orbit")), 5f));
          round.LeaveAndExpectSuccess("PEST CONTROL");
          // The report counts the specimens caught, not the drops.
          Assert.True(game.RunUntil(() => HostGame.ScreenTexts().Any(t => t.Text.Contains($"Trapped {caught} specimens")), 5f));
        }
      }
    }

    /// <summary>A drop counts only live monsters inside the platform's volume.</summary>
    [Theory]
    [InlineData("no monster about")]
    [InlineData("a monster beside the platform")]
    [InlineData("a dead monster on the platform")]
    public void PestControlDropCountsOnlyALiveMonsterOnThePlatform(string scene)
    {
      using (var round = new Round("PestControl"))
      {
        var game = round.Game;
        Assert.True(game.RunUntil(() => PestControlTrapController.Instance != null
          && PestControlTrapController.Instance.State == PestControlTrapController.TrapState.Armed, 10f));
        PestControlTrapController trap = PestControlTrapController.Instance;
        InteractTrigger lever = Trigger(trap.Preview, "InteractionTrigger");
        round.EnterFacility();
        round.WalkTo(lever.transform.position + Flat(lever.transform.position - trap.transform.position) * 0.8f);
        using (var bugs = new Monsters())
        {
          if (scene != "no monster about")
          {
            EnemyAI monster = bugs.Spawn(game);
            monster.transform.position = trap.transform.position + (scene == "a monster beside the platform" ? trap.transform.right * 3f : Vector3.zero);
            if (scene == "a dead monster on the platform") monster.KillEnemyOnOwnerClient();
            game.Run(1f);
          }
          Assert.False(trap.SpecimenLured);

          lever.Interact(round.Player.transform);
          Assert.True(game.RunUntil(() => trap.State == PestControlTrapController.TrapState.Dropped, 15f));
          game.Run(3f);
          Assert.Equal(0, trap.CapturedTotal);
          Assert.Equal(0, round.Objective(PestControlObjectiveLines.TrapKey).Complete);
        }
      }
    }

    /// <summary>A monster kind the game can spawn (its type and prefab, as the game's content holds them), gone again on dispose.</summary>
    private sealed class Monsters : IDisposable
    {
      private readonly GameObject _prefabs = new GameObject("EnemyPrefabs");
      private readonly EnemyType _type = ScriptableObject.CreateInstance<EnemyType>();

      internal Monsters()
      {
        _prefabs.SetActive(false);
        var prefab = new GameObject("HoarderBug");
        prefab.transform.SetParent(_prefabs.transform, false);
        prefab.AddComponent<NetworkObject>();
        _type.name = _type.enemyName = "Hoarding bug";
        _type.enemyPrefab = prefab;
        prefab.AddComponent<HoarderBugAI>().enemyType = _type;
      }

      /// <summary>One spawned by the game in the facility.</summary>
      internal EnemyAI Spawn(HostGame game)
      {
        NetworkObjectReference spawned = game.Round.SpawnEnemyGameObject(game.Round.insideAINodes[0].transform.position, 0f, -1, _type);
        Assert.True(spawned.TryGet(out NetworkObject monster));
        game.Frames(2);
        return monster.GetComponent<EnemyAI>();
      }

      public void Dispose()
      {
        Object.Destroy(_prefabs);
        Object.Destroy(_type);
      }
    }

    // ---- The round and the crew's hands ------------------------------------------------------------------

    private static Vector3 Flat(Vector3 direction) => Vector3.ProjectOnPlane(direction, Vector3.up).normalized;

    /// <summary>Sets one of the plug-in's config values for a test; disposing puts the old value back.</summary>
    internal static IDisposable Setting<T>(string section, string key, T value)
    {
      Assert.True(Chainloader.PluginInfos[Plugin.Guid].Instance.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry));
      T old = entry.Value;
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

    /// <summary>The main entrance: its outside half (into the building) or its inside half.</summary>
    private static EntranceTeleport Entrance(bool outside) => Object.FindObjectsOfType<EntranceTeleport>()
      .First(e => e.entranceId == 0 && e.isEntranceToBuilding == outside);

    /// <summary>The round's incinerator and the crew's hands on it.</summary>
    private sealed class Incinerator
    {
      private readonly Round _round;
      internal readonly WasteDisposalIncineratorController Controller;

      internal Incinerator(Round round)
      {
        _round = round;
        Assert.True(round.Game.RunUntil(() => WasteDisposalContract.ActiveIncinerator != null, 10f));
        Controller = WasteDisposalContract.ActiveIncinerator;
      }

      /// <summary>Into the facility and up to the chamber's front.</summary>
      internal void Approach()
      {
        _round.EnterFacility();
        _round.WalkTo(Controller.transform.position + Controller.transform.forward * 1.5f);
      }

      internal void Use(string control)
      {
        Trigger(Controller, control).Interact(_round.Player.transform);
        _round.Game.Run(1f);
      }

      /// <summary>A piece of scrap from the facility floor (the dearest or the cheapest), carried to the chamber and placed.</summary>
      internal GrabbableObject Feed(bool highest)
      {
        var loose = Object.FindObjectsOfType<GrabbableObject>()
          .Where(item => WasteDisposalIncineratorController.IsEligibleHeldScrap(item) && !item.isHeld && item.transform.position.y < -150f);
        GrabbableObject scrap = (highest ? loose.OrderByDescending(item => item.scrapValue) : loose.OrderBy(item => item.scrapValue)).First();
        _round.Grab(scrap);
        Assert.Same(scrap, _round.Player.currentlyHeldObjectServer);
        Approach();
        Use("PlaceTrigger");
        return scrap;
      }
    }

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
