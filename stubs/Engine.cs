// Stand-in for the engine (UnityEngine): objects with the engine's null check, game objects,
// components and the hierarchy, the clock, the input, the screen and the textures. Only what the
// mod calls; the host (Host.cs) sets the clock, the input and the focus, as the engine would.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        // Every object that is alive, for FindObjectsOfTypeAll and for the host's scene loads.
        internal static readonly List<Object> Live = new();
        internal bool Destroyed;
        internal bool Persistent;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        // The engine's null check: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, with the object gone from Live before the call
        /// returns, unlike the engine, which destroys it after the current frame's update.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            o.OnDestroy();
            o.Destroyed = true;
            Live.Remove(o);
        }

        internal virtual void OnDestroy() { }

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go) go.transform.Root().gameObject.Persistent = true;
            else if (o is Component c) DontDestroyOnLoad(c.gameObject);
        }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public Transform transform { get; private set; }
        // Every game object here lives in the loaded scene; the stand-in has no prefabs.
        public Scene scene => new(true);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; unlike the engine, no OnEnable or OnDisable is sent to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform))
            {
                if (transform is RectTransform had) return (T)(Component)had;
                // A RectTransform takes the plain Transform's place in the hierarchy.
                var rt = new RectTransform { gameObject = this };
                rt.TakePlaceOf(transform);
                Live.Remove(transform);
                transform = rt;
                return (T)(Component)rt;
            }
            var c = new T { gameObject = this };
            _components.Add(c);
            c.Awake();
            return c;
        }

        public T GetComponent<T>() where T : Component => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : Component
            => (transform is T t ? new[] { t } : Array.Empty<T>()).Concat(_components.OfType<T>().Where(c => c != null)).ToArray();

        internal override void OnDestroy()
        {
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component c in _components) Destroy(c);
            Destroy(transform);
            transform.parent?.Children.Remove(transform);
        }

        /// <summary>An active object by name, or by a path from a root ("__SYSTEM/HUD").</summary>
        public static GameObject Find(string name)
        {
            string[] path = name.Split('/');
            foreach (Transform root in Live.OfType<GameObject>().Where(g => g.transform.parent == null).Select(g => g.transform))
            {
                Transform t = root.name == path[0] ? root : null;
                for (int i = 1; i < path.Length && t != null; i++) t = t.Find(path[i]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            if (path.Length > 1) return null;
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        internal virtual void Awake() { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public new string name => gameObject.name;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t?.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetAsLastSibling()
        {
            parent?.Children.Remove(this);
            parent?.Children.Add(this);
        }

        internal Transform Root() => parent == null ? this : parent.Root();

        internal void TakePlaceOf(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (Transform c in Children) c.parent = this;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active object is the main one.
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        /// <summary>
        /// This gives the same value as unscaledTime, moved only by the host's frames, unlike the
        /// engine, where it runs on in real time within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, whatever the window, unlike the engine, which reports the
        /// current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new(), Down = new();
        internal static readonly bool[] Buttons = new bool[3], Pressed = new bool[3];

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetMouseButton(int b) => Buttons[b];
        public static bool GetMouseButtonDown(int b) => Pressed[b];
        public static string inputString { get; internal set; } = "";
        public static string compositionString { get; internal set; } = "";
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static IMECompositionMode imeCompositionMode { get; set; }
        // The input method counts as selected while it is turned on.
        public static bool imeIsSelected => imeCompositionMode == IMECompositionMode.On;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, KeypadEnter,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr,
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // Four bytes a pixel are kept whatever the format, and mipChain is ignored.
            _data = new byte[width * height * 4];
        }

        public void LoadRawTextureData(byte[] data) => _data = (byte[])data.Clone();
        /// <summary>
        /// The texture's own array is handed out, so writes to it change the texture, and Apply
        /// does nothing here, unlike the engine, which uploads the pixels to the graphics card.
        /// </summary>
        public byte[] GetRawTextureData() => _data;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Only texture, rect and border are kept here; pivot, pixels per unit, extrude and mesh
        /// type are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
                                    SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, border = border };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator *(Vector2 a, float k) => new(a.x * k, a.y * k);
        /// <summary>
        /// Components are compared exactly here, unlike the engine, which counts vectors closer
        /// than a tiny distance as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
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
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        // Halves go to the even number, as the engine rounds.
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }
}
