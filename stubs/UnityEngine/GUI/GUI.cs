// Stand-in for Unity's immediate-mode GUI (not the real engine): GUI and GUIUtility run OnGUI's controls against the
// host-fed events and record what the Repaint event draws, in screen coordinates.
using System.Collections.Generic;

namespace UnityEngine
{
    // ---- host-facing (only the example host and the tests use these) ----

    public enum GUIRecordKind { Label, Button, TextField, DrawTexture }

    /// <summary>One control drawn during a frame's Repaint: its kind, its text (null for DrawTexture) and its screen rect.</summary>
    public sealed class GUIRecord
    {
        public GUIRecordKind Kind { get; }
        public string Text { get; }
        public Rect Rect { get; }

        public GUIRecord(GUIRecordKind kind, string text, Rect rect) { Kind = kind; Text = text; Rect = rect; }

        public override string ToString() => $"{Kind} \"{Text}\" {Rect}";
    }

    public static class GUI
    {
        private struct ScrollFrame { public Vector2 Offset; public Rect? Clip; }

        private const float WheelStep = 60f; // pixels a scroll view moves per wheel unit

        private static List<GUIRecord> s_recording = new List<GUIRecord>();
        private static List<GUIRecord> s_lastFrame = new List<GUIRecord>();
        private static readonly Stack<ScrollFrame> s_scrolls = new Stack<ScrollFrame>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private static Matrix4x4 s_matrix = Matrix4x4.identity;
        private static Vector2 s_offset;   // content -> unclipped GUI space (sum of the open scroll views' shifts)
        private static Rect? s_clip;       // visible area in unclipped GUI space, null = no scroll view open
        private static Vector2 s_pointer;  // the event's mouse position on screen
        private static int s_call, s_controlCount;
        private static string s_nextName;

        /// <summary>Host-facing: the controls the last frame's Repaint drew, in draw order.</summary>
        public static IReadOnlyList<GUIRecord> LastFrame => s_lastFrame;

        // ---- driven by EngineLoop ----

        internal static void BeginEvent(Event e)
        {
            Event.current = e;
            s_pointer = e.type == EventType.Repaint ? Input.HostPointer : e.mousePosition;
            s_call = 0;
        }

        internal static void BeginCall()
        {
            s_call++;
            s_controlCount = 0;
            s_nextName = null;
            s_matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            s_scrolls.Clear();
            s_offset = Vector2.zero;
            s_clip = null;
            UpdateMouse();
        }

        internal static void EndFrame()
        {
            s_lastFrame = s_recording;
            s_recording = new List<GUIRecord>();
            Event.current = null;
        }

        internal static void Reset()
        {
            s_recording = new List<GUIRecord>();
            s_lastFrame = new List<GUIRecord>();
            s_names.Clear();
            GUIUtility.keyboardControl = 0;
            Event.current = null;
            s_pointer = Vector2.zero;
            BeginCall();
            s_call = 0;
        }

        // ---- state ----

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static Matrix4x4 matrix
        {
            get => s_matrix;
            set { s_matrix = value; UpdateMouse(); }
        }

        public static void SetNextControlName(string name) => s_nextName = name;

        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && s_names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";

        // ---- controls ----

        public static void Label(Rect position, string text, GUIStyle style) => Record(GUIRecordKind.Label, position, style.VisibleText(text ?? ""));

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null) Record(GUIRecordKind.DrawTexture, position, null);
        }

        // True on the left MouseDown inside the button (the click's first half); the event is used.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            NextControl();
            Record(GUIRecordKind.Button, position, style.VisibleText(text ?? ""));
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextControl();
            text = text ?? "";
            Event e = Event.current;
            if (enabled && e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (GUIUtility.keyboardControl == id && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record(GUIRecordKind.TextField, position, text);
            return text;
        }

        // ---- scroll views ----

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition += e.delta * WheelStep;
                e.Use();
            }
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));

            s_scrolls.Push(new ScrollFrame { Offset = s_offset, Clip = s_clip });
            s_clip = Intersect(new Rect(position.x + s_offset.x, position.y + s_offset.y, position.width, position.height), s_clip);
            s_offset += new Vector2(position.x - viewRect.x - scrollPosition.x, position.y - viewRect.y - scrollPosition.y);
            UpdateMouse();
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            ScrollFrame f = s_scrolls.Pop();
            s_offset = f.Offset;
            s_clip = f.Clip;
            UpdateMouse();
        }

        // ---- helpers ----

        // The unclipped GUI-space point under the pointer (screen mapped back through the matrix).
        internal static Vector2 UnclippedPointer => s_matrix.inverse.MultiplyPoint3x4(s_pointer);

        internal static Vector2 Unclip(Vector2 p) => p + s_offset;

        // Event.mousePosition as the running code sees it: in the current scroll view's content space, under the matrix;
        // far away when the pointer is outside the open scroll views' visible area.
        private static void UpdateMouse()
        {
            if (Event.current == null) return;
            Vector2 p = UnclippedPointer;
            Event.current.mousePosition = s_clip.HasValue && !s_clip.Value.Contains(p) ? new Vector2(-1e5f, -1e5f) : p - s_offset;
        }

        private static int NextControl()
        {
            int id = s_call * 1000 + ++s_controlCount;
            if (s_nextName != null) s_names[id] = s_nextName;
            else s_names.Remove(id);
            s_nextName = null;
            return id;
        }

        private static Rect? Intersect(Rect a, Rect? b)
        {
            if (!b.HasValue) return a;
            Rect c = b.Value;
            float x0 = Mathf.Max(a.x, c.x), y0 = Mathf.Max(a.y, c.y);
            return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(a.xMax, c.xMax) - x0), Mathf.Max(0f, Mathf.Min(a.yMax, c.yMax) - y0));
        }

        // Records a control drawn in the Repaint event: its rect clipped to the open scroll views, mapped to the screen.
        private static void Record(GUIRecordKind kind, Rect r, string text)
        {
            if (Event.current?.type != EventType.Repaint) return;
            Rect u = Intersect(new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height), s_clip).Value;
            if (s_clip.HasValue && (u.width <= 0f || u.height <= 0f)) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Vector2 c in new[] { new Vector2(u.x, u.y), new Vector2(u.xMax, u.y), new Vector2(u.x, u.yMax), new Vector2(u.xMax, u.yMax) })
            {
                Vector3 s = s_matrix.MultiplyPoint3x4(c);
                x0 = Mathf.Min(x0, s.x); y0 = Mathf.Min(y0, s.y); x1 = Mathf.Max(x1, s.x); y1 = Mathf.Max(y1, s.y);
            }
            s_recording.Add(new GUIRecord(kind, text, new Rect(x0, y0, x1 - x0, y1 - y0)));
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }

        // Rotates what follows by angle degrees about pivot: translate to the pivot, rotate about Z, translate back,
        // pre-multiplied onto the current matrix (the pivot is taken out of the open scroll views first).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = GUI.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
