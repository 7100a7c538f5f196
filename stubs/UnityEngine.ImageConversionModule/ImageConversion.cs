// Stand-in for UnityEngine's ImageConversion: LoadImage reads a PNG's size from its header and marks the texture loaded at that size.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
            {
                return false;
            }
            // Only the header's width and height are used and no pixels are decoded; data that
            // Unity would load as a JPEG returns false here.
            tex.LoadedFromImage(width, height, markNonReadable);
            return true;
        }
    }
}
