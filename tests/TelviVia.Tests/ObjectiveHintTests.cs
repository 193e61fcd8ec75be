using System.Linq;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Example;
using TelviVia.ShipSystems.Rendering.Outlines;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The objective hint: a player who stays inside the facility while the objective is still unfound sees it
  /// outlined through the walls for the blink's hold, once per objective.
  /// </summary>
  [Collection("Host")]
  public class ObjectiveHintTests
  {
    public ObjectiveHintTests(HostFixture fixture) { }

    [Theory]
    [InlineData("WasteDisposal", true)]
    [InlineData("WasteDisposal", false)] // hints turned off: nothing is outlined
    [InlineData("BlackoutAudit", true)] // the breaker boxes' bodies
    public void StayingInsideWithTheObjectiveUnfoundOutlinesItForTheBlinkOnce(string contract, bool hintsOn)
    {
      float delay = ContractsBootstrap.ObjectiveHintDelaySeconds.Value;
      ContractsBootstrap.ObjectiveHintDelaySeconds.Value = 2f;
      ContractsBootstrap.ObjectiveHintsEnabled.Value = hintsOn;
      try
      {
        using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
        using (HudRound.Land(game, "experimentation", System.Enum.Parse<MoonContractType>(contract)))
        {
          var player = game.Players[0];
          Object.FindObjectsOfType<EntranceTeleport>().Single(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
          Renderer[] Objective() => contract == "WasteDisposal"
            ? Object.FindObjectOfType<WasteDisposalIncineratorController>()?.GetComponentsInChildren<Renderer>() ?? new Renderer[0]
            : Object.FindObjectsOfType<BreakerBox>().SelectMany(b => b.GetComponentsInChildren<MeshRenderer>()).ToArray<Renderer>();
          Assert.True(game.RunUntil(() => Objective().Length > 0, 40f));
          var objective = Objective();
          Assert.Null(Outline(player));

          bool Outlined() => Outline(player) is OutlineEffect outline
            && objective.All(r => outline.Targets.TryGetValue(r, out var target) && target.Value == 1f);
          Assert.Equal(hintsOn, game.RunUntil(Outlined, 3f));
          if (hintsOn)
          {
            // The blink holds for its six seconds, then the outline fades out and does not come back.
            Assert.False(game.RunUntil(() => !Outlined(), 5.5f));
            Assert.True(game.RunUntil(() => Outline(player) == null, 1.5f));
            Assert.False(game.RunUntil(() => Outline(player) != null, 5f));
          }
          HudRound.EndRound(game);
        }
      }
      finally
      {
        ContractsBootstrap.ObjectiveHintDelaySeconds.Value = delay;
        ContractsBootstrap.ObjectiveHintsEnabled.Value = true;
      }
    }

    // The hint's clock (delay 5 s, blink 6 s): it counts only while the player and the target are inside,
    // pauses outside, starts over when the objective is found, and blinks again only with a repeat set.
    // Steps: i = inside, o = the player outside, t = the target outside the facility, f = found; then seconds.
    [Theory]
    [InlineData("i4.5", 0f, "Counting", 0)]
    [InlineData("i5", 0f, "Blinking", 1)]
    [InlineData("i3 o20 i2", 0f, "Blinking", 1)]
    [InlineData("i3 f0 i3", 0f, "Counting", 0)]
    [InlineData("t10", 0f, "Idle", 0)]
    [InlineData("i5 i6", 0f, "Done", 1)]
    [InlineData("i5 o1", 0f, "Done", 1)]
    [InlineData("i5 i6 i9.5", 10f, "Waiting", 1)]
    [InlineData("i5 i6 i10", 10f, "Blinking", 2)]
    public void HintClockCountsOnlyInsideAndBlinksOncePerObjectiveUnlessItRepeats(
      string steps, float repeat, string phase, int blinks)
    {
      var timer = new ContractPityTimer();
      var settings = new ContractPityTimerSettings(5f, 6f, repeat);
      foreach (string step in steps.Split(' '))
      {
        char where = step[0];
        float seconds = float.Parse(step.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
        var input = new ContractPityTimerInput
        {
          DeltaSeconds = 0.25f,
          Enabled = true,
          LocalPlayerAlive = true,
          LocalPlayerInside = where != 'o',
          // Outside the facility the runtime takes no new reading.
          Reading = where == 'o' ? ContractPityReading.NotSampled
            : where == 't' ? ContractPityReading.TargetOutside : ContractPityReading.TargetInside,
          ObjectiveKey = "waste.locate",
          ObjectiveFound = where == 'f',
        };
        if (where == 'f')
        {
          timer.Tick(in input, in settings);
          continue;
        }
        for (int tick = 0; tick < Mathf.RoundToInt(seconds / 0.25f); tick++) timer.Tick(in input, in settings);
      }

      Assert.Equal((phase, blinks), (timer.Phase.ToString(), timer.BlinkSerial));
    }

    private static OutlineEffect Outline(GameNetcodeStuff.PlayerControllerB player) =>
      player.gameplayCamera.GetComponentInChildren<OutlineEffect>();
  }
}
