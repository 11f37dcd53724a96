/*
 * Requests a server-side preview of an item's random-option ranges, collects the streamed reply
 * into shared static state, and shows it in a two-tab window. Request checks the item locally and
 * applies a cooldown before sending the item's main and sub id. Handle is registered with the
 * envelope dispatcher at startup and reads the feedback, init and per-option messages. The init
 * message sets how many options each list expects, and each option message appends to one list.
 * Done fires Ready and opens the window once an init has arrived and both counts are met;
 * ShowSample fills the same state with fixed values so the window can be shown without a server.
 */
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    public static class Ep7MaxRvPreviewNet
    {
        /// <summary>
        /// Envelope message ids: MsgReq is sent by Request, and the other four are read in Handle.
        /// </summary>
        public const ushort MsgReq = 5357, MsgFb = 5358, MsgInit = 5359, MsgMobGen = 5360, MsgRebuild = 5361;
        /// <summary>
        /// Feedback codes carried by MsgFb; FbText maps any code it does not list to the generic
        /// error text.
        /// </summary>
        public const byte FbError = 0, FbInvalidItem = 1, FbInvalidItemRv = 2, FbCoolTime = 3, FbStart = 4;
        /// <summary>
        /// Minimum gap between sent requests, measured with Time.realtimeSinceStartup, so
        /// Time.timeScale does not stretch it.
        /// </summary>
        public const float CoolTimeSec = 4f;
        /// <summary>
        /// Feature key checked before sending and before showing; the window also hides when this
        /// key is switched off.
        /// </summary>
        public const string Key = "max_rv_preview";
        /// <summary>
        /// One option range: its type id and the raw min and max as read from the wire, before
        /// Stored scales them.
        /// </summary>
        public struct Option
        {
            public int Type; public float Min, Max;
            public Option(int type, float min, float max) { Type = type; Min = min; Max = max; }
        }
        public static event System.Action Ready;
        /// <summary>
        /// -1 means no init message has arrived since the last Reset, and Done does nothing while
        /// it stays negative.
        /// </summary>
        public static int Mid { get; private set; } = -1;
        public static int Sid { get; private set; } = -1;
        public static GameSession.OwnedItem Item { get; private set; }
        public static readonly List<Option> MobGen = new List<Option>(), Rebuild = new List<Option>();
        /// <summary>
        /// Option counts announced by MsgInit; zero means that list is treated as complete whatever
        /// it holds.
        /// </summary>
        public static uint WaitMobGen { get; private set; }
        public static uint WaitRebuild { get; private set; }
        /// <summary>
        /// Starts far in the past so the first request always passes the cooldown check.
        /// </summary>
        static float lastRequest = -999f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reg() => Ep1Envelope.AddHandler(Handle);
        public static bool HasTable(RanItemTable.Item item) => item != null && !string.IsNullOrEmpty(item.RandomOptName);
        public static void Request(GameSession.OwnedItem owned)
        {
            if (!Ep7FeatureState.Guard(Key)) return;
            var item = RanItemTable.Get(owned.MainId, owned.SubId);
            if (item == null) { Ep7Net.Say(FbText(FbInvalidItem), false); return; }
            if (!HasTable(item)) { Ep7Net.Say(FbText(FbInvalidItemRv), false); return; }
            float now = Time.realtimeSinceStartup;
            // A rejected request does not update lastRequest, so only sent requests start the
            // cooldown. Example: sent at 10.0 s, a retry at 12.5 s gives 2.5 < 4 and is refused,
            // and a retry at 14.0 s passes.
            if (now - lastRequest < CoolTimeSec) { Ep7Net.Say(FbText(FbCoolTime), false); return; }
            Ep1Wire.SendEnvelope(MsgReq, Ep1Wire.W().U16(owned.MainId).U16(owned.SubId));
            // Reset comes after the send and before Item is set, because Reset also clears Item;
            // options from an earlier preview are dropped.
            Reset();
            Item = owned;
            lastRequest = now;
        }
        static void Reset()
        {
            Mid = Sid = -1;
            MobGen.Clear(); Rebuild.Clear();
            Item = default;
            WaitMobGen = WaitRebuild = 0;
        }
        /// <summary>
        /// Uses equality, so a list longer than announced also reads as incomplete. Example:
        /// WaitMobGen 6 with 5 MobGen entries is false, and the sixth option message makes it true.
        /// </summary>
        public static bool Complete => (WaitMobGen == 0 || WaitMobGen == (uint)MobGen.Count) &&
                                       (WaitRebuild == 0 || WaitRebuild == (uint)Rebuild.Count);
        public static string FbText(byte fb)
        {
            if (fb == FbInvalidItem) return Ep7Net.Text("EMMAXRV_PREVIEW_FB_INVALID_ITEM", Tr.T("ไอเทมไม่ถูกต้อง"));
            if (fb == FbInvalidItemRv) return Ep7Net.Text("EMMAXRV_PREVIEW_FB_INVALID_ITEM_RV", Tr.T("ออปชันสุ่มของไอเทมไม่ถูกต้อง"));
            if (fb == FbCoolTime) return Ep7Net.Text("EMMAXRV_PREVIEW_FB_COOLTIME", Tr.T("กำลังแสดงตัวอย่าง.. ลองใหม่ในอีกสักครู่.."));
            if (fb == FbStart) return Ep7Net.Text("EMMAXRV_PREVIEW_FB_START", Tr.T("เริ่มโหลดตัวอย่างออปชัน"));
            return Ep7Net.Text("EMMAXRV_PREVIEW_FB_ERROR", Tr.T("ขอดูตัวอย่างผิดพลาด"));
        }
        static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // The start notice goes through Line, and every other code goes through Say.
            if (id == MsgFb) { byte fb = r.U8(); if (fb == FbStart) Ep7Net.Line(FbText(fb)); else Ep7Net.Say(FbText(fb), false); return true; }
            if (id == MsgInit)
            {
                Mid = r.U16(); Sid = r.U16();
                WaitMobGen = r.U32(); WaitRebuild = r.U32();
                // Keeps the requested item when it matches the reply; otherwise it builds a
                // count-1 item for the replied ids, so Redraw still has an item to peek.
                if (Item.Count <= 0 || Item.MainId != Mid || Item.SubId != Sid) Item = new GameSession.OwnedItem(-1, Mid, Sid, 1);
                // Clears both lists so options left from an earlier init are not counted against
                // the new totals.
                MobGen.Clear(); Rebuild.Clear();
                // When both announced counts are zero, this call opens the window at once.
                Done();
                return true;
            }
            if (id == MsgMobGen || id == MsgRebuild)
            {
                int type = r.I32();
                float min = r.F32(), max = r.F32();
                (id == MsgMobGen ? MobGen : Rebuild).Add(new Option(type, min, max));
                Done();
                return true;
            }
            // Returning false leaves any other message id to other handlers.
            return false;
        }
        static void Done()
        {
            // Runs after every option message, but passes only when the final expected option
            // arrives.
            if (Mid < 0 || !Complete) return;
            // A failing subscriber is only logged, so the window still opens.
            try { Ready?.Invoke(); }
            catch (System.Exception e) { Debug.LogWarning("[maxrv] " + e.Message); }
            Ep7MaxRvPreviewWindow.ShowData();
        }
        /// <summary>
        /// Converts a raw float to the short that FormatValue takes, truncating toward zero.
        /// Example: type 1 with raw 2.5 gives 250, type 8 with raw 0.5 gives 5000, type 5 with raw
        /// 20 gives 20, and type 0 or 41 gives 0.
        /// </summary>
        public static short Stored(int type, float raw)
        {
            switch (type)
            {
                case 1: case 2: case 3: case 4: case 14: case 17: case 34: case 35: case 36: case 37: case 38: case 39: return (short)(raw * 100f);
                case 8: case 9: case 10: case 11: return (short)(raw * 10000f);
                default: return type > 0 && type < 41 ? (short)raw : (short)0;
            }
        }
        /// <summary>
        /// A null result from FormatValue is shown as "0".
        /// </summary>
        public static string Format(int type, float raw) => RanRandomOptType.FormatValue(type, Stored(type, raw)) ?? "0";
        /// <summary>
        /// Same 1 to 40 range that Stored accepts; Redraw uses it to skip rows.
        /// </summary>
        public static bool ValidType(int type) => type > 0 && type < 41;
        /// <summary>
        /// Sets the wait counts equal to the list sizes so Complete is true. It does not call Done,
        /// so the caller must open the window itself.
        /// </summary>
        public static void SetSample(int mid, int sid, IEnumerable<Option> mobGen, IEnumerable<Option> rebuild)
        {
            Reset();
            Mid = mid; Sid = sid;
            Item = new GameSession.OwnedItem(-1, mid, sid, 1);
            MobGen.AddRange(mobGen); Rebuild.AddRange(rebuild);
            WaitMobGen = (uint)MobGen.Count; WaitRebuild = (uint)Rebuild.Count;
        }
    }

    public sealed class Ep7MaxRvPreviewWindow : Ep7Window
    {
        /// <summary>
        /// Single shared window that the static ShowData, CloseIfOpen and feature-change callback
        /// reach; it is created or fetched through Get.
        /// </summary>
        static Ep7MaxRvPreviewWindow instance;
        readonly RanHudButton[] tabs = new RanHudButton[2];
        /// <summary>
        /// Page 0 lists MobGen and page 1 lists Rebuild; each tab click sets the page and redraws.
        /// </summary>
        int page;
        UnityEngine.UI.Image itemIcon;
        UnityEngine.UI.Text itemName, colName, colMin, colMax;
        const float IconSize = 72f, TabY = 86f, TabH = 48f, ColY = 142f, ColH = 36f;
        protected override string Title => Word("MAXRV_PREVIEW_WINDOW", 0, Tr.T("ออปชันไอเทม"));
        protected override float Width => 560f;
        protected override float Height => 620f;
        protected override float HeaderH => 182f;
        protected override void BuildExtra()
        {
            FooterButtons(null, null, () => Tr.T("ปิด"));
            Header.text = string.Empty;
            float W = RowWidth;
            var wrap = Place(Body, "ItemSlot", new Vector4(8f, 6f, 80f, 80f));
            Ep1Theme.SkinSlot(wrap.gameObject.AddComponent<UnityEngine.UI.Image>(), false);
            itemIcon = ItemIcon(wrap, 4f, 4f, IconSize, 0, 0);
            itemName = Label(Body, 98f, 6f, W - IconSize - 18f, 80f, string.Empty, Ep1ListWindow.TextOn, 14, TextAnchor.MiddleLeft);
            itemName.horizontalOverflow = HorizontalWrapMode.Wrap; itemName.verticalOverflow = VerticalWrapMode.Overflow;
            for (int i = 0; i < 2; i++)
            {
                // p copies the loop index so each click lambda captures its own page. Each tab
                // takes half the row width minus a 6-unit gap.
                int p = i; float tw = (W - 6f) * 0.5f;
                tabs[i] = Button(Body, "maxrvtab" + i, 8f + i * (tw + 6f), TabY, tw, TabH, PageName(i), Ep1ListWindow.BtnGrey, () => { page = p; Redraw(); });
                Static(tabs[i], () => PageName(p));
            }
            Ep1Theme.TabRuleAt(Body, 8f, 134f, W, Scale);
            colName = Label(Body, 18f, ColY, W * 0.5f, ColH, string.Empty, Ep1ListWindow.TextDim, 12, TextAnchor.MiddleLeft);
            colMin = Label(Body, 8f + W * 0.5f, ColY, W * 0.25f, ColH, string.Empty, Ep1ListWindow.TextDim, 12, TextAnchor.MiddleCenter);
            colMax = Label(Body, 8f + W * 0.75f, ColY, W * 0.25f, ColH, string.Empty, Ep1ListWindow.TextDim, 12, TextAnchor.MiddleCenter);
            // Hides the open window when this feature is switched off, using the static instance
            // rather than this object.
            Ep7FeatureState.Changed += (key, on) => { if (!on && key == Ep7MaxRvPreviewNet.Key && instance != null && instance.IsOpen) instance.Hide(); };
        }
        static string PageName(int i) => Word("MAXRV_PREVIEW_PAGE", i, i == 0 ? Tr.T("ของดรอปมอนสเตอร์") : Tr.T("ปรับแต่งไอเทม"));
        public static void ShowData(Transform canvas = null)
        {
            if (!Ep7FeatureState.IsOn(Ep7MaxRvPreviewNet.Key)) return;
            var w = Get(ref instance, canvas); if (w == null) return;
            // Every arrival of new data returns to the first page.
            w.page = 0; w.Show(); w.Redraw();
        }
        public static void CloseIfOpen()
        {
            if (instance != null && instance.IsOpen) instance.Hide();
        }
        protected override void Redraw()
        {
            int mid = Ep7MaxRvPreviewNet.Mid, sid = Ep7MaxRvPreviewNet.Sid;
            var item = RanItemTable.Get(mid, sid);
            if (itemIcon != null)
            {
                itemIcon.sprite = item != null ? item.Icon : null;
                itemIcon.enabled = itemIcon.sprite != null;
                // Peeks the owned item when one with a positive count is known, and otherwise
                // falls back to a lookup by id.
                if (item != null && Ep7MaxRvPreviewNet.Item.Count > 0) RanItemPeek.Set(itemIcon, Ep7MaxRvPreviewNet.Item);
                else if (item != null) RanItemPeek.Set(itemIcon, mid, sid);
            }
            if (itemName != null)
            {
                var (text, color) = ItemTitle(mid, sid, Ep1ListWindow.TextOn);
                // Before any init, Mid is -1 and the name stays empty.
                itemName.text = mid < 0 ? string.Empty : text;
                itemName.color = color;
            }
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] == null) continue;
                var img = tabs[i].GetComponent<UnityEngine.UI.Image>();
                if (img != null) Ep1Theme.SkinTab(img, i == page);
                if (tabs[i].Label != null) tabs[i].Label.color = Ep1Theme.TabInk(i == page);
            }
            colName.text = Tr.T("ออปชัน"); colMin.text = Tr.T("ต่ำสุด");
            // The game-word label may end in a colon or padding, so both are trimmed before it is
            // used as a column title.
            colMax.text = (RanGameWord.GetOrNull("MAXRV_PREVIEW_SLOT_TEXT", 1) ?? Tr.T("สูงสุด")).Trim().TrimEnd(':').Trim();
            ClearRows();
            var list = page == 0 ? Ep7MaxRvPreviewNet.MobGen : Ep7MaxRvPreviewNet.Rebuild;
            int drawn = 0;
            float W = RowWidth;
            foreach (var o in list)
            {
                // Out-of-range types get no row, and drawn counts only the rows actually shown;
                // with none, a single info row fills the page.
                if (!Ep7MaxRvPreviewNet.ValidType(o.Type)) continue;
                var row = AddRow(44f, out _);
                var nm = Label(row, 10f, 0f, W * 0.5f - 10f, 44f, RanGameWord.Get("ITEM_RANDOM_OPTION", o.Type), Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);
                nm.horizontalOverflow = HorizontalWrapMode.Wrap;
                Label(row, W * 0.5f, 0f, W * 0.25f, 44f, Ep7MaxRvPreviewNet.Format(o.Type, o.Min), Ep1ListWindow.TextDim, 13, TextAnchor.MiddleCenter);
                Label(row, W * 0.75f, 0f, W * 0.25f, 44f, Ep7MaxRvPreviewNet.Format(o.Type, o.Max), Ep1ListWindow.Good, 13, TextAnchor.MiddleCenter);
                drawn++;
            }
            if (drawn == 0) InfoRow(Tr.T("ไม่มีออปชันในหน้านี้"), Ep1ListWindow.TextDim, 44f, 12);
        }
        public static void ShowSample(Transform canvas, int page = 0)
        {
            int mid = 0, sid = 0;
            // Uses item 0/0 if it has an option table, and otherwise the first handheld item that
            // has one; if none is found, the ids stay 0/0.
            if (!Ep7MaxRvPreviewNet.HasTable(RanItemTable.Get(0, 0)))
                foreach (var item in RanItemTable.All) if (Ep7MaxRvPreviewNet.HasTable(item) && item.SuitSlot == RanItemTable.SuitHandheld) { mid = item.MainId; sid = item.SubId; break; }
            var mob = new Ep7MaxRvPreviewNet.Option[] { new Ep7MaxRvPreviewNet.Option(1, 2f, 12f), new Ep7MaxRvPreviewNet.Option(3, 1f, 6f), new Ep7MaxRvPreviewNet.Option(5, 20f, 150f), new Ep7MaxRvPreviewNet.Option(8, 0.002f, 0.015f), new Ep7MaxRvPreviewNet.Option(16, 1f, 4f), new Ep7MaxRvPreviewNet.Option(36, 0.5f, 3f) };
            var rebuild = new Ep7MaxRvPreviewNet.Option[] { new Ep7MaxRvPreviewNet.Option(2, 4f, 7f), new Ep7MaxRvPreviewNet.Option(16, 1f, 1f), new Ep7MaxRvPreviewNet.Option(22, 1f, 5f) };
            Ep7MaxRvPreviewNet.SetSample(mid, sid, mob, rebuild);
            var w = Get(ref instance, canvas); if (w == null) return;
            // Clamps page to 0 or 1, matching the two tabs.
            w.page = Mathf.Clamp(page, 0, 1); w.Show(); w.Redraw();
        }
    }
}
