using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TelviVia.Example
{
  /// <summary>
  /// The game as its main scene holds it, built through the game stand-in: the network host, the session manager, the
  /// round controller with its moons and the ship, the round manager with the facility's flow, the day clock, the
  /// terminal with its keywords (moons, route, confirm), the HUD (stats screen, scan elements, tips) and four player
  /// slots, the host's own in the first. Frames run through the engine's frame loop.
  /// </summary>
  public sealed class HostGame : IDisposable
  {
    public const float FrameSeconds = 0.05f;

    public readonly StartOfRound Start;
    public readonly RoundManager Round;
    public readonly TimeOfDay Time;
    public readonly Terminal Terminal;
    public readonly HUDManager Hud;
    public readonly PlayerControllerB[] Players;

    private readonly HashSet<GameObject> _before;

    public HostGame(params string[] moons)
    {
      _before = new HashSet<GameObject>(RootObjects());
      if (UnityEngine.Object.FindObjectOfType<NetworkManager>() == null) new GameObject("NetworkManager").AddComponent<NetworkManager>();
      var session = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
      Hud = BuildHud();
      Time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();

      var round = new GameObject("RoundManager");
      round.AddComponent<NetworkObject>();
      Round = round.AddComponent<RoundManager>();
      Round.dungeonFlowTypes = new[] { new IndoorMapType { dungeonFlow = FacilityAssets.Level1Flow() } };

      // The game's items are loaded before the round controller wakes.
      AllItemsList items = Items();
      var start = new GameObject("StartOfRound");
      start.AddComponent<NetworkObject>();
      Start = start.AddComponent<StartOfRound>();
      Start.randomMapSeed = 4242;
      Start.levels = moons.Select(Moon).ToArray();
      Start.currentLevel = Start.levels[0];
      Start.allItemsList = items;
      BuildShip();

      // The player's input settings: the movement action, read from a gamepad's left stick when one is attached.
      var input = ScriptableObject.CreateInstance<InputActionAsset>();
      input.AddActionMap("Movement").AddAction("Move", binding: "<Gamepad>/leftStick");
      var settings = new GameObject("IngamePlayerSettings");
      settings.AddComponent<PlayerInput>().actions = input;
      settings.AddComponent<IngamePlayerSettings>().playerInput = settings.GetComponent<PlayerInput>();

      Players = Enumerable.Range(0, 4).Select(Player).ToArray();
      Start.allPlayerScripts = Players;
      Start.localPlayerController = Players[0];
      Start.ClientPlayerList[NetworkManager.ServerClientId] = 0;
      Players[0].isPlayerControlled = true;
      Players[0].isHostPlayerObject = true;
      session.localPlayerController = Players[0];

      Terminal = BuildTerminal();
      foreach (var networkObject in UnityEngine.Object.FindObjectsOfType<NetworkObject>()) networkObject.Spawn();
      Frames(1);
    }

    /// <summary>Takes the game down again: every root object that came after it was built is destroyed.</summary>
    public void Dispose()
    {
      foreach (GameObject root in RootObjects())
        if (!_before.Contains(root)) UnityEngine.Object.Destroy(root);
    }

    private static IEnumerable<GameObject> RootObjects() => UnityEngine.Object.FindObjectsOfType<Transform>(true)
      .Where(t => t.parent == null).Select(t => t.gameObject).ToList();

    /// <summary>Runs the engine for the given seconds of game time.</summary>
    public void Run(float seconds)
    {
      Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds)));
    }

    public void Frames(int count)
    {
      for (int i = 0; i < count; i++) EngineLoop.RunFrame(FrameSeconds);
    }

    /// <summary>Runs frames until the condition holds (or the seconds run out); true when it held.</summary>
    public bool RunUntil(Func<bool> condition, float maxSeconds)
    {
      for (float waited = 0f; waited < maxSeconds; waited += FrameSeconds)
      {
        if (condition()) return true;
        Frames(1);
      }
      return condition();
    }

    /// <summary>Types the words on the terminal's screen and presses enter, as the input field reports them; returns the screen.</summary>
    public string Type(string words)
    {
      if (!Terminal.terminalInUse) Terminal.BeginUsingTerminal();
      Terminal.screenText.text += words;
      Terminal.TextChanged(Terminal.screenText.text);
      Terminal.OnSubmit();
      return Terminal.screenText.text;
    }

    public int MoonIndex(string name) => Array.FindIndex(Start.levels, level =>
      level.PlanetName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>The text the screen shows: every active, enabled text under a visible canvas group, by its canvas.</summary>
    public static IEnumerable<(string Canvas, string Text)> ScreenTexts()
    {
      foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
      {
        if (string.IsNullOrWhiteSpace(text.text) || !Visible(text.transform)) continue;
        Transform root = text.transform;
        while (root.parent != null) root = root.parent;
        yield return (root.name, text.text.Trim());
      }
    }

    private static bool Visible(Transform transform)
    {
      for (Transform t = transform; t != null; t = t.parent)
        foreach (var group in t.GetComponents<CanvasGroup>())
          if (group.enabled && group.alpha <= 0.01f) return false;
      return true;
    }

    private SelectableLevel Moon(string planetName, int index)
    {
      var level = ScriptableObject.CreateInstance<SelectableLevel>();
      level.name = planetName.Split(' ').Last() + "Level";
      level.PlanetName = planetName;
      level.levelID = index;
      level.riskLevel = index == 0 ? "Safe" : "B";
      // The first moon is the company building: no facility, scrap or enemies.
      level.spawnEnemiesAndScrap = index != 0;
      level.sceneName = index == 0 ? "CompanyBuilding" : "Level" + index + planetName.Split(' ').Last();
      level.LevelDescription = index == 0 ? "The Company's building." : "A moon with an abandoned facility.";
      level.dungeonFlowTypes = index == 0 ? new IntWithRarity[0] : new[] { new IntWithRarity(0, 300) };
      var breaker = ScriptableObject.CreateInstance<IndoorMapHazardType>();
      breaker.prefabToSpawn = FacilityAssets.BreakerBox;
      breaker.spawnFacingAwayFromWall = true;
      level.indoorMapHazards = index == 0 ? new IndoorMapHazard[0] : new[] { new IndoorMapHazard { hazardType = breaker, numberToSpawn = AnimationCurve.Constant(0f, 1f, 1f) } };
      return level;
    }

    private static AllItemsList Items()
    {
      var list = ScriptableObject.CreateInstance<AllItemsList>();
      // The game's item prefabs are assets in no scene: here they wait, active, under an inactive holder, so that
      // their copies come out active as the game's do.
      var prefabs = new GameObject("ItemPrefabs");
      prefabs.SetActive(false);
      foreach (var (name, min, max) in new[] { ("Gold bar", 102, 210), ("Large axle", 36, 90) })
      {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.isScrap = true;
        item.minValue = min;
        item.maxValue = max;
        var prefab = new GameObject(name) { tag = "PhysicsProp", layer = LayerMask.NameToLayer("Props") };
        prefab.transform.SetParent(prefabs.transform, false);
        prefab.AddComponent<NetworkObject>();
        var prop = prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = item;
        prop.propColliders = new Collider[] { prefab.AddComponent<BoxCollider>() };
        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = name;
        node.subText = "Value: ???";
        node.nodeType = 2;
        item.spawnPrefab = prefab;
        list.itemsList.Add(item);
      }
      list.itemsList.Add(Knife(prefabs.transform));
      return list;
    }

    // The kitchen knife: the game's "Knife" item, a scrap weapon (KnifeItem).
    private static Item Knife(Transform prefabs)
    {
      var item = ScriptableObject.CreateInstance<Item>();
      item.name = "Knife";
      item.itemName = "Kitchen knife";
      item.isScrap = true;
      item.minValue = 30;
      item.maxValue = 60;
      var prefab = new GameObject("KnifeItem") { tag = "PhysicsProp", layer = LayerMask.NameToLayer("Props") };
      prefab.transform.SetParent(prefabs, false);
      prefab.AddComponent<NetworkObject>();
      var knife = prefab.AddComponent<KnifeItem>();
      knife.itemProperties = item;
      knife.propColliders = new Collider[] { prefab.AddComponent<BoxCollider>() };
      item.spawnPrefab = prefab;
      return item;
    }

    // The ship: its floor, its rooms' bounds, the props container and the crew's spawn points.
    private void BuildShip()
    {
      var ship = new GameObject("HangarShip");
      ship.transform.position = new Vector3(0f, 0.1f, -20f);
      Start.elevatorTransform = ship.transform;
      var floor = ship.AddComponent<BoxCollider>();
      floor.center = new Vector3(0f, -0.5f, 0f);
      floor.size = new Vector3(16f, 1f, 8f);
      Start.shipBounds = Bounds(ship, "ShipBounds", new Vector3(18f, 8f, 10f));
      Start.shipInnerRoomBounds = Bounds(ship, "ShipInnerRoomBounds", new Vector3(14f, 6f, 7f));
      Start.propsContainer = Child(ship, "PropsContainer", Vector3.zero).transform;
      Start.outsideShipSpawnPosition = Child(ship, "OutsideShipSpawn", new Vector3(0f, 0f, 6f)).transform;
      Start.outsideDoorPosition = Child(ship, "OutsideDoor", new Vector3(0f, 0f, 4f)).transform;
      Start.notSpawnedPosition = new GameObject("NotSpawnedPosition").transform;
      Start.notSpawnedPosition.position = new Vector3(0f, -500f, 0f);
      Start.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(ship, "PlayerSpawn" + i, new Vector3(i - 1.5f, 0f, 0f)).transform).ToArray();
      // The magnet on the hull's outer side at a cart's plate height, its field reaching away from the ship (toward the facility).
      Start.magnetPoint = Child(ship, "MagnetPoint", new Vector3(4f, 0.8f, 5f)).transform;
      // The hull behind the magnet, the magnet standing 1.5 m out of it: a cart that rolls up to it stops in the field.
      var hull = Child(ship, "Hull", new Vector3(4f, 0f, 3.25f)).AddComponent<BoxCollider>();
      hull.center = new Vector3(0f, 1.5f, 0f);
      hull.size = new Vector3(6f, 3f, 0.5f);
      var monitor = Ui<TextMeshProUGUI>("ScreenLevelDescription", Child(ship, "ShipMonitor", new Vector3(0f, 2f, -3f)).AddComponent<Canvas>().transform, new Vector2(400f, 200f), Vector2.zero);
      Start.screenLevelDescription = monitor;
      Start.mapScreen = Child(ship, "MapScreen", new Vector3(1f, 2f, -3f)).AddComponent<ManualCameraRenderer>();
    }

    private static Collider Bounds(GameObject ship, string name, Vector3 size)
    {
      var box = Child(ship, name, new Vector3(0f, size.y / 2f, 0f)).AddComponent<BoxCollider>();
      box.size = size;
      box.isTrigger = true;
      return box;
    }

    private PlayerControllerB Player(int slot)
    {
      var body = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
      body.layer = 3; // the game's Player layer
      body.tag = "Player";
      body.AddComponent<NetworkObject>();
      body.transform.position = Start.playerSpawnPositions[slot].position;
      var player = body.AddComponent<PlayerControllerB>();
      player.playerClientId = (ulong)slot;
      player.playerUsername = "Employee " + (slot + 1);
      player.playersManager = Start;
      player.isInHangarShipRoom = true;
      var eye = Child(body, "PlayerEye", new Vector3(0f, 1.6f, 0f));
      player.playerEye = eye.transform;
      player.gameplayCamera = eye.AddComponent<Camera>();
      // Held items ride in front of the camera (this player's view) and in the body's hand (the others' view).
      player.localItemHolder = Child(eye, "LocalItemHolder", new Vector3(0.3f, -0.3f, 0.5f)).transform;
      player.serverItemHolder = Child(body, "ServerItemHolder", new Vector3(0.3f, 1f, 0.4f)).transform;
      player.thisController = body.AddComponent<CharacterController>();
      player.playerBodyAnimator = Child(body, "ScavengerModel", Vector3.zero).AddComponent<Animator>();
      return player;
    }

    // The ship's terminal: its screen, and the keywords the game ships with for these moons (help, moons, route, confirm, deny).
    private Terminal BuildTerminal()
    {
      var go = new GameObject("Terminal");
      go.AddComponent<NetworkObject>();
      var canvas = new GameObject("TerminalCanvas", typeof(RectTransform));
      canvas.AddComponent<Canvas>();
      var screen = Ui<TextMeshProUGUI>("ScreenText", canvas.transform, new Vector2(760f, 560f), Vector2.zero);
      var input = screen.gameObject.AddComponent<TMP_InputField>();
      input.textComponent = screen;
      var terminal = go.AddComponent<Terminal>();
      terminal.screenText = input;
      terminal.groupCredits = 60;
      terminal.moonsCatalogueList = Start.levels;
      var keywords = new List<TerminalKeyword>();
      TerminalNode Node(string name, string text, bool clear = true)
      {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text;
        node.clearPreviousText = clear;
        return node;
      }
      TerminalKeyword Keyword(string word, bool verb, TerminalNode result = null)
      {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = word;
        keyword.word = word;
        keyword.isVerb = verb;
        keyword.specialKeywordResult = result;
        keywords.Add(keyword);
        return keyword;
      }
      var catalogue = string.Join("\n", Start.levels.Select(level => "* " + level.PlanetName.Split(' ').Last()));
      Keyword("help", false, Node("HelpCommands", ">MOONS\nTo see the list of moons the autopilot can route to.\n\n"));
      Keyword("moons", false, Node("MoonsCatalogue", "Welcome to the exomoons catalogue.\n\n" + catalogue + "\n\n"));
      var confirm = Keyword("confirm", false);
      var deny = Keyword("deny", false);
      var route = Keyword("route", true);
      route.compatibleNouns = Start.levels.Select((level, i) =>
      {
        string moon = level.PlanetName.Split(' ').Last();
        var routed = Node(moon + "RouteConfirm", "Routing autopilot to " + moon + ".\n\n");
        routed.buyRerouteToMoon = i;
        var page = Node(moon + "Route", "The cost to route to " + moon + " is 0.\n\nPlease CONFIRM or DENY.\n\n");
        page.displayPlanetInfo = i;
        page.overrideOptions = true;
        page.terminalOptions = new[]
        {
          new CompatibleNoun { noun = confirm, result = routed },
          new CompatibleNoun { noun = deny, result = Node("CancelRoute", "You have cancelled the order.\n\n") },
        };
        return new CompatibleNoun { noun = Keyword(moon.ToLowerInvariant(), false), result = page };
      }).ToArray();
      terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
      terminal.terminalNodes.allKeywords = keywords.ToArray();
      terminal.terminalNodes.specialNodes.Add(Node("Startup", "Welcome to the FORTUNE-9 OS\n\n"));
      terminal.terminalNodes.specialNodes.Add(Node("Start", "Type \"Help\" for a list of commands.\n\n"));
      return terminal;
    }

    // The HUD canvas: the HUD container with its groups (the player's info with the weight, the inventory, the chat,
    // the control tips, the clock, the compass), the tip panel, the scan elements, the days-left text, and the
    // end-of-round stats screen with the crew's rows, the collected scrap and the grade.
    private static HUDManager BuildHud()
    {
      var systems = new GameObject("Systems", typeof(RectTransform));
      ((RectTransform)systems.transform).sizeDelta = new Vector2(1920f, 1080f);
      systems.AddComponent<Canvas>();
      var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
      var container = Ui<RectTransform>("HUDContainer", systems.transform, new Vector2(1920f, 1080f), Vector2.zero);
      hud.HUDContainer = container.gameObject;
      // Each group spans the container and fades through its canvas group.
      HUDElement Group(string name) => new HUDElement { canvasGroup = Ui<CanvasGroup>(name, container, new Vector2(1920f, 1080f), Vector2.zero) };
      hud.PlayerInfo = Group("PlayerInfo");
      hud.Inventory = Group("Inventory");
      hud.Chat = Group("Chat");
      hud.Tooltips = Group("Tooltips");
      hud.Clock = Group("Clock");
      hud.Compass = Group("Compass");
      hud.clockNumber = Ui<TextMeshProUGUI>("ClockNumber", hud.Clock.canvasGroup.transform, new Vector2(120f, 40f), new Vector2(-800f, 480f));
      hud.weightCounter = Ui<TextMeshProUGUI>("WeightCounter", hud.PlayerInfo.canvasGroup.transform, new Vector2(120f, 40f), new Vector2(-800f, -480f));
      hud.controlTipLines = Enumerable.Range(0, 4).Select(i =>
        Ui<TextMeshProUGUI>("ControlTip" + i, hud.Tooltips.canvasGroup.transform, new Vector2(360f, 30f), new Vector2(760f, 440f - 30f * i))).ToArray();
      hud.tipsPanelHeader = Ui<TextMeshProUGUI>("TipsHeader", container, new Vector2(400f, 40f), new Vector2(700f, 200f));
      hud.tipsPanelBody = Ui<TextMeshProUGUI>("TipsBody", container, new Vector2(400f, 120f), new Vector2(700f, 120f));
      hud.profitQuotaDaysLeftText = Ui<TextMeshProUGUI>("DaysLeft", container, new Vector2(400f, 60f), new Vector2(0f, 300f));
      hud.scanElements = Enumerable.Range(0, 3).Select(i =>
      {
        var element = Ui<RectTransform>("ScanElement" + i, container, new Vector2(200f, 60f), new Vector2(200f * i, 0f));
        Ui<TextMeshProUGUI>("Header", element, new Vector2(200f, 30f), new Vector2(0f, 15f));
        Ui<TextMeshProUGUI>("SubText", element, new Vector2(200f, 30f), new Vector2(0f, -15f));
        element.gameObject.SetActive(false);
        return element;
      }).ToArray();

      var stats = Ui<Animator>("EndgameStats", systems.transform, new Vector2(1000f, 700f), Vector2.zero);
      // Hidden until the stats animation shows it at the end of a round.
      stats.gameObject.AddComponent<CanvasGroup>().alpha = 0f;
      Ui<TextMeshProUGUI>("Header", stats.transform, new Vector2(600f, 40f), new Vector2(0f, 300f)).text = "PERFORMANCE REPORT";
      var collected = Ui<RectTransform>("Collected", stats.transform, new Vector2(300f, 60f), new Vector2(-200f, -250f));
      var grade = Ui<RectTransform>("Grade", stats.transform, new Vector2(200f, 60f), new Vector2(250f, -250f));
      hud.endgameStatsAnimator = stats;
      hud.statsUIElements = new EndOfGameStatUIElements
      {
        playerNamesText = Enumerable.Range(0, 4).Select(i => Ui<TextMeshProUGUI>("PlayerName" + i, stats.transform, new Vector2(300f, 40f), new Vector2(-250f, 200f - 60f * i))).ToArray(),
        playerStates = Enumerable.Range(0, 4).Select(i => Ui<Image>("PlayerState" + i, stats.transform, new Vector2(40f, 40f), new Vector2(-450f, 200f - 60f * i))).ToArray(),
        playerNotesText = Enumerable.Range(0, 4).Select(i => Ui<TextMeshProUGUI>("PlayerNotes" + i, stats.transform, new Vector2(400f, 40f), new Vector2(200f, 200f - 60f * i))).ToArray(),
        quotaNumerator = Ui<TextMeshProUGUI>("Numerator", collected, new Vector2(100f, 40f), Vector2.zero),
        quotaDenominator = Ui<TextMeshProUGUI>("Denominator", collected, new Vector2(100f, 40f), new Vector2(100f, 0f)),
        gradeLetter = Ui<TextMeshProUGUI>("GradeLetter", grade, new Vector2(60f, 40f), Vector2.zero),
      };
      hud.playerLevelBoxAnimator = Ui<Animator>("PlayerLevelBox", systems.transform, new Vector2(400f, 100f), new Vector2(0f, -400f));
      return hud;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
      var go = new GameObject(name);
      go.transform.SetParent(parent.transform, false);
      go.transform.localPosition = localPosition;
      return go;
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
  }
}
