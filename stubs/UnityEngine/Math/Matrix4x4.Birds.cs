// Stand-in for UnityEngine's Matrix4x4 (engine maths): the scale of a TRS matrix, the lengths of its axes (x negative
// for a mirroring matrix).
namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        public Vector3 lossyScale
        {
            get
            {
                var x = new Vector3(m00, m10, m20);
                var y = new Vector3(m01, m11, m21);
                var z = new Vector3(m02, m12, m22);
                float mirror = Vector3.Dot(Vector3.Cross(x, y), z) < 0f ? -1f : 1f;
                return new Vector3(x.magnitude * mirror, y.magnitude, z.magnitude);
            }
        }
    }
}
