// Stand-in for the game's assembly (Assembly-CSharp): the df* GUI. Controls hold their state (text, position,
// size, visibility, children) and draw nothing; events are raised when a control is clicked or edited.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls form a tree: AddControl and AddPrefab set a child's parent, its transform parent and
/// its place in Controls. BringToFront and SendToBack reorder the parent's list, and destroying a
/// control unlinks it and clears its focus. Focus is one static ActiveControl on dfGUIManager,
/// which Focus sets only when CanFocus is on before it raises GotFocus; a textbox with
/// SelectOnFocus selects all first. Click reaches only visible, enabled controls. Key events let a
/// textbox edit its text, cursor and selection and mark itself for redraw, and the manager keeps a
/// static modal stack.
/// </summary>
public delegate void MouseEventHandler(dfControl control, dfMouseEventArgs mouseEvent);
public delegate void KeyPressHandler(dfControl control, dfKeyEventArgs keyEvent);
public delegate void FocusEventHandler(dfControl control, dfFocusEventArgs args);
public delegate void PropertyChangedEventHandler<T>(dfControl control, T value);

public enum dfPivotPoint { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
public enum dfVerticalAlignment { Top, Middle, Bottom }
public enum dfTextScaleMode { None, ControlSize, ScreenResolution }

public static class dfPivotPointExtensions
{
    /// <summary>
    /// Gives zero for every pivot here, whereas dfGUI returns an offset from the pivot to the
    /// upper-left corner that depends on the pivot and the size.
    /// </summary>
    public static Vector3 TransformToUpperLeft(this dfPivotPoint pivot, Vector2 size)
    {
        return Vector3.zero;
    }
}

public static class dfVectorExtensions
{
    public static Vector3 Quantize(this Vector3 vector, float discreteValue)
    {
        return new Vector3(
            Mathf.Round(vector.x / discreteValue) * discreteValue,
            Mathf.Round(vector.y / discreteValue) * discreteValue,
            Mathf.Round(vector.z / discreteValue) * discreteValue);
    }
}

public class dfEventArgs
{
    public dfControl Source { get; internal set; }
    public bool Used { get; private set; }

    public dfEventArgs(dfControl source) { Source = source; }

    public void Use() { Used = true; }
}

public class dfMouseEventArgs : dfEventArgs
{
    public Vector2 Position;

    public dfMouseEventArgs(dfControl source) : base(source) { }
}

public class dfKeyEventArgs : dfEventArgs
{
    public KeyCode KeyCode;
    public char Character;
    public bool Control;
    public bool Shift;
    public bool Alt;

    public dfKeyEventArgs(dfControl source, KeyCode key, bool control, bool shift, bool alt) : base(source)
    {
        KeyCode = key;
        Control = control;
        Shift = shift;
        Alt = alt;
    }
}

public class dfFocusEventArgs : dfEventArgs
{
    public dfFocusEventArgs(dfControl source) : base(source) { }
}

public class dfList<T> : IList<T>, IDisposable
{
    private readonly List<T> items = new List<T>();

    /// <summary>
    /// Makes a new list on every call, and Release only clears it, whereas dfGUI hands lists out
    /// from a pool and Release returns them there.
    /// </summary>
    public static dfList<T> Obtain() { return new dfList<T>(); }

    public int Count { get { return items.Count; } }

    public bool IsReadOnly { get { return false; } }

    public T this[int index]
    {
        get { return items[index]; }
        set { items[index] = value; }
    }

    public void Add(T item) { items.Add(item); }

    public void Insert(int index, T item) { items.Insert(index, item); }

    public bool Remove(T item) { return items.Remove(item); }

    public void RemoveAt(int index) { items.RemoveAt(index); }

    public bool Contains(T item) { return items.Contains(item); }

    public int IndexOf(T item) { return items.IndexOf(item); }

    public void CopyTo(T[] array, int arrayIndex) { items.CopyTo(array, arrayIndex); }

    public void Clear() { items.Clear(); }

    public void Release() { items.Clear(); }

    public void Dispose() { Release(); }

    public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }

    IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
}

public class dfRenderData : IDisposable
{
    public Material Material;
    public Matrix4x4 Transform = Matrix4x4.identity;

    public static dfRenderData Obtain() { return new dfRenderData(); }

    public void Clear() { }

    public void Release() { }

    public void Dispose() { Release(); }
}

public interface IDFMultiRender
{
    dfList<dfRenderData> RenderMultiple();
}

public class dfAtlas : MonoBehaviour
{
    public class ItemInfo
    {
        public string name;
        public Rect region;
        public Vector2 sizeInPixels;
    }

    private readonly List<ItemInfo> items = new List<ItemInfo>();

    public Material Material;

    public ItemInfo this[string key]
    {
        get
        {
            foreach (ItemInfo item in items)
                if (item.name == key) return item;
            return null;
        }
    }

    public void AddItem(ItemInfo item) { items.Add(item); }
}

public class dfFontBase : MonoBehaviour
{
    public Material Material;
    public int FontSize;

    public bool IsValid { get { return Material != null; } }

    public dfFontRendererBase ObtainRenderer() { return new dfFontRendererBase(this); }
}

public class dfFont : dfFontBase
{
    public dfAtlas Atlas;
}

public class dfFontRendererBase : IDisposable
{
    public dfFontBase Font { get; private set; }
    public float TextScale = 1f;
    public float PixelRatio = 1f;
    public Vector2 MaxSize;
    public TextAlignment TextAlign;
    public bool ProcessMarkup;
    public bool WordWrap;
    public Color32 DefaultColor = Color.white;
    public float Opacity = 1f;
    public Vector3 VectorOffset;

    public dfFontRendererBase(dfFontBase font) { Font = font; }

    /// <summary>
    /// Each character counts as half the font size times TextScale, so "abc" at size 20 and scale 1
    /// measures 30 by 20; dfGUI measures the actual glyphs.
    /// </summary>
    public Vector2 MeasureString(string text)
    {
        float size = Font == null ? 0f : Font.FontSize * TextScale;
        return new Vector2((text ?? string.Empty).Length * size * 0.5f, size);
    }

    public void Render(string text, dfRenderData destination) { }

    public float[] GetCharacterWidths(string text)
    {
        text = text ?? string.Empty;
        float width = Font == null ? 0f : Font.FontSize * TextScale * 0.5f;
        var widths = new float[text.Length];
        for (int i = 0; i < widths.Length; i++) widths[i] = width;
        return widths;
    }

    public void Dispose() { }
}

public class dfControl : MonoBehaviour
{
    private bool isVisible = true;
    private bool isEnabled = true;
    private Vector3 relativePosition;
    private Vector2 size;
    private dfControl parent;
    private readonly dfList<dfControl> controls = new dfList<dfControl>();
    protected bool isControlInvalidated = true;

    public dfPivotPoint Pivot;
    public bool IsInteractive = true;
    public bool CanFocus;
    public bool AutoFocus;
    public bool IsLocalized;
    public int TabIndex = -1;
    public string Tooltip;
    public Color32 Color = UnityEngine.Color.white;
    public float Opacity = 1f;

    public event MouseEventHandler Click;
    public event FocusEventHandler GotFocus;

    public bool IsVisible
    {
        get { return isVisible; }
        set { isVisible = value; }
    }

    public bool IsEnabled
    {
        get { return isEnabled; }
        set { isEnabled = value; }
    }

    public Vector3 RelativePosition
    {
        get { return relativePosition; }
        set { relativePosition = value; Invalidate(); }
    }

    public Vector2 Size
    {
        get { return size; }
        set { size = value; Invalidate(); }
    }

    public float Width
    {
        get { return size.x; }
        set { Size = new Vector2(value, size.y); }
    }

    public float Height
    {
        get { return size.y; }
        set { Size = new Vector2(size.x, value); }
    }

    public dfControl Parent { get { return parent; } }

    public dfList<dfControl> Controls { get { return controls; } }

    public dfGUIManager GUIManager
    {
        get { return GetComponentInParent<dfGUIManager>(); }
    }

    public bool HasFocus { get { return dfGUIManager.ActiveControl == this; } }

    public bool ContainsMouse { get; protected set; }

    public T AddControl<T>() where T : dfControl
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(transform);
        T child = go.AddComponent<T>();
        child.parent = this;
        controls.Add(child);
        return child;
    }

    public void AddControl(dfControl child)
    {
        if (child == null || controls.Contains(child)) return;
        if (child.parent != null) child.parent.controls.Remove(child);
        child.parent = this;
        child.transform.SetParent(transform);
        controls.Add(child);
    }

    public void RemoveControl(dfControl child)
    {
        if (child == null || !controls.Remove(child)) return;
        child.parent = null;
    }

    public dfGUIManager GetManager() { return GUIManager; }

    public Vector3[] GetCorners()
    {
        Vector3 p = transform != null ? transform.position : Vector3.zero;
        return new[] { p, p + new Vector3(size.x, 0f, 0f), p + new Vector3(0f, -size.y, 0f), p + new Vector3(size.x, -size.y, 0f) };
    }

    public void Enable() { IsEnabled = true; }

    public dfControl AddPrefab(GameObject prefab)
    {
        var go = (GameObject)UnityEngine.Object.Instantiate(prefab);
        var child = go.GetComponent<dfControl>();
        if (child != null) AddControl(child);
        else go.transform.SetParent(transform);
        return child;
    }

    public T Find<T>(string name) where T : dfControl
    {
        foreach (T control in GetComponentsInChildren<T>(true))
            if (control.name == name) return control;
        return null;
    }

    public void BringToFront()
    {
        if (parent == null) return;
        parent.controls.Remove(this);
        parent.controls.Add(this);
    }

    public void SendToBack()
    {
        if (parent == null) return;
        parent.controls.Remove(this);
        parent.controls.Insert(0, this);
    }

    public void Focus(bool allowScrolling = false)
    {
        if (!CanFocus) return;
        dfControl previous = dfGUIManager.ActiveControl;
        if (previous == this) return;
        dfGUIManager.ActiveControl = this;
        OnGotFocus(new dfFocusEventArgs(this));
    }


    public void Invalidate() { isControlInvalidated = true; }

    public void PerformLayout() { }

    public Rect GetScreenRect()
    {
        Vector3 p = transform != null ? transform.position : Vector3.zero;
        return new Rect(p.x, p.y, size.x, size.y);
    }

    public Vector3 GetCenter()
    {
        Vector3 p = transform != null ? transform.position : Vector3.zero;
        return p + new Vector3(size.x * 0.5f, -size.y * 0.5f, 0f);
    }

    /// <summary>
    /// A fixed value here; dfGUI derives it from the manager's settings.
    /// </summary>
    public float PixelsToUnits() { return 2f / 1080f; }

    protected float CalculateOpacity()
    {
        float opacity = Opacity;
        for (dfControl p = parent; p != null; p = p.parent) opacity *= p.Opacity;
        return opacity;
    }

    // The host program clicks a control through this, as a mouse would.
    public virtual void OnClick(dfMouseEventArgs args)
    {
        if (!isVisible || !isEnabled) return;
        Click?.Invoke(this, args);
    }

    protected virtual void OnGotFocus(dfFocusEventArgs args) { GotFocus?.Invoke(this, args); }

    public virtual void OnKeyPress(dfKeyEventArgs args) { }

    public virtual void OnKeyDown(dfKeyEventArgs args) { }

    public virtual void Update() { }

    public virtual void OnDestroy()
    {
        if (parent != null) parent.controls.Remove(this);
        if (dfGUIManager.ActiveControl == this) dfGUIManager.ActiveControl = null;
    }
}

public class dfPanel : dfControl
{
    public bool ClipChildren;
    public dfAtlas Atlas;
    public string BackgroundSprite;
}

public class dfScrollPanel : dfControl
{
    public Vector2 ScrollPosition;
    public RectOffset ScrollPadding = new RectOffset();
}

public class dfSprite : dfControl
{
    public dfAtlas Atlas;
    public string SpriteName;
    public float FillAmount = 1f;
}

public class dfTextureSprite : dfControl
{
    public Texture Texture;
    public Material Material;
}

public class dfLabel : dfControl
{
    protected string text = string.Empty;

    public dfFontBase Font;
    public dfAtlas Atlas;
    public float TextScale = 1f;
    public dfTextScaleMode TextScaleMode;
    public bool AutoSize;
    public bool WordWrap;
    public bool ProcessMarkup;
    public bool ColorizeSymbols;
    public bool Shadow;
    public Color32 ShadowColor = UnityEngine.Color.black;
    public Vector2 ShadowOffset;
    public TextAlignment TextAlignment;
    public dfVerticalAlignment VerticalAlignment;

    public string Text
    {
        get { return text; }
        set
        {
            value = value ?? string.Empty;
            if (text == value) return;
            text = value;
            Invalidate();
        }
    }

    public float GetAutosizeWidth()
    {
        float size = Font == null ? 0f : Font.FontSize * TextScale;
        return text.Length * size * 0.5f;
    }
}

public class dfInteractiveBase : dfControl
{
    public dfAtlas Atlas;
    public string BackgroundSprite;
    public string HoverSprite;
    public string PressedSprite;
    public string FocusSprite;
    public string DisabledSprite;
    public Color32 DisabledColor = UnityEngine.Color.white;
}

public class dfButton : dfInteractiveBase
{
    public enum ButtonState { Default, Focus, Hover, Pressed, Disabled }

    protected string text = string.Empty;
    protected ButtonState state;

    public dfFontBase Font;
    public float TextScale = 1f;
    public dfTextScaleMode TextScaleMode;
    public bool AutoSize;
    public bool Shadow;
    public Color32 ShadowColor = UnityEngine.Color.black;
    public Vector2 ShadowOffset;
    public RectOffset Padding = new RectOffset();
    public TextAlignment TextAlignment;
    public dfVerticalAlignment VerticalAlignment;
    public Color32 TextColor = UnityEngine.Color.white;
    public Color32 HoverTextColor = UnityEngine.Color.white;
    public Color32 FocusTextColor = UnityEngine.Color.white;
    public Color32 PressedTextColor = UnityEngine.Color.white;
    public Color32 DisabledTextColor = UnityEngine.Color.white;
    public Color32 NormalBackgroundColor = UnityEngine.Color.white;
    public Color32 HoverBackgroundColor = UnityEngine.Color.white;
    public Color32 FocusBackgroundColor = UnityEngine.Color.white;
    public Color32 PressedBackgroundColor = UnityEngine.Color.white;

    public string Text
    {
        get { return text; }
        set
        {
            value = value ?? string.Empty;
            if (text == value) return;
            text = value;
            Invalidate();
        }
    }

    public ButtonState State
    {
        get { return state; }
        set { state = value; }
    }

    public dfList<dfRenderData> RenderMultiple()
    {
        isControlInvalidated = false;
        return dfList<dfRenderData>.Obtain();
    }
}

public class dfTextbox : dfInteractiveBase
{
    protected string text = string.Empty;
    private int cursorIndex;
    private int selectionStart;
    private int selectionEnd;

    public dfFontBase Font;
    public float TextScale = 1f;
    public RectOffset Padding = new RectOffset();
    public int MaxLength = 1024;
    public bool SelectOnFocus;
    public bool ReadOnly;
    public string SelectionSprite;
    public Color32 TextColor = UnityEngine.Color.white;
    public Color32 CursorColor = UnityEngine.Color.white;
    public Color32 SelectionBackgroundColor = UnityEngine.Color.white;

    public event PropertyChangedEventHandler<string> TextChanged;
    public event PropertyChangedEventHandler<string> TextSubmitted;
    public event PropertyChangedEventHandler<string> TextCancelled;

    public string Text
    {
        get { return text; }
        set
        {
            value = value ?? string.Empty;
            if (value.Length > MaxLength) value = value.Substring(0, MaxLength);
            if (text == value) return;
            text = value;
            cursorIndex = Mathf.Min(cursorIndex, text.Length);
            selectionStart = selectionEnd = 0;
            Invalidate();
            OnTextChanged();
        }
    }

    protected void OnTextChanged() { TextChanged?.Invoke(this, text); }

    public int CursorIndex
    {
        get { return cursorIndex; }
        set { cursorIndex = Mathf.Clamp(value, 0, text.Length); }
    }

    public int SelectionStart
    {
        get { return selectionStart; }
        set { selectionStart = Mathf.Clamp(value, 0, text.Length); if (selectionEnd < selectionStart) selectionEnd = selectionStart; }
    }

    public int SelectionEnd
    {
        get { return selectionEnd; }
        set { selectionEnd = Mathf.Clamp(value, 0, text.Length); if (selectionStart > selectionEnd) selectionStart = selectionEnd; }
    }

    public int SelectionLength { get { return selectionEnd - selectionStart; } }

    protected override void OnGotFocus(dfFocusEventArgs args)
    {
        if (SelectOnFocus) SelectAll();
        base.OnGotFocus(args);
    }

    public void DeleteSelection()
    {
        if (SelectionLength <= 0) return;
        int start = selectionStart;
        text = text.Remove(start, SelectionLength);
        selectionStart = selectionEnd = 0;
        cursorIndex = start;
        Invalidate();
    }

    public void SelectAll()
    {
        selectionStart = 0;
        selectionEnd = text.Length;
        cursorIndex = text.Length;
    }

    public void DeletePreviousChar()
    {
        if (cursorIndex <= 0) return;
        text = text.Remove(cursorIndex - 1, 1);
        cursorIndex--;
        Invalidate();
    }

    public void DeleteNextChar()
    {
        if (cursorIndex >= text.Length) return;
        text = text.Remove(cursorIndex, 1);
        Invalidate();
    }

    public void DeletePreviousWord()
    {
        int start = cursorIndex;
        while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
        text = text.Remove(start, cursorIndex - start);
        cursorIndex = start;
        Invalidate();
    }

    public void DeleteNextWord()
    {
        int end = cursorIndex;
        while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        text = text.Remove(cursorIndex, end - cursorIndex);
        Invalidate();
    }

    public void PasteAtCursor(string value)
    {
        if (ReadOnly || string.IsNullOrEmpty(value)) return;
        DeleteSelection();
        string candidate = text.Substring(0, cursorIndex) + value + text.Substring(cursorIndex);
        if (candidate.Length > MaxLength) candidate = candidate.Substring(0, MaxLength);
        int cursor = Mathf.Min(cursorIndex + value.Length, candidate.Length);
        text = candidate;
        cursorIndex = cursor;
        Invalidate();
    }

    public override void OnKeyPress(dfKeyEventArgs args)
    {
        if (args == null || args.Used || ReadOnly || char.IsControl(args.Character)) return;
        PasteAtCursor(args.Character.ToString());
        args.Use();
    }

    public override void OnKeyDown(dfKeyEventArgs args)
    {
        if (args == null || args.Used) return;
        if (args.KeyCode == KeyCode.Return)
        {
            args.Use();
            TextSubmitted?.Invoke(this, text);
        }
        else if (args.KeyCode == KeyCode.Escape)
        {
            args.Use();
            TextCancelled?.Invoke(this, text);
        }
        else if (args.KeyCode == KeyCode.Backspace)
        {
            args.Use();
            if (SelectionLength > 0) DeleteSelection(); else DeletePreviousChar();
        }
        else if (args.KeyCode == KeyCode.Delete)
        {
            args.Use();
            if (SelectionLength > 0) DeleteSelection(); else DeleteNextChar();
        }
    }

    public dfList<dfRenderData> RenderMultiple()
    {
        isControlInvalidated = false;
        return dfList<dfRenderData>.Obtain();
    }
}

public class dfLanguageManager : MonoBehaviour
{
    private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

    /// <summary>
    /// Nothing ever fills the table, so every key comes back unchanged and null stays null; dfGUI
    /// looks keys up in a loaded language file.
    /// </summary>
    public string GetValue(string key)
    {
        string value;
        return key != null && strings.TryGetValue(key, out value) ? value : key;
    }
}

public class dfGUIManager : MonoBehaviour
{
    private static readonly List<dfGUIManager> activeInstances = new List<dfGUIManager>();
    private static readonly List<dfControl> modalStack = new List<dfControl>();

    public static dfControl ActiveControl { get; internal set; }

    public static IEnumerable<dfGUIManager> ActiveManagers { get { return activeInstances; } }

    public dfAtlas DefaultAtlas;
    public dfFontBase DefaultFont;
    public float UIScale = 1f;
    public Camera RenderCamera;
    private Vector2 ScreenSize = new Vector2(1920f, 1080f);

    public void Awake() { activeInstances.Add(this); }

    public void OnDestroy() { activeInstances.Remove(this); }

    /// <summary>
    /// Always 1920 by 1080 here, whereas dfGUI works the size out from its settings and the screen.
    /// </summary>
    public Vector2 GetScreenSize() { return ScreenSize; }

    public T AddControl<T>() where T : dfControl
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(transform);
        return go.AddComponent<T>();
    }

    public dfControl AddPrefab(GameObject prefab)
    {
        var go = (GameObject)UnityEngine.Object.Instantiate(prefab);
        go.transform.SetParent(transform);
        return go.GetComponent<dfControl>();
    }

    public static void PushModal(dfControl control) { modalStack.Add(control); }


    public static void PopModalToControl(dfControl control, bool includeControl)
    {
        int index = modalStack.IndexOf(control);
        if (index < 0) return;
        int keep = includeControl ? index : index + 1;
        modalStack.RemoveRange(keep, modalStack.Count - keep);
    }

    public static dfControl GetModalControl() { return modalStack.Count == 0 ? null : modalStack[modalStack.Count - 1]; }

    public static bool ModalStackContainsControl(dfControl control) { return modalStack.Contains(control); }
}
