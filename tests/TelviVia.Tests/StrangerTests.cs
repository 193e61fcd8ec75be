using System;
using System.Linq;
using LethalLib.Modules;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.Bundy;
using TelviVia.Escalations.Bundy.AI;
using TelviVia.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// The Stranger: his enemy type registered at start from bundy.bundle, and a forced Stranger in a played
  /// round - spawned by an outside fire exit, hunting the crew, gone when the round ends.
  /// </summary>
  [Collection("Host")]
  public sealed class StrangerTests : IDisposable
  {
    private HostGame _game;

    public StrangerTests(HostFixture fixture)
    {
    }

    public void Dispose()
    {
      Played.End(_game);
    }

    [Fact]
    public void StrangerIsRegisteredFromHisBundleAtStart()
    {
      Enemies.SpawnableEnemy entry = Enemies.spawnableEnemies.Single(e => e.enemy.enemyName == "BundyChainsaw");

      Assert.Same(BundyPlugin.ChainsawEnemyType, entry.enemy);
      Assert.Equal("bundy.bundle", BundyPlugin.ModAssets.name);
      GameObject prefab = entry.enemy.enemyPrefab;
      Assert.Equal("BundyChainsaw", prefab.name);
      Assert.Same(entry.enemy, prefab.GetComponent<BundyAIChainsaw>().enemyType);
      Assert.Contains(prefab, NetworkPrefabs.RegisteredPrefabs);
      // He never spawns by the moon's own roll, only as the escalation; outside, on every moon.
      Assert.Equal(0, entry.rarity);
      Assert.Equal(Enemies.SpawnType.Outside, entry.spawnType);
      Assert.Equal(Levels.LevelTypes.All, entry.spawnLevels);
      Assert.Equal("stranger", entry.infoKeyword.word);
      Assert.StartsWith("The Stranger\n\nDanger level: Unknown", entry.terminalNode.displayText);
    }

    [Fact]
    public void ForcedStrangerSpawnsOutsideNearTheFireExit()
    {
      BundyAIChainsaw stranger = Spawned();

      Assert.Contains(stranger, _game.Round.SpawnedEnemies);
      Assert.True(stranger.isOutside);
      Vector3 fireExit = Object.FindObjectsOfType<EntranceTeleport>()
        .Single(e => e.entranceId != 0 && e.isEntranceToBuilding).entrancePoint.position;
      Assert.InRange(Flat(stranger.transform.position - fireExit).magnitude, 0f, 45f);
      Assert.True(NavMesh.SamplePosition(stranger.transform.position, out _, 0.5f, NavMesh.AllAreas));
      Assert.True(_game.RunUntil(() => Played.OnScreen("THE STRANGER"), 10f));
    }

    [Fact]
    public void StrangerChasesThePlayerOutsideAndKillsHim()
    {
      BundyAIChainsaw stranger = Spawned();
      var player = _game.Players[0];
      // The crew's host steps off the ship, some way towards him.
      player.isInHangarShipRoom = false;
      Vector3 toShip = Flat(_game.Start.elevatorTransform.position - stranger.transform.position).normalized;
      player.transform.position = stranger.transform.position + toShip * 30f;
      Assert.True(_game.RunUntil(() => Played.OnScreen("THE STRANGER · IT IS HUNTING YOU"), 10f));

      Assert.True(_game.RunUntil(() => Vector3.Distance(stranger.transform.position, player.transform.position) < 15f, 20f));
      Assert.Same(player, stranger.targetPlayer);
      Assert.True(_game.RunUntil(() => player.isPlayerDead, 60f));
      Assert.Equal(0, player.health);
    }

    [Fact]
    public void StrangerIsGoneWhenTheRoundEnds()
    {
      BundyAIChainsaw stranger = Spawned();

      _game.Start.ShipLeave();
      _game.Frames(1);
      Assert.False(Played.OnScreen("THE STRANGER"));
      Assert.True(_game.RunUntil(() => stranger == null, 20f));
      Assert.DoesNotContain(_game.Round.SpawnedEnemies, e => e is BundyAIBase);

      // Back in orbit nothing of him is staged, and the next landing rolls afresh.
      Assert.True(_game.RunUntil(() => _game.Start.inShipPhase && !_game.Start.shipIsLeaving, 60f));
      MoonEscalationState.DescribeDebugStage(true, out RuntimeEscalationKind kind, out _);
      Assert.Equal(RuntimeEscalationKind.Unrolled, kind);
    }

    [Theory]
    [InlineData(false, false, false, "KnockDown")]
    [InlineData(true, false, false, "Die")]
    [InlineData(true, true, false, "Die")]
    [InlineData(false, true, false, "Ignore")]
    [InlineData(true, false, true, "Ignore")]
    public void KillingHimKnocksHimDownUnlessTheRigHasCaughtHim(bool rigCaptured, bool pairedAction, bool alreadyDead, string expected)
    {
      Assert.Equal(expected, BundyStalkerPolicy.DecideKill(rigCaptured, pairedAction, alreadyDead).ToString());
    }

    /// <summary>The Stranger forced onto a played landing on Assurance, starting at once: him once he has spawned.</summary>
    private BundyAIChainsaw Spawned()
    {
      _game = Played.Routed("assurance");
      Assert.StartsWith("ok: ", RoundSetupEscalationDebugApi.Arm("Stranger", 0f, false));
      Played.Land(_game);
      Assert.True(_game.RunUntil(() => Object.FindObjectOfType<BundyAIChainsaw>() != null, 10f));
      _game.Frames(1);
      return Object.FindObjectOfType<BundyAIChainsaw>();
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
  }
}
