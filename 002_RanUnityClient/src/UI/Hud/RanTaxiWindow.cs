/*
 * Presents a two-pane taxi picker, with maps on the left and the chosen map's stations with their
 * fares on the right, and sends a travel request for the picked station. BuildContent builds the
 * fixed frame once, and ShowList supplies a TaxiList; both end in Refresh. Refresh destroys and
 * rebuilds the pane rows and footer buttons from four fields: map, station, mapPage and
 * stationPage. Every row or pager click changes one of those fields and calls Refresh again, so
 * the window is always redrawn from that state. Go is live only once a station is picked, and it
 * passes the list's card GUID, map index and station index to RanTransportClient.TaxiReq.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;
using static RanUnityClient.World.RanTransportClient;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using RectTransform = UnityEngine.RectTransform;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Taxi station window: 560x360 at 0.8 height, two gold head words, a map pane 200 wide and a
    /// station pane beside it, a help line under them, Go/Close. The card the list arrived with
    /// travels in the request.
    /// </summary>
    public sealed class RanTaxiWindow : RanAtlasWindow
    {
        /// <summary>
        /// Null until ShowList first receives a list; Refresh treats null as showing no routes.
        /// </summary>
        private TaxiList list;
        /// <summary>
        /// Index into list.Maps, not a map id.
        /// </summary>
        private int map;
        /// <summary>
        /// Index into the current map's Stations; -1 means nothing is picked and keeps Go disabled.
        /// </summary>
        private int station = -1;
        /// <summary>
        /// Zero-based page numbers for the two panes; DrawPaged clamps them when drawing but does
        /// not write the clamped value back.
        /// </summary>
        private int mapPage;
        private int stationPage;
        private RectTransform leftPane;
        private RectTransform rightPane;
        private RectTransform footer;
        private Text note;

        private static class Design
        {
            public const float Width = 560f, Height = 360f, Pad = 8f;
            public const float HeadY = 2f, HeadH = 24f;
            public const float ListY = 30f, RowH = 36f, RowGap = 3f, LeftW = 200f, Gap = 8f;
            public const float ButtonW = 130f, ButtonH = 44f, NoteH = 22f;
            public const int MaxRows = 5;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        // Light yellow, used as the row selection.
        private static readonly Color Selected = new Color(1f, 0.92f, 0.55f);

        protected override string Title => RanGameWord.Get("TAXI_WINDOW_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(560f, 360f);
        protected override float HeightFraction => 0.8f;

        /// <summary>
        /// Positions are in design units of the 560x360 client area. Half works out to 216
        /// (200+8+8) and rightW to 336 (560-216-8). Refresh runs last because it needs leftPane,
        /// rightPane, footer and note to exist.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image background = back.gameObject.AddComponent<Image>();
            background.color = PanelBack;
            background.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Head tiles over the two panes (200 and 336 wide), gold words.
            float half = Design.LeftW + Design.Pad + Design.Gap;
            float rightW = Design.Width - half - Design.Pad;
            TextAt(Body, "HeadL", new Vector4(Design.Pad, Design.HeadY, Design.LeftW, Design.HeadH),
                   RanGameWord.Get("TAXI_TITLE", 0), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            TextAt(Body, "HeadR", new Vector4(half, Design.HeadY, rightW, Design.HeadH),
                   RanGameWord.Get("TAXI_TITLE", 1), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            // Panes start at 30 under the head; the help line follows them.
            float paneH = Design.Height - Design.Pad - Design.ButtonH - 30f - Design.Gap - Design.NoteH;
            leftPane = Place(Body, "Left", new Vector4(Design.Pad, 30f, Design.LeftW, paneH));
            Image l = leftPane.gameObject.AddComponent<Image>();
            l.color = new Color(0.07f, 0.075f, 0.085f);
            l.raycastTarget = false;
            RanPartyWindowParts.Outline(leftPane, PanelEdge);

            rightPane = Place(Body, "Right", new Vector4(half, 30f, rightW, paneH));
            Image r = rightPane.gameObject.AddComponent<Image>();
            r.color = new Color(0.07f, 0.075f, 0.085f);
            r.raycastTarget = false;
            RanPartyWindowParts.Outline(rightPane, PanelEdge);

            note = TextAt(Body, "Note", new Vector4(Design.Pad, 30f + paneH + 2f, Design.Width - 2 * Design.Pad, Design.NoteH),
                          string.Empty, TextAnchor.MiddleLeft, TextOff);
            note.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            footer = Place(Body, "Footer", new Vector4(0f, Design.Height - Design.Pad - Design.ButtonH, Design.Width, Design.ButtonH));
            Refresh();
        }

        /// <summary>Shows the station list that answered a card's use; a new card starts at the first map.</summary>
        public void ShowList(TaxiList taxiList)
        {
            if (taxiList == null) return;
            // Reopening with the same card keeps the picked map, station and pages. A different
            // CardGuid, or the first list, resets them all.
            bool newCard = list == null || taxiList.CardGuid != list.CardGuid;
            list = taxiList;
            if (newCard)
            { map = 0; station = -1; mapPage = stationPage = 0; }
            // Guards the index into list.Maps that Refresh uses when a reused map index no longer
            // fits a shorter list.
            if (map >= list.Maps.Count) { map = 0; station = -1; }
            Show();
            Refresh();
        }

        // A map other than the current one adds its MapCharge; the whole figure carries the land
        // commission, or 5% when none is set, except on map 22.
        private int ChargeOf(TaxiMap m, TaxiStation s)
        {
            // Example: BasicCharge 1000 and MapCharge 500 on another map with no commission gives
            // 1500*105/100 = 1575. The int cast truncates any fraction.
            long map = list.BasicCharge + (m.MapId != GameSession.MapId ? s.MapCharge : 0);
            float tax = RanClubWarClient.LandCommission > 0f ? RanClubWarClient.LandCommission
                                                              : GameSession.MapId == 22 ? 0f : 5f;
            return (int)(map * (100f + tax) / 100f);
        }

        private void Refresh()
        {
            // ShowList can arrive before BuildContent has run; in that case only the fields are
            // updated, and BuildContent's own Refresh draws them later.
            if (leftPane == null) return;
            // Pane contents are rebuilt from scratch each time, so click handlers only need to set
            // a field and call Refresh.
            Clear(leftPane);
            Clear(rightPane);
            Clear(footer);
            note.text = list != null
                ? Tr.F("ค่าโดยสารพื้นฐาน {0:n0} + ค่าข้ามแมพ + ภาษีพื้นที่   (เงินของคุณ {1:n0})", list.BasicCharge, GameSession.Money)
                : string.Empty;

            if (list == null || list.Maps.Count == 0)
            { Label(leftPane, "Empty", new Vector4(0f, 40f, Design.LeftW, 24f), Tr.T("ไม่มีเส้นทาง"), TextOff, TextAnchor.MiddleCenter); }
            else
            {
                DrawPaged(leftPane, Design.LeftW, list.Maps.Count, mapPage,
                    p => { mapPage = p; Refresh(); },
                    i =>
                    {
                        TaxiMap m = list.Maps[i];
                        // Name order: the RanMapNames table, then the name sent in the list, then
                        // a numbered fallback built from MapId.
                        string name = RanMapNames.Knows(m.MapId) ? RanMapNames.Resolve(m.MapId)
                                    : string.IsNullOrEmpty(m.MapName) ? Tr.F("แมพ {0}", m.MapId) : m.MapName;
                        if (m.MapId == GameSession.MapId) name += Tr.T(" (ที่นี่)");
                        return (name, i == map, (Action)(() => { map = i; station = -1; stationPage = 0; Refresh(); }));
                    });

                // Safe to index because the branch already knows Maps is non-empty and ShowList
                // keeps map within range.
                TaxiMap cur = list.Maps[map];
                // Divides by Scale so the right pane's width is in the same units as Design.LeftW,
                // and both panes lay out rows the same way.
                float pw = rightPane.sizeDelta.x / Scale;
                if (cur.Stations.Count == 0)
                    Label(rightPane, "Empty", new Vector4(0f, 40f, pw, 24f), Tr.T("ไม่มีป้าย"), TextOff, TextAnchor.MiddleCenter);
                else
                    DrawPaged(rightPane, pw, cur.Stations.Count, stationPage,
                        p => { stationPage = p; Refresh(); },
                        i =>
                        {
                            TaxiStation s = cur.Stations[i];
                            string label = string.IsNullOrEmpty(s.Name) ? Tr.F("ป้าย {0}", s.StationIdx) : RanLocaleText.CrowName(s.Name);
                            // The row caption is the station label followed by its fare from
                            // ChargeOf, formatted with thousands separators.
                            return ($"{label}   {ChargeOf(cur, s):n0}", i == station, (Action)(() => { station = i; Refresh(); }));
                        });
            }

            // Re-checks the station against the current map's count, so a stale index never
            // reaches the Go handler.
            bool go = list != null && list.Maps.Count > 0 && station >= 0 && station < list.Maps[map].Stations.Count;
            Button(footer, "Go", new Vector4(Design.Width / 2f - Design.ButtonW - Design.Pad, 0f, Design.ButtonW, Design.ButtonH),
                   Tr.T("ไป"), go ? (Action)(() =>
                   {
                       // Reads map and station when clicked; because every change triggers
                       // Refresh, they match the highlighted rows.
                       TaxiMap target = list.Maps[map];
                       RanTransportClient.TaxiReq(list.CardGuid, target.MapIdx, target.Stations[station].StationIdx);
                       Hide();
                   }) : null);
            Button(footer, "Close", new Vector4(Design.Width / 2f + Design.Pad, 0f, Design.ButtonW, Design.ButtonH),
                   Tr.T("ปิด"), Hide);
        }

        /// <summary>Five rows a page; a longer list gets Prev/Next and a page count.</summary>
        private void DrawPaged(RectTransform pane, float paneW, int count, int page, Action<int> setPage, Func<int, (string, bool, Action)> row)
        {
            // Ceiling division with a floor of one page. For example, 7 entries give (7+4)/5 = 2
            // pages, and 0 entries still give 1 page.
            int pages = Mathf.Max(1, (count + Design.MaxRows - 1) / Design.MaxRows);
            page = Mathf.Clamp(page, 0, pages - 1);
            float rowW = paneW - 2f * Design.Pad;
            int first = page * Design.MaxRows;
            for (int i = first; i < count && i < first + Design.MaxRows; i++)
            {
                (string label, bool selected, Action onRelease) = row(i);
                // Rows step by 39 (36 row plus 3 gap) from y 4, so the fifth row ends at 196.
                float y = Design.Pad / 2f + (i - first) * (Design.RowH + Design.RowGap);
                Button(pane, "Row" + i, new Vector4(Design.Pad, y, rowW, Design.RowH),
                       (selected ? "> " : string.Empty) + label, onRelease, selected);
            }

            if (pages > 1)
            {
                // The pager row sits at 4+5*39 = 199 and ends at 229, which still fits inside the
                // 248-high pane.
                float y = Design.Pad / 2f + Design.MaxRows * (Design.RowH + Design.RowGap);
                // At the first or last page the handler is null, which Button draws grey with a
                // no-op action.
                Button(pane, "Prev", new Vector4(Design.Pad, y, 44f, 30f), "<", page > 0 ? (Action)(() => setPage(page - 1)) : null);
                Label (pane, "Page", new Vector4(Design.Pad + 48f, y, rowW - 96f, 30f), (page + 1) + "/" + pages, TextOff, TextAnchor.MiddleCenter);
                Button(pane, "Next", new Vector4(Design.Pad + rowW - 44f, y, 44f, 30f), ">", page < pages - 1 ? (Action)(() => setPage(page + 1)) : null);
            }
        }

        private void Clear(RectTransform p)
        {
            // Walks from the last child down, skipping children named Edge, so those survive every
            // rebuild. Object.Destroy takes effect at frame end, so old rows briefly coexist with
            // the new ones.
            for (int i = p.childCount - 1; i >= 0; i--)
                if (p.GetChild(i).name != "Edge") Object.Destroy(p.GetChild(i).gameObject);
        }

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            // Fixed 12-point base size scaled with the window and floored at MinFont, matching the
            // other text sizes in the window.
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        /// <summary>
        /// The tint encodes state: grey when there is no handler (disabled), Selected when
        /// highlighted, and white otherwise. A null handler is replaced by an empty action so
        /// RectButton always receives one.
        /// </summary>
        private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease, bool highlight = false)
            => RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), parent, name, win, caption,
                onRelease == null ? new Color(0.5f, 0.5f, 0.5f) : highlight ? Selected : Color.white, onRelease ?? (() => { }));
    }
}
