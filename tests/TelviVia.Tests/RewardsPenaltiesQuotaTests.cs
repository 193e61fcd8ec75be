using System;
using System.IO;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Modules.Quota;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// Contract rewards and penalties settled when the round ends (StartOfRound.EndOfGameClientRpc, patched), and
  /// the quota rules: hazard pay, first-quota player scaling, the rollover on TimeOfDay.SetNewProfitQuota (patched)
  /// and the crew-loss penalty.
  /// </summary>
  [Collection("Host")]
  public class RewardsPenaltiesQuotaTests
  {
    public RewardsPenaltiesQuotaTests(HostFixture fixture) { }

    /// <summary>The game objects a settlement reads: the round, the day clock and a spawned terminal.</summary>
    private sealed class Round : IDisposable
    {
      internal readonly StartOfRound Start;
      internal readonly TimeOfDay Time;
      internal readonly Terminal Terminal;
      internal readonly SelectableLevel Level;
      private readonly GameObject _roundObject;
      private readonly GameObject _terminalObject;

      internal Round()
      {
        _roundObject = new GameObject("Round");
        Start = _roundObject.AddComponent<StartOfRound>();
        Time = _roundObject.AddComponent<TimeOfDay>();
        Level = ScriptableObject.CreateInstance<SelectableLevel>();
        Level.PlanetName = "41 Experimentation";
        Level.levelID = 0;
        Level.riskLevel = "D";
        Start.levels = new[] { Level };
        Start.currentLevel = Level;
        _terminalObject = new GameObject("Terminal");
        _terminalObject.AddComponent<NetworkObject>();
        Terminal = _terminalObject.AddComponent<Terminal>();
        _terminalObject.GetComponent<NetworkObject>().Spawn();
        MoonContractState.ResetLobbyState();
      }

      public void Dispose()
      {
        MoonContractState.ClearForcedContracts(-1, true);
        MoonContractState.ResetLobbyState();
        MoonContractRoundEndState.ClearRoundStartContractSnapshot("test teardown");
        Object.Destroy(_terminalObject);
        Object.Destroy(_roundObject);
        Object.Destroy(Level);
      }
    }

    // Job: a played round's end settles its contract: the ship leaves and the round ends. A completed contract (its
    // witness killed by a player's blow) pays its reward list (here 15% off the quota), a failed one its penalty list
    // (+$50 quota, $100 taken); the report shows the outcome and the new quota.
    [Theory]
    [InlineData(true, 300 - 45, 500, "SUCCESSFUL")]
    [InlineData(false, 300 + 50, 400, "FAILURE")]
    public void RoundEndSettlesTheContractsRewardOrPenalty(bool completed, int expectedQuota, int expectedCredits, string outcome)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      round.Set(ContractsBootstrap.ContractPenaltyEffectsByTier, "quota_flat:50,credits:100");
      round.Set(ContractsBootstrap.ContractRewardEffectsByTier, "quota_percent:15");
      HostGame game = round.Game;
      round.Force("Experimentation", "Whistleblower");
      game.Time.profitQuota = 300;
      game.Terminal.groupCredits = 500;
      round.Land("experimentation");
      if (completed) round.KillTheWitness();

      game.Start.ShipLeave();
      Assert.True(game.RunUntil(() => game.Time.profitQuota != 300, 30f));

      Assert.Equal(expectedQuota, game.Time.profitQuota);
      Assert.Equal(expectedCredits, game.Terminal.groupCredits);
      // A repeated round-end call reads the settlement already made: nothing moves twice.
      game.Start.EndOfGameClientRpc(0, 1, 0, 0);
      Assert.Equal(expectedQuota, game.Time.profitQuota);
      Assert.Equal(expectedCredits, game.Terminal.groupCredits);
      Assert.True(game.RunUntil(() => CoreRound.Screen().Contains("\nQUOTA\n" + expectedQuota + "\n"), 10f));
      Assert.Contains("WHISTLEBLOWER · " + outcome, CoreRound.Screen());
    }

    // Job: the round's XP hand-off. A completed contract's xp: reward is paid through the Upgrades plug-in's
    // ProgressionApi; its round XP bar is held while the performance report stands and shows the round's XP when the report hands over.
    [Fact]
    public void AContractsXpRewardReachesTheUpgradesBarOnceTheReportHasEnded()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      round.Set(ContractsBootstrap.ContractRewardEffectsByTier, "xp:150");
      HostGame game = round.Game;
      round.Force("Experimentation", "Whistleblower");
      round.Land("experimentation");
      round.KillTheWitness();

      round.Leave();
      Assert.DoesNotContain("ROUND XP", CoreRound.Screen());
      Assert.True(game.RunUntil(() => CoreRound.Screen().Contains("ROUND XP +150"), 40f));
    }

    // Job: hazard pay. A contract completed on a moon whose weather is listed in Hazard Pay Percent By Weather
    // (Eclipse=10 by default) takes that percent more off the quota after the reward: $300 - 15% = $255, - 10% = $229.
    [Fact]
    public void AContractCompletedUnderAnEclipseEarnsHazardPay()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      round.Set(ContractsBootstrap.ContractRewardEffectsByTier, "quota_percent:15");
      HostGame game = round.Game;
      game.Start.levels[1].currentWeather = LevelWeatherType.Eclipsed;
      round.Force("Experimentation", "Whistleblower");
      game.Time.profitQuota = 300;
      round.Land("experimentation");
      round.KillTheWitness();

      round.Leave();

      Assert.Equal(229, game.Time.profitQuota);
      Assert.True(game.RunUntil(() => CoreRound.Screen().Contains("\nQUOTA\n229\n"), 10f));
    }

    // Rule: the hazard percent is the first entry naming the weather with a whole number, clamped to 0..100; an entry
    // of 0 or less pays nothing, and clear weather never pays.
    [Theory]
    [InlineData("Eclipse=10", LevelWeatherType.Eclipsed, 10)]
    [InlineData("Eclipse=10", LevelWeatherType.Stormy, 0)]
    [InlineData("Stormy=much; Stormy=5", LevelWeatherType.Stormy, 5)]
    [InlineData("Flooded=150", LevelWeatherType.Flooded, 100)]
    [InlineData("Eclipse=0,Eclipse=10", LevelWeatherType.Eclipsed, 0)]
    [InlineData("None=10", LevelWeatherType.None, 0)]
    public void HazardPayPercentFollowsTheWeatherList(string list, LevelWeatherType weather, int expected)
    {
      string saved = ContractsBootstrap.QuotaHazardPayPercentByWeather.Value;
      ContractsBootstrap.QuotaHazardPayPercentByWeather.Value = list;
      var level = ScriptableObject.CreateInstance<SelectableLevel>();
      level.currentWeather = weather;
      try
      {
        Assert.Equal(expected > 0, QuotaOverhaulRules.TryGetHazardPayPercent(level, out int percent, out string _));
        Assert.Equal(expected, percent);
      }
      finally
      {
        ContractsBootstrap.QuotaHazardPayPercentByWeather.Value = saved;
        Object.Destroy(level);
      }
    }

    // Job: a round with no contract (the Company moon) pays no reward or penalty; only the crew-loss rule moves the
    // quota: 3 clients joined the host, 2 of the 4 die, Dynamic cap 0.5 -> 2 x 0.125 = 0.25 of $300 = $75.
    [Fact]
    public void RoundEndWithoutContractAppliesOnlyTheCrewLossPenalty()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      HostGame game = round.Game;
      var clients = new[] { NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient() };
      try
      {
        round.Land("gordion");
        Assert.Equal(MoonContractType.None, MoonContractState.GetCurrentContract());
        game.Time.profitQuota = 300;
        game.Terminal.groupCredits = 500;
        game.Players[1].KillPlayer(Vector3.zero);
        game.Players[2].KillPlayer(Vector3.zero);

        game.Start.ShipLeave();

        Assert.True(game.RunUntil(() => game.Time.profitQuota != 300, 30f));
        Assert.Equal(375, game.Time.profitQuota);
        Assert.Equal(500, game.Terminal.groupCredits);
      }
      finally
      {
        foreach (NetworkManager client in clients) NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
      }
    }

    // Rule: the settlement clamps. A reward larger than the quota floors it at $1 (a $0 quota reads as fulfilled),
    // a credit penalty takes no more than the crew holds, and with quota rules off the quota effects are suppressed
    // while credits still apply.
    [Theory]
    [InlineData(true, 1, 299, ContractEffectStatus.Applied)]
    [InlineData(false, 300, 0, ContractEffectStatus.Suppressed)]
    public void SettlementClampsTheQuotaAndCreditsAndSuppressesQuotaEffectsWithQuotaRulesOff(
      bool quotaEnabled, int expectedQuota, int expectedReduced, ContractEffectStatus quotaStatus)
    {
      using var round = new Round();
      round.Time.profitQuota = 300;
      round.Terminal.groupCredits = 120;
      var host = ContractEffectRuntime.Host(true);
      var settlement = new ContractEffectSettlement();

      var reward = settlement.Settle(
        new ContractEffectPlan(ContractEffectDirection.Reward, new[] { new ContractEffect(ContractEffectKind.QuotaFlat, 1000) }),
        quotaEnabled, "ce:test:r", host);
      settlement.Reset();
      var penalty = settlement.Settle(
        new ContractEffectPlan(ContractEffectDirection.Penalty, new[] { new ContractEffect(ContractEffectKind.Credits, 300) }),
        quotaEnabled, "ce:test:p", host);

      Assert.Equal(expectedQuota, round.Time.profitQuota);
      Assert.Equal(quotaStatus, reward.Receipts[0].Status);
      Assert.Equal(expectedReduced, reward.QuotaReduced);
      Assert.Equal(0, round.Terminal.groupCredits);
      Assert.Equal(ContractEffectStatus.Applied, penalty.Receipts[0].Status);
      Assert.Equal(120, penalty.Receipts[0].AppliedAmount);
      Assert.Empty(penalty.Owed);
    }

    // Job: the game sets a new profit quota once the deadline passes with the quota met (TimeOfDay.SetNewProfitQuota,
    // patched). A new run with the host alone (base $200); three players join, making 4 (first quota 200 x 1.75 =
    // $350); the crew has sold enough and plays its last day: the rollover raises the stored base by 25%:
    // ceil(437.5) = $438, due in three days. The crew, alone again, then misses that deadline with an item reward owed:
    // the firing clears the owed item and starts a new run (base $200, three days, nothing fulfilled), whose first
    // quota rises again as a player joins (200 x 1.25 = $250), and the next day is no firing.
    [Fact]
    public void NewProfitQuotaRollsTheScaledBaseByTheIncreasePercent()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      round.Set(ContractsBootstrap.ContractRewardEffectsByTier, "next_landing_item:Shovel");
      HostGame game = round.Game;
      game.Start.ResetShip();
      Assert.Equal(200, game.Time.profitQuota);
      var clients = new[] { NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient() };
      NetworkManager joined = null;
      TextWriter console = Console.Out;
      var printed = new StringWriter();
      try
      {
        Assert.Equal(350, game.Time.profitQuota);
        game.Time.daysUntilDeadline = 1;
        game.Time.quotaFulfilled = 350;
        round.Land("gordion");

        game.Start.ShipLeave();

        Assert.True(game.RunUntil(() => game.Time.timesFulfilledQuota == 1, 40f));
        Assert.Equal(438, game.Time.profitQuota);
        // The new quota comes with a new deadline.
        Assert.Equal(3, game.Time.daysUntilDeadline);

        // The crew, alone again, plays the last day of the next quota with $120 sold and an item reward won.
        foreach (NetworkManager client in clients) NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
        clients = new NetworkManager[0];
        round.Force("Experimentation", "Whistleblower");
        game.Time.daysUntilDeadline = 1;
        game.Time.quotaFulfilled = 120;
        round.Land("experimentation");
        round.KillTheWitness();
        Console.SetOut(printed);

        game.Start.ShipLeave();

        Assert.True(game.RunUntil(() => game.Time.timesFulfilledQuota == 0, 40f));
        Console.SetOut(console);
        Assert.Contains("Owed 1x Shovel NEXT LANDING", printed.ToString());
        Assert.Contains("The crew was fired: cleared 1 owed contract effect(s).", printed.ToString());
        // Fired: a new run, whose first quota rises with the crew again.
        Assert.Equal(200, game.Time.profitQuota);
        Assert.Equal(3, game.Time.daysUntilDeadline);
        Assert.Equal(0, game.Time.quotaFulfilled);
        joined = NetworkManager.Singleton.ConnectClient();
        Assert.Equal(250, game.Time.profitQuota);

        // The next day passes against the new run's deadline; no firing.
        round.Land("gordion");
        game.Start.ShipLeave();

        Assert.True(game.RunUntil(() => game.Time.daysUntilDeadline == 2, 40f));
        Assert.Equal(250, game.Time.profitQuota);
        Assert.Equal(0, game.Time.timesFulfilledQuota);
      }
      finally
      {
        Console.SetOut(console);
        foreach (NetworkManager client in clients) NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
        if (joined != null) NetworkManager.Singleton.DisconnectClient(joined.LocalClientId);
        game.Start.ResetShip();
      }
    }

    // Job: each save keeps its own quota run. A first save starts a run with four players (first quota $350); the host
    // then loads another save that holds none of the add-on's quota records (as one made without it): its round starts
    // a new run of its own at the starting base ($200), its setup not skipped for the earlier save's base.
    [Fact]
    public void ASaveWithoutTheQuotaRecordsStartsItsOwnRunNotTheLastSavesBase()
    {
      string save;
      using (var first = new CoreRound("71 Gordion", "41 Experimentation"))
      {
        first.Game.Start.ResetShip();
        save = GameNetworkManager.Instance.currentSaveFileName;
        var clients = new[] { NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient(), NetworkManager.Singleton.ConnectClient() };
        try
        {
          Assert.Equal(350, first.Game.Time.profitQuota);
        }
        finally
        {
          foreach (NetworkManager client in clients) NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
        }
      }
      // The other save: the game's file without the add-on's keys.
      foreach (string key in new[] { "BaseQuota", "FirstQuotaPlayerCount", "MoonPlayerCount" })
        ES3.DeleteKey("ZENRIRIX_QuotaOverhaul" + key, save);

      using var round = new CoreRound("71 Gordion", "41 Experimentation");

      Assert.Equal(200, round.Game.Time.profitQuota);
    }

    // Rule: the first quota scales with the crew: 0.25 per player above the threshold (1), counting at most the
    // cap (8) players, never when the scaling is off.
    [Theory]
    [InlineData(true, 4, 350)]
    [InlineData(true, 12, 550)]
    [InlineData(false, 4, 200)]
    public void FirstQuotaScalesWithPlayerCountUpToTheCap(bool scaling, int players, int expected)
    {
      bool saved = ContractsBootstrap.QuotaPlayerMultiplierEnabled.Value;
      ContractsBootstrap.QuotaPlayerMultiplierEnabled.Value = scaling;
      try
      {
        Assert.Equal(expected, QuotaOverhaulRules.CalculateFirstQuotaPlayerScaledBase(players));
      }
      finally
      {
        ContractsBootstrap.QuotaPlayerMultiplierEnabled.Value = saved;
      }
    }

    // Rule: the crew-loss fraction by Death Penalty Mode: Off never charges; Static charges 0.12 per death;
    // Dynamic spreads the 0.5 cap over the crew; an insured body gives back half a death (insured never exceeds
    // dead); a fraction under the fixed 0.25 threshold charges nothing.
    [Theory]
    [InlineData(QuotaDeathPenaltyMode.Off, 4, 0, 4, 0f)]
    [InlineData(QuotaDeathPenaltyMode.Static, 3, 0, 4, 0.36f)]
    [InlineData(QuotaDeathPenaltyMode.Dynamic, 2, 0, 4, 0.25f)]
    [InlineData(QuotaDeathPenaltyMode.Dynamic, 1, 0, 4, 0f)]
    [InlineData(QuotaDeathPenaltyMode.Dynamic, 2, 5, 2, 0.25f)]
    public void DeathPenaltyFractionFollowsTheMode(QuotaDeathPenaltyMode mode, int dead, int insured, int players, float expected)
    {
      QuotaDeathPenaltyMode saved = ContractsBootstrap.QuotaDeathPenaltyModeEntry.Value;
      ContractsBootstrap.QuotaDeathPenaltyModeEntry.Value = mode;
      try
      {
        Assert.Equal(expected, QuotaOverhaulRules.CalculateDeathPenaltyFraction(dead, insured, players), 4);
      }
      finally
      {
        ContractsBootstrap.QuotaDeathPenaltyModeEntry.Value = saved;
      }
    }
  }
}
