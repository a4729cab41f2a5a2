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

        // After LateUpdate: each enabled camera renders a full-screen image and hands it through its enabled image effects in order.
        internal static void RenderAll()
        {
            foreach (Object o in Live.ToArray())
            {
                if (!(o is Camera c) || c.destroyed || !c.isActiveAndEnabled) continue;
                RenderTexture image = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>())
                {
                    MethodInfo m = b.isActiveAndEnabled ? b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                    if (m == null) continue;
                    RenderTexture next = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                    m.Invoke(b, new object[] { image, next });
                    RenderTexture.ReleaseTemporary(image);
                    image = next;
                }
                c.renderedSharpWidth = image.sharpWidth;
                RenderTexture.ReleaseTemporary(image);
            }
        }
    }
}
