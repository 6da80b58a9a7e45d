// Stand-in for the game's flight cameras: the manager owns the main camera and places it each frame by the selected
// controller: cockpit and first person at the cockpit, orbit (chase) behind the craft, fly-by at a fixed point ahead
// of the craft's path that it moves on once the craft has passed far beyond it.
using Assets.Scripts.Flight;
using UnityEngine;

namespace Assets.Scripts.Flight.Cameras
{
    public partial class CameraManagerScript : MonoBehaviour
    {
        public static CameraManagerScript Instance { get; private set; }

        public Camera MainCamera { get; private set; }
        public CameraController Controller { get; private set; }

        private void Awake()
        {
            Instance = this;
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.SetParent(transform, false);
            MainCamera = go.AddComponent<Camera>();
            MainCamera.farClipPlane = 50000f;
            go.AddComponent<AudioListener>();
            Select(new OrbitCameraController());
        }

        internal void Select(CameraController controller)
        {
            Controller = controller;
            controller.CameraManager = this;
            controller.Placed = false;
        }

        private void LateUpdate()
        {
            Transform target = FlightSceneScript.Instance?.LocalPlayer?.transform;
            if (target != null) Controller.Place(MainCamera.transform, target);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public abstract partial class CameraController
    {
        public abstract string Name { get; }
        public CameraManagerScript CameraManager { get; internal set; }
        internal bool Placed;
        internal abstract void Place(Transform camera, Transform target);
    }

    public abstract partial class InteractiveCameraController : CameraController { }

    public partial class OrbitCameraController : InteractiveCameraController
    {
        public override string Name => "Chase";
        void PlaceBehind(Transform camera, Transform target)
        {
            camera.position = target.position - target.forward * 25f + Vector3.up * 6f;
            camera.rotation = Quaternion.LookRotation(target.position - camera.position);
        }
    }

    public class CockpitCameraController : CameraController
    {
        public override string Name => "Cockpit";
        internal override void Place(Transform camera, Transform target)
            => camera.SetPositionAndRotation(target.position, target.rotation);
    }

    public class FirstPersonCameraController : CockpitCameraController
    {
        public override string Name => "First Person";
    }

    public class FlyByCameraController : CameraController
    {
        public override string Name => "Fly By";
        internal override void Place(Transform camera, Transform target)
        {
            Vector3 ahead = target.position - camera.position;
            if (!Placed || (ahead.magnitude > 3000f && Vector3.Dot(ahead, target.forward) > 0f))
            {
                camera.position = target.position + target.forward * 600f + target.right * 40f + Vector3.up * 5f;
                Placed = true;
            }
            camera.rotation = Quaternion.LookRotation(target.position - camera.position);
        }
    }
}
