/*
 * Maps asset names and resource paths to the names of fixed-size asset bundles. Mob models, mob
 * animations and mob shared assets are spread over numbered buckets by an FNV-1a hash of the
 * lower-cased name. Skill, gesture and sound clips are routed by parsing their names. Golden
 * pieces are routed through a leaf table that the caller supplies. RouteMobAsset and
 * RouteSplitOverride take resource paths and call the per-family functions, which either hash the
 * name with Fnv1a32 and format it with BucketName, or index into the prebuilt AllSkillBundles,
 * AllGestureBundles and AllSfxBundles arrays. FamilyOf, IsMobBucket and IsSplitLazy recognise
 * bundle names by the same prefixes and bucket counts, and SelfCheck runs the routes against
 * expected names and reports the first mismatch.
 */
using System;

namespace RanUnityClient.World
{
    /// <summary>
    /// FNV-1a bucketing of <c>Assets/Bundles/</c> mobile bundles.
    /// </summary>
    public static class RanBundleHash
    {
        /// <summary>
        /// Bucket counts for the three mob families. Names carry the index as exactly two digits,
        /// so IsBucket can only recognise counts up to 100. Changing a count changes hash modulo
        /// count, which moves most names to a different bucket.
        /// </summary>
        public const int MobBuckets = 32;
        public const int MobAnimBuckets = 16;
        public const int MobSharedBuckets = 8;
        /// <summary>
        /// Prefixes that BucketName joins to a two-digit index, e.g. "mob_" and 7 give "mob_07".
        /// </summary>
        public const string MobPrefix = "mob_";
        public const string MobAnimPrefix = "mobanim_";
        public const string MobSharedPrefix = "mobshr_";
        /// <summary>
        /// Resource-path roots that RouteMobAsset matches without regard to case. The locomotion
        /// suffix is appended to a model id to name that model's locomotion controller.
        /// </summary>
        public const string MobModelDir = "CharacterModels/Mobs/";
        public const string AnimationsDir = "Animations/";
        public const string LocomotionSuffix = "-Locomotion";

        /// <summary>
        /// Standard 32-bit FNV-1a offset basis and prime. Fnv1a32 returns the offset basis
        /// unchanged for a null or empty key.
        /// </summary>
        private const uint FnvOffset = 2166136261u;
        private const uint FnvPrime = 16777619u;

        /// <summary>FNV-1a over the UTF-8 bytes of the lower-cased key.</summary>
        public static uint Fnv1a32(string key)
        {
            uint h = FnvOffset;
            if (string.IsNullOrEmpty(key)) return h;
            for (int i = 0; i < key.Length; i++)
            {
                // Each UTF-16 unit is lower-cased on its own before encoding, so "GBOX" and "gbox"
                // hash the same.
                char c = char.ToLowerInvariant(key[i]);
                uint cp = c;
                // A valid high/low surrogate pair is merged into one code point and the low half
                // is skipped, so a character above U+FFFF is hashed as four UTF-8 bytes.
                if (char.IsHighSurrogate(c) && i + 1 < key.Length && char.IsLowSurrogate(key[i + 1]))
                {
                    cp = (uint)char.ConvertToUtf32(c, key[i + 1]);
                    i++;
                }
                // Manual UTF-8 encoding: one byte below 0x80, two below 0x800, three below
                // 0x10000, otherwise four. Each byte is fed to Step in order.
                if (cp < 0x80)
                {
                    h = Step(h, cp);
                }
                else if (cp < 0x800)
                {
                    h = Step(h, 0xC0 | (cp >> 6));
                    h = Step(h, 0x80 | (cp & 0x3F));
                }
                else if (cp < 0x10000)
                {
                    // An unpaired surrogate is hashed as U+FFFD, the bytes EF BF BD, which is what
                    // a UTF-8 encoder substitutes for it.
                    if (cp >= 0xD800 && cp <= 0xDFFF) cp = 0xFFFD;
                    h = Step(h, 0xE0 | (cp >> 12));
                    h = Step(h, 0x80 | ((cp >> 6) & 0x3F));
                    h = Step(h, 0x80 | (cp & 0x3F));
                }
                else
                {
                    h = Step(h, 0xF0 | (cp >> 18));
                    h = Step(h, 0x80 | ((cp >> 12) & 0x3F));
                    h = Step(h, 0x80 | ((cp >> 6) & 0x3F));
                    h = Step(h, 0x80 | (cp & 0x3F));
                }
            }
            return h;
        }

        /// <summary>
        /// One FNV-1a round: XOR in the low byte, then multiply by the prime modulo 2^32. The
        /// unchecked context keeps the wrap-around even in a checked build.
        /// </summary>
        private static uint Step(uint h, uint b) { return unchecked((h ^ (b & 0xFF)) * FnvPrime); }

        /// <summary>
        /// The bucket is the hash modulo the count. The division is unsigned, so the result is
        /// always in 0..bucketCount-1, and a given name always lands in the same bucket for a fixed
        /// count.
        /// </summary>
        public static int BucketOf(string nameWithoutExtension, int bucketCount)
        {
            if (bucketCount <= 0) throw new ArgumentOutOfRangeException("bucketCount");
            return (int)(Fnv1a32(nameWithoutExtension) % (uint)bucketCount);
        }

        /// <summary>
        /// Pads the index to at least two digits, so 7 gives "07" and 12 gives "12". The mob bucket
        /// counts keep every index below 100.
        /// </summary>
        public static string BucketName(string prefix, int index) { return prefix + index.ToString("00"); }
        /// <summary>
        /// The mob model bundle comes from the model id, and the mob animation bundle from a
        /// controller name.
        /// </summary>
        public static string MobBundleOf(string modelId) { return BucketName(MobPrefix, BucketOf(modelId, MobBuckets)); }
        public static string MobAnimBundleOf(string controllerName) { return BucketName(MobAnimPrefix, BucketOf(controllerName, MobAnimBuckets)); }
        /// <summary>
        /// Shared mob assets are spread over eight buckets, the same count as MobSharedBuckets.
        /// </summary>
        public static string MobSharedBundleOf(string nameWithoutExtension) { return BucketName(MobSharedPrefix, BucketOf(nameWithoutExtension, 8)); }
        /// <summary>
        /// A model's locomotion controller is named model id plus "-Locomotion", so this returns
        /// the animation bucket that controller hashes into.
        /// </summary>
        public static string MobAnimBundleOfModel(string modelId) { return MobAnimBundleOf(modelId + LocomotionSuffix); }

        /// <summary>
        /// True for a player worn-set controller, which lives in the MAIN
        /// bundle with its baked <c>-subN</c>.
        /// </summary>
        public static bool IsPlayerController(string controllerName)
        {
            // The shortest accepted name is "m-sub0-Locomotion", seventeen characters. Anything
            // shorter is rejected before any indexing.
            if (string.IsNullOrEmpty(controllerName) || controllerName.Length < "m-sub0".Length + LocomotionSuffix.Length) return false;
            char s = char.ToLowerInvariant(controllerName[0]);
            if (s != 'm' && s != 'w') return false;
            // Characters 1 to 4 must read "-sub" in any case, so the digits start at index 5.
            if (string.Compare(controllerName, 1, "-sub", 0, 4, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (!controllerName.EndsWith(LocomotionSuffix, StringComparison.OrdinalIgnoreCase)) return false;
            // The digits run from index 5 up to the suffix. For "w-sub12-Locomotion", digitsEnd is
            // 7, so indices 5 and 6 must both be digits.
            int digitsEnd = controllerName.Length - LocomotionSuffix.Length;
            if (digitsEnd <= 5) return false;
            for (int i = 5; i < digitsEnd; i++)
                if (controllerName[i] < '0' || controllerName[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Routes a mob model or mob animation path to its bucket. Null without a mob root.
        /// </summary>
        public static string RouteMobAsset(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath)) return null;
            // Backslashes become forward slashes so that Windows-style paths match the roots.
            string p = resourcePath.Replace('\\', '/');
            if (p.StartsWith(MobModelDir, StringComparison.OrdinalIgnoreCase))
            {
                string id = p.Substring(MobModelDir.Length);
                // Only a direct child of the mob model root is routed. An empty id or a deeper
                // path returns null.
                if (id.Length != 0 && id.IndexOf('/') < 0) return MobBundleOf(id);
                return null;
            }
            if (p.StartsWith(AnimationsDir, StringComparison.OrdinalIgnoreCase))
            {
                string rest = p.Substring(AnimationsDir.Length);
                // Only a single-segment name directly under Animations/ counts as a controller, so
                // paths in subfolders such as Animations/Skills/ return null here.
                if (rest.Length == 0 || rest.IndexOf('/') >= 0) return null;
                // Player worn-set controllers are excluded, so they are never hashed into a mob
                // animation bucket.
                if (IsPlayerController(rest)) return null;
                return MobAnimBundleOf(rest);
            }
            return null;
        }

        /// <summary>
        /// Bucket-name lists built on first read by the properties below and then reused. Each
        /// holds the prefix plus 00 up to count minus one, e.g. mob_00 to mob_31.
        /// </summary>
        private static string[] allMob, allMobAnim, allMobShared;
        public static string[] AllMobBundles { get { return allMob ?? (allMob = Names(MobPrefix, MobBuckets)); } }
        public static string[] AllMobAnimBundles { get { return allMobAnim ?? (allMobAnim = Names(MobAnimPrefix, MobAnimBuckets)); } }
        public static string[] AllMobSharedBundles { get { return allMobShared ?? (allMobShared = Names(MobSharedPrefix, MobSharedBuckets)); } }

        /// <summary>True only for the current fixed bucket shape.</summary>
        public static bool IsMobBucket(string bundle)
        {
            // Tests the exact prefix-plus-two-digits shape and each family's range, so "mob_31"
            // matches but "mob_32", "mob_7" and "mob_007" do not.
            return !string.IsNullOrEmpty(bundle)
                && (IsBucket(bundle, MobAnimPrefix, MobAnimBuckets)
                    || IsBucket(bundle, MobPrefix, MobBuckets)
                    || IsBucket(bundle, MobSharedPrefix, MobSharedBuckets));
        }

        private static bool IsBucket(string bundle, string prefix, int count)
        {
            // The length must be exactly the prefix plus two, and the prefix match is ordinal, so
            // "MOB_03" is not a bucket.
            if (bundle.Length != prefix.Length + 2 || !bundle.StartsWith(prefix, StringComparison.Ordinal)) return false;
            char t = bundle[prefix.Length], o = bundle[prefix.Length + 1];
            if (t < '0' || t > '9' || o < '0' || o > '9') return false;
            // The two digits are read as a decimal value, which must be below the family's count.
            return (t - '0') * 10 + (o - '0') < count;
        }

        private static string[] Names(string prefix, int count)
        {
            var names = new string[count];
            for (int i = 0; i < count; i++) names[i] = BucketName(prefix, i);
            return names;
        }

        /// <summary>Which family a bundle name belongs to, or None.</summary>
        public static LazyFamily FamilyOf(string bundle)
        {
            // Gold is tested first. gold_base fails IsGoldBucket's length check and falls through
            // to None. Clip is decided by prefix alone, so the skl_none, ges_none and sfx_none
            // fallbacks also count as Clip.
            if (string.IsNullOrEmpty(bundle)) return LazyFamily.None;
            if (IsGoldBucket(bundle)) return LazyFamily.Gold;
            if (IsBucket(bundle, MobSharedPrefix, MobSharedBuckets)) return LazyFamily.MobShared;
            if (IsBucket(bundle, MobAnimPrefix, MobAnimBuckets) || IsBucket(bundle, MobPrefix, MobBuckets)) return LazyFamily.Mob;
            if (bundle.StartsWith(SkillPrefix, StringComparison.Ordinal) || bundle.StartsWith(GesturePrefix, StringComparison.Ordinal) || bundle.StartsWith(SfxPrefix, StringComparison.Ordinal))
                return LazyFamily.Clip;
            return LazyFamily.None;
        }

        /// <summary>A split lazy family: gold shards, skill, gesture or sfx clips.</summary>
        public static bool IsSplitLazy(string bundle)
        {
            // Covers gold shards and the three clip prefixes but not the mob families, so "mob_00"
            // and gold_base both give false.
            if (string.IsNullOrEmpty(bundle)) return false;
            return IsGoldBucket(bundle) || bundle.StartsWith(SkillPrefix, StringComparison.Ordinal) || bundle.StartsWith(GesturePrefix, StringComparison.Ordinal) || bundle.StartsWith(SfxPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gold shards are named gold_000 to gold_127. gold_base is the bundle used when a golden
        /// piece has no shard.
        /// </summary>
        public const int GoldBuckets = 128;
        public const string GoldBase = "gold_base";
        public const string GoldenRouteAsset = "golden-routes";

        public const string GoldPrefix = "gold_";
        /// <summary>
        /// Clip bundle prefixes. The *_none names are the fallbacks RouteSplitOverride returns when
        /// a path under a clip root does not parse.
        /// </summary>
        public const string SkillPrefix = "skl_";
        public const string GesturePrefix = "ges_";
        public const string SfxPrefix = "sfx_";
        public const string SkillNone = "skl_none";
        public const string GestureNone = "ges_none";
        public const string SfxNone = "sfx_none";

        // Indices into AllSfxBundles.
        private const int SfxUi = 0, Sfx01 = 1, Sfx02 = 2, Sfx06First = 3, SfxEnv = 5, Sfx00First = 6;

        /// <summary>
        /// Pads the index to three digits, e.g. 7 gives "gold_007".
        /// </summary>
        public static string GoldBucketName(int i) { return GoldPrefix + i.ToString("000"); }

        /// <summary>True only for a complete redistribution shard name.</summary>
        public static bool IsGoldBucket(string bundle)
        {
            // Exactly three digits must follow gold_, so "gold_07" and "gold_base" fail. The value
            // must be below 128, so "gold_127" passes and "gold_128" fails.
            if (bundle == null || bundle.Length != GoldPrefix.Length + 3 || !bundle.StartsWith(GoldPrefix, StringComparison.Ordinal)) return false;
            int value = 0;
            for (int i = GoldPrefix.Length; i < bundle.Length; i++)
            {
                char d = bundle[i]; if (d < '0' || d > '9') return false;
                value = value * 10 + (d - '0');
            }
            return value < GoldBuckets;
        }

        /// <summary>
        /// Parsing starts at index 0. A null name gives null, and so does an unparseable one; only
        /// RouteSplitOverride substitutes the *_none fallback. SfxBundleOf also returns null for an
        /// empty name.
        /// </summary>
        public static string SkillBundleOf(string clipNameNoExt) { return clipNameNoExt == null ? null : SkillBundleAt(clipNameNoExt, 0); }
        public static string GestureBundleOf(string clipNameNoExt) { return clipNameNoExt == null ? null : GestureBundleAt(clipNameNoExt, 0); }
        public static string SfxBundleOf(string fileNameNoExt) { return string.IsNullOrEmpty(fileNameNoExt) ? null : SfxBundleAt(fileNameNoExt, 0); }

        /// <summary>
        /// Lower-cases ASCII letters only, so the parsers accept mixed-case names such as
        /// "W-SUB12-SKILL_004_10" without culture rules. Words passed to HasWordAt must therefore
        /// be lower case.
        /// </summary>
        private static char Lower(char c) { return (c >= 'A' && c <= 'Z') ? (char)(c + 32) : c; }
        private static bool HasWordAt(string s, int at, string word)
        {
            if (at + word.Length > s.Length) return false;
            for (int i = 0; i < word.Length; i++) if (Lower(s[at + i]) != word[i]) return false;
            return true;
        }
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        /// <summary>
        /// m gives 0 and w gives 1, in either case. Any other character gives -1, which rejects the
        /// name.
        /// </summary>
        private static int SexIndexAt(string s, int at)
        {
            if (at >= s.Length) return -1;
            switch (Lower(s[at]))
            {
                case 'm': return 0;
                case 'w': return 1;
                default: return -1;
            }
        }
        /// <summary>
        /// Parses sex, '-', an optional sub&lt;digits&gt;'-', then skill_&lt;type&gt;_&lt;frame&gt;
        /// from start to the end of the string. Any break in that shape returns null.
        /// </summary>
        private static string SkillBundleAt(string s, int start)
        {
            int sex = SexIndexAt(s, start); if (sex < 0) return null;
            int i = start + 1; if (i >= s.Length || s[i] != '-') return null; i++;
            if (HasWordAt(s, i, "sub"))
            {
                int d = i + 3, ds = d;
                for (; d < s.Length && IsDigit(s[d]); d++) { }
                // sub must be followed by at least one digit and then a '-', so "m-sub-skill_4_0"
                // returns null.
                if (d == ds || d >= s.Length || s[d] != '-') return null;
                i = d + 1;
            }
            if (!HasWordAt(s, i, "skill_")) return null;
            i += 6;
            int dgS = i, tv = 0;
            // The type digits are read as a decimal value capped at 1000 so it cannot overflow.
            // Leading zeros are dropped, so 004 reads as 4.
            for (; i < s.Length && IsDigit(s[i]); i++) { tv = tv * 10 + (s[i] - '0'); if (tv > 1000) tv = 1000; }
            if (i == dgS || i >= s.Length || s[i] != '_') return null;
            i++;
            int frS = i, frame = 0;
            // Only the parity of the last frame digit is kept, so frames 3 and 13 both choose
            // shard 1.
            for (; i < s.Length && IsDigit(s[i]); i++) frame = ((s[i] - '0') & 1);
            // The frame digits must end the string, so "m-skill_27_3x" returns null.
            if (i == frS || i != s.Length) return null;
            int t = SkillTypeIndex(tv);
            // A well-formed name whose type is not in the table goes to skl_none rather than null,
            // e.g. "m-skill_5_0".
            if (t < 0) return SkillNone;
            // The index follows BuildSkillBundles' sex, type, frame order. For "m-Skill_26_3", sex
            // 0, type index 6 and frame 1 give (0*9+6)*2+1 = 13, which is "skl_m_26_1".
            return AllSkillBundles[(sex * SkillTypes.Length + t) * 2 + frame];
        }

        /// <summary>
        /// Linear search of SkillTypeValues. The index it returns also selects the SkillTypes
        /// entry, so the two arrays must stay in the same order.
        /// </summary>
        private static int SkillTypeIndex(int type)
        {
            for (int i = 0; i < SkillTypeValues.Length; i++) if (SkillTypeValues[i] == type) return i;
            return -1;
        }
        /// <summary>
        /// Parses sex, '-', then gesture_&lt;digits&gt; to the end of the string, and picks one of
        /// four shards per sex by the number modulo 4.
        /// </summary>
        private static string GestureBundleAt(string s, int start)
        {
            int sex = SexIndexAt(s, start); if (sex < 0) return null;
            int i = start + 1; if (i >= s.Length || s[i] != '-') return null; i++;
            if (!HasWordAt(s, i, "gesture_")) return null;
            i += 8;
            int ds = i, v = 0;
            // Taking the remainder after each digit keeps v below 4 for any length. For 55, v
            // becomes 1 and then 15 % 4 = 3, which gives "ges_w_3" for w.
            for (; i < s.Length && IsDigit(s[i]); i++) v = (v * 10 + (s[i] - '0')) % 4;
            if (i == ds || i != s.Length) return null;
            return AllGestureBundles[sex * 4 + v];
        }
        /// <summary>
        /// Routes an eight-digit sound id by its first two digits. A shorter name, or one whose
        /// first eight characters are not all digits, goes to sfx_ui. Characters after the eighth
        /// skip the digit test but do enter the hash for the 00 and 06 groups.
        /// </summary>
        private static string SfxBundleAt(string s, int start)
        {
            // An empty remainder after start gives null, which RouteSplitOverride turns into
            // sfx_none.
            if (start >= s.Length) return null;
            if (s.Length - start < 8) return AllSfxBundles[SfxUi];
            for (int k = start; k < start + 8; k++) if (!IsDigit(s[k])) return AllSfxBundles[SfxUi];
            char c = s[start], p = s[start + 1];
            // Any first digit other than 0 gives sfx_env, e.g. "10000001". "08000060" also reaches
            // sfx_env, through the default case.
            if (c != '0') return AllSfxBundles[SfxEnv];
            switch (p)
            {
                // The 00 group is split over five shards and the 06 group over two, both by the
                // hash of the name from start. That hash equals Fnv1a32 of the same substring.
                case '0': return AllSfxBundles[Sfx00First + (int)(Fnv1a32From(s, start) % 5)];
                case '1': return AllSfxBundles[Sfx01];
                case '2': return AllSfxBundles[Sfx02];
                case '5': case '7': return AllSfxBundles[SfxUi];
                case '6': return AllSfxBundles[Sfx06First + (int)(Fnv1a32From(s, start) % 2)];
                default: return AllSfxBundles[SfxEnv];
            }
        }
        /// <summary>
        /// When every character from start on is ASCII, hashes in place without copying, since
        /// lower-casing and one byte per character give the same value as Fnv1a32. At the first
        /// non-ASCII character it hashes the substring with Fnv1a32 instead.
        /// </summary>
        private static uint Fnv1a32From(string s, int start)
        {
            if (start == 0) return Fnv1a32(s);
            uint h = FnvOffset;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (c > 0x7F) return Fnv1a32(s.Substring(start));
                h = Step(h, char.ToLowerInvariant(c));
            }
            return h;
        }

        /// <summary>Every skill shard name, by construction.</summary>
        private static string[] BuildSkillBundles()
        {
            // Builds 2 sexes × 9 types × 2 frames = 36 names in sex, type, frame order, e.g.
            // "skl_m_04_0", "skl_m_04_1", "skl_m_09_0". SkillBundleAt's index formula depends on
            // this order.
            string[] all = new string[2 * SkillTypes.Length * 2];
            int i = 0;
            foreach (string sex in new string[] { "m", "w" })
                foreach (string type in SkillTypes)
                    for (int f = 0; f < 2; f++)
                        all[i++] = SkillPrefix + sex + "_" + type + "_" + f.ToString();
            return all;
        }

        /// <summary>Every known shard name, for discovery.</summary>
        private static readonly string[] SkillTypes = new string[] { "04", "09", "16", "17", "18", "19", "26", "27", "28" };
        /// <summary>
        /// The numeric value of each SkillTypes entry, in the same order.
        /// </summary>
        private static readonly int[] SkillTypeValues = new int[] { 4, 9, 16, 17, 18, 19, 26, 27, 28 };
        /// <summary>
        /// Built from SkillTypes during static initialization. Static field initializers run in
        /// textual order, so SkillTypes must stay declared above this field.
        /// </summary>
        public static readonly string[] AllSkillBundles = BuildSkillBundles();
        /// <summary>
        /// Gesture shards in sex-major order, indexed by sex * 4 + value % 4.
        /// </summary>
        public static readonly string[] AllGestureBundles = new string[] { "ges_m_0", "ges_m_1", "ges_m_2", "ges_m_3", "ges_w_0", "ges_w_1", "ges_w_2", "ges_w_3" };
        /// <summary>
        /// The order must match the index constants SfxUi to Sfx00First: the 06 shards start at
        /// index 3 and the 00 shards at index 6.
        /// </summary>
        public static readonly string[] AllSfxBundles = new string[] { "sfx_ui", "sfx_01", "sfx_02", "sfx_06_0", "sfx_06_1", "sfx_env", "sfx_00_0", "sfx_00_1", "sfx_00_2", "sfx_00_3", "sfx_00_4" };

        /// <summary>The split lazy bundle a resource path routes to, or null.</summary>
        public static string RouteSplitOverride(string resourcePath, Func<string, string> goldenBucketOfLeaf)
        {
            // Roots are tested in order: golden, skills, gestures, sound effects, effects, then
            // character effects. Only the SFX root ignores case. Backslashes are not converted
            // here, so paths must use '/'.
            if (string.IsNullOrEmpty(resourcePath)) return null;
            string p = resourcePath;
            int head = PrefixEnd(p, GoldenPiecesDir, StringComparison.Ordinal);
            if (head < 0) head = PrefixEnd(p, GoldenRigsDir, StringComparison.Ordinal);
            if (head >= 0)
            {
                // A bare golden root with no leaf goes to gold_base. So does a leaf the table does
                // not know, or a null table.
                if (head >= p.Length) return GoldBase;
                // The leaf is everything after the root, e.g. "X" for GoldenRigsDir + "X". The
                // delegate returns a shard name or null.
                return goldenBucketOfLeaf != null ? goldenBucketOfLeaf(p.Substring(head)) ?? GoldBase : GoldBase;
            }
            head = PrefixEnd(p, SkillsDir, StringComparison.Ordinal);
            // The clip parsers start at the root's end, so their indices point into the whole
            // path. A path under the root that does not parse returns the family's none bundle
            // instead of null.
            if (head >= 0) return SkillBundleAt(p, head) ?? SkillNone;
            head = PrefixEnd(p, GesturesDir, StringComparison.Ordinal);
            if (head >= 0) return GestureBundleAt(p, head) ?? GestureNone;
            head = PrefixEnd(p, SfxDir, StringComparison.OrdinalIgnoreCase);
            if (head >= 0) return SfxBundleAt(p, head) ?? SfxNone;
            // Effects, and character-effect textures or masks, go to single fixed bundles. Any
            // other path, such as Sounds/BGM/ or a mob model, returns null.
            if (PrefixEnd(p, EffectsDir, StringComparison.Ordinal) >= 0) return "effects";
            if (PrefixEnd(p, CharEffectsTexDir, StringComparison.Ordinal) >= 0
                || PrefixEnd(p, CharEffectsMaskDir, StringComparison.Ordinal) >= 0) return "chareffects";
            return null;
        }

        /// <summary>
        /// Returns the prefix length when s starts with the prefix, else -1.
        /// </summary>
        private static int PrefixEnd(string s, string prefix, StringComparison cmp)
        {
            return s.StartsWith(prefix, cmp) ? prefix.Length : -1;
        }

        public const string GoldenPiecesDir = "CharacterModels/Golden/Pieces/";
        public const string GoldenRigsDir = "CharacterModels/Golden/AttachRigs/";
        private const string SkillsDir = "Animations/Skills/";
        private const string GesturesDir = "Animations/Gestures/";
        private const string SfxDir = "Sounds/SFX/";
        private const string EffectsDir = "Effects/";
        private const string CharEffectsTexDir = "CharEffects/tex/";
        private const string CharEffectsMaskDir = "CharEffects/mask/";

        /// <summary>
        /// Runs the routing checks and returns the first failing one, or null.
        /// </summary>
        public static string SelfCheck()
        {
            // Each check returns its message on a mismatch and stops there. A null result means
            // every check passed.
            string e;
            if ((e = Expect("SkillBundleOf(m-Skill_26_3)", SkillBundleOf("m-Skill_26_3"), "skl_m_26_1")) != null) return e;
            if ((e = Expect("SkillBundleOf(w-sub5-Skill_9_2)", SkillBundleOf("w-sub5-Skill_9_2"), "skl_w_09_0")) != null) return e;
            if ((e = Expect("GestureBundleOf(w-Gesture_55)", GestureBundleOf("w-Gesture_55"), "ges_w_3")) != null) return e;
            if ((e = Expect("SfxBundleOf(firstblood)", SfxBundleOf("firstblood"), "sfx_ui")) != null) return e;
            if ((e = Expect("SfxBundleOf(02000001)", SfxBundleOf("02000001"), "sfx_02")) != null) return e;
            if (IsGoldBucket(GoldBase)) return "IsGoldBucket(gold_base) != false";
            if ((e = Expect("GoldBucketName(7)", GoldBucketName(7), "gold_007")) != null) return e;
            if ((e = Expect("SkillBundleOf(m-skill_5_0)", SkillBundleOf("m-skill_5_0"), SkillNone)) != null) return e;
            if ((e = Expect("SkillBundleOf(m-sub-skill_4_0)", SkillBundleOf("m-sub-skill_4_0"), null)) != null) return e;
            if ((e = Expect("SkillBundleOf(x-skill_4_0)", SkillBundleOf("x-skill_4_0"), null)) != null) return e;
            if ((e = Expect("SkillBundleOf(W-SUB12-SKILL_004_10)", SkillBundleOf("W-SUB12-SKILL_004_10"), "skl_w_04_0")) != null) return e;
            if ((e = Expect("SkillBundleOf(m-skill_27_3x)", SkillBundleOf("m-skill_27_3x"), null)) != null) return e;
            if ((e = Expect("GestureBundleOf(m-gesture_)", GestureBundleOf("m-gesture_"), null)) != null) return e;
            if ((e = Expect("GestureBundleOf(M-gesture_8)", GestureBundleOf("M-gesture_8"), "ges_m_0")) != null) return e;
            if ((e = Expect("SfxBundleOf(0800006)", SfxBundleOf("0800006"), "sfx_ui")) != null) return e;
            if ((e = Expect("SfxBundleOf(08000060)", SfxBundleOf("08000060"), "sfx_env")) != null) return e;
            if ((e = Expect("SfxBundleOf(05000001)", SfxBundleOf("05000001"), "sfx_ui")) != null) return e;
            if ((e = Expect("SfxBundleOf(10000001)", SfxBundleOf("10000001"), "sfx_env")) != null) return e;
            // The expected shard for the hash-split sound groups is computed with Fnv1a32 itself,
            // so these checks test the digit routing and the %5 and %2 split, not particular hash
            // values.
            if ((e = Expect("SfxBundleOf(00000001)", SfxBundleOf("00000001"), "sfx_00_" + (Fnv1a32("00000001") % 5))) != null) return e;
            if ((e = Expect("SfxBundleOf(06000001)", SfxBundleOf("06000001"), "sfx_06_" + (Fnv1a32("06000001") % 2))) != null) return e;
            if (!IsGoldBucket("gold_127") || IsGoldBucket("gold_128") || IsGoldBucket("gold_07")) return "IsGoldBucket range";
            if (FamilyOf(GoldBase) != LazyFamily.None || FamilyOf("gold_000") != LazyFamily.Gold || FamilyOf("mobshr_07") != LazyFamily.MobShared
                || FamilyOf("mobanim_15") != LazyFamily.Mob || FamilyOf("sfx_ui") != LazyFamily.Clip) return "FamilyOf";
            if (IsSplitLazy(GoldBase) || !IsSplitLazy("ges_m_0") || IsSplitLazy("mob_00")) return "IsSplitLazy";
            if ((e = Expect("Route(Skills)", RouteSplitOverride(SkillsDir + "m-sub3-skill_26_3", null), "skl_m_26_1")) != null) return e;
            if ((e = Expect("Route(Skills none)", RouteSplitOverride(SkillsDir + "bogus", null), SkillNone)) != null) return e;
            if ((e = Expect("Route(Gestures)", RouteSplitOverride(GesturesDir + "w-gesture_55", null), "ges_w_3")) != null) return e;
            if ((e = Expect("Route(SFX)", RouteSplitOverride("sounds/sfx/02000001", null), "sfx_02")) != null) return e;
            if ((e = Expect("Route(golden null table)", RouteSplitOverride(GoldenPiecesDir + "Face_M_01", null), GoldBase)) != null) return e;
            if ((e = Expect("Route(golden table)", RouteSplitOverride(GoldenRigsDir + "X", delegate(string leaf) { return leaf == "X" ? "gold_012" : null; }), "gold_012")) != null) return e;
            if ((e = Expect("Route(Effects)", RouteSplitOverride(EffectsDir + "foo", null), "effects")) != null) return e;
            if ((e = Expect("Route(CharEffects)", RouteSplitOverride(CharEffectsMaskDir + "foo", null), "chareffects")) != null) return e;
            if ((e = Expect("Route(Animations/Lobby)", RouteSplitOverride("Animations/Lobby/m-Win", null), null)) != null) return e;
            if ((e = Expect("Route(Mobs)", RouteSplitOverride(MobModelDir + "GBOX", null), null)) != null) return e;
            if ((e = Expect("Route(BGM)", RouteSplitOverride("Sounds/BGM/berr", null), null)) != null) return e;
            // The bucket lists must have the expected sizes, hold no name twice across all three
            // families, and every name must classify as Clip.
            if (AllSkillBundles.Length != 36 || AllGestureBundles.Length != 8 || AllSfxBundles.Length != 11) return "bucket list length";
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (string b in AllSkillBundles) { if (!seen.Add(b) || FamilyOf(b) != LazyFamily.Clip) return "skill list " + b; }
            foreach (string b in AllGestureBundles) { if (!seen.Add(b) || FamilyOf(b) != LazyFamily.Clip) return "gesture list " + b; }
            foreach (string b in AllSfxBundles) { if (!seen.Add(b) || FamilyOf(b) != LazyFamily.Clip) return "sfx list " + b; }
            foreach (string sex in new string[] { "m", "w" })
                foreach (int t in SkillTypeValues)
                    for (int f = 0; f < 2; f++)
                    {
                        // Runs every type with frames 2 and 3, which checks both the parity rule
                        // and the table order. The expected name uses a two-digit type, e.g. 9
                        // gives "skl_m_09_0" for "m-skill_9_2".
                        string want = SkillPrefix + sex + "_" + t.ToString("00") + "_" + f.ToString();
                        if ((e = Expect("SkillBundleOf(" + sex + "-skill_" + t + "_" + (f + 2) + ")", SkillBundleOf(sex + "-skill_" + t + "_" + (f + 2)), want)) != null) return e;
                    }
            return null;
        }

        /// <summary>
        /// Ordinal comparison in which two nulls are equal. On a mismatch it returns a message with
        /// the check, the result and the expected value.
        /// </summary>
        private static string Expect(string what, string got, string want)
        {
            return string.Equals(got, want, StringComparison.Ordinal)
                ? null : what + " = '" + (got == null ? "null" : got) + "' expected '" + (want == null ? "null" : want) + "'";
        }

        /// <summary>
        /// Families returned by FamilyOf. None covers gold_base and any name that is not
        /// recognised.
        /// </summary>
        public enum LazyFamily { None, Gold, Mob, MobShared, Clip }
    }
}
