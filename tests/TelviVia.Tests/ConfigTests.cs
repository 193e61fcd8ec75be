using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TelviVia.Bootstrap;
using TelviVia.Core;
using Unity.Netcode;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The plug-in's config file as the loader keeps it: written at start, edited on disk and reloaded, and an old
  /// file migrated to the current schema.
  /// </summary>
  [Collection("Host")]
  public class ConfigTests
  {
    private static readonly string OldFile = string.Join("\n",
      "[00 - Migration]", "ConfigSchemaVersion = {0}",
      "[Quota]", "Starting Quota = 500",
      "[Escalations]", "Congregation Enabled = true", "No Escalation Weight = 0.55", "Stranger Chance = 0.15",
      "Blacksite Retrieval Chance = 0.15", "Congregation Chance = 0.15",
      "[Contracts]", "Reward And Penalty Percent By Risk = S=40, A=30; B=150, Q=10",
      "[Survey]", "Reward Percent Override = 40",
      "[Payload]", "Push Speed Multiplier = 0.45", "Reverse Input Multiplier = 0.7",
      "[Whistleblower]", "Use Vanilla-Friendly Model = true", "");

    public ConfigTests(HostFixture fixture) { }

    private static ConfigFile Config => Plugin.Instance.Config;

    // Job: the loader's start wrote the config file; a value edited on disk is read back when the file is reloaded
    // and clamped to its range, and the game's quota follows: Starting Quota 300, and 50 per player above one
    // clamped to 10, so a second player makes the first quota 300 x (1 + 10) = $3300.
    [Fact]
    public void TheConfigFileIsWrittenAtStartAndAnEditedValueIsReadBackClamped()
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation");
      var game = round.Game;
      string original = File.ReadAllText(Config.ConfigFilePath);
      Assert.Equal(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), Config.ConfigFilePath);
      Assert.Contains("[Quota]", original);
      Assert.Contains("\nStarting Quota = 200\n", original);
      Assert.Contains("\nConfigSchemaVersion = " + TelviViaConfigMigration.CurrentSchemaVersion + "\n", original);
      NetworkManager client = null;
      try
      {
        File.WriteAllText(Config.ConfigFilePath, original.Replace("Starting Quota = 200", "Starting Quota = 300")
          .Replace("First Quota Multiplier Per Player = 0.25", "First Quota Multiplier Per Player = 50"));
        Config.Reload();

        Assert.Equal(300, ContractsBootstrap.QuotaStartingQuota.Value);
        Assert.Equal(10f, ContractsBootstrap.QuotaPlayerMultiplierPerPlayer.Value);
        game.Start.ResetShip();
        Assert.Equal(300, game.Time.profitQuota);
        client = NetworkManager.Singleton.ConnectClient();
        Assert.Equal(3300, game.Time.profitQuota);
      }
      finally
      {
        if (client != null) NetworkManager.Singleton.DisconnectClient(client.LocalClientId);
        File.WriteAllText(Config.ConfigFilePath, original);
        Config.Reload();
        game.Start.ResetShip();
      }
      Assert.Equal(200, ContractsBootstrap.QuotaStartingQuota.Value);
    }

    // Job: an old file is migrated when the plug-in reads it: retired settings dropped, the legacy reward percentages
    // converted to effects (capped at 100, an unknown grade skipped), the shipped escalation and payload defaults
    // retuned while a changed value stays, the schema stamped; the bound settings take the migrated values.
    [Fact]
    public void AnOldConfigFileIsMigratedAndTheSettingsTakeItsValues()
    {
      string text = Migrate(18, out string original);
      try
      {
        Assert.Equal("S=quota_percent:40;A=quota_percent:30;B=quota_percent:100", ContractsBootstrap.ContractRewardEffectsByTier.Value);
        Assert.Equal("S=quota_percent:40;A=quota_percent:30;B=quota_percent:100", ContractsBootstrap.ContractPenaltyEffectsByTier.Value);
        Assert.Equal("quota_percent:40", Entry<string>("Survey", "Reward Effects Override").Value);
        Assert.False(Entry<bool>("Escalations", "Congregation Enabled").Value);
        Assert.Equal(0.9f, ContractsBootstrap.EscalationNoneChance.Value);
        Assert.Equal(0.05f, ContractsBootstrap.StrangerEscalationChance.Value);
        Assert.Equal(0.65f, Entry<float>("Payload", "Push Speed Multiplier").Value);
        Assert.Equal(0.7f, Entry<float>("Payload", "Reverse Input Multiplier").Value);
        Assert.Equal(500, ContractsBootstrap.QuotaStartingQuota.Value);
        Assert.Contains("\nConfigSchemaVersion = " + TelviViaConfigMigration.CurrentSchemaVersion + "\n", text);
        Assert.DoesNotContain("Use Vanilla-Friendly Model", text);
        Assert.DoesNotContain("Reward And Penalty Percent By Risk", text);
        Assert.DoesNotContain("Reward Percent Override", text);
      }
      finally
      {
        Restore(original);
      }
    }

    // Rule: each migration step runs only below its schema. A file older than v16 that holds settings loses its
    // sections (kept in a backup) instead of being read; a v23 file keeps its escalation weights (retuned below v23
    // only); a file at the current schema is left as it is.
    [Theory]
    [InlineData(12, 200, 0.9f, true)]
    [InlineData(23, 500, 0.55f, true)]
    [InlineData(24, 200, 0.9f, false)]
    public void MigrationStepsRunOnlyBelowTheirSchema(int schema, int startingQuota, float noEscalationWeight, bool rewritten)
    {
      string text = Migrate(schema, out string original);
      try
      {
        Assert.Equal(startingQuota, ContractsBootstrap.QuotaStartingQuota.Value);
        Assert.Equal(noEscalationWeight, ContractsBootstrap.EscalationNoneChance.Value);
        Assert.Equal(rewritten, text != string.Format(OldFile, schema));
        Assert.Equal(schema < 16, !text.Contains("[Quota]"));
        Assert.Equal(rewritten, Directory.GetFiles(Paths.ConfigPath, Plugin.Guid + ".cfg.*.bak").Any());
      }
      finally
      {
        Restore(original);
      }
    }

    private static ConfigEntry<T> Entry<T>(string section, string key)
    {
      Assert.True(Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
      return entry;
    }

    // The old file of that schema stands in the config folder and the plug-in's migration runs on it; returns the
    // file as it is afterwards.
    private static string Migrate(int schema, out string original)
    {
      original = File.ReadAllText(Config.ConfigFilePath);
      File.WriteAllText(Config.ConfigFilePath, string.Format(OldFile, schema));
      TelviViaConfigMigration.MigrateConfigSafely(Config, Plugin.Log);
      return File.ReadAllText(Config.ConfigFilePath);
    }

    private static void Restore(string original)
    {
      File.WriteAllText(Config.ConfigFilePath, original);
      Config.Reload();
      foreach (string backup in Directory.GetFiles(Paths.ConfigPath, Plugin.Guid + ".cfg.*.bak")) File.Delete(backup);
    }
  }
}
