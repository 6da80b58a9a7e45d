using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using Valdaren;
using Valdaren.Shared;
using UnityEngine;
using WaveHarmonic.Crest;
using Wave = WaveHarmonic.Crest.LodInput;

namespace SeaTraffic
{
    /// <summary>
    /// Shows a ship cutting through the water: drives a set of particle "wake" streams and the
    /// bow wave's displacement inputs, their strength tracking the hull's speed. The set-up is
    /// read off the game's carrier and destroyer scripts, or taken from a cloned wake.
    /// </summary>
    internal class WakeDriver
    {
        private readonly List<Emitter> _emitters = new List<Emitter>();
        private readonly List<Wave> _waves = new List<Wave>();   // waves that BUILD the bow wave
        /// <summary>
        /// This is used when no script gives a design speed. It must stay positive because Update
        /// divides by it.
        /// </summary>
        private float _designSpeed = 8f;   // the ship's own speed in full wake
        private bool _on = true;

        // The bow-wave gain: `_waveGain` >= 0 turns bow-wave building on, and `_waveSpeed` is
        // the speed at which the bow wave is full.
        private float _waveGain = -1f;
        private float _waveSpeed = 8f;

        private class Emitter
        {
            public ParticleSystem System;
            public float Rate;       // particles/second at design speed
            /// <summary>
            /// This is -1 for carrier and cloned streams and +1 for the destroyer trail.
            /// </summary>
            public float SpeedSign;  // which way along its local +Z the wake moves with the ship
        }

        public sealed class WakeBlueprint
        {
            public readonly List<(int[] Path, float Rate, float SpeedSign)> Emitters = new List<(int[], float, float)>();
            public readonly List<int[]> Waves = new List<int[]>();
            public float DesignSpeed = 8f;
        }

        // Where a wake piece is, as sibling indices from the root.
        private static int[] PathFrom(Transform root, Transform t)
        {
            var path = new List<int>();
            // t must lie under root. Otherwise the walk runs past root to the scene top, and the
            // path will not resolve against a copy.
            for (var cur = t; cur != null && cur != root; cur = cur.parent)
            {
                path.Add(cur.GetSiblingIndex());
            }
            path.Reverse();
            return path.ToArray();
        }

        private static Transform Resolve(Transform root, int[] path)
        {
            var cur = root;
            foreach (var i in path)
            {
                // A path that no longer fits the hierarchy yields null rather than throwing. An
                // empty path resolves to root itself.
                if (cur == null || i < 0 || i >= cur.childCount)
                {
                    return null;
                }
                cur = cur.GetChild(i);
            }
            return cur;
        }

        // A ship's wake set-up as paths, so it can be rebuilt on a copy of the ship.
        public static WakeBlueprint Describe(GameObject ship)
        {
            var driver = FromShipScripts(ship);
            var blueprint = new WakeBlueprint { DesignSpeed = driver._designSpeed };
            foreach (var e in driver._emitters)
            {
                if (e.System != null)
                {
                    // Paths rely on the copy having the same child order as the ship. Null systems
                    // are left out of the blueprint.
                    blueprint.Emitters.Add((PathFrom(ship.transform, e.System.transform), e.Rate, e.SpeedSign));
                }
            }
            foreach (var w in driver._waves)
            {
                if (w != null)
                {
                    blueprint.Waves.Add(PathFrom(ship.transform, w.transform));
                }
            }
            return blueprint;
        }

        /// <summary>
        /// Pieces that don't resolve are dropped silently. The bow-wave gain stays off, so rebuilt
        /// inputs follow factor.
        /// </summary>
        public static WakeDriver Realize(WakeDriver.WakeBlueprint blueprint, GameObject copy)
        {
            var driver = new WakeDriver { _designSpeed = blueprint.DesignSpeed };
            foreach (var (path, rate, speedSign) in blueprint.Emitters)
            {
                var particles = Resolve(copy.transform, path)?.GetComponent<ParticleSystem>();
                if (particles != null)
                {
                    driver._emitters.Add(new WakeDriver.Emitter { System = particles, Rate = rate, SpeedSign = speedSign });
                }
            }
            foreach (var path in blueprint.Waves)
            {
                var wave = Resolve(copy.transform, path)?.GetComponent<AnimatedWavesLodInput>();
                if (wave != null)
                {
                    driver._waves.Add(wave);
                }
            }
            return driver;
        }

        private static readonly SafeField<AircraftCarrierScript, ParticleSystem[]> CarrierSystems =
            new SafeField<AircraftCarrierScript, ParticleSystem[]>("_wakeParticleSystems", CarrierFeature);
        private static readonly SafeField<AircraftCarrierScript, float[]> CarrierRates =
            new SafeField<AircraftCarrierScript, float[]>("_wakeParticleEmissionRates", CarrierFeature);
        private static readonly SafeField<AircraftCarrierScript, AnimatedWavesLodInput> CarrierWave =
            new SafeField<AircraftCarrierScript, AnimatedWavesLodInput>("_wakeWave", "Wakes copied from the game's carrier (the wave)");
        private static readonly SafeField<AircraftCarrierScript, float> CarrierSpeed =
            new SafeField<AircraftCarrierScript, float>("_speed", "Wakes copied from the game's carrier (its design speed)");
        private static readonly SafeField<DestroyerScript, ParticleSystem> DestroyerTrail =
            new SafeField<DestroyerScript, ParticleSystem>("_waterTrail", DestroyerFeature);
        private static readonly SafeField<DestroyerScript, float> DestroyerSpeed =
            new SafeField<DestroyerScript, float>("_topSpeed", "Wakes of the game's destroyers (design speed)");

        private const float CarrierWaveHeight = 1.5f;
        private const string CarrierFeature = "Wakes copied from the game's carrier";
        private const string DestroyerFeature = "Wakes of the game's destroyers";

        /// <summary>The height a ship's bow wave settled on - what its input actually builds.</summary>
        public static float ReferenceHeight(AnimatedWavesLodInput input)
        {
            var height = CarrierWaveHeight;
            if (input == null)
            {
                return height;
            }
            // The height is the largest of 1.5, the input's vertical displacement and the
            // magnitude of its material's strength.
            height = Mathf.Max(height, input.MaximumDisplacementVertical);
            var material = input.GetData<RendererLodInputData>()?.Renderer?.sharedMaterial;
            if (material != null && material.HasProperty("_Crest_Strength"))
            {
                height = Mathf.Max(height, Mathf.Abs(material.GetFloat("_Crest_Strength")));
            }
            return height;
        }

        /// <summary>True if there is nothing to drive (we found no wake on the ship).</summary>
        public bool Empty => _emitters.Count == 0 && _waves.Count == 0;

        /// <summary>A ship's wake set-up, read off its own script - what the ship does.</summary>
        public static WakeDriver FromShipScripts(GameObject ship)
        {
            var driver = new WakeDriver();
            try
            {
                // The carrier: its own wake streams and its own bow wave.
                var carrier = ship.GetComponent<AircraftCarrierScript>();
                if (carrier != null)
                {
                    var systems = CarrierSystems.Get(carrier) ?? new ParticleSystem[0];
                    var rates = CarrierRates.Get(carrier) ?? new float[0];
                    for (var i = 0; i < systems.Length; i++)
                    {
                        if (systems[i] == null)
                        {
                            continue;
                        }
                        driver._emitters.Add(new Emitter
                        {
                            System = systems[i],
                            Rate = i < rates.Length ? rates[i] : 10f,
                            SpeedSign = -1f,   // along -Z when we're moving forward
                        });
                    }

                    var wave = CarrierWave.Get(carrier);
                    if (wave != null)
                    {
                        driver._waves.Add(wave);
                    }

                    // The design speed is kept at 1 or more so Update never divides by zero.
                    driver._designSpeed = Mathf.Max(1f, CarrierSpeed.Get(carrier, driver._designSpeed));
                }

                // A destroyer's one trail.
                var destroyer = ship.GetComponent<DestroyerScript>();
                if (destroyer != null)
                {
                    var wake = DestroyerTrail.Get(destroyer);
                    if (wake != null)
                    {
                        driver._emitters.Add(new Emitter
                        {
                            System = wake,
                            Rate = wake.emission.rateOverTime.constantMax,
                            SpeedSign = +1f,
                        });
                        // The design speed is set only when a trail is found. With both scripts
                        // present, the destroyer's speed wins.
                        driver._designSpeed = Mathf.Max(1f, DestroyerSpeed.Get(destroyer, driver._designSpeed));
                    }
                }
            }
            catch (Exception e)
            {
                // Whatever was collected before the failure is still returned, possibly an empty
                // driver.
                Plugin.Log.LogInfo($"Couldn't read a ship's wake set-up: {e.Message}");
            }
            return driver;
        }

        /// <summary>
        /// A driver for a cloned wake. Rates are read off the carrier prefab's script by system
        /// name when it has them; otherwise each system's own emission rate (at least 5) is used,
        /// scaled with the ship. A wave height of 0 leaves the bow wave out; a positive one scales
        /// the bow wave's inputs to that height.
        /// </summary>
        public static WakeDriver FromClone(GameObject wake, GameObject carrierPrefab, float scale, float waveHeight = -1f, float waveSpeed = -1f)
        {
            var driver = new WakeDriver();
            var rates = new Dictionary<string, float>();
            try
            {
                var carrier = carrierPrefab.GetComponent<AircraftCarrierScript>();
                if (carrier != null)
                {
                    var systems = CarrierSystems.Get(carrier) ?? new ParticleSystem[0];
                    var carrierRates = CarrierRates.Get(carrier) ?? new float[0];
                    // Pairs are taken only up to the shorter array. Cloned systems are matched by
                    // name, and a repeated name keeps the last rate.
                    for (var i = 0; i < systems.Length && i < carrierRates.Length; i++)
                    {
                        if (systems[i] != null)
                        {
                            rates[systems[i].name] = carrierRates[i];
                        }
                    }
                    driver._designSpeed = Mathf.Max(1f, CarrierSpeed.Get(carrier, driver._designSpeed));
                }
            }
            catch
            {
                // no carrier to measure - the guess below does
            }

            foreach (var particles in wake.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // With Hierarchy scaling, the particles follow the scale of the ship's transform.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                float rate;
                if (!rates.TryGetValue(particles.name, out rate))
                {
                    rate = Mathf.Max(5f, particles.emission.rateOverTime.constantMax);  // a guess when there's no carrier to measure
                }
                // The ship's scale is floored at 0.25. A scale of 0.1 still keeps a quarter of the
                // rate.
                driver._emitters.Add(new Emitter { System = particles, Rate = rate * Mathf.Max(0.25f, scale), SpeedSign = -1f });
            }

            if (waveHeight != 0f)
            {
                var waves = wake.GetComponentsInChildren<AnimatedWavesLodInput>(true);
                driver._waves.AddRange(waves);

                if (waveHeight > 0f)
                {
                    // The inputs start switched off and Update raises their weight with speed.
                    // The gain is relative to the inputs' own height, so the height set is the
                    // height the bow wave reaches.
                    var reference = waves.Length > 0 ? waves.Max(ReferenceHeight) : CarrierWaveHeight;
                    // The reference is never below 1.5, and the gain is held to 0..1, so the
                    // inputs are never raised above their own height. A height of 0.75 against 1.5
                    // gives a gain of 0.5.
                    driver._waveGain = Mathf.Clamp01(waveHeight / reference);
                    // A wave speed of 1.5 or below, including the default -1, falls back to the
                    // design speed.
                    driver._waveSpeed = waveSpeed > 1.5f ? waveSpeed : driver._designSpeed;
                    foreach (var wv in waves)
                    {
                        // The weight starts at 0 so no bow wave shows before the first Update.
                        wv.Weight = 0f;
                        if (wv.MaximumDisplacementVertical > 0f)
                        {
                            // This scales the inputs themselves. Calling FromClone again on the
                            // same objects would compound the gain.
                            wv.MaximumDisplacementVertical *= driver._waveGain;
                        }
                    }
                }
            }

            return driver;
        }

        /// <summary>Track the hull's speed (and turning) - call every tick.</summary>
        public void Update(float speed, bool active, float turnRate = 0f)
        {
            // Speed is capped at the design speed, so factor is at most 1. For example, design 8
            // and speed 4 give factor 0.5, and a 20/s stream then emits 10/s. Below 1 unit of
            // speed the ship counts as calm.
            var applied = active ? Mathf.Min(_designSpeed, speed) : 0f;
            var factor = applied / _designSpeed;
            var calm = applied <= 1f;

            // Already calm since the last tick: nothing more to do.
            if (calm && !_on && !active)
            {
                return;
            }
            _on = !calm;

            foreach (var e in _emitters)
            {
                if (e.System == null)
                {
                    continue;
                }

                var main = e.System.main;
                // Particles leave at the hull's capped speed in the stream's sign direction. A
                // calm ship still gets this update.
                main.startSpeed = e.SpeedSign * applied;

                var emission = e.System.emission;
                // A calm ship gets a rate of 0 straight away, but emission is switched off only
                // once the last particle has died.
                emission.rateOverTime = calm ? 0f : factor * e.Rate;
                if (calm)
                {
                    // Stop only once it has finished fading out, so the wake disappears gradually rather than vanishing at once.
                    if (emission.enabled && e.System.particleCount == 0)
                    {
                        emission.enabled = false;
                    }
                }
                else
                {
                    // Restart the wake if it had stopped while idle.
                    if (!emission.enabled)
                    {
                        emission.enabled = true;
                    }
                    if (!e.System.isPlaying)
                    {
                        e.System.Play(true);
                    }
                }
            }

            // The bow wave grows with the hull's speed up to the speed at which it is full, and
            // eases off in a tight turn.
            var wave = calm ? 0f : factor;
            if (_waveGain >= 0f && !calm)
            {
                // The bow wave ramps from speed 1 up to _waveSpeed. With _waveSpeed 8, a speed of
                // 4.5 gives (4.5-1)/7 = 0.5. The 0.5 floor keeps the divisor positive when
                // _waveSpeed is 1 or less.
                var build = Mathf.Clamp01((Mathf.Min(speed, _waveSpeed) - 1f) / Mathf.Max(0.5f, _waveSpeed - 1f));
                // Turning up to 5 leaves the wave whole and 30 or more leaves 0.2. For example,
                // 17.5 gives 0.6.
                var turning = Mathf.Lerp(1f, 0.2f, Mathf.Clamp01((Mathf.Abs(turnRate) - 5f) / 25f));
                wave = (active ? _waveGain : 0f) * build * turning;
            }
            foreach (var w in _waves)
            {
                if (w != null)
                {
                    w.Weight = wave;
                }
            }
        }

        /// <summary>Cut all emission and the bow wave at once.</summary>
        public void Stop()
        {
            // Stop leaves emission enabled and _on unchanged, so the next Update with speed
            // restores rates and weights. Live particles fade out on their own.
            foreach (var e in _emitters)
            {
                if (e.System == null)
                {
                    continue;
                }
                var emission = e.System.emission;
                emission.rateOverTime = 0f;
            }
            foreach (var w in _waves)
            {
                if (w != null)
                {
                    w.Weight = 0f;
                }
            }
        }
    }
}
