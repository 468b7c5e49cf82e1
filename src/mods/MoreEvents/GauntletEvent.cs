/*
 * Runs a timed series of elite fights. Begin draws up to a configured number of elite types from
 * the realms' elite pools, then one elite at a time is spawned in a ring around the party and
 * polled each tick. A kill grants a revive reward, an elite that disappears without a kill just
 * ends its stage, and the next elite is spawned two seconds later. Tick returns null while
 * running, true after the last stage and false when time runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreEvents;

internal sealed class GauntletEvent : RunEvent
{
    public override string Key => "gauntlet";
    public override string Title => "Elite Gauntlet";
    public override Color Accent => Orange;
    public override int Weight => Plugin.GauntletWeight.Value;

    private readonly List<(EnemyType, int)> stages = new();
    private int stage;
    private Game.Tracked? current;
    private float spawnAt = -1f;
    private readonly List<string> rewards = new();

    /// <summary>
    /// At least 30 seconds, whatever is configured.
    /// </summary>
    private float Limit => Mathf.Max(30f, Plugin.GauntletTime.Value);
    public override float Length => Limit;

    public override void CallOff()
    {
        if (current != null)
        {
            Game.Despawn(current.Obj);
        }
    }

    protected override bool Begin()
    {
        var all = Game.EliteLists();
        if (all.Count == 0)
        {
            return false;
        }
        // Shuffles a copy of the realm pools (Fisher–Yates), which discards EliteLists'
        // current-realm-first order.
        var picks = new List<(int, Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration>)>(all);
        for (int i = picks.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (picks[i], picks[j]) = (picks[j], picks[i]);
        }

        // Allows 4 attempts per wanted elite, cycling through the shuffled realms, so there can be
        // fewer stages than asked for, and repeats are possible.
        int count = Mathf.Clamp(Plugin.GauntletElites.Value, 1, 8);
        for (int tries = 0; tries < count * 4 && stages.Count < count; tries++)
        {
            var (realm, pool) = picks[tries % picks.Count];
            EnemyType? chosen = Game.RandomEliteFrom(pool);
            if (chosen.HasValue)
            {
                stages.Add((chosen.Value, realm));
            }
        }
        if (stages.Count == 0)
        {
            return false;
        }
        // The event does not start if the first elite fails to spawn.
        return SpawnStage();
    }

    /// <summary>
    /// Spawns the current stage's elite 14 to 22 units from the party centre. Setting spawnAt to -1
    /// means no spawn is pending, and a failed spawn leaves current null.
    /// </summary>
    private bool SpawnStage()
    {
        var (type, _) = stages[stage];
        Game.SpawnTracked(type, Game.PointInRing(Game.PartyCentre(), 14f, 22f), out current);
        spawnAt = -1f;
        return current != null;
    }

    public override bool? Tick(float dt)
    {
        if (Elapsed >= Limit)
        {
            return false;
        }
        // A pending spawn that fails skips its stage and tries the next one a second later.
        if (spawnAt >= 0f)
        {
            if (Elapsed >= spawnAt)
            {
                if (!SpawnStage())
                {
                    stage++;
                    if (stage >= stages.Count)
                    {
                        return true;
                    }
                    spawnAt = Elapsed + 1f;
                }
            }
            return null;
        }
        Game.Fate fate = Game.FateOf(current);
        if (fate == Game.Fate.Alive)
        {
            return null;
        }
        if (fate == Game.Fate.Killed)
        {
            rewards.Add(Game.GiveRevive());
        }
        stage++;
        if (stage >= stages.Count)
        {
            return true;
        }
        // Waits two seconds before the next elite appears.
        spawnAt = Elapsed + 2f;
        return null;
    }

    public override void Fill(EventState s)
    {
        // Clamped so that after the last stage, when stage equals the count, the last elite is
        // still shown.
        int shown = Mathf.Min(stage, stages.Count - 1);
        var (type, realm) = stages[shown];
        s.Line = $"Elite {shown + 1}/{stages.Count}: {Pretty(type.ToString())} from {Game.RealmNames[Mathf.Clamp(realm, 0, 3)]}";
        s.Timer = Mathf.Max(0f, Limit - Elapsed);
        // Counts resolved stages: 2 of 4 gives 0.5.
        s.Progress = (float)stage / stages.Count;
        // The marker follows the elite only while no spawn is pending and the elite is unkilled
        // and still exists.
        if (spawnAt < 0f && current != null && !current.Dead && Game.Alive(current.Obj))
        {
            s.Markers.Add(new Marker
            {
                Kind = MarkerKind.Follow,
                NetId = current.Obj.NetworkObjectId,
                Icon = "sword",
                Color = Orange,
                Radius = 2.2f
            });
        }
    }

    public override string Finish(bool success)
    {
        // When any revive was granted, the summary shows only the revive count and hides XP
        // fallback labels; for example, two revives give "+2 revives".
        int revives = rewards.FindAll(r => r.StartsWith("+1 Revive")).Count;
        string got = revives > 0
            ? $"+{revives} revive{(revives > 1 ? "s" : "")}"
            : (rewards.Count > 0 ? string.Join(", ", rewards) : "no rewards");
        return success ? "Gauntlet cleared: " + got : $"Gauntlet failed ({stage}/{stages.Count}): {got}";
    }
}
