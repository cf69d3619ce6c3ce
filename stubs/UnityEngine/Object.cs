// Stand-in for the Unity engine's object model: objects, game objects, components, behaviours with
// their coroutines, simulated time and the debug log. Plain work only, no engine behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so that a fresh game can destroy them all and time can reach the behaviours.
        internal static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public string name { get; set; }

        public Object()
        {
            live.Add(this);
        }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object x, Object y) => !x ? !y : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (!o) return;
            // Destruction takes effect at once here, so the object tests false right after the
            // call; Unity waits until the end of the current frame.
            o.destroyed = true;
            live.Remove(o);
            o.OnDestroyed();
        }

        public static void DontDestroyOnLoad(Object o)
        {
            // One scene only here: nothing is unloaded.
        }

        internal virtual void OnDestroyed()
        {
        }

        // Calls a Unity message (Awake, FixedUpdate, OnDestroy) when the object's class declares it.
        internal void SendMessage(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent when a component is added; Start, which Unity calls before a
            // behaviour's first update, is never sent here.
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
            {
                found ??= child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            SendMessage("OnDestroy");
        }
    }

    // (host) Enumerates its children, as in Unity.
    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public Vector3 position { get; set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position is left as it is; in Unity, true keeps
            // the world position by changing the local one.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Time.Resume(new Time.Coroutine { owner = this, routine = routine });
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        internal sealed class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public float resumeAt;
        }

        private static readonly List<Coroutine> waiting = new List<Coroutine>();

        public const float fixedDeltaTime = 0.02f;

        public static float time { get; private set; }

        // (host) Lets simulated time pass in fixed steps: each step runs the coroutines that are due and
        // calls FixedUpdate on the live components that declare one.
        public static void Simulate(float seconds)
        {
            for (int step = Mathf.RoundToInt(seconds / fixedDeltaTime); step > 0; step--)
            {
                time += fixedDeltaTime;
                foreach (Coroutine due in waiting.ToArray())
                {
                    if (due.resumeAt > time + 0.0001f) continue;
                    waiting.Remove(due);
                    if (due.owner) Resume(due);
                }
                foreach (Object o in Object.live.ToArray())
                {
                    if (o is MonoBehaviour behaviour && behaviour) behaviour.SendMessage("FixedUpdate");
                }
            }
        }

        internal static void Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext()) return;
            coroutine.resumeAt = time + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
            waiting.Add(coroutine);
        }

        internal static void Forget() => waiting.Clear();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }
}
