// Stand-in for UnityEngine.RenderTexture, Graphics.Blit and Graphics.DrawMesh: a render texture is pixels in memory; a
// blit copies a texture's pixels into it and ReadPixels copies the active one back; a drawn mesh is recorded as drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Render textures hold plain pixel arrays in memory, and drawing a mesh only records the call.
    /// </summary>
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        internal Color[] Pixels;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture; nothing is pooled or reused, unlike Unity.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; }
    }

    public partial class Texture2D
    {
        public TextureWrapMode wrapModeU { get { return wrapMode; } set { wrapMode = value; } }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public bool isDataSRGB { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear)
        {
            isDataSRGB = !linear;
        }

        // Copies the active render texture's pixels (from the bottom left) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt?.Pixels == null) return;
            var pixels = new Color32[width * height];
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
            SetPixels32(pixels);
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            var pixels = new Color[dest.width * dest.height];
            // A source that is not a Texture2D, or whose size differs, leaves an empty pixel
            // array, unlike Unity, which scales the source.
            if (source is Texture2D t && t.width == dest.width && t.height == dest.height) pixels = t.GetPixels();
            dest.Pixels = pixels;
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume)
        {
            StandIn.RenderWorld.Add(new StandIn.RenderWorld.Draw
            {
                Mesh = mesh, Submesh = submeshIndex, Material = material, Pose = matrix, Shadows = castShadows,
            });
        }
    }

    public sealed class LightProbeProxyVolume : Behaviour { }
}
