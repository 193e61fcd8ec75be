// Stands in for the host game (Assembly-CSharp): the player HUD (HUDManager), its elements, end-of-round stats panel, scan nodes and quick menu.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public RectTransform playerScreenRectTransform;
    public HUDElement PlayerInfo;
    public HUDElement Inventory;
    public HUDElement Chat;
    public HUDElement Tooltips;
    public HUDElement InstabilityCounter;
    public HUDElement Clock;
    public HUDElement Compass;
    public CanvasGroup selfRedCanvasGroup;
    public CanvasGroup holdInteractionCanvasGroup;

    public TextMeshProUGUI clockNumber;
    public TextMeshProUGUI weightCounter;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI buildModeControlTip;
    public Image[] itemSlotIconFrames = new Image[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIconFrame;
    public RectTransform[] scanElements = new RectTransform[0];

    public Animator endgameStatsAnimator;
    public Animator playerLevelBoxAnimator;
    public Animator quotaAnimator;
    public EndOfGameStatUIElements statsUIElements;
    public TextMeshProUGUI EndOfRunStatsText;
    public Image playerLevelMeter;
    public TextMeshProUGUI playerLevelText;
    public TextMeshProUGUI playerLevelXPCounter;
    public bool displayingNewQuota;

    public AudioSource UIAudio;
    public AudioSource LevellingAudio;
    public AudioClip[] dialogueBleeps = new AudioClip[0];
    public AudioClip[] tipsSFX = new AudioClip[0];
    public AudioClip[] warningSFX = new AudioClip[0];
    public AudioClip scanSFX;
    public AudioClip addToScrapTotalSFX;
    public AudioClip finishAddingToTotalSFX;
    public AudioClip displayCollectedScrapSFXSmall;
    public AudioClip decreaseXPSFX;
    public AudioClip levelIncreaseSFX;
    public AudioClip levelDecreaseSFX;

    public bool hudHidden;
    public TextMeshProUGUI profitQuotaDaysLeftText;

    private readonly Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();
    private float playerPingingScan = -1f;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null) UpdateScanNodes(player);
    }

    /// <summary>
    /// The scan display: while a scan lasts, the scan nodes in range of the player fill the free scan elements;
    /// elements whose node is gone or out of the scan are cleared.
    /// </summary>
    private void UpdateScanNodes(PlayerControllerB playerScript)
    {
        bool scanning = playerPingingScan >= 0f;
        if (scanning) playerPingingScan -= Time.deltaTime;
        foreach (RectTransform element in scanElements)
        {
            if (element == null) continue;
            if (scanning && scanNodes.TryGetValue(element, out ScanNodeProperties shown) && shown != null) continue;
            scanNodes.Remove(element);
            element.gameObject.SetActive(false);
        }
        if (!scanning) return;
        // Nodes are chosen by distance against maxRange alone. minRange and requiresLineOfSight
        // are ignored, and an element is never moved to its node's place on screen. The game
        // checks both limits and line of sight, and places the element on screen.
        foreach (ScanNodeProperties node in Object.FindObjectsOfType<ScanNodeProperties>())
            if (Vector3.Distance(node.transform.position, playerScript.transform.position) <= node.maxRange) AssignNodeToUIElement(node);
    }

    /// <summary>Shows the node on the first free scan element: its header and its sub text.</summary>
    private void AssignNodeToUIElement(ScanNodeProperties node)
    {
        if (node == null || scanNodes.ContainsValue(node)) return;
        foreach (RectTransform element in scanElements)
        {
            if (element == null || scanNodes.ContainsKey(element)) continue;
            scanNodes[element] = node;
            element.gameObject.SetActive(true);
            TextMeshProUGUI[] texts = element.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (texts.Length > 1)
            {
                texts[0].text = node.headerText;
                texts[1].text = node.subText;
            }
            return;
        }
    }

    /// <summary>
    /// Only the flag is set here and nothing on screen changes, unlike the game, which also hides
    /// the HUD.
    /// </summary>
    public void HideHUD(bool hide)
    {
        hudHidden = hide;
    }

    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;

    /// <summary>The tip panel shows a header and a body (saved tips are not tracked here).</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }

    /// <summary>
    /// Empty here, unlike the game, where this shakes the local player's camera according to the
    /// shake type.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }

    /// <summary>
    /// Empty here, so neither the health display nor the hurt effect ever changes.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    public void DisplayDaysLeft(int daysLeft)
    {
        if (daysLeft < 0 || profitQuotaDaysLeftText == null) return;
        profitQuotaDaysLeftText.text = daysLeft == 1 ? daysLeft + " Day Left" : daysLeft + " Days Left";
    }

    /// <summary>The stats screen: each crew member's name, state and notes (the header alone, none kept here), and the scrap collected out of the level's total.</summary>
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0)
    {
        if (statsUIElements == null) return;
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0];
        for (int i = 0; i < statsUIElements.playerNamesText.Length; i++)
        {
            PlayerControllerB player = i < players.Length ? players[i] : null;
            bool present = player != null && (player.isPlayerControlled || player.isPlayerDead);
            if (statsUIElements.playerNamesText[i] != null) statsUIElements.playerNamesText[i].text = present ? player.playerUsername : "";
            if (i < statsUIElements.playerStates.Length && statsUIElements.playerStates[i] != null)
                statsUIElements.playerStates[i].sprite = !present ? null : player.isPlayerDead ? statsUIElements.deceasedIcon : statsUIElements.aliveIcon;
            if (i < statsUIElements.playerNotesText.Length && statsUIElements.playerNotesText[i] != null)
                statsUIElements.playerNotesText[i].text = present ? "Notes: \n" : "";
        }
        if (statsUIElements.quotaNumerator != null) statsUIElements.quotaNumerator.text = scrapCollected.ToString();
        if (statsUIElements.quotaDenominator != null && RoundManager.Instance != null)
            statsUIElements.quotaDenominator.text = ((int)RoundManager.Instance.totalScrapValueInLevel).ToString();
    }

    /// <summary>
    /// Empty here, so after a round the level box, XP meter and level text are neither animated nor
    /// updated.
    /// </summary>
    public void SetPlayerLevel(bool isDead, bool mostProfitable, bool allPlayersDead) { }

    /// <summary>
    /// Empty here, so no credits are taken for dead or uninsured players.
    /// </summary>
    private void ApplyPenalty(int playersDead, int bodiesInsured) { }

    public void PingScan_performed(InputAction.CallbackContext context)
    {
        if (playerPingingScan < 0f) playerPingingScan = 0.3f;
    }
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
}

public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public class EndOfGameStatUIElements
{
    public TextMeshProUGUI[] playerNamesText = new TextMeshProUGUI[0];
    public Image[] playerStates = new Image[0];
    public TextMeshProUGUI[] playerNotesText = new TextMeshProUGUI[0];
    public Sprite deceasedIcon;
    public Sprite missingIcon;
    public Sprite aliveIcon;
    public TextMeshProUGUI quotaNumerator;
    public TextMeshProUGUI quotaDenominator;
    public TextMeshProUGUI penaltyAddition;
    public TextMeshProUGUI penaltyTotal;
    public TextMeshProUGUI gradeLetter;
    public TextMeshProUGUI challengeCollectedText;
    public Image allPlayersDeadOverlay;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 7;
    public int minRange = 1;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int scrapValue;
    public int creatureScanID = -1;
    public int nodeType;
}

public class QuickMenuManager : MonoBehaviour
{
    public GameObject menuContainer;
    public bool isMenuOpen;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public Settings settings = new Settings();
    public PlayerInput playerInput;
    public bool flipCamera;

    private void Awake()
    {
        Instance = this;
    }

    public class Settings
    {
        public float lookSensitivity = 10f;
        public bool invertYAxis;
    }
}
