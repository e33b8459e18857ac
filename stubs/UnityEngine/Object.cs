// Stand-in for the game engine (object model: objects, components, transforms, behaviours, coroutines), written from this plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id;
        string objName;
        internal bool destroyed, pendingDestroy;

        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() { if (id == 0) id = Interlocked.Increment(ref nextId); return id; }
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Destroys the object at the end of the current frame (see Engine.Step).</summary>
        public static void Destroy(Object obj) { if (!Dead(obj) && !obj.pendingDestroy) { obj.pendingDestroy = true; Engine.destroyQueue.Add(obj); } }
        /// <summary>Does nothing: the stand-in never unloads a scene.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (Transform)null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Instantiate(original, (Transform)null);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.localRotation = rotation; }
            return c;
        }
        /// <summary>Clones a GameObject (or a component's GameObject) with its components and children, names it "name(Clone)", puts it under parent and runs Awake on the clone's behaviours.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The object to instantiate is null or destroyed.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            // Copies every instance field, private and non-serialized ones included. Unity's
            // Instantiate copies only serialized fields.
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            // Sends Awake to every cloned behaviour, including those on inactive objects, and
            // sends no OnEnable or Start. Unity runs Awake only for objects active in the
            // hierarchy, then OnEnable.
            foreach (var c in clone.GetComponentsInChildren<MonoBehaviour>(true)) Engine.Send(c, "Awake");
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, activeSelf = src.activeSelf };
            map[src] = go;
            var st = src.transform; var t = go.transform;
            t.localPosition = st.localPosition; t.localScale = st.localScale; t.localRotation = st.localRotation;
            map[st] = t;
            foreach (var c in src.components)
                if (!(c is Transform) && !c.destroyed) map[c] = go.Add(c.GetType(), false);
            foreach (var child in st.children.ToArray())
                if (!child.gameObject.destroyed) CloneTree(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        /// <summary>Shallow copy of the component's fields; references to objects of the cloned tree point to their clones. MonoBehaviour's own engine state is not copied.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                foreach (var f in type.GetFields(all))
                {
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
            }
        }

        /// <summary>Every live component (or GameObject) that is a T, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in Engine.objects.ToArray())
            {
                // Objects whose GameObject is inactive are listed too, whereas Unity's
                // FindObjectsOfType<T>() leaves them out.
                if (go.destroyed) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tr;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            tr = (Transform)Add(typeof(Transform), false);
            Engine.objects.Add(this);
        }

        public Transform transform => tr;
        public int layer { get; set; }
        public bool activeSelf { get => active; internal set => active = value; }
        public bool activeInHierarchy { get { for (var t = tr; t != null; t = t.parent) if (!t.gameObject.active) return false; return true; } }
        /// <summary>
        /// Only flips the flag and sends no OnEnable or OnDisable, unlike Unity's SetActive.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), true);
        public Component AddComponent(Type type) => Add(type, true);

        internal Component Add(Type type, bool awake)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException(type + " is not a concrete Component type");
            var previous = Component.constructingFor;
            Component.constructingFor = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            finally { Component.constructingFor = previous; }
            if (awake && c is MonoBehaviour) Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => tr.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject constructingFor;
        readonly GameObject owner;

        /// <summary>Components are made by AddComponent; one constructed directly gets a GameObject of its own (named after its type), without Awake.</summary>
        protected Component()
        {
            owner = constructingFor ?? (this is Transform ? null : new GameObject(GetType().Name));
            constructingFor = null;
            if (owner != null) owner.components.Add(this);
        }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || owner.activeInHierarchy) Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (t.gameObject.destroyed || !includeInactive && !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.components) if (c is T x && !c.destroyed) list.Add(x);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        internal Transform() { }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>World position: the parent's world position plus the local position (rotation and scale are not applied).</summary>
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT == null ? value : value - parentT.position;
        }
        /// <summary>Product of the local scales up to the root.</summary>
        public Vector3 lossyScale { get { var s = localScale; for (var p = parentT; p != null; p = p.parentT) s = Vector3.Scale(s, p.localScale); return s; } }
        public Transform parent { get => parentT; set => SetParent(value, true); }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var p = parent; p != null; p = p.parentT) if (p == this) throw new InvalidOperationException("SetParent would make a cycle");
            var world = position;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            // Only the world position is kept. Unity's SetParent with worldPositionStays also
            // keeps world rotation and scale.
            if (worldPositionStays) position = world;
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, parent)) return true; return false; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here, whereas in Unity setting enabled on a MonoBehaviour calls its
        /// OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Returned by StartCoroutine; a routine may also yield it to wait for it.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitFor;
        internal int lastFrame;
        public bool finished { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); lastFrame = Time.frameCount; }

        /// <summary>Runs the routine up to its next yield. Nested IEnumerators run as sub-routines at once.</summary>
        internal void Step()
        {
            lastFrame = Time.frameCount;
            waitFor = null;
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Engine.Report(ex, owner); Stop(); return; }
                if (!more) { stack.Pop(); (e as IDisposable)?.Dispose(); continue; }
                var cur = e.Current;
                if (cur is IEnumerator nested) { stack.Push(nested); continue; }
                if (cur is Coroutine c && !c.finished) waitFor = c;
                return;
            }
            finished = true;
        }

        /// <summary>Disposes every open enumerator, so finally blocks run.</summary>
        internal void Stop()
        {
            if (finished) return;
            finished = true;
            while (stack.Count > 0)
                try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception ex) { Engine.Report(ex, owner); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield before returning; later steps run once per frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive GameObject. Unity refuses to start a coroutine there and
            // logs an error.
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); coroutines.Clear(); }
    }
}
