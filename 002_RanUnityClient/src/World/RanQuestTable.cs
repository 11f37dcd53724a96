/*
 * Loads quest definitions from the quests.json resource and indexes them by id. Loading happens
 * once, on first access through Count, Get, TitleOf or All. After loading, text from the questtext
 * locale table replaces quest and step titles and descriptions, and NPC, monster, item and
 * objective names are passed through RanLocaleText.Data. A handler attached once to
 * RanLanguage.Changed clears the index and the loaded flag, so the next access rebuilds everything
 * in the new language. Quest, Step, ItemRef and GenItem are serializable records that JsonUtility
 * fills; their Needs* and Is* properties read sentinel values and flag bits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ตารางเนื้อเควส - `Resources/Data/quests.json`.
    ///
    /// **หน้าที่:** แปลง `QuestId` ที่เซิร์ฟเวอร์ส่งกลับให้กลายเป็น **ชื่อเควสที่คนอ่านออก + “ต้องทำอะไร”**
    /// ข้อความตามภาษาทับจาก `RanLocaleText.Table("questtext")` และโหลดใหม่เมื่อเปลี่ยนภาษา.
    /// </summary>
    public static class RanQuestTable
    {
        /// <summary>รหัสเมื่อไม่ระบุ (= `UINT_MAX`).</summary>
        public const long NoneId = 4294967295L;

        /// <summary>
        /// Sentinel meaning no level. It is the default of Step.level, Quest.startLevel and
        /// Quest.startSchool, and Step.NeedsLevel compares against it.
        /// </summary>
        public const int NoneLevel = 65535;

        /// <summary>
        /// Bit masks tested against Quest.flags by the Is* properties. Several can be set at once:
        /// flags 4097 (4096 | 1) makes both IsParty and IsRepeat true.
        /// </summary>
        public const int FlagRepeat = 1;
        public const int FlagAgain = 2;
        public const int FlagOnlyOne = 4;
        public const int FlagGiveUp = 8;
        public const int FlagDaily = 16;
        public const int FlagParty = 4096;
        public const int FlagPartyQuest = 8192;

        /// <summary>
        /// Filled by EnsureLoaded. A later JSON entry with the same id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, Quest> ById = new Dictionary<int, Quest>();

        /// <summary>
        /// The language-change handler resets loaded, while localeHooked stays true so the handler
        /// is attached only once.
        /// </summary>
        private static bool loaded;
        private static bool localeHooked;

        public static int Count { get { EnsureLoaded(); return ById.Count; } }

        public static Quest Get(int id)
        {
            EnsureLoaded();
            return ById.TryGetValue(id, out Quest q) ? q : null;
        }

        /// <summary>ชื่อที่ใช้ในเกม - ถ้าไม่รู้ให้คืนรหัสเป็นข้อความ (ไม่ใช่ว่าง).</summary>
        public static string TitleOf(int id)
        {
            Quest q = Get(id);
            // Falls back to the id's text when the quest is unknown or its title is empty. For
            // example, id 42 gives "42", so callers never get an empty label.
            return (q != null && !string.IsNullOrEmpty(q.title)) ? q.title : id.ToString();
        }

        public static IEnumerable<Quest> All { get { EnsureLoaded(); return ById.Values; } }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before the asset is read, so a missing or unparsable file is not retried on
            // every access. Only a language change clears it.
            loaded = true;

            TextAsset asset = Resources.Load<TextAsset>("Data/quests");
            if (asset == null)
            {
                Debug.LogWarning("[RanQuestTable] Resources/Data/quests.json is missing - run Tools/import_quests.py.");
                return;
            }

            // ถอด entity ในข้อความก่อนส่งให้ JsonUtility. ดู RanTextEntities.cs
            QuestFile file = JsonUtility.FromJson<QuestFile>(RanTextEntities.DecodeJson(asset.text));
            // A null file or a null quest list leaves the index empty and skips the locale
            // overlay.
            if (file?.quests == null) return;

            foreach (Quest q in file.quests)
            {
                if (q != null) ById[q.id] = q;
            }

            // ข้อความตามภาษาอยู่นอก quests.json
            ApplyLocaleOverlay();

            Debug.Log($"[RanQuestTable] {ById.Count} quests loaded.");
        }

        private static void ApplyLocaleOverlay()
        {
            if (!localeHooked)
            {
                localeHooked = true;
                // Clearing here, instead of reloading, defers the rebuild to the next access. That
                // access then reads the JSON afresh and overlays the new language on untouched
                // text.
                RanLanguage.Changed += () =>
                {
                    loaded = false;
                    ById.Clear();
                };
            }
            Dictionary<string, string> tx = RanLocaleText.Table("questtext");
            // Without a questtext table, titles and descriptions stay as the JSON had them.
            if (tx == null) return;

            int applied = 0;
            foreach (Quest q in ById.Values)
            {
                // The id is padded to at least three digits. Id 7 gives base 007_000, so the title
                // key is QN_007_000 and the description key is QD_007_000. Id 1234 gives 1234_000.
                string baseKey = $"{q.id:D3}_000";
                // A missing or empty entry keeps the JSON value. Only title replacements count
                // toward the number logged at the end.
                if (tx.TryGetValue("QN_" + baseKey, out string qn) && !string.IsNullOrEmpty(qn))
                {
                    q.title = qn;
                    applied++;
                }

                if (tx.TryGetValue("QD_" + baseKey, out string qd) && !string.IsNullOrEmpty(qd))
                    q.desc = qd;

                DataNames(q.giftItems);

                if (q.steps == null) continue;
                for (int i = 0; i < q.steps.Length; i++)
                {
                    Step step = q.steps[i];
                    if (step == null) continue;

                    // Step keys append the zero-based step index: step 2 of quest 7 reads
                    // QN_007_000_P_2 for its title and QD_007_000_D_2 for its description.
                    if (tx.TryGetValue($"QN_{baseKey}_P_{i}", out string st) && !string.IsNullOrEmpty(st))
                        step.title = st;
                    if (tx.TryGetValue($"QD_{baseKey}_D_{i}", out string sd) && !string.IsNullOrEmpty(sd))
                        step.desc = sd;

                    // Each of these fields is overwritten in place with what RanLocaleText.Data
                    // returns for it.
                    step.npcName = RanLocaleText.Data(step.npcName);
                    step.objNpcTalk = RanLocaleText.Data(step.objNpcTalk);
                    step.mobName = RanLocaleText.Data(step.mobName);
                    step.objMobKill = RanLocaleText.Data(step.objMobKill);
                    step.objMobGen = RanLocaleText.Data(step.objMobGen);
                    step.objReach = RanLocaleText.Data(step.objReach);
                    DataNames(step.giftQItems);
                    if (step.mobGen != null)
                        foreach (GenItem g in step.mobGen)
                            if (g != null)
                            {
                                g.itemName = RanLocaleText.Data(g.itemName);
                                if (g.mobNames != null)
                                    for (int k = 0; k < g.mobNames.Length; k++)
                                        g.mobNames[k] = RanLocaleText.Data(g.mobNames[k]);
                            }
                }
            }

            Debug.Log($"[RanQuestTable] locale overlay applied to {applied} quest title(s).");
        }

        /// <summary>
        /// Passes each non-null item name through RanLocaleText.Data in place. A null array is
        /// ignored.
        /// </summary>
        private static void DataNames(ItemRef[] items)
        {
            if (items == null) return;
            foreach (ItemRef i in items)
                if (i != null) i.name = RanLocaleText.Data(i.name);
        }

        [System.Serializable]
        public sealed class ItemRef
        {
            public int  mid;
            public int  sid;
            public int  turnNum;
            public string name;
        }

        /// <summary>หนึ่ง slot ของ “สิ่งที่เควสสปอว์น”.</summary>
        [System.Serializable]
        public sealed class GenItem
        {
            public long   itemId;      // packed
            public string itemName;
            public int    num;
            public long[] mobIds;
            public string[] mobNames;   // ใครดรอป item นี้ - แปลแล้ว
        }

        [System.Serializable]
        public sealed class Step
        {
            public string title;
            public string desc;

            /// <summary>
            /// The NoneId defaults mean an objective is absent unless the JSON supplies an id. The
            /// Needs* properties below test against these sentinels.
            /// </summary>
            public long npcTalkId = NoneId;
            public string npcName;
            public string objNpcTalk;

            public long mobKillId = NoneId;
            public int mobKillNum;
            public string mobName;
            public string objMobKill;

            public GenItem[] mobGen;
            public string objMobGen;

            public long reachMapId = NoneId;
            public int reachX;
            public int reachY;
            public int reachRadius;
            public string objReach;

            public int level = NoneLevel;
            public string objLevelUp;

            public string objConft;
            public string objGrind;
            public string objItemUse;
            public string objGuard;
            public string objDefense;

            public ItemRef[] giftQItems;

            public bool NeedsTalk => npcTalkId != NoneId;
            public bool NeedsMobKill => mobKillId != NoneId;
            /// <summary>
            /// Unlike the other checks, this depends on the spawn list having at least one slot,
            /// not on an id sentinel.
            /// </summary>
            public bool NeedsQItem => mobGen != null && mobGen.Length > 0;
            public bool NeedsReach => reachMapId != NoneId;
            public bool NeedsLevel => level != NoneLevel;
        }

        [System.Serializable]
        public sealed class Quest
        {
            public int id;
            public string title;
            public bool IsRepeat => (flags & FlagRepeat) != 0;
            public bool IsAgain => (flags & FlagAgain) != 0;
            public bool IsOnlyOne => (flags & FlagOnlyOne) != 0;
            public bool IsGiveUp => (flags & FlagGiveUp) != 0;
            public bool IsDaily => (flags & FlagDaily) != 0;
            public bool IsParty => (flags & FlagParty) != 0;
            public bool IsPartyQuest => (flags & FlagPartyQuest) != 0;
            /// <summary>
            /// Any nonzero limitTime, including a negative one, counts as a time limit.
            /// </summary>
            public bool IsLimitTime => limitTime != 0;
            public string desc;

            public int flags;
            public int questArea;

            public int beginMoney;
            public int beginPartyMemNum;
            public int limitPartyMemNum;

            public int limitTime;
            public bool timeLimitOrKeep;
            public int startClass;
            public int startLevel = NoneLevel;
            public int startSchool = NoneLevel;
            public long giftQuest = NoneId;

            public int giftMoney;
            public long giftExp;
            public int giftSkillPoint;
            public int giftStatsPoint;
            public int giftLifePoint;
            public int giftDisPK;
            public int giftElement;
            public int giftContributionPoints;
            public ItemRef[] giftItems;
            public long[] giftSkills;

            public Step[] steps;

            public int StepCount => steps != null ? steps.Length : 0;

            /// <summary>
            /// Returns null for a negative or out-of-range index, or when the quest has no steps.
            /// </summary>
            public Step GetStep(int step)
                => steps != null && step >= 0 && step < steps.Length ? steps[step] : null;

            /// <summary>
            /// True when any of these gift amounts is nonzero, or when the gift item or gift skill
            /// list has at least one entry.
            /// </summary>
            public bool HasReward =>
                giftMoney != 0 || giftExp != 0 || giftSkillPoint != 0 ||
                giftContributionPoints != 0 ||
                giftStatsPoint != 0 || giftLifePoint != 0 || giftElement != 0 ||
                (giftItems  != null && giftItems.Length  > 0) ||
                (giftSkills != null && giftSkills.Length > 0);
        }

        [System.Serializable]
        private sealed class QuestFile
        {
            /// <summary>
            /// The top-level array that JsonUtility maps from the quests key of the JSON.
            /// </summary>
            public Quest[] quests;
        }
    }
}
