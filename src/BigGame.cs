using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace M2Browning;

// The big, slow things: Forest Giants and Old Birds. Both die to the M2 after a
// configured number of bullets.
public static class BigGame
{
    /// <summary>
    /// Hit counts per enemy network id. An entry is removed when that enemy is killed, and Reset
    /// clears every entry.
    /// </summary>
    static readonly Dictionary<ulong, int> hits = new();

    public static bool IsGiant(EnemyAI ai) => ai is ForestGiantAI;
    public static bool IsOldBird(EnemyAI ai) => ai is RadMechAI;
    public static bool IsBig(EnemyAI ai) => IsGiant(ai) || IsOldBird(ai);

    public static void Reset() => hits.Clear();

    // Forest Giants can't die by default: turn on canDie for their enemy type.
    public static void AllowGiantDeaths(StartOfRound sor)
    {
        // Every level, every list.
        foreach (var level in sor.levels)
        {
            if (level == null) continue;
            foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
            {
                if (list == null) continue;
                foreach (var entry in list)
                {
                    var type = entry?.enemyType;
                    // Giants are found by the ForestGiantAI component on the enemy prefab, not by
                    // name. Types that already have canDie set are skipped.
                    if (type?.enemyPrefab == null || type.enemyPrefab.GetComponent<ForestGiantAI>() == null) continue;
                    if (type.canDie) continue;
                    type.canDie = true;
                    Plugin.Log.LogInfo($"{type.enemyName}: can now die (to the M2)");
                }
            }
        }
    }

    /// <summary>
    /// Returns the first enemy type, across all levels and all three lists, whose prefab has a T
    /// component, or null if none has one.
    /// </summary>
    public static EnemyType FindType<T>(StartOfRound sor) where T : EnemyAI
    {
        foreach (var level in sor.levels)
        {
            if (level == null) continue;
            foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
            {
                if (list == null) continue;
                foreach (var entry in list)
                {
                    var prefab = entry?.enemyType?.enemyPrefab;
                    if (prefab != null && prefab.GetComponent<T>() != null) return entry.enemyType;
                }
            }
        }
        return null;
    }

    // Host: bullets landed on a giant or an Old Bird. Hits are counted per enemy; once the
    // configured number of bullets is reached, the enemy dies.
    public static void HostOnBigHit(ulong enemyId, int bullets)
    {
        var ai = Net.Find<EnemyAI>(enemyId);
        if (ai == null || ai.isEnemyDead || !IsBig(ai)) return;
        hits.TryGetValue(enemyId, out var n);
        // A call always counts at least one hit, so zero or negative bullets still add one.
        n += Mathf.Max(1, bullets);
        hits[enemyId] = n;
        var killAt = IsOldBird(ai) ? ModConfig.OldBirdBullets.Value : ModConfig.GiantBullets.Value;
        // Logs every tenth hit and the killing one. Because n can jump by several bullets, some
        // multiples of ten are never reached; with killAt 50, the steps 8, 16, 24 log nothing
        // until the kill.
        if (n % 10 == 0 || n >= killAt)
            Plugin.Log.LogInfo($"{ai.enemyType.enemyName} hit by the M2: {n}/{killAt}");
        if (n < killAt) return;
        // The count is dropped before the kill, so the same id would start again from zero.
        hits.Remove(enemyId);
        Plugin.Log.LogInfo($"M2 killed {ai.enemyType.enemyName} with {n} bullets");
        if (IsOldBird(ai))
        {
            // an explosion on every client, then the staged kill and despawn
            var w = Net.Begin(Op.Boom);
            // The blast is placed 2.5 units above the bird's origin.
            var bpos = ai.transform.position + Vector3.up * 2.5f;
            w.WriteValueSafe(in bpos);
            Net.SendToAll(w);
            Runner.Run(DespawnSoon(ai));
            return;
        }
        // Forest Giants: let their own death play out, synced by the game's own RPC.
        ai.enemyType.canDie = true;
        ai.KillEnemyServerRpc(false);
    }

    // Shortly after the explosion the bird is killed and despawned. Guarded by reference
    // because the bird may be gone by then.
    static IEnumerator DespawnSoon(EnemyAI ai)
    {
        // The kill waits 0.12 s after the explosion message is sent.
        yield return new WaitForSeconds(0.12f);
        if (ai == null) yield break;
        try { ai.KillEnemyServerRpc(true); } catch (System.Exception e) { Plugin.Log.LogWarning($"Old Bird kill RPC failed: {e.Message}"); }
        // One frame passes between the kill RPC and the despawn. The despawn only runs if the
        // object is still spawned.
        yield return null;
        if (ai != null && ai.NetworkObject != null && ai.NetworkObject.IsSpawned)
            ai.NetworkObject.Despawn(true);
    }

    // Every client: an explosion where the bird was.
    public static void OnBoom(Vector3 pos)
    {
        try { Landmine.SpawnExplosion(pos, true, 3f, 8f, 40, 20f); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Explosion failed: {e.Message}"); }
    }
}
