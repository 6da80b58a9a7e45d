using UnityEngine;

namespace Valdaren.Shared
{
    /// <summary>
    /// Materials for particle-drawn lights and meshes: URP's particle shader first, the built-in one
    /// second. Below the transparent queues (2500) a material is opaque; above, it blends additively
    /// or by alpha.
    /// </summary>
    internal static class ParticleMaterials
    {
        private static readonly string[] Shaders =
        {
            "Universal Render Pipeline/Particles/Unlit",
            "Particles/Standard Unlit",
        };

        /// <summary>Null when no particle shader is found or supported.</summary>
        public static Material Create(string name, Texture2D texture, bool additive, int queue)
        {
            Shader shader = null;
            foreach (string n in Shaders)
            {
                shader = Shader.Find(n);
                if (shader != null && shader.isSupported) break;
                shader = null;
            }
            if (shader == null)
            {
                SharedLog.Once("particleshader", "No particle shader found; lights drawn as particles are off.");
                return null;
            }

            var m = new Material(shader) { name = name, renderQueue = queue, enableInstancing = false };
            if (texture != null)
            {
                m.SetTexture("_BaseMap", texture);
                m.SetTexture("_MainTex", texture);
            }
            bool transparent = additive || queue > 2500;
            m.SetFloat("_Surface", transparent ? 1f : 0f);
            // Blend factors as Unity numbers them: One 1, Zero 0, SrcAlpha 5, OneMinusSrcAlpha 10.
            m.SetFloat("_SrcBlend", transparent && !additive ? 5f : 1f);
            m.SetFloat("_DstBlend", !transparent ? 0f : additive ? 1f : 10f);
            m.SetFloat("_ZWrite", transparent ? 0f : 1f);
            m.SetOverrideTag("RenderType", transparent ? "Transparent" : "Opaque");
            if (transparent) m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (additive) m.EnableKeyword("_BLENDMODE_ADD");
            SetTint(m, Color.white);
            return m;
        }

        /// <summary>An additive material drawn <paramref name="queueOffset"/> after the transparent queue's start.</summary>
        public static Material Additive(string name, Texture2D texture, int queueOffset) =>
            Create(name, texture, true, 3000 + queueOffset);

        public static void SetTint(Material material, Color tint)
        {
            if (material == null) return;
            material.SetColor("_BaseColor", tint);
            material.SetColor("_Color", tint);
        }
    }
}
