/*
 * Drinks potions automatically when a bar is low, as long as the per-character setting is on. Each
 * frame it resyncs settings and checks HP, then MP, then SP. It sends at most one use-item request
 * per frame and is throttled by per-bar and global gaps. It prefers the potion chosen in settings
 * and otherwise takes the strongest eligible one in the bag.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    public sealed class RanWarPotion : MonoBehaviour
    {
        /// <summary>
        /// Gaps in seconds: 0.3 between drinks for the same bar, 0.15 between any two drinks, and 1
        /// second before retrying after a failed search or a blocked drink.
        /// </summary>
        private const float BarGap = 0.3f;
        private const float AnyGap = 0.15f;
        private const float RetryGap = 1f;

        public static RanWarPotion Instance { get; private set; }
        public static bool Active { get { return RanWarPotionSettings.Enabled; } }

        private float nextAny;
        /// <summary>
        /// Next allowed time per bar, indexed by the Bar value.
        /// </summary>
        private readonly float[] nextBar = new float[3];
        /// <summary>
        /// Time each item with a cooldown was last sent, keyed by Key.
        /// </summary>
        private readonly Dictionary<int, float> lastUsed = new Dictionary<int, float>();
        private enum Bar { Hp, Mp, Sp }

        public static RanWarPotion Attach(Transform worldRoot)
        {
            var go = new GameObject("WarPotion");
            go.transform.SetParent(worldRoot, false);
            Instance = go.AddComponent<RanWarPotion>();
            RanWarPotionSettings.Sync();
            return Instance;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public static void SetEnabled(bool on)
        {
            RanWarPotionSettings.Enabled = on;
            RanWarPotionSettings.Save();
            // Clearing the notes lets each one show once more after toggling.
            said.Clear();
            RanHudMobile.Instance?.AddChatLine(on ? Tr.T("เติมยาออโต้ (สงคราม): เปิด") : Tr.T("เติมยาออโต้ (สงคราม): ปิด"));
        }

        private void Update()
        {
            RanWarPotionSettings.Sync();
            if (!RanWarPotionSettings.Enabled) return;
            if (GameSession.ChaNum <= 0 || GameSession.IsDown) return;
            if (WorldNet.Instance == null) return;
            if (Time.time < nextAny) return;
            // HP has priority: when a bar drinks, the bars after it wait until a later frame.
            if (TryDrink(Bar.Hp, GameSession.Hp, GameSession.MaxHp,
                         RanWarPotionSettings.HpPercent,
                         RanWarPotionSettings.HpItemMid, RanWarPotionSettings.HpItemSid)) return;
            if (TryDrink(Bar.Mp, GameSession.Mp, GameSession.MaxMp,
                         RanWarPotionSettings.MpPercent,
                         RanWarPotionSettings.MpItemMid, RanWarPotionSettings.MpItemSid)) return;
            TryDrink(Bar.Sp, GameSession.Sp, GameSession.MaxSp,
                     RanWarPotionSettings.SpPercent,
                     RanWarPotionSettings.SpItemMid, RanWarPotionSettings.SpItemSid);
        }

        private static string BarName(Bar bar)
        {
            switch (bar) { case Bar.Hp: return "HP"; case Bar.Mp: return "MP"; default: return "SP"; }
        }

        /// <summary>
        /// The bar codes 0, 1 and other follow the Bar enum order HP, MP and SP.
        /// </summary>
        public static bool Restores(RanItemTable.Item item, int bar)
        {
            switch (bar)
            {
                case 1: return item.RestoresMp;
                case 0: return item.RestoresHp;
                default: return item.RestoresSp;
            }
        }

        public static bool Stronger(RanItemTable.Item a, RanItemTable.Item b)
        {
            // An item with Ratio set beats one without. When both match, the larger CureVolume
            // wins.
            if (a.Ratio != b.Ratio) return a.Ratio;
            return a.CureVolume > b.CureVolume;
        }

        private bool TryDrink(Bar bar, int now, int max, int percent, int wantMid, int wantSid)
        {
            int i = (int)bar;
            if (percent <= 0 || max <= 0 || now <= 0) return false;
            // Widened to long to avoid overflow. For example, max 2000 at 60 percent drinks only
            // once now is 1200 or lower. A dead character (now 0) never drinks.
            if (now * 100L > (long)max * percent) return false;
            if (Time.time < nextBar[i]) return false;

            bool chosen = wantMid != 0 || wantSid != 0;
            RanItemTable.Item match = null;
            RanItemTable.Item backup = null;
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                RanItemTable.Item it = RanItemTable.Get(owned.MainId, owned.SubId);
                if (it == null || !it.IsDrug || it.IsPetFood) continue;
                if (!Restores(it, i) || CoolingDown(it)) continue;
                // The chosen item is taken before the KeepForManual check, so only backups are
                // filtered by it.
                if (chosen && owned.MainId == wantMid && owned.SubId == wantSid) { match = it; break; }
                if (RanAutoBot.KeepForManual(owned, it)) continue;
                if (backup == null || Stronger(it, backup)) backup = it;
            }

            if (match == null)
            {
                if (backup == null)
                {
                    Say(Tr.F("เติมยาออโต้: ไม่มียา{0}ในกระเป๋า", BarName(bar)));
                    // With no usable potion, this bar waits 1 second before scanning again.
                    nextBar[i] = Time.time + RetryGap;
                    return false;
                }
                if (chosen) Say(Tr.F("เติมยาออโต้: ยา{0}ที่เลือกไว้หมด ใช้ขวดอื่นในกระเป๋าแทน", BarName(bar)));
                match = backup;
            }

            string block = RanConsumables.DrugBlockedReason(match, false);
            if (block != null)
            {
                Say(Tr.F("เติมยาออโต้: {0}", block));
                nextBar[i] = Time.time + RetryGap;
                return false;
            }

            nextBar[i] = Time.time + BarGap;
            nextAny = Time.time + AnyGap;
            // Records the time only for items with a cooldown, which lets CoolingDown skip them
            // later.
            if (match.CoolTime > 0) lastUsed[Key(match)] = Time.time;
            WorldNet.Instance.SendUseItem(match.MainId, match.SubId, 0L);
            return true;
        }

        private static int Key(RanItemTable.Item item)
        {
            // Main id goes in the high 16 bits and the low 16 bits of the sub id in the low bits.
            return ((item.MainId << 16) | (item.SubId & 0xFFFF));
        }

        private bool CoolingDown(RanItemTable.Item item)
        {
            return item.CoolTime > 0
                && lastUsed.TryGetValue(Key(item), out float t)
                && Time.time < t + item.CoolTime;
        }

        private static readonly HashSet<string> said = new HashSet<string>();
        private static void Say(string note)
        {
            // Each distinct note goes to chat only once, until SetEnabled clears the set.
            if (said.Add(note)) RanHudMobile.Instance?.AddChatLine(note);
        }
    }
}
