// Stand-in for a joint between craft bodies: its intermediary rigidbody, set up like a body's.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public class BodyJoint : MonoBehaviour
    {
        public Rigidbody IntermediaryRigidbody { get; internal set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPhysxActorSettings()
        {
            if (IntermediaryRigidbody != null) IntermediaryRigidbody.solverIterations = BodyScript.SolverIterations;
        }
    }
}
