namespace BrisaVio
{
    // Numeric run effects as buffs in the entity's buff containers; the same id replaces.
    internal static class BuffService
    {
        internal static void Apply(GameEntity entity, string id, string[] keys, float[] values, float duration)
        {
        }

        // Quiet when the buff is absent.
        internal static void Remove(GameEntity entity, string id)
        {
        }
    }
}
