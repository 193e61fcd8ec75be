using System.Linq;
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

    [Fact]
    public void ResettingEveryBreakerBoxRestoresThePowerAndCompletesTheAudit()
    {
      using var round = new ContractRound("BlackoutAudit");
      RoundManager manager = round.Game.Round;
      BreakerBox[] boxes = Object.FindObjectsOfType<BreakerBox>().OrderBy(b => b.transform.position.x).ToArray();
      Assert.Equal(2, boxes.Length);
      Assert.All(boxes, b => Assert.False(b.isPowerOn));
      Assert.Equal(3, manager.allPoweredLights.Count);
      Assert.All(manager.allPoweredLights, l => Assert.False(l.enabled));
      round.AssertCard("Locate the breaker boxes 0/2");

      round.EnterFacility();
      ResetBox(round, boxes[0]);
      // One zone is back: its lights are on, the other box and its zone are still dark.
      round.AssertCard("Locate the breaker boxes 1/2", "Reset the breaker boxes 1/2");
      Assert.False(boxes[1].isPowerOn);
      Assert.Contains(manager.allPoweredLights, l => l.enabled);
      Assert.Contains(manager.allPoweredLights, l => !l.enabled);

      ResetBox(round, boxes[1]);
      round.AssertCard("Return to orbit");
      Assert.All(manager.allPoweredLights, l => Assert.True(l.enabled));
      Assert.All(manager.allPoweredLightsAnimators, a => Assert.True(a.GetBool("on")));

      Assert.Equal("BLACKOUT AUDIT · SUCCESSFUL", round.LeaveAndReadReport());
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
