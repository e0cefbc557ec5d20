// Stand-in for the Unity engine's object model: Object's null rule, GameObject and Component
// hierarchy, behaviour messages, RectTransform layout maths and the frame loop (Engine).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>Unity's null rule: a destroyed object is false and equals null.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Ends the object after this frame's LateUpdate.</summary>
        public static void Destroy(Object o) { if (o) Engine.doomed.Add(o); }
        public static void DestroyImmediate(Object o) => Engine.End(o);
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<Object> loaded = new List<Object>();
        public ScriptableObject() { loaded.Add(this); }
    }

    public static class Resources
    {
        /// <summary>
        /// Finds only objects built as ScriptableObject in this stub, unlike Unity, which also
        /// returns loaded GameObjects, components and other assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            ScriptableObject.loaded.OfType<T>().Where(o => o).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Engine.roots.Add(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject() : this("New Game Object") { }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (activeInHierarchy != before) Engine.Activate(this, !before);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is Behaviour b) Engine.Wake(b);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            result.AddRange(go.components.OfType<T>().Where(c => (c as Object)));
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            // Walks up from this object whether or not each GameObject is active, unlike Unity,
            // whose GetComponentInParent skips inactive GameObjects by default.
            for (Transform t = transform; t; t = t.parent)
                if (t.GetComponent<T>() is T c && (c as Object)) return c;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        internal bool awoken, started, live;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (awoken && gameObject.activeInHierarchy) Engine.SetLive(this, value);
            }
        }
        public bool isActiveAndEnabled => on && awoken && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 position3;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        /// <summary>Keeps local values whether or not worldPositionStays is set.</summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            bool before = gameObject.activeInHierarchy;
            (parentTransform ? parentTransform.children : Engine.roots).Remove(this);
            parentTransform = p;
            (p ? p.children : Engine.roots).Add(this);
            if (gameObject.activeInHierarchy != before) Engine.Activate(gameObject, !before);
        }

        internal void Detach() => Siblings.Remove(this);
        private List<Transform> Siblings => parentTransform ? parentTransform.children : Engine.roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int i) { Siblings.Remove(this); Siblings.Insert(i, this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() { Siblings.Remove(this); Siblings.Add(this); }

        public virtual Vector3 localPosition { get => position3; set => position3 = value; }
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + Vector3.Scale(localScale, p);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = (parent ? parent.InverseTransformPoint(p) : p) - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, localScale.z == 0 ? 0 : d.z / localScale.z);
        }
    }

    /// <summary>Rect maths as Unity does it; the root of a hierarchy lies in a screen-sized rect.</summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotPoint = new Vector2(0.5f, 0.5f);
        private Vector2 size = new Vector2(100, 100), anchored;
        /// <summary>Whether anything placed this rect, for the host's dump.</summary>
        public bool placed;

        public Vector2 anchorMin { get => min; set { min = value; placed = true; } }
        public Vector2 anchorMax { get => max; set { max = value; placed = true; } }
        public Vector2 pivot { get => pivotPoint; set { pivotPoint = value; placed = true; } }
        public Vector2 sizeDelta { get => size; set { size = value; placed = true; } }
        public Vector2 anchoredPosition { get => anchored; set { anchored = value; placed = true; } }

        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, pivotPoint);
            set { Vector2 hi = offsetMax; sizeDelta = hi - value; anchoredPosition = value + Vector2.Scale(size, pivotPoint); }
        }

        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - pivotPoint);
            set { Vector2 lo = offsetMin; sizeDelta = value - lo; anchoredPosition = lo + Vector2.Scale(size, pivotPoint); }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Vector2 s = Vector2.Scale(ParentRect.size, max - min) + size;
                return new Rect(-pivotPoint.x * s.x, -pivotPoint.y * s.y, s.x, s.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 lo = pr.min + Vector2.Scale(pr.size, min), hi = pr.min + Vector2.Scale(pr.size, max);
                return lo + Vector2.Scale(hi - lo, pivotPoint);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference + anchored; return new Vector3(p.x, p.y, base.localPosition.z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; base.localPosition = new Vector3(0, 0, value.z); }
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine("[Info   :Unity Log] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Error  :Unity Log] " + e);
    }

    /// <summary>The engine's player loop: messages, frames and the end of destroyed objects.</summary>
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public const float FrameSeconds = 1f / 60f;

        internal static void Send(Behaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>OnEnable and OnDisable alternate: each is sent once a change.</summary>
        internal static void SetLive(Behaviour b, bool on)
        {
            if (b.live == on) return;
            b.live = on;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void Wake(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled && b.gameObject.activeInHierarchy) SetLive(b, true);
        }

        internal static void Activate(GameObject go, bool on)
        {
            foreach (Behaviour b in go.components.OfType<Behaviour>().ToArray())
                if (on) Wake(b);
                else SetLive(b, false);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject, on);
        }

        private static IEnumerable<Behaviour> Running(Transform t)
        {
            if (!t.gameObject.activeSelf) yield break;
            foreach (Behaviour b in t.gameObject.components.OfType<Behaviour>())
                if (b.enabled) yield return b;
            foreach (Transform child in t.children)
                foreach (Behaviour b in Running(child)) yield return b;
        }

        /// <summary>One frame: Start where due, Update, LateUpdate, then the end of what Destroy marked.</summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            Behaviour[] running = roots.ToArray().SelectMany(Running).ToArray();
            foreach (Behaviour b in running)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in running) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (Behaviour b in running) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            Object[] ending = doomed.ToArray();
            doomed.Clear();
            foreach (Object o in ending) End(o);
        }

        internal static void End(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                if (go.activeInHierarchy) Activate(go, false);
                go.transform.Detach();
                Finish(go);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b) SetLive(b, false);
                if (c is Behaviour d && d.awoken) Send(d, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        private static void Finish(GameObject go)
        {
            foreach (Behaviour b in go.components.OfType<Behaviour>())
                if (b.awoken) Send(b, "OnDestroy");
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
            foreach (Transform child in go.transform.children.ToArray()) Finish(child.gameObject);
        }
    }
}
