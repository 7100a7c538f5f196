// Stand-in detail: lets the separate image conversion module size a Texture2D, as the engine's own modules can.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine.ImageConversionModule")]
