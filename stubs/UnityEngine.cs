// Stand-in for the Unity engine (UnityEngine): a plain replacement that renders nothing. It holds the
// math, objects and components, the frame loop, input, the camera's projection and a sphere-only
// physics ray that the plugin calls. The host's part (example/) drives it through Engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Quaternion
    {
        /// <summary>
        /// Gives all four components zero, unlike Unity's identity, whose w is one; TRS ignores its
        /// rotation argument, so nothing in this stub reads the value.
        /// </summary>
        public static Quaternion identity => default;
    }

    /// <summary>Translation and scale only: the plugin's matrices never rotate.</summary>
    public struct Matrix4x4
    {
        private Vector3 _s, _t;
        public static Matrix4x4 identity => new Matrix4x4 { _s = new Vector3(1f, 1f, 1f) };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { _s = s, _t = pos };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4
        {
            _s = new Vector3(a._s.x * b._s.x, a._s.y * b._s.y, a._s.z * b._s.z),
            _t = new Vector3(a._s.x * b._t.x + a._t.x, a._s.y * b._t.y + a._t.y, a._s.z * b._t.z + a._t.z)
        };
        public Vector2 MultiplyPoint(Vector2 p) => new Vector2(p.x * _s.x + _t.x, p.y * _s.y + _t.y);
        public Vector2 InversePoint(Vector2 p) => new Vector2((p.x - _t.x) / _s.x, (p.y - _t.y) / _s.y);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public bool IsWhite => r == 1f && g == 1f && b == 1f && a == 1f;
    }

    public static class ColorUtility
    {
        private static string Byte(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Byte(c.r) + Byte(c.g) + Byte(c.b);
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + Byte(c.a);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float v) => Math.Abs(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => FormattableString.Invariant($"{x:0},{y:0} {width:0}x{height:0}");
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        /// <summary>Every object that is not destroyed, for Resources and the physics ray.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        public string name;
        public HideFlags hideFlags;
        public Object() { Live.Add(this); }

        /// <summary>Destroys a GameObject with its components at once: each behaviour's OnDestroy runs.</summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject is handled: a component passed alone is left in place, and objects
            // under its transform stay live. Unity removes a component passed to it, destroys
            // children with their parent, and defers the work to the end of the frame.
            if (!(obj is GameObject go) || !Live.Remove(go)) return;
            foreach (Component c in go.Components.ToList())
            {
                Live.Remove(c);
                if (c is MonoBehaviour b && Engine.Behaviours.Remove(b)) Engine.Call(b, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Only the flag changes. An inactive object's behaviours still get Start, Update,
        /// LateUpdate and OnGUI from Engine.Frame, and its colliders still take rays. Unity stops
        /// both.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component; a behaviour's Awake runs at once, its Start before its first Update.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                Engine.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>This object's components first, then its parents'; interfaces count too.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
    }

    public class Transform : Component
    {
        private Vector3 _forward = new Vector3(0f, 0f, 1f);
        public Vector3 position { get; set; }
        public Vector3 forward { get => _forward; set => _forward = value.normalized; }
        /// <summary>
        /// This is only a link. Positions are world positions that don't follow the parent, whereas
        /// in Unity moving a parent moves its children.
        /// </summary>
        public Transform parent { get; set; }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0, Mouse1, Mouse2,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the size of the game's window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Camera : Component
    {
        /// <summary>
        /// Returns the first camera still live, with no check of the MainCamera tag that Unity
        /// requires.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault();

        /// <summary>A pinhole with a 60 degree vertical field of view; z is the depth along forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 f = transform.forward;
            Vector3 r = Vector3.Cross(Vector3.up, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            Vector3 v = p - transform.position;
            float z = Vector3.Dot(v, f);
            float k = Screen.height / 2f / (float)Math.Tan(Math.PI / 6);
            return new Vector3(Screen.width / 2f + Vector3.Dot(v, r) / z * k, Screen.height / 2f + Vector3.Dot(v, u) / z * k, z);
        }
    }

    /// <summary>A sphere around its object's position.</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character",
            "character_net", "character_ghost", "character_noenv", "hitbox", "item", "Water", "UI",
        };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        /// <summary>Every collider on a layer in the mask that the ray enters within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.Live.OfType<Collider>())
            {
                // The query argument is never read; Unity uses it to include or skip trigger
                // colliders.
                if ((layerMask & 1 << c.gameObject.layer) == 0) continue;
                Vector3 oc = origin - (c.transform.position + c.center);
                float b = Vector3.Dot(oc, d), outside = Vector3.Dot(oc, oc) - c.radius * c.radius;
                if (outside <= 0f || b * b - outside < 0f) continue;
                float t = -b - (float)Math.Sqrt(b * b - outside);
                if (t >= 0f && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, distance = t, collider = c });
            }
            return hits.ToArray();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public class Sprite : Object { }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        private readonly Color[] _pending, _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pending = new Color[width * height];
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => _pending[y * width + x] = c;
        /// <summary>Uploads the pixels set so far; GetPixel reads the uploaded ones.</summary>
        public void Apply() => Array.Copy(_pending, _pixels, _pixels.Length);
        /// <summary>
        /// Reads only what Apply copied over, whereas Unity's GetPixel returns SetPixel's values
        /// before Apply. Coordinates out of range here shift into another row or throw, where Unity
        /// clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
    }

    /// <summary>
    /// The engine's player loop and the host's side of it: one call of Frame runs one frame (Start
    /// once, Update, LateUpdate, then the GUI passes); keys, clicks and mouse events are queued for it.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Queue<Event> MouseEvents = new Queue<Event>();

        /// <summary>What the last GUI pass drew.</summary>
        public static IReadOnlyList<Drawn> Record { get; private set; } = new List<Drawn>();
        public static int QueuedMouseEvents => MouseEvents.Count;

        public static void Press(KeyCode key) => Input.Down.Add(key);
        public static void Hold(KeyCode key) => Input.Held.Add(key);
        public static void Release(KeyCode key) => Input.Held.Remove(key);
        public static void Click(int control) => GUI.Click = control;
        public static void Slide(int control, float value) { GUI.Slide = control; GUI.SlideValue = value; }
        public static void Mouse(EventType type, Vector2 screenPoint) =>
            MouseEvents.Enqueue(new Event(type) { button = 0, ScreenMouse = screenPoint });

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (MonoBehaviour b in Behaviours.ToList())
                if (!b.Started && Behaviours.Contains(b)) { b.Started = true; Call(b, "Start"); }
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in Behaviours.ToList())
                    if (Behaviours.Contains(b)) Call(b, step);
            // At most one queued mouse event gets a GUI pass per frame, and no Layout event is
            // sent. Unity sends Layout before each event and handles every pending event in the
            // frame.
            if (MouseEvents.Count > 0) GuiPass(MouseEvents.Dequeue());
            Record = GuiPass(new Event(EventType.Repaint));
            Input.Down.Clear();
        }

        private static List<Drawn> GuiPass(Event e)
        {
            Event.current = e;
            var drawn = new List<Drawn>();
            foreach (MonoBehaviour b in Behaviours.ToList())
            {
                GUI.BeginPass(drawn);
                Call(b, "OnGUI");
            }
            GUI.Click = GUI.Slide = -1;
            return drawn;
        }

        /// <summary>Calls a message method by name, as the engine does; an exception is logged and the frame goes on.</summary>
        internal static void Call(MonoBehaviour b, string method)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException ex) { System.Console.WriteLine("[Error] " + ex.InnerException); }
                return;
            }
        }
    }
}
