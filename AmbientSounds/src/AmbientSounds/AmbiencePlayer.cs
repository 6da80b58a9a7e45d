/*
 * Mixes looping background beds and a small pool of one-shot voices, using Unity AudioSources that
 * the constructor creates once under the given parent. Callers set per-bed volume, pitch and
 * easing targets, and start one-shots that are either placed toward a direction from the listener
 * or attached to a ship Transform. Tick runs each frame: it eases the shared master and muffle
 * levels and every bed toward their targets, and it moves, fades and retires voices. Master and
 * muffle scale every source's volume, and muffle also pulls every low-pass cutoff toward the
 * cockpit value. Pausing happens only once the master level has faded to near silence, and StopAll
 * returns everything to silence.
 */
using System.Collections.Generic;
using Valdaren.Shared;
using UnityEngine;
namespace AmbientSounds
{
internal class AmbiencePlayer
{
    /// <summary>
    /// One bed slot per value of the Bed enum; every bed method indexes this array by casting the
    /// Bed to int.
    /// </summary>
    public static readonly int BedCount = System.Enum.GetValues(typeof(Bed)).Length;
    private const int VoiceCount = 4;
    /// <summary>
    /// Distance in world units at which direction-based voices sit from the listener, re-applied
    /// each Tick.
    /// </summary>
    private const float VoiceOffset = 25f;
    /// <summary>
    /// Default easing time constant in seconds for bed volume; SetSmoothing replaces it per bed.
    /// </summary>
    private const float BedSmoothing = 2.5f;
    private const float PitchSmoothing = 1f;
    private class BedState
    {
        public AudioSource Source;
        public AudioLowPassFilter LowPass;
        public float Volume, Target;
        /// <summary>
        /// Set only when SetPaused paused this source, so unpausing resumes just those sources, and
        /// Tick won't call Play on a source that is merely paused.
        /// </summary>
        public bool PausedByUs;
        public float Pitch = 1f, PitchTarget = 1f, Smoothing = BedSmoothing;
        /// <summary>
        /// Last values written to the source and the filter; -1 guarantees that the first Tick
        /// writes both.
        /// </summary>
        public float WrittenVolume = -1f, WrittenCutoff = -1f;
    }
    private class Voice
    {
        public AudioSource Source;
        public AudioLowPassFilter LowPass;
        public Vector3 Direction;
        /// <summary>
        /// Started is the unscaled time of Start, used to choose which voice to steal; Length is
        /// real playback seconds after pitch, and Elapsed counts up toward it.
        /// </summary>
        public float Volume, Cutoff, Started, Length, FadeIn, FadeOut, Elapsed;
        public string Label;
        /// <summary>
        /// Test voices ignore the master level, and they keep playing and advancing while paused.
        /// </summary>
        public bool Active, PausedByUs, Test;
        public bool AtShip;
        public Transform Follow;
        public Vector3 FollowOffset, Position;
        public float FullDistance;
        /// <summary>
        /// Neutral values for direction voices; ApplyVoice recomputes both for ship voices.
        /// </summary>
        public float DistanceGain = 1f, DistanceCutoff = 22000f;
    }
    private readonly BedState[] _beds = new BedState[BedCount];
    private readonly List<Voice> _voices = new List<Voice>();
    private float _master, _muffle;
    private bool _paused;
    private Vector3 _listener;
    public AmbiencePlayer(Transform parent)
    {
        // Beds are flat (spatialBlend 0), looping and silent; Tick starts them once their volume
        // rises.
        for (int i = 0; i < BedCount; i++)
        {
            var go = new GameObject("AmbienceBed_" + ((Bed)i));
            go.transform.SetParent(parent, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 64;
            source.bypassReverbZones = true;
            source.volume = 0f;
            var filter = go.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 22000f;
            _beds[i] = new BedState { Source = source, LowPass = filter };
        }
        // Voices are part 3D with linear rolloff; both play methods rewrite the distance settings,
        // because any voice may serve either kind.
        for (int i = 0; i < VoiceCount; i++)
        {
            var go = new GameObject("AmbienceVoice" + i);
            go.transform.SetParent(parent, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.dopplerLevel = 0f;
            source.priority = 96;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 500f;
            source.maxDistance = 1000f;
            source.spatialBlend = 0.7f;
            source.spread = 60f;
            source.bypassReverbZones = true;
            var filter = go.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 22000f;
            _voices.Add(new Voice { Source = source, LowPass = filter });
        }
    }
    /// <summary>
    /// Zeroing Volume makes the new clip ease in from silence toward the bed's existing Target once
    /// Tick starts it.
    /// </summary>
    public void SetClip(Bed bed, AudioClip clip)
    {
        var b = _beds[(int)bed];
        if (b.Source == null) return;
        b.Source.Stop();
        b.Source.clip = clip;
        b.Volume = 0f;
    }
    public void SetTarget(Bed bed, float volume) { _beds[(int)bed].Target = Mathf.Clamp01(volume); }
    /// <summary>
    /// Plays the bed a little faster or slower, easing there over about a second.
    /// </summary>
    public void SetPitch(Bed bed, float pitch) { _beds[(int)bed].PitchTarget = Mathf.Clamp(pitch, 0.5f, 2f); }
    /// <summary>
    /// The 0.1 second floor keeps Tick's easing step from dividing by zero.
    /// </summary>
    public void SetSmoothing(Bed bed, float seconds) { _beds[(int)bed].Smoothing = Mathf.Max(0.1f, seconds); }
    public float Current(Bed bed) { return _beds[(int)bed].Volume; }
    public float Target(Bed bed) { return _beds[(int)bed].Target; }
    /// <summary>What the mixer thinks it is playing right now.</summary>
    public IEnumerable<(string Label, float Volume)> PlayingVoices()
    {
        // Reports base volume times envelope times distance gain, leaving out the master and
        // cockpit factors.
        foreach (var v in _voices)
            if (v.Active) yield return (v.Label, v.Volume * Envelope(v) * v.DistanceGain);
    }
    /// <summary>
    /// One playback, in the world, a little way from the listener in the given direction. Overlapping calls play
    /// over one another, up to the number of voices.
    /// </summary>
    public bool PlayOneShot(string label, AudioClip clip, float start, float length, float volume, float cutoff,
        Vector3 direction, Vector3 listener, bool test, float fadeIn = 0.3f, float fadeOut = 1.2f)
    {
        // Volumes of 0.001 or less count as silent and take no voice.
        if (clip == null || volume <= 0.001f) return false;
        var voice = TakeVoice();
        if (voice == null) return false;
        _listener = listener;
        voice.AtShip = false;
        voice.Follow = null;
        voice.DistanceGain = 1f;
        voice.DistanceCutoff = 22000f;
        // A near-zero direction falls back to forward, so the placement is always defined.
        voice.Direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
        var s = voice.Source;
        s.pitch = 1f;
        // Restores the pitch and distance settings that a previous PlayAtShip on this pooled
        // source may have changed.
        s.minDistance = 500f; s.maxDistance = 1000f; s.spatialBlend = 0.7f; s.spread = 60f;
        s.transform.position = listener + voice.Direction * VoiceOffset;
        Start(voice, label, clip, start, length, 1f, volume, cutoff, test, fadeIn, fadeOut);
        return true;
    }
    /// <summary>
    /// A one-shot that belongs to the ship rather than to where the listener is pointing, and quietens with
    /// distance.
    /// </summary>
    public bool PlayAtShip(string label, AudioClip clip, float start, float length, float volume, float pitch,
        Transform ship, Vector3 offset, float fullDistance, Vector3 listener, float fadeIn = 0.05f, float fadeOut = 1.5f)
    {
        if (clip == null || ship == null || volume <= 0.001f) return false;
        var voice = TakeVoice();
        if (voice == null) return false;
        _listener = listener;
        // Start divides the length by this pitch, so a 4 second segment at pitch 2 lasts 2
        // seconds.
        pitch = Mathf.Clamp(pitch, 0.3f, 3f);
        voice.AtShip = true;
        voice.Follow = ship;
        voice.FollowOffset = offset;
        voice.Position = ship.position + offset;
        voice.FullDistance = Mathf.Max(1f, fullDistance);
        var s = voice.Source;
        s.pitch = pitch;
        // These replace the direction-voice settings; ApplyVoice computes the fade over distance
        // from FullDistance.
        s.maxDistance = 100000f; s.minDistance = 50000f; s.spatialBlend = 0.85f; s.spread = 20f;
        s.transform.position = voice.Position;
        // A 22000 Hz own cutoff leaves only the distance and cockpit cutoffs in effect.
        Start(voice, label, clip, start, length, pitch, volume, 22000f, false, fadeIn, fadeOut);
        return true;
    }
    /// <summary>A voice that is not playing, or else the one that started longest ago.</summary>
    private Voice TakeVoice()
    {
        // Returns the first inactive voice, or else steals the earliest started; null only when
        // every Source is null.
        Voice oldest = null;
        foreach (var v in _voices)
        {
            if (v.Source == null) continue;
            if (!v.Active) return v;
            if (oldest == null || v.Started < oldest.Started) oldest = v;
        }
        return oldest;
    }
    private void Start(Voice voice, string label, AudioClip clip, float start, float length, float pitch,
        float volume, float cutoff, bool test, float fadeIn, float fadeOut)
    {
        // Keeps at least half a second of clip after the start point, e.g. a 10 s clip with start
        // 12 begins at 9.5.
        start = Mathf.Clamp(start, 0f, Mathf.Max(0f, clip.length - 0.5f));
        voice.Source.Stop();
        voice.Source.clip = clip;
        voice.Source.time = start;
        voice.Label = label;
        voice.Volume = Mathf.Clamp01(volume);
        voice.Cutoff = cutoff;
        // Requested length is held between 0.5 s and the rest of the clip, then converted to real
        // time by dividing by pitch.
        voice.Length = Mathf.Clamp(length, 0.5f, clip.length - start) / pitch;
        // Fades are capped at 30% and 50% of the length, so the two ramps never overlap.
        voice.FadeIn = Mathf.Min(fadeIn, voice.Length * 0.3f);
        voice.FadeOut = Mathf.Min(fadeOut, voice.Length * 0.5f);
        voice.Elapsed = 0f;
        voice.Started = Time.unscaledTime;
        voice.Active = true;
        voice.Test = test;
        voice.PausedByUs = false;
        // Starting at zero lets ApplyVoice set the envelope level before Play, which is zero when
        // there is a fade-in.
        voice.Source.volume = 0f;
        ApplyVoice(voice);
        voice.Source.Play();
    }
    /// <summary>
    /// Full volume within the full distance, falling off beyond it.
    /// </summary>
    private static float ShipDistanceGain(float distance, float full)
    {
        // Example: full 500, distance 2000 gives ratio 0.25 and gain 0.25^0.6 ≈ 0.44; any distance
        // within full gives 1.
        return Mathf.Pow(Mathf.Clamp01(full / Mathf.Max(distance, 1f)), 0.6f);
    }
    private static float Envelope(Voice v)
    {
        // The envelope is the lower of the two ramps, e.g. Length 4, FadeOut 1.2 and Elapsed 3.4
        // give a fade-out of 0.6/1.2 = 0.5.
        float fadeIn = v.FadeIn > 0f ? Mathf.Clamp01(v.Elapsed / v.FadeIn) : 1f;
        float fadeOut = v.FadeOut > 0f ? Mathf.Clamp01((v.Length - v.Elapsed) / v.FadeOut) : 1f;
        return Mathf.Min(fadeIn, fadeOut);
    }
    private void ApplyVoice(Voice v)
    {
        // Blends from 1 to Plugin.CockpitGain as _muffle goes from 0 to 1.
        float cockpit = Mathf.Lerp(1f, Plugin.CockpitGain, _muffle);
        if (v.AtShip)
        {
            // Ship voices recompute gain and cutoff from the last listener position; at 2150 units
            // the cutoff is halfway, 4900 Hz.
            float distance = Vector3.Distance(v.Position, _listener);
            v.DistanceGain = ShipDistanceGain(distance, v.FullDistance);
            // Farther away, less high end.
            v.DistanceCutoff = Mathf.Lerp(8000f, 1800f, Mathf.InverseLerp(300f, 4000f, distance));
        }
        // Test voices skip the master factor; the product is clamped to 0..1.
        v.Source.volume = Mathf.Clamp01(v.Volume * v.DistanceGain * Envelope(v) * (v.Test ? 1f : _master) * cockpit);
        // The lowest of the voice, distance and cockpit cutoffs wins, held to 10–22000 Hz.
        v.LowPass.cutoffFrequency = Mathf.Clamp(Mathf.Min(Mathf.Min(v.Cutoff, v.DistanceCutoff), CockpitCutoff()), 10f, 22000f);
    }
    /// <summary>
    /// The square root moves the cutoff faster early on: muffle 0.25 is already halfway to the
    /// cockpit value.
    /// </summary>
    private float CockpitCutoff() { return Mathf.Lerp(22000f, Plugin.CockpitCutoff, Mathf.Pow(_muffle, 0.5f)); }
    /// <summary>
    /// Eases everything toward its targets. Called once a frame on unscaled time, so it does not care
    /// what the time scale is doing.
    /// </summary>
    public void Tick(float master, float muffle, bool paused, Vector3 listener)
    {
        // The 0.1 s cap keeps a long frame from jumping the fades.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        _listener = listener;
        // Linear moves: master crosses its full range in 0.4 s and muffle in 0.25 s.
        _master = Mathf.MoveTowards(_master, master, dt / 0.4f);
        _muffle = Mathf.MoveTowards(_muffle, muffle, dt / 0.25f);
        float cockpit = Mathf.Lerp(1f, Plugin.CockpitGain, _muffle);
        float cutoff = CockpitCutoff();
        bool silent = _master <= 0.0005f;
        // Pausing needs both the paused flag and a faded master, so a caller that pauses without
        // lowering master keeps everything running.
        SetPaused(paused && silent);
        // Pitch eases with a 1 second time constant whatever the bed's volume smoothing.
        float pitchEase = 1f - Mathf.Exp(-dt / PitchSmoothing);
        foreach (var b in _beds)
        {
            if (b.Source == null || b.Source.clip == null) continue;
            if (!_paused)
            {
                // Exponential, so the easing takes the same time whatever the frame rate is doing.
                float step = 1f - Mathf.Exp(-dt / b.Smoothing);
                // With Smoothing 2.5 and dt 0.1, step = 1 − e^−0.04 ≈ 0.039 of the remaining gap
                // each frame.
                b.Volume = Mathf.Lerp(b.Volume, b.Target, step);
                b.Pitch = Mathf.Lerp(b.Pitch, b.PitchTarget, pitchEase);
                // The source pitch is written only when it drifts by more than 0.002.
                if (Mathf.Abs(b.Source.pitch - b.Pitch) > 0.002f) b.Source.pitch = b.Pitch;
                // Snapping to zero lets the stop further down fire, rather than approaching zero
                // forever.
                if (b.Target <= 0f && b.Volume < 0.002f) b.Volume = 0f;
            }
            // Computed while paused too, from the frozen bed values.
            float volume = b.Volume * _master * cockpit;
            // The cached value only skips redundant writes to the filter.
            if (b.WrittenCutoff != cutoff) { b.WrittenCutoff = cutoff; b.LowPass.cutoffFrequency = cutoff; }
            if (volume > 0.0005f)
            {
                // The PausedByUs check keeps Play from restarting a source that SetPaused is
                // holding.
                if (!b.Source.isPlaying && !b.PausedByUs)
                {
                    // Each bed starts from a random point in its clip, so the loops don't line up.
                    b.Source.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, b.Source.clip.length - 1f));
                    b.Source.Play();
                }
                if (b.WrittenVolume != volume) { b.WrittenVolume = volume; b.Source.volume = volume; }
            }
            else if (!_paused)
            {
                if (b.WrittenVolume != 0f) { b.WrittenVolume = 0f; b.Source.volume = 0f; }
                // Stops only once the bed itself reached zero; a bed silenced by the master level
                // alone stays playing at volume 0.
                if (b.Source.isPlaying && b.Volume <= 0f) b.Source.Stop();
            }
        }
        foreach (var v in _voices)
        {
            if (!v.Active || v.Source == null) continue;
            // Elapsed freezes during a pause, except for test voices.
            if (!_paused || v.Test) v.Elapsed += dt;
            // A voice ends when its time runs out or when its source stops by itself without
            // having been paused here.
            if (v.Elapsed >= v.Length || (!v.Source.isPlaying && !v.PausedByUs))
            {
                v.Source.Stop();
                v.Active = false;
                // Clearing Follow drops the reference to the ship Transform.
                v.Follow = null;
                continue;
            }
            if (v.AtShip)
            {
                // Follows the ship, so the sound stays with it as it moves.
                if (v.Follow != null) v.Position = v.Follow.position + v.FollowOffset;
                v.Source.transform.position = v.Position;
            }
            else v.Source.transform.position = listener + v.Direction * VoiceOffset;
            ApplyVoice(v);
        }
    }
    private void SetPaused(bool paused)
    {
        // Acts only on a change of state, so the PausedByUs flags are set and cleared in matching
        // pairs.
        if (paused == _paused) return;
        _paused = paused;
        foreach (var b in _beds)
        {
            if (b.Source == null) continue;
            // Only sources playing at the moment of pausing are marked, and only those are
            // unpaused later.
            if (paused && b.Source.isPlaying) { b.Source.Pause(); b.PausedByUs = true; }
            else if (!paused && b.PausedByUs) { b.Source.UnPause(); b.PausedByUs = false; }
        }
        foreach (var v in _voices)
        {
            // Test playbacks keep playing while paused.
            if (v.Source == null || v.Test) continue;
            if (paused && v.Source.isPlaying) { v.Source.Pause(); v.PausedByUs = true; }
            else if (!paused && v.PausedByUs) { v.Source.UnPause(); v.PausedByUs = false; }
        }
    }
    public void StopAll()
    {
        // With master at zero the next Tick fades up from silence, and beds stay quiet until they
        // get new targets.
        _master = 0f;
        _paused = false;
        foreach (var b in _beds)
        {
            if (b.Source != null) b.Source.Stop();
            b.Volume = b.Target = 0f;
            b.PausedByUs = false;
        }
        foreach (var v in _voices)
        {
            if (v.Source != null) v.Source.Stop();
            v.Active = false;
            v.PausedByUs = false;
            v.Follow = null;
        }
    }
}
}
