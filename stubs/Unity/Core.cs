// Stand-in for Unity's core: objects, game objects, components, transforms, behaviours and the frame loop
// (Engine) that runs them, with Time, Input, Screen, Application and Cursor. Written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CursorLockMode { None, Locked, Confined }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public partial class Object
    {
        internal static int _nextId;
        internal int _id = ++_nextId;
        internal bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o) => Engine.Destroy(o, 0f);
        public static void Destroy(Object o, float t) => Engine.Destroy(o, t);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Unity's FindObjectsByType takes a sort-mode argument. This one takes none and returns
        /// live objects in creation order, leaving out components on inactive game objects.
        /// </summary>
        public static T[] FindObjectsByType<T>() where T : Object => Engine.Live<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position, rotation, true);

        static T Clone<T>(T original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                // This is a shallow copy: list and array fields are shared with the original,
                // whereas Unity's Instantiate copies an asset's serialized fields into the clone.
                var copy = (T)original.MemberwiseClone();
                copy._id = ++_nextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            CloneTree(root.transform, null, map, made);
            // Only fields holding Objects, arrays of Objects or generic lists of Objects get fresh
            // values. Other reference fields, such as a List<int>, stay shared between original
            // and clone, unlike Unity's copy of serialized fields.
            foreach (var kv in map) if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            var rootClone = (GameObject)map[root];
            rootClone.name = root.name + "(Clone)";
            var t = rootClone.transform;
            // With no position given, the clone root starts without a parent but keeps the
            // original's local position. Cloning a child therefore puts it at its local
            // coordinates taken as world ones, unlike Unity, which keeps the original's world
            // position.
            if (parent != null)
            {
                if (pos.HasValue) { t.SetParent(parent, true); t.position = pos.Value; t.rotation = rot.Value; }
                else t.SetParent(parent, worldStays);
            }
            else if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            foreach (var g in made) if (g.activeInHierarchy) g.AwakeAll();
            return (T)map[original];
        }

        static void CloneTree(Transform src, Transform parent, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var sg = src.gameObject;
            var g = new GameObject(sg.name, false) { layer = sg.layer, tag = sg.tag, hideFlags = sg.hideFlags };
            g._active = sg._active;
            map[sg] = g;
            made.Add(g);
            var t = (Transform)src.MemberwiseClone();
            t.InitCopy(g, src);
            g._components.Add(t);
            map[src] = t;
            if (parent != null) { t._parent = parent; parent._children.Add(t); }
            foreach (var c in sg._components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.MemberwiseClone();
                cc.InitCopy(g, c);
                g._components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src._children.ToList()) CloneTree(child, t, map, made);
        }

        static readonly Dictionary<Type, FieldInfo[]> _userFields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] UserFields(Type type)
        {
            if (_userFields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return _userFields[type] = list.ToArray();
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in UserFields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                    f.SetValue(c, copy);
                }
                else if (v is IList list && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                    f.SetValue(c, copy);
                }
            }
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            // Unity also calls OnEnable on a new ScriptableObject; this stub calls only Awake.
            Engine.Invoke(o, "Awake");
            return o;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)_components[0];

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            Engine.Objects.Add(this);
            if (withTransform) { var t = new Transform(); t.Attach(this); _components.Add(t); }
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, switching an object off calls no OnDisable. Switching an awoken one back
        /// on calls no OnEnable either, because AwakeAll skips behaviours that have already woken.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && activeInHierarchy) AwakeAll();
        }
        internal void AwakeAll()
        {
            foreach (var c in _components.ToList()) if (c is MonoBehaviour m) m.EnsureAwake();
            foreach (var ch in transform._children.ToList()) if (ch.gameObject._active) ch.gameObject.AwakeAll();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (!_components.Contains(c)) _components.Add(c);
            if (c is MonoBehaviour m && activeInHierarchy) m.EnsureAwake();
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh holds only two corner points and no triangles, unlike Unity's full
            // primitive meshes. A Cylinder, Plane or Quad gets a BoxCollider here, where Unity
            // gives the cylinder a CapsuleCollider and the plane and quad a MeshCollider.
            var mesh = new Mesh { name = type.ToString() };
            var h = type == PrimitiveType.Capsule ? 1f : 0.5f;
            mesh.vertices = new[] { new Vector3(-0.5f, -h, -0.5f), new Vector3(0.5f, h, 0.5f) };
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public partial class Component : Object
    {
        GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        /// <summary>
        /// The component copies the game object's name once here and keeps that copy afterwards. In
        /// Unity a component's name is the game object's name, read and written through.
        /// </summary>
        internal virtual void Attach(GameObject g) { _gameObject = g; name = g.name; Engine.Objects.Add(this); }
        internal virtual void InitCopy(GameObject g, Component original)
        {
            _id = ++_nextId;
            Attach(g);
        }

        public T GetComponent<T>() { foreach (var c in gameObject._components) if (c is T t && !c._destroyed) return t; return default; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Collect<T>(transform, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(transform, includeInactive).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        static IEnumerable<T> Collect<T>(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            foreach (var c in t.gameObject._components) if (c is T x && !c._destroyed) yield return x;
            foreach (var ch in t._children.ToList()) foreach (var x in Collect<T>(ch, includeInactive)) yield return x;
        }
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour m && gameObject && gameObject.activeInHierarchy) Engine.Invoke(m, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal void EnsureAwake()
        {
            if (_awoken) return;
            _awoken = true;
            Engine.Invoke(this, "Awake");
            if (enabled) Engine.Invoke(this, "OnEnable");
        }
        internal override void InitCopy(GameObject g, Component original) { base.InitCopy(g, original); _awoken = false; _started = false; }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal override void InitCopy(GameObject g, Component original)
        {
            base.InitCopy(g, original);
            _parent = null;
            _children = new List<Transform>();
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform GetChild(int i) => _children[i];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (p != null && gameObject.activeInHierarchy) gameObject.AwakeAll();
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get { var p = _parent == null ? Vector3.one : _parent.lossyScale; return new Vector3(p.x * _localScale.x, p.y * _localScale.y, p.z * _localScale.z); }
        }
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale); return _parent == null ? m : _parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d); }
        public void Rotate(float x, float y, float z) => _localRotation = _localRotation * Quaternion.Euler(x, y, z);
    }

    public static class Time
    {
        /// <summary>
        /// These are settable fields here but read-only properties in Unity. realtimeSinceStartup
        /// moves by the frame step, not with the wall clock.
        /// </summary>
        public static float time, deltaTime = 1f / 30f, unscaledTime, unscaledDeltaTime = 1f / 30f, realtimeSinceStartup, timeScale = 1f;
        public static int frameCount;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) => _held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        // The host presses keys for the next frame: held and pressed down in it, released after.
        public static void Press(params KeyCode[] keys) { foreach (var k in keys) _pending.Add(k); }
        internal static void BeginFrame() { _held.Clear(); _down.Clear(); foreach (var k in _pending) { _held.Add(k); _down.Add(k); } _pending.Clear(); }
        internal static void EndFrame() { _held.Clear(); _down.Clear(); }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// Unity starts with the cursor unlocked and visible; this stub starts it locked and
        /// hidden.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void LogWarning(object o) => Engine.Print("[Warning:Unity] " + o);
        public static void LogError(object o) => Engine.Print("[Error  :Unity] " + o);
        public static void LogException(Exception e) => Engine.Print("[Error  :Unity] " + e);
    }

    // The frame loop the host drives: Start, Update, LateUpdate and OnGUI of every live behaviour, then the
    // destroys that came due; Time and Input move with it.
    public static class Engine
    {
        internal static readonly List<Object> Objects = new List<Object>();
        static readonly List<(Object obj, float at)> _destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Print(string line) => Console.WriteLine(line);

        public static IEnumerable<T> Live<T>() where T : Object =>
            Objects.OfType<T>().Where(o => !o._destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToList();

        internal static MethodInfo Method(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out var m)) return m;
            for (var tt = t; tt != null && m == null && tt != typeof(MonoBehaviour); tt = tt.BaseType)
                m = tt.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(t, name)] = m;
        }

        internal static void Invoke(Object o, string name)
        {
            var m = Method(o.GetType(), name);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }


        internal static void Destroy(Object o, float t)
        {
            if (ReferenceEquals(o, null)) return;
            // Unity delays every destroy to the end of the frame. Here an asset such as a Mesh or
            // ScriptableObject destroyed with no delay goes at once, and only components and game
            // objects wait for the frame's end.
            if (t <= 0f && !(o is Component) && !(o is GameObject)) { DestroyNow(o); return; }
            _destroys.Add((o, Time.time + t));
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o._destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform._children.ToList()) DestroyNow(ch.gameObject);
                foreach (var c in g._components.ToList()) if (!(c is Transform)) DestroyNow(c);
                g.transform._parent?._children.Remove(g.transform);
                g._destroyed = true;
                g.transform._destroyed = true;
                Objects.Remove(g.transform);
            }
            else if (o is Transform tr) { DestroyNow(tr.gameObject); return; }
            else
            {
                if (o is MonoBehaviour m && m._awoken) { if (m.enabled && m.gameObject.activeInHierarchy) Invoke(m, "OnDisable"); Invoke(m, "OnDestroy"); }
                o._destroyed = true;
                if (o is Component c && c.gameObject != null) c.gameObject._components.Remove(c);
            }
            Objects.Remove(o);
        }

        static IEnumerable<MonoBehaviour> Running() =>
            Objects.OfType<MonoBehaviour>().Where(m => !m._destroyed && m._awoken && m.enabled && m.gameObject.activeInHierarchy).ToList();

        public static void Frame(float dt = 1f / 30f)
        {
            Time.deltaTime = dt * Time.timeScale; Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt; Time.frameCount++;
            Input.BeginFrame();
            foreach (var m in Running()) if (!m._started && !m._destroyed) { m._started = true; Invoke(m, "Start"); }
            foreach (var m in Running()) if (m._started) Invoke(m, "Update");
            foreach (var m in Running()) if (m._started) Invoke(m, "LateUpdate");
            // As in Unity, a frame with input runs OnGUI for the input event and again for the repaint, so
            // what the input changed is drawn in the same frame.
            for (int pass = GUI.HasInput ? 2 : 1; pass > 0; pass--)
            {
                GUI.BeginFrame();
                foreach (var m in Running())
                {
                    if (!m._started || Method(m.GetType(), "OnGUI") == null) continue;
                    GUI.BeginBehaviour();
                    Invoke(m, "OnGUI");
                }
                GUI.EndFrame();
            }
            foreach (var d in _destroys.Where(d => d.at <= Time.time).ToList()) { _destroys.Remove(d); DestroyNow(d.obj); }
            Input.EndFrame();
        }

        public static void Run(float seconds, float dt = 1f / 30f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt); }

        public static void Quit()
        {
            Application.RaiseQuitting();
            // The objects stay alive after this, so no OnDisable or OnDestroy follows, whereas a
            // quitting Unity player goes on to destroy them.
            foreach (var m in Objects.OfType<MonoBehaviour>().Where(m => !m._destroyed && m._awoken).ToList()) Invoke(m, "OnApplicationQuit");
        }
    }
}
