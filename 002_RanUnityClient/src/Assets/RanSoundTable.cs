using System.Collections.Generic;
using UnityEngine;
using System;

namespace RanUnityClient.Assets
{
    /// <summary>
    /// Authoritative SoundID -> clip-name table, loaded from the bundled
    /// Resources/Data/sound_table.json. IDs are sparse, so lookups go through
    /// the dictionary, never by position into the array.
    /// </summary>
    public static class RanSoundTable
    {
        // ---- SoundIDs the playback sites reference ----
        public const int UI_CLICK                 = 200;
        public const int UI_CLICK_ALT             = 201;
        /// <summary>
        /// Shares ID 200 with UI_CLICK, so both play the same clip; changing either value splits
        /// them.
        /// </summary>
        public const int UI_OPEN_CLOSE            = 200;
        public const int UI_POTION                = 202;
        public const int UI_ERROR                 = 208;
        public const int UI_ENTER_GAME            = 412;
        public const int UI_CREATE_CHAR           = 413;
        public const int UI_EQUIP                 = 255;
        public const int UI_UNEQUIP               = 257;
        public const int UI_LEVEL_UP              = 454;
        public const int UI_SKILL_LEARN           = 370;
        public const int UI_CHAT_MESSAGE          = 720;
        public const int RAIN_AMBIENCE            = 280;
        public const int OUTDOOR_WIND             = 706;
        public const int XMAS_CAROL               = 712;
        public const int XMAS_CAROL_2             = 713;
        public const int HIT_PUNCH_1              = 397;
        public const int HIT_PUNCH_2              = 398;
        public const int HIT_PUNCH_3              = 399;
        public const int HIT_BLADE_1              = 416;
        public const int HIT_BLADE_2              = 417;
        public const int HIT_BLADE_3              = 418;
        public const int HIT_BLUNT_1              = 442;
        public const int HIT_BLUNT_2              = 443;
        public const int HIT_ARROW                = 240;
        public const int HIT_GUNSHOT              = 536;
        public const int SWORD_SWING              = 141;
        public const int SWORD_HURT               = 139;
        public const int BRAWLER_ATTACK           = 204;
        public const int ARCHER_SHOT              = 275;
        public const int SHAMAN_CAST              = 575;
        public const int GUNNER_SHOT              = 754;
        public const int HIT_CRITICAL             = 464;
        public const int FOOTSTEP_WALK            = 216;
        public const int FOOTSTEP_RUN             = 217;
        public const int ITEMDROP_COIN            = 735;
        public const int ITEMDROP_BOX             = 207;
        public const int PICKUP_ITEM              = 205;
        public const int QITEM_FACT               = 203;
        /// <summary>
        /// GRINDING_SUCCEED reuses UI_LEVEL_UP's 454 and GRINDING_FAIL reuses UI_ERROR's 208, so
        /// edits to those IDs move both sounds.
        /// </summary>
        public const int GRINDING_SUCCEED         = 454;
        public const int GRINDING_FAIL            = 208;

        // ---- PK-combo kill-streak announcers ----
        public const int PKCOMBO_FIRST            = 724;
        public const int PKCOMBO_DOUBLE           = 725;
        public const int PKCOMBO_RAMPAGE          = 728;
        /// <summary>
        /// 735 is also ITEMDROP_COIN, so the top announcer and the coin drop resolve to one clip.
        /// </summary>
        public const int PKCOMBO_GODLIKE          = 735;

        // ---- table + public API ----
        private static bool initialized = false;
        private static readonly Dictionary<int, SoundEntry> soundById = new Dictionary<int, SoundEntry>();
        /// <summary>map id -> BGM clip (see map_bgm.json).</summary>
        private static readonly Dictionary<int, string> mapBgmByMid = new Dictionary<int, string>();

        /// <summary>One row of sound_table.json. id is the authoritative SoundID.</summary>
        [Serializable]
        public class SoundEntry
        {
            public int id;        // authoritative SoundID
            public int type;
            public string file;
            public string clip;   // lowercase clip name
            public string comment;
            public string origin;
            public int bufCount;
        }

        [Serializable]
        private class SoundTableJson
        {
            public SoundEntry[] sounds;
        }

        /// <summary>One row of map_bgm.json.</summary>
        [Serializable]
        public class MapBgmEntry
        {
            public int mid;     // map id
            public string level;
            public string bgm;  // clip name (e.g. "s1"); "" = silent
        }

        [Serializable]
        private class MapBgmJson
        {
            public MapBgmEntry[] maps;
        }

        // Named SoundRes clips: resource -> clip name with the extension stripped.
        private static Dictionary<string, string> namedClips;

        /// <summary>
        /// Build the id -> clip map from the bundled Resources/Data/sound_table.json.
        /// Idempotent; called lazily by lookups so offline/test runs work without the
        /// RanAudioManager singleton being up.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (initialized) return;
            // Set before loading, so a missing or broken JSON file is never retried; later lookups
            // run against whatever loaded, possibly an empty table.
            initialized = true;
            LoadSoundTable();
            LoadMapBgmTable();
        }

        /// <summary>Load the authoritative SoundID -> clip table from the bundled sound_table.json.</summary>
        private static void LoadSoundTable()
        {
            TextAsset asset = Resources.Load<TextAsset>("Data/sound_table");
            if (asset == null)
            {
                Debug.LogWarning("[RanSoundTable] Resources/Data/sound_table.json not found!");
                return;
            }
            try
            {
                SoundTableJson data = JsonUtility.FromJson<SoundTableJson>(asset.text);
                // A file that parses to no sounds array loads nothing and logs nothing, and every
                // id then takes the fallback in GetClipName.
                if (data != null && data.sounds != null)
                {
                    foreach (SoundEntry entry in data.sounds)
                    {
                        // Duplicate ids are not rejected; the last row in the file wins.
                        soundById[entry.id] = entry;
                    }
                    Debug.Log($"[RanSoundTable] Loaded {soundById.Count} sound entries from sound_table.json");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[RanSoundTable] Error loading sound_table.json: {e.Message}");
            }
        }

        /// <summary>
        /// named_sounds.json -> clip name (extension stripped) for a
        /// SoundRes resource. null for unmapped names.
        /// </summary>
        public static string Named(string name)
        {
            // Built on first call, separately from EnsureInitialized; if the asset is missing the
            // map stays empty for the rest of the session.
            if (namedClips == null)
            {
                namedClips = new Dictionary<string, string>();
                TextAsset a = Resources.Load<TextAsset>("Data/named_sounds");
                var data = a != null ? JsonUtility.FromJson<NamedJson>(a.text) : null;
                if (data?.sounds != null)
                    foreach (var row in data.sounds)
                        if (!string.IsNullOrEmpty(row.name) && !string.IsNullOrEmpty(row.file))
                            namedClips[row.name] = System.IO.Path.GetFileNameWithoutExtension(row.file);
            }
            // A null name would throw inside TryGetValue, so it is answered with null first.
            return name != null && namedClips.TryGetValue(name, out string clip) ? clip : null;
        }

        /// <summary>Play a SoundRes named clip through the pooled UI channel.</summary>
        public static void PlayNamed(string name, float volume = 1f)
        {
            string clip = Named(name);
            // Silently does nothing when the name is unmapped or no audio manager exists.
            if (clip != null) RanAudioManager.Instance?.PlayUISound(clip, volume);
        }

        [Serializable]
        private class NamedRow { public string name; public string file; }

        [Serializable]
        private class NamedJson { public NamedRow[] sounds; }

        /// <summary>Load map_bgm.json.</summary>
        private static void LoadMapBgmTable()
        {
            TextAsset asset = Resources.Load<TextAsset>("Data/map_bgm");
            if (asset == null)
            {
                Debug.LogWarning("[RanSoundTable] Resources/Data/map_bgm.json not found!");
                return;
            }

            try
            {
                MapBgmJson data = JsonUtility.FromJson<MapBgmJson>(asset.text);
                if (data != null && data.maps != null)
                {
                    foreach (MapBgmEntry entry in data.maps)
                    {
                        // Rows with an empty bgm are stored too, so such a map takes the silent
                        // branch in GetMapBgm instead of the district switch.
                        mapBgmByMid[entry.mid] = entry.bgm ?? string.Empty;
                    }
                    Debug.Log($"[RanSoundTable] Loaded {mapBgmByMid.Count} map BGM entries from map_bgm.json");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[RanSoundTable] Error loading map_bgm.json: {e.Message}");
            }
        }

        /// <summary>
        /// Any of these means "this map deliberately has no BGM".
        /// </summary>
        public static bool IsNoBgm(string bgm)
        {
            // Whitespace-only counts as silent, "null" and "none" match in any case after
            // trimming, and "0" must match exactly.
            if (string.IsNullOrWhiteSpace(bgm)) return true;
            var t = bgm.Trim();
            return t.Equals("null", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("none", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("0", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// BGM clip for a map id, or "" when the map is documented silent.
        /// Priority: map_bgm.json entry > district fallback for maps the table
        /// omits > default "s1".
        /// </summary>
        public static string GetMapBgm(int mapId)
        {
            EnsureInitialized();
            if (mapBgmByMid.TryGetValue(mapId, out string bgm))
            {
                // Empty / "null" / "none" / "0" = documented silent map.
                if (IsNoBgm(bgm)) return string.Empty;
                if (!string.IsNullOrEmpty(bgm)) return bgm;
            }
            // Districts the table omits.
            switch (mapId)
            {
                // Reached only when the map has no stored row; any unlisted id falls back to "s1".
                case 0: case 2: case 3: return "s1";
                case 4: case 5: case 6: return "m1";
                case 7: case 8: case 9: return "c1";
                case 10: case 11: case 12: case 13: case 14: case 15: return "ran07";
                case 22: return "centerarea";
                case 17: return "underground";
                default: return "s1";
            }
        }

        /// <summary>Resolve a sound id to its lowercase clip name.</summary>
        public static string GetClipName(int soundId)
        {
            EnsureInitialized();
            if (soundById.TryGetValue(soundId, out SoundEntry entry) && !string.IsNullOrEmpty(entry.clip))
                return entry.clip;
            // Missing ids, or rows with an empty clip, become an 8-digit zero-padded name: 42
            // gives "00000042".
            return soundId.ToString("D8"); // legacy fallback
        }

        /// <summary>Parsed row for a sound id, or null.</summary>
        public static SoundEntry GetEntry(int soundId)
        {
            EnsureInitialized();
            // Returns null for unknown ids; the lookup fills in the default when the key is
            // missing.
            soundById.TryGetValue(soundId, out SoundEntry entry);
            return entry;
        }

        /// <summary>Per-weapon impact sound when this actor lands a melee hit.</summary>
        public static int GetWeaponImpactSound(int weaponSubtype)
        {
            switch (weaponSubtype)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 9:
                case 11:
                case 12:
                case 13:
                case 14:
                    // The integer Random.Range excludes its upper bound, so this yields 416 to 418
                    // and the blunt case 442 to 443. Those IDs must stay consecutive.
                    return HIT_BLADE_1 + UnityEngine.Random.Range(0, 3);
                case 5:
                case 10:
                case 21:
                case 27:
                    return HIT_BLUNT_1 + UnityEngine.Random.Range(0, 2);
                case 6:
                case 7:
                case 22:
                    return HIT_ARROW;
                case 18:
                case 19:
                    return HIT_GUNSHOT;
                default:
                    return HIT_PUNCH_1 + UnityEngine.Random.Range(0, 3);
            }
        }

        /// <summary>Attack swing/cast sound keyed off class and weapon type.</summary>
        public static int GetAttackSwingSound(int classIndex, int weaponSubtype)
        {
            switch (classIndex)
            {
                case 0: return BRAWLER_ATTACK;
                case 1: return SWORD_SWING;
                case 2: return ARCHER_SHOT;
                case 3: return SHAMAN_CAST;
                // Class 4 sounds like a brawler only with weapon subtype 15 or 0, and like a sword
                // with any other weapon.
                case 4: return weaponSubtype == 15 || weaponSubtype == 0
                              ? BRAWLER_ATTACK
                              : SWORD_SWING;
                case 5: return GUNNER_SHOT;
                default: return SWORD_SWING;
            }
        }

        /// <summary>
        /// The three sets have the same length, 7, and each index refers to the same mob family, so
        /// one mid/sid picks matching hurt, die and attack sounds.
        /// </summary>
        private static readonly int[] MobHurtSounds =
            { 144, 168, 174, 214, 285, 357, 432 };
        private static readonly int[] MobDieSounds =
            { 143, 167, 173, 213, 284, 356, 431 };
        private static readonly int[] MobAttackSounds =
            { 142, 166, 172, 212, 283, 355, 430 };

        /// <summary>
        /// Deterministic pick by identity: starts at a slot derived from mid/sid
        /// and returns the first set member present in the loaded table.
        /// </summary>
        private static int PickPresent(int[] set, int mid, int sid)
        {
            EnsureInitialized();
            // Same mid and sid always give the same start: mid 2, sid 5 gives 2*31+5 = 67, and 67
            // % 7 = 4.
            int start = Mathf.Abs(mid * 31 + sid) % set.Length;
            // With nothing loaded there is nothing to probe, so the start slot is returned
            // unchecked.
            if (soundById.Count == 0) return set[start];
            for (int i = 0; i < set.Length; i++)
            {
                int id = set[(start + i) % set.Length];
                if (soundById.ContainsKey(id)) return id;
            }
            // If no set member is in the table, the start slot is still returned so callers always
            // get an ID.
            return set[start];
        }

        public static int GetMobHurtSound(int mid = 0, int sid = 0) => PickPresent(MobHurtSounds, mid, sid);
        public static int GetMobDeathSound(int mid = 0, int sid = 0) => PickPresent(MobDieSounds, mid, sid);
        public static int GetMobAttackSound(int mid = 0, int sid = 0) => PickPresent(MobAttackSounds, mid, sid);
    }
}
