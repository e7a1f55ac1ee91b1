// Stand-in for Unity's AudioClip, AudioSource and AudioMixerGroup: nothing is heard; a clip keeps its samples, a source
// keeps its settings and plays on the simulated clock.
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
        public int channels { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException($"AudioClip.Create '{name}': samples, channels and frequency must be positive.");
            return new AudioClip { name = name, channels = channels, data = new float[lengthSamples * channels] };
        }
        // Writes interleaved samples starting at sample frame offsetSamples; false when they do not fit the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            var d = (float[])this.data.Clone(); Array.Copy(data, 0, d, offsetSamples * channels, data.Length); this.data = d; return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        float started = float.NegativeInfinity; bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void Play() { if (!isActiveAndEnabled) return; playing = true; started = Time.time; }
    }
}
