/*
 * Builds the mod's content and wires it into the game: an ammo-can store item with its own network
 * prefab, a roof turret unlockable, and terminal words that buy them. Register creates the item
 * and turret prefabs through CreateNetworkPrefab, which collects them for RegisterNetworkPrefabs
 * to hand to the NetworkManager. AddToGame adds the item and unlockable to StartOfRound's lists
 * and records UnlockableIndex. AddToStore appends the item to the terminal's buyable list.
 * SetupTerminal reads both indices, so it needs AddToGame and AddToStore to have run first.
 * BorrowVanillaItemBits fills the item's missing icon and sounds from a vanilla item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace M2Browning;

public static class Content
{
    /// <summary>
    /// This name is also a lookup key: AddToGame matches an existing unlockable by it, and
    /// AddStoreLine drops every page line containing it before adding its own.
    /// </summary>
    public const string UpgradeName = "M2 Browning";
    public const int AmmoItemId = 7201;

    public static Item AmmoItem;
    public static GameObject TurretPrefab;
    public static UnlockableItem Unlockable;
    /// <summary>
    /// Stays -1 until AddToGame runs; SetupTerminal copies it into the cloned purchase nodes.
    /// </summary>
    public static int UnlockableIndex = -1;
    /// <summary>
    /// Filled by CreateNetworkPrefab; RegisterNetworkPrefabs hands each entry to the
    /// NetworkManager.
    /// </summary>
    public static readonly List<GameObject> NetworkPrefabList = new();

    // Vanilla layer indices.
    public const int LayerProps = 6;       // Props (held objects)
    public const int LayerInteractable = 9;
    /// <summary>
    /// Layer given to the objects AddScanNode creates.
    /// </summary>
    public const int LayerScanNode = 22;

    /// <summary>
    /// Must run before RegisterNetworkPrefabs, because both prefabs only join NetworkPrefabList
    /// here. MakeAmmoItem reads the configured ammo price and the asset mesh at this moment.
    /// </summary>
    public static void Register()
    {
        AmmoItem = MakeAmmoItem();
        TurretPrefab = M2Turret.BuildPrefab(CreateNetworkPrefab("M2Browning_Turret"));

        // unlockableType 1 is the same value SetupTerminal requires of the vanilla upgrade node it
        // copies; maxNumber 1 limits the ship to one mount.
        Unlockable = new UnlockableItem
        {
            unlockableName = UpgradeName,
            prefabObject = TurretPrefab,
            unlockableType = 1,
            alwaysInStock = true,
            IsPlaceable = false,          // we place it ourselves
            canBeStored = false,
            maxNumber = 1,
            spawnPrefab = true,
            luckValue = 0,
        };
    }

    // A plain NetworkObject under a hidden, inactive parent, with a global-object hash
    // derived from its name so every client agrees on it.
    public static GameObject CreateNetworkPrefab(string name)
    {
        // The parent is made once and kept inactive, so every prefab under it stays inactive in
        // the hierarchy. DontDestroyOnLoad keeps it across scene loads.
        if (prefabParent == null)
        {
            prefabParent = new GameObject("M2BrowningPrefabs") { hideFlags = HideFlags.HideAndDontSave };
            prefabParent.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabParent);
        }
        var go = new GameObject(name);
        go.transform.SetParent(prefabParent.transform);
        var no = go.AddComponent<NetworkObject>();
        no.AutoObjectParentSync = false;
        // The hash is the first four bytes of MD5("M2Browning" + name). The same name yields the
        // same hash on every client, so host and clients resolve the prefab alike.
        uint hash;
        using (var md5 = MD5.Create())
            hash = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes("M2Browning" + name)), 0);
        // GlobalObjectIdHash is written through reflection, searched among public and non-public
        // instance fields alike.
        typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .SetValue(no, hash);
        NetworkPrefabList.Add(go);
        return go;
    }

    private static GameObject prefabParent;

    // Add our prefabs to the NetworkManager's prefab list.
    public static void RegisterNetworkPrefabs()
    {
        var nm = NetworkManager.Singleton;
        // With no NetworkManager yet, nothing is registered and nothing is logged.
        if (nm == null) return;
        foreach (var p in NetworkPrefabList)
        {
            // The Contains check lets this run more than once without registering a prefab twice.
            if (!nm.NetworkConfig.Prefabs.Contains(p))
                nm.AddNetworkPrefab(p);
        }
        Plugin.Log.LogInfo($"Registered {NetworkPrefabList.Count} network prefabs");
    }

    public static void AddToGame(StartOfRound sor)
    {
        // Each step checks before adding, so repeated calls leave one ammo item and one
        // unlockable.
        if (!sor.allItemsList.itemsList.Contains(AmmoItem)) sor.allItemsList.itemsList.Add(AmmoItem);
        var unlockables = sor.unlockablesList.unlockables;
        // Existing entries are found by name. For example, with 20 unlockables and no M2 entry,
        // the mount is appended and UnlockableIndex becomes 20; otherwise the existing entry is
        // pointed at the current TurretPrefab.
        UnlockableIndex = unlockables.FindIndex(u => u != null && u.unlockableName == UpgradeName);
        if (UnlockableIndex < 0)
        {
            unlockables.Add(Unlockable);
            UnlockableIndex = unlockables.Count - 1;
        }
        else unlockables[UnlockableIndex].prefabObject = TurretPrefab;
        Plugin.Log.LogInfo($"M2 upgrade is unlockable #{UnlockableIndex}");
    }

    public static void AddToStore(Terminal t)
    {
        // The array is replaced, not resized, so the ammo item lands at the end; SetupTerminal
        // later finds its index with Array.IndexOf.
        if (!t.buyableItemsList.Contains(AmmoItem))
            t.buyableItemsList = t.buyableItemsList.Concat(new[] { AmmoItem }).ToArray();
    }

    // Terminal: 'buy m2' / 'buy ammo' are copies of the game's own purchase nodes. The nouns
    // route to the copies and the store page gets a line.
    public static void SetupTerminal(Terminal t)
    {
        var kws = t.terminalNodes.allKeywords;
        var buy = kws.FirstOrDefault(k => k.word == "buy");
        var confirm = kws.FirstOrDefault(k => k.word == "confirm");
        var deny = kws.FirstOrDefault(k => k.word == "deny");
        // All three keywords are needed, because the copied nodes route confirm and deny through
        // them.
        if (buy == null || confirm == null || deny == null)
        {
            Plugin.Log.LogError("Terminal keywords buy/confirm/deny not found; the M2 can't be bought");
            return;
        }

        // Gives -1 if AddToStore has not run for this terminal.
        int itemIndex = Array.IndexOf(t.buyableItemsList, AmmoItem);
        int unlockIndex = UnlockableIndex;
        // The item template is the first buy noun whose node orders a store item, is a
        // confirmation node and has a confirm option. The upgrade template is the first whose ship
        // unlockable has type 1 and has a confirm option.
        var itemNoun = buy.compatibleNouns.FirstOrDefault(
            n => n.result != null && n.result.buyItemIndex >= 0 && n.result.isConfirmationNode && Confirm(n.result, confirm) != null);
        var upNoun  = buy.compatibleNouns.FirstOrDefault(
            n => n.result != null && n.result.shipUnlockableID >= 0 && Confirm(n.result, confirm) != null
                 && StartOfRound.Instance.unlockablesList.unlockables[n.result.shipUnlockableID].unlockableType == 1);
        if (itemNoun == null || upNoun == null)
        {
            // dump what the game does have
            Plugin.Log.LogError($"No vanilla purchase nodes to copy (item {itemNoun != null}, upgrade {upNoun != null}); the M2 can't be bought. Buy nouns:");
            // Dumps at most the first 60 nouns; a '*' marks an option that points at the confirm
            // keyword.
            foreach (var n in buy.compatibleNouns.Take(60))
            {
                var r = n.result;
                var opts = r?.terminalOptions == null ? "-" : string.Join("/", r.terminalOptions.Select(o => (o.noun?.word ?? "null") + (o.noun == confirm ? "*" : "")));
                Plugin.Log.LogError($"  {n.noun?.word} -> {r?.name} item={r?.buyItemIndex} unlock={r?.shipUnlockableID} confirmNode={r?.isConfirmationNode} opts={opts}");
            }
            return;
        }
        int price = ModConfig.UpgradePrice.Value;
        Plugin.Log.LogInfo($"Copying purchase nodes from '{itemNoun.noun.word}' and '{upNoun.noun.word}'");

        // 'buy m2': order the mount
        var buyUp = Clone(upNoun.result, "M2Browning_BuyUpgrade");
        // Only the clone gets the mount's index and configured price; the vanilla node that was
        // copied stays unchanged.
        buyUp.shipUnlockableID = unlockIndex;
        buyUp.itemCost = price;
        buyUp.displayText =
            $"You have requested to order the {UpgradeName} .50 cal for the roof of the ship.\n" +
            "Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        // buyUnlockable is set on the confirm copy, the node reached after CONFIRM.
        var upConfirm = Clone(Confirm(upNoun.result, confirm), "M2Browning_ConfirmUpgrade");
        upConfirm.shipUnlockableID = unlockIndex;
        upConfirm.itemCost = price;
        upConfirm.buyUnlockable = true;
        upConfirm.displayText =
            $"Ordered the {UpgradeName}! Your new balance is [playerCredits].\n\n" +
            "It's mounted on the roof above the door. Stand at the door, look up at it and press [E].\n" +
            "Buy ammo cans with AMMO and load them at the same spot.\n\n";
        // Deny points at the vanilla deny node itself rather than a copy.
        buyUp.terminalOptions = new[] { new CompatibleNoun(confirm, upConfirm), new CompatibleNoun(deny, Deny(upNoun.result, deny)) };

        // 'buy ammo'
        var buyAmmo = Clone(itemNoun.result, "M2Browning_BuyAmmo");
        // The ammo copy keeps the template's cost fields and only changes which store item it
        // orders.
        buyAmmo.buyItemIndex = itemIndex;
        buyAmmo.displayText =
            "You have requested to order M2 ammo cans (100 rounds of .50 BMG each). Amount: [variableAmount].\n" +
            "Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        var ammoConfirm = Clone(Confirm(itemNoun.result, confirm), "M2Browning_ConfirmAmmo");
        ammoConfirm.buyItemIndex = itemIndex;
        ammoConfirm.displayText =
            $"Ordered [variableAmount] {AmmoItem.itemName}s. Your new balance is [playerCredits].\n\n" +
            "Our contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n";
        buyAmmo.terminalOptions = new[] { new CompatibleNoun(confirm, ammoConfirm), new CompatibleNoun(deny, Deny(itemNoun.result, deny)) };

        // Words: reuse or add keywords for the nouns, drop our old nouns from 'buy' and
        // route the words to the copies.
        kwList = kws.ToList();
        // Alias reads buyKw and kwList, so both must be set before the Alias calls below.
        buyKw = buy;
        // Drops nouns whose keyword name starts with "M2Browning_", the names Alias gives to
        // keywords it creates, so a second run replaces those entries instead of stacking them.
        var nouns = new List<CompatibleNoun>(buy.compatibleNouns.Where(n => n.noun == null || !n.noun.name.StartsWith("M2Browning_")));
        // Both words lead to the same upgrade node.
        foreach (var w in new[] { "m2", "browning" }) nouns.Add(new CompatibleNoun(Alias(w), buyUp));
        nouns.Add(new CompatibleNoun(Alias("ammo"), buyAmmo));
        buy.compatibleNouns = nouns.ToArray();

        // Writing kwList back makes keywords created by Alias reachable by the terminal.
        t.terminalNodes.allKeywords = kwList.ToArray();
        AddStoreLine(t, price);
        Plugin.Log.LogInfo($"Terminal ready: 'm2' = upgrade #{unlockIndex} (${price}), 'ammo' = store item #{itemIndex} (${AmmoItem.creditsWorth})");
    }

    /// <summary>
    /// Working copy of the terminal's keywords, shared by SetupTerminal and Alias.
    /// </summary>
    static List<TerminalKeyword> kwList;

    /// <summary>
    /// Returns null when the node has no options or no option for that keyword.
    /// </summary>
    static TerminalNode Confirm(TerminalNode n, TerminalKeyword confirm)
    {
        return n.terminalOptions?.FirstOrDefault(o => o.noun == confirm)?.result;
    }

    static TerminalNode Deny(TerminalNode n, TerminalKeyword deny)
    {
        return n.terminalOptions?.FirstOrDefault(o => o.noun == deny)?.result;
    }

    /// <summary>
    /// Instantiate copies the node, so edits to the copy leave the vanilla node as it is.
    /// </summary>
    static TerminalNode Clone(TerminalNode n, string name)
    {
        var c = UnityEngine.Object.Instantiate(n);
        c.name = name;
        return c;
    }

    static TerminalKeyword buyKw;
    /// <summary>
    /// Reuses a keyword with the same word or creates one named "M2Browning_&lt;word&gt;". Either
    /// way it becomes a noun whose default verb is buy, and its compatibleNouns are cleared,
    /// including on a reused keyword.
    /// </summary>
    static TerminalKeyword Alias(string word)
    {
        var k = kwList.FirstOrDefault(x => x.word == word);
        if (k == null)
        {
            k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.name = "M2Browning_" + word;
            k.word = word;
            kwList.Add(k);
        }
        k.isVerb = false;
        k.defaultVerb = buyKw;
        k.compatibleNouns = new CompatibleNoun[0];
        return k;
    }

    // Every node that shows "[buyableItemsList]" gets a line for the upgrade, after the last
    // listed upgrade, else after the anchor line, else at the end.
    static void AddStoreLine(Terminal t, int price)
    {
        var line = $"* {UpgradeName} .50 Cal  //  Price: ${price}";
        // Gathers nodes from special keyword results and every noun result, keeps those showing
        // the placeholder, and Distinct edits a node reached several ways only once.
        foreach (var n in t.terminalNodes.allKeywords.Select(k => k.specialKeywordResult)
                .Concat(t.terminalNodes.allKeywords.Where(k => k.compatibleNouns != null)
                    .SelectMany(k => k.compatibleNouns.Select(n => n.result)))
                .Where(n => n != null && n.displayText != null && n.displayText.Contains("[buyableItemsList]"))
                .Distinct().ToList())
        {
            // Old M2 lines are removed first, so repeated runs leave exactly one line. For
            // example, in [header, placeholder, Teleporter line, Loud horn line, footer], the last
            // match is the Loud horn line at index 3, so the new line goes in at index 4.
            var lines = n.displayText.Split('\n').Where(l => !l.Contains(UpgradeName)).ToList();
            var at = lines.FindLastIndex(l => l.Contains("Teleporter") || l.Contains("Signal Translator") || l.Contains("Loud horn"));
            if (at < 0) at = lines.FindIndex(l => l.Contains("[buyableItemsList]"));
            if (at < 0) lines.Add(line);
            else lines.Insert(at + 1, line);
            n.displayText = string.Join("\n", lines);
            Plugin.Log.LogInfo($"Store page updated ({n.name})");
        }
    }

    static Item MakeAmmoItem()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "M2Browning_AmmoCan_Item";
        item.itemName = "M2 ammo can";
        item.itemId = AmmoItemId;
        item.isScrap = false;
        // The price is read once, when the item is built.
        item.creditsWorth = ModConfig.AmmoPrice.Value;
        item.requiresBattery = false;
        item.minValue = 0; item.maxValue = 0;
        item.weight = 1.22f;
        item.twoHanded = false;
        item.twoHandedAnimation = false;
        item.grabAnim = null;
        item.toolTips = new[] { "Load into the M2 at the ship door : [E]" };
        item.canBeGrabbedBeforeGameStart = true;
        item.itemSpawnsOnGround = true;
        item.spawnPositionTypes = new List<ItemGroup>();
        item.highestSalePercentage = 80;
        item.syncGrabFunction = false;
        item.syncUseFunction = false;
        item.allowDroppingAheadOfPlayer = true;
        item.canBeInspected = false;
        item.isConductiveMetal = true;
        item.disallowUtilitySlot = true;
        item.restingRotation = Vector3.zero;
        item.rotationOffset = new Vector3(-90f, 0f, -90f);
        item.positionOffset = new Vector3(0f, 0.04f, 0f);
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.clinkAudios = new AudioClip[0];

        // Built through CreateNetworkPrefab so the can joins NetworkPrefabList and gets a
        // name-derived hash.
        var pickable = CreateNetworkPrefab("M2Browning_AmmoCan");
        pickable.tag = "PhysicsProp";
        pickable.layer = LayerProps;
        var rb = pickable.AddComponent<Rigidbody>();
        // Kinematic and gravity-free.
        rb.isKinematic = true;
        rb.useGravity = false;
        pickable.AddComponent<AudioSource>().playOnAwake = false;

        var vis = new GameObject("Mesh") { layer = LayerProps };
        vis.transform.SetParent(pickable.transform, false);
        var mf = vis.AddComponent<MeshFilter>();
        var mr = vis.AddComponent<MeshRenderer>();
        // Without a mesh asset, the collider and offsets fall back to a 0.3 cube centred on the
        // origin.
        var bounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
        if (ModAssets.AmmoCan != null)
        {
            mf.sharedMesh = ModAssets.AmmoCan.Mesh;
            bounds = ModAssets.AmmoCan.Mesh.bounds;
            vis.AddComponent<MaterialBinder>().modelName = ModAssets.AmmoCan.Name;
        }

        var col = pickable.AddComponent<BoxCollider>();
        col.center = bounds.center;
        // Each axis is at least 0.15. For example, a mesh of size (0.3, 0.1, 0.2) gives a collider
        // of (0.3, 0.15, 0.2).
        col.size = Vector3.Max(bounds.size, Vector3.one * 0.15f);
        // Lifts the can by the mesh's height below its origin plus 0.02. For example, center.y 0.1
        // and extents.y 0.15 give 0.07.
        item.verticalOffset = bounds.extents.y - bounds.center.y + 0.02f;

        var grab = pickable.AddComponent<AmmoCanItem>();
        grab.itemProperties = item;
        grab.grabbable = true;
        grab.mainObjectRenderer = mr;
        grab.grabbableToEnemies = true;

        // The scan node height is at least 0.3; AddScanNode places the node at half that height.
        AddScanNode(pickable.transform, "M2 ammo can", "100 rounds .50 BMG", 0, 0, Mathf.Max(bounds.extents.y, 0.3f));
        item.spawnPrefab = pickable;
        return item;
    }

    /// <summary>
    /// Adds a child trigger on the scan-node layer with a kinematic body and a 1 to 20 range;
    /// header, sub text, type and value come from the caller.
    /// </summary>
    public static ScanNodeProperties AddScanNode(Transform parent, string header, string sub, int type, int value, float height)
    {
        var node = new GameObject("ScanNode") { layer = LayerScanNode };
        node.transform.SetParent(parent, false);
        node.transform.localPosition = Vector3.up * height * 0.5f;
        // Assigning a tag that isn't defined throws in Unity, so a failure is ignored and the
        // default tag kept.
        try { node.tag = "DoNotSet"; } catch { }
        var col = node.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = Vector3.one * 0.6f;
        var rb = node.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        var sn = node.AddComponent<ScanNodeProperties>();
        sn.headerText = header;
        sn.subText = sub;
        sn.nodeType = type;
        sn.scrapValue = value;
        sn.minRange = 1; sn.maxRange = 20;
        sn.requiresLineOfSight = true;
        sn.creatureScanID = -1;
        return sn;
    }

    /// <summary>
    /// Picks a source item by falling back in order: an item named "Ammo" with an icon, then a
    /// non-scrap "Boombox", then any non-scrap item with an icon. With none found, nothing changes.
    /// </summary>
    public static void BorrowVanillaItemBits(StartOfRound sor)
    {
        var items = sor.allItemsList.itemsList.Where(i => i != null && i != AmmoItem).ToList();
        var source = items.FirstOrDefault(i => i.itemName == "Ammo" && i.itemIcon != null) ??
                     items.FirstOrDefault(i => !i.isScrap && i.itemIcon != null && i.itemName == "Boombox") ??
                     items.FirstOrDefault(i => !i.isScrap && i.itemIcon != null);
        if (source == null) return;
        // Each field is filled only while it is null, so values set earlier are kept.
        if (AmmoItem.itemIcon == null) AmmoItem.itemIcon = source.itemIcon;
        // Sounds come from a "Toolbox" that has a drop sound, else from the icon's source item.
        var sfx = items.FirstOrDefault(i => i.itemName == "Toolbox" && i.dropSFX != null) ?? source;
        if (AmmoItem.grabSFX == null) AmmoItem.grabSFX = sfx.grabSFX;
        if (AmmoItem.dropSFX == null) AmmoItem.dropSFX = sfx.dropSFX;
        if (AmmoItem.pocketSFX == null) AmmoItem.pocketSFX = sfx.pocketSFX;
        if (AmmoItem.throwSFX == null) AmmoItem.throwSFX = sfx.throwSFX;
    }
}
