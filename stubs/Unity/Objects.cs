// Stand-in for Unity's object model (UnityEngine): GameObjects with components, a transform
// hierarchy with real position/rotation/scale maths, the clock and the platform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RuntimePlatform { LinuxPlayer = 13, Android = 11 }

    public class Object
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Takes effect at once and only drops the GameObject from the list Find searches;
            // unlike Unity, it waits for no end of frame, destroys no children, does nothing for a
            // component, and leaves the object unequal to null afterwards.
            if (obj is GameObject go) GameObject.All.Remove(go);
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        readonly List<Component> _components = new();
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>
        /// No Awake or OnEnable is called on the new component here, unlike Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform))
            {
                // A RectTransform takes the place of the plain Transform, keeping its parent.
                var old = transform;
                var rect = new RectTransform { gameObject = this };
                rect.SetParent(old.parent, false);
                _components[0] = rect;
                return (T)(Component)rect;
            }
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        /// <summary>The first active root object of that name, as Unity finds it.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        readonly List<Transform> _children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            var worldRotation = rotation;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 local)
        {
            var p = localRotation * Vector3.Scale(localScale, local) + localPosition;
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = parent == null ? world : parent.InverseTransformPoint(world);
            var unrotated = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found here, unlike Unity, which also
        /// takes slash-separated paths such as "a/b".
        /// </summary>
        public Transform Find(string name) => _children.FirstOrDefault(c => c.gameObject.name == name);
    }

    /// <summary>
    /// Anchors and offsets are kept as set. With the default centre anchors, anchoredPosition is
    /// the offset from the parent's centre, which is what localPosition holds here.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    /// <summary>The game clock. The host sets it every frame from the real clock.</summary>
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        public static void SetFrame(float now)
        {
            unscaledDeltaTime = Math.Max(0f, now - unscaledTime);
            unscaledTime = now;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always LinuxPlayer here, where Unity reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }
}
