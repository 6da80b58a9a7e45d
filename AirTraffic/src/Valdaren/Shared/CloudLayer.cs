using System;
using Assets.Scripts;
using Assets.Scripts.Flight;
using UnityEngine;

namespace Valdaren.Shared
{
    /// <summary>
    /// How much of a ground light gets through the cloud layer to the camera: 1 below the cloud
    /// base, falling through the layer to its least at the cloud top and above. Clear weather has
    /// broken cloud (half the dimming); rain and storm a closed deck.
    /// </summary>
    internal static class CloudLayer
    {
        /// <summary>The share of light left at the top of a closed deck.</summary>
        public const float Through = 0.1f;

        public static float DimFor(FlightSceneScript scene, Camera camera)
        {
            try
            {
                var env = scene != null ? scene.Environment : null;
                if (env == null || camera == null) return 1f;
                float bottom = env.CloudBottomHeight, top = env.CloudTopHeight;
                if (top <= bottom) return 1f;
                var world = GameWorld.Instance;
                float altitude = camera.transform.position.y + (world != null ? world.FloatingOriginOffset.y : 0f);
                float depth = Mathf.InverseLerp(bottom, top, altitude);
                float cover = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Mathf.Abs(env.WeatherValue)));
                return 1f - depth * cover * (1f - Through);
            }
            catch (Exception)
            {
                return 1f;
            }
        }
    }
}
