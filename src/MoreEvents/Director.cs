using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoreEvents;

/// <summary>
/// Picks, runs, and wraps up community events, one at a time.
/// Also reads the test keybinds.
/// </summary>
internal static class Director
{
    internal const int PhaseLive = 0;
    internal const int PhaseWon = 1;
    internal const int PhaseEnded = 2;

    private static RunEvent active;
    private static nint runPtr;
    private static float nextAt = -1f;
    // Events that just refused to start (the arena vanished, say) are benched until
    // another event starts, so the shuffle tries something else instead of the same one.
    private static readonly HashSet<string> failedToStart = new();
    private static float nextPublish;
    private static bool startedBesideObjective;
    private static float nextWaitLog;

    internal static bool Running => active != null;

    internal static void Reset()
    {
        Spacing.Reset();
        active = null;
        nextAt = -1f;
        runPtr = IntPtr.Zero;
        failedToStart.Clear();
    }

    /// <summary>
    /// Builds fresh instances on every call, so a started event never carries state from an earlier
    /// one.
    /// </summary>
    private static List<RunEvent> All() => new List<RunEvent>
    {
        new BountyEvent(),
        new HillEvent(),
        new SwarmEvent(),
        new EscortEvent(),
        new CursedEvent(),
        new GauntletEvent(),
    };

    // Called when a main-quest objective or the boss fight starts while one of our
    // events is mid-way.
    private static void CallOff(float runTime)
    {
        var e = active;
        try { e.CallOff(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{e.Title} (call off): {ex.Message}"); }

        // Clear the banner and tell the HUD why it vanished.
        Publish(PhaseEnded, "Called off: the realm's own challenge has begun.");

        Plugin.Log.LogInfo($"Event called off: {e.Title} (an objective or the boss started).");
        active = null;
        // Half the usual gap, 20 at least: SecondsBetween 60 gives 30 seconds; 10 gives 10.
        nextAt = runTime + Mathf.Max(20f, Plugin.SecondsBetween.Value) * 0.5f;
    }

    private static void StartRandom(float runTime, bool forced)
    {
        var pool = All().FindAll(e => e.Weight > 0 && !failedToStart.Contains(e.Key));
        if (pool.Count == 0)
        {
            nextAt = runTime + 30f;
            // Every event is benched or weightless; unbench them all so the next try in 30 seconds
            // has the full list.
            failedToStart.Clear();
            return;
        }

        var total = 0;
        foreach (var e in pool) total += e.Weight;
        var roll = UnityEngine.Random.Range(0, total);
        RunEvent pick = pool[0];
        foreach (var e in pool)
        {
            // Walks cumulative weights; with weights 3 and 1, total is 4, rolls 0–2 pick the first
            // and roll 3 picks the second.
            if (roll < e.Weight) { pick = e; break; }
            roll -= e.Weight;
        }

        // Never hand out two event rewards inside one objective window: require room
        // for the whole event before this one is allowed to start at all.
        if (!forced && Plugin.SkipDuringObjectives.Value &&
            !Spacing.ClearFor(runTime, pick.Length))
        {
            // Recheck in 5 seconds; the wait reason is logged at most once a minute.
            nextAt = runTime + 5f;
            if (Time.unscaledTime >= nextWaitLog)
            {
                nextWaitLog = Time.unscaledTime + 60f;
                Plugin.Log.LogInfo($"Next event waits: {Spacing.Reason}.");
            }
            return;
        }

        bool started;
        try { started = pick.Start(); }
        catch (Exception e)
        { Plugin.Log.LogError($"Starting {pick.Title}: {e}"); started = false; }

        if (!started)
        {
            Plugin.Log.LogWarning($"{pick.Title} couldn't start here; trying another event soon.");
            failedToStart.Add(pick.Key);
            nextAt = runTime + 5f;
            return;
        }

        failedToStart.Clear();
        active = pick;
        // An event that began while an objective was already running is not called off by that
        // objective.
        startedBesideObjective = Spacing.ObjectiveRunning(runTime);
        Plugin.Log.LogInfo($"Event started: {pick.Title}.");
        Publish(PhaseLive, "");
    }

    private static void Finish(bool success, float runTime)
    {
        var e = active;
        string result;
        try { result = e.Finish(success); }
        catch (Exception ex) { Plugin.Log.LogError($"{e.Title} rewards: {ex}"); result = ""; }

        // Publish reads active, so it must run before active is cleared below, or the HUD never
        // gets the result.
        Publish(success ? PhaseWon : PhaseEnded, result);

        Plugin.Log.LogInfo($"Event {(success ? "won" : "lost")}: {e.Title}. {result}");
        active = null;
        nextAt = runTime + Gap();
    }

    // The wait between events: SecondsBetween (20 at least) and up to RandomExtra more.
    private static float Gap() => Mathf.Max(20f, Plugin.SecondsBetween.Value)
                                + UnityEngine.Random.Range(0f, Mathf.Max(0f, Plugin.RandomExtra.Value));

    /// <summary>
    /// Runs on the host each frame: starts events when their time comes (or on the test key),
    /// ticks the live one, and calls it off when the realm's own challenge begins.
    /// </summary>
    internal static void Tick()
    {
        if (!Game.IsServer) return;
        var run = Game.Run;
        if (run == null) return;
        // A different run pointer means a new run, so all per-run state is wiped before use.
        if (run.Pointer != runPtr)
        {
            Reset();
            runPtr = run.Pointer;
        }

        var runTime = run.RunTime;
        // A negative nextAt marks "unscheduled"; the first event waits a full gap from now.
        if (nextAt < 0f) nextAt = runTime + Gap();

        if (active == null)
        {
            // The test key passes forced, which skips the objective spacing check.
            if (Pressed(Plugin.StartEventKey.Value)) StartRandom(runTime, true);
            else if (runTime >= nextAt) StartRandom(runTime, false);
            return;
        }

        if (Plugin.SkipDuringObjectives.Value && !startedBesideObjective && Spacing.ObjectiveRunning(runTime))
        {
            CallOff(runTime);
            return;
        }

        bool? outcome;
        // A throw counts as a loss, so the broken event is finished instead of ticking again.
        try { outcome = active.Tick(Time.deltaTime); }
        catch (Exception ex) { Plugin.Log.LogError($"{active.Title}: {ex}"); outcome = false; }

        if (outcome.HasValue) Finish(outcome.Value, runTime);
        else if (Time.unscaledTime >= nextPublish)
        {
            // Live state is sent at most twice a second.
            nextPublish = Time.unscaledTime + 0.5f;
            Publish(PhaseLive, "");
        }
    }

    /// <summary>
    /// Fills in the state the HUD draws and hands it to the net layer.
    /// </summary>
    private static void Publish(int phase, string result)
    {
        var e = active;
        if (e == null) return;

        var s = new EventState { Key = e.Key, Title = e.Title, Accent = e.Accent, Phase = phase, Result = result };
        // Only live events fill extra state; won or ended states carry just the result text.
        try { if (phase == PhaseLive) e.Fill(s); }
        catch (Exception ex) { Plugin.Log.LogError($"{e.Title} state: {ex.Message}"); }
        Net.Publish(s);
    }

    private static bool Pressed(string keyName)
    {
        try
        {
            var kb = Keyboard.current;
            if (kb is null || string.IsNullOrEmpty(keyName)) return false;
            // Case-insensitive; Key.None is rejected because it maps to no key.
            if (!Enum.TryParse(keyName, true, out Key key) || key == Key.None) return false;
            var control = kb[key];
            return control is not null && control.wasPressedThisFrame;
        }
        catch { return false; }   // bad key name or no usable keyboard: just no keybind
    }
}
