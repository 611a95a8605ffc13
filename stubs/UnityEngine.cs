/*
 * Stand-in for the Unity engine, which can't be had here: a plain object model (game objects with
 * components and a transform hierarchy), the frame loop that sends Awake, Start and Update, key
 * input, built-in resources as blank placeholders, and the value types CWAPI uses. Nothing is
 * drawn. Application.RunFrames is the stand-in's own: the host calls it where Unity would run its
 * player loop, and Input.PressKey and Input.ReleaseKey play a key for the next frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // The original is cast to GameObject, so passing a component throws
            // InvalidCastException here. Unity instead clones the component's whole game object
            // and returns the copied component. instantiateInWorldSpace is ignored.
            return (T)(Object)((GameObject)(Object)original).Clone(parent);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return GameObject.ActiveComponents().OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal List<Component> components = new List<Component>();

        /// <summary>
        /// Only each object's own activeSelf is checked, so components under an inactive parent
        /// still count here. Unity's find calls skip objects that are inactive in the hierarchy.
        /// </summary>
        internal static IEnumerable<Component> ActiveComponents() => Live.Where(go => go.activeSelf).SelectMany(go => go.components);

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
            Live.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent at once even when the game object is inactive; Unity holds it back
            // until the object first becomes active.
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            // Inactive children are searched too, unlike Unity's GetComponentsInChildren without
            // includeInactive, which skips them.
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        // Copies this object, its components and its children, as Unity's Instantiate does.
        internal GameObject Clone(Transform parent)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.name = name + "(Clone)";
            // MemberwiseClone leaves each copied component with the original's references, so
            // lists and other reference fields are shared. Unity's Instantiate copies serialized
            // fields apart.
            copy.components = components.Select(component => component.CopyFor(copy)).ToList();
            copy.transform = (Transform)copy.components[0];
            copy.transform.children = new List<Transform>();
            copy.transform.parent = parent;
            foreach (var child in transform.children)
                child.gameObject.Clone(copy.transform);
            Live.Add(copy);
            foreach (var component in copy.components)
                component.SendMessage("Awake");
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // As in Unity, a component's name is its game object's.
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal Component CopyFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal void SendMessage(string methodName)
        {
            // Only this component's own parameterless method is called; Unity's SendMessage calls
            // it on every component of the game object.
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent here, unlike Unity's CreateInstance, which calls it on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class RuntimeAnimatorController : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        // Takes the image's size from its PNG header; bytes that are no PNG leave the texture as
        // it was and give false.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's corner, as Unity gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public static Vector2 zero => new Vector2(0, 0);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 zero => new Vector3(0, 0, 0);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color(1, 1, 1, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Ceil(float f) => (float)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Info   :   Unity Log] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error  :   Unity Log] " + message);
    }

    public enum KeyCode { Return, BackQuote }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        public static void PressKey(KeyCode key) => down.Add(key);
        public static void ReleaseKey(KeyCode key) => up.Add(key);

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
        }
    }

    public static class Resources
    {
        // The game's built-in assets that CWAPI loads by path; each is a blank placeholder.
        private static readonly string[] builtIn = { "Piero/Players/Crystal/Crystal", "Piero/Players/Amber/Amber", "Piero/Players/Jade/Jade" };
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!builtIn.Contains(path)) return null;
            if (!loaded.TryGetValue((path, typeof(T)), out var asset))
            {
                asset = typeof(T) == typeof(Sprite) ? Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f)) : Activator.CreateInstance<T>();
                asset.name = Path.GetFileName(path);
                loaded[(path, typeof(T))] = asset;
            }
            return (T)asset;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityPersistentData");

        // The player loop: each active, enabled behaviour gets Start once before its first
        // Update, then the frame's keys are let go.
        public static void RunFrames(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                var behaviours = GameObject.ActiveComponents().OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
                foreach (var behaviour in behaviours.Where(b => !b.started))
                {
                    behaviour.started = true;
                    behaviour.SendMessage("Start");
                }
                foreach (var behaviour in behaviours)
                    behaviour.SendMessage("Update");
                Input.EndFrame();
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;

        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
