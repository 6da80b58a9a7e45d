// Stand-in for the game's atmosphere model: the standard atmosphere (troposphere to 11 km, then isothermal).
using UnityEngine;

namespace Assets.Scripts.Flight.Simulation
{
    public class AtmosphereSample
    {
        public float SampleAltitude, Temperature, Pressure, AirDensity, SpeedOfSound;
    }

    public static class Atmosphere
    {
        const float SeaLevelTemperature = 288.15f, LapseRate = 0.0065f, SeaLevelPressure = 101325f;
        const float GasConstant = 287.05f, Gamma = 1.4f, Gravity = 9.80665f, TropopauseAltitude = 11000f;

        public static AtmosphereSample SampleAltitude(float altitude)
        {
            float h = Mathf.Max(altitude, 0f);
            float tropo = Mathf.Min(h, TropopauseAltitude);
            float t = SeaLevelTemperature - LapseRate * tropo;
            float p = SeaLevelPressure * Mathf.Pow(t / SeaLevelTemperature, Gravity / (GasConstant * LapseRate));
            if (h > TropopauseAltitude) p *= Mathf.Exp(-Gravity * (h - TropopauseAltitude) / (GasConstant * t));
            return new AtmosphereSample
            {
                SampleAltitude = altitude,
                Temperature = t,
                Pressure = p,
                AirDensity = p / (GasConstant * t),
                SpeedOfSound = Mathf.Sqrt(Gamma * GasConstant * t),
            };
        }
    }
}
