// Stand-in for the Unluck baked-mesh animation (UnluckSoftware.BakedMeshAnimation): a clip's baked frames and its
// frames per second.
using UnityEngine;

namespace UnluckSoftware
{
    public class BakedMeshAnimation
    {
        public string name;
        public Mesh[] meshes;
        public float playSpeed = 30f;
    }
}
