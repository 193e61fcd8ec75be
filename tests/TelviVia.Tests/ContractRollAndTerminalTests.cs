using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The per-moon contract roll as the game drives it (route, round start, ship ready) and the
  /// contract terminal pages typed through the terminal's parser (contractlist, help, the moon info
  /// line and the moons catalogue).
  /// </summary>
  [Collection("Host")]
  public class ContractRollAndTerminalTests
  {
    private const string AllOff = "None=0,Whistleblower=0,BlackoutAudit=0,ShadowRaid=0,ContainmentBreach=0,Survey=0,Payload=0,PestControl=0,WasteDisposal=0,LguDataRetrieval=0,LguExtermination=0,LguExtraction=0,LguExorcism=0,LguDefusal=0";

    public ContractRollAndTerminalTests(HostFixture fixture) { }

    // Job: routing at the terminal rolls the moon its contract and locks it; the landed round starts with its objectives.
    [Fact]
    public void RoutingToAMoonRollsItAContractWithObjectivesThatTheRoundStartsWith()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      var experimentation = round.Game.Start.levels[1];
      // No Contract Weight 0: the routed moon must draw a real directive from the roll.
      round.Set(ContractsBootstrap.ContractSelection.Get(MoonContractType.None).Weight, 0);

      round.Game.Type("route experimentation");
      round.Game.Type("confirm");

      var contract = MoonContractState.GetCurrentContract();
      Assert.NotEqual(MoonContractType.None, contract);
      Assert.True(MoonContractState.IsContractLocked(experimentation));
      Assert.Equal(MoonContractCatalog.Get(contract).DisplayName, MoonContractState.GetDisplayNameForLevel(experimentation));

      round.Land("experimentation");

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

    // Job: contractlist typed at the terminal lists each moon the terminal routes to with its contract; the company
    // moon and a moon the terminal does not offer stay off the list.
    [Fact]
    public void TypingContractlistOnTheTerminalShowsEachVisibleMoonsContract()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      round.Set(ContractsBootstrap.ContractMoonWeights,
        "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5") + ";220 Assurance:" + AllOff.Replace("Payload=0", "Payload=5"));
      Withdraw(round.Game, "vow");
      round.Game.Type("route experimentation");
      round.Game.Type("confirm");

      var text = round.Game.Type("contractlist");

      Assert.StartsWith("\n\n\n\nCONTRACTS\n\n", text);
      Assert.Contains("Contract: Survey — Experimentation", text);
      Assert.Contains("Contract: Payload Haul — Assurance", text);
      Assert.DoesNotContain("Gordion", text);
      Assert.DoesNotContain("Vow", text);
    }

    // Rule: with no listed moon holding a contract, the page says so.
    [Fact]
    public void TheContractListSaysSoWhenNoVisibleMoonHasAContract()
    {
      using var round = new CoreRound("71 Gordion", "56 Vow");
      Withdraw(round.Game, "vow");

      var text = round.Game.Type("contractlist");

      Assert.Equal("\n\n\n\nCONTRACTS\n\nNo moon contracts are listed right now.\n\n", text);
    }

    // Job: the help page gains one row for the contract list, under the word the Interactive Terminal API's
    // contracts page takes over (its replacement is loaded).
    [Fact]
    public void TheHelpPageGainsTheContractListRow()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");

      var text = round.Game.Type("help");

      Assert.Equal("\n\n\n>MOONS\nTo see the list of moons the autopilot can route to.\n\n"
        + "\n>CONTRACTS\nFull contract assignments for available moons.\n", text);
    }

    // Rule: a terminal that starts again (a save load) with the keywords the shared list kept holds one contractlist
    // keyword; when another owner holds the word, the word leads to its page.
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void TerminalStartKeepsOneContractlistKeywordAndYieldsTheWordToAnotherOwner(bool foreignOwner, int owned)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      var terminal = round.Game.Terminal;
      var keywords = terminal.terminalNodes.allKeywords.ToList();
      TerminalNode foreignPage = null;
      if (foreignOwner)
      {
        keywords.RemoveAll(k => k.name == MoonContractsTerminalCommand.KeywordName);
        foreignPage = ScriptableObject.CreateInstance<TerminalNode>();
        foreignPage.displayText = "OTHER MOD CONTRACTS\n\n";
        foreignPage.clearPreviousText = true;
        keywords.Insert(0, Keyword("OtherModContracts", "ContractList", foreignPage));
      }
      // Left over from the earlier Start: one more carrying this mod's keyword name.
      keywords.Add(Keyword(MoonContractsTerminalCommand.KeywordName, "old", null));
      terminal.terminalNodes.allKeywords = keywords.ToArray();
      typeof(Terminal).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(terminal, null);

      var all = terminal.terminalNodes.allKeywords;
      Assert.Equal(owned, all.Count(k => k.name == MoonContractsTerminalCommand.KeywordName));
      var word = all.Where(k => string.Equals(k.word, "contractlist", StringComparison.OrdinalIgnoreCase)).ToArray();
      Assert.Single(word);
      var text = round.Game.Type("contractlist");
      if (foreignOwner)
      {
        Assert.Same(foreignPage, word[0].specialKeywordResult);
        Assert.Equal("\n\n\nOTHER MOD CONTRACTS\n\n", text);
      }
      else
      {
        Assert.True(MoonContractsTerminalCommand.TryGetPage(terminal, out var page));
        Assert.Same(page, word[0].specialKeywordResult);
        Assert.StartsWith("\n\n\n\nCONTRACTS\n\n", text);
      }
    }

    // Job: a moon's route page gains one contract line naming the moon's contract.
    [Theory]
    [InlineData("Experimentation", "Survey")]
    [InlineData("Gordion", "-")]
    [InlineData("Assurance", "Salvage")]
    public void AMoonInfoPageGainsOneContractLine(string moon, string display)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      round.Set(ContractsBootstrap.ContractMoonWeights,
        "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5") + ";220 Assurance:" + AllOff);

      var once = round.Game.Type("route " + moon.ToLowerInvariant());
      var twice = round.Game.Terminal.TextPostProcess(once, round.Game.Terminal.currentNode);

      Assert.Equal("\n\n\nThe cost to route to " + moon + " is 0.\n\nPlease CONFIRM or DENY.\n\n"
        + "\nCONTRACT: " + MoonContractCatalogueFormatter.FormatContractTag(display) + "\n", once);
      Assert.Equal(once, twice);
      Assert.Equal("\n\n\nYou have cancelled the order.\n\n", round.Game.Type("deny"));
    }

    // Job: the moons catalogue shows each moon's contract label on its line.
    [Fact]
    public void TheMoonsCatalogueLabelsEachMoonWithItsContract()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      round.Set(ContractsBootstrap.ContractMoonWeights,
        "41 Experimentation:" + AllOff.Replace("Survey=0", "Survey=5") + ";220 Assurance:" + AllOff.Replace("Payload=0", "Payload=5"));

      var lines = round.Game.Type("moons").Split('\n');

      string Line(string moon) => Assert.Single(lines, l => l.StartsWith("* " + moon + " "));
      Assert.EndsWith(MoonContractCatalogueFormatter.FormatContractTag("-"), Line("Gordion"));
      Assert.EndsWith(MoonContractCatalogueFormatter.FormatContractTag("Survey"), Line("Experimentation"));
      Assert.EndsWith(MoonContractCatalogueFormatter.FormatContractTag("Payload"), Line("Assurance")); // Payload Haul's short label
      Assert.Contains("Welcome to the exomoons catalogue.", lines);
    }

    // The terminal no longer offers the route to this moon (its noun leaves the route verb).
    private static void Withdraw(HostGame game, string moon)
    {
      var route = game.Terminal.terminalNodes.allKeywords.Single(k => k.word == "route");
      route.compatibleNouns = route.compatibleNouns.Where(n => n.noun.word != moon).ToArray();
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
    /// The game state a roll rule test sets up (the round controller with its moons, changed
    /// settings); disposing puts everything back.
    /// </summary>
    private sealed class Game : IDisposable
    {
      private readonly List<UnityEngine.Object> _objects = new List<UnityEngine.Object>();
      private readonly List<Action> _undo = new List<Action>();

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

      public void Dispose()
      {
        for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        foreach (var obj in _objects) UnityEngine.Object.DestroyImmediate(obj);
        typeof(StartOfRound).GetProperty(nameof(StartOfRound.Instance)).GetSetMethod(true).Invoke(null, new object[] { null });
        MoonContractState.ResetLobbyState();
      }
    }
  }
}
