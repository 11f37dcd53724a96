/*
 * Lets the player pick a bus destination from a list the server sends for one NPC: villages on the
 * left, the chosen village's stations on the right, and a Go button that sends the request.
 * ShowList and RefreshIfShowing store the latest list and keep or reset the selected village,
 * station and page indexes. Refresh then destroys and redraws both panes and the footer from that
 * state, and every row or page click changes a field and calls Refresh again. Captions come from
 * several name sources tried in turn: the map-name table, a bundled stations JSON loaded once into
 * a static dictionary, the game's text keys, and finally the names in the packet.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Window for the bus NPC: pick a village on the left, a station on the right,
    /// then go. The NPC is identified by the list's NpcGaeaId.
    /// </summary>
    public sealed class RanBusWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 520f;
            public const float Height = 360f;
            public const float Pad = 8f;
            public const float HeadY = 2f;
            public const float HeadH = 24f;
            public const float ListY = 30f;
            public const float RowH = 36f;
            public const float RowGap = 3f;
            public const float LeftW = 200f;
            public const float Gap = 8f;
            public const float ButtonW = 130f;
            public const float ButtonH = 44f;
            public const float NoteH = 22f;
            public const int MaxRows = 5;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Selected = new Color(1f, 0.92f, 0.55f);

        /// <summary>
        /// Holds the last list received and stays null until ShowList runs. Its NpcGaeaId decides
        /// whether a new list keeps the current selection.
        /// </summary>
        private RanTransportClient.BusList list;
        /// <summary>
        /// Index into list.Villages of the highlighted village. It is reset to 0 when it falls
        /// outside a newly received list.
        /// </summary>
        private int village;
        /// <summary>
        /// Index into the chosen village's Stops, or -1 for none. It is not checked against a new
        /// list when one arrives, so Refresh checks it again before enabling Go.
        /// </summary>
        private int stop = -1;
        /// <summary>
        /// Page indexes are clamped only inside DrawPaged, so a stored value past the last page
        /// still draws the last page.
        /// </summary>
        private int villagePage;
        private int stopPage;

        /// <summary>
        /// Refresh empties and refills these containers on every redraw. A null leftPane means
        /// BuildContent has not run yet.
        /// </summary>
        private RectTransform leftPane, rightPane, footer;

        protected override string Title { get { return RanGameWord.Get("BUS_WINDOW_NAME_STATIC"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.8f; } }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image img = back.gameObject.AddComponent<Image>();
            img.color = PanelBack;
            img.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // With Pad 8 and Gap 8, the right pane starts at x 216 and is 296 wide, leaving an 8
            // margin on the right.
            const float leftW = Design.LeftW, rightX = Design.Pad + leftW + Design.Gap, rightW = Design.Width - rightX - Design.Gap;

            // Headers, then two panes side by side.
            TextAt(Body, "HeadL", new Vector4(Design.Pad, Design.HeadY, leftW, Design.HeadH), RanGameWord.Get("BUS_TITLE"), TextAnchor.MiddleCenter, Gold).fontSize =
                Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            TextAt(Body, "HeadR", new Vector4(rightX, Design.HeadY, rightW, Design.HeadH), RanGameWord.Get("BUS_TITLE", 1), TextAnchor.MiddleCenter, Gold).fontSize =
                Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            // A height of 248 fits five 36-high rows at a 39 pitch, plus the 30-high paging bar at
            // y 199.
            float paneH = 248f;
            leftPane = Place(Body, "Left", new Vector4(Design.Pad, Design.ListY, leftW, paneH));
            Image leftImg = leftPane.gameObject.AddComponent<Image>();
            leftImg.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            leftImg.raycastTarget = false;
            RanPartyWindowParts.Outline(leftPane, PanelEdge);

            rightPane = Place(Body, "Right", new Vector4(rightX, Design.ListY, rightW, paneH));
            Image rightImg = rightPane.gameObject.AddComponent<Image>();
            rightImg.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            rightImg.raycastTarget = false;
            RanPartyWindowParts.Outline(rightPane, PanelEdge);

            // The note sits just under the panes at y 280, and the footer takes the bottom 44 at y
            // 308, inside the 8 padding.
            float noteY = Design.ListY + paneH + 2f;
            Label(Body, "Note", new Vector4(Design.Pad, noteY, Design.Width - 2f * Design.Pad, Design.NoteH), Tr.T("ต้องมีตั๋วรถบัส 1 ใบ"), TextOff, TextAnchor.MiddleLeft).fontSize =
                Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            float footerY = Design.Height - Design.Pad - Design.ButtonH;
            footer = Place(Body, "Footer", new Vector4(0, footerY, Design.Width, Design.ButtonH));

            // Draws the starting state. If a list arrived before the panes existed, this is when
            // it first appears.
            Refresh();
        }

        /// <summary>Called when a list packet lands.</summary>
        public void ShowList(RanTransportClient.BusList busList)
        {
            if (busList == null)
            {
                return;
            }
            // A list for the same NPC keeps the selection and pages, so a refreshed list does not
            // send the player back to the first village.
            bool sameNPC = list != null && busList.NpcGaeaId == list.NpcGaeaId;
            list = busList;
            if (!sameNPC)
            {
                village = 0;
                stop = -1;
                villagePage = stopPage = 0;
            }
            // This guard applies in both cases, because the same NPC may send fewer villages than
            // before.
            if (village >= list.Villages.Count)
            {
                village = 0;
                stop = -1;
            }
            Show();
            Refresh();
        }

        /// <summary>
        /// Applies a fresh list only to the window already open for this NPC; a list that
        /// lands with no window up does not open one.
        /// </summary>
        public void RefreshIfShowing(RanTransportClient.BusList busList)
        {
            // A list for a different NPC is ignored, so it cannot replace what the open window
            // shows.
            if (!IsOpen || busList == null || list == null || busList.NpcGaeaId != list.NpcGaeaId)
            {
                return;
            }
            list = busList;
            if (village >= list.Villages.Count)
            {
                village = 0;
                stop = -1;
            }
            Refresh();
        }

        // ----- layout

        private void Refresh()
        {
            // Refresh can be reached from ShowList before BuildContent has made the panes.
            // BuildContent ends with its own call to Refresh.
            if (leftPane == null)
            {
                return;
            }
            Clear(leftPane);
            Clear(rightPane);
            Clear(footer);

            if (list == null || list.Villages.Count == 0)
            {
                Label(leftPane, "Empty", new Vector4(0, 40, Design.LeftW, 24f), Tr.T("ไม่มีเส้นทาง"), TextOff, TextAnchor.MiddleCenter);
            }
            else
            {
                // Each row callback returns a caption, a selected flag and a pick action. The pick
                // keeps the row's own index i. Choosing a village clears the station choice and
                // returns the station list to its first page.
                DrawPaged(leftPane, Design.LeftW, list.Villages.Count, villagePage, delegate(int p)
                {
                    villagePage = p;
                    Refresh();
                }, delegate(int i)
                {
                    return (VillageCaption(list.Villages[i]), i == village, delegate
                    {
                        village = i;
                        stop = -1;
                        stopPage = 0;
                        Refresh();
                    });
                });

                RanTransportClient.BusVillage cur = list.Villages[village];
                // The pane's size is read back and divided by Scale, returning it to the design
                // units that DrawPaged and Label expect.
                float rightPaneW = rightPane.sizeDelta.x / Scale;
                if (cur.Stops.Count == 0)
                {
                    Label(rightPane, "Empty", new Vector4(0, 40, rightPaneW, 24f), Tr.T("ไม่มีสถานี"), TextOff, TextAnchor.MiddleCenter);
                }
                else
                {
                    // The row delegates capture cur, the village at draw time. It stays correct
                    // because any change of village triggers a new Refresh.
                    DrawPaged(rightPane, rightPaneW, cur.Stops.Count, stopPage, delegate(int p)
                    {
                        stopPage = p;
                        Refresh();
                    }, delegate(int i)
                    {
                        RanTransportClient.BusStop s = cur.Stops[i];
                        return (StopCaption(cur.MapId, s), i == stop, delegate
                        {
                            stop = i;
                            Refresh();
                        });
                    });
                }
            }

            // Go is live only when the station index lies inside the current village's Stops.
            // Otherwise Button receives a null action and draws Go greyed.
            bool pickable = list != null && list.Villages.Count > 0
                            && stop >= 0 && stop < list.Villages[village].Stops.Count;
            // With two 130-wide buttons and Gap 8, Go lands at x 122 and Close at x 268.
            Button(footer, "Go", new Vector4((Design.Width - 2f * Design.ButtonW - 2f * Design.Gap) / 2f, 0, Design.ButtonW, Design.ButtonH), Tr.T("ไป"), pickable
                ? delegate
                {
                    // Sends the NPC id together with the station's own id rather than the row
                    // index, then closes without waiting for a reply.
                    RanTransportClient.BusReq(list.NpcGaeaId, list.Villages[village].Stops[stop].StationId);
                    Hide();
                } : (Action)null);
            Button(footer, "Close", new Vector4(Design.ButtonW * 2f + Design.Gap, 0, Design.ButtonW, Design.ButtonH), Tr.T("ปิด"), delegate { Hide(); });
        }

        // ----- naming

        /// <summary>
        /// The game's text for a station, trying the stage keys from 10 down to 1.
        /// Null when no key has text of its own.
        /// </summary>
        private static string StationText(string kind, int mapId, int stationId)
        {
            // Keys run from stage 10 down to 1. For example, kind MAP with map 3 and station 7
            // tries STATION_INFO_MAP_3_0_10_7 first and STATION_INFO_MAP_3_0_1_7 last. A result
            // equal to the key itself counts as missing.
            for (int stage = 10; stage >= 1; stage--)
            {
                string key = "STATION_INFO_" + kind + "_" + mapId + "_0_" + stage + "_" + stationId;
                string hit = RanGameText.Get(key);
                if (!string.IsNullOrEmpty(hit) && hit != key)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>One station's place name, from bus_stations.json.</summary>
        private sealed class StationName
        {
            public string MapTh, MapEn;   // the town it sits in
            public string StopTh, StopEn; // the stop itself
        }

        /// <summary>
        /// Filled on first use and kept for the session. It is created before parsing, so a missing
        /// or failing file leaves it empty or partly filled, and loading is not tried again.
        /// </summary>
        private static Dictionary<int, StationName> stationNames;

        private static StationName StationNameOf(int stationId)
        {
            if (stationNames == null)
            {
                stationNames = new Dictionary<int, StationName>();
                try
                {
                    TextAsset file = Resources.Load<TextAsset>("Data/bus_stations");
                    Dictionary<string, object> root = file != null ? RanJson.Parse(file.text) as Dictionary<string, object> : null;
                    List<object> rows = root != null ? RanJson.L(root, "stations") : null;
                    if (rows != null)
                    {
                        foreach (object o in rows)
                        {
                            Dictionary<string, object> r = o as Dictionary<string, object>;
                            if (r == null)
                            {
                                continue;
                            }
                            Dictionary<string, object> nm = Dict(r, "name");
                            Dictionary<string, object> map = nm != null ? Dict(nm, "map") : null;
                            Dictionary<string, object> stop = nm != null ? Dict(nm, "stop") : null;
                            // A later row with the same stationId replaces an earlier one. Missing
                            // name, map or stop objects leave those parts null, and Pick then
                            // skips them.
                            stationNames[RanJson.I(r, "stationId")] = new StationName
                            {
                                MapTh = map != null ? RanJson.S(map, "th") : null,
                                MapEn = map != null ? RanJson.S(map, "en") : null,
                                StopTh = stop != null ? RanJson.S(stop, "th") : null,
                                StopEn = stop != null ? RanJson.S(stop, "en") : null,
                            };
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("[RanBusWindow] bus_stations.json: " + e.Message); }
            }
            StationName n;
            return stationNames.TryGetValue(stationId, out n) ? n : null;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key, or a value that is not itself an
        /// object.
        /// </summary>
        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>The active language, else the other one -- a village with no English name is still a village.</summary>
        private static string Pick(string th, string en)
        {
            // For example, with Thai active, an empty th and a set en, the English text is
            // returned. If both are empty the result is null, so callers move on to their next
            // source.
            string s = Tr.IsThai ? th : en;
            if (string.IsNullOrEmpty(s))
            {
                s = Tr.IsThai ? en : th;
            }
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static string VillageCaption(RanTransportClient.BusVillage v)
        {
            // Tries sources in order: the map-name table, the JSON town name of the first stop,
            // the game's MAP text (only when Thai is active), the packet's map name, and finally a
            // formatted label with the map id.
            if (RanMapNames.Knows(v.MapId))
            {
                return RanMapNames.Resolve(v.MapId);
            }
            if (v.Stops.Count > 0)
            {
                StationName sn = StationNameOf(v.Stops[0].StationId);
                string named = sn != null ? Pick(sn.MapTh, sn.MapEn) : null;
                if (named != null)
                {
                    return named;
                }
            }
            if (Tr.IsThai && v.Stops.Count > 0)
            {
                string hit = StationText("MAP", v.MapId, v.Stops[0].StationId);
                if (hit != null)
                {
                    return hit;
                }
            }
            return string.IsNullOrEmpty(v.MapName) ? Tr.F("แมพ {0}", v.MapId) : v.MapName;
        }

        private static string StopCaption(int mapId, RanTransportClient.BusStop s)
        {
            // Uses the same kind of chain for a station: the JSON stop name, the game's GATE text
            // when Thai is active, the packet's stop name, and finally a label with the station
            // id.
            StationName sn = StationNameOf(s.StationId);
            string named = sn != null ? Pick(sn.StopTh, sn.StopEn) : null;
            if (named != null)
            {
                return named;
            }
            string hit = Tr.IsThai ? StationText("GATE", mapId, s.StationId) : null;
            if (hit == null)
            {
                return string.IsNullOrEmpty(s.Name) ? Tr.F("สถานี {0}", s.StationId) : s.Name;
            }
            return hit;
        }

        // ----- widgets

        private const int RowsPerPage = Design.MaxRows;

        private void DrawPaged(RectTransform pane, float paneW, int count, int page, Action<int> setPage,
            Func<int, (string caption, bool selected, Action pick)> row)
        {
            // The page count is the ceiling of count divided by five, and at least 1. For example,
            // 12 rows give 3 pages, and page 2 shows rows 10 and 11.
            int pages = Mathf.Max(1, (count + RowsPerPage - 1) / RowsPerPage);
            page = Mathf.Clamp(page, 0, pages - 1);

            float btnW = paneW - 16f;
            int first = page * RowsPerPage;
            for (int i = first; i < count && i < first + RowsPerPage; i++)
            {
                (string caption, bool selected, Action pick) = row(i);
                // Rows are placed by their position within the page, 39 apart starting at y 4,
                // while their names keep the absolute index.
                float y = 4f + (i - first) * (Design.RowH + Design.RowGap);
                Button(pane, "Row" + i, new Vector4(8f, y, btnW, Design.RowH),
                    (selected ? "> " : string.Empty) + caption, pick, selected);
            }

            // Paging buttons only when there is more than one page.
            if (pages > 1)
            {
                // The paging bar always sits below the fifth row slot at y 199, however many rows
                // the page holds.
                float navY = 4f + RowsPerPage * (Design.RowH + Design.RowGap);
                Button(pane, "Prev", new Vector4(8f, navY, 44f, 30f), "<",
                    page > 0 ? delegate { setPage(page - 1); } : (Action)null);
                Label(pane, "Page", new Vector4(56f, navY, btnW - 96f, 30f),
                    (page + 1) + "/" + pages, TextOff, TextAnchor.MiddleCenter);
                Button(pane, "Next", new Vector4(8f + btnW - 44f, navY, 44f, 30f), ">",
                    page < pages - 1 ? delegate { setPage(page + 1); } : (Action)null);
            }
        }

        private void Clear(RectTransform p)
        {
            // The outline child named Edge survives a clear.
            for (int i = p.childCount - 1; i >= 0; i--)
            {
                if (p.GetChild(i).name != "Edge")
                {
                    Destroy(p.GetChild(i).gameObject);
                }
            }
        }

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            // Label always applies a 12-point base size. Callers that want 11 or 13 set fontSize
            // again on the returned text, as the note does.
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease, bool highlight = false)
        {
            // A null action gives grey text and a do-nothing handler, so the button still draws
            // but does nothing. The highlight picks the Selected tint only for live buttons.
            return RanPartyWindowParts.RectButton((RectTransform pp, string nn, Vector4 ww) => Place(pp, nn, ww), Scale,
                (RectTransform pp, string nn, Vector4 ww, string cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                parent, name, win, caption,
                onRelease == null ? new Color(0.5f, 0.5f, 0.5f) : (highlight ? Selected : Color.white),
                onRelease ?? (Action)(() => { }));
        }
    }
}
