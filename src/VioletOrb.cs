using UnityEngine;

namespace BrisaVio
{
    // Light from the Violet (and Holly's look and sound). Omen (0..1) and OmenTexture are what
    // HudOverlay.DrawOmen draws across the screen.
    internal class VioletOrb : MonoBehaviour
    {
        internal static VioletOrb Instance;

        internal float Omen;
        internal Texture OmenTexture;

        private void Awake()
        {
            Instance = this;
        }
    }
}
