// Stand-in for the game's round and managers: StartOfRound (ship state, landing and leaving, item and
// unlockable lists, unlocking a ship upgrade), items, GameNetworkManager (local player, save file and
// saving), RoundManager (enemy spawns), HUDManager (tips printed) and the player settings' inputs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Stubs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public int itemId, creditsWorth, minValue, maxValue, highestSalePercentage;
    public bool isScrap, requiresBattery, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, itemSpawnsOnGround, syncGrabFunction,
        syncUseFunction, allowDroppingAheadOfPlayer, canBeInspected, isConductiveMetal, disallowUtilitySlot;
    public float weight, verticalOffset;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType, maxNumber, luckValue;
    public bool alwaysInStock, IsPlaceable, canBeStored, spawnPrefab, hasBeenUnlockedByPlayer;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public SelectableLevel[] levels;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Transform propsContainer, elevatorTransform, shipDoorNode, middleOfShipNode;
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    public void StartGameServerRpc()
    {
        // The ship lands at once; in the game this call starts loading the moon and the landing
        // sequence.
        inShipPhase = false;
        shipHasLanded = true;
        Engine.Print("The ship has landed");
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false) => ShipLeave();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        // Leaving is instant and shipIsLeaving is never set, where the game plays out a leaving
        // sequence first.
        shipHasLanded = false;
        inShipPhase = true;
        Engine.Print("The ship has left and is in orbit");
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        Object.FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        SpawnUnlockable(unlockableID);
    }

    public void SpawnUnlockable(int unlockableID)
    {
        var u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        Engine.Print($"Unlocked {u.unlockableName}");
        if (!u.spawnPrefab || u.prefabObject == null) return;
        var go = Object.Instantiate(u.prefabObject, elevatorTransform.position, elevatorTransform.rotation);
        go.GetComponent<NetworkObject>().Spawn();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() => Instance = this;

    // Keeps the credits and the unlocked upgrades, as the game does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        // Only these two keys are written; the game's save also holds the quota, the day and the
        // scrap on the ship.
        ES3.Save("GroupCredits", Object.FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
        ES3.Save("UnlockedShipObjects", string.Join("|", StartOfRound.Instance.unlockablesList.unlockables
            .Where(u => u.hasBeenUnlockedByPlayer).Select(u => u.unlockableName)), currentSaveFileName);
        Engine.Print($"Game saved to {currentSaveFileName}");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    void Awake() => Instance = this;

    /// <summary>
    /// The body is empty, so no enemy hears the noise; the game passes it on to the listeners
    /// within noiseRange.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    // The ground under the position, found by a ray, stands in for the nearest navigation mesh point.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1) =>
        Physics.Raycast(pos + Vector3.up * sampleRadius, Vector3.down, out var hit, sampleRadius * 2, ~0, QueryTriggerInteraction.Ignore) ? hit.point : pos;

    public NetworkObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyNumber is ignored and a null enemyType throws; the game instead takes the current
        // level's enemy at that index.
        var go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponent<NetworkObject>();
        no.Spawn();
        Engine.Print($"{enemyType.enemyName} spawned at {spawnPosition}");
        return no;
    }
}

public enum ScreenShakeType { Big, Small, Long, VeryStrong }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    string controlTips = "";

    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Engine.Print($"[Tip] {headerText}: {bodyText}");

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        var tips = string.Join(" | ", allLines);
        if (tips != controlTips) Engine.Print("[Controls] " + tips);
        controlTips = tips;
    }

    public void ClearControlTips()
    {
        if (controlTips != "") Engine.Print("[Controls] cleared");
        controlTips = "";
    }

    public void ShakeCamera(ScreenShakeType shakeType) { }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;

    void Awake() => Instance = this;
}
