// Stand-in for UnityEngine's LayerMask: layer bits with the game's fixed table of layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// Names come from this fixed table; Unity reads them from the project's layer settings.
        /// </summary>
        private static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "effect", 8 }, { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 },
            { "ghost", 13 }, { "character_trigger", 14 }, { "static_solid", 15 }, { "piece_nonsolid", 16 },
            { "character_ghost", 17 }, { "hitbox", 18 }, { "skybox", 19 }, { "Default_small", 20 },
            { "WaterVolume", 21 }, { "weapon", 22 }, { "blocker", 23 }, { "pathblocker", 24 },
            { "viewblock", 25 }, { "character_net", 26 }, { "character_noenv", 27 }, { "vehicle", 28 }
        };

        private int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            return layerName != null && s_Layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
