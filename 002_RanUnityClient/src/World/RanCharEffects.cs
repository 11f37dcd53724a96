/*
 * Maps effect key names to .egp file names read once from the Data/char_effects text asset, and
 * places the matching prefabs in the world. Every lookup goes through EgpFor, which calls Load on
 * first use. Load parses the "effects" object by hand into the static names dictionary, which then
 * stays for the rest of the run, even when the asset was missing. PrefabFor strips the extension
 * from the .egp name. PlayAt loads that prefab from Effects/, instantiates it, scales it by the
 * effect level and schedules its destruction. The blow and strike helpers build key names from an
 * index before doing the same lookup.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ชื่อ .egp ของเอฟเฟกต์ตัวละครที่ server สั่ง และเอฟเฟกต์ที่พื้น
    ///
    /// ชื่อค่าคงที่เป็น "กุญแจ" ที่ใช้ค้นในไฟล์ <c>Data/char_effects</c> ได้ชื่อ .egp
    /// แล้วตัดนามสกุลออกได้ชื่อ .prefab
    /// </summary>
    public static class RanCharEffects
    {
        // ── เอฟเฟกต์ตัวละคร ────────────
        /// <summary>เลเวลอัป</summary>
        public const string LevelUp       = "strLEVELUP_EFFECT";
        /// <summary>เลือกตัวละคร</summary>
        public const string SelectChar    = "strSELECT_CHAR";
        /// <summary>รีเซ็ตสเตต (rebirth)</summary>
        public const string Rebirth       = "strREBIRTH_EFFECT";
        public const string ConfrontBound = "strCONFRONT_BOUND";
        /// <summary>สร้างพาหนะ</summary>
        public const string VehicleGen    = "strVEHICLE_GEN_EFFECT";
        public const string MobDieBlood   = "strMOB_DIE_BLOOD";
        /// <summary>เรียนสกิล</summary>
        public const string SkillLearn    = "strSKILL_LEARN_EFFECT";
        /// <summary>ฝึกสกิล</summary>
        public const string SkillUp       = "strSKILL_UP_EFFECT";
        public const string Ambient       = "strAMBIENT_EFFECT";

        // ── เอฟเฟกต์ปักที่พื้น ────────────────────
        public const string Erase        = "strERASE_EFFECT";
        public const string EraseSummon  = "strERASE_SUMMON_EFFECT";

        /// <summary>เก็บลูกแก้ว</summary>
        public const string MobGem        = "strMOB_GEM_EFFECT";

        // ── เอฟเฟกต์สกิล / การโจมตี ────────────────────────────────────────────────────
        public const string StrikeArrow   = "strSTRIKE_ARROW_EFFECT";
        public const string StrikeBullet  = "strSTRIKE_BULLET_EFFECT";
        public const string CrushingBlow  = "strCRUSHING_BLOW_EFFECT";
        public const string CounterAttack = "strCA_EFFECT";

        /// <summary>ธาตุการโจมตี — 0=ธรรมดา 1=ไฟ 2=น้ำ 3=ลม 4=ดิน 5=แสง 6=สว่าง 7=ความมืด 8=ไฟฟ้า</summary>
        public static int ElementOfBlow(int blow)
        {
            // Blow numbers and element numbers differ, so this is a fixed remap, not the identity:
            // blow 4 (BURN in BlowNames) gives element 1, and any value outside 1..8, including 0,
            // gives 0.
            switch (blow)
            {
                case 1: return 3; // wind
                case 2: return 7; // darkness
                case 3: return 5; // light
                case 4: return 1; // fire
                case 5: return 2; // ice
                case 6: return 6; // holy
                case 7: return 4; // rock
                case 8: return 8; // electric
                default: return 0;                                // normal
            }
        }

        // ── EFF_BLOW egp ────────────────────────────────────
        static readonly string[] BlowNames = { null, "NUMB", "STUN", "STONE", "BURN",
                                               "FROZEN", "MAD", "POISON", "CURSE" };
        /// <param name="blow">1..8 — ได้ชื่อ .egp ของ <c>strBLOW_{NUMB,..}_EFFECT</c>, นอกช่วงได้ null.</param>
        public static string BlowEffect(int blow)
        {
            // Index 0 of BlowNames is null, so the range check must come first; without it, blow 0
            // would build the key strBLOW__EFFECT and blow 9 would throw.
            if (blow < 1 || blow > 8) return null;
            // For blow 3 the key is strBLOW_STONE_EFFECT; a key that is not in the data file
            // yields null through EgpFor.
            return EgpFor("strBLOW_" + BlowNames[blow] + "_EFFECT");
        }
        /// <summary>ชื่อ .egp ของ <c>strBLOW_BODY_{..}_EFFECT</c> (blow 1..8), นอกช่วงได้ null</summary>
        public static string BlowBodyEffect(int blow)
        {
            // Same guard and key pattern as BlowEffect with BODY inserted, so blow 2 looks up
            // strBLOW_BODY_STUN_EFFECT.
            if (blow < 1 || blow > 8) return null;
            return EgpFor("strBLOW_BODY_" + BlowNames[blow] + "_EFFECT");
        }

        /// <summary>ชื่อ .egp ของ strike ตามธาตุ. ธาตุนอกช่วง 0..8 ใช้ 0,
        /// ถ้าไม่พบใช้ของธาตุ 0.</summary>
        public static string StrikeElement(int element)
        {
            // Clamping before the lookup means element 12 is treated as 0 and reads the same entry
            // as the fallback below.
            if (element < 0 || element > 8) element = 0;
            // The key uses the bracketed index form, so element 4 looks up
            // strSRIKE_ELMT_EFFECT[4]; if that entry is missing the element 0 entry is tried, and
            // null comes back only when both are absent.
            return EgpFor(string.Format("strSRIKE_ELMT_EFFECT[{0}]", element))
                   ?? EgpFor("strSRIKE_ELMT_EFFECT[0]");
        }

        /// <summary>ชื่อ .egp เต็มของชื่อที่รู้จัก — null ถ้าไม่มีในไฟล์</summary>
        public static string EgpFor(string constant)
        {
            // Load returns at once after the first call, so every public lookup can call it and
            // only the first one pays for parsing.
            Load();
            return names.TryGetValue(constant, out string egp) ? egp : null;
        }

        /// <summary>ชื่อ .prefab (ไม่มีนามสกุล) ของชื่อที่รู้จัก</summary>
        public static string PrefabFor(string constant)
        {
            string egp = EgpFor(constant);
            if (string.IsNullOrEmpty(egp)) return null;
            // Only the last dot is cut, so a.b.egp gives a.b; a name with no dot, or whose only
            // dot is the first character, is returned whole.
            int dot = egp.LastIndexOf('.');
            return dot > 0 ? egp.Substring(0, dot) : egp;
        }

        /// <summary>วาง effect ของชื่อที่รู้จัก แล้วทำลายเองเมื่อครบ
        /// <see cref="RanSkillEffects.Lifetime"/>.
        /// Returns null if effects are off, the name is not in the data file, or the
        /// matching prefab is missing.</summary>
        public static GameObject PlayAt(string constant, Vector3 position,
                                        Quaternion rotation)
        {
            // Each early return yields null and creates no object, so callers must check the
            // result for null.
            if (RanFxLevel.IsOff) return null;
            string prefab = PrefabFor(constant);
            if (string.IsNullOrEmpty(prefab)) return null;
            // The resource path is Effects/ plus the extension-less name; a missing prefab is
            // logged on every call, not just once.
            GameObject original = RanMapBundles.Load<GameObject>("Effects/" + prefab);
            if (original == null)
            {
                Debug.LogWarning($"[RanCharEffects] '{constant}' names '{prefab}.egp' but there is no "
                    + "prefab for it in Resources/Effects; run RAN Mobile > Build Skill Effects.");
                return null;
            }
            var go = Object.Instantiate(original, position, rotation);
            // Renaming drops the (Clone) suffix so the instance carries the prefab's name.
            go.name = prefab;
            RanFxLevel.Scale(go, RanFxLevel.Density);
            // Destruction is scheduled from the effect's own lifetime, so the returned object
            // removes itself.
            Object.Destroy(go, RanSkillEffects.Lifetime(go));
            return go;
        }

        /// <summary>
        /// Null until the first Load; after that it is never null, even when the asset is missing,
        /// so later calls skip loading and see an empty map.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> names;

        /// <summary>ชื่อทุก .egp ที่โหลดได้</summary>
        public static System.Collections.Generic.IEnumerable<string> AllEgp()
        {
            Load();
            // Returns the dictionary's live value collection, not a copy.
            return names.Values;
        }

        static void Load()
        {
            // The empty dictionary is created before the asset is read, so a missing asset is
            // reported once and never retried.
            if (names != null) return;
            names = new System.Collections.Generic.Dictionary<string, string>();

            var json = Resources.Load<TextAsset>("Data/char_effects");
            if (json == null)
            {
                Debug.LogWarning("[RanCharEffects] Resources/Data/char_effects.json is missing; "
                    + "run read_chareffects.py. Character effects will not play.");
                return;
            }
            // JsonUtility ไม่รับ dictionary จึงอ่านคู่ "key": "value" ใน "effects" เอง
            ParseEffects(json.text);
        }

        static void ParseEffects(string json)
        {
            // Parsing starts at the first occurrence of the text effects anywhere in the file,
            // then takes the next opening brace as the start of the map.
            int k = json.IndexOf("effects", System.StringComparison.Ordinal);
            if (k < 0) return;
            k = json.IndexOf('{', k);
            if (k < 0) return;
            // The map ends at the first closing brace after it, so it is read as a flat list of
            // string pairs; if there is no such brace, the rest of the file is scanned.
            int end = json.IndexOf('}', k);
            if (end < 0) end = json.Length;

            int i = k + 1;
            while (i < end)
            {
                // Each round takes four quotes in order: the first pair bounds the key and the
                // next pair bounds the value, so "strSELECT_CHAR": "x.egp" gives key
                // strSELECT_CHAR and value x.egp. A quote missing before end stops parsing and
                // keeps the pairs already added.
                int q1 = json.IndexOf('"', i);
                if (q1 < 0 || q1 >= end) break;
                int q2 = json.IndexOf('"', q1 + 1);
                if (q2 < 0 || q2 >= end) break;
                string key = json.Substring(q1 + 1, q2 - q1 - 1);

                int q3 = json.IndexOf('"', q2 + 1);
                if (q3 < 0 || q3 >= end) break;
                int q4 = json.IndexOf('"', q3 + 1);
                if (q4 < 0 || q4 >= end) break;
                string value = json.Substring(q3 + 1, q4 - q3 - 1);

                Add(key, value);
                // Resume after the value's closing quote so the next key search starts past this
                // pair.
                i = q4 + 1;
            }
        }

        /// <summary>
        /// Empty values are skipped, so EgpFor returns null for them; a repeated key keeps the last
        /// value seen.
        /// </summary>
        static void Add(string constant, string egp) { if (!string.IsNullOrEmpty(egp)) names[constant] = egp; }

        [System.Serializable] sealed class File { public Effects effects; }
        [System.Serializable]
        sealed class Effects
        {
            public string strSELECT_CHAR, strLEVELUP_EFFECT, strREBIRTH_EFFECT,
                strCONFRONT_BOUND, strVEHICLE_GEN_EFFECT, strCRUSHING_BLOW_EFFECT,
                strCOMPLATE_ACTIVITY_EFFECT, strMOB_DIE_BLOOD, strPET_GEN_EFFECT;
        }
    }
}
