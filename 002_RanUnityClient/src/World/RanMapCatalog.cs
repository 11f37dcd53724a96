/*
 * Answers per-map questions from a built-in table keyed by map id: the map's resource name,
 * whether it is a peace zone, and whether a given item type is barred there. Peace-zone checks use
 * RanMapFlags whenever it reports loaded data, and the local set only otherwise. AssetName
 * combines two sources: on its first call it parses a pipe-separated id|asset text resource, then
 * prefers that entry and falls back to Resolve. Apart from that one-time load, every lookup is a
 * static, read-only query, and the loaded dictionary is kept for the rest of the run, even when it
 * is empty.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>
    /// Built-in MAP ID catalogue: map id to resource name, peace zones and the
    /// maps on which certain item types may not be used.
    ///
    /// Peace zones come from <see cref="RanMapFlags"/> when that data exists;
    /// the list here is only the fallback.
    ///
    /// The asset actually loaded for a map is read from Resources/World/map-wld,
    /// written by mapgates.py, and falls back to the catalogue name.
    /// </summary>
    public static class RanMapCatalog
    {
        /// <summary>
        /// Ids are sparse (there is no entry for 1, 47 or 49, for example), so Resolve returns null
        /// for any gap. The collection initialiser throws at type initialisation if an id is listed
        /// twice, so each id must appear once.
        /// </summary>
        private static readonly Dictionary<int, string> Names =
            new Dictionary<int, string>
        {
            { 0,   "innerzone_01" },
            { 2,   "w_school_01" },
            { 3,   "w_city_s_01" },
            { 4,   "innerzone_21" },
            { 5,   "w_school_02" },
            { 6,   "w_city_s_02" },
            { 7,   "innerzone_31" },
            { 8,   "w_school_03" },
            { 9,   "w_city_s_03" },
            { 10,  "w_school_04" },
            { 11,  "w_school_04_in_1f" },
            { 12,  "w_school_04_in_2f" },
            { 13,  "w_school_04_in_3f" },
            { 14,  "w_school_04_in_b1" },
            { 15,  "w_school_04_in_b2" },
            { 16,  "w_city_C_01" },
            { 17,  "w_city_s_tunnel" },
            { 18,  "w_city_D_01" },
            { 19,  "w_blue_in_1F" },
            { 20,  "w_blue_in_2F" },
            { 21,  "w_blue_in_3F" },
            { 22,  "w_tradezone1" },
            { 23,  "w_Total_suryun" },
            { 24,  "w_New_suryun" },
            { 25,  "w_sibuya_new_v2" },
            { 26,  "W_Tunnel_3" },
            { 27,  "w_Prison_01" },
            { 28,  "w_city_E1" },
            { 29,  "w_city_E2" },
            { 30,  "w_school_04_in_b3" },
            { 31,  "w_Wedding" },
            { 32,  "prison_undercave" },
            { 33,  "undercave_bossroom" },
            { 34,  "w_sibuya_new" },
            { 35,  "w_ep3_saintB_30F" },
            { 36,  "w_ep3_saintB_50F" },
            { 37,  "w_ep3_saintB_90F" },
            { 38,  "w_ep3_saintB_left" },
            { 39,  "w_ep3_saintB_right" },
            { 40,  "w_ep3_saintB_boss1" },
            { 41,  "w_ep3_saintB_boss2" },
            { 42,  "w_ep3_saintB_1B" },
            { 43,  "w_ep3_another_1" },
            { 44,  "w_ep3_another_2" },
            { 45,  "w_ep3_another_3" },
            { 46,  "w_ep3_saintB_1F" },
            { 48,  "w_Special_01" },
            { 51,  "w_ep3_saintB_51F" },
            { 52,  "w_ep3_saintB_52F" },
            { 54,  "w_ep3_saintB_11F" },
            { 75,  "w_evst_summon" },
            { 78,  "w_evst" },
            { 79,  "w_premium_entrance" },
            { 80,  "w_premium_airport_instance" },
            { 81,  "w_premium_bank_instance" },
            { 82,  "w_premium_lavacity_instance" },
            { 83,  "w_boss_summon_1" },
            { 84,  "w_boss_summon_2" },
            { 85,  "event_Transfer_04" },
            { 86,  "tono" },
            { 87,  "event_4th_04" },
            { 88,  "w_House_of_Justice" },
            { 90,  "w_2018_RWCT" },
            { 91,  "w_cube_lapse" },
            { 92,  "w_2018_rwt" },
            { 93,  "w_2019_RWPT" },
            { 100, "w_school_01_in_08" },
            { 101, "w_school_01_in_08_2" },
            { 102, "w_school_01_trash" },
            { 103, "w_school_01_in_14" },
            { 104, "w_school_01_in_14_2" },
            { 105, "w_school_01_in_17" },
            { 106, "w_school_01_in_22" },
            { 107, "w_school_01_in_31" },
            { 120, "w_school_02_in_08" },
            { 121, "w_school_02_in_08_2" },
            { 122, "w_school_02_in_22" },
            { 123, "w_school_02_in_17" },
            { 124, "w_school_02_in_31" },
            { 125, "w_school_02_in_33" },
            { 126, "w_school_02_trash" },
            { 128, "w_school_02_trash2" },
            { 130, "w_school_03_in_08" },
            { 131, "w_school_03_in_08_2" },
            { 132, "prison_undercave_02" },
            { 134, "w_school_03_trash" },
            { 135, "w_school_03_in_17" },
            { 136, "w_school_03_in_14" },
            { 137, "w_school_03_in_22" },
            { 138, "w_school_03_in_22_2" },
            { 141, "w_school_03_in_31" },
            { 142, "w_school_03_in_33" },
            { 150, "w_blue_in_1F_ch2" },
            { 151, "w_blue_in_1F_ch3" },
            { 152, "w_blue_in_2F_ch2" },
            { 153, "w_blue_in_2F_ch3" },
            { 154, "w_blue_in_3F_ch2" },
            { 155, "w_blue_in_3F_ch3" },
            { 161, "ev_underpark" },
            { 162, "ev_underpark2" },
            { 164, "w_Battlefield_Waiting_A" },
            { 165, "w_Battlefield_Waiting_B" },
            { 166, "w_Battlefield_Waiting_C" },
            { 167, "w_Battlefield_Waiting_D" },
            { 168, "w_Battlefield_Waiting_E" },
            { 169, "w_Battlefield_Waiting_F" },
            { 170, "w_Battlefield_Waiting_G" },
            { 171, "w_Battlefield_Waiting_H" },
            { 172, "w_Battlefield_Waiting_I" },
            { 173, "w_Battlefield_Waiting_J" },
            { 174, "w_Battlefield_Waiting_K" },
            { 175, "w_Battlefield_Waiting_L" },
            { 176, "w_Battlefield_Waiting_M" },
            { 177, "w_Battlefield_Waiting_N" },
            { 178, "w_Battlefield_Waiting_O" },
            { 180, "w_cdm_rd" },
            { 181, "w_cdm_indoor" },
            { 189, "w_FS_Main02" },
            { 190, "w_FS_Main01" },
            { 191, "w_Guidance_LobbyMap_woe" },
            { 192, "w_Guidance_BattleMap_woe" },
            { 193, "w_Guidance_LobbyMap_B" },
            { 194, "w_Guidance_BattleMap_B" },
            { 195, "w_Guidance_LobbyMap_C" },
            { 196, "w_Guidance_BattleMap_C" },
            { 197, "w_worldwar_waiting" },
            { 198, "w_worldwar" },
            { 199, "w_worldwar_reward" },
            { 201, "w_club_s_out" },
            { 202, "w_club_h_out" },
            { 203, "w_club_b_out" },
            { 204, "w_club_c_out" },
            { 211, "w_club_s_in" },
            { 212, "w_club_h_in" },
            { 213, "w_club_b_in" },
            { 214, "w_club_c_in" },
            { 221, "w_sps_ground" },
            { 222, "w_sps_groundf" },
            { 223, "w_ground_zero" },
            { 224, "w_ground_lost" },
            { 225, "w_ground_zero_CH2" },
            { 226, "w_ground_lost_CH2" },
            { 227, "w_ground_zero_CH3" },
            { 228, "w_ground_lost_CH3" },
            { 230, "w_Industry_ch1" },
            { 233, "ES_A" },
            { 234, "ES_B" },
            { 235, "ES_C" },
            { 236, "ES_D" },
            { 237, "ES_E" },
            { 238, "ES_F" },
            { 239, "ES_G" },
            { 240, "ES_H" },
            { 241, "ES_I" },
            { 242, "ES_J" },
            { 243, "ES_K" },
            { 244, "ES_L" },
            { 245, "ES_externalwall_1" },
            { 246, "ES_limitDesert" },
            { 247, "ES_limitOasis" },
            { 250, "W_Tunnel_4" },
            { 251, "circle_zone" },
            { 252, "w_srp_ground" },
            { 253, "w_base_zone" },
            { 254, "w_tutorial_zone" },
            { 255, "w_ground_zero_CH4" },
            { 256, "w_ground_zero_CH5" },
            { 257, "w_ground_lost_CH4" },
            { 258, "w_ground_lost_CH5" },
            { 259, "w_Industry_ch2" },
            { 260, "w_Industry_ch3" },
            { 261, "w_cave" },
            { 270, "w_sps_ground_ch2" },
            { 285, "ES_Pyramid1_A" },
            { 286, "ES_Pyramid1_B" },
            { 287, "ES_Pyramid1_C" },
            { 288, "ES_Pyramid1_D" },
            { 289, "ES_Pyramid1_E" },
            { 290, "ES_Pyramid1_F" },
            { 291, "ES_Pyramid1_G" },
            { 292, "ES_Pyramid1_H" },
            { 293, "ES_Pyramid2_A" },
            { 294, "ES_Pyramid2_B" },
            { 295, "ES_Pyramid2_C" },
            { 296, "ES_Pyramid2_D" },
            { 297, "ES_Pyramid2_E" },
            { 298, "ES_Pyramid2_F" },
            { 299, "ES_Pyramid2_G" },
            { 450, "w_ctf_ground" },
        };

        // ---- Peace zone fallback -----------------------------------------
        private static readonly HashSet<int> PeaceZones = new HashSet<int>
        {
            0, 4, 7, 22, 88,
        };

        // ---- MAP ID -> Unity asset name (from mapgates.py) ----------------
        // A map's asset name does not always equal its catalogue name, so the
        // mapping is read from its own resource.
        private const string WldResourcePath = "World/map-wld";

        // Loaded lazily, not as a static initialiser.
        //
        // A Resources.Load made from the static constructor may run before
        // Unity's Resources system is ready and could never be retried, since the
        // constructor never runs twice. Lazy defers the file read to the first
        // actual lookup.
        private static Dictionary<int, string> wldFiles;

        /// <summary>
        /// Once RanMapFlags has any rows, its answer replaces the fallback completely: a map
        /// missing from the flag data returns false even if it is in PeaceZones. For example, if
        /// the flag data loads without a row for map 22, this returns false.
        /// </summary>
        public static bool IsPeaceZone(int mapId)
            => RanMapFlags.Loaded ? RanMapFlags.Has(mapId, RanMapFlags.Peace) : PeaceZones.Contains(mapId);

        // Per-map item bans, by item type.
        private static readonly HashSet<int> TaxiCardBlock = new HashSet<int>
        {
            78,
            86, 87, 88,
            90, 92, 93,
            164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178, 180, 181,
            189, 190,
            191, 192, 193, 194, 195, 196, 197, 198, 199,
            222,
            245, 246, 247,
            261,
            285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299,
        };

        /// <summary>
        /// Holds the same ids as TaxiCardBlock, but as a separate set, so editing one list does not
        /// change the other.
        /// </summary>
        private static readonly HashSet<int> TeleportCardBlock = new HashSet<int>
        {
            78,
            86, 87, 88,
            90, 92, 93,
            164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178, 180, 181,
            189, 190,
            191, 192, 193, 194, 195, 196, 197, 198, 199,
            222,
            245, 246, 247,
            261,
            285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299,
        };

        /// <summary>
        /// Differs from the card lists: it adds the ES_A–ES_L maps (233–244) and leaves out 90, 93
        /// and 197–199.
        /// </summary>
        private static readonly HashSet<int> RecallBlock = new HashSet<int>
        {
            78,
            86, 87, 88,
            92,
            164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178, 180, 181,
            189, 190,
            191, 192, 193, 194, 195, 196,
            222,
            233, 234, 235, 236, 237, 238, 239, 240, 241, 242, 243, 244,
            245, 246, 247,
            261,
            285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299,
        };

        /// <summary>
        /// A narrower list than the others; 180, 181, 222, 246, 247 and 261 are not included here.
        /// </summary>
        private static readonly HashSet<int> CureBlock = new HashSet<int>
        {
            88,
            164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178,
            189, 190,
            197,
            245,
            285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299,
        };

        private static readonly HashSet<int> SpecialPotionBlock = new HashSet<int>
        {
            29, 45,
            164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178,
            221, 252, 253,
            223, 224, 225, 226, 227, 228, 255, 256, 257, 258,
            233, 234, 235, 236, 237, 238, 239, 240, 241, 242, 243, 244,
            245, 246, 247,
            261,
            270,
            285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299,
        };

        /// <summary>
        /// Returns true only when the item type has a ban list and the map is on it. Any map id,
        /// including one not in the catalogue, simply fails the set lookup and is not banned.
        /// </summary>
        public static bool IsBlockDrugItem(int mapId, int itemTypeId)
        {
            // Item type ids are compared exactly. A type not listed in the switch is never banned
            // on any map.
            switch (itemTypeId)
            {
                // Item type 54 is checked against TaxiCardBlock; for example, map 198 gives true,
                // while map 22 gives false.
                case 54: return TaxiCardBlock.Contains(mapId);
                case 51: return TeleportCardBlock.Contains(mapId);
                // Item type 4 uses RecallBlock, so map 233 blocks this type even though it blocks
                // neither card type.
                case 4:  return RecallBlock.Contains(mapId);
                case 2:  return CureBlock.Contains(mapId);
                // Every other item type is allowed everywhere.
                default: return false;
            }
        }

        /// <summary>
        /// Returns null rather than throwing for an unlisted id; AssetName and callers rely on that
        /// null to mean "unknown".
        /// </summary>
        public static string Resolve(int mapId)
            => Names.TryGetValue(mapId, out string n) ? n : null;

        /// <summary>
        /// True only for ids in the built-in table; ids that appear only in map-wld or the flag
        /// data count as unknown here.
        /// </summary>
        public static bool Knows(int mapId) => Names.ContainsKey(mapId);

        /// <summary>
        /// Yields only the built-in catalogue entries. Asset overrides from map-wld are not
        /// applied, so use AssetName for load names.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, string>> All => Names;

        /// <summary>
        /// Which asset to actually load for this map.
        ///
        /// The asset name is looked up in map-wld; a map that is not listed there
        /// falls back to its catalogue name.
        /// </summary>
        public static string AssetName(int mapId)
        {
            // Must run before the dictionary is read: wldFiles stays null until the first call
            // that needs it.
            EnsureWldLoaded();

            // An entry with an empty value (a line such as "12|") is treated as absent, so the map
            // falls back to its catalogue name.
            if (wldFiles != null && wldFiles.TryGetValue(mapId, out string wld)
                && !string.IsNullOrEmpty(wld))
                return wld;

            // Not in mapgates.py's output.
            return Resolve(mapId);
        }

        /// <summary>
        /// Runs at most one parse per run. After it, wldFiles is non-null whether or not the
        /// resource was found.
        /// </summary>
        private static void EnsureWldLoaded()
        {
            // Once set, the dictionary is never cleared, so later calls return at once, and a
            // resource added later is not picked up.
            if (wldFiles != null)
                return;

            // Assigned before the load so that a missing or malformed resource still leaves an
            // empty dictionary, which stops the warning from repeating on every lookup.
            wldFiles = new Dictionary<int, string>();

            // Resources.Load returns null when no TextAsset exists at that path under a Resources
            // folder.
            var asset = Resources.Load<TextAsset>(WldResourcePath);
            if (asset == null)
            {
                // Without the file, every map's asset name is its catalogue name, and maps whose
                // asset differs from that name load the wrong or no terrain.
                Debug.LogWarning("[RanMapCatalog] World/map-wld not found; map ids will "
                    + "fall back to their own name for asset lookups, so shared interiors "
                    + "will show no terrain. Run mapgates.py.");
                // Leaves the empty dictionary in place, so AssetName always returns Resolve(mapId)
                // from now on.
                return;
            }

            // Lines are split on '\n' only; a '\r' left by CRLF line endings is removed by the
            // Trim below.
            foreach (var raw in asset.text.Split('\n'))
            {
                // Trimming first also means a line holding only spaces becomes empty and is
                // skipped.
                var line = raw.Trim();
                // Lines starting with '#' are comments. The check is made on the trimmed line, so
                // an indented '#' still counts.
                if (line.Length == 0 || line[0] == '#')
                    continue;

                // Only the first '|' separates the fields; any later '|' stays part of the asset
                // name.
                int sep = line.IndexOf('|');
                // Skips lines with no separator (sep is -1) and lines that start with '|' (sep is
                // 0), since they have no id.
                if (sep <= 0)
                    continue;

                // A non-numeric id is skipped silently. A repeated id is overwritten, so the last
                // line wins. For example, "12 |foo " parses as id 12 with asset "foo", because
                // int.TryParse accepts surrounding whitespace and the value is trimmed.
                if (int.TryParse(line.Substring(0, sep), out int mapId))
                    wldFiles[mapId] = line.Substring(sep + 1).Trim();
            }
        }
    }
}
