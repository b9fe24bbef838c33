// Stand-in for the Unity engine core (no renderer): objects and their hierarchy, components,
// the frame step that drives behaviours, time, input and the maths types HeadHunter2 uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        internal bool Destroyed;
        /// <summary>Every object not yet destroyed, as the engine keeps native objects until Destroy.</summary>
        internal static readonly HashSet<Object> Alive = new HashSet<Object>();
        public Object() { Alive.Add(this); }
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys at once, children and components included, where the engine waits until the end
        /// of the current frame; no OnDestroy is called here.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            o.Destroyed = true;
            Alive.Remove(o);
            if (o is GameObject go)
            {
                go.transform.SetParent(null, false);
                GameObject.Live.Remove(go);
                foreach (Transform c in go.transform.Children.ToArray()) Destroy(c.gameObject);
                foreach (var c in go.Components) { c.Destroyed = true; Alive.Remove(c); }
            }
            else if (o is Component c && !(o is Transform)) c.gameObject.Components.Remove(c);
        }
        /// <summary>
        /// Does nothing here, as this stub has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.ToArray().Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        /// <summary>
        /// Only sets the flag; the engine also sends OnEnable or OnDisable to the object's
        /// behaviours, which this stub never calls.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            if ((typeof(UI.Graphic).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Canvas)) && !(transform is RectTransform))
                transform.BecomeRect();
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            // Unlike the engine, no Awake or OnEnable runs here, so a behaviour's first call is
            // Start, made by the first EngineLoop.Frame after it is added.
            var c = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            c.gameObject = this;
            Components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => transform.GetComponentInChildren<T>();

        /// <summary>
        /// Matches whole names only, while the engine's Find also accepts a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.Components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var all = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                all.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return all.ToArray();
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false).FirstOrDefault();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Behaviours get Update, LateUpdate and OnGUI from the engine's frame step.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is ignored, while in Il2CppInterop this constructor binds the wrapper to its
        /// native object.
        /// </summary>
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Transform parent => _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        /// <summary>UI components turn the object's Transform into a RectTransform, as the engine does.</summary>
        internal void BecomeRect()
        {
            var rt = new RectTransform { gameObject = gameObject, localPosition = localPosition, localRotation = localRotation, localScale = localScale };
            rt.Children.AddRange(Children);
            foreach (var c in Children) c._parent = rt;
            if (_parent != null) { _parent.Children[_parent.Children.IndexOf(this)] = rt; rt._parent = _parent; }
            gameObject.Components[gameObject.Components.IndexOf(this)] = rt;
            gameObject.transform = rt;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode { None = 0, Mouse0 = 323, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, RightShift = 303 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetMouseButtonDown(int button) => button == 0 && Down.Contains(KeyCode.Mouse0);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine("[Unity] " + m);
        public static void LogWarning(object m) => Console.WriteLine("[Unity warning] " + m);
    }

    public static class Resources
    {
        /// <summary>
        /// Returns a new empty object named after the path on every call, where the engine returns
        /// the built-in asset itself.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    /// <summary>The engine's frame: live, enabled behaviours get Update, then LateUpdate, then OnGUI per IMGUI event.</summary>
    public static class EngineLoop
    {
        public static void Frame(float dt, IEnumerable<Event> guiEvents)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Call("Update");
            Call("LateUpdate");
            foreach (var e in guiEvents) { Event.current = e; Call("OnGUI"); }
            Event.current = null;
            Input.Down.Clear();
        }

        private static void Call(string method)
        {
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!b.enabled || b.Destroyed) continue;
                if (!b.Started) { b.Started = true; Invoke(b, "Start"); }
                Invoke(b, method);
            }
        }

        private static void Invoke(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            try { m?.Invoke(b, null); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogWarning($"{b.GetType().Name}.{method}: {e.InnerException}"); }
        }
    }
}
