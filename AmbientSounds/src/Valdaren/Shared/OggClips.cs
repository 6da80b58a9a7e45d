/*
 * Loads Ogg Vorbis files from disk as AudioClips in two steps. Begin checks the file and builds a
 * UnityWebRequest for its file URI, which the caller then sends and awaits. End reads the clip,
 * names it and disposes of the request whether it succeeded or failed. Both steps report problems
 * through the out string and return null rather than throwing.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
namespace Valdaren.Shared
{
internal static class OggClips
{
    public static UnityWebRequest Begin(string path, out string why)
    {
        why = null;
        if (!File.Exists(path))
        {
            why = "Missing sound " + path;
            return null;
        }
        UnityWebRequest request = null;
        try
        {
            request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.VORBIS);
            var handler = request.downloadHandler as DownloadHandlerAudioClip;
            // Keeps the clip compressed in memory and loads it fully instead of streaming.
            if (handler != null) { handler.compressed = true; handler.streamAudio = false; }
            return request;
        }
        catch (Exception e)
        {
            why = "Couldn't start loading " + path + ": " + e.Message;
            request?.Dispose();
            return null;
        }
    }
    public static AudioClip End(UnityWebRequest request, string path, string clipName, out string why)
    {
        why = null;
        try
        {
            if (request.result != UnityWebRequest.Result.Success) throw new IOException(request.error);
            var clip = DownloadHandlerAudioClip.GetContent(request);
            // An empty or zero-length result counts as a failure like a transfer error.
            if (clip == null || clip.length <= 0f) throw new IOException("no audio in the file");
            clip.name = clipName;
            return clip;
        }
        catch (Exception e)
        {
            why = "Couldn't load " + path + ": " + e.Message;
            return null;
        }
        finally { request?.Dispose(); }
    }
}
}
