using HarmonyLib;

namespace BrisaVio
{
    // Feeds RunTimers the game events it waits for (the run's start, the level spawn).
    internal static class CounterPatch
    {
        internal static void Apply(Harmony harmony)
        {
        }
    }
}
