using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using Stubs;
using Xunit;

namespace M2Browning.Tests;

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection : ICollectionFixture<Loaded> { }

// The plugin and Harmony, loaded once for the whole run as the example host loads them. The run's .cfg
// sets two values off their defaults and lacks the rest.
public class Loaded
{
    public static readonly List<string> Log = new();
    public static readonly List<string> LoadLog;
    public static readonly string Config = Path.Combine(AppContext.BaseDirectory, "run.cfg");

    static Loaded()
    {
        Engine.Output = Log.Add;
        File.WriteAllText(Config, "[Store]\nAmmoPrice = 120\n\n[Ammo]\nRoundsPerCan = 50\n");
        Game.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "M2Browning.dll"), Config);
        new Game(); // the gunfire is cut on the first frame
        LoadLog = Log.ToList();
    }
}

// A new scene of the example host for each test, with the run's .cfg values and 5000 credits.
[Collection("Game")]
public abstract class Session : IDisposable
{
    protected Game game;
    protected readonly string save = "test-" + Guid.NewGuid().ToString("N");

    protected Session()
    {
        _ = Loaded.LoadLog;
        ModConfig.Bind(new ConfigFile(Loaded.Config));
        game = new Game(save, 5000);
        Log.Clear();
    }

    protected static List<string> Log => Loaded.Log;
    protected static M2Turret Gun => M2Turret.Instance;
    protected void Run(params string[] lines) { foreach (var line in lines) game.Run(line); }
    protected void BuyM2() => Run("terminal buy m2", "terminal confirm");
    // Bought, landed and manned, looking level out of the door.
    protected void Man() { BuyM2(); Run("land", "goto door", "look 0 30", "interact", "look 0 0"); }
    protected static bool Logged(string text) => Log.Any(l => l.Contains(text));
    protected static EnemyAI Enemy(string name) => UnityEngine.Object.FindObjectsOfType<EnemyAI>().First(e => e.enemyType.enemyName == name);

    public void Dispose() => File.Delete(save + ".es3");
}
