/*
 * Builds the club war lobby on the shared atlas window base, kept as one static instance that
 * Toggle creates lazily and OnDestroy clears. BuildContent lays out a list area and a footer,
 * subscribes to the war client's Changed and the club client's MarkChanged events, and draws once.
 * Rebuild destroys every row and redraws from RanClubWarClient.Rooms, the server clock and the
 * local club membership. The event handlers and a once-a-second Update check call Rebuild only
 * while the window is open, and row buttons hand off to the rank and tax windows.
 */
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The club war lobby. It shows one row per war room with its holder and the holder's mark,
    /// the set commission, and either the next start or a live countdown. Rows offer the ranking
    /// or result, and the holding club's master can also set the tax. The list is rebuilt when
    /// the war state or a holder's mark changes, and every second while a war runs.
    /// </summary>
    public sealed class RanClubWarWindow : RanAtlasWindow
    {
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Colour of the state line for a room whose battle is running; the other row colours come
        /// from the theme.
        /// </summary>
        private static readonly Color LiveRed = new Color(0.98f, 0.40f, 0.36f);

        /// <summary>
        /// Shared by every Toggle call; OnDestroy clears it only when it points at the window being
        /// destroyed, so the next Toggle builds a fresh one.
        /// </summary>
        private static RanClubWarWindow instance;

        private RectTransform list;
        private Text footer;
        /// <summary>
        /// Unscaled time of the next countdown check; it starts at zero, so the first frame after
        /// opening checks at once.
        /// </summary>
        private float nextTick;

        protected override string Title { get { return "Club War"; } }
        protected override Vector2 ClientSize { get { return new Vector2(600f, 400f); } }
        protected override float HeightFraction { get { return 0.86f; } }

        public static void Toggle(Transform canvas)
        {
            if (canvas == null) return;
            // Create can still return null, which the following check catches before Toggle is
            // called on it.
            if (instance == null) instance = Create<RanClubWarWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();

            // Opening asks for a fresh list, so a window reopened later never shows yesterday.
            if (instance.IsOpen)
            {
                // Rebuild draws whatever state is cached now, or the loading text if there is
                // none; when the reply arrives, Changed triggers another rebuild.
                RanClubWarClient.RequestState();
                instance.Rebuild();
            }
        }

        protected override void BuildContent()
        {
            // The list takes the top 356 of the 400-unit client area, and the footer sits below it
            // from y 360.
            list = Place(Body, "List", new Vector4(0f, 0f, 600f, 356f));
            footer = TextAt(Body, "Footer", new Vector4(12f, 360f, 576f, 36f), string.Empty,
                TextAnchor.MiddleLeft, TextOff);
            footer.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            footer.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(footer, 1);

            // These static events are unsubscribed in OnDestroy; without that they would keep
            // calling into a destroyed window.
            RanClubWarClient.Changed += OnChanged;
            RanClubClient.MarkChanged += OnMarkChanged;
            Rebuild();
        }

        private void OnDestroy()
        {
            RanClubWarClient.Changed -= OnChanged;
            RanClubClient.MarkChanged -= OnMarkChanged;
            if (instance == this) instance = null;
        }

        // A club's mark just arrived: redraw the rooms only if that club holds one of them.
        private void OnMarkChanged(int clubId)
        {
            // Club id 0 stands for "no holder", matching the OwnerClub != 0 checks in Rebuild.
            if (!IsOpen || clubId == 0) return;
            for (int i = 0; i < RanClubWarClient.Rooms.Count; i++)
            {
                if (RanClubWarClient.Rooms[i].OwnerClub == clubId) { Rebuild(); return; }
            }
        }

        private void OnChanged()
        {
            if (IsOpen) Rebuild();
        }

        // The live countdowns. The server owns the start; this only repaints the numbers.
        private void Update()
        {
            // Unscaled time keeps the one-second cadence running even when the game's time scale
            // is changed.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            for (int i = 0; i < RanClubWarClient.Rooms.Count; i++)
            {
                // A single room in battle rebuilds the whole list. With no battle, nothing
                // repaints here, so the hours-and-minutes text for upcoming wars changes only when
                // an event fires.
                if (RanClubWarClient.Rooms[i].Battle) { Rebuild(); return; }
            }
        }

        private void Rebuild()
        {
            if (list == null) return;
            for (int i = list.childCount - 1; i >= 0; i--) Object.Destroy(list.GetChild(i).gameObject);

            // 600 minus the 12-unit margin on each side, since cards start at x 12.
            float width = 576f;

            // Both missing state and an empty room list show the loading text and blank the
            // footer.
            if (!RanClubWarClient.HaveState || RanClubWarClient.Rooms.Count == 0)
            {
                TextAt(list, "Empty", new Vector4(12f, 20f, width, 40f),
                    Tr.T("กำลังโหลดข้อมูล Club War..."), TextAnchor.MiddleCenter, TextOff);
                footer.text = string.Empty;
                return;
            }

            long now = Ep1ServerClock.UnixNow;
            int row = 0;
            foreach (RanClubWarClient.Room room in RanClubWarClient.Rooms)
            {
                // Cards are 70 high with a 6 gap, so each row sits 76 below the last: row 0 at y
                // 12, row 2 at y 164.
                float y = 12f + row * 76f;
                RectTransform card = Place(list, "R" + room.Id, new Vector4(12f, y, width, 70f));
                Image back = card.gameObject.AddComponent<Image>();
                back.color = RowBack;
                back.raycastTarget = false;
                RanPartyWindowParts.Outline(card, RowEdge);

                // The text column is 326 wide (576 - 250), leaving the right 250 for the buttons.
                Text title = TextAt(card, "Name", new Vector4(10f, 4f, width - 250f, 24f), room.Name,
                    TextAnchor.MiddleLeft, Gold);
                title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
                title.fontStyle = FontStyle.Bold;

                string owner = room.OwnerClub != 0
                    ? Tr.F("เจ้าของ: {0}", room.OwnerName)
                    : Tr.T("ยังไม่มีคลับใดยึด");

                // While a new rate is pending, the future value shows next to the current one.
                string tax = Tr.F("ภาษี {0:0.##}%", room.Commission)
                    + (room.Pending ? Tr.F(" (จะเป็น {0:0.##}% ใน 10 นาที)", room.PendingRate) : string.Empty);

                // The holder's mark leads the detail line once it has arrived.
                Texture2D mark = room.OwnerClub != 0 ? RanClubClient.MarkOf(room.OwnerClub) : null;
                float textLeft = 0f;
                if (mark != null)
                {
                    const float MarkH = 13f;
                    // Keeps a 16:11 aspect: 13 × 16/11 ≈ 18.9 wide, and the detail text shifts
                    // right by about 22.9 including the 4-unit gap.
                    float markW = MarkH * (16f / 11f);
                    RawImage banner = Place(card, "Mark", new Vector4(10f, 30f, markW, MarkH))
                        .gameObject.AddComponent<RawImage>();
                    banner.texture = mark;
                    banner.raycastTarget = false;
                    textLeft = markW + 4f;
                }

                Text detail = TextAt(card, "Detail", new Vector4(10f + textLeft, 28f, width - 250f - textLeft, 20f),
                    owner + "   ·   " + tax, TextAnchor.MiddleLeft, TextOn);
                detail.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                WrapInside(detail, 1);

                string state;
                Color stateCol;
                if (room.Battle)
                {
                    // Rounding up means a part second still counts, e.g. RemainNow 125.4 gives
                    // 126, shown as 2:06.
                    int left = Mathf.CeilToInt(room.RemainNow);
                    state = Tr.F("กำลังศึก · เหลือ {0}:{1:00}", left / 60, left % 60);
                    stateCol = LiveRed;
                }
                else if (room.NextStartUnix > 0)
                {
                    // The Unix start is converted to local time, which supplies both the weekday
                    // label and the HH:mm.
                    System.DateTime at = System.DateTimeOffset.FromUnixTimeSeconds(room.NextStartUnix)
                        .ToLocalTime().DateTime;
                    // The relative part shows only when the start is less than a day ahead, e.g.
                    // secs 5000 gives 1 hour (5000/3600) and 23 minutes (1400/60).
                    long secs = room.NextStartUnix - now;
                    state = Tr.F("รอบถัดไป {0} {1:HH:mm}", ThaiDay(at.DayOfWeek), at)
                        + (secs > 0 && secs < 86400
                            ? Tr.F(" (อีก {0} ชม. {1} นาที)", secs / 3600, (secs % 3600) / 60)
                            : string.Empty);
                    stateCol = TextOff;
                }
                else
                {
                    // With no known next start, a fixed weekly schedule text is shown instead.
                    state = Tr.Pick("อา. / จ. / พ. / ศ. 21:00", "Sun / Mon / Wed / Fri 21:00");
                    stateCol = TextOff;
                }
                TextAt(card, "State", new Vector4(10f, 48f, width - 250f, 18f), state,
                    TextAnchor.MiddleLeft, stateCol).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

                // Only the holder taxes its own store; the action is still the server's to grant.
                bool mine = RanClubClient.IsMaster && room.OwnerClub != 0 && room.OwnerClub == RanClubClient.ClubId;
                // The ranking shows while a war runs, and the result afterwards while one is known.
                if (room.Battle || Ep7ClubWarNet.Results.ContainsKey(room.Id))
                {
                    // The click lambda captures this per-room copy of the id.
                    int roomId = room.Id;
                    // When a Tax button follows, Rank moves to x width-232 so it sits left of Tax
                    // at width-116; both are 106 wide with a 10 gap.
                    RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                        card, "Rank", new Vector4(width - (mine ? 232f : 116f), 18f, 106f, 36f),
                        room.Battle ? Tr.T("อันดับ") : Tr.T("ผลศึก"), Color.white,
                        () => Ep7ClubWarRankWindow.OpenForRoom(roomId));
                }
                if (mine)
                    RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                        card, "Tax", new Vector4(width - 116f, 18f, 106f, 36f), Tr.T("ตั้งภาษี"), Color.white,
                        () => RanClubWarTaxWindow.Open());

                // Counts only drawn cards and drives each card's y offset.
                row++;
            }

            string hostLine = RanClubWarClient.Host ? Tr.T("ชาแนลนี้เป็นเจ้าภาพ")
                : Tr.Pick("ศึกจัดบนชาแนลเจ้าภาพ", "The war runs on the host channel");
            // The tax ceiling is passed as 10 and formatted with no decimals.
            footer.text = Tr.T("ยึดห้อง: ช่วงศึก พูดกับเครื่อง Mainframe Computer ในห้องพร้อมแผ่น CD โปรแกรมข้อมูล แล้วยืนนิ่ง 60 วินาที · ")
                + Tr.F("เจ้าของเก็บภาษีร้านค้าในเขต 0-{0:0}% · {1}", 10f, hostLine);
        }

        /// <summary>
        /// Layout figures for a 600×400 client, 12 padding, 70-unit rows and a 6 gap, the same
        /// values Rebuild writes as literals.
        /// </summary>
        private static class Design
        {
            public const float Width = 600f, Height = 400f;
            public const float Pad = 12f, RowH = 70f, RowGap = 6f;
        }

        /// <summary>
        /// Maps a weekday to its short label through Tr.T; Saturday falls through to the default
        /// branch.
        /// </summary>
        private static string ThaiDay(System.DayOfWeek d)
        {
            switch (d)
            {
                case System.DayOfWeek.Sunday: return Tr.T("อา.");
                case System.DayOfWeek.Monday: return Tr.T("จ.");
                case System.DayOfWeek.Tuesday: return Tr.T("อ.");
                case System.DayOfWeek.Wednesday: return Tr.T("พ.");
                case System.DayOfWeek.Thursday: return Tr.T("พฤ.");
                case System.DayOfWeek.Friday: return Tr.T("ศ.");
                default: return Tr.T("ส.");
            }
        }
    }
}
