/*
 * Declares every setting of the mod and binds it to the BepInEx config file under its section,
 * key, default and description. Bind must run before any other code reads a .Value, since the
 * entries are null until then. V3 turns the comma-separated offset strings into vectors.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace M2Browning
{
    public static class ModConfig
    {
        public static ConfigEntry<int> UpgradePrice, AmmoPrice, RoundsPerCan, StartingRounds, MaxRounds;
        public static ConfigEntry<float> RoundsPerSecond, SecondsToOverheat, SecondsToCool;
        public static ConfigEntry<float> Spread, Range;
        public static ConfigEntry<int> EnemyDamagePerBullet, PlayerDamagePerBullet;
        public static ConfigEntry<int> GiantBullets, OldBirdBullets;
        public static ConfigEntry<bool> OnlyM2KillsGiants, FriendlyFire, DebugKeys;
        public static ConfigEntry<float> MountInset, GunnerDistance, FireVolume;
        public static ConfigEntry<string> MountOffset, TriggerOffset;
        /// <summary>
        /// Each Bind call returns the saved value from the config file if there is one, and the
        /// default otherwise.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            UpgradePrice  = cfg.Bind("Store", "UpgradePrice", 850, "Price of the M2 Browning ship upgrade.");
            AmmoPrice     = cfg.Bind("Store", "AmmoPrice", 100, "Price of one M2 ammo can.");
            RoundsPerCan  = cfg.Bind("Ammo", "RoundsPerCan", 100, "Rounds loaded from one ammo can.");
            StartingRounds= cfg.Bind("Ammo", "StartingRounds", 100, "Rounds already loaded when the upgrade is bought.");
            MaxRounds     = cfg.Bind("Ammo", "MaxRounds", 1000, "Most rounds the gun can hold.");
            RoundsPerSecond = cfg.Bind("Gun", "RoundsPerSecond", 9f, "Rate of fire (a real M2 is about 8-10).");
            SecondsToOverheat = cfg.Bind("Gun", "SecondsToOverheat", 7f, "Seconds of non-stop fire before the barrel overheats.");
            SecondsToCool = cfg.Bind("Gun", "SecondsToCool", 5f, "Seconds for a fully hot barrel to cool down. An overheated gun can't fire until it has cooled.");
            Spread = cfg.Bind("Gun", "SpreadDegrees", 0.6f, "Random bullet spread.");
            Range = cfg.Bind("Gun", "Range", 250f, "Bullet range in metres.");
            FireVolume = cfg.Bind("Gun", "FireVolume", 0.9f, "Volume of the gunfire.");
            EnemyDamagePerBullet = cfg.Bind("Damage", "EnemyDamagePerBullet", 3, "Damage per bullet to normal monsters (a shovel hit is 1).");
            PlayerDamagePerBullet = cfg.Bind("Damage", "PlayerDamagePerBullet", 40, "Damage per bullet to players (friendly fire). Players have 100 health.");
            FriendlyFire = cfg.Bind("Damage", "FriendlyFire", true, "Bullets hurt players.");
            GiantBullets = cfg.Bind("Damage", "ForestGiantBullets", 30, "Bullets it takes to kill a Forest Keeper.");
            OldBirdBullets = cfg.Bind("Damage", "OldBirdBullets", 50, "Bullets it takes to kill an Old Bird (it blows up).");
            OnlyM2KillsGiants = cfg.Bind("Damage", "OnlyM2KillsGiants", true,
                "Forest Keepers ignore damage from every other weapon and explosion, so the M2 is the only way to kill them.");
            MountInset = cfg.Bind("Placement", "MountInset", 1.1f, "How far in from the door edge the mount sits on the roof (metres).");
            GunnerDistance = cfg.Bind("Placement", "GunnerDistance", 0.95f, "How far behind the pivot the gunner stands.");
            // Both offsets are stored as text and read with V3; the axes are right, up and
            // outward.
            MountOffset = cfg.Bind("Placement", "MountOffset", "0,0,0", "Extra offset of the mount (right, up, outward), metres.");
            TriggerOffset = cfg.Bind("Placement", "TriggerOffset", "0,1.6,0.7",
                "Where the 'Man the M2' spot is relative to the door node (right, up, outward), metres. " +
                "Default: above the door frame, under the gun. It only reacts when you look up at it.");
            DebugKeys = cfg.Bind("Debug", "EnableDebugHotkeys", false,
                "Testing only (host, numpad): 1 ammo can, 2 +1000 credits, 3 Forest Keeper, 4 Old Bird, " +
                "5 land, 6 log state, 7 teleport to the M2 spot, 8 open the terminal, " +
                "9 keep aiming at the nearest Keeper/Old Bird (toggle), 0 take off.");
        }
        /// <summary>
        /// Parses "x,y,z" with the invariant culture, so a dot is always the decimal point; any
        /// missing or unreadable part becomes 0.
        /// </summary>
        public static Vector3 V3(string s)
        {
            // A null string is treated as empty, which gives a zero vector.
            string[] p = (s ?? "").Split(',');
            // For example "1,,x" gives (1, 0, 0) and "0,1.6,0.7" gives (0, 1.6, 0.7); parts after
            // the third are ignored.
            float F(int i) => p.Length > i && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
            return new Vector3(F(0), F(1), F(2));
        }
    }
}
