// Stand-in for the UnityEngine and UnityEngine.UI assemblies the game ships. Plain data types
// and an IMGUI that draws nothing: each label and button drawn in a frame is kept in GUI.Drawn,
// GUI.Press(text) presses a button for the next frame and GUI.Type(old, new) types into a field.
// Player.Frame runs one frame: Update, then OnGUI, on every live MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        /// <summary>
        /// This makes a shallow MemberwiseClone, so reference fields are shared with the original,
        /// whereas Unity's Instantiate makes a full copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
        /// <summary>
        /// This does nothing, while Unity destroys the object.
        /// </summary>
        public static void Destroy(Object o) { }
        /// <summary>
        /// This tests only for a C# null reference, while Unity's check also gives false for a
        /// destroyed object.
        /// </summary>
        public static implicit operator bool(Object o) => !(o is null);
    }
    public enum HideFlags { None, HideAndDontSave = 61 }
    /// <summary>
    /// This searches only the component's own GameObject and ignores the inactive flag; Unity also
    /// searches the children.
    /// </summary>
    public class Component : Object { public GameObject gameObject; public T[] GetComponentsInChildren<T>(bool inactive) => gameObject?.Find<T>() ?? new T[0]; }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object
    {
        public bool active = true;
        public readonly List<Component> components = new List<Component>();
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Player.Live.Add(c);
            Player.Call(c, "Awake");
            return c;
        }
        internal T[] Find<T>() { var l = new List<T>(); foreach (var c in components) if (c is T t) l.Add(t); return l.ToArray(); }
    }

    /// <summary>Not Unity's: the stand-in's frame loop.</summary>
    public static class Player
    {
        public static readonly List<Component> Live = new List<Component>();
        internal static void Call(object o, string method) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(o, null);
        public static void Frame()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += 1f / 60f;
            // Every live component gets Update and OnGUI even when it is disabled or on an
            // inactive object, which Unity would skip.
            foreach (var c in Live.ToArray()) Call(c, "Update");
            GUI.BeginFrame();
            // OnGUI runs once per frame with one event, whereas Unity calls it for each event,
            // with at least a Layout pass and a Repaint pass.
            foreach (var c in Live.ToArray()) Call(c, "OnGUI");
            Input.keysDown.Clear();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3();
    }
    public struct VectorLF3
    {
        public double x, y, z;
        public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
        public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    }
    public struct Quaternion { public static Quaternion identity => new Quaternion(); }
    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { scale = s };
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
        public static Rect zero => new Rect();
        public Vector2 position => new Vector2(x, y);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        /// <summary>
        /// This does not clamp t to 0..1, unlike Unity's Lerp.
        /// </summary>
        public static Color Lerp(Color x, Color y, float t) =>
            new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static float Sin(float a) => (float)Math.Sin(a);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Time { public static float realtimeSinceStartup; public static int frameCount; }
    public enum KeyCode { None, F8 = 289 }
    public static class Input
    {
        public static Vector3 mousePosition;
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode k) => keysDown.Contains(k);
        /// <summary>
        /// This is always false, and mousePosition changes only when a caller sets it, whereas
        /// Unity reads the real mouse.
        /// </summary>
        public static bool GetMouseButtonDown(int b) => false;
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp = 1 }
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        Color[] pixels;
        public Texture2D(int w, int h, TextureFormat f, bool mip) { }
        public void SetPixels(Color[] p) { pixels = p; }
        public void Apply() { }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
    }
    public class Font : Object
    {
        public string[] fontNames;
        public void RequestCharactersInTexture(string s) { }
        public bool HasCharacter(char c) => c < 0x2E80;
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font { fontNames = names, name = names[0] };
    }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum ImagePosition { ImageLeft }
    public class GUIStyleState { public Texture2D background; public Color textColor; }
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(4, 4, 2, 2);
        public Vector2 contentOffset;
        public TextAnchor alignment;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;
        public ImagePosition imagePosition;
        public GUIStyle() { }
        /// <summary>
        /// This copies only five settings and shares the padding and margin objects with other, so
        /// changing one style's padding changes both. Unity copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { fontSize = other.fontSize; wordWrap = other.wordWrap; padding = other.padding; margin = other.margin; alignment = other.alignment; } }
        public static GUIStyle none { get; } = new GUIStyle();
        // Measures text as 7 units per character, 18 per line.
        public Vector2 CalcSize(GUIContent c) => new Vector2(7f * (c?.text?.Length ?? 0) + padding.horizontal, 18f + padding.vertical);
        public float CalcHeight(GUIContent c, float width) =>
            18f * Math.Max(1, (int)Math.Ceiling(7f * (c?.text?.Length ?? 0) / Math.Max(1f, width))) + padding.vertical;
    }
    public class GUISettings { public Color cursorColor, selectionColor; }
    public class GUISkin : Object
    {
        public Font font;
        public GUISettings settings = new GUISettings();
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(),
            box = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(),
            verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle(), scrollView = new GUIStyle();
    }
    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tip) { this.text = text; tooltip = tip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }
    public class GUILayoutOption { }
    public enum EventType { MouseDown, MouseUp, MouseDrag, Layout = 8, Repaint = 7 }
    public class Event
    {
        public EventType type = EventType.Repaint, rawType = EventType.Repaint;
        public int button, clickCount;
        public Vector2 mousePosition;
        /// <summary>
        /// This is one shared Repaint event that never changes, and Use does nothing. Unity instead
        /// points current at each event it handles, and Use marks that event as used.
        /// </summary>
        public static Event current = new Event();
        public void Use() { }
    }
    public static class GUIUtility { public static int keyboardControl; }
    public static class GUILayoutUtility { public static Rect GetLastRect() => new Rect(); }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix;
        public static Color backgroundColor, color;
        /// <summary>Not Unity's: what was drawn this frame, labels and buttons in order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        static readonly HashSet<string> pressNext = new HashSet<string>(), pressing = new HashSet<string>();
        static readonly Dictionary<string, string> typeNext = new Dictionary<string, string>(), typing = new Dictionary<string, string>();
        /// <summary>Not Unity's: presses the button with this text in the next frame.</summary>
        public static void Press(string text) => pressNext.Add(text);
        /// <summary>Not Unity's: in the next frame, the text field showing this text returns typed.</summary>
        public static void Type(string shown, string typed) => typeNext[shown] = typed;
        internal static void BeginFrame()
        {
            Drawn.Clear();
            pressing.Clear(); pressing.UnionWith(pressNext); pressNext.Clear();
            typing.Clear(); foreach (var kv in typeNext) typing[kv.Key] = kv.Value; typeNext.Clear();
        }
        internal static void Label(string text) { if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }
        internal static bool Button(string text)
        {
            Drawn.Add("[" + text.Trim() + "]");
            return pressing.Remove(text.Trim());
        }
        internal static string Field(string text)
        {
            Drawn.Add("<" + text + ">");
            return typing.TryGetValue(text, out var t) && typing.Remove(text) ? t : text;
        }
        public static Rect Window(int id, Rect r, Action<int> draw, string title) { Label(title); draw(id); return r; }
        public static void Box(Rect r, string text, GUIStyle s) => Label(text);
        public static void Label(Rect r, GUIContent c, GUIStyle s) => Label(c.text);
        public static void DrawTexture(Rect r, Texture t) { }
        /// <summary>
        /// This does nothing, so windows never move, whereas Unity drags the window with the mouse.
        /// </summary>
        public static void DragWindow() { }
    }
    public static class GUILayout
    {
        /// <summary>
        /// Options, styles and the Begin and End calls below do nothing, so no layout happens; only
        /// the order of drawn labels and buttons is kept.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool b) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool b) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Label(text);
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) => GUI.Label(text);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(text);
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) => GUI.Button(text);
        public static bool Button(GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Button(c.text);
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.Field(text);
        public static void Space(float f) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 v, params GUILayoutOption[] o) => v;
        public static Vector2 BeginScrollView(Vector2 v, bool h, bool vert, GUIStyle hs, GUIStyle vs, params GUILayoutOption[] o) => v;
        public static void EndScrollView() { }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component { public Font font; }
}
