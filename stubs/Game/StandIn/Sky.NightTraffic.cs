// Stand-in for the game's environment (continued): its light is the sky system's one directional light, which follows
// the sun by day and the moon by night.
using Enviro;
using UnityEngine;

namespace StandIn
{
    public partial class Sky
    {
        public Light Light => EnviroManager.instance != null ? EnviroManager.instance.DirectionalLight : null;
    }
}
