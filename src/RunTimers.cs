using UnityEngine;

namespace BrisaVio
{
    // Countdowns of The Day We Died and Candle Queen, shown by the HUD.
    internal class RunTimers : MonoBehaviour
    {
        internal static RunTimers Instance;

        internal bool WaitingForLoad;
        internal bool Draining;
        internal float DeathTimer;
        internal float CandleTimer;

        private void Awake()
        {
            Instance = this;
        }

        internal void OnInjectorUsed()
        {
        }

        internal static void ApplyDamage(ENT_Player player, float amount)
        {
        }
    }
}
