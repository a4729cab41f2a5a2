// Stand-in for the Unity engine (UnityEngine): the frame loop, MonoBehaviour, Time, Input, Debug, scenes, plain; no rendering or audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour { }

    public static partial class EngineLoop
    {
        public static float DeltaTime = 0.05f;
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        // One frame: Start, FixedUpdate, Update, LateUpdate, cameras render, OnGUI; destroys due; keys; time.
        public static void Step()
        {
            Input.BeginFrame();
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Call(b, "Start"); }
            // FixedUpdate runs exactly once per Step whatever fixedDeltaTime is set to, unlike
            // Unity, which runs it zero or more times per frame to keep pace with the fixed
            // timestep.
            Send(Behaviours(), "FixedUpdate");
            Send(Behaviours(), "Update");
            Send(Behaviours(), "LateUpdate");
            Camera.RenderAll();
            GUI.Drawn.Clear();
            Send(Behaviours(), "OnGUI");
            foreach (Object o in PendingDestroy.ToArray()) if (o.destroyAt <= Time.time + 1e-4f) Object.DestroyImmediate(o);
            PendingDestroy.RemoveAll(o => o.destroyed);
            Input.EndFrame();
            Time.deltaTime = DeltaTime * Time.timeScale;
            Time.unscaledDeltaTime = DeltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += DeltaTime;
            Time.frameCount++;
        }

        public static void Run(float seconds)
        {
            // Frames are counted, so a long session's float clock never adds a frame.
            for (int n = Mathf.RoundToInt(seconds / DeltaTime); n > 0; n--) Step();
        }

        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject g && g.transform.parent == null) Object.DestroyImmediate(g);
            foreach (Object o in Object.Live.ToArray()) Object.DestroyImmediate(o);
            Object.Live.Clear();
            PendingDestroy.Clear();
            Time.timeScale = 1f; Time.time = 0f; Time.unscaledTime = 0f; Time.frameCount = 0;
            Time.deltaTime = DeltaTime; Time.unscaledDeltaTime = DeltaTime;
            GUI.Drawn.Clear(); GUI._skin = null; GUI.color = Color.white; GUI.enabled = true; GUI.depth = 0;
            Input.Clear();
            SceneManagement.SceneManager.Active = new SceneManagement.Scene { name = "Main" };
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            AudioSource.Played.Clear();
            Random.Reset();
        }

        static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> r = new List<MonoBehaviour>();
            foreach (Object o in Object.Live) if (o is MonoBehaviour m && m.isActiveAndEnabled) r.Add(m);
            return r;
        }

        static void Send(List<MonoBehaviour> list, string message)
        {
            foreach (MonoBehaviour b in list)
                if (b.isActiveAndEnabled && b.started) Messages.Call(b, message);
        }
    }

    public static partial class Time
    {
        public static float time, unscaledTime;
        public static float timeScale = 1f;
        public static float deltaTime = EngineLoop.DeltaTime, unscaledDeltaTime = EngineLoop.DeltaTime;
        public static int frameCount;
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Returns the simulated unscaled clock, which grows by DeltaTime per Step, unlike Unity,
        /// which reports real elapsed time since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // Keys the host presses: Press = down for the next frame, Hold = down until released.
    public static partial class Input
    {
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Now = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>(), Was = new HashSet<KeyCode>();
        public static void Press(KeyCode k) { Pressed.Add(k); }
        public static void Hold(KeyCode k, bool down) { if (down) Held.Add(k); else Held.Remove(k); }
        internal static void BeginFrame()
        {
            Now.Clear(); Now.UnionWith(Pressed); Now.UnionWith(Held);
            Down.Clear(); Up.Clear();
            foreach (KeyCode k in Now) if (!Was.Contains(k) || Pressed.Contains(k)) Down.Add(k);
            Pressed.Clear();
            foreach (KeyCode k in Was) if (!Now.Contains(k)) Up.Add(k);
        }
        internal static void EndFrame() { Was.Clear(); Was.UnionWith(Now); Now.Clear(); Down.Clear(); Up.Clear(); }
        internal static void Clear() { Pressed.Clear(); Held.Clear(); Down.Clear(); Now.Clear(); Up.Clear(); Was.Clear(); }
        public static bool GetKey(KeyCode k) { return Now.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return Down.Contains(k); }
        public static bool GetKeyUp(KeyCode k) { return Up.Contains(k); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static partial class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static partial class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine(message); }
        /// <summary>
        /// Warnings and errors go to standard output as plain lines, the same as Log, unlike Unity,
        /// which tags each message with its severity in the console.
        /// </summary>
        public static void LogWarning(object message) { Console.Out.WriteLine(message); }
        public static void LogError(object message) { Console.Out.WriteLine(message); }
        public static void LogException(Exception e) { Console.Out.WriteLine(e); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() { return name != null; }
    }
    public static partial class SceneManager
    {
        internal static Scene Active = new Scene { name = "Main" };
        public static Scene GetActiveScene() { return Active; }
        /// <summary>
        /// Only replaces the active scene's name, and live objects are kept, unlike Unity, which
        /// loads the scene at the start of the next frame and destroys the current scene's objects
        /// in single mode.
        /// </summary>
        public static void LoadScene(string name) { Active = new Scene { name = name }; }
    }
}
