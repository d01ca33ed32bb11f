/*
 * Checks the rules and error paths behind the jobs. Each test sets a config value or builds a
 * piece of scene, then reads the gun, enemies, log or files. Tests that change ModConfig values
 * rely on the Session base for their starting state. The gunfire test reloads the real assets in a
 * finally block so later tests see them. Files written to the temp folder are named after save and
 * deleted at the end.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace M2Browning.Tests;

// The rules and error paths that the jobs rest on, grouped by part.
public class RuleTests : Session
{
    /// <summary>
    /// The folder of model and sound files beside the test assembly, used both to load and as a
    /// source to copy and alter.
    /// </summary>
    static string Assets => Path.Combine(AppContext.BaseDirectory, "assets");

    // ---- mounting ----

    [Fact]
    public void TheHostRefusesAMountInOrbitAndWhileAnotherValidPlayerIsOnIt()
    {
        BuyM2();
        // In orbit, the remote mount request and the local interact are both refused.
        Run("player 1 join", "player 2 join", "player 1 send MountRequest 1", "goto door", "look 0 30", "interact");
        Assert.True(Logged("[Hover] M2 (land first)"));
        Assert.Equal(-1, Gun.gunner);
        // After landing, player 1 gets the gun, so player 2's request and the local interact meet
        // a gun in use.
        Run("land", "player 1 send MountRequest 1", "player 2 send MountRequest 2", "interact");
        Assert.True(Logged("[Hover] M2 in use"));
        Assert.Equal(1, Gun.gunner);
        // Once gunner 1 is dead it no longer holds the gun, and player 2's request takes over.
        game.Players[1].isPlayerDead = true;
        Run("player 2 send MountRequest 2");
        Assert.Equal(2, Gun.gunner);
    }

    [Fact]
    public void TheGunFreesItselfWhenItsGunnerLeavesOrDiesAndTakeOffPutsTheGunnerInTheShip()
    {
        Man();
        // Leaving frees the gun and puts the local gunner at the origin, which the test treats as
        // inside the ship.
        Run("leave");
        Assert.Equal(-1, Gun.gunner);
        Assert.Equal(Vector3.zero.ToString(), game.Players[0].transform.position.ToString());
        Run("land", "player 1 join", "player 1 send MountRequest 1", "player 1 leave");
        Assert.Equal(-1, Gun.gunner);
        Run("player 2 join", "player 2 send MountRequest 2", "player 2 die");
        Assert.Equal(-1, Gun.gunner);
    }

    // ---- aiming and firing ----

    [Fact]
    public void PitchIsHeldBetweenMinus35And65Degrees()
    {
        Man();
        Run("look 0 80");
        // Looking up 80 is held at 65, giving a local x of -65, printed as 295.
        Assert.Equal(295f, Gun.pitchPart.localEulerAngles.x, 1);
        Run("look 0 -60");
        // Looking down 60 is held at 35, giving a local x of 35.
        Assert.Equal(35f, Gun.pitchPart.localEulerAngles.x, 1);
    }

    [Fact]
    public void AnOverheatedGunWontFireUntilTheBarrelHasCooled()
    {
        Man();
        Run("fire 8");
        Assert.True(Gun.overheated);
        Assert.True(Logged("[Tip] M2 OVERHEATED"));
        int left = Gun.ammo;
        Run("fire 1");
        // While overheated, another second of fire spends no rounds.
        Assert.Equal(left, Gun.ammo);
        // After 5.5 seconds of waiting the barrel has cooled and overheated is cleared.
        Run("wait 5.5");
        Assert.False(Gun.overheated);
        Run("fire 0.5");
        Assert.True(Gun.ammo < left);
    }

    [Fact]
    public void AnEmptyGunClicksDry()
    {
        // Starting with 3 rounds, one second of fire empties the gun.
        ModConfig.StartingRounds.Value = 3;
        Man();
        Run("fire 1");
        Assert.Equal(0, Gun.ammo);
        Assert.True(Logged("[Tip] M2 out of ammo"));
        Log.Clear();
        Run("fire 0.5");
        Assert.True(Logged("[Sound] M2_DryClick"));
        // Firing while empty plays only the dry click, never the fire loop.
        Assert.False(Logged("M2_FireLoop"));
    }

    // ---- hits ----

    [Fact]
    public void WithFriendlyFireOffBulletsPassThroughPlayers()
    {
        ModConfig.FriendlyFire.Value = false;
        Man();
        Run("spawn enemy 0 5 20", "player 1 join");
        // The player stands on the line of fire at z 10, where with friendly fire on it would take
        // the round (see J11).
        game.Players[1].TeleportPlayer(new Vector3(0f, 3.6f, 10f));
        Run("fire 0.05");
        Assert.False(Logged("HitPlayer"));
        // No HitPlayer is sent, and the enemy behind the player still drops to 7 HP.
        Assert.Equal(7, Enemy("Hoarding bug").enemyHP);
    }

    [Fact]
    public void WallsStopBulletsWhileTriggersAndDeadBodiesDont()
    {
        Man();
        Run("spawn enemy 0 5 20");
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 5f, 10f);
        wall.size = new Vector3(4f, 4f, 0.2f);
        // A trigger collider in front of the enemy must not stop the bullet, so the first burst
        // still leaves it at 7.
        wall.isTrigger = true;
        Run("fire 0.05");
        Assert.Equal(7, Enemy("Hoarding bug").enemyHP);
        wall.isTrigger = false;
        Run("wait 0.2", "fire 0.05");
        // Once solid, the wall takes the second burst and the enemy stays at 7.
        Assert.Equal(7, Enemy("Hoarding bug").enemyHP);
        Object.Destroy(wall.gameObject);
        Run("spawn enemy 0 5 12");
        var near = Object.FindObjectsOfType<EnemyAI>().Single(e => e.transform.position.z < 15f);
        // An enemy spawned at z 12 is killed, so its body lies between the gun and the far enemy.
        near.KillEnemyServerRpc(false);
        Run("wait 0.2", "fire 0.05");
        // The far enemy drops from 7 to 4, so the dead body let the bullet through.
        Assert.Equal(4, Object.FindObjectsOfType<EnemyAI>().Single(e => e != near).enemyHP);
    }

    [Fact]
    public void WithOnlyM2KillsGiantsOffOtherWeaponsAndExplosionsHurtAKeeper()
    {
        ModConfig.OnlyM2KillsGiants.Value = false;
        Run("spawn giant 0 -1 30", "hit giant 2", "explode 0 -1 30");
        // With the option off, the hit and the explosion bring the giant to 30 instead of the 38
        // in J13.
        Assert.Equal(30, Enemy("ForestGiant").enemyHP);
    }

    [Fact]
    public void BigHitsAreCountedPerEnemyAndResetClearsThem()
    {
        Run("land", "spawn giant 0 -1 30", "spawn giant 5 -1 30");
        var giants = Object.FindObjectsOfType<ForestGiantAI>();
        // Hits are counted per NetworkObjectId: 29 on one giant and 1 on the other kills neither,
        // though together they make 30.
        BigGame.HostOnBigHit(giants[0].NetworkObjectId, 29);
        BigGame.HostOnBigHit(giants[1].NetworkObjectId, 1);
        Assert.DoesNotContain(giants, g => g.isEnemyDead);
        // After Reset the counts start from zero, so the first giant dies only once 1 + 29 reaches
        // 30.
        BigGame.Reset();
        BigGame.HostOnBigHit(giants[0].NetworkObjectId, 1);
        Assert.False(giants[0].isEnemyDead);
        BigGame.HostOnBigHit(giants[0].NetworkObjectId, 29);
        Assert.True(giants[0].isEnemyDead);
    }

    // ---- ammo cans ----

    [Fact]
    public void LoadingStopsAtMaxRoundsAndAFullGunSaysSo()
    {
        ModConfig.MaxRounds.Value = 130;
        BuyM2();
        // Two cans are bought, and loading the first brings 100 rounds up to the 130 limit.
        Run("terminal buy ammo 2", "terminal confirm", "goto door", "grab", "look 0 30", "interact");
        Assert.Equal(130, Gun.ammo);
        // Loading the second can into a full gun is refused: the tip shows and the can stays in
        // hand.
        Run("grab", "interact");
        Assert.True(Logged("[Tip] M2 full"));
        Assert.IsType<AmmoCanItem>(game.Players[0].currentlyHeldObjectServer);
        Assert.Equal(130, Gun.ammo);
    }

    // ---- placement ----

    [Fact]
    public void WithoutARoofTheGunSitsAtAFixedHeightAboveTheDoor()
    {
        // Removing the ShipRoof collider makes the roof raycast miss, so the fixed height 3.4 is
        // used.
        Object.Destroy(GameObject.FindObjectsOfType<BoxCollider>().Single(b => b.name == "ShipRoof"));
        BuyM2();
        Assert.Equal(3.4f, Gun.transform.position.y, 3);
        Assert.True(Logged("Roof not found by raycast"));
    }

    [Fact]
    public void V3TakesMissingOrBadPartsAsZero()
    {
        // "x" doesn't parse as a number and the missing z part is absent; both count as zero.
        Assert.Equal(new Vector3(1.5f, 0f, 0f).ToString(), ModConfig.V3("1.5,x").ToString());
        Assert.Equal(Vector3.zero.ToString(), ModConfig.V3(null).ToString());
    }

    // ---- assets ----

    [Fact]
    public void AnAlviriaFileReadsBackAndAnotherTagIsRefused()
    {
        var model = AlviriaModel.Load(Path.Combine(Assets, "m2_gun.alviria"), "m2_gun");
        // The bundled gun file holds 24 vertices in one submesh, with no bones or clips.
        Assert.Equal((24, 1, 0, 0), (model.Mesh.vertexCount, model.Submeshes.Count, model.Bones.Count, model.Clips.Count));
        var other = Path.Combine(Path.GetTempPath(), save + ".alviria");
        var bytes = File.ReadAllBytes(Path.Combine(Assets, "m2_gun.alviria"));
        // Overwriting the byte at index 7 of the copy makes its tag one the loader must refuse
        // with InvalidDataException.
        bytes[7] = (byte)'2';
        File.WriteAllBytes(other, bytes);
        Assert.Throws<InvalidDataException>(() => AlviriaModel.Load(other, "other"));
        File.Delete(other);
    }

    [Fact]
    public void AGunfireFileTooShortToCutIsKeptWhole()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), save)).FullName;
        var frame = new byte[144];
        new byte[] { 0xFF, 0xFB, 0x18, 0xC0 }.CopyTo(frame, 0);
        // 280 copies of a 144-byte frame make a 40,320-byte file, which the loader must keep whole
        // instead of cutting.
        File.WriteAllBytes(Path.Combine(dir, "m2_fire.mp3"), Enumerable.Repeat(frame, 280).SelectMany(f => f).ToArray());
        try
        {
            ModAssets.Load(dir);
            // The load's results are read only after a frame has run.
            game.Frame();
            Assert.True(Logged("Could not cut the gunfire loop, using the whole file"));
            // The loop is the whole file, about 10 seconds long, and there is no tail.
            Assert.Equal(10f, ModAssets.FireLoop.length, 0);
            Assert.Null(ModAssets.FireTail);
        }
        finally
        {
            // The real assets are reloaded whatever the outcome, so later tests don't run with the
            // short file.
            ModAssets.Load(Assets);
            game.Frame();
            Directory.Delete(dir, true);
        }
    }

    // ---- content ----

    [Fact]
    public void SetupTerminalStopsWithoutTheVanillaNodesAndRunsTwiceWithoutDoubling()
    {
        // Running SetupTerminal again must still leave one "m2" noun on buy and one M2 line in the
        // store.
        Content.SetupTerminal(game.Terminal);
        var buy = game.Terminal.terminalNodes.allKeywords.First(k => k.word == "buy");
        Assert.Single(buy.compatibleNouns, n => n.noun.word == "m2");
        Run("terminal store");
        Assert.Single(Log.Single(l => l.Contains("SHIP UPGRADES")).Split('\n'), l => l.Contains(Content.UpgradeName));
        var nouns = buy.compatibleNouns;
        // Keeping only nouns with no ship unlockable ID leaves no upgrade purchase node to copy.
        buy.compatibleNouns = nouns.Where(n => n.result.shipUnlockableID < 0).ToArray();
        Content.SetupTerminal(game.Terminal);
        Assert.True(Logged("No vanilla purchase nodes to copy (item True, upgrade False)"));
        // Dropping the confirm keyword makes setup stop with its own message.
        game.Terminal.terminalNodes.allKeywords = game.Terminal.terminalNodes.allKeywords.Where(k => k.word != "confirm").ToArray();
        Content.SetupTerminal(game.Terminal);
        Assert.True(Logged("Terminal keywords buy/confirm/deny not found"));
    }

    [Fact]
    public void AddToGameReusesAnEntryOfTheSameNameAndAddsNothingTwice()
    {
        var list = game.Round.unlockablesList.unlockables;
        list.Remove(Content.Unlockable);
        var saved = new UnlockableItem { unlockableName = Content.UpgradeName };
        list.Insert(0, saved);
        Content.AddToGame(game.Round);
        // AddToGame finds the entry by name, so the index is 0 and the turret prefab goes onto
        // that entry.
        Assert.Equal(0, Content.UnlockableIndex);
        Assert.Same(Content.TurretPrefab, saved.prefabObject);
        // The list keeps its count of 2, so nothing new was appended.
        Assert.Equal(2, list.Count);
        Assert.Single(game.Round.allItemsList.itemsList, i => i == Content.AmmoItem);
    }
}
