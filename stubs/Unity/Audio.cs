// Stand-in for Unity's audio (UnityEngine): one microphone that records, as the clock runs, the WAV
// files the host gives it (else silence) into a looping clip, and speakers whose playing sources
// pull their streamed clips as the clock runs and can be recorded to a WAV file.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal float[] Data;
        internal Action<Il2CppStructArray<float>> Reader;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream,
            Action<Il2CppStructArray<float>> pcmreadercallback, Action<int> pcmsetpositioncallback)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                Data = new float[lengthSamples * channels], Reader = stream ? pcmreadercallback : null };

        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = Data[(offsetSamples * channels + i) % Data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> Playing = new();
        static WavWriter _recorder;
        float _startedAt;
        long _pulled;

        public float spatialBlend { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool isPlaying => Playing.Contains(this);

        public void Play()
        {
            if (isPlaying) return;
            _startedAt = Time.unscaledTime;
            _pulled = 0;
            Playing.Add(this);
        }

        public void Stop() => Playing.Remove(this);

        /// <summary>What the speakers play from now on goes to this WAV file.</summary>
        public static void RecordSpeakers(string path)
        {
            _recorder?.Dispose();
            _recorder = new WavWriter(path, 16000);
        }

        public static void StopRecording() { _recorder?.Dispose(); _recorder = null; }

        /// <summary>Each playing source pulls the samples its clip's rate makes due by now.</summary>
        public static void Pump()
        {
            foreach (var source in Playing.ToArray())
            {
                var clip = source.clip;
                if (clip?.Reader == null || source.destroyedOrGone) { source.Stop(); continue; }
                long due = (long)((Time.unscaledTime - source._startedAt) * clip.frequency) - source._pulled;
                if (due <= 0) continue;
                var buffer = new Il2CppStructArray<float>(due * clip.channels);
                clip.Reader(buffer);
                source._pulled += due;
                _recorder?.Write(buffer, clip.channels, source.volume);
            }
        }

        bool destroyedOrGone => gameObject == null || !GameObject.All.Contains(gameObject);
    }

    public static class Microphone
    {
        const string Device = "Stand-in microphone";
        static AudioClip _clip;
        static float _startedAt;
        static long _written;
        /// <summary>What is said in the room: each sound starts when said, or after the one before.</summary>
        static readonly List<(double start, int rate, List<float> samples)> Sounds = new();

        public static string[] devices => new[] { Device };

        /// <summary>Both 0: the device records at any rate asked.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (deviceName != Device) return null;
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false, false, null, null);
            _startedAt = Time.unscaledTime;
            _written = 0;
            return _clip;
        }

        public static int GetPosition(string deviceName) => _clip == null ? 0 : (int)(_written % _clip.samples);

        public static void End(string deviceName) => _clip = null;

        /// <summary>Says a 16-bit mono WAV file into the room, at the rate it was made at.</summary>
        public static void Say(string path)
        {
            var (rate, samples) = WavWriter.ReadMono16(path);
            var start = Math.Max(Time.unscaledTime, Sounds.Count == 0 ? 0 : Sounds[^1].start + Sounds[^1].samples.Count / (double)Sounds[^1].rate);
            Sounds.Add((start, rate, samples));
        }

        /// <summary>Records into the looping clip what the room sounds like up to now; unheard, silence.</summary>
        public static void Pump()
        {
            if (_clip == null) return;
            long due = (long)((Time.unscaledTime - _startedAt) * _clip.frequency);
            for (; _written < due; _written++)
            {
                double at = _startedAt + _written / (double)_clip.frequency;
                float sample = 0f;
                foreach (var (start, rate, samples) in Sounds)
                {
                    var index = (long)Math.Floor((at - start) * rate);
                    if (index >= 0 && index < samples.Count) sample = samples[(int)index];
                }
                _clip.Data[_written % _clip.samples] = sample;
            }
        }
    }

    /// <summary>A 16-bit mono PCM WAV file: written as samples come, its header kept current.</summary>
    public sealed class WavWriter : IDisposable
    {
        readonly FileStream _stream;
        readonly int _rate;
        int _dataBytes;

        public WavWriter(string path, int rate)
        {
            _rate = rate;
            _stream = File.Create(path);
            WriteHeader();
        }

        public void Write(IEnumerable<float> samples, int channels, float volume)
        {
            var bytes = new List<byte>();
            int c = 0;
            float sum = 0f;
            foreach (var s in samples)
            {
                sum += s;
                if (++c < channels) continue;
                var value = (short)Math.Clamp((int)MathF.Round(sum / channels * volume * 32767f), -32768, 32767);
                bytes.Add((byte)(value & 0xff));
                bytes.Add((byte)((value >> 8) & 0xff));
                c = 0; sum = 0f;
            }
            _stream.Seek(0, SeekOrigin.End);
            _stream.Write(bytes.ToArray());
            _dataBytes += bytes.Count;
            WriteHeader();
            _stream.Flush();
        }

        void WriteHeader()
        {
            using var w = new BinaryWriter(_stream, System.Text.Encoding.ASCII, leaveOpen: true);
            _stream.Seek(0, SeekOrigin.Begin);
            w.Write("RIFF".ToCharArray()); w.Write(36 + _dataBytes); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(_rate); w.Write(_rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(_dataBytes);
        }

        public void Dispose() => _stream.Dispose();

        /// <summary>The rate and samples of a 16-bit mono PCM WAV file, as floats in [-1, 1).</summary>
        public static (int rate, List<float> samples) ReadMono16(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var samples = new List<float>();
            int rate = 0, i = 12;
            while (i + 8 <= bytes.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(bytes, i, 4);
                int size = BitConverter.ToInt32(bytes, i + 4);
                if (id == "fmt ") rate = BitConverter.ToInt32(bytes, i + 12);
                if (id == "data")
                {
                    for (int j = i + 8; j + 1 < i + 8 + size && j + 1 < bytes.Length; j += 2)
                        samples.Add(BitConverter.ToInt16(bytes, j) / 32768f);
                    break;
                }
                i += 8 + size + (size & 1);
            }
            return (rate, samples);
        }
    }
}
