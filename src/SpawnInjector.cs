namespace BrisaVio
{
    // Infected: a throttled spawner of infected denizens, ticked by RuntimeEffects.
    internal static class SpawnInjector
    {
        internal static void Tick()
        {
        }
    }
}
