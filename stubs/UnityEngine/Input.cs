// Stand-in for Unity: Input, answering from the keys and mouse buttons the host program presses and the place it
// moves the mouse to.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static Vector3 s_mouse;

        // Host program: the key goes down at the next frame and stays held until SimulateKeyUp.
        public static void SimulateKeyDown(KeyCode key)
        {
            s_held.Add(key);
            s_pendingDown.Add(key);
        }

        // Host program: the key comes up at the next frame.
        public static void SimulateKeyUp(KeyCode key)
        {
            s_held.Remove(key);
            s_pendingUp.Add(key);
        }

        // Host program: the mouse moves to this point of the screen (pixels from its bottom-left, as mousePosition).
        public static void SimulateMouseMove(Vector3 position) { s_mouse = position; }

        internal static void BeginFrame()
        {
            s_down = new HashSet<KeyCode>(s_pendingDown);
            s_up = new HashSet<KeyCode>(s_pendingUp);
            s_pendingDown.Clear();
            s_pendingUp.Clear();
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
        }

        // The GUI: the keys that went down in this frame.
        internal static IEnumerable<KeyCode> KeysDown() { return s_down; }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        public static bool anyKeyDown { get { return s_down.Count > 0; } }
        public static string inputString { get { return string.Empty; } }
        public static Vector3 mousePosition { get { return s_mouse; } }
    }
}
