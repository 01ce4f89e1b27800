// Stand-in for the Unity engine's object model (UnityEngine, UnityEngine.SceneManagement): objects
// and the engine's null rule, game objects and components, transforms, the frame loop, time,
// input, resources and scenes. Nothing is drawn; the frame loop is driven by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name;

        public Object() { Live.Add(this); }

        // The engine's null rule: a destroyed object compares equal to null and is false.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives only the name, unlike Unity, which appends the object's type in brackets after it.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Marks the object; it is destroyed at the end of the frame.</summary>
        public static void Destroy(Object o) { if (o != null) PlayerLoop.Doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (o != null) { o.Kill(); Live.RemoveAll(x => x.destroyed); } }
        internal virtual void Kill() { destroyed = true; }

        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type t) => Live.Where(o => t.IsInstanceOfType(o) && Active(o)).ToArray();
        internal static bool Active(Object o) => !(o is Component c) || c.gameObject.activeInHierarchy;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Copy(src, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        static GameObject Copy(GameObject src, Transform parent)
        {
            var go = new GameObject(parent == null ? src.name + "(Clone)" : src.name) { layer = src.layer };
            Transform t = go.transform, st = src.transform;
            t.SetParent(parent, false);
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (Component c in src.comps.Where(c => !(c is Transform)).ToList())
            {
                // Each component is a MemberwiseClone of the source, so every field keeps its
                // value and references to the source's objects and lists stay shared. Awake runs
                // as each component is copied, before later siblings and children exist. Unity
                // copies only serialized fields, points references inside the copied hierarchy at
                // the copies, and calls Awake once the whole copy is built.
                var k = (Component)c.MemberwiseClone();
                Live.Add(k);
                k.gameObject = go;
                go.comps.Add(k);
                k.RunAwake();
            }
            foreach (Transform kid in st.kids.ToList()) Copy(kid.gameObject, t);
            return go;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        /// <summary>
        /// This is true until the object is destroyed, because there is no SetActive here and an
        /// object never goes inactive. In Unity, deactivating the object or a parent makes it
        /// false.
        /// </summary>
        public bool activeInHierarchy => !destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            comps.Add(c);
            c.RunAwake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => comps.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// includeInactive is ignored, and every child is searched.
        /// </summary>
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(transform, t, found);
            return found.ToArray();
        }
        static void Collect(Transform at, Type t, List<Component> found)
        {
            found.AddRange(at.gameObject.comps.Where(c => !c.destroyed && t.IsInstanceOfType(c)));
            foreach (Transform k in at.kids) Collect(k, t, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                Component c = at.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        /// <summary>
        /// No OnDisable or OnDestroy message reaches the components, unlike Unity, which calls them
        /// on each.
        /// </summary>
        internal override void Kill()
        {
            if (destroyed) return;
            base.Kill();
            foreach (Component c in comps) c.destroyed = true;
            foreach (Transform k in transform.kids.ToList()) k.gameObject.Kill();
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal void RunAwake()
        {
            MethodInfo m = PlayerLoop.Method(GetType(), "Awake");
            if (m != null) PlayerLoop.Invoke(this, m);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Kill()
        {
            if (this is Transform) { gameObject.Kill(); return; }
            base.Kill();
            gameObject.comps.Remove(this);
        }
    }

    /// <summary>
    /// enabled is a plain field, so changing it sends no OnEnable or OnDisable as it does in Unity.
    /// Call only skips behaviours that are disabled.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 l = Quaternion.Inverse(_parent.rotation) * (value - _parent.position), s = _parent.lossyScale;
                localPosition = new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
            }
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.kids.Remove(this);
            _parent = p;
            p?.kids.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
    }

    /// <summary>
    /// Stand-in only: the engine's player loop, run by the host. A frame advances time, runs the
    /// fixed steps (FixedUpdate, then physics), calls Update and OnGUI, clears one-frame key
    /// presses and destroys what was marked.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> Doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static double _fixedDue;

        public static void Frame(float dt = 1f / 60f)
        {
            if (dt < 0f) dt = 0f;
            Input.BeginFrame();
            Time.Advance(dt);
            while (_fixedDue + Time.fixedDeltaTime <= Time.Now + 1e-6)
            {
                _fixedDue += Time.fixedDeltaTime;
                Call("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            // Only FixedUpdate, Update and OnGUI are called, and Start, OnEnable and LateUpdate
            // never run. OnGUI runs once a frame rather than once per GUI event as in Unity.
            Call("Update");
            GUI.Drawn.Clear();
            Call("OnGUI");
            Input.EndFrame();
            List<Object> doomed = Doomed.ToList();
            Doomed.Clear();
            foreach (Object o in doomed) o.Kill();
            Object.Live.RemoveAll(o => o.destroyed);
        }

        /// <summary>Runs frames at 60 a second for the given seconds.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds * 60f); i < n; i++) Frame();
        }

        static void Call(string name)
        {
            foreach (Object o in Object.Live.ToList())
            {
                if (!(o is MonoBehaviour b) || b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                MethodInfo m = Method(b.GetType(), name);
                if (m != null) Invoke(b, m);
            }
        }

        internal static MethodInfo Method(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type at = t; at != null && m == null; at = at.BaseType)
                m = at.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(t, name)] = m;
        }

        internal static void Invoke(object o, MethodInfo m)
        {
            // as the engine does, an exception in one script is logged and the frame goes on
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }
    }

    public static class Time
    {
        internal static double Now;
        public static float time => (float)Now;
        /// <summary>
        /// deltaTime stays the frame's dt even inside FixedUpdate, where Unity returns
        /// fixedDeltaTime instead.
        /// </summary>
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Fixed at 0.02 and read-only here; in Unity this defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        internal static void Advance(float dt) { deltaTime = dt; Now += dt; }
    }

    public enum KeyCode
    {
        None = 0, C = 99, E = 101, F = 102, G = 103, Q = 113, R = 114, T = 116, V = 118, X = 120,
        LeftShift = 304, Mouse0 = 323, Mouse1 = 324
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>
    /// Setting lockState has no effect here, whereas Unity locks or confines the real cursor.
    /// </summary>
    public static class Cursor { public static CursorLockMode lockState; }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 whatever the host, unlike Unity, which reports the actual window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        public static bool GetMouseButtonDown(int button) => _down.Contains(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: the key is down in the next frame.</summary>
        public static void Press(KeyCode k) => _pending.Add(k);

        internal static void BeginFrame() { _down.UnionWith(_pending); _pending.Clear(); }
        internal static void EndFrame() => _down.Clear();
    }

    public static class Resources
    {
        // there are no assets in the stand-in
        public static T Load<T>(string path) where T : Object => null;
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.Live.Where(t.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "Main" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        /// <summary>Stand-in only: names the active scene and raises sceneLoaded; nothing is destroyed.</summary>
        public static void LoadScene(string name)
        {
            // The switch and sceneLoaded both happen within this call, while Unity completes a
            // LoadScene in a later frame.
            _active = new Scene { name = name };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
