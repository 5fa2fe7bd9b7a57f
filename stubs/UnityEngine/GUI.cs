// Stand-in for the Unity engine's immediate-mode GUI: events, groups, controls and styles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        public EventType type;
        public int button;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;
        internal Vector2 screenMouse;

        public static Event current { get; internal set; }

        /// <summary>In the coordinates of the innermost group or scroll view.</summary>
        public Vector2 mousePosition => screenMouse - GUI.Offset;

        public void Use() => type = EventType.Used;

        /// <summary>Queues an input event at a screen point for the next frame's GUI passes.</summary>
        public static void Queue(EventType type, Vector2 screenPoint, int button = 0, Vector2 delta = default,
            KeyCode keyCode = KeyCode.None, char character = '\0')
        {
            Input.guiMouse = screenPoint;
            Engine.QueueEvent(new Event
            {
                type = type, button = button, delta = delta, keyCode = keyCode,
                character = character, screenMouse = screenPoint
            });
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;

        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }

        /// <summary>An estimate from the text length and font size, plus the padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 14;
            int length = content?.text?.Length ?? 0;
            return new Vector2(length * size * 0.6f + padding.horizontal, size * 1.3f + padding.vertical);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white } };
        public GUIStyle textField = new GUIStyle { normal = { textColor = Color.white } };
    }

    public struct DrawnControl
    {
        public string Kind;
        public string Text;
        public Rect ScreenRect;
    }

    public static class GUI
    {
        private struct Clip
        {
            internal Vector2 Offset;
            internal Rect Visible;
        }

        private static readonly Stack<Clip> Clips = new Stack<Clip>();
        private static readonly List<DrawnControl> Drawn = new List<DrawnControl>();
        private static GUISkin _defaultSkin;
        private static bool _recording;
        private static int _fieldId;
        private static int _focusedField;

        public static GUISkin skin { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>What the last Repaint pass drew, in draw order.</summary>
        public static IReadOnlyList<DrawnControl> LastDrawn => Drawn;

        internal static Vector2 Offset => Clips.Count == 0 ? Vector2.zero : Clips.Peek().Offset;
        private static Rect Visible => Clips.Count == 0 ? new Rect(0f, 0f, Screen.width, Screen.height) : Clips.Peek().Visible;

        internal static void Reset()
        {
            Clips.Clear();
            Drawn.Clear();
            _defaultSkin = null;
            _focusedField = 0;
        }

        internal static void BeginPass(bool repaint)
        {
            _recording = repaint;
            _fieldId = 0;
            if (repaint)
                Drawn.Clear();
        }

        internal static void BeginCall()
        {
            Clips.Clear();
            if (!_defaultSkin)
                _defaultSkin = new GUISkin();
            skin = _defaultSkin;
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
        }

        public static void BeginGroup(Rect position) => Push(position, position.position);

        public static void EndGroup() => Clips.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(position))
            {
                float maxY = Mathf.Max(0f, viewRect.height - position.height);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, maxY);
                e.Use();
            }
            Push(position, position.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => Clips.Pop();

        private static void Push(Rect local, Vector2 childOffset)
        {
            Rect screen = ToScreen(local);
            Rect visible = Visible;
            float x0 = Mathf.Max(screen.x, visible.x);
            float y0 = Mathf.Max(screen.y, visible.y);
            float x1 = Mathf.Min(screen.xMax, visible.xMax);
            float y1 = Mathf.Min(screen.yMax, visible.yMax);
            Clips.Push(new Clip
            {
                Offset = Offset + childOffset,
                Visible = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0))
            });
        }

        private static Rect ToScreen(Rect local)
        {
            Vector2 o = Offset;
            return new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
        }

        private static bool Hit(Rect local)
        {
            Event e = Event.current;
            return e != null && ToScreen(local).Contains(e.screenMouse) && Visible.Contains(e.screenMouse);
        }

        private static bool Pressed(Rect position)
        {
            Event e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseDown || e.button != 0 || !Hit(position))
                return false;
            e.Use();
            return true;
        }

        private static void Record(string kind, string text, Rect position)
        {
            if (_recording)
                Drawn.Add(new DrawnControl { Kind = kind, Text = text ?? "", ScreenRect = ToScreen(position) });
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);

        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position);
        public static void Box(Rect position, GUIContent content) => Box(position, content?.text, skin.box);

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text, skin.button);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", text, position);
            return Pressed(position);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("Toggle", (value ? "[x]" : "[ ]") + text, position);
            return Pressed(position) ? !value : value;
        }

        /// <summary>Focus goes to the field last clicked; it then takes typed characters and Backspace.</summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            int id = ++_fieldId;
            Event e = Event.current;
            if (enabled && e != null)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && Hit(position))
                {
                    _focusedField = id;
                    e.Use();
                }
                else if (e.type == EventType.KeyDown && _focusedField == id)
                {
                    if (e.keyCode == KeyCode.Backspace && text.Length > 0)
                        text = text.Substring(0, text.Length - 1);
                    else if (e.character != '\0' && !char.IsControl(e.character))
                        text += e.character;
                    e.Use();
                }
            }
            Record("TextField", text, position);
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        /// <summary>Recorded with the texture's name, or its size when it has none.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            Record("DrawTexture", image == null ? "" : image.name != "" ? image.name : $"{image.width}x{image.height}", position);
    }
}
