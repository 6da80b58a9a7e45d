// Stand-in for Enviro's manager base: its reflections module.
using UnityEngine;

namespace Enviro
{
    public class EnviroManagerBase : MonoBehaviour
    {
        public EnviroReflectionsModule Reflections = new EnviroReflectionsModule();
    }

    public class EnviroReflectionsModule
    {
        public EnviroReflectionsSettings Settings = new EnviroReflectionsSettings();
    }

    public class EnviroReflectionsSettings
    {
        // Restart the global reflection probe's update whenever the camera moves.
        public bool globalReflectionsUpdateOnPosition = true;
    }
}
