// Stand-in for the Unity engine (UnityEngine): textures, sprites, materials, renderers, lights, cameras, audio and resources as plain data; no rendering or audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public partial class Texture2D : Texture
    {
        Color[] _pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Reinitialize(width, height);
        }
        public bool Reinitialize(int w, int h)
        {
            width = w; height = h; _pixels = new Color[Math.Max(0, w * h)];
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color(1f, 1f, 1f, 1f);
            return true;
        }
        static Texture2D _white;
        public static Texture2D whiteTexture { get { return _white != null ? _white : (_white = new Texture2D(4, 4) { name = "UnityWhite" }); } }
        /// <summary>
        /// Out-of-range coordinates always clamp to the edge here, whatever wrapMode is; Unity
        /// repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) { return _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color[] GetPixels() { return (Color[])_pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public static partial class ImageConversion
    {
        // Reads the size from the PNG's IHDR chunk; pixels stay white.
        public static bool LoadImage(Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        /// <summary>
        /// JPG data, which Unity also decodes, returns false here, as does anything without the PNG
        /// and IHDR markers.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[15] != (byte)'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return tex.Reinitialize(w, h);
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name creates and caches a new Shader here; Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        /// <summary>
        /// Only the properties are copied; the shader and name stay unset, unlike Unity, which
        /// copies both from the source.
        /// </summary>
        public Material(Material source)
        {
            foreach (KeyValuePair<string, object> kv in source._props) _props[kv.Key] = kv.Value;
        }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string n) { return _props.ContainsKey(n) || n == "_Color" || n == "_MainTex"; }
        public void SetColor(string n, Color c) { _props[n] = c; }
        public Color GetColor(string n) { return _props.TryGetValue(n, out object v) && v is Color c ? c : Color.white; }
        public void SetTexture(string n, Texture t) { _props[n] = t; }
        public Texture GetTexture(string n) { return _props.TryGetValue(n, out object v) ? v as Texture : null; }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer : Component
    {
        Material[] _shared = new Material[0];
        bool _instanced;
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get { return _shared.Length > 0 ? _shared[0] : null; }
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; _instanced = false; }
        }
        public Material[] sharedMaterials { get { return (Material[])_shared.Clone(); } set { _shared = (Material[])(value ?? new Material[0]).Clone(); _instanced = false; } }
        // Reading material gives this renderer its own copies, as Unity does.
        public Material material { get { return Instanced().Length > 0 ? _shared[0] : null; } set { sharedMaterial = value; _instanced = true; } }
        public Material[] materials { get { return (Material[])Instanced().Clone(); } set { sharedMaterials = value; _instanced = true; } }
        Material[] Instanced()
        {
            if (!_instanced)
            {
                _instanced = true;
                for (int i = 0; i < _shared.Length; i++)
                    if (_shared[i] != null) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
            }
            return _shared;
        }
        /// <summary>
        /// These bounds come from the transform's position and lossyScale, not from the mesh or
        /// sprite as in Unity.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f, farClipPlane = 1000f;
        public float depth;
        /// <summary>
        /// This falls back to the first active camera when none is tagged MainCamera; Unity returns
        /// null then.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (Object o in Live)
                    if (o is Camera c && c.isActiveAndEnabled) { if (c.gameObject.CompareTag("MainCamera")) return c; any = any ?? c; }
                return any;
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTextureFormat format;
        public int depth;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        /// <summary>
        /// Each call makes a new texture; Unity may reuse pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            return new RenderTexture(width, height, depth, format) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture t) { DestroyImmediate(t); }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { dest = dest ?? Camera.screen; if (source != null && dest != null) dest.sharpWidth = Mathf.Min(dest.width, source is RenderTexture r ? r.sharpWidth : source.width); }
    }

    public partial class AudioClip : Object
    {
        public float length;
        public int frequency = 44100, channels = 1;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, playOnAwake = true;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        // The only record of sounds played at a point: clip name and position.
        public static readonly List<string> Played = new List<string>();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null) Played.Add(clip.name + " " + position);
        }
    }

    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { Play(true); }
        /// <summary>
        /// withChildren is ignored, so child systems do not start, unlike Unity.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Clear() { }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Array.ConvertAll(Object.AllOfType(typeof(T)), o => (T)o); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.AllOfType(type); }
        // Loads by name among the live objects (the host registers assets by creating them).
        public static Object Load(string path, Type type)
        {
            // Only the last path segment is matched, so "A/Sword" and "B/Sword" find the same
            // object.
            string name = path.Substring(path.LastIndexOf('/') + 1);
            foreach (Object o in Object.AllOfType(type)) if (o.name == name) return o;
            return null;
        }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    public partial class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}
