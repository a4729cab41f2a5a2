using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Backflip: what the binding does when the player jumps.
    internal class BackflipEffect : MonoBehaviour
    {
        internal static void Apply(Harmony harmony)
        {
        }
    }
}
