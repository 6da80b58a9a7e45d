// Stand-in for the game's destroyer, the private wake state 011 Sea Traffic reads by name: its water trail and top
// speed.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Sea
{
    public partial class DestroyerScript
    {
        private ParticleSystem _waterTrail;
        private float _topSpeed;

        internal void SetWake(ParticleSystem trail, float topSpeed)
        {
            _waterTrail = trail;
            _topSpeed = topSpeed;
        }
    }
}
