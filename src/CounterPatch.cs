/*
 * Connects two game methods to RunTimers. A prefix on M_Gamemode.StartFreshGamemode arms the
 * countdowns, and a postfix on M_Level.OnSpawn reports each spawned level, so the first level
 * after arming is the one that starts them. If either method is missing, neither is patched, so
 * arming and starting always come as a pair.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace BrisaVio
{
    // Feeds RunTimers the game events it waits for (the run's start, the level spawn).
    internal static class CounterPatch
    {
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo start = AccessTools.Method("M_Gamemode:StartFreshGamemode");
                MethodInfo spawn = AccessTools.Method("M_Level:OnSpawn");
                if (start == null || spawn == null) { WKLog.Warn("Counters: StartFreshGamemode or OnSpawn not found."); return; }
                // As a prefix, Arm runs before StartFreshGamemode's own body, and so before any
                // level spawn that body leads to.
                harmony.Patch(start, prefix: new HarmonyMethod(typeof(CounterPatch).GetMethod("BeforeStartFresh", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(CounterPatch).GetMethod("AfterLevelSpawn", BindingFlags.Static | BindingFlags.NonPublic)));
                WKLog.Info("Counters: patched StartFreshGamemode and M_Level.OnSpawn.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Counters patch failed: " + ex.Message);
            }
        }

        private static void BeforeStartFresh()
        {
            // Instance stays null until RunTimers' Awake has run, and calls made before then are
            // dropped.
            if (RunTimers.Instance != null) RunTimers.Instance.Arm();
        }

        private static void AfterLevelSpawn()
        {
            if (RunTimers.Instance != null) RunTimers.Instance.OnLevelSpawn();
        }
    }
}
