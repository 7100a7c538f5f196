// Stand-in for UnityEngine's Camera: its settings kept, and a plain pinhole projection from the camera's transform.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The MainCamera tag that Unity requires is ignored; this returns the first active camera
        /// that has no target texture.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                {
                    if (cam != null && cam.isActiveAndEnabled && cam.targetTexture == null)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>
        /// Only the transform, fieldOfView and pixel size are used. Unity's orthographic mode and
        /// viewport rect have no counterpart here.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = pixelHeight * 0.5f;
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(local.z) < 1e-6f)
            {
                return new Vector3(pixelWidth * 0.5f, halfH, local.z);
            }
            float scale = halfH / (local.z * tan);
            return new Vector3(pixelWidth * 0.5f + local.x * scale, halfH + local.y * scale, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfH = pixelHeight * 0.5f;
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (position.x - pixelWidth * 0.5f) / halfH * tan * position.z;
            float y = (position.y - halfH) / halfH * tan * position.z;
            return transform.position + transform.rotation * new Vector3(x, y, position.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(near, (near - transform.position).normalized);
        }
    }
}
