// Stand-in for UnityEngine's TextMesh: 3D text (with the MeshRenderer it requires) whose string, font and colour are kept so a host can print them.
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public float characterSize { get; set; } = 1f;

        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;

        public TextAlignment alignment { get; set; } = TextAlignment.Left;

        public Color color { get; set; } = Color.white;

        internal override void OnAttachedInternal()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }
}
