/*
 * Builds the unlit materials the simple bird model draws with. Create picks a shader by walking a
 * fixed list of names, then sets whichever texture, blend, depth, cull and feature properties that
 * shader turns out to have, and switches off the optional particle keywords. The transparent flag
 * alone chooses between alpha blending and an opaque, depth-writing setup. Callers get null when
 * none of the listed shaders can be used.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Birds;

/// <summary>
/// Unlit materials for the simple bird model, built from the first supported shader of a
/// short list of particle-style shaders and set up either opaque or alpha-blended.
/// </summary>
internal static class ParticleMaterials
{
    /// <summary>
    /// Tried in this order: the first one that exists and reports isSupported wins, so an earlier
    /// entry takes precedence even when a later one would also work.
    /// </summary>
    private static readonly string[] ShaderNames = new[]
    {
        "Universal Render Pipeline/Particles/Unlit",
        "Legacy Shaders/Particles/Alpha Blended",
        "Particles/Standard Unlit",
        "Sprites/Default",
    };

    /// <summary>Builds an unlit material; null if no known shader shows up.</summary>
    public static Material Create(string name, Texture texture, bool transparent)
    {
        Shader shader = null;

        foreach (string candidate in ShaderNames)
        {
            Shader found = Shader.Find(candidate);

            if (found != null && found.isSupported)
            {
                shader = found;
                break;
            }
        }

        // The message is logged once under its key however many materials fail; SimpleModelDrawer
        // treats a null here as not Valid.
        if (shader == null)
        {
            Plugin.LogOnce("particle-shader", "No usable unlit shader found; the simple bird model can't be drawn.");
            return null;
        }

        var material = new Material(shader) { name = name };

        // A null texture becomes the built-in white one, so the colour property that the drawers
        // tint decides the bird's look.
        if (texture == null)
        {
            texture = Texture2D.whiteTexture;
        }

        // Both texture names are set because which one exists depends on the shader that was
        // picked.
        if (material.HasProperty("_BaseMap"))
        {
            material.SetTexture("_BaseMap", texture);
        }

        if (material.HasProperty("_MainTex"))
        {
            material.SetTexture("_MainTex", texture);
        }

        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 1f);
        }

        if (material.HasProperty("_Blend"))
        {
            material.SetFloat("_Blend", 0f);
        }

        // Opaque uses One/Zero, so the fragment replaces what is behind it; transparent uses
        // SrcAlpha/OneMinusSrcAlpha, the usual alpha blend.
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetFloat("_SrcBlend", transparent ? (float)BlendMode.SrcAlpha : (float)BlendMode.One);
        }

        if (material.HasProperty("_DstBlend"))
        {
            material.SetFloat("_DstBlend", transparent ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.Zero);
        }

        if (material.HasProperty("_SrcBlendAlpha"))
        {
            material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        }

        if (material.HasProperty("_DstBlendAlpha"))
        {
            material.SetFloat("_DstBlendAlpha", transparent ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.Zero);
        }

        if (material.HasProperty("_ZWrite"))
        {
            material.SetFloat("_ZWrite", transparent ? 0f : 1f);
        }

        // With culling off, faces are drawn from either side.
        if (material.HasProperty("_Cull"))
        {
            material.SetFloat("_Cull", (float)CullMode.Off);
        }

        if (material.HasProperty("_AlphaClip"))
        {
            material.SetFloat("_AlphaClip", 0f);
        }

        if (material.HasProperty("_SoftParticlesEnabled"))
        {
            material.SetFloat("_SoftParticlesEnabled", 0f);
        }

        if (material.HasProperty("_CameraFadingEnabled"))
        {
            material.SetFloat("_CameraFadingEnabled", 0f);
        }

        if (material.HasProperty("_DistortionEnabled"))
        {
            material.SetFloat("_DistortionEnabled", 0f);
        }

        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

        // Every optional particle feature keyword is switched off so none of those extra effects
        // apply.
        foreach (string keyword in new[]
        {
            "_ALPHAPREMULTIPLY_ON", "_ALPHAMODULATE_ON", "_ALPHATEST_ON", "_FLIPBOOKBLENDING_ON",
            "_SOFTPARTICLES_ON", "_FADING_ON", "_DISTORTION_ON", "_COLOROVERLAY_ON",
            "_COLORCOLOR_ON", "_COLORADDSUBDIFF_ON", "_NORMALMAP", "_EMISSION",
        })
        {
            material.DisableKeyword(keyword);
        }

        material.SetOverrideTag("RenderType", transparent ? "Transparent" : "Opaque");
        // 3000 is the transparent queue; 2010 sits just after the geometry queue at 2000.
        material.renderQueue = transparent ? 3000 : 2010;
        material.enableInstancing = false;
        return material;
    }
}
