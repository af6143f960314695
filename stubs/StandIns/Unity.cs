// Stand-in for UnityEngine (the engine can't be had here): objects that compare equal to null once
// destroyed, GameObjects with components in a transform tree, a frame loop that the stand-in game
// drives (Awake, Start, Update, LateUpdate, OnGUI), keys and mouse that it sets, IMGUI drawing that it
// reads back, and an Animator whose state follows its AnimState integer and whose normalized time runs
// with the clock. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum EventType { MouseDown, Repaint, Used }
    public enum KeyCode { None, Escape, Return, Space, Tab, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class Object
    {
        internal bool Destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static Object Alive(Object o) => o is null || o.Destroyed ? null : o;
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, while Unity delays it until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj) => obj?.Kill();
        internal virtual void Kill() => Destroyed = true;
        public static void DontDestroyOnLoad(Object target) { }   // there are no scene loads here

        /// <summary>
        /// Only live components are searched, so GameObjects are never returned here, though
        /// Unity's FindObjectsByType returns them too.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Engine.Live.Where(c => c.gameObject.activeInHierarchy).OfType<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity would also send OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            Engine.Live.Add(component);
            // Awake is sent even when the GameObject is inactive, while Unity waits until it is
            // activated. OnEnable is never sent.
            if (component is MonoBehaviour behaviour) Engine.Send(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        internal IEnumerable<T> Components<T>() => _components.OfType<T>();

        internal override void Kill()
        {
            if (Destroyed) return;
            Destroyed = true;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Kill();
            foreach (Component component in _components.ToArray()) component.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive GameObjects are included here, while Unity's default skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => transform.Tree().SelectMany(t => t.gameObject.Components<T>()).ToArray();

        internal override void Kill()
        {
            if (Destroyed) return;
            Destroyed = true;
            Engine.Live.Remove(this);
            if (this is MonoBehaviour behaviour) Engine.Send(behaviour, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored, and position never follows the parent, while in Unity a
        /// child's world position moves with its parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(Children.SelectMany(c => c.Tree()));
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        public void StopCoroutine(Coroutine routine) { }   // the stand-in game starts none
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// The frame loop, driven by the stand-in game: 50 frames a second of the same length, so runs
    /// repeat exactly.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.02f;
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        private static readonly List<Event> Events = new List<Event>();
        /// <summary>What OnGUI drew at the last repaint.</summary>
        public static readonly List<(Rect Rect, Texture Texture, Color Color)> Drawn = new List<(Rect, Texture, Color)>();

        /// <summary>The key is down during the next frame.</summary>
        public static void Key(KeyCode key) => Input.Keys.Add(key);

        /// <summary>A click at an IMGUI point (top-left origin) during the next frame.</summary>
        public static void Click(float x, float y, int button)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
            Input.Buttons.Add(button);
            Events.Add(new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y), button = button });
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime = Time.frameCount * FrameSeconds;
            foreach (MonoBehaviour behaviour in Running())
            {
                if (Started.Add(behaviour)) Send(behaviour, "Start");
                Send(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in Running()) Send(behaviour, "LateUpdate");
            // Only MouseDown and Repaint events reach OnGUI here, while Unity also sends a Layout
            // event before each one.
            Events.Add(new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) });
            foreach (Event e in Events)
            {
                Event.current = e;
                if (e.type == EventType.Repaint) Drawn.Clear();
                foreach (MonoBehaviour behaviour in Running()) Send(behaviour, "OnGUI");
            }
            Event.current = null;
            Events.Clear();
            Input.Keys.Clear();
            Input.Buttons.Clear();
        }

        private static List<MonoBehaviour> Running() => Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        // Calls a message method, as Unity does, and logs what it throws instead of stopping the loop.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Console.WriteLine($"[Error  :  Unity] {error.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 whatever the window, while Unity reports the real screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        internal static readonly HashSet<int> Buttons = new HashSet<int>();
        /// <summary>Bottom-left origin, as in Unity.</summary>
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => Keys.Contains(key);
        public static bool GetMouseButtonDown(int button) => Buttons.Contains(button);
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState { public Texture2D background; }
    public sealed class GUIStyle { public GUIStyleState normal = new GUIStyleState(); public RectOffset border = new RectOffset(0, 0, 0, 0); }
    public sealed class GUISkin { public GUIStyle box = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image)
        {
            if (Event.current?.type == EventType.Repaint) Engine.Drawn.Add((position, image, color));
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        /// <summary>
        /// Coordinates are not clamped or repeated by wrap mode as in Unity. An x past the width
        /// lands in the next row, and other out-of-range points throw.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }   // nothing to upload to
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored, so the sprite carries no texture, rect or border.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite();
    }

    public sealed class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime, length;
        public bool loop;
    }

    /// <summary>
    /// Its state is its AnimState integer; each state's clip length and looping come from Clips, set by
    /// the stand-in game. Normalized time runs with the clock from the state's start.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        public static readonly Dictionary<int, (float Length, bool Loop)> Clips = new Dictionary<int, (float, bool)>();
        private static readonly int AnimState = StringToHash("AnimState");
        private readonly Dictionary<int, int> _integers = new Dictionary<int, int>();
        private float _stateStart;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => 1;

        /// <summary>
        /// This hash differs from Unity's, so a hash number taken from Unity won't match here.
        /// Hashes must come from this method.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = 17;
                foreach (char c in name) hash = hash * 31 + c;
                return hash;
            }
        }

        public int GetInteger(int id) => _integers.TryGetValue(id, out int value) ? value : 0;
        public void SetInteger(string name, int value)
        {
            int id = StringToHash(name);
            if (id == AnimState && GetInteger(id) != value) _stateStart = Time.unscaledTime;
            _integers[id] = value;
        }

        public bool IsInTransition(int layer) => false;   // states change at once here
        /// <summary>
        /// Returns the current state, while Unity returns an empty state info when no transition is
        /// running.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => GetCurrentAnimatorStateInfo(layer);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            int state = GetInteger(AnimState);
            (float length, bool loop) = Clips.TryGetValue(state, out var clip) ? clip : (1f, true);
            return new AnimatorStateInfo { fullPathHash = StringToHash("State " + state), length = length, loop = loop, normalizedTime = (Time.unscaledTime - _stateStart) / length };
        }

        /// <summary>Moves the current state to the normalized time.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
            => _stateStart = Time.unscaledTime - normalizedTime * GetCurrentAnimatorStateInfo(layer).length;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Abs(float f) => MathF.Abs(f);
    }
}
