// Stand-in for Unity's audio (AudioClip, AudioSource, AudioListener): clips keep their samples and sources their settings and play state; no sound is played.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] samples = new float[0];
        internal int channels, frequency;

        private AudioClip() { }

        // Length in seconds.
        internal float length => frequency > 0 ? samples.Length / channels / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        // Interleaved samples written from offsetSamples on.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, samples, start, Math.Min(data.Length, samples.Length - start));
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float started;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;

        // Playing from Play until the clip has run its length, unless it loops.
        internal bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - started < clip.length);

        public void Play()
        {
            playing = clip != null;
            started = Time.unscaledTime;
        }

        // A one-shot leaves the source's own clip and state alone.
        public void PlayOneShot(AudioClip clip) { }
    }
}
