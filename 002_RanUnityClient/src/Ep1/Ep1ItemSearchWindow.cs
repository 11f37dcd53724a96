/*
 * A list window that searches private market shops for an item. The player enters a name and
 * cycles four filters. OnSearch packs the query into pending and arms sendAt five seconds ahead,
 * and Update sends it once that time passes, keeping it as lastQuery for Refresh. Handle parses
 * the server's reply into the open instance and Rebuild redraws the status line and rows; tapping
 * a row walks the local player to the shop and closes the window. A static hook closes the window
 * when the "item_search" feature is switched off, and Show refuses to open while the feature guard
 * fails.
 */
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // ====================================================================
    // ค้นหาไอเทมในร้านค้าส่วนตัว
    //   ค้นหา: ชื่อ / คลาส / ชนิด / เลเวล / สเตท
    //   ผล   : จำนวน + ชื่อร้าน + พิกัด + ไอเทม + ราคา ต่อแถว
    //   แตะแถว → เดินไปยังร้านนั้น
    //
    // คำค้นถูกส่งหลังหน่วง 5 วินาที; ถ้าฟีเจอร์ "item_search" ถูกปิด หน้าต่างจะปิดเอง
    // ====================================================================
    public sealed class Ep1ItemSearchWindow : Ep1ListWindow
    {
        /// <summary>
        /// The single shared window, created by Ensure; Handle and the feature-off hook both reach
        /// the window only through this field.
        /// </summary>
        static Ep1ItemSearchWindow instance;
        const string FeatureKey = "item_search";
        const float SendDelay = 5f;

        /// <summary>
        /// Paired with ClassEn by index: classIx picks the value sent to the server and the English
        /// fallback label, so both arrays must keep the same length.
        /// </summary>
        static readonly int[] ClassBits =
            { 0, 1, 2, 8, 4 };                                 // 0 / 1 / 2 / 8 / 4
        static readonly string[] ClassEn =
            { "Any", "Brawler", "Swordsman", "Shaman", "Archer" };

        /// <summary>
        /// Paired with TypeEn by index in the same way; typeIx wraps on TypeAtt.Length and indexes
        /// TypeEn, so the lengths must match.
        /// </summary>
        static readonly int[] TypeAtt =
            { 0, 1, 2, 7, 4, 3, 5, 6, 8 };
        static readonly string[] TypeEn =
            { "Any", "Sword", "Blade", "Bow", "Spear", "Dagger", "Stick", "Gauntlet", "Throwing" };

        /// <summary>
        /// statIx runs 0 to 3; index 0 means no stat filter, and the others become one of three
        /// flag bytes in the query.
        /// </summary>
        static readonly string[] StatEn = { "Any", "Dex", "Pow", "Spi" };

        UnityEngine.UI.InputField nameField;
        UnityEngine.UI.Text classLabel, typeLabel, levelLabel, statLabel, status;
        int classIx, typeIx, levelIx, statIx;   // levelIx = ระดับ/10 (0 = ทั้งหมด)
        /// <summary>
        /// pending holds a packed query waiting out the send delay; lastQuery is the last query
        /// actually sent, reused by Refresh.
        /// </summary>
        byte[] pending, lastQuery;

        static Ep1ItemSearchWindow()
        {
            // Subscribed once, when the type is first used; it closes the window only when this
            // feature's key is turned off while the window is open.
            Ep7FeatureState.Changed += (k, on) =>
            {
                if (!on && k == FeatureKey && instance != null && instance.IsOpen)
                    instance.Hide();
            };
        }

        public override void Show()
        {
            // When the guard fails the window stays closed and base.Show is never called.
            if (!Ep7FeatureState.Guard(FeatureKey))
                return;
            base.Show();
        }

        protected override string Title => Tr.Pick("ค้นหาไอเทมในร้านค้า", "Shop item search");
        protected override float Width => 460f;
        protected override float Height => 500f;
        protected override float HeaderH => 152f;    // แถวตัวกรอง + สถานะ
        protected override float FooterH => 46f;

        public static void Open()
        {
            // Open always clears the previous filters and results before showing; if Ensure cannot
            // supply a window, nothing happens.
            var w = Ensure(ref instance);
            if (w == null) return;
            w.ResetAll();
            w.Show();
        }

        protected override void BuildExtra()
        {
            Header.text = string.Empty;
            float inner = RowWidth, label = 92f;
            Label(Body, 8, 6, label, 30, Word("ITEM_SHOP_SEARCH_TEXT", 2, "Item name"),
                  TextDim, 12, TextAnchor.MiddleLeft);
            nameField = Field(Body, 8 + label, 6, inner - label, 30,
                              Word("ITEM_SHOP_SEARCH_TEXT", 7, "Enter the item to search for"), 38);

            // Two filter columns split the row width with an 8-pixel gap, and each button takes
            // its column minus the label; with a RowWidth of 440, half = 216 and btn = 124.
            float half = (inner - 8) / 2, btn = half - label;
            Label(Body, 8, 42, label, 30, Word("ITEM_SHOP_SEARCH_TEXT", 3, "Class"),
                  TextDim, 12, TextAnchor.MiddleLeft);
            classLabel = CycleButton(Body, "search_class", 8 + label, 42, btn, 30,
                                     () => { classIx = (classIx + 1) % ClassBits.Length; Labels(); });
            Label(Body, 8 + half + 8, 42, label, 30, Word("ITEM_SHOP_SEARCH_TEXT", 4, "Type"),
                  TextDim, 12, TextAnchor.MiddleLeft);
            typeLabel = CycleButton(Body, "search_type", 8 + half + 8 + label, 42, btn, 30,
                                    () => { typeIx = (typeIx + 1) % TypeAtt.Length; Labels(); });

            Label(Body, 8, 78, label, 30, Word("ITEM_SHOP_SEARCH_TEXT", 5, "Level"),
                  TextDim, 12, TextAnchor.MiddleLeft);
            // Level cycles through 20 steps shown as levelIx × 10, so 10 to 190, with step 0
            // meaning any level.
            levelLabel = CycleButton(Body, "search_level", 8 + label, 78, btn, 30,
                                     () => { levelIx = (levelIx + 1) % 20; Labels(); });
            Label(Body, 8 + half + 8, 78, label, 30, Word("ITEM_SHOP_SEARCH_TEXT", 6, "Stat"),
                  TextDim, 12, TextAnchor.MiddleLeft);
            statLabel = CycleButton(Body, "search_stat", 8 + half + 8 + label, 78, btn, 30,
                                    () => { statIx = (statIx + 1) % StatEn.Length; Labels(); });

            status = Label(Body, 8, 114, inner, 34, string.Empty, TextDim, 11, TextAnchor.MiddleLeft);
            RanAtlasWindow.WrapInside(status, 2);

            // Three equal footer buttons separated by two 8-pixel gaps, hence (inner − 16) / 3.
            float x = 0, w = (inner - 16) / 3;
            Button(Footer, "search_go", x, 2, w, 36,
                   Word("ITEM_SHOP_SEARCH_TEXT", 0, "Search"), BtnGreen, OnSearch);
            Button(Footer, "search_again", x + w + 8, 2, w, 36,
                   Word("ITEM_SEARCH_RESULT_BUTTON", 3, "Refresh"), BtnBlue, OnRefresh);
            Button(Footer, "search_close", x + (w + 8) * 2, 2, w, 36,
                   Word("ITEM_SEARCH_RESULT_BUTTON", 4, "Close"), BtnGrey, Hide);
            Labels();
        }

        static string Word(string key, int index, string en)
        {
            // The game word, when found, fills the first choice of Tr.Pick; the second choice is
            // always the English text.
            return Tr.Pick(RanGameWord.GetOrNull(key, index) ?? en, en);
        }

        static string None => Word("ITEM_SHOP_SEARCH_NONE", 0, "Any");

        void Labels()
        {
            if (classLabel == null) return;
            // The game word tables start at the first real option, so the index is shifted down by
            // one; slot 0 uses the shared None word instead.
            classLabel.text = classIx == 0 ? None : Word("ITEM_SHOP_SEARCH_CLASS", classIx - 1, ClassEn[classIx]);
            typeLabel.text = typeIx == 0 ? None : Word("ITEM_SHOP_SEARCH_TYPE", typeIx - 1, TypeEn[typeIx]);
            levelLabel.text = levelIx == 0 ? None : (levelIx * 10).ToString();
            statLabel.text = statIx == 0 ? None : Word("ITEM_SHOP_SEARCH_STATUS", statIx - 1, StatEn[statIx]);
        }

        void ResetAll()
        {
            if (nameField != null) nameField.text = string.Empty;
            // total = −1 marks "no search yet", which makes Rebuild show the hint text; lastQuery
            // is kept, so Refresh can still resend the earlier query after reopening.
            classIx = typeIx = levelIx = statIx = 0;
            results.Clear();
            total = -1; sendAt = -1f; pending = null;
            Labels(); Rebuild();
        }

        void OnSearch()
        {
            // While a send is armed, pressing Search again only repeats the "searching" message;
            // the new input is not queued.
            if (sendAt > 0f)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("ITEM_SEARCHING_REQ")
                    ?? Tr.Pick("กำลังค้นหาไอเทม", "Searching..."));
                return;
            }
            var text = nameField != null ? nameField.text.Trim() : string.Empty;
            // An empty or whitespace-only name is rejected before anything is packed.
            if (text.Length == 0)
            {
                Ep1Protocol.Say(Word("ITEM_SHOP_SEARCH_TEXT", 7, "Enter the item to search for"));
                return;
            }
            using (var w = Ep1Wire.W())
            {
                // Field order: name, class value, type value, level (levelIx × 10), then three
                // flag bytes set for statIx 2, 1 and 3 in that order; at most one is 1, and statIx
                // 0 sends all zeros.
                w.Str16(text).I32(ClassBits[classIx]).I32(TypeAtt[typeIx]).I32(levelIx * 10)
                 .U8(statIx == 2 ? 1 : 0).U8(statIx == 1 ? 1 : 0).U8(statIx == 3 ? 1 : 0);
                pending = w.Bytes();
            }
            // unscaledTime keeps the five-second delay independent of the game's time scale.
            sendAt = Time.unscaledTime + SendDelay;
            Ep1Protocol.Say(RanGameText.GetOrNull("ITEM_SEARCHING_REQ")
                ?? Tr.Pick("กำลังค้นหาไอเทม", "Searching...")
                , true);
            // With sendAt armed, Rebuild shows the "searching" status and redraws the current
            // rows.
            Rebuild();
        }

        // รีเฟรช = ส่งคำค้นเดิมซ้ำ โดยรอให้พ้นช่วงหน่วงเดียวกับการกดค้น
        void OnRefresh()
        {
            // Before any query has been sent, Refresh behaves exactly like Search.
            if (lastQuery == null) { OnSearch(); return; }
            // Refused within five seconds of the last result or while a send is armed; with a
            // result at t = 20, a refresh at 23 is refused and one at 25 goes through.
            if (Time.unscaledTime - resultAt < SendDelay || sendAt > 0f)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("ITEM_SEARCH_DELAY")
                    ?? Tr.Pick("กรุณารอสักครู่ก่อนค้นหาอีกครั้ง", "Please wait before searching again"));
                return;
            }
            // Resends at once without the delay and without changing the status line.
            Ep1Wire.Send(NetMsgType.NET_MSG_PMARKET_ITEM_SEARCH_REQ, lastQuery);
        }

        void Update()
        {
            // Checked every frame; sendAt is disarmed before sending, so each armed query goes out
            // only once.
            if (sendAt > 0f && Time.unscaledTime >= sendAt)
            {
                sendAt = -1f;
                if (pending != null) { lastQuery = pending; pending = null;
                    Ep1Wire.Send(NetMsgType.NET_MSG_PMARKET_ITEM_SEARCH_REQ, lastQuery); }
            }
        }

        /// <summary>
        /// Parsing happens even when the window is closed; the rows are then dropped without
        /// touching any window state.
        /// </summary>
        public static void Handle(byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            int total = r.I32();
            // The row count is a single byte, so one reply carries at most 255 rows.
            int n = r.U8();
            var rows = new List<Row>();
            // Stops once the reader runs short, and a row that could not be read in full is not
            // added.
            for (int i = 0; i < n && !r.Short; i++)
            {
                var row = new Row {
                    Seller = r.I32(), Shop = r.Str16(), X = r.F32(), Y = r.F32(),
                    Z = r.F32(), Mid = r.I32(), Sid = r.I32(), Price = r.I64() };
                if (!r.Short) rows.Add(row);
            }
            var w = instance;
            if (w == null || !w.IsOpen) return;
            // total is the server's match count and can exceed the rows received; the status line
            // shows both.
            w.total = total;
            w.results.Clear();
            w.results.AddRange(rows);
            // Starts the five-second cooldown that OnRefresh checks.
            w.resultAt = Time.unscaledTime;
            w.Rebuild();
        }

        struct Row { public int Seller; public string Shop; public float X, Y, Z;
            public int Mid, Sid; public long Price; }

        readonly List<Row> results = new List<Row>();
        int total = -1;
        /// <summary>
        /// resultAt starts at −100 so the refresh cooldown cannot block the first refresh.
        /// </summary>
        float sendAt = -1f, resultAt = -100f;
        void Rebuild()
        {
            if (status != null)
                status.text = sendAt > 0f
                    ? (RanGameText.GetOrNull("ITEM_SEARCHING_REQ") ?? Tr.Pick("กำลังค้นหาไอเทม", "Searching..."))
                    : total < 0 ? Tr.Pick("ค้นหาได้เฉพาะร้านค้าส่วนตัวในตลาด - แตะผลเพื่อเดินไปที่ร้าน",
                                           "Searches private stores in the market - tap a result to walk there")
                    : total == 0 ? Tr.Pick("ไม่พบไอเทมที่ค้นหา", "No matching items")
                    : Tr.Pick($"พบ {total:N0} รายการ (แสดง {results.Count})",
                              $"{total:N0} found (showing {results.Count})");

            // Rows are rebuilt from scratch on every call, and the tap handlers are created again
            // each time.
            ClearRows();
            float inner = RowWidth;
            foreach (var it in results)
            {
                var r = AddRow(48f, out var tap);
                ItemIcon(r, 6, 7, 34, it.Mid, it.Sid);
                // สีชื่อตามระดับของไอเทม
                var def = RanItemTable.Get(it.Mid, it.Sid);
                var title = Label(r, 46, 3, inner - 190, 22,
                    NameOf(it.Mid, it.Sid), def != null ? RanItemColors.Rank(def.Level) : TextOn, 12, TextAnchor.MiddleLeft);
                title.fontStyle = FontStyle.Bold;
                RanAtlasWindow.WrapInside(title, 1);
                RanAtlasWindow.WrapInside(Label(r, 46, 25, inner - 190, 18, it.Shop, TextDim, 10, TextAnchor.MiddleLeft), 1);
                // แปลงพิกัดโลกเป็นพิกัดบนแผนที่
                string pos = RanMapAxis.TryMapPos(GameSession.MapId,
                    new Vector3(it.X, 0, it.Z), out int mx, out int my) ? $"{mx}/{my}" : "-";
                // The price is shown in gold above the map position; the position shows "-" when
                // the world point cannot be mapped on the current map.
                Label(r, inner - 140, 3, 132, 22, it.Price.ToString("N0"), new Color(1f, 0.86f, 0.36f), 12, TextAnchor.MiddleRight);
                Label(r, inner - 140, 25, 132, 18, pos, TextDim, 10, TextAnchor.MiddleRight);
                // Copy of this iteration's row, captured by the Released handler so each tap walks
                // to its own shop.
                var row = it;
                var b = r.gameObject.AddComponent<RanHudButton>();
                b.Id = "ep1_search_row";
                b.Init(tap, null, null);
                b.Released += () => WalkTo(row);
            }
        }

        void WalkTo(Row it)
        {
            var hero = PlayerMovement.LocalPlayer;
            if (hero == null) return;
            // The walk target uses the full X, Y, Z from the reply, while the map label used only
            // X and Z.
            hero.WalkTo(new Vector3(it.X, it.Y, it.Z), 10f);
            // The window closes only after a walk starts; with no local player the tap does
            // nothing.
            Hide();
        }
    }
}
