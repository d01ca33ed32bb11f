// Stand-in for Unity's audio: clips holding real samples, audio sources keeping their play state (and
// printing what starts to play), and UnityWebRequestMultimedia loading an MP3 file, decoded by NLayer.
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;
using Stubs;

namespace UnityEngine
{
    /// <summary>
    /// Keeps audio state without playing anything: an AudioSource counts as playing from Play until
    /// the clip's length has passed on Time.time, or for ever when it loops. PlayOneShot only
    /// prints.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, MPEG = 13 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1;
        public float time { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float dopplerLevel { get; set; } = 1;
        public bool isPlaying => playing && clip != null && (loop || Time.time - startedAt + time < clip.length);

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
            Engine.Print($"[Sound] {clip?.name}{(loop ? " (loop)" : "")}");
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1) => Engine.Print($"[Sound] {oneShot.name}");
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip audioClip;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        internal void Decode(string path)
        {
            using (var mp3 = new MpegFile(path))
            {
                var all = new List<float>();
                var buffer = new float[8192];
                int n;
                while ((n = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++) all.Add(buffer[i]);
                if (all.Count == 0) throw new InvalidDataException("no MPEG audio frames in " + path);
                audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), all.Count / mp3.Channels, mp3.Channels, mp3.SampleRate, false);
                audioClip.SetData(all.ToArray(), 0);
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Unlike Unity, the request finishes before it returns, reads only the URL's local path,
        /// and always decodes it as MP3 whatever AudioType was asked for.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = new Uri(url).LocalPath;
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
                try { ((DownloadHandlerAudioClip)downloadHandler).Decode(path); result = Result.Success; }
                catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
