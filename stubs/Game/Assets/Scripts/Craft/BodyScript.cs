// Stand-in for a craft body: its rigidbody, set up with the game's solver iterations.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public class BodyScript : MonoBehaviour
    {
        // Crafts use 50 solver iterations whatever the physics quality.
        internal const int SolverIterations = 50;

        private Rigidbody _rigidBodyComponent;

        private void Awake()
        {
            _rigidBodyComponent = GetComponent<Rigidbody>();
            ApplyPhysxActorSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPhysxActorSettings()
        {
            if (_rigidBodyComponent != null) _rigidBodyComponent.solverIterations = SolverIterations;
        }
    }
}
