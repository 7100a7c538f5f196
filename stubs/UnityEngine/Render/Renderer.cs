// Stand-in for UnityEngine's Renderer and its mesh, skinned, sprite and particle kinds: materials, flags and a property block kept, nothing drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private Material[] instances;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }
                shared[0] = value;
                instances = null;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = value != null ? (Material[])value.Clone() : new Material[0];
                instances = null;
            }
        }

        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (instances == null || instances.Length != shared.Length)
                {
                    instances = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                    {
                        if (shared[i] == null)
                        {
                            continue;
                        }
                        instances[i] = new Material(shared[i]);
                        instances[i].name = shared[i].name + " (Instance)";
                        shared[i] = instances[i];
                    }
                }
                return (Material[])instances.Clone();
            }
        }

        public Bounds bounds
        {
            get
            {
                ComputeBounds(out Vector3 min, out Vector3 max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(block);
        }

        /// <summary>
        /// A renderer without its own override gets a box the size of the absolute lossy scale,
        /// centred on its position: scale (2,-4,1) at the origin gives min (-1,-2,-0.5). Unity uses
        /// the bounds of the actual geometry.
        /// </summary>
        internal virtual void ComputeBounds(out Vector3 min, out Vector3 max)
        {
            Vector3 p = transform.position;
            Vector3 s = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
            min = p - half;
            max = p + half;
        }

        internal static void Grow(ref Vector3 min, ref Vector3 max, Vector3 p)
        {
            min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }
}
