// Stand-in for Unity's engine (UnityEngine): objects, the transform tree with its rect layout,
// the frame loop, input, and the small value types. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in the order it was made, for the frame loop and FindObjectsOfTypeAll.
        internal static readonly List<Object> All = new List<Object>();
        internal bool m_destroyed;

        public string name { get; set; } = "";

        public Object() { All.Add(this); }

        /// <summary>
        /// Destruction happens at once here, so the object reads as null straight away; Unity
        /// instead waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.OnDestroy(); }

        internal virtual void OnDestroy() { m_destroyed = true; }

        /// <summary>
        /// This does nothing in the stub. EngineLoop.Clear destroys such objects like any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object reads as null, as in Unity.
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls Awake or Update, whatever its access, as the engine does.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();
        bool m_active = true;

        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs here even when the GameObject is inactive. Unity delays Awake until the
            // object first becomes active.
            if (c is MonoBehaviour mb) mb.Send("Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && c) return t;
            return default;
        }

        /// <summary>
        /// This only sets the flag and sends no OnEnable or OnDisable, which Unity does.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Takes its components and children with it, and leaves its parent.
        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var c in m_components) c.OnDestroy();
            foreach (var child in transform.m_children.ToList()) child.gameObject.OnDestroy();
            transform.SetParent(null, false);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }
        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored. The position is a stored value that is never combined
        /// with the parent's, unlike Unity's world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // The rect around the pivot, in its own units.
        public Rect rect
        {
            get
            {
                Rect r = CanvasRect();
                return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height);
            }
        }

        internal RectTransform Root => m_parent is RectTransform p ? p.Root : this;

        internal float ScaleFactor
        {
            get
            {
                // The scaler's scaleFactor is used whatever its uiScaleMode. In Unity,
                // ScaleWithScreenSize works out its own factor.
                var scaler = Root.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.scaleFactor > 0f ? scaler.scaleFactor : 1f;
            }
        }

        // The rect in canvas units, from the canvas's bottom-left corner. The root covers the screen.
        internal Rect CanvasRect()
        {
            if (!(m_parent is RectTransform p))
                return new Rect(0f, 0f, Screen.width / ScaleFactor, Screen.height / ScaleFactor);
            Rect pr = p.CanvasRect();
            Vector2 lo = pr.min + Vector2.Scale(anchorMin, pr.size);
            Vector2 hi = pr.min + Vector2.Scale(anchorMax, pr.size);
            Vector2 size = hi - lo + sizeDelta;
            Vector2 at = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition;
            return new Rect(at - Vector2.Scale(size, pivot), size);
        }

        // The rect in screen pixels.
        public Rect ScreenRect()
        {
            Rect r = CanvasRect();
            float s = ScaleFactor;
            return new Rect(r.x * s, r.y * s, r.width * s, r.height * s);
        }
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect.ScreenRect().Contains(screenPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Rect r = rect.CanvasRect();
            localPoint = screenPoint / rect.ScaleFactor - (r.min + Vector2.Scale(r.size, rect.pivot));
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public static class Time
    {
        /// <summary>
        /// There is no timeScale in the stub, so time and unscaledTime always advance together.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size can be set here, where Unity's Screen.width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static Vector3 mousePosition { get; internal set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.All.OfType<T>().Where(o => o).ToArray();
    }

    /// <summary>
    /// What the host does in place of the engine: runs frames, presses keys, moves the mouse and
    /// clicks, and clears the world.
    /// </summary>
    public static class EngineLoop
    {
        // One frame: the clocks move on, then every live, active MonoBehaviour updates in the
        // order it was made.
        public static void Frame(float seconds)
        {
            Object.All.RemoveAll(o => o.m_destroyed);
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            foreach (var mb in Object.All.OfType<MonoBehaviour>().ToList())
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) mb.Send("Update");
            Input.Down.Clear();
        }

        // A key goes down for one frame, with the modifiers held.
        public static void Press(KeyCode key, IEnumerable<KeyCode> modifiers, float seconds)
        {
            Input.Down.Add(key);
            Input.Held.UnionWith(modifiers.Append(key));
            Frame(seconds);
            Input.Held.Clear();
        }

        public static void MoveMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0f);

        // Every active element under each canvas, in draw order: later ones draw on top.
        public static IEnumerable<GameObject> Drawn()
        {
            foreach (var root in Object.All.OfType<Transform>().Where(t => t && t.parent == null).ToList())
            {
                var canvas = root.GetComponent<Canvas>();
                if (canvas == null || !canvas.enabled || !root.gameObject.activeSelf) continue;
                var stack = new Stack<Transform>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    var t = stack.Pop();
                    yield return t.gameObject;
                    for (int i = t.childCount - 1; i >= 0; i--)
                        if (t.GetChild(i).gameObject.activeSelf) stack.Push(t.GetChild(i));
                }
            }
        }

        // The click goes to the topmost active button whose rect holds the point.
        public static bool Click(float x, float y)
        {
            UI.Button hit = null;
            foreach (var go in Drawn())
            {
                var b = go.GetComponent<UI.Button>();
                if (b != null && ((RectTransform)go.transform).ScreenRect().Contains(new Vector2(x, y))) hit = b;
            }
            // Tested before the click, which may destroy the button.
            if (ReferenceEquals(hit, null)) return false;
            hit.onClick.Invoke();
            return true;
        }

        // Destroys every object, so that a new world starts empty.
        public static void Clear()
        {
            foreach (var o in Object.All.ToList()) Object.Destroy(o);
            Object.All.Clear();
            Input.Down.Clear();
            Input.Held.Clear();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
        public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
        public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float yMin => y;
        public float xMax => x + width;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            int B(float v) => Math.Clamp((int)Math.Round(v * 255f), 0, 255);
            return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        Color[] m_pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        /// <summary>
        /// Only the texture, rect, border and name are kept. The pivot, pixelsPerUnit, extrude and
        /// meshType arguments are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
                                    uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border, name = texture.name };
    }
}
