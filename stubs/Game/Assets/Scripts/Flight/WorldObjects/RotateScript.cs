// Stand-in for the game's RotateScript: turns its object about an axis of its own at a speed (degrees a second).
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects
{
    public class RotateScript : MonoBehaviour
    {
        private Vector3 _axis = Vector3.forward;
        private float _speed;

        internal void Setup(Vector3 axis, float speed) { _axis = axis; _speed = speed; }

        void Update() => transform.localRotation *= Quaternion.AngleAxis(_speed * Time.deltaTime, _axis);
    }
}
