using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Modules.Hud;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// The contract card the plug-in shows once the ship has landed, with its alert belt, and the performance report
  /// it writes into the game's end-of-round screen, through played rounds.
  /// </summary>
  [Collection("Host")]
  public class HudCardAndReportTests
  {
    public HudCardAndReportTests(HostFixture fixture) { }

    // ---- HUD card -----------------------------------------------------------------------------------------

    [Fact]
    public void LandingShowsTheCardAWeatherChangeRunsOnItsAlertBeltAndLeavingHidesIt()
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
      {
        Assert.True(game.RunUntil(() => HudRound.Shows("Collect the survey drones from the drop ship"), 20f));
        var canvas = GameObject.Find("ZENRIRIX_ContractHud");
        Assert.NotNull(canvas);
        Assert.Equal("SURVEY", Text(canvas, "TitleText").text);
        Assert.Equal(1f, Shell(canvas).alpha);
        // The card's rows come from the contract's objectives: the first open step, not yet done.
        var card = CardSource().Current;
        Assert.Equal("Collect the survey drones from the drop ship", Assert.Single(card.Objectives).Text);
        Assert.Equal(HudCheckState.Pending, card.Objectives[0].State);
        Assert.Equal("contract-survey", card.IconName);

        // The weather turns mid-round: the belt under the card runs the alert for its hold, then retires it.
        game.Run(3f);
        Assert.False(HudRound.Shows("WEATHER CHANGED"));
        game.Time.currentLevelWeather = LevelWeatherType.Rainy;
        Assert.True(game.RunUntil(() => HudRound.Shows("WEATHER CHANGED · RAINY"), 1f));
        Assert.Contains("WEATHER CHANGED · RAINY", CardSource().Current.BeltText);
        Assert.False(game.RunUntil(() => !HudRound.Shows("WEATHER CHANGED"), 5f));
        Assert.True(game.RunUntil(() => !HudRound.Shows("WEATHER CHANGED"), 2f));
        Assert.Null(CardSource().Current.BeltText);

        game.Start.ShipLeave();
        game.Run(2f);
        card = CardSource().Current;
        Assert.Null(card.Title);
        Assert.Empty(card.Objectives);
        Assert.Equal(0f, Shell(canvas).alpha);
        HudRound.EndRound(game);
      }
    }

    [Fact]
    public void NoCardWhenTheShipTakesOffAgainBeforeTheCardIsDue()
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
      {
        game.Start.ShipLeave();
        game.Run(3f);

        Assert.True(ContractHUDManager.Instance == null || string.IsNullOrEmpty(CardSource().Current.Title));
        Assert.False(HudRound.Shows("SURVEY"));
        HudRound.EndRound(game);
      }
    }

    [Theory]
    [InlineData("Plant the beacons", 1, 3, false, "Plant the beacons 1/3", HudCheckState.Pending)]
    [InlineData("Plant the beacons", 3, 3, false, "Plant the beacons 3/3", HudCheckState.Complete)]
    [InlineData("Plant the beacons", 0, 3, true, "Plant the beacons 0/3", HudCheckState.Failed)]
    [InlineData("Locate <the cage>", 1, 1, true, "Locate ‹the cage›", HudCheckState.Failed)]
    [InlineData("Locate <the cage>", 0, 1, false, "Locate ‹the cage›", HudCheckState.Pending)]
    public void RowShowsCounterAndStateWithFailureWinning(
      string text, int complete, int total, bool failed, string expectedText, HudCheckState expectedState)
    {
      var row = ContractHudCardRows.Row(new MoonContractObjective(text, complete, total, failed));

      Assert.Equal(expectedText, row.Text);
      Assert.Equal(expectedState, row.State);
    }

    [Fact]
    public void LiveRowsPickTheOpenStepAndFallBackForSalvageAndFinishedContracts()
    {
      var rows = new List<HudCheckRow>();
      var objectives = new List<MoonContractObjective>
      {
        new MoonContractObjective("Collect the drones", 1, 1),
        new MoonContractObjective("Plant the beacons", 1, 3),
        new MoonContractObjective("Signal lost · 01:30", 0, 1, kind: MoonContractObjectiveKind.Status),
      };

      var step = ContractHudCardRows.Live(MoonContractType.Survey, objectives, rows);
      Assert.Equal("Plant the beacons · Signal lost · 01:30 1/3", Assert.Single(rows).Text);
      Assert.Equal((1, 3, "01:30"), (step.MarksDone, step.MarksTotal, step.Timer));

      // A salvage moon ignores the typed list and shows its fixed row.
      ContractHudCardRows.Live(MoonContractType.None, objectives, rows);
      Assert.Equal("Collect the scrap", Assert.Single(rows).Text);

      // Nothing left to do: one completed sentence without counters.
      var done = new List<MoonContractObjective> { new MoonContractObjective("Collect the drones", 1, 1) };
      step = ContractHudCardRows.Live(MoonContractType.Survey, done, rows);
      Assert.Equal(new HudCheckRow(ContractHudCardRows.AllComplete, HudCheckState.Complete), Assert.Single(rows));
      Assert.Equal((0, 0), (step.MarksDone, step.MarksTotal));
    }

    // An escalation's line on the belt: its title, a failed mark, and a counter only on a multi-step action.
    [Theory]
    [InlineData("THE STRANGER", "bundy.hunt", "Survive the hunt", 0, 1, false, false, "THE STRANGER · Survive the hunt")]
    [InlineData("THE STRANGER", "bundy.hunt", "Survive the hunt", 0, 1, true, false, "THE STRANGER · FAILED · Survive the hunt")]
    [InlineData("CONGREGATION", "cult.fires", "Douse the fires", 2, 5, false, false, "CONGREGATION · Douse the fires 2/5")]
    [InlineData("CONGREGATION", "cult.fires", "Ceremony · 01:30", 2, 5, false, true, "CONGREGATION · Ceremony · 01:30")]
    [InlineData("CONGREGATION", "cult.broadcast.1", "They are singing", 0, 1, false, false, "They are singing")]
    [InlineData("BLACKSITE RETRIEVAL", "blacksite.inbound", "Ship on approach", 0, 1, false, false, "BLACKSITE SHIP INBOUND")]
    [InlineData("BLACKSITE RETRIEVAL", "blacksite.drive", "Recover the drive", 0, 1, false, false, "BLACKSITE · Recover the drive")]
    public void BeltLineCarriesTitleFailureAndActionCounter(
      string title, string key, string text, int complete, int total, bool failed, bool status, string expected)
    {
      var line = new System.Text.StringBuilder();
      var objective = new MoonContractObjective(text, complete, total, failed,
        status ? MoonContractObjectiveKind.Status : MoonContractObjectiveKind.Action, key);

      ContractHudAlertText.Append(line, title, in objective);

      Assert.Equal(expected, line.ToString());
    }

    // ---- Round-end performance report --------------------------------------------------------------------

    // Two days in one game: each report reads its own day (the scrap brought aboard, the notes, the moon's props), and
    // hides the HUD while it stands as long as the shared library's setting says so.
    [Fact]
    public void LeavingTheMoonShowsTheReportWithTheContractResultAndTheRevisedQuota()
    {
      ConfigEntry<bool> hideHud = CoreHideHudSetting();
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      {
        int moonScrap;
        using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
        {
          game.Time.profitQuota = 300;
          moonScrap = MoonScrap().Count();
          Assert.Single(Object.FindObjectsOfType<BreakerBox>());
          GrabbableObject aboard = HudRound.CarryAboard(game);
          game.Run(3f);
          game.Start.ShipLeave();

          // No objective was done, so the contract failed and its penalty raised the quota by 20 %.
          Assert.True(game.RunUntil(() => HudRound.Cells().GetValueOrDefault("GRADE", "") != "" && HudRound.Cells()["QUOTA"] == "360", 30f));
          game.Run(1f); // the grade letter rolls before it settles
          Assert.Equal(360, game.Time.profitQuota);
          Assert.True(HudRound.Shows("SURVEY · FAILURE"));
          var cells = HudRound.Cells();
          Assert.Equal("FAILURE", cells["CONTRACT"]);
          Assert.Equal("0", cells["DEATHS"]);
          Assert.Equal("D", cells["GRADE"]);
          var report = ContractPerformanceReportUi.PublishedReportOn(game.Hud);
          Assert.NotNull(report);
          Assert.Equal((300, 360), (report.RevisedQuota.StartAmount, report.RevisedQuota.Amount));
          // The scrap carried into the ship's room counts as collected, out of the level's total.
          var scrap = ContractPerformanceReportUi.RoundEndTheme.PublishedBoxes.Single(b => b.Heading == "SCRAP");
          Assert.Equal((aboard.scrapValue, ((int)game.Round.totalScrapValueInLevel).ToString()), (scrap.Amount, scrap.SecondaryValue));
          Assert.True(HudRound.Shows("$" + aboard.scrapValue + " scrap delivered"));
          Assert.True(HudRound.Shows("QUOTA +20%"));
          // The stock bottom row gives way to the report's row.
          Assert.False(game.Hud.statsUIElements.quotaNumerator.gameObject.activeSelf);
          // The HUD's groups and control tips are hidden while the report stands, and come back after it.
          Assert.True(HudHidden(game));
          HudRound.EndRound(game);
          Assert.True(game.RunUntil(() => HudShown(game), 20f));
        }

        // Day 2, the library's setting off: the HUD stays; the report reads this day alone.
        hideHud.Value = false;
        try
        {
          using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
          {
            // Yesterday's moon took its props with it.
            Assert.Single(Object.FindObjectsOfType<BreakerBox>());
            Assert.Equal(moonScrap, MoonScrap().Count());
            game.Run(3f);
            game.Start.ShipLeave();
            Assert.True(game.RunUntil(() => HudRound.Cells().GetValueOrDefault("QUOTA") == "432", 40f));
            game.Run(1f);
            Assert.Equal(0, ContractPerformanceReportUi.RoundEndTheme.PublishedBoxes.Single(b => b.Heading == "SCRAP").Amount);
            Assert.False(HudRound.Shows("scrap delivered"));
            Assert.True(HudShown(game));
            HudRound.EndRound(game);
          }
        }
        finally
        {
          hideHud.Value = true;
        }
      }
    }

    // The host walks some 100 m off the ship and back: its notes count those steps. The lobby's three empty seats share
    // its client id but are nobody's, so they neither take over its entry nor restart its count every frame.
    [Fact]
    public void TheReportCreditsTheHostsOwnWalkNotAnEmptySeats()
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      using (HudRound.Land(game, "experimentation", MoonContractType.Survey))
      {
        PlayerControllerB host = game.Players[0];
        for (int frame = 0; frame < 400; frame++)
        {
          host.transform.position += (frame < 200 ? Vector3.forward : Vector3.back) * 0.25f;
          game.Frames(1);
        }
        game.Start.ShipLeave();

        Assert.True(game.RunUntil(() => ContractPerformanceReportUi.PublishedReportOn(game.Hud) != null, 30f));
        string notes = ContractPerformanceReportUi.PublishedReportOn(game.Hud).PlayerNotes[0];
        Assert.Contains("131 steps surveyed", notes);
        Assert.True(game.RunUntil(() => HudRound.Shows("131 steps surveyed"), 5f));
        HudRound.EndRound(game);
      }
    }

    [Theory]
    [InlineData("experimentation", true)]  // an ordinary moon without a contract: the salvage report
    [InlineData("gordion", false)]         // a moon that never takes contracts: the stock screen stays
    public void WithoutAContractTheReportShowsOnlyForSalvageMoons(string moon, bool reportShown)
    {
      using (var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance"))
      using (HudRound.Land(game, moon, MoonContractType.None))
      {
        game.Run(3f);
        game.Start.ShipLeave();
        Assert.True(game.RunUntil(() => game.Hud.statsUIElements.quotaDenominator.text.Length > 0, 30f));

        // The report's cells come in one after another; the stock screen has none.
        Assert.Equal(reportShown, game.RunUntil(() => HudRound.Cells().ContainsKey("CONTRACT"), 8f));
        Assert.True(HudRound.Shows("PERFORMANCE REPORT"));
        Assert.Equal(reportShown, ContractPerformanceReportUi.PublishedReportOn(game.Hud) != null);
        Assert.Equal(reportShown ? "NONE" : null, HudRound.Cells().GetValueOrDefault("CONTRACT"));
        Assert.Equal(!reportShown, game.Hud.statsUIElements.quotaNumerator.gameObject.activeSelf);
        HudRound.EndRound(game);
      }
    }

    // ---- helpers ------------------------------------------------------------------------------------------

    private static readonly FieldInfo CardSourceField =
      typeof(ContractHUDManager).GetField("_cardSource", BindingFlags.Instance | BindingFlags.NonPublic);

    private static ContractHudCardSource CardSource() =>
      (ContractHudCardSource)CardSourceField.GetValue(ContractHUDManager.Instance);

    private static CanvasGroup Shell(GameObject canvas) =>
      canvas.GetComponent<CanvasGroup>();

    private static TMP_Text Text(GameObject root, string name) =>
      root.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == name);

    private static IEnumerable<GrabbableObject> MoonScrap() =>
      Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties.isScrap && !g.isInShipRoom);

    private static HUDElement[] HudGroups(HostGame game) =>
      new[] { game.Hud.PlayerInfo, game.Hud.Inventory, game.Hud.Chat, game.Hud.Tooltips, game.Hud.Clock, game.Hud.Compass };

    private static bool HudHidden(HostGame game) => HudGroups(game).All(g => g.canvasGroup.alpha == 0f)
      && game.Hud.controlTipLines.All(l => !l.gameObject.activeSelf);

    private static bool HudShown(HostGame game) => HudGroups(game).All(g => g.canvasGroup.alpha == 1f)
      && game.Hud.controlTipLines.All(l => l.gameObject.activeSelf);

    // The shared library's own setting: whether the HUD hides during ship transit and the round-end report.
    private static ConfigEntry<bool> CoreHideHudSetting()
    {
      Assert.True(Chainloader.PluginInfos["com.zenririx.core"].Instance.Config.TryGetEntry("HUD", "Hide HUD During Transit And Report", out ConfigEntry<bool> entry));
      Assert.True(entry.Value);
      return entry;
    }
  }

  /// <summary>A played round for the HUD tests: the contract forced onto the routed moon, landed through the game's calls.</summary>
  internal sealed class HudRound : IDisposable
  {
    private HudRound() { }

    /// <summary>Routes to the moon at the terminal with the contract forced onto it and lands; disposing drops the force.</summary>
    public static HudRound Land(HostGame game, string moon, MoonContractType contract)
    {
      MoonContractState.SetForcedContract(game.MoonIndex(moon), contract, true);
      game.Type("route " + moon);
      game.Type("confirm");
      game.Start.StartGame();
      Assert.True(game.RunUntil(() => game.Start.shipHasLanded, 60f));
      return new HudRound();
    }

    public void Dispose() => MoonContractState.ClearForcedContracts(-1, true);

    /// <summary>Plays the round out after the ship has left: the stats screen, then back in orbit.</summary>
    public static void EndRound(HostGame game)
    {
      if (!game.Start.shipIsLeaving) game.Start.ShipLeave();
      Assert.True(game.RunUntil(() => game.Start.inShipPhase, 60f));
    }

    /// <summary>
    /// The host's player goes into the facility, takes a piece of its scrap, comes back out and lets it go in the
    /// ship's room; returns the piece.
    /// </summary>
    public static GrabbableObject CarryAboard(HostGame game)
    {
      PlayerControllerB player = game.Players[0];
      GrabbableObject scrap = Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.isScrap && g.transform.position.y < -100f);
      ContractRound.Entrance(0, true).TeleportPlayer();
      player.transform.position = scrap.transform.position + Vector3.back;
      game.Frames(2);
      Transform eye = player.gameplayCamera.transform;
      eye.rotation = Quaternion.LookRotation(scrap.transform.position - eye.position);
      typeof(PlayerControllerB).GetMethod("BeginGrabObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
      game.Frames(1);
      Assert.Same(scrap, player.currentlyHeldObjectServer);
      ContractRound.Entrance(0, false).TeleportPlayer();
      player.transform.position = game.Start.elevatorTransform.position;
      game.Frames(2);
      player.DiscardHeldObject();
      game.Frames(1);
      Assert.True(scrap.isInShipRoom);
      return scrap;
    }

    /// <summary>Whether any text that stands on the screen (the terminal aside) holds the fragment.</summary>
    public static bool Shows(string fragment) => HostGame.ScreenTexts()
      .Any(t => t.Canvas != "TerminalCanvas" && t.Text.Contains(fragment));

    /// <summary>Heading → value of each cell the end-of-round report shows (a cell holds a "Heading" and a "Primary" text).</summary>
    public static Dictionary<string, string> Cells()
    {
      var cells = new Dictionary<string, string>();
      foreach (var heading in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.name == "Heading"))
      {
        var primary = heading.transform.parent.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "Primary");
        if (primary != null) cells[heading.text] = primary.text;
      }
      return cells;
    }
  }
}
