// Stand-in for UnityEngine's GeometryUtility (frustum planes, engine maths), written from the parts' calls.
// The Camera overload belongs beside Camera, in another part of this partial class:
//     CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes)
using System;

namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        // Order left, right, bottom, top, near, far; normals point into the frustum.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            var m = worldToProjectionMatrix;
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = (i & 1) == 0 ? 1f : -1f;
                float a = m[3, 0] + sign * m[row, 0];
                float b = m[3, 1] + sign * m[row, 1];
                float c = m[3, 2] + sign * m[row, 2];
                float d = m[3, 3] + sign * m[row, 3];
                float len = (float)Math.Sqrt(a * a + b * b + c * c);
                if (len < 1e-20f) len = 1f;
                var plane = new Plane();
                plane.normal = new Vector3(a / len, b / len, c / len);
                plane.distance = d / len;
                planes[i] = plane;
            }
        }
    }
}
