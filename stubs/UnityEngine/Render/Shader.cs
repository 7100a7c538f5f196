// Stand-in for UnityEngine's Shader: one shared Shader per name, and property names mapped to stable ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        private Shader()
        {
        }

        public bool isSupported => true;

        /// <summary>
        /// Every non-null name gets a shader here; Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }
    }
}
