// Stand-in for TextMesh Pro's UI text: text and font size kept so a host can print them; the mesh update measures the text plainly.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        private string content = "";
        private float size = 36f;
        private Bounds bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));

        public string text
        {
            get => content;
            set => content = value ?? "";
        }

        public float fontSize
        {
            get => size;
            set => size = value;
        }

        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public Bounds textBounds => bounds;

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            string plain = TextMetrics.StripTags(content);
            textInfo.characterCount = plain.Length;
            float width = TextMetrics.Width(plain, size);
            float height = TextMetrics.Lines(plain) * size;
            bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(width, height, 0f));
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }
}
