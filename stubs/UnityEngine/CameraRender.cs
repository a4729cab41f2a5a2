// Stand-in for the Unity engine (UnityEngine): cameras render each frame through their image effects (OnRenderImage), plain; only how much detail reaches the screen is kept.
using System.Reflection;

namespace UnityEngine
{
    public partial class RenderTexture
    {
        int _sharp = -1;
        // Pixels across of real detail in what it holds: a blit carries at most the smaller of source and target.
        public int sharpWidth { get { return _sharp < 0 ? width : _sharp; } set { _sharp = value; } }
    }

    public partial class Camera
    {
        // The detail across the screen in the last frame this camera rendered, after its image effects.
        public int renderedSharpWidth;

        // Where a blit with no destination draws: the screen, while a camera's last image effect runs.
        internal static RenderTexture screen;

        // After LateUpdate: each enabled camera renders a full-screen image and hands it through its enabled image effects in order;
        // the last one draws to the screen, so, as in Unity, it is given no destination.
        internal static void RenderAll()
        {
            foreach (Object o in Live.ToArray())
            {
                if (!(o is Camera c) || c.destroyed || !c.isActiveAndEnabled) continue;
                RenderTexture image = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                MonoBehaviour[] effects = System.Array.FindAll(c.GetComponents<MonoBehaviour>(), b => b.isActiveAndEnabled && OnRenderImage(b) != null);
                for (int i = 0; i < effects.Length; i++)
                {
                    RenderTexture next = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                    bool last = i == effects.Length - 1;
                    screen = last ? next : null;
                    OnRenderImage(effects[i]).Invoke(effects[i], new object[] { image, last ? null : next });
                    screen = null;
                    RenderTexture.ReleaseTemporary(image);
                    image = next;
                }
                c.renderedSharpWidth = image.sharpWidth;
                RenderTexture.ReleaseTemporary(image);
            }
        }

        static MethodInfo OnRenderImage(MonoBehaviour b) { return b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
    }
}
