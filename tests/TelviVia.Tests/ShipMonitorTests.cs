/*
 * Checks the ship monitor's contract text in a live hosted game and in its two pure pieces. The
 * first test routes to a moon with a forced Survey contract, reads the monitor's rich text, then
 * switches the ShipMonitorText config off and on, expecting the game's plain orbit page and stock
 * font size and then the contract text again. The second test drives the redraw policy with a
 * table of flags. The third builds the text directly to check escaping and where it ends. The
 * forced contract and the config are reset in finally, so later tests in the shared Host
 * collection start clean.
 */
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>The ship's main monitor: the routed moon's contract while the config is on, the game's own text when it is off.</summary>
  [Collection("Host")]
  public class ShipMonitorTests
  {
    public ShipMonitorTests(HostFixture fixture) { }

    [Fact]
    public void MonitorShowsTheRoutedMoonsContractAndGivesTheGameItsTextBackWhenTurnedOff()
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      {
        // The assertions read this label, which both the game and the contract text write to.
        var monitor = game.Start.screenLevelDescription;
        // The look the game's label has before anything restyles it.
        float stockSize = new UnityEngine.GameObject("StockLabel").AddComponent<TMPro.TextMeshProUGUI>().fontSize;
        // Forces Survey onto level index 1, the moon routed to below, so the monitor shows a known
        // contract rather than a rolled one.
        MoonContractState.SetForcedContract(1, MoonContractType.Survey, true);
        try
        {
          game.Type("route experimentation");
          game.Type("confirm");
          // Half a second of game time lets the monitor update run before the text is read.
          game.Run(0.5f);
          Assert.Equal(
            "<color=#00D7E6>ORBITING:</color> <color=#00FF0D>41 Experimentation</color>\n" +
            "<color=#00D7E6>CONTRACT:</color> <color=#00FF0D>Survey</color>\n" +
            "<color=#00D7E6>RISK:</color> <color=#00FF0D>B</color>\n" +
            "<color=#00D7E6>WEATHER:</color> <color=#00FF0D>None</color>\n" +
            "<color=#00D7E6>OBJECTIVE:</color> <color=#00FF0D>Deploy survey beacons</color>\n" +
            "<color=#FFFFFF>REWARD:</color> <color=#FFFFFF>QUOTA -20%</color>", monitor.text);

          // Turned off in a config menu: within a moment the game's orbit page and its look are back.
          ContractsBootstrap.ShipMonitorText.Value = false;
          game.Run(0.5f);
          // The font size must match a fresh TextMeshProUGUI's default, which shows the restyle
          // was undone and not just the text replaced.
          Assert.Equal("Orbiting: 41 Experimentation\nA moon with an abandoned facility.\n", monitor.text);
          Assert.Equal(stockSize, monitor.fontSize);

          ContractsBootstrap.ShipMonitorText.Value = true;
          game.Run(0.5f);
          Assert.StartsWith("<color=#00D7E6>ORBITING:</color> <color=#00FF0D>41 Experimentation</color>\n<color=#00D7E6>CONTRACT:", monitor.text);
        }
        finally
        {
          // Restoring here keeps a failed assertion from leaving the monitor text off for the next
          // test.
          ContractsBootstrap.ShipMonitorText.Value = true;
          MoonContractState.ClearForcedContracts(-1, true);
        }
      }
    }

    // Off after a write: the style goes back, and the game redraws now unless a lease holds the monitor or the
    // label is hidden, in which case the redraw stays owed.
    [Theory]
    [InlineData(true, false, false, false, false, true, false, false, false)]
    [InlineData(false, false, false, false, true, false, false, false, false)]
    [InlineData(false, true, false, false, true, false, true, true, false)]
    [InlineData(false, true, false, true, true, false, true, false, true)]
    [InlineData(false, true, false, false, false, false, true, false, true)]
    [InlineData(false, false, true, false, true, false, false, true, false)]
    public void TurningTheMonitorTextOffRestoresAndRedrawsOrOwesTheRedraw(
      bool enabled, bool wrote, bool pending, bool lease, bool shown,
      bool write, bool restore, bool refresh, bool owed)
    {
      // Rows: on writes; off with nothing written does nothing; off after a write restores the
      // style and redraws only if no lease holds and the label is shown, else owes it; an owed
      // redraw with the label shown is paid.
      var step = MoonContractShipMonitorPolicy.Decide(enabled, wrote, pending, lease, shown);

      Assert.Equal((write, restore, refresh, owed), (step.Write, step.RestoreStyle, step.VanillaRefresh, step.VanillaPending));
    }

    [Theory]
    [InlineData("Survey", "Deploy survey beacons", "credits:80", "\n<color=#00D7E6>OBJECTIVE:</color> <color=#00FF0D>Deploy survey beacons</color>\n<color=#FFFFFF>REWARD:</color> <color=#FFFFFF>credits:80</color>")]
    [InlineData("Survey", "Deploy survey beacons", "", "\n<color=#00D7E6>OBJECTIVE:</color> <color=#00FF0D>Deploy survey beacons</color>")]
    [InlineData("Salvage", null, "credits:80", "")]
    [InlineData("<b>Odd</b> & Co", "Fix <it>", "", "\n<color=#00D7E6>OBJECTIVE:</color> <color=#00FF0D>Fix &lt;it&gt;</color>")]
    public void MonitorTextEndsAfterTheWeatherWithoutAnObjectiveAndEscapesValues(
      string contract, string objective, string reward, string tail)
    {
      // A null objective ends the text at the weather row and drops the reward even when one is
      // given, while an empty reward drops only the reward row.
      string text = MoonContractShipMonitorText.Build("41 Experimentation", contract, "B", "None", objective, reward);

      // The ampersand is replaced first so the entities made from angle brackets are not escaped a
      // second time.
      string escaped = contract.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
      Assert.Equal(
        "<color=#00D7E6>ORBITING:</color> <color=#00FF0D>41 Experimentation</color>\n" +
        "<color=#00D7E6>CONTRACT:</color> <color=#00FF0D>" + escaped + "</color>\n" +
        "<color=#00D7E6>RISK:</color> <color=#00FF0D>B</color>\n" +
        "<color=#00D7E6>WEATHER:</color> <color=#00FF0D>None</color>" + tail, text);
    }
  }
}
