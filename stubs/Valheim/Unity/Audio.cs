// Stand-in for Unity's AudioClip, AudioSource and AudioMixerGroup: nothing is heard; a clip keeps its samples, a source
// keeps its settings and plays on the simulated clock (isPlaying until the clip's length has passed, or while looping).
using System;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public bool isStreamed { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException($"AudioClip.Create '{name}': samples, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, isStreamed = stream, data = new float[lengthSamples * channels] };
        }
        // Writes interleaved samples starting at sample frame offsetSamples; false when they do not fit the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            var d = (float[])this.data.Clone(); Array.Copy(data, 0, d, offsetSamples * channels, data.Length); this.data = d; return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels >= this.data.Length) return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        float started = float.NegativeInfinity, oneShotEnd = float.NegativeInfinity; bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        float Length(AudioClip c) => c ? c.length / Math.Max(Math.Abs(pitch), 1e-4f) : 0f;
        public bool isPlaying => Time.time < oneShotEnd || (playing && clip && (loop || Time.time < started + Length(clip)));
        public void Play() { if (!isActiveAndEnabled) return; playing = true; started = Time.time; }
        public void Stop() { playing = false; oneShotEnd = float.NegativeInfinity; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (!isActiveAndEnabled || !clip) return; oneShotEnd = Math.Max(oneShotEnd, Time.time + Length(clip)); }
    }
}
