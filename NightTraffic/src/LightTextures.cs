/*
 * Builds the glow texture by passing fixed settings to GlowTextures.Point.
 */
using Valdaren.Shared;
using UnityEngine;

namespace NightTraffic {
internal static class LightTextures {
    public static Texture2D Glow() => GlowTextures.Point("NightTraffic Glow", 18f, 0.35f, false);
}
}
