// Stand-in for the Unity engine (UnityEngine): objects, components and the smallest host loop.
// Unity can't run here; this holds only the members the game scripts and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || ((a is null || a.destroyed) && (b is null || b.destroyed));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Clones the original's game object with all its children and components; references
        /// between them point to the clones, and each cloned component is woken.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = source.CloneInto(map, null);
            clone.name = source.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;

            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(component, mapped);
                    }
                }
            }
            foreach (var component in map.Values.OfType<Component>().ToList())
                component.SendMessage("Awake");

            return (T)(original is GameObject ? clone : map[original]);
        }

        /// <summary>
        /// Destruction here happens at once, so the object compares equal to null and leaves the
        /// scene list straight after this call. Unity instead delays the actual destruction until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                    Destroy(child.gameObject);
                go.destroyed = true;
                foreach (var component in go.components)
                    component.destroyed = true;
                EngineHost.sceneObjects.Remove(go);
            }
            else if (obj is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            EngineHost.sceneObjects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        internal GameObject CloneInto(Dictionary<Object, Object> map, Transform parent)
        {
            var clone = new GameObject(name);
            map[this] = clone;
            map[transform] = clone.transform;
            clone.transform.position = transform.position;
            clone.transform.rotation = transform.rotation;
            if (parent != null)
                clone.transform.SetParent(parent);

            foreach (var component in components.Where(c => !(c is Transform)))
            {
                var copy = component.Copy();
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[component] = copy;
            }
            foreach (var child in transform.children)
                child.gameObject.CloneInto(map, clone.transform);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>
        /// This copies every field shallowly, so a list or array field is shared by the original
        /// and the clone. Unity's Instantiate copies only serialized fields, gives the clone its
        /// own copies of serialized collections, and does not carry over fields it does not
        /// serialize.
        /// </summary>
        internal Component Copy() => (Component)MemberwiseClone();

        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Runs the routine up to its first yield now; the host loop resumes it from then on.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineHost.Step(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal double resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// The host's frame loop: each Frame advances simulated time, calls Start once on components
    /// that have not started, then resumes the coroutines that are due.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        static readonly List<Coroutine> running = new List<Coroutine>();

        public static IReadOnlyList<GameObject> SceneObjects => sceneObjects;

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.now += deltaTime;
            // Taken before Start, so a routine started there is first resumed in the next frame.
            var due = running.ToList();

            foreach (var behaviour in sceneObjects.ToList().SelectMany(go => go.components.OfType<MonoBehaviour>().ToList()))
            {
                if (behaviour.started || behaviour.destroyed)
                    continue;
                behaviour.started = true;
                behaviour.SendMessage("Start");
            }

            foreach (var coroutine in due)
            {
                running.Remove(coroutine);
                if (coroutine.resumeAt <= Time.now)
                    Step(coroutine);
                else
                    running.Add(coroutine);
            }
        }

        internal static void Step(Coroutine coroutine)
        {
            if (coroutine.owner.destroyed || !coroutine.routine.MoveNext())
                return;

            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.now + wait.seconds : Time.now;
            running.Add(coroutine);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Summed in double, so a routine waiting a whole number of frames resumes on time.
        /// </summary>
        internal static double now;
        public static float deltaTime { get; internal set; }
    }
}
