using System;
using System.Reflection;
using Ascent.Entities;
using Ascent.Worlds;
using HarmonyLib;

namespace ReactiveScore;

/// <summary>
/// Postfixes Agent.Kill and keeps only player-faction humans, so that hostile
/// and animal deaths do not count. Raises OnColonistDied with the colonist's
/// short name.
/// </summary>
public static class DeathSource
{
    public const string Event = "ColonistDied";

    public static void Patch(Harmony h)
    {
        MethodInfo kill = AccessTools.Method(typeof(Agent), nameof(Agent.Kill));
        h.Patch(kill, postfix: new HarmonyMethod(typeof(DeathSource), nameof(KillPostfix)));
        Log.Info("seam: postfix on Agent.Kill (found " + (kill != null) + ")");
    }

    public static void KillPostfix(Agent __instance)
    {
        try
        {
            // Hostile and animal deaths are dropped here, so only player-faction humans reach the
            // count and the event.
            if (__instance == null || !(__instance is Human) || __instance.Faction != FactionDecOf.Player) return;
            Log.Info("death: colonist " + (__instance.ShortNameOrLabel ?? "?") + " died -> " + Event);
            // Count counts only deaths that passed the filter above, and it is bumped before
            // subscribers run, so a throwing handler still leaves it incremented.
            Count++;
            // Handlers may get null when the colonist has no short name or label; the log line
            // above prints "?" instead.
            OnColonistDied?.Invoke(__instance.ShortNameOrLabel);
        }
        catch (Exception e) { Log.Error("death: postfix", e); }
    }

    public static Action<string> OnColonistDied;
    public static int Count;
}
