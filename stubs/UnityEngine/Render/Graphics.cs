// Stand-in for UnityEngine's Graphics: Blit copies a texture's pixels into a render texture, scaled by nearest sampling.
namespace UnityEngine
{
    public class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }
}
