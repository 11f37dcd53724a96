/*
 * A leaderboard window for the character rankings. Its board data and selected kind are static, so
 * they outlive the single window instance. ToggleFromMenu creates the window on the top root
 * canvas, opens or closes it, and on opening asks for the board last shown. Request sends message
 * 9730 carrying the kind as one byte. Handle parses the 9731 reply into the static row list and
 * redraws the window if one exists. Redraw recolours the tabs, rewrites the caption and fills a
 * pool of reusable row widgets, hiding the ones left over.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The character leaderboard. Three boards — Level, PK kills, Money — requested
    /// from the server and shown as it replies. An empty reply clears the board
    /// rather than repeating the previous one.
    /// </summary>
    public sealed class RanRankingWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single window, created lazily by ToggleFromMenu and cleared in OnDestroy so that the
        /// next toggle builds a new one.
        /// </summary>
        private static RanRankingWindow instance;

        /// <summary>Which board is shown. The three QUERY_RANKING kinds.</summary>
        public const int KindLevel = 0;
        public const int KindPk = 1;
        public const int KindRich = 2;

        private RectTransform listContent;
        private Text headText;

        /// <summary>
        /// Matches Design.Width and Design.Height, the units in which every rect below is laid out.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(640f, 340f); } }
        protected override float HeightFraction { get { return 0.80f; } }

        protected override string Title
        {
            get { return Tr.T("อันดับ"); }
        }

        /// <summary>
        /// One row of the server's reply, kept in the order it arrived.
        /// </summary>
        public sealed class Row
        {
            /// <summary>
            /// Compared with GameSession.ChaNum in Redraw to highlight the player's own row.
            /// </summary>
            public int ChaNum;
            public string Name = string.Empty;
            public int Level;
            public int ClassIndex;
            public int School;
            public long Money;
            public int Kills;
            public int ClubDbNum;
            public string ClubName = string.Empty;
        }

        public static void ToggleFromMenu()
        {
            Transform parent = FindCanvas();
            if (parent == null) return;
            // Create is checked again on the next line because it can return null, for example
            // when no window could be made.
            if (instance == null) instance = Create<RanRankingWindow>(parent);
            if (instance == null) return;
            instance.Toggle();
            if (instance.IsOpen)
            {
                // Asks for shownKind, which is static, so reopening the window shows the board the
                // player last picked.
                Request(shownKind);
            }
        }

        private static Transform FindCanvas()
        {
            // Once a window exists, its current parent is reused instead of searching for a canvas
            // again.
            if (instance != null) return instance.transform.parent;
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas c in all)
            {
                if (c == null || !c.isRootCanvas) continue;
                // Picks the root canvas with the highest sortingOrder. The comparison is strict,
                // so on a tie the first canvas found wins. The method returns null when there is
                // no root canvas.
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// The tabs request the board themselves rather than waiting for the player to
        /// press Request again.
        /// </summary>
        public static void Request(int kind)
        {
            // With no network manager, nothing is sent and shownKind stays as it was.
            if (NetworkManager.Instance == null) return;
            // Set before any reply arrives so that the tabs highlight at once. The reply's own
            // kind byte later overwrites it.
            shownKind = kind;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9730u, new byte[1] { (byte)kind }));
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            // Returning false passes any other message on to other handlers. From here on the
            // message counts as handled, even when the payload is under 5 bytes (the kind byte
            // plus count) and is dropped without touching rows.
            if (msgType != 9731u) return false;
            // byte0 kind 1 B; int32 count; per row: int32 ChaNum 4B,
            // string Name 2B+UTF8, int32 Level 4B, int32 ClassIndex 4B, int32 School 4B,
            // int64 Money 8B, int32 Kills 4B, int32 ClubDbNum 4B, string ClubName
            // 2B+UTF8 (empty length when no club).
            if (p == null || p.Length < 5) return true;
            int at = 0;
            shownKind = p[at]; at += 1;
            // Read with BitConverter, so in the platform's byte order. The count is not bounded:
            // the loop ends either at count rows or when the bytes run out.
            int count = BitConverter.ToInt32(p, at); at += 4;
            // Cleared before parsing, so a reply that is cut short shows only the complete rows
            // that precede the cut.
            rows.Clear();
            for (int i = 0; i < count; i++)
            {
                Row r = new Row();
                // Each reader advances at only when it succeeds. A failed field breaks the loop
                // and drops the half-read row. For example, a count of 3 with bytes for only 2
                // rows leaves 2 rows.
                if (!RdI(p, ref at, out r.ChaNum)) break;
                if (!RdS(p, ref at, out r.Name)) break;
                if (!RdI(p, ref at, out r.Level)) break;
                if (!RdI(p, ref at, out r.ClassIndex)) break;
                if (!RdI(p, ref at, out r.School)) break;
                // Money is the only 8-byte field, so its bounds check is written inline rather
                // than through a helper.
                if (at + 8 > p.Length) break;
                r.Money = BitConverter.ToInt64(p, at); at += 8;
                if (!RdI(p, ref at, out r.Kills)) break;
                if (!RdI(p, ref at, out r.ClubDbNum)) break;
                if (!RdS(p, ref at, out r.ClubName)) break;
                rows.Add(r);
            }
            // With no window open, the rows are still stored and appear when BuildContent later
            // calls Redraw.
            if (instance != null) instance.Redraw();
            return true;
        }

        private static bool RdI(byte[] p, ref int at, out int v)
        {
            v = 0;
            // Fails without moving at, so the caller can stop cleanly at the end of the data.
            if (at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }

        private static bool RdS(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (at + 2 > p.Length) return false;
            // Unsigned 2-byte length prefix followed by UTF-8 bytes. On a little-endian platform,
            // 03 00 'A' 'b' 'c' gives "Abc" and moves at forward by 5.
            int len = BitConverter.ToUInt16(p, at); at += 2;
            // When the length runs past the end, at has already moved past the prefix, but the
            // caller breaks out of its loop anyway.
            if (at + len > p.Length) return false;
            // A zero length leaves the empty string and consumes only the 2-byte prefix, as
            // happens for a character with no club.
            if (len > 0)
            {
                v = Encoding.UTF8.GetString(p, at, len);
                at += len;
            }
            return true;
        }

        protected override void BuildContent()
        {
            RectTransform body = Body;

            // ── panel
            RectTransform panel = Place(body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image panelImg = panel.gameObject.AddComponent<Image>();
            panelImg.color = PanelBack;
            panelImg.raycastTarget = false;

            // ── kind tabs (the three QUERY_RANKING boards), centred
            string[] kindLabels = new string[] { Tr.T("เลเวล"), Tr.T("สังหาร (PK)"), Tr.T("ร่ำรวย") };
            // Centres the three tabs: (640 - 3×150 - 2×6) / 2 = 89 is the left edge of the first
            // tab.
            float tabX = (Design.Width - 3f * Design.TabW - 2f * Design.TabGap) / 2f;
            for (int k = 0; k < 3; k++)
            {
                RectTransform trr = Place(body, "Tab" + k, new Vector4(tabX, 8f, Design.TabW, Design.TabH));
                Image tb = trr.gameObject.AddComponent<Image>();
                // The initial colour comes from shownKind. Redraw keeps the colour in step
                // afterwards.
                tb.color = k == shownKind ? TabOn : TabOff;
                tb.raycastTarget = true;
                tabFaces[k] = tb;
                Text tl = TextAt(trr, "L", new Vector4(0f, 0f, Design.TabW, Design.TabH), kindLabels[k], TextAnchor.MiddleCenter, TextOn);
                tl.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
                tl.fontStyle = FontStyle.Bold;
                RanHudButton tbIn = trr.gameObject.AddComponent<RanHudButton>();
                tbIn.Id = "rank_tab" + k;
                tbIn.Init(tb, null, tl);
                // A per-iteration copy, so each tab's delegate keeps its own kind instead of
                // sharing k.
                int kind = k;
                // Redraw straight after Request recolours the tabs to the new kind, while the rows
                // still show the old board until the reply arrives.
                tbIn.Released += delegate { Request(kind); Redraw(); };
                // Moves by 6, the same value as Design.TabGap used in the centring above.
                tabX += Design.TabW + 6f;
            }

            // ── column captions
            headText = TextAt(body, "Head",
                new Vector4(Design.Pad, Design.HeadY, Design.Width - Design.Pad * 2f, Design.HeadH),
                string.Empty, TextAnchor.MiddleLeft, TextDim);
            headText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            // ── rows
            float listY = Design.HeadY + Design.HeadH + 4f;
            // With HeadY = 60, the list starts at 60 + 22 + 4 = 86 and is 340 - 86 - 10 = 244
            // units tall.
            RectTransform viewport = Place(body, "List", new Vector4(Design.Pad, listY, Design.Width - Design.Pad * 2f, Design.Height - listY - Design.Pad));
            Image vpImg = viewport.gameObject.AddComponent<Image>();
            vpImg.color = CardBack;
            vpImg.raycastTarget = true;
            // Clips rows that scroll outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            GameObject list = new GameObject("Content", typeof(RectTransform));
            list.transform.SetParent(viewport, false);
            listContent = list.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched across the width. The ContentSizeFitter below
            // then grows the height to fit the rows, which gives the ScrollRect something to
            // scroll.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = list.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f * Scale;
            vlg.padding = new RectOffset(3, 3, 3, 3);
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            ContentSizeFitter fit = list.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect sr = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            sr.content = listContent;
            sr.viewport = viewport;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;

            // Fills the list from the static rows, which may come from a reply received before
            // this window was built.
            Redraw();
        }

        private sealed class RowUi
        {
            public RectTransform Root;
            public Image Back;
            public Text Rank;
            public Text Name;
            public Text Club;
            public Text Level;
            public Text Value;
        }
        /// <summary>
        /// The row widget pool. It only grows. Entries beyond the current row count are hidden, not
        /// destroyed.
        /// </summary>
        private readonly List<RowUi> ui = new List<RowUi>();

        private RowUi BuildRow()
        {
            GameObject go = new GameObject("R", typeof(RectTransform));
            go.transform.SetParent(listContent, false);
            RectTransform root = go.GetComponent<RectTransform>();
            LayoutElement le = go.AddComponent<LayoutElement>();
            // The layout height is RowH scaled, so the vertical layout group stacks rows by this
            // value.
            le.preferredHeight = Design.RowH * Scale;

            RowUi r = new RowUi { Root = root };
            r.Back = go.AddComponent<Image>();
            r.Back.color = RowBack;
            r.Back.raycastTarget = false;

            float w = Design.Width - Design.Pad * 2f;
            int f = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            r.Rank = TextAt(root, "K", new Vector4(8f, 0f, 52f, Design.RowH), "", TextAnchor.MiddleCenter, Gold);
            r.Name = TextAt(root, "N", new Vector4(64f, 0f, 180f, Design.RowH), "", TextAnchor.MiddleLeft, TextOn);
            r.Club = TextAt(root, "C", new Vector4(250f, 0f, 164f, Design.RowH), "", TextAnchor.MiddleLeft, TextDim);
            r.Level = TextAt(root, "L", new Vector4(420f, 0f, 62f, Design.RowH), "", TextAnchor.MiddleRight, TextOn);
            // The list is 620 wide, so the value column spans 620 - 490 - 8 = 122 units and is
            // right-aligned.
            r.Value = TextAt(root, "V", new Vector4(490f, 0f, w - 490f - 8f, Design.RowH), "", TextAnchor.MiddleRight, Gold);

            Text[] cols = { r.Rank, r.Name, r.Club, r.Level, r.Value };
            foreach (Text c in cols) c.fontSize = f;
            r.Rank.fontStyle = FontStyle.Bold;
            return r;
        }

        private readonly Image[] tabFaces = new Image[3];

        private void Redraw()
        {
            // headText is null until BuildContent has run. This guard lets Handle call Redraw
            // safely before the content is built.
            if (headText == null) return;
            for (int k = 0; k < tabFaces.Length; k++)
            {
                if (tabFaces[k] != null) tabFaces[k].color = k == shownKind ? TabOn : TabOff;
            }
            // The level board gets no value column: Value is left empty and only the Lv. column
            // shows.
            string kindName = shownKind == KindPk ? Tr.T("สังหาร")
                : shownKind == KindRich ? Tr.T("เงิน")
                : Tr.T("EXP/เลเวล");
            headText.text = Tr.F("อันดับ · ชื่อ · สโมสร · เลเวล · {0}   (แสดง {1} อันดับแรก)",
                kindName, rows.Count);

            while (ui.Count < rows.Count) ui.Add(BuildRow());
            // The loop before this grows the pool to the row count. This pass fills the first
            // rows.Count entries and hides the rest.
            for (int i = 0; i < ui.Count; i++)
            {
                RowUi r = ui[i];
                if (i >= rows.Count)
                {
                    r.Root.gameObject.SetActive(false);
                    continue;
                }
                Row row = rows[i];
                r.Root.gameObject.SetActive(true);
                // The rank comes from the row's position, since rows keep the order the server
                // sent them in.
                r.Rank.text = "#" + (i + 1);
                r.Name.text = row.Name;
                r.Club.text = row.ClubName;
                r.Level.text = "Lv." + row.Level;
                // "N0" groups digits according to the current culture, for example 1234567 becomes
                // "1,234,567" in en-US.
                r.Value.text = shownKind == KindPk ? row.Kills.ToString("N0")
                    : shownKind == KindRich ? row.Money.ToString("N0")
                    : string.Empty;

                // The player's own character gets the RowMine background. Every other row is reset
                // to RowBack because row widgets are reused.
                bool mine = row.ChaNum == GameSession.ChaNum;
                r.Back.color = mine ? RowMine : RowBack;
            }
        }

        /// <summary>
        /// Static, so the last board received outlives the window and is redrawn when it is
        /// rebuilt.
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();
        private static int shownKind = KindLevel;
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowMine = new Color(0.20f, 0.28f, 0.22f, 1f);
        private static readonly Color TabOn = new Color(0.30f, 0.42f, 0.56f, 1f);
        private static readonly Color TabOff = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;

        /// <summary>
        /// Layout constants in unscaled design units, matching ClientSize.
        /// </summary>
        private static class Design
        {
            public const float Width = 640f;
            public const float Height = 340f;
            public const float Pad = 10f;
            public const float TabW = 150f;
            public const float TabH = 40f;
            public const float TabGap = 6f;
            /// <summary>
            /// 10 + 40 + 10 = 60: the caption sits just below the tab strip.
            /// </summary>
            public const float HeadY = Pad + TabH + 10f;
            public const float HeadH = 22f;
            public const float RowH = 30f;
            public const float ColRank = 8f;
            public const float ColName = 64f;
            public const float ColClub = 250f;
            public const float ColLevel = 420f;
            public const float ColValue = 490f;
        }
    }
}
