// Stand-in for UnityEngine.ParticleSystem (continued): particles set by the caller (each lives its remaining
// lifetime), the main module's other settings, and the renderer's settings for billboards and mesh particles, kept
// for callers to read back. Nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Keeps main-module and renderer settings for callers to read back; nothing is simulated.
    /// </summary>
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }

    public sealed partial class ParticleSystem
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        internal sealed partial class MainData
        {
            public MinMaxCurve gravityModifier;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemCullingMode cullingMode;
            public bool startRotation3D, startSize3D;
        }

        public partial struct MainModule
        {
            public MinMaxCurve gravityModifier { get { return D.gravityModifier; } set { D.gravityModifier = value; } }
            public ParticleSystemScalingMode scalingMode { get { return D.scalingMode; } set { D.scalingMode = value; } }
            public ParticleSystemCullingMode cullingMode { get { return D.cullingMode; } set { D.cullingMode = value; } }
            public bool startRotation3D { get { return D.startRotation3D; } set { D.startRotation3D = value; } }
            public bool startSize3D { get { return D.startSize3D; } set { D.startSize3D = value; } }
        }

        /// <summary>
        /// withChildren is ignored, unlike Unity, which also plays child systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { Play(); }

        // The live particles become the first `size` given (at most maxParticles), those with lifetime left.
        public void SetParticles(Particle[] particles, int size)
        {
            Clear();
            // Unity keeps each particle's position, size and colour; here only its death time is
            // kept.
            for (int i = 0; i < size && i < particles.Length && _deaths.Count < Main.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) _deaths.Add(Time.time + particles[i].remainingLifetime);
        }
    }

    public sealed partial class ParticleSystemRenderer
    {
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
