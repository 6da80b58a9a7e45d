/*
 * Plays looping engine and bow-wave sounds for a few nearby ships through a small pool of reusable
 * 3D audio sources. The Load coroutine reads the four clips once. Tick then runs every frame: it
 * checks the scene, listener and pause state, re-ranks ships every SelectInterval in Select, and
 * lets FadeAll steer each bound voice. Describe and Classify turn a ship into a Profile of clip,
 * pitch, gain and ranges. That Profile is used both to score ships in Select and to play them in
 * UpdateVoice. Voices are bound by Assign, marked Releasing when they lose their place, and freed
 * by Release once both sources fade out; their GameObjects are kept for reuse.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Audio;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using BepInEx.Logging;
using Valdaren.Shared;
using UnityEngine;

namespace SeaTraffic;

/// Engine and wash sounds for the occupied ships near the player.
///
/// Sea Traffic can have hundreds of ships alive.  A separate audio object on
/// each one would be wasteful: what matters is the handful that might
/// actually be heard.  So up to twelve of the loudest vessels are chosen
/// every quarter second and given proper 3D sources; only those play.  Every
/// other ship is silent.
internal static class ShipSounds
{
    /// <summary>
    /// Indices into Files and Clips; a Profile stores one of these, and -1 means the ship has no
    /// engine sound.
    /// </summary>
    private const int ClipCargo = 0;
    private const int ClipOutboard = 1;
    private const int ClipJetSki = 2;
    private const int ClipWash = 3;

    /// <summary>
    /// Upper bound for the MaxAudibleVessels setting; FreeVoice lets the pool reach twice this so
    /// voices can fade out while new ones start.
    /// </summary>
    internal const int MaxVessels = 12;

    /// <summary>
    /// Base names of .ogg files in data/sounds beside the plugin DLL; the order must match the Clip
    /// constants above.
    /// </summary>
    private static readonly string[] Files =
        { "cargoship", "small_outboard", "jetski", "bow_wave" };

    /// <summary>
    /// Filled by Load; a slot stays null when its file fails, and Drive then forces that source's
    /// target volume to zero.
    /// </summary>
    private static readonly AudioClip[] Clips = new AudioClip[Files.Length];
    /// <summary>
    /// Names of files that failed to load, appended to Status.
    /// </summary>
    private static readonly List<string> Missing = new();
    /// <summary>
    /// True until Load has tried every file; Tick stays inactive meanwhile.
    /// </summary>
    private static bool _loading = true;

    /// Gain applied inside a cockpit view.
    private const float CockpitGain = 0.45f;
    /// Low-pass while the camera sits in the hull looking out.
    private const float CockpitCutoff = 1100f;
    /// <summary>
    /// _master is a global fade from 0 to 1 that moves linearly over 0.3 s; _muffle is the smoothed
    /// cockpit amount used for gain and low-pass.
    /// </summary>
    private static float _master, _muffle;
    /// <summary>
    /// Unscaled time at which Select may next run.
    /// </summary>
    private static float _nextSelect;
    /// <summary>
    /// Pause flag shared by Tick, SetPaused and Drive; Drive will not stop a source while it is
    /// set.
    /// </summary>
    private static bool _paused;

    /// <summary>
    /// One looping AudioSource with its low-pass filter, plus the smoothed values that Drive steers
    /// toward their targets each frame.
    /// </summary>
    private sealed class Source
    {
        public AudioSource Audio;
        public AudioLowPassFilter LowPass;
        /// <summary>
        /// Index of the clip loaded into Audio; -1 makes the next Drive with a real clip load it
        /// fresh.
        /// </summary>
        public int Clip = -1;
        /// <summary>
        /// Smoothed gain before master scaling, approaching its target with a 0.3 s time constant.
        /// </summary>
        public float Volume;
        public float Pitch = 1f;
        /// Doppler factor smoothed on its own (shorter) time constant.
        public float Doppler = 1f;
        /// <summary>
        /// Marks sources that SetPaused paused, so only those are unpaused and Drive does not
        /// restart them with Play.
        /// </summary>
        public bool PausedByUs;
    }

    /// <summary>
    /// Pooled slot: a root GameObject with an engine source and a bow-wave source, bound to at most
    /// one ship.
    /// </summary>
    private sealed class Voice
    {
        public GameObject Root;
        public Source Engine;
        public Source Wash;
        /// <summary>
        /// Null when the slot is free for FreeVoice to hand out.
        /// </summary>
        public Ship Ship;
        /// <summary>
        /// Set by Select when the ship loses its place; UpdateVoice then fades both sources to zero
        /// and releases the slot.
        /// </summary>
        public bool Releasing;
        /// <summary>
        /// Hull distance from the last update; Status sorts by it.
        /// </summary>
        public float Distance;
        /// <summary>
        /// Per-ship pitch factor between 0.95 and 1.05, set by Assign.
        /// </summary>
        public float Jitter = 1f;
    }

    /// <summary>
    /// Grows up to MaxVessels * 2 entries; entries are never removed, only unbound.
    /// </summary>
    private static readonly List<Voice> Voices = new();
    /// <summary>
    /// Also used as the time constant of _muffle in FadeAll.
    /// </summary>
    private const float SelectInterval = 0.25f;

    /// <summary>
    /// Must be called before voices can be made: FreeVoice creates nothing while _parent is null.
    /// </summary>
    public static void Init(Transform parent) { _parent = parent; }

    private static Transform _parent;
    private static FlightSceneScript _scene;
    private static AudioListener _listener;
    /// <summary>
    /// Limits AudioListener lookups to one per second.
    /// </summary>
    private static float _nextListenerLookup;

    // ----- clips ----------------------------------------------------------

    public static IEnumerator Load(string dllPath)
    {
        // Falls back to a relative "data/sounds" path if the DLL path has no directory.
        string dir = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(dllPath) ?? "", "data", "sounds");
        for (int i = 0; i < Files.Length; i++)
        {
            string file = Files[i];
            string path = System.IO.Path.Combine(dir, file + ".ogg");
            string problem;
            // A null request comes with problem text; the file is recorded as missing and the loop
            // moves to the next clip.
            var request = OggClips.Begin(path, out problem);
            if (request == null) { Missing.Add(file); Plugin.Log.LogWarning("Ship sounds: " + problem); continue; }
            // The coroutine yields until the request finishes, so loading spreads over frames.
            yield return request.SendWebRequest();
            var clip = OggClips.End(request, path, file, out problem);
            if (clip == null) { Missing.Add(file); Plugin.Log.LogWarning("Ship sounds: " + problem); continue; }
            // Only a decoded clip is stored; its index matches the Clip constants.
            Clips[i] = clip;
            Plugin.Detail(string.Format("Ship sounds: loaded {0}.ogg ({1:0.0} s, {2} ch, {3} Hz).",
                file, clip.length, clip.channels, clip.frequency));
        }
        // Cleared even when files failed, so playback starts and the missing clips stay silent.
        _loading = false;
    }

    /// One line describing the current state.
    public static string Status
    {
        get
        {
            // The checks run in order: setting off, still loading, a reason set by Tick, then the
            // list of audible ships.
            if (!Plugin.ShipSoundsOn.Value) return "off";
            if (_loading) return "loading…";
            string why = Missing.Count > 0 ? " (missing: " + string.Join(", ", Missing) + ")" : "";
            // A non-null _state means Tick found a reason not to play; the missing-file note is
            // still appended.
            if (_state != null) return _state + why;
            var audible = new List<Voice>();
            // Bound, non-releasing voices count as audible even while their volume is still
            // rising.
            foreach (var v in Voices) if (v.Ship != null && !v.Releasing) audible.Add(v);
            if (audible.Count == 0) return "no vessels in earshot" + why;
            audible.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var names = new List<string>();
            // The nearest three are named; for example 1234 m prints as "1.2 km" and 456 m as "456
            // m", with "…" added when more are audible.
            for (int i = 0; i < Mathf.Min(3, audible.Count); i++)
            {
                float d = audible[i].Distance;
                names.Add(audible[i].Ship.DisplayName + " " +
                          (d >= 1000f ? string.Format("{0:0.0} km", d / 1000f) : string.Format("{0:0} m", d)));
            }
            return string.Format("{0} audible: {1}{2}", audible.Count, string.Join(", ", names),
                audible.Count > 3 ? "…" : "") + why;
        }
    }
    /// <summary>
    /// Shown until the first Tick replaces it.
    /// </summary>
    private static string _state = "Starting";

    // ----- per frame ------------------------------------------------------

    public static void Tick()
    {
        // Unscaled and capped at 0.1 s, so fades keep running when time scale changes and a long
        // frame hitch cannot jump them.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        var scene = FlightSceneScript.Instance;
        // A new or vanished flight scene stops every voice, clears the cached listener and its
        // velocity history, and makes selection due at once.
        if (scene != _scene)
        {
            _scene = scene;
            StopAll();
            _listener = null;
            _nextListenerLookup = 0f;
            _haveListenerPrev = false;
            _nextSelect = 0f;
        }

        // Active only with a flight scene, outside the designer, in flight, and after loading has
        // finished.
        bool active = scene != null && !InDesigner() && InFlightScene() && !_loading;

        if (!active)
        {
            // While loading _state is left null, because Status already reports loading before it
            // reads _state.
            _state = _loading ? null : scene == null ? "not in a flight" : "in the designer";
            if (Voices.Count > 0)
            {
                // Stop only when something may still sound: master above zero or any voice bound.
                if (_master > 0f || AnyPlaying()) StopAll();
            }
            return;
        }

        Vector3 listener;
        if (!ListenerPosition(out listener))
        {
            _state = "no audio listener";
            // An abort or scene change can momentarily leave no AudioListener.
            // Fade the voices out using their last positions instead of freezing
            // loops that would otherwise resume as stale sounds later.
            FadeAll(dt, 0f, false, Vector3.zero);
            return;
        }

        _paused = PauseManager.Paused;
        bool enabled = Plugin.ShipSoundsOn.Value && Plugin.Enabled.Value;
        // The master fade aims at 1 only when both settings are on and the game is not paused.
        float target = enabled && !_paused ? 1f : 0f;
        // A null _state lets Status list the audible ships.
        _state = !enabled ? "off" : _paused ? "paused" : null;

        // Listener velocity, for Doppler on both ends.
        Vector3 absolute = listener + FloatingOrigin();
        // Uses scaled delta time, so while game time is stopped only the position is recorded.
        UpdateListenerVelocity(absolute, Time.deltaTime);

        // While paused the timer still advances but Select is skipped, so the chosen ships stay
        // bound.
        if (enabled && Time.unscaledTime >= _nextSelect)
        {
            _nextSelect = Time.unscaledTime + SelectInterval;
            if (!_paused) Select(listener);
        }
        else if (!enabled)
        {
            // Turning sounds off marks every bound voice Releasing, so UpdateVoice fades each one
            // and then frees it.
            foreach (var v in Voices) if (v.Ship != null) v.Releasing = true;
        }

        FadeAll(dt, target, _paused, listener);
    }

    /// <summary>
    /// Checks only whether a voice is bound, not whether its source is playing.
    /// </summary>
    private static bool AnyPlaying()
    {
        foreach (var v in Voices)
            if (v.Ship != null) return true;
        return false;
    }

    private static void FadeAll(float dt, float target, bool paused, Vector3 listener)
    {
        // Linear fade: 0.3 s from silence to full.
        _master = Mathf.MoveTowards(_master, target, dt / 0.3f);
        // The muffle follows the cockpit amount over 0.25 s and returns to 0 when ship sounds are
        // switched off.
        _muffle = Mathf.MoveTowards(_muffle,
            Plugin.ShipSoundsOn.Value ? CockpitAmount() : 0f, dt / SelectInterval);
        // Sources are paused only after master has faded out, so a pause fades first instead of
        // cutting.
        SetPaused(paused && _master <= 0.0005f);
        // While paused and silent, voices are not updated at all.
        if (_paused && _master <= 0.0005f) return;
        bool water = Underwater();
        float cockpitGain = Mathf.Lerp(1f, CockpitGain, _muffle);
        // The square root makes the filter close faster than the gain drops; at muffle 0.25 the
        // cutoff is 11550 Hz while the gain is 0.8625.
        float cockpitCutoff = Mathf.Lerp(22000f, CockpitCutoff, Mathf.Pow(_muffle, 0.5f));
        float volumeSetting = Plugin.ShipSoundsVolume.Value;
        // Underwater the level is halved and the cutoff ceiling drops to 500 Hz.
        float master = _master * cockpitGain * (water ? 0.5f : 1f);
        float ceiling = Mathf.Min(cockpitCutoff, water ? 500f : 22000f);
        for (int i = 0; i < Voices.Count; i++)
        {
            var v = Voices[i];
            // An unbound voice whose source still plays is released again to stop it.
            if (v.Ship == null)
            {
                if (v.Engine.Audio != null && (v.Engine.Audio.isPlaying || v.Wash.Audio.isPlaying)) Release(v);
                continue;
            }
            // A failing voice is reported and released, so one broken ship does not stop the
            // others.
            try { UpdateVoice(v, dt, listener, master, volumeSetting, ceiling); }
            catch (System.Exception ex)
            {
                Errors.Report("ship-sound-voice", "A ship sound failed", ex, LogLevel.Warning);
                Release(v);
            }
        }
    }

    private static void UpdateVoice(Voice v, float dt, Vector3 listener,
        float master, float volumeSetting, float ceiling)
    {
        // The Profile is rebuilt every frame, so changes in speed, docking or sinking are heard at
        // once.
        var ship = v.Ship;
        var p = Describe(ship);
        var t = ship.transform;
        // Both sources sit 2 m above the hull line, at the engine and bow offsets from Describe.
        Vector3 up = Vector3.up * 2f;
        Vector3 enginePos = t.position + t.forward * p.EngineZ + up;
        Vector3 bowPos = t.position + t.forward * p.BowZ + up;
        v.Engine.Audio.transform.position = enginePos;
        v.Wash.Audio.transform.position = bowPos;
        // Measured to the hull centre line, not to either source; Status reads it.
        v.Distance = HullDistance(ship, listener);

        // Horizontal velocity: the ship's 2D Forward is mapped to world x and z, then scaled by
        // Speed.
        Vector3 shipVelocity = new Vector3(ship.Forward.x, 0f, ship.Forward.y) * ship.Speed;
        float length = ship.Shape.Length;

        // Engine / propellers / jet drive.
        float engineDistance = Vector3.Distance(enginePos, listener);
        // Engine gain is zero while releasing or when the Profile has no engine clip, for example
        // when sinking or under sail.
        float engineGain = v.Releasing || p.Clip < 0
            ? 0f : p.Gain * DistanceGain(engineDistance, p.Ref, p.Range) * volumeSetting;
        Drive(v.Engine, p.Clip, engineGain, p.Pitch * v.Jitter, dt,
            listener, shipVelocity, engineDistance, Mathf.Min(p.MaxCutoff, ceiling),
            master, length);

        // Bow wave: the same shape of sound placed at the bow, distance
        // weighted and independent of the engine clip.
        float washDistance = Vector3.Distance(bowPos, listener);
        // The bow wave uses its own reference and range, measured from the bow position.
        float washGain = v.Releasing || p.WashGain <= 0f ? 0f :
            p.WashGain * DistanceGain(washDistance, p.WashRef, p.WashRange) * volumeSetting;
        Drive(v.Wash, ClipWash, washGain, p.WashPitch * v.Jitter, dt,
            listener, shipVelocity, washDistance, ceiling, master, length);

        // The slot is freed only after both smoothed volumes drop below 0.001, so a fade-out is
        // never cut short.
        if (v.Releasing && v.Engine.Volume <= 0.001f && v.Wash.Volume <= 0.001f)
            Release(v);
    }

    /// Apply clip, gain, pitch, Doppler and filter/pan to one source.
    private static void Drive(Source s, int clip, float target, float pitch,
        float dt, Vector3 listener, Vector3 shipVelocity, float distance,
        float ceiling, float master, float length)
    {
        // A source whose AudioSource has been destroyed is skipped.
        if (s.Audio == null) return;
        var clipRef = clip >= 0 ? Clips[clip] : null;
        // A missing clip fades the source out.
        if (clipRef == null) target = 0f;

        // Swap clips only when silent, so nothing pops.
        if (s.Clip != clip && clipRef != null)
        {
            if (s.Volume <= 0.002f || s.Audio.clip == null)
            {
                s.Audio.Stop(); s.Audio.clip = clipRef; s.Clip = clip;
                s.Volume = 0f; s.Pitch = pitch;
            }
            else target = 0f;
        }

        // Frame-rate independent smoothing: at dt 0.1 s, 1 - exp(-1/3) closes about 28% of the
        // gap.
        s.Volume = Mathf.Lerp(s.Volume, target, 1f - Mathf.Exp(-dt / 0.3f));
        // Snaps to zero so the Stop branch below can fire.
        if (target <= 0f && s.Volume < 0.001f) s.Volume = 0f;
        s.Pitch = Mathf.Lerp(s.Pitch, pitch, 1f - Mathf.Exp(-dt / 0.8f));

        // Doppler: compare how fast each happens to be moving towards the
        // other along the line between them.
        Vector3 towards = s.Audio.transform.position - listener;
        // Direction from listener to source; if they coincide, forward is used instead of
        // normalizing a zero vector.
        towards = towards.sqrMagnitude > 1e-4f ? towards.normalized : Vector3.forward;
        float listenerRadial = Vector3.Dot(_listenerVelocity, towards);
        float shipRadial = Vector3.Dot(shipVelocity, towards);
        // With towards pointing from listener to source, a ship heading straight at the listener
        // at 20 m/s gives a radial of -20 and a factor of 343/333, about 1.03; a listener closing
        // in raises the numerator instead.
        float factor = (SpeedOfSound + DopplerAmount * listenerRadial) / (SpeedOfSound + DopplerAmount * shipRadial);
        // Limited to 0.85 to 1.2.
        factor = Mathf.Clamp(factor, DopplerMin, DopplerMax);
        // Smoothed over 0.15 s, faster than the 0.8 s pitch smoothing.
        s.Doppler = Mathf.Lerp(s.Doppler, factor, 1f - Mathf.Exp(-dt / 0.15f));

        // The final pitch is clamped to 0.3 to 3.
        s.Audio.pitch = Mathf.Clamp(s.Pitch * s.Doppler, 0.3f, 3f);

        // Frequency-dependent attenuation: distant sound loses its high end.
        float cutoff = Mathf.Clamp(22000f * Mathf.Exp(-distance / 700f), 900f, 22000f);
        // The profile, cockpit and underwater ceiling can lower the cutoff further.
        s.LowPass.cutoffFrequency = Mathf.Clamp(Mathf.Min(cutoff, ceiling), 10f, 22000f);

        // Size: a long hull reads as a source, not a single point.
        float angular = length / Mathf.Max(distance, 1f);
        // For example, a 200 m hull at 100 m gives 120 degrees, and at 1000 m it gives 12 degrees.
        s.Audio.spread = Mathf.Lerp(0f, 120f, Mathf.Clamp01(angular * 0.5f));

        // All distance attenuation comes from DistanceGain, since the sources' own rolloff is set
        // so far out that it has no effect.
        float v = Mathf.Clamp01(s.Volume * master);
        s.Audio.volume = v;
        if (v > 0.0005f)
        {
            // Each start uses a random offset up to one second before the clip ends, so voices
            // sharing a clip do not play in step; sources that SetPaused paused are left alone.
            if (!s.Audio.isPlaying && !s.PausedByUs && s.Audio.clip != null)
            {
                s.Audio.time = Random.Range(0f, Mathf.Max(0f, s.Audio.clip.length - 1f));
                s.Audio.Play();
            }
        }
        else if (s.Volume <= 0f && s.Audio.isPlaying && !_paused) s.Audio.Stop();
    }

    /// <summary>
    /// Full gain within reference, 1/d beyond it, and a smoothstep fade over the last 30% of range;
    /// with ref 60, range 1800 and d 1500 the result is 0.04 × 0.583 ≈ 0.023.
    /// </summary>
    private static float DistanceGain(float d, float reference, float range)
    {
        if (d >= range) return 0f;
        float rolloff = reference / Mathf.Max(d, reference);
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(range * 0.7f, range, d));
        return rolloff * fade;
    }

    // ----- which ships speak ------------------------------------------------

    private struct Candidate { public Ship Ship; public float Score; public float Distance; }
    /// <summary>
    /// Reused each selection instead of allocated.
    /// </summary>
    private static readonly List<Candidate> Candidates = new();
    private static readonly HashSet<Ship> Selected = new();

    /// <summary>
    /// Each ship is scored by the louder of its engine and wash gain at its hull distance, ignoring
    /// the volume setting, so the choice follows what would be heard.
    /// </summary>
    private static void Select(Vector3 listener)
    {
        Candidates.Clear();
        var all = Ship.All;
        for (int i = 0; i < all.Count; i++)
        {
            var s = all[i];
            // Destroyed or inactive ships are skipped.
            if (s == null || !s.isActiveAndEnabled) continue;
            var p = Describe(s);
            float d = HullDistance(s, listener);
            float gain = 0f;
            if (p.Clip >= 0 && d < p.Range) gain = p.Gain * DistanceGain(d, p.Ref, p.Range);
            if (p.WashGain > 0f && d < p.WashRange)
                gain = Mathf.Max(gain, p.WashGain * DistanceGain(d, p.WashRef, p.WashRange));
            // Ships scoring 0.002 or less are never candidates.
            if (gain <= 0.002f) continue;
            // Hysteresis: give the voices already speaking a small advantage
            // so two ships at similar ranges do not swap every quarter second.
            if (HasVoice(s)) gain *= 1.5f;
            Candidates.Add(new Candidate { Ship = s, Score = gain, Distance = d });
        }
        Candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
        // A setting of 0 selects nothing, so every bound voice is released.
        int count = Mathf.Clamp(Plugin.MaxAudibleVessels.Value, 0, MaxVessels);
        Selected.Clear();
        for (int i = 0; i < Candidates.Count && i < count; i++)
            Selected.Add(Candidates[i].Ship);

        // Release what is no longer heard, then assign the winners.
        int active = 0;
        foreach (var v in Voices)
        {
            if (v.Ship == null) continue;
            // A ship that is selected again clears its Releasing flag and keeps its voice without
            // a restart.
            v.Releasing = !Selected.Contains(v.Ship);
            if (!v.Releasing) active++;
        }
        foreach (var s in Selected)
        {
            if (HasVoice(s)) continue;
            // Only non-releasing voices count, so new assignments never push active voices above
            // the limit.
            if (active >= count) break;
            var v = FreeVoice();
            // FreeVoice returns null when the pool is full and every slot is bound; the remaining
            // winners wait for a later selection.
            if (v == null) break;
            Assign(v, s);
            active++;
        }
    }

    private static bool HasVoice(Ship ship)
    {
        foreach (var v in Voices) if (v.Ship == ship) return true;
        return false;
    }

    private static Voice FreeVoice()
    {
        // Unbound slots are reused first.
        foreach (var v in Voices)
            if (v.Ship == null && v.Root != null) return v;
        // The cap of twice the vessel limit leaves room for fading voices alongside new ones.
        if (Voices.Count >= MaxVessels * 2 || _parent == null) return null;

        var voice = new Voice();
        voice.Root = new GameObject("SeaTrafficShipSound" + Voices.Count);
        voice.Root.transform.SetParent(_parent, false);
        // In Unity a lower priority number wins, so engines are kept over bow waves when voices
        // run short.
        voice.Engine = MakeSource(voice.Root.transform, "Engine", 150);
        voice.Wash = MakeSource(voice.Root.transform, "BowWave", 170);
        Voices.Add(voice);
        return voice;
    }

    private static Source MakeSource(Transform parent, string name, int priority)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.loop = true;
        // Fully 3D, so the engine pans and positions the source.
        a.spatialBlend = 1f;
        // Drive Doppler ourselves.
        a.dopplerLevel = 0f;
        a.priority = priority;
        a.rolloffMode = AudioRolloffMode.Linear;
        // With linear rolloff and a minimum distance of 50 km, Unity does not attenuate at these
        // ranges; DistanceGain does that instead.
        a.minDistance = 50000f; a.maxDistance = 100000f;
        // Reverb zones are bypassed.
        a.bypassReverbZones = true;
        a.volume = 0f;
        var f = go.AddComponent<AudioLowPassFilter>();
        f.cutoffFrequency = 22000f;
        return new Source { Audio = a, LowPass = f };
    }

    private static void Assign(Voice v, Ship ship)
    {
        v.Ship = ship;
        v.Releasing = false;
        // Seeded from the instance ID, so a ship gets the same jitter each time it is reassigned.
        var rng = new System.Random(ship.GetInstanceID());
        v.Jitter = 0.95f + (float)rng.NextDouble() * 0.1f;   // never two identical boats
        foreach (var s in new[] { v.Engine, v.Wash })
        {
            if (s.Audio != null) s.Audio.Stop();
            // Clip -1 makes Drive load the clip fresh, and volume starts from zero.
            s.Volume = 0f; s.Clip = -1; s.Doppler = 1f; s.PausedByUs = false;
        }
    }

    private static void Release(Voice v)
    {
        // The slot becomes free; its GameObjects stay for reuse.
        v.Ship = null;
        v.Releasing = false;
        foreach (var s in new[] { v.Engine, v.Wash })
        {
            if (s.Audio != null) { s.Audio.Stop(); s.Audio.volume = 0f; }
            s.Volume = 0f; s.PausedByUs = false;
        }
    }

    public static void StopAll()
    {
        foreach (var v in Voices) Release(v);
        // Master restarts at 0 so the next start fades in.
        _master = 0f; _paused = false;
    }

    /// <summary>
    /// Acts only on a change; it pauses playing sources and resumes only those it paused itself.
    /// </summary>
    private static void SetPaused(bool paused)
    {
        if (paused == _paused) return;
        _paused = paused;
        foreach (var v in Voices)
            foreach (var s in new[] { v.Engine, v.Wash })
            {
                if (s.Audio == null) continue;
                if (paused && s.Audio.isPlaying) { s.Audio.Pause(); s.PausedByUs = true; }
                else if (!paused && s.PausedByUs) { s.Audio.UnPause(); s.PausedByUs = false; }
            }
    }

    // ----- classification ---------------------------------------------------

    /// The distance from the listener to the nearest point on the hull's
    /// centre line.
    private static float HullDistance(Ship ship, Vector3 listener)
    {
        var t = ship.transform;
        var shape = ship.Shape;
        // Projects the listener onto the stern-to-bow segment; with stern at -100, bow at +100 and
        // the listener 30 m abeam at z 50, the fraction is 0.75 and the distance is 30 m. A
        // near-zero segment uses its midpoint.
        Vector3 stern = t.position + t.forward * shape.SternZ;
        Vector3 segment = t.position + t.forward * shape.BowZ - stern;
        float fraction = segment.sqrMagnitude > 0.001f
            ? Mathf.Clamp01(Vector3.Dot(listener - stern, segment) / segment.sqrMagnitude)
            : 0.5f;
        return Vector3.Distance(stern + segment * fraction, listener);
    }

    private enum Hull
    {
        Cargo, Carrier, Destroyer, Ferry, Tug, Fishing, Yacht, Speedboat, Sailboat, JetSki, AttackBoat
    }

    /// <summary>
    /// Boat kinds not listed in the switch fall through to the fleet and model checks below.
    /// </summary>
    private static Hull Classify(Ship ship)
    {
        // Civilian boats know their own kind; fleet ships are classified by
        // their fleet, then by model name and length.
        if (ship.Pilot is Boat boat)
        {
            switch (boat.Kind)
            {
                case BoatKind.Ferry: return Hull.Ferry;
                case BoatKind.Tug: return Hull.Tug;
                case BoatKind.FishingBoat: return Hull.Fishing;
                case BoatKind.Yacht: return Hull.Yacht;
                case BoatKind.Speedboat: return Hull.Speedboat;
                case BoatKind.JetSki: return Hull.JetSki;
                case BoatKind.Sailboat: return Hull.Sailboat;
            }
        }
        string m = ship.Model ?? "";
        if (ship.Fleet != null)
        {
            switch (ship.Fleet.Kind)
            {
                case FleetKind.Cargo:
                    // Cargo-fleet hulls shorter than 60 m sound like yachts.
                    return ship.Shape.Length < 60f ? Hull.Yacht : Hull.Cargo;
                case FleetKind.AttackSquadron: return Hull.AttackBoat;
                case FleetKind.CarrierGroup:
                    if (IsCarrier(m)) return Hull.Carrier;
                    // A patrol model inside a carrier group sounds like an attack boat.
                    if (m == ShipFactory.PatrolModel) return Hull.AttackBoat;
                    return Hull.Destroyer;
            }
        }
        // Reached when there is no fleet or the fleet kind is not handled above.
        if (m == ShipFactory.CargoModel) return Hull.Cargo;
        if (m == ShipFactory.TugModel) return Hull.Tug;
        if (m == ShipFactory.YachtModel) return Hull.Yacht;
        if (m == ShipFactory.PatrolModel) return Hull.AttackBoat;
        if (IsCarrier(m)) return Hull.Carrier;
        // Case-insensitive substring matches.
        if (m.IndexOf("Destroyer", System.StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("Sub", System.StringComparison.OrdinalIgnoreCase) >= 0) return Hull.Destroyer;
        // Final fallback by length alone, split at 80 m.
        return ship.Shape.Length < 80f ? Hull.Yacht : Hull.Cargo;
    }

    private static bool IsCarrier(string model)
    {
        return model.IndexOf("Carrier", System.StringComparison.OrdinalIgnoreCase) >= 0
            || model.IndexOf("USSTiny", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// What a ship of this hull sounds like at a given speed and mode.
    private struct Profile
    {
        /// <summary>
        /// Clip -1 means no engine; Ref is the distance of full gain, Range the distance of
        /// silence, MaxCutoff a low-pass cap; the Wash fields do the same for the bow wave, where
        /// WashGain 0 means none; EngineZ and BowZ are offsets along forward.
        /// </summary>
        public int Clip;
        public float Pitch, Gain, Ref, Range, MaxCutoff;
        public float WashPitch, WashGain, WashRef, WashRange;
        public float EngineZ, BowZ;
    }

    private static Profile Describe(Ship ship)
    {
        var shape = ship.Shape;
        // Lengths are treated as at least 3 m.
        float length = Mathf.Max(3f, shape.Length);
        var hull = Classify(ship);
        bool docked = ship.Docked;
        bool sinking = ship.Sinking;
        float speed = ship.Speed;
        // Speeds of 0.3 or less count as stopped.
        bool moving = speed > 0.3f;
        // A cruise speed of 1 or less is replaced by 10 so the ratio stays finite.
        float cruise = ship.Cruise > 1f ? ship.Cruise : 10f;
        float speedFraction = Mathf.Clamp(speed / cruise, 0f, 1.3f);

        var p = new Profile { Clip = -1, MaxCutoff = 22000f,
            EngineZ = shape.SternZ * 0.75f, BowZ = shape.BowZ * 0.7f };
        switch (hull)
        {
            case Hull.Cargo: case Hull.Carrier: case Hull.Destroyer: case Hull.Ferry:
            {
                // 0 at 80 m or less, 1 at 700 m or more; a 390 m cargo ship gets size 0.5 and a
                // base pitch of 0.85.
                float size = Mathf.InverseLerp(80f, 700f, length);
                // Large hulls share one engine recording; size lowers its
                // pitch, and each kind has its own level and range.
                float namePitch, nameGain, nameRange;
                switch (hull)
                {
                    case Hull.Destroyer:
                        // A destroyer drops from 1.15 at 100 m to 1.05 at 220 m.
                        namePitch = Mathf.Lerp(1.15f, 1.05f,
                            Mathf.InverseLerp(100f, 220f, length));
                        nameGain = 0.85f; nameRange = 1500f; break;
                    case Hull.Carrier:
                        namePitch = Mathf.Lerp(1.0f, 0.7f, size) * 0.95f;
                        nameGain = 1.0f; nameRange = 2000f; break;
                    case Hull.Ferry:
                        namePitch = Mathf.Lerp(1.0f, 0.7f, size);
                        nameGain = 0.7f; nameRange = 1200f; break;
                    default:
                        namePitch = Mathf.Lerp(1.0f, 0.7f, size);
                        nameGain = 0.9f; nameRange = 1800f; break;
                }
                p.Clip = ClipCargo;
                // A destroyer uses a fixed 90 m reference; other large hulls range from 60 m at 80
                // m length to 200 m at 900 m.
                p.Ref = hull == Hull.Destroyer ? 90f : Mathf.Lerp(60f, 200f, Mathf.InverseLerp(80f, 900f, length));
                float movementPitch = hull == Hull.Destroyer
                    ? Mathf.Lerp(0.85f, 1.10f, speedFraction)
                    : Mathf.Lerp(0.85f, 1.05f, speedFraction);
                // Docked: low, quiet, short range, and dulled to 900 Hz.
                if (docked)
                {
                    p.Pitch = namePitch * 0.80f; p.Gain = nameGain * 0.18f;
                    p.Range = 400f; p.Ref = Mathf.Min(p.Ref, 60f);
                    p.MaxCutoff = 900f;
                }
                else if (!moving)
                {
                    p.Pitch = namePitch * 0.82f; p.Gain = nameGain * 0.30f;
                    p.Range = nameRange * 0.4f;
                    p.MaxCutoff = 2500f;
                }
                else
                {
                    // For example, a cargo ship at half its cruise speed gets movement pitch 0.95
                    // and gain 0.9 × 0.725 ≈ 0.65.
                    p.Pitch = namePitch * movementPitch;
                    p.Gain = nameGain * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(speedFraction));
                    p.Range = nameRange;
                }
                break;
            }
            case Hull.JetSki:
                p.Clip = ClipJetSki;
                p.Ref = 15f; p.Range = 500f;
                // A stopped ski idles low and quietly and carries only a short way.
                p.Pitch = moving ? Mathf.Lerp(0.7f, 1.18f, speedFraction) : 0.65f;
                p.Gain = moving ? 0.7f * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(speedFraction)) : 0.12f;
                if (!moving) p.Range = 200f;
                // A docked ski keeps no engine sound.
                if (docked) p.Clip = -1;
                break;
            default:
            {
                // A sailboat under sail, and any docked small boat, keeps Clip -1 and has no
                // engine.
                bool sail = hull == Hull.Sailboat
                    && !(ship.Pilot is Boat b && b.Motoring);
                if (!docked && !sail)
                {
                    // Size runs from 6 m to 35 m, taking pitch from 1.15 down to 0.78.
                    float size = Mathf.InverseLerp(6f, 35f, length);
                    // Small boats share one outboard recording; the hull's
                    // size sets its pitch and the kind of boat its level.
                    float hullPitch = Mathf.Lerp(1.15f, 0.78f, size);
                    float nameGain;
                    switch (hull)
                    {
                        case Hull.Tug: nameGain = 0.75f; break;
                        case Hull.Fishing: nameGain = 0.65f; break;
                        case Hull.Speedboat: nameGain = 0.7f; break;
                        case Hull.Sailboat: nameGain = 0.4f; break;
                        case Hull.AttackBoat: nameGain = 0.9f; break;
                        default: nameGain = 0.6f; break;
                    }
                    p.Clip = ClipOutboard;
                    p.Ref = Mathf.Lerp(15f, 40f, size);
                    p.Range = hull == Hull.Tug ? 600f : 500f;
                    if (hull == Hull.AttackBoat)
                    {
                        // Attack boat: its engines run well above a cruising
                        // outboard and carry further.
                        hullPitch = 1.3f * Mathf.Lerp(1f, 0.85f, Mathf.InverseLerp(20f, 120f, length));
                        p.Ref = Mathf.Lerp(30f, 70f, Mathf.InverseLerp(20f, 120f, length));
                        p.Range = 900f;
                    }
                    if (moving)
                    {
                        p.Pitch = hullPitch * Mathf.Lerp(0.72f, 1.12f, speedFraction);
                        p.Gain = nameGain * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(speedFraction));
                        // Planing boats lift and their revs build as speed
                        // passes the hull's drag hump.
                        if (hull == Hull.Speedboat)
                        {
                            // 0 below 0.8 × PlaneSpeed and 1 at 1.2 × PlaneSpeed; with PlaneSpeed
                            // 10 and speed 10 the result is 0.5, so pitch rises 4% and gain 17.5%.
                            // The Max keeps the divisor at least 1.
                            float plane = Mathf.Clamp01((speed - ship.PlaneSpeed * 0.8f)
                                / Mathf.Max(1f, ship.PlaneSpeed * 0.4f));
                            p.Pitch *= 1f + 0.08f * plane;
                            p.Gain *= 1f + 0.35f * plane;
                        }
                    }
                    else
                    {
                        // Idling: low pitch, 20% level, 250 m range.
                        p.Pitch = hullPitch * 0.70f; p.Gain = nameGain * 0.2f;
                        p.Range = 250f;
                    }
                }
                break;
            }
        }
        // A sinking ship loses its engine but keeps its bow wave while it still moves.
        if (sinking) p.Clip = -1;

        // Bow wave: its own source at the bow, independent of the machinery.
        // Louder and lower with size.
        if (!docked && speed > 0.5f)
        {
            // The full-wash speed rises from 6 m/s for small hulls to 25 m/s at 300 m; a 150 m
            // hull at 7.7 m/s gives wash ≈ 0.43 and WashGain ≈ 0.24.
            float size = Mathf.InverseLerp(5f, 300f, length);
            float roar = Mathf.Lerp(6f, 25f, size);
            float wash = Mathf.Pow(Mathf.Clamp01(speed / roar), 1.2f);
            p.WashGain = 0.65f * wash * Mathf.Lerp(0.6f, 1.1f, size);
            p.WashPitch = Mathf.Lerp(1.2f, 0.75f, Mathf.InverseLerp(5f, 400f, length))
                * Mathf.Lerp(0.9f, 1.05f, wash);
            // The reference is 40% of length, kept between 8 and 120 m; the range is 150 m plus
            // half the length, kept between 200 and 450 m.
            p.WashRef = Mathf.Clamp(length * 0.4f, 8f, 120f);
            p.WashRange = Mathf.Clamp(150f + length * 0.5f, 200f, 450f);
        }
        return p;
    }

    // ----- listener ---------------------------------------------------------

    private static bool _haveListenerPrev;
    /// <summary>
    /// Previous absolute listener position and its smoothed velocity, used by Drive for Doppler.
    /// </summary>
    private static Vector3 _listenerAbsPrev, _listenerVelocity;
    /// <summary>
    /// Any jump faster than this is treated as a teleport, not as motion.
    /// </summary>
    private const float TeleportSpeed = 1500f;

    private static void UpdateListenerVelocity(Vector3 absolute, float dt)
    {
        // The first sample, or a frame with no game time, only records the position.
        if (!_haveListenerPrev || dt <= 1e-5f)
        {
            if (!_haveListenerPrev) _listenerVelocity = Vector3.zero;
            _listenerAbsPrev = absolute; _haveListenerPrev = true;
            return;
        }
        var v = (absolute - _listenerAbsPrev) / dt;
        _listenerAbsPrev = absolute;
        // A teleport zeroes the velocity, so no Doppler spike is heard.
        if (v.magnitude > TeleportSpeed) { _listenerVelocity = Vector3.zero; return; }
        // Smoothed with a 0.2 s time constant.
        _listenerVelocity = Vector3.Lerp(_listenerVelocity, v, 1f - Mathf.Exp(-dt / 0.2f));
    }

    private static Vector3 FloatingOrigin()
    {
        // Any error counts as no offset.
        try { return GameWorld.Instance != null ? GameWorld.Instance.FloatingOriginOffset : Vector3.zero; }
        catch (System.Exception) { return Vector3.zero; }
    }

    /// <summary>
    /// Uses the cached listener, looked up at most once a second, and falls back to the main
    /// camera; it returns false only when neither exists.
    /// </summary>
    private static bool ListenerPosition(out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            if (_listener == null || !_listener.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= _nextListenerLookup)
                {
                    _nextListenerLookup = Time.unscaledTime + 1f;
                    _listener = PitchbyDistance.ActiveAudioListener;
                }
            }
            // The camera can be replaced between lookups; drop a listener
            // that is no longer active rather than use a stale position.
            if (_listener != null && !_listener.isActiveAndEnabled) _listener = null;
            if (_listener != null) { position = _listener.transform.position; return true; }
        }
        catch (System.Exception) { }
        var cam = Camera.main;
        if (cam == null) return false;
        position = cam.transform.position; return true;
    }

    private static bool InFlightScene()
    {
        // A missing answer is treated as "in flight".
        try { return Game.Instance?.SceneManager?.InFlightScene ?? true; }
        catch (System.Exception) { return true; }
    }

    private static bool InDesigner()
    {
        // An error counts as not in the designer.
        try { return AudioMixing.IsInDesigner; } catch (System.Exception) { return false; }
    }

    private static bool Underwater()
    {
        // An error counts as above water.
        try { return AudioMixing.IsUnderwater; } catch (System.Exception) { return false; }
    }

    private static float CockpitAmount()
    {
        // 0 outside, approaching 1 in-cockpit.
        try
        {
            // The camera controller's value is preferred; AudioMixing is used when there is no
            // controller, and any error gives 0.
            var controller = CameraManagerScript.Instance != null
                ? CameraManagerScript.Instance.Controller : null;
            if (controller != null) return Mathf.Clamp01(controller.IsCockpitAudio);
            return Mathf.Clamp01(AudioMixing.IsInCockpit);
        }
        catch (System.Exception) { return 0f; }
    }

    // ----- constant -----------------------------------------------------------

    private const float SpeedOfSound = 343f;
    /// <summary>
    /// Doppler is applied at half strength of a real source and listener.
    /// </summary>
    private const float DopplerAmount = 0.5f;
    private const float DopplerMin = 0.85f;
    /// <summary>
    /// Keeps fast motion from bending pitch past -15% or +20%.
    /// </summary>
    private const float DopplerMax = 1.2f;
}
