/*
 * Implements a single party-finder window. The player cycles through the finder maps, sends a
 * search for the chosen map, and sees the returned parties as scrollable rows, each with a join
 * button. The static Toggle creates the window on first use, checks a feature guard whenever a
 * call would open it, and subscribes to feature changes so the window hides when the finder
 * feature is switched off. BuildContent builds the header, the status texts and the scroll list,
 * then hooks RedrawRows to the client's result event. OnDestroy removes that hook and clears the
 * static instance.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanPartyFinderWindow : RanAtlasWindow
    {
        private static RanPartyFinderWindow instance;
        private const string FeatureKey = "party_finder";

        public static bool IsShown => instance != null && instance.IsOpen;

        public static void Toggle(Transform canvas)
        {
            // The feature guard is consulted only when this call would open the window, so closing
            // an open window never depends on it.
            if (instance == null || !instance.IsOpen)
            {
                if (!Ep1.Ep7FeatureState.Guard(FeatureKey))
                    return;
            }
            if (instance == null)
            {
                instance = Create<RanPartyFinderWindow>(canvas);
                // The feature-change handler is subscribed when the instance is created, not on
                // every toggle.
                Ep1.Ep7FeatureState.Changed += OnFeatureChanged;
            }
            if (instance.IsOpen)
                instance.Hide();
            else
            {
                instance.Show();
                // While a search is still running, null is passed so RedrawRows shows the waiting
                // message instead of the previous results.
                instance.RedrawRows(RanPartyClient.FinderSearching ? null : RanPartyClient.FinderResults);
            }
        }

        public static void Close()
        {
            if (instance != null)
                instance.Hide();
        }

        private static void OnFeatureChanged(string key, bool on)
        {
            // The window hides only when this finder's key is switched off while it is open. Other
            // keys, or switching the feature on, do nothing.
            if (!on && key == FeatureKey && instance != null && instance.IsOpen)
                instance.Hide();
        }

        /// <summary>
        /// Each visible word prefers the game word table and falls back to the translated default
        /// when the lookup returns null.
        /// </summary>
        protected override string Title => RanGameWord.GetOrNull("PARTY_FINDER_WINDOW", 0) ?? Tr.T("ค้นหาปาร์ตี้");
        protected override Vector2 ClientSize => new Vector2(540f, 420f);
        protected override float HeightFraction => 0.7f;
        protected override bool IsDraggable => true;

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.CopperDeep;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Disabled = new Color(0.6f, 0.6f, 0.6f);

        /// <summary>
        /// These sizes match ClientSize (540 by 420). The Vector4 rectangles below are built from
        /// these constants.
        /// </summary>
        private static class Design
        {
            public const float Width = 540f;
            public const float Height = 420f;
            public const float Pad = 8f;
            public const float TopY = 4f;
            public const float TopH = 40f;
            public const float RowsY = 52f;
            public const float RowH = 62f;
            public const float JoinW = 116f;
        }

        private Text statusText, footText, mapLabel;
        private RectTransform listContent;
        private readonly List<GameObject> rowGos = new List<GameObject>();
        /// <summary>
        /// Index into RanPartyClient.FinderMaps chosen by the map button. Every read clamps it, so
        /// a list that shrinks between clicks cannot push it out of range.
        /// </summary>
        private int mapPick;

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bi = back.gameObject.AddComponent<Image>();
            bi.color = PanelBack;
            bi.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            TextAt(Body, "MapStatic", new Vector4(Design.Pad, Design.TopY, 128f, Design.TopH),
                RanGameWord.GetOrNull("PARTY_FINDER_SLOT_TEXT", 1) ?? Tr.T("แผนที่ปาร์ตี้:"), TextAnchor.MiddleLeft, Gold)
                .fontSize = BodyFont;
            var mapBtn = RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), Body, "Map",
                new Vector4(140f, Design.TopY, 230f, Design.TopH), MapName(), Color.white, delegate
                {
                    var maps = RanPartyClient.FinderMaps;
                    // With three maps the pick cycles 0, 1, 2, 0. An empty list resets it to 0 and
                    // avoids a modulo by zero.
                    mapPick = maps.Count == 0 ? 0 : (mapPick + 1) % maps.Count;
                    if (mapLabel != null) mapLabel.text = MapName();
                });
            // The button's label is kept so the click handler above can rewrite it after each
            // cycle.
            mapLabel = mapBtn.GetComponentInChildren<Text>();
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), Body, "Search",
                new Vector4(392f, Design.TopY, 140f, Design.TopH),
                RanGameWord.GetOrNull("PARTY_FINDER_TEXT", 2) ?? Tr.T("ค้นหา"), Color.white, delegate
                {
                    var maps = RanPartyClient.FinderMaps;
                    // The search sends the picked map's Index field, not its list position. With
                    // no maps it sends 0.
                    RanPartyClient.SendFinderSearch(maps.Count > 0
                        ? maps[Mathf.Clamp(mapPick, 0, maps.Count - 1)].Index : 0);
                });

            // Placed at y = 52 + 116 = 168, inside the list area, so messages appear where rows
            // would otherwise be.
            statusText = TextAt(Body, "Status",
                new Vector4(Design.Pad, Design.RowsY + 2f * 58f, Design.Width - 2f * Design.Pad, 70f),
                string.Empty, TextAnchor.MiddleCenter, TextOff);
            statusText.fontSize = BodyFont;
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // At y 386 the footer sits just below the list viewport, which ends at 52 + 330 = 382.
            footText = TextAt(Body, "Foot",
                new Vector4(Design.Pad, 386f, Design.Width - 2f * Design.Pad, 30f),
                string.Empty, TextAnchor.MiddleCenter, TextOff);
            footText.fontSize = MinFont;

            var vpSize = new Vector2(Design.Width - 2f * Design.Pad, 330f);
            var viewport = Place(Body, "List",
                new Vector4(Design.Pad, Design.RowsY, vpSize.x, vpSize.y));
            var vi = viewport.gameObject.AddComponent<Image>();
            // A nearly transparent image with raycasting on lets the whole viewport catch drag and
            // wheel input while staying invisible. RectMask2D clips rows to the viewport.
            vi.color = new Color(0f, 0f, 0f, 0.001f);
            vi.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport, false);
            listContent = content.GetComponent<RectTransform>();
            // The content is stretched across the top and pivoted at its top edge. When
            // ContentSizeFitter grows it, it extends downward, so the first row stays at the top.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f * Scale;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;

            // Removed again in OnDestroy. The immediate call draws whatever results the client
            // already holds.
            RanPartyClient.FinderListReceived += RedrawRows;
            RedrawRows(RanPartyClient.FinderResults);
        }

        private string MapName()
        {
            var maps = RanPartyClient.FinderMaps;
            if (maps.Count == 0) return Tr.T("ทุกพื้นที่");
            return maps[Mathf.Clamp(mapPick, 0, maps.Count - 1)].Name;
        }

        private void OnDestroy()
        {
            RanPartyClient.FinderListReceived -= RedrawRows;
            if (instance == this) instance = null;
        }

        private void RedrawRows(List<RanPartyClient.FinderRow> rows)
        {
            // Before BuildContent has run there is no list to draw into, so the call returns.
            if (listContent == null) return;
            // Rows are never reused. Each call destroys all previous row objects and builds new
            // ones from the given list.
            for (int i = 0; i < rowGos.Count; i++) Destroy(rowGos[i]);
            rowGos.Clear();

            // A null list means a search is pending: the status shows the waiting text and the
            // footer is blank.
            if (rows == null)
            {
                statusText.text = Ep7Net.Text("EMPARTY_FINDER_SEARCH_FB_START_SEARCH", Tr.T("กำลังค้นหาปาร์ตี้ กรุณารอ..."));
                footText.text = string.Empty;
                return;
            }
            if (rows.Count == 0)
            {
                // An empty list shows the waiting text if a search is still running. Otherwise it
                // shows the no-party message plus a hint about picking an area and searching.
                statusText.text = RanPartyClient.FinderSearching
                    ? Ep7Net.Text("EMPARTY_FINDER_SEARCH_FB_START_SEARCH", Tr.T("กำลังค้นหาปาร์ตี้ กรุณารอ..."))
                    : (RanGameWord.GetOrNull("MODERN_PARTYWINDOW_TEXTS", 6) ?? Tr.T("ไม่มีปาร์ตี้ให้เข้าร่วม"))
                        + "\n" + Tr.T("เลือกพื้นที่แล้วกด ค้นหา (ค้นได้ทุก 10 วินาที)");
                footText.text = string.Empty;
                return;
            }
            statusText.text = string.Empty;
            footText.text = Tr.F("พบ {0} ปาร์ตี้", rows.Count);

            var leaderWord = RanGameWord.GetOrNull("PARTY_FINDER_SLOT_TEXT", 0) ?? Tr.T("หัวหน้า:");
            var itemWord = RanGameWord.GetOrNull("PARTY_FINDER_SLOT_TEXT", 3) ?? Tr.T("ไอเทม:");
            var moneyWord = RanGameWord.GetOrNull("PARTY_FINDER_SLOT_TEXT", 4) ?? Tr.T("เงิน:");
            var membersWord = RanGameWord.GetOrNull("PARTY_FINDER_SLOT_TEXT", 2) ?? Tr.T("สมาชิก");
            // Text width is 540 − 16 − 116 − 24 = 384, which leaves room for the join button
            // placed at x 402.
            float textW = Design.Width - 2f * Design.Pad - Design.JoinW - 24f;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var rg = new GameObject("R" + i, typeof(RectTransform));
                rg.transform.SetParent(listContent, false);
                var rt = rg.GetComponent<RectTransform>();
                // The VerticalLayoutGroup controls child height, so the row height also has to
                // come through LayoutElement.preferredHeight. The sizeDelta alone would be
                // overridden.
                rt.sizeDelta = new Vector2(0f, Design.RowH * Scale);
                var le = rg.AddComponent<LayoutElement>();
                le.preferredHeight = Design.RowH * Scale;
                var img = rg.AddComponent<Image>();
                img.color = RowBack;
                img.raycastTarget = false;
                RanPartyWindowParts.Outline(rt, RowEdge);
                rowGos.Add(rg);

                var className = RanCharClassWord.Full(row.ClassIndex);
                var lineName = leaderWord + " " + RanCharName.Display(row.Master) + " (" + className + ")";
                var t1 = TextAt(rt, "T1", new Vector4(10f, 2f, textW, 30f), lineName, TextAnchor.MiddleLeft, Gold);
                t1.fontSize = BodyFont;
                WrapInside(t1, 1);
                var og = new RanPartyOption(row.ItemOpt, row.MoneyOpt, 0);
                // The member count is shown against a fixed cap of 8, the same value used for the
                // full check below.
                var reqLine = string.Format("{0} {1}/{2} · {3} · ", membersWord, row.Members, 8, row.MapName)
                              + itemWord + " " + og.ItemWord
                              + " · " + moneyWord + " " + og.MoneyWord;
                var t2 = TextAt(rt, "T2", new Vector4(10f, 32f, textW, 28f), reqLine, TextAnchor.MiddleLeft, TextOff);
                t2.fontSize = MinFont;
                WrapInside(t2, 1);

                // "mine" requires being in a party whose id matches the row. Being in any party,
                // or the row having 8 or more members, blocks joining.
                bool mine = RanPartyClient.InParty && row.PartyId == RanPartyClient.PartyId;
                bool full = row.Members >= 8;
                bool canJoin = !RanPartyClient.InParty && !full;
                // The id is copied into a local so each button's lambda sends the id of its own
                // row.
                int partyId = row.PartyId;
                // Label precedence is own party, then full, then already in a party, then join.
                // Only a joinable row gets a white button with a click action; the others are grey
                // with a null action.
                RanPartyWindowParts.RectButton(Place, Scale,
                    (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), rt, "Join",
                    new Vector4(402f, 9f, Design.JoinW, 44f),
                    mine ? (Tr.T("ตี้ของคุณ")) : (full ? (Tr.T("เต็ม")) : (RanPartyClient.InParty ? (Tr.T("มีตี้แล้ว")) : (RanGameWord.GetOrNull("PARTY_FINDER_TEXT", 3) ?? Tr.T("เข้าปาร์ตี้")))),
                    canJoin ? Color.white : Disabled,
                    canJoin ? (Action)(() => RanPartyClient.SendJoinAsk(partyId)) : null);
            }
        }
    }
}
