// Stand-in for the game's audio mixing state (Assets.Scripts.Audio.AudioMixing): the stand-in has no designer; the
// camera is underwater below the sea level; the cockpit amount is the camera controller's.
using Assets.Scripts.Flight.Cameras;
using UnityEngine;

namespace Assets.Scripts.Audio
{
    public static class AudioMixing
    {
        public static bool IsInDesigner => false;

        public static bool IsUnderwater
        {
            get
            {
                Camera camera = CameraManagerScript.Instance?.MainCamera;
                return camera != null && camera.transform.position.y < (GameWorld.Instance?.SeaLevel ?? 0f);
            }
        }

        public static float IsInCockpit => CameraManagerScript.Instance?.Controller?.IsCockpitAudio ?? 0f;
    }
}
