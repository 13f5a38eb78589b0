// Stand-in for the Unity engine's core (UnityEngine.CoreModule): objects, game objects, components and
// coroutines, with only the members that the plugin and the game stand-in use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Returns a copy of the object.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // This stub makes a shallow copy that keeps the name, so the copy shares lists and
            // arrays with the original. Unity's Instantiate appends "(Clone)" to the name and
            // copies serialized fields.
            return (T)original.MemberwiseClone();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.loaded;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public Scene scene { get; }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Only Awake runs here. Unity also calls OnEnable on an enabled behaviour and Start
            // before its first frame, which this stub never does.
            if (awake != null) awake.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public void SetParent(Transform parent) { parent.children.Add(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        /// <summary>Runs the routine's first step at once and the rest on later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Running.Add(routine);
            return new Coroutine();
        }

        /// <summary>Host side: runs frames, one step of every coroutine each, until no coroutine is left.</summary>
        public static void RunFrames()
        {
            while (Running.Count > 0)
                foreach (IEnumerator routine in Running.ToArray())
                    if (!routine.MoveNext()) Running.Remove(routine);
        }
    }
}
