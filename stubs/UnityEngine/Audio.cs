// Stand-in for Unity's AudioClip and AudioSource: samples kept, playback state tracked on the game clock; no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public sealed partial class AudioClip : Object
    {
        float[] data;
        int samples, channels, frequency;

        /// <summary>Length in seconds.</summary>
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>A silent clip of lengthSamples frames (each of channels samples) at frequency Hz.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        internal override Object CloneObject()
        {
            AudioClip copy = (AudioClip)base.CloneObject();
            copy.data = (float[])data.Clone();
            return copy;
        }

        /// <summary>Writes interleaved samples from offsetSamples (a frame index); what runs past the end wraps to the start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    /// <summary>
    /// A sound source. Play runs the clip on the game clock: a looping clip plays until stopped, another one ends
    /// after its length (at the pitch set when it started). PlayOneShot sounds count as playing until they end.
    /// </summary>
    public partial class AudioSource : Behaviour
    {
        float playEnds = -1f;         // game time when the playing sound ends; +inf while looping; -1 when not playing
        float pausedLeft = -1f;       // seconds left when paused, -1 when not paused

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        /// <summary>Silences the source; it keeps playing.</summary>
        public bool mute { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public bool isPlaying { get { return playEnds >= 0f && Time.time < playEnds; } }

        public void Play()
        {
            pausedLeft = -1f;
            playEnds = clip == null ? -1f : loop ? float.PositiveInfinity : Time.time + Seconds(clip);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            pausedLeft = -1f;
            playEnds = Math.Max(playEnds, Time.time + Seconds(clip));
        }

        public void Stop()
        {
            playEnds = -1f;
            pausedLeft = -1f;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            pausedLeft = playEnds - Time.time;
            playEnds = -1f;
        }

        public void UnPause()
        {
            if (pausedLeft < 0f) return;
            playEnds = Time.time + pausedLeft;
            pausedLeft = -1f;
        }

        float Seconds(AudioClip c)
        {
            return c.length / Math.Max(Math.Abs(pitch), 0.01f);
        }
    }
}
