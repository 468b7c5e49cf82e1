using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using static MoreEvents.Tests.Host;
using Object = UnityEngine.Object;

namespace MoreEvents.Tests;

/// <summary>One test for each job of the design, through the plugin as Plugin.Load joins it.</summary>
public class JobTests
{
    public JobTests() => Fresh();

    [Fact]
    public void Load_WritesEveryEntryAndStartsTheHudAndHostSettings()
    {
        var file = File.ReadAllText("BepInEx/config/MoreEvents.cfg");
        Assert.Equal(27, Config.Count());
        foreach (var kv in Config) Assert.Contains($"{kv.Key.Key} = {kv.Value.GetSerializedValue()}", file);
        Assert.Contains("StartEventKey = F8", file);
        Assert.NotNull(Object.FindObjectOfType<Hud>());
        Assert.NotNull(Object.FindObjectOfType<HostConfigRunner>());
    }

    [Fact]
    public void Schedule_StartsAnEventOneGapIntoTheRun()
    {
        Plugin.SecondsBetween.Value = 20f;
        Plugin.RandomExtra.Value = 0f;
        Only(Plugin.HillWeight);
        Engine.Frames(18f);
        Assert.Null(Text("Title"));
        Engine.Frames(4f);
        Assert.Equal("KING OF THE HILL", Text("Title"));
    }

    [Fact]
    public void TestKey_StartsAnEventAtOnceEvenBesideAnObjective()
    {
        Run.RunTime = 295f;
        StartEvent();
        Assert.NotNull(Text("Title"));
        Assert.Contains("Event started", Log.ToString());
    }

    [Fact]
    public void Spacing_WaitsForRoomAndCallsOffWhenAnObjectiveStarts()
    {
        Only(Plugin.BountyWeight);
        Plugin.SecondsBetween.Value = 20f;
        Plugin.RandomExtra.Value = 0f;
        Run.RunTime = 250f;
        Engine.Frames(25f);
        Assert.Null(Text("Title"));
        Assert.Contains("Next event waits: the next objective is in", Log.ToString());

        Run.RunTime = 280f;
        StartEvent();
        Assert.Equal("BOUNTY", Text("Title"));
        Engine.Frames(20f);
        Assert.Equal("BOUNTY  FAILED", Text("Title"));
        Assert.Equal("Called off: the realm's own challenge has begun.", Text("Line"));
        Assert.Empty(Living());
    }

    [Fact]
    public void Bounty_KillPaysAShopAndEscapeBuffsTheNextWave()
    {
        Only(Plugin.BountyWeight);
        StartEvent();
        KillAll();
        Engine.Frame();
        Assert.Equal("BOUNTY  COMPLETE!", Text("Title"));
        Assert.Equal(new[] { StoreType.CarouselHealth }, Offered);

        Plugin.BountyTime.Value = 10f;
        Engine.Frames(7f);
        StartEvent();
        Engine.Frames(10f);
        Assert.Equal("It got away: next wave's enemies have +25% health", Text("Line"));
        Run.RunTime = 61f;
        Engine.Frame();
        Assert.Equal(50f, WaveEnemyHealth());
        Run.RunTime = 121f;
        Engine.Frame();
        Assert.Equal(40f, WaveEnemyHealth());
    }

    [Fact]
    public void Hill_HoldingTheZonePaysAShop()
    {
        Only(Plugin.HillWeight);
        Plugin.HillCapture.Value = 3f;
        StartEvent();
        Move(Net.Current.Markers[0].Pos);
        Engine.Frames(3.5f);
        Assert.Equal("KING OF THE HILL  COMPLETE!", Text("Title"));
        Assert.Equal(new[] { StoreType.CarouselHealth }, Offered);
    }

    [Fact]
    public void Swarm_CatchingEveryCrabPaysXpAndAShop()
    {
        Only(Plugin.SwarmWeight);
        StartEvent();
        Assert.Equal(8, Living().Count(h => h.GetComponent<HuntTarget>() != null));
        KillAll();
        Engine.Frame();
        Assert.Equal("GOLDEN SWARM  COMPLETE!", Text("Title"));
        Assert.Equal("8/8 caught (+40% XP). Bonus upgrade for everyone", Text("Line"));
        Assert.Equal(40f, Object.FindObjectOfType<PartyLevelManager>().Experience, 3);
        Assert.Equal(new[] { StoreType.CarouselTaskCheckpoint1 }, Offered);
    }

    [Fact]
    public void Escort_FungusReachesTheFlagWhilePlayersStayNear()
    {
        Only(Plugin.EscortWeight);
        Plugin.EscortDistance.Value = 15f;
        StartEvent();
        for (var t = 0f; t < 20f && Text("Title") == "ESCORT THE FUNGUS"; t += Engine.FrameSeconds)
        {
            Move(Net.Current.Markers[0].Pos);
            KillAll();
            Engine.Frame();
        }
        Assert.Equal("ESCORT THE FUNGUS  COMPLETE!", Text("Title"));
        Assert.Equal(new[] { StoreType.CarouselTaskCheckpoint1 }, Offered);
    }

    [Fact]
    public void Cursed_OutsideTheCircleHurtsAndSurvivingPaysXp()
    {
        Only(Plugin.CursedWeight);
        Plugin.CursedTime.Value = 10f;
        StartEvent();
        Move(new Vector3(100f, 0f, 100f));
        Engine.Frames(2f);
        Assert.Contains("Outside the safe circle!", Text("Line"));
        Assert.InRange(Player.HealthContainer.Health, 85f, 95f);
        Engine.Frames(8f);
        Assert.Equal("Survived the curse: +50% XP", Text("Line"));
        Assert.Equal(50f, Object.FindObjectOfType<PartyLevelManager>().Experience, 3);
    }

    [Fact]
    public void Gauntlet_EachEliteKilledGivesARevive()
    {
        Only(Plugin.GauntletWeight);
        Plugin.GauntletElites.Value = 2;
        StartEvent();
        Assert.StartsWith("Elite 1/2: ", Text("Line"));
        KillAll();
        Engine.Frames(2.5f);
        Assert.StartsWith("Elite 2/2: ", Text("Line"));
        KillAll();
        Engine.Frame();
        Assert.Equal("Gauntlet cleared: +2 revives", Text("Line"));
        Assert.Equal(3, Object.FindObjectOfType<ReviveManager>().CurrentRevives.Value);
    }

    [Fact]
    public void Hud_DrawsTheBannerAndMarkersThenTheResultForSixSeconds()
    {
        Only(Plugin.HillWeight);
        Plugin.HillTime.Value = 15f;
        StartEvent();
        Engine.Frame();
        Assert.Equal("KING OF THE HILL", Text("Title"));
        Assert.Equal("0:14", Text("Timer"));
        Assert.Equal("Stand in the zone to claim it!", Text("Line"));
        Assert.Equal(1, Drawn("Bar"));
        Assert.InRange(Drawn("Seg"), 12, 48);
        Assert.Equal(1, Drawn("Icon"));

        Engine.Frames(15f);
        Assert.Equal("KING OF THE HILL  FAILED", Text("Title"));
        Assert.Equal("The zone was lost.", Text("Line"));
        Assert.Equal(0, Drawn("Seg") + Drawn("Bar"));
        Engine.Frames(6f);
        Assert.Null(Text("Title"));
    }

    [Fact]
    public void RunEnd_ResetsTheDirectorAndWaveBuff()
    {
        Only(Plugin.BountyWeight);
        StartEvent();
        WaveBuff.Arm(50f);
        Assert.True(Director.Running);
        Engine.Clear();
        Assert.False(Director.Running);

        var run = Scene.BuildRun();
        run.RunTime = 61f;
        Engine.Frame();
        Assert.Equal(40f, WaveEnemyHealth());
    }
}
