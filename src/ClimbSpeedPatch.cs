using HarmonyLib;

namespace BrisaVio
{
    // The patch through which the addClimb buff slows climbing.
    internal static class ClimbSpeedPatch
    {
        internal static void Apply(Harmony harmony)
        {
        }
    }
}
