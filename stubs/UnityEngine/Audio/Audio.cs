// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioLowPassFilter, AudioListener): nothing is heard; a
// source keeps what callers set and plays its clip on the frame loop's clock, ending or looping at the clip's length.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored in this stub: the clip always keeps all of its samples in
        /// memory and never asks for them through a callback, unlike a streamed clip in Unity.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            // A read that runs past the clip's end stops at the end here, while Unity wraps it
            // round and fills the rest from the clip's start.
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing, _paused;
        float _time;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
        public bool bypassReverbZones { get; set; }

        public bool isPlaying => _playing && !_paused && enabled && gameObject.activeInHierarchy;
        public float time
        {
            get { return _time; }
            set { _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f; }
        }

        public AudioSource() { StandIn.AudioWorld.Sources.Add(this); }

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _paused = false;
            _time = 0f;
        }
        public void Stop() { _playing = false; _paused = false; _time = 0f; }
        public void Pause() { if (_playing) _paused = true; }
        public void UnPause() { _paused = false; }

        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) return;
            _time += dt * pitch;
            if (_time < clip.length) return;
            if (loop && clip.length > 0f) _time %= clip.length;
            else Stop();
        }

        internal override void OnDestroyed() { StandIn.AudioWorld.Sources.Remove(this); }
    }
}

namespace StandIn
{
    // Advances every playing source once a frame on the unscaled clock, as the engine's audio does.
    internal static class AudioWorld
    {
        internal static readonly List<UnityEngine.AudioSource> Sources = new List<UnityEngine.AudioSource>();

        internal static void Tick(float dt)
        {
            foreach (UnityEngine.AudioSource s in Sources.ToArray()) s.Advance(dt);
        }
    }
}
