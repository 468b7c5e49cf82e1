/*
 * Gives the event code one place to reach game managers, players, enemies, navmesh positions and
 * rewards, with most calls catching exceptions and returning a neutral value instead. Manager
 * references come from a type search and are cached; after a failed search that type is not
 * searched again for one second of unscaled time, and the player list is rescanned at most every
 * half second, so these helpers are cheap to call every tick. Enemies are spawned through the
 * spawner's type-to-prefab map, and Track with FateOf lets a caller poll whether a spawned enemy
 * was killed or just vanished. Reward methods return a short label of what was granted, or an
 * empty string when nothing was.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MoreEvents;

internal static class Game
{
    private static RunManager? run;
    private static EnemySpawner? spawner;
    private static PartyLevelManager? party;
    private static ReviveManager? revives;
    private static StoreManager? store;
    private static ObjectiveDirector? objectives;
    /// <summary>
    /// Earliest unscaled time at which each manager type may be searched again after a miss; it is
    /// only read while that type's cache is empty.
    /// </summary>
    private static readonly Dictionary<Type, float> nextLookup = new();

    private static float nextPlayerScan;
    /// <summary>
    /// Cached result of the last player scan; each scan replaces it with a new list.
    /// </summary>
    private static List<GameplayPlayer> players = new();

    internal static bool Alive(UnityEngine.Object? o)
    {
        // Checks three things in order: a plain C# null, a wrapper flagged WasCollected, and
        // Unity's overloaded inequality, which treats destroyed objects as null.
        return o is not null && !o.WasCollected && o != null;
    }

    /// <summary>
    /// Returns the cached object while it is alive; otherwise searches the scene unless a recent
    /// miss is still cooling down. For example, after a miss at t=10.0 a call at 10.5 returns null
    /// without searching, and a call at 11.0 searches again.
    /// </summary>
    private static T? Find<T>(ref T? cache) where T : UnityEngine.Object
    {
        if (Alive(cache))
        {
            return cache;
        }
        if (nextLookup.TryGetValue(typeof(T), out float notBefore) && Time.unscaledTime < notBefore)
        {
            return null;
        }
        cache = UnityEngine.Object.FindObjectOfType<T>();
        if (!Alive(cache))
        {
            cache = null;
            nextLookup[typeof(T)] = Time.unscaledTime + 1f;
        }
        return cache;
    }

    /// <summary>
    /// Each property goes through Find with its own cache field, so each manager type has its own
    /// cache and cooldown.
    /// </summary>
    internal static RunManager? Run => Find(ref run);
    internal static EnemySpawner? Spawner => Find(ref spawner);
    internal static PartyLevelManager? Party => Find(ref party);
    internal static ReviveManager? Revives => Find(ref revives);
    internal static StoreManager? Store => Find(ref store);
    internal static ObjectiveDirector? Objectives => Find(ref objectives);

    /// <summary>
    /// True only while a NetworkManager exists, is listening and is the server; any exception reads
    /// as false.
    /// </summary>
    internal static bool IsServer
    {
        get
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.IsServer;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Same as IsServer without the server check, so clients that are connected also get true.
    /// </summary>
    internal static bool Listening
    {
        get
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the cached list itself, not a copy, so a caller that edits it changes the cache
    /// until the next scan. Only players whose IsSpawned is true are kept.
    /// </summary>
    internal static List<GameplayPlayer> Players()
    {
        if (Time.unscaledTime >= nextPlayerScan)
        {
            // The next scan time is set before the search, so the half-second interval counts from
            // the start of this scan.
            nextPlayerScan = Time.unscaledTime + 0.5f;
            var found = new List<GameplayPlayer>();
            foreach (GameplayPlayer p in UnityEngine.Object.FindObjectsOfType<GameplayPlayer>())
            {
                if (p != null && p.IsSpawned)
                {
                    found.Add(p);
                }
            }
            players = found;
        }
        // Between scans, players destroyed since the last scan are pruned here so callers never
        // see dead references.
        players.RemoveAll(p => !Alive(p));
        return players;
    }

    /// <summary>
    /// Prefers the player's HealthContainer and falls back to a child search that includes inactive
    /// objects; returns null when neither is alive or on any exception.
    /// </summary>
    internal static PlayerHealthContainer? HealthOf(GameplayPlayer p)
    {
        try
        {
            PlayerHealthContainer? h = p.HealthContainer;
            if (!Alive(h))
            {
                h = p.GetComponentInChildren<PlayerHealthContainer>(true);
            }
            return Alive(h) ? h : null;
        }
        catch
        {
            return null;
        }
    }

    internal static Vector3 PositionOf(GameplayPlayer p)
    {
        try
        {
            return p.GetPosition();
        }
        catch
        {
            // Falls back to the transform position when GetPosition throws.
            return p.transform.position;
        }
    }

    /// <summary>
    /// An inactive player counts as dead, a player with no health container found counts as alive,
    /// and any exception counts as dead.
    /// </summary>
    internal static bool IsAlive(GameplayPlayer p)
    {
        try
        {
            if (!p.gameObject.activeInHierarchy)
            {
                return false;
            }
            PlayerHealthContainer? h = HealthOf(p);
            return h == null || !h.IsHealthZero();
        }
        catch
        {
            return false;
        }
    }

    internal static List<Vector3> LivingPlayerPositions()
    {
        var positions = new List<Vector3>();
        foreach (GameplayPlayer p in Players())
        {
            if (IsAlive(p))
            {
                positions.Add(PositionOf(p));
            }
        }
        return positions;
    }

    /// <summary>
    /// Averages living players; if none are alive it averages every listed player, and with no
    /// players it returns the world origin. For example, living players at (0,0,0) and (10,0,4)
    /// give (5,0,2).
    /// </summary>
    internal static Vector3 PartyCentre()
    {
        var all = LivingPlayerPositions();
        if (all.Count == 0)
        {
            foreach (GameplayPlayer p in Players())
            {
                all.Add(PositionOf(p));
            }
        }
        if (all.Count == 0)
        {
            return Vector3.zero;
        }
        var centre = Vector3.zero;
        foreach (Vector3 v in all)
        {
            centre += v;
        }
        return centre / all.Count;
    }

    /// <summary>
    /// Returns the first listed player this peer owns, or null when none is listed yet.
    /// </summary>
    internal static GameplayPlayer? LocalPlayer()
    {
        foreach (GameplayPlayer p in Players())
        {
            if (p.IsOwner)
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>
    /// Ignores height: (0,5,0) and (3,0,4) are 5 apart.
    /// </summary>
    internal static float FlatDistance(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    /// <summary>
    /// Moves the point to the nearest navmesh position within range; if none is found or sampling
    /// throws, the input comes back unchanged.
    /// </summary>
    internal static Vector3 Snap(Vector3 p, float range = 12f)
    {
        try
        {
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, range, NavMesh.AllAreas))
            {
                return hit.position;
            }
        }
        catch
        {
        }
        return p;
    }

    /// <summary>
    /// Unlike Snap, this reports whether a navmesh point was found; an exception counts as found,
    /// with snapped left as the input point.
    /// </summary>
    internal static bool OnNavMesh(Vector3 p, float range, out Vector3 snapped)
    {
        snapped = p;
        try
        {
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, range, NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }
        }
        catch
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tries up to 12 random angle and distance pairs, accepting the first point that lies within 4
    /// units of the navmesh. If all 12 fail, it snaps the point min units along +x from the centre,
    /// using Snap's default range.
    /// </summary>
    internal static Vector3 PointInRing(Vector3 centre, float min, float max)
    {
        for (int tries = 0; tries < 12; tries++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float dist = UnityEngine.Random.Range(min, max);
            var candidate = centre + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            if (OnNavMesh(candidate, 4f, out Vector3 snapped))
            {
                return snapped;
            }
        }
        return Snap(centre + new Vector3(min, 0f, 0f));
    }

    /// <summary>
    /// Prefers an existing objective spawn point whose flat distance from the centre lies between
    /// min and max inclusive, chosen uniformly and then snapped. It falls back to PointInRing when
    /// none qualifies or the search throws.
    /// </summary>
    internal static Vector3 ObjectivePoint(Vector3 centre, float min, float max)
    {
        try
        {
            var near = new List<Vector3>();
            foreach (ObjectiveSpawnPoint sp in UnityEngine.Object.FindObjectsOfType<ObjectiveSpawnPoint>())
            {
                if (sp == null)
                {
                    continue;
                }
                float d = FlatDistance(sp.transform.position, centre);
                if (d >= min && d <= max)
                {
                    near.Add(sp.transform.position);
                }
            }
            if (near.Count > 0)
            {
                return Snap(near[UnityEngine.Random.Range(0, near.Count)]);
            }
        }
        catch
        {
        }
        return PointInRing(centre, min, max);
    }

    /// <summary>
    /// Returns null when there is no spawner, the type has no prefab entry, or the prefab is null;
    /// the position is snapped before spawning. Exceptions from SpawnEnemy are not caught here.
    /// </summary>
    internal static NetworkObject? Spawn(EnemyType type, Vector3 position)
    {
        EnemySpawner? sp = Spawner;
        if (sp == null)
        {
            return null;
        }
        Il2CppSystem.Collections.Generic.Dictionary<EnemyType, NetworkObject>? map = sp.enemyTypeToPrefab;
        if (map == null || !map.ContainsKey(type))
        {
            return null;
        }
        NetworkObject prefab = map[type];
        if (prefab == null)
        {
            return null;
        }
        return sp.SpawnEnemy(prefab, Snap(position), EnemySpawnRotation.Default);
    }

    /// <summary>
    /// Checks the same conditions Spawn needs, without spawning, and treats any exception as false.
    /// </summary>
    internal static bool CanSpawn(EnemyType type)
    {
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<EnemyType, NetworkObject>? map = Spawner?.enemyTypeToPrefab;
            return map != null && map.ContainsKey(type) && map[type] != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The spawner picks an enemy from its current wave configuration, so this does nothing while
    /// no wave is set; failures are logged as warnings.
    /// </summary>
    internal static void SpawnWaveEnemy(Vector3 position)
    {
        try
        {
            EnemySpawner? sp = Spawner;
            WaveConfiguration? wc = sp?.currentWave;
            if (sp == null || wc == null)
            {
                return;
            }
            sp.SpawnRandomEnemy(wc, Snap(position));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Spawning a wave enemy: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle for polling a spawned enemy. Dead latches once its health is seen at zero, so later
    /// polls keep reporting Killed even after the object is gone.
    /// </summary>
    internal sealed class Tracked
    {
        public NetworkObject Obj;
        public EnemyHealthContainer? Health;
        public bool Dead;
    }

    /// <summary>
    /// Returns null only for a null object. Finding the health container and turning on the
    /// despawn-immunity override are each attempted separately, so a failure in one leaves the
    /// other in place.
    /// </summary>
    internal static Tracked? Track(NetworkObject? o)
    {
        if (o == null)
        {
            return null;
        }
        var t = new Tracked { Obj = o };
        try
        {
            t.Health = o.GetComponentInChildren<EnemyHealthContainer>(true);
        }
        catch
        {
        }
        try
        {
            Enemy? enemy = o.GetComponentInChildren<Enemy>(true);
            if (enemy != null)
            {
                enemy.SetOverrideImmuneToDespawning(true);
            }
        }
        catch
        {
        }
        return t;
    }

    /// <summary>
    /// tracked is null whenever the spawn returned nothing.
    /// </summary>
    internal static NetworkObject? SpawnTracked(EnemyType type, Vector3 position, out Tracked? tracked)
    {
        NetworkObject? obj = Spawn(type, position);
        tracked = Track(obj);
        return obj;
    }

    internal enum Fate { Alive, Killed, Gone }

    /// <summary>
    /// Health is checked before spawn state, so a kill is recognized only if it is polled while the
    /// health container still exists; an enemy removed before that poll reports Gone. Any exception
    /// also reports Gone.
    /// </summary>
    internal static Fate FateOf(Tracked? t)
    {
        if (t == null)
        {
            return Fate.Gone;
        }
        if (t.Dead)
        {
            return Fate.Killed;
        }
        try
        {
            if (Alive(t.Health) && t.Health!.IsHealthZero())
            {
                t.Dead = true;
                return Fate.Killed;
            }
            if (!Alive(t.Obj) || !t.Obj.IsSpawned)
            {
                return Fate.Gone;
            }
            if (!t.Obj.gameObject.activeInHierarchy)
            {
                return Fate.Gone;
            }
        }
        catch
        {
            return Fate.Gone;
        }
        return Fate.Alive;
    }

    internal static void Despawn(NetworkObject? o)
    {
        try
        {
            // Despawn(true) also destroys the object; it is skipped for objects already destroyed
            // or despawned, and errors are ignored.
            if (Alive(o) && o!.IsSpawned)
            {
                o.Despawn(true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects every active enemy health container whose health is not zero, using the container's
    /// own transform position. An error on one object skips only that object.
    /// </summary>
    internal static List<Vector3> EnemyPositions()
    {
        var result = new List<Vector3>();
        foreach (EnemyHealthContainer h in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
        {
            try
            {
                if (h != null && h.gameObject.activeInHierarchy && !h.IsHealthZero())
                {
                    result.Add(h.transform.position);
                }
            }
            catch
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Indexed by the same world numbers 0 to 3 that ConfigFor accepts.
    /// </summary>
    internal static readonly string[] RealmNames = { "Verdant Meadows", "Frozen Ancients", "Pyrestorm Pit", "Astral Planes" };

    internal static RunConfiguration? ConfigFor(RunManager rm, int world)
    {
        // Any other world number gives null.
        return world switch
        {
            0 => rm.verdantMeadowsConfiguration,
            1 => rm.frozenAncientsConfiguration,
            2 => rm.pyrestormPitConfiguration,
            3 => rm.astralPlanesConfiguration,
            _ => null,
        };
    }

    /// <summary>
    /// Lists every world with a non-empty elite pool; the world whose native pointer matches the
    /// run's current configuration goes first and the rest keep world order. For example, if the
    /// current world is 2 and worlds 0, 2 and 3 have pools, the order is 2, 0, 3.
    /// </summary>
    internal static List<(int World, Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> Pool)> EliteLists()
    {
        var result = new List<(int, Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration>)>();
        RunManager? rm = Run;
        if (rm == null)
        {
            return result;
        }
        IntPtr current = IntPtr.Zero;
        try
        {
            // If the current configuration cannot be read, current stays zero.
            current = rm.Configuration?.Pointer ?? IntPtr.Zero;
        }
        catch
        {
        }
        for (int world = 0; world < 4; world++)
        {
            RunConfiguration? cfg = ConfigFor(rm, world);
            if (cfg?.EliteEnemies == null || cfg.EliteEnemies.Count == 0)
            {
                continue;
            }
            if (cfg.Pointer == current)
            {
                result.Insert(0, (world, cfg.EliteEnemies));
            }
            else
            {
                result.Add((world, cfg.EliteEnemies));
            }
        }
        return result;
    }

    /// <summary>
    /// Makes up to 6 draws: each picks a random configuration entry, skips nulls, asks it for a
    /// random enemy type, and returns the first type the spawner has a prefab for. Returns null if
    /// every draw fails or the list is empty.
    /// </summary>
    internal static EnemyType? RandomEliteFrom(Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> list)
    {
        for (int tries = 0; tries < 6 && list.Count > 0; tries++)
        {
            EliteEnemyConfiguration? cfg = list[UnityEngine.Random.Range(0, list.Count)];
            if (cfg == null)
            {
                continue;
            }
            EnemyType type = cfg.GetRandomEnemy();
            if (CanSpawn(type))
            {
                return type;
            }
        }
        return null;
    }

    internal static string GiveXp(float percentOfLevel)
    {
        try
        {
            PartyLevelManager? pl = Party;
            if (pl == null)
            {
                return "";
            }
            PartyLevelState state = pl.GetState();
            // The grant is a percentage of RequiredExperience and at least 1. For example, with
            // 250 required, 20 percent gives 50.
            float amount = Mathf.Max(1f, state.RequiredExperience * percentOfLevel / 100f);
            pl.TryAddExperience(amount);
            return $"+{Mathf.RoundToInt(percentOfLevel)}% XP";
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"XP reward: {ex.Message}");
            return "";
        }
    }

    internal static string GiveShop(StoreType type)
    {
        try
        {
            StoreManager? sm = Store;
            if (sm == null)
            {
                return "";
            }
            sm.OfferStoreToAllPlayers(type);
            // Only ArtifactShop is labelled as an artifact; every other store type reads as an
            // upgrade.
            return type == StoreType.ArtifactShop ? "Bonus artifact for everyone" : "Bonus upgrade for everyone";
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Shop reward: {ex.Message}");
            return "";
        }
    }

    internal static string GiveRevive()
    {
        try
        {
            ReviveManager? rv = Revives;
            // With no revive manager or value, 20 percent XP is given instead.
            if (rv?.CurrentRevives == null)
            {
                return GiveXp(20f);
            }
            int max = rv.CalculateTotalRevives();
            // A total of zero or less counts as no cap; at or above a positive cap, XP is given
            // instead with a note.
            if (max > 0 && rv.CurrentRevives.Value >= max)
            {
                return GiveXp(20f) + " (revives full)";
            }
            rv.CurrentRevives.Value = rv.CurrentRevives.Value + 1;
            // GauntletEvent counts rewards by this exact prefix.
            return "+1 Revive";
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Revive reward: {ex.Message}");
            return "";
        }
    }
}
