using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Example;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// One day on Assurance with a contract forced on it, played as the example plays it: the contract forced before
  /// the route, the route through the terminal, the landing, the host's player at the facility. No escalation is
  /// rolled, so the contract has the round to itself. Disposing clears the force and takes the game down.
  /// </summary>
  internal sealed class ContractRound : IDisposable
  {
    public const string Moon = "220 Assurance";

    public readonly HostGame Game;
    private readonly float[] _escalationWeights;

    /// <param name="setUp">Runs on the built game before the route (the moon's content, the facility's tiles).</param>
    public ContractRound(string contract, Action<HostGame> setUp = null)
    {
      _escalationWeights = new[]
      {
        ContractsBootstrap.EscalationNoneChance.Value, ContractsBootstrap.StrangerEscalationChance.Value,
        ContractsBootstrap.CultEscalationChance.Value, ContractsBootstrap.BlacksiteRetrievalChance.Value,
      };
      SetEscalationWeights(1f, 0f, 0f, 0f);
      Game = new HostGame("71 Gordion", "41 Experimentation", Moon);
      try
      {
        setUp?.Invoke(Game);
        Assert.StartsWith("ok", RoundSetupContractDebugApi.ForceContract("Assurance", contract, false));
        Game.Type("route assurance");
        Game.Type("confirm");
        Game.Start.StartGame();
        Assert.True(Game.RunUntil(() => Game.Start.shipHasLanded, 60f));
        // The contract card comes up with its first objective.
        Assert.True(Game.RunUntil(() => CardRows().Count > 0, 20f));
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    public PlayerControllerB Player => Game.Players[0];

    /// <summary>The player goes through the main entrance into the facility.</summary>
    public void EnterFacility()
    {
      Entrance(0, true).TeleportPlayer();
      Assert.True(Player.isInsideFactory);
    }

    /// <summary>One half of an entrance pair: outside (toBuilding) or inside the facility.</summary>
    public static EntranceTeleport Entrance(int id, bool toBuilding) => UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
      .Single(e => e.entranceId == id && e.isEntranceToBuilding == toBuilding);

    /// <summary>The player walks to the spot (on its floor) and stays a moment.</summary>
    public void WalkTo(Vector3 position)
    {
      Player.transform.position = position;
      Game.Run(0.5f);
    }

    public static List<MoonContractObjective> Objectives() => MoonContractState.GetCurrentObjectives();

    /// <summary>The contract card's objective rows on the HUD, without their markup.</summary>
    public static List<string> CardRows() => HostGame.ScreenTexts()
      .Where(t => t.Canvas == "Systems" && t.Text.Contains("<indent=32>"))
      .SelectMany(t => Plain(t.Text).Split('\n')).Select(r => r.Trim()).Where(r => r.Length > 0).ToList();

    /// <summary>Runs the game until the card shows these rows (a row's change takes the card a few seconds).</summary>
    public void AssertCard(params string[] rows) => AssertCardWithin(10f, rows);

    public void AssertCardWithin(float seconds, params string[] rows)
    {
      Assert.True(Game.RunUntil(() => CardRows().SequenceEqual(rows), seconds), "The card shows: " + string.Join(" | ", CardRows()));
    }

    /// <summary>
    /// The ship leaves and the round ends; returns the title of the report on the stats screen once the plug-in has
    /// given it the contract's result (e.g. "X · SUCCESSFUL"), or the game's own title after a round without one.
    /// </summary>
    public string LeaveAndReadReport()
    {
      if (!Game.Start.shipIsLeaving) Game.Start.ShipLeave();
      Assert.True(Game.RunUntil(() => Game.Hud.statsUIElements.quotaNumerator.text.Length > 0, 30f));
      Game.RunUntil(() => ReportTitle().Contains(" · "), 10f);
      return ReportTitle();
    }

    private string ReportTitle() => Plain(Game.Hud.endgameStatsAnimator.transform.Find("Header").GetComponent<TMPro.TMP_Text>().text);

    public static string Plain(string text) => Regex.Replace(text, "<[^>]*>", string.Empty).Replace("[ ]", string.Empty)
      .Replace("[X]", string.Empty).Replace("[!]", string.Empty);

    /// <summary>
    /// Gives the moon an indoor enemy of the game's kind <typeparamref name="T"/> in its spawn table (its prefab is
    /// taken down with the game).
    /// </summary>
    public static EnemyType AddEnemy<T>(SelectableLevel level, string name, int rarity = 100) where T : EnemyAI
    {
      var type = ScriptableObject.CreateInstance<EnemyType>();
      type.name = type.enemyName = name;
      var prefab = new GameObject(name);
      prefab.SetActive(false);
      prefab.AddComponent<Unity.Netcode.NetworkObject>();
      prefab.AddComponent<T>().enemyType = type;
      type.enemyPrefab = prefab;
      level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity });
      return type;
    }

    public void Dispose()
    {
      RoundSetupContractDebugApi.ClearForcedContract("all");
      MoonContractState.ResetLobbyState();
      MoonContractState.ResetRunState();
      Game.Dispose();
      SetEscalationWeights(_escalationWeights[0], _escalationWeights[1], _escalationWeights[2], _escalationWeights[3]);
    }

    private static void SetEscalationWeights(float none, float stranger, float congregation, float blacksite)
    {
      ContractsBootstrap.EscalationNoneChance.Value = none;
      ContractsBootstrap.StrangerEscalationChance.Value = stranger;
      ContractsBootstrap.CultEscalationChance.Value = congregation;
      ContractsBootstrap.BlacksiteRetrievalChance.Value = blacksite;
    }
  }
}
