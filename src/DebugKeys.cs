using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace M2Browning;

// Debug helpers, active only while ModConfig.DebugKeys is on.
// Numpad 1: spawn an ammo can ahead of you. Numpad 2: +1000 credits.
// Numpad 3: spawn a Keeper ahead of the M2, facing it. Numpad 4: same with an Old Bird.
public static class DebugKeys
{
    // Each enemy type's nest requirement as it was before the first spawn still waiting for its restore.
    static readonly Dictionary<EnemyType, bool> savedNest = new Dictionary<EnemyType, bool>();

    // Puts the enemy type's nest requirement back after a short delay.
    static IEnumerator RestoreNest(EnemyType type, bool value)
    {
        // Two seconds is the delay before the enemy type's saved flag is written back.
        yield return new WaitForSeconds(2f);
        type.requireNestObjectsToSpawn = value;
        savedNest.Remove(type);
    }

    /// <summary>
    /// Runs once per frame. It does nothing unless debug keys are on, a keyboard exists and the
    /// local player is known.
    /// </summary>
    public static void Tick()
    {
        if (!ModConfig.DebugKeys.Value)
        {
            return;
        }

        var kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        var sor = StartOfRound.Instance;
        var me = Net.Local;
        if (me == null)
        {
            return;
        }

        // Local keys are handled before the host check, so clients still get them. Everything
        // below this runs only on the host.
        LocalKeys(kb, sor, me);

        if (!Net.IsHost)
        {
            return;
        }

        if (kb.numpad1Key.wasPressedThisFrame)
        {
            // The can appears 1.2 units in front of the player and 0.5 up.
            var at = me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.5f;
            var obj = Object.Instantiate(Content.AmmoItem.spawnPrefab, at, Quaternion.identity, sor.propsContainer);
            // This is set before Spawn, so the value is already on the object when it is
            // networked.
            obj.GetComponent<GrabbableObject>().fallTime = 0f;
            obj.GetComponent<NetworkObject>().Spawn();
            Plugin.Log.LogInfo("[debug] spawned an ammo can");
        }

        if (kb.numpad2Key.wasPressedThisFrame)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                terminal.groupCredits += 1000;
                // The new total goes through the server RPC so other players' credit counts follow
                // it.
                terminal.SyncGroupCreditsServerRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
                Plugin.Log.LogInfo($"[debug] credits now {terminal.groupCredits}");
            }
        }

        if (kb.numpad3Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame)
        {
            if (sor.shipHasLanded)
            {
                var useRad = kb.numpad4Key.wasPressedThisFrame;
                var type = useRad ? BigGame.FindType<RadMechAI>(sor) : BigGame.FindType<ForestGiantAI>(sor);
                var tur = M2Turret.Instance;
                // With no M2 spawned, the player's own position and facing are used instead.
                var at = tur != null ? tur.transform.position : me.transform.position;
                var dir = tur != null ? tur.transform.forward : me.transform.forward;
                // Put it ahead of the M2, and point it back so it faces the M2.
                var pos = RoundManager.Instance.GetNavMeshPosition(at + dir * (useRad ? 40f : 30f), default, 15f);
                if (type == null)
                {
                    Plugin.Log.LogWarning("[debug] enemy type not found");
                }
                else
                {
                    // The current value is saved before clearing it, so RestoreNest puts back what
                    // was there rather than a fixed value. While an earlier spawn's restore is still
                    // waiting, the flag is already cleared, so the value that spawn saved is used.
                    if (!savedNest.TryGetValue(type, out var nest))
                    {
                        nest = savedNest[type] = type.requireNestObjectsToSpawn;
                    }
                    type.requireNestObjectsToSpawn = false;
                    RoundManager.Instance.SpawnEnemyGameObject(pos, Quaternion.LookRotation(-dir).eulerAngles.y, -1, type);
                    Runner.Run(RestoreNest(type, nest));
                    Plugin.Log.LogInfo($"[debug] spawned {type.enemyName} at {pos}");
                }
            }
        }

        // Landing is only triggered while the ship is in orbit.
        if (kb.numpad5Key.wasPressedThisFrame && sor.inShipPhase)
        {
            Plugin.Log.LogInfo("[debug] landing the ship");
            sor.StartGameServerRpc();
        }

        // Take-off is skipped if the ship is already leaving.
        if (kb.numpad0Key.wasPressedThisFrame && sor.shipHasLanded && !sor.shipIsLeaving)
        {
            Plugin.Log.LogInfo("[debug] making the ship take off");
            sor.ShipLeaveAutomatically(false);
        }
    }

    // These run on every client so each player can check their own view.
    private static void LocalKeys(Keyboard kb, StartOfRound sor, GameNetcodeStuff.PlayerControllerB me)
    {
        if (kb.numpad6Key.wasPressedThisFrame)
        {
            var t = M2Turret.Instance;
            var bigs = Object.FindObjectsOfType<EnemyAI>().Where(e => BigGame.IsBig(e)).Select(e => $"{e.enemyType.enemyName}#{e.NetworkObjectId} dead={e.isEnemyDead} canDie={e.enemyType.canDie} hp={e.enemyHP}");
            Plugin.Log.LogInfo(
                "[debug] M2 "
                + (t == null ? "not spawned" : $"gunner={t.gunner} ammo={t.ammo} heat={t.heat:F2} overheated={t.overheated} at {t.transform.position}")
                + "; "
                + $"me {me.transform.position} eye {(me.gameplayCamera.transform.position.y - me.transform.position.y):F2} hp={me.health}; "
                + "audio " + (t != null && t.fireAudio != null ? (t.fireAudio.isPlaying + "/" + t.fireAudio.clip?.name) : "-")
                + "; big enemies: " + string.Join(", ", bigs));
        }

        // Skipped while already in the terminal, so it is not opened twice.
        if (kb.numpad8Key.wasPressedThisFrame && !me.inTerminalMenu)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            var trigger = terminal != null ? terminal.GetComponent<InteractTrigger>() : null;
            if (trigger != null)
            {
                trigger.Interact(me.thisPlayerBody);
            }
            Plugin.Log.LogInfo("[debug] opening the terminal");
        }

        // Numpad 9: toggle the M2's debug tracking of the nearest Keeper or Old Bird.
        if (kb.numpad9Key.wasPressedThisFrame && M2Turret.Instance != null)
        {
            M2Turret.Instance.debugTrack = !M2Turret.Instance.debugTrack;
            Plugin.Log.LogInfo($"[debug] tracking the nearest Keeper/Old Bird: {M2Turret.Instance.debugTrack}");
        }

        if (kb.numpad7Key.wasPressedThisFrame && M2Turret.Instance != null)
        {
            var spot = M2Turret.Instance.manSpot;
            // The player lands 1 unit behind and 1 unit below the gunner spot, facing the way the
            // gun faces.
            me.TeleportPlayer(spot.position - spot.forward * 1f - Vector3.up * 1f, true, Quaternion.LookRotation(spot.forward).eulerAngles.y, false, true);
            Plugin.Log.LogInfo("[debug] teleported to the M2 spot");
        }
    }
}
