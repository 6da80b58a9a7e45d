// Stand-in for URP's internal MotionVectorsPersistentData: each camera's view-projection of this frame and the frame
// before, from which motion vectors are drawn (one view: the stand-in has no XR).
namespace UnityEngine.Rendering.Universal
{
    internal sealed class MotionVectorsPersistentData
    {
        readonly Matrix4x4[] m_Projection = new Matrix4x4[1];
        readonly Matrix4x4[] m_ViewProjection = new Matrix4x4[1];
        readonly Matrix4x4[] m_PreviousProjection = new Matrix4x4[1];
        readonly Matrix4x4[] m_PreviousViewProjection = new Matrix4x4[1];
        int m_LastFrameIndex = -1;

        // Once a frame: this frame's matrices become the previous ones (the first frame has no motion).
        internal void Update(UniversalCameraData cameraData)
        {
            int frame = Time.frameCount;
            if (frame == m_LastFrameIndex) return;
            Camera camera = cameraData.camera;
            Matrix4x4 projection = camera.projectionMatrix;
            Matrix4x4 viewProjection = projection * camera.worldToCameraMatrix;
            bool first = m_LastFrameIndex < 0;
            m_PreviousProjection[0] = first ? projection : m_Projection[0];
            m_PreviousViewProjection[0] = first ? viewProjection : m_ViewProjection[0];
            m_Projection[0] = projection;
            m_ViewProjection[0] = viewProjection;
            m_LastFrameIndex = frame;
        }
    }
}
