/*
 * Looks up game UI text by key and index from JSON tables under Resources, plus class-name helpers
 * built on those lookups. Three facades share RanStringTable: Get falls back to the key itself and
 * GetOrNull returns null. Each table loads on first use, layering the base table, an optional
 * override, then a language overlay and its override, with later files replacing whole keys. A
 * RanLanguage.Changed handler clears the cache so the next lookup reloads. RanCharClassWord maps
 * emCharIndex values to class groups and sex through fixed arrays.
 */
namespace RanUnityClient.World
{
    public static class RanGameWord
    {
        /// <summary>คำ UI เกมตามคีย์ (ตาราง gameword) — คืนคีย์เองถ้าไม่พบคำ</summary>
        public static string Get(string key, int index = 0) => Table.Get(key, index) ?? key;

        /// <summary>แปลคำเกมตามภาษา <see cref="RanLanguage.Current"/> — คืน <c>null</c> ถ้าไม่มีคีย์/ช่องว่าง</summary>
        public static string GetOrNull(string key, int index = 0) => Table.Get(key, index);

        /// <summary>
        /// The gameword table has an override file layered on top; loading waits until the first
        /// lookup.
        /// </summary>
        static readonly RanStringTable Table = new RanStringTable("Data/gameword", "Data/gameword_override");
    }

    /// <summary>ชื่ออาชีพตาม emCharIndex / สายอาชีพ และเพศของตัวละคร</summary>
    public static class RanCharClassWord
    {
        // ชื่อเต็มตาม emCharIndex
        static readonly string[] FullNames =
            { "นักสู้", "นักดาบ", "นักธนู", "หมอผี", "เอ็กซ์ตรีม", "เอ็กซ์ตรีม",
              "นักสู้", "นักดาบ", "นักธนู", "หมอผี", "นักวิทย์", "นักวิทย์", "นักฆ่า", "นักฆ่า",
              "นักมายากล", "นักมายากล", "", "", "", "" };

        /// <summary>จำนวนสายอาชีพ: นักสู้ นักดาบ นักธนู หมอผี เอ็กซ์ตรีม นักวิทย์ นักฆ่า นักมายากล</summary>
        public const int ClassCount = 8;

        /// <summary>
        /// The count of emCharIndex values covered by MaleCharIndex and FemaleCharIndex, which
        /// together hold exactly 0..15.
        /// </summary>
        public const int CharIndexCount = 16;

        /// <summary>
        /// Maps both sexes of a class to one group, e.g. 2 and 8 both give 2 and 10 and 11 give 5.
        /// 16..19 give groups 8 and 9, and anything else gives -1.
        /// </summary>
        public static int GroupIndex(int emCharIndex) =>
            emCharIndex switch
            {
                0 or 6 => 0,
                1 or 7 => 1,
                2 or 8 => 2,
                3 or 9 => 3,
                4 or 5 => 4,
                10 or 11 => 5,
                12 or 13 => 6,
                14 or 15 => 7,
                16 or 17 => 8,
                18 or 19 => 9,
                _ => -1
            };

        /// <summary>ชื่อย่อจากคำเกม "WB_CLUB_BASIC_INFO_CLASS" ตามกลุ่ม — ไม่มีคำก็ใช้ชื่อเต็ม, กลุ่มไม่รู้จักคืน "?"</summary>
        public static string Abbrev(int emCharIndex)
        {
            int group = GroupIndex(emCharIndex);
            // Groups 8 and 9 pass this check; if their word slots are missing or filler, the code
            // falls back to Full, which is empty for 16..19.
            if (group < 0) return "?";
            return RanGameWord.GetOrNull("WB_CLUB_BASIC_INFO_CLASS", group) ?? Full(emCharIndex);
        }

        /// <summary>
        /// Out-of-range indices and blank entries (16..19) return an empty string, never null.
        /// </summary>
        public static string Full(int emCharIndex) =>
            emCharIndex < 0 || emCharIndex >= FullNames.Length || string.IsNullOrEmpty(FullNames[emCharIndex])
                ? string.Empty
                : Tr.T(FullNames[emCharIndex]);

        /// <summary>ชื่อสายอาชีพ 0..7</summary>
        static readonly string[] ClassNames =
            { "นักสู้", "นักดาบ", "นักธนู", "หมอผี", "เอ็กซ์ตรีม", "นักวิทย์", "นักฆ่า", "นักมายากล" };

        public static string ClassName(int classIndex) =>
            classIndex < 0 || classIndex >= ClassNames.Length ? string.Empty : Tr.T(ClassNames[classIndex]);

        /// <summary>
        /// Indexed by class: class 2 maps to emCharIndex 8 when male and 2 when female, which
        /// matches GroupIndex.
        /// </summary>
        static readonly int[] MaleCharIndex = { 0, 1, 8, 9, 4, 10, 12, 14 };

        static readonly int[] FemaleCharIndex = { 6, 7, 2, 3, 5, 11, 13, 15 };

        /// <summary>สายอาชีพ + เพศ (1 = หญิง) → emCharIndex — คืน -1 ถ้าสายอาชีพไม่ถูกต้อง</summary>
        public static int CharIndex(int classIndex, int sex) =>
            classIndex < 0 || classIndex >= ClassCount ? -1 : (sex == 1 ? FemaleCharIndex[classIndex] : MaleCharIndex[classIndex]);

        /// <summary>คืน 0 ชาย / 1 หญิง จาก emCharIndex</summary>
        public static int SexOf(int emCharIndex)
        {
            // Linear scan over both arrays; values in neither (negative or 16 and above) give -1.
            for (int i = 0; i < ClassCount; i++)
            {
                if (MaleCharIndex[i] == emCharIndex) return 0;
                if (FemaleCharIndex[i] == emCharIndex) return 1;
            }
            return -1;
        }

        /// <summary>ชื่อเต็ม+เพศ ไว้แสดงผล — เพศจากคำ <c>NEW_CHAR_SELECT_SEX_NAME</c>: index 0=ชาย, 1=หญิง</summary>
        public static string FullWithSex(int emCharIndex)
        {
            int sex = SexOf(emCharIndex);
            // An unknown sex gives an empty string rather than a name without a sex tag.
            return sex < 0 ? string.Empty : Full(emCharIndex) + " (" + RanGameExtText.Get("NEW_CHAR_SELECT_SEX_NAME", sex) + ")";
        }
    }

    /// <summary>ข้อความ comment ของเกมตามคีย์ (ตาราง comment)</summary>
    public static class RanComment
    {
        public static string Get(string key, int index = 0) => Table.Get(key, index) ?? key;

        /// <summary>แปลข้อความตามภาษา <see cref="RanLanguage.Current"/> — คืน <c>null</c> ถ้าไม่มีคีย์/ช่องว่าง</summary>
        public static string GetOrNull(string key, int index = 0) => Table.Get(key, index);

        static readonly RanStringTable Table = new RanStringTable("Data/comment", "Data/comment_override");
    }

    /// <summary>ข้อความเกมในตาราง gameexttext ตามคีย์</summary>
    public static class RanGameExtText
    {
        public static string Get(string key, int index = 0) => Table.Get(key, index) ?? key;

        /// <summary>แปลคำ gameexttext ตามภาษา <see cref="RanLanguage.Current"/> — คืน <c>null</c> ถ้าไม่มีคีย์/ช่องว่าง</summary>
        public static string GetOrNull(string key, int index = 0) => Table.Get(key, index);

        /// <summary>ทุกบรรทัดของคีย์เป็นข้อความเดียว (newline คั่น)</summary>
        public static string GetParagraph(string key) => Table.GetParagraph(key);

        static readonly RanStringTable Table = new RanStringTable("Data/gameexttext");
    }

    // ─── ตารางคำจาก Resources/Data/*.json ───

    internal sealed class RanStringTable
    {
        readonly string resource;
        readonly string overrideResource;
        /// <summary>
        /// loaded and byKey are reset together by the RanLanguage.Changed handler, forcing a full
        /// reload on the next lookup.
        /// </summary>
        bool loaded;
        readonly System.Collections.Generic.Dictionary<string, string[]> byKey =
            new System.Collections.Generic.Dictionary<string, string[]>();

        public RanStringTable(string resourcePath, string overridePath = null)
        {
            resource = resourcePath;
            overrideResource = overridePath;
            // The handler is never removed; each table is held in a static readonly field and
            // lives as long as the app.
            RanLanguage.Changed += () => { loaded = false; byKey.Clear(); };
        }

        /// <summary>ประเภทสกิล "ปลดบัฟ" แสดงเป็น "ดีบัฟ"</summary>
        static string DebuffWord(string key, string text)
        {
            // Applies only to these three keys and only through Get; GetParagraph returns its
            // lines unchanged.
            if (key != "SKILL_TOOLTIP_BASIC_TYPE" && key != "SKILL_ACTION_TYPE" && key != "SPEC_STIGMA_TYPE") return text;
            if (text == "ปลดบัฟ") return "ดีบัฟ";
            if (text == "Remove Buff") return "Debuff";
            return text;
        }

        public string Get(string key, int index)
        {
            EnsureLoaded();
            // An empty key, a negative index, an unknown key, an index past the end and a filler
            // line all return null, which the Get facades turn into the key.
            if (string.IsNullOrEmpty(key) || index < 0) return null;
            if (!byKey.TryGetValue(key, out var lines)) return null;
            if (index >= lines.Length || IsFiller(lines[index])) return null;
            return DebuffWord(key, lines[index]);
        }

        public string GetParagraph(string key)
        {
            EnsureLoaded();
            // Unlike Get, this returns the key itself when the key is unknown or every line is
            // filler.
            if (string.IsNullOrEmpty(key) || !byKey.TryGetValue(key, out var lines)) return key;
            var sb = new System.Text.StringBuilder();
            foreach (var line in lines)
            {
                if (IsFiller(line)) continue;
                // A newline goes only between kept lines, so skipped filler leaves no blank lines.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
            }
            return sb.Length > 0 ? sb.ToString() : key;
        }

        // Filler: whitespace only / "Skip" / "..." นับเป็นไม่มีคำ
        static bool IsFiller(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "Skip" || value == "...";

        // ตารางภาษาหายไป → ใช้ตารางไทยต่อ และเตือนใน log
        void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a missing table is not searched again until the language
            // changes.
            loaded = true;
            LoadInto(resource, "run Tools/import_ui_words.py");
            // override ทับตารางหลักรายคีย์
            if (overrideResource != null) LoadInto(overrideResource, null, optional: true);
            // ตารางของภาษาปัจจุบัน (ถ้ามี) ทับต่อ
            var overlay = RanLanguage.OverlayPath(resource.Substring("Data/".Length));
            if (overlay != null)
            {
                LoadInto(overlay);
                // The overlay's override is tried only when the base table was built with an
                // override path.
                if (overrideResource != null) LoadInto(overlay + "_override", null, optional: true);
            }
            UnityEngine.Debug.Log($"[RanGameStrings] {byKey.Count} entr(ies) loaded from {resource} " + $"(lang={RanLanguage.Current}).");
        }

        void LoadInto(string path, string missingHint = null, bool optional = false)
        {
            var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(path);
            if (asset == null)
            {
                // Optional files are skipped silently; required ones log which fallback applies.
                if (optional) return;
                if (missingHint != null)
                    UnityEngine.Debug.LogWarning($"[RanGameStrings] Resources/{path}.json is missing - {missingHint}. " + "Labels will show as their keys.");
                else
                    UnityEngine.Debug.LogWarning($"[RanGameStrings] language table Resources/{path}.json is missing - falling back to Thai " + "for this table.");
                return;
            }
            var file = UnityEngine.JsonUtility.FromJson<TextFile>(asset.text);
            // Empty or entry-less JSON leaves the entries already loaded untouched.
            if (file?.entries == null) return;
            foreach (var entry in file.entries)
                if (!string.IsNullOrEmpty(entry.key)) byKey[entry.key] = entry.lines ?? System.Array.Empty<string>();
        }

        /// <summary>
        /// The shape JsonUtility expects: a top-level entries array of objects with key and lines.
        /// </summary>
        [System.Serializable]
        sealed class TextFile
        {
            public Entry[] entries;
        }

        [System.Serializable]
        sealed class Entry
        {
            public string key;
            public string[] lines;
        }
    }
}
