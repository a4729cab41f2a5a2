/*
 * Attaches one blur image effect to a camera and drives it from shared static state: a clamped
 * level from SetLevel and a blink stack count capped at 6. Ensure moves the single instance onto a
 * new camera. The component is enabled while the level is above 0.001 or any stack exists.
 */
using UnityEngine;

namespace BrisaVio
{
    // True full-screen blur: blit the camera through a low-resolution
    // render target with bilinear filtering, then back up. The downscale is
    // what gives the heavy smear.
    [RequireComponent(typeof(Camera))]
    internal class MyopiaBlurEffect : MonoBehaviour
    {
        internal static MyopiaBlurEffect Instance;
        private static float _level;
        /// <summary>
        /// Blinks added since the last ResetStacks, at most 6.
        /// </summary>
        private static int _stacks;

        internal static bool Active { get { return Instance != null; } }

        internal static void SetLevel(float level)
        {
            _level = Mathf.Clamp01(level);
            if (Instance != null)
            {
                Instance.enabled = _level > 0.001f || _stacks > 0;
            }
        }

        internal static void AddStack()
        {
            _stacks = Mathf.Min(_stacks + 1, 6);
            if (Instance != null)
            {
                Instance.enabled = true;
            }
            WKLog.Info("Myopia: blur increased after blink (stack " + _stacks + ").");
        }

        internal static void ResetStacks()
        {
            // Does not disable the component; the next SetLevel or Ensure does that.
            _stacks = 0;
        }

        internal static void Ensure(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            // Already on it: do nothing.
            if (Instance != null && Instance.gameObject == camera.gameObject)
            {
                return;
            }
            if (Instance != null)
            {
                // Destroy is deferred, so Instance is cleared here. When the old component's
                // OnDestroy runs, Instance already points elsewhere and is left alone.
                UnityEngine.Object.Destroy(Instance);
                Instance = null;
            }
            // Reuses a component already on the camera instead of adding a second one.
            MyopiaBlurEffect effect = camera.gameObject.GetComponent<MyopiaBlurEffect>();
            if (effect == null)
            {
                effect = camera.gameObject.AddComponent<MyopiaBlurEffect>();
            }
            Instance = effect;
            effect.enabled = _level > 0.001f || _stacks > 0;
            WKLog.Info("Myopia: full-screen blur effect attached to '" + camera.name + "'.");
        }

        internal static void Remove()
        {
            if (Instance != null)
            {
                UnityEngine.Object.Destroy(Instance);
                Instance = null;
            }
        }

        // One pass: a heavily downscaled copy, stretched back across the frame.
        // The blur level and each stack raise the divisor, capped at 20.
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            try
            {
                // Stacks alone do not blur. With the level at or below 0.001, the frame is copied
                // unchanged even when stacks keep the component enabled.
                if (_level <= 0.001f || source == null)
                {
                    Graphics.Blit(source, destination);
                    return;
                }
                // Example: level 0.5 with 2 stacks gives 2 + 3 + 4 = 9, so a 1920x1080 source
                // shrinks to 213x120. Level 1 with 6 stacks gives 2 + 6 + 12 = 20, the cap.
                int divisor = Mathf.Clamp(2 + Mathf.RoundToInt(_level * 6f) + _stacks * 2, 2, 20);
                int w = Mathf.Max(2, source.width / divisor);
                int h = Mathf.Max(2, source.height / divisor);
                RenderTexture small = RenderTexture.GetTemporary(w, h, 0, source.format);
                small.filterMode = FilterMode.Bilinear;
                Graphics.Blit(source, small);
                Graphics.Blit(small, destination);
                // The temporary target is released each frame. If an exception comes before this
                // call, the release is skipped and the catch copies the frame unblurred.
                RenderTexture.ReleaseTemporary(small);
            }
            catch
            {
                Graphics.Blit(source, destination);
            }
        }

        private void OnDestroy()
        {
            // Clears the static only while it still points here, so destroying a stale instance
            // does not drop a newer one.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
