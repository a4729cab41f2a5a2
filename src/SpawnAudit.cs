namespace BrisaVio
{
    // Logs the denizen spawn pools (F9).
    internal static class SpawnAudit
    {
        internal static void LogPools()
        {
        }
    }
}
