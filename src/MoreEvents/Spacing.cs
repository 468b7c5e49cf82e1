namespace MoreEvents;

/// <summary>
/// Keeps events clear of the run's own objectives and the boss.
/// Without an ObjectiveDirector the way is always clear.
/// </summary>
internal static class Spacing
{
    /// <summary>Why the last ClearFor said no.</summary>
    internal static string Reason { get; private set; } = "";

    internal static void Reset() => Reason = "";

    /// <summary>An objective or the boss is under way, or the next one's time has come.</summary>
    internal static bool ObjectiveRunning(float runTime)
    {
        var od = Game.Objectives;
        return od != null && (od.ObjectiveActive || runTime >= od.NextObjectiveTime);
    }

    /// <summary>Nothing is running and an event this long ends before the next objective.</summary>
    internal static bool ClearFor(float runTime, float length)
    {
        var od = Game.Objectives;
        if (od == null) return true;
        if (ObjectiveRunning(runTime)) { Reason = "an objective or the boss is under way"; return false; }

        var left = od.NextObjectiveTime - runTime;
        if (length > left) { Reason = $"the next objective is in {left:0} s, the event needs {length:0} s"; return false; }
        return true;
    }
}
