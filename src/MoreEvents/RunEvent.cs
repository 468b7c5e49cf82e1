using System.Collections.Generic;
using UnityEngine;

namespace MoreEvents;

/// <summary>
/// A community event: started by the Director, ticked until it is won or lost,
/// then finished with its reward or penalty.
/// </summary>
internal abstract class RunEvent
{
    protected static readonly Color Gold = new(1f, 0.82f, 0.25f);
    protected static readonly Color Red = new(1f, 0.30f, 0.25f);
    protected static readonly Color Green = new(0.45f, 1f, 0.45f);
    protected static readonly Color Purple = new(0.75f, 0.35f, 1f);
    protected static readonly Color Orange = new(1f, 0.60f, 0.20f);
    protected static readonly Color White = new(0.95f, 0.95f, 0.95f);

    protected float Started;

    public abstract string Key { get; }
    public abstract string Title { get; }
    public abstract Color Accent { get; }
    public abstract int Weight { get; }

    /// <summary>
    /// Does the event's actual work (spawning). Returns false when there is nowhere
    /// to put it, in which case the Director picks something else.
    /// </summary>
    protected abstract bool Begin();
    public bool Start()
    {
        Started = Time.time;
        return Begin();
    }

    /// <summary>
    /// Returns true when the event is won, false when it is lost, and null while it
    /// is still running.
    /// </summary>
    public abstract bool? Tick(float dt);

    protected float Elapsed => Time.time - Started;

    /// <summary>
    /// Seconds the event needs free at the start if it is to run without overlapping
    /// a main-quest task. Each event knows its own timer, so it knows its own room.
    /// </summary>
    public virtual float Length => 75f;

    /// <summary>
    /// Describes the event for the HUD: what to show, how much time is left,
    /// and where its markers are.
    /// </summary>
    public abstract void Fill(EventState s);

    /// <summary>
    /// Pays out (or penalises) and returns the text to show when the event ends.
    /// </summary>
    public abstract string Finish(bool success);

    /// <summary>
    /// Cleans up when the event is called off early; events that spawned something
    /// remove it here.
    /// </summary>
    public virtual void CallOff() { }

    /// <summary>
    /// "Pink_Slime" to "Pink Slime", "AlienPlasmaHoodlum" to "Alien Plasma Hoodlum".
    /// </summary>
    protected static string Pretty(string id)
    {
        if (string.IsNullOrEmpty(id)) return "?";
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < id.Length; i++)
        {
            var c = id[i];
            if (c == '_') { sb.Append(' '); continue; }
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(id[i - 1]) && id[i - 1] != '_') sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>Hunt the marked enemy down before it is gone.</summary>
internal sealed class BountyEvent : RunEvent
{
    public override string Key => "bounty";
    public override string Title => "Bounty";
    public override Color Accent => Red;
    public override int Weight => Plugin.BountyWeight.Value;
    private float Limit => Mathf.Max(10f, Plugin.BountyTime.Value);
    public override float Length => Limit;

    private Game.Tracked target;
    private string name = "";

    public override void CallOff()
    {
        if (target != null) Game.Despawn(target.Obj);
    }

    protected override bool Begin()
    {
        EnemyType? pick = null;

        foreach (var (_, list) in Game.EliteLists())
        {
            pick = Game.RandomEliteFrom(list);
            if (pick.HasValue) break;
        }

        if (!pick.HasValue)
        {
            // Fallback: a plain crab.
            if (Game.CanSpawn(EnemyType.Crab)) pick = EnemyType.Crab;
            else return false;
        }

        Game.SpawnTracked(pick.Value, Game.PointInRing(Game.PartyCentre(), 14f, 22f), out target);
        name = Pretty(pick.Value.ToString());
        return target != null;
    }

    public override void Fill(EventState s)
    {
        s.Line = $"Kill the marked {name} before it escapes!";
        s.Timer = Mathf.Max(0f, Limit - Elapsed);
        if (!target.Dead && Game.Alive(target.Obj))
            s.Markers.Add(new Marker { Kind = MarkerKind.Follow, NetId = target.Obj.NetworkObjectId,
                                       Icon = "skull", Color = Red, Radius = 2.2f });
    }

    public override string Finish(bool success)
    {
        if (success) return Game.GiveShop(StoreType.CarouselHealth);

        // No escape penalty configured: nothing more to announce.
        var pct = Mathf.Max(0f, Plugin.BountyEscapeBuff.Value);
        if (pct <= 0f) return "It got away.";

        WaveBuff.Arm(pct);
        return $"It got away: next wave's enemies have +{pct:0}% health";
    }

    public override bool? Tick(float dt)
    {
        var fate = Game.FateOf(target);
        if (fate == Game.Fate.Killed) return true;
        if (fate == Game.Fate.Gone) return false;
        if (Elapsed >= Limit) { Game.Despawn(target.Obj); return false; }
        return null;
    }
}

/// <summary>Stand in the zone.</summary>
internal sealed class HillEvent : RunEvent
{
    public override string Key => "hill";
    public override string Title => "King of the Hill";
    public override Color Accent => Gold;
    public override int Weight => Plugin.HillWeight.Value;
    private float Limit => Mathf.Max(15f, Plugin.HillTime.Value);
    public override float Length => Limit;
    private float Radius => Mathf.Clamp(Plugin.HillRadius.Value, 2f, 20f);

    private Vector3 zone;
    private float progress;          // 0..1
    private float nextSpawn;
    private int inside;
    private int spawned;

    protected override bool Begin()
    {
        zone = Game.ObjectivePoint(Game.PartyCentre(), 14f, 35f);
        return true;
    }

    public override void Fill(EventState s)
    {
        s.Line = inside > 0 ? $"Holding the zone ({inside} inside)" : "Stand in the zone to claim it!";
        s.Timer = Mathf.Max(0f, Limit - Elapsed);
        s.Progress = progress;
        s.Markers.Add(new Marker { Kind = MarkerKind.Ring, Pos = zone, Radius = Radius,
                                   Color = inside > 0 ? Gold : White, Icon = "crown" });
    }

    public override string Finish(bool success)
    {
        if (!success) return "The zone was lost.";
        return Game.GiveShop(StoreType.CarouselHealth);
    }

    public override bool? Tick(float dt)
    {
        inside = 0;
        foreach (var p in Game.LivingPlayerPositions())
            if (Game.FlatDistance(p, zone) <= Radius) inside++;

        var capture = Mathf.Max(3f, Plugin.HillCapture.Value);
        if (inside > 0)
            // More players inside capture it a little faster.
            progress += dt * (1f + 0.5f * (inside - 1)) / capture;
        else
            progress -= dt / (capture * 1.6f);   // an empty zone slips away
        progress = Mathf.Clamp01(progress);

        // Pressure from outside the zone: one enemy every 2.5 seconds, up to 20.
        if (Elapsed >= nextSpawn && spawned < 20)
        {
            nextSpawn = Elapsed + 2.5f;
            Game.SpawnWaveEnemy(Game.PointInRing(zone, Radius + 6f, Radius + 12f));
            spawned++;
        }

        if (progress >= 1f) return true;
        if (Elapsed >= Limit) return false;
        return null;
    }
}

/// <summary>Kill a handful of loose gold crabs.</summary>
internal sealed class SwarmEvent : RunEvent
{
    public override string Key => "swarm";
    public override string Title => "Golden Swarm";
    public override Color Accent => Gold;
    public override int Weight => Plugin.SwarmWeight.Value;
    private float Limit => Mathf.Max(10f, Plugin.SwarmTime.Value);
    public override float Length => Limit;

    private readonly List<Game.Tracked> crabs = new();
    private readonly List<bool> done = new();
    private int caught;
    private int total;

    public override void CallOff()
    {
        for (var i = 0; i < crabs.Count; i++)
        {
            if (done[i]) continue;
            done[i] = true;
            EndCrab(crabs[i]);
        }
    }

    protected override bool Begin()
    {
        EnemyType type;
        if (Game.CanSpawn(EnemyType.Community_CactusCrab)) type = EnemyType.Community_CactusCrab;
        else if (Game.CanSpawn(EnemyType.Community_Crab)) type = EnemyType.Community_Crab;
        else return false;

        var centre = Game.PartyCentre();
        var n = Mathf.Clamp(Plugin.SwarmCount.Value, 1, 20);
        for (var i = 0; i < n; i++)
        {
            Game.SpawnTracked(type, Game.PointInRing(centre, 8f, 28f), out var crab);
            if (crab != null) { crabs.Add(crab); done.Add(false); }
        }
        total = crabs.Count;
        return total > 0;
    }

    public override bool? Tick(float dt)
    {
        var alive = 0;
        for (var i = 0; i < crabs.Count; i++)
        {
            if (done[i]) continue;
            var fate = Game.FateOf(crabs[i]);
            if (fate == Game.Fate.Killed)
            {
                done[i] = true; caught++;
                Game.GiveXp(Mathf.Max(0f, Plugin.SwarmXp.Value));
                EndCrab(crabs[i]);
            }
            else if (fate == Game.Fate.Gone)
                done[i] = true;          // managed to scoot off before we got it
            else
                alive++;
        }
        if (alive == 0) return caught == total;   // (8 of 10 is still not "all")
        if (Elapsed >= Limit)
        {
            for (var i = 0; i < crabs.Count; i++)
                if (!done[i]) { done[i] = true; EndCrab(crabs[i]); }
            return caught == total;
        }
        return null;
    }

    /// <summary>
    /// Ends a crab through its own HuntTarget lifetime, falling back to a plain
    /// despawn when it has none.
    /// </summary>
    private static void EndCrab(Game.Tracked c)
    {
        try
        {
            var hunt = Game.Alive(c.Obj) ? c.Obj.GetComponentInChildren<HuntTarget>(true) : null;
            if (hunt != null) { hunt.EndLifetime(); return; }
        }
        catch { }
        Game.Despawn(c.Obj);
    }

    public override void Fill(EventState s)
    {
        s.Line = $"Catch the golden crabs! {caught}/{total}";
        s.Timer = Mathf.Max(0f, Limit - Elapsed);
        s.Progress = total > 0 ? (float)caught / total : 0;
        for (var i = 0; i < crabs.Count; i++)
            if (!done[i] && Game.Alive(crabs[i].Obj))
                s.Markers.Add(new Marker { Kind = MarkerKind.Follow, NetId = crabs[i].Obj.NetworkObjectId,
                                           Icon = "crab", Color = Gold, Radius = 0f });
    }

    public override string Finish(bool success)
    {
        // The XP was already paid per crab as it went down (see Tick); say what the
        // round was worth there rather than promising a payout that never comes.
        var result = $"{caught}/{total} caught (+{Plugin.SwarmXp.Value * caught:0}% XP)";
        if (!success) return result;
        return result + ". " + Game.GiveShop(StoreType.CarouselTaskCheckpoint1);
    }
}

/// <summary>Guard the allied fungus until it reaches the flag.</summary>
internal sealed class EscortEvent : RunEvent
{
    public override string Key => "escort";
    public override string Title => "Escort the Fungus";
    public override Color Accent => Green;
    public override int Weight => Plugin.EscortWeight.Value;
    private float Limit => Mathf.Max(20f, Plugin.EscortTime.Value);
    public override float Length => Limit;

    private const float EscortRange = 7f;
    private const float AttackRange = 4.5f;
    private const float Speed = 2.2f;

    private Vector3 pos;
    private Vector3 start;          // where the walk began, for the progress bar
    private Vector3 dest;
    private float health;
    private float maxHealth;
    private float nextScan;
    private float nextSpawn;
    private List<Vector3> enemies = new();
    private int escorts;
    private int attackers;
    private int spawned;

    protected override bool Begin()
    {
        var home = Game.PartyCentre();
        start = pos = Game.PointInRing(home, 4f, 8f);
        var distance = Mathf.Max(15f, Plugin.EscortDistance.Value);
        dest = Game.ObjectivePoint(start, distance * 0.8f, distance * 1.3f);
        if (Game.FlatDistance(dest, start) < distance * 0.5f)
            dest = Game.PointInRing(start, distance * 0.8f, distance * 1.1f);
        maxHealth = health = Mathf.Max(10f, Plugin.EscortHealth.Value);
        return true;
    }

    public override void Fill(EventState s)
    {
        var pct = Mathf.CeilToInt(Mathf.Max(0f, health) / maxHealth * 100f);
        s.Line = $"{(escorts > 0 ? "Escorting the fungus" : "The fungus waits for you")}  -  health {pct}%"
               + (attackers > 0 ? "  (under attack!)" : "");
        s.Timer = Mathf.Max(0f, Limit - Elapsed);
        var gap = Game.FlatDistance(start, dest);
        s.Progress = gap > 0.1f ? Mathf.Clamp01(1f - Game.FlatDistance(pos, dest) / gap) : 1f;
        var aura = attackers > 0 ? Red : escorts > 0 ? Green : White;
        s.Markers.Add(new Marker { Kind = MarkerKind.Ring, Pos = pos, Radius = EscortRange,
                                   Color = aura, Icon = "mushroom" });
        s.Markers.Add(new Marker { Kind = MarkerKind.Ring, Pos = dest, Radius = 2.5f,
                                   Color = Green, Icon = "flag" });
    }

    public override string Finish(bool success)
    {
        if (!success) return health <= 0f ? "The fungus was eaten." : "Out of time.";
        return Game.GiveShop(StoreType.CarouselTaskCheckpoint1);
    }

    public override bool? Tick(float dt)
    {
        if (Elapsed >= nextScan)
        {
            nextScan = Elapsed + 0.4f;
            enemies = Game.EnemyPositions();
            escorts = 0;
            foreach (var p in Game.LivingPlayerPositions())
                if (Game.FlatDistance(p, pos) <= EscortRange) escorts++;
        }

        attackers = 0;
        foreach (var e in enemies)
            if (Game.FlatDistance(e, pos) <= AttackRange) attackers++;
        health -= Mathf.Min(attackers, 8) * 5f * dt;          // a pack hurts more, to a point

        if (escorts > 0)
        {
            var to = dest - pos;
            to.y = 0f;
            var speed = Speed * (1f + 0.15f * (escorts - 1)) * dt;   // team support
            if (to.magnitude <= speed) pos = new Vector3(dest.x, pos.y, dest.z);
            else pos += to.normalized * speed;
        }

        if (Elapsed >= nextSpawn && spawned < 16)
        {
            nextSpawn = Elapsed + 5f;
            for (var i = 0; i < 2; i++)
            {
                Game.SpawnWaveEnemy(Game.PointInRing(pos, 10f, 14f));
                spawned++;
            }
        }

        if (Game.FlatDistance(pos, dest) < 1.5f) return true;
        if (health <= 0f) return false;
        if (Elapsed >= Limit) return false;
        return null;
    }
}

/// <summary>Stand in the safe circle while the ground eats everything else.</summary>
internal sealed class CursedEvent : RunEvent
{
    public override string Key => "cursed";
    public override string Title => "Cursed Ground";
    public override Color Accent => Purple;
    public override int Weight => Plugin.CursedWeight.Value;
    private float Duration => Mathf.Max(10f, Plugin.CursedTime.Value);
    public override float Length => Duration;

    private Vector3 from;
    private Vector3 to;

    protected override bool Begin()
    {
        from = Game.PartyCentre();
        to = Game.PointInRing(from, 6f, 16f);
        return true;
    }

    private float T => Mathf.Clamp01(Elapsed / Duration);
    private Vector3 Centre => Vector3.Lerp(from, to, T);
    private float Radius => Mathf.Lerp(Mathf.Max(4f, Plugin.CursedStartRadius.Value),
                                       Mathf.Max(2f, Plugin.CursedEndRadius.Value),
                                       Mathf.SmoothStep(0f, 1f, T));

    public override bool? Tick(float dt)
    {
        // Nothing to fight: lasting until the end is the win.
        if (Elapsed >= Duration) return true;
        return null;
    }

    public override void Fill(EventState s)
    {
        s.Line = "The ground is cursed! Stay inside the circle.";
        s.Timer = Mathf.Max(0f, Duration - Elapsed);
        s.Progress = T;
        // Dps tells the HUD how hard the ground outside the circle bites.
        s.Markers.Add(new Marker { Kind = MarkerKind.Safe, Pos = Centre, Radius = Radius, Color = Purple,
                                   Dps = Mathf.Max(0f, Plugin.CursedDamage.Value) });
    }

    public override string Finish(bool success) => "Survived the curse: " + Game.GiveXp(50f);
}
