// Stand-in for the game's rain and snow: while the weather is rain or snow, a particle system kept above the local
// craft's bounds; the particle amount is the base amount scaled by the weather-particle quality (0 to 2).
using System;
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public class ParticleHandler : MonoBehaviour
    {
        private int _baseAmount = 5000;
        private Setting<int> _envQuality;

        // The particle amount for the current quality.
        internal int Amount;

        private void Awake()
        {
            _envQuality = Game.Instance?.Settings?.Quality.Environment.WeatherParticleQuality;
            if (_envQuality != null) _envQuality.Changed += OnQualityChanged;
            OnWeatherParticleQualityLevelChanged(this, EventArgs.Empty);
        }

        private void OnDestroy()
        {
            if (_envQuality != null) _envQuality.Changed -= OnQualityChanged;
        }

        private void OnQualityChanged() { OnWeatherParticleQualityLevelChanged(this, EventArgs.Empty); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            string weather = StandIn.FlightWorld.Weather.ToLowerInvariant();
            var particles = GetComponent<ParticleSystem>();
            if (weather.Contains("rain") || weather.Contains("snow"))
            {
                if (particles == null) OnWeatherParticleQualityLevelChanged(this, EventArgs.Empty);
            }
            else if (particles != null) Destroy(particles);
            var craft = FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
            if (craft == null) return;
            Bounds bounds = craft.CalculateBounds(true);
            transform.position = bounds.center + Vector3.up * (bounds.extents.y + 20f);
        }

        public void OnWeatherParticleQualityLevelChanged(object sender, EventArgs e)
        {
            Amount = _baseAmount * (_envQuality != null ? _envQuality.Value : 2) / 2;
            string weather = StandIn.FlightWorld.Weather.ToLowerInvariant();
            if (!weather.Contains("rain") && !weather.Contains("snow")) return;
            var particles = GetComponent<ParticleSystem>() ?? gameObject.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = Amount;
        }
    }
}
