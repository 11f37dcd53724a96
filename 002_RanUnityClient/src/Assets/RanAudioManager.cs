/*
 * Plays all client audio from one persistent object. Two looping sources cross-fade background
 * music, one source carries ambient loops, one plays UI one-shots, and a pool of 24 child sources
 * plays 2D or positioned 3D effects. Requests resolve names or sound IDs to clips through
 * RanSoundTable and RanMapBundles. Loaded clips go into one cache keyed by a normalized "BGM/" or
 * "SFX/" path, bounded by a least-recently-used list. Name and ID lookup tables sit in front of
 * that cache, and alias records tie their entries to a cache key, so trimming or flushing that key
 * removes them too. Volumes combine a channel level, masterVolume and a mute flag; channel levels
 * and mutes load from PlayerPrefs in Awake and are written only by SaveSettings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Assets
{
    /// <summary>
    /// Core audio management system for Ran Online Unity client.
    /// Implements BGM cross-fading, pooled SFX playback, ambient loops, and UI sound handling.
    /// Uses RanSoundTable for sound ID and map BGM lookups.
    /// </summary>
    public class RanAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the singleton; Awake assigns it, so the first component to wake is
        /// kept and any later one destroys its GameObject.
        /// </summary>
        private static RanAudioManager instance;
        /// <summary>
        /// Lets callers check for the manager without the Instance getter creating one as a side
        /// effect.
        /// </summary>
        public static bool HasInstance => instance != null;
        /// <summary>
        /// Creates the manager on first access when none exists. AddComponent runs Awake on the new
        /// active GameObject before returning, and Awake already assigns instance, so the
        /// assignment here stores the same component.
        /// </summary>
        public static RanAudioManager Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("[RanAudioManager]");
                    instance = go.AddComponent<RanAudioManager>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        /// <summary>
        /// Channel levels run 0..1, and the setters clamp with Mathf.Clamp01. masterVolume is
        /// neither read by LoadSettings nor written by SaveSettings, so it starts from its field
        /// value on each run.
        /// </summary>
        [Header("Volume Settings")]
        [Range(0f, 1f)] public float masterVolume = 1.0f;
        [Range(0f, 1f)] public float bgmVolume = 0.7f;
        [Range(0f, 1f)] public float sfxVolume = 0.9f;
        [Range(0f, 1f)] public float ambienceVolume = 0.5f;

        /// <summary>
        /// A mute flag makes the matching effective volume 0. SFX playback methods also return
        /// early while sfxMuted is set.
        /// </summary>
        public bool bgmMuted = false;
        public bool sfxMuted = false;
        public bool ambienceMuted = false;

        // BGM Cross-fading sources
        private AudioSource bgmSourceA;
        private AudioSource bgmSourceB;
        /// <summary>
        /// Marks which BGM source is the audible one. CrossFadeBgmRoutine flips it only when a fade
        /// completes, so while a fade is running it still points at the outgoing source.
        /// </summary>
        private bool isPlayingSourceA = true;
        /// <summary>
        /// The running cross-fade or fade-out, kept so a new request can stop it first; each
        /// routine sets it back to null when it finishes.
        /// </summary>
        private Coroutine bgmFadeCoroutine;
        /// <summary>
        /// Lowercased, extension-free name of the track last started, and empty after StopBGM.
        /// PlayBGM uses it to skip repeat requests, and FlushClipCaches uses it to keep that
        /// track's clip.
        /// </summary>
        private string currentBgmName = "";

        // Ambient loop source
        private AudioSource ambienceSource;

        // UI Sound source
        private AudioSource uiSource;

        // SFX Source Pool
        private const int SFX_POOL_SIZE = 24;
        /// <summary>
        /// Filled once in InitializeAudioSources and not resized afterwards; GetAvailableSfxSource
        /// scans it in order.
        /// </summary>
        private List<AudioSource> sfxPool = new List<AudioSource>();

        // RAM cache for loaded AudioClips. Capped as an LRU so the cache stays bounded;
        // a trimmed clip simply reloads on its next use.
        private readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// The most recently used key is at the front; TrimClipCache evicts from the back. It holds
        /// exactly the keys of clipCache.
        /// </summary>
        private readonly LinkedList<string> clipLru = new LinkedList<string>();
        /// <summary>
        /// Maps each key to its list node, so touching a key moves it without searching the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> clipLruNodes = new Dictionary<string, LinkedListNode<string>>();
        /// <summary>
        /// Example: when a 193rd distinct key is touched, TrimClipCache removes the key at the tail
        /// together with its name and ID aliases.
        /// </summary>
        private const int MaxCachedClips = 192;

        // Aliases that resolve to each cached key. Trimming a key must drop these too, or the
        // lookup dictionaries keep the AudioClip reference alive and the memory never frees.
        private sealed class ClipAliases
        {
            /// <summary>
            /// Raw requested names that sfxByName holds for this key. For example, both "Hit.wav"
            /// and "hit.ogg" belong to key "SFX/hit".
            /// </summary>
            public readonly List<string> Names = new List<string>();
            /// <summary>
            /// Sound IDs that sfxById holds for this key.
            /// </summary>
            public readonly List<int> Ids = new List<int>();
        }

        /// <summary>
        /// Marks a key as most recently used and creates its node on the first touch. An existing
        /// node is detached before AddFirst, because LinkedList throws when given a node that
        /// already belongs to a list. The List check keeps Remove from throwing for a node that is
        /// not in this list.
        /// </summary>
        private void TouchClip(string key)
        {
            LinkedListNode<string> node;
            if (clipLruNodes.TryGetValue(key, out node))
            {
                if (node.List == clipLru) clipLru.Remove(node);
                clipLru.AddFirst(node);
            }
            else
            {
                clipLruNodes[key] = clipLru.AddFirst(key);
            }
        }

        /// <summary>
        /// Evicts least recently used keys until at most MaxCachedClips remain. Callers touch the
        /// new key before trimming, so the clip just loaded is at the front and is never the one
        /// evicted. Each eviction clears the key from the list, the node map, the cache and its
        /// aliases.
        /// </summary>
        private void TrimClipCache()
        {
            while (clipLru.Count > MaxCachedClips)
            {
                var tail = clipLru.Last;
                clipLru.RemoveLast();
                clipLruNodes.Remove(tail.Value);
                clipCache.Remove(tail.Value);
                DropAliases(tail.Value);
            }
        }

        /// <summary>
        /// Alias records per cache key, created on demand by AliasesFor and removed by DropAliases.
        /// </summary>
        private readonly Dictionary<string, ClipAliases> aliasOfKey = new Dictionary<string, ClipAliases>();
        /// <summary>
        /// Maps a raw requested name to its clip. LoadSfxClip checks this first, before the
        /// negative cache and the normalized key.
        /// </summary>
        private readonly Dictionary<string, AudioClip> sfxByName = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Raw names that were still missing after content was ready; LoadSfxClip returns null for
        /// them without probing the bundles again.
        /// </summary>
        private readonly HashSet<string> missingSfx = new HashSet<string>();
        /// <summary>
        /// Maps a sound ID to its clip; LoadSfxClipById fills it after a successful load.
        /// </summary>
        private readonly Dictionary<int, AudioClip> sfxById = new Dictionary<int, AudioClip>();
        /// <summary>
        /// IDs whose clip could not be loaded once content was ready; LoadSfxClipById returns null
        /// for them straight away.
        /// </summary>
        private readonly HashSet<int> missingSfxIds = new HashSet<int>();

        // Removes this clip's name/ID lookups; called wherever a key leaves the LRU cache.
        private void DropAliases(string key)
        {
            ClipAliases aliases;
            // Returns early when no name or ID alias was ever added for the key, as with BGM keys,
            // which LoadBgmClip gives no aliases.
            if (!aliasOfKey.TryGetValue(key, out aliases)) return;
            aliasOfKey.Remove(key);
            foreach (var name in aliases.Names) sfxByName.Remove(name);
            foreach (var id in aliases.Ids) sfxById.Remove(id);
        }

        /// <summary>
        /// Returns the alias record for a key, creating and storing an empty one on first use, so
        /// callers can append without a null check.
        /// </summary>
        private ClipAliases AliasesFor(string key)
        {
            ClipAliases aliases;
            if (!aliasOfKey.TryGetValue(key, out aliases))
                aliasOfKey[key] = aliases = new ClipAliases();
            return aliases;
        }

        // World teardown flush: every cached clip goes except the current BGM track.
        public void FlushClipCaches()
        {
            // Builds the key the same way LoadBgmClip does, so the current track's cache entry is
            // recognised and spared. When no track is current it is null, which matches no key, so
            // every entry is flushed.
            string keepBgm = string.IsNullOrEmpty(currentBgmName)
                ? null : "BGM/" + currentBgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");
            int flushed = 0;
            // Iterates over a copy of the keys, because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (var key in new List<string>(clipCache.Keys))
            {
                if (key == keepBgm) continue;
                clipCache.Remove(key);
                DropAliases(key);
                LinkedListNode<string> node;
                // Each flushed key also loses its LRU node, so the list stays in step with
                // clipCache. The kept BGM key keeps its node.
                if (clipLruNodes.TryGetValue(key, out node))
                {
                    if (node.List == clipLru) clipLru.Remove(node);
                    clipLruNodes.Remove(key);
                }
                flushed++;
            }
            // A final sweep over both lookup tables, independent of the alias records, for entries
            // whose clip is no longer cached.
            PruneOrphanAliases();
            Debug.Log($"[RanAudioManager] Flushed {flushed} cached clip(s) on world teardown " +
                      $"({clipCache.Count} kept).");
        }

        // Drops name/ID entries whose clip already left the cache.
        private void PruneOrphanAliases()
        {
            // Keys are collected first and removed afterwards, since a dictionary cannot change
            // while it is being enumerated. The null test uses Unity's equality, which also treats
            // a destroyed clip as null. ContainsValue scans the whole cache, so the cost grows
            // with the number of lookup entries times the number of cached clips.
            var stale = new List<string>();
            foreach (var kv in sfxByName)
                if (kv.Value == null || !clipCache.ContainsValue(kv.Value)) stale.Add(kv.Key);
            foreach (var key in stale) sfxByName.Remove(key);

            var staleIds = new List<int>();
            foreach (var kv in sfxById)
                if (kv.Value == null || !clipCache.ContainsValue(kv.Value)) staleIds.Add(kv.Key);
            foreach (var key in staleIds) sfxById.Remove(key);
        }

        #region Lifecycle

        /// <summary>
        /// A second manager destroys its whole GameObject, not just this component, and returns
        /// before building any sources. Settings load before the sources are created.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);

            LoadSettings();
            InitializeAudioSources();

            // Ensure RanSoundTable is loaded in memory
            RanSoundTable.EnsureInitialized();
        }

        /// <summary>
        /// Reads the three channel levels and mutes. When a key is absent it uses the same defaults
        /// as the field initializers, and a stored 1 means muted. It only sets fields, so sources
        /// already playing keep their volume until a setter calls UpdateActiveVolumes.
        /// </summary>
        public void LoadSettings()
        {
            bgmVolume = PlayerPrefs.GetFloat("Ran_BGMVolume", 0.7f);
            bgmMuted = PlayerPrefs.GetInt("Ran_BGMMute", 0) == 1;

            sfxVolume = PlayerPrefs.GetFloat("Ran_SFXVolume", 0.9f);
            sfxMuted = PlayerPrefs.GetInt("Ran_SFXMute", 0) == 1;

            ambienceVolume = PlayerPrefs.GetFloat("Ran_EnvVolume", 0.5f);
            ambienceMuted = PlayerPrefs.GetInt("Ran_EnvMute", 0) == 1;
        }

        /// <summary>
        /// Writes the keys that LoadSettings reads and commits them with PlayerPrefs.Save. No
        /// setter calls this, so changes outlast the session only after an explicit call.
        /// </summary>
        public void SaveSettings()
        {
            PlayerPrefs.SetFloat("Ran_BGMVolume", bgmVolume);
            PlayerPrefs.SetInt("Ran_BGMMute", bgmMuted ? 1 : 0);

            PlayerPrefs.SetFloat("Ran_SFXVolume", sfxVolume);
            PlayerPrefs.SetInt("Ran_SFXMute", sfxMuted ? 1 : 0);

            PlayerPrefs.SetFloat("Ran_EnvVolume", ambienceVolume);
            PlayerPrefs.SetInt("Ran_EnvMute", ambienceMuted ? 1 : 0);

            PlayerPrefs.Save();
        }

        /// <summary>
        /// The four 2D sources go on the manager's own GameObject. Each pooled SFX source gets its
        /// own child GameObject, so it can be moved to a world position without moving the others.
        /// As children, they survive scene loads with the manager.
        /// </summary>
        private void InitializeAudioSources()
        {
            // 1. BGM Sources
            bgmSourceA = gameObject.AddComponent<AudioSource>();
            bgmSourceA.loop = true;
            bgmSourceA.playOnAwake = false;
            bgmSourceA.spatialBlend = 0.0f; // 2D

            bgmSourceB = gameObject.AddComponent<AudioSource>();
            bgmSourceB.loop = true;
            bgmSourceB.playOnAwake = false;
            bgmSourceB.spatialBlend = 0.0f; // 2D

            // 2. Ambience Source
            ambienceSource = gameObject.AddComponent<AudioSource>();
            ambienceSource.loop = true;
            ambienceSource.playOnAwake = false;
            ambienceSource.spatialBlend = 0.0f; // 2D

            // 3. UI Source
            uiSource = gameObject.AddComponent<AudioSource>();
            uiSource.loop = false;
            uiSource.playOnAwake = false;
            uiSource.spatialBlend = 0.0f; // 2D

            // 4. Pooled SFX Sources
            for (int i = 0; i < SFX_POOL_SIZE; i++)
            {
                var sfxGo = new GameObject($"SFX_Source_{i}");
                sfxGo.transform.SetParent(transform);
                var src = sfxGo.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.spatialBlend = 1.0f; // 3D default
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                // These are pool defaults only. Play3DSFX overwrites min and max distance on every
                // positioned play, and Play2DSFX sets spatialBlend to 0.
                src.minDistance = 200f;
                src.maxDistance = 2000f;
                sfxPool.Add(src);
            }
        }
        #endregion

        #region Loading & Resources

        /// <summary>
        /// Returns the clip cached under a key such as "BGM/atype_a" for "Atype_A.ogg". On a miss
        /// it probes the bundles with the name as given, then lowercased. PlayBGM passes a name
        /// that is already lowercased and extension-free, so both probes use the same path. A miss
        /// is warned about each time and is not remembered, unlike SFX misses.
        /// </summary>
        public AudioClip LoadBgmClip(string bgmName)
        {
            if (string.IsNullOrEmpty(bgmName)) return null;

            string cacheKey = "BGM/" + bgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");
            AudioClip clip;
            // A cached entry that compares as null, such as a destroyed clip, falls through and is
            // loaded again.
            if (clipCache.TryGetValue(cacheKey, out clip) && clip != null)
            {
                TouchClip(cacheKey);
                return clip;
            }

            // Try the name as given first, then lowercase
            clip = RanMapBundles.Load<AudioClip>("Sounds/BGM/" + bgmName);
            if (clip == null)
                clip = RanMapBundles.Load<AudioClip>("Sounds/BGM/" + bgmName.ToLower());

            if (clip != null)
            {
                clipCache[cacheKey] = clip;
                TouchClip(cacheKey);
                TrimClipCache();
            }
            else
            {
                Debug.LogWarning($"[RanAudioManager] BGM clip not found: Sounds/BGM/{bgmName}");
            }
            return clip;
        }

        /// <summary>
        /// Resolves in this order: exact-name lookup, negative cache, shared normalized key, then
        /// the bundles. For example, "Sword_Hit.wav" becomes base "Sword_Hit" and key
        /// "SFX/sword_hit"; a later "sword_hit.ogg" finds that key and only adds a name alias. The
        /// extension strip is case-sensitive, so ".WAV" stays part of the name.
        /// </summary>
        public AudioClip LoadSfxClip(string sfxName)
        {
            if (string.IsNullOrEmpty(sfxName)) return null;

            // Name lookup: repeated calls with the same name skip the loading path entirely.
            AudioClip retained;
            if (sfxByName.TryGetValue(sfxName, out retained) && retained != null)
                return retained;

            // A missing clip is a terminal answer once content is ready, so an absent name
            // is not re-probed and re-warned on every call. Keyed on the raw name.
            if (missingSfx.Contains(sfxName)) return null;

            string baseName = sfxName.Replace(".wav", "").Replace(".ogg", "").Trim();

            // Cache key normalizes the extension and case, so a .wav name and its .ogg twin share
            // one AudioClip instead of decoding the same asset twice (VRAM/RAM).
            string cacheKey = "SFX/" + baseName.ToLower();
            AudioClip cached;
            if (clipCache.TryGetValue(cacheKey, out cached) && cached != null)
            {
                // Records the raw name both in the lookup and in the key's alias list, so evicting
                // the key later removes this name as well.
                sfxByName[sfxName] = cached;
                AliasesFor(cacheKey).Names.Add(sfxName);
                TouchClip(cacheKey);
                return cached;
            }

            // Try the name as given first, then lowercase.
            AudioClip clip = RanMapBundles.Load<AudioClip>("Sounds/SFX/" + baseName);
            if (clip == null)
                clip = RanMapBundles.Load<AudioClip>("Sounds/SFX/" + baseName.ToLower());

            if (clip != null)
            {
                clipCache[cacheKey] = clip;
                sfxByName[sfxName] = clip;
                AliasesFor(cacheKey).Names.Add(sfxName);
                TouchClip(cacheKey);
                TrimClipCache();
            }
            else
            {
                // Content not ready yet: nothing to conclude.
                if (!RanMapBundles.ContentReady) return null;

                missingSfx.Add(sfxName);
                Debug.LogWarning($"[RanAudioManager] SFX clip not found (this is reported once): " +
                                 $"Sounds/SFX/{baseName}. Resources.Load is CASE-SENSITIVE on " +
                                 $"Android and not in the Windows Editor - check the case first.");
            }
            return clip;
        }

        /// <summary>
        /// Maps the ID to a clip name through RanSoundTable, loads it with LoadSfxClip, and then
        /// caches the result by ID. A null or empty clip name makes LoadSfxClip return null, and
        /// once content is ready that result is recorded as a missing ID.
        /// </summary>
        public AudioClip LoadSfxClipById(int soundId)
        {
            AudioClip retained;
            if (sfxById.TryGetValue(soundId, out retained) && retained != null)
                return retained;

            // Negative result: a soundId without a loadable clip is reported once and not retried.
            if (missingSfxIds.Contains(soundId)) return null;

            string clipName = RanSoundTable.GetClipName(soundId);
            AudioClip clip = LoadSfxClip(clipName);
            if (clip == null)
            {
                if (!RanMapBundles.ContentReady) return null;
                missingSfxIds.Add(soundId);
                Debug.LogWarning($"[RanAudioManager] Failed to load clip for soundId {soundId} " +
                                 $"(clipName: {clipName}). Reported once.");
            }
            else
            {
                sfxById[soundId] = clip;
                // Route the alias through the same normalized key LoadSfxClip cached the clip
                // under, so trimming it drops this lookup too.
                string baseName = clipName.Replace(".wav", "").Replace(".ogg", "").Trim().ToLower();
                AliasesFor("SFX/" + baseName).Ids.Add(soundId);
            }
            return clip;
        }
        #endregion

        #region BGM Playback (Dual Crossfade)

        /// <summary>
        /// Starts or switches map background music using strict map-index mapping.
        /// </summary>
        /// <param name="mapId">Map ID</param>
        /// <param name="fadeDuration">Cross-fade duration in seconds</param>
        public void PlayMapBGM(int mapId, float fadeDuration = 1.0f)
        {
            // When RanSoundTable marks the map's track as no music, the current track fades out
            // instead.
            string bgmName = RanSoundTable.GetMapBgm(mapId);
            if (RanSoundTable.IsNoBgm(bgmName))
            {
                StopBGM(fadeDuration);
                return;
            }

            PlayBGM(bgmName, fadeDuration);
        }

        /// <summary>
        /// Starts or switches background music by BGM file name, with cross-fade transition.
        /// </summary>
        /// <param name="bgmName">e.g. "atype_a.ogg"</param>
        /// <param name="fadeDuration">Cross-fade duration in seconds</param>
        /// <param name="loop">Whether the music track should loop</param>
        public void PlayBGM(string bgmName, float fadeDuration = 1.0f, bool loop = true)
        {
            if (RanSoundTable.IsNoBgm(bgmName))
            {
                StopBGM(fadeDuration);
                return;
            }

            // Normalizes the name the same way as the cache key, turning "Atype_A.ogg" into
            // "atype_a".
            string cleanBgmName = bgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");

            // If we are already playing this exact background music, don't restart
            if (currentBgmName == cleanBgmName)
            {
                // During a cross-fade the flag still points at the outgoing source, which is
                // playing, so a repeat request for the incoming track also returns here. Once the
                // track has stopped, the same name starts it again.
                if ((isPlayingSourceA && bgmSourceA.isPlaying) || (!isPlayingSourceA && bgmSourceB.isPlaying))
                    return;
            }

            AudioClip newClip = LoadBgmClip(cleanBgmName);
            if (newClip == null)
            {
                // A clip that cannot be loaded leaves both the current music and currentBgmName
                // unchanged.
                return;
            }

            // Set before the fade starts, so the check above recognises repeat requests made
            // during the fade.
            currentBgmName = cleanBgmName;

            // Stopping the old routine leaves its sources at the volumes they had reached, and the
            // new fade lowers the outgoing source from that point.
            if (bgmFadeCoroutine != null) StopCoroutine(bgmFadeCoroutine);
            bgmFadeCoroutine = StartCoroutine(CrossFadeBgmRoutine(newClip, fadeDuration, loop));
        }

        // Fetches a BGM track, then plays it unless a later request has superseded it.
        private string pendingBgm;
        /// <summary>
        /// Waits for RanMapBundles.EnsureBgm and plays only if pendingBgm still equals track. A
        /// caller must set pendingBgm to the track before starting this routine, or the comparison
        /// fails and nothing plays. The track is stored unnormalized as currentBgmName, so the skip
        /// check in PlayBGM matches it only if it is already lowercased with no extension.
        /// </summary>
        private IEnumerator PlayBgmWhenFetched(string track, float fadeDuration, bool loop)
        {
            yield return RanMapBundles.EnsureBgm(track);
            // A later PlayBGM has superseded this one: playing the stale track over it would
            // ignore whatever the map asked for.
            if (pendingBgm != track) yield break;
            pendingBgm = null;

            var clip = LoadBgmClip(track);
            if (clip == null) yield break;

            currentBgmName = track;
            if (bgmFadeCoroutine != null) StopCoroutine(bgmFadeCoroutine);
            bgmFadeCoroutine = StartCoroutine(CrossFadeBgmRoutine(clip, fadeDuration, loop));
        }

        /// <summary>
        /// Starts the new clip silent on the idle source. Over duration seconds it raises that
        /// source linearly to the effective BGM volume and lowers the current source from its
        /// present volume to zero. For example, with bgmVolume 0.7, masterVolume 1 and duration 1,
        /// the incoming source is at 0.35 after half a second. The target volume is read once, at
        /// the start.
        /// </summary>
        private IEnumerator CrossFadeBgmRoutine(AudioClip newClip, float duration, bool loop)
        {
            AudioSource activeSource = isPlayingSourceA ? bgmSourceA : bgmSourceB;
            AudioSource incomingSource = isPlayingSourceA ? bgmSourceB : bgmSourceA;

            incomingSource.clip = newClip;
            incomingSource.loop = loop;
            incomingSource.volume = 0f;
            incomingSource.Play();

            float targetVolume = GetEffectiveBgmVolume();
            float startActiveVol = activeSource.volume;

            float elapsed = 0f;
            // Unscaled time keeps the fade running while Time.timeScale is 0. A duration of 0 or
            // less skips the loop, and the volumes jump to their final values.
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // t can exceed 1 on the last frame; Mathf.Lerp clamps it.
                float t = elapsed / duration;

                incomingSource.volume = Mathf.Lerp(0f, targetVolume, t);
                activeSource.volume = Mathf.Lerp(startActiveVol, 0f, t);

                yield return null;
            }

            incomingSource.volume = targetVolume;
            activeSource.Stop();
            activeSource.volume = 0f;

            // The flag flips only here, so a fade cut short by StopCoroutine leaves it unchanged.
            isPlayingSourceA = !isPlayingSourceA;
            bgmFadeCoroutine = null;
        }

        /// <summary>
        /// Clearing currentBgmName lets a later PlayBGM of the same track start it again, and
        /// leaves FlushClipCaches no BGM key to keep. The clips stay assigned to the sources after
        /// the fade.
        /// </summary>
        public void StopBGM(float fadeDuration = 1.0f)
        {
            currentBgmName = "";
            if (bgmFadeCoroutine != null) StopCoroutine(bgmFadeCoroutine);
            bgmFadeCoroutine = StartCoroutine(FadeOutBgmRoutine(fadeDuration));
        }

        /// <summary>
        /// Lowers both sources linearly from their current volumes to zero over duration seconds of
        /// unscaled time, then stops them. The active flag does not change, so the next cross-fade
        /// puts its new clip on the other source.
        /// </summary>
        private IEnumerator FadeOutBgmRoutine(float duration)
        {
            // Both sources are faded and stopped, so a track caught mid cross-fade stops as well.
            AudioSource active = isPlayingSourceA ? bgmSourceA : bgmSourceB;
            AudioSource other = isPlayingSourceA ? bgmSourceB : bgmSourceA;
            float startVol = active.volume;
            float otherStartVol = other.volume;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                active.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
                other.volume = Mathf.Lerp(otherStartVol, 0f, elapsed / duration);
                yield return null;
            }

            active.Stop();
            active.volume = 0f;
            other.Stop();
            other.volume = 0f;
            bgmFadeCoroutine = null;
        }
        #endregion

        #region Ambient Loops

        /// <summary>
        /// Ambient clips resolve through the SFX ID path, so they load from the SFX folder and
        /// share its cache. The volume argument scales the effective ambience volume: 0.5 ×
        /// (ambienceVolume 0.5 × masterVolume 1) gives 0.25. With one source, a new call replaces
        /// the current loop, while a missing clip leaves it running.
        /// </summary>
        public void PlayAmbience(int soundId, float volume = 0.5f, bool loop = true)
        {
            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null)
            {
                ambienceSource.clip = clip;
                ambienceSource.loop = loop;
                ambienceSource.volume = GetEffectiveAmbienceVolume() * volume;
                ambienceSource.Play();
            }
        }

        /// <summary>
        /// Stops playback only; the clip stays assigned to the source.
        /// </summary>
        public void StopAmbience()
        {
            if (ambienceSource != null && ambienceSource.isPlaying)
                ambienceSource.Stop();
        }
        #endregion

        #region One-Shot SFX Playback

        /// <summary>
        /// UI sounds play as one-shots on the dedicated 2D source, so they overlap each other and
        /// never take a pooled SFX source. They follow the SFX volume and mute.
        /// </summary>
        public void PlayUISound(int soundId, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null && uiSource != null)
            {
                // Equals the unmuted effective SFX volume times the caller's scale, e.g. 0.5 × 0.9
                // × 1 = 0.45.
                float vol = volumeScale * sfxVolume * masterVolume;
                uiSource.PlayOneShot(clip, vol);
            }
        }

        public void PlayUISound(string clipName, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null && uiSource != null)
            {
                float vol = volumeScale * sfxVolume * masterVolume;
                uiSource.PlayOneShot(clip, vol);
            }
        }

        public void PlayButtonClick()
        {
            // Standard UI select click is sound ID 200
            PlayUISound(200);
        }

        /// <summary>
        /// Plays the clip non-positionally on a pooled source.
        /// </summary>
        public void PlaySFX(int soundId, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null)
            {
                // 2D SFX playback (spatialBlend = 0)
                Play2DSFX(clip, volumeScale);
            }
        }

        public void PlaySFX(string clipName, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null)
            {
                Play2DSFX(clip, volumeScale);
            }
        }

        /// <summary>
        /// The mute is checked here as well as in the public callers. The source moves to the
        /// origin and becomes fully 2D, since the same pooled source may last have played a 3D
        /// sound.
        /// </summary>
        private void Play2DSFX(AudioClip clip, float volumeScale)
        {
            if (sfxMuted) return;

            AudioSource src = GetAvailableSfxSource();
            if (src != null)
            {
                src.transform.position = Vector3.zero;
                src.spatialBlend = 0f;
                float vol = volumeScale * sfxVolume * masterVolume;
                src.PlayOneShot(clip, vol);
            }
        }

        /// <summary>
        /// Positional effect; minDistance and maxDistance default to the values the pool is created
        /// with.
        /// </summary>
        public void PlaySFXAt(int soundId, Vector3 position, float volumeScale = 1.0f, float minDistance = 200.0f, float maxDistance = 2000.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null)
            {
                Play3DSFX(clip, position, volumeScale, minDistance, maxDistance);
            }
        }

        public void PlaySFXAt(string clipName, Vector3 position, float volumeScale = 1.0f, float minDistance = 200.0f, float maxDistance = 2000.0f)
        {
            if (sfxMuted) return;

            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null)
            {
                Play3DSFX(clip, position, volumeScale, minDistance, maxDistance);
            }
        }

        /// <summary>
        /// Each play overwrites position, blend and distances on the chosen source, so no setting
        /// from an earlier 2D or 3D play carries over.
        /// </summary>
        private void Play3DSFX(AudioClip clip, Vector3 position, float volumeScale, float minDistance, float maxDistance)
        {
            if (sfxMuted) return;

            AudioSource src = GetAvailableSfxSource();
            if (src != null)
            {
                src.transform.position = position;
                src.spatialBlend = 1f;
                src.minDistance = minDistance;
                src.maxDistance = maxDistance;
                float vol = volumeScale * sfxVolume * masterVolume;
                src.PlayOneShot(clip, vol);
            }
        }

        /// <summary>
        /// Returns the first idle pooled source in list order. When all 24 are busy it returns
        /// source 0, and the new position and blend then also apply to the one-shots that source is
        /// still playing.
        /// </summary>
        private AudioSource GetAvailableSfxSource()
        {
            // Find an idle source
            for (int i = 0; i < sfxPool.Count; i++)
            {
                if (!sfxPool[i].isPlaying)
                    return sfxPool[i];
            }

            // If all are busy, return the first one, or nothing if the pool is empty
            return sfxPool.Count > 0 ? sfxPool[0] : null;
        }
        #endregion

        #region Volume & Mute controls

        /// <summary>
        /// Clamps to 0..1 and reapplies to the looping sources. Pooled and UI one-shots read
        /// masterVolume only when they start.
        /// </summary>
        public void SetMasterVolume(float vol)
        {
            masterVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetBgmVolume(float vol)
        {
            bgmVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetBgmMute(bool mute)
        {
            bgmMuted = mute;
            UpdateActiveVolumes();
        }

        /// <summary>
        /// There is no reapply step here: each one-shot reads the SFX volume when it starts, so
        /// sounds already playing keep their volume.
        /// </summary>
        public void SetSfxVolume(float vol)
        {
            sfxVolume = Mathf.Clamp01(vol);
        }

        /// <summary>
        /// Takes effect on the next play request; one-shots already playing are not silenced.
        /// </summary>
        public void SetSfxMute(bool mute)
        {
            sfxMuted = mute;
        }

        public void SetAmbienceVolume(float vol)
        {
            ambienceVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetAmbienceMute(bool mute)
        {
            ambienceMuted = mute;
            UpdateActiveVolumes();
        }

        /// <summary>
        /// The effective volume is the channel level times masterVolume, or 0 while muted; e.g. 0.7
        /// × 0.8 = 0.56.
        /// </summary>
        public float GetEffectiveBgmVolume()
        {
            return bgmMuted ? 0f : bgmVolume * masterVolume;
        }

        public float GetEffectiveSfxVolume()
        {
            return sfxMuted ? 0f : sfxVolume * masterVolume;
        }

        public float GetEffectiveAmbienceVolume()
        {
            return ambienceMuted ? 0f : ambienceVolume * masterVolume;
        }

        /// <summary>
        /// Applies effective volumes to the looping sources that are playing. Only the BGM source
        /// the flag marks as active is set; during a cross-fade the running routine overwrites it
        /// again on the next frame.
        /// </summary>
        private void UpdateActiveVolumes()
        {
            float targetBgmVol = GetEffectiveBgmVolume();

            // Check active BGM source
            if (isPlayingSourceA && bgmSourceA.isPlaying)
            {
                bgmSourceA.volume = targetBgmVol;
            }
            else if (!isPlayingSourceA && bgmSourceB.isPlaying)
            {
                bgmSourceB.volume = targetBgmVol;
            }

            // Check ambient source
            if (ambienceSource.isPlaying)
            {
                ambienceSource.volume = GetEffectiveAmbienceVolume();
            }
        }
        #endregion
    }
}
