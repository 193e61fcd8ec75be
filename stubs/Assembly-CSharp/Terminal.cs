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

    public string currentText = "";

    private void Start() { }

    /// <summary>A player starts using the terminal: the start page comes up.</summary>
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        if (terminalNodes != null && terminalNodes.specialNodes.Count > 1) LoadNewNode(terminalNodes.specialNodes[1]);
    }

    /// <summary>The screen's input changed: the typed part grows or shrinks, up to the node's limit.</summary>
    public void TextChanged(string newText)
    {
        if (currentNode == null) return;
        int added = textAdded + newText.Length - currentText.Length;
        if (added < 0 || added > currentNode.maxCharactersToType)
        {
            screenText.text = currentText;
            return;
        }
        textAdded = added;
        currentText = newText;
    }

    /// <summary>Enter: the typed sentence is parsed and its node loaded (a route bought when it is one), or the typing is dropped.</summary>
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0) return;
        TerminalNode node = ParsePlayerSentence();
        if (node == null)
        {
            screenText.text = screenText.text.Substring(0, screenText.text.Length - textAdded);
            currentText = screenText.text;
            textAdded = 0;
            return;
        }
        if (node.buyRerouteToMoon >= 0) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    /// <summary>
    /// The words typed since the last page: an option of the current node when it offers some, else the first
    /// keyword found; a verb takes the next word that is one of its nouns.
    /// </summary>
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded);
        var letters = new System.Text.StringBuilder();
        foreach (char c in typed) if (!char.IsPunctuation(c)) letters.Append(char.ToLowerInvariant(c));
        string[] words = letters.ToString().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (currentNode != null && currentNode.overrideOptions)
        {
            foreach (string word in words)
            {
                CompatibleNoun option = System.Array.Find(currentNode.terminalOptions, o => o.noun != null && Matches(o.noun.word, word));
                if (option != null) return option.result;
            }
            return null;
        }
        for (int i = 0; i < words.Length; i++)
        {
            TerminalKeyword keyword = ParseWord(words[i], false);
            if (keyword == null) continue;
            if (!keyword.isVerb) return keyword.specialKeywordResult;
            for (int j = i + 1; j < words.Length; j++)
            {
                TerminalKeyword noun = ParseWord(words[j], true);
                CompatibleNoun compatible = noun == null || keyword.compatibleNouns == null ? null : System.Array.Find(keyword.compatibleNouns, n => n.noun == noun);
                if (compatible != null) return compatible.result;
            }
            return keyword.specialKeywordResult;
        }
        return null;
    }

    // The keyword spelt as typed, else the first one the typed word begins (three letters at least).
    private TerminalKeyword ParseWord(string word, bool noun)
    {
        TerminalKeyword partial = null;
        foreach (TerminalKeyword keyword in terminalNodes.allKeywords)
        {
            if (keyword == null || string.IsNullOrEmpty(keyword.word) || (noun && keyword.isVerb)) continue;
            if (string.Equals(keyword.word, word, System.StringComparison.OrdinalIgnoreCase)) return keyword;
            if (partial == null && Matches(keyword.word, word)) partial = keyword;
        }
        return partial;
    }

    private static bool Matches(string keyword, string word)
        => !string.IsNullOrEmpty(keyword) && (string.Equals(keyword, word, System.StringComparison.OrdinalIgnoreCase)
            || (word.Length >= 3 && keyword.StartsWith(word, System.StringComparison.OrdinalIgnoreCase)));

    /// <summary>A node that buys something: the route is bought when the crew has the credits.</summary>
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (groupCredits < node.itemCost) return;
        if (node.buyRerouteToMoon >= 0 && StartOfRound.Instance != null)
            StartOfRound.Instance.ChangeLevelServerRpc(node.buyRerouteToMoon, groupCredits - node.itemCost);
        LoadNewNode(node);
    }

    /// <summary>Shows the node's page: after the earlier text or on a cleared screen, post-processed for the screen.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (screenText != null && node != null)
        {
            string text = node.clearPreviousText ? "\n\n\n" + node.displayText : "\n\n" + screenText.text + "\n\n" + node.displayText;
            text = TextPostProcess(text, node);
            screenText.text = text;
            currentText = text;
            textAdded = 0;
        }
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
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public string creatureName;
    public int displayPlanetInfo = -1;
    public int buyRerouteToMoon = -1;
    public int itemCost;
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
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
