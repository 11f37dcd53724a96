/*
 * Shows a two-tab window: a monthly attendance calendar with combo rewards read from a bundled
 * JSON resource, and a 28-day daily-login grid. Hook attaches static handlers to the progress and
 * feature-state events. A new attendance list serial can pop the window open on its own; otherwise
 * any progress change just redraws an open window. Open and ToggleFromMenu check the tab's
 * feature, create or reuse the single instance, show it, and for the attendance tab request the
 * list before calling Rebuild. Rebuild recolours the tabs, clears the footer and rows, then draws
 * the info text and the chosen tab, while Update refreshes the info text once a second.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>Daily attendance (monthly book) and 28-day daily login.</summary>
    public sealed class Ep1AttendanceWindow : Ep1ListWindow
    {
        /// <summary>
        /// Single shared window, created on demand through Ensure; every static handler checks it
        /// for null and IsOpen before touching it.
        /// </summary>
        private static Ep1AttendanceWindow instance;
        /// <summary>
        /// Set when this client has sent the attendance open request, and cleared by Hide; while it
        /// is set, a serial change only redraws the window and does not reopen it.
        /// </summary>
        private static bool openAsked;
        private readonly List<RanHudButton> tabs = new List<RanHudButton>();
        /// <summary>
        /// 0 is the attendance tab and 1 is daily login; KeyOf and the `1 - tab` swaps depend on
        /// there being only these two values.
        /// </summary>
        private int tab;
        private Text info;

        protected override string Title { get { return Tr.Pick("เช็คชื่อ / ล็อกอินรายวัน", "Attendance / Daily login"); } }
        protected override float Width { get { return 520f; } }
        protected override float Height { get { return 560f; } }
        protected override float HeaderH { get { return 110f; } }
        protected override float FooterH { get { return 46f; } }

        /// <summary>
        /// Removing each handler before adding it keeps a repeated Hook call from attaching the
        /// same handler twice.
        /// </summary>
        public static void Hook()
        {
            Ep1Progress.Changed -= OnProgress;
            Ep1Progress.Changed += OnProgress;
            Ep7FeatureState.Changed -= OnFeature;
            Ep7FeatureState.Changed += OnFeature;
        }

        /// <summary>The feature key the given tab belongs to.</summary>
        private static string KeyOf(int tab) { return tab == 0 ? "attendance" : "daily_login"; }

        /// <summary>Server off-switch for one window: close it, or move to the tab it does have.</summary>
        private static void OnFeature(string key, bool on)
        {
            // Only a feature being switched off matters, and only for the tab an open window is
            // currently showing.
            if (on || instance == null || !instance.IsOpen || key != KeyOf(instance.tab)) return;
            // With tabs 0 and 1, `1 - tab` always names the other tab.
            int other = 1 - instance.tab;
            if (Ep7FeatureState.IsOn(KeyOf(other))) { instance.tab = other; instance.Rebuild(); }
            else instance.Hide();
        }

        private static void OnProgress()
        {
            // The serial is compared with the last value seen, so the automatic open fires at most
            // once for each new serial.
            int serial = Ep1Progress.Attendance.ListSerial;
            if (serial != lastSerial)
            {
                lastSerial = serial;
                // The window opens with ask false, so no further open request goes back to the
                // server; the return follows because Open has already rebuilt.
                if (!openAsked && (instance == null || !instance.IsOpen) && Ep7FeatureState.IsOn("attendance"))
                {
                    Open(0, ask: false);
                    return;
                }
            }
            // Reached when the serial is unchanged, or when the window was already open or had
            // asked for the list.
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        /// <summary>
        /// Starts at 0, so a serial that is still 0 never counts as a change.
        /// </summary>
        private static int lastSerial;

        public static void ToggleFromMenu()
        {
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            // A day ready to claim picks the daily tab: ClaimableDay 3 gives tab 1, and 0 gives
            // tab 0.
            int tab = Ep1Progress.DailyLogin.ClaimableDay > 0 ? 1 : 0;
            // Switches to the other tab only if the chosen tab's feature is off and the other's is
            // on; if both are off, the Guard in Open stops it.
            if (!Ep7FeatureState.IsOn(KeyOf(tab)) && Ep7FeatureState.IsOn(KeyOf(1 - tab))) tab = 1 - tab;
            Open(tab, ask: true);
        }

        public static void Open(int tab, bool ask = true)
        {
            // Nothing is shown when the Guard rejects the feature key of the requested tab.
            if (!Ep7FeatureState.Guard(KeyOf(tab)))
                return;
            Ep1AttendanceWindow win = Ensure(ref instance);
            // Ensure can yield null, and then the call quietly does nothing.
            if (win == null) return;
            win.tab = tab;
            win.Show();
            // Only the attendance tab asks the server for data; the daily tab draws from what
            // Ep1Progress already holds.
            if (tab == 0 && ask)
            {
                openAsked = true;
                Ep1Progress.Attendance.SendOpen();
            }
            win.Rebuild();
        }

        public override void Hide()
        {
            base.Hide();
            // Clearing the flag lets the next new list serial open the window automatically again.
            openAsked = false;
        }

        protected override void BuildExtra()
        {
            // The tab buttons carry the titles, so the header text is left empty.
            Header.text = string.Empty; // the tabs carry the titles
            float rw = RowWidth;
            string[] names = { Tr.Pick("เช็คชื่อ", "Attendance"), Tr.Pick("ล็อกอินรายวัน", "Daily login") };
            // Two tabs share the row width with a 4-unit gap: a RowWidth of 500 gives 248 each,
            // and the second tab starts at x 8 + 252 = 260.
            float tabW = (rw - 4f) / 2f;
            for (int i = 0; i < 2; i++)
            {
                // A per-iteration copy, so each click lambda keeps its own tab index instead of
                // the final loop value.
                int t = i;
                tabs.Add(Button(Body, "atab" + i, 8f + i * (tabW + 4f), 4f, tabW, 30f, names[i], BtnGrey,
                    () =>
                    {
                        // A tab click checks the feature again, and every click on attendance
                        // sends a fresh open request.
                        if (!Ep7FeatureState.Guard(KeyOf(t))) return;
                        tab = t;
                        if (t == 0) { openAsked = true; Ep1Progress.Attendance.SendOpen(); }
                        Rebuild();
                    }));
            }
            // The info label fills the header space under the tabs, HeaderH - 44 = 66 units tall.
            info = Label(Body, 8f, 40f, rw, HeaderH - 44f, string.Empty, TextOn, 12, TextAnchor.UpperLeft);
            info.supportRichText = true;
        }

        private void Update()
        {
            // Throttled to one redraw per second of unscaled time, so the countdowns keep running
            // even when the time scale changes.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            DrawInfo();
        }

        private float nextTick;

        /// <summary>
        /// Both draw methods add their own footer buttons, so the old ones are destroyed first;
        /// otherwise buttons from earlier rebuilds would pile up.
        /// </summary>
        private void Rebuild()
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                Image img = tabs[i].GetComponent<Image>();
                if (img != null) img.color = i == tab ? BtnBlue : BtnGrey;
            }
            for (int i = Footer.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(Footer.GetChild(i).gameObject);
            ClearRows();
            DrawInfo();
            if (tab == 0) DrawAttendance();
            else DrawDaily();
        }

        private static AttJson attTable;
        private static bool attLoaded;
        /// <summary>
        /// attLoaded is set before the load, so a missing or unparsable resource is tried only
        /// once; a null table then hides the reward section.
        /// </summary>
        private static AttJson AttTable()
        {
            if (attLoaded) return attTable;
            attLoaded = true;
            TextAsset text = Resources.Load<TextAsset>("Ep1Data/attendance_ep1");
            if (text != null) attTable = JsonUtility.FromJson<AttJson>(text.text);
            return attTable;
        }

        /// <summary>
        /// Field names match the JSON keys, because JsonUtility maps by field name.
        /// </summary>
        [Serializable] private sealed class AttRewardJson { public int comboDay; public int mid; public int sid; }
        [Serializable] private sealed class AttJson { public int attendTimeMinutes; public int maxReward; public AttRewardJson[] rewards; }

        private void DrawInfo()
        {
            if (info == null) return;
            if (tab == 0)
            {
                List<Ep1Progress.Attendance.Row> rows = Ep1Progress.Attendance.Rows;
                // Until the list has arrived, only a loading message is shown.
                if (!Ep1Progress.Attendance.HasList) { info.text = Tr.Pick("กำลังโหลดสมุดเช็คชื่อ...", "Loading the attendance book..."); return; }
                // Remaining seconds are shown as minutes:seconds, so 125 becomes "2:05".
                int need = Ep1Progress.Attendance.SecondsLeft;
                info.text = Tr.Pick(
                    string.Format("<b>{0:MMMM yyyy}</b>   เช็คชื่อเดือนนี้ {1} วัน   ต่อเนื่อง {2} วัน\n", DateTime.Now, rows.Count, Ep1Progress.Attendance.Combo),
                    string.Format("<b>{0:MMMM yyyy}</b>   This month: {1} day(s)   Combo: {2}\n", DateTime.Now, rows.Count, Ep1Progress.Attendance.Combo))
                    + (Ep1Progress.Attendance.TodayDone ? Tr.Pick("<color=#7ee08a>วันนี้เช็คชื่อแล้ว</color>", "<color=#7ee08a>Checked in today</color>")
                        : need > 0 ? Tr.Pick(string.Format("ต้องออนไลน์อีก {0}:{1:00} นาทีจึงเช็คชื่อได้", need / 60, need % 60), string.Format("Stay online {0}:{1:00} more to check in", need / 60, need % 60))
                        : Tr.Pick("<color=#ffd75e>เช็คชื่อได้แล้ว</color>", "<color=#ffd75e>You can check in now</color>"));
                return;
            }
            int streak = Ep1Progress.DailyLogin.Streak;
            string add = string.Empty;
            if (Ep1Progress.DailyLogin.Pending && Ep1Progress.DailyLogin.NotifyRemain > 0f)
            {
                // Time left is NotifyRemain minus the time since NotifyAt: 30 s with 12 s elapsed
                // leaves 18, and CeilToInt turns 0.2 into 1, so the text shows until the time is
                // fully used up.
                float left = Ep1Progress.DailyLogin.NotifyRemain - (Time.unscaledTime - Ep1Progress.DailyLogin.NotifyAt);
                if (left > 0f) add = Tr.Pick(string.Format("\nออนไลน์อีก {0} วินาทีจะนับวันนี้", Mathf.CeilToInt(left)), string.Format("\nToday counts in {0} s", Mathf.CeilToInt(left)));
            }
            info.text = Tr.Pick(string.Format("<b>ล็อกอินรายวัน 28 วัน</b>   ต่อเนื่อง {0} วัน\nแตะช่องที่ขึ้น \"รับ\" เพื่อรับรางวัล (23:00-00:00 รับไม่ได้)", streak),
                string.Format("<b>28-day login</b>   Streak {0} day(s)\nTap a \"Claim\" day to take the reward (not 23:00-00:00)", streak)) + add;
        }

        private void DrawAttendance()
        {
            float rw = RowWidth;
            DateTime today = DateTime.Now;
            DateTime first = new DateTime(today.Year, today.Month, 1);
            int days = DateTime.DaysInMonth(today.Year, today.Month);
            HashSet<int> done = new HashSet<int>();
            // Collects the day-of-month of each row that falls in the current month; rows from
            // other months are ignored.
            foreach (Ep1Progress.Attendance.Row row in Ep1Progress.Attendance.Rows)
            {
                DateTime d = Ep1Progress.FromUnix(row.Unix);
                if (d.Year == today.Year && d.Month == today.Month) done.Add(d.Day);
            }
            // Sunday is 0, so the first week is padded by `start` blank cells.
            int start = (int)first.DayOfWeek;
            // Rounds up to whole weeks: a 31-day month starting on Saturday (6) gives (6 + 31 + 6)
            // / 7 = 6 rows.
            int weeks = (start + days + 6) / 7;
            float cell = (rw - 12f) / 7f;
            string[] head = { "อา", "จ", "อ", "พ", "พฤ", "ศ", "ส" };
            string[] headEn = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
            RectTransform headRow = AddRow(22f, out Image hImg);
            hImg.color = GroundBack;
            for (int c = 0; c < 7; c++)
                Label(headRow, 4f + c * cell, 0f, cell, 22f, Tr.Pick(head[c], headEn[c]), TextDim, 11, TextAnchor.MiddleCenter);
            for (int w = 0; w < weeks; w++)
            {
                RectTransform row = AddRow(44f, out Image rImg);
                rImg.color = GroundBack;
                for (int c = 0; c < 7; c++)
                {
                    // Maps a grid cell to a day number: with start 6, week 0 column 6 is day 1,
                    // and any cell outside 1..days stays empty.
                    int day = w * 7 + c - start + 1;
                    if (day < 1 || day > days) continue;
                    RectTransform cellRow = Place(row, "D" + day, new Vector4(4f + c * cell + 1f, 2f, cell - 2f, 40f));
                    Image bg = cellRow.gameObject.AddComponent<Image>();
                    bool isToday = day == today.Day;
                    bool checkedIn = done.Contains(day);
                    // Checked days are green, unchecked past days are dark, and today and later
                    // days use the normal row colour.
                    bg.color = checkedIn ? new Color(0.18f, 0.42f, 0.22f, 1)
                        : day < today.Day ? new Color(0.10f, 0.10f, 0.12f, 1) : RowBack;
                    if (isToday) RanBagGrid.Outline(cellRow, new Color(1f, 0.82f, 0.30f, 1f));
                    Label(cellRow, 0f, 0f, cell - 2f, 40f, checkedIn ? day + "\n✓" : day.ToString(),
                        checkedIn ? Good : TextOn, 12, TextAnchor.MiddleCenter);
                }
            }
            AttJson att = AttTable();
            if (att != null && att.rewards != null && att.rewards.Length > 0)
            {
                RectTransform header = AddRow(24f, out Image hdrImg);
                hdrImg.color = GroundBack;
                Label(header, 4f, 0f, rw, 24f, Tr.Pick("รางวัลเช็คชื่อต่อเนื่อง (เข้าธนาคารไอเทม)", "Combo rewards (sent to the Item Bank)"), TextDim, 11, TextAnchor.MiddleLeft);
                foreach (AttRewardJson reward in att.rewards)
                {
                    RectTransform line = AddRow(42f, out Image lg);
                    ItemIcon(line, 6f, 4f, 34f, reward.mid, reward.sid);
                    // A reward counts as reached once the current combo is at least its comboDay.
                    bool reached = Ep1Progress.Attendance.Combo >= reward.comboDay;
                    Label(line, 46f, 0f, rw - 60f, 42f,
                        Tr.Pick(string.Format("ต่อเนื่อง {0} วัน: {1}", reward.comboDay, NameOf(reward.mid, reward.sid)),
                            string.Format("{0}-day combo: {1}", reward.comboDay, NameOf(reward.mid, reward.sid))),
                        reached ? Good : TextOn, 12, TextAnchor.MiddleLeft);
                }
            }
            // canCheck only sets the button colour; the click handler itself refuses only when
            // today is already done.
            bool canCheck = Ep1Progress.Attendance.HasList && !Ep1Progress.Attendance.TodayDone;
            Button(Footer, "check", 0f, 2f, 160f, 34f, Tr.Pick("เช็คชื่อ", "Check in"), canCheck ? BtnGreen : BtnGrey,
                () =>
                {
                    if (Ep1Progress.Attendance.TodayDone) { Ep1Protocol.Say(Tr.Pick("วันนี้เช็คชื่อไปแล้ว", "Already checked in today"), true); return; }
                    Ep1Progress.Attendance.SendCheck();
                });
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }

        private void DrawDaily()
        {
            float cell = (RowWidth - 12f) / 7f;
            int streak = Ep1Progress.DailyLogin.Streak;
            // Four rows of seven cells cover days 1 to 28.
            for (int w = 0; w < 4; w++)
            {
                RectTransform row = AddRow(78f, out Image rImg);
                rImg.color = GroundBack;
                for (int c = 0; c < 7; c++)
                {
                    int day = w * 7 + c + 1;
                    bool claimed = Ep1Progress.DailyLogin.IsClaimed(day);
                    // Every day up to the streak is open; an open day that is not yet claimed gets
                    // a gold outline and its own claim button.
                    bool open = day <= streak;
                    RectTransform cellRow = Place(row, "Day" + day, new Vector4(4f + c * cell + 1f, 2f, cell - 2f, 74f));
                    Image bg = cellRow.gameObject.AddComponent<Image>();
                    bg.color = claimed ? new Color(0.16f, 0.30f, 0.18f, 1)
                        : open ? new Color(0.36f, 0.30f, 0.10f, 1) : RowBack;
                    bg.raycastTarget = true;
                    RanBagGrid.Outline(cellRow, open && !claimed ? new Color(1f, 0.82f, 0.30f, 1f) : RowEdge);
                    Label(cellRow, 0f, 1f, cell - 2f, 14f, Tr.Pick(string.Format("วัน {0}", day), string.Format("Day {0}", day)), TextDim, 10, TextAnchor.MiddleCenter);
                    int pMid, pSid;
                    // No icon is drawn when RewardOf finds nothing or returns a negative main id.
                    if (Ep1Progress.DailyLogin.RewardOf(day, out pMid, out pSid) && pMid >= 0)
                        ItemIcon(cellRow, (cell - 2f - 34f) * 0.5f, 17f, 34f, pMid, pSid);
                    string label = claimed ? Tr.Pick("รับแล้ว", "Taken") : open ? Tr.Pick("รับ", "Claim") : string.Empty;
                    Label(cellRow, 0f, 54f, cell - 2f, 18f, label, claimed ? Good : new Color(1f, 0.85f, 0.40f), 10, TextAnchor.MiddleCenter);
                    if (open && !claimed)
                    {
                        // A per-iteration copy, so each cell claims its own day.
                        int target = day;
                        RanHudButton hit = cellRow.gameObject.AddComponent<RanHudButton>();
                        hit.Id = "ep1_daily" + day;
                        hit.Init(bg);
                        hit.Released += () => Ep1Progress.DailyLogin.SendClaim(target);
                    }
                }
            }
            // The claimable day is captured when the footer is drawn; the next Rebuild after a
            // progress change captures it again.
            int next = Ep1Progress.DailyLogin.ClaimableDay;
            Button(Footer, "claim", 0f, 2f, 160f, 34f, Tr.Pick("รับรางวัล", "Claim"), next > 0 ? BtnGreen : BtnGrey,
                () =>
                {
                    if (next > 0) Ep1Progress.DailyLogin.SendClaim(next);
                    else Ep1Protocol.Say(Tr.Pick("ยังไม่มีรางวัลที่รับได้", "Nothing to claim yet"), true);
                });
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }
    }
}
