// Stand-in for Enviro's sky: from the sun's height at the time of day it blends the day sky into its night sky (dark,
// with stars) through twilight.
using UnityEngine;

namespace Enviro
{
    public class EnviroSkyModule
    {
        readonly Color _daySkyColor = new Color(0.35f, 0.55f, 0.9f);

        // The night sky's look.
        public Color nightSkyColor = new Color(0.01f, 0.015f, 0.04f);
        public float nightStarsIntensity = 1f;

        // What the sky shows now.
        public Color skyColor;
        public float starsIntensity;

        public void UpdateModule(float hours)
        {
            // The sun's height: 1 at noon, -1 at midnight; twilight while it is within 0.1 of the horizon.
            float sun = Mathf.Sin((hours - 6f) / 12f * Mathf.PI);
            float night = Mathf.Clamp01(0.5f - sun * 5f);
            skyColor = Color.Lerp(_daySkyColor, nightSkyColor, night);
            starsIntensity = nightStarsIntensity * night;
        }
    }
}
