namespace BrisaVio
{
    // Logs the buffs the player holds (F9 and a few seconds into a run).
    internal static class BuffAudit
    {
        internal static void LogRunBuffs(ENT_Player player)
        {
        }
    }
}
