using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Holds one character's settings at a time; loadedFor records which character.
    /// </summary>
    public static class RanBotSettings
    {
        private static bool running;

        /// <summary>Attack every monster, or only those named in <see cref="AllowedMobs"/>.</summary>
        public static bool AllMonsters = true;
        /// <summary>
        /// Consulted only when AllMonsters is false. Names are saved joined by Separator, so a name
        /// containing it would split.
        /// </summary>
        public static readonly HashSet<string> AllowedMobs = new HashSet<string>();

        /// <summary>Thresholds, in percent, at which the restore items below are used.</summary>
        public static int HpPercent = 50;
        public static int MpPercent = 0;
        public static int SpPercent = 0;

        /// <summary>Items that restore HP, MP and SP, as (Mid, Sid); (0,0) is none.</summary>
        public static int HpItemMid, HpItemSid, MpItemMid, MpItemSid, SpItemMid, SpItemSid;

        public static event Action Changed;

        /// <summary>
        /// Whether the bot is running. Kept in memory only.
        /// </summary>
        public static bool Running
        {
            get => running;
            set
            {
                // Setting the same value does nothing and raises no event.
                if (running == value) return;
                running = value;

                // Stopping the bot drops the range circle at once.
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.PaintAuto();
                if (!value) RanBotRangeVisualizer.Instance?.HideIfNotRunning();
                Changed?.Invoke();
                Debug.Log($"[bot] Running -> {value} (quest={RanQuestNavigator.ActiveQuestId})");
            }
        }

        /// <summary>Attack skill slots and buff slots, each as (Mid, Sid).</summary>
        public const int SkillSlots = 20;
        public const int BuffSlots = 8;
        /// <summary>
        /// Fixed length. Save and Load walk every slot, under the keys skill0–skill19 and
        /// buff0–buff7.
        /// </summary>
        public static readonly (int Mid, int Sid)[] Skills = new (int, int)[SkillSlots];
        public static readonly (int Mid, int Sid)[] Buffs = new (int, int)[BuffSlots];

        /// <summary>Rebuff a missing buff automatically.</summary>
        public static bool AutoBuff = true;

        public static int HealMid, HealSid, ReviveMid, ReviveSid;

        /// <summary>Heal when HP falls to this percentage.</summary>
        public static int HealPercent = 60;
        /// <summary>
        /// Save writes FollowLeader, but Load always resets it to false, so it lasts only for the
        /// session.
        /// </summary>
        public static bool HealSelf = true, AutoRevive = true, PartyFirst = true, PlayerFirst = true, StandStill = false, FollowLeader = false;

        public static bool AutoReviveNecklace = false;

        public const float PlayerHoldSeconds = 1.0f;

        public static bool AutoPickup = true;

        /// <summary>
        /// Sell junk automatically. Off until the player turns it on.
        /// </summary>
        public static bool AutoSell;

        /// <summary>
        /// Load clamps AutoSellFreeCells into this range.
        /// </summary>
        public const int MinFreeCells = 0;
        public const int MaxFreeCells = 30;

        public static int AutoSellFreeCells;

        /// <summary>
        /// Protects items at or above this level from the junk classes below. Zero
        /// protects none.
        /// </summary>
        public static int AutoSellKeepLevel;

        /// <summary>
        /// Save always writes this many type/value pairs, zeroing the unused ones. Load clamps the
        /// stored count to it.
        /// </summary>
        public const int MaxWantedOptions = 10;

        /// <summary>Which classes of junk may be sold.</summary>
        public static bool AutoSellPotions, AutoSellStones, AutoSellBoxes, AutoSellCards, AutoSellOther;

        public static readonly List<RanAutoSellRules.Wanted> AutoSellWanted = new List<RanAutoSellRules.Wanted>();

        public static bool AutoSellConfirmed { get; set; }

        /// <summary>
        /// Whole Map: hunt across the whole map rather than within <see cref="Range"/>.
        /// </summary>
        public static bool WholeMap;

        public const float MinRange = 50f, MaxRange = 2000f;
        public static float Range = 300f;

        /// <summary>Key prefix of the unscoped build, written before settings were kept
        /// per character. The first character to load them adopts them once, recorded
        /// under <see cref="LegacyAdoptedKey"/>.</summary>
        private const string Root = "ran.bot.";
        private const string LegacyAdoptedKey = "ran.bot.adopted";
        private const string StampSuffix = "saved";
        private const string Separator = "\u001F";

        /// <summary>
        /// The character whose values the fields above currently hold.
        /// </summary>
        private static int loadedFor = int.MinValue;
        /// <summary>
        /// loadedFor starts at int.MinValue, which differs from 0, so the first Sync loads even
        /// while logged out.
        /// </summary>
        private static string prefix = Root;

        public static void AutoSellRuleChanged()
        {
            // Any rule change requires the player to confirm again.
            AutoSellConfirmed = false;
            Save();
        }

        public static RanAutoSellRules.Settings AutoSellSettings()
        {
            RanAutoSellRules.Settings settings = new RanAutoSellRules.Settings
            {
                KeepLevelMin = AutoSellKeepLevel,
                SellPotions = AutoSellPotions,
                SellStones = AutoSellStones,
                SellBoxes = AutoSellBoxes,
                SellCards = AutoSellCards,
                SellOther = AutoSellOther,
                Supplies = new (int, int)[] { (HpItemMid, HpItemSid), (MpItemMid, MpItemSid), (SpItemMid, SpItemSid) },
            };
            settings.Wanted.AddRange(AutoSellWanted);
            return settings;
        }

        public static void Touch()
        {
            Changed?.Invoke();
        }

        public static bool MayAttack(string crowName)
        {
            // && binds before ||, so a null name passes only when AllMonsters is on.
            return AllMonsters || crowName != null && AllowedMobs.Contains(crowName);
        }

        /// <summary>
        /// Reports 0 both when nothing is loaded and when the loaded character is not a real one.
        /// </summary>
        public static int LoadedFor => loadedFor <= 0 ? 0 : loadedFor;

        /// <summary>
        /// Example: character 42 gives "ran.bot.42.". Zero or less shares the unscoped legacy
        /// prefix.
        /// </summary>
        private static string PrefixFor(int chaNum) => chaNum > 0 ? Root + chaNum + "." : Root;

        public static void Sync()
        {
            // While logged out with a character loaded, this calls Load every time, and Load
            // returns without change.
            if (GameSession.ChaNum == loadedFor) return;
            Load();
        }

        public static void Save()
        {
            // Load first if the character changed, so the values are written under
            // the character they belong to.
            Sync();
            // Read after Sync, so the keys use the prefix of the character now loaded.
            string pre = prefix;
            PlayerPrefs.SetInt($"{pre}all", AllMonsters ? 1 : 0);
            PlayerPrefs.SetString($"{pre}mobs", string.Join(Separator, AllowedMobs));
            PlayerPrefs.SetInt($"{pre}hp", HpPercent);
            PlayerPrefs.SetInt($"{pre}mp", MpPercent);
            PlayerPrefs.SetInt($"{pre}sp", SpPercent);
            SaveItem(pre, "hpitem", HpItemMid, HpItemSid);
            SaveItem(pre, "mpitem", MpItemMid, MpItemSid);
            SaveItem(pre, "spitem", SpItemMid, SpItemSid);
            for (int i = 0; i < SkillSlots; i++) SaveItem(pre, $"skill{i}", Skills[i].Mid, Skills[i].Sid);
            for (int i = 0; i < BuffSlots; i++) SaveItem(pre, $"buff{i}", Buffs[i].Mid, Buffs[i].Sid);
            PlayerPrefs.SetInt($"{pre}autobuff", AutoBuff ? 1 : 0);
            SaveItem(pre, "heal", HealMid, HealSid);
            SaveItem(pre, "revive", ReviveMid, ReviveSid);
            PlayerPrefs.SetInt($"{pre}healpct", HealPercent);
            PlayerPrefs.SetInt($"{pre}healself", HealSelf ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}autorevive", AutoRevive ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}necklace", AutoReviveNecklace ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}partyfirst", PartyFirst ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}playerfirst", PlayerFirst ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}stand", StandStill ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}follow", FollowLeader ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}pickup", AutoPickup ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sell", AutoSell ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellfree", AutoSellFreeCells);
            PlayerPrefs.SetInt($"{pre}sellkeeplvl", AutoSellKeepLevel);
            PlayerPrefs.SetInt($"{pre}sellpotions", AutoSellPotions ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellstones", AutoSellStones ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellboxes", AutoSellBoxes ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellcards", AutoSellCards ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellother", AutoSellOther ? 1 : 0);
            PlayerPrefs.SetInt($"{pre}sellwant.n", AutoSellWanted.Count);
            for (int i = 0; i < MaxWantedOptions; i++)
            {
                int t = i < AutoSellWanted.Count ? AutoSellWanted[i].Type : 0;
                int v = i < AutoSellWanted.Count ? AutoSellWanted[i].MinValue : 0;
                PlayerPrefs.SetInt($"{pre}sellwant{i}.t", t);
                PlayerPrefs.SetInt($"{pre}sellwant{i}.v", v);
            }
            PlayerPrefs.SetFloat($"{pre}range", Range);
            PlayerPrefs.SetInt($"{pre}wholemap", WholeMap ? 1 : 0);
            // Marks this character's keys as its own, so the legacy keys are not
            // imported for it again.
            if (loadedFor > 0) PlayerPrefs.SetInt($"{pre}{StampSuffix}", 1);
            // Flushes PlayerPrefs to disk.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        public static void Load()
        {
            int chaNum = GameSession.ChaNum;
            // Logged out keeps the previous character loaded.
            if (chaNum <= 0 && loadedFor > 0) return;

            // Switching to another character stops the bot.
            if (loadedFor > 0 && chaNum != loadedFor)
                Running = false;

            // Set before reading, so the Save at the end, which calls Sync, does not reload
            // recursively.
            loadedFor = chaNum;
            prefix = PrefixFor(chaNum);
            string pre = prefix;

            // One time only: a character without its own keys adopts the legacy
            // unscoped ones, if no other character has adopted them yet.
            if (chaNum > 0 && PlayerPrefs.GetInt($"{prefix}{StampSuffix}", 0) == 0 &&
                PlayerPrefs.GetInt(LegacyAdoptedKey, 0) == 0 &&
                PlayerPrefs.HasKey($"{Root}hp"))
            {
                // Storing the adopting character's number makes the key non-zero, which blocks any
                // other character from adopting.
                pre = Root;
                PlayerPrefs.SetInt(LegacyAdoptedKey, chaNum);
            }

            AllMonsters = PlayerPrefs.GetInt($"{pre}all", 1) != 0;
            AllowedMobs.Clear();
            // An empty string splits into one empty token, which is skipped.
            string[] tokens = PlayerPrefs.GetString($"{pre}mobs", string.Empty).Split(Separator);
            foreach (string mob in tokens)
            {
                if (!string.IsNullOrEmpty(mob)) AllowedMobs.Add(mob);
            }
            HpPercent = PlayerPrefs.GetInt($"{pre}hp", 50);
            MpPercent = PlayerPrefs.GetInt($"{pre}mp", 0);
            SpPercent = PlayerPrefs.GetInt($"{pre}sp", 0);
            (HpItemMid, HpItemSid) = LoadItem(pre, "hpitem");
            (MpItemMid, MpItemSid) = LoadItem(pre, "mpitem");
            (SpItemMid, SpItemSid) = LoadItem(pre, "spitem");
            for (int i = 0; i < SkillSlots; i++) Skills[i] = LoadItem(pre, $"skill{i}");
            for (int i = 0; i < BuffSlots; i++) Buffs[i] = LoadItem(pre, $"buff{i}");
            AutoBuff = PlayerPrefs.GetInt($"{pre}autobuff", 1) != 0;
            (HealMid, HealSid) = LoadItem(pre, "heal");
            (ReviveMid, ReviveSid) = LoadItem(pre, "revive");
            // Clamped to 10–95 on load only; Save writes the field as it stands.
            HealPercent = Mathf.Clamp(PlayerPrefs.GetInt($"{pre}healpct", 60), 10, 95);
            HealSelf = PlayerPrefs.GetInt($"{pre}healself", 1) != 0;
            AutoRevive = PlayerPrefs.GetInt($"{pre}autorevive", 1) != 0;
            AutoReviveNecklace = PlayerPrefs.GetInt($"{pre}necklace", 0) != 0;
            PartyFirst = PlayerPrefs.GetInt($"{pre}partyfirst", 1) != 0;
            PlayerFirst = PlayerPrefs.GetInt($"{pre}playerfirst", 1) != 0;
            StandStill = PlayerPrefs.GetInt($"{pre}stand", 0) != 0;
            FollowLeader = false;
            AutoPickup = PlayerPrefs.GetInt($"{pre}pickup", 1) != 0;
            AutoSell = PlayerPrefs.GetInt($"{pre}sell", 0) != 0;
            AutoSellFreeCells = Mathf.Clamp(PlayerPrefs.GetInt($"{pre}sellfree", 0), MinFreeCells, MaxFreeCells);
            AutoSellKeepLevel = Mathf.Max(0, PlayerPrefs.GetInt($"{pre}sellkeeplvl", 0));
            AutoSellPotions = PlayerPrefs.GetInt($"{pre}sellpotions", 0) != 0;
            AutoSellStones = PlayerPrefs.GetInt($"{pre}sellstones", 0) != 0;
            AutoSellBoxes = PlayerPrefs.GetInt($"{pre}sellboxes", 0) != 0;
            AutoSellCards = PlayerPrefs.GetInt($"{pre}sellcards", 0) != 0;
            AutoSellOther = PlayerPrefs.GetInt($"{pre}sellother", 0) != 0;
            AutoSellWanted.Clear();
            {
                // The count is clamped to 0–10. Entries with a type of 0 or a type outside
                // Catalogue are dropped, so the list can be shorter than the count.
                int n = Mathf.Clamp(PlayerPrefs.GetInt($"{pre}sellwant.n", 0), 0, MaxWantedOptions);
                for (int i = 0; i < n; i++)
                {
                    int t = PlayerPrefs.GetInt($"{pre}sellwant{i}.t", 0);
                    int v = PlayerPrefs.GetInt($"{pre}sellwant{i}.v", 0);
                    if (t > 0 && Array.IndexOf(RanAutoSellRules.Catalogue, t) >= 0)
                        AutoSellWanted.Add(new RanAutoSellRules.Wanted(t, Mathf.Max(0, v)));
                }
            }
            // Confirmation is never saved, so every load asks for it again.
            AutoSellConfirmed = false;
            Range = PlayerPrefs.GetFloat($"{pre}range", 300f);
            WholeMap = PlayerPrefs.GetInt($"{pre}wholemap", 0) != 0;

            // Values adopted from the legacy keys are saved at once under this
            // character's own prefix.
            if (pre != prefix) Save();
            else Changed?.Invoke();
        }

        /// <summary>Empty slot is (0,0).</summary>
        private static void SaveItem(string pre, string key, int mid, int sid)
        {
            // Each slot is stored as two keys, ".m" and ".s". A slot never saved loads as (0,0).
            PlayerPrefs.SetInt($"{pre}{key}.m", mid);
            PlayerPrefs.SetInt($"{pre}{key}.s", sid);
        }

        private static (int, int) LoadItem(string pre, string key)
        {
            return (PlayerPrefs.GetInt($"{pre}{key}.m", 0), PlayerPrefs.GetInt($"{pre}{key}.s", 0));
        }
    }
}
