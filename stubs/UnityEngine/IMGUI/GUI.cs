// Stand-in for Unity's immediate-mode GUI (OnGUI): nothing is drawn and no button is ever clicked.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        public static bool Button(Rect position, string text)
        {
            return false;
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public bool richText;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only the font size, the rich text and word wrap flags, and the normal text
        /// colour. Unity's copy constructor copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        /// <summary>A plain estimate: half the font size per character, a line and a half per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int widest = 0;
            foreach (string line in lines)
            {
                widest = Mathf.Max(widest, line.Length);
            }
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(widest * size * 0.5f, lines.Length * size * 1.5f);
        }
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, held in the process.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
