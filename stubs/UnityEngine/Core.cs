// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms, plain; no rendering or audio.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int _nextId;
        internal bool destroyed;
        internal float destroyAt = -1f;
        int _id = ++_nextId;
        string _name = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        // Destroy takes effect at the end of the frame (or once t seconds of game time have passed).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            float at = Time.time + t;
            obj.destroyAt = obj.destroyAt < 0f ? at : Math.Min(obj.destroyAt, at);
            if (!EngineLoop.PendingDestroy.Contains(obj)) EngineLoop.PendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!IsNull(obj)) obj.OnDestroyed(); }
        internal virtual void OnDestroyed() { destroyed = true; int i = Live.FindIndex(o => ReferenceEquals(o, this)); if (i >= 0) Live.RemoveAt(i); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it keeps the object's root alive when a
        /// new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, default(Quaternion)); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object { return (T)Clone(original, parent, worldPositionStays, null, default(Quaternion)); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object { return (T)Clone(original, parent, true, position, rotation); }

        // A copy of the object's GameObject tree; component fields copied, references into the tree remapped.
        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy._id = ++_nextId; copy.destroyAt = -1f; copy.name = original.name + "(Clone)";
                Live.Add(copy);
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, worldStays);
            if (position.HasValue) { clone.transform.position = position.Value; clone.transform.rotation = rotation; }
            foreach (KeyValuePair<Object, Object> kv in map)
            {
                // Every instance field declared below the engine base classes is copied here,
                // private and non-serializable ones included. Unity copies only the fields its
                // serializer handles.
                for (Type t = kv.Key.GetType(); kv.Key is Component && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(kv.Value, Remap(f.GetValue(kv.Key), map));
                if (kv.Key is Behaviour b) ((Behaviour)kv.Value).enabledField = b.enabledField;
            }
            clone.Activate(null);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, activeSelfField = src.activeSelfField, holdAwake = true };
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components) if (!(c is Transform)) map[c] = go.AddComponent(c.GetType(), false);
            foreach (Transform ch in src.transform.children) CloneTree(ch.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a && !a.GetType().GetElementType().IsValueType)
            {
                Array b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++) b.SetValue(Remap(b.GetValue(i), map), i);
                return b;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList n = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) n.Add(Remap(e, map));
                return n;
            }
            return v;
        }

        public static T FindObjectOfType<T>() where T : Object { T[] a = FindObjectsOfType<T>(); return a.Length > 0 ? a[0] : null; }
        public static Object FindObjectOfType(Type type) { Object[] a = FindObjectsOfType(type); return a.Length > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object { return Array.ConvertAll(FindObjectsOfType(typeof(T), includeInactive), o => (T)o); }
        // Live objects of a type: components/game objects in active hierarchies (or all with includeInactive), other objects too.
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false)
        {
            List<Object> r = new List<Object>();
            foreach (Object o in AllOfType(type))
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || includeInactive || go.activeInHierarchy) r.Add(o);
            }
            return r.ToArray();
        }
        internal static Object[] AllOfType(Type type) { return Live.FindAll(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray(); }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake"); Messages.Call(so, "OnEnable");
            return so;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true, holdAwake;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            foreach (Type t in types) AddComponent(t);
        }

        public bool activeSelf { get { return activeSelfField; } }
        public bool activeInHierarchy { get { return !destroyed && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            HashSet<Behaviour> before = Enabled();
            activeSelfField = value;
            if (value) Activate(before);
            HashSet<Behaviour> after = Enabled();
            foreach (Behaviour b in before) if (!after.Contains(b)) Messages.Call(b, "OnDisable");
        }
        HashSet<Behaviour> Enabled()
        {
            HashSet<Behaviour> r = new HashSet<Behaviour>(ReferenceEqualityComparer.Instance);
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>()) if (b.enabledField && b.awoken) r.Add(b);
            return r;
        }
        // Awake (once) and OnEnable for the behaviours of this tree that are now active, except those already enabled.
        internal void Activate(HashSet<Behaviour> alreadyEnabled)
        {
            foreach (Component c in GetComponentsInChildren<Component>(true)) c.gameObject.holdAwake = false;
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>())
                if (alreadyEnabled == null || !alreadyEnabled.Contains(b)) b.Wake();
        }

        public bool CompareTag(string t) { return tag == t; }
        // Objects under a root hidden from the hierarchy and never saved stand for assets (prefabs): they are in no scene.
        public SceneManagement.Scene scene { get { return (transform.root.gameObject.hideFlags & HideFlags.HideAndDontSave) == HideFlags.HideAndDontSave ? default(SceneManagement.Scene) : SceneManagement.SceneManager.GetActiveScene(); } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type) { return AddComponent(type, true); }
        internal Component AddComponent(Type type, bool required)
        {
            if (type == typeof(Transform)) return transform;
            if (required)
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (Type r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (r != null && GetComponent(r) == null) AddComponent(r);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (!holdAwake && activeInHierarchy && c is Behaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.Find(type.IsInstanceOfType); }
        public Component GetComponent(string type) { return components.Find(c => c.GetType().Name == type || c.GetType().FullName == type); }
        public T[] GetComponents<T>() { return Array.ConvertAll(GetComponents(typeof(T)), c => (T)(object)c); }
        public Component[] GetComponents(Type type) { return components.FindAll(type.IsInstanceOfType).ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { Component[] a = GetComponentsInChildren(type, includeInactive); return a.Length > 0 ? a[0] : null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Array.ConvertAll(GetComponentsInChildren(typeof(T), includeInactive), c => (T)(object)c); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> r = new List<Component>();
            Collect(this, type, includeInactive, r);
            return r.ToArray();
        }
        static void Collect(GameObject go, Type type, bool inactive, List<Component> r)
        {
            if (!inactive && !go.activeInHierarchy) return;
            r.AddRange(go.components.FindAll(type.IsInstanceOfType));
            foreach (Transform t in go.transform.children) Collect(t.gameObject, type, inactive, r);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = includeInactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent(type) : null;
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// Only an active object whose name matches exactly is found in this stub. Unity also reads
        /// a name that contains slashes as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) { return (GameObject)Live.Find(o => o is GameObject g && g.activeInHierarchy && g.name == name); }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            // Cylinder, Plane and Quad all get a BoxCollider in this stub. In Unity the cylinder
            // gets a CapsuleCollider, and the plane and the quad get a MeshCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider));
            return go;
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.OnDestroyed();
            foreach (Component c in components.ToArray()) c.OnDestroyed();
            transform.SetParentRaw(null);
            transform.MarkDestroyed();
            components.Clear();
            base.OnDestroyed();
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject?.transform; } }
        public override string name { get { return gameObject != null ? gameObject.name : base.name; } set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public bool CompareTag(string t) { return gameObject.tag == t; }
        internal void MarkDestroyed() { base.OnDestroyed(); }
        internal override void OnDestroyed()
        {
            // Destroying a Transform on its own is silently ignored in this stub. Unity refuses it
            // and logs an error.
            if (this is Transform) return;
            if (this is Behaviour b && b.awoken)
            {
                if (b.enabledField && gameObject.activeInHierarchy) Messages.Call(b, "OnDisable");
                Messages.Call(b, "OnDestroy");
            }
            gameObject.components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type, bool includeInactive = false) { return gameObject.GetComponentInParent(type, includeInactive); }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true, awoken, started;
        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (awoken && !destroyed && gameObject.activeInHierarchy) Messages.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && enabledField && gameObject != null && gameObject.activeInHierarchy; } }
        internal void Wake()
        {
            if (!awoken) { awoken = true; Messages.Call(this, "Awake"); }
            if (enabledField && !destroyed && gameObject.activeInHierarchy) Messages.Call(this, "OnEnable");
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, sc = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(sc.x, ps.x), Div(sc.y, ps.y), Div(sc.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate(null);
        }
        static float Div(float a, float b) { return b == 0f ? a : a / b; }
        internal void SetParentRaw(Transform p) { _parent?.children.Remove(this); _parent = p; p?.children.Add(this); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) if ((t = t.children.Find(c => c.name == part)) == null) return null;
            return t;
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
    }

    // Calls engine messages (Awake, Start, Update...) by reflection, private methods too; exceptions are logged.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        internal static void Call(Object o, string name)
        {
            if (!(o is MonoBehaviour) && !(o is ScriptableObject)) return;
            if (!Cache.TryGetValue((o.GetType(), name), out MethodInfo m))
            {
                for (Type x = o.GetType(); x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && m == null; x = x.BaseType)
                    m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[(o.GetType(), name)] = m;
            }
            try { m?.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
