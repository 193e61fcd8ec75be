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

    private void Awake()
    {
        Instance = this;
    }

    private void UpdateScanNodes(PlayerControllerB playerScript) { }

    private void AssignNodeToUIElement(ScanNodeProperties node) { }

    public void HideHUD(bool hide)
    {
        hudHidden = hide;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }

    public void ShakeCamera(ScreenShakeType shakeType) { }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    public void DisplayDaysLeft(int daysLeft) { }

    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0) { }

    public void SetPlayerLevel(bool isDead, bool mostProfitable, bool allPlayersDead) { }

    private void ApplyPenalty(int playersDead, int bodiesInsured) { }

    public void PingScan_performed(InputAction.CallbackContext context) { }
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
