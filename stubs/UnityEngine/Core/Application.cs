// Stand-in for UnityEngine's Application, Screen and SystemInfo: fixed facts of the headless stand-in player.
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Application
    {
        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "UnityStandIn", "Cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the actual screen or window size.
        /// </summary>
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return GraphicsDeviceType.Null; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
