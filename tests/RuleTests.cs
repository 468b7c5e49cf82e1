using StandIn;
using Xunit;
using static MoreEvents.Tests.Host;
using Object = UnityEngine.Object;

namespace MoreEvents.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    public RuleTests() => Fresh();

    [Fact]
    public void Director_BenchesAnEventThatCannotStartAndPicksAnother()
    {
        Only(Plugin.HillWeight);
        Plugin.SwarmWeight.Value = 1000000;
        var prefabs = Object.FindObjectOfType<EnemySpawner>().enemyTypeToPrefab;
        prefabs.Remove(EnemyType.Community_Crab);
        prefabs.Remove(EnemyType.Community_CactusCrab);
        StartEvent();
        Assert.Contains("Golden Swarm couldn't start here", Log.ToString());
        Engine.Frames(5.1f);
        Assert.Equal("KING OF THE HILL", Text("Title"));
    }

    [Fact]
    public void Spacing_AnswersFromTheObjectiveClock()
    {
        Engine.Frames(1.1f);
        Run.RunTime = 100f;
        Assert.False(Spacing.ObjectiveRunning(100f));
        Assert.True(Spacing.ClearFor(100f, 60f));
        Assert.False(Spacing.ClearFor(100f, 250f));
        Assert.Equal("the next objective is in 200 s, the event needs 250 s", Spacing.Reason);

        Run.RunTime = 320f;
        Assert.True(Spacing.ObjectiveRunning(320f));
        Assert.False(Spacing.ClearFor(320f, 10f));
        Assert.Equal("an objective or the boss is under way", Spacing.Reason);

        Object.Destroy(Object.FindObjectOfType<ObjectiveDirector>().gameObject);
        Assert.False(Spacing.ObjectiveRunning(320f));
        Assert.True(Spacing.ClearFor(320f, 10f));
    }
}
