using HarmonyLib;

namespace BrisaVio
{
    // Darkness: dims the levels' lights as they spawn.
    internal static class DarknessPatches
    {
        internal static void Apply(Harmony harmony)
        {
        }
    }
}
