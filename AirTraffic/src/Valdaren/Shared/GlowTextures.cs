using UnityEngine;

namespace Valdaren.Shared
{
    /// <summary>Procedural glow sprites: white, with the falloff in both colour and alpha.</summary>
    internal static class GlowTextures
    {
        private const int Size = 64;

        /// <summary>
        /// A point of light: a bright core falling off as exp(-sharpness·d²) over a halo of
        /// <paramref name="halo"/> strength that reaches the sprite's edge (d = 1).
        /// </summary>
        public static Texture2D Point(string name, float sharpness, float halo, bool mipmaps) =>
            Make(name, mipmaps, d => Mathf.Exp(-sharpness * d * d) + halo * (1f - d) * (1f - d));

        /// <summary>A soft, even halo with no core.</summary>
        public static Texture2D Soft(string name, bool mipmaps) =>
            Make(name, mipmaps, d => (1f - d * d) * (1f - d * d));

        private static Texture2D Make(string name, bool mipmaps, System.Func<float, float> falloff)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipmaps)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear,
            };
            var pixels = new Color32[Size * Size];
            float c = (Size - 1) * 0.5f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    byte b = (byte)(255f * Mathf.Clamp01(d >= 1f ? 0f : falloff(d)));
                    pixels[y * Size + x] = new Color32(b, b, b, b);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(mipmaps, false);
            return tex;
        }
    }
}
