// Stands in for the host game (Assembly-CSharp): the ship terminal (Terminal) and its node/keyword assets.
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public TMP_InputField screenText;
    public int textAdded;
    public bool terminalInUse;
    public RawImage terminalImage;

    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public int orderedVehicleFromTerminal = -1;
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];

    private void Start() { }

    private TerminalNode ParsePlayerSentence()
    {
        return null;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
    }

    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        return modifiedDisplayText;
    }

    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
    }

    [ClientRpc]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    [ClientRpc]
    public void PlayTerminalAudioClientRpc(int clipIndex) { }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public string creatureName;
    public int displayPlanetInfo = -1;
    public int buyRerouteToMoon = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class BuyableVehicle
{
    public GameObject vehiclePrefab;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;

    public void SetDoorOpen(bool open) { }
}
