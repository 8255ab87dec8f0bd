// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    /// <summary>Stores its size and pixels; nothing is uploaded or drawn.</summary>
    public class Texture2D : Object
    {
        internal readonly int width;
        internal readonly int height;
        internal readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < width && y >= 0 && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public void Apply()
        {
        }
    }
}
