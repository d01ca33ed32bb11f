/*
 * Drives the plugin through the example host, one job at a time. Each test starts from the state
 * the Session base sets up, issues script commands through Run, and then checks log lines with
 * Logged, the credits on game.Terminal and fields on Gun. Jobs that need the gun bought or manned
 * reuse the BuyM2 and Man helpers instead of repeating terminal commands. Order inside a test
 * matters, because each Run step acts on the world the previous one left.
 */
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace M2Browning.Tests;

// One test a job of ../shared/JOBS.md, through the plugin as the example host loads and drives it.
public class JobTests : Session
{

    [Fact]
    public void J1_LoadsModelsSoundsContentAndAllPatchGroups()
    {
        // The load log is matched against exact text, so any change to the plugin's log wording or
        // to the padded level tag breaks this test.
        var log = Loaded.LoadLog;
        foreach (var model in new[] { "m2_mount", "m2_gun", "m2_barrel", "m2_ammo" })
            Assert.Contains($"[Info   :M2Browning] Loaded model {model}: 24 verts", log);
        Assert.Contains("[Info   :M2Browning] Loaded gunfire: loop 23.1s, tail 1.1s", log);
        Assert.Contains("[Info   :M2Browning] M2Browning 1.0.0 loaded. Upgrade $850, ammo $120 per can.", log);
        Assert.DoesNotContain(log, l => l.Contains("failed") || l.Contains("Error"));
        // Each sound must hold at least one nonzero sample, which rules out a clip made with the
        // right length but never filled.
        foreach (var clip in new[] { ModAssets.DryClick, ModAssets.Hiss, ModAssets.Clunk })
        {
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            Assert.Contains(samples, s => s != 0f);
        }
        Assert.NotNull(Content.TurretPrefab.GetComponent<M2Turret>());
        Assert.Equal("M2 Browning", Content.Unlockable.unlockableName);
        // Counts only methods whose patch info lists Plugin.Guid as an owner, so patches by other
        // owners don't change the total of 8.
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
    }

    [Fact]
    public void J2_CfgValuesTakeEffectAndMissingOnesKeepTheirDefault()
    {
        Run("terminal store");
        Assert.True(Logged("* M2 ammo can  //  Price: $120"));
        Assert.True(Logged("* M2 Browning .50 Cal  //  Price: $850"));
        BuyM2();
        Run("terminal buy ammo", "terminal confirm", "goto door", "grab", "look 0 30", "interact");
        // Starting credits are 5000, so buying the M2 and one can leaves 5000 - 850 - 120 = 4030.
        Assert.Equal(5000 - 850 - 120, game.Terminal.groupCredits);
        // The gun starts at 100 rounds, as J8's hover text shows. Ending at 150 after a 100-round
        // can, rather than 200, shows the load being held at a limit.
        Assert.Equal(150, Gun.ammo);
    }

    [Fact]
    public void J3_PrefabsAreRegisteredAndTheChannelAnswers()
    {
        var prefabs = game.Network.NetworkConfig.Prefabs;
        Assert.True(prefabs.Contains(Content.TurretPrefab));
        Assert.True(prefabs.Contains(Content.AmmoItem.spawnPrefab));
        BuyM2();
        Run("land", "player 1 join", "player 1 send MountRequest 1");
        // The reply goes to client 1, the sender, and names it as gunner with 100 rounds.
        Assert.True(Logged("[to client 1] State 1 100 0 False Mounted"));
    }

    [Fact]
    public void J4_RoundStartAddsTheItemTheUpgradeKeeperDeathsAndBorrowedBits()
    {
        var sor = game.Round;
        Assert.Contains(Content.AmmoItem, sor.allItemsList.itemsList);
        Assert.Equal(Content.UpgradeName, sor.unlockablesList.unlockables[Content.UnlockableIndex].unlockableName);
        // canDie is read on the giant found in the round after round start, so the plugin must
        // have set it by then.
        Assert.True(BigGame.FindType<ForestGiantAI>(sor).canDie);
        Assert.Equal("FlashlightIcon", Content.AmmoItem.itemIcon.name);
        Assert.Equal("ToolboxDrop", Content.AmmoItem.dropSFX.name);
    }

    [Fact]
    public void J5_StoreLineAndBuyingTheM2()
    {
        Run("terminal store");
        var page = Log.Single(l => l.Contains("SHIP UPGRADES")).Split('\n');
        // Finds the Teleporter line and expects the M2 line right after it, so the upgrade must be
        // inserted at exactly that place on the store page.
        Assert.Equal("* M2 Browning .50 Cal  //  Price: $850", page[System.Array.FindIndex(page, l => l.StartsWith("* Teleporter")) + 1]);
        // "browning" also names the upgrade, and denying the order must leave the 5000 credits
        // untouched.
        Run("terminal buy browning", "terminal deny");
        Assert.True(Logged("Cancelled order."));
        Assert.Equal(5000, game.Terminal.groupCredits);
        Run("terminal buy m2", "terminal confirm");
        // Confirming the order charges the price: 5000 - 850 = 4150.
        Assert.Equal(4150, game.Terminal.groupCredits);
        Assert.True(game.Round.unlockablesList.unlockables[Content.UnlockableIndex].hasBeenUnlockedByPlayer);
        Assert.NotNull(Gun);
    }

    [Fact]
    public void J6_AmmoCansAreChargedDeliveredGrabbableAndScannable()
    {
        Run("terminal buy ammo 3", "terminal confirm");
        // Three cans at 120 each cost 360, which leaves 5000 - 360 = 4640.
        Assert.Equal(5000 - 3 * 120, game.Terminal.groupCredits);
        var cans = Object.FindObjectsOfType<AmmoCanItem>();
        Assert.Equal(3, cans.Length);
        var scan = cans[0].GetComponentInChildren<ScanNodeProperties>();
        // Header and sub text are compared as a pair, so a failure shows both.
        Assert.Equal(("M2 ammo can", "100 rounds .50 BMG"), (scan.headerText, scan.subText));
        Run("goto door", "grab");
        Assert.IsType<AmmoCanItem>(game.Players[0].currentlyHeldObjectServer);
    }

    [Fact]
    public void J7_TheM2SitsOnTheRoofAboveTheDoorFacingOut()
    {
        BuyM2();
        var door = game.Round.shipDoorNode.position;
        // Height 3.6 comes from the roof found by raycast; without a roof, RuleTests expects 3.4.
        Assert.Equal(3.6f, Gun.transform.position.y, 3);
        Assert.Equal(door.z - 1.1f, Gun.transform.position.z, 3);
        Assert.Equal(1f, Gun.transform.forward.z, 3);
        // Compared through ToString, so the check rounds to Vector3's printed precision instead of
        // needing exact floats.
        Assert.Equal(new Vector3(0f, 1.6f, 0.7f).ToString(), (Gun.manSpot.position - door).ToString());
    }

    [Fact]
    public void J8_ManningTheGunAtTheDoor()
    {
        BuyM2();
        Run("land", "goto door", "look 0 30", "interact");
        // The hover text carries the current round count, here the starting 100.
        Assert.True(Logged("[Hover] Man the M2 (100 rds) : [E]"));
        Assert.Equal(0, Gun.gunner);
        Assert.True(game.Players[0].inSpecialInteractAnimation);
        Assert.True(Logged("[Controls] Fire : [LMB] | Get off : [E] | Ammo : 100 | Heat : ----------"));
    }

    [Fact]
    public void J9_TheGunFollowsTheGunnersViewAndTheAimIsSent()
    {
        Man();
        // A second player joins first, so the Aim message has a client to go to.
        Run("player 1 join", "look 30 10", "wait 0.1");
        Assert.Equal(30f, Gun.yawPart.localEulerAngles.y, 1);
        // Looking up 10 degrees is stored as a local x of -10, which Unity reports wrapped to 350.
        Assert.Equal(350f, Gun.pitchPart.localEulerAngles.x, 1);
        Assert.True(Logged("[to client 1] Aim 30 10"));
    }

    [Fact]
    public void J10_FiringCountsRoundsDownOnTheGunAndTheHost()
    {
        Man();
        // 0.9 seconds of fire spends 9 rounds (100 - 9 = 91), and the private hostAmmo field, read
        // through Traverse, must agree.
        Run("fire 0.9");
        Assert.Equal(91, Gun.ammo);
        Assert.Equal(91, Traverse.Create(Gun).Field("hostAmmo").GetValue<int>());
        Assert.True(Logged("[Sound] M2_FireLoop (loop)"));
        // Both the loop and the tail must have played, so stopping fire has to start the tail.
        Assert.True(Logged("[Sound] M2_FireTail"));
        Assert.True(Gun.heat > 0f);
    }

    [Fact]
    public void J11_BulletsHurtEnemiesAndPlayers()
    {
        Man();
        Run("spawn enemy 0 5 20", "fire 0.05");
        // The enemy spawned straight ahead at z 20 is hit by a 0.05-second burst and left at 7 HP.
        Assert.Equal(7, Enemy("Hoarding bug").enemyHP);
        Run("player 1 join");
        // Player 1 is placed on the line of fire at z 10, between the gun and the enemy at z 20.
        game.Players[1].TeleportPlayer(new Vector3(0f, 3.6f, 10f));
        Run("wait 0.2", "fire 0.05");
        Assert.True(Logged("[to client 1] HitPlayer 1 40"));
        // The enemy stays at 7, so the player in front took the round instead of it.
        Assert.Equal(7, Enemy("Hoarding bug").enemyHP);
    }

    [Fact]
    public void J12_AKeeperDiesAfter30AndAnOldBirdAfter50WithAnExplosion()
    {
        Man();
        // The giant sits at z 30 and the Old Bird at z 40, both ahead of the gun; four seconds of
        // fire kills the giant.
        Run("player 1 join", "spawn giant 0 -1 30", "spawn oldbird 0 0 40", "fire 4");
        Assert.True(Logged("M2 killed ForestGiant with 30 bullets"));
        Assert.True(Enemy("ForestGiant").isEnemyDead);
        // The wait splits the firing into two bursts of 4 and 6 seconds instead of one burst of
        // 10.
        Run("wait 3", "fire 6", "wait 0.3");
        Assert.True(Logged("M2 killed RadMech with 50 bullets"));
        // The explosion point takes the Old Bird's spawn x and z with y 2.5; it is sent to client
        // 1 and also run on the host.
        Assert.True(Logged("[to client 1] Boom (0.00, 2.50, 40.00)"));
        Assert.True(Logged("Explosion at (0.00, 2.50, 40.00)"));
        Assert.Empty(Object.FindObjectsOfType<RadMechAI>());
    }

    [Fact]
    public void J13_AKeeperIgnoresOtherWeaponsAndExplosions()
    {
        // A giant hit by another weapon and by an explosion keeps 38 HP while OnlyM2KillsGiants is
        // on; with it off, RuleTests expects 30.
        Run("spawn giant 0 -1 30", "hit giant 3", "explode 0 -1 30");
        Assert.Equal(38, Enemy("ForestGiant").enemyHP);
    }

    [Fact]
    public void J14_LoadingAnAmmoCan()
    {
        BuyM2();
        Run("terminal buy ammo", "terminal confirm", "goto door", "grab", "look 0 30", "interact");
        Assert.True(Logged("[Hover] Load ammo can (100 rds) : [E]"));
        // 100 starting rounds plus a 100-round can give 150, as in J2.
        Assert.Equal(150, Gun.ammo);
        // The loaded can is used up, so no AmmoCanItem remains in the scene.
        Assert.Empty(Object.FindObjectsOfType<AmmoCanItem>());
        Assert.True(Logged("[Sound] M2_Clunk"));
    }

    [Fact]
    public void J15_GettingOffAfterAMoment()
    {
        Man();
        // An interact right after mounting leaves the gunner on; only after half a second does the
        // same interact get off.
        Run("interact");
        Assert.Equal(0, Gun.gunner);
        Run("wait 0.5", "interact");
        Assert.Equal(-1, Gun.gunner);
        Assert.False(game.Players[0].inSpecialInteractAnimation);
        Assert.True(Logged("[Controls] cleared"));
    }

    [Fact]
    public void J16_TheHostRelaysARemoteGunnerAndResendsTheState()
    {
        BuyM2();
        Run("land", "player 1 join", "player 2 join", "player 1 send MountRequest 1", "player 1 send Aim 45 5",
            "player 1 send Fire True 0.2", "player 1 send HitPlayer 2 40 0 0 1");
        foreach (var sent in new[] { "Aim 45 5", "Fire True 0.2", "HitPlayer 2 40" })
        {
            Assert.True(Logged("[to client 2] " + sent));
            // Each relayed message must reach client 2 and never echo back to client 1, its
            // sender.
            Assert.False(Logged("[to client 1] " + sent));
        }
        // Clearing the log lets the State check below see only a resend made during the wait.
        Log.Clear();
        Run("wait 2.1");
        Assert.True(Logged("[to client 1] State 1 100"));
        Assert.Equal(45f, Gun.yawPart.localEulerAngles.y, 0);
        // The host itself plays the fire sound and shows a tracer for the remote gunner's fire.
        Assert.True(Gun.fireAudio.isPlaying);
        Assert.Contains(Gun.transform.Cast<Transform>(), t => t.name == "M2_Tracer");
    }

    [Fact]
    public void J17_TheHostSavesTheRoundsAndTheNextM2StartsWithThem()
    {
        Man();
        Run("fire 0.9", "save");
        // Reads the rounds saved under "M2Browning_Ammo" in the save, falling back to 0 if the key
        // is missing.
        Assert.Equal(91, ES3.Load("M2Browning_Ammo", save, 0));
        // A fresh Game on the same save stands for the next session, and its gun must start with
        // the saved 91.
        game = new Game(save, 0);
        Assert.Equal(91, Gun.ammo);
    }

    [Fact]
    public void J18_DebugKeysOnlyWhenEnabled()
    {
        // With DebugKeys off, numpad2 leaves the credits alone.
        Run("key numpad2");
        Assert.Equal(5000, game.Terminal.groupCredits);
        ModConfig.DebugKeys.Value = true;
        Run("key numpad2", "key numpad5");
        // With DebugKeys on, numpad2 adds 1000 credits and numpad5 lands the ship.
        Assert.Equal(6000, game.Terminal.groupCredits);
        Assert.True(game.Round.shipHasLanded);
        var oldBird = BigGame.FindType<RadMechAI>(game.Round);
        oldBird.requireNestObjectsToSpawn = true;
        // numpad4 pressed twice, with a wait between, leaves requireNestObjectsToSpawn back at
        // true.
        Run("key numpad4", "wait 1", "key numpad4", "wait 2.5");
        Assert.True(oldBird.requireNestObjectsToSpawn);
    }
}
