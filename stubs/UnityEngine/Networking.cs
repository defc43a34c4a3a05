// Stand-in for Unity (UnityEngine.Networking): web requests for local audio files.
// A plain stand-in: only file:/// URIs are served; a clip's length comes from the WAV header, or from NLayer (MP3)
// and NVorbis (OGG); no samples are kept.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public UnityWebRequest(string url) => this.url = url;
        public string url;
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>
        /// The request completes before SendWebRequest returns, so isDone is already true and the
        /// result is set when the operation is handed back, whereas Unity finishes over later
        /// frames; timeout is never read here.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] bytes = null;
            try { var uri = new Uri(url); if (uri.IsFile) bytes = File.ReadAllBytes(uri.LocalPath); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException) { }
            string failure = bytes == null ? null : downloadHandler?.Receive(bytes);
            if (bytes == null) Finish(Result.ConnectionError, "Cannot connect to destination host");
            else Finish(failure == null ? Result.Success : Result.DataProcessingError, failure);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        void Finish(Result result, string error) { this.result = result; this.error = error; isDone = true; }
        public void Abort() { if (!isDone) Finish(Result.ConnectionError, "Request aborted"); }
        public void Dispose() => downloadHandler?.Dispose();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string error { get; protected set; }
        internal virtual string Receive(byte[] bytes) { data = bytes; return null; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string url;
        readonly AudioType type;
        public bool streamAudio;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; type = audioType; }

        internal override string Receive(byte[] bytes)
        {
            base.Receive(bytes);
            string name = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath);
            if (type == AudioType.MPEG || type == AudioType.OGGVORBIS)
            {
                try { audioClip = type == AudioType.MPEG ? ReadMpeg(bytes, name) : ReadVorbis(bytes, name); }
                catch (Exception) { audioClip = null; }
                if (!audioClip) error = "Cannot decode " + type + " audio";
            }
            else if (type != AudioType.WAV && type != AudioType.UNKNOWN) error = "Cannot decode " + type + " audio";
            else if (!(audioClip = ReadWav(bytes, name)))
                error = type == AudioType.WAV ? "Cannot read the WAV header" : "Unknown audio format";
            return error;
        }

        // MP3 through NLayer: Length counts bytes of 32-bit float samples over all channels.
        static AudioClip ReadMpeg(byte[] b, string name)
        {
            using var mpeg = new NLayer.MpegFile(new MemoryStream(b));
            long samples = mpeg.Length / (4L * mpeg.Channels);
            return samples > 0 && mpeg.SampleRate > 0 ? new AudioClip(name, (int)samples, mpeg.Channels, mpeg.SampleRate) : null;
        }

        static AudioClip ReadVorbis(byte[] b, string name)
        {
            using var vorbis = new NVorbis.VorbisReader(new MemoryStream(b), true);
            return vorbis.TotalSamples > 0 && vorbis.SampleRate > 0 ? new AudioClip(name, (int)vorbis.TotalSamples, vorbis.Channels, vorbis.SampleRate) : null;
        }

        static AudioClip ReadWav(byte[] b, string name)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int channels = 0, rate = 0, bits = 0; long data = -1;
            for (long p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, (int)p, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(b, (int)p + 4, 4)), body = p + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
                {
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(b, (int)body + 2, 2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(b, (int)body + 4, 4));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(b, (int)body + 14, 2));
                }
                else if (id == "data") data = Math.Min(size, b.Length - body);
                p = body + size + (size & 1);
            }
            if (channels <= 0 || rate <= 0 || bits <= 0 || bits % 8 != 0 || data < 0) return null;
            return new AudioClip(name, (int)(data / (channels * bits / 8)), channels, rate);
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.result != UnityWebRequest.Result.Success) throw new InvalidOperationException("The request did not succeed: " + www.error);
            return ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
        }
    }
}
