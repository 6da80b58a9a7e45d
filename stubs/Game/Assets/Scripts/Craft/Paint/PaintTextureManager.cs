// Stand-in for the game's craft paint textures (PaintTextureManager, PaintStyle): builds the paint texture arrays
// (colour and detail) for the crafts; every paint style draws on the colour array.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft.Paint
{
    public enum PaintStyle { Standard, Metallic, Matte }

    public class PaintTextureManager : MonoBehaviour
    {
        private const int Size = 1024, Layers = 8;

        internal Texture2DArray[] Arrays = new Texture2DArray[0];

        private void Start() { CreateTextureArrays(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateTextureArrays()
        {
            Arrays = new[] { CreateTextureArray("PaintColors", false), CreateTextureArray("PaintDetails", true) };
        }

        public Texture GetTextureArray(PaintStyle style) => Arrays.Length > 0 ? Arrays[0] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Texture2DArray CreateTextureArray(string name, bool linear)
        {
            var array = new Texture2DArray(Size, Size, Layers, TextureFormat.RGBA32, true, linear, false);
            array.name = name;
            return array;
        }
    }
}
