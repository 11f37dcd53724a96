// Engine stand-in (not Unity): a source counts as playing for its clip's length (over pitch) after Play, unless it loops; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// The state is always Loaded in this stub, and LoadAudioData always reports success,
        /// whereas in Unity both follow the clip's real loading.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip m_clip;
        bool m_playing, m_paused;
        double m_startedAt, m_pausedAt, m_oneShotsEnd = double.NegativeInfinity;
        float m_pitch = 1f;

        public AudioClip clip { get => m_clip; set { if (m_clip != value) { Stop(); m_clip = value; } } }
        public float volume { get; set; } = 1f;
        public float pitch { get => m_pitch; set { float t = time; m_pitch = value; if (m_playing) time = t; } }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        static double Now => Time.unscaledTimeAsDouble;
        float Rate => Math.Abs(m_pitch) < 1e-6f ? 1e-6f : Math.Abs(m_pitch);
        double Elapsed => ((m_paused ? m_pausedAt : Now) - m_startedAt) * Rate;

        void OnEnable() { if (playOnAwake && m_clip != null && !m_playing) Play(); }
        void OnDisable() { m_playing = m_paused = false; m_oneShotsEnd = double.NegativeInfinity; }

        /// <summary>True from Play for the clip's length (over pitch), for ever when looping; also while a one-shot sounds.</summary>
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (Now < m_oneShotsEnd && !m_paused) return true;
                if (!m_playing || m_paused || m_clip == null) return false;
                if (loop) return true;
                if (Elapsed < m_clip.length) return true;
                m_playing = false;
                return false;
            }
        }
        /// <summary>The playback position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                if (!m_playing || m_clip == null || m_clip.length <= 0f) return 0f;
                double e = Elapsed;
                return (float)(loop ? e % m_clip.length : Math.Min(e, m_clip.length));
            }
            set
            {
                if (m_clip == null) return;
                double t = Math.Max(0.0, Math.Min(value, m_clip.length));
                m_startedAt = (m_paused ? m_pausedAt : Now) - t / Rate;
            }
        }

        public void Play()
        {
            if (m_clip == null || !isActiveAndEnabled) return;
            m_playing = true; m_paused = false;
            m_startedAt = Now;
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored in this stub, while in Unity it scales the one-shot's volume.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            m_oneShotsEnd = Math.Max(m_oneShotsEnd, Now + clip.length / Rate);
        }
        public void Stop() { m_playing = m_paused = false; m_oneShotsEnd = double.NegativeInfinity; }
        public void Pause() { if (m_playing && !m_paused) { m_paused = true; m_pausedAt = Now; } }
        public void UnPause() { if (m_paused) { m_startedAt += Now - m_pausedAt; m_paused = false; } }

        internal protected override Object CloneObject()
        {
            var s = (AudioSource)base.CloneObject();
            s.m_playing = s.m_paused = false;
            s.m_oneShotsEnd = double.NegativeInfinity;
            return s;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
