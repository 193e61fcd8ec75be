using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;
using TelviVia.Example;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// A day on the host's game for the core tests: no escalation is rolled unless a test forces one, and what a
  /// test changed (settings, forces) is put back when it ends, with the ship back in orbit.
  /// </summary>
  internal sealed class CoreRound : IDisposable
  {
    private readonly List<Action> _undo = new List<Action>();
    private readonly string[] _moons;
    private HostGame _game;

    public CoreRound(params string[] moons)
    {
      _moons = moons;
      Set(ContractsBootstrap.StrangerEscalationChance, 0f);
      Set(ContractsBootstrap.BlacksiteRetrievalChance, 0f);
    }

    /// <summary>The game, built on first use: settings set before it are those the host starts with.</summary>
    public HostGame Game => _game ??= new HostGame(_moons);

    public void Set<T>(ConfigEntry<T> entry, T value)
    {
      T old = entry.Value;
      _undo.Add(() => entry.Value = old);
      entry.Value = value;
    }

    /// <summary>On the host's game, another plug-in forces the contract on the moon's next landing.</summary>
    public void Force(string moon, string contract)
    {
      Assert.NotNull(Game);
      Assert.StartsWith("ok: ", RoundSetupContractDebugApi.ForceContract(moon, contract, false));
    }

    /// <summary>Routes the autopilot to the moon at the terminal, pulls the lever and lands.</summary>
    public void Land(string moon)
    {
      Game.Type("route " + moon);
      Game.Type("confirm");
      Game.Start.StartGame();
      Assert.True(Game.RunUntil(() => Game.Start.shipHasLanded, 60f));
      Game.Run(1f);
    }

    /// <summary>A player's blow takes the last hit points of the Whistleblower's witness once it has spawned.</summary>
    public void KillTheWitness()
    {
      WhistleblowerEnemyAI witness = null;
      Assert.True(Game.RunUntil(() => (witness = UnityEngine.Object.FindObjectOfType<WhistleblowerEnemyAI>()) != null, 20f));
      witness.HitEnemy(witness.enemyHP, Game.Players[0], true, 1);
      Assert.True(witness.isEnemyDead);
    }

    /// <summary>The ship takes off; returns once the round's performance report stands on the screen.</summary>
    public void Leave()
    {
      Game.Start.ShipLeave();
      Assert.True(Game.RunUntil(() => Screen().Contains("\nQUOTA\n"), 30f));
    }

    /// <summary>Every text on the screen, one a line.</summary>
    public static string Screen() => string.Join("\n", HostGame.ScreenTexts().Select(t => t.Text));

    public void Dispose()
    {
      if (_game != null && !_game.Start.inShipPhase)
      {
        if (!_game.Start.shipIsLeaving) _game.Start.ShipLeave();
        _game.RunUntil(() => _game.Start.inShipPhase, 60f);
      }
      RoundSetupContractDebugApi.ClearForcedContract("all");
      RoundSetupEscalationDebugApi.Clear();
      for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
      _game?.Dispose();
    }
  }
}
