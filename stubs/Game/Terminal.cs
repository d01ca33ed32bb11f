// Stand-in for the game's ship terminal: keywords, nodes and their options, the credits, and what a
// typed sentence does: a verb and a noun (a number for an amount), confirm or deny on the last node,
// charging the credits, delivering bought items beside the ship door and unlocking upgrades.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public int buyItemIndex = -1, shipUnlockableID = -1, itemCost;
    public bool isConfirmationNode, buyUnlockable;
    public CompatibleNoun[] terminalOptions;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : MonoBehaviour
{
    public int groupCredits, numberOfItemsInDropship;
    public Item[] buyableItemsList;
    public TerminalNodesList terminalNodes;
    TerminalNode currentNode;
    int amount = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    // What the terminal shows after the player types the sentence.
    public string ParsePlayerSentence(string sentence)
    {
        var words = sentence.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        TerminalKeyword Find(string w) => terminalNodes.allKeywords.FirstOrDefault(k => k.word == w);
        var option = currentNode?.terminalOptions?.FirstOrDefault(o => o.noun?.word == words[0]);
        TerminalNode node = option?.result;
        if (option == null)
        {
            var first = Find(words[0]);
            var noun = words.Skip(1).Select(Find).FirstOrDefault(k => k != null);
            if (first != null && first.isVerb && noun != null) node = first.compatibleNouns?.FirstOrDefault(n => n.noun == noun)?.result;
            else if (first != null && !first.isVerb && first.defaultVerb != null) node = first.defaultVerb.compatibleNouns?.FirstOrDefault(n => n.noun == first)?.result;
            else node = first?.specialKeywordResult;
            amount = Mathf.Clamp(words.Skip(1).Select(w => int.TryParse(w, out var n) ? n : 0).FirstOrDefault(n => n > 0), 1, 12);
        }
        if (node == null) return "[There was no action supplied with the word.]";
        return LoadNewNode(node);
    }

    string LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        int cost = node.buyItemIndex >= 0 ? buyableItemsList[node.buyItemIndex].creditsWorth * amount : node.itemCost;
        bool item = node.buyItemIndex >= 0 && !node.isConfirmationNode;
        if (item || node.buyUnlockable)
        {
            var sor = StartOfRound.Instance;
            if (node.buyUnlockable && sor.unlockablesList.unlockables[node.shipUnlockableID].hasBeenUnlockedByPlayer)
                return "You already have this upgrade.";
            if (groupCredits < cost) return $"You could not afford these items!\nYour balance is ${groupCredits}. Total cost of these items is ${cost}.";
            // Credits change only on this terminal object; the game syncs them to the other
            // players.
            groupCredits -= cost;
            if (node.buyUnlockable) sor.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
            else Deliver(buyableItemsList[node.buyItemIndex], sor);
        }
        return node.displayText
            .Replace("[buyableItemsList]", string.Join("\n", buyableItemsList.Select(i => $"* {i.itemName}  //  Price: ${i.creditsWorth}")))
            .Replace("[totalCost]", "$" + cost).Replace("[variableAmount]", amount.ToString()).Replace("[playerCredits]", "$" + groupCredits);
    }

    void Deliver(Item item, StartOfRound sor)
    {
        // Items appear at once beside the door; the game queues them for its dropship, which
        // brings them later, and counts them in numberOfItemsInDropship.
        for (int i = 0; i < amount && item.spawnPrefab != null; i++)
        {
            var at = sor.shipDoorNode.position + sor.shipDoorNode.right * (0.8f + 0.3f * i) - sor.shipDoorNode.forward * 0.6f;
            var go = Instantiate(item.spawnPrefab, at, Quaternion.identity, sor.propsContainer);
            go.GetComponent<NetworkObject>().Spawn();
        }
    }
}
