// Stand-in for the game's floating origin (FloatingOriginScript, FloatingOriginUpdatedEventArgs, Utility's conversion,
// Vector3d): moving the origin shifts every root object of the scene back by the move, adds it to the game world's
// offset and raises Repositioned; absolute positions are scene positions plus that offset, in doubles.
using System;
using UnityEngine;

namespace Assets.Scripts
{
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static class Utility
    {
        public static Vector3d ConvertFloatingOriginToAbsolutePosition(Vector3 position)
        {
            Vector3 offset = GameWorld.Instance != null ? GameWorld.Instance.FloatingOriginOffset : Vector3.zero;
            return new Vector3d((double)position.x + offset.x, (double)position.y + offset.y, (double)position.z + offset.z);
        }
    }

    public class FloatingOriginUpdatedEventArgs : EventArgs
    {
        public FloatingOriginUpdatedEventArgs(Vector3 delta) { Delta = delta; }

        // How far the origin moved: every scene position went back by this much.
        public Vector3 Delta { get; }
    }

    public class FloatingOriginScript : MonoBehaviour
    {
        public static FloatingOriginScript Instance { get; private set; }

        public event EventHandler<FloatingOriginUpdatedEventArgs> Repositioned;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // Host-facing: the origin moves by the given amount.
        internal void Move(Vector3 shift)
        {
            foreach (Transform t in FindObjectsOfType<Transform>(true))
                if (t.parent == null) t.position -= shift;
            GameWorld.Instance?.MoveOrigin(shift);
            Physics.SyncTransforms();
            Repositioned?.Invoke(this, new FloatingOriginUpdatedEventArgs(shift));
        }
    }
}
