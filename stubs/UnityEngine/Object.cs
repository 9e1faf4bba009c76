// Stand-in for Unity's scene objects: Object, GameObject, Component, Behaviour, MonoBehaviour with its coroutines, Time
// and the frame loop that a host advances with MonoBehaviour.RunFrame. Written from what the plugin and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// This stub gives the bare name, while Unity's Object.ToString adds the type in brackets
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, null, true, position, rotation);

        private static T Instantiate<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original is Material m ? (T)(Object)new Material(m) : (T)original.MemberwiseClone();
            var map = new Dictionary<object, object>();
            // The copy keeps the original's name in this stub, while Unity's Instantiate appends
            // "(Clone)" to the name of the copied root.
            var go = Copy(srcGo, map);
            foreach (var kv in map)
                if (kv.Value is Component c) Remap(c, map);
            go.transform.parentT = null;
            if (parent != null) go.transform.SetParent(parent, false);
            if (place) { go.transform.position = position; go.transform.rotation = rotation; }
            foreach (var kv in map)
                if (kv.Value is Component c)
                {
                    c.OnCopied();
                    if (c is MonoBehaviour mb) mb.Register();
                }
            return (T)map[original];
        }

        private static GameObject Copy(GameObject src, Dictionary<object, object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            map[src] = go;
            go.comps = new List<Component>();
            foreach (var c in src.comps)
            {
                var k = (Component)c.MemberwiseClone();
                k.go = go;
                go.comps.Add(k);
                map[c] = k;
            }
            var t = go.transform;
            t.children = new List<Transform>();
            foreach (var child in src.transform.children)
            {
                var cc = Copy(child.gameObject, map);
                cc.transform.parentT = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        // Points every reference into the copied hierarchy at its copy: plain fields, arrays and lists.
        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var ty = c.GetType(); ty != typeof(Object); ty = ty.BaseType)
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == nameof(Transform.children) || f.Name == nameof(Component.go)) continue;
                    var v = f.GetValue(c);
                    if (v == null) continue;
                    if (v is Object && map.TryGetValue(v, out var to)) f.SetValue(c, to);
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var na = (Array)arr.Clone();
                        for (var i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is object e && map.TryGetValue(e, out var to2)) na.SetValue(to2, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList list && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                    {
                        var nl = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in list) nl.Add(e != null && map.TryGetValue(e, out var to3) ? to3 : e);
                        f.SetValue(c, nl);
                    }
                }
        }

        /// <summary>
        /// Destroy takes effect at once in this stub, unlike Unity, which delays it until after the
        /// current Update loop and leaves the object usable until then.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }

        public static void DestroyImmediate(Object o)
        {
            if (Gone(o)) return;
            if (o is GameObject go)
            {
                go.transform.SetParent(null, false);
                Kill(go);
            }
            else if (o is Component c)
            {
                // This stub removes any component, a Transform included, while Unity refuses to
                // destroy a Transform and logs an error instead.
                c.go.comps.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        private static void Kill(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.comps) c.destroyed = true;
            foreach (var t in go.transform.children) Kill(t.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            comps.Add(new Transform { go = this });
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) mb.Register();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => comps.Find(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var all = new List<Component>();
            Collect(type, includeInactive, all, true);
            return all.Count > 0 ? all[0] : null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<Component>();
            Collect(typeof(T), includeInactive, all, false);
            return all.ConvertAll(c => (T)(object)c).ToArray();
        }

        private void Collect(Type type, bool inactive, List<Component> into, bool first)
        {
            if (!inactive && !activeInHierarchy || first && into.Count > 0) return;
            foreach (var c in comps) if (type.IsInstanceOfType(c)) into.Add(c);
            foreach (var t in transform.children) t.gameObject.Collect(type, inactive, into, first);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        // Called on a copy made by Instantiate once its references point into the copied hierarchy.
        protected internal virtual void OnCopied() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal float wakeAt;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private List<Coroutine> routines = new List<Coroutine>();

        internal void Register()
        {
            routines = new List<Coroutine>();
            lock (live) live.Add(this);
            // This stub calls Awake only if the object is active at this moment, and it calls no
            // callbacks other than Awake and Update. Unity calls Awake when an inactive object is
            // first activated, and it also runs OnEnable and Start.
            if (gameObject.activeInHierarchy) Call("Awake");
        }

        private void Call(string method)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            if (Step(c)) routines.Add(c);
            return c;
        }

        // Runs a coroutine to its next yield; false once it has ended.
        private static bool Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            // Any yield other than WaitForSeconds resumes on the next frame here, a nested
            // Coroutine included, while Unity waits for a nested Coroutine to finish.
            c.wakeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
            return true;
        }

        /// <summary>The host's hook: advances the clock by deltaTime and runs one frame of every live behaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] now;
            lock (live) { live.RemoveAll(b => b.destroyed); now = live.ToArray(); }
            foreach (var b in now)
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                b.Call("Update");
            }
            foreach (var b in now)
            {
                // A disabled behaviour's coroutines pause here. In Unity, disabling the behaviour
                // leaves its coroutines running, and only deactivating the object or destroying it
                // stops them.
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                foreach (var c in b.routines.ToArray())
                    if (Time.time >= c.wakeAt && !Step(c)) b.routines.Remove(c);
            }
        }
    }
}
