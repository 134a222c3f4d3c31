// Stand-in for the Unity engine's audio and its web request for audio clips: a playing source hands
// each frame's samples to the filters on its object; MP3 files are decoded with NLayer.
using System;
using System.IO;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Unity audio imitated by frame stepping: a playing source copies its clip's samples, scaled
    /// only by volume, into OnAudioFilterRead; pitch, spatialBlend, rolloffMode and the distances
    /// are stored but not used by Step, though Unity applies them to playback.
    /// </summary>
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { MPEG }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        internal readonly float[] data;
        public int channels { get; }
        public int frequency { get; }
        /// <summary>Sample frames, one per channel group.</summary>
        public int samples => data.Length / channels;
        public float length => samples / (float)frequency;
        /// <summary>
        /// Always Loaded here; in Unity a clip can report Unloaded, Loading or Failed.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool GetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, buffer, 0, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }
        internal AudioClip(string name, float[] data, int channels, int frequency)
        {
            this.name = name;
            this.data = data;
            this.channels = channels;
            this.frequency = frequency;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop;
        public float spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, volume = 1, pitch = 1;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;
        public float time;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip && isActiveAndEnabled; }
        public void Stop() { isPlaying = false; time = 0; }

        /// <summary>Passes this frame's share of the clip, times the volume, through OnAudioFilterRead of the
        /// components on this object, advances the time and stops at the clip's end.</summary>
        internal void Step(float dt)
        {
            if (!isPlaying) return;
            if (!clip || !isActiveAndEnabled) { Stop(); return; }
            int start = Math.Min((int)(time * clip.frequency), clip.samples);
            int frames = Math.Min((int)Math.Round(dt * clip.frequency), clip.samples - start);
            var buffer = new float[frames * clip.channels];
            for (int i = 0; i < buffer.Length; i++) buffer[i] = clip.data[start * clip.channels + i] * volume;
            Simulation.Message(gameObject, "OnAudioFilterRead", buffer, clip.channels);
            time = (start + frames) / (float)clip.frequency;
            if (start + frames < clip.samples) return;
            if (loop) time = 0; else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool streamAudio;
        public static AudioClip GetContent(UnityWebRequest request) => (request.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        readonly string uri;
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string uri, DownloadHandler handler) { this.uri = uri; downloadHandler = handler; }

        /// <summary>Reads the file:// URI and decodes it as MPEG audio; done when it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using var mp3 = new NLayer.MpegFile(new MemoryStream(File.ReadAllBytes(new Uri(uri).LocalPath)));
                var samples = new System.Collections.Generic.List<float>();
                var chunk = new float[4096];
                for (int read; (read = mp3.ReadSamples(chunk, 0, chunk.Length)) > 0;) samples.AddRange(new ArraySegment<float>(chunk, 0, read));
                if (samples.Count == 0) throw new InvalidDataException("no MPEG audio frames");
                ((DownloadHandlerAudioClip)downloadHandler).clip = new AudioClip(Path.GetFileName(uri), samples.ToArray(), mp3.Channels, mp3.SampleRate);
                result = Result.Success;
            }
            catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { result = Result.ConnectionError; error = "Cannot read " + uri; }
            catch (Exception e) { result = Result.DataProcessingError; error = "Audio decoding failed: " + e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored and files are always decoded as MP3, while Unity decodes by
        /// the type given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }
}
