// Stand-in for the Unity engine: objects, the scene, components and the per-frame loop, as far as the
// plugin and the example call them. Not Unity's code; no rendering, physics or hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceID;
        private int instanceID = ++lastInstanceID;

        public string name { get; set; }

        public int GetInstanceID() => instanceID;

        internal void NewInstanceID() => instanceID = ++lastInstanceID;

        // Components of active scene objects only; prefab templates are inactive.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return PlayerLoop.Scene.Where(go => go.activeSelf).SelectMany(go => go.Components.OfType<T>()).ToArray();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copy keeps the original's name here, unlike Unity, which appends "(Clone)".
            GameObject copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (Component component in original.Components.Where(component => !(component is Transform)))
            {
                // MemberwiseClone shares reference fields, such as lists and item data, with the
                // template, unlike Unity, which copies serialized fields deeply.
                copy.Components.Add(component.CopyTo(copy));
            }
            // The copy is always made active here, unlike Unity, where a clone of an inactive
            // original stays inactive.
            copy.SetActive(true);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate and applies only to GameObjects in this stub, unlike Unity,
            // which defers it to the end of the frame and also destroys single components.
            if (obj is GameObject go && PlayerLoop.Scene.Remove(go))
            {
                go.Components.ForEach(component => component.Call("OnDestroy"));
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private readonly HashSet<Component> awoken = new HashSet<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            PlayerLoop.Scene.Add(this);
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)Components[0];

        // Awake runs when the component is added to an active object, else when the object is activated.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            SetActive(activeSelf);
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            foreach (Component component in value ? Components.ToList() : new List<Component>())
            {
                if (awoken.Add(component))
                {
                    component.Call("Awake");
                }
            }
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.NewInstanceID();
            return copy;
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeSelf && PlayerLoop.Scene.Contains(gameObject);
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public sealed class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }

        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>The host's side of the engine: the scene and one frame of the player loop.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        /// <summary>Empties the scene and sets Time.time back to 0, as a new game does.</summary>
        public static void Reset()
        {
            Scene.Clear();
            Time.time = 0f;
        }

        /// <summary>Moves Time.time on by one frame and calls Update on every active MonoBehaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled)
                {
                    // Only Update is called in this stub, unlike Unity, which also calls Start
                    // before the first Update and LateUpdate afterwards.
                    behaviour.Call("Update");
                }
            }
        }
    }
}
