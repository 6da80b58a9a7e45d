// Stand-in for the game's craft paint textures (Assets.Scripts.Craft.Paint): one blank texture per paint style, made
// when first asked for.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Craft.Paint
{
    public enum PaintStyle { Standard, Metallic, Matte }

    public class PaintTextureManager
    {
        private readonly Dictionary<PaintStyle, Texture> _arrays = new Dictionary<PaintStyle, Texture>();

        public Texture GetTextureArray(PaintStyle style)
        {
            if (!_arrays.TryGetValue(style, out var texture))
                _arrays[style] = texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Paint " + style };
            return texture;
        }
    }
}
