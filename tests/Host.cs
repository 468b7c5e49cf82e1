using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using MoreEvents;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreEvents.Tests;

/// <summary>
/// Joins the plugin to the stand-ins as the example does, once per test run (Harmony patches once),
/// and gives each test a fresh run on a listening host with the default settings.
/// </summary>
internal static class Host
{
    private static Dictionary<ConfigEntryBase, string> defaults;
    internal static ConfigFile Config;
    internal static NetworkManager Manager;
    internal static readonly StringWriter Log = new();
    internal static RunManager Run;
    internal static GameplayPlayer Player;

    internal static void Fresh()
    {
        if (defaults == null)
        {
            System.Console.SetOut(Log);
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);   // the plugin writes its file anew
            Manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Manager.Port = 0;
            Config = Loader.Load(typeof(Plugin).Assembly).Config;
            defaults = Config.ToDictionary(kv => kv.Value, kv => kv.Value.GetSerializedValue());
        }
        if (!Manager.IsServer)
        {
            Manager.Shutdown();
            Manager.Port = 0;
            Manager.StartHost();
        }
        Engine.Clear();
        foreach (var kv in defaults) kv.Key.SetSerializedValue(kv.Value);
        Engine.Frames(7f);   // the last test's banner fades
        Log.GetStringBuilder().Clear();
        Run = Scene.BuildRun();
        Player = Object.FindObjectOfType<GameplayPlayer>();
    }

    /// <summary>Only this event can be picked.</summary>
    internal static void Only(ConfigEntry<int> weight)
    {
        foreach (var w in new[] { Plugin.BountyWeight, Plugin.HillWeight, Plugin.SwarmWeight, Plugin.EscortWeight,
                                  Plugin.CursedWeight, Plugin.GauntletWeight })
            w.Value = w == weight ? 1 : 0;
    }

    /// <summary>Presses the test key once the Director has seen the run.</summary>
    internal static void StartEvent()
    {
        Engine.Frames(1.1f);
        Engine.Press(Key.F8);
        Engine.Frame();
    }

    internal static string Text(string name) =>
        Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == name)?.text;

    internal static int Drawn(string name) => Object.FindObjectsOfType<Image>().Count(i => i.name == name);

    internal static List<EnemyHealthContainer> Living() =>
        Object.FindObjectsOfType<EnemyHealthContainer>().Where(h => !h.IsHealthZero()).ToList();

    internal static void KillAll() => Living().ForEach(h => h.RemoveHealth(h.Health, new DamageInfo(), true));

    /// <summary>Spawns an enemy of the current wave as the game does, and gives its max health.</summary>
    internal static float WaveEnemyHealth()
    {
        var spawner = Object.FindObjectOfType<EnemySpawner>();
        return spawner.SpawnRandomEnemy(spawner.currentWave, Vector3.zero).GetComponent<EnemyHealthContainer>().MaxHealth;
    }

    internal static List<StoreType> Offered => Object.FindObjectOfType<StoreManager>().Offered;

    internal static void Move(Vector3 p) => Player.transform.position = p;
}
