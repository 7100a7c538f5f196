// Stand-in for UnityEngine's immediate-mode GUI: colour, matrix and skin kept; labels and textures are drawn nowhere.

namespace UnityEngine
{
    public class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// This is read-only here, whereas Unity also lets the skin be set.
        /// </summary>
        public static GUISkin skin
        {
            get
            {
                if (currentSkin == null)
                {
                    currentSkin = new GUISkin();
                    currentSkin.name = "GameSkin";
                }
                return currentSkin;
            }
        }

        /// <summary>
        /// Nothing is drawn here, whereas Unity renders the label.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        /// <summary>
        /// Nothing is drawn here, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            Matrix4x4 rotate = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), new Vector3(1f, 1f, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, new Vector3(1f, 1f, 1f));
            GUI.matrix = rotate * GUI.matrix;
        }
    }
}
