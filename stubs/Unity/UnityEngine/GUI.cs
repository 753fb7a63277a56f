// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, ...): nothing
// is drawn; every text drawn in a frame is recorded in order so the host can print the screen,
// and GUILayout.Button returns true once when the host was told to click it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>An estimate of the text's size in this style's font: nothing is laid out for real.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(content.text.Length * size * 0.6f, size * 1.5f);
        }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text ?? string.Empty;
        }

        public string text { get; }
    }

    /// <summary>
    /// This stub has only the label and box styles, while Unity's GUISkin also has styles for
    /// buttons, text fields, toggles and other controls.
    /// </summary>
    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white } };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        private static readonly List<string> Drawn = new List<string>();
        private static string pendingClick;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Every text that the last completed frame's OnGUI drew, in order.</summary>
        internal static IReadOnlyList<string> LastFrameTexts { get; private set; } = Array.Empty<string>();

        /// <summary>The next enabled GUILayout.Button whose label starts with this text returns true once.</summary>
        internal static void Click(string labelStart) => pendingClick = labelStart;

        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, string text) => Record(text);
        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
        }

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add(text);
        }

        internal static bool TakeClick(string text)
        {
            if (pendingClick == null || !enabled || text == null || !text.StartsWith(pendingClick, StringComparison.Ordinal)) return false;
            pendingClick = null;
            return true;
        }

        internal static void BeginFrame()
        {
            Drawn.Clear();
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
        }

        internal static void EndFrame()
        {
            LastFrameTexts = Drawn.ToArray();
            pendingClick = null;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float radians = angle * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            var turn = new Matrix4x4
            {
                m00 = cos, m01 = -sin, m03 = pivotPoint.x - cos * pivotPoint.x + sin * pivotPoint.y,
                m10 = sin, m11 = cos, m13 = pivotPoint.y - sin * pivotPoint.x - cos * pivotPoint.y,
                m22 = 1f, m33 = 1f
            };
            GUI.matrix = turn * GUI.matrix;
        }
    }

    public static class GUILayout
    {
        private static Rect area;
        private static float cursor;

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            area = screenRect;
            cursor = screenRect.y;
        }

        /// <summary>
        /// Empty in this stub, so the area set by BeginArea stays in force, unlike Unity, where
        /// areas nest and EndArea returns layout to the enclosing one.
        /// </summary>
        public static void EndArea() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            // In this stub each label moves the layout cursor down by a fixed 21 pixels and
            // ignores style and options, while Unity sizes the row from the content and style.
            cursor += 21f;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            cursor += 21f;
            return GUI.TakeClick(text);
        }

        public static void Space(float pixels) => cursor += pixels;

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        internal static Rect Take(float height)
        {
            var rect = new Rect(area.x, cursor, area.width, height);
            cursor += height;
            return rect;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Width and options are ignored in this stub, so the rect spans the whole area width at
        /// the layout cursor, while Unity fits the requested size into the layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Take(height);
    }
}
