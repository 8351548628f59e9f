// Stand-in for the Unity engine: objects, components and scenes as the plug-in uses them, and
// for the host a frame step (Frame.Step) that calls each live component's Update.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed, kept;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void DontDestroyOnLoad(Object target)
        {
            ((target as Component)?.gameObject ?? target).kept = true;
        }

        public static void Destroy(Object target)
        {
            // Destruction is immediate in this stub; Unity destroys objects at the end of the
            // current frame.
            target.destroyed = true;
            if (target is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (var c in go.components) c.destroyed = true;
            }
            else if (target is Component component) component.gameObject.components.Remove(component);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
                foreach (var c in go.components)
                    if (c is T found) return found;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; Live.Add(this); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Awake runs before AddComponent returns, as in the engine.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Call(c, "Awake");
            return c;
        }

        internal static void Call(Component c, string message)
        {
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    // For the host: the engine's frame loop.
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (var go in GameObject.Live.ToArray())
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed) GameObject.Call(c, "Update");
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // The old scene's objects go, but for those kept by DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            // Both the scene switch and sceneLoaded happen inside this call; Unity's LoadScene
            // completes on the next frame.
            foreach (var go in GameObject.Live.ToArray())
                if (!go.kept) Object.Destroy(go);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
