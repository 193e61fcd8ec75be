using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.Congregation;
using TelviVia.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace TelviVia.Tests
{
  /// <summary>
  /// The Congregation forced onto a played landing: its ritual placed outside, its congregants spawned and gathering,
  /// the ceremony drummed through its phases to the Seraphim, or ruined by the crew killing its leader.
  /// </summary>
  [Collection("Host")]
  public sealed class CongregationTests : IDisposable
  {
    private const string RitualFire = "TheCongregation_RitualFire_Local";
    private const string Drum = "CongregationDrum";
    private HostGame _game;

    public CongregationTests(HostFixture fixture)
    {
    }

    public void Dispose()
    {
      Played.End(_game);
    }

    // Job: the Congregation forced onto a played landing places its ritual on the moon's ground away from the ship,
    // spawns its congregants by role and gathers them there, and drums the ceremony through its phases until the
    // Seraphim is summoned.
    [Fact]
    public void RitualIsPlacedItsCongregantsGatherAndTheCeremonyDrumsUntilTheSeraphimIsSummoned()
    {
      Landed();

      // The ritual's drum stands where the ceremony will be held.
      Assert.True(_game.RunUntil(() => GameObject.Find(Drum) != null, 10f));
      GameObject drum = GameObject.Find(Drum);
      Assert.NotNull(drum.transform.Find("Visual/CongregationDrum(Clone)"));
      Assert.True(NavMesh.SamplePosition(drum.transform.position, out NavMeshHit hit, 0.5f, NavMesh.AllAreas));
      Assert.InRange(hit.position.y, -1f, 1f); // on the moon's ground, not in the facility below it
      Assert.True(Vector3.Distance(drum.transform.position, _game.Start.elevatorTransform.position) > 50f);

      // The congregants spawn by role and walk to the ritual.
      int total = ContractsBootstrap.CultEscalationRedCount.Value + ContractsBootstrap.CultEscalationBlackCount.Value
        + ContractsBootstrap.CultEscalationWhiteCount.Value;
      Assert.True(_game.RunUntil(() => Object.FindObjectsOfType<CongregantAI>().Length == total, 15f));
      CongregantAI[] congregants = Object.FindObjectsOfType<CongregantAI>();
      Assert.Equal(ContractsBootstrap.CultEscalationRedCount.Value, congregants.Count(c => c.Role == CultistRole.Red));
      Assert.Equal(ContractsBootstrap.CultEscalationBlackCount.Value, congregants.Count(c => c.Role == CultistRole.Black));
      Assert.Single(congregants, c => c.IsWhiteCultist);
      Assert.All(congregants, c => Assert.Contains(c, _game.Round.SpawnedEnemies));
      Assert.True(_game.RunUntil(() => Played.OnScreen("FIGURES GATHERING OUTSIDE"), 10f));
      Vector3 ritual = drum.transform.position;
      float before = congregants.Average(c => Vector3.Distance(c.transform.position, ritual));
      _game.Run(5f);
      Assert.True(congregants.Average(c => Vector3.Distance(c.transform.position, ritual)) < before - 5f);

      Assert.True(_game.RunUntil(() => RitualPercent() != null, 120f));
      Assert.Contains(drum.GetComponentsInChildren<AudioSource>(), a => a.isPlaying && a.clip.name.StartsWith("Congregation"));
      Assert.NotNull(GameObject.Find(RitualFire));

      // The meter climbs over frames through the red prayer (33) and the all prayer (66) to the summon.
      Assert.True(_game.RunUntil(() => RitualPercent() >= 33, 90f));
      Assert.True(_game.RunUntil(() => RitualPercent() >= 66, 90f));
      Assert.True(_game.RunUntil(() => Object.FindObjectOfType<SeraphimEnemyAI>() != null, 90f));
      Assert.False(Object.FindObjectOfType<SeraphimEnemyAI>().isEnemyDead);
      Assert.Equal("complete", Stage());
      // The belt's call to arms gives way to the garbled broadcast.
      Assert.True(_game.RunUntil(() => !Played.OnScreen("KILL THE CONGREGANTS"), 5f));
    }

    [Fact]
    public void KillingTheWhiteLeaderRuinsTheCeremony()
    {
      Landed();
      Assert.True(_game.RunUntil(() => RitualPercent() != null, 120f));
      CongregantAI[] congregants = Object.FindObjectsOfType<CongregantAI>();
      PlayerControllerB player = _game.Players[0];
      player.isInHangarShipRoom = false;

      // A red congregant struck down drops his long knife; the ceremony goes on.
      CongregantAI red = congregants.First(c => c.Role == CultistRole.Red);
      StrikeUntilDead(player, red);
      Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(),
        o => o.itemProperties?.itemName == "Congregation long knife" && Vector3.Distance(o.transform.position, red.transform.position) < 3f);
      Assert.Equal("active", Stage());

      StrikeUntilDead(player, congregants.Single(c => c.IsWhiteCultist));
      Assert.Equal("ruined", Stage());
      _game.Frames(2);
      Assert.False(Played.OnScreen("KILL THE CONGREGANTS"));
      Assert.Null(GameObject.Find(RitualFire));
      Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && a.clip != null
        && new[] { "CongregationDrumLoop", "CongregationBlows", "CongregationTribalLoop" }.Contains(a.clip.name));
    }

    // Job: a Seraphim struck down while its beam holds a player ends the attack; the dead Seraphim no longer executes him.
    [Fact]
    public void ASeraphimKilledMidAttackNoLongerKillsItsTarget()
    {
      Landed();
      Assert.True(_game.RunUntil(() => Object.FindObjectOfType<SeraphimEnemyAI>() != null, 400f));
      SeraphimEnemyAI seraphim = Object.FindObjectOfType<SeraphimEnemyAI>();
      PlayerControllerB player = _game.Players[0];
      player.isInHangarShipRoom = false;
      // The congregants it would execute first are struck down, so the player standing near it is its target.
      foreach (CongregantAI congregant in Object.FindObjectsOfType<CongregantAI>().Where(c => !c.isEnemyDead))
        StrikeUntilDead(player, congregant);
      player.transform.position = new Vector3(seraphim.transform.position.x + 4f, 0f, seraphim.transform.position.z);
      FieldInfo attack = typeof(SeraphimEnemyAI).GetField("_attackRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
      Assert.True(_game.RunUntil(() => seraphim.targetPlayer == player && attack.GetValue(seraphim) != null, 60f));

      // The player strikes it (the game's hit on an enemy) until it falls, then the beam's hold runs out.
      for (int blow = 0; blow < 30 && !seraphim.isEnemyDead; blow++)
      {
        seraphim.HitEnemyOnLocalClient(1, seraphim.transform.position - player.transform.position, player, true);
        _game.Frames(1);
      }
      Assert.True(seraphim.isEnemyDead);
      _game.Run(8f);
      Assert.False(player.isPlayerDead);
    }

    [Theory]
    [InlineData(false, true, true, false, "RuinWhiteLeader")]
    [InlineData(false, false, false, false, "RuinAllDead")]
    [InlineData(false, false, false, true, "Continue")] // the rest are still to spawn
    [InlineData(false, false, true, false, "Continue")]
    [InlineData(true, true, false, false, "Continue")] // after the summon nothing is ruined
    public void KillRuinsTheCeremonyOnlyBeforeItsEnd(bool complete, bool killedWhite, bool anyLiving, bool pendingSpawns, string expected)
    {
      Assert.Equal(expected, CongregantPerception.ResolveKill(complete, killedWhite, anyLiving, pendingSpawns).ToString());
    }

    [Theory]
    [InlineData(1f, 0, 0, false, false, 0f, 0, false)]
    [InlineData(1f, 3, 0, false, false, 3f, 0, false)] // a drum beat is a point
    [InlineData(2f, 0, 3, false, false, 1f, 0, false)] // 6 congregant-seconds of prayer bank one 4 s loop
    [InlineData(5f, 0, 0, true, false, 1f, 0, false)] // full attendance, 0.2 a second
    [InlineData(1f, 70, 0, false, false, 70f, 2, false)] // red prayer and all prayer in one tick
    [InlineData(1f, 150, 6, true, false, 100f, 3, false)] // capped at the summon
    [InlineData(1f, 40, 6, true, true, 0f, 0, false)] // a stare pauses the meter
    [InlineData(120f, 0, 0, false, false, 0f, 0, true)] // two minutes without progress stall it: the ceremony is ruined
    [InlineData(120f, 0, 0, false, true, 0f, 0, false)] // a stare does not count as a stall
    public void RitualMeterAdvancesByDrumPrayerAndAttendance(
      float seconds, int beats, int praying, bool allPresent, bool staring, float expectedProgress, int expectedStages, bool expectedStalled)
    {
      var meter = new CongregationProgress(CongregationProgressSettings.Default);

      int stages = meter.Advance(seconds, beats, praying, allPresent, staring);

      Assert.Equal(expectedProgress, meter.Progress, 3);
      Assert.Equal(expectedStages, stages);
      Assert.Equal(expectedStalled, meter.Stalled);
    }

    /// <summary>The Congregation forced onto a played landing on Assurance, starting at once.</summary>
    private void Landed()
    {
      _game = Played.Routed("assurance");
      Assert.StartsWith("ok: ", RoundSetupEscalationDebugApi.Arm("Congregation", 0f, false));
      Played.Land(_game);
    }

    /// <summary>The ritual's progress as the HUD's belt shows it once the ceremony runs.</summary>
    private static int? RitualPercent()
    {
      foreach (var (_, text) in HostGame.ScreenTexts())
      {
        Match match = Regex.Match(text, @"KILL THE CONGREGANTS · RITUAL (\d+)%");
        if (match.Success) return int.Parse(match.Groups[1].Value);
      }
      return null;
    }

    /// <summary>The player walks up to the congregant and strikes him (the game's hit on his body) until he falls.</summary>
    private void StrikeUntilDead(PlayerControllerB player, CongregantAI congregant)
    {
      player.transform.position = congregant.transform.position - congregant.transform.forward * 1.2f;
      IHittable body = congregant.GetComponentInChildren<EnemyAICollisionDetect>();
      for (int blow = 0; blow < 10 && !congregant.isEnemyDead; blow++)
      {
        body.Hit(1, congregant.transform.position - player.transform.position, player, true, 1);
        _game.Frames(1);
      }
      Assert.True(congregant.isEnemyDead);
      _game.Frames(1);
    }

    private static string Stage() => CongregationEscalationState.DescribeDebugStage(true, out _);
  }
}
