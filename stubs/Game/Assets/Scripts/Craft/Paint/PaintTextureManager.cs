// Stand-in for the game's craft paint textures: builds the paint texture arrays (colour and detail) for the crafts.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft.Paint
{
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Texture2DArray CreateTextureArray(string name, bool linear)
        {
            var array = new Texture2DArray(Size, Size, Layers, TextureFormat.RGBA32, true, linear, false);
            array.name = name;
            return array;
        }
    }
}
