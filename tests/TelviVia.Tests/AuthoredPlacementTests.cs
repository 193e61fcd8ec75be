/*
 * Drives the plug-in's authored-placement debug calls inside a landed host game and checks both
 * their string replies and the JSON store file they write. Each test reads the store file's bytes
 * before landing. Its work runs in a try whose finally calls Restore, so the file ends up
 * byte-for-byte as it was read. Tile looks up a generated tile by its prefab name, and Records
 * parses a store or export file through the StoreFile wrapper.
 */
using System.IO;
using System.Linq;
using BepInEx;
using DunGen;
using TelviVia.Example;
using TelviVia.Facility.Interior.Placement.Authored;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The authored placement calls: an object standing in a generated tile saved to the store in the config folder
  /// by its pose in that tile, exported, deleted, and resolved onto the tiles of the facility the game generated.
  /// Each test puts the shipped store file back as it found it.
  /// </summary>
  [Collection("Host")]
  public class AuthoredPlacementTests
  {
    private const string FileName = "com.zenririx.company.authored-placements.json";

    public AuthoredPlacementTests(HostFixture fixture) { }

    private static string StorePath => Path.Combine(Paths.ConfigPath, FileName);

    [Fact]
    public void ObjectSavedInAGeneratedTileIsStoredInTileTermsResolvedExportedAndDeleted()
    {
      // Read before the game lands so that the finally can write these exact bytes back, whatever
      // the test leaves in the file.
      byte[] shipped = File.ReadAllBytes(StorePath);
      // ExportLocalProfile creates this file; the test only compares the path it returns with this
      // one, counts the records in it, and deletes it in the finally.
      string export = Path.Combine(Paths.ConfigPath, "com.zenririx.company.authored-placements.all.json");
      using (var game = FacilityPlacementTests.Land())
      {
        try
        {
          Tile storage = Tile(game, "StorageRoom");
          var trap = new GameObject("PestTrapPreview");
          // The trap sits at local (3, 0, 2) in the StorageRoom tile with a 90° yaw. The record
          // must keep that local offset, not the world point.
          trap.transform.SetPositionAndRotation(storage.transform.TransformPoint(new Vector3(3f, 0f, 2f)), Quaternion.Euler(0f, 90f, 0f));

          // The display name "Pest Trap" must come back as the kind "pest-trap", and the tile name
          // without the "(Clone)" suffix that the generated tile carries, as the next asserts
          // check.
          Assert.Equal(StorePath, AuthoredInteriorPlacementDebugApi.SavePlacement("Pest Trap", "tests-trap", trap.transform, ""));
          var record = Records(File.ReadAllText(StorePath)).Single(r => r.objectId == "tests-trap");
          Assert.Equal(("pest-trap", "Level1Flow", "StorageRoom"), (record.objectKind, record.flowName, record.tileName));
          Assert.Equal(new Vector3(3f, 0f, 2f), record.localPosition);

          // Saved and shipped records alike stand where their tile of this facility puts them.
          Assert.True(AuthoredInteriorPlacementDebugApi.TryGetSavedPlacement("pest-trap", "tests-trap", out Vector3 position, out Quaternion rotation));
          Assert.Equal(trap.transform.position, position);
          Assert.True(Quaternion.Angle(trap.transform.rotation, rotation) < 0.1f);
          // A null id asks for a shipped record, which is expected at local (5, 0, -5) of this
          // facility's BoilerRoom tile.
          Assert.True(AuthoredInteriorPlacementDebugApi.TryGetSavedPlacement("waste-incinerator", null, out Vector3 incinerator, out _));
          Assert.Equal(Tile(game, "BoilerRoom").transform.TransformPoint(new Vector3(5f, 0f, -5f)), incinerator);

          Assert.Equal(export, AuthoredInteriorPlacementDebugApi.ExportLocalProfile());
          // The new record plus the shipped ones. The refused-call test finds six records in the
          // store when nothing has been added.
          Assert.Equal(7, Records(File.ReadAllText(export)).Count(r => r.flowName == "Level1Flow"));

          // The reply starts with the count of records removed, here the single one saved above.
          Assert.StartsWith("deleted 1 record(s)", AuthoredInteriorPlacementDebugApi.DeletePlacement("pest-trap", "tests-trap"));
          Assert.False(AuthoredInteriorPlacementDebugApi.TryGetSavedPlacement("pest-trap", "tests-trap", out _, out _));
          Assert.DoesNotContain(Records(File.ReadAllText(StorePath)), r => r.objectId == "tests-trap");
        }
        finally
        {
          // Runs inside the using, so the plug-in's delete call in Restore is made before the
          // landed game is disposed.
          Restore(shipped);
          File.Delete(export);
        }
      }
    }

    [Fact]
    public void SavingTheSameObjectAgainMovesItsRecord()
    {
      byte[] shipped = File.ReadAllBytes(StorePath);
      using (var game = FacilityPlacementTests.Land())
      {
        try
        {
          var trap = new GameObject("PestTrapPreview");
          trap.transform.position = Tile(game, "StorageRoom").transform.TransformPoint(new Vector3(3f, 0f, 2f));
          AuthoredInteriorPlacementDebugApi.SavePlacement("pest-trap", "tests-trap", trap.transform, "");
          trap.transform.position = Tile(game, "ServerRoom").transform.TransformPoint(new Vector3(-2f, 0f, 6f));
          // Same kind, but the id differs in case and has a trailing space. The single-record
          // assert below passes only if the plug-in treats both ids as one object and stores the
          // id without the space. The record then moves to ServerRoom at local (-2, 0, 6).
          AuthoredInteriorPlacementDebugApi.SavePlacement("pest-trap", "Tests-Trap ", trap.transform, "");

          var record = Assert.Single(Records(File.ReadAllText(StorePath)), r => r.objectId.ToLowerInvariant() == "tests-trap");
          Assert.Equal(("ServerRoom", new Vector3(-2f, 0f, 6f)), (record.tileName, record.localPosition));
          Assert.True(AuthoredInteriorPlacementDebugApi.TryGetSavedPlacement("pest-trap", "tests-trap", out Vector3 position, out _));
          Assert.Equal(trap.transform.position, position);
        }
        finally
        {
          Restore(shipped);
        }
      }
    }

    [Theory]
    [InlineData("save on the ship", "save failed: no dungeon tile at the placement")]
    [InlineData("save a ship kind", "save failed: no ship placement handler for 'ship-terminal'")]
    [InlineData("delete unknown", "delete failed: no 'pest-trap' record with id 'tests-none'")]
    public void RefusedCallsSayWhyAndLeaveTheStoreAsItWas(string call, string reply)
    {
      byte[] shipped = File.ReadAllBytes(StorePath);
      using (var game = FacilityPlacementTests.Land())
      {
        try
        {
          var onShip = new GameObject("Preview");
          // The elevator's position lies in no dungeon tile, which is what the first reply
          // reports.
          onShip.transform.position = game.Start.elevatorTransform.position;
          var inRoom = new GameObject("Preview");
          inRoom.transform.position = Tile(game, "StorageRoom").transform.position;
          // "Ship Terminal" appears as the kind "ship-terminal" in the reply. It is refused even
          // though the preview stands at a room tile's origin.
          string answer = call == "save on the ship" ? AuthoredInteriorPlacementDebugApi.SavePlacement("pest-trap", "tests-trap", onShip.transform, "")
            : call == "save a ship kind" ? AuthoredInteriorPlacementDebugApi.SavePlacement("Ship Terminal", "tests-terminal", inRoom.transform, "")
            : AuthoredInteriorPlacementDebugApi.DeletePlacement("pest-trap", "tests-none");

          Assert.Equal(reply, answer);
          // Compares the contents of the two arrays, so a refused call must not rewrite the file
          // at all, not even with the same records.
          Assert.Equal(shipped, File.ReadAllBytes(StorePath));
          // Still the six shipped records in the plug-in's own count after a refused call.
          Assert.StartsWith("authored placements: 6 record(s)", AuthoredInteriorPlacementDebugApi.GetStatus());
        }
        finally
        {
          Restore(shipped);
        }
      }
    }

    /// <summary>
    /// Generated tiles are clones named "&lt;prefab&gt;(Clone)". Single throws, failing the test at
    /// this point, if the dungeon holds none or several of that prefab.
    /// </summary>
    private static Tile Tile(HostGame game, string prefab) =>
      game.Round.dungeonGenerator.Generator.CurrentDungeon.AllTiles.Single(t => t.name == prefab + "(Clone)");

    /// <summary>
    /// JsonUtility reads an object, not a bare array, so the file's records list is reached through
    /// StoreFile.
    /// </summary>
    private static System.Collections.Generic.List<AuthoredInteriorPlacementRecord> Records(string json) =>
      JsonUtility.FromJson<StoreFile>(json).records;

    // The test's record deleted through the plug-in's call, which leaves the store as the plug-in read it at its
    // start, and the shipped file back in place.
    private static void Restore(byte[] shipped)
    {
      // The reply is ignored. When the test saved nothing, this call just answers that no such
      // record exists.
      AuthoredInteriorPlacementDebugApi.DeletePlacement("pest-trap", "tests-trap");
      File.WriteAllBytes(StorePath, shipped);
    }

    /// <summary>
    /// JsonUtility matches fields by name, so the field must stay named records to match the key in
    /// the store file.
    /// </summary>
    [System.Serializable]
    private sealed class StoreFile
    {
      public System.Collections.Generic.List<AuthoredInteriorPlacementRecord> records = new System.Collections.Generic.List<AuthoredInteriorPlacementRecord>();
    }
  }
}
