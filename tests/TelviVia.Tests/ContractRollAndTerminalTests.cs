using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Dawn;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The per-moon contract roll as the game drives it (route, round start, ship ready) and the
  /// contract terminal pages (the contractlist command and the moon info line).
  /// </summary>
  [Collection("Host")]
  public class ContractRollAndTerminalTests
  {
    private const string AllOff = "None=0,Whistleblower=0,BlackoutAudit=0,ShadowRaid=0,ContainmentBreach=0,Survey=0,Payload=0,PestControl=0,WasteDisposal=0,LguDataRetrieval=0,LguExtermination=0,LguExtraction=0,LguExorcism=0,LguDefusal=0";

    public ContractRollAndTerminalTests(HostFixture fixture) { }

    [Fact]
    public void RoutingToAMoonRollsItAContractWithObjectivesThatTheRoundStartsWith()
    {
      using var game = new Game("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      var experimentation = game.Levels[1];
      // No Contract Weight 0: the routed moon must draw a real directive from the roll.
      game.Set(ContractsBootstrap.ContractSelection.Get(MoonContractType.None).Weight, 0);

      game.Start.ChangeLevel(1);

      var contract = MoonContractState.GetCurrentContract();
      Assert.NotEqual(MoonContractType.None, contract);
      Assert.True(MoonContractState.IsContractLocked(experimentation));
      Assert.Equal(MoonContractCatalog.Get(contract).DisplayName, MoonContractState.GetDisplayNameForLevel(experimentation));

      game.Start.StartGame();

      Assert.Equal(contract, MoonContractState.GetCurrentContract());
      var objectives = MoonContractState.GetCurrentObjectives();
      Assert.True(objectives.Count >= 2);
      Assert.Equal(MoonContractObjective.ReturnObjectiveKey, objectives[objectives.Count - 1].Key);
      Assert.All(objectives.Take(objectives.Count - 1), o => Assert.NotEqual(MoonContractObjective.ReturnObjectiveKey, o.Key));
      Assert.Equal(MoonContractState.GetObjectives(contract).Select(o => o.Key), objectives.Select(o => o.Key));
    }

    [Fact]
    public void EachMoonsPickDependsOnlyOnTheSeedAndTheMoonNotOnTheOtherMoons()
    {
      using var game = new Game("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow", "21 Offense", "61 March");
      var moons = game.Levels.ToArray();
      var seeds = Enumerable.Range(1, 12).Select(i => i * 7919).ToArray();

      var first = Roll(game, seeds, moons);

      // Reordered, with one more moon in front of the others: every moon keeps its own pick.
      var embrion = game.NewLevel("5 Embrion", 10);
      game.Start.levels = new[] { moons[5], embrion, moons[4], moons[3], moons[2], moons[1], moons[0] };
      var second = Roll(game, seeds, moons);

      Assert.Equal(first, second);
      // The seed does decide: across seeds a moon's picks are not all the same.
      Assert.True(first.Select(picks => picks[1]).Distinct().Count() > 1);
    }

    [Theory]
    [InlineData("open", "Survey")]
    [InlineData("moon denied", "Salvage")]
    [InlineData("other moon allowed", "Salvage")]
    [InlineData("disabled", "Salvage")]
    [InlineData("quota locked", "Salvage")]
    [InlineData("company moon", "-")]
    public void ARuleThatRejectsTheOnlyWeightedContractLeavesTheMoonWithNoContract(string rule, string display)
    {
      using var game = new Game("71 Gordion", "41 Experimentation", "220 Assurance");
      var experimentation = game.Levels[1];
      var survey = ContractsBootstrap.ContractSelection.Get(MoonContractType.Survey);
      game.Set(ContractsBootstrap.ContractMoonWeights, "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5"));
      switch (rule)
      {
        case "moon denied": game.Set(survey.MoonDenyList, "Experimentation"); break;
        case "other moon allowed": game.Set(survey.MoonAllowList, "Assurance"); break;
        case "disabled": game.Set(survey.Enabled, false); break;
        case "quota locked": game.Set(survey.UnlockAtCompletedQuota, 99); break;
        case "company moon": experimentation.spawnEnemiesAndScrap = false; break;
      }

      MoonContractState.RefreshAssignments("test", true, true);

      var expected = rule == "open" ? MoonContractType.Survey : MoonContractType.None;
      Assert.Equal(expected, MoonContractState.GetContractForLevel(experimentation));
      Assert.Equal(display, MoonContractState.GetDisplayNameForLevel(experimentation));
      Assert.Equal(rule == "company moon", MoonContractState.PresentsNoContract(experimentation));
    }

    [Fact]
    public void TheRoutedMoonsContractSurvivesRerollsUntilTheShipIsReadyToLandAgain()
    {
      using var game = new Game("71 Gordion", "41 Experimentation", "220 Assurance");
      var experimentation = game.Levels[1];
      game.Set(ContractsBootstrap.ContractMoonWeights, "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5"));
      game.Start.ChangeLevel(1);
      Assert.Equal(MoonContractType.Survey, MoonContractState.GetContractForLevel(experimentation));

      game.Set(ContractsBootstrap.ContractMoonWeights, "41 Experimentation:" + AllOff.Replace("Payload=0", "Payload=5"));
      MoonContractState.RefreshAssignments("test reroll", true, false);
      Assert.Equal(MoonContractType.Survey, MoonContractState.GetContractForLevel(experimentation));

      game.Start.SetShipReadyToLand();
      Assert.False(MoonContractState.IsContractLocked(experimentation));
      Assert.Equal(MoonContractType.Payload, MoonContractState.GetContractForLevel(experimentation));
    }

    [Fact]
    public void TypingContractlistOnTheTerminalShowsEachVisibleMoonsContract()
    {
      using var game = new Game("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      game.Set(ContractsBootstrap.ContractMoonWeights,
        "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5") + ";220 Assurance:" + AllOff.Replace("Payload=0", "Payload=5"));
      game.ListInDawn(game.Levels[0], true);
      game.ListInDawn(game.Levels[1], true);
      game.ListInDawn(game.Levels[2], true);
      game.ListInDawn(game.Levels[3], false);
      game.Start.ChangeLevel(1);
      var terminal = game.NewTerminal();

      var text = game.Type(terminal, "contractlist");

      Assert.StartsWith("\nCONTRACTS\n\n", text);
      Assert.Contains("Contract: Survey — Experimentation", text);
      Assert.Contains("Contract: Payload Haul — Assurance", text);
      Assert.DoesNotContain("Gordion", text);
      Assert.DoesNotContain("Vow", text);
    }

    [Fact]
    public void TheContractListSaysSoWhenNoVisibleMoonHasAContract()
    {
      using var game = new Game("71 Gordion", "56 Vow");
      game.ListInDawn(game.Levels[0], true);
      game.ListInDawn(game.Levels[1], false);
      var terminal = game.NewTerminal();

      var text = game.Type(terminal, "contractlist");

      Assert.Equal("\nCONTRACTS\n\nNo moon contracts are listed right now.\n\n", text);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void TerminalStartKeepsOneContractlistKeywordAndYieldsTheWordToAnotherOwner(bool foreignOwner, int owned)
    {
      using var game = new Game("71 Gordion", "41 Experimentation");
      var keywords = new List<TerminalKeyword>();
      TerminalNode foreignPage = null;
      if (foreignOwner)
      {
        foreignPage = ScriptableObject.CreateInstance<TerminalNode>();
        keywords.Add(Keyword("OtherModContracts", "ContractList", foreignPage));
      }
      // Left over from an earlier Start: both carry this mod's keyword name.
      keywords.Add(Keyword(MoonContractsTerminalCommand.KeywordName, "old", null));
      keywords.Add(Keyword(MoonContractsTerminalCommand.KeywordName, "old", null));
      var terminal = game.NewTerminal(keywords.ToArray());
      game.StartTerminal(terminal);

      var all = terminal.terminalNodes.allKeywords;
      Assert.Equal(owned, all.Count(k => k.name == MoonContractsTerminalCommand.KeywordName));
      var word = all.Where(k => string.Equals(k.word, "contractlist", StringComparison.OrdinalIgnoreCase)).ToArray();
      Assert.Single(word);
      if (foreignOwner)
      {
        Assert.Same(foreignPage, word[0].specialKeywordResult);
      }
      else
      {
        Assert.True(MoonContractsTerminalCommand.TryGetPage(terminal, out var page));
        Assert.Same(page, word[0].specialKeywordResult);
      }
    }

    [Theory]
    [InlineData(1, "Survey")]
    [InlineData(0, "-")]
    [InlineData(99, "Salvage")]
    public void AMoonInfoPageGainsOneContractLine(int planetInfo, string display)
    {
      using var game = new Game("71 Gordion", "41 Experimentation");
      game.Set(ContractsBootstrap.ContractMoonWeights, "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5"));
      var terminal = game.NewTerminal();
      game.StartTerminal(terminal);
      var node = game.Track(ScriptableObject.CreateInstance<TerminalNode>());
      node.displayPlanetInfo = planetInfo;

      var once = terminal.TextPostProcess("PLANET INFO\n", node);
      var twice = terminal.TextPostProcess(once, node);

      Assert.Equal("PLANET INFO\n\nCONTRACT: " + MoonContractCatalogueFormatter.FormatContractTag(display) + "\n", once);
      Assert.Equal(once, twice);
      node.displayPlanetInfo = -1;
      Assert.Equal("PLAIN\n", terminal.TextPostProcess("PLAIN\n", node));
    }

    private static List<MoonContractType[]> Roll(Game game, int[] seeds, SelectableLevel[] moons)
    {
      var picks = new List<MoonContractType[]>();
      foreach (var seed in seeds)
      {
        game.Start.randomMapSeed = seed;
        MoonContractState.RefreshAssignments("test", true, true);
        picks.Add(moons.Select(MoonContractState.GetContractForLevel).ToArray());
      }
      return picks;
    }

    private static TerminalKeyword Keyword(string name, string word, TerminalNode result)
    {
      var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
      keyword.name = name;
      keyword.word = word;
      keyword.specialKeywordResult = result;
      return keyword;
    }

    /// <summary>
    /// The game state a test sets up (the round controller with its moons, terminals, DawnLib
    /// listings, changed settings); disposing puts everything back.
    /// </summary>
    private sealed class Game : IDisposable
    {
      private readonly List<UnityEngine.Object> _objects = new List<UnityEngine.Object>();
      private readonly List<Action> _undo = new List<Action>();
      private readonly List<SelectableLevel> _dawn = new List<SelectableLevel>();

      public Game(params string[] planetNames)
      {
        MoonContractState.ResetLobbyState();
        var go = Track(new GameObject("StartOfRound"));
        Start = go.AddComponent<StartOfRound>();
        Start.randomMapSeed = 4242;
        Start.levels = planetNames.Select((name, i) => NewLevel(name, i)).ToArray();
        // The first moon is the company building: no scrap, no enemies.
        Start.levels[0].spawnEnemiesAndScrap = false;
      }

      public StartOfRound Start { get; }

      public SelectableLevel[] Levels => Start.levels;

      public SelectableLevel NewLevel(string planetName, int levelId)
      {
        var level = Track(ScriptableObject.CreateInstance<SelectableLevel>());
        level.PlanetName = planetName;
        level.levelID = levelId;
        level.riskLevel = "B";
        return level;
      }

      public T Track<T>(T obj) where T : UnityEngine.Object
      {
        _objects.Add(obj);
        return obj;
      }

      public void Set<T>(ConfigEntry<T> entry, T value)
      {
        var old = entry.Value;
        _undo.Add(() => entry.Value = old);
        entry.Value = value;
      }

      public void ListInDawn(SelectableLevel level, bool purchasable)
      {
        var route = Track(ScriptableObject.CreateInstance<TerminalNode>());
        DawnMoonRegistry.Register(new DawnMoonInfo(level, route, new DawnPurchaseInfo(new Predicate(purchasable))));
        _dawn.Add(level);
      }

      public Terminal NewTerminal(params TerminalKeyword[] keywords)
      {
        var terminal = Track(new GameObject("Terminal")).AddComponent<Terminal>();
        terminal.terminalNodes = Track(ScriptableObject.CreateInstance<TerminalNodesList>());
        terminal.terminalNodes.allKeywords = keywords;
        foreach (var keyword in keywords) Track(keyword);
        return terminal;
      }

      /// <summary>Unity calls Start by name once the terminal is live.</summary>
      public void StartTerminal(Terminal terminal)
      {
        typeof(Terminal).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(terminal, null);
      }

      /// <summary>
      /// Starts the terminal, then does what the game does for a typed word: finds its keyword,
      /// loads the node it leads to and post-processes the node's text for the screen.
      /// </summary>
      public string Type(Terminal terminal, string word)
      {
        StartTerminal(terminal);
        var keyword = terminal.terminalNodes.allKeywords.Single(k => string.Equals(k.word, word, StringComparison.OrdinalIgnoreCase));
        terminal.LoadNewNode(keyword.specialKeywordResult);
        return terminal.TextPostProcess(terminal.currentNode.displayText, terminal.currentNode);
      }

      public void Dispose()
      {
        for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        var registry = (Dictionary<SelectableLevel, DawnMoonInfo>)typeof(DawnMoonRegistry)
          .GetField("Moons", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        foreach (var level in _dawn) registry.Remove(level);
        foreach (var obj in _objects) UnityEngine.Object.DestroyImmediate(obj);
        typeof(StartOfRound).GetProperty(nameof(StartOfRound.Instance)).GetSetMethod(true).Invoke(null, new object[] { null });
        MoonContractState.ResetLobbyState();
      }
    }

    private sealed class Predicate : ITerminalPurchasePredicate
    {
      private readonly bool _purchasable;

      public Predicate(bool purchasable) { _purchasable = purchasable; }

      public TerminalPurchaseResult CanPurchase() =>
        _purchasable ? new TerminalPurchaseResult.SuccessPurchaseResult() : new Refused();
    }

    private sealed class Refused : TerminalPurchaseResult
    {
    }
  }
}
