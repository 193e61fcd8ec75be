using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using TelviVia.Contracts._Shared;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Modules.Hud;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// The contract card the plug-in shows once the ship has landed, and the performance report it writes into
  /// the game's end-of-round screen.
  /// </summary>
  [Collection("Host")]
  public class HudCardAndReportTests
  {
    public HudCardAndReportTests(HostFixture fixture) { }

    // ---- HUD card -----------------------------------------------------------------------------------------

    [Fact]
    public void DoorsOpeningOnAContractMoonShowsTheCardWithTitleAndCurrentObjective()
    {
      using (var world = new World(MoonContractType.Survey))
      {
        world.OpenDoors();

        var canvas = GameObject.Find("LGUContractHUD_Canvas");
        Assert.NotNull(canvas);
        Assert.Equal("SURVEY", Text(canvas, "TitleText").text);
        Assert.Equal(1f, Shell(canvas).alpha);

        // The card's rows come from the contract's objectives: the first open step, not yet done.
        var card = CardSource().Current;
        Assert.Equal("Collect the survey drones from the drop ship", Assert.Single(card.Objectives).Text);
        Assert.Equal(HudCheckState.Pending, card.Objectives[0].State);
        Assert.Equal("contract-survey", card.IconName);
      }
    }

    [Theory]
    [InlineData(true, false)]  // still in orbit
    [InlineData(false, true)]  // the ship took off again before the card was due
    public void NoCardWhileTheShipIsNotLandedOnTheMoon(bool inShipPhase, bool shipIsLeaving)
    {
      using (var world = new World(MoonContractType.Survey))
      {
        world.Round.inShipPhase = inShipPhase;
        world.Round.shipIsLeaving = shipIsLeaving;
        world.OpenDoors();

        Assert.True(ContractHUDManager.Instance == null || string.IsNullOrEmpty(CardSource().Current.Title));
      }
    }

    [Fact]
    public void ShipLeavingHidesTheCard()
    {
      using (var world = new World(MoonContractType.Survey))
      {
        world.OpenDoors();
        Assert.Equal("SURVEY", CardSource().Current.Title);

        world.Round.ShipLeave();
        RunFrames(40);

        var card = CardSource().Current;
        Assert.Null(card.Title);
        Assert.Empty(card.Objectives);
        var canvas = GameObject.Find("LGUContractHUD_Canvas");
        Assert.Equal(0f, Shell(canvas).alpha);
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

    // ---- Round-end performance report --------------------------------------------------------------------

    [Fact]
    public void EndOfRoundStatsShowTheContractResultAndTheRevisedQuota()
    {
      using (var world = new World(MoonContractType.Survey))
      {
        world.Time.profitQuota = 300;
        var screen = world.BuildEndOfRoundScreen();
        screen.Numerator.text = "120";
        screen.Denominator.text = "300";

        world.Hud.FillEndGameStats(new EndOfGameStats(), 120);
        RunFrames(10);

        // No objective was done, so the contract failed and its penalty raised the quota by 20 %.
        Assert.Equal(360, world.Time.profitQuota);
        Assert.Equal("SURVEY · FAILURE", screen.Title.text);
        var cells = screen.Cells();
        Assert.Equal("FAILURE", cells["CONTRACT"]);
        Assert.Equal("0", cells["DEATHS"]);
        var report = ContractPerformanceReportUi.PublishedReportOn(world.Hud);
        Assert.NotNull(report);
        Assert.Equal((300, 360), (report.RevisedQuota.StartAmount, report.RevisedQuota.Amount));
        var scrap = ContractPerformanceReportUi.RoundEndTheme.PublishedBoxes.Single(b => b.Heading == "SCRAP");
        Assert.Equal((120, "300"), (scrap.Amount, scrap.SecondaryValue));
        Assert.Contains("QUOTA +20%", screen.Footer.text);
        // The stock bottom row gives way to the report's row.
        Assert.False(screen.Numerator.gameObject.activeSelf);
      }
    }

    [Theory]
    [InlineData(true, true)]    // an ordinary moon without a contract: the salvage report
    [InlineData(false, false)]  // a moon that never takes contracts: the stock screen stays
    public void WithoutAContractTheReportShowsOnlyForSalvageMoons(bool ordinaryMoon, bool reportShown)
    {
      using (var world = new World(MoonContractType.None, ordinaryMoon))
      {
        var screen = world.BuildEndOfRoundScreen();

        world.Hud.FillEndGameStats(new EndOfGameStats(), 0);
        RunFrames(10);

        Assert.Equal("PERFORMANCE REPORT", screen.Title.text);
        Assert.Equal(reportShown, ContractPerformanceReportUi.PublishedReportOn(world.Hud) != null);
        Assert.Equal(reportShown ? "NONE" : null, screen.Cells().GetValueOrDefault("CONTRACT"));
        Assert.Equal(!reportShown, screen.Numerator.gameObject.activeSelf);
      }
    }

    // ---- helpers ------------------------------------------------------------------------------------------

    private static readonly MethodInfo AdvanceFrame =
      typeof(Time).GetMethod("Advance", BindingFlags.Static | BindingFlags.NonPublic);

    private static readonly FieldInfo CardSourceField =
      typeof(ContractHUDManager).GetField("_cardSource", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Frames of the host: the clock moves on and coroutines step, as in the game loop.</summary>
    private static void RunFrames(int frames)
    {
      for (int i = 0; i < frames; i++) AdvanceFrame.Invoke(null, new object[] { 0.05f });
    }

    private static ContractHudCardSource CardSource() =>
      (ContractHudCardSource)CardSourceField.GetValue(ContractHUDManager.Instance);

    private static CanvasGroup Shell(GameObject canvas) =>
      canvas.GetComponentsInChildren<CanvasGroup>(true).Single(g => g.name == "ZENRIRIX_ContractHud");

    private static TMP_Text Text(GameObject root, string name) =>
      root.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == name);

    private sealed class EndOfRoundScreen
    {
      public GameObject Root;
      public TextMeshProUGUI Title, Numerator, Denominator;

      public TMP_Text Footer => Root.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "LGU_QuotaReportFooter");

      // Heading → value of each report cell (a cell holds a "Heading" and a "Primary" text).
      public Dictionary<string, string> Cells()
      {
        var cells = new Dictionary<string, string>();
        foreach (var heading in Root.GetComponentsInChildren<TMP_Text>(true).Where(t => t.name == "Heading"))
        {
          var primary = heading.transform.parent.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "Primary");
          cells[heading.text] = primary.text;
        }
        return cells;
      }
    }

    /// <summary>
    /// The game state the card and the report read: a landed round on one moon with the given contract
    /// forced onto it, the HUD and the quota clock. Disposing tears all of it down again.
    /// </summary>
    private sealed class World : IDisposable
    {
      private readonly List<Object> _objects = new List<Object>();
      public readonly StartOfRound Round;
      public readonly HUDManager Hud;
      public readonly TimeOfDay Time;

      public World(MoonContractType contract, bool ordinaryMoon = true)
      {
        Time = Add(new GameObject("TimeOfDay")).AddComponent<TimeOfDay>();
        Hud = Add(new GameObject("HUDManager")).AddComponent<HUDManager>();
        Round = Add(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = "41 Experimentation";
        level.riskLevel = "B";
        level.spawnEnemiesAndScrap = ordinaryMoon;
        _objects.Add(level);
        Round.levels = new[] { level };
        Round.currentLevel = level;
        MoonContractState.SetForcedContract(0, contract, true);
        // The game's round start: the plug-in notes the round's contract and drops any earlier round's leftovers.
        Round.StartGame();
        Round.shipHasLanded = true;
      }

      private GameObject Add(GameObject go)
      {
        _objects.Add(go);
        return go;
      }

      /// <summary>The game's landing sequence, then the frames until the card has arrived.</summary>
      public void OpenDoors()
      {
        var sequence = (IEnumerator)AccessTools.Method(typeof(StartOfRound), "openingDoorsSequence").Invoke(Round, null);
        Round.StartCoroutine(sequence);
        RunFrames(40);
      }

      /// <summary>The stock stats panel: a header, the collected and grade boxes under a canvas.</summary>
      public EndOfRoundScreen BuildEndOfRoundScreen()
      {
        var canvas = Add(new GameObject("Systems", typeof(RectTransform)));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        canvas.AddComponent<Canvas>();
        var stats = Ui<Animator>("EndgameStats", canvas.transform, new Vector2(1000, 700), Vector2.zero);
        var collected = Ui<RectTransform>("Collected", stats.transform, new Vector2(300, 60), new Vector2(-200, -250));
        var grade = Ui<RectTransform>("Grade", stats.transform, new Vector2(200, 60), new Vector2(250, -250));
        var screen = new EndOfRoundScreen
        {
          Root = canvas,
          Title = Ui<TextMeshProUGUI>("Header", stats.transform, new Vector2(600, 40), new Vector2(0, 300)),
          Numerator = Ui<TextMeshProUGUI>("Numerator", collected, new Vector2(100, 40), Vector2.zero),
          Denominator = Ui<TextMeshProUGUI>("Denominator", collected, new Vector2(100, 40), new Vector2(100, 0)),
        };
        screen.Title.text = "PERFORMANCE REPORT";
        Hud.endgameStatsAnimator = stats;
        Hud.statsUIElements = new EndOfGameStatUIElements
        {
          quotaNumerator = screen.Numerator,
          quotaDenominator = screen.Denominator,
          gradeLetter = Ui<TextMeshProUGUI>("GradeLetter", grade, new Vector2(60, 40), Vector2.zero),
        };
        return screen;
      }

      private static T Ui<T>(string name, Transform parent, Vector2 size, Vector2 position) where T : Component
      {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return typeof(T) == typeof(RectTransform) ? (T)(Component)rect : go.AddComponent<T>();
      }

      public void Dispose()
      {
        MoonContractRoundEndState.AbandonPerformanceReport("test teardown", true, false);
        MoonContractDelayedPopupLifecycle.CancelAll("test teardown");
        ContractPerformanceReportUi.Restore(Hud);
        ContractPerformanceReportUi.ForceRestoreRoundEndHudSuppression("test teardown");
        MoonContractState.ClearForcedContracts(-1, true);
        // What a new round does with a previous round's outcome that was never reported (ship left, no stats).
        MoonContractRoundEndState.CaptureRoundStartContractSnapshot("test teardown");
        MoonContractRoundEndState.ClearRoundStartContractSnapshot("test teardown");
        if (ContractHUDManager.Instance != null) Object.Destroy(ContractHUDManager.Instance.gameObject);
        for (int i = _objects.Count - 1; i >= 0; i--) Object.Destroy(_objects[i]);
      }
    }
  }
}
