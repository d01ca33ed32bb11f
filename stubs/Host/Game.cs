// The example host. It does BepInEx's part (loads M2Browning.dll from its folder with assets/ beside
// it, sets Info, Logger and Config, then wakes the plugin) and the game's part on the stand-ins in
// stubs/: it builds the scene, runs frames at 60 a second and takes typed commands, one a line.
//
// The ship's middle is at (0, 0, 0) and its floor at y = 0; the door node is at (0, 0, 3), facing out
// along +z; the roof spans y 3.4 to 3.6 over x -6..6, z -3..3; the ground outside is at y = -1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using M2Browning;
using Stubs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Host
{
    public class Game
    {
        public const float Step = 1f / 60f, Reach = 3f, EyeHeight = 2f;
        static readonly Vector3 DoorAt = new Vector3(0f, 0f, 3f);
        // The values of each message, in the order the mod writes them.
        static readonly Dictionary<Op, Type[]> Layout = new Dictionary<Op, Type[]>
        {
            [Op.MountRequest] = new[] { typeof(int) }, [Op.Dismount] = new[] { typeof(int) },
            [Op.State] = new[] { typeof(int), typeof(int), typeof(float), typeof(bool), typeof(StateReason) },
            [Op.Aim] = new[] { typeof(float), typeof(float) }, [Op.Fire] = new[] { typeof(bool), typeof(float) },
            [Op.Shots] = new[] { typeof(int) }, [Op.HitPlayer] = new[] { typeof(int), typeof(int), typeof(Vector3) },
            [Op.BigHit] = new[] { typeof(ulong), typeof(int) }, [Op.Boom] = new[] { typeof(Vector3) },
            [Op.LoadAmmo] = new[] { typeof(int), typeof(ulong) },
        };

        public static BaseUnityPlugin Plugin { get; private set; }
        public NetworkManager Network { get; }
        public StartOfRound Round { get; }
        public Terminal Terminal { get; }
        public PlayerControllerB[] Players { get; }
        public InputAction Fire { get; } = new InputAction("ActivateItem");
        public InputAction Interact { get; } = new InputAction("Interact");
        PlayerControllerB Me => Players[0];

        public static void Main(string[] args)
        {
            string save = "LCSaveFile1", config = null;
            int credits = 60;
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "--save") save = args[i + 1];
                else if (args[i] == "--config") config = args[i + 1];
                else if (args[i] == "--credits") credits = int.Parse(args[i + 1]);
            LoadPlugin(Path.Combine(AppContext.BaseDirectory, "M2Browning.dll"), config);
            var game = new Game(save, credits);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Engine.Print("> " + line.Trim());
                game.Run(line);
            }
        }

        // As BepInEx's chainloader: the [BepInPlugin] class on a GameObject, with Info, Logger and Config
        // set before Awake. The config file defaults to one named after the plugin's GUID.
        public static void LoadPlugin(string dll, string config)
        {
            // Only the first qualifying class in this one DLL is loaded; BepInEx's chainloader
            // loads every plugin class it finds, ordered by their dependencies.
            var type = Assembly.LoadFrom(dll).GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var go = new GameObject("BepInEx_Manager");
            // The object stays inactive until the three properties are set, so Awake already sees
            // them; BepInEx gets the same by setting them in the plugin's constructor.
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            var plugin = (BaseUnityPlugin)go.AddComponent(type);
            plugin.Info = new PluginInfo { Metadata = meta, Location = dll };
            plugin.Logger = new ManualLogSource(meta.Name);
            // BepInEx keeps this file in its own config folder; here the default is in the working
            // directory.
            plugin.Config = new ConfigFile(config ?? Path.Combine(Environment.CurrentDirectory, meta.GUID + ".cfg"));
            go.SetActive(true);
            Plugin = plugin;
        }

        public Game(string save = "LCSaveFile1", int credits = 60)
        {
            Engine.Reset();
            CustomMessagingManager.RemoteSend = (channel, client, data) => Engine.Print($"[to client {client}] {Describe(data)}");
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Frame();
            Network.StartHost();

            var ship = new GameObject("HangarShip").transform;
            var middle = Node("MiddleOfShip", ship, Vector3.zero);
            var door = Node("ShipDoorNode", ship, DoorAt);
            Box("ShipFloor", ship, new Vector3(0f, -0.1f, 0f), new Vector3(12f, 0.2f, 6f), 8);
            Box("ShipRoof", ship, new Vector3(0f, 3.5f, 0f), new Vector3(12f, 0.2f, 6f), 8);
            Box("Ground", null, new Vector3(0f, -1.1f, 0f), new Vector3(400f, 0.2f, 400f), 8);
            Players = Enumerable.Range(0, 4).Select(MakePlayer).ToArray();

            var prefabs = new GameObject("EnemyPrefabs");
            prefabs.SetActive(false);
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Enemy<EnemyAI>("Hoarding bug", 10, true, new Vector3(0.8f, 0.8f, 0.8f), prefabs), rarity = 50 });
            level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = Enemy<ForestGiantAI>("ForestGiant", 38, false, new Vector3(2f, 8f, 2f), prefabs), rarity = 30 });
            level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = Enemy<RadMechAI>("RadMech", 40, false, new Vector3(3f, 6f, 3f), prefabs), rarity = 20 });

            var flashlight = ScriptableObject.CreateInstance<Item>();
            flashlight.name = flashlight.itemName = "Flashlight";
            flashlight.creditsWorth = 15;
            flashlight.itemIcon = new Sprite { name = "FlashlightIcon" };
            var toolbox = ScriptableObject.CreateInstance<Item>();
            toolbox.name = toolbox.itemName = "Toolbox";
            toolbox.isScrap = true;
            toolbox.grabSFX = AudioClip.Create("ToolboxGrab", 4410, 1, 44100, false);
            toolbox.dropSFX = AudioClip.Create("ToolboxDrop", 4410, 1, 44100, false);
            var items = ScriptableObject.CreateInstance<AllItemsList>();
            items.itemsList.AddRange(new[] { flashlight, toolbox });
            var unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
            unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", unlockableType = 1, spawnPrefab = true, maxNumber = 1 });

            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.allPlayerScripts = Players;
            Round.levels = new[] { level };
            Round.allItemsList = items;
            Round.unlockablesList = unlockables;
            Round.elevatorTransform = ship;
            Round.shipDoorNode = door;
            Round.middleOfShipNode = middle;
            Round.propsContainer = new GameObject("PropsContainer").transform;
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            gnm.localPlayerController = Me;
            gnm.currentSaveFileName = save;
            var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            settings.playerInput.actions.actions.AddRange(new[] { Fire, Interact });
            Terminal = MakeTerminal(credits, flashlight);
            Frame();

            // The game's own save: credits and unlocked upgrades, whose prefabs spawn again.
            Terminal.groupCredits = ES3.Load("GroupCredits", save, Terminal.groupCredits);
            unlockables.unlockables.ForEach(u => u.hasBeenUnlockedByPlayer = false);
            foreach (var name in ES3.Load("UnlockedShipObjects", save, "").Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                int id = unlockables.unlockables.FindIndex(u => u.unlockableName == name);
                if (id >= 0) Round.SpawnUnlockable(id);
            }
            Frame();
        }

        static Transform Node(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, int layer)
        {
            var box = Node(name, parent, center).gameObject.AddComponent<BoxCollider>();
            box.gameObject.layer = layer;
            box.size = size;
            return box;
        }

        PlayerControllerB MakePlayer(int i)
        {
            var body = Box("Player" + i, null, Vector3.zero, new Vector3(0.8f, 2.2f, 0.8f), 3);
            body.center = new Vector3(0f, 1.1f, 0f);
            var p = body.gameObject.AddComponent<PlayerControllerB>();
            p.playerUsername = "Player " + i;
            p.thisPlayerBody = p.transform;
            p.gameplayCamera = Node("PlayerCamera", p.transform, Vector3.up * EyeHeight).gameObject.AddComponent<Camera>();
            p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
            p.isPlayerControlled = i == 0;
            p.transform.position = i == 0 ? Vector3.zero : new Vector3(-2f * i, -50f, 0f);
            return p;
        }

        static EnemyType Enemy<T>(string name, int hp, bool canDie, Vector3 size, GameObject prefabs) where T : EnemyAI
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = type.enemyName = name;
            type.canDie = canDie;
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform, false);
            prefab.AddComponent<NetworkObject>();
            var ai = prefab.AddComponent<T>();
            ai.enemyType = type;
            ai.enemyHP = hp;
            var hitbox = Box("Collision", prefab.transform, Vector3.up * (size.y / 2f), size, 19);
            hitbox.isTrigger = true;
            hitbox.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            type.enemyPrefab = prefab;
            return type;
        }

        Terminal MakeTerminal(int credits, Item flashlight)
        {
            TerminalKeyword Word(string word, bool verb)
            {
                var k = ScriptableObject.CreateInstance<TerminalKeyword>();
                k.name = k.word = word;
                k.isVerb = verb;
                return k;
            }
            TerminalNode Page(string name, string text)
            {
                var n = ScriptableObject.CreateInstance<TerminalNode>();
                n.name = name;
                n.displayText = text;
                return n;
            }
            var buy = Word("buy", true);
            var confirm = Word("confirm", false);
            var deny = Word("deny", false);
            var store = Word("store", false);
            var light = Word("flashlight", false);
            var teleporter = Word("teleporter", false);
            light.defaultVerb = teleporter.defaultVerb = buy;
            var denied = Page("Deny", "Cancelled order.\n");
            var lightOrdered = Page("ConfirmFlashlight", "Ordered [variableAmount] flashlights. Your new balance is [playerCredits].\n");
            lightOrdered.buyItemIndex = 0;
            var lightOrder = Page("BuyFlashlight", "You have requested to order flashlights. Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n");
            lightOrder.buyItemIndex = 0;
            lightOrder.isConfirmationNode = true;
            lightOrder.terminalOptions = new[] { new CompatibleNoun(confirm, lightOrdered), new CompatibleNoun(deny, denied) };
            var teleporterOrdered = Page("ConfirmTeleporter", "Ordered the teleporter! Your new balance is [playerCredits].\n");
            teleporterOrdered.shipUnlockableID = 0;
            teleporterOrdered.itemCost = 375;
            teleporterOrdered.buyUnlockable = true;
            var teleporterOrder = Page("BuyTeleporter", "You have requested to order the teleporter.\nTotal cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n");
            teleporterOrder.shipUnlockableID = 0;
            teleporterOrder.itemCost = 375;
            teleporterOrder.isConfirmationNode = true;
            teleporterOrder.terminalOptions = new[] { new CompatibleNoun(confirm, teleporterOrdered), new CompatibleNoun(deny, denied) };
            buy.compatibleNouns = new[] { new CompatibleNoun(light, lightOrder), new CompatibleNoun(teleporter, teleporterOrder) };
            store.specialKeywordResult = Page("Store", "Welcome to the Company store.\nUse words BUY and INFO on any item.\n\n[buyableItemsList]\n\nSHIP UPGRADES:\n* Teleporter  //  Price: $375\n");
            var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            nodes.allKeywords = new[] { buy, confirm, deny, store, light, teleporter };

            var terminal = Box("Terminal", null, new Vector3(-4f, 1.2f, -2.6f), new Vector3(1f, 1f, 0.6f), 9).gameObject.AddComponent<Terminal>();
            terminal.GetComponent<BoxCollider>().isTrigger = true;
            terminal.terminalNodes = nodes;
            terminal.buyableItemsList = new[] { flashlight };
            terminal.groupCredits = credits;
            var trigger = terminal.gameObject.AddComponent<InteractTrigger>();
            trigger.hoverTip = "Access terminal : [E]";
            trigger.hoverIcon = new Sprite { name = "HandIcon" };
            trigger.onInteract = new InteractEvent();
            trigger.onInteract.AddListener(p =>
            {
                p.inTerminalMenu = true;
                Engine.Print($"{p.playerUsername} opened the terminal");
            });
            return terminal;
        }

        public void Frame() => Engine.Frame(Step);

        public void Wait(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / Step); i > 0; i--) Frame();
        }

        public void Run(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a[0])
                {
                    case "wait": Wait(F(a[1])); break;
                    case "terminal": Engine.Print(Terminal.ParsePlayerSentence(string.Join(" ", a.Skip(1)))); Frame(); break;
                    case "land": Round.StartGameServerRpc(); Frame(); break;
                    case "leave": Round.ShipLeave(); Frame(); break;
                    case "goto": Me.TeleportPlayer(a[1] == "door" ? DoorAt - Vector3.forward * 0.5f : V(a, 1)); Frame(); break;
                    case "look": Look(F(a[1]), F(a[2])); break;
                    case "interact": PressInteract(); break;
                    case "fire": Fire.Set(true); Wait(F(a[1])); Fire.Set(false); Frame(); break;
                    case "grab": Grab(); break;
                    case "spawn": RoundManager.Instance.SpawnEnemyGameObject(V(a, 2), 180f, -1, TypeOf(a[1])); Frame(); break;
                    case "hit": HitNearest(TypeOf(a[1]), int.Parse(a[2])); break;
                    case "explode": Landmine.SpawnExplosion(V(a, 1), true, 5.7f, 6f); Frame(); break;
                    case "player": PlayerCommand(int.Parse(a[1]), a[2], a.Skip(3).ToArray()); break;
                    case "key": ((KeyControl)typeof(Keyboard).GetProperty(a[1] + "Key").GetValue(Keyboard.current)).Press(); Frame(); break;
                    case "save": GameNetworkManager.Instance.SaveGame(); break;
                    case "status": Status(); break;
                    default: Engine.Print("Unknown command: " + a[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException)
            {
                Engine.Print($"Could not run '{line.Trim()}': {e.Message}");
            }
        }

        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        // Player 0's view pitch in degrees, up positive.
        float Pitch => Mathf.DeltaAngle(Me.gameplayCamera.transform.localEulerAngles.x, 0f);

        // Through the player's own look input: yaw in degrees, pitch in degrees with up positive.
        void Look(float yaw, float pitch)
        {
            Me.lookInput = new Vector2(Mathf.DeltaAngle(Me.thisPlayerBody.eulerAngles.y, yaw), pitch - Pitch);
            Frame();
            Me.lookInput = default;
        }

        // E: the interact ray from the camera to an interactable trigger within reach; its hover tip, then
        // its interact. The key is down for that frame, so the gun lets its gunner go.
        void PressInteract()
        {
            Interact.Set(true);
            Frame();
            var cam = Me.gameplayCamera.transform;
            if (Physics.Raycast(cam.position, cam.forward, out var hit, Reach, 1 << 8 | 1 << Content.LayerInteractable, QueryTriggerInteraction.Collide))
            {
                var trigger = hit.collider.GetComponent<InteractTrigger>();
                if (trigger != null)
                {
                    Engine.Print("[Hover] " + (trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip));
                    trigger.Interact(Me.thisPlayerBody);
                }
            }
            Interact.Set(false);
            Frame();
        }

        void Grab()
        {
            int slot = Array.IndexOf(Me.ItemSlots, null);
            var item = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.grabbable && g.playerHeldBy == null)
                .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
            if (item == null || slot < 0 || Vector3.Distance(item.transform.position, Me.transform.position) > Reach)
            {
                Engine.Print("Nothing to grab within reach");
                return;
            }
            Me.ItemSlots[slot] = item;
            Me.currentItemSlot = slot;
            Me.currentlyHeldObjectServer = item;
            item.playerHeldBy = Me;
            item.transform.SetParent(Me.transform, false);
            item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
            Engine.Print($"{Me.playerUsername} is holding {item.itemProperties.itemName}");
            Frame();
        }

        EnemyType TypeOf(string kind) => Round.levels[0].Enemies.Concat(Round.levels[0].OutsideEnemies).Select(e => e.enemyType)
            .First(t => kind == "giant" ? t.enemyPrefab.GetComponent<ForestGiantAI>() != null
                : kind == "oldbird" ? t.enemyPrefab.GetComponent<RadMechAI>() != null
                : t.enemyPrefab.GetComponent<ForestGiantAI>() == null && t.enemyPrefab.GetComponent<RadMechAI>() == null);

        // N hits of another weapon (a shovel: force 1) on the nearest living enemy of that type.
        void HitNearest(EnemyType type, int n)
        {
            var enemy = Object.FindObjectsOfType<EnemyAI>().Where(e => e.enemyType == type && !e.isEnemyDead)
                .OrderBy(e => Vector3.Distance(e.transform.position, Me.transform.position)).FirstOrDefault();
            if (enemy == null) { Engine.Print("No such enemy"); return; }
            IHittable hitbox = enemy.GetComponentInChildren<EnemyAICollisionDetect>();
            for (int i = 0; i < n; i++) hitbox.Hit(1, (enemy.transform.position - Me.transform.position).normalized, Me, true, 1);
            Engine.Print($"{type.enemyName}: HP {enemy.enemyHP}{(enemy.isEnemyDead ? ", dead" : "")}");
            Frame();
        }

        void PlayerCommand(int n, string what, string[] values)
        {
            var p = Players[n];
            switch (what)
            {
                case "join":
                    Network.ConnectedClientsIds.Add((ulong)n);
                    p.isPlayerControlled = true;
                    p.TeleportPlayer(new Vector3(-1.5f * n, 0f, -1f));
                    Engine.Print($"{p.playerUsername} joined");
                    break;
                case "leave":
                    Network.ConnectedClientsIds.Remove((ulong)n);
                    p.isPlayerControlled = false;
                    p.TeleportPlayer(new Vector3(-2f * n, -50f, 0f));
                    Engine.Print($"{p.playerUsername} left");
                    break;
                case "goto": p.TeleportPlayer(V(values, 0)); break;
                case "die": p.DamagePlayer(p.health); break;
                case "send":
                    var op = (Op)Enum.Parse(typeof(Op), values[0], true);
                    var w = Net.Begin(op);
                    int i = 1;
                    foreach (var t in Layout[op]) Write(w, t, values, ref i);
                    var channel = (string)typeof(Net).GetField("Channel", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    Network.CustomMessagingManager.Deliver(channel, (ulong)n, w.ToArray());
                    break;
            }
            Frame();
        }

        static void Write(FastBufferWriter w, Type t, string[] v, ref int i)
        {
            if (t == typeof(int)) w.WriteValueSafe(int.Parse(v[i++]));
            else if (t == typeof(ulong)) w.WriteValueSafe(ulong.Parse(v[i++]));
            else if (t == typeof(float)) w.WriteValueSafe(F(v[i++]));
            else if (t == typeof(bool)) w.WriteValueSafe(bool.Parse(v[i++]));
            else if (t == typeof(StateReason)) w.WriteValueSafe((byte)(StateReason)Enum.Parse(t, v[i++], true));
            else { w.WriteValueSafe(V(v, i)); i += 3; }
        }

        // A message as the remote client's copy of the mod reads it: its op and values.
        static string Describe(byte[] data)
        {
            var r = new FastBufferReader(data);
            r.ReadValueSafe(out byte b);
            var op = (Op)b;
            var parts = new List<string> { op.ToString() };
            foreach (var t in Layout[op])
                if (t == typeof(int)) { r.ReadValueSafe(out int x); parts.Add(x.ToString()); }
                else if (t == typeof(ulong)) { r.ReadValueSafe(out ulong x); parts.Add(x.ToString()); }
                else if (t == typeof(float)) { r.ReadValueSafe(out float x); parts.Add(x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); }
                else if (t == typeof(bool)) { r.ReadValueSafe(out bool x); parts.Add(x.ToString()); }
                else if (t == typeof(StateReason)) { r.ReadValueSafe(out byte x); parts.Add(((StateReason)x).ToString()); }
                else { r.ReadValueSafe(out Vector3 x); parts.Add(x.ToString()); }
            return string.Join(" ", parts);
        }

        void Status()
        {
            var held = Me.currentlyHeldObjectServer;
            Engine.Print($"Credits ${Terminal.groupCredits}; ship {(Round.shipHasLanded ? "landed" : "in orbit")}");
            Engine.Print($"Player 0 at {Me.transform.position}, look yaw {Me.thisPlayerBody.eulerAngles.y:F0} pitch {Pitch + 0f:F0}, " +
                         $"health {Me.health}{(Me.isPlayerDead ? " (dead)" : "")}, holding {(held != null ? held.itemProperties.itemName : "nothing")}");
            foreach (var item in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.playerHeldBy == null))
            {
                var scan = item.GetComponentInChildren<ScanNodeProperties>();
                Engine.Print($"Item {item.itemProperties.itemName} at {item.transform.position}" + (scan != null ? $" (scan: {scan.headerText} / {scan.subText})" : ""));
            }
            foreach (var e in Object.FindObjectsOfType<EnemyAI>())
                Engine.Print($"Enemy {e.enemyType.enemyName} at {e.transform.position}: HP {e.enemyHP}{(e.isEnemyDead ? ", dead" : "")}");
            var gun = M2Turret.Instance;
            Engine.Print(gun == null ? "M2: none" : $"M2 at {gun.transform.position}: gunner {gun.gunner}, rounds {gun.ammo}, heat {gun.heat:F2}{(gun.overheated ? " (overheated)" : "")}, " +
                $"aim yaw {Mathf.DeltaAngle(0f, gun.yawPart.localEulerAngles.y):F0} pitch {Mathf.DeltaAngle(gun.pitchPart.localEulerAngles.x, 0f) + 0f:F0}");
        }
    }
}
