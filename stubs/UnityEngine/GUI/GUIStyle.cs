// Stand-in for Unity's IMGUI styles (not the real engine): GUIStyle, GUIStyleState, GUIContent, GUISkin, RectOffset and their enums hold what is set.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        /// <summary>
        /// Content here carries text only, unlike Unity's GUIContent, which also holds an image and
        /// a tooltip.
        /// </summary>
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; richText = other.richText;
            padding = other.padding.Copy(); margin = other.margin.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }

        // A plain estimate: about 0.55 em per character, 1.3 em per line (size 0 = the default 13), plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string[] lines = VisibleText(content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(Mathf.CeilToInt(longest * size * 0.55f) + padding.horizontal, Mathf.CeilToInt(lines.Length * size * 1.3f) + padding.vertical);
        }

        // The text as shown: rich-text tags removed when richText is on.
        internal string VisibleText(string text) => richText ? Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", "") : text;
    }

    public class GUISkin
    {
        /// <summary>
        /// This skin holds only label, textField and verticalScrollbar, unlike Unity's, which also
        /// has button, box, toggle and other styles.
        /// </summary>
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 2, 2), normal = { textColor = Color.white } };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip, normal = { textColor = Color.white } };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }
}
