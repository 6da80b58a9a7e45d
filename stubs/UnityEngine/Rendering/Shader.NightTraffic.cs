// Stand-in for UnityEngine.Shader (continued): every shader found is supported (nothing is drawn); the render
// pipeline's and the built-in shaders the parts ask for by name declare the properties and passes the parts use.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader
    {
        static readonly string[] UrpSurface = { "_BaseColor", "_BaseMap", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly string[] LegacySurface = { "_Color", "_MainTex", "_SrcBlend", "_DstBlend", "_ZWrite" };

        static readonly Dictionary<string, (string[] Properties, string[] Passes)> Declared =
            new Dictionary<string, (string[], string[])>
            {
                ["Universal Render Pipeline/Lit"] = (With(UrpSurface, "_Smoothness", "_Metallic"), new[] { "ForwardLit", "ShadowCaster", "DepthOnly" }),
                ["Universal Render Pipeline/Simple Lit"] = (With(UrpSurface, "_Smoothness"), new[] { "ForwardLit", "ShadowCaster", "DepthOnly" }),
                ["Universal Render Pipeline/Unlit"] = (UrpSurface, new[] { "Unlit", "DepthOnly" }),
                ["Universal Render Pipeline/Particles/Unlit"] = (UrpSurface, new[] { "ForwardLit" }),
                ["Standard"] = (With(LegacySurface, "_Glossiness", "_Metallic"), new[] { "FORWARD", "ShadowCaster" }),
                ["Unlit/Color"] = (new[] { "_Color" }, new[] { "" }),
                ["Particles/Standard Unlit"] = (LegacySurface, new[] { "" }),
                ["Sprites/Default"] = (new[] { "_Color", "_MainTex" }, new[] { "" }),
            };

        static string[] With(string[] common, params string[] more)
        {
            var all = new List<string>(common);
            all.AddRange(more);
            return all.ToArray();
        }


        internal bool Declares(string property) =>
            Declared.TryGetValue(name, out var d) && System.Array.IndexOf(d.Properties, property) >= 0;

        // The pass's index, -1 when the shader has no such pass.
        internal int PassIndex(string pass) =>
            Declared.TryGetValue(name, out var d) ? System.Array.IndexOf(d.Passes, pass) : -1;
    }
}
