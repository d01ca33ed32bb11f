using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
namespace M2Browning.Patches
{
    // Round object start: the M2's content joins the game. Ship leaving: the gunner is let go.
    public static class Lifecycle
    {
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        static void RoundStarted(StartOfRound __instance)
        {
            Content.AddToGame(__instance);
            BigGame.AllowGiantDeaths(__instance);
            Content.BorrowVanillaItemBits(__instance);
            BigGame.Reset();
        }
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave)), HarmonyPostfix]
        static void ShipLeaving()
        {
            if (M2Turret.Instance != null) M2Turret.Instance.OnShipLeaving();
        }
    }
    // The mod's message channel, once the session runs as host or client.
    public static class NetcodeStart
    {
        [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartHost)), HarmonyPostfix]
        static void HostStarted() => Net.Register();
        [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartClient)), HarmonyPostfix]
        static void ClientStarted() => Net.Register();
    }
    // The store item and the terminal words, once the terminal starts (after the round object).
    public static class Store
    {
        [HarmonyPatch(typeof(Terminal), "Start"), HarmonyPostfix]
        static void TerminalStarted(Terminal __instance)
        {
            Content.AddToStore(__instance);
            Content.SetupTerminal(__instance);
        }
    }
    // The host keeps the gun's rounds in the save file.
    public static class Saving
    {
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame)), HarmonyPostfix]
        static void GameSaved()
        {
            if (Net.IsHost && M2Turret.Instance != null) M2Turret.Instance.HostSaveAmmo();
        }
    }
    // The game skips look input during special interact animations; the gunner's camera aims the gun.
    public static class GunnerCamera
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPostfix]
        static void KeepLooking(PlayerControllerB __instance)
        {
            if (__instance.inSpecialInteractAnimation && M2Turret.IsLocalGunner(__instance))
                Traverse.Create(__instance).Method("PlayerLookInput").GetValue();
        }
    }
    // Forest Keepers ignore every hit that isn't the M2's while OnlyM2KillsGiants is on.
    public static class OnlyTheM2
    {
        [HarmonyPatch(typeof(ForestGiantAI), nameof(ForestGiantAI.HitEnemy)), HarmonyPrefix]
        static bool GiantHit(int hitID) => !ModConfig.OnlyM2KillsGiants.Value || hitID == M2Turret.HitId;
    }
}
