// Engine stand-in (not Unity): the immediate-mode GUI that OnGUI calls. Nothing is drawn; state is kept; no button is
// ever clicked (the player clicks canvas objects only), and a text field returns its text unchanged.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal.textColor = other.normal.textColor;
            alignment = other.alignment; wordWrap = other.wordWrap; font = other.font; fontSize = other.fontSize;
        }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin { name = "BuiltinSkin" };
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Only stored here; Unity uses it to order drawing between OnGUI scripts, and this stub
        /// draws nothing.
        /// </summary>
        public static int depth { get; set; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Space(float pixels) { }
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static bool Button(string text, params GUILayoutOption[] options) => false;
    }
}
