/*
 * Lists event dungeons that the server sends each time the window opens, and lets the player enter
 * the open ones. ToggleFromMenu creates one shared window under the top root canvas, toggles it,
 * and sends an empty request packet when the window ends up open. Handle sends the list reply to
 * OnList, which parses it into the static rows list and redraws only if the window is open.
 * Refresh rebuilds the list pane from rows, ten per page, and gives each open dungeon an enter
 * button that sends that dungeon's id. The enter reply goes to OnResult, which hides the window on
 * success or shows a notice through RanHudMobile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The dungeon hub listing: what is open, at what level, whether it is solo or party, and an
    /// "enter" button per open dungeon. The list comes from the server each time the window opens.
    /// </summary>
    public sealed class RanDungeonHubWindow : RanAtlasWindow
    {
        /// <summary>
        /// Shared window. OnDestroy clears it so the next menu toggle creates a fresh window
        /// instead of using a destroyed one.
        /// </summary>
        static RanDungeonHubWindow instance;
        RectTransform listPane;
        /// <summary>
        /// The current page index, kept across refreshes. Refresh clamps it, so a list that shrinks
        /// never leaves it past the last page.
        /// </summary>
        int page;

        protected override string Title { get { return Tr.T("อีเวนต์ดันเจี้ยน"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.80f; } }

        public static void ToggleFromMenu()
        {
            // FindCanvas reuses the parent of an existing window. Otherwise it picks the root
            // canvas with the highest sortingOrder (for example, canvases at 0 and 10 give 10),
            // and the first one found wins a tie.
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            // Create can give back null, so the second check stops Toggle from running on nothing.
            if (instance == null) instance = Create<RanDungeonHubWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            // Ask WITH the open, not at login: the table is reloaded by an editor, and a player who
            // opened this two seconds ago should see it without reopening.
            if (instance.IsOpen) Request();
        }

        static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || !all[i].isRootCanvas) continue;
                if (best == null || all[i].sortingOrder > best.sortingOrder) best = all[i];
            }
            return best == null ? null : best.transform;
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public static void Request()
        {
            if (NetworkManager.Instance == null) return;
            // The request carries no payload, only the message type.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9835u, Array.Empty<byte>()));
        }

        /// <summary>True if this is one of our two dungeon-hub packets.</summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Only these two reply types are consumed and reported true. Any other type is left
            // alone and reported false.
            if (msgType == 9836u) { OnList(p); return true; }
            if (msgType == 9838u) { OnResult(p); return true; }
            return false;
        }

        // [icount][per row: i id,i mapId,b open,i min,i max,str name,str note]
        //  then an optional tail of [b party][b cap] per row.
        static readonly List<Row> rows = new List<Row>();
        sealed class Row
        {
            public int Id, MapId, MinLevel, MaxLevel;
            public bool Open;
            public string Name, Note;
            // Can you go alone, only with a party, or either? And the most a party may hold.
            // 0 = unknown, and the client shows nothing for it.
            public byte Party, PartyCap;
        }

        static void OnList(byte[] p)
        {
            // Cleared first so each reply replaces the list rather than adding to it.
            rows.Clear();
            int off = 0;
            // ReadInt returns 0 when fewer than 4 bytes remain, so a packet too short for a count
            // gives an empty list.
            int n = ReadInt(p, ref off);
            // Stops early when the count promises more rows than there are bytes left.
            for (int i = 0; i < n && off < p.Length; i++)
            {
                Row r = new Row();
                r.Id = ReadInt(p, ref off);
                r.MapId = ReadInt(p, ref off);
                r.Open = p[off++] != 0;
                r.MinLevel = ReadInt(p, ref off);
                r.MaxLevel = ReadInt(p, ref off);
                r.Name = ReadStr(p, ref off);
                r.Note = ReadStr(p, ref off);
                rows.Add(r);
            }
            // The optional tail. Probe for room: a packet without it runs out exactly where the
            // strings do, and nothing must break.
            for (int i = 0; i < rows.Count && off + 1 < p.Length; i++)
            {
                // Tail pairs go to rows in order and only while two bytes remain. With 3 rows and
                // 4 tail bytes, rows 0 and 1 get values, and row 2 keeps 0, so nothing is shown
                // for it.
                rows[i].Party = p[off++];
                rows[i].PartyCap = p[off++];
            }
            // A closed window is not redrawn here, because BuildContent calls Refresh when it is
            // built.
            if (instance != null && instance.IsOpen) instance.Refresh();
        }

        /// <summary>What to call it; empty when the mode is unknown.</summary>
        static string PartyWord(byte mode, byte cap)
        {
            switch (mode)
            {
                case 1: return Tr.T("เดี่ยว");
                case 2: return Tr.T("ปาร์ตี้");
                // Mode 3 with cap 4 gives the label plus " ≤4". A cap of 0 or 1 gives the label
                // alone.
                case 3: return cap > 1 ? Tr.T("เดี่ยว/ปาร์ตี้") + string.Format(" ≤{0}", cap) : Tr.T("เดี่ยว/ปาร์ตี้");
                default: return "";
            }
        }
        /// <summary>Tint by requirement: a dungeon you can run alone reads as low stakes.</summary>
        static Color PartyTint(byte mode)
        {
            switch (mode)
            {
                case 1: return new Color(0.62f, 0.80f, 0.98f);
                case 2: return new Color(0.98f, 0.76f, 0.40f);
                // The grey default also covers mode 3. Mode 0 never reaches it, because its label
                // is empty and the column is skipped.
                default: return new Color(0.74f, 0.78f, 0.74f);
            }
        }

        static int ReadInt(byte[] p, ref int at)
        {
            // A short read returns 0 without moving the offset. BitConverter reads in the
            // machine's byte order.
            if (at + 4 > p.Length) return 0;
            int v = BitConverter.ToInt32(p, at); at += 4; return v;
        }
        static string ReadStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length) return "";
            // The length prefix is an unsigned 16-bit value. A zero length or one that runs past
            // the end returns "" with the offset moved past the prefix only.
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (n <= 0 || at + n > p.Length) return "";
            string s = Encoding.UTF8.GetString(p, at, n); at += n; return s;
        }

        static class Design
        {
            public const float Width = 620f, Height = 400f;
            public const float ListY = 34f, RowH = 30f;
            public const int PageRows = 10;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, true);
            TextAt(Body, "Head", new Vector4(8f, 8f, Design.Width - 16f, 22f),
                Tr.T("ดันเจี้ยนที่เปิดอยู่กดปุ่ม \"เข้า\" ได้เลย  -  คอลัมน์กลางบอกว่าไปคนเดียวได้ หรือต้องมีปาร์ตี้"),
                TextAnchor.MiddleLeft, RanDraggableWindow.GoldText);
            // The list pane starts below the header line and keeps an 8-unit margin on the sides
            // and bottom.
            listPane = Place(Body, "List", new Vector4(8f, Design.ListY, Design.Width - 16f, Design.Height - Design.ListY - 8f));
            Refresh();
        }

        void Refresh()
        {
            // Old rows and pager controls are removed before new ones are built. Counting down
            // keeps the child indexes valid while the loop runs.
            for (int i = listPane.childCount - 1; i >= 0; i--) Destroy(listPane.GetChild(i).gameObject);
            // An empty list from the server also lands here and shows the loading text.
            if (rows.Count == 0)
            {
                Text none = TextAt(listPane, "Empty", new Vector4(0f, 10f, 300f, 24f),
                    Tr.T("กำลังโหลด..."), TextAnchor.MiddleLeft, new Color(0.80f, 0.76f, 0.70f));
                none.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                return;
            }
            float rowW = Design.Width - 16f;
            // For example, 23 rows give ceil(2.3) = 3 pages. The Max keeps at least one page.
            int pages = Mathf.Max(1, Mathf.CeilToInt(rows.Count / (float)Design.PageRows));
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < Design.PageRows; i++)
            {
                // On page 1, slot 3 is row 13. The last page stops at the end of the list.
                int idx = page * Design.PageRows + i;
                if (idx >= rows.Count) break;
                Row r = rows[idx];
                // Rows are 30 high with a 2-unit gap, so each slot is 32 below the one before it.
                float y = i * (Design.RowH + 2f);

                RectTransform band = Place(listPane, "r" + i, new Vector4(0f, y, rowW, Design.RowH));
                Image bg = band.gameObject.AddComponent<Image>();
                bg.sprite = RanHudSkin.RectButton; bg.type = Image.Type.Sliced;
                bg.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                bg.color = new Color(0.12f, 0.11f, 0.10f);
                RanBotWidgets.Bronze(bg, false, Design.RowH * Scale);

                // Min 10 and max 20 give "  (Lv.10-20)". Min 10 and max 0 give "  (Lv.10+)". Both
                // 0 give nothing, and min 0 with max 30 gives "  (Lv.0-30)".
                string band2 = r.MinLevel > 0 || r.MaxLevel > 0
                    ? "  (Lv." + r.MinLevel + (r.MaxLevel > 0 ? "-" + r.MaxLevel : "+") + ")" : "";
                // The name column ends before the party, status and button columns, which start at
                // rowW-294, rowW-180 and rowW-92.
                Text nm = TextAt(band, "Cap", new Vector4(8f, 0f, rowW - 306f, Design.RowH),
                    Tr.Server(r.Name) + band2, TextAnchor.MiddleLeft, new Color(0.95f, 0.92f, 0.86f));
                nm.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                nm.horizontalOverflow = HorizontalWrapMode.Overflow;

                // Its own column, tinted by requirement, so it does not read as flavour.
                string who = PartyWord(r.Party, r.PartyCap);
                // The party column is left out entirely when the mode is unknown.
                if (who.Length > 0)
                {
                    Text w = TextAt(band, "Who", new Vector4(rowW - 294f, 0f, 112f, Design.RowH),
                        who, TextAnchor.MiddleCenter, PartyTint(r.Party));
                    w.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                    w.horizontalOverflow = HorizontalWrapMode.Overflow;
                }

                // A closed dungeon must be unmissable.
                TextAt(band, "St", new Vector4(rowW - 180f, 0f, 80f, Design.RowH),
                    r.Open ? Tr.T("เปิด") : Tr.Pick("ปิด", "Closed"), TextAnchor.MiddleCenter,
                    r.Open ? new Color(0.55f, 0.95f, 0.55f) : new Color(0.85f, 0.45f, 0.40f)).fontSize =
                    Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

                // Only open dungeons get an enter button. Closed ones show only their status.
                if (r.Open)
                {
                    RectTransform go = Place(band, "Go", new Vector4(rowW - 92f, 3f, 84f, Design.RowH - 6f));
                    Image gb = go.gameObject.AddComponent<Image>();
                    gb.sprite = RanHudSkin.RectButton; gb.type = Image.Type.Sliced;
                    gb.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                    gb.color = new Color(0.24f, 0.42f, 0.24f);
                    RanBotWidgets.Bronze(gb, true, (Design.RowH - 6f) * Scale);
                    Text go2 = TextAt(go, "L", new Vector4(0f, 0f, 84f, Design.RowH - 6f),
                        Tr.T("เข้า"), TextAnchor.MiddleCenter, Color.white);
                    go2.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
                    RanHudButton b = go.gameObject.AddComponent<RanHudButton>();
                    // The Id includes the dungeon id, so each row's button is distinct.
                    b.Id = "enter" + r.Id;
                    b.Init(gb, null, go2);
                    // The id is copied into a local so each handler sends its own row's dungeon.
                    int id = r.Id; b.Pressed += () => Enter(id);
                }
            }

            // Paginate instead of fitting every row by shrinking them.
            if (pages > 1)
            {
                // The pager sits below the tenth slot: 10 × 32 + 4 = 324.
                float py = Design.PageRows * (Design.RowH + 2f) + 4f;
                PagerButton(listPane, new Vector4(0f, py, 40f, 24f), "<",
                    () => { page = (page + pages - 1) % pages; Refresh(); });
                Text who = TextAt(listPane, "pg", new Vector4(44f, py, rowW - 92f, 24f),
                    (page + 1) + "/" + pages, TextAnchor.MiddleCenter, new Color(0.72f, 0.66f, 0.58f));
                who.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                PagerButton(listPane, new Vector4(rowW - 40f, py, 40f, 24f), ">",
                    () => { page = (page + 1) % pages; Refresh(); });
            }
        }

        void PagerButton(RectTransform parent, Vector4 win, string caption, Action onPress)
        {
            RectTransform rt = Place(parent, "pg" + caption, win);
            Image im = rt.gameObject.AddComponent<Image>();
            im.sprite = RanHudSkin.RectButton; im.type = Image.Type.Sliced;
            im.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            im.color = new Color(0.14f, 0.13f, 0.12f);
            RanBotWidgets.Bronze(im, false, win.w * Scale);
            Text t = TextAt(rt, "L", new Vector4(0, 0, win.z, win.w), caption,
                TextAnchor.MiddleCenter, Color.white);
            RanHudButton b = rt.gameObject.AddComponent<RanHudButton>();
            b.Id = "hubpg" + caption;
            b.Init(im, null, t);
            // Pressing does nothing when no action was passed.
            b.Pressed += () => { if (onPress != null) onPress(); };
        }

        static void Enter(int id)
        {
            if (NetworkManager.Instance == null) return;
            // The payload is the 4-byte dungeon id in the machine's byte order.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(
                9837u, BitConverter.GetBytes(id)));
        }

        static void OnResult(byte[] p)
        {
            // A reply shorter than 4 bytes counts as reason 3, which falls through to the generic
            // notice.
            int reason = p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 3;   // garbled -> "can't"
            // Reason 0 only hides the window. Nothing else is done here.
            if (reason == 0) { if (instance != null) instance.Hide(); return; }   // it does the warping
            // 6: nothing to tell the player.
            if (reason == 6) return;
            // The server sent the level range that refused: say it.
            if (reason == 2 && p.Length >= 12)
            {
                int lo = BitConverter.ToInt32(p, 4), hi = BitConverter.ToInt32(p, 8);
                if (RanHudMobile.Instance != null)
                    RanHudMobile.Instance.ShowNotice(hi > 0
                        ? Tr.F("เลเวลไม่อยู่ในช่วงที่เข้าได้ (ต้อง Lv.{0}-{1})", lo, hi)
                        : Tr.F("เลเวลไม่ถึง ต้อง Lv.{0} ขึ้นไป", lo));
                return;
            }
            // Reasons 1, 2, 4 and 5 each have their own text, and any other value, 3 included,
            // gets the generic one. No notice appears when RanHudMobile is absent.
            if (RanHudMobile.Instance != null)
                RanHudMobile.Instance.ShowNotice(
                    reason == 1 ? Tr.T("ดันเจี้ยนนี้ยังไม่เปิด")
                    : reason == 2 ? Tr.T("เลเวลไม่อยู่ในช่วงที่เข้าได้")
                    : reason == 4 ? Tr.T("ตายอยู่ - ฟื้นก่อนถึงจะเข้าได้")
                    : reason == 5 ? Tr.T("ดันเจี้ยนนี้เข้าได้เฉพาะคนที่อยู่ในปาร์ตี้ - ตั้งปาร์ตี้ก่อน")
                    : Tr.T("เข้าดันเจี้ยนไม่ได้ตอนนี้"));
        }
    }
}
