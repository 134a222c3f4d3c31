// Stand-in for the Unity engine's objects, components and their life cycle, run one frame at a time
// by Simulation.Frame; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public Object() { live.Add(this); }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>Destroyed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object o) { if (o) Simulation.pending.Add(o); }
        /// <summary>A copy that shares nothing it can change (the arrays are replaced, never written).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // MemberwiseClone makes a shallow copy: a cloned GameObject keeps the same transform
            // and component list as the original, keeps its name unchanged, and gets no Awake or
            // OnEnable. Unity instead copies the whole hierarchy with its components, adds (Clone)
            // to the name and wakes the new scripts.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId;
            live.Add(copy);
            return copy;
        }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        public override string ToString() => name;
    }
#pragma warning restore CS0660, CS0661

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => o).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        public bool activeInHierarchy => activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(!destroyed);
        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) Simulation.Wake(b);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
                foreach (var child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Simulation.Activation(this, !was);
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.Detach();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled) Simulation.Send(b, "OnDisable");
                Simulation.Send(b, "OnDestroy");
            }
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awoken && gameObject.activeInHierarchy) Simulation.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && this && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal object waiting;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        /// <summary>Runs to the first yield at once; the rest runs a step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            if (Simulation.Advance(c)) coroutines.Add(c);
            return c;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>The stand-in's own calls: one frame of the engine's loop, and a new empty scene.</summary>
    public static class Simulation
    {
        internal static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int Order(Type type) =>
            orders.TryGetValue(type, out int order) ? order : orders[type] = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var found)) return found;
            for (var t = type; found == null && t != null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message);
            return messages[(type, message)] = found;
        }

        /// <summary>Calls the message by name, if the component has it; an exception is logged, not thrown.</summary>
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            var method = Find(b.GetType(), message);
            try { method?.Invoke(b, method.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void Activation(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour b && c)
                {
                    if (active) Wake(b);
                    else if (b.awoken && b.enabled) Send(b, "OnDisable");
                }
            foreach (var child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) Activation(child.gameObject, active);
        }

        internal static bool Advance(Coroutine c)
        {
            // Only an unfinished AsyncOperation holds a routine back. Any other yielded value,
            // such as a WaitForSeconds or a nested coroutine, lets the routine go on at the next
            // frame, where Unity would wait out the time or the other coroutine.
            if (c.waiting is AsyncOperation op && !op.isDone) return true;
            try
            {
                if (!c.routine.MoveNext()) return false;
                c.waiting = c.routine.Current;
                return true;
            }
            catch (Exception e) { Console.WriteLine("[Exception] " + e); return false; }
        }

        static void Each(List<MonoBehaviour> list, string message)
        {
            foreach (var b in list) if (b.isActiveAndEnabled) Send(b, message);
        }

        /// <summary>Runs one frame of dt seconds: Start, FixedUpdate and physics, Update, agents,
        /// coroutines, LateUpdate, audio, then the frame's destroys.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            var list = Object.live.OfType<MonoBehaviour>().Where(b => b.awoken)
                .OrderBy(b => Order(b.GetType())).ThenBy(b => b.GetInstanceID()).ToList();
            foreach (var b in list) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            // FixedUpdate and the physics step run exactly once per frame with the whole frame
            // time, not as many fixed steps of Time.fixedDeltaTime as fit, as in Unity.
            Each(list, "FixedUpdate");
            Physics.Step(dt);
            Each(list, "Update");
            foreach (var agent in Resources.FindObjectsOfTypeAll<AI.NavMeshAgent>()) agent.Step(dt);
            // A coroutine is dropped as soon as its behaviour is not active and enabled, so
            // setting enabled to false stops it here. In Unity only deactivating the object or
            // destroying the behaviour does that.
            foreach (var b in list)
                foreach (var c in b.coroutines.ToArray())
                    if (!b.isActiveAndEnabled || !Advance(c)) b.coroutines.Remove(c);
            Each(list, "LateUpdate");
            foreach (var source in Resources.FindObjectsOfTypeAll<AudioSource>()) source.Step(dt);
            Flush();
        }

        static void Flush()
        {
            while (pending.Count > 0)
            {
                var o = pending[0];
                pending.RemoveAt(0);
                o.DestroyNow();
            }
        }

        /// <summary>Destroys every object, for a new level.</summary>
        public static void ClearScene()
        {
            pending.AddRange(Object.live.OfType<GameObject>().Where(g => !g.transform.parent));
            Flush();
            foreach (var o in Object.live.ToArray()) o.DestroyNow();
        }

        internal static void Message(GameObject go, string message, params object[] args)
        {
            // Only active and enabled behaviours get the message, while Unity sends trigger
            // messages to disabled behaviours too.
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour b && b.isActiveAndEnabled) Send(b, message, args);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
