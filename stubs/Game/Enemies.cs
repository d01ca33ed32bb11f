// Stand-in for the game's enemies: EnemyAI with its hit points and death (only where its type can
// die), Forest Keepers (ForestGiantAI), Old Birds (RadMechAI), the hit box that passes hits on, the
// levels that list enemy types, and the landmine's explosion.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Stubs;
using Unity.Netcode;
using UnityEngine;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true, requireNestObjectsToSpawn;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead || force <= 0) return;
        enemyHP -= force;
        Engine.Print($"{enemyType.enemyName} hit for {force}: HP {enemyHP}");
        if (enemyHP <= 0) KillEnemyServerRpc(false);
    }

    // destroy: the body is removed, which the game does even where the type can't die.
    public void KillEnemyServerRpc(bool destroy)
    {
        if (isEnemyDead || (!enemyType.canDie && !destroy)) return;
        isEnemyDead = true;
        Engine.Print($"{enemyType.enemyName} died");
    }
}

public class ForestGiantAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
}

public class RadMechAI : EnemyAI { }

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class Landmine : NetworkBehaviour
{
    // Kills players within killRange, hurts those within damageRange, and hits enemies within damageRange.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f)
    {
        // spawnExplosionEffect and physicsForce are not used, so no explosion effect is made and
        // no rigidbody is pushed, both of which the game's explosion does.
        Engine.Print($"Explosion at {explosionPosition}");
        foreach (var p in Object.FindObjectsOfType<PlayerControllerB>().Where(p => p.isPlayerControlled && !p.isPlayerDead))
        {
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            if (d < killRange) p.DamagePlayer(100, causeOfDeath: CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, causeOfDeath: CauseOfDeath.Blast);
        }
        foreach (var e in Object.FindObjectsOfType<EnemyAICollisionDetect>().Select(c => c.mainScript).Distinct().ToList())
            if (e != null && Vector3.Distance(e.transform.position, explosionPosition) < damageRange)
                e.HitEnemyOnLocalClient(6, (e.transform.position - explosionPosition).normalized);
    }
}
