/*
 * Two feature windows built on Ep7Window, each kept as one lazily created instance. The random
 * option rebuild window keeps the guids of a chosen bag item and an optional stamp card, plus four
 * per-option lock flags. It redraws every row from these on each change and, on confirmation,
 * sends the target, the stamp guid or zero, and a lock bitmask. The reborn window compares current
 * stats with the after-reborn values from a bundled JSON resource, shows the money and level
 * requirements, and sends the request for a card it finds in the bag. Both have a sample mode with
 * fixed data that never sends.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.Ep1;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>randomoptionrebuild</summary>
    public sealed class Ep7RandomOptionRebuildWindow : Ep7Window
    {
        private static Ep7RandomOptionRebuildWindow instance;

        /// <summary>
        /// Bag guids of the chosen item and stamp; zero means none. TryTarget and TryStamp reset a
        /// guid to zero once its item is no longer in the bag.
        /// </summary>
        private long targetGuid;
        private long stampGuid;
        /// <summary>
        /// One lock flag per option row. Slot i becomes bit i of the mask that Start sends.
        /// </summary>
        private readonly bool[] locks = new bool[4];
        /// <summary>
        /// In sample mode, sampleTarget and sampleStamp are used instead of bag lookups. Bag
        /// changes don't redraw, the pickers do nothing and Start never sends.
        /// </summary>
        private bool sample;
        private GameSession.OwnedItem sampleTarget;
        private GameSession.OwnedItem sampleStamp;

        /// <summary>randomoptionrebuild</summary>
        protected override string Title { get { return Word("ITEM_RANDOM_OPTION_REBUILD_WINDOW", 0, Tr.T("ปรับออปชันไอเทม")); } }
        /// <summary>randomoptionrebuild</summary>
        protected override float Width { get { return 400f; } }
        /// <summary>randomoptionrebuild</summary>
        protected override float Height { get { return 480f; } }

        /// <summary>randomoptionrebuild</summary>
        protected override void BuildExtra()
        {
            FooterButtons(() => Word("ITEM_RANDOM_OPTION_REBUILD_WINDOW", 2, Tr.T("เริ่ม")), AskStart,
                          () => Word("ITEM_RANDOM_OPTION_REBUILD_WINDOW", 3, Tr.T("ยกเลิก")));
            // Redraws on bag changes so items that have left the bag drop out. This is skipped in
            // sample mode because those rows don't come from the bag.
            GameSession.ItemsChanged += () =>
            {
                if (instance != null && instance.IsOpen && !instance.sample) instance.Rebuild();
            };
            Ep7FeatureState.Changed += (key, on) =>
            {
                if (!on && key == "item_rebuild" && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        /// <summary>randomoptionrebuild</summary>
        public static void Open(long stamp, Transform canvas = null)
        {
            // Nothing opens unless Ep7FeatureState.Guard returns true for item_rebuild.
            if (!Ep7FeatureState.Guard("item_rebuild")) return;
            var w = Get(ref instance, canvas);
            if (w == null) return;
            w.sample = false;
            // Opening a closed window starts with no target and no locks, while reopening an open
            // window keeps its target. A nonzero stamp replaces the current one and clears the
            // locks; a zero stamp keeps an open window's stamp.
            if (!w.IsOpen) { w.targetGuid = 0; Array.Clear(w.locks, 0, w.locks.Length); }
            if (stamp != 0) { w.stampGuid = stamp; Array.Clear(w.locks, 0, w.locks.Length); }
            else if (!w.IsOpen) w.stampGuid = 0;
            w.Rebuild();
            w.Show();
        }

        private bool TryTarget(out GameSession.OwnedItem it)
        {
            // Sample mode reports a target while targetGuid is nonzero, which ShowSample sets to
            // 1.
            if (sample) { it = sampleTarget; return targetGuid != 0; }
            if (targetGuid != 0 && Ep7Net.TryFindBag(targetGuid, out it)) return true;
            targetGuid = 0; it = default(GameSession.OwnedItem); return false;
        }
        /// <summary>
        /// Succeeds only for a stamp still in the bag whose item entry has TypeId 85, the same type
        /// PickStamp filters on. lockMax is that entry's ReModel, the largest number of locks
        /// ToggleLock allows.
        /// </summary>
        private bool TryStamp(out GameSession.OwnedItem it, out int lockMax)
        {
            lockMax = 0;
            if (sample) { it = sampleStamp; }
            else if (stampGuid == 0 || !Ep7Net.TryFindBag(stampGuid, out it)) { stampGuid = 0; it = default(GameSession.OwnedItem); return false; }
            var def = RanItemTable.Get(it.MainId, it.SubId);
            // A missing or wrong entry also clears stampGuid, so the stamp drops out of later
            // redraws.
            if (def == null || def.TypeId != 85) { stampGuid = 0; return false; }
            lockMax = def.ReModel;
            return stampGuid != 0;
        }
        private int LockCount()
        {
            var n = 0;
            foreach (var l in locks) if (l) n++;
            return n;
        }

        /// <summary>randomoptionrebuild</summary>
        protected override void Redraw() { Rebuild(); }

        /// <summary>
        /// Rebuilds every row from current state: the item row, the stamp row, four option rows
        /// when there is a target, and a hint row.
        /// </summary>
        private void Rebuild()
        {
            ClearRows();
            var width = RowWidth;
            GameSession.OwnedItem target;
            var hasTarget = TryTarget(out target);
            GameSession.OwnedItem stamp;
            int lockMax;
            var hasStamp = TryStamp(out stamp, out lockMax);
            // Locks only count with a stamp, so losing the stamp clears them.
            if (!hasStamp) Array.Clear(locks, 0, locks.Length);

            // Sample mode shows 3. Otherwise this is the bag count of type 86 items, the same
            // count Start requires to be above zero.
            var count = sample ? 3 : Ep7Net.CountType(86);
            Header.text = Tr.F("การ์ดรีบิลด์ในกระเป๋า: {0}", count);

            // ส่วนในช่อง
            var iRow = AddRow(56f, out _);
            if (hasTarget)
            {
                ItemIcon(iRow, 8f, 8f, 40f, target.MainId, target.SubId);
                var it = ItemTitle(target.MainId, target.SubId, Ep1ListWindow.TextOn);
                Label(iRow, 56f, 0f, width - 180f, 56f, it.Item1, it.Item2, 13, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
            }
            else
                Label(iRow, 12f, 0f, width - 140f, 56f, Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_NO_ITEM", Tr.T("ใส่ไอเทมที่จะปรับ")), Ep1ListWindow.Bad, 12, TextAnchor.MiddleLeft);
            Button(iRow, "target", width - 118f, 8f, 110f, 40f, hasTarget ? Tr.T("เปลี่ยน") : Tr.T("ใส่ไอเทม"), Ep1ListWindow.BtnBlue, PickTarget);

            var stampRow = AddRow(56f, out _);
            if (hasStamp)
            {
                ItemIcon(stampRow, 8f, 8f, 40f, stamp.MainId, stamp.SubId);
                var st = ItemTitle(stamp.MainId, stamp.SubId, Ep1ListWindow.TextOn);
                Label(stampRow, 56f, 3f, width - 180f, 26f, st.Item1, st.Item2, 12, TextAnchor.MiddleLeft);
                Label(stampRow, 56f, 29f, width - 180f, 22f, Tr.F("ล็อกได้ {0} ช่อง", lockMax), Ep1ListWindow.TextDim, 11, TextAnchor.MiddleLeft);
                Button(stampRow, "stampoff", width - 118f, 8f, 110f, 40f, Tr.T("เอาออก"), Ep1ListWindow.BtnGrey, () => { stampGuid = 0; Rebuild(); });
            }
            else
            {
                Label(stampRow, 12f, 0f, width - 140f, 56f, Tr.T("ไม่ใช้การ์ดผนึก"), Ep1ListWindow.TextDim, 12, TextAnchor.MiddleLeft);
                Button(stampRow, "stamp", width - 118f, 8f, 110f, 40f, Tr.T("ใส่การ์ดผนึก"), Ep1ListWindow.BtnBlue, PickStamp);
            }

            // ออปชัน 4 ช่อง พร้อมปุ่มล็อกต่อช่อง
            if (hasTarget)
                for (var i = 0; i < 4; i++)
                {
                    // Slots past the end of the options array, or any slot when the array is null,
                    // show as empty and get no lock button.
                    var opt = target.Options != null && i < target.Options.Length ? Ep7Text.Option(target.Options[i]) : null;
                    // Copied so that each button's lambda keeps its own slot rather than the
                    // shared loop variable.
                    var slot = i;
                    var row = AddRow(44f, out var back);
                    SetHot(back, locks[i]);
                    Label(row, 12f, 0f, width - 110f, 44f, opt ?? Tr.T("(ว่าง)"), opt != null ? Ep1ListWindow.TextOn : Ep1ListWindow.TextDim, 12, TextAnchor.MiddleLeft);
                    if (hasStamp && opt != null)
                        Button(row, "lock" + i, width - 96f, 5f, 88f, 34f, locks[i] ? Tr.T("ล็อกแล้ว") : Tr.T("ล็อก"),
                               locks[i] ? Ep1ListWindow.BtnBlue : Ep1ListWindow.BtnGrey, () => ToggleLock(slot, lockMax));
                }

            // With no target the hint asks for an item. With a stamp it states lockMax through
            // Printf. Otherwise it explains a plain rebuild.
            var hint = !hasTarget
                ? Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_USE_REBUILD", Tr.T("ใส่ไอเทมที่จะปรับ"))
                : (hasStamp
                    ? Ep7Net.Printf(Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_USE_ONLY_STAMP_CARD_NO_LIMIT", Tr.T("เลือกออปชันที่จะล็อก %d ออปชัน")), lockMax)
                    : Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_USE_ITEM", Tr.T("ไอเทมจะถูกปรับใหม่เมื่อกดปุ่มปรับใหม่")));
            InfoRow(hint, Ep1ListWindow.TextDim, 48f, 11);
        }

        private void ToggleLock(int slot, int lockMax)
        {
            // Unlocking is always allowed, but a new lock is refused once LockCount reaches
            // lockMax. With lockMax 2 and slots 0 and 1 locked, trying slot 3 only shows the limit
            // message.
            if (!locks[slot] && LockCount() >= lockMax)
            {               Ep7Net.Say(Tr.F("ล็อกได้สูงสุด {0} ช่อง", lockMax), false);
                return;
            }
            locks[slot] = !locks[slot];
            Rebuild();
        }

        private void PickTarget()
        {
            if (sample) return;
            // Only bag items with TypeId 0 and a SuitSlot of zero or more can be picked. The
            // callback stores the guid, clears the locks that belonged to the previous item,
            // redraws and shows the window again.
            Ep7ItemUse.PickBag(Title, Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_USE_REBUILD", Tr.T("ใส่ไอเทมที่จะปรับ")),
                d => d.TypeId == 0 && d.SuitSlot >= 0, stampGuid,
                it =>
                {
                    targetGuid = it.Guid;
                    Array.Clear(locks, 0, locks.Length);
                    Rebuild();
                    Show();
                });
        }
        private void PickStamp()
        {
            if (sample) return;
            Ep7ItemUse.PickBag(Title, Tr.T("เลือกการ์ดผนึก"), d => d.TypeId == 85, targetGuid,
                it =>
                {
                    stampGuid = it.Guid;
                    Array.Clear(locks, 0, locks.Length);
                    Rebuild();
                    Show();
                });
        }

        private void AskStart()
        {
            RanConfirmDialog.Ask(Title, Ep7Net.Text("ITEM_RANDOM_OPTION_REBUILD_START_QUESTION", Tr.T("เริ่มรีบิลด์ไอเทมหรือไม่?")), Start);
        }
        private void Start()
        {
            // Each check stops at the first failure and shows the message for its key. In order,
            // they require a type 86 card in the bag, a target still in the bag, and a target
            // entry with TypeId 0.
            if (!sample && Ep7Net.CountType(86) <= 0) { Refuse("EMFB_ITEM_RANDOM_OPTION_REBUILD_NOT_CARD", Tr.T("การ์ดรีบิลด์ไม่ถูกต้อง")); return; }
            GameSession.OwnedItem target;
            if (!TryTarget(out target)) { Refuse("EMFB_ITEM_RANDOM_OPTION_REBUILD_NOT_TARGET", Tr.T("ไอเทมที่เลือกไม่ถูกต้อง")); return; }
            var def = RanItemTable.Get(target.MainId, target.SubId);
            if (def == null || def.TypeId != 0) { Refuse("EMFB_ITEM_RANDOM_OPTION_REBUILD_TARGET_NOT_SUIT", Tr.T("ไอเทมที่เลือกสวมใส่ไม่ได้")); return; }

            var lockMask = 0;
            GameSession.OwnedItem stamp;
            int lockMax;
            var hasStamp = TryStamp(out stamp, out lockMax);
            // The lock limit is checked again against the stamp found at this moment.
            if (hasStamp && LockCount() > lockMax) { Ep7Net.Say(Tr.T("เลือกออปชันที่จะล็อกเกินจำนวนที่การ์ดผนึกรับได้"), false); return; }
            // Bit i marks locked slot i, so locks on slots 0 and 2 give 1 | 4 = 5. Without a stamp
            // the mask stays 0 whatever the flags hold.
            if (hasStamp) for (var i = 0; i < locks.Length; i++) if (locks[i]) lockMask |= 1 << i;
            // Sample mode runs every check but sends nothing.
            if (sample) return;
            Ep7Net.SendRandomOptionRebuild(target.Guid, hasStamp ? stampGuid : 0L, lockMask);
        }
        private static void Refuse(string key, string fallback) { Ep7Net.Say(Ep7Net.Text(key, fallback), false); }

        /// <summary>randomoptionrebuild</summary>
        public static void ShowSample(Transform canvas)
        {
            var w = Get(ref instance, canvas);
            if (w == null) return;
            w.sample = true;
            // Four fixed options, a stamp of item 144/7 and slot 0 locked. The stamp row shows
            // only if that table entry has TypeId 85.
            var opts = new[] { new GameSession.ItemOption(1, 12), new GameSession.ItemOption(3, 8), new GameSession.ItemOption(7, 150), new GameSession.ItemOption(9, 20) };
            w.sampleTarget = new GameSession.OwnedItem(-1, 0, 0, 1, 1L, 0, 0, 0, null, 0L, opts);
            w.sampleStamp = new GameSession.OwnedItem(-1, 144, 7, 1, 2L, 0, 0, 0, null, 0L, null);
            w.targetGuid = 1L; w.stampGuid = 2L;
            Array.Clear(w.locks, 0, w.locks.Length);
            w.locks[0] = true;
            w.Rebuild();
            w.Show();
        }
    }

    /// <summary>reborn</summary>
    public sealed class Ep7RebornWindow : Ep7Window
    {
        private static Ep7RebornWindow instance;
        /// <summary>
        /// Loaded on the first read of Data and then shared by every instance.
        /// </summary>
        private static File data;   // reborn.json: ภาระที่ต้องใช้ในการจุติ

        /// <summary>
        /// The card passed to Open. DoReborn looks its Guid up in the bag again before sending.
        /// </summary>
        private GameSession.OwnedItem card;
        private bool sample;

        // คอลัมน์รูป: <สเตตัส> <ค่าก่อน> <ค่าหลัง>
        private const float RowH = 30f;

        /// <summary>reborn</summary>
        protected override string Title { get { return Word("CHARACTER_REBORN_A_WINDOW", 0, Tr.T("หน้าต่างจุติ")); } }
        /// <summary>reborn</summary>
        protected override float Width { get { return 420f; } }
        /// <summary>reborn</summary>
        protected override float Height { get { return 440f; } }

        /// <summary>reborn</summary>
        protected override void BuildExtra()
        {
            FooterButtons(() => Word("CHARACTER_REBORN_A_WINDOW", 1, Tr.T("จุติ")), DoReborn,
                          () => Word("CHARACTER_REBORN_A_WINDOW", 2, Tr.T("ปิด")));
            Ep7Net.PointsChanged += () => { if (instance != null && instance.IsOpen) instance.Rebuild(); };
            Ep7FeatureState.Changed += (key, on) =>
            {
                if (!on && key == "reborn" && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        /// <summary>reborn</summary>
        public static void Open(GameSession.OwnedItem owned, Transform canvas = null)
        {
            if (!Ep7FeatureState.Guard("reborn")) return;
            var w = Get(ref instance, canvas);
            if (w == null) return;
            w.card = owned;
            w.sample = false;
            w.Rebuild();
            w.Show();
        }

        private static File Data
        {
            get
            {
                // A missing resource, a null parse result or an exception, which is logged, all
                // leave an empty File. As a result, the getter never returns null.
                if (data != null) return data;
                data = new File();
                try
                {
                    var ta = Resources.Load<TextAsset>("Data/reborn");
                    if (ta != null) data = JsonUtility.FromJson<File>(ta.text) ?? new File();
                }
                catch (Exception e) { Debug.LogWarning("[ep7] reborn.json: " + e.Message); }
                return data;
            }
        }

        /// <summary>
        /// A reborn count at or past dwMaxReborn uses rebornMax. Otherwise the row with a matching
        /// index is used, or an all-zero row if none matches. With an empty File, dwMaxReborn is 0,
        /// so a count of 0 gets the null rebornMax: the after column shows dashes and no
        /// requirement rows appear.
        /// </summary>
        private static Row RowFor(int reborn)
        {
            var f = Data;
            if (reborn >= f.dwMaxReborn) return f.rebornMax;
            if (f.rows != null)
                foreach (var r in f.rows)
                    if (r.index == reborn) return r;
            return new Row { index = reborn };
        }

        /// <summary>reborn</summary>
        protected override void Redraw() { Rebuild(); }

        private void Rebuild()
        {
            ClearRows();
            var reborn = Ep7Net.Reborn;
            var row = RowFor(reborn);
            Header.text = Word("CHARACTER_REBORN_A_WINDOW", 3, Tr.T("ก่อนจุติ")) + "  →  " + Word("CHARACTER_REBORN_A_WINDOW", 4, Tr.T("หลังจุติ"));

            // After values come straight from the row, except the reborn count, which is the
            // current count plus wRebornIncrease.
            Line(Stat(1, "POW"), GameSession.Power, row == null ? (int?)null : row.pow);
            Line(Stat(2, "DEX"), GameSession.Dex,   row == null ? (int?)null : row.dex);
            Line(Stat(3, "INT"), GameSession.Spirit,row == null ? (int?)null : row.spi);
            Line(Stat(4, "VIT"), GameSession.Str,   row == null ? (int?)null : row.str);
            Line(Stat(5, "STM"), GameSession.Sta,   row == null ? (int?)null : row.sta);
            Line(Plain(10, Tr.T("แต้มสเตตัสเหลือ")), GameSession.StatPoint, row == null ? (int?)null : row.wRemainStats);
            Line(Plain(11, Tr.T("เลเวล")), GameSession.Level, row == null ? (int?)null : row.wLevelAfter);
            Line(Plain(12, Tr.T("จุติ")), reborn, row == null ? (int?)null : reborn + row.wRebornIncrease);

            if (row != null)
            {
                // Sample mode always shows the money as enough. The level is compared with wLevel
                // in both modes.
                var money = GameSession.Money >= row.dwPrice || sample;
                var levelOk = GameSession.Level >= row.wLevel;
                Need(Plain(13, Tr.T("เงินที่ต้องใช้")), row.dwPrice.ToString("N0"), money);
                Need(Plain(14, Tr.T("เลเวลที่ต้องการ")), row.wLevel.ToString("N0"), levelOk);
            }
        }

        /// <summary>
        /// Keeps the game word up to its first " (". If there is no match, or the match is at
        /// position 0, the whole word stays, and a missing word falls back to the short stat name.
        /// </summary>
        private static string Stat(int index, string fallback)
        {
            var w = RanGameWord.GetOrNull("MODERN_CHARACTER_WINDOW_STAT_TEXT", index);
            if (string.IsNullOrEmpty(w)) return fallback;
            var cut = w.IndexOf(" (", StringComparison.Ordinal);   // ตัด " (MATK/HIT: …)" ท้ายคำ
            return cut > 0 ? w.Substring(0, cut) : w;
        }
        private static string Plain(int word, string fallback)
        {
            // Strips outer spaces and trailing colons, so "Level :" becomes "Level".
            return Word("CHARACTER_REBORN_A_WINDOW", word, fallback).Trim().TrimEnd(':').Trim();
        }
        private void Line(string label, int before, int? after)
        {
            var row = AddRow(RowH, out _);
            var w = RowWidth;
            // The three columns take 46%, 22% and 26% of the row width, starting at 0, 48% and
            // 72%.
            Label(row, 10f, 0f, w * 0.46f, RowH, label, Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);
            Label(row, w * 0.48f, 0f, w * 0.22f, RowH, before.ToString("N0"), Ep1ListWindow.TextDim, 13, TextAnchor.MiddleRight);
            Label(row, w * 0.72f, 0f, w * 0.26f, RowH, after.HasValue ? after.Value.ToString("N0") : "-", Ep1ListWindow.Good, 13, TextAnchor.MiddleRight);
        }
        private void Need(string label, string value, bool ok)
        {
            var row = AddRow(RowH, out var back);
            back.color = new Color(0f, 0f, 0f, 0f);           // บรรทัดที่อ่าน ไม่ใช่ปุ่ม
            var w = RowWidth;
            Label(row, 10f, 0f, w * 0.60f, RowH, label, Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);
            Label(row, w * 0.60f, 0f, w * 0.38f, RowH, value, ok ? Ep1ListWindow.TextOn : Ep1ListWindow.Bad, 13, TextAnchor.MiddleRight);
        }

        private void DoReborn()
        {
            if (sample) return;
            // The bag lookup, a present item entry and TypeId 92 are checked in turn, each with
            // its own message. Only a card that passes all three is sent, and then the window
            // closes.
            if (!Ep7Net.TryFindBag(card.Guid, out var live))
            { Ep7Net.Say(Ep7Net.Text("REBORN_CARD_POS_ERROR", Tr.T("การ์ดไม่ถูกต้องหรือตำแหน่งการ์ดถูกย้าย")), false); return; }
            var def = RanItemTable.Get(live.MainId, live.SubId);
            if (def == null) { Ep7Net.Say(Ep7Net.Text("REBORN_CARD_ITEM_ERROR", Tr.T("การ์ดไอเทมไม่ถูกต้อง")), false); return; }
            if (def.TypeId != 92) { Ep7Net.Say(Ep7Net.Text("REBORN_CARD_ITEMTYPE_ERROR", Tr.T("ประเภทการ์ดไม่ถูกต้อง")), false); return; }
            Ep7Net.SendRebornA(live.Guid);
            Hide();
        }

        /// <summary>reborn</summary>
        public static void ShowSample(Transform canvas)
        {
            var w = Get(ref instance, canvas);
            if (w == null) return;
            w.sample = true;
            w.card = default(GameSession.OwnedItem);
            w.Rebuild();
            w.Show();
        }

        /// <summary>
        /// Field names must match the reborn.json keys for JsonUtility to fill them.
        /// </summary>
        [Serializable] private sealed class Row
        {
            public int index, wLevel, wLevelAfter, wRebornIncrease, wRemainStats;
            public int pow, str, spi, dex, @int, sta;
            public long dwPrice;
        }
        [Serializable] private sealed class File
        {
            public int dwMaxReborn;
            public Row rebornMax;
            public Row[] rows;
        }
    }
}
