// Stand-in for the game's floating origin (Assets.Scripts.FloatingOriginScript): told when the world is shifted back
// to the origin. The stand-in world never shifts, so Repositioned is only raised by Reposition.
using System;
using UnityEngine;

namespace Assets.Scripts
{
    public class FloatingOriginUpdatedEventArgs : EventArgs
    {
        public FloatingOriginUpdatedEventArgs(Vector3 delta) { Delta = delta; }
        public Vector3 Delta { get; }
    }

    public class FloatingOriginScript : MonoBehaviour
    {
        public static FloatingOriginScript Instance { get; private set; }

        public event EventHandler<FloatingOriginUpdatedEventArgs> Repositioned;

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        internal void Reposition(Vector3 delta) => Repositioned?.Invoke(this, new FloatingOriginUpdatedEventArgs(delta));
    }
}
