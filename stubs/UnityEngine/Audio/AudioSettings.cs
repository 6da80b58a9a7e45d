// Stand-in for UnityEngine.AudioSettings and AudioConfiguration: the audio output settings the stand-in mixes at.
namespace UnityEngine
{
    public struct AudioConfiguration
    {
        public int sampleRate, dspBufferSize, numRealVoices, numVirtualVoices;
    }

    public static class AudioSettings
    {
        static AudioConfiguration _config = new AudioConfiguration { sampleRate = 48000, dspBufferSize = 1024, numRealVoices = 32, numVirtualVoices = 512 };

        public static AudioConfiguration GetConfiguration() => _config;
    }
}
