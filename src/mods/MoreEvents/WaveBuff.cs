/*
 * Raises the max health of non-boss enemies for one wave. Arm records the wave after the current
 * one and a multiplier, and a Harmony postfix on CalculateMaxHealth scales results computed while
 * that wave is current. The buff clears itself once a later wave is seen, and run teardown clears
 * it along with Director state.
 */
using HarmonyLib;

namespace MoreEvents;

[HarmonyPatch]
internal static class WaveBuff
{
    /// <summary>
    /// -1 means not armed.
    /// </summary>
    private static int wave = -1;
    private static float multiplier = 1f;

    /// <summary>
    /// For example, 50 percent at wave 3 targets wave 4 with a multiplier of 1.5. Rearming
    /// overwrites the target; without a readable wave, the previous setting stays.
    /// </summary>
    internal static void Arm(float percent)
    {
        try
        {
            RunManager? run = Game.Run;
            if (run?.CurrentWave == null)
            {
                return;
            }
            wave = run.CurrentWave.Value + 1;
            multiplier = 1f + percent / 100f;
        }
        catch
        {
        }
    }

    internal static void Reset()
    {
        wave = -1;
        multiplier = 1f;
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.CalculateMaxHealth))]
    [HarmonyPostfix]
    private static void MaxHealth_Postfix(EnemyHealthContainer __instance, ref float __result)
    {
        // Before the target wave, results pass through unchanged and the buff stays armed.
        if (wave < 0)
        {
            return;
        }
        try
        {
            if (__instance.IsBoss)
            {
                return;
            }
            RunManager? run = Game.Run;
            if (run?.CurrentWave == null)
            {
                return;
            }
            int now = run.CurrentWave.Value;
            // Disarming happens only when a max-health calculation runs in a later wave.
            if (now > wave)
            {
                Reset();
                return;
            }
            if (now == wave)
            {
                __result *= multiplier;
            }
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy))]
    [HarmonyPostfix]
    private static void RunEnded()
    {
        Reset();
        Director.Reset();
    }
}
