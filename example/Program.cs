using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace TelviVia.Example
{
  /// <summary>
  /// The host's part, and no more: installs the plug-in into a fresh loader folder, starts the loader with it, its
  /// hard dependencies and the optional plug-ins' replacements, builds the game and plays one day through the game's own calls, printing the terminal page
  /// and, at each moment of the day, the text on the screen.
  /// Usage: dotnet run --project example -- [moon] [seconds]
  /// </summary>
  public static class Program
  {
    private const string DataFile = "com.zenririx.company.authored-placements.json";

    /// <summary>The plug-ins the loader starts beside TelviVia: its hard dependencies and the optional plug-ins' replacements.</summary>
    public static Assembly[] Dependencies => new[]
    {
      typeof(ZENRIRIXCore.ZENRIRIXCorePlugin).Assembly,
      typeof(LethalLib.Plugin).Assembly,
      typeof(Dawn.DawnPlugin).Assembly,
      typeof(InteractiveTerminalAPI.Plugin).Assembly,
      typeof(MoreShipUpgrades.Plugin).Assembly,
      typeof(WesleysInteriorTools.WesleysInteriorToolsPlugin).Assembly,
      typeof(ZENRIRIXUpgrades.ZENRIRIXUpgradesPlugin).Assembly,
      typeof(ZENRIRIXInteractions.ZENRIRIXInteractionsPlugin).Assembly,
    };

    public static int Main(string[] args)
    {
      string moon = args.Length > 0 ? args[0] : "Assurance";
      float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f;

      string plugin = Install();
      Chainloader.Start(Dependencies.Append(Assembly.LoadFrom(plugin)).ToArray());

      var game = new HostGame("71 Gordion", "41 Experimentation", "220 Assurance", "56 Vow");
      int level = game.MoonIndex(moon);
      if (level < 0)
      {
        Console.Error.WriteLine($"No moon named '{moon}'; the moons are: {string.Join(", ", game.Start.levels.Select(l => l.PlanetName))}.");
        return 1;
      }

      Show("terminal: contractlist", game.Type("contractlist"));
      string word = game.Start.levels[level].PlanetName.Split(' ').Last().ToLowerInvariant();
      Show("terminal: route " + word, game.Type("route " + word));
      Show("terminal: confirm", game.Type("confirm"));

      game.Start.StartGame();
      game.RunUntil(() => game.Start.shipHasLanded, 60f);
      game.Run(3f);
      Screen($"landed on {game.Start.currentLevel.PlanetName}");

      game.Run(seconds);
      Screen($"after {seconds:0} s on the moon");

      game.Start.ShipLeave();
      game.RunUntil(() => game.Hud.statsUIElements.quotaNumerator.text.Length > 0, 30f);
      game.Run(9f);
      Screen("the ship has left: end of the round");

      game.RunUntil(() => game.Start.inShipPhase, 60f);
      game.Run(2f);
      Screen("back in orbit");
      return 0;
    }

    /// <summary>
    /// A fresh loader folder with the plug-in installed in it: its files in plugins/, the data file it ships copied
    /// into the config folder. Returns the installed plug-in's DLL.
    /// </summary>
    private static string Install()
    {
      string root = Path.Combine(Path.GetTempPath(), "telvivia-example", "BepInEx");
      if (Directory.Exists(root)) Directory.Delete(root, true);
      Environment.SetEnvironmentVariable("BEPINEX_ROOT_PATH", root);
      string folder = Path.Combine(Paths.PluginPath, "zenririx-TelviVia");
      Directory.CreateDirectory(folder);
      Directory.CreateDirectory(Paths.ConfigPath);
      foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugin")))
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
      if (File.Exists(Path.Combine(folder, DataFile)))
        File.Copy(Path.Combine(folder, DataFile), Path.Combine(Paths.ConfigPath, DataFile));
      return Path.Combine(folder, "TelviVia.dll");
    }

    private static void Show(string title, string text)
    {
      Console.WriteLine($"\n===== {title} =====\n{text.Trim('\n')}");
    }

    private static void Screen(string moment)
    {
      Console.WriteLine($"\n===== screen: {moment} =====");
      foreach (var group in HostGame.ScreenTexts().GroupBy(t => t.Canvas))
      {
        if (group.Key == "TerminalCanvas") continue;
        Console.WriteLine($"[{group.Key}]");
        foreach (var (_, text) in group) Console.WriteLine("  " + text.Replace("\n", "\n  "));
      }
    }
  }
}
