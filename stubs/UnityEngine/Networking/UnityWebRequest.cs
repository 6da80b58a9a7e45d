// Stand-in for UnityEngine.Networking's UnityWebRequest, UnityWebRequestMultimedia and their download handlers, written
// from the parts' calls: a request for a file:// URI reads the file when sent and hands the bytes to its handler; an
// audio clip handler decodes Ogg Vorbis through NVorbis, so a clip's length, channels and frequency are the file's.
using System;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // The file is read and handed to the handler at once; the operation is done when this returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new NotSupportedException("only file:// requests are served here");
                byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                try
                {
                    downloadHandler?.Receive(bytes);
                    result = Result.Success;
                }
                catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
            }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message); }
            op.Complete();
            return op;
        }

        void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        public void Dispose() { downloadHandler = null; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(byte[] bytes);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _name;
        readonly AudioType _type;
        AudioClip _clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            _name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
            _type = audioType;
        }

        public bool compressed { get; set; }
        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
            => (www.downloadHandler as DownloadHandlerAudioClip)?._clip
               ?? throw new InvalidOperationException("the request holds no audio clip");

        internal override void Receive(byte[] bytes)
        {
            if (_type != AudioType.VORBIS) throw new NotSupportedException("audio type " + _type + " isn't decoded here");
            using (var reader = new VorbisReader(new MemoryStream(bytes), true))
            {
                int frames = (int)reader.TotalSamples;
                var samples = new float[frames * reader.Channels];
                int read = 0, n;
                while (read < samples.Length && (n = reader.ReadSamples(samples, read, samples.Length - read)) > 0) read += n;
                _clip = AudioClip.Create(_name, frames, reader.Channels, reader.SampleRate, false);
                _clip.SetData(samples, 0);
            }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
