using UnityEngine;

namespace BrisaVio
{
    // Darkness: keeps the levels' lights dimmed while the run lasts.
    internal class DarknessEffect : MonoBehaviour
    {
    }
}
