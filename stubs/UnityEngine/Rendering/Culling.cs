// Stand-in for the engine's culling, which sets Renderer.isVisible: a renderer is seen while an enabled camera that
// draws its layer has the renderer's bounds inside its view frustum (near to far plane). The cameras' frustums are
// taken once a frame. Not a Unity type.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    internal static class Culling
    {
        static int _frame = -1;
        static readonly List<(Camera camera, Plane[] planes)> Views = new List<(Camera, Plane[])>();

        internal static bool Seen(Renderer renderer)
        {
            if (_frame != Time.frameCount || Views.Exists(v => v.camera == null))
            {
                _frame = Time.frameCount;
                Views.Clear();
                foreach (Camera camera in Object.AllLive<Camera>(false))
                {
                    var planes = new Plane[6];
                    GeometryUtility.CalculateFrustumPlanes(camera, planes);
                    Views.Add((camera, planes));
                }
            }
            int layer = 1 << renderer.gameObject.layer;
            Bounds b = renderer.bounds;
            foreach (var (camera, planes) in Views)
                if ((camera.cullingMask & layer) != 0 && Inside(planes, b)) return true;
            return false;
        }

        // Out only when the box lies wholly behind one plane.
        static bool Inside(Plane[] planes, Bounds b)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = b.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (p.GetDistanceToPoint(b.center) < -reach) return false;
            }
            return true;
        }
    }
}
