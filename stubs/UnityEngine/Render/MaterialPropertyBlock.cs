// Stand-in for UnityEngine's MaterialPropertyBlock: per-renderer property overrides kept by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value)
        {
            values[nameID] = value;
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            values[nameID] = value;
        }

        public bool HasColor(string name)
        {
            return values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color;
        }

        public Color GetColor(string name)
        {
            return values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color c ? c : new Color(0f, 0f, 0f, 0f);
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<int, object> pair in other.values)
            {
                values[pair.Key] = pair.Value;
            }
        }
    }
}
