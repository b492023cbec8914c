// Stand-in for the game's assembly (Assembly-CSharp): input (the InControl actions and bindings, BraveInput and the
// game's action set) and the game options. Plain state; an action reads the keyboard (UnityEngine.Input) through its
// key bindings; the buttons are fed by whoever sets them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    public enum Key { None, Shift, Alt, Command, Control, Backquote, E }

    public class KeyCombo
    {
        private readonly List<Key> includes = new List<Key>();
        private readonly List<Key> excludes = new List<Key>();

        /// <summary>
        /// The stub has no way to add an excluded key, so ExcludeCount is always 0 and Read never
        /// checks excludes; InControl's KeyCombo can also hold keys that must not be held.
        /// </summary>
        public KeyCombo(params Key[] keys) { includes.AddRange(keys); }

        public int IncludeCount { get { return includes.Count; } }
        public int ExcludeCount { get { return excludes.Count; } }

        public Key GetInclude(int index) { return includes[index]; }
        public Key GetExclude(int index) { return excludes[index]; }
    }

    public class BindingSource
    {
    }

    public class KeyBindingSource : BindingSource
    {
        public KeyCombo Control { get; protected set; }

        public KeyBindingSource(KeyCombo keyCombo) { Control = keyCombo; }

        // Read from the keyboard (UnityEngine.Input): held while every key of the combo is held; pressed in the
        // frame one of them went down with the rest held.
        internal bool Read(bool pressedThisFrame)
        {
            if (Control.IncludeCount == 0) return false;
            bool down = false;
            for (int i = 0; i < Control.IncludeCount; i++)
            {
                KeyCode left, right;
                Codes(Control.GetInclude(i), out left, out right);
                if (!Input.GetKey(left) && !Input.GetKey(right)) return false;
                down |= Input.GetKeyDown(left) || Input.GetKeyDown(right);
            }
            return !pressedThisFrame || down;
        }

        private static void Codes(Key key, out KeyCode left, out KeyCode right)
        {
            left = right = KeyCode.None;
            if (key == Key.Shift) { left = KeyCode.LeftShift; right = KeyCode.RightShift; }
            else if (key == Key.Alt) { left = KeyCode.LeftAlt; right = KeyCode.RightAlt; }
            else if (key == Key.Control) { left = KeyCode.LeftControl; right = KeyCode.RightControl; }
            else if (key == Key.Command) { left = KeyCode.LeftCommand; right = KeyCode.RightCommand; }
            else if (key == Key.Backquote) left = right = KeyCode.BackQuote;
            else if (key == Key.E) left = right = KeyCode.E;
        }
    }

    public class OneAxisInputControl
    {
        /// <summary>
        /// Both reads poll UnityEngine.Input when called. InControl works differently: it updates
        /// each control's state once per tick and gives WasPressed by comparing that state with the
        /// one before.
        /// </summary>
        public bool WasPressed { get { return Read(true); } }
        public bool IsPressed { get { return Read(false); } }

        protected virtual bool Read(bool pressedThisFrame) { return false; }
    }

    public class PlayerAction : OneAxisInputControl
    {
        private readonly List<BindingSource> bindings = new List<BindingSource>();

        public string Name { get; private set; }

        public IEnumerable<BindingSource> Bindings { get { return bindings; } }

        public PlayerAction(string name) { Name = name; }

        public void AddDefaultBinding(params Key[] keys) { bindings.Add(new KeyBindingSource(new KeyCombo(keys))); }

        // The action as its key bindings read the keyboard.
        protected override bool Read(bool pressedThisFrame)
        {
            foreach (BindingSource source in bindings)
            {
                KeyBindingSource key = source as KeyBindingSource;
                if (key != null && key.Read(pressedThisFrame)) return true;
            }
            return false;
        }
    }

}

public class InControlInputAdapter
{
    private bool m_skipped;

    private void Update() { m_skipped = GameManager.Instance != null && GameManager.Instance.IsPaused; }
}

public class GungeonActions
{
    public enum GungeonActionType { Shoot, DodgeRoll, Interact, Reload, UseItem, Blank, Map, Pause, MoveUp, MoveDown, MoveLeft, MoveRight }

    private readonly Dictionary<GungeonActionType, InControl.PlayerAction> m_actions = new Dictionary<GungeonActionType, InControl.PlayerAction>();

    public InControl.PlayerAction ShootAction = new InControl.PlayerAction("Shoot");
    public InControl.PlayerAction InteractAction = new InControl.PlayerAction("Interact");
    public InControl.PlayerAction MapAction = new InControl.PlayerAction("Map");
    public InControl.PlayerAction CancelAction = new InControl.PlayerAction("Cancel");
    public InControl.PlayerAction UseItemAction = new InControl.PlayerAction("Use Item");
    public InControl.PlayerAction PunchoutDodgeLeft = new InControl.PlayerAction("Punchout Dodge Left");
    public InControl.PlayerAction PunchoutDodgeRight = new InControl.PlayerAction("Punchout Dodge Right");
    public InControl.PlayerAction PunchoutBlock = new InControl.PlayerAction("Punchout Block");
    public InControl.PlayerAction PunchoutDuck = new InControl.PlayerAction("Punchout Duck");
    public InControl.PlayerAction PunchoutPunchLeft = new InControl.PlayerAction("Punchout Punch Left");
    public InControl.PlayerAction PunchoutPunchRight = new InControl.PlayerAction("Punchout Punch Right");
    public InControl.PlayerAction PunchoutSuper = new InControl.PlayerAction("Punchout Super");

    // The keyboard's default binding for interact: E (a placeholder; the plug-in names no key for it).
    public GungeonActions() { InteractAction.AddDefaultBinding(InControl.Key.E); }

    public InControl.PlayerAction GetActionFromType(GungeonActionType type)
    {
        if (type == GungeonActionType.Shoot) return ShootAction;
        if (type == GungeonActionType.Interact) return InteractAction;
        if (type == GungeonActionType.Map) return MapAction;
        if (type == GungeonActionType.UseItem) return UseItemAction;
        InControl.PlayerAction action;
        if (!m_actions.TryGetValue(type, out action))
        {
            action = new InControl.PlayerAction(type.ToString());
            m_actions[type] = action;
        }
        return action;
    }
}

public class BraveInput : MonoBehaviour
{
    public class PlayerInputBindingEntry
    {
    }

    private static readonly Dictionary<int, BraveInput> m_instances = new Dictionary<int, BraveInput>();

    public static bool AllowPausedRumble;
    public static float ControllerFakeSemiAutoCooldown = 0.25f;
    public static BraveInput PlayerlessInstance;

    public int PlayerIndex;
    public GungeonActions ActiveActions = new GungeonActions();

    private readonly HashSet<GungeonActions.GungeonActionType> m_down = new HashSet<GungeonActions.GungeonActionType>();
    private readonly HashSet<GungeonActions.GungeonActionType> m_held = new HashSet<GungeonActions.GungeonActionType>();
    private readonly HashSet<GungeonActions.GungeonActionType> m_up = new HashSet<GungeonActions.GungeonActionType>();

    public static BraveInput PrimaryPlayerInstance { get { return GetInstanceForPlayer(0); } }

    public static BraveInput GetInstanceForPlayer(int id)
    {
        BraveInput input;
        return m_instances.TryGetValue(id, out input) && input != null ? input : PlayerlessInstance;
    }

    public static bool HasInstanceForPlayer(int id)
    {
        BraveInput input;
        return m_instances.TryGetValue(id, out input) && input != null;
    }

    private void Awake() { m_instances[PlayerIndex] = this; }

    /// <summary>
    /// Always true whatever the argument, so callers always take their keyboard path; the game
    /// answers from the player's active input device.
    /// </summary>
    public bool IsKeyboardAndMouse(bool includeMouse = false) { return true; }

    public void Flush()
    {
        m_down.Clear();
        m_held.Clear();
        m_up.Clear();
    }

    public bool GetButton(GungeonActions.GungeonActionType action) { return m_held.Contains(action); }

    public bool GetButtonDown(GungeonActions.GungeonActionType action) { return m_down.Contains(action); }

    public bool GetButtonUp(GungeonActions.GungeonActionType action) { return m_up.Contains(action); }

    public void ConsumeButtonDown(GungeonActions.GungeonActionType action) { m_down.Remove(action); }

    public void ConsumeButtonUp(GungeonActions.GungeonActionType action) { m_up.Remove(action); }

    /// <summary>
    /// Always false with no suppressed click, so dialogue never advances through this call.
    /// </summary>
    public static bool WasAdvanceDialoguePressed(out bool suppressThisClick)
    {
        suppressThisClick = false;
        return false;
    }
}

public class GameOptions
{
    public enum GenericHighMedLowOption { VERY_LOW, LOW, MEDIUM, HIGH }
    public enum FullscreenStyle { BORDERLESS }

    public static bool SupportsStencil = true;

    public GenericHighMedLowOption ShaderQuality = GenericHighMedLowOption.HIGH;
    public GenericHighMedLowOption LightingQuality = GenericHighMedLowOption.HIGH;
    public FullscreenStyle CurrentFullscreenStyle;
    public StringTableManager.GungeonSupportedLanguages CurrentLanguage;
    public bool IncreaseSpeedOutOfCombat;
    public bool RealtimeReflections = true;
    public PlayableCharacters LastPlayedCharacter;
    public string lastUsedShortcutTarget = string.Empty;
}
