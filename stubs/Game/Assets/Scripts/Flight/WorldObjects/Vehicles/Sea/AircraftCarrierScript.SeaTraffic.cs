// Stand-in for the game's aircraft carrier, the private wake state 011 Sea Traffic reads by name: the wake's particle
// systems and their full emission rates, its Crest wave and the carrier's speed.
using UnityEngine;
using WaveHarmonic.Crest;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Sea
{
    public partial class AircraftCarrierScript
    {
        private ParticleSystem[] _wakeParticleSystems = new ParticleSystem[0];
        private float[] _wakeParticleEmissionRates = new float[0];
        private AnimatedWavesLodInput _wakeWave;
        private float _speed;

        // The game's prefab set-up: the wake under the hull.
        internal void SetWake(ParticleSystem[] systems, float[] rates, AnimatedWavesLodInput wave, float speed)
        {
            _wakeParticleSystems = systems;
            _wakeParticleEmissionRates = rates;
            _wakeWave = wave;
            _speed = speed;
        }
    }
}
