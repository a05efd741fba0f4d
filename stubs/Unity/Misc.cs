// Stand-in for Unity's audio, asset bundle, physics, animation, UI (Canvas, RectTransform, EventSystem)
// and Input System types. They hold their values; there is no level geometry, so physics casts hit nothing,
// and AssetBundle can't read Unity's bundle files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels, n = Math.Min(values.Length, data.Length - start);
            if (n > 0) Array.Copy(values, 0, data, start, n);
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// Play and Stop do nothing in this stub; in Unity they start and stop playback of the
        /// clip.
        /// </summary>
        public void Play() { }
        public void Stop() { }
    }

    public partial class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public static AssetBundle LoadFromFile(string path) => null;
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public T LoadAsset<T>(string name) where T : Object => name != null && assets.TryGetValue(name, out var o) ? o as T : null;
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { name = ""; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>
        /// centerOfMass starts at zero here and changes only when it is set, while Unity works it
        /// out from the attached colliders until a script sets it.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.localToWorldMatrix.MultiplyPoint3x4(centerOfMass);
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    // There is no level geometry, so every cast misses.
    public static partial class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hitInfo = default; return false; }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
    }

    public partial class Animation : Behaviour { }
    public partial class Animator : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        // The topmost Canvas up the hierarchy (this one when none is above it).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public partial class RectTransform : Transform
    {
        // The rectangle in the transform's own space (Unity derives it from anchors, pivot and size).
        public Rect rect = new Rect(-50f, -50f, 100f, 100f);
        // Added to a GameObject, it takes the place of the plain Transform (as in Unity), keeping its place in the hierarchy.
        internal override void Attach(GameObject g)
        {
            base.Attach(g);
            if (g._components.Count == 0 || !(g._components[0] is Transform old) || old is RectTransform) return;
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            _children = old._children;
            foreach (var c in _children) c._parent = this;
            old._parent = null; old._children = new List<Transform>(); old._destroyed = true;
            g._components[0] = this;
        }
        public void GetLocalCorners(Vector3[] c)
        {
            // A null or short array throws here; Unity logs this message as an error and returns
            // without filling the array.
            if (c == null || c.Length < 4) throw new ArgumentException("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
            c[0] = new Vector3(rect.x, rect.y, 0f); c[1] = new Vector3(rect.x, rect.yMax, 0f);
            c[2] = new Vector3(rect.xMax, rect.yMax, 0f); c[3] = new Vector3(rect.xMax, rect.y, 0f);
        }
        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] c)
        {
            if (c == null || c.Length < 4) throw new ArgumentException("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
            GetLocalCorners(c);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) c[i] = m.MultiplyPoint3x4(c[i]);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour
    {
        static EventSystem _current;
        // The first EventSystem made becomes current, as Unity's enabled one does.
        public EventSystem() { if (_current == null) _current = this; }
        public static EventSystem current { get => _current; set => _current = value; }
    }
}

namespace UnityEngine.InputSystem
{
    public partial class PlayerInput : Behaviour
    {
        public InputActionAsset actions { get; set; }
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        public readonly List<InputAction> actionList = new List<InputAction>();
        public void Add(InputAction action) => actionList.Add(action);
        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InputAction
    {
        public InputAction() { }
        public InputAction(string name, params string[] bindingPaths)
        { this.name = name; bindings = (bindingPaths ?? new string[0]).Select(p => new InputBinding { path = p }).ToArray(); }
        public string name { get; set; }
        public InputBinding[] bindings { get; set; } = new InputBinding[0];
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }
}
