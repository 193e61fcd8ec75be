using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The Blackout Audit played on a landed moon: the facility's power is cut, its powered lights are split into
  /// zones, one breaker box each; a player finds the boxes and throws their levers back up, zone by zone.
  /// </summary>
  [Collection("Host")]
  public class BlackoutAuditTests
  {
    public BlackoutAuditTests(HostFixture fixture) { }

    /// <summary>
    /// Three boxes required (the setting for the moon's risk): the facility's two spots hold the game's boxes, the
    /// third is the plug-in's own, mounted on a wall from the game's prefab.
    /// </summary>
    [Fact]
    public void ResettingEveryBreakerBoxRestoresThePowerAndCompletesTheAudit()
    {
      Assert.True(Chainloader.PluginInfos[Plugin.Guid].Instance.Config.TryGetEntry("Blackout Audit", "Breakers Required By Risk", out ConfigEntry<string> required));
      string before = required.Value;
      required.Value = "C=1, B=3, A=3, S=3";
      try
      {
        using var round = new ContractRound("BlackoutAudit");
        RoundManager manager = round.Game.Round;
        // The plug-in's box comes once its placement, spread over frames, has found a wall; then every box is cut off.
        BreakerBox[] Boxes() => Object.FindObjectsOfType<BreakerBox>().OrderBy(b => b.transform.position.x).ToArray();
        Assert.True(round.Game.RunUntil(() => Boxes().Length == 3 && Boxes().All(b => !b.isPowerOn), 150f));
        BreakerBox[] boxes = Boxes();
        Assert.Equal(3, manager.allPoweredLights.Count);
        Assert.All(manager.allPoweredLights, l => Assert.False(l.enabled));
        round.AssertCard("Locate the breaker boxes 0/3");

        round.EnterFacility();
        ResetBox(round, boxes[0]);
        // One zone is back: its lights are on, the other boxes and their zones are still dark.
        round.AssertCard("Locate the breaker boxes 1/3", "Reset the breaker boxes 1/3");
        Assert.False(boxes[1].isPowerOn);
        Assert.Contains(manager.allPoweredLights, l => l.enabled);
        Assert.Contains(manager.allPoweredLights, l => !l.enabled);

        ResetBox(round, boxes[1]);
        round.AssertCard("Locate the breaker boxes 2/3", "Reset the breaker boxes 2/3");
        ResetBox(round, boxes[2]);
        round.AssertCard("Return to orbit");
        Assert.All(manager.allPoweredLights, l => Assert.True(l.enabled));
        Assert.All(manager.allPoweredLightsAnimators, a => Assert.True(a.GetBool("on")));

        Assert.Equal("BLACKOUT AUDIT · SUCCESSFUL", round.LeaveAndReadReport());
      }
      finally
      {
        required.Value = before;
      }
    }

    /// <summary>
    /// An interior whose light fixtures have no animator gives the audit nothing to switch: the round plays a plain
    /// scrap objective and ends normally (the light lists' refresh must not call itself again through its own hook).
    /// </summary>
    [Fact]
    public void ARoundOnAnInteriorWithoutLightAnimatorsFallsBackToScrapAndEnds()
    {
      using var round = new ContractRound("BlackoutAudit", game =>
      {
        foreach (GameObject tile in game.Round.dungeonFlowTypes[0].dungeonFlow.GetUsedTileSets().SelectMany(set => set.TileWeights.Weights).Select(w => w.Value))
          foreach (Animator animator in tile.GetComponentsInChildren<Animator>(true))
            Object.DestroyImmediate(animator);
      });
      Assert.Empty(round.Game.Round.allPoweredLightsAnimators);
      Assert.NotEmpty(GameObject.FindGameObjectsWithTag("PoweredLight"));
      round.AssertCard("Collect the scrap");
      round.Game.Run(5f);

      // The audit is called off for the round: it ends as a plain salvage day.
      Assert.Equal("PERFORMANCE REPORT", round.LeaveAndReadReport());
    }

    /// <summary>The player walks up to the box and throws each lever that is down back up.</summary>
    private static void ResetBox(ContractRound round, BreakerBox box)
    {
      round.WalkTo(box.transform.position + box.transform.forward * 1.5f);
      foreach (AnimatedObjectTrigger lever in box.breakerSwitches.Select(s => s.GetComponent<AnimatedObjectTrigger>()))
        if (!lever.boolValue) lever.TriggerAnimation(round.Player);
      Assert.True(box.isPowerOn);
    }
  }
}
