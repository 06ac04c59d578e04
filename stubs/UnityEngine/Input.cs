// Stand-in for Unity's Input, Event, Cursor and Screen (not the real engine): input is fed by the host.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;

        public static Event current { get; internal set; }

        public void Use() => type = EventType.Used;
    }

    /// <summary>Keyboard and mouse as the host feeds them: a key held for some frames, a mouse move or wheel turn for one.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> s_queued = new Dictionary<KeyCode, int>();
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static Vector2 s_queuedMouse, s_mouseDelta;
        private static float s_queuedScroll, s_scroll;
        private static string s_queuedText = "", s_text = "";

        // ---- host side ----

        /// <summary>Holds <paramref name="key"/> from the next frame on, for <paramref name="frames"/> frames.</summary>
        public static void HostPress(KeyCode key, int frames) => s_queued[key] = frames;

        public static void HostMouseMove(float dx, float dy) => s_queuedMouse += new Vector2(dx, dy);

        public static void HostScroll(float delta) => s_queuedScroll += delta;

        /// <summary>Characters typed during the next frame.</summary>
        public static void HostType(string text) => s_queuedText += text;

        /// <summary>The pointer, in GUI coordinates (origin top left).</summary>
        public static Vector2 HostPointer { get; set; } = new Vector2(960f, 540f);

        internal static void BeginFrame()
        {
            var held = new HashSet<KeyCode>();
            foreach (KeyCode k in s_queued.Keys.ToList())
            {
                held.Add(k);
                if (--s_queued[k] <= 0) s_queued.Remove(k);
            }
            s_down = new HashSet<KeyCode>(held.Except(s_held));
            s_up = new HashSet<KeyCode>(s_held.Except(held));
            s_held = held;
            s_mouseDelta = s_queuedMouse;
            s_queuedMouse = Vector2.zero;
            s_scroll = s_queuedScroll;
            s_queuedScroll = 0f;
            s_text = s_queuedText;
            s_queuedText = "";
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_mouseDelta = Vector2.zero;
            s_scroll = 0f;
            s_text = "";
        }

        internal static void Reset()
        {
            s_queued.Clear();
            s_held.Clear();
            EndFrame();
            s_queuedMouse = Vector2.zero;
            s_queuedScroll = 0f;
            s_queuedText = "";
            HostPointer = new Vector2(960f, 540f);
        }

        /// <summary>This frame's input as IMGUI events, in the order OnGUI sees them.</summary>
        internal static IEnumerable<Event> FrameEvents()
        {
            foreach (KeyCode k in s_down)
                yield return IsMouse(k)
                    ? new Event { type = EventType.MouseDown, button = k - KeyCode.Mouse0, mousePosition = HostPointer }
                    : new Event { type = EventType.KeyDown, keyCode = k, mousePosition = HostPointer };
            foreach (char c in s_text)
                yield return new Event { type = EventType.KeyDown, character = c, mousePosition = HostPointer };
            if (s_mouseDelta != Vector2.zero)
                yield return new Event
                {
                    type = s_held.Any(IsMouse) ? EventType.MouseDrag : EventType.MouseMove,
                    button = s_held.Any(IsMouse) ? s_held.First(IsMouse) - KeyCode.Mouse0 : 0,
                    delta = s_mouseDelta, mousePosition = HostPointer
                };
            if (s_scroll != 0f)
                yield return new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -s_scroll), mousePosition = HostPointer };
            foreach (KeyCode k in s_up)
                yield return IsMouse(k)
                    ? new Event { type = EventType.MouseUp, button = k - KeyCode.Mouse0, mousePosition = HostPointer }
                    : new Event { type = EventType.KeyUp, keyCode = k, mousePosition = HostPointer };
        }

        private static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        // ---- game side ----

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => s_held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);
        public static Vector2 mouseScrollDelta => new Vector2(0f, s_scroll);

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return s_mouseDelta.x;
                case "Mouse Y": return s_mouseDelta.y;
                // Every other axis name, "Horizontal" and "Vertical" included, gives 0 here. Unity
                // reads the axes set up in the Input Manager and throws an ArgumentException for a
                // name not set up there. For "Mouse X" and "Mouse Y", Unity also scales the delta
                // by the axis sensitivity, which this stub does not apply.
                default: return 0f;
            }
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the actual size of the game window or
        /// screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
