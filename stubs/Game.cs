// Stand-in for the game's own classes (global namespace, as in the game): the members the plugin calls,
// and just enough behaviour of their own to play a run: a clock with waves, objectives, spawning,
// health, XP levels, revives and the stores offered. StandIn.Scene at the end builds a run.
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public enum EnemyType { Crab, Slime, Bat, Community_Crab, Community_CactusCrab, Pink_Slime, FrostGolem, MagmaImp, AlienPlasmaHoodlum }

public enum EnemySpawnRotation { Default }

public enum StoreType { CarouselHealth, CarouselTaskCheckpoint1, ArtifactShop }

public class RunConfiguration : Object
{
    public Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> EliteEnemies = new Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration>();
}

public class EliteEnemyConfiguration : Object
{
    public EnemyType[] Enemies;

    public EnemyType GetRandomEnemy() => Enemies[Random.Range(0, Enemies.Length)];
}

public class WaveConfiguration : Object
{
    public EnemyType[] Enemies;
}

/// <summary>The run's clock; the wave goes up every 60 seconds.</summary>
public class RunManager : NetworkBehaviour
{
    public float RunTime;
    public NetworkVariable<int> CurrentWave = new NetworkVariable<int>(1);
    public RunConfiguration Configuration, verdantMeadowsConfiguration, frozenAncientsConfiguration,
        pyrestormPitConfiguration, astralPlanesConfiguration;

    void Update()
    {
        RunTime += Time.deltaTime;
        CurrentWave.Value = 1 + (int)(RunTime / 60f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}

/// <summary>Objectives start at 300 s and every 300 s after; each lasts 60 s.</summary>
public class ObjectiveDirector : NetworkBehaviour
{
    public RunManager Run;

    public bool ObjectiveActive => Run.RunTime >= 300f && Run.RunTime % 300f < 60f;
    public float NextObjectiveTime => (Mathf.CeilToInt((Run.RunTime + 0.001f) / 300f)) * 300f;
}

public class ObjectiveSpawnPoint : MonoBehaviour { }

public class Enemy : NetworkBehaviour
{
    public EnemyType Type;
    public bool ImmuneToDespawning;

    public void SetOverrideImmuneToDespawning(bool immune) => ImmuneToDespawning = immune;
}

public class DamageInfo
{
    public float Damage;
}

public class TakeDamageOnLevelUpCurseDamageInfo : DamageInfo { }

public class HealthContainer : NetworkBehaviour
{
    public float Health, MaxHealth;

    public bool IsHealthZero() => Health <= 0f;

    public void RemoveHealth(float amount, DamageInfo info, bool fromServer) => Health = Mathf.Max(0f, Health - amount);
}

public class EnemyHealthContainer : HealthContainer
{
    public float BaseHealth;
    public bool IsBoss;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float CalculateMaxHealth() => BaseHealth;
}

public class PlayerHealthContainer : HealthContainer { }

/// <summary>A community crab's own lifetime: ending it removes the crab.</summary>
public class HuntTarget : NetworkBehaviour
{
    public void EndLifetime() => GetComponent<NetworkObject>().Despawn(true);
}

public class GameplayPlayer : NetworkBehaviour
{
    public PlayerHealthContainer HealthContainer;

    public Vector3 GetPosition() => transform.position;
}

public class EnemySpawner : NetworkBehaviour
{
    public Il2CppSystem.Collections.Generic.Dictionary<EnemyType, NetworkObject> enemyTypeToPrefab =
        new Il2CppSystem.Collections.Generic.Dictionary<EnemyType, NetworkObject>();
    public WaveConfiguration currentWave;

    /// <summary>A new enemy like the prefab, at full health, kept (health 0 once killed) until despawned.</summary>
    public NetworkObject SpawnEnemy(NetworkObject prefab, Vector3 position, EnemySpawnRotation rotation)
    {
        var type = prefab.GetComponent<Enemy>().Type;
        var go = new GameObject(type.ToString());
        go.transform.position = position;
        go.AddComponent<Enemy>().Type = type;
        var health = go.AddComponent<EnemyHealthContainer>();
        health.BaseHealth = prefab.GetComponent<EnemyHealthContainer>().BaseHealth;
        health.MaxHealth = health.Health = health.CalculateMaxHealth();
        if (type.ToString().StartsWith("Community_")) go.AddComponent<HuntTarget>();
        var obj = go.AddComponent<NetworkObject>();
        obj.Spawn();
        return obj;
    }

    public NetworkObject SpawnRandomEnemy(WaveConfiguration wave, Vector3 position) =>
        SpawnEnemy(enemyTypeToPrefab[wave.Enemies[Random.Range(0, wave.Enemies.Length)]], position, EnemySpawnRotation.Default);
}

public class PartyLevelState
{
    public float RequiredExperience;
}

/// <summary>XP fills levels of 100 XP times the level.</summary>
public class PartyLevelManager : NetworkBehaviour
{
    public int Level = 1;
    public float Experience;

    public PartyLevelState GetState() => new PartyLevelState { RequiredExperience = 100f * Level };

    public bool TryAddExperience(float amount)
    {
        Experience += amount;
        while (Experience >= 100f * Level) { Experience -= 100f * Level; Level++; }
        return true;
    }
}

public class ReviveManager : NetworkBehaviour
{
    public NetworkVariable<int> CurrentRevives = new NetworkVariable<int>(1);
    public int MaxRevives = 3;

    public int CalculateTotalRevives() => MaxRevives;
}

public class StoreManager : NetworkBehaviour
{
    public readonly System.Collections.Generic.List<StoreType> Offered = new System.Collections.Generic.List<StoreType>();

    public void OfferStoreToAllPlayers(StoreType type) => Offered.Add(type);
}

namespace StandIn
{
    /// <summary>Stand-in helper, no real API: sets up what the game's scenes hold.</summary>
    public static class Scene
    {
        static T Add<T>(string name, Vector3 position = default) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>The local player at the origin, full health, with a camera above.</summary>
        public static GameplayPlayer BuildPlayer()
        {
            var player = Add<GameplayPlayer>("Player");
            player.IsOwner = true;
            player.HealthContainer = player.gameObject.AddComponent<PlayerHealthContainer>();
            player.HealthContainer.MaxHealth = player.HealthContainer.Health = 100f;
            player.gameObject.AddComponent<NetworkObject>().Spawn();
            Add<Camera>("Main Camera", new Vector3(0f, 30f, 0f));
            return player;
        }

        /// <summary>A run on the host: the local player, the managers, four realms with an elite each,
        /// an enemy prefab per type, a wave and objective points.</summary>
        public static RunManager BuildRun()
        {
            BuildPlayer();
            var run = Add<RunManager>("RunManager");
            var elites = new[] { EnemyType.Pink_Slime, EnemyType.FrostGolem, EnemyType.MagmaImp, EnemyType.AlienPlasmaHoodlum };
            var realms = elites.Select(e => new RunConfiguration { EliteEnemies = { new EliteEnemyConfiguration { Enemies = new[] { e } } } }).ToArray();
            run.verdantMeadowsConfiguration = run.Configuration = realms[0];
            run.frozenAncientsConfiguration = realms[1];
            run.pyrestormPitConfiguration = realms[2];
            run.astralPlanesConfiguration = realms[3];

            var spawner = Add<EnemySpawner>("EnemySpawner");
            foreach (EnemyType type in System.Enum.GetValues(typeof(EnemyType)))
            {
                var prefab = Add<NetworkObject>("Prefab " + type);
                prefab.gameObject.SetActive(false);
                prefab.gameObject.AddComponent<Enemy>().Type = type;
                prefab.gameObject.AddComponent<EnemyHealthContainer>().BaseHealth = elites.Contains(type) ? 400f : 40f;
                spawner.enemyTypeToPrefab[type] = prefab;
            }
            spawner.currentWave = new WaveConfiguration { Enemies = new[] { EnemyType.Crab, EnemyType.Slime, EnemyType.Bat } };

            Add<PartyLevelManager>("PartyLevelManager");
            Add<ReviveManager>("ReviveManager");
            Add<StoreManager>("StoreManager");
            Add<ObjectiveDirector>("ObjectiveDirector").Run = run;
            for (var i = 0; i < 8; i++)
                Add<ObjectiveSpawnPoint>("ObjectivePoint", new Vector3(25f * Mathf.Cos(i * Mathf.PI / 4f), 0f, 25f * Mathf.Sin(i * Mathf.PI / 4f)));
            return run;
        }
    }
}
