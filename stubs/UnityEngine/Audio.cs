// Stand-in for Unity's audio and its web request loader: an AudioSource holds its settings and knows
// what it is playing (every play is written to StandIn.AudioLog); UnityWebRequestMultimedia.GetAudioClip
// loads a file URI, giving an AudioClip for an Ogg Vorbis file (its length read from the Ogg pages) and
// failing with result and error set for anything else. No sound is made.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace StandIn
{
    /// <summary>Every sound started, in order: the source's object name and the clip's name.</summary>
    public static class AudioLog
    {
        public static readonly List<(string source, string clip, float time)> Played = new List<(string, string, float)>();
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20, MPEG = 13 }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized] float startedAt = float.NegativeInfinity;
        [NonSerialized] bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => playing && clip && (loop || UnityEngine.Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));

        public void Play()
        {
            if (!clip) return;
            playing = true;
            startedAt = UnityEngine.Time.time - time;
            StandIn.AudioLog.Played.Add((name, clip.name, UnityEngine.Time.time));
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c) StandIn.AudioLog.Played.Add((name, c.name, UnityEngine.Time.time));
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool streamAudio { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal AudioType audioType;

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The file is read synchronously and the operation comes back already done. In Unity
            // the request runs in the background and completes on a later frame.
            Load();
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        void Load()
        {
            string path;
            // Only the local file system is read: an http or https URL is not fetched as Unity
            // would fetch it, only turned into its path part.
            try { path = new Uri(url).LocalPath; }
            catch (UriFormatException e) { Fail(Result.ConnectionError, e.Message); return; }
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            var bytes = File.ReadAllBytes(path);
            downloadHandler.data = bytes;
            if (downloadHandler is DownloadHandlerAudioClip audio)
            {
                // Only Ogg Vorbis is decoded, whatever audioType says, so a WAV or MP3 file fails
                // with DataProcessingError here. Unity loads those formats too.
                var clip = OggClip(bytes);
                if (clip == null) { Fail(Result.DataProcessingError, "Unsupported file or audio format"); return; }
                audio.clip = clip;
            }
            result = Result.Success;
        }

        void Fail(Result r, string message) { result = r; error = message; }

        // An Ogg Vorbis stream: "OggS" pages, the identification header giving the sample rate, and
        // the last page's granule position giving the sample count.
        static AudioClip OggClip(byte[] b)
        {
            if (b.Length < 58 || b[0] != 'O' || b[1] != 'g' || b[2] != 'g' || b[3] != 'S') return null;
            if (b[28] != 1 || b[29] != 'v' || b[30] != 'o' || b[31] != 'r' || b[32] != 'b' || b[33] != 'i' || b[34] != 's') return null;
            int rate = BitConverter.ToInt32(b, 40);
            if (rate <= 0) return null;
            long granule = 0;
            for (int i = b.Length - 27; i >= 0; i--)
                if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S') { granule = BitConverter.ToInt64(b, i + 6); break; }
            return new AudioClip { length = Math.Max(0f, granule / (float)rate), frequency = rate };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(), audioType = audioType };
    }
}
