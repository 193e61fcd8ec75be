using DunGen;
using TelviVia.Contracts._Shared;
using TelviVia.Core;
using TelviVia.Example;
using TelviVia.Facility.Interior.Placement;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The facility placement call another plug-in makes for a large fixture against a wall: it hands back a pose in
  /// the generated facility and reserves the volume until the caller releases it or the round ends.
  /// </summary>
  [Collection("Host")]
  public class FacilityPlacementTests
  {
    public FacilityPlacementTests(HostFixture fixture) { }

    [Fact]
    public void PlacementCallFindsAWallSpotOnARoomFloorAwayFromTheEntrance()
    {
      using (var game = Land())
      {
        Placement placed = Request(game, "tests-fixture", 2f, 2.5f, 1f, 1.5f);
        try
        {
          Assert.True(placed.Ok, placed.Tier);
          Assert.Equal("strict", placed.Tier);
          Tile tile = TileAt(game, placed.Position);
          Assert.NotNull(tile);
          Assert.DoesNotContain(tile.name, new[] { "StartRoom(Clone)", "Hallway(Clone)" });
          Assert.Equal(tile.transform.position.y, placed.Position.y, 2);

          // Its back stands against the room's wall, and the player uses it from the nav mesh in front of it.
          Vector3 forward = placed.Rotation * Vector3.forward;
          Assert.True(Physics.Raycast(placed.Position + Vector3.up, -forward, out RaycastHit wall, 1.5f));
          Assert.Equal(tile, wall.collider.GetComponentInParent<Tile>());
          Assert.True(Vector3.Dot(placed.InteractionPoint - placed.Position, forward) > 1f);
          Assert.True(NavMesh.SamplePosition(placed.InteractionPoint, out _, 0.1f, NavMesh.AllAreas));

          // A later day in the same facility: the first day's claim ended with its round, so another caller asking
          // the same is given the same spot.
          game.Start.ShipLeave();
          Assert.True(game.RunUntil(() => game.Start.inShipPhase, 60f));
          RouteAndLand(game);
          Placement again = Request(game, "tests-fixture-later", 2f, 2.5f, 1f, 1.5f);
          Assert.True(again.Ok, again.Tier);
          Assert.Equal(placed.Position, again.Position);
        }
        finally
        {
          FixtureReservationRegistry.Release("external-large-fixture:tests-fixture");
          FixtureReservationRegistry.Release("external-large-fixture:tests-fixture-later");
        }
      }
    }

    [Fact]
    public void ACallBeforeTheFacilityHasGeneratedIsAnsweredWithNoPlacement()
    {
      using (var game = new HostGame("71 Gordion", "220 Assurance"))
      {
        Placement placed = Request(game, "tests-early", 2f, 2.5f, 1f, 1.5f);

        Assert.False(placed.Ok);
        Assert.Equal("no-valid-placement", placed.Tier);
        Assert.Equal(Vector3.zero, placed.Position);
      }
    }

    internal sealed class Placement
    {
      public bool Ok;
      public Vector3 Position;
      public Quaternion Rotation;
      public Vector3 InteractionPoint;
      public string Tier;
    }

    // The call as another plug-in makes it; frames run until its answer comes.
    private static Placement Request(HostGame game, string requester, float width, float height, float depth, float frontClearance)
    {
      Placement answer = null;
      Assert.True(FacilityFeaturePlacementApi.RequestLargeBackWallPlacement(requester, width, height, depth, frontClearance, 10f,
        (ok, position, rotation, interaction, tier) => answer = new Placement { Ok = ok, Position = position, Rotation = rotation, InteractionPoint = interaction, Tier = tier }));
      Assert.True(game.RunUntil(() => answer != null, 120f));
      return answer;
    }

    // A day on Assurance without a contract, so that no contract's own fixtures stand in the facility.
    internal static HostGame Land()
    {
      var game = new HostGame("71 Gordion", "220 Assurance");
      try
      {
        RouteAndLand(game);
        return game;
      }
      catch
      {
        game.Dispose();
        throw;
      }
    }

    private static void RouteAndLand(HostGame game)
    {
      try
      {
        Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Assurance", "None", false));
        game.Type("route assurance");
        game.Type("confirm");
        game.Start.StartGame();
        Assert.True(game.RunUntil(() => game.Start.shipHasLanded, 30f));
      }
      finally
      {
        RoundSetupContractDebugApi.ClearForcedContract("all");
      }
    }

    internal static Tile TileAt(HostGame game, Vector3 position)
    {
      foreach (Tile tile in game.Round.dungeonGenerator.Generator.CurrentDungeon.AllTiles)
        if (tile.Bounds.Contains(position + Vector3.up * 0.1f)) return tile;
      return null;
    }
  }
}
