using UnityEngine;

namespace Birds
{
    /// <summary>What BirdSim asks of a bird model: one frame's birds between Begin and End.</summary>
    internal interface IBirdDrawer
    {
        bool Supports(Species species);
        void Begin();
        void Add(Species species, Vector3 position, Quaternion rotation, float span, bool flapping, float phase, float glideTime, Color light);
        void End();
    }
}
