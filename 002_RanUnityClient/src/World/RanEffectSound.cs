/*
 * Plays an effect's sounds from this GameObject: each Part whose clip loads gets its own 3D
 * AudioSource, held in sources at the same index as the part, next to its started and forceStopped
 * flags. Update runs a clock that wraps every CycleTime seconds and plays each source only inside
 * its own BeginTime to BeginTime + LifeTime window, at the manager's effective SFX volume.
 * OnEnable restarts the clock and, with lazy content on, retries parts whose clip was missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// The .egp's sound, played where the effect is: each part that names a sound and
    /// a 3D range becomes an AudioSource, timed against the part's own BeginTime and
    /// LifeTime, over the group's CycleTime.
    public sealed class RanEffectSound : MonoBehaviour
    {
        [System.Serializable]
        public struct Part
        {
            public string ClipName;
            public bool   Loop;
            public float  MinRange;
            public float  MaxRange;
            public float  BeginTime;
            public float  LifeTime;
        }

        [Tooltip("One entry per node of the effect that names a sound, in file order.")]
        public Part[] Parts = System.Array.Empty<Part>();
        [Tooltip("Seconds for one pass of the whole group.")]
        public float  CycleTime = 1f;

        /// <summary>
        /// Caps how many enables may run RetryMissingSources; each call that gets past the guard
        /// counts once, whether or not it finds a clip.
        /// </summary>
        const int LiteSfxRetries = 3;

        AudioSource[] sources;
        bool[]        started;
        /// <summary>
        /// Set when a part is stopped because its window ended, its clip ran out or the sound is
        /// muted. It keeps the part silent until the clock wraps or the component is enabled again.
        /// </summary>
        bool[]        forceStopped;
        float         elapsed;
        float         previousNow;
        List<int>     missingParts;
        int           sfxRetriesUsed;

        void OnEnable()
        {
            elapsed = 0f;
            previousNow = 0f;
            // Decided before EnsureSources runs. The retry only applies when the arrays already
            // match Parts, because a rebuild loads every clip again itself.
            bool retry = RanLazyContent.Enabled && missingParts != null && missingParts.Count > 0
                         && sources != null && sources.Length == Parts.Length;
            EnsureSources();
            if (retry) RetryMissingSources();
            for (int i = 0; i < Parts.Length; i++)
            {
                started[i] = false;
                forceStopped[i] = false;
                if (sources[i] != null) sources[i].Stop();
            }
        }

        void OnDisable()
        {
            if (sources == null) return;
            foreach (var s in sources) if (s != null) s.Stop();
        }

        /// One source per part whose clip loads. With lazy clips on, a part whose clip
        /// is not there yet is remembered, so a later enable can try it again.
        void EnsureSources()
        {
            // Arrays already sized to Parts are kept as they are. A changed Parts length rebuilds
            // all three arrays and loads every clip again.
            if (sources != null && sources.Length == Parts.Length) return;

            sources = new AudioSource[Parts.Length];
            started = new bool[Parts.Length];
            forceStopped = new bool[Parts.Length];
            if (RanLazyContent.Enabled && missingParts != null) missingParts.Clear();

            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                var clip = RanUnityClient.Assets.RanAudioManager.Instance.LoadSfxClip(p.ClipName);
                if (clip == null)
                {
                    // Only a part that names a clip is remembered. An empty ClipName just leaves
                    // its slot null, and Update skips null slots.
                    if (RanLazyContent.ClipsEnabled && !string.IsNullOrEmpty(p.ClipName))
                        (missingParts ?? (missingParts = new List<int>(2))).Add(i);
                    continue;
                }

                var src = gameObject.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = p.Loop;
                src.playOnAwake = false;
                src.spatialBlend = 1f;                         // positional
                src.rolloffMode = AudioRolloffMode.Linear;
                // Fallback ranges: MinRange 0 with MaxRange 0 gives 100 and 250. MinRange 50 with
                // MaxRange 40 gives 50 and 250, because a max that is not above the min is
                // replaced.
                src.minDistance = p.MinRange > 0f ? p.MinRange : 100f;
                src.maxDistance = p.MaxRange > p.MinRange ? p.MaxRange : 250f;
                sources[i] = src;
                Preload(clip);
            }
        }

        // Tries the parts whose clip was missing once more, a limited number of times.
        void RetryMissingSources()
        {
            if (sfxRetriesUsed >= LiteSfxRetries || RanUnityClient.Assets.RanAudioManager.Instance == null) return;
            sfxRetriesUsed++;

            // Walks backwards so that RemoveAt(i) never shifts an entry not yet visited.
            for (int i = missingParts.Count - 1; i >= 0; i--)
            {
                int index = missingParts[i];
                // Entries that point outside the arrays, or at a slot that already has a source,
                // are dropped instead of loaded.
                if (index < 0 || index >= Parts.Length || index >= sources.Length || sources[index] != null)
                {
                    missingParts.RemoveAt(i);
                    continue;
                }

                var p = Parts[index];
                var clip = RanUnityClient.Assets.RanAudioManager.Instance.LoadSfxClip(p.ClipName);
                if (clip == null) continue;

                var src = gameObject.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = p.Loop;
                src.playOnAwake = false;
                src.spatialBlend = 1f;                         // positional
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = p.MinRange > 0f ? p.MinRange : 100f;
                src.maxDistance = p.MaxRange > p.MinRange ? p.MaxRange : 250f;
                sources[index] = src;
                Preload(clip);
                missingParts.RemoveAt(i);
                RanRuntimeCounters.Inc(RanCounter.SfxRetryHit, p.ClipName);
            }
        }

        // Preload from the main thread, once the clip has a source: LoadAudioData is a
        // main-thread call.
        static void Preload(AudioClip clip)
        {
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        void Update()
        {
            if (sources == null) return;

            elapsed += Time.deltaTime;
            // Wrapped clock: with CycleTime 1 and elapsed 2.3, now is 0.3. A CycleTime of zero or
            // less never wraps, so each part plays at most once per enable.
            float now = CycleTime > 0f ? Mathf.Repeat(elapsed, CycleTime) : elapsed;
            bool cycleBegan = now < previousNow;
            previousNow = now;

            float volume = RanUnityClient.Assets.RanAudioManager.Instance.GetEffectiveSfxVolume();
            bool muted = volume <= 0f;

            for (int i = 0; i < Parts.Length; i++)
            {
                var src = sources[i];
                if (src == null) continue;

                if (cycleBegan) { forceStopped[i] = false; started[i] = false; }

                if (muted)
                {
                    // Off, not gated: `continue` here would leave a sound that was already
                    // running playing to its end, which is not what "mute" means.
                    src.Stop();
                    // The flag outlives the mute, so unmuting mid-cycle leaves the part silent
                    // until the next wrap.
                    forceStopped[i] = true;
                    continue;
                }

                var p = Parts[i];
                // A started part that is no longer playing, while its clip data is loaded, has
                // ended on its own, for example a short non-looping clip inside a longer LifeTime.
                // The loaded check keeps a clip that is still loading from counting as finished.
                bool overran = started[i] && !src.isPlaying
                               && src.clip != null && src.clip.loadState == AudioDataLoadState.Loaded;

                // The window is BeginTime <= now < BeginTime + LifeTime, so BeginTime 0.2 with
                // LifeTime 0.5 plays from 0.2 to 0.7 of each cycle. Once stopped here, the part
                // stays off until the clock wraps.
                if (now >= p.BeginTime + p.LifeTime || overran)
                {
                    src.Stop();
                    forceStopped[i] = true;
                }
                else if (p.BeginTime <= now && !forceStopped[i])
                {
                    src.volume = volume;
                    if (!src.isPlaying) src.Play();
                    started[i] = true;
                }
            }
        }
    }
}
