/*
 * Creates simple opaque materials by trying Universal Render Pipeline shaders first and then
 * built-in ones. Unlit is the fallback for Lit and can return null.
 */
using UnityEngine;

namespace NightTraffic {
internal static class SurfaceMaterials {
    public static Material Lit(string name, Color color, float smoothness, float metallic) {
        // The first shader found and supported on this device wins, in the order listed.
        var shader = Find("Universal Render Pipeline/Lit","Universal Render Pipeline/Simple Lit","Standard");
        if (shader == null) return Unlit(name, color);
        var m = new Material(shader) { name = name }; SetColor(m, color);
        // Both smoothness names are set because URP and Standard use different property names.
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        m.enableInstancing = false;
        return m;
    }
    public static Material Unlit(string name, Color color) {
        var sh = Find("Universal Render Pipeline/Unlit","Unlit/Color"); Material m;
        if (sh != null) m = new Material(sh) { name = name };
        else { m = Valdaren.Shared.ParticleMaterials.Create(name, null, false, 2000); if (m == null) return null; }
        SetColor(m, color); m.enableInstancing = false; return m;
    }
    /// <summary>
    /// Writes both color property names so that the color takes effect on either pipeline's
    /// shaders.
    /// </summary>
    public static void SetColor(Material m, Color color) { if (m == null) return; if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color); if (m.HasProperty("_Color")) m.SetColor("_Color", color); }
    static Shader Find(params string[] names) { foreach (var n in names) { var s = Shader.Find(n); if (s != null && s.isSupported) return s; } return null; }
}
}
