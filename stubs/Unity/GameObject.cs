// Stand-in for Unity's UnityEngine (not the real engine): GameObject, Component, Behaviour, MonoBehaviour and their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        Transform t;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            all.Add(this);
            t = (Transform)Activator.CreateInstance(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform), true);
            t.go = this;
            this.components.Add(t);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => destroyed ? throw Gone(this) : t;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag is set that the
        /// project does not define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (t.parentT is null || t.parentT.go.activeInHierarchy);
        public Scene scene => t.root.go.kept ? new Scene("DontDestroyOnLoad", -1) : SceneManager.GetActiveScene();

        internal static MissingReferenceException Gone(Object o) =>
            new MissingReferenceException($"The object of type '{o.GetType().Name}' has been destroyed but you are still trying to access it.");

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Refresh();
        }

        // Runs Awake, OnEnable and OnDisable on this object and its children as their active state now asks.
        internal void Refresh()
        {
            foreach (var c in components.ToList()) c.Wake();
            foreach (var child in t.children.ToList()) child.go.Refresh();
        }

        internal void DestroyTree()
        {
            foreach (var child in t.children.ToList()) child.go.DestroyTree();
            foreach (var c in components.ToList()) c.DestroyComponent();
            t.SetParentRaw(null);
            all.Remove(this);
            destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            c.Wake();
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(t)) return t;
            var n = (Transform)Activator.CreateInstance(type, true);
            n.go = this;
            n.localPosition = t.localPosition;
            n.localRotation = t.localRotation;
            n.localScale = t.localScale;
            n.parentT = t.parentT;
            if (n.parentT is object) n.parentT.children[n.parentT.children.IndexOf(t)] = n;
            n.children.AddRange(t.children);
            foreach (var child in n.children) child.parentT = n;
            components[components.IndexOf(t)] = n;
            t.destroyed = true;
            return t = n;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in t.children.ToList())
                foreach (var g in child.go.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var p = t; p is object; p = p.parentT)
                if (includeInactive || p.go.activeInHierarchy)
                {
                    var c = p.go.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => destroyed ? throw GameObject.Gone(this) : go;
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Read-only here, while Unity's Component.tag can also be set, and setting it changes the
        /// game object's tag.
        /// </summary>
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void Wake() { }
        internal virtual void Sleep() { }

        internal void DestroyComponent()
        {
            Sleep();
            go.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true, awoken, startRan, live;

        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf != value) { enabledSelf = value; Wake(); } }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && go.activeInHierarchy;

        internal override void Wake()
        {
            if (destroyed) return;
            bool active = go.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed) return;
            }
            bool want = active && enabledSelf;
            if (want == live) return;
            live = want;
            if (!active) (this as MonoBehaviour)?.StopAllCoroutines();
            Messages.Send(this, want ? "OnEnable" : "OnDisable");
        }

        internal override void Sleep()
        {
            if (live) { live = false; Messages.Send(this, "OnDisable"); }
            (this as MonoBehaviour)?.StopAllCoroutines();
            if (awoken) Messages.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            Loop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) => routines.FirstOrDefault(c => c.root == routine)?.Stop();
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) c.Stop(); }
    }

    // The engine's messages (Awake, Start, Update, ...), found by name on the class or a base class, any visibility.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Behaviour target, string message)
        {
            var type = target.GetType();
            if (!cache.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                if (method.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator root;
        internal bool done;
        object wait;
        int waitFrame;
        double until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            owner.routines.Remove(this);
        }

        internal bool Ready => !done && Time.frameCount > waitFrame && (wait is Coroutine c ? c.done : Time.now >= until - 1e-6);

        internal void Step()
        {
            while (!done)
            {
                if (owner.destroyed) { Stop(); return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                wait = top.Current;
                if (wait is IEnumerator nested) { stack.Push(nested); continue; }
                waitFrame = Time.frameCount;
                // WaitForSecondsRealtime counts on the same frame clock as WaitForSeconds, while
                // in Unity it follows real time and Time.timeScale does not affect it.
                until = wait is WaitForSeconds w ? Time.now + w.seconds : wait is WaitForSecondsRealtime r ? Time.now + r.seconds : 0;
                return;
            }
        }
    }
}
