// Stand-in for Unity: immediate-mode GUI. Nothing is drawn; each control records its label and place for the frame
// (GUI.DrawnLabels). A click that the host program queued with GUI.QueueClick presses the mouse on the centre of the
// control drawn with that label: the first button whose rect holds that point reports the click (a layout control,
// which has no place here, reports it by its label). A press on a text field gives it the keyboard, its text
// selected; characters queued with GUI.QueueText go into the text field that has the keyboard, and a key that goes
// down (Input) reaches it as a key-down event: Backspace and Delete erase there.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static readonly List<string> s_pendingClicks = new List<string>();
        private static readonly Dictionary<string, Rect> s_lastRects = new Dictionary<string, Rect>();
        private static readonly Dictionary<string, Rect> s_rects = new Dictionary<string, Rect>();
        private static string s_clicking;
        private static string s_pendingText = string.Empty;
        private static int s_fields;
        private static int s_keyboardField = -1;
        private static bool s_fieldSelected;

        // Host program: the labels of the controls drawn in the last frame.
        public static List<string> DrawnLabels { get; } = new List<string>();

        // Host program: clicks the control drawn with this label, once it has been drawn: in the frame after, the
        // mouse moves to its centre and the GUI gets a mouse press and release there.
        public static void QueueClick(string label) { s_pendingClicks.Add(label ?? string.Empty); }

        // Host program: characters typed on the keyboard, given to the GUI in the next frame.
        public static void QueueText(string text) { s_pendingText += text ?? string.Empty; }

        // Host program: where the control with this label was drawn in the last frame.
        public static bool TryGetDrawnRect(string label, out Rect rect) { return s_lastRects.TryGetValue(label ?? string.Empty, out rect); }

        // The GUI phase of a frame: a mouse-down and a mouse-up pass when a queued click's control is known, a
        // key-down pass for each typed character and for each key that went down in this frame, then the repaint pass;
        // onGui runs the OnGUI methods once per pass.
        internal static void RunFrame(System.Action onGui)
        {
            string click = null;
            foreach (string label in s_pendingClicks)
            {
                if (s_lastRects.ContainsKey(label))
                {
                    click = label;
                    break;
                }
            }
            if (click != null)
            {
                s_pendingClicks.Remove(click);
                Vector2 at = s_lastRects[click].center;
                Input.SimulateMouseMove(new Vector3(at.x, Screen.height - at.y, 0f));
                s_clicking = click;
                s_keyboardField = -1;
                RunPass(onGui, EventType.MouseDown, '\0');
                RunPass(onGui, EventType.MouseUp, '\0');
                s_clicking = null;
            }
            string typed = s_pendingText;
            s_pendingText = string.Empty;
            foreach (char character in typed) RunPass(onGui, EventType.KeyDown, character);
            foreach (KeyCode key in Input.KeysDown())
                if (key < KeyCode.Mouse0 || key > KeyCode.Mouse6) RunPass(onGui, EventType.KeyDown, '\0', key);
            DrawnLabels.Clear();
            s_rects.Clear();
            RunPass(onGui, EventType.Repaint, '\0');
            s_lastRects.Clear();
            foreach (KeyValuePair<string, Rect> pair in s_rects) s_lastRects[pair.Key] = pair.Value;
            Event.current = null;
        }

        private static void RunPass(System.Action onGui, EventType type, char character, KeyCode key = KeyCode.None)
        {
            Vector3 mouse = Input.mousePosition;
            Event.current = new Event { type = type, mousePosition = new Vector2(mouse.x, Screen.height - mouse.y), character = character, keyCode = key };
            s_fields = 0;
            color = Color.white;
            contentColor = Color.white;
            backgroundColor = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            onGui();
        }

        // Records a drawn control (in the repaint pass) and answers whether it is the clicked button; the first
        // one takes the click.
        internal static bool Control(Rect position, string label, bool clickable)
        {
            string text = label ?? string.Empty;
            Event e = Event.current;
            if (e != null && e.type == EventType.Repaint)
            {
                DrawnLabels.Add(text);
                if (!s_rects.ContainsKey(text)) s_rects[text] = position;
            }
            if (!clickable || !enabled || e == null || e.type != EventType.MouseUp || !Pressed(position, text)) return false;
            e.Use();
            return true;
        }

        // A text field, drawn with its text as its label: a press on it gives it the keyboard with its text
        // selected, and a typed character then replaces the selection or is added at the end, up to maxLength; Backspace
        // erases the selection or the last character, Delete the selection (the cursor stays at the end).
        internal static string TextField(Rect position, string text, int maxLength)
        {
            string value = text ?? string.Empty;
            int field = s_fields++;
            Event e = Event.current;
            Control(position, value, false);
            if (e == null || !enabled) return value;
            if (e.type == EventType.MouseDown && Pressed(position, value))
            {
                s_keyboardField = field;
                s_fieldSelected = true;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && s_keyboardField == field && !char.IsControl(e.character))
            {
                if (s_fieldSelected) value = string.Empty;
                s_fieldSelected = false;
                if (value.Length < maxLength) value += e.character;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && s_keyboardField == field && (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete))
            {
                if (s_fieldSelected) value = string.Empty;
                else if (e.keyCode == KeyCode.Backspace && value.Length > 0) value = value.Substring(0, value.Length - 1);
                s_fieldSelected = false;
                e.Use();
            }
            return value;
        }

        // Whether the mouse is pressed on this control: its rect holds the mouse; a layout control has no rect here
        // and is pressed when it has the clicked label.
        private static bool Pressed(Rect position, string text)
        {
            if (position.width > 0f || position.height > 0f) return position.Contains(Event.current.mousePosition);
            return s_clicking == text;
        }

        internal static string TextOf(GUIContent content) { return content == null ? string.Empty : content.text; }

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { Control(position, text, false); }
        public static void Box(Rect position, string text, GUIStyle style) { Control(position, text, false); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Control(position, TextOf(content), true); }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public delegate void WindowFunction(int id);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string title)
        {
            Control(clientRect, title, false);
            func(id);
            return clientRect;
        }

        public static void DragWindow() { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) { return scrollPosition; }
        public static void EndScrollView() { }

        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) { return value; }
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) { return value; }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Control(Rect.zero, text, false); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Control(Rect.zero, text, false); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Control(Rect.zero, text, true); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Control(Rect.zero, text, true); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Control(Rect.zero, text, true) ? !value : value;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextField(Rect.zero, text, maxLength); }

        public static void Space(float pixels) { }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUIUtility
    {
        private static string s_copyBuffer = string.Empty;

        public static string systemCopyBuffer
        {
            get { return s_copyBuffer; }
            set { s_copyBuffer = value ?? string.Empty; }
        }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public static GUIContent none { get { return new GUIContent(string.Empty); } }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }

        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        public string name { get; set; } = string.Empty;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();

        private float Size { get { return fontSize > 0 ? fontSize : 13f; } }

        public float lineHeight { get { return Size * 1.2f; } }

        // Text is measured as 0.6 of the font size per character and 1.2 of it per line, plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = GUI.TextOf(content);
            return new Vector2(text.Length * Size * 0.6f + padding.horizontal, lineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float textWidth = GUI.TextOf(content).Length * Size * 0.6f;
            float inner = width - padding.horizontal;
            int lines = wordWrap && inner > 0f ? Mathf.Max(1, Mathf.CeilToInt(textWidth / inner)) : 1;
            return lines * lineHeight + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();

        // A copy made by Instantiate gets its own styles.
        internal override void OnCloned()
        {
            label = new GUIStyle(label);
            button = new GUIStyle(button);
            box = new GUIStyle(box);
            toggle = new GUIStyle(toggle);
            textField = new GUIStyle(textField);
            textArea = new GUIStyle(textArea);
            window = new GUIStyle(window);
            horizontalScrollbar = new GUIStyle(horizontalScrollbar);
            horizontalScrollbarThumb = new GUIStyle(horizontalScrollbarThumb);
            verticalScrollbar = new GUIStyle(verticalScrollbar);
            verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Used = 12
    }

    // The current GUI event: set by the GUI phase of EngineLoop.RunFrame, null outside it.
    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public char character { get; set; }
        internal KeyCode keyCode { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerCenter = 7
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum ScaleMode
    {
        StretchToFill = 0
    }
}
