// Stand-in for Unity's audio: clips hold their decoded length, sources hold their settings and
// know whether they play (time runs with the frame clock), the listener's volume is a value.
namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14,
        WAV = 20,
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public class AudioClip : Object
    {
        public AudioClip(float length, int frequency, int channels)
        {
            this.length = length;
            this.frequency = frequency;
            this.channels = channels;
        }

        public float length { get; }
        public int frequency { get; }
        public int channels { get; }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        private float startedAt = -1f;
        private float startOffset;
        private float oneShotEnds = -1f;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerVolume { get; set; }

        public float time
        {
            get => startedAt < 0f || clip == null ? startOffset : (startOffset + Time.time - startedAt) % clip.length;
            set => startOffset = value;
        }

        public bool isPlaying =>
            (startedAt >= 0f && clip != null && (loop || startOffset + Time.time - startedAt < clip.length)) ||
            Time.time < oneShotEnds;

        public void Play() => startedAt = Time.time;

        /// <summary>
        /// The volumeScale argument is ignored here, while Unity plays the one-shot louder or
        /// quieter by it.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            oneShotEnds = Mathf.Max(oneShotEnds, Time.time + oneShot.length);
        }
    }
}
