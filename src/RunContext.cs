namespace BrisaVio
{
    // Whether a run is on: true from the player's Start to its OnDestroy (set by Effects).
    internal static class RunContext
    {
        internal static bool InRun;
    }
}
