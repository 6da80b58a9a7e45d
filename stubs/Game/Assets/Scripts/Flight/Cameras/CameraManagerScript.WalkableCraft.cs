// Stand-in for the game's flight cameras, the members 001 Walkable Craft and 013 Graphics Plus need: the camera's
// transform, the focal point the orbit camera turns about, and the orbit camera looking at the player on foot by its own angles (behind the craft
// while the player sits in one, centred on the craft's body).
using System;
using UnityEngine;

namespace Assets.Scripts.Flight.Cameras
{
    public partial class CameraManagerScript
    {
        Transform _focal;

        public Transform CameraTransform => MainCamera.transform;

        // The point the camera turns about and looks at; it rides on what the camera follows: the player's craft, or
        // the player on foot.
        public Transform CameraFocalPosition
        {
            get
            {
                if (_focal == null) _focal = new GameObject("CameraFocalPosition").transform;
                FlightScenePlayer player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
                Transform followed = player == null ? transform : player.Aircraft != null ? player.Aircraft.transform : player.transform;
                if (_focal.parent != followed) _focal.SetParent(followed, false);
                return _focal;
            }
        }
    }

    public abstract partial class CameraController
    {
        public Transform CameraTransform => CameraManager.CameraTransform;
    }

    public abstract partial class InteractiveCameraController
    {
        const float Smoothing = 15f;

        // The angles (pitch, yaw; degrees) the view is turned to; the view's current angles ease toward them.
        private Vector2 _deltaRotation;

        protected Vector2 EaseToward(Vector2 current)
            => Vector2.Lerp(current, _deltaRotation, 1f - Mathf.Exp(-Smoothing * Time.unscaledDeltaTime));
    }

    public partial class OrbitCameraController
    {
        const float Distance = 6f;

        private Vector2 _currentRotation;
        private bool _centerOnRigidBody;
        private Func<Transform> _targetTransform;

        internal override void Place(Transform camera, Transform target)
        {
            // Aimed anew when the player gets into or out of a craft.
            FlightScenePlayer player = FlightSceneScript.Instance != null ? FlightSceneScript.Instance.LocalPlayer : null;
            bool center = player == null || player.Aircraft != null;
            if (_targetTransform == null || center != _centerOnRigidBody)
            {
                _centerOnRigidBody = center;
                _targetTransform = center ? (Func<Transform>)(() => target) : () => player.AvatarCameraTarget;
            }
            Update(Time.frameCount);
        }

        public void Update(int frame)
        {
            Transform target = _targetTransform?.Invoke();
            if (target == null) return;
            if (_centerOnRigidBody)
            {
                PlaceBehind(CameraTransform, target);
                return;
            }
            _currentRotation = EaseToward(_currentRotation);
            Quaternion look = Quaternion.Euler(_currentRotation.x, _currentRotation.y, 0f);
            CameraManager.CameraFocalPosition.position = target.position;
            CameraTransform.SetPositionAndRotation(target.position - look * Vector3.forward * Distance, look);
        }
    }
}
