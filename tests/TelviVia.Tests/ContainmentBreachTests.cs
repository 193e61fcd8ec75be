using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TelviVia.Contracts._Shared;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The Containment Breach played on a landed moon: the first player inside starts the lockdown, the entrances
  /// refuse everyone while it holds, waves of the moon's indoor enemies come through the vents, and surviving the
  /// waves ends the lockdown.
  /// </summary>
  [Collection("Host")]
  public class ContainmentBreachTests
  {
    private static readonly List<bool> s_openingRan = new List<bool>();

    public ContainmentBreachTests(HostFixture fixture) { }

    [Fact]
    public void SurvivingTheWavesInsideTheLockedDownFacilityCompletesTheBreach()
    {
      using var round = new ContractRound("ContainmentBreach", game => ContractRound.AddEnemy<CrawlerAI>(game.Start.levels[2], "Thumper"));
      RoundManager manager = round.Game.Round;
      round.EnterFacility();
      Vector3 inside = round.Player.transform.position;

      // The lockdown drops ten seconds after the first player is inside: the first wave comes through the vents and
      // its minute runs on the card.
      Assert.True(round.Game.RunUntil(() => manager.SpawnedEnemies.Count == 2, 15f));
      round.Game.Run(2f);
      Assert.StartsWith("Survive wave 1 · 00:5", Assert.Single(ContractRound.CardRows()));
      Vector3[] vents = manager.allEnemyVents.Select(v => v.floorNode.position).ToArray();
      Assert.All(manager.SpawnedEnemies, e => Assert.Contains(e.transform.position, vents));
      Assert.All(manager.SpawnedEnemies, e => Assert.Equal("Thumper", e.enemyType.enemyName));

      // The way out is shut.
      ContractRound.Entrance(0, false).TeleportPlayer();
      Assert.True(round.Player.isInsideFactory);
      Assert.Equal(inside, round.Player.transform.position);

      // Risk B: two waves of a minute; the second brings two more enemies.
      Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().Any(r => r.StartsWith("Survive wave 2 · ")), 65f));
      Assert.True(round.Game.RunUntil(() => manager.SpawnedEnemies.Count == 4, 5f));
      round.AssertCardWithin(65f, "Return to orbit");
      Assert.All(ContractRound.Objectives(), o => Assert.Equal(o.Key != MoonContractObjective.ReturnObjectiveKey, o.IsComplete));
      // The end of the breach burns out what is left of the waves, and the entrances open again.
      Assert.All(manager.SpawnedEnemies, e => Assert.True(e.isEnemyDead));
      ContractRound.Entrance(0, false).TeleportPlayer();
      Assert.False(round.Player.isInsideFactory);

      Assert.Equal("CONTAINMENT BREACH · SUCCESSFUL", round.LeaveAndReadReport());
    }

    /// <summary>
    /// Waves draw only on the moon's spawnable indoor enemies: an entry with no weight, with spawning disabled or with
    /// no prefab never comes through a vent, and a moon with none of them still gets its lockdown and its end.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WavesComeOnlyFromTheMoonsSpawnableIndoorEnemies(bool spawnableEntry)
    {
      using var breach = new ShortBreach();
      using var round = new ContractRound("ContainmentBreach", game =>
      {
        SelectableLevel level = game.Start.levels[2];
        ContractRound.AddEnemy<FlowermanAI>(level, "Bracken").spawningDisabled = true;
        ContractRound.AddEnemy<SandSpiderAI>(level, "Bunker Spider", 0);
        ContractRound.AddEnemy<NutcrackerEnemyAI>(level, "Nutcracker").enemyPrefab = null;
        if (spawnableEntry) ContractRound.AddEnemy<CrawlerAI>(level, "Thumper", 5);
      });
      round.EnterFacility();

      round.AssertCardWithin(40f, "Return to orbit");
      Assert.Equal(spawnableEntry ? new[] { "Thumper", "Thumper" } : new string[0],
        round.Game.Round.SpawnedEnemies.Select(e => e.enemyType.enemyName));
      Assert.Equal("CONTAINMENT BREACH · SUCCESSFUL", round.LeaveAndReadReport());
    }

    /// <summary>
    /// The breach keeps the facility's power on: a breaker thrown during the lockdown is reset within the second and
    /// the lights come back.
    /// </summary>
    [Fact]
    public void ABreakerThrownDuringTheLockdownIsResetAndTheLightsComeBack()
    {
      using var breach = new ShortBreach();
      using var round = new ContractRound("ContainmentBreach");
      RoundManager manager = round.Game.Round;
      BreakerBox box = Assert.Single(UnityEngine.Object.FindObjectsOfType<BreakerBox>());
      round.EnterFacility();
      Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().Any(r => r.StartsWith("Survive wave 1 · 00:13")), 20f));

      round.WalkTo(box.transform.position + box.transform.forward * 1.5f);
      box.breakerSwitches[0].GetComponent<AnimatedObjectTrigger>().TriggerAnimation(round.Player);
      Assert.False(box.isPowerOn);
      Assert.All(manager.allPoweredLights, l => Assert.False(l.enabled));

      Assert.True(round.Game.RunUntil(() => box.isPowerOn, 1.5f));
      Assert.Equal(0, box.leversSwitchedOff);
      Assert.All(manager.allPoweredLights, l => Assert.True(l.enabled));
      Assert.All(manager.allPoweredLightsAnimators, a => Assert.True(a.GetBool("on")));
    }

    /// <summary>
    /// While the lockdown holds, no entrance lets a player through and the main entrance's door will not start to open
    /// (the fire exit's still does); before the lockdown and after the breach the main door opens.
    /// </summary>
    [Fact]
    public void TheLockdownKeepsTheMainEntranceDoorShutUntilTheBreachEnds()
    {
      using var breach = new ShortBreach();
      using var round = new ContractRound("ContainmentBreach");
      var harmony = new Harmony("telvivia.tests.containment.entrance-door");
      harmony.Patch(AccessTools.Method(typeof(EntranceTeleport), nameof(EntranceTeleport.StartOpeningEntrance)),
        postfix: new HarmonyMethod(typeof(ContainmentBreachTests), nameof(NoteOpening)));
      try
      {
        EntranceTeleport mainInside = ContractRound.Entrance(0, false), mainOutside = ContractRound.Entrance(0, true);
        EntranceTeleport fireInside = ContractRound.Entrance(1, false), fireOutside = ContractRound.Entrance(1, true);
        Assert.True(Opens(mainOutside));
        round.EnterFacility();
        Assert.True(round.Game.RunUntil(() => ContractRound.CardRows().Any(r => r.StartsWith("Survive wave 1 · 00:13")), 20f));

        Assert.False(Opens(mainInside));
        Assert.False(Opens(mainOutside));
        Assert.True(Opens(fireInside));
        Assert.True(Opens(fireOutside));
        Vector3 inside = round.Player.transform.position;
        fireInside.TeleportPlayer();
        Assert.True(round.Player.isInsideFactory);
        Assert.Equal(inside, round.Player.transform.position);

        round.AssertCardWithin(40f, "Return to orbit");
        Assert.True(Opens(mainInside));
        fireInside.TeleportPlayer();
        Assert.False(round.Player.isInsideFactory);
      }
      finally
      {
        harmony.UnpatchAll(harmony.Id);
      }
    }

    // Whether the game's own StartOpeningEntrance went on to run when a player started to open the door.
    private static bool Opens(EntranceTeleport entrance)
    {
      s_openingRan.Clear();
      entrance.StartOpeningEntrance();
      return Assert.Single(s_openingRan);
    }

    private static void NoteOpening(bool __runOriginal) => s_openingRan.Add(__runOriginal);

    /// <summary>While alive, a breach on a moon of risk B is one wave of fifteen seconds.</summary>
    private sealed class ShortBreach : IDisposable
    {
      private readonly BepInEx.Configuration.ConfigEntry<string> _waves =
        Plugin.Instance.Config.Bind("Containment Breach", "Waves By Risk", "C=1, B=2, A=3, S=4");
      private readonly BepInEx.Configuration.ConfigEntry<string> _seconds =
        Plugin.Instance.Config.Bind("Containment Breach", "Wave Duration Seconds By Risk", "C=45, B=60, A=75, S=90");
      private readonly string _savedWaves, _savedSeconds;

      public ShortBreach()
      {
        _savedWaves = _waves.Value;
        _savedSeconds = _seconds.Value;
        _waves.Value = "C=1, B=1, A=1, S=1";
        _seconds.Value = "C=15, B=15, A=15, S=15";
      }

      public void Dispose()
      {
        _waves.Value = _savedWaves;
        _seconds.Value = _savedSeconds;
      }
    }
  }
}
