/*
 * Runs once, when the loader creates the plugin and calls Load. Every setting is first bound into
 * a static ConfigEntry field that the rest of the mod reads through Plugin. Then the Harmony
 * patches are applied, the Hud component is added and HostConfig is started. The settings come
 * first, so the static fields are set before any patch or the HUD is installed. Bind returns the
 * value already in the config file when the key is there and writes the default otherwise, so an
 * edited file takes effect on the next load.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace MoreEvents;

/// <summary>
/// The mod's entry point: binds the settings, patches the game and starts the HUD and host settings.
/// </summary>
[BepInPlugin(Guid, "MoreEvents", "1.0.0")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// One name serves as the plugin attribute's GUID, the Harmony id, HostConfig's id and the
    /// start of Net's message name, "MoreEvents.Event". The config file is named from the
    /// attribute's GUID, so changing this also moves the settings to a new file.
    /// </summary>
    internal const string Guid = "MoreEvents";

    /// <summary>
    /// It is static and hides the base instance Log, so static classes such as Net can log through
    /// Plugin.Log. It stays null until Load sets it.
    /// </summary>
    internal static new ManualLogSource Log;

    /// <summary>
    /// Each entry is assigned once in Load. Reading Value later gives the entry's current value
    /// rather than the default passed here.
    /// </summary>
    internal static ConfigEntry<float> SecondsBetween, RandomExtra;
    internal static ConfigEntry<bool> SkipDuringObjectives;
    internal static ConfigEntry<int> BountyWeight, HillWeight, SwarmWeight, EscortWeight, CursedWeight, GauntletWeight;
    internal static ConfigEntry<float> BountyTime, BountyEscapeBuff, HillTime, HillRadius, HillCapture, SwarmTime, SwarmXp,
                                       EscortTime, EscortDistance, EscortHealth, CursedTime, CursedStartRadius,
                                       CursedEndRadius, CursedDamage, GauntletTime;
    internal static ConfigEntry<int> SwarmCount, GauntletElites;
    internal static ConfigEntry<string> StartEventKey;

    public override void Load()
    {
        Log = base.Log;

        SecondsBetween = Config.Bind("General", "SecondsBetween", 150f, "Seconds from the end of one event to the start of the next (20 at least).");
        RandomExtra = Config.Bind("General", "RandomExtra", 60f, "Up to this many random seconds are added to that gap.");
        SkipDuringObjectives = Config.Bind("General", "SkipDuringObjectives", true, "Start an event only if it ends before the next objective; call it off when an objective or the boss starts.");

        BountyWeight = Config.Bind("Bounty", "Weight", 10, "How often Bounty is picked (0: never).");
        BountyTime = Config.Bind("Bounty", "Time", 60f, "Seconds to kill the marked enemy.");
        BountyEscapeBuff = Config.Bind("Bounty", "EscapeBuff", 25f, "If it escapes, the next wave's enemies get this much more health, in percent.");

        HillWeight = Config.Bind("Hill", "Weight", 10, "How often King of the Hill is picked (0: never).");
        HillTime = Config.Bind("Hill", "Time", 90f, "Seconds to capture the zone.");
        HillRadius = Config.Bind("Hill", "Radius", 6f, "Radius of the zone.");
        HillCapture = Config.Bind("Hill", "Capture", 20f, "Seconds one player needs inside the zone to capture it.");

        SwarmWeight = Config.Bind("Swarm", "Weight", 10, "How often Golden Swarm is picked (0: never).");
        SwarmTime = Config.Bind("Swarm", "Time", 45f, "Seconds to catch the golden crabs.");
        SwarmCount = Config.Bind("Swarm", "Count", 8, "How many golden crabs run loose.");
        SwarmXp = Config.Bind("Swarm", "Xp", 5f, "XP per crab caught, in percent of a level.");

        EscortWeight = Config.Bind("Escort", "Weight", 10, "How often Escort the Fungus is picked (0: never).");
        EscortTime = Config.Bind("Escort", "Time", 90f, "Seconds to bring the fungus to the flag.");
        EscortDistance = Config.Bind("Escort", "Distance", 30f, "How far the flag is.");
        EscortHealth = Config.Bind("Escort", "Health", 100f, "The fungus's health.");

        CursedWeight = Config.Bind("Cursed", "Weight", 10, "How often Cursed Ground is picked (0: never).");
        CursedTime = Config.Bind("Cursed", "Time", 45f, "Seconds the curse lasts.");
        CursedStartRadius = Config.Bind("Cursed", "StartRadius", 14f, "Radius of the safe circle at the start.");
        CursedEndRadius = Config.Bind("Cursed", "EndRadius", 5f, "Radius of the safe circle at the end.");
        CursedDamage = Config.Bind("Cursed", "Damage", 5f, "Health lost each second outside the circle, in percent of the maximum.");

        GauntletWeight = Config.Bind("Gauntlet", "Weight", 10, "How often Elite Gauntlet is picked (0: never).");
        GauntletTime = Config.Bind("Gauntlet", "Time", 150f, "Seconds to beat every elite.");
        GauntletElites = Config.Bind("Gauntlet", "Elites", 3, "How many elites come, one after another.");

        // The key is stored as a string, so any key name can be written in the file.
        StartEventKey = Config.Bind("Testing", "StartEventKey", "F8", "Key that starts an event at once, on the host (a key name such as F8).");

        // PatchAll applies every Harmony patch class in this assembly, with Guid as the owner id.
        new Harmony(Guid).PatchAll();
        // The HUD lives as a component on the loader's kept object, so it keeps getting frames
        // across scene changes.
        AddComponent<Hud>();
        HostConfig.Init(this, Guid, new[] { "Testing.*" }, null);
        Log.LogInfo("MoreEvents loaded.");
    }
}
