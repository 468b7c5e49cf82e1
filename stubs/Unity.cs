// Stand-in for the Unity engine (UnityEngine, UI, TextMeshPro, Input System, AI, scenes): plain objects
// with the members the plugin and the game's stand-in call. Nothing is rendered; the StandIn namespace
// at the end runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal bool destroyed, kept;

        public virtual string name { get; set; }

        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : Gone(this) && other is null;
        public override int GetHashCode() => Pointer.GetHashCode();

        public static void DontDestroyOnLoad(Object o) => (o as GameObject ?? (o as Component)?.gameObject).kept = true;

        public static void Destroy(Object o)
        {
            if (Gone(o)) return;
            // Destruction happens at once, and OnDestroy runs during this call, unlike Unity,
            // which delays destruction to the end of the frame.
            if (o is Component c) { c.gameObject.components.Remove(c); c.Destroyed(); return; }
            var go = (GameObject)o;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            go.destroyed = true;
            Live.Remove(go);
            foreach (var comp in go.components.ToList()) comp.Destroyed();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every transform here is a RectTransform, so UI code finds one where it adds it.
            transform = AddComponent<RectTransform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            if (transform is T t) return t;
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = (T)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(typeof(T)));
            c.gameObject = this;
            components.Add(c);
            // No Awake, OnEnable or Start is ever called, unlike Unity, which calls Awake and
            // OnEnable when a component is added and Start before its first Update. Here only
            // Update, LateUpdate and OnDestroy ever run.
            c.Added();
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            return GetComponent<T>() ?? transform.children.Select(c => c.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
        }

        internal virtual void Added() { }

        internal void Destroyed()
        {
            destroyed = true;
            StandIn.Engine.Call(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; }
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain world value with no
        /// parent-relative maths, so moving a parent does not move its children, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            // This needs a parent: on a root object it throws, unlike Unity, which reorders root
            // objects too.
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { x = x, y = y, z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 by 1080, whatever the display, unlike Unity.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>A top-down camera: world x/z around its own position to screen pixels, 20 pixels a metre.</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// This returns the first active camera found, unlike Unity, which returns the camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            return new Vector3(Screen.width / 2f + (p.x - c.x) * 20f, Screen.height / 2f + (p.z - c.z) * 20f, c.y - p.y);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        /// <summary>
        /// The texture and pivot are ignored, and only the rect is kept, unlike Unity, whose sprite
        /// draws that texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Center, Right }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset();
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize, outlineWidth;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool richText;
        public UnityEngine.Color32 outlineColor;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        internal static readonly HashSet<Key> Pressed = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = Pressed.Contains(key) };
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>Flat open ground at height 0 everywhere.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>Stand-in helpers, no real API: the frame loop, key presses and clearing the scene.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 30f;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
                methods[key] = m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            m?.Invoke(c, null);
        }

        /// <summary>Advances the clocks one frame, calls Update then LateUpdate on every active behaviour, clears key presses.</summary>
        public static void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                    if (b != null && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
            UnityEngine.InputSystem.Keyboard.Pressed.Clear();
        }

        public static void Frames(float seconds)
        {
            for (var t = 0f; t < seconds; t += FrameSeconds) Frame();
        }

        /// <summary>The key counts as pressed in the next frame.</summary>
        public static void Press(UnityEngine.InputSystem.Key key) => UnityEngine.InputSystem.Keyboard.Pressed.Add(key);

        /// <summary>Destroys every object that was not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void Clear()
        {
            foreach (var go in Object.Live.Where(g => !g.kept && g.transform.parent == null).ToList()) Object.Destroy(go);
        }
    }
}
