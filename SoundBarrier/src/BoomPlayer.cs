using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoundBarrier
{
    /// <summary>
    /// Owns a fixed pool of voices, each an AudioSource with its own low-pass filter, so
    /// overlapping booms can each be muffled differently.
    /// </summary>
    internal class BoomPlayer
    {
        /// <summary>
        /// At most four booms sound at once. A fifth takes over the voice that has been playing
        /// longest.
        /// </summary>
        private const int VoiceCount = 4;
        /// <summary>
        /// Directional booms are placed this far from the listener. That is well inside
        /// minDistance, so linear rolloff never quietens them and direction comes from panning
        /// alone.
        /// </summary>
        private const float SourceOffset = 25f;

        /// <summary>Per-boom peak normalisation target.</summary>
        private const float NormalisedPeak = 0.98f;

        /// <summary>
        /// Keeps the normalised samples so a boosted clip can be rebuilt from them at any gain.
        /// </summary>
        private float[] _samples;
        private int _channels;
        private int _rate;
        private AudioClip _clip;
        private AudioClip _boosted;
        private float _boostedGain;
        private Vector3 _listener;
        private bool _paused;

        /// <summary>True once a WAV has been handed in and decoded.</summary>
        public bool Loaded => _clip != null;

        /// <summary>Length of the decoded sample in seconds.</summary>
        public float Length => _clip != null ? _clip.length : 0f;

        /// <summary>Largest absolute sample of the boom as decoded, before normalisation.
        /// Logged so a recording that came out quiet shows what it had to work with.</summary>
        public float OriginalPeak { get; private set; }

        public BoomPlayer(Transform parent)
        {
            for (int i = 0; i < VoiceCount; i++)
            {
                GameObject voiceObject = new GameObject("SonicBoomVoice" + i);
                voiceObject.transform.SetParent(parent, false);
                AudioSource voice = voiceObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                // With no Doppler, moving the source every frame cannot bend the pitch.
                voice.dopplerLevel = 0f;
                // Zero is Unity's highest priority, so these voices are the last to be culled when
                // voices run short.
                voice.priority = 0;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.minDistance = 500f;
                voice.maxDistance = 1000f;
                voice.spread = 90f;
                voice.bypassReverbZones = true;

                AudioLowPassFilter lowPass = voiceObject.AddComponent<AudioLowPassFilter>();
                lowPass.cutoffFrequency = 22000f;
                lowPass.enabled = false;

                _voices.Add(new Voice { Source = voice, LowPass = lowPass });
            }
        }

        /// <summary>A finished PCM array, interleaved samples in -1..1.</summary>
        public void SetSamples(float[] samples, int channels, int rate)
        {
            float peak = 0f;
            for (int i = 0; i < samples.Length; i++)
                peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
            OriginalPeak = peak;

            // A silent or near-silent recording is left unscaled, because dividing by a tiny peak
            // would blow up its noise floor.
            if (peak > 0.0001f)
            {
                // For example, a peak of 0.49 gives a gain of 2.0.
                float gain = NormalisedPeak / peak;
                for (int i = 0; i < samples.Length; i++)
                    samples[i] *= gain;
            }

            _samples = samples;
            _channels = channels;
            _rate = rate;
            _clip = MakeClip("SonicBoom", samples);
            // Any boosted clip was built from the old samples, so it must be rebuilt.
            _boosted = null;
        }

        private AudioClip MakeClip(string name, float[] samples)
        {
            // Unity counts clip length in frames, not samples. For example, 88200 stereo samples
            // make 44100 frames.
            AudioClip clip = AudioClip.Create(name, samples.Length / _channels, _channels, _rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>The clip to play for a gain, and how much of it to use on top.</summary>
        private (AudioClip clip, float volume) ClipFor(float volume)
        {
            // AudioSource volume stops at 1, so above that the gain is baked into a separate clip
            // instead.
            if (volume <= 1f + 0.001f)
                return (_clip, Mathf.Clamp01(volume));

            //Gain is capped at 3 and rounded to steps of 0.05, so the boosted clip is only
            //rebuilt when the rounded gain actually changes.
            float gain = Mathf.Round(Mathf.Min(volume, 3f) * 20f) / 20f;

            // The rounded gain is a float, so equality is tested approximately.
            if (_boosted == null || !Mathf.Approximately(gain, _boostedGain))
            {
                float[] boosted = new float[_samples.Length];
                for (int i = 0; i < boosted.Length; i++)
                    boosted[i] = SoftLimit(_samples[i] * gain);

                if (_boosted != null && !InUse(_boosted))
                    UnityEngine.Object.Destroy(_boosted);
                _boosted = MakeClip("SonicBoomBoosted", boosted);
                _boostedGain = gain;
            }
            // The gain is already in the samples, so the voice plays at full volume.
            return (_boosted, 1f);
        }

        /// <summary>True while any voice is playing or holding the clip.</summary>
        private bool InUse(AudioClip clip)
        {
            foreach (Voice v in _voices)
                if (v.Busy && v.Source.clip == clip) return true;
            return false;
        }

        /// <summary>Keeps a boosted sample from clipping: everything up to 0.6 is left untouched
        /// and anything louder is bent smoothly towards full scale.</summary>
        private static float SoftLimit(float x)
        {
            // Tanh has slope 1 at zero, so the curve leaves the knee at slope 1. For example, 1.0
            // maps to 0.6 + 0.4 × tanh(1) ≈ 0.905, and no output reaches 1.
            const float knee = 0.6f;
            float a = Mathf.Abs(x);
            if (a <= knee)
                return x;

            //Tanh from the knee onwards to full scale, so the two join smoothly
            //and nothing below the knee is touched.
            float mapped = knee + (1f - knee) * (float)Math.Tanh((a - knee) / (1f - knee));
            return x < 0f ? -mapped : mapped;
        }

        /// <summary>Plays through a spare voice, stopping whichever one has been playing longest
        /// if none are free. Returns the voice so a 3D boom can be steered after starting.</summary>
        private Voice Start(float volume, float cutoff)
        {
            // With no WAV loaded, or a near-silent volume, nothing plays and no voice is taken.
            if (_clip == null || volume <= 0.001f) return null;

            Voice voice = null;
            // The first idle voice wins. Failing that, the one with the earliest StartedAt is
            // taken.
            foreach (Voice v in _voices)
            {
                if (v.Source != null && !v.Busy) { voice = v; break; }
                if (v.Source != null && (voice == null || v.StartedAt < voice.StartedAt)) voice = v;
            }
            if (voice == null) return null;

            (AudioClip clip, float vol) = ClipFor(volume);
            // The chosen voice may still be playing or paused, so it is stopped before its clip is
            // swapped.
            voice.Source.Stop();
            // A taken-over paused voice must not be resumed by a later unpause.
            voice.PausedByUs = false;
            voice.Source.clip = clip;
            voice.Source.volume = vol;
            // The filter only runs for cutoffs below 20000 Hz, so an unmuffled boom skips it.
            voice.LowPass.enabled = cutoff < 20000f;
            voice.LowPass.cutoffFrequency = Mathf.Clamp(cutoff, 10f, 22000f);
            // Unscaled time keeps voice ages comparable across pauses and time-scale changes.
            voice.StartedAt = Time.unscaledTime;
            return voice;
        }

        /// <summary>Plays a boom at the listener, not at where a plane cracked the sound.</summary>
        public void Play2D(float volume, float cutoff)
        {
            Voice voice = Start(volume, cutoff);
            if (voice == null) return;
            voice.Follow = false;
            voice.Source.spatialBlend = 0f;
            voice.Source.Play();
        }

        /// <summary>Plays a boom travelling the way a plane went, which is <paramref name="direction"/>
        /// as a unit vector pointing away from the camera. An empty direction falls back to
        /// straight ahead.</summary>
        public void Play3D(float volume, float cutoff, Vector3 direction, float delay)
        {
            // Delayed booms are queued and released by Tick, which does not release them while the
            // game is paused.
            if (delay > 0.01f)
            {
                _pending.Add(new Pending
                {
                    Due = Time.time + delay,
                    Volume = volume,
                    Cutoff = cutoff,
                    Direction = direction
                });
                return;
            }

            Voice voice = Start(volume, cutoff);
            if (voice == null) return;
            voice.Follow = true;
            voice.Direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            // Only partly 3D, so the boom keeps a flat component alongside its direction.
            voice.Source.spatialBlend = 0.6f;
            // Uses the listener position from the last Tick.
            voice.Source.transform.position = _listener + voice.Direction * SourceOffset;
            voice.Source.Play();
        }

        /// <summary>Freezes everything in flight when the game pauses, so a playing boom
        /// holds while the menu is up and carries on when the world is unpaused.</summary>
        public void SetPaused(bool paused)
        {
            // Only a change of state does anything.
            if (paused == _paused) return;
            _paused = paused;
            foreach (Voice voice in _voices)
            {
                if (voice.Source == null) continue;
                // Only voices playing at the moment of pausing are marked, so unpausing never
                // restarts a boom that had already ended.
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

        /// <summary>Keeps directional booms travelling past the player and releases any whose
        /// delay has run out. Called every frame, paused or not.</summary>
        public void Tick(Vector3 listener, bool paused)
        {
            _listener = listener;

            if (!paused)
            {
                // Walks backwards because entries are removed during the loop. Play3D with zero
                // delay plays at once rather than queueing again.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    if (Time.time >= _pending[i].Due)
                    {
                        Pending p = _pending[i];
                        _pending.RemoveAt(i);
                        Play3D(p.Volume, p.Cutoff, p.Direction, 0f);
                    }
                }
            }

            foreach (Voice voice in _voices)
            {
                // Keeps each directional boom at the same bearing and distance from the moving
                // listener.
                if (voice.Follow && voice.Source != null && voice.Source.isPlaying)
                    voice.Source.transform.position = listener + voice.Direction * SourceOffset;
            }
        }

        public void StopAll()
        {
            _pending.Clear();
            foreach (Voice voice in _voices)
            {
                if (voice.Source != null) voice.Source.Stop();
                // Clears the pause marks so a later unpause cannot resume stopped voices.
                voice.PausedByUs = false;
            }
        }

        private class Voice
        {
            public AudioSource Source;
            public AudioLowPassFilter LowPass;
            public Vector3 Direction;
            public bool Follow;
            public bool PausedByUs;
            public float StartedAt;

            //Counts as busy while paused so nothing else steals a frozen boom's voice.
            public bool Busy => Source != null && (Source.isPlaying || PausedByUs);
        }

        private struct Pending
        {
            public float Due;
            public float Volume;
            public float Cutoff;
            public Vector3 Direction;
        }
        /// <summary>
        /// Field initialisers run before the constructor body, so this list exists when the
        /// constructor fills it.
        /// </summary>
        private readonly List<Voice> _voices = new List<Voice>();
        private readonly List<Pending> _pending = new List<Pending>();
    }
}
