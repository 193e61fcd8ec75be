using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using Unity.Netcode;
using UnityEngine;
using WesleysInteriorTools.Features;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// An interior made with Wesley's Interior Tools carries an optional objective: the card shows it once the local
  /// player sights one of its props, its scan node is pinned on the HUD for six seconds, the props' triggers count its
  /// steps up to the reward case, and the round-end report counts it.
  /// </summary>
  [Collection("Host")]
  public class SideObjectiveTests
  {
    public SideObjectiveTests(HostFixture fixture) { }

    [Fact]
    public void SightedOptionalObjectiveRunsThroughItsStepsAndTheReportCountsIt()
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
      {
        var interior = new Interior(game);
        var player = interior.WalkIn();
        Assert.True(game.RunUntil(() => HudRound.Shows("SURVEY"), 20f));
        game.Run(8f);
        Assert.False(HudRound.Shows("OPTIONAL"));
        Assert.DoesNotContain(game.Hud.scanElements, e => e.gameObject.activeSelf);

        interior.LookAtValves(player);
        Assert.True(game.RunUntil(() => HudRound.Shows("Complete the objective 0/2"), 2f));
        Assert.True(HudRound.Shows("OPTIONAL"));
        // The first sight draws a halo around the valve seen, on this player's screen only, for about two seconds.
        var halo = player.gameplayCamera.GetComponentInChildren<TelviVia.ShipSystems.Rendering.Outlines.OutlineEffect>();
        Assert.Contains(interior.Valves[0].GetComponentInParent<MeshRenderer>(), halo.Targets.Keys);
        // No scan is pinged: once the card has revealed the objective, the HUD's scan display shows its node as if
        // just scanned, for six seconds.
        Assert.True(game.RunUntil(() => game.Hud.scanElements.Any(e => e.gameObject.activeSelf), 5f));
        float pinned = UnityEngine.Time.time;
        var shown = game.Hud.scanElements.Single(e => e.gameObject.activeSelf);
        Assert.Equal(new[] { "OPTIONAL", "Complete the objective 0/2" },
          shown.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text));
        Assert.True(game.RunUntil(() => halo == null, 3f));
        Assert.True(game.RunUntil(() => !shown.gameObject.activeSelf, 7f));
        Assert.InRange(UnityEngine.Time.time - pinned, 5.5f, 6.5f);

        interior.Turn(player, 0);
        Assert.True(game.RunUntil(() => HudRound.Shows("Complete the objective 1/2"), 3f));
        interior.Turn(player, 1);
        Assert.True(game.RunUntil(() => HudRound.Shows("Collect the reward"), 3f));

        // The case opens: the reward lies in it and the row is done.
        player.hoveringOverTrigger = interior.Controller.InteractTrigger;
        interior.Controller.InteractTrigger.Interact(player.transform);
        Assert.True(game.RunUntil(() => HudRound.Shows("Reward recovered"), 3f));
        Assert.NotNull(interior.Controller.RewardSpawnTransform.GetComponentInChildren<GrabbableObject>());

        game.Start.ShipLeave();
        Assert.True(game.RunUntil(() => HudRound.Shows("Optional objectives: 1 of 1 completed"), 30f));
        HudRound.EndRound(game);
      }
    }

    // A node already under the prop is pinned instead of a new one, unless it is off, not a scan collider, a
    // creature's or a scrap item's.
    [Theory]
    [InlineData(true, true, -1, 0, true)]
    [InlineData(false, true, -1, 0, false)]
    [InlineData(true, false, -1, 0, false)]
    [InlineData(true, true, 4, 0, false)]
    [InlineData(true, true, -1, 2, false)]
    public void AnOwnScanNodeOfThePropIsReusedOnlyWhenItIsAPlainLiveNode(
      bool active, bool scanCollider, int creature, int nodeType, bool reused)
    {
      Assert.Equal(reused, SideObjectiveScanPinPolicy.CanReuse(active, scanCollider, creature, nodeType));
    }

    /// <summary>
    /// What an interior built with the tools carries, placed in the generated StorageRoom: the objective controller
    /// with one entry of two steps, its reward case, and two valves (a box each, with an interact trigger).
    /// </summary>
    private sealed class Interior
    {
      private readonly HostGame _game;
      private readonly Transform _room;
      public readonly OptionalObjectiveController Controller;
      public readonly List<InteractTrigger> Valves = new List<InteractTrigger>();

      public Interior(HostGame game)
      {
        _game = game;
        _room = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles
          .First(t => t.name.StartsWith("StorageRoom")).transform;
        var holder = new GameObject("OptionalObjectiveController");
        holder.transform.SetParent(_room, false);
        holder.AddComponent<NetworkObject>();
        Controller = holder.AddComponent<OptionalObjectiveController>();
        Controller.ObjectiveEntries.Add(new OptionalObjectiveEntry { Name = "Valves", CompletionsRequired = 2 });
        var rewardCase = new GameObject("RewardCase");
        rewardCase.transform.SetParent(holder.transform, false);
        rewardCase.transform.localPosition = new Vector3(0f, 0f, -6f);
        Controller.TriggerCollider = rewardCase.AddComponent<BoxCollider>();
        Controller.TriggerCollider.isTrigger = true;
        Controller.InteractTrigger = rewardCase.AddComponent<InteractTrigger>();
        Controller.RewardSpawnTransform = rewardCase.transform;
        Controller.RewardItemGood = game.Start.allItemsList.itemsList.First(i => i.itemName == "Gold bar");
        for (int i = 0; i < 2; i++)
        {
          var valve = new GameObject("Valve" + i);
          valve.transform.SetParent(_room, false);
          valve.transform.localPosition = new Vector3(-4f + 8f * i, 0.5f, 6f);
          valve.AddComponent<BoxCollider>();
          var mesh = new Mesh { vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) } };
          mesh.RecalculateBounds();
          valve.AddComponent<MeshFilter>().sharedMesh = mesh;
          valve.AddComponent<MeshRenderer>();
          var trigger = new GameObject("ValveTrigger");
          trigger.transform.SetParent(valve.transform, false);
          Valves.Add(trigger.AddComponent<InteractTrigger>());
          valve.AddComponent<OptionalObjectivePrefab>().ObjectiveName = "Valves";
        }
        holder.GetComponent<NetworkObject>().Spawn();
      }

      /// <summary>The local player goes in through the main entrance and walks into the room, facing away from the valves.</summary>
      public PlayerControllerB WalkIn()
      {
        var player = _game.Players[0];
        Object.FindObjectsOfType<EntranceTeleport>().Single(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
        Assert.True(player.isInsideFactory);
        player.transform.position = _room.position + new Vector3(-4f, 0f, -2f);
        player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        return player;
      }

      public void LookAtValves(PlayerControllerB player)
      {
        player.transform.rotation = Quaternion.LookRotation(Valves[0].transform.position - player.playerEye.position);
      }

      /// <summary>The player aims at the valve and uses it.</summary>
      public void Turn(PlayerControllerB player, int valve)
      {
        player.hoveringOverTrigger = Valves[valve];
        Valves[valve].Interact(player.transform);
      }
    }
  }
}
