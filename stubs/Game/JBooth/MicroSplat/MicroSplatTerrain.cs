// Stand-in for MicroSplat's terrain component (JBooth.MicroSplat.MicroSplatTerrain): a terrain's splat material, made
// from its template material on Sync.
using UnityEngine;

namespace JBooth.MicroSplat
{
    public class MicroSplatTerrain : MonoBehaviour
    {
        public Terrain terrain;
        public Material templateMaterial;
        public Object propData;
        [System.NonSerialized] public Material matInstance;

        public void Sync()
        {
            if (templateMaterial == null) return;
            if (matInstance == null || matInstance.shader != templateMaterial.shader)
                matInstance = new Material(templateMaterial) { name = templateMaterial.name + " (" + (terrain != null ? terrain.name : name) + ")" };
        }
    }
}
