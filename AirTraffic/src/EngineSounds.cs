/*
 * Plays looping engine sounds for nearby AI aircraft through a fixed pool of audio voices. Create
 * builds the holder object and starts a coroutine that loads one clip per sound kind, and Awake
 * builds the voices. Each LateUpdate runs Tick, which checks the flight scene and listener, ramps
 * a master gain and a cockpit muffle, and every quarter second runs Assign to rank live aircraft
 * by estimated loudness and give voices to the loudest. UpdateVoice then fades each busy voice and
 * sets its volume, pitch, Doppler shift and low-pass from flight phase and distance. Release
 * returns a voice to the pool once it has faded out, and any exception in Tick stops every voice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts;
using Assets.Scripts.Audio;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Networking;

namespace AirTraffic
{
    /// <summary>
    /// A single instance is kept in _instance; the static Status and StopAll members reach the
    /// component through it.
    /// </summary>
    internal sealed class EngineSounds : MonoBehaviour
    {
        /// <summary>
        /// Size of the voice pool, and also the upper clamp on the user's MaxAudibleAircraft
        /// setting.
        /// </summary>
        public const int MaxVoices = 12;
        /// <summary>
        /// Doppler is applied by hand through pitch: radial speeds are scaled by DopplerScale, and
        /// the resulting ratio is clamped to the range 0.75 to 1.35.
        /// </summary>
        private const float SpeedOfSound = 343f;
        private const float DopplerScale = 0.6f;
        private const float DopplerMin = 0.75f;
        private const float DopplerMax = 1.35f;
        /// <summary>
        /// An aircraft more than HighAbove above the listener (offset.y) has its range raised to at
        /// least HighRange, its gain multiplied by HighGain and its low-pass capped at HighCutoff.
        /// </summary>
        private const float HighAbove = 3000f;
        private const float HighRange = 13000f;
        private const float HighGain = 0.6f;
        private const float HighCutoff = 650f;
        /// <summary>
        /// At full cockpit muffle, volume is multiplied by CockpitGain and the low-pass falls
        /// toward CockpitCutoff.
        /// </summary>
        private const float CockpitGain = 0.45f;
        private const float CockpitCutoff = 1100f;
        /// <summary>
        /// Candidates whose estimated loudness falls below this value are not considered for a
        /// voice.
        /// </summary>
        private const float Silent = 0.0015f;

        /// <summary>
        /// Indexed by (int)EngineSound; slot 0 is the default kind, which Load never loads and
        /// Assign always skips.
        /// </summary>
        private static readonly string[] Files = { null, "airliner", "bizjet", "turboprop", "smallprop", "helicopter", "blimp" };

        /// <summary>
        /// Per kind: Gain, Reference (the distance up to which distance gain stays at 1), and Range
        /// (beyond which the kind is silent). Slot 0 matches the unused default kind.
        /// </summary>
        private static readonly KindInfo[] Kinds =
        {
            new KindInfo(0f, 1f, 1f),
            new KindInfo(1f, 120f, 9000f),
            new KindInfo(0.85f, 100f, 7000f),
            new KindInfo(0.9f, 100f, 6000f),
            new KindInfo(0.6f, 45f, 2000f),
            new KindInfo(0.8f, 60f, 3000f),
            new KindInfo(0.55f, 40f, 1500f)
        };

        private static EngineSounds _instance;

        /// <summary>
        /// Folder of the .ogg clips; with a null plugin directory it becomes a relative data/sounds
        /// path.
        /// </summary>
        private string _directory;
        /// <summary>
        /// Global fade from 0 to 1, ramped in Tick and reset to 0 by Stop so that playback always
        /// fades in again.
        /// </summary>
        private float _master;
        /// <summary>
        /// Smoothed cockpit amount from 0 to 1, which drives both the muffle gain and the low-pass
        /// cutoff.
        /// </summary>
        private float _muffle;
        private float _nextAssign;
        private bool _paused;
        /// <summary>
        /// Stored as object so that a scene change is detected by reference comparison alone.
        /// </summary>
        private object _scene;
        private Vector3 _lastListener;
        /// <summary>
        /// Smoothed listener velocity in absolute space, used for the listener side of the Doppler
        /// ratio.
        /// </summary>
        private Vector3 _listenerVelocity;
        private bool _listenerKnown;
        private readonly AudioClip[] _clips = new AudioClip[Files.Length];
        private readonly List<Voice> _voices = new List<Voice>();
        /// <summary>
        /// Reused on each Assign pass to avoid allocation: pairs of aircraft and estimated
        /// loudness.
        /// </summary>
        private readonly List<(Airliner, float)> _candidates = new List<(Airliner, float)>();
        private readonly HashSet<Airliner> _chosen = new HashSet<Airliner>();
        /// <summary>
        /// Stays true until the Load coroutine has tried every file; while true, no sound is
        /// wanted.
        /// </summary>
        private bool _loading = true;
        private readonly List<string> _missing = new List<string>();
        private string _state = "Starting";

        public static string Status => _instance == null ? "Off" : _instance.StatusText();

        /// <summary>
        /// Failures are logged rather than thrown. The directory is set before Load starts, because
        /// Load reads it.
        /// </summary>
        public static void Create(MonoBehaviour plugin, string pluginDirectory)
        {
            try
            {
                var holder = new GameObject("AirTraffic Engine Sounds");
                holder.transform.SetParent(plugin.transform, false);
                _instance = holder.AddComponent<EngineSounds>();
                _instance._directory = Path.Combine(pluginDirectory ?? "", "data", "sounds");
                _instance.StartCoroutine(_instance.Load());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't set up the engine sounds: " + e.Message);
            }
        }

        public static void StopAll()
        {
            _instance?.Stop();
        }

        /// <summary>
        /// Builds the voice pool once. Distance attenuation and Doppler are computed by this class,
        /// so the huge minDistance and dopplerLevel 0 keep Unity's own versions from acting on top.
        /// spatialBlend 1 is kept for positional panning.
        /// </summary>
        private void Awake()
        {
            for (int i = 0; i < MaxVoices; i++)
            {
                var voiceObject = new GameObject("Voice" + i);
                voiceObject.transform.SetParent(transform, false);
                var source = voiceObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 50000f;
                source.maxDistance = 100000f;
                source.dopplerLevel = 0f;
                source.spread = 0f;
                source.priority = 100;
                source.volume = 0f;
                var lowPass = voiceObject.AddComponent<AudioLowPassFilter>();
                // 22000 Hz leaves the filter effectively open until UpdateVoice lowers it.
                lowPass.cutoffFrequency = 22000f;
                _voices.Add(new Voice { Source = source, LowPass = lowPass });
            }
        }

        /// <summary>
        /// Loads clips one kind at a time. A file that can't be started or decoded is recorded in
        /// _missing, and its slot stays null so Assign skips that kind.
        /// </summary>
        private IEnumerator Load()
        {
            for (int kind = 1; kind < Files.Length; kind++)
            {
                string name = Files[kind];
                string path = Path.Combine(_directory, name + ".ogg");
                UnityWebRequest request = OggClips.Begin(path, out string error);
                if (request == null)
                {
                    _missing.Add(name);
                    Plugin.Log.LogWarning(error);
                    continue;
                }

                yield return request.SendWebRequest();
                AudioClip clip = OggClips.End(request, path, "AirTraffic " + name, out error);
                if (clip == null)
                {
                    _missing.Add(name);
                    Plugin.Log.LogWarning(error);
                }
                else
                {
                    _clips[kind] = clip;
                }
            }

            // For example, with six kinds and one missing file, the log reads "Loaded 5 engine
            // sounds; missing: …".
            _loading = false;
            Plugin.Log.LogInfo(_missing.Count == 0
                ? string.Format("Loaded {0} engine sounds.", Files.Length - 1)
                : string.Format("Loaded {0} engine sounds; missing: {1}.", Files.Length - 1 - _missing.Count, string.Join(", ", _missing)));
        }

        /// <summary>
        /// An exception stops all voices, and Tick is tried again on the next frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Plugin.LogOnce("engine-sounds", string.Format("Engine sounds failed: {0}", e));
                Stop();
            }
        }

        private void Tick()
        {
            var scene = FlightSceneScript.Instance;
            // On a scene change every voice is released and listener tracking is reset, so no
            // velocity is computed across the jump.
            if (!ReferenceEquals(scene, _scene))
            {
                _scene = scene;
                Stop();
            }

            bool active = scene != null && !InDesigner();
            // An exception here leaves active as it was computed above.
            try
            {
                active &= Game.Instance?.SceneManager?.InFlightScene == true;
            }
            catch
            {
            }

            var world = GameWorld.Instance;
            // A null EngineSoundsEnabled setting is treated the same as being outside a flight.
            if (!active || world is null || Plugin.EngineSoundsEnabled is null)
            {
                _state = scene == null ? "Not in a flight" : "Not in flight";
                if (_voices.Exists(v => v.Aircraft != null))
                    Stop();
                return;
            }

            var listener = Listener();
            if (listener == null)
            {
                _state = "No listener";
                Stop();
                return;
            }

            // Uses unscaled time so fades still run during game pause; the 0.1 s cap stops one
            // long hitch from jumping a fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            bool gamePaused = PauseManager.Paused;
            bool underwater = Underwater();
            bool wanted = Plugin.EngineSoundsEnabled.Value && !_loading && Plugin.EngineVolume.Value > 0f;
            _state = !Plugin.EngineSoundsEnabled.Value ? "Off"
                : _loading ? "Loading sounds"
                : gamePaused ? "Paused"
                : underwater ? "Under water (silent)"
                : "Playing";
            // Full swing takes 0.4 s; for example, with dt 0.02 each frame moves _master by 0.05.
            _master = Mathf.MoveTowards(_master, wanted && !gamePaused && !underwater ? 1f : 0f, dt / 0.4f);
            _muffle = Mathf.MoveTowards(_muffle, CockpitAmount(), dt / 0.25f);
            // Sources are paused only once the master fade has reached about zero, so a game pause
            // first fades out and then freezes playback.
            SetPaused(gamePaused && _master <= 0.0005f);

            if (!wanted && _master <= 0f)
            {
                if (_voices.Exists(v => v.Aircraft != null))
                    Stop();
                return;
            }

            // Adding the floating-origin offset puts the listener in the same absolute space as
            // Airliner.AbsolutePosition.
            Vector3 listenerAbsolute = listener.position + world.FloatingOriginOffset;
            if (!_paused)
                TrackListener(listenerAbsolute, dt);
            // Voices are reassigned at most four times a second, and never while paused.
            if (!_paused && Time.unscaledTime >= _nextAssign)
            {
                _nextAssign = Time.unscaledTime + 0.25f;
                Assign(listenerAbsolute);
            }

            float muffleGain = Mathf.Lerp(1f, CockpitGain, _muffle);
            // The square root makes the cutoff fall early; for example, a muffle of 0.25 gives a
            // factor of 0.5 and a cutoff of about 11550 Hz.
            float cockpitCutoff = Mathf.Lerp(22000f, CockpitCutoff, Mathf.Sqrt(_muffle));
            float userVolume = Plugin.EngineVolume.Value;
            foreach (var voice in _voices)
            {
                // Idle voices are skipped; releasing voices still need updates to finish their
                // fade-out.
                if (voice.Aircraft != null || voice.Releasing)
                    UpdateVoice(voice, listenerAbsolute, dt, userVolume, muffleGain, cockpitCutoff);
            }
        }

        /// <summary>
        /// Prefers the game's active audio listener, then the camera manager's main camera, then
        /// Camera.main; null makes Tick stop all voices.
        /// </summary>
        private static Transform Listener()
        {
            try
            {
                var audioListener = PitchbyDistance.ActiveAudioListener;
                if (audioListener != null)
                    return audioListener.transform;
            }
            catch
            {
            }

            Camera camera = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : null;
            if (camera == null)
                camera = Camera.main;
            return camera != null ? camera.transform : null;
        }

        /// <summary>
        /// The first sample after a reset only records a position. Later samples estimate velocity
        /// from the position change, with dt floored at 0.005 s, and smooth it with a 0.15 s time
        /// constant. For example, dt 0.02 gives a blend factor of about 0.125.
        /// </summary>
        private void TrackListener(Vector3 absolute, float dt)
        {
            if (!_listenerKnown || dt <= 0f)
            {
                _listenerKnown = true;
                _lastListener = absolute;
                return;
            }

            Vector3 velocity = (absolute - _lastListener) / Mathf.Max(dt, 0.005f);
            _lastListener = absolute;
            // a jump this fast is a teleport, not movement
            if (velocity.magnitude > 600f)
                velocity = Vector3.zero;
            _listenerVelocity = Vector3.Lerp(_listenerVelocity, velocity, 1f - Mathf.Exp(-dt / 0.15f));
        }

        /// <summary>
        /// Loudness is kind gain × phase volume × distance gain. Candidates are sorted loudest
        /// first and the top limit (MaxAudibleAircraft clamped to 1–12) are chosen. Voices on
        /// aircraft that were not chosen start releasing. Chosen aircraft without a voice take free
        /// voices until none are left, and releasing voices only become free after their fade
        /// completes.
        /// </summary>
        private void Assign(Vector3 listener)
        {
            _candidates.Clear();
            List<Airliner> live = Airliner.Live;
            for (int i = 0; i < live.Count; i++)
            {
                Airliner airliner = live[i];
                // Skips aircraft with the default sound or with a clip that failed to load.
                if (airliner == null || airliner.Destroyed || airliner.Sound == default(EngineSound) || _clips[(int)airliner.Sound] == null)
                    continue;

                // For example, a parked aircraft with its engines spooled down gives volume 0 and
                // is skipped here.
                Level(airliner, out float volume, out _);
                if (volume <= 0.001f)
                    continue;

                float loudness = Kinds[(int)airliner.Sound].Gain * volume * DistanceGain(airliner.Sound, airliner.AbsolutePosition - listener, out _);
                if (loudness < Silent)
                    continue;
                // favour what is already playing so voices don't flap between aircraft
                if (HasVoice(airliner))
                    loudness *= 1.5f;
                _candidates.Add((airliner, loudness));
            }

            _candidates.Sort((x, y) => y.Item2.CompareTo(x.Item2));
            // A value below 1 still allows one voice, and anything above MaxVoices is clamped to
            // 12.
            int limit = Mathf.Clamp(Plugin.MaxAudibleAircraft.Value, 1, MaxVoices);
            _chosen.Clear();
            for (int i = 0; i < _candidates.Count && i < limit; i++)
                _chosen.Add(_candidates[i].Item1);

            foreach (var voice in _voices)
            {
                if (voice.Aircraft != null && !voice.Releasing && !_chosen.Contains(voice.Aircraft))
                    voice.Releasing = true;
            }

            foreach (var airliner in _chosen)
            {
                if (HasVoice(airliner))
                    continue;
                var voice = FreeVoice();
                if (voice == null)
                    return;
                Start(voice, airliner);
            }
        }

        /// <summary>
        /// Voices that are fading out do not count, so an aircraft can be chosen again and get a
        /// second voice while its old one fades.
        /// </summary>
        private bool HasVoice(Airliner airliner)
        {
            foreach (var voice in _voices)
            {
                if (voice.Aircraft == airliner && !voice.Releasing)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A voice is free only when it has no aircraft, is not releasing, and still has its
        /// AudioSource.
        /// </summary>
        private Voice FreeVoice()
        {
            foreach (var voice in _voices)
            {
                if (voice.Aircraft == null && !voice.Releasing && voice.Source != null)
                    return voice;
            }
            return null;
        }

        /// <summary>
        /// Volume and pitch are seeded from Level so smoothing starts from current values. The
        /// source starts silent with Fade 0 and fades in over 0.8 s in UpdateVoice. A random start
        /// time (at most clip length minus one second) keeps several aircraft of one kind out of
        /// phase.
        /// </summary>
        private void Start(Voice voice, Airliner airliner)
        {
            AudioClip clip = _clips[(int)airliner.Sound];
            voice.Aircraft = airliner;
            voice.Kind = airliner.Sound;
            voice.Releasing = false;
            voice.PausedByUs = false;
            voice.Fade = 0f;
            Level(airliner, out voice.Volume, out voice.Pitch);
            voice.Doppler = 1f;
            voice.Source.Stop();
            voice.Source.clip = clip;
            voice.Source.volume = 0f;
            voice.Source.transform.position = airliner.transform.position;
            voice.Source.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 1f));
            voice.Source.Play();
        }

        /// <summary>
        /// Returns the voice to the pool, and also serves as the final step of a fade-out.
        /// </summary>
        private void Release(Voice voice)
        {
            if (voice.Source != null)
            {
                voice.Source.Stop();
                voice.Source.clip = null;
            }
            voice.Aircraft = null;
            voice.Releasing = false;
            voice.PausedByUs = false;
            voice.Fade = 0f;
        }

        /// <summary>
        /// Returns early while paused, so fades and levels hold. A voice fades in over 0.8 s and
        /// out over 0.5 s. Once its aircraft is gone, the source volume only decays by 0.9 per
        /// frame until the fade reaches zero and the voice is released.
        /// </summary>
        private void UpdateVoice(Voice voice, Vector3 listener, float dt, float userVolume, float muffleGain, float cockpitCutoff)
        {
            Airliner airliner = voice.Aircraft;
            bool gone = airliner == null || airliner.Destroyed;
            if (gone)
                voice.Releasing = true;
            if (_paused)
                return;

            voice.Fade = Mathf.MoveTowards(voice.Fade, voice.Releasing ? 0f : 1f, dt / (voice.Releasing ? 0.5f : 0.8f));
            if (voice.Releasing && voice.Fade <= 0f)
            {
                Release(voice);
                return;
            }
            if (gone)
            {
                voice.Source.volume = Mathf.Clamp01(voice.Source.volume * 0.9f);
                return;
            }

            KindInfo kind = Kinds[(int)voice.Kind];
            Vector3 offset = airliner.AbsolutePosition - listener;
            float distance = offset.magnitude;
            float distanceGain = DistanceGain(voice.Kind, offset, out bool high);

            Level(airliner, out float volume, out float pitch);
            // Volume and pitch follow Level with a 1.2 s time constant, so phase changes glide
            // instead of stepping.
            float smoothing = 1f - Mathf.Exp(-dt / 1.2f);
            voice.Volume = Mathf.Lerp(voice.Volume, volume, smoothing);
            voice.Pitch = Mathf.Lerp(voice.Pitch, pitch, smoothing);

            Vector3 towardsListener = distance > 1f ? -offset / distance : Vector3.zero;
            // Example: a source approaching at 100 m/s gives 60 after scaling, so the ratio is
            // 343/283 ≈ 1.21. Receding at 100 m/s gives 343/403 ≈ 0.85. The denominator floor of
            // 50 keeps the ratio finite.
            float sourceSpeed = Vector3.Dot(airliner.Velocity, towardsListener) * DopplerScale;
            float listenerSpeed = Vector3.Dot(_listenerVelocity, -towardsListener) * DopplerScale;
            float doppler = Mathf.Clamp((SpeedOfSound + listenerSpeed) / Mathf.Max(SpeedOfSound - sourceSpeed, 50f), DopplerMin, DopplerMax);
            voice.Doppler = Mathf.Lerp(voice.Doppler, doppler, 1f - Mathf.Exp(-dt / 0.2f));

            // Stored before clamping and read by StatusText, so the reported percentage can exceed
            // 100.
            float level = kind.Gain * voice.Volume * distanceGain * voice.Fade * _master * muffleGain * userVolume;
            voice.Level = level;
            voice.Source.volume = Mathf.Clamp01(level);
            voice.Source.pitch = Mathf.Clamp(voice.Pitch * voice.Doppler, 0.3f, 3f);

            // air soaks up the highs with distance
            float cutoff = Mathf.Clamp(18000f / (1f + distance / 350f), 350f, 22000f);
            if (high)
                cutoff = Mathf.Min(cutoff, HighCutoff);
            voice.LowPass.cutoffFrequency = Mathf.Clamp(Mathf.Min(cutoff, cockpitCutoff), 10f, 22000f);
            // Spread is 110° within half the reference distance and falls to 0 at four times it;
            // for an airliner (reference 120) that is 60 m to 480 m.
            voice.Source.spread = Mathf.Lerp(110f, 0f, Mathf.InverseLerp(kind.Reference * 0.5f, kind.Reference * 4f, distance));
            // Position uses scene space, while all distances above use absolute space.
            voice.Source.transform.position = airliner.transform.position;
        }

        /// <summary>
        /// Inverse-distance gain capped at 1, then smoothly faded to zero over the last 45% of the
        /// range. For example, an airliner (reference 120, range 9000) at 1000 m gets 0.12, fading
        /// from 4950 m to silence at 9000 m. High aircraft get at least 13000 m of range but a gain
        /// multiplied by 0.6.
        /// </summary>
        private static float DistanceGain(EngineSound sound, Vector3 offset, out bool high)
        {
            KindInfo kind = Kinds[(int)sound];
            float distance = Mathf.Max(offset.magnitude, 1f);
            high = offset.y > HighAbove;
            float range = high ? Mathf.Max(kind.Range, HighRange) : kind.Range;
            if (distance >= range)
                return 0f;

            float gain = Mathf.Min(1f, kind.Reference / distance);
            gain *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(range * 0.55f, range, distance));
            if (high)
                gain *= HighGain;
            return gain;
        }

        /// <summary>
        /// If reading the aircraft throws, values already read are kept and the rest fall back to
        /// power 1, speed 0 and Cruise; a null Flyer gives power 0. Helicopter and blimp ignore
        /// flight phase. Of the other kinds, only SmallProp uses the prop figures; the rest use the
        /// jet figures.
        /// </summary>
        private static void Level(Airliner airliner, out float volume, out float pitch)
        {
            float power = 1f;
            float speed = 0f;
            PuppetPhase phase = PuppetPhase.Cruise;
            try
            {
                power = airliner.Flyer?.Power ?? 0f;
                speed = airliner.Speed;
                phase = airliner.Phase;
            }
            catch
            {
            }

            switch (airliner.Sound)
            {
                case EngineSound.Helicopter:
                    // A helicopter is silent at power 0.01 or below, otherwise its volume runs
                    // from 0.12 up to 1 at full power.
                    volume = power <= 0.01f ? 0f : 0.12f + 0.88f * power;
                    pitch = 0.55f + 0.45f * power;
                    return;
                case EngineSound.Blimp:
                    volume = 0.85f;
                    pitch = 1f;
                    return;
            }

            bool prop = airliner.Sound == EngineSound.SmallProp;
            float idleVolume = prop ? 0.38f : 0.42f;
            float idlePitch = prop ? 0.78f : 0.84f;
            switch (phase)
            {
                case PuppetPhase.Parked:
                    // Power 0.35 reaches full idle. For example, a jet at power 0.175 gives spool
                    // 0.5, volume 0.21 and pitch 0.695.
                    float spool = Mathf.Clamp01(power / 0.35f);
                    volume = spool <= 0.02f ? 0f : idleVolume * spool;
                    pitch = Mathf.Lerp(0.55f, idlePitch, spool);
                    return;
                case PuppetPhase.Taxi:
                    // Volume and pitch rise linearly with taxi speed, capping at 12.
                    volume = idleVolume + Mathf.Clamp01(speed / 12f) * 0.06f;
                    pitch = idlePitch + Mathf.Clamp01(speed / 12f) * 0.03f;
                    return;
                case PuppetPhase.TakeoffRoll:
                    // A takeoff roll that has not started moving still sounds like idle.
                    if (speed < 0.5f)
                    {
                        volume = idleVolume;
                        pitch = idlePitch;
                        return;
                    }
                    volume = 1f;
                    // For example, a jet at speed 35 gets pitch 0.97 + 0.03 = 1.0.
                    pitch = (prop ? 1f : 0.97f) + Mathf.Clamp01(speed / 70f) * 0.06f;
                    return;
                case PuppetPhase.Climb:
                    volume = prop ? 0.95f : 0.9f;
                    pitch = prop ? 1.04f : 1f;
                    return;
                case PuppetPhase.Approach:
                    volume = prop ? 0.48f : 0.5f;
                    pitch = prop ? 0.86f : 0.88f;
                    return;
                case PuppetPhase.Rollout:
                    // reverse thrust on the jets while still fast
                    if (speed > 25f && !prop)
                    {
                        volume = 0.75f;
                        pitch = 0.95f;
                        return;
                    }
                    volume = idleVolume;
                    pitch = idlePitch;
                    return;
                case PuppetPhase.Done:
                    volume = idleVolume * 0.7f;
                    pitch = idlePitch * 0.95f;
                    return;
                // Covers Cruise and any other phase not listed above.
                default:
                    volume = prop ? 0.75f : 0.62f;
                    pitch = prop ? 1f : 0.95f;
                    return;
            }
        }

        /// <summary>
        /// An exception counts as not being in the designer.
        /// </summary>
        private static bool InDesigner()
        {
            try
            {
                return AudioMixing.IsInDesigner;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An exception counts as not being under water, so sound keeps playing.
        /// </summary>
        private static bool Underwater()
        {
            try
            {
                return AudioMixing.IsUnderwater;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the camera controller's cockpit value and falls back to AudioMixing; an
        /// exception means no muffle.
        /// </summary>
        private static float CockpitAmount()
        {
            try
            {
                CameraController controller = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.Controller : null;
                if (!(controller is null))
                    return Mathf.Clamp01(controller.IsCockpitAudio);
                return Mathf.Clamp01(AudioMixing.IsInCockpit);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// On resume, only sources this class paused are unpaused, so a source that was already
        /// stopped stays stopped.
        /// </summary>
        private void SetPaused(bool paused)
        {
            if (paused == _paused)
                return;
            _paused = paused;
            foreach (var voice in _voices)
            {
                if (voice.Source == null)
                    continue;
                if (paused && voice.Source.isPlaying)
                {
                    voice.Source.Pause();
                    voice.PausedByUs = true;
                }
                else if (!paused && voice.PausedByUs)
                {
                    voice.Source.UnPause();
                    voice.PausedByUs = false;
                }
            }
        }

        /// <summary>
        /// Clearing listener tracking makes the next TrackListener call start from a fresh position
        /// instead of computing a velocity across a gap.
        /// </summary>
        private void Stop()
        {
            _master = 0f;
            _paused = false;
            _listenerKnown = false;
            _listenerVelocity = Vector3.zero;
            foreach (var voice in _voices)
                Release(voice);
        }

        /// <summary>
        /// Any state other than Playing is reported as it stands. Otherwise the text counts
        /// non-releasing voices, e.g. "3 aircraft audible (loudest 42%)".
        /// </summary>
        private string StatusText()
        {
            if (_state != "Playing")
                return _state;

            int audible = 0;
            float loudest = 0f;
            foreach (var voice in _voices)
            {
                if (voice.Aircraft != null && !voice.Releasing)
                {
                    audible++;
                    loudest = Mathf.Max(loudest, voice.Level);
                }
            }
            if (audible != 0)
                return string.Format("{0} aircraft audible (loudest {1:0}%)", audible, loudest * 100f);
            return "Nothing in earshot";
        }

        /// <summary>
        /// Clears the static reference only if it still points here, so Status then reports "Off".
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        private struct KindInfo
        {
            public float Gain;
            public float Reference;
            public float Range;

            public KindInfo(float gain, float reference, float range)
            {
                Gain = gain;
                Reference = reference;
                Range = range;
            }
        }

        /// <summary>
        /// Fade runs from 0 to 1 for fade-in and fade-out. Volume and Pitch are the smoothed phase
        /// values, Doppler is the smoothed shift, and Level is the last computed loudness.
        /// PausedByUs marks sources that SetPaused paused.
        /// </summary>
        private class Voice
        {
            public AudioSource Source;
            public AudioLowPassFilter LowPass;
            public Airliner Aircraft;
            public EngineSound Kind;
            public float Fade;
            public bool Releasing;
            public bool PausedByUs;
            public float Volume;
            public float Level;
            public float Pitch = 1f;
            public float Doppler = 1f;
        }
    }
}
