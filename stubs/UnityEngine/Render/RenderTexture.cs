// Stand-in for UnityEngine's RenderTexture: a target of Blit and camera output, with the active target and a temporary pool.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryFree = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth;
            this.format = format;
            Resize(width, height);
        }

        public static RenderTexture active { get; set; }

        public int depth { get; private set; }

        public RenderTextureFormat format { get; private set; }

        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Release here only clears the pixels to transparent black and keeps the size, whereas
        /// Unity frees the texture's hardware resources.
        /// </summary>
        public void Release()
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
            }
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            for (int i = 0; i < temporaryFree.Count; i++)
            {
                RenderTexture rt = temporaryFree[i];
                if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer)
                {
                    temporaryFree.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, RenderTextureFormat.Default);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !temporaryFree.Contains(temp))
            {
                temporaryFree.Add(temp);
            }
        }
    }
}
