using System;
using System.Linq;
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
  /// The Stranger forced in a played round: spawned by an outside fire exit, hunting the crew, gone when the round
  /// ends; and what a kill does to him.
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

    // Job: the Stranger forced onto a played landing spawns outside near the fire exit, hunts the player who steps
    // off the ship and kills him; when the ship leaves he is gone, and back in orbit nothing of him is staged.
    [Fact]
    public void ForcedStrangerSpawnsNearTheFireExitKillsThePlayerAndIsGoneWhenTheRoundEnds()
    {
      _game = Played.Routed("assurance");
      Assert.StartsWith("ok: ", RoundSetupEscalationDebugApi.Arm("Stranger", 0f, false));
      Played.Land(_game);
      Assert.True(_game.RunUntil(() => Object.FindObjectOfType<BundyAIChainsaw>() != null, 10f));
      _game.Frames(1);
      BundyAIChainsaw stranger = Object.FindObjectOfType<BundyAIChainsaw>();

      Assert.Contains(stranger, _game.Round.SpawnedEnemies);
      Assert.True(stranger.isOutside);
      Vector3 fireExit = Object.FindObjectsOfType<EntranceTeleport>()
        .Single(e => e.entranceId != 0 && e.isEntranceToBuilding).entrancePoint.position;
      Assert.InRange(Flat(stranger.transform.position - fireExit).magnitude, 0f, 45f);
      Assert.True(NavMesh.SamplePosition(stranger.transform.position, out _, 0.5f, NavMesh.AllAreas));

      // The crew's host steps off the ship, some way towards him.
      var player = _game.Players[0];
      player.isInHangarShipRoom = false;
      Vector3 toShip = Flat(_game.Start.elevatorTransform.position - stranger.transform.position).normalized;
      player.transform.position = stranger.transform.position + toShip * 30f;
      Assert.True(_game.RunUntil(() => Played.OnScreen("THE STRANGER · IT IS HUNTING YOU"), 10f));

      Assert.True(_game.RunUntil(() => Vector3.Distance(stranger.transform.position, player.transform.position) < 15f, 20f));
      Assert.Same(player, stranger.targetPlayer);
      Assert.True(_game.RunUntil(() => player.isPlayerDead, 60f));
      Assert.Equal(0, player.health);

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

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
  }
}
