// Stand-in for UnityEngine's Material: a shader plus named properties (colour, main texture) that are kept and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            properties[ColorId] = Color.white;
            properties[MainTexId] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, object> pair in source.properties)
            {
                properties[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor(ColorId);
            set => properties[ColorId] = value;
        }

        public Texture mainTexture
        {
            get => properties.TryGetValue(MainTexId, out object value) ? value as Texture : null;
            set => properties[MainTexId] = value;
        }

        /// <summary>
        /// HasProperty is true here for _Color and _MainTex on every material and for any name once
        /// set, whatever the shader, whereas Unity answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return properties.ContainsKey(nameID);
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            return properties.TryGetValue(nameID, out object value) && value is Color c ? c : new Color(0f, 0f, 0f, 0f);
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        public void SetColor(string name, Color value)
        {
            properties[Shader.PropertyToID(name)] = value;
        }
    }
}
