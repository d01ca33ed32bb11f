/*
 * Starts the mod: binds the config, creates a persistent Runner object, loads the assets,
 * registers the content and applies each Harmony patch group separately. The order matters: the
 * Runner must exist before assets load, because the gunfire loader runs as a coroutine on it.
 * Runner then registers the network prefabs with each new NetworkManager before it starts
 * listening, and ticks the debug keys.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
namespace M2Browning
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "JalsaZo.M2Browning";
        public const string Name = "M2Browning";
        public const string Version = "1.0.0";
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Bind(Config);
            Runner.Create();
            ModAssets.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "assets"));
            Content.Register();
            var harmony = new Harmony(Guid);
            // Each group is patched separately, so a failing group is logged and the others still
            // apply.
            foreach (var patch in new[] { typeof(Patches.Lifecycle), typeof(Patches.NetcodeStart), typeof(Patches.Store),
                                          typeof(Patches.Saving), typeof(Patches.GunnerCamera), typeof(Patches.OnlyTheM2) })
                try { harmony.CreateClassProcessor(patch).Patch(); }
                catch (Exception e) { Log.LogError($"Patch group {patch.Name} failed: {e}"); }
            Log.LogInfo($"{Name} {Version} loaded. Upgrade ${ModConfig.UpgradePrice.Value}, ammo ${ModConfig.AmmoPrice.Value} per can.");
        }
    }
    public class Runner : MonoBehaviour
    {
        public static Runner Instance { get; private set; }
        NetworkManager registeredWith;
        public static void Create()
        {
            // Only one runner is ever made; later calls do nothing.
            if (Instance != null) return;
            // Hidden, not saved and kept across scene loads, so coroutines started on it outlive
            // scene changes.
            var go = new GameObject("M2BrowningRunner") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<Runner>();
        }
        public static Coroutine Run(System.Collections.IEnumerator routine) => Instance.StartCoroutine(routine);
        void Update()
        {
            var m = NetworkManager.Singleton;
            // Prefabs are registered once per NetworkManager instance, and only before it starts
            // listening, which is when Netcode accepts them.
            if (m != null && !m.IsListening && m.NetworkConfig != null && m != registeredWith)
            {
                Content.RegisterNetworkPrefabs();
                registeredWith = m;
            }
            if (StartOfRound.Instance != null)
            {
                // Errors are logged so one bad tick doesn't stop the next frame's checks.
                try { DebugKeys.Tick(); }
                catch (Exception e) { Plugin.Log.LogError("Debug keys: " + e); }
            }
        }
    }
}
