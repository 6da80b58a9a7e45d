using UnityEngine;

namespace SeaTraffic;

/// <summary>A mesh the plugin built itself, destroyed along with the object that owns it.</summary>
internal class OwnedMesh : MonoBehaviour
{
    public Mesh Mesh;

    private void OnDestroy()
    {
        // Runtime-built meshes aren't freed with their GameObject, so they would otherwise leak.
        if (Mesh != null) Destroy(Mesh);
    }
}
