// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour, coroutines) and its frame loop. Not Unity: only what the plugin and the
// other stand-ins call, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        private string _name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public int GetInstanceID() => _id;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Unity's Equals treats a destroyed object as equal to null, as the == operator does. This
        /// stub compares references only, so a destroyed object never Equals null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            return copy;
        }

        /// <summary>Destroys at once: components get OnDestroy, a GameObject takes its children along.</summary>
        public static void Destroy(Object obj)
        {
            // Unity delays the actual destruction until after the current Update loop. This stub
            // removes the children and components and marks the object destroyed during the call
            // itself.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component c)
            {
                EngineLoop.Destroyed(c);
                c.gameObject.m_components.Remove(c);
            }
            obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject go = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = Cloner.Clone(go);
            copy.transform.SetParent(parent, worldPositionStays);
            EngineLoop.AwakeTree(copy);
            // The copy keeps the source's name unchanged, while Unity appends "(Clone)" to the
            // name of an instantiated object.
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        /// <summary>
        /// The sort mode argument is ignored, so InstanceID gives no ordering here. As in Unity's
        /// default, only components on active objects are found, gathered root by root.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return EngineLoop.Roots().SelectMany(r => r.GetComponentsInChildren<T>(false)).ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            EngineLoop.Created(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(GameObject source)
        {
            name = source.name;
            layer = source.layer;
            _activeSelf = source._activeSelf;
        }

        internal void SetTransform(Transform t) { transform = t; m_components.Insert(0, t); }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Unity sends OnEnable and OnDisable when activity changes. This stub sends neither,
            // and on activation it only sends Awake to components that have not yet been awoken.
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) EngineLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (!(c is Transform) && activeInHierarchy) EngineLoop.Awake(c);
            return c;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            into.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, into);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here is a plain property write and sends no OnEnable or OnDisable,
        /// unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            EngineLoop.Reparented(gameObject);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == ancestor) return true;
            return false;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>
    /// The stand-in's player loop: one call advances Time by dt and runs Update, coroutines,
    /// LateUpdate, each camera's render, OnGUI and the coroutines waiting for the end of the frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        private static readonly List<GameObject> s_roots = new List<GameObject>();
        private static readonly List<Coroutine> s_nextFrame = new List<Coroutine>(), s_endOfFrame = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> Roots() => s_roots.Where(g => g != null).ToList();
        internal static void Created(GameObject go) => s_roots.Add(go);
        internal static void Reparented(GameObject go)
        {
            s_roots.Remove(go);
            if (go.transform.parent == null && !go.m_destroyed) s_roots.Add(go);
        }

        internal static void AwakeTree(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(false)) Awake(c);
        }

        internal static void Awake(Component c)
        {
            if (c is Transform || !s_awoken.Add(c)) return;
            if (c is MonoBehaviour mb) { s_behaviours.Add(mb); Send(mb, "Awake"); }
        }

        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour mb && s_awoken.Contains(c)) Send(mb, "OnDestroy");
            s_behaviours.Remove(c as MonoBehaviour);
            s_nextFrame.RemoveAll(r => r.Owner == c);
            s_endOfFrame.RemoveAll(r => r.Owner == c);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return; }
            // Any yielded value other than WaitForEndOfFrame resumes on the next frame. A yielded
            // nested IEnumerator or Coroutine is therefore not run or waited for, unlike Unity,
            // which waits for it to finish.
            if (more) (co.Routine.Current is WaitForEndOfFrame ? s_endOfFrame : s_nextFrame).Add(co);
        }

        private static void Resume(List<Coroutine> waiting)
        {
            Coroutine[] now = waiting.ToArray();
            waiting.Clear();
            foreach (Coroutine co in now) if (co.Owner != null) Step(co);
        }

        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            RenderStats.BeginFrame();
            // This loop never sends Start, whereas Unity calls Start once before a behaviour's
            // first Update. FixedUpdate is not run either.
            Broadcast("Update");
            Resume(s_nextFrame);
            Broadcast("LateUpdate");
            foreach (Camera cam in Camera.allCameras) cam.Render();
            GUI.BeginFrame();
            Broadcast("OnGUI");
            Resume(s_endOfFrame);
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb != null && mb.isActiveAndEnabled) Send(mb, message);
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    /// <summary>Object.Instantiate's copy: the hierarchy with its components, references inside the copy pointed at the copy.</summary>
    internal static class Cloner
    {
        public static GameObject Clone(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            var copies = new List<Component>();
            GameObject root = Copy(source, null, map, copies);
            foreach (Component copy in copies) Remap(copy, map);
            return root;
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map, List<Component> copies)
        {
            var go = new GameObject(source);
            map[source] = go;
            var t = (Transform)source.transform.CloneShallow();
            t.GetType().GetField("m_children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
            t.m_parent = null;
            t.gameObject = go;
            go.SetTransform(t);
            map[source.transform] = t;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            else EngineLoop.Created(go);
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneShallow();
                copy.gameObject = go;
                go.m_components.Add(copy);
                map[c] = copy;
                copies.Add(copy);
            }
            foreach (Transform child in source.transform.m_children) Copy(child.gameObject, t, map, copies);
            return go;
        }

        private static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, Value(f.GetValue(target), map));
        }

        private static object Value(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
                case Events.UnityEventBase e: return e.Copy();
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Value(arr.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) l.Add(Value(item, map));
                    return l;
            }
            Type type = v.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Namespace != null && type.Namespace.StartsWith("UnityEngine"))
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive) f.SetValue(v, Value(f.GetValue(v), map));
            }
            return v;
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => System.Console.Error.WriteLine("[Unity] " + e);
    }
}
