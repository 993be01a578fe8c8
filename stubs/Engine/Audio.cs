// Stand-in for the Unity engine: audio sources and clips, mixer groups and audio web requests.
using System;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] data;
        bool streamed;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("An audio clip needs a positive length, channel count and frequency.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, streamed = stream, data = stream ? null : new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data == null || data == null || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip sound;
        [SerializeField] float rate = 1f, gain = 1f, blend, doppler = 1f;
        float from, since;
        bool playing;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; }
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get => sound; set { if (value != sound) playing = false; sound = value; } }
        public float volume { get => gain; set => gain = Mathf.Clamp01(value); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => doppler; set => doppler = Mathf.Clamp(value, 0f, 5f); }
        public float pitch { get => rate; set { from = Position(); since = Time.unscaledTime; rate = Mathf.Clamp(value, -3f, 3f); } }
        float Position() => playing ? from + (Time.unscaledTime - since) * Mathf.Abs(rate) : from;
        public bool isPlaying => playing && sound && isActiveAndEnabled && (loop || Position() < sound.length);
        public void Play()
        {
            if (!sound || !isActiveAndEnabled) return;
            if (playing) from = 0f;
            playing = true; since = Time.unscaledTime;
        }
        public void Stop() { playing = false; from = 0f; }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        internal virtual void Receive(byte[] bytes, string path) => data = bytes;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) => type = audioType;
        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
        internal override void Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            bool wave = type == AudioType.WAV || type == AudioType.UNKNOWN && path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
            // Unlike Unity, which decodes the downloaded file, this stub decodes nothing: it
            // builds a two-channel 44100 Hz clip whose sample count is estimated from the byte
            // count alone. For example, 176400 bytes of WAV gives 44100 samples, about one second.
            int samples = Math.Max(1, (int)(bytes.Length / (wave ? 176400.0 : 16000.0) * 44100));
            audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples, 2, 44100, streamAudio);
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        internal int frame;
        /// <summary>
        /// The request finishes on the first poll in a frame after the one in which it was sent.
        /// Unity instead finishes when the real transfer ends.
        /// </summary>
        public override bool isDone { get { if (Time.frameCount > frame) request.Finish(); return request.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        UnityWebRequestAsyncOperation sent;
        Result outcome;
        /// <summary>
        /// The method argument is ignored here, whereas Unity sends the request with it.
        /// </summary>
        public UnityWebRequest(string url, string method) => this.url = url;
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public Result result { get { _ = sent?.isDone; return outcome; } }
        public bool isDone => outcome != Result.InProgress;
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            return sent = new UnityWebRequestAsyncOperation { request = this, frame = Time.frameCount };
        }
        internal void Finish()
        {
            if (isDone) return;
            // Only absolute file URIs that point to an existing file succeed. Every other URL,
            // including http ones that Unity would fetch over the network, ends in
            // ConnectionError, with no network access at all.
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : null;
            byte[] bytes = path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (bytes == null) { outcome = Result.ConnectionError; error = path == null ? "Cannot resolve destination host" : "Cannot connect to destination host"; }
            else { outcome = Result.Success; downloadHandler?.Receive(bytes, path); }
        }
        public void Dispose() => downloadHandler = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
