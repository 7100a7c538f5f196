// Stand-in for UnityEngine's Font: a named font with a material; OS (dynamic) fonts have every character, others the Latin range.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        private Material fontMaterial;

        public Font()
        {
            name = "";
        }

        public Font(string name)
        {
            this.name = name;
        }

        public bool dynamic { get; private set; }

        public Material material
        {
            get
            {
                if (fontMaterial == null)
                {
                    fontMaterial = new Material(Shader.Find("GUI/Text Shader"));
                    fontMaterial.name = "Font Material";
                }
                return fontMaterial;
            }
            set => fontMaterial = value;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            Font font = new Font(fontname);
            font.dynamic = true;
            return font;
        }

        /// <summary>
        /// No glyphs are read, unlike Unity: OS fonts report every character and others only those
        /// up to U+024F.
        /// </summary>
        public bool HasCharacter(char c)
        {
            return dynamic || c <= '\u024F';
        }
    }
}
