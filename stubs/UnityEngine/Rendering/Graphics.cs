// Stand-in for UnityEngine.Graphics.RenderMesh and RenderParams: nothing is drawn; the draws of the current frame are
// kept (mesh, submesh, material, pose, shadow mode) for the host to describe.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; }

        public Material material { get; set; }
        public int layer { get; set; }
        public Camera camera { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
    }

    public static partial class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
            // Layer, camera, bounds, shadow receiving and probe settings are ignored here, though
            // Unity draws with them.
            StandIn.RenderWorld.Add(new StandIn.RenderWorld.Draw
            {
                Mesh = mesh,
                Submesh = submeshIndex,
                Material = rparams.material,
                Pose = objectToWorld,
                Shadows = rparams.shadowCastingMode,
            });
        }
    }
}

namespace StandIn
{
    internal static class RenderWorld
    {
        internal struct Draw
        {
            public UnityEngine.Mesh Mesh;
            public int Submesh;
            public UnityEngine.Material Material;
            public UnityEngine.Matrix4x4 Pose;
            public UnityEngine.Rendering.ShadowCastingMode Shadows;
        }

        static readonly List<Draw> Frame = new List<Draw>();
        static int _frame = -1;

        internal static void Add(Draw draw)
        {
            if (_frame != UnityEngine.Time.frameCount)
            {
                Frame.Clear();
                _frame = UnityEngine.Time.frameCount;
            }
            Frame.Add(draw);
        }

        // What the frame just run drew; nothing when it drew nothing.
        internal static IReadOnlyList<Draw> Draws => _frame == UnityEngine.Time.frameCount ? Frame : new List<Draw>();
    }
}
